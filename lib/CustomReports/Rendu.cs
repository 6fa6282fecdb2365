/*
 * Lays a report's blocks on A4 PDF pages from top to bottom, tracking a running vertical position
 * _Y. Rendre walks the description's blocks. Text blocks are filled from the document's named
 * values and from the first rows of its tables. Table blocks draw a header, then one row per
 * DataRow. Every line drawn first asks Place whether it still fits, which may start a new page
 * through NouvellePage. _G draws on the current page and is disposed when that page is left or
 * when rendering ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CustomReports.Description;
using LoadResources;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CustomReports
{
    /// <summary>La mise en page d'un document d'un rapport : ses blocs de haut en bas, sur autant de pages A4 qu'il en faut.</summary>
    class Rendu
    {
        const string Famille = "DejaVu Sans";
        /// <summary>
        /// 15 mm is about 42.5 pt, so a portrait A4 page (595 pt wide) leaves a usable Largeur of
        /// about 510 pt.
        /// </summary>
        static readonly double Marge = XUnit.FromMillimeter(15).Point;
        /// <summary>{source.colonne[:format]} ou {nom[:format]}.</summary>
        static readonly Regex Jeton = new Regex(@"\{([A-Za-z_][A-Za-z0-9_]*)(?:\.([A-Za-z_][A-Za-z0-9_]*))?(?::([^}]*))?\}");

        readonly PdfDocument _Pdf;
        readonly CustomReportDesc _Description;
        readonly CustomReport.Document _Doc;
        PdfPage _Page;
        XGraphics _G;
        /// <summary>
        /// Top of the next thing to draw, in points from the page's top edge; reset to Marge on
        /// each new page.
        /// </summary>
        double _Y;

        public Rendu(PdfDocument Pdf, CustomReportDesc Description, CustomReport.Document Doc)
        {
            _Pdf = Pdf;
            _Description = Description;
            _Doc = Doc;
        }

        double Largeur { get { return _Page.Width.Point - 2 * Marge; } }
        double Bas { get { return _Page.Height.Point - Marge; } }

        public void Rendre()
        {
            // The first page is created before any block so that _G exists. The finally disposes
            // the last page's graphics, since earlier ones were disposed by NouvellePage. Block
            // types other than the three tested are skipped. A space block moves _Y down without a
            // page check, so the next Place call makes the break.
            NouvellePage();
            try
            {
                foreach (Bloc Bloc in _Description.Blocs)
                {
                    if (Bloc is BlocTexte) Texte((BlocTexte)Bloc);
                    else if (Bloc is BlocEspace) _Y += XUnit.FromMillimeter(((BlocEspace)Bloc).Hauteur).Point;
                    else if (Bloc is BlocTableau) Tableau((BlocTableau)Bloc);
                }
            }
            finally
            {
                _G.Dispose();
            }
        }

        void NouvellePage()
        {
            if (_G != null) _G.Dispose();
            _Page = _Pdf.AddPage();
            _Page.Size = PageSize.A4;
            _Page.Orientation = _Description.Paysage ? PageOrientation.Landscape : PageOrientation.Portrait;
            _G = XGraphics.FromPdfPage(_Page);
            _Y = Marge;
        }

        /// <summary>Passe à la page suivante si la hauteur ne tient plus sur celle-ci ; vrai si la page a changé.</summary>
        bool Place(double Hauteur)
        {
            // The second test blocks a break on a page that has just started: content taller than
            // a whole page is drawn past the bottom instead of adding empty pages without end.
            if (_Y + Hauteur <= Bas || _Y <= Marge) return false;
            NouvellePage();
            return true;
        }

        static XFont Police(float Taille, bool Gras)
        {
            // A size of zero or less falls back to 10 pt.
            return new XFont(Famille, Taille > 0 ? Taille : 10, Gras ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        }

        void Texte(BlocTexte Bloc)
        {
            XFont Police = Rendu.Police(Bloc.Taille, Bloc.Gras);
            double Interligne = Police.GetHeight();
            // The whole template is translated before it is split and filled, so translation sees
            // the tokens and not the values.
            string Modele = LoadPack.Translate((Bloc.Texte ?? "").Trim('\r', '\n'));
            foreach (string ParagrapheModele in Modele.Replace("\r\n", "\n").Split('\n'))
            {
                // Une ligne dont toutes les valeurs sont vides (une ligne d'adresse non remplie) n'est pas écrite.
                string Paragraphe = Remplacer(ParagrapheModele).Trim();
                // Only lines that held a token are dropped when they end up empty. A blank line
                // written in the template still yields one empty line from Couper and moves _Y
                // down by one line height.
                if (Paragraphe == "" && Jeton.IsMatch(ParagrapheModele)) continue;
                foreach (string Ligne in Couper(Paragraphe, Police, Largeur))
                {
                    Place(Interligne);
                    Ecrire(Ligne, Police, Marge, Largeur, Interligne, Bloc.Alignement);
                    _Y += Interligne;
                }
            }
        }

        void Tableau(BlocTableau Bloc)
        {
            DataTable Table;
            if (!_Doc.Tables.TryGetValue(Bloc.Source ?? "", out Table))
                throw new InvalidOperationException(LoadPack.StringFormat("Le tableau lit la source « {0} », que le rapport {1} n'a pas", Bloc.Source, _Description.Id));
            XFont Police = Rendu.Police(Bloc.Taille, false), Entete = Rendu.Police(Bloc.Taille, true);
            double Hauteur = Police.GetHeight() * 1.3;

            double[] Largeurs = new double[Bloc.Colonnes.Count];
            double Fixe = 0;
            int Libres = 0;
            for (int i = 0; i < Largeurs.Length; i++)
            {
                Largeurs[i] = XUnit.FromMillimeter(Bloc.Colonnes[i].Largeur).Point;
                if (Largeurs[i] > 0) Fixe += Largeurs[i]; else Libres++;
            }
            // Columns of width 0 or less share whatever the fixed ones leave. On a portrait page,
            // "Nombre" at 20 mm (56.7 pt) and "Montant" at 30 mm (85.0 pt) give Fixe 141.7, so the
            // single free column gets about 510.2 − 141.7 = 368.5 pt. If the fixed columns exceed
            // the page, free ones get 0.
            for (int i = 0; i < Largeurs.Length; i++)
                if (Largeurs[i] <= 0) Largeurs[i] = Math.Max(0, Largeur - Fixe) / Libres;

            // Asking for two row heights keeps the header from ending alone at the bottom of a
            // page.
            Place(Hauteur * 2);
            LigneEntete(Bloc, Entete, Largeurs, Hauteur);
            foreach (DataRow Ligne in Table.Rows)
            {
                // A row that starts a new page gets the header repeated above it.
                if (Place(Hauteur)) LigneEntete(Bloc, Entete, Largeurs, Hauteur);
                double x = Marge;
                for (int i = 0; i < Largeurs.Length; i++)
                {
                    ColonneTableau c = Bloc.Colonnes[i];
                    // The column check runs inside the row loop, so a table with no rows never
                    // reports a wrong column name.
                    if (!Table.Columns.Contains(c.Champ))
                        throw new InvalidOperationException(LoadPack.StringFormat("La colonne « {0} » n'est pas dans la source « {1} » du rapport {2}", c.Champ, Bloc.Source, _Description.Id));
                    // Each cell keeps 2 pt of padding on both sides, hence x + 2 and width − 4;
                    // its text is cut to fit rather than wrapped.
                    Ecrire(Tronquer(Formater(Ligne[c.Champ], c.Format), Police, Largeurs[i] - 4), Police, x + 2, Largeurs[i] - 4, Hauteur, c.Alignement);
                    x += Largeurs[i];
                }
                _Y += Hauteur;
            }
            _G.DrawLine(XPens.Black, Marge, _Y, Marge + Sum(Largeurs), _Y);
        }

        void LigneEntete(BlocTableau Bloc, XFont Police, double[] Largeurs, double Hauteur)
        {
            _G.DrawRectangle(XBrushes.LightGray, Marge, _Y, Sum(Largeurs), Hauteur);
            double x = Marge;
            for (int i = 0; i < Largeurs.Length; i++)
            {
                Ecrire(Tronquer(LoadPack.Translate(Bloc.Colonnes[i].Titre ?? ""), Police, Largeurs[i] - 4), Police, x + 2, Largeurs[i] - 4, Hauteur, Bloc.Colonnes[i].Alignement);
                x += Largeurs[i];
            }
            _Y += Hauteur;
            _G.DrawLine(XPens.Black, Marge, _Y, Marge + Sum(Largeurs), _Y);
        }

        static double Sum(double[] Valeurs)
        {
            double s = 0;
            foreach (double v in Valeurs) s += v;
            return s;
        }

        void Ecrire(string Texte, XFont Police, double x, double Largeur, double Hauteur, Alignement Alignement)
        {
            // Text is centred vertically in the box of the given height starting at _Y; any value
            // other than Droite or Centre is left aligned.
            XStringFormat Format = Alignement == Alignement.Droite ? XStringFormats.CenterRight
                : Alignement == Alignement.Centre ? XStringFormats.Center : XStringFormats.CenterLeft;
            _G.DrawString(Texte, Police, XBrushes.Black, new XRect(x, _Y, Largeur, Hauteur), Format);
        }

        /// <summary>Les lignes du texte coupé aux espaces pour tenir dans la largeur (un mot trop long est tronqué) ; au moins une ligne.</summary>
        List<string> Couper(string Texte, XFont Police, double Largeur)
        {
            List<string> Lignes = new List<string>();
            StringBuilder Courante = new StringBuilder();
            foreach (string Mot in (Texte ?? "").Split(' '))
            {
                // Words are split on single spaces. The first word of a line is always taken even
                // when it is too wide, and Tronquer shortens it afterwards.
                string Essai = Courante.Length == 0 ? Mot : Courante + " " + Mot;
                if (Courante.Length > 0 && _G.MeasureString(Essai, Police).Width > Largeur)
                {
                    Lignes.Add(Courante.ToString());
                    Courante.Clear().Append(Mot);
                }
                else
                    Courante.Clear().Append(Essai);
            }
            // The last line is added even when empty, which guarantees at least one line.
            Lignes.Add(Courante.ToString());
            for (int i = 0; i < Lignes.Count; i++)
                Lignes[i] = Tronquer(Lignes[i], Police, Largeur);
            return Lignes;
        }

        /// <summary>Le texte, tronqué (terminé par « … ») s'il ne tient pas dans la largeur.</summary>
        string Tronquer(string Texte, XFont Police, double Largeur)
        {
            if (_G.MeasureString(Texte, Police).Width <= Largeur) return Texte;
            string Court = Texte;
            // Drops one character at a time until the text plus the ellipsis fits; if nothing
            // fits, only the ellipsis remains.
            while (Court.Length > 0 && _G.MeasureString(Court + "…", Police).Width > Largeur)
                Court = Court.Substring(0, Court.Length - 1);
            return Court.TrimEnd() + "…";
        }

        /// <summary>Le texte où chaque {source.colonne[:format]} et {nom[:format]} est remplacé par sa valeur ("" sans ligne ni valeur).</summary>
        string Remplacer(string Texte)
        {
            // Groups are 1 name, 2 optional column, 3 optional format. "{e.ca:N2}" reads column
            // "ca" of the first row of table "e" with format N2, and "{journees}" reads the value
            // named journees. Unknown names stay in the text unchanged, but an unknown column of a
            // known table throws.
            return Jeton.Replace(Texte, m =>
            {
                string Nom = m.Groups[1].Value, Format = m.Groups[3].Value;
                if (!m.Groups[2].Success)
                {
                    string Valeur;
                    return _Doc.Valeurs.TryGetValue(Nom, out Valeur) ? Valeur ?? "" : m.Value;
                }
                DataTable Table;
                if (!_Doc.Tables.TryGetValue(Nom, out Table)) return m.Value;
                string Colonne = m.Groups[2].Value;
                if (!Table.Columns.Contains(Colonne))
                    throw new InvalidOperationException(LoadPack.StringFormat("La colonne « {0} » n'est pas dans la source « {1} » du rapport {2}", Colonne, Nom, _Description.Id));
                // Only the first row is used; an empty table gives "", which lets Texte drop the
                // line.
                return Table.Rows.Count == 0 ? "" : Formater(Table.Rows[0][Colonne], Format);
            });
        }

        static string Formater(object Valeur, string Format)
        {
            if (Valeur == null || Valeur == DBNull.Value) return "";
            CultureInfo Culture = LoadPack.CurrentCulture ?? CultureInfo.CurrentCulture;
            // A date with no format uses the culture's short date pattern "d". Any other empty
            // format passes null, which means the type's general format.
            if (Valeur is DateTime && string.IsNullOrEmpty(Format)) Format = "d";
            IFormattable f = Valeur as IFormattable;
            return f != null ? f.ToString(string.IsNullOrEmpty(Format) ? null : Format, Culture) : Convert.ToString(Valeur, Culture);
        }
    }
}
