/*
 * Sums reserved stock quantities and answers lookups, keying by attribute id when one is given and
 * by product id otherwise.
 */
using System.Collections.Generic;

namespace sydaZo.PrestaShop.Types
{
	public class PrestaShopReservedStock
	{
		Dictionary<string, int> StockByCritmod = new Dictionary<string, int>();
		Dictionary<string, int> StockByModele = new Dictionary<string, int>();

		public void Add(string productId, string attributeId, int stocks)
		{
			// An empty, null or "0" attribute sends the quantity to the product total; e.g.
			// Add("12","0",3) then Add("12",null,2) gives 5 for product "12".
			if ((attributeId == "") || (attributeId == null) || (attributeId == "0"))
			{
				if (false == this.StockByModele.ContainsKey(productId))
				{
					this.StockByModele.Add(productId, stocks);
					return;
				}

				this.StockByModele[productId] += stocks;
				return;
			}

			// Attribute totals are keyed by attribute id alone, so the product id plays no part
			// here.
			if (false == this.StockByCritmod.ContainsKey(attributeId))
			{
				this.StockByCritmod.Add(attributeId, stocks);
				return;
			}

			this.StockByCritmod[attributeId] += stocks;
		}

		/// <summary>
		/// Applies the same attribute test as Add, and a key that was never added returns 0.
		/// </summary>
		public int GetReservedStocksFor(string productId, string attributeId = null)
		{
			if ((attributeId == "") || (attributeId == null) || (attributeId == "0"))
			{
				if (this.StockByModele.ContainsKey(productId) == true)
				{
					return this.StockByModele[productId];
				}
			}
			else
			{
				if (this.StockByCritmod.ContainsKey(attributeId) == true)
				{
					return this.StockByCritmod[attributeId];
				}
			}

			return 0;
		}
	}
}
