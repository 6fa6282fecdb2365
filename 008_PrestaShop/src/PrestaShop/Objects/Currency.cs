/*
 * Maps a PrestaShop currency from the "currencies" resource: name, alphabetic and numeric ISO
 * codes, symbol and active flag.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	public class Currency : PrestaShopXmlRestObject
	{
		#region Implémentation des méthodes virtuelles de PrestaShopXmlRestObject

		public override string OutsideType
		{
			get { return "currencies"; }
		}

		public override string PrestaShopNodeName
		{
			get { return "currency"; }
		}

		#endregion

		#region Propriétés en lecture seule (ReadOnly)

		[PrestaShopAttribute("name")]
		public PrestaShopString Name
		{
			get { return _Name; }
		}
		private PrestaShopString _Name = new PrestaShopString();

		[PrestaShopAttribute("iso_code")]
		public PrestaShopString CodeISO
		{
			get { return _CodeISO; }
		}
		private PrestaShopString _CodeISO = new PrestaShopString();

		/// <summary>
		/// Kept as a string, not a number, so the value is passed through exactly as PrestaShop
		/// sends it.
		/// </summary>
		[PrestaShopAttribute("iso_code_num")]
		public PrestaShopString CodeISONum
		{
			get { return _CodeISONum; }
		}
		private PrestaShopString _CodeISONum = new PrestaShopString();

		[PrestaShopAttribute("sign")]
		public PrestaShopString Sign
		{
			get { return _Sign; }
		}
		private PrestaShopString _Sign = new PrestaShopString();

		/// <summary>
		/// Boolean wrapper type, separate from the string fields.
		/// </summary>
		[PrestaShopAttribute("active")]
		public PrestaShopBool Active
		{
			get { return _Active; }
		}
		private PrestaShopBool _Active = new PrestaShopBool();
		#endregion

		public Currency(PrestaShopWebService webService) : base(webService) 
		{
		}

		#region Overrides
		/// <summary>
		/// Uses the currency name for display.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Monnaie {0}", this.Name.Value);
		}
		#endregion
	}
}
