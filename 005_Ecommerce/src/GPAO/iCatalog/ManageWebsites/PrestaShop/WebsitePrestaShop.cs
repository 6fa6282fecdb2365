/*
 * Edits one si_site row that links the application to a PrestaShop shop, and keeps most of the
 * shop settings in a serialized PrestaShopXmlConfig held in _CurrentCfg. ReceiptSQLData reads the
 * row and rebuilds _CurrentCfg from its XML column, and PushConfigToUI copies that object into the
 * controls. When the container is shown, or when the URL or API key changes, ReloadPrestaShopCache
 * runs a background task. That task reads the local tax groups and queries the PrestaShop web
 * service, then fills the combo lists and pushes the config again so stored IDs can be selected.
 * On save, InstructionAdd and InstructionUpdate call Collect to write the controls back into
 * _CurrentCfg, then pass its XML to replication instructions. The three RFS pickers convert
 * between a sous_famille number and its code through asynchronous SQL lookups.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using DesignProgress;
using TemplateObjet;
using TemplateObjet.API;
using VegaControl;
using IOLicence;
using System.Text.RegularExpressions;
using GestionBase;
using AvForm;
using Listes;
using sydaZo.PrestaShop;
using RepGestionSQL;
using RepGestionBase.Replication;
using static RepCommon.ProcedureFormatage;
using RepCommon;
using RepGestionBase;
using TemplateObjet.ParamsControl;
using AvTextBox;
using System.Text;
using sydaZo.PrestaShop.Objects;
using LoadResources;
using Parametre;
using LienSGBDM;
using TemplateRecord;

namespace iCatalog.ManageWebsites
{
	/// <summary>
	/// Description résumée de WebsitePrestaShop.
	/// </summary>
	public class WebsitePrestaShop : RecordSQLObject
	{
		/// <summary>
		/// The four level combo boxes in display order; position i is read from and written to
		/// _CurrentCfg.ParametrageNiveaux[i], so the array order must match that index order.
		/// </summary>
		private AvComboBoxEnum[] CBSNiveaux;

		/// <summary> 
		/// Variable nécessaire au concepteur.
		/// </summary>
		private System.ComponentModel.Container components = null;

		#region GUI

		private VegaControl.VGroupBox vGroupBoxWebsite;

		#endregion

		System.Text.RegularExpressions.Regex _RegExDomain = new Regex("^([\\w\\-\\.]+)$");

		/// <summary>
		/// Lists fetched for the current URL and key; ReloadPrestaShopCache replaces the whole
		/// object, and the Validated handlers compare its URL and KEY to skip a reload that would
		/// not change anything. It starts with URL and KEY null.
		/// </summary>
		CurrentPrestaCache _CurrentCache = new CurrentPrestaCache();

		LienSGBDM.UIs.SchemaTextBox vTextBoxNomSite;
		VegaControl.VLabel vLabelNomSite;
		private VegaControl.VPanel vPanelInfos;
		private VegaControl.VLabel vLabelDomainName;
		private VegaControl.VTextBox vTextBoxDomainName;
		private VegaControl.VComboBox vComboBoxPresentationStock;
		private VegaControl.VLabel vLabelMethod;
		private VegaControl.VLabel vLabelMagRef;
		private AvRechFile avRechFileVendeur;
		private AvRechFile avRechFileMagRef;
		private VegaControl.VLabel vLabelVendeur;
		private VegaControl.VTabControl vTabControl1;
		private VegaControl.VTabPage vTabPage1;
		private VegaControl.VTabPage vTabPage3;
		private VegaControl.VLabel vLabelAPIKey;
		private VegaControl.VTextBox vTextBoxAPIKey;
		private VegaControl.VLabel vLabel2;
		private AvRechFile avRechFileTCarte;
		private VegaControl.VNumericUpDown vNumericUpDownCaisse;
		private VegaControl.VLabel vLabel3;
		private VegaControl.VGroupBox vGroupBox1;
		private VegaControl.Templates.VExplainations vLabelProgress;
		private VegaControl.AvComboBoxMap avComboBoxMapLang;
		private VegaControl.AvComboBoxMap avComboBoxMapSMR;
		private VegaControl.AvComboBoxMap avComboBoxMapCurrency;
		private VegaControl.AvComboBoxMap avComboBoxMapImportState;
		private VegaControl.VLabel vLabel6;
		private VegaControl.VLabel vLabel5;
		private VegaControl.VLabel vLabel4;
		private VegaControl.VLabel vLabel1;
		private VegaControl.VLabel vLabel9;
		private AvRechFile avRechFileRFSEquilibrage;
		private VegaControl.VLabel vLabel8;
		private AvRechFile avRechFileRFSEmballage;
		private VegaControl.VLabel vLabel7;
		private AvRechFile avRechFileRFSPort;
		private VegaControl.VTextBox vTextBoxShopID;
		private VegaControl.VLabel vLabel10;
		private VegaControl.VCheckBox vCheckBoxHandleClassif;
		private VegaControl.VCheckBox vCheckBoxHandleURL;
		private VegaControl.VCheckBox vCheckBoxHandleLib;
		private VegaControl.VCheckBox vCheckBoxHandleDesc;
		private VegaControl.VCheckBox vCheckBoxHandleTags;
		private VegaControl.VCheckBox vCheckBoxHandleDim;
		private VegaControl.VCheckBox vCheckBoxNoSales;
		private VegaControl.VCheckBox vCheckBoxSyncPA;
		private VegaControl.Templates.VExplainations vLabel11;
		private VegaControl.VTabPage vTabPage2;
		private VegaControl.VGroupBox vGroupBoxClassif;
		private VegaControl.VLabel vLabel12;
		private VegaControl.VRadioButton vRadioButton2;
		private VegaControl.VRadioButton vRadioButton1;
		private VegaControl.VTabPage vTabPage4;
		private VegaControl.VLabel vLabel13;
		private VegaControl.VGroupBox vGroupBox3;
		private VegaControl.Templates.VExplainations vExplainationsMethod;
		private AvComboBoxEnum avComboBoxEnumMethodStock;
		private VegaControl.VNumericUpDown vNumericUpDownCat;
		private VegaControl.Templates.VExplainations vExplainations1;
		private VegaControl.VLabel vLabel14;
		private Listes.BListView blistViewTVA;
		private Listes.BColumnHeader bColumnHeader1;
		private Listes.BColumnHeader bColumnHeader2;
		private VegaControl.VLabel vLabel15;
		private Listes.BListView blistViewRegls;
		private Listes.BColumnHeader bColumnHeader3;
		private Listes.BColumnHeader bColumnHeader4;

		/// <summary>
		/// Edit control for the PrestaShop column of blistViewTVA; after each successful reload its
		/// combo values are set to the cached PrestaShop tax rules.
		/// </summary>
		AvRControlComboBoxMap prestaTaxesList = new AvRControlComboBoxMap();
		private VCheckBox vCheckBoxAutoActive;
		private VTextBox vTextBoxRefCodage;
		private VLabel vLabel16;
		private VLabel vLabel17;
		private AvComboBoxMap avComboBoxMapToImportState;
		private VCheckBox vCheckBoxAutoStock;
		private VCheckBox vCheckBoxPhotoProduit;
		private VegaControl.Templates.VExplainations vExplainations2;
		private VLabel vLabel18;
		private AvComboBoxMap avComboBoxCategories;
		private VButton vButtonReset;
		private System.Windows.Forms.GroupBox groupBox1;
		private VCheckBox vCheckBoxSoldesEtPromos;
		private VCheckBox vCheckBoxUseGENCODE;
		private VGroupBox groupBox2;
		private VCheckBox vCheckBoxNivVirtuel;
		private AvComboBoxEnum comboBoxNiveau3;
		private AvComboBoxEnum comboBoxNiveau4;
		private AvComboBoxEnum comboBoxNiveau2;
		private AvComboBoxEnum comboBoxNiveau1;
		private VLabel labelNiveau4;
		private VLabel labelNiveau2;
		private VLabel labelNiveau3;
		private VLabel labelNiveau1;
		private VCheckBox vCheckBoxBindFamille;
		private VCheckBox vCheckBoxBindRayon;
		private VCheckBox vCheckBoxDoNotSyncPrice;
		private VCheckBox vCheckBoxExportInfo;
		private VCheckBox vCheckBoxDoNotSyncStock;
		private VButton vButtonResync;
		private VTextBox vTextBoxGroupClient;
		private VLabel vLabel19;

		/// <summary>
		/// Builds the controls, applies defaults, wires the tax column renderers and pushes the
		/// default config, so a new record shows consistent values before any row is loaded.
		/// </summary>
		public WebsitePrestaShop():
			base()
		{
			// Requis pour la prise en charge du Concepteur Windows Forms
			InitializeComponent();

			// Sets the flag on the initial default config; because the GENCOD checkbox is the
			// inverse of this flag, a new site starts with that box unchecked.
			_CurrentCfg.Options |= PrestaShopSyncOptions.NoExportGENCODE;

			CBSNiveaux = new AvComboBoxEnum[] { comboBoxNiveau1, comboBoxNiveau2, comboBoxNiveau3, comboBoxNiveau4 };

			foreach (AvComboBoxEnum owner in CBSNiveaux)
			{
				// Every level starts at Normal until a loaded config overrides it in
				// PushConfigToUI.
				owner.SelectedItem = PrestaShopNiveauDetail.Normal;
			}

			// Index 0 is the first stock presentation entry, "Tout le stock disponible".
			this.vComboBoxPresentationStock.SelectedIndex = 0;

			// Remote lists are fetched only once the container is shown, and the reload returns at
			// once if the config has no URL or no key.
			this.ContainerShown += delegate(object snd, EventArgs e)
			{
				this.ReloadPrestaShopCache();
			};

			// Replaces the field-initializer instance; this new instance is the one
			// ReloadPrestaShopCache later fills with tax values.
			prestaTaxesList = new AvRControlComboBoxMap();
			// Pour les taxes, il ne doit pas y avoir de valeurs par défaut, donc on les reconstruit
			this.blistViewTVA.ControlSaisies.Clear();
			this.blistViewTVA.ControlSaisies.Add(prestaTaxesList);

			// Requires a replication user whose profile number equals "16384"; CheckUICoherence
			// later also requires a saved record reference.
			this.vButtonReset.Enabled = LienSGBDM.SGBDM.Replicateur.CurrentUser != null && LienSGBDM.SGBDM.Replicateur.CurrentUser.No_Profil == "16384";
			
			// The first tax column holds a LibKey and shows its label; any other cell content
			// renders as an empty string.
			this.bColumnHeader1.procStyle = delegate(IParamsValues userParams, IDonneeTransform opt, object[] data)
			{
				CurrentPrestaCache.LibKey pData = data[0] as CurrentPrestaCache.LibKey;
				if (pData == null)
					return "";

				return pData.libelle;
			};

			// The second column holds a PrestaShop tax rule ID and shows its cached name. An ID
			// missing from the cache, for example "7" before a reload or for an inactive rule,
			// shows as "? 7". A null cell shows the translated "Aucun".
			this.bColumnHeader2.procStyle = delegate(IParamsValues userParams, IDonneeTransform IDonneeTransform, object[] data)
			{
				string pData = null;

				if (data.Length > 0)
					pData = data[0] as string;

				if (pData != null)
				{
					Dictionary<string, string> dico = this._CurrentCache.Taxes;
					if (dico.ContainsKey(pData))
						return dico[pData];

					return "? " + pData;
				}

				return LoadPack.Translate("Aucun");
			};

			// Les niveaux détails
			this.labelNiveau1.Text = Parametre.CurrentUser.Params.Comportement.Niveau1;
			// The level labels take the user's own level names from the behaviour parameters.
			this.labelNiveau2.Text = Parametre.CurrentUser.Params.Comportement.Niveau2;
			this.labelNiveau3.Text = Parametre.CurrentUser.Params.Comportement.Niveau3;
			this.labelNiveau4.Text = Parametre.CurrentUser.Params.Comportement.Niveau4;

			this.PushConfigToUI();
		}

		/// <summary>
		/// Must match TableSchema.Table, which InitializeComponent sets to the same table.
		/// </summary>
		protected override string GetSQLTableName()
		{
			return "si_site";
		}

		protected override string GetTitleOnCreate()
		{
			return LoadPack.Translate("Création d'un site Internet");
		}

		protected override string GetTitleOnUpdate()
		{
			return LoadPack.Translate("Mise à jour d'un site Internet");
		}

		#region Objet sérialisé


		PrestaShopXmlConfig _CurrentCfg = new PrestaShopXmlConfig();

		#endregion

		#region UI <=> Objet sérialisé

		/// <summary>
		/// Copies _CurrentCfg into every control and rebuilds both mapping lists. It is called from
		/// the constructor, from ReceiptSQLData and after each successful cache reload, so a
		/// selection that could not match before the combos had values gets applied again later.
		/// </summary>
		private void PushConfigToUI()
		{
			this.vTextBoxAPIKey.Text = this._CurrentCfg.APIKey;

			// Language combo keys are string IDs taken from the cache dictionary, while the config
			// stores an int, hence the conversion.
			this.avComboBoxMapLang.SelectedItem = this._CurrentCfg.LangID.ToString();
			this.avComboBoxMapCurrency.SelectedItem = this._CurrentCfg.ShopCurrencyID;
			this.avComboBoxMapImportState.SelectedItem = this._CurrentCfg.ImportedOrderState;
			this.avComboBoxMapToImportState.SelectedItem = this._CurrentCfg.ImportOrderState;
			this.avComboBoxMapSMR.SelectedItem = this._CurrentCfg.StockMvtReason;

			this.vTextBoxShopID.Text = this._CurrentCfg.ShopID;
			this.vTextBoxGroupClient.Text = this._CurrentCfg.CustomerGroupID.ToString();

			this.vTextBoxRefCodage.Text = this._CurrentCfg.CodageReference;

			this.avComboBoxEnumMethodStock.SelectedItem = this._CurrentCfg.CatalogMethod;
			this.avComboBoxCategories.SelectedItem = this._CurrentCfg.RootCategoryID;

			// A CategoryIndex of 0 means classification by rayonnage (first radio button); any
			// other value selects the category radio with that number. For example, 3 checks
			// vRadioButton2 and shows 3 (the numeric box allows 0 to 4).
			if (this._CurrentCfg.CategoryIndex == 0)
			{
				this.vNumericUpDownCat.ValueInt = 0;
				this.vRadioButton1.Checked = true;
			}
			else
			{
                this.vRadioButton2.Checked = true;
				this.vNumericUpDownCat.ValueInt = this._CurrentCfg.CategoryIndex;
			}

			// Each call starts its own background lookup, so the pickers are filled later; an
			// empty or null code leaves the picker unchanged.
			SetRFSByCode(this.avRechFileRFSPort, this._CurrentCfg.CodeRFSFraisDePort);
			SetRFSByCode(this.avRechFileRFSEmballage, this._CurrentCfg.CodeRFSFraisEmballage);
			SetRFSByCode(this.avRechFileRFSEquilibrage, this._CurrentCfg.CodeRFSDivers);

			// Each checkbox mirrors one flag; any non-zero masked result counts as set.
			this.vCheckBoxHandleClassif.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.HandleClassif) > 0;
			this.vCheckBoxHandleDesc.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.HandleDesc) > 0;
			this.vCheckBoxHandleDim.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.HandleDimensions) > 0;
			this.vCheckBoxHandleLib.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.HandleLibs) > 0;
			this.vCheckBoxHandleTags.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.HandleTags) > 0;
			this.vCheckBoxHandleURL.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.HandleURL) > 0;
			this.vCheckBoxNoSales.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.NotSOLD) > 0;
			this.vCheckBoxSyncPA.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.SyncPA) > 0;
			this.vCheckBoxAutoActive.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.AutoActiveProduct) > 0;
			this.vCheckBoxAutoStock.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.AutoStockProduct) > 0;
			this.vCheckBoxPhotoProduit.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.HandlePhoto) > 0;
			this.vCheckBoxSoldesEtPromos.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.HandlePromos) > 0;

			// Inverted mapping: the box is checked only when NoExportGENCODE is absent.
			this.vCheckBoxUseGENCODE.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.NoExportGENCODE) == 0;

			this.vCheckBoxNivVirtuel.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.VirtualDecl) > 0;
			this.vCheckBoxBindRayon.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.BindRayon) > 0;
			this.vCheckBoxBindFamille.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.BindFamille) > 0;
			this.vCheckBoxDoNotSyncPrice.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.NoSyncPrice) > 0;
			this.vCheckBoxDoNotSyncStock.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.NoSyncStock) > 0;
			this.vCheckBoxExportInfo.Checked = (this._CurrentCfg.Options & PrestaShopSyncOptions.ExportInfo) > 0;

			// Reads the first four entries of ParametrageNiveaux, one for each level combo.
			for (int i = 0; i < this.CBSNiveaux.Length; i++)
			{
				this.CBSNiveaux[i].SelectedItem = this._CurrentCfg.ParametrageNiveaux[i];
			}

			// Et on alimente les listes.
			// On a besoin du cache pour le nom des taxes, il doit être rempli !
			this.blistViewTVA.Items.Clear();
			CurrentPrestaCache cache = this._CurrentCache;
			if (cache != null)
			{
				// Promotions are enabled only when the fetched version is strictly greater than
				// Version16; the cache's default 1.4 keeps the box disabled until a reload
				// succeeds.
				this.vCheckBoxSoldesEtPromos.Enabled = cache.Version > PrestaShopWebService.Version16;
				if (cache.Version > PrestaShopWebService.Version16)
				{
					this.vToolTip.SetToolTip(vCheckBoxSoldesEtPromos, "Exporte les soldes et promotions lors de l'exportation des prix");
				}
				else
				{
					this.vToolTip.SetToolTip(vCheckBoxSoldesEtPromos, "L'exportation des soldes et promotions n'est disponible qu'à partir de la version 1.6 de PrestaShop");
				}

				// Adds one row per local tax group, pairing it with the PrestaShop tax ID the
				// config maps to that group number; PolarisTaxes stays empty until a reload, so
				// the list is empty before one.
				if (cache.PolarisTaxes != null)
				{
					foreach (CurrentPrestaCache.LibKey polarisTax in cache.PolarisTaxes)
					{
						this.blistViewTVA.Items.Add(new BListViewItem(
							new BListViewModule(new object[] { polarisTax }),
							new BListViewModule(new object[] { _CurrentCfg.GetGroupeTaxeOnPrestaShop(Convert.ToInt64(polarisTax.no), true) })
						));
					}
				}
			}

			this.blistViewRegls.Items.Clear();
			// Parses the "polaris=presta;" format that Collect writes; pieces without '=' are
			// skipped, including the empty piece after the last ';'. For example, "CB=CBX;" gives
			// a single row with cells CB and CBX.
			foreach (string equ in _CurrentCfg.PaymentsEquv.Split(';'))
			{
				string[] pol_ps = equ.Split('=');
				if (pol_ps.Length > 1)
					this.blistViewRegls.Items.Add(new BListViewItem(
						new BListViewModule(pol_ps[0].Trim()),
						new BListViewModule(pol_ps[1].Trim())
					));
			}

			// Leaves one blank row at the end so the user can type a new mapping.
			this.ControlReglsNewLine();

			this.CheckUICoherence();

		}

		/// <summary>
		/// The reverse of PushConfigToUI; it must run before _CurrentCfg.ToXml() in the add and
		/// update instructions so the saved XML reflects the form.
		/// </summary>
		private void Collect()
		{
			// Trims the domain text first, so the stored URL has no surrounding spaces.
			CheckURL();
			// The API URL is the domain text plus "/api"; for example, "myshop" is stored as
			// "myshop/api".
			this._CurrentCfg.URL = this.vTextBoxDomainName.Text + "/api";

			this._CurrentCfg.APIKey = this.vTextBoxAPIKey.Text;
            // Convert.ToInt32 turns a null selection (an empty combo) into 0.
            this._CurrentCfg.LangID = Convert.ToInt32(this.avComboBoxMapLang.SelectedItem);
			this._CurrentCfg.ShopCurrencyID = Convert.ToString(this.avComboBoxMapCurrency.SelectedItem);
			this._CurrentCfg.StockMvtReason = Convert.ToString(this.avComboBoxMapSMR.SelectedItem);
			this._CurrentCfg.ImportedOrderState = Convert.ToString(this.avComboBoxMapImportState.SelectedItem);
			this._CurrentCfg.ImportOrderState = Convert.ToString(this.avComboBoxMapToImportState.SelectedItem);

			// Unboxing cast, so the enum combo must hold a PrestaShopCatalogMethod value.
			this._CurrentCfg.CatalogMethod = (PrestaShopCatalogMethod)this.avComboBoxEnumMethodStock.SelectedItem;
			this._CurrentCfg.RootCategoryID = Convert.ToString(this.avComboBoxCategories.SelectedItem);

			if (this.vRadioButton1.Checked)
				this._CurrentCfg.CategoryIndex = 0;
			else
				this._CurrentCfg.CategoryIndex = (byte)this.vNumericUpDownCat.ValueInt;

			// Options is rebuilt from zero, so only flags that have a checkbox below keep their
			// value.
			this._CurrentCfg.Options = PrestaShopSyncOptions.None;
			if (this.vCheckBoxHandleClassif.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.HandleClassif;
			if (this.vCheckBoxHandleDesc.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.HandleDesc;
			if (this.vCheckBoxHandleDim.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.HandleDimensions;
			if (this.vCheckBoxHandleLib.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.HandleLibs;
			if (this.vCheckBoxHandleTags.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.HandleTags;
			if (this.vCheckBoxHandleURL.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.HandleURL;
			if (this.vCheckBoxNoSales.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.NotSOLD;
			if (this.vCheckBoxSyncPA.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.SyncPA;
			if (this.vCheckBoxAutoActive.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.AutoActiveProduct;
			if (this.vCheckBoxAutoStock.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.AutoStockProduct;
			if (this.vCheckBoxPhotoProduit.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.HandlePhoto;
			if (this.vCheckBoxSoldesEtPromos.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.HandlePromos;


			// Inverted mapping: an unchecked GENCOD box sets NoExportGENCODE.
			if (!this.vCheckBoxUseGENCODE.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.NoExportGENCODE;

			if (this.vCheckBoxNivVirtuel.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.VirtualDecl;
			if (this.vCheckBoxBindRayon.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.BindRayon;
			if (this.vCheckBoxBindFamille.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.BindFamille;
			if (this.vCheckBoxDoNotSyncPrice.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.NoSyncPrice;
			if (this.vCheckBoxDoNotSyncStock.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.NoSyncStock;
			if (this.vCheckBoxExportInfo.Checked) this._CurrentCfg.Options |= PrestaShopSyncOptions.ExportInfo;

			for (int i = 0; i < this.CBSNiveaux.Length; i++)
			{
				this._CurrentCfg.ParametrageNiveaux[i] = (PrestaShopNiveauDetail)this.CBSNiveaux[i].SelectedItem;
			}

            this._CurrentCfg.ShopID = this.vTextBoxShopID.Text;

			// Empty or non-numeric text keeps the previous CustomerGroupID.
			int groupeClient;
			if (int.TryParse(this.vTextBoxGroupClient.Text, out groupeClient))
				this._CurrentCfg.CustomerGroupID = groupeClient;

			this._CurrentCfg.CodageReference = this.vTextBoxRefCodage.Text;

			// On met à jour la table des correspondances des taxes
			StringBuilder b = null;
			// TaxesEquv is rewritten only when the list has rows, so an unloaded cache keeps the
			// stored mapping. Each row becomes "no=prestaId;" with an empty ID when unmapped; for
			// example, group 2 mapped to rule 5 gives "2=5;".
			if (this.blistViewTVA.Items.Count > 0)
			{
				b = new StringBuilder();
				foreach (BListViewItem item in this.blistViewTVA.Items)
				{
					CurrentPrestaCache.LibKey key = ((object[])item.data[0].donnee)[0] as CurrentPrestaCache.LibKey;
					if (key != null)
					{
						string taxePresta = ((object[])item.data[1].donnee)[0] as string;

						b.Append(key.no);
						b.Append("=");
						b.Append(taxePresta == null ? "" : taxePresta);
						b.Append(";");

					}
				}
				_CurrentCfg.TaxesEquv = b.ToString();
			}


			// On met à jour le souhait de l'utilisateur sur les règlements
			b = new StringBuilder();
			// A row is kept only if both cells are non-empty, which drops the trailing blank row
			// that ControlReglsNewLine keeps.
			foreach (BListViewItem item in this.blistViewRegls.Items)
			{
				var polaris = item.data[0].donnee as string;
				var presta = item.data[1].donnee as string;

				if (polaris != null && polaris != "" && presta != null && presta != "")
				{
					b.Append(polaris);
					b.Append("=");
					b.Append(presta);
					b.Append(";");
				}
			}

			_CurrentCfg.PaymentsEquv = b.ToString();
		}

		#endregion

		/// <summary>
		/// Finds no_sous_famille for an RFS code in a background task and sets the picker on
		/// completion. If no row matches, or the query fails, noRFS stays "" and the picker is
		/// cleared; if several rows match, the last one read wins.
		/// </summary>
		void SetRFSByCode(AvRechFile controlToSet, string codeRFS)
		{
			if (codeRFS == null || codeRFS == "")
				return;

			string noRFS = "";

			DesignProgress.Traitment pgr = new DesignProgress.Traitment();
			pgr.TraitmentProc += delegate(DesignProgress.Traitment Source, TemplateObjet.ProgressStats Stats)
			{
				new ContexteFrontEnd(Source).SQLReader(String.Format("SELECT no_sous_famille FROM sous_famille WHERE code_rfs = '{0}'", FormatString.SqlEscape(codeRFS)),
					delegate(SQLReaderResult result)
					{
						noRFS = result.DataReader.GetString(0);
					}
				);
			};
			pgr.TraitmentComplete += delegate(DesignProgress.Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				controlToSet.Choix = noRFS;
			};
			// The task's owner is the hosting form, or the main window when the control has no
			// form yet, for example during construction.
			pgr.BeginExecute(this.FindForm() != null ? this.FindForm() : AvForm.WindowsManager.Manager.MainWindow);
		}

		private delegate void GetCodeFromControlCallBack(string no);

		/// <summary>
		/// Reverse lookup from a sous_famille number to its code_rfs. An empty input calls back at
		/// once with ""; otherwise the callback runs when the task completes, with "" if no row
		/// matched.
		/// </summary>
		void GetCodeFromControl(string noRFS, GetCodeFromControlCallBack callback)
		{
			if (noRFS == null || noRFS == "")
			{
				callback("");
				return;
			}

			string codeRFS = "";

			DesignProgress.Traitment pgr = new DesignProgress.Traitment();
			pgr.TraitmentProc += delegate(DesignProgress.Traitment Source, TemplateObjet.ProgressStats Stats)
			{
				new ContexteFrontEnd(Source).SQLReader(string.Format("SELECT code_rfs FROM sous_famille WHERE no_sous_famille = '{0}'", FormatString.SqlEscape(noRFS)),
					delegate(SQLReaderResult result)
					{
						codeRFS = result.DataReader.GetString(0);
					}
				);
			};
			pgr.TraitmentComplete += delegate(DesignProgress.Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				callback(codeRFS);
			};
			pgr.BeginExecute(this.FindForm() != null ? this.FindForm() : AvForm.WindowsManager.Manager.MainWindow);
		}

		#region Méthodes de traitements standards (Sauvegarde, Recherche et Suppression des données)

		/// <summary>
		/// SqlDatas positions follow the SqlSelect query loaded from resources; index 24 holds the
		/// XML config.
		/// </summary>
		protected override void ReceiptSQLData(string[] SqlDatas)
		{
			base.ReceiptSQLData(SqlDatas);

			this.avRechFileVendeur.Choix = SqlDatas[0];
			this.avRechFileMagRef.Choix = SqlDatas[1];
			this.vTextBoxNomSite.Text = SqlDatas[4];
			this.vTextBoxDomainName.Text = SqlDatas[7];
			this.vComboBoxPresentationStock.SelectedIndex = System.Convert.ToInt32(SqlDatas[10]);
			this.vNumericUpDownCaisse.ValueInt = System.Convert.ToInt32(SqlDatas[18]);
			this.avRechFileTCarte.Choix = SqlDatas[13];
			int NbDaysRemise = System.Convert.ToInt32(SqlDatas[15]);

			string sXML = SqlDatas[24];
			if (sXML != "")
			{
				// A null result (unparsable XML) falls back to a fresh config; a parsed config
				// gets Init() before use.
				this._CurrentCfg = SerializableXml<PrestaShopXmlConfig>.LoadFromXMLWithError(sXML);
				if (this._CurrentCfg == null)
					this._CurrentCfg = new PrestaShopXmlConfig();
				else
					this._CurrentCfg.Init();
			}
			else
			{
				this._CurrentCfg = new PrestaShopXmlConfig();
			}

			this.PushConfigToUI();

			// Resynchronisation needs a saved record, so the button is enabled only once a row has
			// been loaded.
			this.vButtonResync.Enabled = true;
		}

		/// <summary>
		/// Every check runs even after a failure, so all invalid fields get marked at once; the
		/// name must contain at least one non-space character.
		/// </summary>
		protected override bool CheckData()
		{
			bool valide = true;

			if (this.vTextBoxNomSite.Text.Trim().Length < 1)
			{
				new VCtrlHotSpot(this.vTextBoxNomSite, RepCommon.CodeMessages.CM01);
				valide = false;
			}

			if (!this.avRechFileMagRef.CheckMustExist(true))
				valide = false;

			if (!this.avRechFileTCarte.CheckMustExist(true))
				valide = false;

			if (!this.avRechFileVendeur.CheckMustExist(true))
				valide = false;

			return valide;
		}

		void CheckURL()
		{
			string url = this.vTextBoxDomainName.Text;

			this.vTextBoxDomainName.Text = url.Trim();
		}

		/// <summary>
		/// Gathers the form into _CurrentCfg, then builds the insert with positional arguments; the
		/// site name and domain are lowercased, and the config XML and API key go in the last two
		/// slots.
		/// </summary>
		protected override RepGestionBase.Replication.Instruction InstructionAdd()
		{
			Collect();

			// On marque le type du site à PrestaShop
			var instAdd = GestionBase.Add.SiteInternet(
				this.avRechFileVendeur.Choix,
				0,
				"%nil%",
				this.vNumericUpDownCaisse.ValueInt,
				this.avRechFileMagRef.Choix,
				this.avRechFileTCarte.Choix,
				"%nil%",
				"fr", // Par défaut le français si pas syncho.
				this.vTextBoxNomSite.Text.ToLower(),
				"",
				"",
				"",
				"",
				this.vTextBoxDomainName.Text.ToLower(),
				0,
				0,
				this.vComboBoxPresentationStock.SelectedIndex,
				"%nil%",
				"",
				30,
				"",
				_CurrentCfg.ToXml(),
				this.vTextBoxAPIKey.Text
			);

			// site_type is set to 2 only on insert; the update instruction does not include it.
			instAdd.Fields.Add(new RepGestionBase.Replication.Field("site_type", 2));

			return instAdd;
		}

		/// <summary>
		/// Same collection as on insert, but the positional order differs (the caisse number comes
		/// before "%nil%"), so each argument must be matched to its own helper's signature.
		/// </summary>
		protected override RepGestionBase.Replication.Instruction InstructionUpdate(string reference)
		{
			Collect();

			return GestionBase.Update.SiteInternet(
				this.avRechFileVendeur.Choix,
				0,
				this.vNumericUpDownCaisse.ValueInt,
				"%nil%",
				this.avRechFileMagRef.Choix,
				this.avRechFileTCarte.Choix,
				"%nil%",
				"fr",
				this.vTextBoxNomSite.Text.ToLower(),
				"",
				"",
				"",
				"",
				this.vTextBoxDomainName.Text.ToLower(),
				0,
				0,
				this.vComboBoxPresentationStock.SelectedIndex,
				"",
				"%nil%",
				30,
				"",
                _CurrentCfg.ToXml(),
                this.vTextBoxAPIKey.Text,
				reference
			);

		}
		protected override RepGestionBase.Replication.Instruction InstructionDelete(string reference, string Quarantaine)
		{
			return GestionBase.Delete.SiteInternet(reference, Quarantaine);
		}

		#endregion

		#region Méthodes d'écouteurs de boutons

		/// <summary>
		/// Keeps one trailing blank row: a row is added when the list is empty or when the last
		/// row's first cell has text. For example, rows [CB, CBX] gain a blank row, and a list
		/// already ending in a blank row is left alone.
		/// </summary>
		void ControlReglsNewLine()
		{
			if (this.blistViewRegls.Items.Count > 0)
			{
				string value = this.blistViewRegls.Items[this.blistViewRegls.Items.Count - 1].data[0].donnee as string;
				if (value != null && value != "")
				{
					this.blistViewRegls.Items.Add(new BListViewItem(new BListViewModule[2]));
				}
			}
			else
			{
				this.blistViewRegls.Items.Add(new BListViewItem(new BListViewModule[2]));
			}
		}

		private void schemaTextBoxTitreSite_TextChanged(object sender, System.EventArgs e)
		{

		}

		/// <summary>
		/// Reloads only when the trimmed domain plus "/api" differs from the URL the current cache
		/// was built for.
		/// </summary>
		private void vTextBoxDomainName_Validated(object sender, EventArgs e)
		{
			this.CheckURL();
			if (this.vTextBoxDomainName.Text + "/api" != this._CurrentCache.URL)
			{
				this._CurrentCfg.URL = this.vTextBoxDomainName.Text + "/api";
				this.ReloadPrestaShopCache();
			}
		}

		/// <summary>
		/// Reloads only when the typed key differs from the key of the current cache.
		/// </summary>
		private void vTextBoxAPIKey_Validated(object sender, EventArgs e)
		{
			if (this.vTextBoxAPIKey.Text != this._CurrentCache.KEY)
			{
				this._CurrentCfg.APIKey = vTextBoxAPIKey.Text;
				this.ReloadPrestaShopCache();
			}
		}

		/// <summary>
		/// Builds a new cache and fetches it in a background task. _CurrentCache is replaced right
		/// away, before the fetch completes, so later comparisons already see the new URL and key.
		/// </summary>
		private void ReloadPrestaShopCache()
		{
			// A null URL or key returns early and keeps the existing cache.
			if (_CurrentCfg == null || _CurrentCfg.URL == null || _CurrentCfg.APIKey == null)
				return;

			CurrentPrestaCache cache = new CurrentPrestaCache();
			cache.URL = this._CurrentCfg.URL;
			cache.KEY = _CurrentCfg.APIKey;

			// If the URL or key is blank after trimming, nothing is fetched, but the empty new
			// cache still replaces the current one.
			if (cache.URL.Trim() != "" && cache.KEY.Trim() != "")
			{
				vLabelProgress.Text = "Vérification liaison...";
				DesignProgress.Traitment pgr = new DesignProgress.Traitment(vLabelProgress.Text);
				pgr.QuietTime = 1;
				pgr.TraitmentProc += delegate(DesignProgress.Traitment src, TemplateObjet.ProgressStats stats)
				{
					ContexteFrontEnd context = new ContexteFrontEnd(pgr);

					// Les taxes sous Polaris
					context.SQLReader("SELECT no_groupe_taxe, libelle FROM groupe_taxe ORDER BY libelle",
						delegate(SQLReaderResult result)
						{
							cache.PolarisTaxes.Add(new CurrentPrestaCache.LibKey(result.DataReader.GetString(0), result.DataReader.GetString(1)));
						}
					);

					PrestaShopWebSiteConfiguration config = new PrestaShopWebSiteConfiguration(cache.URL, cache.KEY);
					var psWebService = new PrestaShopWebService(context, config, null, true);

					// Runs on the background task and fills RootCategoryID from the remote
					// configuration only when the stored value is empty.
					if (this._CurrentCfg != null)
					{
						if (this._CurrentCfg.RootCategoryID == null || this._CurrentCfg.RootCategoryID == "")
							this._CurrentCfg.RootCategoryID = config.Config.RootCategoryID;
					}

					// Mise à jour des langues disponibles sous PrestaShop
					cache.Version = psWebService.Version;
					var lang = new Language(psWebService);
					lang.ForEach(
						delegate ()
						{
							if (!cache.Langs.ContainsKey(lang.ID))
								cache.Langs.Add(lang.ID, lang.Name.Value);
						});

					// If the stored language is not among the remote languages, PS_LANG_DEFAULT is
					// used. If the result is still negative, the first key of Langs in enumeration
					// order is used.
					if (!cache.Langs.ContainsKey(this._CurrentCfg.LangID.ToString()))
					{
						Configuration configOptions = new Configuration(psWebService);
						configOptions.ForEach(
							delegate ()
							{
								this._CurrentCfg.LangID = Convert.ToInt32(configOptions.Value.Value);
							},
							new FilterRange[] { new FilterRange("name", "PS_LANG_DEFAULT", null) });

						if (this._CurrentCfg.LangID < 0)
						{
							foreach (string idLang in cache.Langs.Keys)
							{
								this._CurrentCfg.LangID = Convert.ToInt32(idLang);
								break;
							}
						}
					}

					config.Config.LangID = this._CurrentCfg.LangID;

					// Initialisation listes des taxes
					var taxe = new TaxeRule(psWebService);
					// Only active tax rules are kept, and a repeated ID keeps its first name.
					taxe.ForEach(
						delegate ()
						{
							if (!cache.Taxes.ContainsKey(taxe.ID) && taxe.Active.Value)
								cache.Taxes.Add(taxe.ID, taxe.Name.Value);
						});

					// Initialisation des raisons de mouvements de stocks
					var smr = new StockMovementReason(psWebService);
					smr.ForEach(
						delegate ()
						{
							if (!cache.StockMvtReasons.ContainsKey(smr.ID))
								cache.StockMvtReasons.Add(smr.ID, psWebService.GetCurrentLangOf(smr.Name));
						});

					// Maintenant les devises
					var currency = new Currency(psWebService);
					currency.ForEach(
						delegate ()
						{
							if (!cache.Currencies.ContainsKey(currency.ID))
								cache.Currencies.Add(currency.ID, currency.Name.Value + " (" + currency.Sign.Value + ")");
						}
					);

					// Initialisation des statuts commandes pour l'export
					var orderState = new OrderState(psWebService);
					// Only validated order states become candidates for the "states to import"
					// list.
					orderState.ForEach(
						delegate ()
						{
							if (orderState.Validated.Value && !cache.OrderImportStates.ContainsKey(orderState.ID))
								cache.OrderImportStates.Add(orderState.ID, psWebService.GetCurrentLangOf(orderState.Name));
						}
					);

					// Initialisation des catégories
					var category = new Category(psWebService);
					category.ForEach(
						delegate ()
						{
							if (!cache.Categories.ContainsKey(category.ID))
								cache.Categories.Add(category.ID, psWebService.GetCurrentLangOf(category.Name));
						}
					);

					// The "0" entry is added before the remote states and means "do not mark
					// imported orders"; the states that follow exclude any flagged as invoice or
					// delivery.
					cache.OrderStates.Add("0", LoadPack.Translate("Ne pas marquer les commandes importées"));

					// Initialisation des statuts commandes
					var orderState2 = new OrderState(psWebService);
					orderState2.ForEach(
						delegate ()
						{
							if (!orderState2.Invoice.Value && !orderState2.Delivery.Value && !cache.OrderStates.ContainsKey(orderState2.ID))
								cache.OrderStates.Add(orderState2.ID, psWebService.GetCurrentLangOf(orderState2.Name));
						}
					);
				};

				// Runs when the task ends. On error the combos keep their old values and only the
				// progress label is cleared.
				pgr.TraitmentComplete += delegate(DesignProgress.Traitment Source, Exception Error, ref bool ExceptionHandled)
				{
					this.vLabelProgress.Text = "";

					if (Error == null)
					{
						avComboBoxMapLang.Values = cache.Langs;
						avComboBoxMapSMR.Values = cache.StockMvtReasons;
						// The after-import combo gets OrderStates, and the to-import combo gets
						// OrderImportStates.
						avComboBoxMapImportState.Values = cache.OrderStates;
						avComboBoxMapToImportState.Values = cache.OrderImportStates;
						avComboBoxCategories.Values = cache.Categories;
						avComboBoxMapCurrency.Values = cache.Currencies;
						prestaTaxesList.AvComboBox.Values = cache.Taxes;

						// Pushes the config again so stored IDs can now be selected in the newly
						// filled combos.
						this.PushConfigToUI();
					}
				};
				pgr.BeginExecute(this.FindForm() != null ? this.FindForm() : AvForm.WindowsManager.Manager.MainWindow);
			}

			_CurrentCache = cache;
		}

		/// <summary>
		/// Holds one connection's lookup data; each dictionary maps a PrestaShop ID string to a
		/// display label.
		/// </summary>
		class CurrentPrestaCache
		{
			/// <summary>
			/// Pairs a local tax group number with its label; ToString returns the label for
			/// display.
			/// </summary>
			public class LibKey
			{
				public string no;
				public string libelle;
				public LibKey(string no, string lib)
				{
					this.no = no;
					this.libelle = lib;
				}
				public override string ToString()
				{
					return this.libelle;
				}
			}


			public string URL;
			public string KEY;
			/// <summary>
			/// Defaults to 1.4 until a fetch reads the real version, which keeps the promotions
			/// option disabled.
			/// </summary>
			public Version Version = new Version("1.4");

			public List<CurrentPrestaCache.LibKey> PolarisTaxes = new List<CurrentPrestaCache.LibKey>();
			public Dictionary<string, string> Langs = new Dictionary<string, string>();
			public Dictionary<string, string> Currencies = new Dictionary<string, string>();
			public Dictionary<string, string> StockMvtReasons = new Dictionary<string, string>();
			public Dictionary<string, string> Taxes = new Dictionary<string, string>();
			public Dictionary<string, string> OrderStates = new Dictionary<string, string>();
			public Dictionary<string, string> OrderImportStates = new Dictionary<string, string>();
			public Dictionary<string, string> Categories = new Dictionary<string, string>();
		}

		#endregion

		/// <summary>
		/// Recomputes enabled states and the publication method explanation from the current
		/// selections; it is called after each push and from the change handlers.
		/// </summary>
		void CheckUICoherence()
		{
			// A non-empty _Reference means the record already exists, which a reset needs.
			this.vButtonReset.Enabled = this._Reference != null && this._Reference as string != "" && LienSGBDM.SGBDM.Replicateur.CurrentUser != null && LienSGBDM.SGBDM.Replicateur.CurrentUser.No_Profil == "16384";

			this.vLabel12.Enabled = this.vRadioButton2.Checked;
			this.vNumericUpDownCat.Enabled = this.vRadioButton2.Checked;
			this.vGroupBoxClassif.Enabled = this.vCheckBoxHandleClassif.Checked;

			// The cast requires the enum combo to hold a PrestaShopCatalogMethod value.
			switch ((PrestaShopCatalogMethod)this.avComboBoxEnumMethodStock.SelectedItem)
			{
				case PrestaShopCatalogMethod.Auto:
					this.vExplainationsMethod.Text = "Les modèles avec déclinaisons donnent lieu à une classification sous PrestaShop d'un produit décliné en plusieurs combinaisons; ceux sans déclinaisons ni tailles sont exportés directement sous forme de produit, sans combinaison.";
					break;
				case PrestaShopCatalogMethod.AllInCombi:
					this.vExplainationsMethod.Text = "Tous les modèles, avec ou sans déclinaisons et tailles sont exportés sous PrestaShop sous forme d'un produit avec une ou plusieurs combinaisons.";
					break;
				case PrestaShopCatalogMethod.AllInProduct:
					this.vExplainationsMethod.Text = "Toutes les déclinaisons des modèles sont exportées sous PrestaShop sous forme de produit sans combinaison, un produit par couleur et par taille.";
					break;
				default:
					this.vExplainationsMethod.Text = "";
					break;
			}


			// Binding rayon or famille applies only in rayonnage mode (first radio button).
			this.vCheckBoxBindFamille.Enabled = this.vRadioButton1.Checked;
			this.vCheckBoxBindRayon.Enabled = this.vRadioButton1.Checked;

			this.ControlReglsNewLine();
		}

		private void avComboBoxEnumMethodStock_SelectedIndexChanged(object sender, EventArgs e)
		{
			this.CheckUICoherence();
		}

		private void vRadioButton1_CheckedChanged(object sender, EventArgs e)
		{
			this.CheckUICoherence();
		}

		private void vRadioButton2_CheckedChanged(object sender, EventArgs e)
		{
			this.CheckUICoherence();
		}

		private void vCheckBoxHandleClassif_CheckedChanged(object sender, EventArgs e)
		{
			this.CheckUICoherence();
		}

		private void avRechFileRFSPort_AvValidated(object sender, EventArgs e)
		{

		}

		private void avRechFileRFSEmballage_AvValidated(object sender, EventArgs e)
		{

		}

		private void avRechFileRFSEquilibrage_AvValidated(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// After a picker selection, the matching code is resolved asynchronously and stored in the
		/// config; the DataValidated handlers below do the same for typed input.
		/// </summary>
		private void avRechFileRFSPort_ApresSelectionParBouton(object source, Listes.BrowseEventDataArgs e)
		{
			GetCodeFromControl(this.avRechFileRFSPort.Choix, delegate(string code) { this._CurrentCfg.CodeRFSFraisDePort = code; });
		}

		private void avRechFileRFSEmballage_ApresSelectionParBouton(object source, Listes.BrowseEventDataArgs e)
		{
			GetCodeFromControl(this.avRechFileRFSEmballage.Choix, delegate(string code) { this._CurrentCfg.CodeRFSFraisEmballage = code; });
		}

		private void avRechFileRFSEquilibrage_ApresSelectionParBouton(object source, Listes.BrowseEventDataArgs e)
		{
			GetCodeFromControl(this.avRechFileRFSEquilibrage.Choix, delegate(string code) { this._CurrentCfg.CodeRFSDivers = code; });
		}

		private void blistViewRegls_ValideEdit(object sender, Listes.EventArgsEdit e)
		{
			this.ControlReglsNewLine();
		}

		/// <summary>
		/// After confirmation, deletes the mega_mappage_category rows of the map named
		/// "PrestaShop-" plus this site's reference, except the sous-famille, famille and rayon
		/// rows. The deletion is sent to the replicator at Absolute priority.
		/// </summary>
		private void vButtonReset_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show("La réinitialisation totale n'est prévue que pour le cas où vous réinstalleriez votre site PrestaShop. N'exécutez cette fonction sous aucun autre prétexte. Etes-vous sûr de vouloir tout réinitialiser ?",
				"ATTENTION", MessageBoxButtons.YesNo) == DialogResult.Yes)
			{
				Instruction instruction = new RepGestionBase.Replication.InstructionDeleteWithCondition("mega_mappage_category",
						String.Format("no_mega_mappage_map IN (SELECT no_mega_mappage_map FROM mega_mappage_map WHERE nom = 'PrestaShop-{0}') AND nom NOT IN ('sous-famille', 'famille', 'rayon')", this._Reference), false);

				LienSGBDM.SGBDM.SendToReplicateur(this.FindForm(), "Réinitialisation en cours", RepCommon.Constantes.RepPriorities.Absolute, null, RepCommon.Constantes.JobTypes.ReplicateurInstruction, instruction);
			}
		}

		private void avRechFileRFSEquilibrage_DataValidated(object sender, EventArgs e)
		{
			GetCodeFromControl(this.avRechFileRFSEquilibrage.Choix, delegate(string code) { this._CurrentCfg.CodeRFSDivers = code; });
		}

		private void avRechFileRFSPort_DataValidated(object sender, EventArgs e)
		{
			GetCodeFromControl(this.avRechFileRFSPort.Choix, delegate(string code) { this._CurrentCfg.CodeRFSFraisDePort = code; });
		}

		private void avRechFileRFSEmballage_DataValidated(object sender, EventArgs e)
		{
			GetCodeFromControl(this.avRechFileRFSEmballage.Choix, delegate(string code) { this._CurrentCfg.CodeRFSFraisEmballage = code; });
		}

		/// <summary>
		/// Works only on a saved record. It loads the PrestaShop configuration from the database by
		/// reference, not from the unsaved form, calls PlanResyncAll, and shows a confirmation only
		/// if no error occurred.
		/// </summary>
		private void vButtonResync_Click(object sender, EventArgs e)
		{
			if (this._Reference != null && (string)this._Reference != "")
			{
				DesignProgress.Traitment pgr = new DesignProgress.Traitment("Programmation de la synchronisation en cours");
				pgr.TraitmentProc += delegate(DesignProgress.Traitment src, TemplateObjet.ProgressStats stats)
				{
					ContexteFrontEnd ctx = new ContexteFrontEnd(src);
					PrestaShopWebSiteConfiguration confPresta = new PrestaShopWebSiteConfiguration(ctx, Convert.ToInt64(this._Reference.ToString()));
					PrestaShopWebService psWebService = new PrestaShopWebService(ctx, confPresta, null, true);
					psWebService.PlanResyncAll();

				};
				pgr.TraitmentComplete += delegate(DesignProgress.Traitment src, Exception ex, ref bool k)
				{
					if (ex == null) MessageBox.Show("La prochaine synchronisation sera bien une synchronisation complète.");
				};
				pgr.BeginExecute(this.FindForm());
			}
		}

		/// <summary>
		/// Disposes the designer container, then lets the base class release the controls.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Code généré par le Concepteur de composants

		/// <summary>
		/// Designer-built layout: it sets the table schema, wires the Validated, selection and edit
		/// events used above, and loads SqlSelect from resources.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WebsitePrestaShop));
			this.vGroupBoxWebsite = new VegaControl.VGroupBox();
			this.vTabControl1 = new VegaControl.VTabControl();
			this.vTabPage1 = new VegaControl.VTabPage();
			this.vPanelInfos = new VegaControl.VPanel();
			this.vButtonResync = new VegaControl.VButton();
			this.vButtonReset = new VegaControl.VButton();
			this.vLabelProgress = new VegaControl.Templates.VExplainations();
			this.vNumericUpDownCaisse = new VegaControl.VNumericUpDown();
			this.vLabel9 = new VegaControl.VLabel();
			this.vLabel3 = new VegaControl.VLabel();
			this.vLabel8 = new VegaControl.VLabel();
			this.avRechFileRFSEquilibrage = new AvTextBox.AvRechFile();
			this.avRechFileRFSEmballage = new AvTextBox.AvRechFile();
			this.vLabel7 = new VegaControl.VLabel();
			this.avRechFileRFSPort = new AvTextBox.AvRechFile();
			this.vLabelAPIKey = new VegaControl.VLabel();
			this.vTextBoxAPIKey = new VegaControl.VTextBox();
			this.vLabel2 = new VegaControl.VLabel();
			this.avRechFileTCarte = new AvTextBox.AvRechFile();
			this.vLabelVendeur = new VegaControl.VLabel();
			this.vTextBoxDomainName = new VegaControl.VTextBox();
			this.vLabelDomainName = new VegaControl.VLabel();
			this.vLabelMagRef = new VegaControl.VLabel();
			this.avRechFileVendeur = new AvTextBox.AvRechFile();
			this.avRechFileMagRef = new AvTextBox.AvRechFile();
			this.vComboBoxPresentationStock = new VegaControl.VComboBox();
			this.vLabelMethod = new VegaControl.VLabel();
			this.vTabPage2 = new VegaControl.VTabPage();
			this.groupBox2 = new VegaControl.VGroupBox();
			this.comboBoxNiveau3 = new VegaControl.AvComboBoxEnum();
			this.comboBoxNiveau4 = new VegaControl.AvComboBoxEnum();
			this.comboBoxNiveau2 = new VegaControl.AvComboBoxEnum();
			this.comboBoxNiveau1 = new VegaControl.AvComboBoxEnum();
			this.labelNiveau4 = new VegaControl.VLabel();
			this.labelNiveau2 = new VegaControl.VLabel();
			this.labelNiveau3 = new VegaControl.VLabel();
			this.labelNiveau1 = new VegaControl.VLabel();
			this.vCheckBoxNivVirtuel = new VegaControl.VCheckBox();
			this.vLabel18 = new VegaControl.VLabel();
			this.avComboBoxCategories = new VegaControl.AvComboBoxMap();
			this.vTextBoxRefCodage = new VegaControl.VTextBox();
			this.vLabel16 = new VegaControl.VLabel();
			this.vLabel13 = new VegaControl.VLabel();
			this.vGroupBox3 = new VegaControl.VGroupBox();
			this.vExplainationsMethod = new VegaControl.Templates.VExplainations();
			this.avComboBoxEnumMethodStock = new VegaControl.AvComboBoxEnum();
			this.vGroupBoxClassif = new VegaControl.VGroupBox();
			this.vCheckBoxBindFamille = new VegaControl.VCheckBox();
			this.vCheckBoxBindRayon = new VegaControl.VCheckBox();
			this.vNumericUpDownCat = new VegaControl.VNumericUpDown();
			this.vLabel12 = new VegaControl.VLabel();
			this.vRadioButton2 = new VegaControl.VRadioButton();
			this.vRadioButton1 = new VegaControl.VRadioButton();
			this.vCheckBoxHandleClassif = new VegaControl.VCheckBox();
			this.vTabPage3 = new VegaControl.VTabPage();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.vCheckBoxPhotoProduit = new VegaControl.VCheckBox();
			this.vLabel11 = new VegaControl.Templates.VExplainations();
			this.vCheckBoxHandleDim = new VegaControl.VCheckBox();
			this.vCheckBoxHandleLib = new VegaControl.VCheckBox();
			this.vCheckBoxHandleURL = new VegaControl.VCheckBox();
			this.vCheckBoxHandleTags = new VegaControl.VCheckBox();
			this.vCheckBoxHandleDesc = new VegaControl.VCheckBox();
			this.vLabel17 = new VegaControl.VLabel();
			this.avComboBoxMapToImportState = new VegaControl.AvComboBoxMap();
			this.vTextBoxShopID = new VegaControl.VTextBox();
			this.vGroupBox1 = new VegaControl.VGroupBox();
			this.vCheckBoxDoNotSyncStock = new VegaControl.VCheckBox();
			this.vCheckBoxExportInfo = new VegaControl.VCheckBox();
			this.vCheckBoxDoNotSyncPrice = new VegaControl.VCheckBox();
			this.vCheckBoxUseGENCODE = new VegaControl.VCheckBox();
			this.vCheckBoxSoldesEtPromos = new VegaControl.VCheckBox();
			this.vExplainations2 = new VegaControl.Templates.VExplainations();
			this.vCheckBoxAutoStock = new VegaControl.VCheckBox();
			this.vCheckBoxAutoActive = new VegaControl.VCheckBox();
			this.vCheckBoxNoSales = new VegaControl.VCheckBox();
			this.vCheckBoxSyncPA = new VegaControl.VCheckBox();
			this.vLabel10 = new VegaControl.VLabel();
			this.vLabel1 = new VegaControl.VLabel();
			this.vLabel6 = new VegaControl.VLabel();
			this.avComboBoxMapLang = new VegaControl.AvComboBoxMap();
			this.vLabel5 = new VegaControl.VLabel();
			this.avComboBoxMapCurrency = new VegaControl.AvComboBoxMap();
			this.vLabel4 = new VegaControl.VLabel();
			this.avComboBoxMapSMR = new VegaControl.AvComboBoxMap();
			this.avComboBoxMapImportState = new VegaControl.AvComboBoxMap();
			this.vTabPage4 = new VegaControl.VTabPage();
			this.blistViewRegls = new Listes.BListView();
			this.bColumnHeader3 = new Listes.BColumnHeader();
			this.bColumnHeader4 = new Listes.BColumnHeader();
			this.vLabel15 = new VegaControl.VLabel();
			this.blistViewTVA = new Listes.BListView();
			this.bColumnHeader1 = new Listes.BColumnHeader();
			this.bColumnHeader2 = new Listes.BColumnHeader();
			this.vExplainations1 = new VegaControl.Templates.VExplainations();
			this.vLabel14 = new VegaControl.VLabel();
			this.vTextBoxNomSite = new LienSGBDM.UIs.SchemaTextBox();
			this.vLabelNomSite = new VegaControl.VLabel();
			this.vTextBoxGroupClient = new VegaControl.VTextBox();
			this.vLabel19 = new VegaControl.VLabel();
			this.vGroupBoxWebsite.SuspendLayout();
			this.vTabControl1.SuspendLayout();
			this.vTabPage1.SuspendLayout();
			this.vPanelInfos.SuspendLayout();
			this.vTabPage2.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.vGroupBox3.SuspendLayout();
			this.vGroupBoxClassif.SuspendLayout();
			this.vTabPage3.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.vGroupBox1.SuspendLayout();
			this.vTabPage4.SuspendLayout();
			this.SuspendLayout();
			// 
			// TableSchema
			// 
			this.TableSchema.Table = "si_site";
			// 
			// vGroupBoxWebsite
			// 
			this.vGroupBoxWebsite.BackColor = System.Drawing.SystemColors.Control;
			this.vGroupBoxWebsite.Controls.Add(this.vTabControl1);
			this.vGroupBoxWebsite.Controls.Add(this.vTextBoxNomSite);
			this.vGroupBoxWebsite.Controls.Add(this.vLabelNomSite);
			this.vGroupBoxWebsite.Dock = System.Windows.Forms.DockStyle.Fill;
			this.vGroupBoxWebsite.Location = new System.Drawing.Point(0, 0);
			this.vGroupBoxWebsite.Name = "vGroupBoxWebsite";
			this.vGroupBoxWebsite.Size = new System.Drawing.Size(432, 550);
			this.vGroupBoxWebsite.TabIndex = 0;
			this.vGroupBoxWebsite.TabStop = false;
			this.vGroupBoxWebsite.Text = "Informations du site Internet PRESTASHOP";
			// 
			// vTabControl1
			// 
			this.vTabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.vTabControl1.Controls.Add(this.vTabPage1);
			this.vTabControl1.Controls.Add(this.vTabPage2);
			this.vTabControl1.Controls.Add(this.vTabPage3);
			this.vTabControl1.Controls.Add(this.vTabPage4);
			this.vTabControl1.Location = new System.Drawing.Point(6, 70);
			this.vTabControl1.Name = "vTabControl1";
			this.vTabControl1.SelectedIndex = 0;
			this.vTabControl1.Size = new System.Drawing.Size(423, 474);
			this.vTabControl1.TabIndex = 2;
			// 
			// vTabPage1
			// 
			this.vTabPage1.Controls.Add(this.vPanelInfos);
			this.vTabPage1.Location = new System.Drawing.Point(4, 22);
			this.vTabPage1.Name = "vTabPage1";
			this.vTabPage1.Padding = new System.Windows.Forms.Padding(3);
			this.vTabPage1.Size = new System.Drawing.Size(415, 448);
			this.vTabPage1.TabIndex = 0;
			this.vTabPage1.Text = "Paramétrage du site";
			this.vTabPage1.UseVisualStyleBackColor = true;
			// 
			// vPanelInfos
			// 
			this.vPanelInfos.AutoScroll = true;
			this.vPanelInfos.BackColor = System.Drawing.SystemColors.Control;
			this.vPanelInfos.Controls.Add(this.vButtonResync);
			this.vPanelInfos.Controls.Add(this.vButtonReset);
			this.vPanelInfos.Controls.Add(this.vLabelProgress);
			this.vPanelInfos.Controls.Add(this.vNumericUpDownCaisse);
			this.vPanelInfos.Controls.Add(this.vLabel9);
			this.vPanelInfos.Controls.Add(this.vLabel3);
			this.vPanelInfos.Controls.Add(this.vLabel8);
			this.vPanelInfos.Controls.Add(this.avRechFileRFSEquilibrage);
			this.vPanelInfos.Controls.Add(this.avRechFileRFSEmballage);
			this.vPanelInfos.Controls.Add(this.vLabel7);
			this.vPanelInfos.Controls.Add(this.avRechFileRFSPort);
			this.vPanelInfos.Controls.Add(this.vLabelAPIKey);
			this.vPanelInfos.Controls.Add(this.vTextBoxAPIKey);
			this.vPanelInfos.Controls.Add(this.vLabel2);
			this.vPanelInfos.Controls.Add(this.avRechFileTCarte);
			this.vPanelInfos.Controls.Add(this.vLabelVendeur);
			this.vPanelInfos.Controls.Add(this.vTextBoxDomainName);
			this.vPanelInfos.Controls.Add(this.vLabelDomainName);
			this.vPanelInfos.Controls.Add(this.vLabelMagRef);
			this.vPanelInfos.Controls.Add(this.avRechFileVendeur);
			this.vPanelInfos.Controls.Add(this.avRechFileMagRef);
			this.vPanelInfos.Controls.Add(this.vComboBoxPresentationStock);
			this.vPanelInfos.Controls.Add(this.vLabelMethod);
			this.vPanelInfos.Dock = System.Windows.Forms.DockStyle.Fill;
			this.vPanelInfos.Location = new System.Drawing.Point(3, 3);
			this.vPanelInfos.Name = "vPanelInfos";
			this.vPanelInfos.Size = new System.Drawing.Size(409, 442);
			this.vPanelInfos.TabIndex = 0;
			// 
			// vButtonResync
			// 
			this.vButtonResync.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.vButtonResync.Enabled = false;
			this.vButtonResync.IconSize = 32;
			this.vButtonResync.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.vButtonResync.ImageFromIconPack = "paramCommunication16";
			this.vButtonResync.Location = new System.Drawing.Point(215, 416);
			this.vButtonResync.MultiLineLabel = true;
			this.vButtonResync.Name = "vButtonResync";
			this.vButtonResync.Size = new System.Drawing.Size(186, 23);
			this.vButtonResync.TabIndex = 29;
			this.vButtonResync.Tag = "";
			this.vButtonResync.Text = "Prochaine resync complète.";
			this.vToolTip.SetToolTip(this.vButtonResync, "Provoque une resynchro. générale");
			this.vButtonResync.UseVisualStyleBackColor = true;
			this.vButtonResync.Click += new System.EventHandler(this.vButtonResync_Click);
			// 
			// vButtonReset
			// 
			this.vButtonReset.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.vButtonReset.Enabled = false;
			this.vButtonReset.IconSize = 32;
			this.vButtonReset.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.vButtonReset.ImageFromIconPack = "Warning";
			this.vButtonReset.Location = new System.Drawing.Point(4, 416);
			this.vButtonReset.MultiLineLabel = true;
			this.vButtonReset.Name = "vButtonReset";
			this.vButtonReset.Size = new System.Drawing.Size(156, 23);
			this.vButtonReset.TabIndex = 28;
			this.vButtonReset.Tag = "";
			this.vButtonReset.Text = "Réinitialisation totale";
			this.vToolTip.SetToolTip(this.vButtonReset, "Réinitialise le cache de références locales");
			this.vButtonReset.UseVisualStyleBackColor = true;
			this.vButtonReset.Click += new System.EventHandler(this.vButtonReset_Click);
			// 
			// vLabelProgress
			// 
			this.vLabelProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.vLabelProgress.BackColor = System.Drawing.SystemColors.Control;
			this.vLabelProgress.ColorFix = true;
			this.vLabelProgress.ForeColor = System.Drawing.SystemColors.Highlight;
			this.vLabelProgress.Image = null;
			this.vLabelProgress.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.vLabelProgress.Location = new System.Drawing.Point(339, 28);
			this.vLabelProgress.Name = "vLabelProgress";
			this.vLabelProgress.Size = new System.Drawing.Size(65, 64);
			this.vLabelProgress.TabIndex = 27;
			this.vLabelProgress.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// vNumericUpDownCaisse
			// 
			this.vNumericUpDownCaisse.BackColor = System.Drawing.SystemColors.Window;
			this.vNumericUpDownCaisse.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vNumericUpDownCaisse.Location = new System.Drawing.Point(4, 213);
			this.vNumericUpDownCaisse.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
			this.vNumericUpDownCaisse.Name = "vNumericUpDownCaisse";
			this.vNumericUpDownCaisse.Size = new System.Drawing.Size(98, 21);
			this.vNumericUpDownCaisse.TabIndex = 9;
			this.vNumericUpDownCaisse.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// vLabel9
			// 
			this.vLabel9.AutoSize = true;
			this.vLabel9.Location = new System.Drawing.Point(212, 197);
			this.vLabel9.Name = "vLabel9";
			this.vLabel9.Size = new System.Drawing.Size(142, 13);
			this.vLabel9.TabIndex = 16;
			this.vLabel9.Text = "Equilibrage des débits dans :";
			// 
			// vLabel3
			// 
			this.vLabel3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.vLabel3.BackColor = System.Drawing.SystemColors.Control;
			this.vLabel3.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vLabel3.Location = new System.Drawing.Point(4, 197);
			this.vLabel3.Name = "vLabel3";
			this.vLabel3.Size = new System.Drawing.Size(90, 13);
			this.vLabel3.TabIndex = 8;
			this.vLabel3.Text = "Caisse Internet :";
			// 
			// vLabel8
			// 
			this.vLabel8.AutoSize = true;
			this.vLabel8.Location = new System.Drawing.Point(212, 239);
			this.vLabel8.Name = "vLabel8";
			this.vLabel8.Size = new System.Drawing.Size(135, 13);
			this.vLabel8.TabIndex = 18;
			this.vLabel8.Text = "RFS des frais d'emballage :";
			// 
			// avRechFileRFSEquilibrage
			// 
			this.avRechFileRFSEquilibrage.BackColor = System.Drawing.SystemColors.Control;
			this.avRechFileRFSEquilibrage.FormSize = new System.Drawing.Size(0, 0);
			this.avRechFileRFSEquilibrage.IgnoreRef = "";
			this.avRechFileRFSEquilibrage.Location = new System.Drawing.Point(215, 213);
			this.avRechFileRFSEquilibrage.Name = "avRechFileRFSEquilibrage";
			this.avRechFileRFSEquilibrage.Size = new System.Drawing.Size(186, 21);
			this.avRechFileRFSEquilibrage.TabIndex = 17;
			this.avRechFileRFSEquilibrage.TableToUse = AvTextBox.AvRechFile.table.sous_famille;
			this.avRechFileRFSEquilibrage.ApresSelectionParBouton += new Templates.ManagingParent.SelectEventHandler(this.avRechFileRFSEquilibrage_ApresSelectionParBouton);
			this.avRechFileRFSEquilibrage.DataValidated += new System.EventHandler(this.avRechFileRFSEquilibrage_DataValidated);
			this.avRechFileRFSEquilibrage.AvValidated += new System.EventHandler(this.avRechFileRFSEquilibrage_AvValidated);
			// 
			// avRechFileRFSEmballage
			// 
			this.avRechFileRFSEmballage.BackColor = System.Drawing.SystemColors.Control;
			this.avRechFileRFSEmballage.FormSize = new System.Drawing.Size(0, 0);
			this.avRechFileRFSEmballage.IgnoreRef = "";
			this.avRechFileRFSEmballage.Location = new System.Drawing.Point(215, 255);
			this.avRechFileRFSEmballage.Name = "avRechFileRFSEmballage";
			this.avRechFileRFSEmballage.Size = new System.Drawing.Size(186, 21);
			this.avRechFileRFSEmballage.TabIndex = 19;
			this.avRechFileRFSEmballage.TableToUse = AvTextBox.AvRechFile.table.sous_famille;
			this.avRechFileRFSEmballage.ApresSelectionParBouton += new Templates.ManagingParent.SelectEventHandler(this.avRechFileRFSEmballage_ApresSelectionParBouton);
			this.avRechFileRFSEmballage.DataValidated += new System.EventHandler(this.avRechFileRFSEmballage_DataValidated);
			this.avRechFileRFSEmballage.AvValidated += new System.EventHandler(this.avRechFileRFSEmballage_AvValidated);
			// 
			// vLabel7
			// 
			this.vLabel7.AutoSize = true;
			this.vLabel7.Location = new System.Drawing.Point(4, 239);
			this.vLabel7.Name = "vLabel7";
			this.vLabel7.Size = new System.Drawing.Size(180, 13);
			this.vLabel7.TabIndex = 10;
			this.vLabel7.Text = "RFS de facturation des frais de port :";
			// 
			// avRechFileRFSPort
			// 
			this.avRechFileRFSPort.BackColor = System.Drawing.SystemColors.Control;
			this.avRechFileRFSPort.FormSize = new System.Drawing.Size(0, 0);
			this.avRechFileRFSPort.IgnoreRef = "";
			this.avRechFileRFSPort.Location = new System.Drawing.Point(7, 255);
			this.avRechFileRFSPort.Name = "avRechFileRFSPort";
			this.avRechFileRFSPort.Size = new System.Drawing.Size(191, 21);
			this.avRechFileRFSPort.TabIndex = 11;
			this.avRechFileRFSPort.TableToUse = AvTextBox.AvRechFile.table.sous_famille;
			this.avRechFileRFSPort.ApresSelectionParBouton += new Templates.ManagingParent.SelectEventHandler(this.avRechFileRFSPort_ApresSelectionParBouton);
			this.avRechFileRFSPort.DataValidated += new System.EventHandler(this.avRechFileRFSPort_DataValidated);
			this.avRechFileRFSPort.AvValidated += new System.EventHandler(this.avRechFileRFSPort_AvValidated);
			// 
			// vLabelAPIKey
			// 
			this.vLabelAPIKey.AutoSize = true;
			this.vLabelAPIKey.BackColor = System.Drawing.SystemColors.Control;
			this.vLabelAPIKey.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vLabelAPIKey.Location = new System.Drawing.Point(3, 55);
			this.vLabelAPIKey.Name = "vLabelAPIKey";
			this.vLabelAPIKey.Size = new System.Drawing.Size(42, 13);
			this.vLabelAPIKey.TabIndex = 2;
			this.vLabelAPIKey.Text = "Clé API";
			// 
			// vTextBoxAPIKey
			// 
			this.vTextBoxAPIKey.ForceColor = false;
			this.vTextBoxAPIKey.Location = new System.Drawing.Point(3, 72);
			this.vTextBoxAPIKey.Name = "vTextBoxAPIKey";
			this.vTextBoxAPIKey.Size = new System.Drawing.Size(330, 20);
			this.vTextBoxAPIKey.SupportTransparency = false;
			this.vTextBoxAPIKey.TabIndex = 3;
			this.vTextBoxAPIKey.TextInterieur = "";
			this.vTextBoxAPIKey.UseSystemPasswordChar = true;
			this.vTextBoxAPIKey.Validated += new System.EventHandler(this.vTextBoxAPIKey_Validated);
			// 
			// vLabel2
			// 
			this.vLabel2.AutoSize = true;
			this.vLabel2.BackColor = System.Drawing.SystemColors.Control;
			this.vLabel2.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vLabel2.Location = new System.Drawing.Point(212, 149);
			this.vLabel2.Name = "vLabel2";
			this.vLabel2.Size = new System.Drawing.Size(121, 13);
			this.vLabel2.TabIndex = 14;
			this.vLabel2.Text = "&Carte de fidélité à utiliser";
			// 
			// avRechFileTCarte
			// 
			this.avRechFileTCarte.BackColor = System.Drawing.SystemColors.Control;
			this.avRechFileTCarte.FormSize = new System.Drawing.Size(0, 0);
			this.avRechFileTCarte.IgnoreRef = "";
			this.avRechFileTCarte.Location = new System.Drawing.Point(215, 167);
			this.avRechFileTCarte.Name = "avRechFileTCarte";
			this.avRechFileTCarte.Size = new System.Drawing.Size(186, 21);
			this.avRechFileTCarte.TabIndex = 15;
			this.avRechFileTCarte.TableToUse = AvTextBox.AvRechFile.table.type_carte;
			// 
			// vLabelVendeur
			// 
			this.vLabelVendeur.AutoSize = true;
			this.vLabelVendeur.BackColor = System.Drawing.SystemColors.Control;
			this.vLabelVendeur.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vLabelVendeur.Location = new System.Drawing.Point(4, 149);
			this.vLabelVendeur.Name = "vLabelVendeur";
			this.vLabelVendeur.Size = new System.Drawing.Size(47, 13);
			this.vLabelVendeur.TabIndex = 6;
			this.vLabelVendeur.Text = "&Vendeur";
			// 
			// vTextBoxDomainName
			// 
			this.vTextBoxDomainName.ForceColor = false;
			this.vTextBoxDomainName.Location = new System.Drawing.Point(3, 28);
			this.vTextBoxDomainName.Name = "vTextBoxDomainName";
			this.vTextBoxDomainName.Size = new System.Drawing.Size(330, 20);
			this.vTextBoxDomainName.SupportTransparency = false;
			this.vTextBoxDomainName.TabIndex = 1;
			this.vTextBoxDomainName.TextInterieur = "";
			this.vTextBoxDomainName.Validated += new System.EventHandler(this.vTextBoxDomainName_Validated);
			// 
			// vLabelDomainName
			// 
			this.vLabelDomainName.AutoSize = true;
			this.vLabelDomainName.BackColor = System.Drawing.SystemColors.Control;
			this.vLabelDomainName.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vLabelDomainName.Location = new System.Drawing.Point(0, 9);
			this.vLabelDomainName.Name = "vLabelDomainName";
			this.vLabelDomainName.Size = new System.Drawing.Size(29, 13);
			this.vLabelDomainName.TabIndex = 0;
			this.vLabelDomainName.Text = "URL";
			// 
			// vLabelMagRef
			// 
			this.vLabelMagRef.AutoSize = true;
			this.vLabelMagRef.BackColor = System.Drawing.SystemColors.Control;
			this.vLabelMagRef.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vLabelMagRef.Location = new System.Drawing.Point(1, 104);
			this.vLabelMagRef.Name = "vLabelMagRef";
			this.vLabelMagRef.Size = new System.Drawing.Size(159, 13);
			this.vLabelMagRef.TabIndex = 4;
			this.vLabelMagRef.Text = "&Magasin de référence de stocks";
			// 
			// avRechFileVendeur
			// 
			this.avRechFileVendeur.BackColor = System.Drawing.SystemColors.Control;
			this.avRechFileVendeur.FormSize = new System.Drawing.Size(0, 0);
			this.avRechFileVendeur.IgnoreRef = "";
			this.avRechFileVendeur.Location = new System.Drawing.Point(4, 167);
			this.avRechFileVendeur.Name = "avRechFileVendeur";
			this.avRechFileVendeur.Size = new System.Drawing.Size(194, 21);
			this.avRechFileVendeur.TabIndex = 7;
			this.avRechFileVendeur.TableToUse = AvTextBox.AvRechFile.table.vendeur;
			// 
			// avRechFileMagRef
			// 
			this.avRechFileMagRef.BackColor = System.Drawing.SystemColors.Control;
			this.avRechFileMagRef.FormSize = new System.Drawing.Size(0, 0);
			this.avRechFileMagRef.IgnoreRef = "";
			this.avRechFileMagRef.Location = new System.Drawing.Point(4, 122);
			this.avRechFileMagRef.Name = "avRechFileMagRef";
			this.avRechFileMagRef.Size = new System.Drawing.Size(194, 21);
			this.avRechFileMagRef.TabIndex = 5;
			this.avRechFileMagRef.TableToUse = AvTextBox.AvRechFile.table.magasin;
			// 
			// vComboBoxPresentationStock
			// 
			this.vComboBoxPresentationStock.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.vComboBoxPresentationStock.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.vComboBoxPresentationStock.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.vComboBoxPresentationStock.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.vComboBoxPresentationStock.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.vComboBoxPresentationStock.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.vComboBoxPresentationStock.FormattingEnabled = true;
			this.vComboBoxPresentationStock.Items.AddRange(new object[] {
            "Tout le stock disponible",
            "Celui des magasins publiés",
            "Celui du magasin Internet seulement ",
            "Celui des magasins non publiés",
            "Ne pas gérer le stock sur Internet"});
			this.vComboBoxPresentationStock.Location = new System.Drawing.Point(215, 122);
			this.vComboBoxPresentationStock.Name = "vComboBoxPresentationStock";
			this.vComboBoxPresentationStock.Size = new System.Drawing.Size(186, 21);
			this.vComboBoxPresentationStock.TabIndex = 13;
			// 
			// vLabelMethod
			// 
			this.vLabelMethod.AutoSize = true;
			this.vLabelMethod.BackColor = System.Drawing.SystemColors.Control;
			this.vLabelMethod.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vLabelMethod.Location = new System.Drawing.Point(212, 104);
			this.vLabelMethod.Name = "vLabelMethod";
			this.vLabelMethod.Size = new System.Drawing.Size(169, 13);
			this.vLabelMethod.TabIndex = 12;
			this.vLabelMethod.Text = "Mét&hode de présentation du stock";
			// 
			// vTabPage2
			// 
			this.vTabPage2.Controls.Add(this.groupBox2);
			this.vTabPage2.Controls.Add(this.vLabel18);
			this.vTabPage2.Controls.Add(this.avComboBoxCategories);
			this.vTabPage2.Controls.Add(this.vTextBoxRefCodage);
			this.vTabPage2.Controls.Add(this.vLabel16);
			this.vTabPage2.Controls.Add(this.vLabel13);
			this.vTabPage2.Controls.Add(this.vGroupBox3);
			this.vTabPage2.Controls.Add(this.avComboBoxEnumMethodStock);
			this.vTabPage2.Controls.Add(this.vGroupBoxClassif);
			this.vTabPage2.Controls.Add(this.vCheckBoxHandleClassif);
			this.vTabPage2.Location = new System.Drawing.Point(4, 22);
			this.vTabPage2.Name = "vTabPage2";
			this.vTabPage2.Padding = new System.Windows.Forms.Padding(3);
			this.vTabPage2.Size = new System.Drawing.Size(415, 448);
			this.vTabPage2.TabIndex = 3;
			this.vTabPage2.Text = "Classification produit";
			this.vTabPage2.UseVisualStyleBackColor = true;
			// 
			// groupBox2
			// 
			this.groupBox2.BackColor = System.Drawing.SystemColors.Control;
			this.groupBox2.Controls.Add(this.comboBoxNiveau3);
			this.groupBox2.Controls.Add(this.comboBoxNiveau4);
			this.groupBox2.Controls.Add(this.comboBoxNiveau2);
			this.groupBox2.Controls.Add(this.comboBoxNiveau1);
			this.groupBox2.Controls.Add(this.labelNiveau4);
			this.groupBox2.Controls.Add(this.labelNiveau2);
			this.groupBox2.Controls.Add(this.labelNiveau3);
			this.groupBox2.Controls.Add(this.labelNiveau1);
			this.groupBox2.Controls.Add(this.vCheckBoxNivVirtuel);
			this.groupBox2.Location = new System.Drawing.Point(12, 292);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(397, 150);
			this.groupBox2.TabIndex = 9;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Déclinaisons";
			// 
			// comboBoxNiveau3
			// 
			this.comboBoxNiveau3.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.comboBoxNiveau3.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.comboBoxNiveau3.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.comboBoxNiveau3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxNiveau3.DropDownWidth = 118;
			this.comboBoxNiveau3.Enumeration = "sydaZo.PrestaShop.PrestaShopNiveauDetail";
			this.comboBoxNiveau3.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.comboBoxNiveau3.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.comboBoxNiveau3.FormattingEnabled = true;
			this.comboBoxNiveau3.Location = new System.Drawing.Point(18, 109);
			this.comboBoxNiveau3.Name = "comboBoxNiveau3";
			this.comboBoxNiveau3.Size = new System.Drawing.Size(164, 21);
			this.comboBoxNiveau3.TabIndex = 3;
			// 
			// comboBoxNiveau4
			// 
			this.comboBoxNiveau4.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.comboBoxNiveau4.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.comboBoxNiveau4.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.comboBoxNiveau4.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxNiveau4.DropDownWidth = 118;
			this.comboBoxNiveau4.Enumeration = "sydaZo.PrestaShop.PrestaShopNiveauDetail";
			this.comboBoxNiveau4.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.comboBoxNiveau4.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.comboBoxNiveau4.FormattingEnabled = true;
			this.comboBoxNiveau4.Location = new System.Drawing.Point(204, 109);
			this.comboBoxNiveau4.Name = "comboBoxNiveau4";
			this.comboBoxNiveau4.Size = new System.Drawing.Size(164, 21);
			this.comboBoxNiveau4.TabIndex = 4;
			// 
			// comboBoxNiveau2
			// 
			this.comboBoxNiveau2.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.comboBoxNiveau2.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.comboBoxNiveau2.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.comboBoxNiveau2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxNiveau2.DropDownWidth = 118;
			this.comboBoxNiveau2.Enumeration = "sydaZo.PrestaShop.PrestaShopNiveauDetail";
			this.comboBoxNiveau2.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.comboBoxNiveau2.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.comboBoxNiveau2.FormattingEnabled = true;
			this.comboBoxNiveau2.Location = new System.Drawing.Point(204, 56);
			this.comboBoxNiveau2.Name = "comboBoxNiveau2";
			this.comboBoxNiveau2.Size = new System.Drawing.Size(164, 21);
			this.comboBoxNiveau2.TabIndex = 2;
			// 
			// comboBoxNiveau1
			// 
			this.comboBoxNiveau1.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.comboBoxNiveau1.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.comboBoxNiveau1.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.comboBoxNiveau1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxNiveau1.DropDownWidth = 118;
			this.comboBoxNiveau1.Enumeration = "sydaZo.PrestaShop.PrestaShopNiveauDetail";
			this.comboBoxNiveau1.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.comboBoxNiveau1.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.comboBoxNiveau1.FormattingEnabled = true;
			this.comboBoxNiveau1.Location = new System.Drawing.Point(18, 56);
			this.comboBoxNiveau1.Name = "comboBoxNiveau1";
			this.comboBoxNiveau1.Size = new System.Drawing.Size(164, 21);
			this.comboBoxNiveau1.TabIndex = 1;
			// 
			// labelNiveau4
			// 
			this.labelNiveau4.AutoSize = true;
			this.labelNiveau4.Location = new System.Drawing.Point(205, 93);
			this.labelNiveau4.Name = "labelNiveau4";
			this.labelNiveau4.Size = new System.Drawing.Size(50, 13);
			this.labelNiveau4.TabIndex = 8;
			this.labelNiveau4.Text = "Niveau 4";
			// 
			// labelNiveau2
			// 
			this.labelNiveau2.AutoSize = true;
			this.labelNiveau2.Location = new System.Drawing.Point(201, 40);
			this.labelNiveau2.Name = "labelNiveau2";
			this.labelNiveau2.Size = new System.Drawing.Size(50, 13);
			this.labelNiveau2.TabIndex = 4;
			this.labelNiveau2.Text = "Niveau 2";
			// 
			// labelNiveau3
			// 
			this.labelNiveau3.AutoSize = true;
			this.labelNiveau3.Location = new System.Drawing.Point(15, 93);
			this.labelNiveau3.Name = "labelNiveau3";
			this.labelNiveau3.Size = new System.Drawing.Size(50, 13);
			this.labelNiveau3.TabIndex = 6;
			this.labelNiveau3.Text = "Niveau 3";
			// 
			// labelNiveau1
			// 
			this.labelNiveau1.AutoSize = true;
			this.labelNiveau1.Location = new System.Drawing.Point(15, 40);
			this.labelNiveau1.Name = "labelNiveau1";
			this.labelNiveau1.Size = new System.Drawing.Size(50, 13);
			this.labelNiveau1.TabIndex = 2;
			this.labelNiveau1.Text = "Niveau 1";
			// 
			// vCheckBoxNivVirtuel
			// 
			this.vCheckBoxNivVirtuel.AutoSize = true;
			this.vCheckBoxNivVirtuel.ImageFromIconPack = null;
			this.vCheckBoxNivVirtuel.Location = new System.Drawing.Point(14, 19);
			this.vCheckBoxNivVirtuel.Name = "vCheckBoxNivVirtuel";
			this.vCheckBoxNivVirtuel.Size = new System.Drawing.Size(241, 17);
			this.vCheckBoxNivVirtuel.TabIndex = 0;
			this.vCheckBoxNivVirtuel.Text = "Jumeler les niveaux en un attribut PrestaShop";
			this.vCheckBoxNivVirtuel.UseVisualStyleBackColor = true;
			// 
			// vLabel18
			// 
			this.vLabel18.AutoSize = true;
			this.vLabel18.Location = new System.Drawing.Point(217, 15);
			this.vLabel18.Name = "vLabel18";
			this.vLabel18.Size = new System.Drawing.Size(147, 13);
			this.vLabel18.TabIndex = 2;
			this.vLabel18.Text = "Catégorie parente/principale :";
			// 
			// avComboBoxCategories
			// 
			this.avComboBoxCategories.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.avComboBoxCategories.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.avComboBoxCategories.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.avComboBoxCategories.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.avComboBoxCategories.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxCategories.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxCategories.FormattingEnabled = true;
			this.avComboBoxCategories.Location = new System.Drawing.Point(220, 31);
			this.avComboBoxCategories.Name = "avComboBoxCategories";
			this.avComboBoxCategories.Size = new System.Drawing.Size(189, 21);
			this.avComboBoxCategories.TabIndex = 3;
			this.avComboBoxCategories.Values = null;
			// 
			// vTextBoxRefCodage
			// 
			this.vTextBoxRefCodage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.vTextBoxRefCodage.ForceColor = false;
			this.vTextBoxRefCodage.Location = new System.Drawing.Point(24, 260);
			this.vTextBoxRefCodage.Name = "vTextBoxRefCodage";
			this.vTextBoxRefCodage.Size = new System.Drawing.Size(385, 20);
			this.vTextBoxRefCodage.SupportTransparency = false;
			this.vTextBoxRefCodage.TabIndex = 8;
			this.vTextBoxRefCodage.TextInterieur = "";
			// 
			// vLabel16
			// 
			this.vLabel16.AutoSize = true;
			this.vLabel16.Location = new System.Drawing.Point(3, 243);
			this.vLabel16.Name = "vLabel16";
			this.vLabel16.Size = new System.Drawing.Size(263, 13);
			this.vLabel16.TabIndex = 7;
			this.vLabel16.Text = "Méthode de construction de la référence PrestaShop :";
			// 
			// vLabel13
			// 
			this.vLabel13.AutoSize = true;
			this.vLabel13.Location = new System.Drawing.Point(6, 15);
			this.vLabel13.Name = "vLabel13";
			this.vLabel13.Size = new System.Drawing.Size(118, 13);
			this.vLabel13.TabIndex = 0;
			this.vLabel13.Text = "Méthode de publication";
			// 
			// vGroupBox3
			// 
			this.vGroupBox3.BackColor = System.Drawing.SystemColors.Control;
			this.vGroupBox3.Controls.Add(this.vExplainationsMethod);
			this.vGroupBox3.Location = new System.Drawing.Point(9, 58);
			this.vGroupBox3.Name = "vGroupBox3";
			this.vGroupBox3.Size = new System.Drawing.Size(400, 75);
			this.vGroupBox3.TabIndex = 4;
			this.vGroupBox3.TabStop = false;
			this.vGroupBox3.Text = "Explication du mode de fonctionnement";
			// 
			// vExplainationsMethod
			// 
			this.vExplainationsMethod.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.vExplainationsMethod.BackColor = System.Drawing.SystemColors.Control;
			this.vExplainationsMethod.ColorFix = true;
			this.vExplainationsMethod.ForeColor = System.Drawing.SystemColors.Highlight;
			this.vExplainationsMethod.Image = null;
			this.vExplainationsMethod.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.vExplainationsMethod.Location = new System.Drawing.Point(6, 16);
			this.vExplainationsMethod.Name = "vExplainationsMethod";
			this.vExplainationsMethod.Size = new System.Drawing.Size(388, 56);
			this.vExplainationsMethod.TabIndex = 0;
			this.vExplainationsMethod.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// avComboBoxEnumMethodStock
			// 
			this.avComboBoxEnumMethodStock.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.avComboBoxEnumMethodStock.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.avComboBoxEnumMethodStock.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.avComboBoxEnumMethodStock.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.avComboBoxEnumMethodStock.DropDownWidth = 129;
			this.avComboBoxEnumMethodStock.Enumeration = "sydaZo.PrestaShop.PrestaShopCatalogMethod";
			this.avComboBoxEnumMethodStock.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxEnumMethodStock.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxEnumMethodStock.FormattingEnabled = true;
			this.avComboBoxEnumMethodStock.Location = new System.Drawing.Point(9, 31);
			this.avComboBoxEnumMethodStock.Name = "avComboBoxEnumMethodStock";
			this.avComboBoxEnumMethodStock.Size = new System.Drawing.Size(185, 21);
			this.avComboBoxEnumMethodStock.TabIndex = 1;
			this.avComboBoxEnumMethodStock.SelectedIndexChanged += new System.EventHandler(this.avComboBoxEnumMethodStock_SelectedIndexChanged);
			// 
			// vGroupBoxClassif
			// 
			this.vGroupBoxClassif.BackColor = System.Drawing.SystemColors.Control;
			this.vGroupBoxClassif.Controls.Add(this.vCheckBoxBindFamille);
			this.vGroupBoxClassif.Controls.Add(this.vCheckBoxBindRayon);
			this.vGroupBoxClassif.Controls.Add(this.vNumericUpDownCat);
			this.vGroupBoxClassif.Controls.Add(this.vLabel12);
			this.vGroupBoxClassif.Controls.Add(this.vRadioButton2);
			this.vGroupBoxClassif.Controls.Add(this.vRadioButton1);
			this.vGroupBoxClassif.Location = new System.Drawing.Point(30, 162);
			this.vGroupBoxClassif.Name = "vGroupBoxClassif";
			this.vGroupBoxClassif.Size = new System.Drawing.Size(379, 73);
			this.vGroupBoxClassif.TabIndex = 6;
			this.vGroupBoxClassif.TabStop = false;
			this.vGroupBoxClassif.Text = "Méthode";
			// 
			// vCheckBoxBindFamille
			// 
			this.vCheckBoxBindFamille.AutoSize = true;
			this.vCheckBoxBindFamille.ImageFromIconPack = null;
			this.vCheckBoxBindFamille.Location = new System.Drawing.Point(118, 50);
			this.vCheckBoxBindFamille.Name = "vCheckBoxBindFamille";
			this.vCheckBoxBindFamille.Size = new System.Drawing.Size(109, 17);
			this.vCheckBoxBindFamille.TabIndex = 5;
			this.vCheckBoxBindFamille.Text = "Associer la famille";
			this.vCheckBoxBindFamille.UseVisualStyleBackColor = true;
			// 
			// vCheckBoxBindRayon
			// 
			this.vCheckBoxBindRayon.AutoSize = true;
			this.vCheckBoxBindRayon.ImageFromIconPack = null;
			this.vCheckBoxBindRayon.Location = new System.Drawing.Point(6, 50);
			this.vCheckBoxBindRayon.Name = "vCheckBoxBindRayon";
			this.vCheckBoxBindRayon.Size = new System.Drawing.Size(106, 17);
			this.vCheckBoxBindRayon.TabIndex = 4;
			this.vCheckBoxBindRayon.Text = "Associer le rayon";
			this.vCheckBoxBindRayon.UseVisualStyleBackColor = true;
			// 
			// vNumericUpDownCat
			// 
			this.vNumericUpDownCat.BackColor = System.Drawing.SystemColors.Window;
			this.vNumericUpDownCat.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vNumericUpDownCat.Location = new System.Drawing.Point(327, 19);
			this.vNumericUpDownCat.Maximum = new decimal(new int[] {
            4,
            0,
            0,
            0});
			this.vNumericUpDownCat.Name = "vNumericUpDownCat";
			this.vNumericUpDownCat.Size = new System.Drawing.Size(46, 21);
			this.vNumericUpDownCat.TabIndex = 3;
			// 
			// vLabel12
			// 
			this.vLabel12.AutoSize = true;
			this.vLabel12.Location = new System.Drawing.Point(263, 23);
			this.vLabel12.Name = "vLabel12";
			this.vLabel12.Size = new System.Drawing.Size(58, 13);
			this.vLabel12.TabIndex = 2;
			this.vLabel12.Text = "Catégorie :";
			// 
			// vRadioButton2
			// 
			this.vRadioButton2.AutoSize = true;
			this.vRadioButton2.Location = new System.Drawing.Point(142, 19);
			this.vRadioButton2.Name = "vRadioButton2";
			this.vRadioButton2.Size = new System.Drawing.Size(93, 17);
			this.vRadioButton2.TabIndex = 1;
			this.vRadioButton2.Text = "Par catégories";
			this.vRadioButton2.UseVisualStyleBackColor = true;
			this.vRadioButton2.CheckedChanged += new System.EventHandler(this.vRadioButton2_CheckedChanged);
			// 
			// vRadioButton1
			// 
			this.vRadioButton1.AutoSize = true;
			this.vRadioButton1.Checked = true;
			this.vRadioButton1.Location = new System.Drawing.Point(6, 19);
			this.vRadioButton1.Name = "vRadioButton1";
			this.vRadioButton1.Size = new System.Drawing.Size(124, 17);
			this.vRadioButton1.TabIndex = 0;
			this.vRadioButton1.TabStop = true;
			this.vRadioButton1.Text = "Par rayonnage (RFS)";
			this.vRadioButton1.UseVisualStyleBackColor = true;
			this.vRadioButton1.CheckedChanged += new System.EventHandler(this.vRadioButton1_CheckedChanged);
			// 
			// vCheckBoxHandleClassif
			// 
			this.vCheckBoxHandleClassif.AutoSize = true;
			this.vCheckBoxHandleClassif.ImageFromIconPack = null;
			this.vCheckBoxHandleClassif.Location = new System.Drawing.Point(9, 139);
			this.vCheckBoxHandleClassif.Name = "vCheckBoxHandleClassif";
			this.vCheckBoxHandleClassif.Size = new System.Drawing.Size(254, 17);
			this.vCheckBoxHandleClassif.TabIndex = 5;
			this.vCheckBoxHandleClassif.Text = "Gérer la classification des produits depuis Polaris";
			this.vCheckBoxHandleClassif.UseVisualStyleBackColor = false;
			this.vCheckBoxHandleClassif.CheckedChanged += new System.EventHandler(this.vCheckBoxHandleClassif_CheckedChanged);
			// 
			// vTabPage3
			// 
			this.vTabPage3.Controls.Add(this.vTextBoxGroupClient);
			this.vTabPage3.Controls.Add(this.vLabel19);
			this.vTabPage3.Controls.Add(this.groupBox1);
			this.vTabPage3.Controls.Add(this.vLabel17);
			this.vTabPage3.Controls.Add(this.avComboBoxMapToImportState);
			this.vTabPage3.Controls.Add(this.vTextBoxShopID);
			this.vTabPage3.Controls.Add(this.vGroupBox1);
			this.vTabPage3.Controls.Add(this.vLabel10);
			this.vTabPage3.Controls.Add(this.vLabel1);
			this.vTabPage3.Controls.Add(this.vLabel6);
			this.vTabPage3.Controls.Add(this.avComboBoxMapLang);
			this.vTabPage3.Controls.Add(this.vLabel5);
			this.vTabPage3.Controls.Add(this.avComboBoxMapCurrency);
			this.vTabPage3.Controls.Add(this.vLabel4);
			this.vTabPage3.Controls.Add(this.avComboBoxMapSMR);
			this.vTabPage3.Controls.Add(this.avComboBoxMapImportState);
			this.vTabPage3.Location = new System.Drawing.Point(4, 22);
			this.vTabPage3.Name = "vTabPage3";
			this.vTabPage3.Size = new System.Drawing.Size(415, 448);
			this.vTabPage3.TabIndex = 2;
			this.vTabPage3.Text = "Comportements";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.vCheckBoxPhotoProduit);
			this.groupBox1.Controls.Add(this.vLabel11);
			this.groupBox1.Controls.Add(this.vCheckBoxHandleDim);
			this.groupBox1.Controls.Add(this.vCheckBoxHandleLib);
			this.groupBox1.Controls.Add(this.vCheckBoxHandleURL);
			this.groupBox1.Controls.Add(this.vCheckBoxHandleTags);
			this.groupBox1.Controls.Add(this.vCheckBoxHandleDesc);
			this.groupBox1.Location = new System.Drawing.Point(8, 170);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(399, 112);
			this.groupBox1.TabIndex = 13;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Champs gérés";
			// 
			// vCheckBoxPhotoProduit
			// 
			this.vCheckBoxPhotoProduit.AutoSize = true;
			this.vCheckBoxPhotoProduit.ImageFromIconPack = null;
			this.vCheckBoxPhotoProduit.Location = new System.Drawing.Point(225, 67);
			this.vCheckBoxPhotoProduit.Name = "vCheckBoxPhotoProduit";
			this.vCheckBoxPhotoProduit.Size = new System.Drawing.Size(59, 17);
			this.vCheckBoxPhotoProduit.TabIndex = 11;
			this.vCheckBoxPhotoProduit.Text = "Photos";
			this.vCheckBoxPhotoProduit.UseVisualStyleBackColor = false;
			// 
			// vLabel11
			// 
			this.vLabel11.BackColor = System.Drawing.SystemColors.Control;
			this.vLabel11.ColorFix = true;
			this.vLabel11.ForeColor = System.Drawing.SystemColors.Highlight;
			this.vLabel11.Image = null;
			this.vLabel11.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.vLabel11.Location = new System.Drawing.Point(6, 16);
			this.vLabel11.Name = "vLabel11";
			this.vLabel11.Size = new System.Drawing.Size(387, 48);
			this.vLabel11.TabIndex = 7;
			this.vLabel11.Text = resources.GetString("vLabel11.Text");
			this.vLabel11.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// vCheckBoxHandleDim
			// 
			this.vCheckBoxHandleDim.AutoSize = true;
			this.vCheckBoxHandleDim.ImageFromIconPack = null;
			this.vCheckBoxHandleDim.Location = new System.Drawing.Point(118, 90);
			this.vCheckBoxHandleDim.Name = "vCheckBoxHandleDim";
			this.vCheckBoxHandleDim.Size = new System.Drawing.Size(80, 17);
			this.vCheckBoxHandleDim.TabIndex = 1;
			this.vCheckBoxHandleDim.Text = "Dimensions";
			this.vCheckBoxHandleDim.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxHandleLib
			// 
			this.vCheckBoxHandleLib.AutoSize = true;
			this.vCheckBoxHandleLib.ImageFromIconPack = null;
			this.vCheckBoxHandleLib.Location = new System.Drawing.Point(6, 67);
			this.vCheckBoxHandleLib.Name = "vCheckBoxHandleLib";
			this.vCheckBoxHandleLib.Size = new System.Drawing.Size(61, 17);
			this.vCheckBoxHandleLib.TabIndex = 4;
			this.vCheckBoxHandleLib.Text = "Libellés";
			this.vCheckBoxHandleLib.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxHandleURL
			// 
			this.vCheckBoxHandleURL.AutoSize = true;
			this.vCheckBoxHandleURL.ImageFromIconPack = null;
			this.vCheckBoxHandleURL.Location = new System.Drawing.Point(6, 90);
			this.vCheckBoxHandleURL.Name = "vCheckBoxHandleURL";
			this.vCheckBoxHandleURL.Size = new System.Drawing.Size(106, 17);
			this.vCheckBoxHandleURL.TabIndex = 5;
			this.vCheckBoxHandleURL.Text = "URL intelligentes";
			this.vCheckBoxHandleURL.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxHandleTags
			// 
			this.vCheckBoxHandleTags.AutoSize = true;
			this.vCheckBoxHandleTags.ImageFromIconPack = null;
			this.vCheckBoxHandleTags.Location = new System.Drawing.Point(306, 67);
			this.vCheckBoxHandleTags.Name = "vCheckBoxHandleTags";
			this.vCheckBoxHandleTags.Size = new System.Drawing.Size(71, 17);
			this.vCheckBoxHandleTags.TabIndex = 2;
			this.vCheckBoxHandleTags.Text = "Mots-clés";
			this.vCheckBoxHandleTags.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxHandleDesc
			// 
			this.vCheckBoxHandleDesc.AutoSize = true;
			this.vCheckBoxHandleDesc.ImageFromIconPack = null;
			this.vCheckBoxHandleDesc.Location = new System.Drawing.Point(118, 67);
			this.vCheckBoxHandleDesc.Name = "vCheckBoxHandleDesc";
			this.vCheckBoxHandleDesc.Size = new System.Drawing.Size(79, 17);
			this.vCheckBoxHandleDesc.TabIndex = 3;
			this.vCheckBoxHandleDesc.Text = "Description";
			this.vCheckBoxHandleDesc.UseVisualStyleBackColor = false;
			// 
			// vLabel17
			// 
			this.vLabel17.AutoSize = true;
			this.vLabel17.Location = new System.Drawing.Point(5, 87);
			this.vLabel17.Name = "vLabel17";
			this.vLabel17.Size = new System.Drawing.Size(297, 13);
			this.vLabel17.TabIndex = 8;
			this.vLabel17.Text = "Importer les ventes qui ont le statut suivant sous PrestaShop :";
			// 
			// avComboBoxMapToImportState
			// 
			this.avComboBoxMapToImportState.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.avComboBoxMapToImportState.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.avComboBoxMapToImportState.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.avComboBoxMapToImportState.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.avComboBoxMapToImportState.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapToImportState.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapToImportState.FormattingEnabled = true;
			this.avComboBoxMapToImportState.Location = new System.Drawing.Point(8, 103);
			this.avComboBoxMapToImportState.Name = "avComboBoxMapToImportState";
			this.avComboBoxMapToImportState.Size = new System.Drawing.Size(399, 21);
			this.avComboBoxMapToImportState.TabIndex = 9;
			this.avComboBoxMapToImportState.Values = null;
			// 
			// vTextBoxShopID
			// 
			this.vTextBoxShopID.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.vTextBoxShopID.ForceColor = false;
			this.vTextBoxShopID.Location = new System.Drawing.Point(8, 24);
			this.vTextBoxShopID.Name = "vTextBoxShopID";
			this.vTextBoxShopID.Size = new System.Drawing.Size(68, 20);
			this.vTextBoxShopID.SupportTransparency = false;
			this.vTextBoxShopID.TabIndex = 1;
			this.vTextBoxShopID.TextInterieur = "";
			// 
			// vGroupBox1
			// 
			this.vGroupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.vGroupBox1.BackColor = System.Drawing.SystemColors.Control;
			this.vGroupBox1.Controls.Add(this.vCheckBoxDoNotSyncStock);
			this.vGroupBox1.Controls.Add(this.vCheckBoxExportInfo);
			this.vGroupBox1.Controls.Add(this.vCheckBoxDoNotSyncPrice);
			this.vGroupBox1.Controls.Add(this.vCheckBoxUseGENCODE);
			this.vGroupBox1.Controls.Add(this.vCheckBoxSoldesEtPromos);
			this.vGroupBox1.Controls.Add(this.vExplainations2);
			this.vGroupBox1.Controls.Add(this.vCheckBoxAutoStock);
			this.vGroupBox1.Controls.Add(this.vCheckBoxAutoActive);
			this.vGroupBox1.Controls.Add(this.vCheckBoxNoSales);
			this.vGroupBox1.Controls.Add(this.vCheckBoxSyncPA);
			this.vGroupBox1.Location = new System.Drawing.Point(8, 288);
			this.vGroupBox1.Name = "vGroupBox1";
			this.vGroupBox1.Size = new System.Drawing.Size(399, 157);
			this.vGroupBox1.TabIndex = 12;
			this.vGroupBox1.TabStop = false;
			this.vGroupBox1.Text = "Options";
			// 
			// vCheckBoxDoNotSyncStock
			// 
			this.vCheckBoxDoNotSyncStock.AutoSize = true;
			this.vCheckBoxDoNotSyncStock.ImageFromIconPack = null;
			this.vCheckBoxDoNotSyncStock.Location = new System.Drawing.Point(6, 134);
			this.vCheckBoxDoNotSyncStock.Name = "vCheckBoxDoNotSyncStock";
			this.vCheckBoxDoNotSyncStock.Size = new System.Drawing.Size(162, 17);
			this.vCheckBoxDoNotSyncStock.TabIndex = 30;
			this.vCheckBoxDoNotSyncStock.Text = "Ne pas synchroniser le stock";
			this.vToolTip.SetToolTip(this.vCheckBoxDoNotSyncStock, "Lors des exportations, laissez PrestaShop gérer le stock des produits");
			this.vCheckBoxDoNotSyncStock.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxExportInfo
			// 
			this.vCheckBoxExportInfo.AutoSize = true;
			this.vCheckBoxExportInfo.ImageFromIconPack = null;
			this.vCheckBoxExportInfo.Location = new System.Drawing.Point(247, 111);
			this.vCheckBoxExportInfo.Name = "vCheckBoxExportInfo";
			this.vCheckBoxExportInfo.Size = new System.Drawing.Size(130, 17);
			this.vCheckBoxExportInfo.TabIndex = 29;
			this.vCheckBoxExportInfo.Text = "Informations étendues";
			this.vToolTip.SetToolTip(this.vCheckBoxExportInfo, "Cocher cette case demande au pont d'exporter des informations supplémentaires (saison, collection, rfs) dans des catégories cachées par défaut aux internautes.");
			this.vCheckBoxExportInfo.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxDoNotSyncPrice
			// 
			this.vCheckBoxDoNotSyncPrice.AutoSize = true;
			this.vCheckBoxDoNotSyncPrice.ImageFromIconPack = null;
			this.vCheckBoxDoNotSyncPrice.Location = new System.Drawing.Point(6, 111);
			this.vCheckBoxDoNotSyncPrice.Name = "vCheckBoxDoNotSyncPrice";
			this.vCheckBoxDoNotSyncPrice.Size = new System.Drawing.Size(202, 17);
			this.vCheckBoxDoNotSyncPrice.TabIndex = 13;
			this.vCheckBoxDoNotSyncPrice.Text = "Ne pas synchroniser les prix de vente";
			this.vToolTip.SetToolTip(this.vCheckBoxDoNotSyncPrice, "Lors des exportations, laissez PrestaShop gérer le prix.");
			this.vCheckBoxDoNotSyncPrice.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxUseGENCODE
			// 
			this.vCheckBoxUseGENCODE.AutoSize = true;
			this.vCheckBoxUseGENCODE.ImageFromIconPack = null;
			this.vCheckBoxUseGENCODE.Location = new System.Drawing.Point(6, 88);
			this.vCheckBoxUseGENCODE.Name = "vCheckBoxUseGENCODE";
			this.vCheckBoxUseGENCODE.Size = new System.Drawing.Size(228, 17);
			this.vCheckBoxUseGENCODE.TabIndex = 12;
			this.vCheckBoxUseGENCODE.Text = "Utiliser le GENCOD pour la synchronisation";
			this.vToolTip.SetToolTip(this.vCheckBoxUseGENCODE, "Lors de l'exportation des prix, si le produit n'est pas trouvé sur le site PrestaShop en utilisant le code barre Polaris, essayer de tenter la recherche avec le GENCOD");
			this.vCheckBoxUseGENCODE.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxSoldesEtPromos
			// 
			this.vCheckBoxSoldesEtPromos.AutoSize = true;
			this.vCheckBoxSoldesEtPromos.ImageFromIconPack = null;
			this.vCheckBoxSoldesEtPromos.Location = new System.Drawing.Point(186, 65);
			this.vCheckBoxSoldesEtPromos.Name = "vCheckBoxSoldesEtPromos";
			this.vCheckBoxSoldesEtPromos.Size = new System.Drawing.Size(180, 17);
			this.vCheckBoxSoldesEtPromos.TabIndex = 11;
			this.vCheckBoxSoldesEtPromos.Text = "Exporter les soldes et promotions";
			this.vCheckBoxSoldesEtPromos.UseVisualStyleBackColor = false;
			// 
			// vExplainations2
			// 
			this.vExplainations2.BackColor = System.Drawing.SystemColors.Control;
			this.vExplainations2.ColorFix = true;
			this.vExplainations2.ForeColor = System.Drawing.SystemColors.Highlight;
			this.vExplainations2.Image = null;
			this.vExplainations2.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.vExplainations2.Location = new System.Drawing.Point(203, 240);
			this.vExplainations2.Name = "vExplainations2";
			this.vExplainations2.Size = new System.Drawing.Size(127, 17);
			this.vExplainations2.TabIndex = 10;
			this.vExplainations2.Text = "!! Déconseillé !!";
			this.vExplainations2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// vCheckBoxAutoStock
			// 
			this.vCheckBoxAutoStock.AutoSize = true;
			this.vCheckBoxAutoStock.ImageFromIconPack = null;
			this.vCheckBoxAutoStock.Location = new System.Drawing.Point(186, 42);
			this.vCheckBoxAutoStock.Name = "vCheckBoxAutoStock";
			this.vCheckBoxAutoStock.Size = new System.Drawing.Size(191, 17);
			this.vCheckBoxAutoStock.TabIndex = 9;
			this.vCheckBoxAutoStock.Text = "Activation automatique selon stock";
			this.vToolTip.SetToolTip(this.vCheckBoxAutoStock, "Active ou désactive automatique les produits en fonction de leur stock");
			this.vCheckBoxAutoStock.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxAutoActive
			// 
			this.vCheckBoxAutoActive.AutoSize = true;
			this.vCheckBoxAutoActive.ImageFromIconPack = null;
			this.vCheckBoxAutoActive.Location = new System.Drawing.Point(6, 42);
			this.vCheckBoxAutoActive.Name = "vCheckBoxAutoActive";
			this.vCheckBoxAutoActive.Size = new System.Drawing.Size(151, 17);
			this.vCheckBoxAutoActive.TabIndex = 8;
			this.vCheckBoxAutoActive.Text = "Activer les produits publiés";
			this.vCheckBoxAutoActive.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxNoSales
			// 
			this.vCheckBoxNoSales.AutoSize = true;
			this.vCheckBoxNoSales.ImageFromIconPack = null;
			this.vCheckBoxNoSales.Location = new System.Drawing.Point(6, 19);
			this.vCheckBoxNoSales.Name = "vCheckBoxNoSales";
			this.vCheckBoxNoSales.Size = new System.Drawing.Size(259, 17);
			this.vCheckBoxNoSales.TabIndex = 0;
			this.vCheckBoxNoSales.Text = "Ne pas vendre sur PrestaShop (catalogue simple)";
			this.vCheckBoxNoSales.UseVisualStyleBackColor = false;
			// 
			// vCheckBoxSyncPA
			// 
			this.vCheckBoxSyncPA.AutoSize = true;
			this.vCheckBoxSyncPA.ImageFromIconPack = null;
			this.vCheckBoxSyncPA.Location = new System.Drawing.Point(6, 65);
			this.vCheckBoxSyncPA.Name = "vCheckBoxSyncPA";
			this.vCheckBoxSyncPA.Size = new System.Drawing.Size(113, 17);
			this.vCheckBoxSyncPA.TabIndex = 6;
			this.vCheckBoxSyncPA.Text = "Exporter les PAHT";
			this.vCheckBoxSyncPA.UseVisualStyleBackColor = false;
			// 
			// vLabel10
			// 
			this.vLabel10.AutoSize = true;
			this.vLabel10.Location = new System.Drawing.Point(5, 7);
			this.vLabel10.Name = "vLabel10";
			this.vLabel10.Size = new System.Drawing.Size(52, 13);
			this.vLabel10.TabIndex = 0;
			this.vLabel10.Text = "Shop ID :";
			// 
			// vLabel1
			// 
			this.vLabel1.AutoSize = true;
			this.vLabel1.Location = new System.Drawing.Point(79, 7);
			this.vLabel1.Name = "vLabel1";
			this.vLabel1.Size = new System.Drawing.Size(49, 13);
			this.vLabel1.TabIndex = 2;
			this.vLabel1.Text = "Langue :";
			// 
			// vLabel6
			// 
			this.vLabel6.AutoSize = true;
			this.vLabel6.Location = new System.Drawing.Point(5, 127);
			this.vLabel6.Name = "vLabel6";
			this.vLabel6.Size = new System.Drawing.Size(301, 13);
			this.vLabel6.TabIndex = 10;
			this.vLabel6.Text = "Après importation des ventes, placer la commande dans l'état :";
			// 
			// avComboBoxMapLang
			// 
			this.avComboBoxMapLang.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.avComboBoxMapLang.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.avComboBoxMapLang.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.avComboBoxMapLang.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.avComboBoxMapLang.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapLang.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapLang.FormattingEnabled = true;
			this.avComboBoxMapLang.Location = new System.Drawing.Point(82, 23);
			this.avComboBoxMapLang.Name = "avComboBoxMapLang";
			this.avComboBoxMapLang.Size = new System.Drawing.Size(94, 21);
			this.avComboBoxMapLang.TabIndex = 3;
			this.avComboBoxMapLang.Values = null;
			// 
			// vLabel5
			// 
			this.vLabel5.AutoSize = true;
			this.vLabel5.Location = new System.Drawing.Point(5, 47);
			this.vLabel5.Name = "vLabel5";
			this.vLabel5.Size = new System.Drawing.Size(227, 13);
			this.vLabel5.TabIndex = 6;
			this.vLabel5.Text = "Raison des ajustements de stock PrestaShop :";
			// 
			// avComboBoxMapCurrency
			// 
			this.avComboBoxMapCurrency.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.avComboBoxMapCurrency.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.avComboBoxMapCurrency.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.avComboBoxMapCurrency.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.avComboBoxMapCurrency.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapCurrency.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapCurrency.FormattingEnabled = true;
			this.avComboBoxMapCurrency.Location = new System.Drawing.Point(182, 23);
			this.avComboBoxMapCurrency.Name = "avComboBoxMapCurrency";
			this.avComboBoxMapCurrency.Size = new System.Drawing.Size(110, 21);
			this.avComboBoxMapCurrency.TabIndex = 5;
			this.avComboBoxMapCurrency.Values = null;
			// 
			// vLabel4
			// 
			this.vLabel4.AutoSize = true;
			this.vLabel4.Location = new System.Drawing.Point(179, 7);
			this.vLabel4.Name = "vLabel4";
			this.vLabel4.Size = new System.Drawing.Size(82, 13);
			this.vLabel4.TabIndex = 4;
			this.vLabel4.Text = "Monnaie du site";
			// 
			// avComboBoxMapSMR
			// 
			this.avComboBoxMapSMR.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.avComboBoxMapSMR.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.avComboBoxMapSMR.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.avComboBoxMapSMR.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.avComboBoxMapSMR.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapSMR.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapSMR.FormattingEnabled = true;
			this.avComboBoxMapSMR.Location = new System.Drawing.Point(8, 63);
			this.avComboBoxMapSMR.Name = "avComboBoxMapSMR";
			this.avComboBoxMapSMR.Size = new System.Drawing.Size(397, 21);
			this.avComboBoxMapSMR.TabIndex = 7;
			this.avComboBoxMapSMR.Values = null;
			// 
			// avComboBoxMapImportState
			// 
			this.avComboBoxMapImportState.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.avComboBoxMapImportState.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.avComboBoxMapImportState.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
			this.avComboBoxMapImportState.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.avComboBoxMapImportState.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapImportState.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.avComboBoxMapImportState.FormattingEnabled = true;
			this.avComboBoxMapImportState.Location = new System.Drawing.Point(8, 143);
			this.avComboBoxMapImportState.Name = "avComboBoxMapImportState";
			this.avComboBoxMapImportState.Size = new System.Drawing.Size(397, 21);
			this.avComboBoxMapImportState.TabIndex = 11;
			this.avComboBoxMapImportState.Values = null;
			// 
			// vTabPage4
			// 
			this.vTabPage4.Controls.Add(this.blistViewRegls);
			this.vTabPage4.Controls.Add(this.vLabel15);
			this.vTabPage4.Controls.Add(this.blistViewTVA);
			this.vTabPage4.Controls.Add(this.vExplainations1);
			this.vTabPage4.Controls.Add(this.vLabel14);
			this.vTabPage4.Location = new System.Drawing.Point(4, 22);
			this.vTabPage4.Name = "vTabPage4";
			this.vTabPage4.Padding = new System.Windows.Forms.Padding(3);
			this.vTabPage4.Size = new System.Drawing.Size(415, 448);
			this.vTabPage4.TabIndex = 4;
			this.vTabPage4.Text = "Règlements & Taxes";
			this.vTabPage4.UseVisualStyleBackColor = true;
			// 
			// blistViewRegls
			// 
			this.blistViewRegls.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.blistViewRegls.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.blistViewRegls.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.blistViewRegls.ColorDisable = System.Drawing.SystemColors.GrayText;
			this.blistViewRegls.ColorFondTotal = System.Drawing.SystemColors.Window;
			this.blistViewRegls.ColorGrille = System.Drawing.Color.LightGray;
			this.blistViewRegls.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(238)))), ((int)(((byte)(249)))));
			this.blistViewRegls.ColorSelectContour = System.Drawing.SystemColors.Highlight;
			this.blistViewRegls.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(208)))), ((int)(((byte)(246)))));
			this.blistViewRegls.ColorTotal = System.Drawing.SystemColors.WindowText;
			this.blistViewRegls.Columns.AddRange(new Listes.BColumnHeader[] {
            this.bColumnHeader3,
            this.bColumnHeader4});
			this.blistViewRegls.FenetrePop = false;
			this.blistViewRegls.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.blistViewRegls.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.blistViewRegls.HeaderCliquable = false;
			this.blistViewRegls.Location = new System.Drawing.Point(21, 64);
			this.blistViewRegls.MenuSauve = false;
			this.blistViewRegls.Metro = false;
			this.blistViewRegls.Name = "blistViewRegls";
			this.blistViewRegls.SaisieBox = true;
			this.blistViewRegls.SauveBrowseList = false;
			this.blistViewRegls.SauveColList = false;
			this.blistViewRegls.Size = new System.Drawing.Size(385, 268);
			this.blistViewRegls.TabIndex = 2;
			this.blistViewRegls.TailleHeader = 20;
			this.blistViewRegls.Tailleligne = 18;
			this.blistViewRegls.TailleSupHeader = 20;
			this.blistViewRegls.Text = "blistViewRegls";
			this.blistViewRegls.TreeColumn = null;
			this.blistViewRegls.ValideEdit += new Listes.BListView.PEdit(this.blistViewRegls_ValideEdit);
			// 
			// bColumnHeader3
			// 
			this.bColumnHeader3.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader3.ColForeColor = System.Drawing.Color.Black;
			this.bColumnHeader3.ColonneEdit = true;
			this.bColumnHeader3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader3.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnHeader3.FormatChamp = RepCommon.ColumnCasing.Normal;
			this.bColumnHeader3.IconPackImg = null;
			this.bColumnHeader3.ListView = this.blistViewRegls;
			this.bColumnHeader3.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnHeader3.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader3.Text = "Règlement PrestaShop";
			this.bColumnHeader3.Width = 160;
			// 
			// bColumnHeader4
			// 
			this.bColumnHeader4.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader4.ColForeColor = System.Drawing.Color.Black;
			this.bColumnHeader4.ColonneEdit = true;
			this.bColumnHeader4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader4.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnHeader4.FormatChamp = RepCommon.ColumnCasing.Upper;
			this.bColumnHeader4.IconPackImg = null;
			this.bColumnHeader4.ListView = this.blistViewRegls;
			this.bColumnHeader4.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnHeader4.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader4.Text = "Code Polaris";
			this.bColumnHeader4.Width = 90;
			// 
			// vLabel15
			// 
			this.vLabel15.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.vLabel15.AutoSize = true;
			this.vLabel15.Location = new System.Drawing.Point(3, 345);
			this.vLabel15.Name = "vLabel15";
			this.vLabel15.Size = new System.Drawing.Size(120, 13);
			this.vLabel15.TabIndex = 3;
			this.vLabel15.Text = "Equivalence des taxes :";
			// 
			// blistViewTVA
			// 
			this.blistViewTVA.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.blistViewTVA.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
			this.blistViewTVA.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.blistViewTVA.ColorDisable = System.Drawing.SystemColors.GrayText;
			this.blistViewTVA.ColorFondTotal = System.Drawing.SystemColors.Window;
			this.blistViewTVA.ColorGrille = System.Drawing.Color.LightGray;
			this.blistViewTVA.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(238)))), ((int)(((byte)(249)))));
			this.blistViewTVA.ColorSelectContour = System.Drawing.SystemColors.Highlight;
			this.blistViewTVA.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(160)))), ((int)(((byte)(208)))), ((int)(((byte)(246)))));
			this.blistViewTVA.ColorTotal = System.Drawing.SystemColors.WindowText;
			this.blistViewTVA.Columns.AddRange(new Listes.BColumnHeader[] {
            this.bColumnHeader1,
            this.bColumnHeader2});
			this.blistViewTVA.FenetrePop = false;
			this.blistViewTVA.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.blistViewTVA.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.blistViewTVA.HeaderCliquable = false;
			this.blistViewTVA.Location = new System.Drawing.Point(21, 361);
			this.blistViewTVA.MenuSauve = false;
			this.blistViewTVA.Metro = false;
			this.blistViewTVA.Name = "blistViewTVA";
			this.blistViewTVA.SaisieBox = true;
			this.blistViewTVA.SauveBrowseList = false;
			this.blistViewTVA.SauveColList = false;
			this.blistViewTVA.Size = new System.Drawing.Size(385, 81);
			this.blistViewTVA.TabIndex = 4;
			this.blistViewTVA.TailleHeader = 20;
			this.blistViewTVA.Tailleligne = 18;
			this.blistViewTVA.TailleSupHeader = 20;
			this.blistViewTVA.Text = "blistViewTVA";
			this.blistViewTVA.TreeColumn = null;
			// 
			// bColumnHeader1
			// 
			this.bColumnHeader1.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader1.ColForeColor = System.Drawing.Color.Black;
			this.bColumnHeader1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader1.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnHeader1.FormatChamp = RepCommon.ColumnCasing.Custom;
			this.bColumnHeader1.IconPackImg = null;
			this.bColumnHeader1.ListView = this.blistViewTVA;
			this.bColumnHeader1.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnHeader1.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader1.Text = "TVA sous Polaris";
			this.bColumnHeader1.Width = 120;
			// 
			// bColumnHeader2
			// 
			this.bColumnHeader2.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader2.ColForeColor = System.Drawing.Color.Black;
			this.bColumnHeader2.ColonneEdit = true;
			this.bColumnHeader2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader2.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnHeader2.FormatChamp = RepCommon.ColumnCasing.Custom;
			this.bColumnHeader2.IconPackImg = null;
			this.bColumnHeader2.ListView = this.blistViewTVA;
			this.bColumnHeader2.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnHeader2.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.bColumnHeader2.Text = "Equivalence TVA sous PrestaShop";
			this.bColumnHeader2.Width = 190;
			// 
			// vExplainations1
			// 
			this.vExplainations1.BackColor = System.Drawing.SystemColors.Control;
			this.vExplainations1.ColorFix = true;
			this.vExplainations1.ForeColor = System.Drawing.SystemColors.Highlight;
			this.vExplainations1.Image = null;
			this.vExplainations1.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
			this.vExplainations1.Location = new System.Drawing.Point(18, 27);
			this.vExplainations1.Name = "vExplainations1";
			this.vExplainations1.Size = new System.Drawing.Size(391, 34);
			this.vExplainations1.TabIndex = 1;
			this.vExplainations1.Text = "Les règlements PrestaShop des ventes importées ne correspondant à aucun règlement Polaris sont importés sous le règlement RG (règlements généraux)";
			this.vExplainations1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// vLabel14
			// 
			this.vLabel14.AutoSize = true;
			this.vLabel14.Location = new System.Drawing.Point(6, 14);
			this.vLabel14.Name = "vLabel14";
			this.vLabel14.Size = new System.Drawing.Size(146, 13);
			this.vLabel14.TabIndex = 0;
			this.vLabel14.Text = "Equivalence des règlements :";
			// 
			// vTextBoxNomSite
			// 
			this.vTextBoxNomSite.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.vTextBoxNomSite.Champs = "libelle";
			this.vTextBoxNomSite.FileSchema = this.TableSchema;
			this.vTextBoxNomSite.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.vTextBoxNomSite.ForceColor = false;
			this.vTextBoxNomSite.Location = new System.Drawing.Point(6, 36);
			this.vTextBoxNomSite.Name = "vTextBoxNomSite";
			this.vTextBoxNomSite.Size = new System.Drawing.Size(419, 20);
			this.vTextBoxNomSite.SupportTransparency = false;
			this.vTextBoxNomSite.TabIndex = 1;
			this.vTextBoxNomSite.TextInterieur = "";
			// 
			// vLabelNomSite
			// 
			this.vLabelNomSite.AutoSize = true;
			this.vLabelNomSite.BackColor = System.Drawing.SystemColors.Control;
			this.vLabelNomSite.ForeColor = System.Drawing.SystemColors.WindowText;
			this.vLabelNomSite.Location = new System.Drawing.Point(3, 20);
			this.vLabelNomSite.Name = "vLabelNomSite";
			this.vLabelNomSite.Size = new System.Drawing.Size(98, 13);
			this.vLabelNomSite.TabIndex = 0;
			this.vLabelNomSite.Text = "Nom interne du &site";
			// 
			// vTextBoxGroupClient
			// 
			this.vTextBoxGroupClient.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.vTextBoxGroupClient.ForceColor = false;
			this.vTextBoxGroupClient.Location = new System.Drawing.Point(298, 23);
			this.vTextBoxGroupClient.Name = "vTextBoxGroupClient";
			this.vTextBoxGroupClient.Size = new System.Drawing.Size(107, 20);
			this.vTextBoxGroupClient.SupportTransparency = false;
			this.vTextBoxGroupClient.TabIndex = 15;
			this.vTextBoxGroupClient.TextInterieur = "";
			this.vToolTip.SetToolTip(this.vTextBoxGroupClient, "ID du groupe de client");
			// 
			// vLabel19
			// 
			this.vLabel19.AutoSize = true;
			this.vLabel19.Location = new System.Drawing.Point(295, 7);
			this.vLabel19.Name = "vLabel19";
			this.vLabel19.Size = new System.Drawing.Size(89, 13);
			this.vLabel19.TabIndex = 14;
			this.vLabel19.Text = "ID Groupe clients";
			// 
			// WebsitePrestaShop
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.vGroupBoxWebsite);
			this.IdTable = "no_si_site";
			this.Name = "WebsitePrestaShop";
			this.Size = new System.Drawing.Size(432, 550);
			this.SqlSelect = resources.GetString("$this.SqlSelect");
			this.vGroupBoxWebsite.ResumeLayout(false);
			this.vGroupBoxWebsite.PerformLayout();
			this.vTabControl1.ResumeLayout(false);
			this.vTabPage1.ResumeLayout(false);
			this.vPanelInfos.ResumeLayout(false);
			this.vPanelInfos.PerformLayout();
			this.vTabPage2.ResumeLayout(false);
			this.vTabPage2.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.vGroupBox3.ResumeLayout(false);
			this.vGroupBoxClassif.ResumeLayout(false);
			this.vGroupBoxClassif.PerformLayout();
			this.vTabPage3.ResumeLayout(false);
			this.vTabPage3.PerformLayout();
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.vGroupBox1.ResumeLayout(false);
			this.vGroupBox1.PerformLayout();
			this.vTabPage4.ResumeLayout(false);
			this.vTabPage4.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
