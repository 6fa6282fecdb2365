/*
 * XML-serialisable settings for the two scheduled tasks: CronArgsRalvemexImport drives
 * TacheRalvemexImport, and CronArgsRalvemex drives TacheRalvemex.
 */
using NetworkLayer.Utilitaires;
using System.Collections.Generic;
using TemplateObjet;



namespace evleNex
{
    public class CronArgsRalvemexImport : SerializableXml<CronArgsRalvemexImport>
    {
        /// <summary>
        /// An empty Host makes the import read URL.Path as a local folder instead of using FTP.
        /// </summary>
        public VNWURL URL = new VNWURL();
        public string EmailAddress = "";
        public string EmailSubject = "";

    }
    public class CronArgsRalvemex : SerializableXml<CronArgsRalvemex>
    {
        
        // Option d'export
        public bool ExportArticle;
        /// <summary>
        /// When all four export flags are false, the export task ends at once without error.
        /// </summary>
        public bool ExportCde;
        public bool ExportTranfert;
        public bool ExportCdeClient;


        //Option de de destination et de sauvegarde des fichiers à exporter
        public bool Compression;
        /// <summary>
        /// URL.Path is where files are written and where existing counters are looked for.
        /// </summary>
        public VNWURL URL = new VNWURL();
        public string CodeSociete = "";
        public string No_Magasin = "";
        public string No_Si_Site = "";
        public int NJour = 5;

        /// <summary>
        /// Needs at least one entry when ExportArticle or ExportCdeClient is set, otherwise the
        /// export task stops with an error.
        /// </summary>
        public List<CodeTransPort> CodeTransPorts = new List<CodeTransPort>();

        public class CodeTransPort
        {
            public string Code = "";
            public string No_Transporteur = "";
        }
        public string EmailAddress = "";
        public string EmailSubject = "";


        /// <summary>
        /// code transport
        /// </summary>
        public string CodeTransport = "ZIEGLER";
    }
}
