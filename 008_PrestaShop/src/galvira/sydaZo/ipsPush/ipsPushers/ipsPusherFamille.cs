/*
 * Pushes product families from the famille table with their per-site si_famille data. The join and
 * the si dependency come from ipsPusherSiTable; this class only names the pushed columns.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{ 
    class ipsPusherFamille : ipsPusherSiTable 
    {
        public ipsPusherFamille() : base ("famille", "famille", "t", 100, LoadResources.LoadPack.PseudoTranslate("Familles de produit"))
        {
            // smart_url is wrapped in COALESCE so a null value, including a missing site row, is
            // sent as an empty string.
            _Maps = new[] {
                ipsPusherMap.Create("t.no_famille"),
                ipsPusherMap.Create("t.no_rayon"),
                ipsPusherMap.Create("t.code_famille"),
                ipsPusherMap.Create("t.code_rf"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.no_sequencephoto"),
                ipsPusherMap.Create("smart_url", "COALESCE(si.smart_url, '')"),
                ipsPusherMap.Create("si.ordre"),
                ipsPusherMap.Create("si.summary"),
                ipsPusherMap.Create("si.description"),
            };
        }
    }
}
