/*
 * Pushes price ranges from si_gamme_prix for the configured site, renaming columns to
 * no_gamme_prix, mini and maxi. It uses the plain ipsPusher base with its own site filter and
 * quarantine check.
 */
using System.Linq;
using System.Text;
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherGammePrix : ipsPusher 
    {
        /// <summary>
        /// Appends AND only if the base already wrote a condition, then limits rows to the
        /// configured site.
        /// </summary>
        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            StringToComplete.Append("t.no_si_site = ");
            StringToComplete.Append(Config.NoSiSite);
            return true;
        }
        /// <summary>
        /// A range counts as active while t.quarantaine is 0.
        /// </summary>
        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            StringToComplete.Append("(t.quarantaine = 0)");
        }
        /// <summary>
        /// Uses limit 1000, above the 100 most pushers here pass.
        /// </summary>
        public ipsPusherGammePrix() : base("gamme_prix", "si_gamme_prix", "t", 1000, LoadResources.LoadPack.PseudoTranslate("Gammes de prix"))
        {
            _Maps = new[] {
                ipsPusherMap.Create("no_gamme_prix", "t.no_si_gamme_prix"),
                ipsPusherMap.Create("t.libelle"),
                ipsPusherMap.Create("mini", "t.prixmini"),
                ipsPusherMap.Create("maxi", "t.prixmaxi"),
            };
        }
    }
}
