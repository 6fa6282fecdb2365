/*
 * Maps a tax rule group of the PrestaShop service, with a single-language name and an active flag.
 * It is listed under "tax_rule_groups", with each record in a "tax_rule_group" element, and the
 * base class handles the requests and the XML.
 */
using System;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// https://demo.prestashop.com/api/tax_rule_groups/?schema=blank
    /// </summary>
    public class TaxeRule : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("name", null, false)]
        public PrestaShopString Name
        {
            get { return _Name; }
        }

        [PrestaShopAttribute("active", null, false)]
        public PrestaShopBool Active
        {
            get { return _Active; }
        }

        public override string OutsideType
        {
            get { return "tax_rule_groups"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "tax_rule_group"; }
        }

        private PrestaShopString _Name = new PrestaShopString();
        private PrestaShopBool _Active = new PrestaShopBool();

        public TaxeRule(PrestaShopWebService webService)
            : base(webService)
        {
        }

        public override string ToString()
        {
            // Used as the label in the base class log lines.
            return String.Format("Groupe de taxes {0}", Name.Value);
        }
    }
}
