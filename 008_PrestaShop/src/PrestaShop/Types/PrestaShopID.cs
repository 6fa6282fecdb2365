using System.Xml;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// type de base contenant un ID prestashop, toujours un int
	/// </summary>
	public class PrestaShopID : PrestaShopBaseType {

		/// <summary>
		/// la valeur en soi
		/// </summary>
		public string Value;

		/// <summary>
		/// "0" counts as zero but not as empty.
		/// </summary>
		public bool IsEmpty { get { return this.Value == null || this.Value == ""; } }
		public bool IsZero { get { return this.Value == null || this.Value == "" || this.Value == "0"; } }

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {
			this.Value = readingNode.InnerText;
		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			xmlWriter.WriteValue(this.Value);
		}// OnWriteTo

		public override HashSized ComputeHash() {
			// Null and "" both add nothing, so they give the same empty-input hash with Length 0
			// and compare equal.
			return HashSized.FromString(this.Value);
		} // ComputeHash

		/// <summary>
		/// conversion
		/// </summary>
		/// <returns>l'ID</returns>
		public override string ToString() {
			return this.Value;
		} // ToString

	}

}
