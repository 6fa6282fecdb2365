/*
 * Maps a customer's associations block, which carries only the group IDs: the groups child is
 * loaded into one ID list, written back inside a groups element, and its digest is the only input
 * to the block's hash.
 */
using System;
using System.Xml;
using RepCommon;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// groupes associés à un client
	/// </summary>
	public class PrestaShopCustomerAssociations : PrestaShopBaseType {

		public readonly PrestaShopIDList Groups = new PrestaShopIDList("group");

		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {

			// lecture de la description
			if (readingNode.HasChildNodes) {

				// parcours des noeuds
				foreach (XmlNode childNode in readingNode.ChildNodes) {
					if (childNode.NodeType == XmlNodeType.Element) {
						string elementName = childNode.LocalName.ToLower();

						// Any other child element is skipped; the match is on the lower-cased
						// local name.
						switch (elementName) {
							case "groups": Groups.LoadFrom(webService, propAttribute, childNode); break;
						}
					} // isElement
				}// for childNoe

			} // hasChildNodes

		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			xmlWriter.WriteStartElement("groups");
			Groups.WriteTo(webService, propAttribute, xmlWriter);
			xmlWriter.WriteEndElement();
		}

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret = new HashSized();
			// The list's hash sorts the IDs first, so reordering groups does not count as a
			// change.
			ret.Add(Groups.ComputeHash().Hash);

			ret.Finish();
			return ret;
		} // ComputeHash

	}
}
