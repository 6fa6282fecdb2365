using System.Collections.Generic;

namespace norteRo.StockMini
{
    /// <summary>
    ///  Permet le stockage du stock idéal et le stock des articles.
    /// </summary>
    public class StockArticle
    {
        /// <summary>
        ///  Identifiant de l'article : critmod + taille
        /// </summary>
        public readonly ArticleKey Key;
        /// <summary>
        ///  Stock de l'article
        /// </summary>
        public int Stock;
        /// <summary>
        /// No article sur stock depot associe
        /// </summary>
        public string No_Article_Depot = "";
        public string No_Magasin = "";

        public readonly int OrdreTaille = 0;

        private string _NoArticle = "";

        /// <summary>
        ///  Numéro de l'article principal.
        /// </summary>
        public string NoArticle {
            // Empty when built with the first constructor.
            get { return _NoArticle; }
        }

        /// <summary>
        /// Quantité nécessaire pour complété tous les magasins a leurs stock idéal
        /// </summary>
        public int QteNeeded { get { return _DonneeArt.QteNeeded; } set { _DonneeArt.QteNeeded = value ; } }
        /// <summary>
        /// Quantité disponible pour completé tous les magasins (le plus prioritaire en premier)
        /// </summary>
        public int QteDispo { get { return _DonneeArt.QteDispo; } set { _DonneeArt.QteDispo = value; } }
        /// <summary>
        ///  Quantité déjà commandée, non livré
        /// </summary>
        public int QteAlreadyOrdered { get { return _DonneeArt.QteAlreadyOrdered; } set { _DonneeArt.QteAlreadyOrdered = value; } }
        /// <summary>
        ///  Quantité de pièce demandé sans le n-5 pour les magasins principaux
        /// </summary>
        public int QteReserve { get { return _DonneeArt.QteReserve; } set { _DonneeArt.QteReserve = value; } }
        public int OrdrePrio = -1;
        /// <summary>
        /// Le stock idéal de pieces pour l'article 
        /// </summary>
        public int StockIdealOrigin { get { return _DonneeArt.StockIdealOrigin; } set { _DonneeArt.StockIdealOrigin = value; } }
        public int StockIdeal { get { return _DonneeArt.StockIdeal; } set { _DonneeArt.StockIdeal = value; } }
        /// <summary>
        ///  Quantité de pièce vendue sur les 2/3 derniers mois les + récents
        /// </summary>
        public int QteVendue = 0;
        /// <summary>
        ///  Prix d'achat net
        /// </summary>
        public decimal PA = 0;
        /// <summary>
        ///  Prix d'achat hors-Taxe
        /// </summary>
        public decimal PAHC = 0;
        /// <summary>
        ///  Prix de vente
        /// </summary>
        public decimal PV = 0;
        /// <summary>
        ///  Taxe n°1
        /// </summary>
        public decimal Taxe1 = 0;
        /// <summary>
        ///  Taxe n°2
        /// </summary>
        public decimal Taxe2 = 0;
        /// <summary>
        ///  Article sans mouvement
        /// </summary>
        public bool SansMouvement = false;
        public string NoMarque;

        /// <summary>
        /// Never null after construction. The quantity properties read and write through it.
        /// </summary>
        private DonneeArt _DonneeArt;

        /// <summary>
        ///  Constructeur de StockArticle 
        /// </summary>
        /// <param name="ArtKey">Clef de l'article</param>
        /// <param name="OrdreTaille">Ordre de la taille</param>
        public StockArticle(ArticleKey ArtKey, int OrdreTaille)
        {
            // Gets its own DonneeArt, shared with no other article, and an empty article number.
            Key = ArtKey;
            _DonneeArt = new DonneeArt("");
            this.OrdreTaille = OrdreTaille;
        }

        /// <summary>
        ///  Constructeur de StockArticle prenant en paramètre la donnée associé à l'article
        /// </summary>
        /// <param name="ArtKey">Clef de l'article</param>
        /// <param name="NoArt">Numéro de l'article</param>
        /// <param name="DicDonneeArt">Données partagées par numéro d'article</param>
        /// <param name="OrdreTaille">Ordre de la taille</param>
        public StockArticle(ArticleKey ArtKey, string NoArt, Dictionary<string, DonneeArt> DicDonneeArt,int OrdreTaille)
        {
            // Articles with the same NoArt share one DonneeArt from DicDonneeArt. QteNeeded,
            // QteDispo, QteAlreadyOrdered, QteReserve and both stock ideals are therefore common
            // to them, and setting one changes all. A null dictionary gives a private instance.
            Key = ArtKey;
            this.OrdreTaille = OrdreTaille;
            this._NoArticle = NoArt;
            

            if (DicDonneeArt != null)
            {
                // The first use of an article number creates its entry; later articles reuse it.
                if (!DicDonneeArt.ContainsKey(NoArt))
                    DicDonneeArt.Add(NoArt, new DonneeArt(NoArt));

                _DonneeArt = DicDonneeArt[NoArt];
            }
            else
                _DonneeArt = new DonneeArt();            
        }
    }
}
