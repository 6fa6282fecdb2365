/*
 * Pushes the country list from the pays table, with number, name, province and ISO code, through
 * the plain ipsPusher base with limit 500.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherPays : ipsPusher 
    {
        public ipsPusherPays() : base("pays", "pays", "t", 500, LoadResources.LoadPack.PseudoTranslate("Pays"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("t.no_pays"),
                ipsPusherMap.Create("t.pays"),
                ipsPusherMap.Create("t.Province"),
                ipsPusherMap.Create("t.CodeISO"),
            };
        }
    }
}
