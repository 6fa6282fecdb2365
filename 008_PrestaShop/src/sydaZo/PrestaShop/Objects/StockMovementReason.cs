/*
 * Maps a stock movement reason, which has only a localized name, onto the "stock_movement_reasons"
 * resource. ToString shows the name in the configured language.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    public class StockMovementReason : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("name")]
        public PrestaShopLocalizedString Name => _Name;

        public override string OutsideType => "stock_movement_reasons";

        public override string PrestaShopNodeName => "stock_movement_reason";

        PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();

        public StockMovementReason(PrestaShopWebService webService) : base(webService)
        {
        }

        public override string ToString()
        {
            return string.Format("Raison de mouvement de stock {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID));
        }
    }
}
