/*
 * Records a voucher payment on an order. IdBon must be a number and is passed as a long. When the
 * request comes from a push, the sender's own payment Id is checked and passed along too;
 * otherwise null is passed in its place.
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
	public class SOAPRequestUseBon : SOAPRequestWithinCde
	{
		public string		IdBon = "";
		public string		Id = "";
		
		public override string HumanName()
		{
			return LoadResources.LoadPack.Translate("Utilisation d'un bon");
		}
		
		public override void ProcessWithinCde(CommandeClient CurrentCde, ContexteMetier Context, IDbConnection SqlConnection)
		{
			_AssureIsANo("IdBon", IdBon);
			
			if (IsFromPush)
			{
				_AssureIsANo("Id", Id);
				CurrentCde.AddReglementBon(Context, Convert.ToInt64(IdBon), Id);
			}
			else
				CurrentCde.AddReglementBon(Context, Convert.ToInt64(IdBon), null);
		}
	}
}
