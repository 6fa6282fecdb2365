/*
 * Holds a flag that is read from and written to web-service XML as "1" or "0" text, and reduces it
 * to a one-byte hash.
 */
using System.Xml;

namespace sydaZo.PrestaShop.Types
{
	public class PrestaShopBool : PrestaShopBaseType
	{
		public bool Value = false;
		
		protected override void OnLoadFrom(PrestaShopWebService webService, Objects.PrestaShopAttribute propAttribute, XmlNode readingNode)
		{
			// Only "0" and empty text load as false, so any other text, such as "false" or "2",
			// loads as true.
			Value = ((readingNode.InnerText != "0") && (readingNode.InnerText != "") && (readingNode.InnerText != null));
		}

		protected override void OnWriteTo(PrestaShopWebService webService, Objects.PrestaShopAttribute propAttribute, XmlWriter xmlWriter)
		{
			xmlWriter.WriteValue((Value == true) ? "1" : "0");
		}

		public override HashSized ComputeHash()
		{
			HashSized result = new HashSized();

			// The hash is one byte, 1 for true and 0 for false, so equal flags give equal hashes.
			result.Hash = new byte[] { (byte)((Value == true) ? 1 : 0) };
			result.Length = result.Hash.Length;

			return result;
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}
}
