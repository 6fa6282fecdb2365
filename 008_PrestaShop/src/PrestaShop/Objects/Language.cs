/*
 * Maps a PrestaShop language from the "languages" resource, with its name, ISO code and active
 * flag.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	public class Language : PrestaShopXmlRestObject
	{
		#region Implémentation des méthodes virtuelles de PrestaShopXmlRestObject

		public override string OutsideType
		{
			get { return "languages"; }
		}

		public override string PrestaShopNodeName
		{
			get { return "language"; }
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

		/// <summary>
		/// Boolean wrapper, used the same way as in Currency.
		/// </summary>
		[PrestaShopAttribute("active")]
		public PrestaShopBool Active
		{
			get { return _Active; }
		}
		private PrestaShopBool _Active = new PrestaShopBool();
		private PrestaShopString _CodeISO = new PrestaShopString();
		#endregion

		public Language(PrestaShopWebService webService) : base(webService) 
		{
		}

		#region Overrides
		/// <summary>
		/// Shows the language name for display.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Langue {0}", this.Name.Value);
		}
		#endregion
	}
}
