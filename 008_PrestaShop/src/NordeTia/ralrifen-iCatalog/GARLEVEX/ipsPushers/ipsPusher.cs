/*
 * Turns rows of one database table into XML-style elements for a site push, either in revision
 * batches or for a requested list of ids. A subclass fills _Maps, and optionally _Dependencies and
 * the virtual hooks. ComputeGetDataQuery builds a SELECT whose first three columns are the
 * revision time, the primary key and a presence flag, followed by the map columns. It leaves
 * {0}/{1} placeholders for the caller to fill with String.Format. CompletePushMessageWithRev and
 * CompletePushMessageWithIds format the query obtained from the site config and pass it to
 * CompletePushMessage, which reads the rows in order, writes one element per row and returns the
 * last row's revision. The SELECT column order must match the order of _Maps, because values are
 * read by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;
using System.Data;

namespace sydaZo.GARLEVEX.ipsPushers {
    internal abstract class ipsPusher {

        /// <summary>
        /// Thrown when a row requested by id comes back flagged as deleted. CompletePushMessage
        /// unwraps it from InnerException, so callers receive this type directly.
        /// </summary>
        public class MustNotPushException : Exception {
            public MustNotPushException(string Table, string Ref) : base(LoadResources.LoadPack.StringFormat("Le site réclame l'enregistrement {0}/{1}, mais celui-ci ne devrait normalement pas y figurer !", Table, Ref)) { }
        }

        /// <summary>
        /// Alias of a joined table whose t_lastmodif also counts toward a row's revision time, so a
        /// change in that joined row re-sends the row.
        /// </summary>
        public struct Dependency {
            public string alias, pk;

            public Dependency(string alias, string pk) {
                this.alias = alias;
                this.pk = pk;
            }
        }

        /// <summary>
        /// One output element, in one of two forms: a single dotted column whose name after the dot
        /// becomes the element name, or an explicit element name backed by one or more SQL
        /// expressions that are coalesced when read.
        /// </summary>
        protected struct ipsPusherMap {
            public string Alias;
            public string IPSName;
            public string[] SqlFieldsName;

            /// <summary>
            /// Only the single-column form splits at the first dot, and Alias keeps the dot.
            /// Example: "t.no_categorie1" gives Alias "t." and IPSName "no_categorie1"; "stock_imm"
            /// has no dot, so Alias is "" and the name is unchanged.
            /// </summary>
            private ipsPusherMap(string ipsName, params string[] sqlField) {
                this.IPSName = ipsName;
                this.Alias = "";
                this.SqlFieldsName = sqlField;
                if (this.SqlFieldsName == null) {
                    var i = ipsName.IndexOf('.');
                    if (i >=0) {
                        this.Alias = ipsName.Substring(0, i + 1);
                        this.IPSName = ipsName.Substring(i + 1);
                    }
                }
            }

            /// <summary>
            /// Writes this map's part of the SELECT list: either the rejoined column, or every
            /// expression separated by commas. A map therefore occupies as many result columns as
            /// it has SqlFieldsName entries.
            /// </summary>
            public void CompleteStringBuilder(StringBuilder SB) {
                if (this.SqlFieldsName == null) {
                    SB.Append(this.Alias);
                    SB.Append(this.IPSName);
                } else {
                    var isFirst = true;
                    foreach (var v in this.SqlFieldsName) {
                        if (isFirst)
                            isFirst = false;
                        else
                            SB.Append(", ");
                        SB.Append(v);
                    }
                }
            }

            /// <summary>
            /// Passes null explicitly so that SqlFieldsName stays null and the dotted-name split
            /// applies.
            /// </summary>
            public static ipsPusherMap Create(string ipsName) {
                return new ipsPusherMap(ipsName, null);
            }

            public static ipsPusherMap Create(string ipsName, params string[] sqlFields) {
                return new ipsPusherMap(ipsName, sqlFields);
            }
        }

        /// <summary>
        /// Maximum number of rows per revision batch. The initial 50 is always replaced by the
        /// constructor's Limit.
        /// </summary>
        public readonly int LimitTip = 50;
        public readonly string TableName = "";
        public readonly string ipsName = "";
        protected Dependency[] _Dependencies;
        public readonly string HumanName;

        public virtual Dependency[] Dependencies {
            get {
                return this._Dependencies;
            }
        }

        public bool PerformKeepOnly = true;

        /// <summary>
        /// Default key column is "no_" plus the table name, for example "no_collection".
        /// </summary>
        public virtual string SQLPrimaryKey {
            get {
                return "no_" + this.TableName;
            }
        }

        protected ipsPusherMap[] _Maps;
        private string _CacheIPSMergeKey = "";
        public readonly string TableAlias = "";
        /// <summary>
        /// Column that the ID query filters with IN. It comes from the first map only, because the
        /// loop breaks on its first item, and is then cached; "" means not yet computed. Example:
        /// the first map "t.no_collection" gives "t.no_collection". Without maps, it falls back to
        /// the alias-qualified "no_" column.
        /// </summary>
        public virtual string IPSMergeKey {
            get {
                if (this._CacheIPSMergeKey == "") {
                    if (this._Maps != null) {
                        foreach (var it in this._Maps) {
                            if (it.SqlFieldsName != null) {
                                this._CacheIPSMergeKey = it.SqlFieldsName[0];
                                break;
                            } else {
                                this._CacheIPSMergeKey = it.Alias + it.IPSName;
                                break;
                            }
                        }
                    } else if (this.TableAlias != "") {
                        this._CacheIPSMergeKey = this.TableAlias + ".no_" + this.TableName;
                    } else {
                        this._CacheIPSMergeKey = "no_" + this.TableName;
                    }
                }
                return this._CacheIPSMergeKey;
            }
        }

        /// <summary>
        /// Extra raw SELECT text, appended after all map columns. Because it comes last, the
        /// positional reads of the maps are unaffected.
        /// </summary>
        protected virtual string SqlFieldsAddOn {
            get {
                return null;
            }
        }

        public string ID {
            get {
                return this.ipsName;
            }
        }

        public ipsPusher(string ipsName, string TableName, string Alias, int Limit, string HumanName) {
            this.LimitTip = Limit;
            this.ipsName = ipsName;
            this.TableName = TableName;
            this.TableAlias = Alias;
            this.HumanName = HumanName;
        }

        protected virtual void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config) { }

        /// <summary>
        /// Returns true when it wrote a condition, so that ComputeGetDataQuery inserts " AND "
        /// before the id or revision filter.
        /// </summary>
        protected virtual bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config) {
            return false;
        }
        /// <summary>
        /// Writes the third SELECT column, a boolean where false marks the row as deleted. The
        /// default "true" means rows are never trashed.
        /// </summary>
        protected virtual void DeleteDetector(StringBuilder StringToComplete, ipsSite Config) {
            StringToComplete.Append("true");
        }

        /// <summary>
        /// Produces the first two SELECT columns, ending with ", ". With no dependencies, alias "t"
        /// and key "no_collection", it gives "t.t_lastmodif, t.no_collection, ". With dependencies
        /// sic and c it gives "GREATEST(artc.t_lastmodif, sic.t_lastmodif, c.t_lastmodif),
        /// artc.no_article, ". When aggr is set, both parts are wrapped in it for grouped queries.
        /// </summary>
        protected string GetRevField(string alias = null, string pkid = null, string aggr = null) {
            if (alias == null)
                alias = this.TableAlias;
            if (pkid == null)
                pkid = this.SQLPrimaryKey;
            // An empty alias means unqualified column names; any other alias gets a dot appended.
            if (alias != "")
                alias += ".";
            var dep = this.Dependencies;
            if (dep == null || dep.Length == 0) {
                return String.Format("{0}t_lastmodif, {0}{1}, ", alias, pkid);
            } else {
                var sb = new StringBuilder();
                sb.Append("GREATEST(");
                sb.Append(alias + "t_lastmodif");
                foreach (var it in dep) {
                    sb.Append(", ");
                    sb.Append(it.alias + ".t_lastmodif");
                }
                sb.Append(")");
                var str = sb.ToString();
                if (aggr != null)
                    return String.Format("{3}({0}), {3}({1}{2}), ", str, alias, pkid, aggr);
                else
                    return String.Format("{0}, {1}{2}, ", str, alias, pkid);
            }
        }
        /// <summary>
        /// Builds a keyset condition that keeps only rows strictly after the (time, id) pair of the
        /// last revision. It passes "{0}" and "{1}" as format arguments, so the result still holds
        /// those placeholders for the later String.Format with startRev.SQLDate and startRev.Id.
        /// Example with alias "t" and key "no_x": "(t.t_lastmodif &gt; '{0}' OR (t.t_lastmodif =
        /// '{0}' AND t.no_x &gt; '{1}'))".
        /// </summary>
        protected string GetTLastModif(string alias = null, string pkid = null) {
            if (alias == null)
                alias = this.TableAlias;
            if (pkid == null)
                pkid = this.SQLPrimaryKey;
            if (alias != "")
                alias += ".";
            var dep = this.Dependencies;
            if (dep == null || dep.Length == 0) {
                return String.Format("({0}t_lastmodif > '{1}' OR ({0}t_lastmodif = '{1}' AND {0}{2} > '{3}'))",
                    alias, "{0}", pkid, "{1}");
            } else {
                var inner = alias + "t_lastmodif";
                foreach (var it in dep) {
                    var other_inner = it.alias + ".t_lastmodif";
                    // Each dependency wraps the running expression in a further CASE WHEN, so the
                    // result is the latest of all the t_lastmodif values. With sic then c, the
                    // outer CASE compares c against the result for sic and the base table.
                    inner = "CASE WHEN (" + other_inner + " > " + inner + ") THEN " + other_inner + " ELSE " + inner + " END";
                }
                return String.Format("({0} > '{2}' OR ({0} = '{2}' AND {1}{3} > '{4}'))",
                    inner, alias, "{0}", pkid, "{1}");
            }
        }
        /// <summary>
        /// Sorts on the same time expression as GetTLastModif, then on the key, both ascending. The
        /// last row read is therefore the exact point where the next batch must start.
        /// </summary>
        protected string GetOrderBy(string alias = null, string pkid = null, string aggr = null) {
            if (alias == null)
                alias = this.TableAlias;
            if (pkid == null)
                pkid = this.SQLPrimaryKey;
            if (alias != "")
                alias += ".";
            var dep = this.Dependencies;
            if (dep == null || dep.Length == 0) {
                if (aggr == null)
                    return String.Format("ORDER BY {0}t_lastmodif ASC, {0}{1} ASC", alias, pkid);
                return String.Format("ORDER BY {2}({0}t_lastmodif) ASC, {2}({0}{1}) ASC", alias, pkid, aggr);
            } else {
                var inner = alias + "t_lastmodif";
                foreach (var it in dep) {
                    var other_inner = it.alias + ".t_lastmodif";
                    inner = "CASE WHEN (" + other_inner + " > " + inner + ") THEN " + other_inner + " ELSE " + inner + " END";
                }
                if (aggr == null)
                    return String.Format("ORDER BY {0} ASC, {1}{2} ASC", inner, alias, pkid);
                return String.Format("ORDER BY {3}({0}) ASC, {3}({1}{2}) ASC", inner, alias, pkid, aggr);
            }
        }

        /// <summary>
        /// Column order is revision time, key, delete flag, map columns, then the add-on. FROM
        /// always aliases the table as t. ID mode leaves "{0}" for the id list; REV mode leaves
        /// {0}/{1} for the revision and caps the batch at LimitTip.
        /// </summary>
        public virtual string ComputeGetDataQuery(ipsSite Config, IPSIOQueryType TypeQuery) {
            var SB = new StringBuilder();
            SB.Append("SELECT ");
            SB.Append(this.GetRevField());
            this.DeleteDetector(SB, Config);
            foreach (var it in this._Maps) {
                SB.Append(", ");
                it.CompleteStringBuilder(SB);
            }
            var sqlAddOns = this.SqlFieldsAddOn;
            if (sqlAddOns != null && sqlAddOns != "") {
                SB.Append(", ");
                SB.Append(sqlAddOns);
            }
            SB.Append(" FROM ");
            SB.Append(this.TableName);
            SB.Append(" AS t ");
            this.ComputeAdditionalGetDataQueryJoins(SB, Config);
            SB.Append(" WHERE ");
            // WHERE is never left empty, because the switch below always appends either the IN
            // list or the revision filter.
            if (this.ComputeAdditionalGetDataWhere(SB, Config))
                SB.Append(" AND ");
            switch (TypeQuery) {
                case IPSIOQueryType.ID:
                    SB.Append(this.IPSMergeKey);
                    SB.Append(" IN ({0}) ");
                    break;
                case IPSIOQueryType.REV:
                    SB.Append(this.GetTLastModif());
                    SB.Append(" ");
                    SB.Append(this.GetOrderBy());
                    SB.Append(" LIMIT ");
                    SB.Append(this.LimitTip);
                    break;
                default:
                    throw new ArgumentException();
            }
            return SB.ToString();
        }

        /// <summary>
        /// Fills {0} with the revision date, {1} with the revision id and {2} with the site number.
        /// The message's revision is advanced and the content appended only when at least one row
        /// came back; otherwise the message is left untouched and false is returned.
        /// </summary>
        public bool CompletePushMessageWithRev(ProgressTraitment PushPreparationTraitment, IDbConnection SqlConnection, PushMessage Message, ipsSite Config, ipsRevision startRev) {
            List<string> loopbackIds;
            var prepared_query = String.Format(Config.GetPusherQuery(this, IPSIOQueryType.REV), startRev.SQLDate, startRev.Id, Config.NoSiSite);
            var sb = new StringBuilder();
            var nRev = this.CompletePushMessage(PushPreparationTraitment, SqlConnection, sb, Config, prepared_query, false, out loopbackIds);
            if (loopbackIds.Count > 0) {
                Message.ChangeRevision(nRev);
                Message.Append(sb);
                return true;
            } else
                return false;
        }
        /// <summary>
        /// Resets the revision to Empty, since an id request is not a revision batch. All found
        /// rows are appended to Message before any missing ids are reported.
        /// </summary>
        public void CompletePushMessageWithIds(ProgressTraitment PushPreparationTraitment, IDbConnection SqlConnection, PushMessage Message, ipsSite Config, string[] SpecificIds) {
            Message.ChangeRevision(ipsRevision.Empty);
            List<string> loopbackIds;
            var prepared_query = Config.GetPusherQuery(this, IPSIOQueryType.ID);
            // A merge key starting with "(" selects GenerationINCote for the id list; any other
            // key uses GenerationIN. The site number fills both {1} and {2}.
            if (this.IPSMergeKey.StartsWith("(")) {
                prepared_query = String.Format(prepared_query, StringSQL.GenerationINCote(SpecificIds), Config.NoSiSite, Config.NoSiSite);
            } else {
                prepared_query = String.Format(prepared_query, StringSQL.GenerationIN(SpecificIds), Config.NoSiSite, Config.NoSiSite);
            }
            var sb = new StringBuilder();
            this.CompletePushMessage(PushPreparationTraitment, SqlConnection, sb, Config, prepared_query, true, out loopbackIds);
            Message.Append(sb);
            // loopbackIds holds the first map's value for each row read. When fewer rows than
            // requested ids came back, each requested id that was not returned is listed once,
            // whether it is absent or filtered out by the query's conditions.
            if (SpecificIds.Length > loopbackIds.Count) {
                var missing = new List<String>();
                foreach(var it in SpecificIds) {
                    if (!loopbackIds.Contains(it) && !missing.Contains(it))
                        missing.Add(it);
                }
                throw new Exception(LoadResources.LoadPack.StringFormat("Les éléments de {0} suivants ont été demandés par le site mais restent introuvables ou inéligibles à l'envoi : {1}", this.HumanName.ToLower(), StringSQL.GenerationIN(missing)));
            }
        }

        /// <summary>
        /// Number of leading maps written for a trashed row. The default of 1 keeps only the key
        /// element.
        /// </summary>
        protected virtual int GetPKNb() {
            return 1;
        }

        protected virtual void OnBeforeDataQuery() { }

        /// <summary>
        /// Called after the map elements and before the closing tag, with the reader still on the
        /// current row, so a subclass can append further child elements.
        /// </summary>
        protected virtual void OnCompletePushEntityMessage(ProgressTraitment PushPreparationTraitment, StringBuilder Message, ipsSite Config, SQLReaderResult sqlDataResult) { }

        /// <summary>
        /// Runs the query and writes one element per row into Message. The returned revision is the
        /// last row's (time, id) pair, or Empty when no row came back. UpdatedIds receives each
        /// row's first map value, which is null when that value was DBNull.
        /// </summary>
        public virtual ipsRevision CompletePushMessage(ProgressTraitment PushPreparationTraitment, IDbConnection SqlConnection, StringBuilder Message, ipsSite Config, string Query, bool directID, out List<string> UpdatedIds) {
            var updatedIds = new List<string>();
            try {
                var lastRev = ipsRevision.Empty;
                this.OnBeforeDataQuery();
                var pkNb = this.GetPKNb();
                var DR = new SQLDirectReader(SqlConnection, Query);
                // curCField walks the result columns in SELECT order: time, key, presence flag,
                // then the map columns.
                DR.DatasTraitment += (Reader, SqlDataResult) => {
                    while (SqlDataResult.DataReader.Read()) {
                        var curCField = 0;
                        lastRev = new ipsRevision(SqlDataResult.DataReader.GetDateTime(curCField++), SqlDataResult.DataReader.GetString(curCField++));
                        var isDeleted = !SqlDataResult.DataReader.GetBoolean(curCField++);
                        // In id mode a deleted row aborts the push. The exception reports the
                        // value at index 3, the first mapped column.
                        if (directID && isDeleted)
                            throw new MustNotPushException(this.TableName, SqlDataResult.DataReader.GetString(curCField));
                        Message.Append("<");
                        Message.Append(this.ipsName);
                        if (isDeleted)
                            Message.Append(" trash=\"1\"");
                        Message.Append(">");
                        var isFirstValue = true;
                        var fieldNb = 0;
                        foreach (var it in this._Maps) {
                            ++fieldNb;
                            Message.Append("<");
                            Message.Append(it.IPSName);
                            Message.Append(">");
                            string value = null;
                            if (it.SqlFieldsName == null) {
                                // Strings are trimmed, DateTime values are read back through
                                // GetString, and other types are converted with the invariant
                                // culture. DBNull is written as the literal "(DBNULL)".
                                var objVal = SqlDataResult.DataReader.GetValue(curCField);
                                if (objVal != null && !(objVal is System.DBNull)) {
                                    if (objVal is string) {
                                        value = ((string)objVal).Trim();
                                    }
                                    else if (objVal is System.DateTime) {
                                        value = SqlDataResult.DataReader.GetString(curCField);
                                    } else {
                                        value = Convert.ToString(objVal, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    Message.Append(HttpUtility.HtmlEncode(value));
                                } else {
                                    Message.Append("(DBNULL)");
                                }
                                curCField++;
                            } else {
                                // The value kept is the first non-null, non-empty one. An empty
                                // string is kept, but reading continues to later expressions.
                                // Every expression advances curCField, so later maps stay aligned.
                                // Example for libelle: si.libelle NULL and t.libelle "Robe " give
                                // "Robe"; both NULL give "(DBNULL)".
                                var DBNulled = true;
                                foreach (var it2 in it.SqlFieldsName) {
                                    if (DBNulled) {
                                        var objVal = SqlDataResult.DataReader.GetValue(curCField);
                                        if (objVal != null && !(objVal is System.DBNull)) {
                                            if (objVal is string) {
                                                value = ((string)objVal).Trim();
                                            }
                                            else if (objVal is System.DateTime) {
                                                value = SqlDataResult.DataReader.GetString(curCField);
                                            } else {
                                                value = Convert.ToString(objVal, System.Globalization.CultureInfo.InvariantCulture);
                                            }
                                            if (value != "")
                                                DBNulled = false;
                                        }
                                    }
                                    curCField++;
                                }
                                if (value != null) {
                                    Message.Append(HttpUtility.HtmlEncode(value));
                                } else {
                                    Message.Append("(DBNULL)");
                                }
                            }
                            Message.Append("</");
                            Message.Append(it.IPSName);
                            Message.Append(">");
                            // The first map's value is taken as the row's id for the loopback
                            // check.
                            if (isFirstValue) {
                                updatedIds.Add(value);
                                isFirstValue = false;
                            }
                            // Trashed rows stop after the first pkNb maps. For example, with pkNb
                            // 2 only the first two elements are written.
                            if(isDeleted && fieldNb >= pkNb)
                                break;
                        }
                        this.OnCompletePushEntityMessage(PushPreparationTraitment, Message, Config, SqlDataResult);
                        Message.Append("</");
                        Message.Append(this.ipsName);
                        Message.Append(">");
                    }
                };
                DR.Execute(PushPreparationTraitment);
                UpdatedIds = updatedIds;
                return lastRev;
            } catch (Exception ex) {
                if (ex.InnerException is MustNotPushException)
                    throw ex.InnerException;
                throw;
            }
        }
    }
}
