using System;
using logger;
namespace norteRo.StockMini
{
    /// <summary>
    /// Classe conservant les paramètres des alertes de stock
    /// </summary>
    [Serializable]
    public class ParamsAlerte : TemplateObjet.SerializableXml<ParamsAlerte>
    {
        /// <summary>
        /// Ratio applied to the stock in the alert scan. With 0.3 and a stock of 10, the threshold
        /// is 3 units sold.
        /// </summary>
        public decimal Coefficient;
        public int TypeAlerte;
    }
}
