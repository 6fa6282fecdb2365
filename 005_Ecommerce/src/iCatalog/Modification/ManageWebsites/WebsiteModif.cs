/*
 * Edits one website record of the si_site table in a Windows Forms dialog built on
 * RecordSQLObject, which asks it for its table name and window titles and hands it the row through
 * ReceiptSQLData. That method spreads the row's column array over the controls. It splits one
 * integer of site flags into check boxes and deserializes three XML columns into the shared fields
 * _ParamMails, _PayConfig and _SiteExtendedConfig, each replaced by a fresh default when empty or
 * null. The mail tab shows one template at a time: LoadDataTypeMail reads the type picked in the
 * combo from _ParamMails into _CurrentTpl and the text boxes, so _ParamMails must be replaced
 * before that call, which ReceiptSQLData makes last.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TemplateRecord;
using VegaControl;
using LienSGBDM.UIs;
using AvTextBox;
using Listes;
using LoadResources;
using SqlPhotosCollection;
using sydaZo.Parametrage;
using sydaZo.GestionCdes;
using Enums = sydaZo.GestionCdes.Enums;
using System.Resources;
using sydaZo.Parametrage.PaymentsConfig;
using TemplateObjet;
using ICSharpCode.SharpZipLib.Zip;
using TemplateObjet.API;
namespace iCatalog.ManageWebsites {
	/// <summary>
	/// Description résumée de WebsiteModif.
	/// </summary>
	public partial class WebsiteModif : TemplateRecord.RecordSQLObject {
		#region Attributs
		/// <summary>
		/// Matches a whole string of one or more word characters, hyphens or dots, such as "a-b.c";
		/// a space, a slash or an empty string makes the match fail.
		/// </summary>
		private Regex             _RegExDomain   = new Regex(@"^([\w\-\.]+)$");

		/// <summary>
		/// Mail templates of the site, one per mail type; replaced by the deserialized column in
		/// ReceiptSQLData and read by LoadDataTypeMail.
		/// </summary>
		private sydaZo.Parametrage.ParametrageMails   _ParamMails = new sydaZo.Parametrage.ParametrageMails();
		/// <summary>
		/// Settings of the cheque, transfer, SIPS, PAYBOX, CMCIC, CYBERPLUS, PAYPAL and RESA
		/// methods as read from the payment XML column; a default object until a record is loaded.
		/// </summary>
		private sydaZo.Parametrage.PaymentsConfig.IPSPaymentConfig _PayConfig = new sydaZo.Parametrage.PaymentsConfig.IPSPaymentConfig();
		/// <summary>
		/// Template currently shown on the mail tab; set only by LoadDataTypeMail, which the
		/// constructor already calls once.
		/// </summary>
		private sydaZo.Parametrage.ParametrageMails.MailTemplate _CurrentTpl;
		/// <summary>
		/// Extended site settings read from their own XML column: FIAnet values, the
		/// GoogleAnalytics text and ConvertToPrestaShopId.
		/// </summary>
		private sydaZo.GestionCdes.ConfigSite _SiteExtendedConfig = new ConfigSite();

		private VegaControl.VGroupBox vGroupBoxWebsite;
		private LienSGBDM.UIs.SchemaTextBox vTextBoxNomSite;
		private VegaControl.VLabel vLabelNomSite;
		private VegaControl.VPanel vPanelInfos;
		private VegaControl.VTextBox vTextBoxDesc;
		private VegaControl.VLabel vLabelDomainName;
		private VegaControl.VTextBox vTextBoxDomainName;
		private VegaControl.VTextBox vTextBoxKeywords;
		private VegaControl.VLabel vLabelKeywords;
		private VegaControl.VLabel vLabelDesc;
		private VegaControl.VLabel vLabelCodeISO;
		private VegaControl.AvComboBoxEnum avComboBoxEnumCodeIso;
		private VegaControl.VComboBox vComboBoxPresentationStock;
		private VegaControl.VLabel vLabelMethod;
		private VegaControl.VLabel vLabelMagRef;
		private AvTextBox.AvRechFile avRechFileVendeur;
		private AvTextBox.AvRechFile avRechFileMagRef;
		private VegaControl.VLabel vLabelVendeur;
		private VegaControl.VLabel vLabelTemplate;
		private AvTextBox.AvRechFile avRechFileTemplate;
		private VegaControl.VTabControl vTabControl1;
		private VegaControl.VTabPage vTabPage1;
		private VegaControl.VTabPage vTabPage2;
		private VegaControl.VPanel vPanelMails;
		private VegaControl.AvComboBoxEnum avComboBoxEnumTypeMail;
		private VegaControl.VTextBox vTextBoxCorps;
		private VegaControl.VButton vButtonHelp;
		private VegaControl.VTextBox vTextBoxSujet;
		private VegaControl.VLabel vLabelSujet;
		private VegaControl.VLabel vLabelType;
		private VegaControl.VLabel vLabelContent;
		private VegaControl.VButton vButtonApercu;
		private VegaControl.VLabel vLabel2;
		private AvTextBox.AvRechFile avRechFileTCarte;
		private VegaControl.VTabPage vTabPage3;
		private VegaControl.VCheckBox vCheckBoxStockDiffere;
		private VegaControl.VCheckBox vCheckBoxPreparateur;
		private VegaControl.VCheckBox vCheckBoxClosed;
		private VegaControl.VGroupBox vGroupBox1;
		private SqlPhotosCollection.Diaporama diaporamaSansPhoto;
		private VegaControl.VLabel vLabel1;
		private AvTextBox.AvRechFile avRechFileProfil;
		private VegaControl.VNumericUpDown vNumericUpDownCaisse;
		private VegaControl.VLabel vLabel3;
		private VegaControl.VCheckBox vCheckBoxMails;
		private VegaControl.VCheckBox vCheckBoxPostMod;
		private VegaControl.VCheckBox vCheckBoxGiveAdvice;
		private VegaControl.VNumericUpDown vNumericUpDownNewP;
		private VegaControl.VLabel vLabel4;
		private VegaControl.VTabPage vTabPagePaiement;
		private VegaControl.VCheckBox vCheckBoxAvoir;
		private VegaControl.Templates.VExplainations vExplainations1;
		private VegaControl.VCheckBox vCheckBoxDNHResa;
		private VegaControl.VButton vButtonKey;
		private VegaControl.VButton vButtonResend;
		private LienSGBDM.UIs.SchemaTextBox schemaTextBoxTitreSite;
		private VegaControl.VLabel vLabel11;
		private VegaControl.VLabel vLabel12;
		private LienSGBDM.UIs.SchemaTextBox schemaTextBoxContactEmail;
		private VegaControl.VTextBox vTextBoxBCC;
		private VegaControl.VLabel vLabel13;
		private VegaControl.VTabControl vTabControlPaiements;
		private VegaControl.VTabPage vTabPagePayCheckSwift;
		private VegaControl.VCheckBox vCheckBoxVirementUse;
		private VegaControl.VGroupBox vGroupBoxVirement;
		private VegaControl.VTextBox vTextBoxVIRCompte;
		private VegaControl.VLabel vLabel16;
		private VegaControl.VGroupBox vGroupBoxCheque;
		private VegaControl.VTextBox vTextBoxCHQAdresse;
		private VegaControl.VTextBox vTextBoxCHQOrdre;
		private VegaControl.VLabel vLabel15;
		private VegaControl.VLabel vLabel14;
		private VegaControl.VCheckBox vCheckBoxChequeUse;
		private VegaControl.VTabPage vTabPagePayPaypal;
		private VegaControl.VCheckBox vCheckBoxUsePAYPAL;
		private VegaControl.VGroupBox vGroupBoxPayPal;
		private VegaControl.VCheckBox vCheckBox_PAYPAL_TESTMODE;
		private VegaControl.VLabel vLabel35;
		/// <summary>
		/// Despite its name this is a text box; it shows PAYPAL.MerchantId.
		/// </summary>
		private VegaControl.VTextBox vCheckBox_PAYPAL_MAIL;
		private VegaControl.VLabel vLabel34;
		private VegaControl.VTextBox vCheckBox_PAYPAL_DEVISE;
		private VegaControl.VTabPage vTabPageSIPS;
		private VegaControl.VGroupBox vGroupBoxSIPS;
		private VegaControl.AvComboBoxEnum avComboBoxEnumSIPSKit;
		private VegaControl.VNumericUpDown vNumericUpDownSIPSCaptureDays;
		private VegaControl.VTextBox vTextBoxSIPSCountry;
		private VegaControl.VTextBox vTextBoxSIPSCurrency;
		private VegaControl.VTextBox vTextBoxSIPSMerchant;
		private VegaControl.VButton vButtonSIPSKey;
		private VegaControl.VLabel vLabel10;
		private VegaControl.VLabel vLabel9;
		private VegaControl.VLabel vLabel8;
		private VegaControl.VLabel vLabel7;
		private VegaControl.VLabel vLabel6;
		private VegaControl.VLabel vLabel5;
		private VegaControl.VCheckBox vCheckBoxSIPSUse;
		private VegaControl.Templates.VExplainations vExplainations2;
		private VegaControl.VTabPage vTabPagePAYBOX;
		private VegaControl.VGroupBox vGroupBoxPAYBOX;
		private VegaControl.VTextBox vTextBoxPAYBOX_DEVISE;
		private VegaControl.VTextBox vTextBoxPAYBOX_IDENTIFIANT;
		private VegaControl.VTextBox vTextBoxPAYBOX_RANG;
		private VegaControl.VTextBox vTextBoxPAYBOX_SITE;
		private VegaControl.VCheckBox vCheckBoxPAYBOX_TESTMODE;
		private VegaControl.VLabel vLabel24;
		private VegaControl.VLabel vLabel23;
		private VegaControl.VLabel vLabel22;
		private VegaControl.VLabel vLabel21;
		private VegaControl.VCheckBox vCheckBoxPAYBOX;
		private VegaControl.VTabPage vTabPageCYBERPLUS;
		private VegaControl.VGroupBox vGroupBoxCYBERPLUS;
		private VegaControl.VTextBox vTextBoxCYBERPLUS_DEVISE;
		private VegaControl.VTextBox vTextBoxCYBERPLUS_PK;
		private VegaControl.VTextBox vTextBoxCYBERPLUS_MERCHANT_ID;
		private VegaControl.VCheckBox vCheckBoxCYBERPLUS_TESTMODE;
		private VegaControl.VLabel vLabel28;
		private VegaControl.VLabel vLabel27;
		private VegaControl.VLabel vLabel25;
		private VegaControl.VCheckBox vCheckBoxCYBERPLUS;
		private VegaControl.VTabPage vTabPageCMCIC;
		private VegaControl.VGroupBox vGroupBoxCMCIC;
		private VegaControl.VLabel vLabel33;
		private VegaControl.VLabel vLabel26;
		private VegaControl.AvComboBoxEnum vCBEnum_CMCIC_Provider;
		private VegaControl.VTextBox vTextBoxCMCIC_MERCHANT_TPE;
		private VegaControl.VTextBox vTextBoxCMCIC_DEVISE;
		private VegaControl.VTextBox vTextBoxCMCIC_PAYS;
		private VegaControl.VTextBox vTextBoxCMCIC_PK;
		private VegaControl.VTextBox vTextBoxCMCIC_MERCHANT_ID;
		private VegaControl.VCheckBox vCheckBoxCMCIC_TESTMODE;
		private VegaControl.VLabel vLabel32;
		private VegaControl.VLabel vLabel31;
		private VegaControl.VLabel vLabel30;
		private VegaControl.VLabel vLabel29;
		private VegaControl.VCheckBox vCheckBoxUseCMCIC;
		private VegaControl.Templates.VExplainations vExplainations3;
		private VegaControl.VTextBox vCMCICURLRetour;
		private VegaControl.VContextMenu vSyncMenu;
		private VegaControl.VMenuItem vMenuItemSyncAll;
		private VegaControl.VMenuItem vMenuItemSep1;
		private VegaControl.VMenuItem vMenuItemSyncArts;
		private VegaControl.VLabel vLabel17;
		private VegaControl.VNumericUpDown vNumericUpDownOrdreCHQ;
		private VegaControl.VLabel vLabel36;
		private VegaControl.VNumericUpDown vNumericUpDownOrdreVIR;
		private VegaControl.VLabel vLabel18;
		private VegaControl.VNumericUpDown vNumericUpDownOrdrePAYPAL;
		private VegaControl.VLabel vLabel19;
		private VegaControl.VNumericUpDown vNumericUpDownOrdreSIPS;
		private VegaControl.VLabel vLabel20;
		private VegaControl.VNumericUpDown vNumericUpDownOrdrePAYBOX;
		private VegaControl.VLabel vLabel37;
		private VegaControl.VNumericUpDown vNumericUpDownOrdreCYBPLUS;
		private VegaControl.VLabel vLabel38;
		private VegaControl.VNumericUpDown vNumericUpDownOrdreCMCIC;
		private VegaControl.VTextBox vCYBPLUSURLRetour;
		private VegaControl.Templates.VExplainations vExplainations4;
		private VegaControl.VTabPage vTabPageFIANet;
		private VegaControl.VGroupBox vGroupBox2;
		private VegaControl.VTextBox vTextBoxFIAnetPassword;
		private VegaControl.VTextBox vTextBoxFIAnetSiteID;
		private VegaControl.VCheckBox vCheckBoxFIANetTestMode;
		private VegaControl.VLabel vLabel40;
		private VegaControl.VLabel vLabel39;
		private VegaControl.Templates.VExplainations vExplainations5;
		private VegaControl.VTextBox vTextBoxFIANetLogin;
		private VegaControl.VLabel vLabel41;
		private VegaControl.VTextBox vTextBoxGA;
		private VegaControl.VLabel vLabel42;
		private VegaControl.VLabel vLabel47;
		private VegaControl.VTextBox vTextBoxPAYPAL_TYPEREG;
		private VegaControl.VLabel vLabel46;
		private VegaControl.VTextBox vTextBoxSIPS_TYPEREG;
		private VegaControl.VLabel vLabel45;
		private VegaControl.VTextBox vTextBoxPAYBOX_TYPEREG;
		private VegaControl.VLabel vLabel44;
		private VegaControl.VTextBox vTextBoxCYBPLUS_TYPEREG;
		private VegaControl.VLabel vLabel43;
		private VegaControl.VTextBox vTextBoxCMCIC_TYPEREG;
		private VegaControl.VTabPage vTabPageRESA;
		private VegaControl.VGroupBox vGroupBoxRESA;
		private VegaControl.VLabel vLabel49;
		private VegaControl.VLabel vLabel48;
		/// <summary>
		/// Holds RESA.OrdreAffichage, the display order of the RESA method.
		/// </summary>
		private VegaControl.VNumericUpDown vNumericUpDown1;
		private VegaControl.VCheckBox vCheckBoxUseRESA;
		private VegaControl.VLabel vLabel50;
		private VegaControl.VNumericUpDown vNumericUpDownRESAValid;
		private VegaControl.VCheckBox vCheckBoxSMS;
		private VegaControl.VButton vButtonRestore;
		private VegaControl.VCheckBox vCheckBoxUseMsg;
		private VegaControl.VTextBox vTextBoxPAYBOX_HMAC;
		private VegaControl.VLabel vLabel51;
		private VegaControl.VTabPage vTabPageConversion;
		private VegaControl.VButton buttonConvertToPrestaShop;
		private AvTextBox.AvRechFile avRechFilePrestaShopId;
		private VegaControl.VLabel label1;
		private VegaControl.VButton vButtonControl;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		#endregion
		#region Constructeur
		/// <summary>
		/// Constructeur par défaut.
		/// </summary>
		public WebsiteModif() {
			//
			// Requis pour la prise en charge du Concepteur Windows Forms
			//
			InitializeComponent();

			// Ref Mag
			this.vComboBoxPresentationStock.SelectedIndex = 0;

			// Triggers
			LoadDataTypeMail((sydaZo.Parametrage.TypeMailSiteInternet) this.avComboBoxEnumTypeMail.SelectedItem);
		}
		#endregion
		#region Gestion SQL
		/// <summary>
		/// Table behind this form, returned to the base class.
		/// </summary>
		protected override string GetSQLTableName() {
			return "si_site";
		}
		/// <summary>
		/// Donne le titre de la fenêtre dans le mode création
		/// </summary>
		/// <returns></returns>
		protected override string GetTitleOnCreate() {
			// The title passes through LoadPack.Translate before it is returned, like the update
			// title below.
			return LoadPack.Translate("Création d'un site Internet");
		}

		/// <summary>
		/// Donne le titre de la fenêtre dans le mode modification
		/// </summary>
		/// <returns></returns>
		protected override string GetTitleOnUpdate() {
			return LoadPack.Translate("Mise à jour d'un site Internet");
		}

		/// <summary>
		/// Remplit les contrôles avec les données.
		/// </summary>
		/// <param name="SqlDatas"></param>
		protected override void ReceiptSQLData(string[] SqlDatas) {
			// Base handling runs first, then the controls are filled from the same array.
			base.ReceiptSQLData(SqlDatas);
			// SqlDatas is read by fixed position, so the selected columns must keep this order: 0
			// feeds avRechFileVendeur, 1 avRechFileMagRef, 2 avRechFileTemplate, 3 the ISO code
			// and so on up to 26.
			this.avRechFileVendeur.Choix	 = SqlDatas[0];
			this.avRechFileMagRef.Choix		 = SqlDatas[1];
			this.avRechFileTemplate.Choix	 = SqlDatas[2];
			// Enum.Parse turns the stored text into a CodeISO value and throws ArgumentException
			// when the text is neither a member name nor a number.
			this.avComboBoxEnumCodeIso.SelectedItem=System.Enum.Parse(typeof(CodeISO),SqlDatas[3]);
			this.vTextBoxNomSite.Text		 = SqlDatas[4];
			// Carriage returns are dropped before splitting on line feeds, so "a\r\nb" and "a\nb"
			// both give the two lines "a" and "b".
			this.vTextBoxDesc.Lines			 = SqlDatas[5].Replace("\r","").Split('\n');
			this.vTextBoxKeywords.Text		 = SqlDatas[6];
			this.vTextBoxDomainName.Text	 = SqlDatas[7];
			// Stored as integers: Convert.ToInt32 then ToBoolean gives false for "0" and true for
			// any other number such as "1"; non-numeric text throws FormatException.
			this.vCheckBoxStockDiffere.Checked = Convert.ToBoolean(Convert.ToInt32(SqlDatas[8]));
			this.vCheckBoxClosed.Checked	 = Convert.ToBoolean(Convert.ToInt32(SqlDatas[9]));
			// The stored number is used directly as the combo index, so it must point at an
			// existing item.
			this.vComboBoxPresentationStock.SelectedIndex=Convert.ToInt32(SqlDatas[10]);

			// A null result here is replaced by an empty ParametrageMails a few steps below,
			// before LoadDataTypeMail reads the field at the end.
			this._ParamMails				 = SerializableXml<ParametrageMails>.LoadFromXML(SqlDatas[12]);
			this.vNumericUpDownCaisse.ValueInt		 = Convert.ToInt32(SqlDatas[18]);

			// Needed because LoadDataTypeMail calls GetTemplate on this field.
			if (_ParamMails == null) _ParamMails = new ParametrageMails();

			this.avRechFileTCarte.Choix		 = SqlDatas[13];
			// Seven options share one integer; each check box tests its own bit with a mask, so a
			// value combining SendMailOnUpd and WithAdvice ticks vCheckBoxMails and
			// vCheckBoxGiveAdvice and clears the five others.
			Enums.FlagsConfigSite fs		 = (Enums.FlagsConfigSite) Convert.ToInt32(SqlDatas[15]);
			this.vCheckBoxMails.Checked		 = (fs & Enums.FlagsConfigSite.SendMailOnUpd) == Enums.FlagsConfigSite.SendMailOnUpd;
			this.vCheckBoxSMS.Checked		 = (fs & Enums.FlagsConfigSite.SendSMSOnUpd) == Enums.FlagsConfigSite.SendSMSOnUpd;
			this.vCheckBoxGiveAdvice.Checked = (fs & Enums.FlagsConfigSite.WithAdvice) == Enums.FlagsConfigSite.WithAdvice;
			this.vCheckBoxPostMod.Checked	 = (fs & Enums.FlagsConfigSite.CanSendModBL) == Enums.FlagsConfigSite.CanSendModBL;
			this.vCheckBoxPreparateur.Checked = (fs & Enums.FlagsConfigSite.PreparateurObligatoire) == Enums.FlagsConfigSite.PreparateurObligatoire;
			this.vCheckBoxAvoir.Checked		 = (fs & Enums.FlagsConfigSite.UseAvoirRembOnline) == Enums.FlagsConfigSite.UseAvoirRembOnline;
			this.vCheckBoxDNHResa.Checked		 = (fs & Enums.FlagsConfigSite.UseDBCResaOnline) == Enums.FlagsConfigSite.UseDBCResaOnline;

			// An empty or null column sets NoDiaporama to 0; otherwise Convert.ToInt64 parses it
			// and throws on non-numeric text.
			if (SqlDatas[16] != null && SqlDatas[16] != "")
				this.diaporamaSansPhoto.NoDiaporama = Convert.ToInt64(SqlDatas[16]);
			else
				this.diaporamaSansPhoto.NoDiaporama = 0;

			// Null becomes an empty Choix, so the chooser never receives null.
			if (SqlDatas[17] != "" && SqlDatas[17] != null)
				this.avRechFileProfil.Choix = SqlDatas[17];
			else
				this.avRechFileProfil.Choix = "";
			
			this.vNumericUpDownNewP.ValueInt= Convert.ToInt32(SqlDatas[19]);

			// An empty column or a null result from LoadFromXMLWithError both end with a default
			// IPSPaymentConfig, so every payment block below finds a non-null object.
			string conf = SqlDatas[23];
			if (conf != "")
			{
				_PayConfig = SerializableXml<IPSPaymentConfig>.LoadFromXMLWithError(conf);
				if (_PayConfig == null)
					_PayConfig = new IPSPaymentConfig();
			}
			else
				_PayConfig = new IPSPaymentConfig();
			// Same fallback for the extended settings, which the FIAnet, Google Analytics and
			// PrestaShop controls read next.
			string exConf = SqlDatas[24];
			if (exConf != "")
			{
				_SiteExtendedConfig = SerializableXml<ConfigSite>.LoadFromXMLWithError(exConf);
				if (_SiteExtendedConfig == null)
					_SiteExtendedConfig = new ConfigSite();
			}
			else
				_SiteExtendedConfig = new ConfigSite();

			this.schemaTextBoxTitreSite.Text		 = SqlDatas[25];
			this.schemaTextBoxContactEmail.Text	 = SqlDatas[26];

			// The check box shows test mode, so it holds the negation of FIAnet_Production;
			// PAYBOX, CMCIC, CYBERPLUS and PAYPAL invert InProduction the same way.
			this.vCheckBoxFIANetTestMode.Checked = !_SiteExtendedConfig.FIAnet_Production;
			this.vTextBoxFIAnetSiteID.Text = _SiteExtendedConfig.FIAnet_Id;
			this.vTextBoxFIANetLogin.Text = _SiteExtendedConfig.FIAnet_Login;
			this.vTextBoxFIAnetPassword.Text = _SiteExtendedConfig.FIAnet_Password;
			this.vTextBoxGA.Text = _SiteExtendedConfig.GoogleAnalytics;
			
			// SIPS
			this.vCheckBoxSIPSUse.Checked = _PayConfig.SIPS.Use;
			// Each payment group box is enabled exactly when its Use flag is set, matching its use
			// check box, so the fields of a disabled method stay visible but locked.
			this.vGroupBoxSIPS.Enabled = _PayConfig.SIPS.Use;
			// Value is taken straight from OrdreAffichage; the other methods fill their order
			// boxes the same way.
			this.vNumericUpDownOrdreSIPS.Value = _PayConfig.SIPS.OrdreAffichage;
			this.vNumericUpDownSIPSCaptureDays.ValueInt = _PayConfig.SIPS.CaptureDays;
			this.vTextBoxSIPSCountry.Text = _PayConfig.SIPS.MerchantCountry;
			this.vTextBoxSIPSCurrency.Text = _PayConfig.SIPS.MerchantCurrency;
			this.vTextBoxSIPSMerchant.Text = _PayConfig.SIPS.MerchantID;
			this.vTextBoxSIPS_TYPEREG.Text = _PayConfig.SIPS.TypeReg;
			this.avComboBoxEnumSIPSKit.SelectedItem = _PayConfig.SIPS.Publisher;

			// CHQ
			this.vCheckBoxChequeUse.Checked = _PayConfig.CHQ.Use;
			this.vGroupBoxCheque.Enabled = _PayConfig.CHQ.Use;
			this.vNumericUpDownOrdreCHQ.Value = _PayConfig.CHQ.OrdreAffichage;
			this.vTextBoxCHQOrdre.Text = _PayConfig.CHQ.Ordre;
			// The stored address is turned into separate lines with TransformIntoLines for the
			// multiline box, as the mail body is.
			this.vTextBoxCHQAdresse.Lines = TemplateObjet.API.FormatString.TransformIntoLines(_PayConfig.CHQ.Adresse);
			// VIREMENT
			this.vCheckBoxVirementUse.Checked = _PayConfig.VIR.Use;
			this.vGroupBoxVirement.Enabled = _PayConfig.VIR.Use;
			this.vNumericUpDownOrdreVIR.Value = _PayConfig.VIR.OrdreAffichage;
			this.vTextBoxVIRCompte.Text = _PayConfig.VIR.NumeroCompte;

			// PAYBOX
			this.vCheckBoxPAYBOX.Checked  = _PayConfig.PAYBOX.Use;
			this.vGroupBoxPAYBOX.Enabled  = _PayConfig.PAYBOX.Use;
			this.vCheckBoxPAYBOX_TESTMODE.Checked = !_PayConfig.PAYBOX.InProduction;
			this.vNumericUpDownOrdrePAYBOX.Value = _PayConfig.PAYBOX.OrdreAffichage;
			this.vTextBoxPAYBOX_DEVISE.Text = _PayConfig.PAYBOX.MerchantCurrency;
			this.vTextBoxPAYBOX_IDENTIFIANT.Text = _PayConfig.PAYBOX.Identifiant;
			this.vTextBoxPAYBOX_RANG.Text = _PayConfig.PAYBOX.Rang;
			this.vTextBoxPAYBOX_SITE.Text = _PayConfig.PAYBOX.Site;
			this.vTextBoxPAYBOX_TYPEREG.Text = _PayConfig.PAYBOX.TypeReg;

			this.vTextBoxPAYBOX_HMAC.Text = _PayConfig.PAYBOX.HMAC;

			// A null ConvertToPrestaShopId is shown as empty text, and the conversion button is
			// enabled only for a non-empty id, so both null and "" leave it disabled.
			this.avRechFilePrestaShopId.Choix = _SiteExtendedConfig.ConvertToPrestaShopId == null ? "" : _SiteExtendedConfig.ConvertToPrestaShopId;
			this.buttonConvertToPrestaShop.Enabled = _SiteExtendedConfig.ConvertToPrestaShopId != null && _SiteExtendedConfig.ConvertToPrestaShopId != "";
			
			// CMCIC
			this.vCheckBoxUseCMCIC.Checked = _PayConfig.CMCIC.Use;
			this.vGroupBoxCMCIC.Enabled = _PayConfig.CMCIC.Use;
			this.vCheckBoxCMCIC_TESTMODE.Checked = !_PayConfig.CMCIC.InProduction;
			this.vNumericUpDownOrdreCMCIC.Value = _PayConfig.CMCIC.OrdreAffichage;
			this.vTextBoxCMCIC_DEVISE.Text = _PayConfig.CMCIC.MerchantCurrency;
			this.vTextBoxCMCIC_MERCHANT_ID.Text = _PayConfig.CMCIC.MerchantID;
			this.vTextBoxCMCIC_PAYS.Text = _PayConfig.CMCIC.MerchantCountry;
			this.vTextBoxCMCIC_PK.Text = _PayConfig.CMCIC.MerchantPK;
			this.vTextBoxCMCIC_MERCHANT_TPE.Text = _PayConfig.CMCIC.MerchantTPE;
			this.vTextBoxCMCIC_TYPEREG.Text = _PayConfig.CMCIC.TypeReg;
			this.vCBEnum_CMCIC_Provider.SelectedItem = _PayConfig.CMCIC.Publisher;

			// CYBERPLUS
			this.vCheckBoxCYBERPLUS.Checked  = _PayConfig.CYBERPLUS.Use;
			this.vGroupBoxCYBERPLUS.Enabled = _PayConfig.CYBERPLUS.Use;
			this.vNumericUpDownOrdreCYBPLUS.Value = _PayConfig.CYBERPLUS.OrdreAffichage;
			this.vCheckBoxCYBERPLUS_TESTMODE.Checked  = !_PayConfig.CYBERPLUS.InProduction;
			this.vTextBoxCYBERPLUS_DEVISE.Text = _PayConfig.CYBERPLUS.MerchantCurrency;
			this.vTextBoxCYBERPLUS_MERCHANT_ID.Text = _PayConfig.CYBERPLUS.MerchantID;
			this.vTextBoxCYBPLUS_TYPEREG.Text = _PayConfig.CYBERPLUS.TypeReg;
			this.vTextBoxCYBERPLUS_PK.Text = _PayConfig.CYBERPLUS.MerchantPK;

			// PAYPAL
			this.vCheckBox_PAYPAL_TESTMODE.Checked = ! _PayConfig.PAYPAL.InProduction;
			// PAYPAL.MerchantId is shown in the text box named vCheckBox_PAYPAL_MAIL.
			this.vCheckBox_PAYPAL_MAIL.Text = _PayConfig.PAYPAL.MerchantId;
			this.vNumericUpDownOrdrePAYPAL.Value = _PayConfig.PAYPAL.OrdreAffichage;
			this.vCheckBox_PAYPAL_DEVISE.Text = _PayConfig.PAYPAL.MerchantCurrency;
			this.vTextBoxPAYPAL_TYPEREG.Text = _PayConfig.PAYPAL.TypeReg;
			this.vCheckBoxUsePAYPAL.Checked = _PayConfig.PAYPAL.Use;
			this.vGroupBoxPayPal.Enabled = _PayConfig.PAYPAL.Use;

			// RESA
			this.vCheckBoxUseRESA.Checked = _PayConfig.RESA.Use;
			this.vGroupBoxRESA.Enabled = _PayConfig.RESA.Use;
			// RESA uses ValueInt for both its order and its Validity, unlike the Value assignments
			// above.
			this.vNumericUpDown1.ValueInt = _PayConfig.RESA.OrdreAffichage;
			this.vNumericUpDownRESAValid.ValueInt = _PayConfig.RESA.Validity;
			// The resend button is turned on whenever a record has been loaded.
			this.vButtonResend.Enabled = true;
			// Reloads the shown template from the new _ParamMails; without this call the mail tab
			// would keep the text taken from the default object at construction.
			LoadDataTypeMail((sydaZo.Parametrage.TypeMailSiteInternet) this.avComboBoxEnumTypeMail.SelectedItem);
		}
		#endregion
		/// <summary>
		/// Container for designer components; starts as null.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Ticking vCheckBoxPreparateur clears avRechFileVendeur and disables it; unticking only
		/// enables it again, the cleared choice is not restored.
		/// </summary>
		private void vCheckBoxPreparateur_CheckedChanged(object sender, System.EventArgs e) {
			if (this.vCheckBoxPreparateur.Checked) {
				this.avRechFileVendeur.ResetObject();
			}
			this.avRechFileVendeur.Enabled=!this.vCheckBoxPreparateur.Checked;
		}

		/// <summary>
		/// Starts as an empty string.
		/// </summary>
		private string _AuthID="";

		/// <summary>
		/// Looks up the template for typeMail in _ParamMails, keeps it in _CurrentTpl and copies
		/// UseIt, Sujet, Template and BCC into the mail controls; the body is split into lines with
		/// TransformIntoLines. _ParamMails must not be null here, which ReceiptSQLData ensures
		/// before calling.
		/// </summary>
		private void LoadDataTypeMail(sydaZo.Parametrage.TypeMailSiteInternet typeMail) {
			_CurrentTpl=_ParamMails.GetTemplate(typeMail);
			this.vCheckBoxUseMsg.Checked = _CurrentTpl.UseIt;
			this.vTextBoxSujet.Text = _CurrentTpl.Sujet;
			this.vTextBoxCorps.Lines = TemplateObjet.API.FormatString.TransformIntoLines(_CurrentTpl.Template);
			this.vTextBoxBCC.Text = _CurrentTpl.BCC;
		}

		/// <summary>
		/// Each change of mail type in the combo reloads the mail tab for the newly selected type,
		/// replacing _CurrentTpl.
		/// </summary>
		private void avComboBoxEnumTypeMail_SelectedIndexChanged(object sender, System.EventArgs e) {
			LoadDataTypeMail((sydaZo.Parametrage.TypeMailSiteInternet) this.avComboBoxEnumTypeMail.SelectedItem);
		}

	}
}
