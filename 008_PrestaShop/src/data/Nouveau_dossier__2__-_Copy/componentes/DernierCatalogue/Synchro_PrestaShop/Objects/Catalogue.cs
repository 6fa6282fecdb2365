/*
 * Maps PrestaShop web-service resources (orders, customers, order states, product-supplier links,
 * combinations, stock availability, stock movements and feature values) onto C# objects derived
 * from PrestaShopXmlRestObject. Every class names its resource through OutsideType and its XML
 * element through PrestaShopNodeName, and most fields are typed wrappers tagged with
 * PrestaShopAttribute carrying the element name. Wrappers are created with the object and exposed
 * through get-only properties, so callers change data through each wrapper's Value rather than by
 * replacing it. Constructors take the PrestaShopWebService, and some copy values from its
 * configuration (shop ID, shop currency) or set a default flag.
 */
using RepCommon;
using RepGestionSQL;
using RepGestionBase;
using System.Data;
using System.Net.Http;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    /// <summary>
    /// An order resource; its constructor tags it with the configured shop, and ToString labels it
    /// by the ID inherited from the base object.
    /// </summary>
    public class Order : PrestaShopXmlRestObject
    {
        /// <summary>
        /// Plural resource name "orders", paired with the singular element name "order" below; the
        /// two overrides belong together and should be changed as a pair.
        /// </summary>
        public override string OutsideType
        {
            get { return "orders"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "order"; }
        }

        [PrestaShopAttribute("id_shop")]
        public PrestaShopID ShopID
        {
            get { return _ShopID; }
        }
        /// <summary>
        /// The wrapper is built once here and no member of this class reassigns it, so ShopID never
        /// returns null and every caller shares this one instance.
        /// </summary>
        private PrestaShopID _ShopID = new PrestaShopID();

        [PrestaShopAttribute("payment")]
        public PrestaShopString Payment
        {
            get { return _Payment; }
        }
        private PrestaShopString _Payment = new PrestaShopString();

        /// <summary>
        /// The carrier tax rate is held in a price wrapper rather than a dedicated rate type, so it
        /// gets the same numeric handling as the totals below.
        /// </summary>
        [PrestaShopAttribute("carrier_tax_rate")]
        public PrestaShopPrice ShipTauxTaxe
        {
            get { return _ShipTauxTaxe; }
        }
        private PrestaShopPrice _ShipTauxTaxe = new PrestaShopPrice();

        [PrestaShopAttribute("id_customer")]
        public PrestaShopID CustomerID
        {
            get { return _CustomerID; }
        }
        private PrestaShopID _CustomerID = new PrestaShopID();

        /// <summary>
        /// The order state is kept as a quantity wrapper, so it is read as a number that can be
        /// compared with OrderState IDs rather than as an ID wrapper.
        /// </summary>
        [PrestaShopAttribute("current_state")]
        public PrestaShopQty CurrentState
        {
            get { return _CurrentState; }
        }
        private PrestaShopQty _CurrentState = new PrestaShopQty();

        /// <summary>
        /// The "valid" flag also uses a quantity wrapper, not PrestaShopBool, so its value is
        /// numeric.
        /// </summary>
        [PrestaShopAttribute("valid")]
        public PrestaShopQty IsValid
        {
            get { return _IsValid; }
        }
        private PrestaShopQty _IsValid = new PrestaShopQty();

        [PrestaShopAttribute("date_add")]
        public PrestaShopDateTime DateAdd
        {
            get { return _DateAdd; }
        }
        private PrestaShopDateTime _DateAdd = new PrestaShopDateTime();

        [PrestaShopAttribute("invoice_date")]
        public PrestaShopDateTime InvoiceDate
        {
            get { return _InvoiceDate; }
        }
        private PrestaShopDateTime _InvoiceDate = new PrestaShopDateTime();

        [PrestaShopAttribute("delivery_date")]
        public PrestaShopDateTime DeliveryDate
        {
            get { return _DeliveryDate; }
        }
        private PrestaShopDateTime _DeliveryDate = new PrestaShopDateTime();

        [PrestaShopAttribute("date_upd")]
        public PrestaShopDateTime DateUpdate
        {
            get { return _DateUpdate; }
        }
        private PrestaShopDateTime _DateUpdate = new PrestaShopDateTime();

        /// <summary>
        /// The "associations" element is bound to an order-specific associations type, which
        /// carries the order's detail lines.
        /// </summary>
        [PrestaShopAttribute("associations")]
        public PrestaShopOrderAssociations OrderDetails
        {
            get { return _OrderDetails; }
        }
        private PrestaShopOrderAssociations _OrderDetails = new PrestaShopOrderAssociations();

        [PrestaShopAttribute("total_paid")]
        public PrestaShopPrice TotalPaid
        {
            get { return _TotalPaid; }
        }
        private PrestaShopPrice _TotalPaid = new PrestaShopPrice();

        [PrestaShopAttribute("total_shipping")]
        public PrestaShopPrice TotalShipping
        {
            get { return _TotalShipping; }
        }
        private PrestaShopPrice _TotalShipping = new PrestaShopPrice();

        [PrestaShopAttribute("total_wrapping")]
        public PrestaShopPrice TotalWrapping
        {
            get { return _TotalWrapping; }
        }
        private PrestaShopPrice _TotalWrapping = new PrestaShopPrice();

        [PrestaShopAttribute("total_discounts")]
        public PrestaShopPrice TotalDiscounts
        {
            get { return _TotalDiscounts; }
        }
        private PrestaShopPrice _TotalDiscounts = new PrestaShopPrice();


        /// <summary>
        /// Copies the configured shop ID into the new order, so an order built here carries that
        /// shop unless a caller overwrites ShopID.Value afterwards.
        /// </summary>
        public Order(PrestaShopWebService webService) : base(webService)
        {
            _ShopID.Value = webService.Configuration._SpecificConfig.ShopID;
        }

        /// <summary>
        /// ID comes from the base class; an order with ID 42 is shown as "Commande n°42".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Commande n°{0}", ID);
        }
    }

    /// <summary>
    /// A customer resource; like Order, its constructor stamps the configured shop ID, and ToString
    /// labels it by email.
    /// </summary>
    public class Customer : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("active")]
        public PrestaShopBool Active
        {
            get { return _Active; }
        }
        private PrestaShopBool _Active = new PrestaShopBool();

        [PrestaShopAttribute("newsletter")]
        public PrestaShopBool Newsletter
        {
            get { return _Newsletter; }
        }
        private PrestaShopBool _Newsletter = new PrestaShopBool();

        [PrestaShopAttribute("optin")]
        public PrestaShopBool OptIn
        {
            get { return _OptIn; }
        }
        private PrestaShopBool _OptIn = new PrestaShopBool();

        [PrestaShopAttribute("id_gender")]
        public PrestaShopID GenderID
        {
            get { return _GenderID; }
        }
        private PrestaShopID _GenderID = new PrestaShopID();

        [PrestaShopAttribute("id_default_group")]
        public PrestaShopID DefaultGroupID
        {
            get { return _DefaultGroupID; }
        }
        private PrestaShopID _DefaultGroupID = new PrestaShopID();

        [PrestaShopAttribute("lastname")]
        public PrestaShopString LastName
        {
            get { return _LastName; }
        }
        private PrestaShopString _LastName = new PrestaShopString();

        [PrestaShopAttribute("firstname")]
        public PrestaShopString FirstName
        {
            get { return _FirstName; }
        }
        private PrestaShopString _FirstName = new PrestaShopString();

        [PrestaShopAttribute("email")]
        public PrestaShopString Email
        {
            get { return _Email; }
        }
        private PrestaShopString _Email = new PrestaShopString();

        /// <summary>
        /// The "passwd" element maps to a plain string wrapper, so whatever text the caller sets is
        /// sent as the element's value.
        /// </summary>
        [PrestaShopAttribute("passwd")]
        public PrestaShopString Password
        {
            get { return _Password; }
        }
        private PrestaShopString _Password = new PrestaShopString();

        /// <summary>
        /// "date_upd" is held as a string rather than a PrestaShopDateTime (compare
        /// Order.DateUpdate), so the server's update stamp is kept as text.
        /// </summary>
        [PrestaShopAttribute("date_upd")]
        public PrestaShopString SyncMark
        {
            get { return _SyncMark; }
        }
        private PrestaShopString _SyncMark = new PrestaShopString();

        [PrestaShopAttribute("id_shop")]
        public PrestaShopID ShopID
        {
            get { return _ShopID; }
        }
        private PrestaShopID _ShopID = new PrestaShopID();

        /// <summary>
        /// The birthday uses PrestaShopDate, a date-only wrapper, unlike the date-time wrappers on
        /// Order.
        /// </summary>
        [PrestaShopAttribute("birthday")]
        public PrestaShopDate BirthDate
        {
            get { return _Birthday; }
        }
        private PrestaShopDate _Birthday = new PrestaShopDate();

        /// <summary>
        /// Customer-specific associations, bound to the same "associations" element name that Order
        /// and Combination use with their own types.
        /// </summary>
        [PrestaShopAttribute("associations")]
        public PrestaShopCustomerAssociations Associations 
        { 
            get { return _Associations; } 
        }
        private PrestaShopCustomerAssociations _Associations = new PrestaShopCustomerAssociations();

        public override string OutsideType
        {
            get { return "customers"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "customer"; }
        }

        /// <summary>
        /// Same shop stamping as Order: the configured ShopID is written into the wrapper before
        /// any caller sees the object.
        /// </summary>
        public Customer(PrestaShopWebService webService) : base(webService)
        {
            _ShopID.Value = webService.Configuration._SpecificConfig.ShopID;
        }

        /// <summary>
        /// Reads _Email.Value directly, so a customer whose email is not yet set prints just
        /// "Client " followed by that unset value.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Client {0}", _Email.Value);
        }
    }

    /// <summary>
    /// An order state; its constructor seeds no fields, and ToString reads the name in the
    /// configured language.
    /// </summary>
    public class OrderState : PrestaShopXmlRestObject
    {
        /// <summary>
        /// A localized string that holds one value per language; ToString picks the value for
        /// LangID.
        /// </summary>
        [PrestaShopAttribute("name")]
        public PrestaShopLocalizedString Name
        {
            get { return _Name; }
        }
        private PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();

        [PrestaShopAttribute("logable")]
        public PrestaShopBool Validated
        {
            get { return _Unremovable; }
        }
        private PrestaShopBool _Unremovable = new PrestaShopBool();

        [PrestaShopAttribute("delivery")]
        public PrestaShopBool Delivery
        {
            get { return _Delivery; }
        }
        private PrestaShopBool _Delivery = new PrestaShopBool();

        [PrestaShopAttribute("hidden")]
        public PrestaShopBool Hidden
        {
            get { return _Hidden; }
        }
        private PrestaShopBool _Hidden = new PrestaShopBool();

        [PrestaShopAttribute("send_email")]
        public PrestaShopBool SendMail
        {
            get { return _SendMail; }
        }
        private PrestaShopBool _SendMail = new PrestaShopBool();

        [PrestaShopAttribute("invoice")]
        public PrestaShopBool Invoice
        {
            get { return _Invoice; }
        }
        private PrestaShopBool _Invoice = new PrestaShopBool();

        [PrestaShopAttribute("logable")]
        public PrestaShopBool Logable
        {
            get { return _Logable; }
        }
        private PrestaShopBool _Logable = new PrestaShopBool();

        public override string OutsideType
        {
            get { return "order_states"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "order_state"; }
        }

        public OrderState(PrestaShopWebService webService) : base(webService)
        {
        }

        /// <summary>
        /// GetValue is called with the configured LangID, so the label follows the shop's language
        /// setting rather than any language on the object.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Raison de mouvement de stock {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID));
        }
    }

    /// <summary>
    /// Links a product, or one of its combinations, to a supplier with a supplier reference and a
    /// price; new links start in the configured shop currency.
    /// </summary>
    public class ProductSupplier : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("id_product")]
        public PrestaShopID ProductID
        {
            get { return _ProductID; }
        }
        private PrestaShopID _ProductID = new PrestaShopID();

        /// <summary>
        /// "id_product_attribute" is what this code calls the combination ID, matching the same
        /// element name on StockAvailable and StockMovement.
        /// </summary>
        [PrestaShopAttribute("id_product_attribute")]
        public PrestaShopID CombinationID
        {
            get { return _CombinationID; }
        }
        private PrestaShopID _CombinationID = new PrestaShopID();

        [PrestaShopAttribute("id_supplier")]
        public PrestaShopID SupplierID
        {
            get { return _SupplierID; }
        }
        private PrestaShopID _SupplierID = new PrestaShopID();

        [PrestaShopAttribute("id_currency")]
        public PrestaShopID CurrencyID
        {
            get { return _CurrencyID; }
        }
        private PrestaShopID _CurrencyID = new PrestaShopID();

        [PrestaShopAttribute("product_supplier_reference")]
        public PrestaShopString SupplierReference
        {
            get { return _SupplierReference; }
        }
        private PrestaShopString _SupplierReference = new PrestaShopString();

        /// <summary>
        /// The supplier price element is stored in the PAHT price wrapper.
        /// </summary>
        [PrestaShopAttribute("product_supplier_price_te")]
        public PrestaShopPrice PAHT
        {
            get { return _PAHT; }
        }
        private PrestaShopPrice _PAHT = new PrestaShopPrice();

        public override string OutsideType
        {
            get { return "product_suppliers"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "product_supplier"; }
        }

        /// <summary>
        /// Seeds the currency from configuration, so a link built here uses ShopCurrencyID unless
        /// CurrencyID.Value is changed later.
        /// </summary>
        public ProductSupplier(PrestaShopWebService webService) : base(webService)
        {
            _CurrencyID.Value = webService.Configuration._SpecificConfig.ShopCurrencyID;
        }

        /// <summary>
        /// Shows product and combination IDs, for example "lien fournisseur/produit 12/3" for
        /// product 12, combination 3.
        /// </summary>
        public override string ToString()
        {
            return string.Format("lien fournisseur/produit {0}/{1}", _ProductID.Value, _CombinationID.Value);
        }
    }

    /// <summary>
    /// A product combination with its own reference, EAN13, stock quantity and prices; it needs no
    /// configuration in its constructor.
    /// </summary>
    public class Combination : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("id_product")]
        public PrestaShopID ProductID
        {
            get { return _ProductID; }
        }
        private PrestaShopID _ProductID = new PrestaShopID();

        [PrestaShopAttribute("reference")]
        public PrestaShopString Reference
        {
            get { return _Reference; }
        }
        private PrestaShopString _Reference = new PrestaShopString();

        [PrestaShopAttribute("supplier_reference")]
        public PrestaShopString SupplierReference
        {
            get { return _SupplierReference; }
        }
        private PrestaShopString _SupplierReference = new PrestaShopString();

        [PrestaShopAttribute("ean13")]
        public PrestaShopString EAN13
        {
            get { return _EAN13; }
        }
        private PrestaShopString _EAN13 = new PrestaShopString();

        [PrestaShopAttribute("quantity")]
        public PrestaShopQty Quantity
        {
            get { return _Quantity; }
        }
        private PrestaShopQty _Quantity = new PrestaShopQty();

        /// <summary>
        /// This mapping passes a second argument, "1.5", to PrestaShopAttribute in addition to the
        /// element name; StockAvailable and StockMovement use the same two-argument form with
        /// "1.6".
        /// </summary>
        [PrestaShopAttribute("minimal_quantity", "1.5")]
        public PrestaShopQty MinimalQuantity
        {
            get { return _MinimalQuantity; }
        }
        /// <summary>
        /// Starts at 1 through the PrestaShopQty(1) constructor, while every other quantity here
        /// starts from the parameterless constructor.
        /// </summary>
        private PrestaShopQty _MinimalQuantity = new PrestaShopQty(1);

        [PrestaShopAttribute("wholesale_price")]
        public PrestaShopPrice PAHT
        {
            get { return _PAHT; }
        }
        private PrestaShopPrice _PAHT = new PrestaShopPrice();

        [PrestaShopAttribute("price")]
        public PrestaShopPrice PVHT
        {
            get { return _PVHT; }
        }
        private PrestaShopPrice _PVHT = new PrestaShopPrice();

        /// <summary>
        /// "default_on" marks the combination its product uses by default.
        /// </summary>
        [PrestaShopAttribute("default_on")]
        public PrestaShopBool IsDefault
        {
            get { return _IsDefault; }
        }
        private PrestaShopBool _IsDefault = new PrestaShopBool();

        [PrestaShopAttribute("associations")]
        public PrestaShopCombinationAssociations Associations
        {
            get { return _Associations; }
        }
        private PrestaShopCombinationAssociations _Associations = new PrestaShopCombinationAssociations();

        public override string OutsideType
        {
            get { return "combinations"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "combination"; }
        }

        public Combination(PrestaShopWebService webService) : base(webService)
        {
        }

        /// <summary>
        /// Shows both references, for example "Combinaison (REF1) SUP1".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Combinaison ({0}) {1}", _Reference.Value, _SupplierReference.Value);
        }
    }

    /// <summary>
    /// Available stock for a product or combination in a given shop; its constructor fills ShopID
    /// from configuration, and ShopGroupID is left for the caller.
    /// </summary>
    public class StockAvailable : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("id_product")]
        public PrestaShopID ProductID
        {
            get { return _ProductID; }
        }
        private PrestaShopID _ProductID = new PrestaShopID();

        /// <summary>
        /// The combination ID and ProductID together identify which stock row is meant; ToString
        /// prints them as the pair "product/combination".
        /// </summary>
        [PrestaShopAttribute("id_product_attribute")]
        public PrestaShopID CombinationID
        {
            get { return _CombinationID; }
        }
        private PrestaShopID _CombinationID = new PrestaShopID();

        [PrestaShopAttribute("id_shop")]
        public PrestaShopID ShopID
        {
            get { return _ShopID; }
        }
        private PrestaShopID _ShopID = new PrestaShopID();

        [PrestaShopAttribute("id_shop_group")]
        public PrestaShopID ShopGroupID
        {
            get { return _ShopGroupID; }
        }
        private PrestaShopID _ShopGroupID = new PrestaShopID();

        public override string OutsideType
        {
            get { return "stock_availables"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "stock_available"; }
        }

        [PrestaShopAttribute("quantity")]
        public PrestaShopQty Quantity
        {
            get { return _Quantity; }
        }
        private PrestaShopQty _Quantity = new PrestaShopQty();

        /// <summary>
        /// This field is another two-argument mapping, with "1.6" as the second argument.
        /// </summary>
        [PrestaShopAttribute("depends_on_stock", "1.6")]
        public PrestaShopBool DependsOnStock
        {
            get { return _DependsOnStock; }
        }
        private PrestaShopBool _DependsOnStock = new PrestaShopBool();


        /// <summary>
        /// Only ShopID is seeded; ShopGroupID keeps whatever value its wrapper starts with unless a
        /// caller sets it.
        /// </summary>
        public StockAvailable(PrestaShopWebService webService) : base(webService)
        {
            _ShopID.Value = webService.Configuration._SpecificConfig.ShopID;
        }

        public override string ToString()
        {
            return string.Format("Stock sur réf. no {0}/{1}", _ProductID.Value, _CombinationID.Value);
        }
    }

    /// <summary>
    /// A stock movement on a product or combination, with a reason ID and a signed quantity;
    /// ToString builds a label whose sign and target depend on which fields are set.
    /// </summary>
    public class StockMovement : PrestaShopXmlRestObject
    {
        /// <summary>
        /// A plain public string with no PrestaShopAttribute, unlike the mapped wrapper properties;
        /// in this class only ToString reads it, to name the item in the label.
        /// </summary>
        public string Reference;

        [PrestaShopAttribute("id_product")]
        public PrestaShopID ProductID
        {
            get { return _ProductID; }
        }
        private PrestaShopID _ProductID = new PrestaShopID();

        [PrestaShopAttribute("id_product_attribute")]
        public PrestaShopID CombinationID
        {
            get { return _CombinationID; }
        }
        private PrestaShopID _CombinationID = new PrestaShopID();

        /// <summary>
        /// The backing field _MvtReasonID is declared further down, next to _Quantity; C# allows a
        /// field to be declared after the property that uses it.
        /// </summary>
        [PrestaShopAttribute("id_stock_mvt_reason")]
        public PrestaShopID MvtReasonID
        {
            get { return _MvtReasonID; }
        }


        public override string OutsideType 
        {
            get { return "stock_movements"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "stock_movement"; }
        }

        /// <summary>
        /// Two element names are attached to one property, so "quantity" and "physical_quantity"
        /// both refer to the same _Quantity wrapper.
        /// </summary>
        [PrestaShopAttribute("quantity")]
        [PrestaShopAttribute("physical_quantity", "1.6")]
        public PrestaShopQty Quantity
        {
            get { return _Quantity; }
        }
        private PrestaShopQty _Quantity = new PrestaShopQty();
        private PrestaShopID _MvtReasonID = new PrestaShopID();

        public StockMovement(PrestaShopWebService webService) : base(webService)
        {
        }

        /// <summary>
        /// Builds the sign prefix and then picks a label; for example quantity 5 with Reference
        /// "ABC" gives "Mvt de stock (+5) sur Réf. ABC : ".
        /// </summary>
        public override string ToString()
        {
            string operation = "=";
            // Positive values get an explicit "+", zero gets "=" (giving "=0"), and negatives get
            // no prefix because the number already prints its own minus sign (-3 gives "-3").
            if (_Quantity.Value > 0)
                operation = "+";
            else if (_Quantity.Value < 0)
                operation = "";

            // A set Reference takes priority; otherwise a non-empty combination ID picks the
            // combination label, and otherwise the product label is used.
            if (Reference != null)
                return string.Format("Mvt de stock ({0}{1}) sur Réf. {2} : ", operation, _Quantity.Value, Reference);
            else if (_CombinationID.Value != null && _CombinationID.Value != "")
                return string.Format("Mvt de stock ({0}{1}) sur combinaison #{2} : ", operation, _Quantity.Value, _ProductID.Value);
            // Fallback when neither Reference nor a combination ID is set; unlike the two branches
            // above, this label has no trailing " : ".
            return string.Format("Mvt de stock ({0}{1}) sur produit #{2}", operation, _Quantity.Value, _ProductID.Value);
        }
    }

    /// <summary>
    /// A feature value with one text per language; values built here are flagged as custom, and
    /// ToString shows the configured language.
    /// </summary>
    public class FeatureValue : PrestaShopXmlRestObject
    {
        /// <summary>
        /// The property is named Value, so Value.GetValue below reads this localized wrapper, not a
        /// base-class member.
        /// </summary>
        [PrestaShopAttribute("value")]
        public PrestaShopLocalizedString Value
        {
            get { return _Value; }
        }
        private PrestaShopLocalizedString _Value = new PrestaShopLocalizedString();

        [PrestaShopAttribute("custom")]
        public PrestaShopBool Custom
        {
            get { return _Custom; }
        }
        private PrestaShopBool _Custom = new PrestaShopBool();

        public override string OutsideType
        {
            get { return "feature_values"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "feature_value"; }
        }

        /// <summary>
        /// Sets Custom to true, so every feature value built through this constructor starts
        /// flagged as custom until a caller clears it.
        /// </summary>
        public FeatureValue(PrestaShopWebService webService) : base(webService)
        {
            _Custom.Value = true;
        }

        /// <summary>
        /// Uses the configured LangID as OrderState does, so the label follows the shop language.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Valeur d'attribut {0}", Value.GetValue(WebService.Configuration._SpecificConfig.LangID));
        }
    }

}
