namespace RepCommon
{
    /// <summary>Conditions SQL sur la table code (codes barres des articles).</summary>
    public static class ConditionCode
    {
        /// <summary>
        /// La condition qui garde les codes d'article de la table code d'alias donné : genres 0 à 2 (le genre 2 est aussi
        /// cherché sans son dernier caractère, la clé) et 10, comme le lit l'intégration des inventaires par codes barres.
        /// </summary>
        public static string RetourWhereArticle(string Alias)
        {
            string prefixe = string.IsNullOrEmpty(Alias) ? "" : Alias + ".";
            return string.Format("({0}type <= 2 OR {0}type = 10)", prefixe);
        }
    }
}
