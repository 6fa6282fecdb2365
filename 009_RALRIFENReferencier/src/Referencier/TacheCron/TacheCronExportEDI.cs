using System;
using System.Collections.Generic;
using System.IO;
using LoadResources;
using logger;
using mellaNia.ExportationEDI;
using mellaNia.Utilitaire;
using NetworkLayer.Utilitaires;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using TemplateObjet;

namespace mellaNia.TacheCron
{
    /// <summary>
    /// Arguments de l'exportation EDI des ventes (SLSRPT) : l'émetteur et le destinataire (GLN), le fournisseur dont les marques sont
    /// exportées, la période (les XJouDebut jours avant le jour de l'export, jusqu'à lui), les magasins et les marques avec leurs
    /// identifiants EDI, la variante du message (DalsaDex) et la livraison du fichier (URL : FTP ou dossier ; courriel).
    /// </summary>
    public class CronArgsExportEDI : SerializableXml<CronArgsExportEDI>
    {
        public class MagasinEDI
        {
            public string No_Magasin = "";
            /// <summary>Le GLN du magasin (LOC+162).</summary>
            public string IdentificationDuMagasin = "";
            /// <summary>La référence des ventes du magasin chez le fournisseur (RFF+PQ ; vide : pas de RFF).</summary>
            public string CodeVte_FG = "";
            /// <summary>Le code du magasin pour le fournisseur (NAD+X47 ; vide : pas de NAD+X47).</summary>
            public string Code_X47 = "";
        }

        public class MarqueEDI
        {
            public string No_Marque = "";
            /// <summary>Le GLN du fournisseur de la marque (NAD+SU, NAD+SE) ; vide : le destinataire.</summary>
            public string IdentificationDuFournisseur = "";
        }

        public string IdentificationDeLEmetteur = "";
        public string IdentificationDuDestinataire = "";
        public int XJouDebut = 7;
        public string No_Fournisseur = "";
        public List<MagasinEDI> Magasins = new List<MagasinEDI>();
        public List<MarqueEDI> Marques = new List<MarqueEDI>();
        /// <summary>Le message de Dalsa Dex (ExporteurSlsrptDalsaDex) au lieu du SLSRPT EAN004 ordinaire.</summary>
        public bool DalsaDex;
        public VNWURL URL = new VNWURL();
        public string EmailAddress = "";
        public string EmailSubject = "";
    }

    /// <summary>
    /// Tâche « Exportation EDI » : l'échange SLSRPT des ventes de la période des marques du fournisseur dans les magasins (ExporteurSlsrpt,
    /// ou ExporteurSlsrptDalsaDex), livré à l'URL (FTP ou dossier) et au courriel des arguments.
    /// </summary>
    public class TacheCronExportEDI : CronTacheWithArgs<CronArgsExportEDI>
    {
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            OutArgs.IsError = false;
            using (ctx.UseLog("Exportation EDI", true, true, false, false))
            {
                ULog Log = ctx.Logs;
                IEReplicateur IE = new IEReplicateur(ctx.ProgressTraitment, ctx.SqlConnection, ctx.RepEnvironment, "");
                IE.SetLog(Log);
                if (string.IsNullOrEmpty(_Configuration.No_Fournisseur))
                    throw new UEG_Exception(ErrorSystem.BadValueImport, LoadPack.Translate("Fournisseur"));

                ParamExportEdi Param = new ParamExportEdi
                {
                    CronTraitment = ctx.ProgressTraitment,
                    SqlConnection = ctx.SqlConnection,
                    CronArgsExportEDI = _Configuration,
                    RepEnvironment = ctx.RepEnvironment,
                    IEReplicateur = IE,
                };
                ExportateurEDI Exportateur = _Configuration.DalsaDex ? (ExportateurEDI)new ExporteurSlsrptDalsaDex(Param) : new ExporteurSlsrpt(Param);
                string Fichier = Exportateur.Exporter();
                if (Fichier != null)
                {
                    string Nom = Path.GetFileName(Fichier);
                    if ((_Configuration.URL != null && (_Configuration.URL.Host != "" || _Configuration.URL.Path != "")) || !string.IsNullOrWhiteSpace(_Configuration.EmailAddress))
                        SendFiles(ctx, _Configuration.URL, _Configuration.EmailAddress, NoProfil, "",
                            string.IsNullOrEmpty(_Configuration.EmailSubject) ? LoadPack.StringFormat("Rapport de ventes EDI {0}", Nom) : _Configuration.EmailSubject,
                            LoadPack.StringFormat("<p>Rapport de ventes EDI (SLSRPT) : {0}</p>", Nom), new[] { Fichier }, new[] { Nom }, true, false);
                    OutArgs.Message = LoadPack.StringFormat("Fichier EDI {0} créé", Nom);
                }
                else
                    OutArgs.Message = LoadPack.Translate("Aucun fichier EDI à envoyer");
                if (Log.HasErrors || Log.HasWarning) OutArgs.IsError = true;
            }
        }
    }
}
