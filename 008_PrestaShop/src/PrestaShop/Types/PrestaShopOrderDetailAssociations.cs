/*
 * Maps the associations of an order line, which hold only its tax IDs. The taxes child fills one
 * ID list, which is written back inside a taxes element, and its digest alone feeds the hash.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// informations de TVA dans une ligne de commande
	/// </summary>
	public class PrestaShopOrderDetailAssociations : PrestaShopBaseType {

		public readonly PrestaShopIDList TaxesID = new PrestaShopIDList("tax");
		
		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {

			// lecture de la description
			if(readingNode.HasChildNodes) {

				// parcours des noeuds
				foreach(XmlNode childNode in readingNode.ChildNodes) {
					if(childNode.NodeType==XmlNodeType.Element) {
						string elementName=childNode.LocalName.ToLower();

						switch (elementName) {
							// Matching is on the lower-cased local name; other children are
							// skipped, so a block without taxes leaves the list untouched.
							case "taxes":
								TaxesID.LoadFrom(webService, propAttribute, childNode);
								break;
						}
					} // isElement
				}// for childNoe
		
			} // hasChildNodes

		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			xmlWriter.WriteStartElement("taxes");
			TaxesID.WriteTo(webService, propAttribute, xmlWriter);
			xmlWriter.WriteEndElement();
		}

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret=new HashSized();
			// The nested list's 20-byte SHA-1 digest is fed in here, not its IDs.
			ret.Add(TaxesID.ComputeHash().Hash);
			
			ret.Finish();
			return ret;
		} // ComputeHash

	}
}
