/*
 * Records one visit by adding 1 to nb_visits on the si_critmod row named by IdSICritmod, through
 * an update instruction. The same update also writes the criterion and site numbers. All three ids
 * must be numbers, and the method returns null.
 */
using System.Text;
using LoadResources;
using RepCommon;
using RepGestionBase;
using TemplateObjet;
using RepGestionBase.Utilitaire.TacheCron;

namespace sydaZo.Importation.Requests
{
	public class SOAPRequestVisit: SOAPRequest
	{
        public string IdCritmod = "";
        public string IdSICritmod = "";
        public string IdSite = "";

		public SOAPRequestVisit()
        {
		}

        public override void SetIdSite(string IdSite)
        {
            this.IdSite = IdSite;
        }

        public override string HumanName()
        {
            return LoadResources.LoadPack.Translate("Visite");
        }

        public override string Process(ContexteMetier Context, StringBuilder ReturnMsg)
        {
            _AssureIsANo("IdCritmod", IdCritmod);
            _AssureIsANo("IdSICritmod", IdSICritmod);
            _AssureIsANo("IdSite", IdSite);

            this.TraitmentInstruction(Context, new RepGestionBase.Replication.InstructionUpdate("si_critmod", new RepGestionBase.Replication.Field[] { new RepGestionBase.Replication.Field("no_critmod", IdCritmod), new RepGestionBase.Replication.Field("no_si_site", IdSite), new RepGestionBase.Replication.UField("nb_visits", "1", "+", "") }, IdSICritmod));

            return null;
        }
	}
}
