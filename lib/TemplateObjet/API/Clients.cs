using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TemplateObjet.API
{
    public static partial class FormatString
    {
        static readonly Regex _Mail = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        /// <summary>Vrai si le texte est une adresse de courriel (nom@domaine.ext, sans blanc).</summary>
        public static bool IsMail(string texte)
        {
            return texte != null && _Mail.IsMatch(texte.Trim());
        }

        /// <summary>Chaque mot du texte avec sa première lettre en majuscule, le reste en minuscules (« jean-pierre dupont » → « Jean-Pierre Dupont ») ; null donne "".</summary>
        public static string UcWords(this string texte)
        {
            if (string.IsNullOrEmpty(texte)) return texte ?? "";
            StringBuilder sb = new StringBuilder(texte.Length);
            bool Debut = true;
            foreach (char c in texte)
            {
                sb.Append(Debut ? char.ToUpper(c, CultureInfo.CurrentCulture) : char.ToLower(c, CultureInfo.CurrentCulture));
                Debut = !char.IsLetterOrDigit(c);
            }
            return sb.ToString();
        }

        /// <summary>Le texte coupé à Longueur caractères au plus, terminé par « … » quand il est coupé (comme Trunc(texte, Longueur, '…')).</summary>
        public static string TruncateWithGlyph(string texte, int Longueur)
        {
            return Trunc(texte, Longueur, '…');
        }
    }
}
