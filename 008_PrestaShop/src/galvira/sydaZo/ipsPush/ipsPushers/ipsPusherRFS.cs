/*
 * Pushes product sub-families from sous_famille, each carrying its parent family number.
 * Site-specific label, photos, URL, order and texts come from si_sous_famille.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherRFS : ipsPusherSiTable
    {
        public ipsPusherRFS() : base("sous_famille", "sous_famille", "t", 100, LoadResources.LoadPack.PseudoTranslate("Sous-familles de produits"))
        {
            // libelle lists the site label before the table label; smart_url is sent as '' when
            // null.
            _Maps = new[] {
                ipsPusherMap.Create("t.no_sous_famille"),
                ipsPusherMap.Create("t.no_famille"),
                ipsPusherMap.Create("t.code_rfs"),
                ipsPusherMap.Create("t.code_sous_famille"),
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
