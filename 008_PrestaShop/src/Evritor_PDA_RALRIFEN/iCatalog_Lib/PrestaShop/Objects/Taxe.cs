/*
 * Maps the tax resource of the PrestaShop service: a localized name and a float rate, both read
 * and written through the base class's attribute-driven XML import and export, with "taxes" as the
 * collection name in URLs.
 */
using System;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// https://demo.prestashop.com/api/taxes/?schema=blank
    /// </summary>
    public class Taxe : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("name", null, false)]
        public PrestaShopLocalizedString Name
        {
            get { return _Name; }
        }

        [PrestaShopAttribute("rate", null, false)]
        public PrestaShopFloat Rate
        {
            get { return _Rate; }
        }

        public override string OutsideType
        {
            get { return "taxes"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "taxe"; }
        }

        private PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();
        private PrestaShopFloat _Rate = new PrestaShopFloat();

        public Taxe(PrestaShopWebService webService)
            : base(webService)
        {

        }

        public override string ToString()
        {
            // Picks the name in the language selected by LangID in the shop configuration, for use
            // in log lines.
            return String.Format("Taxe {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID));
        }
    }
}
