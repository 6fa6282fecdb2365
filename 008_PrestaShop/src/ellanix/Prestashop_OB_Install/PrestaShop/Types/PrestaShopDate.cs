/*
 * Holds a date read from web-service XML, written back as a yyyy-MM-dd CDATA section and hashed
 * from its ticks, with the year 1800 marking an unset value.
 */
using System;
using System.Xml;
using System.Globalization;

namespace sydaZo.PrestaShop.Types
{
	public class PrestaShopDate : PrestaShopBaseType
	{
		public DateTime Value = new DateTime(1800,01,01);

		public bool IsEmpty
		{
			get
			{
				// Only the year is tested, so any date in 1800 counts as empty.
				return (this.Value.Year == 1800);
			}
		}
		public bool IsZero
		{
			get
			{
				return this.IsEmpty;
			}
		}

		protected override void OnLoadFrom(PrestaShopWebService webService, Objects.PrestaShopAttribute propAttribute, XmlNode readingNode)
		{
			// If parsing fails, TryParse sets Value to DateTime.MinValue (year 1), which IsEmpty
			// does not report as empty.
			DateTime.TryParse(readingNode.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.None, out this.Value);
		}

		protected override void OnWriteTo(PrestaShopWebService webService, Objects.PrestaShopAttribute propAttribute, XmlWriter xmlWriter)
		{
			// Only the day is written, so a time part kept on load is dropped on write.
			xmlWriter.WriteCData(this.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
		}

		public override HashSized ComputeHash()
		{
			HashSized result = new HashSized();

			// The eight bytes of Ticks include the time of day, so dates on the same day with
			// different times hash differently.
			result.Hash = BitConverter.GetBytes(Value.Ticks);
			result.Length = result.Hash.Length;

			return result;
		}

		public override string ToString()
		{
			return this.Value.ToShortDateString();
		}
	}
}
