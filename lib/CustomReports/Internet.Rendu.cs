using System.IO;
using CustomReports;
using ManagedReports.Elements;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace VReport.Formaters
{
    /// <summary>Un document imprimable (des rapports rendus) que les rendus (VReport.Renderer) écrivent dans un fichier.</summary>
    public interface IPrintableFormater
    {
        /// <summary>Le nombre de pages rendues.</summary>
        int PageCount { get; }

        /// <summary>Enregistre les pages rendues dans un fichier PDF.</summary>
        void SavePDF(string Path);
    }
}

namespace VReport.Renderer
{
    /// <summary>Le rendu en PDF d'un document imprimable.</summary>
    public class PDF
    {
        readonly VReport.Formaters.IPrintableFormater _Document;

        public PDF(VReport.Formaters.IPrintableFormater Document)
        {
            _Document = Document;
        }

        /// <summary>
        /// Écrit le document dans le fichier PDF Fichier (remplacé s'il existe). Ouvrir : sur un poste, le montrer ensuite ; un
        /// serveur n'a pas d'écran où l'ouvrir, le fichier est seulement écrit.
        /// </summary>
        public void Render(ProgressTraitment Traitment, IParamsValues UserParams, string Fichier, bool Ouvrir)
        {
            Traitment.CancelCheck();
            if (File.Exists(Fichier)) File.Delete(Fichier);
            int Pages = _Document.PageCount;
            _Document.SavePDF(Fichier);
            Traitment.Logs.Debug("PDF écrit : {0} ({1} page(s))", Fichier, Pages);
        }
    }
}

namespace CustomReports
{
    public partial class CustomReportFormater : VReport.Formaters.IPrintableFormater
    {
        public int PageCount { get { return Document.PageCount; } }
    }

    public partial class CustomReport
    {
        /// <summary>
        /// Construit et rend le rapport du format (FormatName, voir CustomReport(ctx, FormatName)) pour ces numéros dans un fichier PDF
        /// temporaire ; rend le chemin du fichier.
        /// </summary>
        public static string BuildAndRenderToPDF(ContexteMetier ctx, string FormatName, EMElementLibrary Library, params string[] Nos)
        {
            CustomReportFormater Document = new CustomReport(ctx, FormatName).BuildAndRender(ctx, Library, null, null, Nos);
            string Fichier = Path.Combine(Path.GetTempPath(), FormatName.ToLowerInvariant() + "-" + System.Guid.NewGuid().ToString("N") + ".pdf");
            Document.SavePDF(Fichier);
            return Fichier;
        }
    }
}
