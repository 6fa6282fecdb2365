/*
 * Maps a PrestaShop customer address resource. Each property is bound by PrestaShopAttribute to
 * the XML field of the same PrestaShop name. Properties have getters only, but the typed value
 * objects they return are created once per instance and are filled or read through them.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	public class Address : PrestaShopXmlRestObject
	{
		#region Implémentation des méthodes virtuelles de PrestaShopXmlRestObject

		/// <summary>
		/// Resource name used in the web service URL for this object type.
		/// </summary>
		public override string OutsideType
		{
			get { return "addresses"; }
		}

		/// <summary>
		/// XML element that wraps a single address in requests and responses.
		/// </summary>
		public override string PrestaShopNodeName
		{
			get { return "address"; }
		}

		#endregion

		#region Propriétés en lecture seule (ReadOnly)

		/// <summary>
		/// Link to the owning customer.
		/// </summary>
		[PrestaShopAttribute("id_customer")]
		public PrestaShopID CustomerID
		{
			get { return _CustomerID; }
		}
		private PrestaShopID _CustomerID = new PrestaShopID();

		[PrestaShopAttribute("id_country")]
		public PrestaShopID CountryID
		{
			get { return _CountryID; }
		}
		private PrestaShopID _CountryID = new PrestaShopID();

		[PrestaShopAttribute("alias")]
		public PrestaShopString Alias
		{
			get { return _Alias; }
		}
		private PrestaShopString _Alias = new PrestaShopString();

		[PrestaShopAttribute("company")]
		public PrestaShopString Company
		{
			get { return _Company; }
		}
		private PrestaShopString _Company = new PrestaShopString();

		[PrestaShopAttribute("lastname")]
		public PrestaShopString LastName
		{
			get { return _LastName; }
		}
		private PrestaShopString _LastName = new PrestaShopString();

		[PrestaShopAttribute("firstname")]
		public PrestaShopString FirstName
		{
			get { return _FirstName; }
		}
		private PrestaShopString _FirstName = new PrestaShopString();

		[PrestaShopAttribute("address1")]
		public PrestaShopString Address1
		{
			get { return _Address1; }
		}
		private PrestaShopString _Address1 = new PrestaShopString();

		[PrestaShopAttribute("address2")]
		public PrestaShopString Address2
		{
			get { return _Address2; }
		}
		private PrestaShopString _Address2 = new PrestaShopString();

		[PrestaShopAttribute("postcode")]
		public PrestaShopString PostCode
		{
			get { return _PostCode; }
		}
		private PrestaShopString _PostCode = new PrestaShopString();

		[PrestaShopAttribute("city")]
		public PrestaShopString City
		{
			get { return _City; }
		}
		private PrestaShopString _City = new PrestaShopString();

		[PrestaShopAttribute("phone")]
		public PrestaShopString Phone
		{
			get { return _Phone; }
		}
		private PrestaShopString _Phone = new PrestaShopString();

		[PrestaShopAttribute("phone_mobile")]
		public PrestaShopString MobilePhone
		{
			get { return _MobilePhone; }
		}
		private PrestaShopString _MobilePhone = new PrestaShopString();

		/// <summary>
		/// Bound to date_upd, the last update stamp reported by PrestaShop for this address.
		/// </summary>
		[PrestaShopAttribute("date_upd")]
		public PrestaShopString SyncMark
		{
			get { return _SyncMark; }
		}
		private PrestaShopString _SyncMark = new PrestaShopString();
		#endregion

		/// <summary>
		/// The web service is handed to the base class, which uses it for the REST calls.
		/// </summary>
		public Address(PrestaShopWebService webService) : base(webService) 
		{
		}

		#region Overrides
		/// <summary>
		/// Uses the PrestaShop ID only, since no name field is stable for an address.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Adresse {0}", this.ID);
		}
		#endregion
	}
}
