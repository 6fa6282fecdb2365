namespace norteRo.StockMini
{
    /// <summary>
    ///  Permet de repérer une paire article/taille
    /// </summary>
    public struct ArticleKey
    {
        /// <summary>
        ///  Numéro du critère modèle
        /// </summary>
        public string NoCritmod;
        /// <summary>
        ///  Numéro de la taille
        /// </summary>
        public string NoLibTaille;

        /// <summary>
        ///  Constructeur de ArticleKey
        /// </summary>
        /// <param name="NoCrit">Numéro du critère modèle</param>
        /// <param name="NoTaille">Numéro de la taille</param>
        public ArticleKey(string NoCrit, string NoTaille)
        {
            // As a struct, default equality compares both fields by value, so keys made from equal
            // strings match as dictionary keys.
            this.NoCritmod = NoCrit;
            this.NoLibTaille = NoTaille;
        }

        /// <summary>
        ///  Renvoie une chaine représentant les valeurs
        /// </summary>
        /// <returns>La chaine contenant les valeurs</returns>
        public override string ToString()
        {
            // Example: critmod "12" with size "3" gives "Crit 12 | Taille 3".
            return string.Format("Crit {0} | Taille {1}", NoCritmod, NoLibTaille);
        }
    }
}
