/*
 * Pushes size labels from libtaille, each with its ordre value and the number of its size grid,
 * through the plain ipsPusher base.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherTaille : ipsPusher 
    {
        public ipsPusherTaille() : base("libtaille", "libtaille", "t", 100, LoadResources.LoadPack.PseudoTranslate("Tailles de produit"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("t.no_libtaille"),
                ipsPusherMap.Create("t.ordre"),
                ipsPusherMap.Create("t.libelle"),
                ipsPusherMap.Create("t.no_grille_taille"),
            };
        }
    }
}
