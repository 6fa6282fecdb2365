/*
 * Holds an integer quantity read from PrestaShop text. Empty or "0" loads as 0, and other text
 * goes through Convert.ToInt32, which throws on non-integer text such as "2.5".
 */
using System;
using System.Xml;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// type de base
	/// </summary>
	public class PrestaShopQty : PrestaShopBaseType {

		/// <summary>
		/// accès à la valeur
		/// </summary>
		public int Value;

		public PrestaShopQty() { }
		/// <summary>
		/// Sets the starting value used until a load overwrites it.
		/// </summary>
		public PrestaShopQty(int defaultValue) {
			this.Value = defaultValue;
		} // PrestaShopQty

		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {
			if (readingNode.InnerText == null || readingNode.InnerText=="0" || readingNode.InnerText=="")
				this.Value = 0;
			else
				this.Value = Convert.ToInt32(readingNode.InnerText);
		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			xmlWriter.WriteValue(Value);
		}// OnWriteTo

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret=new HashSized();
			// The hash is the raw four bytes of the int, with Length 4, rather than a digest.
			ret.Hash=BitConverter.GetBytes(this.Value);
			ret.Length=ret.Hash.Length;
			return ret;
		} // ComputeHash

		public override string ToString() {
			return Value.ToString();
		} // ToString
	}

}
