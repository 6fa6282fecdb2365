/*
 * Converts the target order into a reservation at store NoMagasin, with Validity defaulting to 2
 * when the request omits it; order lookup, saving and the returned number come from
 * SOAPRequestWithinCde.Process.
 */
using System.Data;
using LoadResources;
using sydaZo.GestionCdes;
using RepGestionBase;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using InfosReaders;
using RepGestionSQL;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire.TacheCron;
using Parametre;
using System.Windows.Forms;
using PlugIns;
using IOLicence;
using NetworkLayer.Utilitaires;
using System.Xml.Serialization;

namespace sydaZo.Importation.Requests
{
	public class SOAPRequestUseResa : SOAPRequestWithinCde
	{
		public string		NoMagasin = "";
		public int		Validity = 2;
		
		public override string HumanName()
		{
			return LoadResources.LoadPack.Translate("Réservation");
		}
		
		public override void ProcessWithinCde(CommandeClient CurrentCde, ContexteMetier Context, IDbConnection SqlConnection)
		{
			CurrentCde.ConvertToReservation(Context, NoMagasin, Validity, true);
		}
	}
}
