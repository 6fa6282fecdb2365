/*
 * Maps one value of an attribute group, the "product_option_values" resource. It links to its
 * group through id_attribute_group, and ToString shows the configured-language name with that
 * group ID.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    public class ProductOptionValue : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("name")]
        public PrestaShopLocalizedString Name => _Name;

        [PrestaShopAttribute("id_attribute_group")]
        public PrestaShopID ProductOptionGroupID => _ProductOptionID;

        public override string OutsideType => "product_option_values";

        public override string PrestaShopNodeName => "product_option_value";

        PrestaShopID _ProductOptionID = new PrestaShopID();
        PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();

        public ProductOptionValue(PrestaShopWebService webService) : base(webService)
        {
        }

        public override string ToString()
        {
            return string.Format("Attribut {0} de #{1}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID), ProductOptionGroupID.Value);
        }
    }
}
