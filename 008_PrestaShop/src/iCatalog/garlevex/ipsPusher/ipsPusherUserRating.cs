/*
 * Selects customer ratings for the configured site written by members who have a mail, and maps
 * them with a shown flag computed in SQL.
 */
using System.IO;
using System.Text;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherUserRating : ipsPusher
    {
		public ipsPusherUserRating() : base("userrating", "si_userrating", "t", 100, "Avis et commentaires clients".PseudoTranslate())
        {
            // shown is true only when published is above 0 and quarantaine is 0. Hidden ratings
            // are still sent, with shown false, rather than filtered out.
            _Maps = new ipsPusherMap[]
                {
                    ipsPusherMap.Create("no_userrating", "t.no_si_userrating"),
                    ipsPusherMap.Create("t.no_modele"),
                    ipsPusherMap.Create("no_client", "t.no_membre"),
                    ipsPusherMap.Create("t.date_rating"),
                    ipsPusherMap.Create("t.rate"),
                    ipsPusherMap.Create("t.libelle"),
                    ipsPusherMap.Create("t.avis"),
                    ipsPusherMap.Create("shown","(t.published > 0) AND (t.quarantaine = 0)"),
                };
		}

        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            StringToComplete.Append(" LEFT JOIN membre AS m ON (m.no_membre = t.no_membre) ");
        }

        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            StringToComplete.Append("t.no_si_site = ");
            StringToComplete.Append(Config.NoSiSite);
            // The joined member must have a non-empty mail, so a rating with no member or a NULL
            // mail fails.
            StringToComplete.Append(" AND m.mail <> ''");
            return true;
        }
    }
}
