using System.Globalization;

namespace TemplateObjet.API
{
    public static partial class FormatString
    {
        /// <summary>Vrai si le texte (espaces autour exceptés) est un entier de 64 bits (par exemple un numéro rendu par un service).</summary>
        public static bool IsInt64(string texte)
        {
            long n;
            return texte != null && long.TryParse(texte.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n);
        }
    }
}
