/*
 * Selects customer order headers, and holds the order filter shared by the parcel, parcel-line,
 * order-detail and payment pushers. Each header is joined to its delivery address and member, then
 * filtered to recent orders of the site whose member has a mail. A display code is built in SQL
 * from the order type, year and code_ent.
 */
using System;
using System.IO;
using System.Text;
using RepGestionSQL;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherOrder : ipsPusher
    {
        protected override void ComputeAdditionalGetDataQueryJoins(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN si_entcde_adr_liv AS al ON (al.no_si_entcde_adr_liv = t.no_si_entcde_adr_liv) ");
            StringToComplete.Append(" LEFT JOIN membre AS m ON (m.no_membre = t.no_membre) ");
        }

        /// <summary>
        /// The aliases let callers apply these rules to their own joined order and member tables.
        /// The caller writes any leading AND.
        /// </summary>
        public static void CompleteAdditionalGetDataWhereForOrder(string OrderAlias, string ClientAlias, StringBuilder StringToComplete, ipsSite Config)
        {
            // Keeps orders that have a code_ent, a typecommande of 0 or 1, the configured site,
            // and a date_cde_year in the current year or the two before it. The year is read from
            // the local clock each time the query is built.
            StringToComplete.AppendFormat("({0}.code_ent IS NOT NULL) AND {0}.typecommande IN (0, 1) AND {0}.date_cde_year >= {1} AND {0}.no_si_site = {2}",
                OrderAlias, DateTime.Now.Year - 2, Config.NoSiSite);
            // Requiring no_membre not null on the member alias also drops rows where the member
            // join found nothing.
            StringToComplete.AppendFormat(" AND ({0}.no_membre IS NOT NULL AND {0}.mail <> '')", ClientAlias);
        }

        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            CompleteAdditionalGetDataWhereForOrder("t", "m", StringToComplete, Config);
            return true;
        }

        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            // A literal true lets every selected order pass delete detection.
            StringToComplete.Append("true");
        }

        public ipsPusherOrder() : base("orderhead", "si_entcdecli", "t", 10, "Commandes clients".PseudoTranslate())
        {
            // The code is typecommande, then the last two digits of the order year, then
            // code_ent's low 14 bits (masked with 16383) padded to four digits, then its remaining
            // bits (shifted right by 14) padded to six. For typecommande 0 and code_ent 16385, the
            // tail is '0001000001'.
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("no_ext_orderhead", "t.no_si_entcdecli"),
                    ipsPusherMap.Create("t.code_ent"),
                    ipsPusherMap.Create("code", "t.typecommande::VARCHAR || SUBSTRING(EXTRACT(YEAR FROM t.date_cde)::VARCHAR, 3, 2) || LPAD((t.code_ent&16383)::VARCHAR, 4, '0') || LPAD((t.code_ent >> 14)::VARCHAR, 6, '0')"),
                    ipsPusherMap.Create("remise_ttc", "remise_client"),
                    ipsPusherMap.Create("fdp_ttc", "t.frais_de_port"),
                    ipsPusherMap.Create("t.date_annulation"),
                    ipsPusherMap.Create("t.etat"),
                    ipsPusherMap.Create("t.date_cde"),
                    ipsPusherMap.Create("no_adresse_livraison", "al.no_adresses"),
                    ipsPusherMap.Create("no_adresse_facturation", "t.no_adresses"),
                    ipsPusherMap.Create("no_client", "t.no_membre"),
                    ipsPusherMap.Create("no_transporteur", "t.no_si_transporteur"),
                    ipsPusherMap.Create("t.texte"),
                };
        }
    }
}
