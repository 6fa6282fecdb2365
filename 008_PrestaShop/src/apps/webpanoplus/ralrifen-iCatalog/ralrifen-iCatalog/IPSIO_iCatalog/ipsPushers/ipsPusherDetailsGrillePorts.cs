/*
 * Pushes shipping-cost grid details, each a threshold value with its charge, for the configured
 * site. Joins reach the grid and its carrier, the WHERE keeps only carriers of Config.NoSiSite,
 * and the deletion test needs carrier, grid and detail all out of quarantine.
 */
using System.Text;
using System.Web;
using TemplateObjet;
using RepCommon;
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherDetailsGrillePorts : ipsPusher
    {
        public ipsPusherDetailsGrillePorts() : 
            base(
                "detailgrilleports",
                "si_det_fports",
                "t",
                100,
                LoadResources.LoadPack.PseudoTranslate("Détails des frais de port")
                )
        {
            // no_grilleports carries the parent grid number so each detail can be linked to its
            // grid.
            this._Maps = 
                new ipsPusherMap[] {
                        ipsPusherMap.Create(
                            "no_detailgrilleports",
                            "t.no_si_det_fports"
                            ),
                        ipsPusherMap.Create(
                            "no_grilleports",
                            "t.no_si_grille_fports"
                            ),
                        ipsPusherMap.Create(
                            "t.valeurpalier"
                            ),
                        ipsPusherMap.Create(
                            "t.montantfrais"
                            )
                        }
                        ;
        }
        protected override void ComputeAdditionalGetDataQueryJoins(StringBuilder StringToComplete, ipsSite Config)
        {
            base.ComputeAdditionalGetDataQueryJoins(StringToComplete, Config);
            // The carrier is reached only through the grid, so the site filter and the carrier
            // quarantine test need both joins.
            StringToComplete.Append("LEFT JOIN si_grille_fports AS gfp ON (gfp.no_si_grille_fports = t.no_si_grille_fports) ");
            StringToComplete.Append("LEFT JOIN si_transporteur AS tr ON (tr.no_si_transporteur = gfp.no_si_transporteur) ");
        }

        protected override bool ComputeAdditionalGetDataWhere(StringBuilder StringToComplete, ipsSite Config)
        {
            // Adds AND only if the base already wrote a condition; true is returned because one
            // now exists.
            if (base.ComputeAdditionalGetDataWhere(StringToComplete, Config))
                StringToComplete.Append(" AND ");
            
            StringToComplete.Append("tr.no_si_site = ");
            StringToComplete.Append(Config.NoSiSite);

            return true;
        }

        protected override void DeleteDetector(StringBuilder StringToComplete, ipsSite Config)
        {
            // A detail counts as deleted when its carrier or its grid is quarantined, not only
            // when the detail itself is.
            StringToComplete.Append("(tr.quarantaine = 0 AND gfp.quarantaine = 0 AND t.quarantaine = 0)");
        }
    }
}
