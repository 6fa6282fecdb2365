/*
 * Pushes brands from the marque table with their per-site si_marque row, sending the brand name as
 * nom and its number as no_marque.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherMarque : ipsPusherSiTable 
    {
        public ipsPusherMarque() : base ("marque", "marque", "t", 100, LoadResources.LoadPack.PseudoTranslate("Marques"))
        {
            // Unprefixed columns rely on each name existing in only one of t and si.
            _Maps = new[] {
                ipsPusherMap.Create("no_marque", "t.no_marque"),
                ipsPusherMap.Create("nom", "si.libelle", "t.nom"),
                ipsPusherMap.Create("no_sequencephoto"),
                ipsPusherMap.Create("smart_url"),
                ipsPusherMap.Create("summary"),
                ipsPusherMap.Create("description"),
                ipsPusherMap.Create("description2"),
            };
        }
        protected override void OnBeforeDataQuery()
        {
            base.OnBeforeDataQuery();
        }
    }
}
