/*
 * Pushes size grids from grille_taille, only their number and label, through the plain ipsPusher
 * base with limit 100.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherGrTailles : ipsPusher 
    {
        public ipsPusherGrTailles() : base("grille_taille", "grille_taille", "t", 100, LoadResources.LoadPack.PseudoTranslate("Grilles de tailles"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("t.no_grille_taille"),
                ipsPusherMap.Create("t.libelle"),
            };
        }
    }
}
