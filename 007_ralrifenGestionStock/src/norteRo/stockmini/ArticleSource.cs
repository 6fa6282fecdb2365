namespace norteRo.StockMini
{
    /// <summary>
    ///  Permet de faire l'association article source - article destination
    /// </summary>
    public class ArticleSource
    {
        /// <summary>
        /// Numbers start at 0 and strings start empty rather than null, so fields never set can
        /// still be compared or formatted.
        /// </summary>
        public int Stock = 0;
        /// <summary>
        ///  Le stock mini pondéré de l'article destination
        /// </summary>
        public int Stock_Mini = 0;
        public int Nb_Vte = 0;
        /// <summary>
        ///  L'ordre de la taille par rapport à l'article destination
        /// </summary>
        public int OrdreTaille = 0;
        /// <summary>
        ///  Indique si l'article source est présent en magasin dépot
        /// </summary>
        public bool IsDepot = false;

        /// <summary>
        /// Article source dans le magasin source
        /// </summary>
        public string No_article = "";

        /// <summary>
        /// Permet de faire le lien avec l'article dans un autre magasin 
        /// </summary>
        public string No_Critmod = "";

        public string No_Mag = "";

        public string No_LibTaille = "";
        public string LibTaille ="";

        #region Information de l'article source (magasin possédant l'article en surplus)
        /// <summary>
        /// Starts at -1, so an unset store code can be told apart from a store coded 0.
        /// </summary>
        public int Code_Mag = -1;
        public string Nom_Mag = "";
        public string No_Art_Depot = "";
        public string Ville_Mag = "";
        public string Nom_Soc = "";
        #endregion
    }
}
