/*
 * Selects parcel lines. Each line is linked through the order detail and order line to the order
 * header, article and member, filtered with the shared order rule, and mapped with a composite key
 * that ties it to an order detail.
 */
using System.IO;
using RepGestionSQL;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherColisDetail : ipsPusher
    {
        protected override void ComputeAdditionalGetDataQueryJoins(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN si_colis AS cl ON (cl.no_si_colis = t.no_si_colis) ");
            StringToComplete.Append(" LEFT JOIN si_detcdecli AS dcc ON (dcc.no_si_detcdecli = t.no_si_detcdecli) ");
            // The order header is reached in two hops, detail then line. A break anywhere in that
            // chain leaves c null, and the order filter then rejects the row because c.code_ent is
            // null.
            StringToComplete.Append(" LEFT JOIN si_ligcdecli AS lc ON (lc.no_si_ligcdecli = dcc.no_si_ligcdecli) ");
            StringToComplete.Append(" LEFT JOIN si_entcdecli AS c ON (c.no_si_entcdecli = lc.no_si_entcdecli) ");
            StringToComplete.Append(" LEFT JOIN article AS a ON (a.no_article = dcc.no_article) ");
            StringToComplete.Append(" LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) ");
            StringToComplete.Append(" LEFT JOIN membre AS m ON (m.no_membre = c.no_membre) ");
        }

        protected override bool ComputeAdditionalGetDataWhere(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            ipsPusherOrder.CompleteAdditionalGetDataWhereForOrder("c", "m", StringToComplete, Config);
            return true;
        }

        protected override void DeleteDetector(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            // A parcel line passes only if the order and parcel are not quarantined, the order's
            // typecommande is 0, and some quantity was delivered.
            StringToComplete.Append("(c.quarantaine = 0 AND cl.quarantaine = 0 AND c.typecommande = 0 AND t.qte_liv > 0)");
        }

        public ipsPusherColisDetail() : base("colisdetail", "si_colisdet", "t", 500, "Détails des colis".PseudoTranslate())
        {
            
            // no_ext_orderdetail is built exactly as in the order detail pusher. Order 42,
            // criteria 7 and size 3 give '42-7-3', so the parcel line points at the matching
            // pushed order detail. A null part makes the whole key null.
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("no_colisdetail", "t.no_si_colisdet"),
                    ipsPusherMap.Create("no_colis", "t.no_si_colis"),
                    ipsPusherMap.Create("no_ext_orderdetail", "(c.no_si_entcdecli || '-' || a.no_critmod || '-' || a.no_libtaille)"),
                    ipsPusherMap.Create("t.qte_liv"),
                };
        }
    }
}
