/*
 * Pushes second-level variant labels from niveau2, with number, label and site description taken
 * through the si_niveau2 join of ipsPusherSiTable.
 */
using RepGestionSQL;
using TemplateObjet;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherNiveau2 : ipsPusherSiTable
    {
        public ipsPusherNiveau2() : base("niveau2", "niveau2", "t", 100, LoadResources.LoadPack.PseudoTranslate("Niveaux 2 de déclinaison"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("t.no_niveau2"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.description"),
            };
        }
    }
}
