/*
 * Maps a PrestaShop product resource onto typed field wrappers. Stacked PrestaShopAttribute
 * instances on some properties give version-specific names, versions or read-only flags.
 * OnBeforeExporting fills in the default combination and default image from the product's
 * associations before the object is sent. The constructor presets the default shop from the
 * configuration.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    /// <summary>
    /// For versions 1.4 and 1.6, the fields manufacturer_name and position_in_category are listed
    /// as ignored for products.
    /// </summary>
    [PrestaShopIgnore("1.4", "manufacturer_name", "position_in_category")]
    [PrestaShopIgnore("1.6", "manufacturer_name", "position_in_category")]
    public class Product : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("active")]
        public PrestaShopBool Active => _Active;

        [PrestaShopAttribute("available_for_order")]
        public PrestaShopBool AvailableForOrder => _AvailableForOrder;

        /// <summary>
        /// Besides the plain mapping, this property carries a second attribute with a null name and
        /// version "1.5". The same pattern is used below with "1.6" for advanced_stock_management.
        /// </summary>
        [PrestaShopAttribute("out_of_stock")]
        [PrestaShopAttribute(null, "1.5")]
        public PrestaShopQty OutOfStock => _OutOfStock;

        [PrestaShopAttribute("advanced_stock_management")]
        [PrestaShopAttribute(null, "1.6")]
        public PrestaShopBool AdvancedStockManagement => _AdvancedStockManagement;

        [PrestaShopAttribute("show_price")]
        public PrestaShopBool ShowPrice => _ShowPrice;

        [PrestaShopAttribute("reference")]
        public PrestaShopString Reference => _Reference;

        [PrestaShopAttribute("supplier_reference")]
        public PrestaShopString SupplierReference => _SupplierReference;

        [PrestaShopAttribute("name")]
        public PrestaShopLocalizedString Name => _Name;

        [PrestaShopAttribute("id_manufacturer")]
        public PrestaShopID ManufacturerID => _ManufacturerID;

        [PrestaShopAttribute("id_tax_rules_group")]
        public PrestaShopID TaxesGroup => _TaxesGroup;

        [PrestaShopAttribute("id_supplier")]
        public PrestaShopID SupplierID => _SupplierID;

        [PrestaShopAttribute("id_category_default")]
        public PrestaShopID DefaultCategoryID => _DefaultCategoryID;

        [PrestaShopAttribute("id_shop_default")]
        public PrestaShopID DefaultShopID => _DefaultShopID;

        [PrestaShopAttribute("id_default_combination")]
        public PrestaShopID DefaultCombinationID => _DefaultCombinationID;

        [PrestaShopAttribute("id_default_image")]
        public PrestaShopID DefaultImageID => _DefaultImageID;

        [PrestaShopAttribute("link_rewrite")]
        public PrestaShopLocalizedString LinkRewrite => _LinkRewrite;

        [PrestaShopAttribute("meta_title")]
        public PrestaShopLocalizedString MetaTitle => _MetaTitle;

        [PrestaShopAttribute("meta_description")]
        public PrestaShopLocalizedString MetaDescription => _MetaDescription;

        [PrestaShopAttribute("description")]
        public PrestaShopLocalizedString Description => _Description;

        [PrestaShopAttribute("associations")]
        public PrestaShopProductAssociations Associations => _Associations;

        [PrestaShopAttribute("width")]
        public PrestaShopFloat Width => _Width;

        [PrestaShopAttribute("height")]
        public PrestaShopFloat Height => _Height;

        [PrestaShopAttribute("depth")]
        public PrestaShopFloat Depth => _Depth;

        [PrestaShopAttribute("weight")]
        public PrestaShopFloat Weight => _Weight;

        /// <summary>
        /// The same field name is declared twice. The second declaration is tagged "1.5" and
        /// flagged readOnly.
        /// </summary>
        [PrestaShopAttribute("quantity")]
        [PrestaShopAttribute("quantity", "1.5", readOnly:true)]
        public PrestaShopQty Quantity => _Quantity;

        /// <summary>
        /// Declared only with version "1.5", unlike most fields, which carry version 0.0.
        /// </summary>
        [PrestaShopAttribute("minimal_quantity", "1.5")]
        public PrestaShopQty MinimalQuantity => _MinimalQuantity;

        /// <summary>
        /// Mapped to the server's "price" field although the backing field is named _MinPrice.
        /// </summary>
        [PrestaShopAttribute("price")]
        public PrestaShopPrice BasePrice => _MinPrice;

        [PrestaShopAttribute("ean13")]
        public PrestaShopString EAN13 => _EAN13;

        [PrestaShopAttribute("wholesale_price")]
        public PrestaShopPrice PAHT => _PAHT;

        public override string OutsideType => "products";

        public override string PrestaShopNodeName => "product";

        PrestaShopBool _Active = new PrestaShopBool();
        PrestaShopID _ManufacturerID = new PrestaShopID();
        PrestaShopID _SupplierID = new PrestaShopID();
        PrestaShopID _DefaultShopID = new PrestaShopID();
        PrestaShopID _DefaultCategoryID = new PrestaShopID();
        PrestaShopID _DefaultCombinationID = new PrestaShopID();
        PrestaShopID _DefaultImageID = new PrestaShopID();
        PrestaShopID _TaxesGroup = new PrestaShopID();
        PrestaShopString _EAN13 = new PrestaShopString();
        PrestaShopPrice _PAHT = new PrestaShopPrice();
        PrestaShopString _Reference = new PrestaShopString();
        PrestaShopString _SupplierReference = new PrestaShopString();
        PrestaShopBool _AvailableForOrder = new PrestaShopBool();
        PrestaShopBool _ShowPrice = new PrestaShopBool();
        PrestaShopBool _AdvancedStockManagement = new PrestaShopBool();
        PrestaShopLocalizedString _LinkRewrite = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _MetaTitle = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _MetaDescription = new PrestaShopLocalizedString();
        PrestaShopLocalizedString _Description = new PrestaShopLocalizedString();
        PrestaShopProductAssociations _Associations = new PrestaShopProductAssociations();
        PrestaShopQty _Quantity = new PrestaShopQty();
        /// <summary>
        /// Starts at 1 rather than at the wrapper's default value.
        /// </summary>
        PrestaShopQty _MinimalQuantity = new PrestaShopQty(1);
        PrestaShopQty _OutOfStock = new PrestaShopQty();
        PrestaShopPrice _MinPrice = new PrestaShopPrice();
        PrestaShopFloat _Width = new PrestaShopFloat();
        PrestaShopFloat _Height = new PrestaShopFloat();
        PrestaShopFloat _Depth = new PrestaShopFloat();
        PrestaShopFloat _Weight = new PrestaShopFloat();

        /// <summary>
        /// New products default to the configured shop through id_shop_default.
        /// </summary>
        public Product(PrestaShopWebService webService) : base(webService)
        {
            _DefaultShopID.Value = webService.Configuration._SpecificConfig.ShopID;
        }

        /// <summary>
        /// Fills the default combination and default image only when they are still zero, so a
        /// value set by the caller or loaded from the server is kept.
        /// </summary>
        protected override void OnBeforeExporting()
        {
            if (_DefaultCombinationID.IsZero)
            {
                // Takes the first ID the associations enumerate and stops. Example: combinations
                // [7, 9] give a default combination of 7. With no combinations, the ID stays zero.
                foreach (var id in Associations.CombinationsID)
                {
                    _DefaultCombinationID.Value = id;
                    break;
                }
            }

            // The same rule applies to images: the first associated image becomes the default, and
            // with no images the ID stays zero.
            if (_DefaultImageID.IsZero)
            {
                foreach (var id in Associations.ImagesID)
                {
                    _DefaultImageID.Value = id;
                    break;
                }
            }
        }

        public override string ToString()
        {
            // Shows the product reference and the supplier reference, not the localized name.
            return string.Format("Produit ({0}) {1}", _Reference.Value, _SupplierReference.Value);
        }
    }
}
