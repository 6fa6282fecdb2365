/*
 * Pushes third-level variant labels from niveau3, with number, label and site description taken
 * through the si_niveau3 join of ipsPusherSiTable.
 */
using RepGestionSQL;
using TemplateObjet;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherNiveau3 : ipsPusherSiTable
    {
        public ipsPusherNiveau3() : base("niveau3", "niveau3", "t", 100, LoadResources.LoadPack.PseudoTranslate("Niveaux 3 de déclinaison"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("t.no_niveau3"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.description"),
            };
        }
    }
}
