/*
 * Holds a decimal read from PrestaShop text. Empty or "0" gives 0, and other text goes through
 * invariant decimal.Parse, which throws on non-numeric input. The value is written back in
 * invariant form and hashed at four decimals.
 */
using System.Xml;
using System.Globalization;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// type stockant un float, en fait un decimal
	/// </summary>
	public class PrestaShopFloat : PrestaShopBaseType {

		/// <summary>
		/// accès à la valeur
		/// </summary>
		public decimal Value;

		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {
			if (readingNode.InnerText == null || readingNode.InnerText =="0" || readingNode.InnerText=="")
				this.Value = 0;
			else
				this.Value = decimal.Parse(readingNode.InnerText, CultureInfo.InvariantCulture);
		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			xmlWriter.WriteValue(Value.ToString(CultureInfo.InvariantCulture));
		}// OnWriteTo

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret=new HashSized();
			// Hashing the F4 form makes 1.5 and 1.50 equal ("1.5000" for both), so trailing zeros
			// alone never mark the value as modified.
			ret.Add(Value.ToString("F4", CultureInfo.InvariantCulture));
			ret.Finish();
			return ret;
		} // ComputeHash

		public override string ToString() {
			return Value.ToString();
		} // ToString
	}

}
