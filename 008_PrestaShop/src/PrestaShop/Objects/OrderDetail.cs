/*
 * Maps one line of a PrestaShop order from the "order_details" resource. It carries the product
 * and combination IDs, the product codes, the ordered and refunded quantities, unit and total
 * prices with and without tax, reductions and the tax rate. ProductID and AttributeID use the
 * PrestaShopID type that MapPSProducts.GetByPSID takes, so a line can be resolved to a local
 * article.
 */
using sydaZo.PrestaShop.Types;
namespace sydaZo.PrestaShop.Objects
{
	public class OrderDetail : PrestaShopXmlRestObject
	{
		#region Implémentation des méthodes virtuelles de PrestaShopXmlRestObject
		public override string OutsideType
		{
			get { return "order_details"; }
		}

		public override string PrestaShopNodeName
		{
			get { return "order_detail"; }
		}

		#endregion

		#region Propriétés en lecture seule (ReadOnly)

		/// <summary>
		/// Links the line back to its order.
		/// </summary>
		[PrestaShopAttribute("id_order")]
		public PrestaShopID OrderID
		{
			get { return _OrderID; }
		}
		private PrestaShopID _OrderID = new PrestaShopID();

		[PrestaShopAttribute("product_id")]
		public PrestaShopID ProductID
		{
			get { return _ProductID; }
		}
		private PrestaShopID _ProductID = new PrestaShopID();

		/// <summary>
		/// Bound to product_attribute_id, the combination of the product. It is zero for a product
		/// sold without combination.
		/// </summary>
		[PrestaShopAttribute("product_attribute_id")]
		public PrestaShopID AttributeID
		{
			get { return _AttributeID; }
		}
		private PrestaShopID _AttributeID = new PrestaShopID();

		[PrestaShopAttribute("product_ean13")]
		public PrestaShopString CodeEAN
		{
			get { return _CodeEAN; }
		}
		private PrestaShopString _CodeEAN = new PrestaShopString();

		[PrestaShopAttribute("product_reference")]
		public PrestaShopString ProductReference
		{
			get { return _ProductReference; }
		}
		private PrestaShopString _ProductReference = new PrestaShopString();

		[PrestaShopAttribute("product_supplier_reference")]
		public PrestaShopString ProductSupplierReference
		{
			get { return _ProductSupplierReference; }
		}
		private PrestaShopString _ProductSupplierReference = new PrestaShopString();

		/// <summary>
		/// Quantity wrapper type, used for both ordered and refunded amounts.
		/// </summary>
		[PrestaShopAttribute("product_quantity")]
		public PrestaShopQty ProductQty
		{
			get { return _ProductQty; }
		}
		private PrestaShopQty _ProductQty = new PrestaShopQty();

		[PrestaShopAttribute("product_quantity_refunded")]
		public PrestaShopQty ProductRefund
		{
			get { return _ProductRefund; }
		}
		private PrestaShopQty _ProductRefund = new PrestaShopQty();

		/// <summary>
		/// Bound to product_price, separate from the unit and total price pairs below.
		/// </summary>
		[PrestaShopAttribute("product_price")]
		public PrestaShopPrice ProductPrice
		{
			get { return _ProductPrice; }
		}
		private PrestaShopPrice _ProductPrice = new PrestaShopPrice();

		/// <summary>
		/// Unit price excluding tax. PVUTTC is the same unit price including tax.
		/// </summary>
		[PrestaShopAttribute("unit_price_tax_excl")]
		public PrestaShopPrice PVUHT
		{
			get { return _PVUHT; }
		}
		private PrestaShopPrice _PVUHT = new PrestaShopPrice();

		[PrestaShopAttribute("unit_price_tax_incl")]
		public PrestaShopPrice PVUTTC
		{
			get { return _PVUTTC; }
		}
		private PrestaShopPrice _PVUTTC = new PrestaShopPrice();

		/// <summary>
		/// Line totals excluding and including tax, as reported by PrestaShop.
		/// </summary>
		[PrestaShopAttribute("total_price_tax_excl")]
		public PrestaShopPrice PVTHT
		{
			get { return _PVTHT; }
		}
		private PrestaShopPrice _PVTHT = new PrestaShopPrice();

		[PrestaShopAttribute("total_price_tax_incl")]
		public PrestaShopPrice PVTTTC
		{
			get { return _PVTTTC; }
		}
		private PrestaShopPrice _PVTTTC = new PrestaShopPrice();

		[PrestaShopAttribute("reduction_amount")]
		public PrestaShopPrice ReductionAmount
		{
			get { return _ReductionAmount; }
		}
		private PrestaShopPrice _ReductionAmount = new PrestaShopPrice();

		/// <summary>
		/// Uses the price wrapper type although the field holds a percentage.
		/// </summary>
		[PrestaShopAttribute("reduction_percent")]
		public PrestaShopPrice ReductionPercent
		{
			get { return _ReductionPercent; }
		}
		private PrestaShopPrice _ReductionPercent = new PrestaShopPrice();

		[PrestaShopAttribute("tax_rate")]
		public PrestaShopPrice TauxTaxes
		{
			get { return _TauxTaxes; }
		}
		private PrestaShopPrice _TauxTaxes = new PrestaShopPrice();

		#endregion

		/// <summary>
		/// Associations carry a second attribute argument, unlike the scalar fields above.
		/// </summary>
		[PrestaShopAttribute("associations", "1.5")]
		public PrestaShopOrderDetailAssociations Associations
		{
			get { return _Associations; }
		}
		private PrestaShopOrderDetailAssociations _Associations = new PrestaShopOrderDetailAssociations();

		public OrderDetail(PrestaShopWebService webService) : base(webService) 
		{
		}

		#region Overrides
		/// <summary>
		/// Shows the PrestaShop ID of the line.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Détail de commande n°{0}", this.ID);
		}
		#endregion
	}
}
