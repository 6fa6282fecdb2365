/*
 * Maps a PrestaShop feature, which has only a localized name, onto the "features" resource and its
 * "feature" node. ToString shows the name in the configured language.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    public class Feature : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("name")]
        public PrestaShopLocalizedString Name => _Name;

        public override string OutsideType => "features";

        public override string PrestaShopNodeName => "feature";

        PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();

        public override string ToString()
        {
            return string.Format("Attribut {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID));
        }

        public Feature(PrestaShopWebService webService) : base(webService)
        {
        }
    }
}
