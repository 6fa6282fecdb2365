namespace TemplateObjet.API
{
    public static partial class FormatString
    {
        /// <summary>Échappe un texte pour un littéral SQL entre apostrophes (standard_conforming_strings).</summary>
        public static string SqlEscape(string texte)
        {
            return texte == null ? null : texte.Replace("'", "''");
        }
    }
}
