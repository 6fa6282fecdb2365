/*
 * Maps a PrestaShop attribute group, exposed as the "product_options" resource, with a localized
 * name and public name and a group type. ToString shows the name in the configured language.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    public class ProductOption : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("name")]
        public PrestaShopLocalizedString Name => _Name;

        [PrestaShopAttribute("public_name")]
        public PrestaShopLocalizedString PublicName => _PublicName;

        /// <summary>
        /// Only the group type carries version "1.5". The two name fields carry the default version
        /// 0.0.
        /// </summary>
        [PrestaShopAttribute("group_type", "1.5")]
        public PrestaShopString GroupType => _GroupType;

        public override string OutsideType => "product_options";

        public override string PrestaShopNodeName => "product_option";

        PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _PublicName = new PrestaShopLocalizedString();
        PrestaShopString _GroupType = new PrestaShopString();
        PrestaShopBool _IsColorGroup = new PrestaShopBool();

        public ProductOption(PrestaShopWebService webService) : base(webService)
        {
        }

        public override string ToString()
        {
            return string.Format("Groupe d'attribut {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID));
        }
    }
}
