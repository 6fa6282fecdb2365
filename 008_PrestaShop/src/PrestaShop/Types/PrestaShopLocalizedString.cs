using System;
using System.Collections.Generic;
using System.Xml;
using RepCommon;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {

	/// <summary>
	/// classe pour acceder à la valeur dans la bonne langue
	/// </summary>
	public class PrestaShopLocalizedString : PrestaShopBaseType {

		/// <summary>
		/// les valeurs ses string selon la langue (th)
		/// </summary>
		private Dictionary<int, string> Values=new Dictionary<int,string>();

		/// <summary>
		/// valeur en langue catalogue
		/// </summary>
		/// <param name="langId">numéro de langue qui peut être différent du numéro de langue catalogue</param>
		/// <returns>la valeur de la langue, ou une chaîne vide</returns>
		public string GetValue(int langId) {
			// A missing language returns "", which the caller cannot tell apart from an empty
			// value.
			if (this.Values.ContainsKey(langId))
				return this.Values[langId];
			else
				return "";
		} // GetValue

		/// <summary>
		/// change la valeur d'une langue
		/// </summary>
		/// <param name="langId">le numéro de la langue à modifier</param>
		/// <param name="value">la nouvelle valeur</param>
		public void SetValue(int langId, string value) {
			// Adds the language or overwrites its value.
			if (this.Values.ContainsKey(langId))
				this.Values[langId]=value;
			else
				this.Values.Add(langId, value);
		} // SetValue

		public override HashSized ComputeHash() {
			HashSized ret=new HashSized();
			// Only the values are hashed, not the language IDs. An empty value adds nothing, so
			// {1:"a",2:""} hashes like {1:"a"}.
			foreach (string value in this.Values.Values) {
				ret.Add(value);
			}

			ret.Finish();
			return ret;
		} // ComputeHash

		#region sauvegarde/récupération des champs de chaînes de caractères multi-lang prestashop

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			foreach(KeyValuePair<int, string> kvp in this.Values) {
				xmlWriter.WriteStartElement("language");
				xmlWriter.WriteAttributeString("id", kvp.Key.ToString());
				xmlWriter.WriteCData(kvp.Value);
				xmlWriter.WriteEndElement();
			}
		} // OnWriteTo

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {
			this.Values.Clear();
			if (readingNode.HasChildNodes) {
				foreach (XmlNode childNode in readingNode.ChildNodes) {
					if (childNode.NodeType == XmlNodeType.Element && childNode.LocalName.ToLower() == "language") {
						// Languages without an id attribute are skipped. A non-numeric id makes
						// Convert.ToInt32 throw and leaves Values partly filled. For a repeated
						// id, the last value wins.
						XmlNode attributeNode = childNode.Attributes.GetNamedItem("id");
						if (attributeNode != null) {
							int id = Convert.ToInt32(attributeNode.Value);
							if (this.Values.ContainsKey(id)) {
								this.Values[id] = childNode.InnerText;
							} else {
								this.Values.Add(id, childNode.InnerText);
							}
						}
					}
				}// for childNode
			} // hasChileNode
		}// OnLoadFrom

		#endregion

		/// <summary>
		/// Returns the first non-empty value in dictionary order, not a particular language.
		/// </summary>
		public override string ToString() {
			foreach (string value in this.Values.Values) {
				if (value != null && value != "")
					return value;
			}
			return "";
		} // ToString

	}

}
