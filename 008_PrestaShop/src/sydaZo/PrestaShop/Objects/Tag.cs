/*
 * Maps a PrestaShop tag onto the "tags" resource. Each tag holds one plain-string name in a single
 * language.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
    public class Tag : PrestaShopXmlRestObject
    {
        [PrestaShopAttribute("name")]
        public PrestaShopString Name => _TagName;

        /// <summary>
        /// The language is stored per tag as an ID, so the same word in two languages needs two Tag
        /// objects.
        /// </summary>
        [PrestaShopAttribute("id_lang")]
        public PrestaShopID LangID => _IdLang;

        public override string OutsideType => "tags";

        public override string PrestaShopNodeName => "tag";

        PrestaShopID _IdLang = new PrestaShopID();
        PrestaShopString _TagName = new PrestaShopString();

        public Tag(PrestaShopWebService webService) : base(webService)
        {
        }

        public override string ToString()
        {
            return string.Format("Mot-clé {0}", Name.Value);
        }
    }
}
