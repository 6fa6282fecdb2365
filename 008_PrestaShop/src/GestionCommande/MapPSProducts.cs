/*
 * Keeps the product mapping as a dictionary keyed by the local article number, with each entry
 * holding the linked PrestaShop product and combination IDs. Entries are added with Add or
 * AddIfNotExists, and removed with Delete or DeleteAllNotFound. Lookups by PrestaShop ID go
 * through two lazily built caches, one keyed by combination ID and one by product ID for entries
 * without a combination. The caches are built on the first lookup and kept until InvalideCache is
 * called. Add, Delete and DeleteAllNotFound leave them as they are.
 */
using System.Collections.Generic;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Sync
{
	public class MapPSProducts : Dictionary<long, MapPSProductItem>
	{
		/// <summary>
		/// Items whose article number is 0 are silently skipped. A duplicate article number makes
		/// Dictionary.Add throw.
		/// </summary>
		public new void Add(MapPSProductItem item)
		{
			if (item.P_NoArticle != 0)
				base.Add(item.P_NoArticle, item);
		}

		/// <summary>
		/// Same zero filter as Add, but a second item for an existing article number is ignored, so
		/// the first one stays.
		/// </summary>
		public void AddIfNotExists(MapPSProductItem item)
		{
			if (item.P_NoArticle != 0 && !this.ContainsKey(item.P_NoArticle))
				base.Add(item.P_NoArticle, item);
		}

		/// <summary>
		/// Numbers not in the map are ignored, because Dictionary.Remove just returns false for
		/// them.
		/// </summary>
		public void Delete(IEnumerable<long> no_articles)
		{
			foreach (var no_article in no_articles)
				Remove(no_article);
		}

		/// <summary>
		/// Removes entries that never got a PrestaShop product ID and, when a set is given, records
		/// their article numbers in it. Only a null ID counts here; "" or "0" entries stay.
		/// </summary>
		public void DeleteAllNotFound(HashSet<long> nonExistingMap = null)
		{
			// Keys are collected first because removing from the dictionary while enumerating
			// Values would throw.
			List<long> no_articles = new List<long>();
			foreach (MapPSProductItem item in Values)
				if (item.PS_ProductID == null)
					no_articles.Add(item.P_NoArticle);

			if (nonExistingMap != null)
				foreach (var no_article in no_articles)
				{
					Remove(no_article);
					nonExistingMap.Add(no_article);
				}
			else
				foreach (var no_article in no_articles)
					Remove(no_article);
		}


		#region Fonctions de recherche par ID prestashop, avec mise en cache automatique

		/// <summary>
		/// Both caches are null until the first lookup, and are set back to null by InvalideCache.
		/// </summary>
		private Dictionary<string, MapPSProductItem> _CacheByPSProductID;
		private Dictionary<string, MapPSProductItem> _CacheByPSCombinationID;

		/// <summary>
		/// Invalide le cache. A appeller avant R/W sur les données de cette classe.
		/// </summary>
		internal void InvalideCache()
		{
			_CacheByPSProductID = null;
			_CacheByPSCombinationID = null;
		}

		/// <summary>
		/// Reconstruit le cache pour pouvoir requêter les IDs prestashop.
		/// </summary>
		private void RebuildCache()
		{
			// Entries with a real product ID (not null, "" or "0") go to the combination cache if
			// their combination ID is also real, otherwise to the product cache. Example: product
			// "5", combination "0" is stored under "5" in the product cache. For duplicate keys
			// the first entry enumerated wins.
			_CacheByPSProductID = new Dictionary<string, MapPSProductItem>();
			_CacheByPSCombinationID = new Dictionary<string, MapPSProductItem>();
			foreach (var v in this.Values)
                if (v.PS_ProductID != null && v.PS_ProductID != "" && v.PS_ProductID != "0")
					if ((v.PS_CombinationID != null && v.PS_CombinationID != "" && v.PS_CombinationID != "0"))
					{
						if (!_CacheByPSCombinationID.ContainsKey(v.PS_CombinationID))
							_CacheByPSCombinationID.Add(v.PS_CombinationID, v);
					}
					else
                        if (!_CacheByPSProductID.ContainsKey(v.PS_ProductID))
							_CacheByPSProductID.Add(v.PS_ProductID, v);
		}

		/// <summary>
		/// A zero combination means a plain product, so the search uses the product ID; otherwise
		/// only the combination cache is searched.
		/// </summary>
		public MapPSProductItem GetByPSID(PrestaShopID productID, PrestaShopID combinationID)
		{
			if (combinationID.IsZero)
				return GetByProductID(productID.Value);
			else
				return GetByCombinationID(combinationID.Value);
		}

		/// <summary>
		/// String form of the same choice: null, "" and "0" all count as no combination.
		/// </summary>
		public MapPSProductItem GetByPSID(string productID, string combinationID)
		{
			if (combinationID == null || combinationID == "" || combinationID == "0")
				return GetByProductID(productID);
			else
				return GetByCombinationID(combinationID);
		}

		/// <summary>
		/// Returns null when not found. A null ID makes ContainsKey throw.
		/// </summary>
		public MapPSProductItem GetByProductID(string PSProductID)
		{
			if (_CacheByPSProductID == null)
				RebuildCache();
			if (_CacheByPSProductID.ContainsKey(PSProductID))
				return _CacheByPSProductID[PSProductID];
            else
                return null;
		}

		public MapPSProductItem GetByCombinationID(string PSCombinationID)
		{
			if (_CacheByPSCombinationID == null)
				RebuildCache();
			if (_CacheByPSCombinationID.ContainsKey(PSCombinationID))
				return _CacheByPSCombinationID[PSCombinationID];
			else
				return null;
		}

        /// <summary>
        /// Built directly from Values, not from the caches, so it also lists product IDs of entries
        /// with combinations. It can contain repeats.
        /// </summary>
        public List<string> GetPSProductsIDList()
        {
            List<string> idList = new List<string>();
            foreach (MapPSProductItem item in Values)
                if (item.PS_ProductID != null && item.PS_ProductID != "" && item.PS_ProductID != "0")
                    idList.Add(item.PS_ProductID);
            return idList;
        }

        /// <summary>
        /// Returns the key collection of the current product cache, holding only products stored
        /// without a combination. It is not a copy.
        /// </summary>
        public IEnumerable<string> GetPSProductsWithNoCombinationsIDList()
		{
			if (_CacheByPSProductID == null)
				RebuildCache();
			return _CacheByPSProductID.Keys as ICollection<string>;
		}

        /// <summary>
        /// Returns the keys of the combination cache, with the same caveat about the collection
        /// being live.
        /// </summary>
        public IEnumerable<string> GetPSCombinationsIDList()
		{
			if (_CacheByPSCombinationID == null)
				RebuildCache();
			return _CacheByPSCombinationID.Keys as ICollection<string>;
		}
		#endregion
	}
}
