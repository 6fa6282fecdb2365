/*
 * Runs SOAP order imports for the internet site, both as a scheduled task and as a plugin. The
 * cron task takes its server address from its XML-serializable arguments. It then looks up the
 * plugin entry registered under "soap-internet" and launches it with the message and the SQL
 * connection. SOAPInternetSite parses that message, runs each request in turn and stores their
 * collected output in the environment's NoReturns.
 */
using System;
using System.Text;
using System.Windows.Forms;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire.TacheCron;
using RepGestionSQL;
using TemplateObjet;
using NetworkLayer.Utilitaires;
using ralrifen_Systeme.Utilitaire;
using InfosReaders;
using System.Security.Cryptography;
using sydaZo.GestionCdes;
using sydaZo.GestionCdes.Enums;
using PlugIns;
using sydaZo.Importation.Requests;

namespace sydaZo.Importation
{
	public class ImportSOAPInternetSiteCronArgs : SerializableXml<ImportSOAPInternetSiteCronArgs>
	{
		/// <summary>
		/// Default address used when the task arguments carry none; GetImportConfiguration hands
		/// this value to the base import task.
		/// </summary>
		public VNWURL	ServerURL = new VNWURL("localhost", 110);
	}
	
	public class ImportSOAPInternetSite : CronTacheImportSOAP<ImportSOAPInternetSiteCronArgs>
	{		
		protected override VNWURL GetImportConfiguration()
		{
			return _Configuration.ServerURL;
		}
		
		protected override void ProcessSOAP(ContexteReplicateur ctx, SOAPEnvironment SOAP_Env)
		{
			// The entry name must match the PluginSOAP registered in PluginImport.GetEntries,
			// otherwise the lookup yields null and the task throws below.
			PluginSOAP	SOAP_Deserialize = PluginManager.DefaultManager.SearchSOAPByEntryName("soap-internet");
			
			if (SOAP_Deserialize == null)
				throw new NotSupportedException(LoadResources.LoadPack.Translate("Le plugin iCatalog n'a pas été trouvé !"));
				
			// On an isolated daemon the message is not processed at all and no error is raised.
			if (!ctx.Daemon.IsIsolated)
				SOAP_Deserialize.Launch(new PluginSOAP.PluginSOAPEnvironment(
						ctx.ProgressTraitment,
						SOAP_Env.SqlConnection, SOAP_Env.SOAPMessage,
						ctx.Rights, ctx.Daemon.Licence, ctx.RepEnvironment));
		}
	}
	
	public class PluginImport : Plugin
	{
		protected override string GetName()
		{
			return "ImportSOAPInternetSite";
		}
		
		protected override IOLicence.IOLicenceOptions[] GetLicenceNeed()
		{
			return new [] {IOLicence.IOLicenceOptions.iCatalog};
		}
		
		protected override PluginEntry[] GetEntries()
		{
			// Registers two entries: the cron task that fetches messages, and the SOAP handler
			// that the task later finds by name.
			return new PluginEntry[] {
				new PluginCronTache(LoadResources.LoadPack.Translate("Importation des commandes Internet"), typeof(ImportSOAPInternetSite), "iCatalog.PluginsTacheCron.ArgsImportSOAPInternetSiteConf, iCatalog", LoadResources.LoadPack.Translate("Import - Export"), new IOLicence.CSTRights[]{}),
				new PluginSOAP("soap-internet", typeof(SOAPInternetSite))
			};
		}
	}
	
	public class SOAPInternetSite : IPluggable
	{
		public void RunPlug(PluginEntry Options, object Param)
		{
			PluginSOAP.PluginSOAPEnvironment	SOAP_Env = (PluginSOAP.PluginSOAPEnvironment) Param;
			RepEnvironment	RepEnv = (RepEnvironment) SOAP_Env.Context;
			SOAPMsg		SOAPMessage;
			
			// An empty message and one that parses to null both end in the catch below, so callers
			// see the same outer exception with the detail as its inner exception.
			try
			{
				if (SOAP_Env.SOAPMessage == null || SOAP_Env.SOAPMessage == "")
					throw new SOAPException(LoadResources.LoadPack.Translate("Import vide !"));
					
				SOAPMessage = SOAPMsg.LoadFromXMLWithError(SOAP_Env.SOAPMessage);
				if (SOAPMessage == null)
					throw new SOAPException(LoadResources.LoadPack.Translate("Message vide !"));
				
			}
			catch(Exception SOAP_Bad_Coded)
			{
				throw new Exception(LoadResources.LoadPack.Translate("Le message SOAP n'a pas pu être décodé !"), SOAP_Bad_Coded);
			}
			
			StringBuilder	ReturnMsg = new StringBuilder();
			
			// Requests run in message order, each with a fresh ContexteReplicateur but the same
			// connection and ReturnMsg; an exception from one stops the remaining ones.
			foreach(SOAPRequest Req in SOAPMessage.Requests)
				Req.Process(new ContexteReplicateur(SOAP_Env.Traitment, RepEnv, SOAP_Env.SqlConnection), ReturnMsg);
			
			SOAP_Env.NoReturns = ReturnMsg.ToString();
			// Listeners are told only after every request has run and NoReturns has been set.
			if (EvPlugIn != null)
				EvPlugIn(this, EventArgs.Empty);
		}
		
		public event EventHandler EvPlugIn;
	}
}
