/*
 * Maps a PrestaShop specific price from the "specific_prices" resource: shop, cart, product,
 * combination, currency, country, group, customer and rule IDs, a fixed price, a minimum quantity,
 * reduction settings and a validity period. The constructor and ScratchFromZero both take the shop
 * ID from the configuration. ScratchFromZero resets most fields to a known baseline before reuse.
 * ToString names the combination or product the price applies to.
 */
using sydaZo.PrestaShop.Types;
using sydaZo;

namespace sydaZo.PrestaShop.Objects
{
	public class SpecificPrice : PrestaShopXmlRestObject
	{
		public override string OutsideType
		{
			get { return "specific_prices"; }
		}

		public override string PrestaShopNodeName
		{
			get { return "specific_price"; }
		}

		[PrestaShopAttribute("id_shop")]
		public PrestaShopID ShopID
		{
			get { return _ShopID; }
		}
		private PrestaShopID _ShopID = new PrestaShopID();

		[PrestaShopAttribute("id_cart")]
		public PrestaShopID CartID
		{
			get { return _CartID; }
		}
		private PrestaShopID _CartID = new PrestaShopID();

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

		[PrestaShopAttribute("id_currency")]
		public PrestaShopID CurrencyID
		{
			get { return _CurrencyID; }
		}
		private PrestaShopID _CurrencyID = new PrestaShopID();

		[PrestaShopAttribute("id_country")]
		public PrestaShopID CountryID
		{
			get { return _CountryID; }
		}
		private PrestaShopID _CountryID = new PrestaShopID();

		[PrestaShopAttribute("id_group")]
		public PrestaShopID CustomerGroupID
		{
			get { return _CustomerGroupID; }
		}
		private PrestaShopID _CustomerGroupID = new PrestaShopID();

		[PrestaShopAttribute("id_customer")]
		public PrestaShopID CustomerID
		{
			get { return _CustomerID; }
		}
		private PrestaShopID _CustomerID = new PrestaShopID();

		[PrestaShopAttribute("id_specific_price_rule")]
		public PrestaShopID SpecificPriceRuleID
		{
			get { return _SpecificPriceRuleID; }
		}
		private PrestaShopID _SpecificPriceRuleID = new PrestaShopID();

        [PrestaShopAttribute("price")]
        public PrestaShopPrice Price
        {
            get { return _Price; }
        }
        private PrestaShopPrice _Price = new PrestaShopPrice();

		[PrestaShopAttribute("from_quantity")]
		public PrestaShopQty FromQty
		{
			get { return _FromQty; }
		}
		private PrestaShopQty _FromQty = new PrestaShopQty();

		[PrestaShopAttribute("reduction")]
		public PrestaShopFloat Reduction
		{
			get { return _Reduction; }
		}
		private PrestaShopFloat _Reduction = new PrestaShopFloat();

		[PrestaShopAttribute("reduction_tax")]
		public PrestaShopBool ReductionTax
		{
			get { return _ReductionTax; }
		}
		private PrestaShopBool _ReductionTax = new PrestaShopBool();

		[PrestaShopAttribute("reduction_type")]
		public PrestaShopString ReductionType
		{
			get { return _ReductionType; }
		}
		private PrestaShopString _ReductionType = new PrestaShopString();

		[PrestaShopAttribute("from")]
		public PrestaShopDateTime From
		{
			get { return _From; }
		}
		private PrestaShopDateTime _From = new PrestaShopDateTime();

		[PrestaShopAttribute("to")]
		public PrestaShopDateTime To
		{
			get { return _To; }
		}
		private PrestaShopDateTime _To = new PrestaShopDateTime();

		public SpecificPrice(PrestaShopWebService webService) : base(webService) 
		{
			// Every new instance starts bound to the configured shop.
			_ShopID.Value = webService.Configuration._SpecificConfig.ShopID;
		}


		/// <summary>
		/// Puts the object back to defaults: price -1, configured shop, all scope IDs "0", quantity
		/// 1, zero percentage reduction. ProductID, ReductionTax, From and To are left unchanged
		/// and must be set by the caller if needed.
		/// </summary>
		public void ScratchFromZero()
		{
			_Price.Value = -1;
			_ShopID.Value = WebService.Configuration._SpecificConfig.ShopID;
			// Chained assignment: all seven IDs receive "0".
			_CurrencyID.Value =
			_CartID.Value =
			_CombinationID.Value =
			_CountryID.Value =
			_SpecificPriceRuleID.Value =
			_CustomerGroupID.Value =
			_CustomerID.Value = "0";
			_FromQty.Value = 1;
			_Reduction.Value = 0;
			// Together with Reduction 0, this means no discount is applied.
			_ReductionType.Value = "percentage";
		}

		public override string ToString()
		{
			// Builds a suffix such as " #7" when an ID exists; an unsaved object gets an empty
			// suffix.
			string id = ((ID == null || ID == "") ? "" : (" #" + ID.ToString()));

            // Combination takes precedence over product. With ID "7" and combination "42" the
            // result is "Prix spécial #7 pour déclinaison PS#42". Without either ID it is just
            // "Prix spécial".
            if (!_CombinationID.IsEmpty && !_CombinationID.IsZero)
                return string.Format("Prix spécial{1} pour déclinaison PS#{0}", _CombinationID.Value, id);
            else if (!_ProductID.IsEmpty && !_ProductID.IsZero)
                return string.Format("Prix spécial{1} pour produit PS#{0}", _ProductID.Value, id);
            else
                return string.Format("Prix spécial{0}", id).Trim();
		}
	}
}
