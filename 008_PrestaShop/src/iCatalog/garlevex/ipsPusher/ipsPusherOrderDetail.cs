/*
 * Selects lines of eligible orders. Each detail is joined to its order line, header and member,
 * and to its article, size label, criteria, model, and the site-level criteria and model rows. It
 * is then mapped with a composite key, product references, a label and prices.
 */
using System.IO;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherOrderDetail : ipsPusher
    {
        protected override void ComputeAdditionalGetDataQueryJoins(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN si_ligcdecli AS l ON (l.no_si_ligcdecli = t.no_si_ligcdecli) ");
            StringToComplete.Append(" LEFT JOIN si_entcdecli AS c ON (c.no_si_entcdecli = l.no_si_entcdecli) ");
            StringToComplete.Append(" LEFT JOIN membre AS m ON (m.no_membre = c.no_membre) ");
            StringToComplete.Append(" LEFT JOIN article AS a ON (a.no_article = t.no_article) ");
            StringToComplete.Append(" LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) ");
            StringToComplete.Append(" LEFT JOIN critmod AS ac ON (ac.no_critmod = a.no_critmod) ");
            StringToComplete.Append(" LEFT JOIN modele AS am ON (am.no_modele = ac.no_modele) ");
            // Putting the site number in the ON clause keeps details that have no row for this
            // site, with nulls for these columns. The same test in WHERE would drop them.
            StringToComplete.Append(" LEFT JOIN si_critmod AS si_ac ON (si_ac.no_critmod = ac.no_critmod AND si_ac.no_si_site = ");
            // NoSiSite is inserted unquoted into both joins.
            StringToComplete.Append(Config.NoSiSite);
            StringToComplete.Append(") LEFT JOIN si_modele AS si_am ON (si_am.no_modele = am.no_modele AND si_am.no_si_site = ");
            StringToComplete.Append(Config.NoSiSite);
            StringToComplete.Append(") ");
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
            // Only the order header's quarantine flag decides delete detection for its lines.
            StringToComplete.Append("(c.quarantaine = 0)");
        }

        public ipsPusherOrderDetail() : base("orderdetail", "si_detcdecli", "t", 10, "Détails des commandes clients".PseudoTranslate())
        {
            // no_ext_orderdetail matches the parcel-line key, for example '42-7-3'. libelle joins
            // the upper-cased model code and size label with a space, and a null in either part
            // makes it null.
            _Maps = new ipsPusherMap[]
                { 
                    ipsPusherMap.Create("no_ext_orderdetail", "(c.no_si_entcdecli || '-' || a.no_critmod || '-' || a.no_libtaille)"),
                    ipsPusherMap.Create("no_ext_orderhead", "c.no_si_entcdecli"),
                    ipsPusherMap.Create("no_critmod", "a.no_critmod"),
                    ipsPusherMap.Create("no_libtaille", "a.no_libtaille"),
                    ipsPusherMap.Create("libelle", "UPPER(am.code_modele) || ' ' || UPPER(lt.libelle)"),
                    ipsPusherMap.Create("pvuht", "SDIV(t.pvuttc, t.taxe1)"),
                    ipsPusherMap.Create("t.pvuttc"),
                    ipsPusherMap.Create("t.pvuttc_normal"),                    
                    ipsPusherMap.Create("t.qte_cde"),
                    ipsPusherMap.Create("t.qte_exp"),
                    ipsPusherMap.Create("t.qte_annul"),
                };
        }
    }
}
