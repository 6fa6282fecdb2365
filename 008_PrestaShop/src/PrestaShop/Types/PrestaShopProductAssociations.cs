/*
 * Maps a product's associations block into four ID lists. Categories, tags, combinations and
 * images are all read, but only categories and tags are written back and hashed, so changes to the
 * other two never make the block count as modified.
 */
using System;
using System.Xml;
using RepCommon;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {
	/// <summary>
	/// informations de catégorie dans un produit
	/// </summary>
	public class PrestaShopProductAssociations : PrestaShopBaseType {

		public readonly PrestaShopIDList CategoriesID = new PrestaShopIDList("category");
		public readonly PrestaShopIDList TagsID = new PrestaShopIDList("tag");
		/// <summary>
		/// Read-only, so its mutating methods throw; loading still fills it, and an element named
		/// either "combination" or "combinations" is accepted as one entry.
		/// </summary>
		public readonly PrestaShopIDList CombinationsID = new PrestaShopIDList("combination", "combinations", true);
		public readonly PrestaShopIDList ImagesID = new PrestaShopIDList("image");

		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {

			// lecture de la description
			if(readingNode.HasChildNodes) {

				// parcours des noeuds
				foreach(XmlNode childNode in readingNode.ChildNodes) {
					if(childNode.NodeType==XmlNodeType.Element) {
						string elementName=childNode.LocalName.ToLower();

						switch (elementName) {
							case "categories": this.CategoriesID.LoadFrom(webService, propAttribute, childNode); break;
							case "tags": this.TagsID.LoadFrom(webService, propAttribute, childNode); break;
							case "combinations": this.CombinationsID.LoadFrom(webService, propAttribute, childNode); break;
							case "images": this.ImagesID.LoadFrom(webService, propAttribute, childNode); break;
						}
					} // isElement
				}// for childNoe
		
			} // hasChildNodes

		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			// Only these two wrappers are emitted, each written even when its list is empty.
			xmlWriter.WriteStartElement("categories");
			CategoriesID.WriteTo(webService, propAttribute, xmlWriter);
			xmlWriter.WriteEndElement();
			xmlWriter.WriteStartElement("tags");
			TagsID.WriteTo(webService, propAttribute, xmlWriter);
			xmlWriter.WriteEndElement();
		}

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret=new HashSized();
			// The two lists' digests are combined in a fixed order, categories first, so moving an
			// ID from one list to the other changes the result.
			ret.Add(CategoriesID.ComputeHash().Hash);
			ret.Add(TagsID.ComputeHash().Hash);
			
			ret.Finish();
			return ret;
		} // ComputeHash

	}
}
