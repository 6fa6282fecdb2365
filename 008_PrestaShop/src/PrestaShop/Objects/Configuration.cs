/*
 * Maps a PrestaShop configuration entry as a name/value pair of strings, exposed through the
 * "configurations" resource.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	public class Configuration : PrestaShopXmlRestObject
	{
		#region Implémentation des méthodes virtuelles de PrestaShopXmlRestObject
        public override string OutsideType
        {
			get { return "configurations"; }
		}

		public override string PrestaShopNodeName
		{
			get { return "configuration"; }
		}
		#endregion

		[PrestaShopAttribute("name")]
		public PrestaShopString Name
		{
			get { return _Name; }
		}
		private PrestaShopString _Name = new PrestaShopString();

		[PrestaShopAttribute("value")]
		public PrestaShopString Value
		{
			get { return _Value; }
		}
		private PrestaShopString _Value = new PrestaShopString();

		public Configuration(PrestaShopWebService webService) : base(webService) 
		{
		}

		#region Overrides
		/// <summary>
		/// Labels the entry by its configuration key name rather than its ID.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Option de configuration {0}", Name.Value);
		}
		#endregion
	}
}
