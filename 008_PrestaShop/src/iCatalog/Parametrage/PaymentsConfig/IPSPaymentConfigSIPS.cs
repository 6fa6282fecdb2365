/*
 * Holds SIPS payment settings and writes them as key/value entries into the configuration message,
 * with the display order set to 1.
 */
using System.Text;

namespace sydaZo.Parametrage.PaymentsConfig
{
	public class IPSPaymentConfigSIPS : IPSPaymentConfigKit
	{
		public SIPSSuppliers Publisher;
		public string MerchantID = "MERCHANT_ID_PLACEHOLDER";
		public string MerchantCountry = "fr";
		public string MerchantCurrency = "978";
		public int CaptureDays = 0;
		public string MerchantPK = "";
		
		public IPSPaymentConfigSIPS() : base("SIPS")
		{
			OrdreAffichage = 1;
			StringBuilder S = new StringBuilder();
			
			// AppendLine leaves a trailing line break in MerchantPK.
			S.AppendLine("SIPS_PRIVATE_KEY_PLACEHOLDER");
			
			MerchantPK = S.ToString();
		}

		protected override void _CompleteConfig(StringBuilder Message)
		{
			// Publisher values outside these four cases add no PUBLISHER entry; the other keys are
			// always written, in this order.
			switch(Publisher)
			{
				case (SIPSSuppliers.MercaNET) : AddConfig(Message, "PUBLISHER", "mercanet"); break;
				case (SIPSSuppliers.Sherlocks) : AddConfig(Message, "PUBLISHER", "sherlocks"); break;
				case (SIPSSuppliers.CyberPlus) : AddConfig(Message, "PUBLISHER", "cyberplus"); break;
				case (SIPSSuppliers.Sogen) : AddConfig(Message, "PUBLISHER", "sogen"); break;
			}
			
			AddConfig(Message, "MERCHANT_ID", MerchantID);
			AddConfig(Message, "MERCHANT_COUNTRY", MerchantCountry);
			AddConfig(Message, "CURRENCY", MerchantCurrency);
			// CaptureDays is written as its decimal text, so 0 gives "0".
			AddConfig(Message, "CAPTURE_DAYS", CaptureDays.ToString());
			AddConfig(Message, "PRIVATE_KEY", MerchantPK);
		}
	}
}
