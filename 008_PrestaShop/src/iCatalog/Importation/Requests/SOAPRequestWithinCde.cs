/*
 * Base for requests that act on one customer order. Process finds the order by its internal or
 * external number, lets the subclass change it on a pooled connection, then saves it and returns
 * the saved order number.
 */
using System.Data;
using System.Text;
using LoadResources;
using sydaZo.GestionCdes;
using RepGestionBase;
using ralrifen_Systeme.Utilitaire;
using System.Diagnostics;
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
	public abstract class SOAPRequestWithinCde : SOAPRequest
	{
		public string	IdCde = "";
		public bool	IsIdExternal;
		
		public abstract void ProcessWithinCde(CommandeClient CurrentCde, ContexteMetier Context, IDbConnection SqlConnection);
		
		public override string Process(ContexteMetier Context, System.Text.StringBuilder ReturnMsg)
		{
			_AssureIsANo("IdCde", IdCde);
			
			CommandeClient	Cde;
			
			if (IsIdExternal)
				Cde = CommandeClient.CreateFromExternalNoCdeClient(Context.ProgressTraitment, Context.Pool, Context.UserParams, IdCde);
			else
				Cde = CommandeClient.CreateFromNoCdeClient(Context.ProgressTraitment, Context.Pool, Context.UserParams, IdCde);

				
			if (Cde == null)
				throw new SOAPException(LoadResources.LoadPack.StringFormat("La commande client {0} est introuvable dans la base !", IdCde));
			
			// The state is captured before the change, so the announcement below fires only when
			// this request moves the order into PAYEE.
			CdeClientState	CdeState = Cde.Etat;
			
			// The connection is released in finally even when the subclass throws; in that case
			// the order is not saved.
			IDbConnection	SQLCon = Context.Pool.GetConnection(Context.ProgressTraitment);
			try
			{
				ProcessWithinCde(Cde, Context, SQLCon);
			}
			finally
			{
				Context.Pool.Delock(SQLCon);
			}
			
			string NoReturn = ExtractNoFromReturn(Cde.Sauvegarde(Context), "si_entcdecli");
			if (Cde.Etat == CdeClientState.PAYEE && CdeState != CdeClientState.PAYEE)
				Cde.AnnounceCommande(Context);

			return NoReturn;
		}
	}
}
