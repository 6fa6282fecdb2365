/*
 * Maps a PrestaShop country with its ISO code, zone and per-language name, read from the
 * "countries" resource.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	public class Country : PrestaShopXmlRestObject
	{
		#region Implémentation des méthodes virtuelles de PrestaShopXmlRestObject

		public override string OutsideType
		{
			get { return "countries"; }
		}

		public override string PrestaShopNodeName
		{
			get { return "country"; }
		}

		#endregion

		#region Propriétés en lecture seule (ReadOnly)

		[PrestaShopAttribute("iso_code")]
		public PrestaShopString CodeISO
		{
			get { return _CodeISO; }
		}
		private PrestaShopString _CodeISO = new PrestaShopString();

		[PrestaShopAttribute("id_zone")]
		public PrestaShopID IdZone
		{
			get { return _IdZone; }
		}
		private PrestaShopID _IdZone = new PrestaShopID();

		/// <summary>
		/// Localized, so the name holds one value per language ID rather than a single string.
		/// </summary>
		[PrestaShopAttribute("name")]
		public PrestaShopLocalizedString Name
		{
			get { return _Name; }
		}
		private PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();

		#endregion

		public Country(PrestaShopWebService webService) : base(webService) 
		{
		}

		#region Overrides
		/// <summary>
		/// Shows the ISO code, which is single-valued, unlike the localized name.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Pays {0}", _CodeISO.Value);
		}
		#endregion
	}
}
