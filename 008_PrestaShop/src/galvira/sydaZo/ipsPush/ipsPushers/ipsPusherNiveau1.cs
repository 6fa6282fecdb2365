/*
 * Pushes first-level variant labels from niveau1, with number, label and site description taken
 * through the si_niveau1 join of ipsPusherSiTable.
 */
using RepGestionSQL;
using TemplateObjet;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherNiveau1 : ipsPusherSiTable
    {
        public ipsPusherNiveau1() : base("niveau1", "niveau1", "t", 100, LoadResources.LoadPack.PseudoTranslate("Niveaux 1 de déclinaison"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("t.no_niveau1"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.description"),
            };
        }
    }
}
