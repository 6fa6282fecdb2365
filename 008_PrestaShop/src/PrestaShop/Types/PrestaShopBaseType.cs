using System.Xml;
using System.Xml.XPath;
using sydaZo.PrestaShop.Objects;


namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// classe de base pour les types utilisé par le PrestaShop WebService
	/// </summary>
	public abstract class PrestaShopBaseType {

		/// <summary>
		/// Null until LoadFrom or RecomputeHash runs. HasBeenModified fills it lazily, so an object
		/// that was never loaded reports unmodified on its first check.
		/// </summary>
		private HashSized _OriginHash;

		/// <summary>
		/// calcule le hash sized du contenu actuel
		/// </summary>
		public abstract HashSized ComputeHash();

		/// <summary>
		/// le hash d'origine lors du chargement, si cette valeur ne correspond pas à la valeur actuelle, le champs a été modifié
		/// </summary>
		public virtual bool HasBeenModified {
			get {
				if (_OriginHash == null)
					this.RecomputeHash();

				// on renvoit true si il faut notifier que le contenu a changé
				return (!_OriginHash.IsEquals(this.ComputeHash()));
			}
		}

		/// <summary>
		/// recalcule le hash d'origine en fonction du contenu actuel
		/// </summary>
		public void RecomputeHash() {
			_OriginHash = ComputeHash();
		} // RecomputeHash

		/// <summary>
		/// Writing leaves the origin hash untouched, so the object keeps reporting modified until
		/// RecomputeHash or LoadFrom runs.
		/// </summary>
		public void WriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			OnWriteTo(webService, propAttribute, xmlWriter);
		}// WriteTo

		/// <summary>
		/// The snapshot is taken after parsing, so freshly loaded content counts as unmodified.
		/// </summary>
		public void LoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {
			this.OnLoadFrom(webService, propAttribute, readingNode);
			this._OriginHash = ComputeHash();
		} // LoadFrom

		protected abstract void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter);
		protected abstract void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode);
	}
}
