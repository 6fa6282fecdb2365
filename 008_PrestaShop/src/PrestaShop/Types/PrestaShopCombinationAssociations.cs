/*
 * Maps the associations block of a product combination. On load it routes the
 * product_option_values and images children to two ID lists, and on write it emits both wrappers
 * with their IDs. Its hash folds both lists' digests together, so a change in either list marks
 * the block as modified.
 */
using System;
using System.Xml;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// associations d'une déclinaison de produit
	/// </summary>
	public class PrestaShopCombinationAssociations : PrestaShopBaseType {

        public readonly PrestaShopIDList ProductOptionsID = new PrestaShopIDList("product_option_value");
		public readonly PrestaShopIDList ImagesID = new PrestaShopIDList("image");

		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {

			// lecture de la description
			if(readingNode.HasChildNodes) {

				// parcours des noeuds
				foreach(XmlNode childNode in readingNode.ChildNodes) {
					if(childNode.NodeType==XmlNodeType.Element) {
						string elementName=childNode.LocalName.ToLower();

                        // Element names are lower-cased before matching, so any casing of the tag
                        // is accepted; unknown children are ignored and leave their list as it
                        // was.
                        switch (elementName)
                        {
                                case "product_option_values": this.ProductOptionsID.LoadFrom(webService, propAttribute, childNode); break;
							case "images": this.ImagesID.LoadFrom(webService, propAttribute, childNode); break;
						}
					} // isElement
				}// for childNoe
		
			} // hasChildNodes

		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
            // Both wrappers are always written, even when empty, so an empty list is sent as an
            // empty element.
            xmlWriter.WriteStartElement("product_option_values");
            ProductOptionsID.WriteTo(webService, propAttribute, xmlWriter);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteStartElement("images");
			ImagesID.WriteTo(webService, propAttribute, xmlWriter);
			xmlWriter.WriteEndElement();
		}

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret=new HashSized();
            ret.Add(this.ProductOptionsID.ComputeHash().Hash);
			ret.Add(this.ImagesID.ComputeHash().Hash);
			
			ret.Finish();
			return ret;
		} // ComputeHash

	}
}
