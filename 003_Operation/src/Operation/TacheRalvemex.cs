/*
 * Exports stock data to numbered text files for the Ralvemex exchange, as a scheduled task driven
 * by CronArgsRalvemex settings. Run reads a file counter from the user configuration and first
 * looks in the export folder for files that already carry that number. It then runs each enabled
 * export in a fixed order: articles, outgoing orders, transfers, then client orders. Each
 * successful export writes one file named with the current counter, then advances and saves the
 * counter, so exports in the same run get consecutive numbers. The two SQL builders at the end
 * supply the row selections that the transfer and client-order exports pass to YieldExportMvt.
 */
using System;
using System.Collections.Generic;
using RepGestionBase;
using RepGestionBase.DAO.EntityBase.CatalogueData;
using RepGestionBase.DAO.EntityBase.OperationData;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.Tools;
using IOLicence;
using RepGestionBase.RELATION;
using LoadResources;
using RepGestionBase.Import;
using NetworkLayer.Utilitaires;
using norteRo.Tache;
using norteRo.Tache.ExportFichier;
using mellaNia.MetierRef;
using norteRo.Metier.Saisie;
using System.IO;
using logger;
using norteRo.Metier.Mouvement;
using piu_Systeme.Utilitaire;
using RepCommon;
using RepGestionBase.Export;

namespace evleNex
{
    /// <summary>
    /// Scheduled task typed by CronArgsRalvemex; _Configuration is not declared here, so it comes
    /// from the base class, and every branch of Run reads it.
    /// </summary>
    public class TacheRalvemex : CronTacheWithArgs<CronArgsRalvemex>
    {
        /// <summary>
        /// Set from ctx.Logs at the start of each run and passed by ref to the export generators,
        /// which may therefore replace it; the closing log link is built from whatever it holds at
        /// the end.
        /// </summary>
        private ULog _ULog;

        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {

            // Success is the default; the early returns for an empty export set only Message, so
            // those runs still end with IsError false.
            OutArgs.IsError = false;

            // Every log entry of the run goes to the scope opened here, and the using block closes
            // it on the early returns too.
            using (ctx.UseLog("Exportation", true, true, false, false, (string)null))
            {
                _ULog = ctx.Logs;

                _ULog.Info(LoadPack.Translate("Exportation de sed"));
                _ULog.Info(LoadPack.Translate("Récupération des informations sur le compteur du fichier"));

                // With all four export flags off there is nothing to export, and the run ends as a
                // normal, non-error run.
                if (_Configuration.ExportArticle == false && _Configuration.ExportCde == false && _Configuration.ExportCdeClient == false && _Configuration.ExportTranfert == false )
                {
                    OutArgs.IsError = false;
                    OutArgs.Message = _ULog.Info(LoadPack.Translate("Aucun Export n'est autorisé à ce moment de la journée.")).Message;
                    return;
                }


                // Picks the configuration variable that numbers the files; the first enabled flag
                // among article, order and transfer wins, and a run with only ExportCdeClient
                // keeps the article counter set here.
                string Ralvemex = "ralvemexcptarticle";
                Int32 No_Site = Convert.ToInt32(_Configuration.No_Si_Site);
                if (_Configuration.ExportArticle)
                    Ralvemex = "ralvemexcptarticle";
                else if (_Configuration.ExportCde)
                    Ralvemex = "ralvemexcptcde";
                else if (_Configuration.ExportTranfert)
                    Ralvemex = "ralvemexcpttra";


                // A missing variable reads as 0; Convert.ToInt32 throws if the stored text is not
                // a number.
                Int32 RalvemexParam = Convert.ToInt32(ctx.Daemon.Config.utilisateur.GetVariable(Ralvemex, "0"));

                // Becomes true once the search below gives up on the configured counter and
                // switches to a random one.
                bool randomExport = false;

                FileInfo[] Listfi;
                DirectoryInfo ODir;
                Int32 i = 1;
                // Looks for files S<counter>*.txt already in the export folder, and an empty
                // result ends the search at once. The pattern matches by prefix, so counter 5 also
                // matches S51_x.txt. The counter does not change between passes, so if files stay
                // present, i reaches 5 on the fourth pass and the counter is replaced by a random
                // value below 100000. If files for that value also stay present for four more
                // passes, the loop stops with Listfi still non-empty.
                do
                {
                    ODir = new DirectoryInfo(_Configuration.URL.Path);
                    Listfi = ODir.GetFiles("S" + RalvemexParam + "*.txt");
                    if (Listfi.Length == 0)
                        break;
                    _ULog.Info(LoadPack.StringFormat("Fichier S{0}... trouvé\r\n", RalvemexParam));
                    _ULog.Info(LoadPack.Translate("Tentative du recherche de fichier ") + i);
                    i++;
                    if (i == 5)
                    {
                        i = 1;
                        if (randomExport == true)
                        {
                            break;
                        }
                        randomExport = true;
                        _ULog.Info(LoadPack.Translate("Nombreuses tentatives de recherche ! On va donc tenter une recherche aléatoire sur le premier fichier disponible."));
                        RalvemexParam = new Random().Next(100000);
                    }
                } while (true);

                // Files are still listed here only when both rounds found files, and the random
                // counter is then saved. If the random value matched nothing, the list is empty
                // and that value is used for this run without being saved here.
                if (randomExport == true && Listfi.Length > 0)
                {
                    _ULog.Warn(LoadPack.StringFormat("Fichier S{0}... lu.", RalvemexParam));
                    ctx.Daemon.Config.utilisateur.DefinirVariable(Ralvemex, RalvemexParam.ToString());
                    ctx.Daemon.Config.utilisateur.Save(false);
                }

                // Article and client-order exports need at least one transport code mapping. This
                // check runs after the counter search, so a random counter may already have been
                // saved.
                if (_Configuration.CodeTransPorts.Count == 0
                    && (_Configuration.ExportArticle
                    || _Configuration.ExportCdeClient))
                {
                    OutArgs.IsError = true;
                    OutArgs.Message = _ULog.Error(LoadPack.Translate("Aucun code transporteur n'a été défini pour convertir le code transport des autres systèmes. Il est conseillé d'en saisir afin de ne pas risquer un blocage ou un rejet sur Ralvemex")).Message;
                    return;
                }

                // Article export. Unlike the later exports, the file name template is passed
                // unformatted, together with RalvemexParam. A result without a value is treated as
                // nothing to export: the error is logged and the run stops before the remaining
                // exports, leaving the counter unchanged.
                if (_Configuration.ExportArticle)
                {
                    API.SubstituteStatusOpalesque SS = new API.SubstituteStatusOpalesque();

                    if (new YieldExportArticle(ctx, MetierRef.TypePrestationTypeStocks.Arrivee, _Configuration.CodeSociete, _Configuration.No_Magasin, _Configuration.No_Si_Site
                        , ref _ULog, (System.Collections.Generic.List<MetierRef.TypeTaille>)null, (List<MetierRef.ArticleModele>)null
                        , (System.Collections.Generic.Dictionary<Int64, NomenclatureBase.ColonneDuree>)null, false
                        , _Configuration.Compression, false, _Configuration.URL.Path + @"S{0}_{1:yyMMddHHmmss}_" + ctx.Daemon.Config.No_Site + ".txt", RalvemexParam, true, ref SS
                        , DateTime.MinValue, @"ec_elt,nomen1,nomen2,nomen3,nomen4,no_type_taille,no_prod,code_modele,libelle,code_couleur,libcoul,code_matiere"
                        , 6, 0
                        , no_site: No_Site).HasValue)
                    {
                        // Pre-increment: the file just written used the old value, and the stored
                        // value is the next one. Example: counter 7 gives S7_..., then 8 is saved
                        // and used by the next enabled export in this run.
                        ctx.Daemon.Config.utilisateur.DefinirVariable(Ralvemex, (++RalvemexParam).ToString());
                        ctx.Daemon.Config.utilisateur.Save(false);
                    }
                    else
                    {
                        OutArgs.Message = _ULog.Error(LoadPack.Translate("La tache du fichier d'envoi des articles a été cloturé car aucun article n'est disponible")).Message;
                        return;
                    }
                }

                if (_Configuration.ExportCde)
                {
                    // Outgoing orders are limited to two stock types, taken by index from
                    // TypeStock.TypeStocks.
                    List<MetierRef.TypeStock> TypeStocksDispo = new List<MetierRef.TypeStock>();
                    TypeStocksDispo.Add(MetierRef.TypeStock.TypeStocks[8]);
                    TypeStocksDispo.Add(MetierRef.TypeStock.TypeStocks[1]);

                    // The name is formatted here: {0} is the counter, {1} is the current time as
                    // yyMMddHHmmss, then the daemon's site number follows. With counter 8 and site
                    // 3 the file is S8_<timestamp>_3.txt under URL.Path.
                    if (YieldExportCde.GenereFichierComptable(
                        ctx, string.Format(_Configuration.URL.Path + @"S{0}_{1:yyMMddHHmmss}_" + ctx.Daemon.Config.No_Site + ".txt", RalvemexParam, DateTime.Now), _Configuration.Compression, "", _Configuration.CodeSociete, _Configuration.No_Magasin, "", "", DateTime.MinValue, DateTime.MinValue, ref _ULog, Convert.ToChar(6), '\0', false, false,
                        MetierRef.TypePrestationTypeStocks.Depart,
                        MetierRef.PrestationTypeStock.PTSTousType,
                        MetierRef.Destination.None,
                        MetierRef.TypeStock.TousType(),
                        TypeStocksDispo,
                        "\"",
                        "", 0, "", "", null, true, @"Export_comptable_{5}_{0}_{1}_{2:yyMMddHHmmss}.txt", No_Site, 0, 100000
                        ).HasValue)
                    {
                        ctx.Daemon.Config.utilisateur.DefinirVariable(Ralvemex, (++RalvemexParam).ToString());
                        ctx.Daemon.Config.utilisateur.Save(false);
                    }
                    else
                    {
                        OutArgs.Message = _ULog.Error(LoadPack.Translate("La tache du fichier d'envoi des commandes a été cloturé car aucune commande sortie n'est disponible")).Message;
                        return;
                    }
                }

                if (_Configuration.ExportTranfert)
                {
                    // The transfer selection is filtered on the negated value of the TSMS movement
                    // type.
                    string cmd = GetSQLOnlyFileCreate(ctx, _Configuration.CodeSociete, _Configuration.No_Magasin, -(int)MetierMvt.TypeUniversalMvt.TSMS);

                    if (YieldExportMvt.GenereFichierComptable(ctx, string.Format(_Configuration.URL.Path + @"S{0}_{1:yyMMddHHmmss}_" + ctx.Daemon.Config.No_Site + ".txt", RalvemexParam, DateTime.Now), _Configuration.Compression, "", _Configuration.CodeSociete, _Configuration.No_Magasin, "", "", DateTime.MinValue, DateTime.MinValue, ref _ULog, Convert.ToChar(6), '\0', false, false, true
                        , MetierMvt.TypeMvtG.Transfert
                        , TypePrestationTypeStocks.DepartAcces
                        , PrestationTypeStock.PTSPrestation
                        , cmd
                        , @"Export_comptable_{4}_{0}_{1}_{2:yyMMddHHmmss}.txt", No_Site, 0, 100000).HasValue)
                    {
                        ctx.Daemon.Config.utilisateur.DefinirVariable(Ralvemex, (++RalvemexParam).ToString());
                        ctx.Daemon.Config.utilisateur.Save(false);
                    }
                    else
                    {
                        OutArgs.Message = _ULog.Error(LoadPack.Translate("La tache du fichier d'envoi des transfert a été cloturé car aucun transfert n'est disponible")).Message;
                        return;
                    }
                }

                // The client-order branch writes two files: first the movements chosen by
                // GetSQLOnlyFileCreateClient through YieldExportMvt, then orders of a single stock
                // type through YieldExportCde. Each success advances the counter, so the two files
                // get consecutive numbers, and a failure of either one stops the run.
                if (_Configuration.ExportCdeClient)
                {
                    string cmd = GetSQLOnlyFileCreateClient(ctx, _Configuration.CodeSociete, _Configuration.No_Magasin, 1);
                    if (YieldExportMvt.GenereFichierComptable(ctx, string.Format(_Configuration.URL.Path + @"S{0}_{1:yyMMddHHmmss}_" + ctx.Daemon.Config.No_Site + ".txt", RalvemexParam, DateTime.Now), _Configuration.Compression, "", _Configuration.CodeSociete, _Configuration.No_Magasin, "", "", DateTime.MinValue, DateTime.MinValue, ref _ULog, Convert.ToChar(6), '\0', false, false, false
                        , MetierMvt.TypeMvtG.Commande
                        , TypePrestationTypeStocks.DepartAcces
                        , PrestationTypeStock.PTSPrestation
                        , cmd
                        , @"Export_comptable_{4}_{0}_{1}_{2:yyMMddHHmmss}.txt", No_Site, 0, 100000).HasValue)
                    {
                        ctx.Daemon.Config.utilisateur.DefinirVariable(Ralvemex, (++RalvemexParam).ToString());
                        ctx.Daemon.Config.utilisateur.Save(false);
                    }
                    else
                    {
                        OutArgs.Message = _ULog.Error(LoadPack.Translate("La tache du fichier d'envoi des dépot a été cloturré car aucun dépot n'est disponible")).Message;
                        return;
                    }

                    // Named with the counter already advanced after the first client-order file.
                    if (YieldExportCde.GenereFichierComptable(ctx, string.Format(_Configuration.URL.Path + @"S{0}_{1:yyMMddHHmmss}_" + ctx.Daemon.Config.No_Site + ".txt", RalvemexParam, DateTime.Now), _Configuration.Compression, "", _Configuration.CodeSociete, _Configuration.No_Magasin, "", "", DateTime.MinValue, DateTime.MinValue, ref _ULog, Convert.ToChar(6), '\0', false, false,
                    MetierRef.TypePrestationTypeStocks.Depart,
                    MetierRef.PrestationTypeStock.PTSPrestation,
                    MetierRef.Destination.None,
                    MetierRef.TypeStock.TousType(),
                    new MetierRef.TypeStock[] { MetierRef.TypeStock.TypeStocks[1] },
                    "QQV@!",
                    "", 0, "", "", null, true, @"Export_comptable_{5}_{0}_{1}_{2:yyMMddHHmmss}.txt", No_Site, 0, 100000
                    ).HasValue)
                    {
                        ctx.Daemon.Config.utilisateur.DefinirVariable(Ralvemex, (++RalvemexParam).ToString());
                        ctx.Daemon.Config.utilisateur.Save(false);
                    }
                    else
                    {
                        OutArgs.Message = _ULog.Error(LoadPack.Translate("La tache du fichier d'envoi des dépot a été cloturré car aucun dépot n'est disponible")).Message;
                        return;
                    }
                }

                // Reached only when every enabled export succeeded; the link to the run's log is
                // appended to the message.
                _ULog.Info(LoadPack.Translate("Fin d'envoi de fichier"));
                OutArgs.Message += "\n" + API.SUlogInfo.GetLien(_ULog);
            }
        }

        /// <summary>
        /// Sql pour récupérer les commandes clients pour ralvemex
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="CodeSociete"></param>
        /// <param name="CodeMagasin"></param>
        /// <param name="No_TypEnt"></param>
        /// <returns></returns>
        protected string GetSQLOnlyFileCreateClient(ContexteReplicateur ctx, string CodeSociete, string CodeMagasin, Int32 No_TypEnt)
        {
            // A null store code becomes an empty string, and single quotes are doubled so the
            // value stays inside the SQL literal.
            string CodeSocieteM = NomenclatureBase.NomenClatureMagasin.GetCodeMagasin(CodeSociete, CodeMagasin);
            // Selects export numbers of client order lines still at no_export 0, whose order
            // status is neither A nor B, for the resolved store.
            string sql = @"SELECT 
    entsvtcli.no_export
FROM
   Entsvtcli(nolock),
   I_Svtcli(nolock),
   EntCde_Cli (nolock)
WHERE entsvtcli.no_export =0 
   AND EntCde_Cli.Status!='A'
   AND EntCde_Cli.Status!='B'
   AND EntSvtcli.No_EntCdeCli=EntCde_Cli.No_EntCdeCli
AND code_mag = '" + (CodeSocieteM ?? "").Replace("'", "''") + "' ";
            return sql;
        }
        /// <summary>
        /// Sql pour récupérer les transfert vers chez ralvemex (autre mouvement d'entrée sérvant de test)
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="CodeSociete"></param>
        /// <param name="CodeMagasin"></param>
        /// <param name="No_TypEnt"></param>
        /// <returns></returns>
        protected string GetSQLOnlyFileCreate(ContexteReplicateur ctx, string CodeSociete, string CodeMagasin, Int32 No_TypEnt)
        {
            // The store code is resolved and quoted the same way as in the client query.
            string CodeSocieteM = NomenclatureBase.NomenClatureMagasin.GetCodeMagasin(CodeSociete, CodeMagasin);
            // Selects global movement numbers of this store's movements of type No_TypEnt that are
            // still marked AUCUNS for export and have a global number of zero or less. No_TypEnt
            // goes into the IN list as its numeric text.
            string sql = @"SELECT 
    no_mvt_mag_global
FROM
   entmvtmag,
   mvtmag
WHERE entmvtmag.no_mvt_mag = mvtmag.no_mvt_mag
AND code_mag = '" + (CodeSocieteM ?? "").Replace("'", "''") + "' AND entmvtmag.no_typ_mag IN (" + No_TypEnt + @") AND (entmvtmag.no_export = 'AUCUNS') AND (entmvtmag.no_mvt_mag_global <= 0) ";
            return sql;
        }
    }
}
