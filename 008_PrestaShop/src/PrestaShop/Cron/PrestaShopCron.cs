using System;
using LoadResources;
using RepGestionBase;
using RepGestionSQL;
using ralrifen_Systeme;
using ralrifen_Systeme.Utilitaire;
using sydaZo.PrestaShop;
using IOLicence;

namespace sydaZo.PrestaShop.Cron {
	/// <summary>
	/// tâche de synchronisation PrestaShop
	/// </summary>
	public class PrestaShopCron : CronTacheWithArgs<PrestaShopCronArgs> {

		/// <summary>
		/// Logs go under the "prestashop" name. ModernLog and LogSendTrigger are fixed for this
		/// task.
		/// </summary>
		public override string LogName { get { return "prestashop"; } }
		public override bool ModernLog { get { return true; } }
		public override int LogSendTrigger { get { return 2; } }

		/// <summary>
		/// Three checks run in order and each one throws before any connection is made: the
		/// PrestaShop licence option, the main replicator, and not being in isolated mode. After
		/// that, each enabled step runs in turn.
		/// </summary>
		protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs) {

			// test option pour prestashop
			if (ctx.RepEnvironment.Daemon.Licence == null || !ctx.RepEnvironment.Daemon.Licence.ContainsAll(IOLicenceOptions.Export_Prestashop))
				throw new LException("Vous ne disposez pas de l'option de pont PrestaShop, la tâche de synchronisation est désactivée.");

			// le serveur local doit absolument être le réplicateur principal
			if (!ctx.Daemon.IsTLR)
				throw new LException("La tâche d'exportation vers PrestaShop ne fonctionne que sur le service de réplication principal.");

			if (ctx.Daemon.IsIsolated)
				throw new LException("Vous êtes en mode isolé (mode école), la tâche de synchronisation est désactivée.");

			// The finally block runs once all checks have passed. The end message is therefore
			// logged even if an unexpected exception escapes a step.
			try {
				// création du site web service object
				PrestaShopWebService ws = null;
				// A failure here is logged rather than thrown. ws stays null, every step is
				// skipped, and the logged error still sets IsError below.
				try {
					PrestaShopWebSiteConfiguration ws_config = new PrestaShopWebSiteConfiguration(ctx, this._Configuration.No_Site);
					ctx.Logs.Info("Synchronisation avec le site {0}", ws_config._SpecificConfig.URL);
					ws = new PrestaShopWebService(ctx, ws_config, null, false);
				} catch (Exception err) {
					ctx.Logs.Error(err, "Erreur à l'initialisation de la communication");
				}

				if (ws != null) {
					// si recalcul global
					if (this._Configuration.ResyncAll) {
						if (this._Configuration.ExportCatalogue)
							ws.MarkSyncAllProducts();
						if (this._Configuration.ExportStockEtPrix) {
							ws.MarkResyncAllStocks();
							ws.MarkSyncAllPromos();
						}
						if (this._Configuration.SyncClients) {
							// Countries, then addresses, then clients are marked for a full
							// resync.
							ws.MarkResyncAll(ws.PaysExporter);
							ws.MarkResyncAll(ws.AdresseExporter);
							ws.MarkResyncAll(ws.ClientExporter);
						}
					}

					// synchro des clients
					if (this._Configuration.SyncClients) {
						// Each step has its own try block, so a failure in one step still lets the
						// following steps run.
						try {
							ws.SyncClients();
						} catch (Exception err) {
							ctx.Logs.Error(err, "Erreur lors de la synchronisation des clients");
						}
					}

					// import des ventes
					if (this._Configuration.ImportVentes) {
						try {
							ws.ImportSales();
						} catch (Exception err) {
							ctx.Logs.Error(err, "Erreur lors de l'importation des ventes");
						}
					}

					// synchro du catalogue
					if (this._Configuration.ExportCatalogue) {
						try {
							// Depublication runs only if SyncProducts returned without throwing.
							ws.SyncProducts();
							ws.Depublication();
						} catch (Exception err) {
							ctx.Logs.Error(err, "Erreur lors de l'exportation du catalogue");
						}
					}

					// synchro des stocks et des promos (qui dépendent des stocks)
					if (this._Configuration.ExportStockEtPrix) {
						try {
							// If SyncStocks throws, promos are still attempted.
							ws.SyncStocks();
						} catch (Exception err) {
							ctx.Logs.Error(err, "Erreur lors de la synchronisation des stocks et des prix");
						}
						// issue #10372 - Maintenant optionnel
						bool exportPromos = ((int)ws.Configuration._SpecificConfig.Options & 4096) > 0;
						if (exportPromos) {
							try {
								ws.SyncPromos();
							} catch (Exception err) {
								ctx.Logs.Error(err, "Erreur lors de la synchronisation des soldes et promotions");
							}
						}
					}
				}

				// Warnings also count as a failure of the run.
				OutArgs.IsError = ctx.Logs.HasErrors || ctx.Logs.HasWarning;
				if (OutArgs.IsError)
					OutArgs.Message = LoadPack.Translate("La synchronisation avec PrestaShop a fait remonter une ou plusieurs erreurs. Consultez le journal pour obtenir d'avantage d'informations.");
				else
					OutArgs.Message = LoadPack.Translate("La synchronisation avec PrestaShop s'est bien déroulée.");

			} finally {
				ctx.Logs.Info("Fin de la synchronisation");
			}
		}

	}

	/// <summary>
	/// les arguments de la tâche de synchronisation avec prestashop
	/// </summary>
	public class PrestaShopCronArgs : TemplateObjet.SerializableXml<PrestaShopCronArgs> {

		/// <summary>
		/// le numéro du site web à exporter
		/// </summary>
		public long No_Site;

		/// <summary>
		/// exporter/importer toutes les données
		/// </summary>
		public bool ResyncAll;

		/// <summary>
		/// exporter les stocks et les prix (défaut : oui)
		/// </summary>
		public bool ExportStockEtPrix = true;

		/// <summary>
		/// exporter les données du catalogue (défaut : oui)
		/// </summary>
		public bool ExportCatalogue = true;

		/// <summary>
		/// exporter les fiches clients (défaut : oui)
		/// </summary>
		public bool SyncClients = true;

		/// <summary>
		/// importer les ventes (défaut : oui)
		/// </summary>
		public bool ImportVentes = true;

	}

}
