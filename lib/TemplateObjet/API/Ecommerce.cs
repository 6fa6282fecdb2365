namespace TemplateObjet.API
{
    public static partial class FormatString
    {
        /// <summary>
        /// Les lignes d'un texte (fins de ligne Windows, Unix ou Mac), pour les zones de saisie multilignes (Lines) ; null donne aucune ligne.
        /// </summary>
        public static string[] TransformIntoLines(string texte)
        {
            if (string.IsNullOrEmpty(texte)) return new string[0];
            return texte.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
    }
}
