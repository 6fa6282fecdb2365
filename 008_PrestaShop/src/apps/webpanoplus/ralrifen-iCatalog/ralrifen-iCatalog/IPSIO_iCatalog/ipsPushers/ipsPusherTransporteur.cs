/*
 * Pushes carriers with their name and description. The quarantaine field is computed rather than
 * copied: it is 1 when the carrier is quarantined or its t.no_si_site differs from the value
 * substituted for {2}, so such carriers are sent flagged rather than left out.
 */
using System.Web;
using TemplateObjet;
using RepCommon;
using RepGestionSQL;

namespace sydaZo.GARLEVEX.ipsPushers
{
    class ipsPusherTransporteur : ipsPusher
    {
        public ipsPusherTransporteur() : 
            base(
                "transporteur",
                "si_transporteur",
                "t",
                100,
                LoadResources.LoadPack.PseudoTranslate("Transporteurs")
                )
        {
            this._Maps =
                new ipsPusherMap[] {
                        ipsPusherMap.Create(
                            "no_transporteur",
                            "t.no_si_transporteur"
                            ),
                        ipsPusherMap.Create(
                            "t.nom"
                            ),
                        ipsPusherMap.Create(
                            "t.description"
                            ),
                        ipsPusherMap.Create(
                            "quarantaine",
                            "CASE WHEN (t.quarantaine <> 0 OR t.no_si_site <> {2}) THEN 1 ELSE 0 END"
                            )
                        };
        }
        
        protected override void OnBeforeDataQuery()
        {
            base.OnBeforeDataQuery();
        }
    
    }
}
