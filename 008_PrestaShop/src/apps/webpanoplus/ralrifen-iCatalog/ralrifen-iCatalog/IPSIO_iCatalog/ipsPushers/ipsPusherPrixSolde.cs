/*
 * Pushes per-article promotion prices as XML, one record for each price period of a promotion.
 * Each price row holds up to six prices, pvs1 to pvs6, and the header's ndemarque gives how many
 * are in use. CompletePushMessage keys each record by the price row number followed by the period
 * digit, links it to the matching promotion period key (header number followed by the same digit)
 * written by the promotions pusher, and trashes unused slots. Articles whose model or critmod row
 * is quarantined, that are not published for the site or that belong to another shop are left out
 * of the query.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Web;
using TemplateObjet;
using RepCommon;
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherPrixSolde : ipsPusher
    {
        public override Dependency[] Dependencies
        {
            get
            {
                return new Dependency[] { new Dependency("e", "no_entsol") };
            }
        }

        public ipsPusherPrixSolde() : 
            base(
                "promosdetail",
                "soldeprix",
                "t",
                100,
                LoadResources.LoadPack.PseudoTranslate("Détails des soldes et promotions")
                )
        {
            this.PerformKeepOnly = false;
            this._Maps = new ipsPusherMap[]{
                ipsPusherMap.Create("no_promosdetail", "t.no_prix_solde"),
                ipsPusherMap.Create("no_promos", "t.no_entsol"),
                ipsPusherMap.Create("a.no_critmod"),
                ipsPusherMap.Create("a.no_libtaille"),
                ipsPusherMap.Create("t.pvs")
            };
        }

        protected override void OnBeforeDataQuery()
        {
            base.OnBeforeDataQuery();
        }

        public override string ComputeGetDataQuery(ipsSite Config, IPSIOQueryType TypeQuery)
        {
            StringBuilder Query = new StringBuilder();
            Query.Append("SELECT ");
            Query.Append(GetRevField(null,null, null));
            DeleteDetector(Query, Config);

            // Columns read back by index: revision 0 and 1, detector 2, t.no_soldeprix 3,
            // sm.no_soldeentete 4, no_critmod 5, no_libtaille 6, e.ndemarque 7, pvs1 to pvs6 at 8
            // to 13.
            Query.Append(", t.no_soldeprix, sm.no_soldeentete, a.no_critmod, a.no_libtaille, e.ndemarque, t.pvs1, t.pvs2, t.pvs3, t.pvs4, t.pvs5, t.pvs6 ");

            Query.Append("FROM ");
            Query.Append(TableName);
            Query.Append(" AS ");
            Query.Append(TableAlias);
            Query.Append(" LEFT JOIN article AS a ON (a.no_article = t.no_article) ");
            Query.Append(" LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = t.no_soldemagasin) ");
            Query.Append(" LEFT JOIN soldeentete AS e ON (e.no_soldeentete = sm.no_soldeentete) ");
            // si_critmod is joined for the configured site only, so sic.published reflects
            // publication on that site.
            Query.Append(" LEFT JOIN si_critmod AS sic ON (sic.no_critmod = a.no_critmod AND sic.no_si_site = ");
            Query.Append(Config.NoSiSite);
            Query.Append(") ");
            Query.Append(" LEFT JOIN critmod AS si ON (si.no_critmod = a.no_critmod) ");
            Query.Append(" LEFT JOIN modele AS m ON (m.no_modele = si.no_modele) ");
            Query.Append("WHERE ");
            // Rows failing these conditions are not returned at all, so they produce neither a
            // record nor a trash element.
            Query.AppendFormat("m.quarantaine = 0 AND si.quarantaine = 0 AND sic.published > 0 AND a.no_magasin = {0} AND ", Config.NoMagasin);

            switch (TypeQuery)
            {
                case IPSIOQueryType.ID:
                    // Same composite-ID match as the promotions pusher: requested ID 573 matches
                    // the row whose IPSMergeKey is 57, through 57*10+3.
                    Query.Append("(FALSE");
                    for (int i = 1; i <= 6; ++i)
                    {
                        Query.Append(" OR ");
                        Query.Append(IPSMergeKey);
                        Query.Append("*10+" + i.ToString() + " IN ({0})");
                    }
                    Query.Append(")");
                    break;
                case IPSIOQueryType.REV:
                    Query.Append(GetTLastModif(null, null));
                    Query.Append(" ");
                    Query.Append(GetOrderBy(null, null, null));
                    Query.Append(" LIMIT ");
                    Query.Append(LimitTip);
                    break;
                default:
                    throw new ArgumentException();
            }
            return (Query.ToString());
        }

        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            // e.no_soldeentete IS NOT NULL catches price rows whose shop row or header is absent
            // from the LEFT JOINs; the rest mirrors the promotion header test, plus the price
            // row's own quarantine.
            StringToComplete.Append("(e.no_soldeentete IS NOT NULL AND e.quarantaine = 0 AND e.internet AND sm.quarantaine = 0 AND CURRENT_DATE <= sm.date_fin AND t.quarantaine = 0)");
        }
        
        /// <summary>
        /// Same trash element as the promotions pusher, but keyed by no_promosdetail.
        /// </summary>
        private void Trash(StringBuilder message, string no, int demarque)
        {
            message.Append("<");
            message.Append(this.ipsName);
            message.Append(" trash=\"1\"");
            message.Append(">");

            message.Append("<no_promosdetail>");
            message.Append(no);
            message.Append(demarque.ToString());
            message.Append("</no_promosdetail>");

            message.Append("</");
            message.Append(this.ipsName);
            message.Append(">");
        }

        public override ipsRevision CompletePushMessage(ProgressTraitment PushPreparationTraitment, IDbConnection SqlConnection, StringBuilder Message, ipsSite Config, string Query, bool directID, out List<string> UpdatedIds)
        {
            List<string> done = new List<string>();
            ipsRevision lastRev = ipsRevision.Empty;
     
            SQLDirectReader Reader = new SQLDirectReader(SqlConnection, Query.ToString());
            Reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader reader, SQLReaderResult result)
            {
                while (result.DataReader.Read())
                {
                    int o = 0;
                    lastRev = new ipsRevision(result.DataReader.GetDateTime(o++), result.DataReader.GetString(o++));
                    // The detector is negated: false means the row must be removed.
                    bool del = !result.DataReader.GetBoolean(o++);
                    string nosoldeen = result.DataReader.GetString(o++);
                    // A direct ID request for a removed row throws MustNotPushException rather
                    // than trashing it.
                    if (directID & del)
                        throw new MustNotPushException(TableName, nosoldeen);
                    if (del)
                    {
                        for (int ii = 1; ii <= 6; ++ii)
                        {
                            done.Add(nosoldeen + ii.ToString());
                            Trash(Message, nosoldeen, ii);
                        }
                    }
                    else
                    {
                        
                        // ndemarque (column 7) is the number of prices in use. Example: row 57 of
                        // header 42 with ndemarque 3 writes 571, 572 and 573 linked to promos 421,
                        // 422 and 423, then trashes 574 to 576; with 0, all six slots are trashed.
                        int nn = result.DataReader.GetInt32(7);
                        for (int i = 1; i <= nn; ++i)
                        {
                            done.Add(nosoldeen + i.ToString());
                            Message.Append("<");
                            Message.Append(ipsName);
                            Message.Append(">");
                            Message.Append("<no_promosdetail>");
                            Message.Append(nosoldeen);
                            Message.Append(i.ToString());
                            Message.Append("</no_promosdetail>");
                            Message.Append("<no_promos>");
                            // The header number plus the period digit equals the composite key the
                            // promotions pusher writes for that period.
                            Message.Append(result.DataReader.GetString(4));
                            Message.Append(i.ToString());
                            Message.Append("</no_promos>");
                            Message.Append("<no_critmod>");
                            Message.Append(result.DataReader.GetString(5));
                            Message.Append("</no_critmod>");
                            Message.Append("<no_libtaille>");
                            Message.Append(result.DataReader.GetString(6));
                            Message.Append("</no_libtaille>");
                            
                            
                            
                            Message.Append("<pvs>");
                            // Price i is column 7+i; invariant culture keeps a dot as the decimal
                            // separator whatever the server locale.
                            Message.Append(HttpUtility.HtmlEncode(Convert.ToString(result.DataReader.GetDecimal(7+i), System.Globalization.CultureInfo.InvariantCulture)));
                            Message.Append("</pvs>");
                            Message.Append("</");
                            Message.Append(ipsName);
                            Message.Append(">");

                        }
                        for (int ii = nn+1; ii <= 6; ++ii)
                        {
                            done.Add(nosoldeen + ii.ToString());
                            Trash(Message, nosoldeen, ii);
                        }
                    }
                }
                return;
            });

            ((ProgressTraitment)Reader).Execute(PushPreparationTraitment);

            UpdatedIds = done;
            return (lastRev);
        }
    }
}
