using System;
using LoadResources;
using PdfSharp.Pdf;

namespace CustomReports
{
    /// <summary>Le document où des rapports sont rendus les uns à la suite des autres (CustomReport.RenderInto), enregistré en PDF.</summary>
    public partial class CustomReportFormater
    {
        internal readonly PdfDocument Document = new PdfDocument();

        public CustomReportFormater()
        {
            Polices.Installer();
        }

        /// <summary>Enregistre les pages rendues dans un fichier PDF.</summary>
        public void SavePDF(string Path)
        {
            if (Document.PageCount == 0)
                throw new InvalidOperationException(LoadPack.Translate("Aucun rapport n'a été rendu : le PDF n'aurait pas de page"));
            Document.Save(Path);
        }
    }
}
