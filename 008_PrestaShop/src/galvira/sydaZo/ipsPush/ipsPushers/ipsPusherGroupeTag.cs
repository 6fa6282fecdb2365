/*
 * Pushes keyword groups from the groupetheme table under the name groupetag, sending
 * no_groupetheme as no_groupetag together with the label.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{ 
    class ipsPusherGroupeTag : ipsPusher 
    {
        public ipsPusherGroupeTag() : base ("groupetag", "groupetheme", "t", 100, LoadResources.LoadPack.PseudoTranslate("Groupes de mots clés"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("no_groupetag", "t.no_groupetheme"),
                ipsPusherMap.Create("t.libelle"),
            };
        }
    }
}
