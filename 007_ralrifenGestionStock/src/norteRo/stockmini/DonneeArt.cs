namespace norteRo.StockMini
{
    /// <summary>
    ///  Class regroupant les données supplémentaires d'article, spécifique au mode Calcul
    /// </summary>
    public class DonneeArt
    {
        /// <summary>
        ///  Quantité nécessaire pour count les 4 magasins actif
        /// </summary>
        public int QteNeeded = 0;
        /// <summary>
        ///  Quantité disponible pour atteindre le stock mini pondéré pour les magasins actif
        /// </summary>
        public int QteDispo = 0;
        /// <summary>
        ///  Quantité déjà commandée
        /// </summary>
        public int QteAlreadyOrdered = 0;
        /// <summary>
        ///  Quantité dont besoin pour le reb
        /// </summary>
        public int QteReserve = 0;
        /// <summary>
        ///  StockIdeal d'origin sans les ajustements de qteneeded, dispo, alreadyordered, n-5 ect ...
        /// </summary>
        public int StockIdealOrigin = 0;
        /// <summary>
        ///  StockIdeal réel pour les articles saisie sur la feuille de commande
        /// </summary>
        public int StockIdeal = 0;

        private string _NoArticle = "";

        /// <summary>
        /// Leaves the article number empty. StockArticle uses this when no shared dictionary is
        /// given.
        /// </summary>
        internal DonneeArt() { }

        /// <summary>
        ///  Créé un nouvelle Donnée avec le NoArticle spécifier
        /// </summary>
        /// <param name="No_Article">Le numéro du donneeart associé</param>
        public DonneeArt(string No_Article)
        {
            // One instance can be shared by every StockArticle with this article number, so a
            // change made through one is seen by all.
            this._NoArticle = No_Article;
        }

    }
}
