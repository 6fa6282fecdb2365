/*
 * Reads the order rows of a PrestaShop order for import only. PrestaShopOrderRows turns each
 * order_row element into a Row, and PrestaShopOrderAssociations passes its order_rows child to it.
 * Both write nothing and hash to the digest of empty input, so HasBeenModified always yields false
 * after a load and these blocks are never flagged for sending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Types {
	public class PrestaShopOrderRows : PrestaShopBaseType, IEnumerable<PrestaShopOrderRows.Row> {

		public int Count { get { return Values.Count; } }

		private readonly List<Row> Values=new List<Row>();

		/// <summary>
		/// One order line: the ids stay "" when absent, and Qty and PVTTC stay 0 when their
		/// elements are missing or empty.
		/// </summary>
		public class Row {
			public string ProductId="";
			public string CombinaisonId="";
			public string Id=null;
			public int Qty=0;
			public decimal PVTTC=0;
		}

		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {
			// Each load starts from an empty list, so rows from a previous load never linger.
			Values.Clear();

			// lignes de commande
			if (readingNode.HasChildNodes) {
				foreach (XmlNode childNode in readingNode.ChildNodes) {
					if (childNode.NodeType == XmlNodeType.Element && childNode.LocalName.ToLower()=="order_row") {

						Row row = new Row();
						XmlNode id_ent = XmlUtils.XmlFindChild(childNode, "id");
						if (id_ent != null && id_ent.InnerText!="") {
							row.Id=id_ent.InnerText;
						}
						// A row without a non-empty id child is dropped entirely, whatever else it
						// holds.
						if (row.Id != null) {
							id_ent = XmlUtils.XmlFindChild(childNode, "product_id");
							if (id_ent != null && id_ent.InnerText != "") {
								row.ProductId = id_ent.InnerText;
							}
							id_ent = XmlUtils.XmlFindChild(childNode, "product_attribute_id");
							if (id_ent != null && id_ent.InnerText != "") {
								row.CombinaisonId = id_ent.InnerText;
							}

							id_ent = XmlUtils.XmlFindChild(childNode, "product_quantity");
							if (id_ent != null && id_ent.InnerText != "") {
								// Int32.Parse throws on non-integer text, so a quantity such as
								// "2.5" makes the whole load fail.
								row.Qty=Int32.Parse(id_ent.InnerText);
							}
							id_ent = XmlUtils.XmlFindChild(childNode, "product_price");
							if (id_ent != null && id_ent.InnerText != "") {
								// Prices are parsed with the invariant culture, so "12.50" reads
								// as 12.5 on any machine.
								row.PVTTC=decimal.Parse(id_ent.InnerText, CultureInfo.InvariantCulture);
							}

							Values.Add(row);
						}
					} // isElement
				}// for childNoe
			} //hasChildNodes

		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			// non modifiable ...
		}

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret = new HashSized();
			// Finishing with no data gives a fixed digest, matching the one taken at load time.
			ret.Finish();
			return ret;
		} // ComputeHash

		public IEnumerator<Row> GetEnumerator() {
			return Values.GetEnumerator();
		} // GetEnumerator

		IEnumerator IEnumerable.GetEnumerator() {
			return Values.GetEnumerator();
		}

	}

	/// <summary>
	/// associations d'une commande (lignes de commande)
	/// </summary>
	public class PrestaShopOrderAssociations : PrestaShopBaseType {

		/// <summary>
		/// Created once with the instance and refilled in place by each load.
		/// </summary>
		public readonly PrestaShopOrderRows OrderRows = new PrestaShopOrderRows();

		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {

			// lecture de la description
			if(readingNode.HasChildNodes) {

				// parcours des noeuds
				foreach(XmlNode childNode in readingNode.ChildNodes) {
					if(childNode.NodeType==XmlNodeType.Element) {
						string elementName=childNode.LocalName.ToLower();

						switch (elementName) {
							// Only the order_rows child is read; any other child element is
							// ignored.
							case "order_rows": this.OrderRows.LoadFrom(webService, propAttribute, childNode); break;
						}
					} // isElement
				}// for childNoe
		
			} // hasChildNodes

		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			// non modifiable ...
		}

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret = new HashSized();
			ret.Finish();
			return ret;
		} // ComputeHash

	}
}
