/*
 * Pushes one site's configuration from si_site as a list of name and value config elements.
 * ComputeGetDataQuery builds a SELECT joining the site's template, store and currency and
 * restricted to the configured site. CompletePushMessage runs that query and appends one config
 * element per setting for each row read. It also reports the revision of the last row and the ids
 * pushed. Flag bits and the XML stored in payment_config and params are expanded into further
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using RepGestionSQL;
using System.Web;
using TemplateObjet;
using sydaZo.Parametrage.PaymentsConfig;
using TemplateObjet.ParamsControl;
using NetworkLayer;
using System.Windows.Forms;
using sydaZo.GestionCdes;
using sydaZo.GestionCdes.Enums;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherConfig : ipsPusher 
    {
        /// <summary>
        /// Appends AND only when the base reported it had written a condition, then limits rows to
        /// the configured site; returns true because a condition now exists.
        /// </summary>
        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            if(base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            StringToComplete.Append("t.no_si_site = ");
            StringToComplete.Append(Config.NoSiSite);
            return true;
        }
        /// <summary>
        /// Push name config, table si_site, alias t, limit 200, plus a translated label.
        /// </summary>
        public ipsPusherConfig() : base("config", "si_site", "t", 200, LoadResources.LoadPack.PseudoTranslate("Configurations")) { }
        /// <summary>
        /// Writes one element such as
        /// &lt;config&gt;&lt;param_name&gt;CLOSED&lt;/param_name&gt;&lt;param_value&gt;1&lt;/param_value&gt;&lt;/config&gt;.
        /// Only the value is HTML-encoded, so names passed here must already be valid markup text.
        /// </summary>
        void AddConfig(StringBuilder Message, string OptName, string Value)
        {
            Message.Append("<config>");
            Message.Append("<param_name>");
            Message.Append(OptName);
            Message.Append("</param_name>");
            Message.Append("<param_value>");
            Message.Append(HttpUtility.HtmlEncode(Value));
            Message.Append("</param_value>");
            Message.Append("</config>");
        }
        /// <summary>
        /// Column order matters: t_lastmodif must be column 0 and no_si_site column 1, because
        /// CompletePushMessage reads them by position to build the revision.
        /// </summary>
        public override string ComputeGetDataQuery(ipsSite Config, IPSIOQueryType TypeQuery)
        {
            StringBuilder QueryString = new StringBuilder();
            QueryString.Append("SELECT ");
            QueryString.Append("t.t_lastmodif, t.no_si_site, ");
            // The deletion-detection expression becomes the third selected column; this class does
            // not override DeleteDetector, so the base version is used.
            DeleteDetector(QueryString, Config);
            // no_photo is the highest photo number in the site's photo sequence and is sent as
            // EMPTY_PHOTO_ID; payment_config and params hold XML expanded per row later.
            QueryString.Append(", t.*, tpl.path, mn.symbole, mn.no_monnaies, (SELECT MAX(no_photo) FROM listesequencephoto WHERE no_sequencephoto = t.no_sequencephoto) AS no_photo, t.payment_config, t.params ");
            QueryString.Append("FROM si_site AS t ");
            QueryString.Append("LEFT JOIN si_template AS tpl ON (tpl.no_si_template = t.no_si_template) ");
            QueryString.Append("LEFT JOIN magasin AS m USING (no_magasin) ");
            QueryString.Append("LEFT JOIN monnaies AS mn USING (no_monnaies) ");
            // Restricts rows to the configured site; the trailing AND is completed by the switch
            // that follows.
            QueryString.AppendFormat("WHERE t.no_si_site IN ({0}) AND ", Config.NoSiSite);
            // Only ID and REV query types are handled; any other value throws ArgumentException.
            switch(TypeQuery)
            {
                case IPSIOQueryType.ID: QueryString.Append("t.no_si_site IN ({0}) "); break;
                // Adds the base last-modified condition, orders on alias t and the primary key,
                // then caps the row count with LimitTip.
                case IPSIOQueryType.REV:
                    QueryString.Append(GetTLastModif(null, null)); QueryString.Append(" ");
                    QueryString.Append(GetOrderBy(TableAlias, SQLPrimaryKey));
                    QueryString.Append(" LIMIT ");
                    QueryString.Append(LimitTip);
                    break;
                default: throw new ArgumentException();
            }
            return QueryString.ToString();
        }
        /// <summary>
        /// The handler is attached before Execute, so rows are processed during that call. Revision
        /// and UpdatedRows are captured by the lambda and read back only after Execute returns.
        /// </summary>
        public override ipsRevision CompletePushMessage(ProgressTraitment PushPreparationTraitment, IDbConnection SqlConnection, StringBuilder Message, ipsSite Config, string Query, bool directID, out List<string> UpdatedIds)
        {
            List<string> UpdatedRows = new List<string>();
            ipsRevision Revision = ipsRevision.Empty;
            SQLDirectReader DirectReader = new SQLDirectReader(SqlConnection, Query.ToString());
            DirectReader.DatasTraitment +=
                (SQLDirectReader Reader, SQLReaderResult SqlDataResult) =>
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        // Overwritten on every row, so the returned revision is that of the last
                        // row read; it stays ipsRevision.Empty when no row comes back.
                        Revision = new ipsRevision(SqlDataResult.DataReader.GetDateTime(0), SqlDataResult.DataReader.GetString(1));
                        UpdatedRows.Add(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_si_site")));

                        // Each setting reads its column by name; THEME is the template path from
                        // the si_template join.
                        AddConfig(Message, "THEME",                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("path")));
                        AddConfig(Message, "TITLE",                 SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("title")));
                        AddConfig(Message, "DESCRIPTION",           SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("description")));
                        AddConfig(Message, "KEYWORDS",              SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("keywords")));
                        AddConfig(Message, "ESTORE_ID",             SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_magasin")));
                        AddConfig(Message, "ESTORE_MONEY_ID",       SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_monnaies")));
                        AddConfig(Message, "ESTORE_MONEY_SYMBOLE",  SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("symbole")));
                        AddConfig(Message, "PRODUCT_NEW",           SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("newproducts_days")));
                        AddConfig(Message, "STOCK_METHOD",          SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("stock_method")));
                        // closed is read as an integer and sent as its decimal text, e.g. 1
                        // becomes "1".
                        AddConfig(Message, "CLOSED",                SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("closed")).ToString());
                        AddConfig(Message, "STOCK_DIFF",            SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("stock_differe")));
                        AddConfig(Message, "SITE_MAIL",             SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("contact_mail")));
                        string no_photo = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_photo"));
                        if (no_photo == null)
                            no_photo = "0";
                        AddConfig(Message, "EMPTY_PHOTO_ID",        no_photo);
                        // The flags column is a FlagsConfigSite bit set; each option below tests
                        // one bit.
                        FlagsConfigSite fl_options = (FlagsConfigSite)SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("flags"));

                        // Inverted: HANDLE_RESA is 1 while DoNotBlockReservation is clear and 0
                        // when it is set.
                        if ((fl_options & FlagsConfigSite.DoNotBlockReservation) == 0)
                            AddConfig(Message, "HANDLE_RESA", "1");
                        else
                            AddConfig(Message, "HANDLE_RESA", "0");
                        // Direct: PAYMENT_BON is 1 exactly when PaiementBons is set.
                        if ((fl_options & FlagsConfigSite.PaiementBons) == 0)
                            AddConfig(Message, "PAYMENT_BON", "0");
                        else
                            AddConfig(Message, "PAYMENT_BON", "1");
                        AddConfig(Message, "USERRATINGS", (fl_options & FlagsConfigSite.RatingEnabled) == 0 ? "0":"1");
                        // Inverted like HANDLE_RESA: USERRATINGSMODERATION is 1 when
                        // RatingPostModeration is clear.
                        AddConfig(Message, "USERRATINGSMODERATION", (fl_options & FlagsConfigSite.RatingPostModeration) == 0 ? "1" : "0");

                        string payment_config = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("payment_config"));
                        // Payment settings are added only for non-empty XML, which is deserialized
                        // into IPSPaymentConfig and handed Message through CompleteConfig.
                        if ((payment_config != null) && (payment_config != ""))
                        {
                            SerializableXml<IPSPaymentConfig>.LoadFromXMLWithError(payment_config).CompleteConfig(Message);
                        }

                        // Starts from a fresh ConfigSite so GOOGLE_A1 is still written when params
                        // is empty.
                        ConfigSite PageOptions = new ConfigSite();
                        string Params = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("params"));
                        if((Params != null) && (Params != ""))
                        {
                            PageOptions = SerializableXml<ConfigSite>.LoadFromXMLWithError(Params);
                        }
                        AddConfig(Message, "GOOGLE_A1", PageOptions.GoogleAnalytics);
                    }
                };
            // Runs the query and drives the handler above; only after this call are the revision
            // and the id list filled.
            DirectReader.Execute(PushPreparationTraitment);
            UpdatedIds = UpdatedRows;
            return Revision;
        }
    }
}
