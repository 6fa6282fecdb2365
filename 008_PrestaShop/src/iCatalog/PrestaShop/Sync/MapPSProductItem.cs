namespace sydaZo.PrestaShop.Sync
{
    /// <summary>
    /// Links an article number to its PrestaShop product ID and, for a combination, its combination
    /// ID.
    /// </summary>
    public class MapPSProductItem
    {
        /// <summary>
        /// Stays 0 when built with the parameterless constructor.
        /// </summary>
        public long P_NoArticle = 0;
        /// <summary>
        /// Non null si il s'agit d'un produit sans déclinaisons ou principal d'un produit avec déclinaisons
        /// </summary>
        public string PS_ProductID = null;
        /// <summary>
        /// Non null si il s'agit d'un produit avec déclinaisons
        /// </summary>
        public string PS_CombinationID = null;

        public MapPSProductItem()
        {

        }

        public MapPSProductItem(long pNoArticle)
        {
            this.P_NoArticle = pNoArticle;
        }
    }
}
