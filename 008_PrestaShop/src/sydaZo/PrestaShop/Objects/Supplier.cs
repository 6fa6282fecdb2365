/*
 * Maps a PrestaShop supplier onto the "suppliers" resource. Name and link_rewrite are plain
 * strings here, while the meta fields and the description are localized.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    public class Supplier : PrestaShopXmlRestObject
    {
        /// <summary>
        /// A single string, so ToString can print Name.Value without choosing a language.
        /// </summary>
        [PrestaShopAttribute("name")]
        public PrestaShopString Name => _Name;

        [PrestaShopAttribute("active")]
        public PrestaShopBool Active => _Active;

        /// <summary>
        /// Unlike Category, the link_rewrite here is not localized.
        /// </summary>
        [PrestaShopAttribute("link_rewrite")]
        public PrestaShopString LinkRewrite => _LinkRewrite;

        [PrestaShopAttribute("meta_title")]
        public PrestaShopLocalizedString MetaTitle => _MetaTitle;

        [PrestaShopAttribute("meta_description")]
        public PrestaShopLocalizedString MetaDescription => _MetaDescription;

        [PrestaShopAttribute("description")]
        public PrestaShopLocalizedString Description => _Description;

        public override string OutsideType => "suppliers";

        public override string PrestaShopNodeName => "supplier";

        PrestaShopBool _Active = new PrestaShopBool();
        PrestaShopString _Name = new PrestaShopString();
        PrestaShopString _LinkRewrite = new PrestaShopString();
        PrestaShopLocalizedString _MetaTitle = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _MetaDescription = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _Description = new PrestaShopLocalizedString();

        public Supplier(PrestaShopWebService webService) : base(webService)
        {
        }

        public override string ToString()
        {
            return string.Format("Fournisseur {0}", Name.Value);
        }
    }
}
