using System;
using System.Text;
using System.Web;

using TemplateObjet;

namespace sydaZo.Parametrage.PaymentsConfig
	{
	/// <summary>
	/// Paramétrage du mode de paiement RESA
	/// </summary>
	public class IPSPaymentConfigRESA : IPSPaymentConfigKit
		{
		/// <summary>
		/// Validité de la transaction
		/// </summary>
		public int Validity = 2;

		/// <summary>
		/// Constructeur
		/// </summary>
		public IPSPaymentConfigRESA() : base("RESA")
			{
			// RESA is shown in position 10 by default and uses settlement type "ch" instead of the
			// base "cc".
			OrdreAffichage = 10;
			TypeReg = "ch";
			}

		/// <summary>
		/// Complément de la config XML du système de paiement
		/// </summary>
		/// <param name="Message">La configuration XML du système de paiement</param>
		protected override void _CompleteConfig(StringBuilder Message)
			{
			// Written as PAYMENT_RESA_VALIDITY; the default is 2.
			AddConfig(Message, "VALIDITY", Validity.ToString());
			}
		}

	/// <summary>
	/// Paramétrage du mode de paiement PAYPAL
	/// </summary>
	public class IPSPaymentConfigPAYPAL : IPSPaymentConfigKit
		{
		/// <summary>
		/// Indique si on doit utiliser le serveur production
		/// </summary>
		public bool InProduction = false;
		/// <summary>
		/// Identifiant du marchand
		/// </summary>
		public string MerchantId = "";
		/// <summary>
		/// Written as PAYMENT_PAYPAL_CURRENCY.
		/// </summary>
		public string MerchantCurrency = "EUR";

		/// <summary>
		/// Constructeur
		/// </summary>
		public IPSPaymentConfigPAYPAL() : base("PAYPAL")
			{
			OrdreAffichage = 2;
			}

		/// <summary>
		/// Complément de la config XML du système de paiement
		/// </summary>
		/// <param name="Message">La configuration XML du système de paiement</param>
		protected override void _CompleteConfig(StringBuilder Message)
			{
			// Convert.ToInt16 turns true into 1 and false into 0, so PRODUCTION is always "1" or
			// "0".
			AddConfig(Message, "PRODUCTION", Convert.ToInt16(InProduction).ToString());
			AddConfig(Message, "MERCHANT_ID", MerchantId);
			AddConfig(Message, "CURRENCY", MerchantCurrency);
			}
		}

	/// <summary>
	/// Paramétrage du mode de paiement CMCIC
	/// </summary>
	public class IPSPaymentConfigCMCIC : IPSPaymentConfigKit
		{
		/// <summary>
		/// Indique si on doit utiliser le serveur production
		/// </summary>
		public bool InProduction = false;
		/// <summary>
		/// Editeur
		/// </summary>
		public CMCICSuppliers Publisher;
		/// <summary>
		/// Identifiant du marchand
		/// </summary>
		public string MerchantID = "";
		/// <summary>
		/// Numéro du TPE du marchand
		/// </summary>
		public string MerchantTPE = "";
		/// <summary>
		/// Le pays
		/// </summary>
		public string MerchantCountry = "FR";
		/// <summary>
		/// La monnaie
		/// </summary>
		public string MerchantCurrency = "EUR";
		/// <summary>
		/// La clée de l'authentification
		/// </summary>
		public string MerchantPK = "";

		/// <summary>
		/// Constructeur
		/// </summary>
		public IPSPaymentConfigCMCIC() : base("CMCIC")
			{
			// CMCIC, CYBERPLUS and PAYBOX all default to display order 1, and VIR and CHQ both
			// default to 3.
			OrdreAffichage = 1;
			}

		/// <summary>
		/// Complément de la config XML du système de paiement
		/// </summary>
		/// <param name="Message">La configuration XML du système de paiement</param>
		protected override void _CompleteConfig(StringBuilder Message)
			{
			AddConfig(Message, "PRODUCTION", Convert.ToInt16(InProduction).ToString());
			// Each publisher is written as a lowercase code. A value other than CM, CIC or OBC
			// writes no PUBLISHER entry.
			switch(Publisher)
				{
				case CMCICSuppliers.CM: AddConfig(Message, "PUBLISHER", "cm"); break;
				case CMCICSuppliers.CIC: AddConfig(Message, "PUBLISHER", "cic"); break;
				case CMCICSuppliers.OBC: AddConfig(Message, "PUBLISHER", "obc"); break; }
			AddConfig(Message, "MERCHANT_TPE", MerchantTPE);
			AddConfig(Message, "MERCHANT_ID", MerchantID);
			AddConfig(Message, "MERCHANT_COUNTRY", MerchantCountry);
			AddConfig(Message, "CURRENCY", MerchantCurrency);
			// The key is written HTML-encoded into the XML, like every other value.
			AddConfig(Message, "PRIVATE_KEY", MerchantPK);
			}
		}

	/// <summary>
	/// Paramétrage du mode de paiement CYBPLUS
	/// </summary>
	public class IPSPaymentConfigCYBERPLUS : IPSPaymentConfigKit
		{
		/// <summary>
		/// Indique si on doit utiliser le serveur production
		/// </summary>
		public bool InProduction = false;
		/// <summary>
		/// Identifiant du marchand
		/// </summary>
		public string MerchantID = "";
		/// <summary>
		/// Le pays
		/// </summary>

		public string MerchantCountry = "FR";
		/// <summary>
		/// La monnaie
		/// </summary>
		public string MerchantCurrency = "978";
		/// <summary>
		/// La clée de l'authentification
		/// </summary>
		public string MerchantPK = "";

		/// <summary>
		/// Constructeur
		/// </summary>
		public IPSPaymentConfigCYBERPLUS() : base("CYBPLUS")
			{
			// The tag passed to the base is CYBPLUS, so the keys read PAYMENT_CYBPLUS_..., not
			// CYBERPLUS.
			OrdreAffichage = 1;
			}

		/// <summary>
		/// Complément de la config XML du système de paiement
		/// </summary>
		/// <param name="Message">La configuration XML du système de paiement</param>
		protected override void _CompleteConfig(StringBuilder Message)
			{
			AddConfig(Message, "PRODUCTION", Convert.ToInt16(InProduction).ToString());
			AddConfig(Message, "MERCHANT_ID", MerchantID);
			AddConfig(Message, "MERCHANT_ID", MerchantID);
			AddConfig(Message, "MERCHANT_COUNTRY", MerchantCountry);
			AddConfig(Message, "CURRENCY", MerchantCurrency);
			AddConfig(Message, "PRIVATE_KEY", MerchantPK);
			}
		}

	/// <summary>
	/// Paramétrage du mode de paiement PAYBOX
	/// </summary>
	public class IPSPaymentConfigPAYBOX : IPSPaymentConfigKit
		{
		/// <summary>
		/// Indique si on doit utiliser le serveur production
		/// </summary>
		public bool InProduction = false;
		/// <summary>
		/// Le site
		/// </summary>
		public string Site = "1999888";
		/// <summary>
		/// Le rang
		/// </summary>
		public string Rang = "99";
		/// <summary>
		/// On identifiant
		/// </summary>
		public string Identifiant = "2";
		/// <summary>
		/// La monnaie
		/// </summary>
		public string MerchantCurrency = "978";
		/// <summary>
		/// HMAC
		/// </summary>
		public string HMAC = "";

		/// <summary>
		/// Constructeur
		/// </summary>
		public IPSPaymentConfigPAYBOX() : base("PAYBOX")
			{
			OrdreAffichage = 1;
			}

		/// <summary>
		/// Complément de la config XML du système de paiement
		/// </summary>
		/// <param name="Message">La configuration XML du système de paiement</param>
		protected override void _CompleteConfig(StringBuilder Message)
			{
			// PRODUCTION is "1" or "0". SITE, RANG and IDENTIFIANT are passed on as the strings
			// they hold.
			AddConfig(Message, "PRODUCTION", Convert.ToInt16(InProduction).ToString());
			AddConfig(Message, "SITE", Site);
			AddConfig(Message, "RANG", Rang);
			AddConfig(Message, "IDENTIFIANT", Identifiant);
			AddConfig(Message, "CURRENCY", MerchantCurrency);
			AddConfig(Message, "HMAC", HMAC);
			}
		}

	/// <summary>
	/// Paramétrage du mode de paiement virement
	/// </summary>
	public class IPSPaymentConfigVIR : IPSPaymentConfigKit
		{
		/// <summary>
		/// Le numéro de compte du marchand
		/// </summary>
		public string NumeroCompte = "";

		/// <summary>
		/// Constructeur
		/// </summary>
		public IPSPaymentConfigVIR() : base("VIR")
			{
			// VIR keeps the base settlement type "cc".
			OrdreAffichage = 3;
			}

		/// <summary>
		/// Complément de la config XML du système de paiement
		/// </summary>
		/// <param name="Message">La configuration XML du système de paiement</param>
		protected override void _CompleteConfig(StringBuilder Message)
			{
			AddConfig(Message, "NO_COMPTE", NumeroCompte);
			}
		}

	/// <summary>
	/// Paramétrage du mode de paiement chèque
	/// </summary>
	public class IPSPaymentConfigCHEQUE : IPSPaymentConfigKit
		{
		/// <summary>
		/// L'ordre du chèque
		/// </summary>
		public string Ordre = "";
		/// <summary>
		/// L'adresse d'envoi du chèque
		/// </summary>
		public string Adresse = "";

		/// <summary>
		/// Constructeur
		/// </summary>
		public IPSPaymentConfigCHEQUE() : base("CHQ")
			{
			// The tag is CHQ, so the keys read PAYMENT_CHQ_...; the settlement type is "ch", as
			// for RESA.
			OrdreAffichage = 3;
			TypeReg = "ch";
			}

		/// <summary>
		/// Complément de la config XML du système de paiement
		/// </summary>
		/// <param name="Message">La configuration XML du système de paiement</param>
		protected override void _CompleteConfig(StringBuilder Message)
			{
			AddConfig(Message, "ORDRE", Ordre);
			AddConfig(Message, "ADRESSE", Adresse);
			}
		}

	/// <summary>
	/// Paramétrage des différents IPS
	/// </summary>
	public class IPSPaymentConfig : SerializableXml<IPSPaymentConfig>
		{
		/// <summary>
		/// Paramétrage du mode de paiement chèque
		/// </summary>
		public IPSPaymentConfigCHEQUE CHQ = new IPSPaymentConfigCHEQUE();
		/// <summary>
		/// Paramétrage du mode de paiement virement
		/// </summary>
		public IPSPaymentConfigVIR VIR = new IPSPaymentConfigVIR();
		/// <summary>
		/// Paramétrage du mode de paiement RESA
		/// </summary>
		public IPSPaymentConfigRESA RESA = new IPSPaymentConfigRESA();
		/// <summary>
		/// Paramétrage du mode de paiement atos-sips
		/// </summary>
		public IPSPaymentConfigSIPS SIPS = new IPSPaymentConfigSIPS();
		/// <summary>
		/// Paramétrage du mode de paiement paybox
		/// </summary>
		public IPSPaymentConfigPAYBOX PAYBOX = new IPSPaymentConfigPAYBOX();
		/// <summary>
		/// Paramétrage du mode de paiement cyberplus
		/// </summary>
		public IPSPaymentConfigCYBERPLUS CYBERPLUS = new IPSPaymentConfigCYBERPLUS();
		/// <summary>
		/// Paramétrage du mode de paiement cmcic
		/// </summary>
		public IPSPaymentConfigCMCIC CMCIC = new IPSPaymentConfigCMCIC();
		/// <summary>
		/// Paramétrage du mode de paiement Paypal
		/// </summary>
		public IPSPaymentConfigPAYPAL PAYPAL = new IPSPaymentConfigPAYPAL();

		/// <summary>
		/// Every mode is written whether or not it is used, since Use only sets its 1/0 flag.
		/// Blocks follow this fixed order, which differs from the field order: CHQ, VIR, SIPS,
		/// PAYBOX, CYBERPLUS, CMCIC, PAYPAL, RESA.
		/// </summary>
		internal void CompleteConfig(StringBuilder Message)
			{
			CHQ.CompleteConfig(Message);
			VIR.CompleteConfig(Message);
			SIPS.CompleteConfig(Message);
			PAYBOX.CompleteConfig(Message);
			CYBERPLUS.CompleteConfig(Message);
			CMCIC.CompleteConfig(Message);
			PAYPAL.CompleteConfig(Message);
			RESA.CompleteConfig(Message);
			}
		}
	}
