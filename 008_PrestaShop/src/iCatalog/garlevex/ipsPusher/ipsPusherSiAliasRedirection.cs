/*
 * Selects permanent URL redirections for the configured site and maps source URL, destination URL
 * and date. The redirection's quarantine flag drives delete detection.
 */
using System.Text;
using System.IO;
using RepCommon;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherSiAliasRedirection : ipsPusher
    {
        
        /// <summary>
        /// No joins are added, so only the redirection's own quarantine flag is checked.
        /// </summary>
        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            StringToComplete.Append("(t.quarantaine = 0)");
        }

        public ipsPusherSiAliasRedirection()
            : base("aliasredirection", "si_alias_redirection", "t", 100, "Redirections permanentes".PseudoTranslate())
        {
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("no_aliasredirection", "t.no_si_alias_redirection"),
                    ipsPusherMap.Create("t.url_source"),
                    ipsPusherMap.Create("t.url_destination"),
                    ipsPusherMap.Create("t.date_redirection"),
                };
        }

        
        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            // The site number is appended by plain string concatenation, unquoted.
            StringToComplete.Append("no_si_site = " + Config.NoSiSite);
            return true;
        }
    }
}
