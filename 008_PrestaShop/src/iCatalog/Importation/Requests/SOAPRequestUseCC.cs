/*
 * Records a payment on an order from an amount given in hundredths. The payment method is resolved
 * either from TypeReg or from a fixed number chosen by TypePayment, then checked against the
 * reglement table. A non-push request carrying an authorization id is refused when that
 * transaction is already stored for the order. A push request stores the payment under the
 * sender's Id unless that Id already exists.
 */
using System;
using System.Data;
using System.Text;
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
	public class SOAPRequestUseCC : SOAPRequestWithinCde
	{
		public string		TypeReg = "";
		
		/// <summary>
		/// Amount in hundredths of the currency unit; 1250 becomes 12.50m further down, because the
		/// decimal divisor keeps the cents.
		/// </summary>
		public int		Montantx100;
		public int		TypePayment;
		public string		AuthorizationId = "";
		public string		Id = "";
		
		public override string HumanName()
		{
			return LoadResources.LoadPack.Translate("Paiement par carte bancaire");
		}
		
		public override void ProcessWithinCde(CommandeClient CurrentCde, ContexteMetier Context, IDbConnection SqlConnection)
		{
			// A zero amount records nothing and skips every check below, including the payment
			// type check.
			if (Montantx100 == 0)
				return;
			
			string	NoReg, RegName;

			// The fixed number and name are used only when TypeReg is empty, yet an unknown
			// TypePayment still throws even when TypeReg is set.
			switch(TypePayment)
			{
				case (0):
					NoReg = "114688";
					RegName = "carte bancaire";
					break;
				case (1):
					NoReg = "163840";
					RegName = "chèque";
					break;
				case (2):
					NoReg = "196608";
					RegName = "virement";
					break;
				case (3):
					NoReg = "98304";
					RegName = "espèces";
					break;
				default:
					throw new SOAPException(LoadResources.LoadPack.StringFormat("Type de paiement {0} inconnu ou non géré !", TypePayment));
			}
			
			// The duplicate check needs both an authorization id and an order that already has a
			// number; any returned row aborts the request.
			if (AuthorizationId != null && AuthorizationId != "" && !IsFromPush && CurrentCde.NoCde != null && CurrentCde.NoCde != "")
			{
				// On a une transaction réseau, on vérifie juste que on ne l'a pas déjà enregistré
				
				SQLDirectReader	TransacReader = new SQLDirectReader(Context.Pool,
						    string.Format("SELECT no_si_modreg FROM si_modreg WHERE no_si_entcdecli = '{0}' AND transacid = '{1}'",
						    	CurrentCde.NoCde.Replace("'", "''"),
						    	AuthorizationId.Replace("'", "''")));
				TransacReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
						throw new Exception(LoadResources.LoadPack.Translate("La transaction a déjà été enregistrée !"));
				};
				TransacReader.Execute(Context.ProgressTraitment);
			}

			string	no_reglement = "";
			
			string SQLQry;
			// TypeReg is lowered and its quotes doubled before the lookup; if several rows match,
			// the last one read wins.
			if ((TypeReg != "")&&(TypeReg != null))
			{
				// Recheche du moyen de reglement par type de reglement
				SQLQry = string.Format("SELECT no_reglement FROM reglement WHERE type_reg = '{0}'", TypeReg.ToLower().Replace("'", "''"));
			}
			else
			{	// Reliquat moyen de règlement en dur
				SQLQry = string.Format("SELECT no_reglement FROM reglement WHERE no_reglement = '{0}'", NoReg);
			}
			
			SQLDirectReader	RegReader = new SQLDirectReader(Context.Pool, SQLQry);
			RegReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
			{
				while (SqlDataResult.DataReader.Read())
				{
					no_reglement = SqlDataResult.DataReader.GetString(0);
				}
			};
			RegReader.Execute(Context.ProgressTraitment);

			if (no_reglement == "")
			{
				if ((TypeReg != "")&&(TypeReg != null))
				{
					throw new SOAPException(LoadResources.LoadPack.StringFormat("Mode de règlement {0} introuvable !!", TypeReg));
				}
				else
				{
					throw new SOAPException(LoadResources.LoadPack.StringFormat("Mode de paiement {0} introuvable !!", RegName));
				}
			}
			
			// Checking for an existing si_modreg row with the sender's Id means a repeated push of
			// the same payment adds nothing.
			if (IsFromPush)
			{
				// Le client a envoyé son idenfiant unique de règlement, on utilise
				// AddReglement, qui va renvoyer le No unique du règlement, pour renvoyer le No réel à l'émetteur, qui ainsi pourra insérer le
				// règlement dans l'envoit post iCatalog

				_AssureIsANo("Id", Id);
				
				string	existTag = "";
				
				SQLDirectReader	ExistReader = new SQLDirectReader(Context.Pool, string.Format("SELECT no_si_modreg FROM si_modreg WHERE no_si_modreg = '{0}'", Id));
				ExistReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
						existTag = SqlDataResult.DataReader.GetString(0);
				};
				ExistReader.Execute(Context.ProgressTraitment);
				
				if (existTag == "")
					CurrentCde.RecordReglement(Context, Id, no_reglement, "", Montantx100 / 100m, AuthorizationId, false);
			}
			else
				CurrentCde.AddReglement(Context, no_reglement, Montantx100 / 100m, AuthorizationId);
		}
	}
}
