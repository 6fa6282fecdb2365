/*
 * Keeps an ordered list of PrestaShop IDs as strings and maps it to and from XML where each entry
 * is an element holding an id child. A load clears the list and collects each non-empty id of
 * matching children, and a write emits one element per non-empty value. The hash is built from the
 * sorted values, so order does not matter. A read-only flag blocks the mutating methods but not
 * Reset or a load, and Reset also re-baselines the hash so the list no longer counts as modified.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using RepCommon;
using sydaZo.PrestaShop.Objects;


namespace sydaZo.PrestaShop.Types {
	public class PrestaShopIDList : PrestaShopBaseType, IEnumerable<string> {

		/// <summary>
		/// itérateur sur les elements
		/// </summary>
		public IEnumerator<string> GetEnumerator() {
			return Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return Values.GetEnumerator();
		}

		private readonly List<string> Values=new List<string>();

		/// <summary>
		/// le nombre de valeurs
		/// </summary>
		public int Count { get { return Values.Count; } }

		private string _ElementName="";
		private string _ElementNameBis;
		private readonly bool _ReadOnly;

		/// <summary>
		/// elementNameBis is only an alternative tag accepted on load; writes always use
		/// elementName. Both are compared to lower-cased names, so they must be given in lower case
		/// to match.
		/// </summary>
		public PrestaShopIDList(string elementName, string elementNameBis=null, bool r_only=false) {
			this._ElementName=elementName;
			this._ElementNameBis = elementNameBis;
			this._ReadOnly = r_only;
		} // PrestaShopIDList

		/// <summary>
		/// The copy shares the element names but not the list, so edits to it leave the original
		/// unchanged.
		/// </summary>
		public PrestaShopIDList CloneNotReadOnly() {
			PrestaShopIDList res = new PrestaShopIDList(this._ElementName, this._ElementNameBis, false);

			foreach (string v in this.Values) {
				res.Values.Add(v);
			}

			return res;
		} // CloneNotReadOnly

		public string this[int index] {
			get { return Values[index]; }
		}

		public void DeleteValues(params string[] values) {
			if (this._ReadOnly)
				throw new Exception("Vous ne pouvez pas modifier ce champ !");
			if (values != null)
				foreach (string val in values)
					this.Values.Remove(val);
		} // RemoveValue

		public void AssureValue(string value) {
			if (this._ReadOnly)
				throw new Exception("Vous ne pouvez pas modifier ce champ !");
			if (!this.Values.Contains(value))
				this.Values.Add(value);
		}

		public bool Contains(string value) {
			return Values.Contains(value);
		}

		public void ReplaceValues(IEnumerable<string> values, bool strict= false) {
			if (this._ReadOnly)
				throw new Exception("Vous ne pouvez pas modifier ce champ !");

			if (values == null) {
				Values.Clear();
				return;
			}

			// In non-strict mode the list is rewritten only if some incoming ID is missing or the
			// counts differ. For example, with [1,2,3] held and [1,2] given, both IDs are found
			// but 2 ≠ 3, so the list becomes [1,2].
			bool modif = true;
			if (!strict) {
				modif = false;
				int i = 0;
				foreach (string v in values) {
					i++;
					if (!this.Values.Contains(v)) {
						modif = true;
						break;
					}
				}
				if (i != this.Values.Count)
					modif = true;
			}

			// values is enumerated a second time here, so it must yield the same items on each
			// pass.
			if (modif) {
				Values.Clear();
				foreach (string val in values)
					Values.Add(val);
			}
		} // ReplaceValues

		public void Empty() {
			if (this._ReadOnly)
				throw new Exception("Vous ne pouvez pas modifier ce champ !");

			Values.Clear();
		}

		public void Reset() {
			Values.Clear();
			this.RecomputeHash();
		} // Reset

		#region lecture depuis le xml de prestashop

		protected override void OnLoadFrom(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlNode readingNode) {
			Values.Clear();

			// cathégories associées
			if (readingNode.HasChildNodes) {
				foreach (XmlNode childNode in readingNode.ChildNodes) {
					if (childNode.NodeType == XmlNodeType.Element) {
						if (childNode.LocalName.ToLower() == this._ElementName || (this._ElementNameBis != null && childNode.LocalName.ToLower() == this._ElementNameBis)) {
							XmlNode id_ent = XmlUtils.XmlFindChild(childNode, "id");
							if (id_ent != null && id_ent.InnerText!="") {
								Values.Add(id_ent.InnerText);
							}
						}
					} // isElement
				}// for childNoe
			} //hasChildNodes

		} // OnLoadFrom

		protected override void OnWriteTo(PrestaShopWebService webService, PrestaShopAttribute propAttribute, XmlWriter xmlWriter) {
			foreach(string v in Values) {
				if(v!=null && v!="") {
					xmlWriter.WriteStartElement(this._ElementName);
					xmlWriter.WriteElementString("id", v);
					xmlWriter.WriteEndElement();
				}
			}
		}

		#endregion

		public override HashSized ComputeHash() {
			HashSized ret=new HashSized();

			if (Values != null) {
				// A copy is sorted so that hashing leaves the stored order intact; [2,1] and [1,2]
				// give the same hash.
				List<string> sortList = new List<string>(Values);
				sortList.Sort();
				foreach (string v in sortList) {
					ret.Add(v);
				}
			}


			ret.Finish();
			return ret;
		} // ComputeHash

		public override string ToString() {
			if (Values != null) {
				return StringSQL.GenerationIN(Values);
			} else {
				return "(vide)";
			}
		} // ToString
	}

}
