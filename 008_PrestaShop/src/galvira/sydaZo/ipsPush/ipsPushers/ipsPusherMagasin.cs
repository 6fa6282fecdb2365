/*
 * Pushes store details from the magasin table, mostly address and contact columns. These are
 * combined with the per-site si_magasin row joined by ipsPusherSiTable, which supplies the name,
 * photo sequence, description and published flag.
 */
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherMagasin : ipsPusherSiTable 
    {
        public ipsPusherMagasin() : base ("magasin", "magasin", "t", 100, LoadResources.LoadPack.PseudoTranslate("Informations magasins"))
        {
            // Because the site row comes from a LEFT JOIN, COALESCE sends description as '' and
            // published as 0 when a store has no si_magasin row for the site.
            _Maps = new[] {
                ipsPusherMap.Create("t.no_magasin"),
                ipsPusherMap.Create("t.code_magasin"),
                ipsPusherMap.Create("nom", "si.libelle", "t.nom"),
                ipsPusherMap.Create("t.adresse1"),
                ipsPusherMap.Create("t.adresse2"),
                ipsPusherMap.Create("t.adresse3"),
                ipsPusherMap.Create("t.code_postal"),
                ipsPusherMap.Create("t.ville"),
                ipsPusherMap.Create("t.no_pays"),
                ipsPusherMap.Create("t.tel1"),
                ipsPusherMap.Create("t.tel2"),
                ipsPusherMap.Create("t.tel3"),
                ipsPusherMap.Create("t.fax"),
                ipsPusherMap.Create("t.mail1"),
                ipsPusherMap.Create("t.quarantaine"),
                ipsPusherMap.Create("si.no_sequencephoto"),
                ipsPusherMap.Create("description", "COALESCE(si.description, '')"),
                ipsPusherMap.Create("published", "COALESCE(si.published, 0)"),
            };
        }
    }
}
