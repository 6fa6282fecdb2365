using System;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace TemplateObjet.API
{
    /// <summary>Aides à l'écriture de pages HTML (panneaux d'information de la caisse).</summary>
    public static class HTML
    {
        /// <summary>La couleur en notation HTML (#rrggbb) ; « transparent » pour une couleur transparente ou vide.</summary>
        public static string CouleurToHtml(Color Couleur)
        {
            if (Couleur.IsEmpty || Couleur.A == 0) return "transparent";
            return string.Format(CultureInfo.InvariantCulture, "#{0:x2}{1:x2}{2:x2}", Couleur.R, Couleur.G, Couleur.B);
        }
    }

    public static partial class FormatString
    {
        /// <summary>Le texte avec une majuscule au début et le reste en minuscules (libellés, villes, adresses).</summary>
        public static string Style(string texte)
        {
            if (string.IsNullOrEmpty(texte)) return texte ?? "";
            string t = texte.Trim();
            if (t.Length == 0) return "";
            return char.ToUpper(t[0], CultureInfo.CurrentCulture) + t.Substring(1).ToLower(CultureInfo.CurrentCulture);
        }

        /// <summary>Le texte avec sa première lettre en majuscule, le reste tel quel (prénoms, libellés) ; null donne "".</summary>
        public static string UcFirst(this string texte)
        {
            if (string.IsNullOrEmpty(texte)) return texte ?? "";
            string t = texte.Trim();
            if (t.Length == 0) return "";
            return char.ToUpper(t[0], CultureInfo.CurrentCulture) + t.Substring(1);
        }

        /// <summary>Le texte sans aucun blanc (espaces, tabulations, espaces insécables) : numéros de bons, de justificatifs saisis à la main.</summary>
        public static string SuppressionEspace(string texte)
        {
            if (texte == null) return "";
            StringBuilder sb = new StringBuilder(texte.Length);
            foreach (char c in texte)
                if (!char.IsWhiteSpace(c)) sb.Append(c);
            return sb.ToString();
        }

        /// <summary>
        /// Un code barres écrit pour être lu par une personne : un EAN-13 en 1-6-6 chiffres, un EAN-8 en 4-4 ; les autres codes tels
        /// quels (sans espaces autour).
        /// </summary>
        public static string FormatageCodeBarre(string code)
        {
            if (code == null) return "";
            string c = code.Trim();
            if (!Ean13.Numeric(c)) return c;
            if (c.Length == 13) return c.Substring(0, 1) + " " + c.Substring(1, 6) + " " + c.Substring(7, 6);
            if (c.Length == 8) return c.Substring(0, 4) + " " + c.Substring(4, 4);
            return c;
        }
    }

}
