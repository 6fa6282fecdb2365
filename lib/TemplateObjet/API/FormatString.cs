using System.Globalization;
using System.Text;

namespace TemplateObjet.API
{
    public static partial class FormatString
    {
        /// <summary>Échappe un texte pour un littéral SQL entre apostrophes (standard_conforming_strings).</summary>
        public static string SqlEscape(this string texte)
        {
            return texte == null ? null : texte.Replace("'", "''");
        }

        /// <summary>Le texte en minuscules avec une majuscule au début de chaque mot (après une espace, un tiret ou une apostrophe).</summary>
        public static string StylePrenom(this string texte)
        {
            if (string.IsNullOrEmpty(texte)) return texte ?? "";
            StringBuilder sb = new StringBuilder(texte.Length);
            bool debut = true;
            foreach (char c in texte.ToLower(CultureInfo.CurrentCulture))
            {
                sb.Append(debut ? char.ToUpper(c, CultureInfo.CurrentCulture) : c);
                debut = c == ' ' || c == '-' || c == '\'' || c == '.';
            }
            return sb.ToString();
        }

        /// <summary>Les textes non vides (après Trim), séparés par une espace.</summary>
        public static string SansChaineVide(params string[] textes)
        {
            StringBuilder sb = new StringBuilder();
            if (textes != null)
                foreach (string texte in textes)
                {
                    string t = texte == null ? "" : texte.Trim();
                    if (t.Length == 0) continue;
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(t);
                }
            return sb.ToString();
        }

        /// <summary>
        /// Vrai si le texte est un nombre dans la culture courante : chiffres, avec un signe et une virgule décimale éventuels (les
        /// montants saisis en caisse : « 12,50 »). Un entier seul : IsInt64 ; des chiffres seuls : Ean13.Numeric.
        /// </summary>
        public static bool IsNumeric(this string texte)
        {
            decimal nombre;
            return !string.IsNullOrEmpty(texte) && texte.Trim() == texte
                && decimal.TryParse(texte, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out nombre);
        }

        /// <summary>Un identifiant (GUID…) sous sa forme simple : sans espaces ni accolades, en minuscules.</summary>
        public static string SimpleUID(string uid)
        {
            if (uid == null) return "";
            return uid.Trim().Trim('{', '}').Trim().ToLowerInvariant();
        }
    }
}
