/*
 * Wraps a PrestaShop date, keeping both the raw text and the parsed value. It writes the value
 * back in the invariant "yyyy-MM-dd HH:mm:ss" format inside CDATA, and hashes the raw tick count,
 * so any change down to one tick counts as modified.
 */
using System;
using System.Xml;
using System.Globalization;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// type datetime
	/// </summary>
	public class PrestaShopDateTime : PrestaShopBaseType {

		/// <summary>
		/// accès à la valeur
		/// </summary>
		public DateTime Value=new DateTime(1800,1,1);

		public string StringValue;

		/// <summary>
		/// Any year before 2000 counts as empty, which covers the 1800 default and the
		/// DateTime.MinValue that a failed parse leaves.
		/// </summary>
		public bool IsEmpty { get { return Value.Year<2000; } }
		public bool IsZero { get { return IsEmpty; } }

		public static DateTime ConvertFromPrestaShopFormat(string txt) {
			DateTime d = new DateTime(1800, 1, 1);
			DateTime.TryParse(txt, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
			return d;
		}

		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {
			StringValue = readingNode.InnerText;
			// StringValue keeps the text even when parsing fails; Value then becomes
			// DateTime.MinValue.
			DateTime.TryParse( readingNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out Value);
		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			xmlWriter.WriteCData(Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
		}// OnWriteTo

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret=new HashSized();
			ret.Hash=BitConverter.GetBytes(Value.Ticks);
			ret.Length=ret.Hash.Length;
			return ret;
		} // ComputeHash

		/// <summary>
		/// conversion vers string
		/// </summary>
		/// <returns>la date en short string</returns>
		public override string ToString() {
			return Value.ToShortDateString()+" "+Value.ToLongTimeString();
		} // ToString

	}

}
