/*
 * Selects shipping-cost grids whose carrier belongs to the configured site, and maps the grid,
 * country, carrier and tier type. The carrier's quarantine flag drives delete detection.
 */
using System.IO;
using LoadResources;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherGrillePorts : ipsPusher
    {
		public ipsPusherGrillePorts() : base("grilleports", "si_grille_fports", "t", 100, "Grilles de frais de port".PseudoTranslate())
        {
			_Maps = new ipsPusherMap[]
				{
					ipsPusherMap.Create("no_grilleports", "t.no_si_grille_fports"),
					ipsPusherMap.Create("t.no_pays"),
					ipsPusherMap.Create("no_transporteur", "t.no_si_transporteur"),
					ipsPusherMap.Create("t.typepalier"),
				};
		}

		protected override void ComputeAdditionalGetDataQueryJoins(System.Text.StringBuilder StringToComplete, ipsSite Config)
		{
			base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);			
            StringToComplete.Append("LEFT JOIN si_transporteur AS tr ON (tr.no_si_transporteur = t.no_si_transporteur) ");
		}

        protected override bool ComputeAdditionalGetDataWhere(System.Text.StringBuilder StringToComplete, ipsSite Config)
        {
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
			// The site number is appended as is, without quotes.
			StringToComplete.Append("tr.no_si_site = ");
			StringToComplete.Append(Config.NoSiSite);
			return true;
		}

		protected override void DeleteDetector(System.Text.StringBuilder StringToComplete, ipsSite Config)
		{
			// A grid is judged by its carrier's quarantine flag, not by a flag of its own.
			StringToComplete.Append("(tr.quarantaine = 0)");
        }
    }
}
