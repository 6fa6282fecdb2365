using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using LoadResources;
using CustomReports.Description;
using ManagedReports.Elements;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.API;

namespace CustomReports
{
    /// <summary>
    /// Un rapport : sa description (CustomReportDesc), construit (Build) pour des numéros — un document par numéro, avec les tables
    /// de ses sources —, puis rendu (RenderInto) dans un CustomReportFormater, qui en fait un PDF.
    /// </summary>
    public partial class CustomReport
    {
        /// <summary>La catégorie des définitions qui sont des rapports (MetierDefinitions.Category.Rapport).</summary>
        const int CategorieRapport = 8;

        /// <summary>Un document construit : le numéro imprimé, les valeurs données aux briques, la table de chaque source.</summary>
        internal class Document
        {
            public string No;
            public Dictionary<string, string> Valeurs;
            public readonly Dictionary<string, DataTable> Tables = new Dictionary<string, DataTable>(StringComparer.OrdinalIgnoreCase);
        }

        readonly CustomReportDesc _Description;
        readonly List<Document> _Documents = new List<Document>();
        bool _Construit;

        public CustomReport(CustomReportDesc Description)
        {
            if (Description == null) throw new ArgumentNullException("Description");
            _Description = Description;
        }

        /// <summary>
        /// Le nom du paramètre qui donne le rapport d'un format d'impression (« facture_detail_1 » → « CustomReport_FACTURE_DETAIL_1 ») ;
        /// sa valeur est l'uid (ou le numéro) de la définition du rapport.
        /// </summary>
        public static string GetParamName(string FormatName)
        {
            return "CustomReport_" + (FormatName ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// La description du rapport que désigne filepath : avec Bdd, la définition de rapport (hors quarantaine, la plus haute révision)
        /// dont l'uid (avec ou sans accolades) ou le numéro est filepath ; sans Bdd, le fichier XML à ce chemin. Null si rien ne correspond.
        /// </summary>
        public static CustomReportDesc GetConfigurationFor(ContexteMetier ctx, string filepath, bool Bdd)
        {
            string Valeur = (filepath ?? "").Trim();
            if (Valeur == "") return null;
            if (!Bdd)
                return File.Exists(Valeur) ? SerializableXml<CustomReportDesc>.LoadFromXMLWithError(File.ReadAllText(Valeur)) : null;

            string Condition = "uid = '" + FormatString.SqlEscape(FormatString.SimpleUID(Valeur)) + "'";
            if (FormatString.IsInt64(Valeur))
                Condition += " OR no_definitions = " + long.Parse(Valeur, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            string Def = null;
            ctx.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT def FROM definitions WHERE quarantaine = 0 AND category = {0} AND ({1}) ORDER BY revision DESC, no_definitions DESC LIMIT 1", CategorieRapport, Condition),
                Resultat => Def = Resultat.DataReader.GetString(0));
            return Def == null ? null : SerializableXml<CustomReportDesc>.LoadFromXMLWithError(Def);
        }

        /// <summary>
        /// Construit le rapport : pour chaque numéro (un document chacun ; sans numéro, un seul document), la table de chaque source,
        /// calculée avec les valeurs données et le numéro sous le nom du sélecteur (SelectorName, « no » s'il n'en a pas).
        /// </summary>
        /// <param name="Library">Les briques ; null : celles de la base.</param>
        /// <param name="Valeurs">Les autres valeurs que lisent les briques (null : aucune).</param>
        public void Build(ContexteMetier ctx, EMElementLibrary Library, Dictionary<string, string> Valeurs, params string[] Nos)
        {
            if (Library == null)
                Library = EMElementLibrary.CreateFromBdd(ctx);
            string Selecteur = string.IsNullOrWhiteSpace(_Description.SelectorName) ? "no" : _Description.SelectorName.Trim();
            _Documents.Clear();
            using (ctx.Logs.Do(LoadPack.StringFormat("Rapport {0} : {1} document(s)", _Description.Id, Nos == null || Nos.Length == 0 ? 1 : Nos.Length)))
            {
                foreach (string No in Nos == null || Nos.Length == 0 ? new string[] { null } : Nos)
                {
                    ctx.ProgressTraitment.CancelCheck();
                    Document Doc = new Document { No = No, Valeurs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) };
                    if (Valeurs != null)
                        foreach (KeyValuePair<string, string> v in Valeurs)
                            Doc.Valeurs[v.Key] = v.Value;
                    if (No != null)
                        Doc.Valeurs[Selecteur] = No;
                    foreach (CustomReportSource Source in _Description.Sources)
                        Doc.Tables[Source.Nom] = Library.Executer(ctx.ProgressTraitment, ctx.Pool, Source.Element, Doc.Valeurs);
                    _Documents.Add(Doc);
                }
            }
            _Construit = true;
        }

        /// <summary>Rend les documents construits, page après page, à la suite de ce que le formateur a déjà.</summary>
        public void RenderInto(ContexteMetier ctx, CustomReportFormater Formater)
        {
            if (!_Construit)
                throw new InvalidOperationException(LoadPack.StringFormat("Le rapport {0} doit être construit (Build) avant d'être rendu", _Description.Id));
            int Avant = Formater.Document.PageCount;
            foreach (Document Doc in _Documents)
                new Rendu(Formater.Document, _Description, Doc).Rendre();
            ctx.Logs.Info(LoadPack.StringFormat("Rapport {0} rendu : {1} document(s), {2} page(s)", _Description.Id, _Documents.Count, Formater.Document.PageCount - Avant));
        }
    }
}
