/*
 * Maps a PrestaShop category resource onto typed field wrappers. Each attributed property hands
 * out a backing wrapper built when the object is created, so callers change values through the
 * wrapper and never replace it. The base class uses OutsideType and PrestaShopNodeName to address
 * the "categories" resource and its "category" XML node.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    public class Category : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("name")]
        public PrestaShopLocalizedString Name => _Name;

        [PrestaShopAttribute("id_parent")]
        public PrestaShopID ParentCategoryID => _ParentCategoryID;

        /// <summary>
        /// The level depth and the recursive product count are flagged readOnly, so they are filled
        /// from the server and not meant to be sent back.
        /// </summary>
        [PrestaShopAttribute("level_depth",readOnly:true)]
        public PrestaShopQty LevelDepth => _LevelDepth;

        [PrestaShopAttribute("nb_products_recursive",readOnly:true)]
        public PrestaShopQty NbProducts => _NbProducts;

        [PrestaShopAttribute("active")]
        public PrestaShopBool Active => _Active;

        [PrestaShopAttribute("link_rewrite")]
        public PrestaShopLocalizedString LinkRewrite => _LinkRewrite;

        [PrestaShopAttribute("meta_title")]
        public PrestaShopLocalizedString MetaTitle => _MetaTitle;

        [PrestaShopAttribute("meta_description")]
        public PrestaShopLocalizedString MetaDescription => _MetaDescription;

        [PrestaShopAttribute("description")]
        public PrestaShopLocalizedString Description => _Description;

        [PrestaShopAttribute("id_shop_default")]
        public PrestaShopID ShopID => _ShopID;

        public override string OutsideType => "categories";

        public override string PrestaShopNodeName => "category";

        PrestaShopBool _Active = new PrestaShopBool();
        PrestaShopID _ShopID = new PrestaShopID();
        PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _LinkRewrite = new PrestaShopLocalizedString();
        PrestaShopID _ParentCategoryID = new PrestaShopID();
        PrestaShopQty _LevelDepth = new PrestaShopQty();
        PrestaShopQty _NbProducts = new PrestaShopQty();
        PrestaShopLocalizedString _MetaTitle = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _MetaDescription = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _Description = new PrestaShopLocalizedString();


        /// <summary>
        /// Every new Category starts with its default shop set to the configured ShopID. A category
        /// built for upload therefore belongs to the configured shop unless the caller changes
        /// _ShopID's value.
        /// </summary>
        public Category(PrestaShopWebService webService) : base(webService)
        {
            _ShopID.Value = webService.Configuration._SpecificConfig.ShopID;
        }
        
        /// <summary>
        /// The name is shown in the configured language, read from the localized string by LangID.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Catégorie {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID));
        }
    }
}
