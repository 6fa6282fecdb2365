using System.Text.RegularExpressions;

namespace TemplateObjet.API
{
    public static partial class FormatString
    {
        /// <summary>Vrai si le numéro (sans espaces ni points) répond à l'expression régulière du pays (un numéro de ligne fixe…).</summary>
        public static bool IsPhone(string Telephone, string Expression)
        {
            if (string.IsNullOrEmpty(Telephone) || string.IsNullOrEmpty(Expression)) return false;
            return Regex.IsMatch(Telephone, Expression);
        }

        /// <summary>La première chaîne qui n'est ni nulle ni faite de blancs, "" s'il n'y en a pas.</summary>
        public static string PremiereChaineNonVide(string[] Chaines)
        {
            if (Chaines != null)
                foreach (string c in Chaines)
                    if (!string.IsNullOrWhiteSpace(c)) return c;
            return "";
        }
    }
}
