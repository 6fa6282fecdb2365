/*
 * Pushes product departments from the rayon table together with site data from si_rayon; its limit
 * of 50 is half the usual 100.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{ 
    class ipsPusherRayon : ipsPusherSiTable 
    {
        public ipsPusherRayon() : base ("rayon", "rayon", "t", 50, LoadResources.LoadPack.PseudoTranslate("Rayons des produits"))
        {
            // smart_url is sent as '' when the site row has none.
            _Maps = new[] {
                ipsPusherMap.Create("t.no_rayon"),
                ipsPusherMap.Create("t.code_rayon"),
                ipsPusherMap.Create("libelle", "si.libelle", "t.libelle"),
                ipsPusherMap.Create("si.no_sequencephoto"),
                ipsPusherMap.Create("si.ordre"),
                ipsPusherMap.Create("smart_url", "COALESCE(si.smart_url, '')"),
                ipsPusherMap.Create("si.summary"),
                ipsPusherMap.Create("si.description"),
            };
        }
    }
}
