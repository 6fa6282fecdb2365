/*
 * Pushes promotion headers as XML, splitting each header into up to six numbered period records.
 * The query joins each header to its per-shop rows for the configured shops and returns the
 * header's text fields, the start dates date1 to date6 and a final end date. CompletePushMessage
 * turns each row into one element per period, keyed by the header number with the period digit
 * appended. It also writes trash elements for slots it does not fill and for headers that fail the
 * deletion test, and returns every composite ID it handled.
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
    class ipsPusherPromos : ipsPusher
    {
        public ipsPusherPromos() : 
            base(
                "promos",
                "soldeentete",
                "t",
                100,
                LoadResources.LoadPack.PseudoTranslate("Soldes et Promotions")
                )
        {
            this._Maps =
                new ipsPusherMap[] {
                        ipsPusherMap.Create(
                            "no_promos",
                            "t.no_soldeentete"
                            ),
                        ipsPusherMap.Create(
                            "t.libelle"
                            ),
                        ipsPusherMap.Create(
                            "t.date_debut"
                            ),
                        ipsPusherMap.Create(
                            "t.date_fin"
                            ),
                        ipsPusherMap.Create(
                            "t.promotion"
                            ),
                        ipsPusherMap.Create(
                            "t.code"
                            )
                        };
        }

        public override string ComputeGetDataQuery(ipsSite Config, IPSIOQueryType TypeQuery)
        {
            StringBuilder Query = new StringBuilder();
            Query.Append("SELECT ");
            // Column layout read back by fixed index in CompletePushMessage: revision at 0 and 1,
            // the detector expression at 2, t.no_soldeentete 3, libelle 4, promotion 5, code 6,
            // sm.date1 to sm.date6 at 7 to 12 and sm.date_fin at 13; reordering these columns
            // breaks those indexes.
            Query.Append(GetRevField(null, null, null));
            DeleteDetector(Query, Config);
            Query.Append(", t.no_soldeentete, t.libelle, t.promotion, t.code, sm.date1, sm.date2, sm.date3, sm.date4, sm.date5, sm.date6, sm.date_fin ");
            Query.Append("FROM ");
            Query.Append(TableName);
            Query.Append(" AS ");
            Query.Append(TableAlias);
            // Config.NoMagasin is placed inside IN (...), so it can be one shop number or a
            // comma-separated list; a header with no matching shop row still comes back, with null
            // shop columns.
            Query.AppendFormat(" LEFT JOIN soldemagasin AS sm ON (sm.no_soldeentete = {0}.no_soldeentete AND sm.no_magasin IN ({1})) ", TableAlias, Config.NoMagasin);
            Query.Append("WHERE ");
            switch (TypeQuery)
            {
                case IPSIOQueryType.ID:
                    // Pushed IDs are the header number followed by the period digit, so 423 means
                    // header 42, period 3; testing key*10+i for i from 1 to 6 finds the header of
                    // any such ID. The {0} is appended literally, for the caller to fill with the
                    // requested IDs.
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
                    // Incremental mode: rows picked by the base last-modification filter, in the
                    // base ordering, capped at LimitTip rows per batch.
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
                
        /// <summary>
        /// A header is live only when it is out of quarantine, flagged for internet, its shop row
        /// is out of quarantine and the shop end date is today or later; CompletePushMessage
        /// negates this value to decide deletion.
        /// </summary>
        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            StringToComplete.Append("(t.quarantaine = 0 AND t.internet AND sm.quarantaine = 0 AND sm.date_fin >= CURRENT_DATE)");
        }
        
        /// <summary>
        /// Writes a trash element for one composite ID: no "42" with demarque 3 gives 423.
        /// </summary>
        private void Trash(StringBuilder message, string no, int demarque)
        {
            message.Append("<");
            message.Append(this.ipsName);
            message.Append(" trash=\"1\"");
            message.Append(">");

            message.Append("<no_promos>");
            message.Append(no);
            message.Append(demarque.ToString());
            message.Append("</no_promos>");
            
            message.Append("</");
            message.Append(this.ipsName);
            message.Append(">");
        }

        /// <summary>
        /// Runs the query and appends XML for each row to Message. The row handler captures done
        /// and lastRev; lastRev ends as the revision of the last row read, which is returned, and
        /// done lists every composite ID written or trashed.
        /// </summary>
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
                    // Revision, negated detector and header number come from indexes 0 to 3; o is
                    // later reset to 4 for the text fields.
                    lastRev = new ipsRevision(result.DataReader.GetDateTime(o++), result.DataReader.GetString(o++));
                    bool del = !result.DataReader.GetBoolean(o++);
                    string nosoldeen = result.DataReader.GetString(o++);
                    // When specific IDs were requested, a header that fails the detector raises
                    // MustNotPushException instead of being trashed.
                    if (directID & del)
                        throw new MustNotPushException(TableName, nosoldeen);
                    if (del)
                    {
                        // A deleted header trashes all six period slots, covering every ID the
                        // period loop can produce.
                        for (int ii = 1; ii <= 6; ++ii)
                        {
                            done.Add(nosoldeen + ii.ToString());
                            Trash(Message, nosoldeen, ii);
                        }
                    }
                    else
                    {
                        // Period i runs from date i to date i+1: the start is column 6+i and the
                        // end candidate column 7+i, so for i = 6 the end is sm.date_fin at 13.
                        for (int i = 1; i <= 6; ++i)
                        {
                            done.Add(nosoldeen + i.ToString());
                            DateTime deb = result.DataReader.GetDateTime(6 + i);
                            object dd = result.DataReader.GetValue(7 + i);
                            DateTime fin;
                            bool b = false;
                            // A missing next date makes this the last period: it ends at
                            // sm.date_fin, later slots are trashed and b stops the loop after this
                            // element. Example: date1 and date2 set, date3 null gives period 1
                            // from date1 to date2, period 2 from date2 to date_fin, and trash for
                            // 3 to 6.
                            if (dd is DBNull || dd == null)
                            {
                                fin = result.DataReader.GetDateTime(13);
                                for (int ii = i + 1; ii <= 6; ++ii)
                                {
                                    done.Add(nosoldeen + ii.ToString());
                                    Trash(Message, nosoldeen, ii);
                                }
                                b = true;
                            }
                            else
                                fin = Convert.ToDateTime(dd);
                            // Rewinds to column 4 so libelle, promotion and code are read again
                            // for every period of the same row.
                            o = 4;
                            Message.Append("<");
                            Message.Append(ipsName);
                            Message.Append(">");
                            Message.Append("<no_promos>");
                            Message.Append(nosoldeen);
                            Message.Append(i.ToString());
                            Message.Append("</no_promos>");
                            Message.Append("<libelle>");
                            // Text values are HTML-encoded so characters such as < and & cannot
                            // break the XML.
                            Message.Append(HttpUtility.HtmlEncode(result.DataReader.GetString(o++)));
                            Message.Append("</libelle>");
                            Message.Append("<promotion>");
                            Message.Append(HttpUtility.HtmlEncode(Convert.ToString(result.DataReader.GetString(o++))));
                            Message.Append("</promotion>");
                            Message.Append("<code>");
                            Message.Append(HttpUtility.HtmlEncode(result.DataReader.GetString(o++)));
                            Message.Append("</code>");
                            Message.Append("<date_debut>");
                            Message.Append(HttpUtility.HtmlEncode(StringSQL.FormatSQLDate(deb)));
                            Message.Append("</date_debut>");
                            Message.Append("<date_fin>");
                            Message.Append(HttpUtility.HtmlEncode(StringSQL.FormatSQLDate(fin)));
                            Message.Append("</date_fin>");
                            Message.Append("</");
                            Message.Append(ipsName);
                            Message.Append(">");
                            if (b)
                                break;
                        }
                    }
                }
                return;
            });

            ((ProgressTraitment)Reader).Execute(PushPreparationTraitment);

            // Results filled by the handler are read only after Execute has run the query.
            UpdatedIds = done;
            return (lastRev);
        }
    }
}
