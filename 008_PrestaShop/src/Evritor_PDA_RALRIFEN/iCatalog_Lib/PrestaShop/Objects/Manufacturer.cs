/*
 * Maps a manufacturer record of the PrestaShop web service onto typed fields. Each attributed
 * property exposes a backing value object that the base class finds through the attribute, fills
 * during XML import and writes back during export. OutsideType names the REST collection used in
 * request URLs, and PrestaShopNodeName names the XML element that wraps one manufacturer. The
 * description and meta fields are localized values, while the name and active flag are single
 * values.
 */
using LoadResources;
using System;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	// https://demo.prestashop.com/api/manufacturers/?schema=blank
    /// </summary>
    public class Manufacturer : PrestaShopXmlRestObject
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

        [PrestaShopAttribute("link_rewrite", null, true)]
        public PrestaShopString LinkRewrite
        {
            get { return _LinkRewrite; }
        }

        [PrestaShopAttribute("meta_title", null, false)]
        public PrestaShopLocalizedString MetaTitle
        {
            get { return _MetaTitle; }
        }

        [PrestaShopAttribute("meta_description", null, false)]
        public PrestaShopLocalizedString MetaDescription
        {
            get { return _MetaDescription; }
        }
        
        [PrestaShopAttribute("description", null, false)]
        public PrestaShopLocalizedString Description
        {
            get { return _Description; }
        }

        public override string OutsideType
        {
            get { return "manufacturers"; }
        }

        public override string PrestaShopNodeName
        {
            get { return "manufacturer"; }
        }

        /// <summary>
        /// The backing objects are created with the instance and never replaced, so the getters
        /// always return the same objects and callers edit their values in place.
        /// </summary>
        private PrestaShopBool _Active = new PrestaShopBool();
        private PrestaShopString _Name = new PrestaShopString();
        private PrestaShopString _LinkRewrite = new PrestaShopString();
        private PrestaShopLocalizedString _MetaTitle = new PrestaShopLocalizedString();
        private PrestaShopLocalizedString _MetaDescription = new PrestaShopLocalizedString();
        private PrestaShopLocalizedString _Description = new PrestaShopLocalizedString();

        public Manufacturer(PrestaShopWebService webService)
            : base(webService)
        {
        }

        public override string ToString()
        {
            // This label appears in the base class log lines for create, update and delete.
            return String.Format("Marque {0}", Name.Value);
        }
    }
}
