/*
 * Pushes fourth-level variant labels from niveau4, with number, label and site description taken
 * through the si_niveau4 join of ipsPusherSiTable.
 */
using RepGestionSQL;
using TemplateObjet;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherNiveau4 : ipsPusherSiTable
    {
        public ipsPusherNiveau4() : base("niveau4", "niveau4", "t", 100, LoadResources.LoadPack.PseudoTranslate("Niveaux 4 de déclinaison"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("t.no_niveau4"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.description"),
            };
        }
    }
}
