/*
 * Turns an imported internet order into a sale. The order must be fully paid, and it is confirmed
 * under the site's preparer profile. When quantities remain to be shipped, a carrier is made sure
 * of before parcels for the remaining quantity are created and confirmed.
 */
using System;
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
	public class SOAPRequestDoVte : SOAPRequestWithinCde
	{
		public override string HumanName()
		{
			return LoadResources.LoadPack.Translate("Commande -> Vente");
		}
		
		public override void ProcessWithinCde(CommandeClient CurrentCde, ContexteMetier Context, IDbConnection SqlConnection)
		{
			// Any non-zero balance, positive or negative, blocks the sale.
			if (CurrentCde.ResteAPayer != 0)
				throw new Exception("Règlements non équilibrés !");
			
			CurrentCde.SetProfilDeTravail(InfosProfil.CreateFromNo(Context.ProgressTraitment,
				new SqlDirectConnection(Context.Pool, SqlConnection),
				CurrentCde.SiteInternet.No_Profil_Preparateur));

			CurrentCde.Confirme(Context);
			
			// When nothing is left to ship after confirmation, no carrier is needed and the order
			// stays as confirmed.
			if (CurrentCde.QteRestante > 0)
			{
				if (CurrentCde.Transporteur == null || CurrentCde.Transporteur.NoTransporteur == null || CurrentCde.Transporteur.NoTransporteur == "")
				{
					InfosTransporteur[]	Trans = InfosTransporteur.CreateForPays(Context.ProgressTraitment,
						new SqlDirectConnection(Context.Pool, SqlConnection), new [] {CurrentCde.AdresseLivraison.Pays.NoPays});
					
					// Only the first carrier serving the delivery country is taken; with an empty
					// result the carrier stays unset and the check below throws.
					for(int i = 0; i < Trans.Length; i++)
					{
						InfosTransporteur T = Trans[i];
						CurrentCde.Transporteur = T;
						break;
					}
				}
				
				if (CurrentCde.Transporteur == null || CurrentCde.Transporteur.NoTransporteur == null || CurrentCde.Transporteur.NoTransporteur == "")
					throw new Exception("Aucun transporteur défini !");
				
				// Parcels are built from the remaining quantities and confirmed as sent in one
				// call.
				CurrentCde.ConfirmationEnvoiColis(Context.ProgressTraitment,
					CurrentUser.Params, Context.Pool, CurrentCde.CreationColisAvecQteRestante(true));
			}
		}
	}
}
