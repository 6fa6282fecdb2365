/*
 * Wraps a text value loaded from web-service XML, written back as CDATA and hashed through
 * HashSized.FromString, with checks for empty or "0" text.
 */
using System.Xml;

namespace sydaZo.PrestaShop.Types
{
	public class PrestaShopString : PrestaShopBaseType
	{
		#region Properties
		public string Value;

		public bool IsEmpty
		{
			get
			{
				return ((this.Value == null) || (this.Value == ""));
			}
		}
		public bool IsZero
		{
			get
			{
				// Unlike IsEmpty, this also treats the text "0" as zero.
				return ((this.Value == null) || (this.Value == "") || (this.Value == "0"));
			}
		}
		#endregion

		public PrestaShopString()
		{
		}
		public PrestaShopString(string valeur)
			: this()
		{
			this.Value = valeur;
		}

		protected override void OnLoadFrom(PrestaShopWebService webService, Objects.PrestaShopAttribute propAttribute, XmlNode readingNode)
		{
			this.Value = readingNode.InnerText;
		}

		protected override void OnWriteTo(PrestaShopWebService webService, Objects.PrestaShopAttribute propAttribute, XmlWriter xmlWriter)
		{
			// CDATA writes markup characters in the text as they are, without escaping them.
			xmlWriter.WriteCData(this.Value);
		}

		public override HashSized ComputeHash()
		{
			return HashSized.FromString(this.Value);
		}

		public override string ToString()
		{
			// Returns Value itself, so the result is null when no text was set.
			return this.Value;
		}
	}
}
