/*
 * Shows the list of websites from si_site, joined to magasin and si_template, leaving out rows
 * with quarantaine set. The string in browse.TypeFormSaisie names the editing form that the list
 * opens. Selecting a row sets that string from the row's site type through SetSiteType. Clicking
 * "nouveau" either uses WebsiteModif directly or, when the IPSIO licence option is present, first
 * asks for the site type in ChoixSite and then starts creation again.
 */
#region Using Directives
using System;
using System.Drawing;
using System.Windows.Forms;
using Textbox = AvSaisie.TextBox;
using AvControl;

#endregion

namespace iCatalog.ManageWebsites 
{
	/// <summary>
	/// Pour gérer la liste des sites Internet
	/// </summary>	
	public class WebsitesList : Templates.ManagingWindow
	{
		private System.ComponentModel.IContainer components;
		private Browse.BrowseColumnHeader bColumnNom;
		private Browse.BrowseColumnHeader bColumnDomainName;
		private Browse.BrowseColumnHeader bColumnDesc;
		private Browse.BrowseColumnHeader bColumnKeywords;
		private Browse.BrowseColumnHeader bColumnMagasin;
		private Browse.BrowseColumnHeader bColumnTemplate;

        /// <summary>
        /// Maps a site type code to a "type, assembly" form name: 1 gives WebsiteModif, 2 gives
        /// WebsitePrestaShop, and any other value, including 0, gives an empty string.
        /// </summary>
        private void SetSiteType(int siteType)
        {
            switch (siteType)
            {
                case 1:
                    browse.TypeFormSaisie = "iCatalog.ManageWebsites.WebsiteModif, iCatalog";
                    break;
                case 2:
                    browse.TypeFormSaisie = "iCatalog.ManageWebsites.WebsitePrestaShop, iCatalog";
                    break;
                default:
                    browse.TypeFormSaisie = "";
                    break;
            }
        }

        //****************************************************
        public WebsitesList()
		//****************************************************
		{
			InitializeComponent();

            // click sur le bouton "nouveau"...
            this.browse.EventCreation += delegate(object snd, Listes.BrowseEventDataArgs e)
            {
                // A call without a sender ends the handler here, before any licence check or
                // dialog.
                if (snd == null)
                    return;

                // Vérifie la licence IPS !
                int licences = 1;
                // If Params or Licence is null, the IPSIO option counts as absent. Example:
                // without the option licences stays 1, so WebsiteModif opens at once; with it
                // licences becomes 2, so the chooser is shown.
                if (Parametre.CurrentUser.Params != null &&
                    Parametre.CurrentUser.Params.Licence != null &&
                    Parametre.CurrentUser.Params.Licence.ContainsAll(IOLicence.IOLicenceOptions.IPSIO))
                {
                    licences += 1;
                }
                // Si 1 site seulement, alors ouvre directement la fenêtre du site non PrestaShop
                if (licences < 2)
                {
                    this.browse.TypeFormSaisie = "iCatalog.ManageWebsites.WebsiteModif, iCatalog";
                }
                else
                {
                    // The form type stays empty until the chooser's result sets it.
                    this.browse.TypeFormSaisie = "";

                    // Affiche la liste déroulante pour choisir le type de site
                    ChoixSite frm = new ChoixSite();
                    frm.ApresParentReactive += delegate(object snd2, EventArgs e2) 
                    {
                        // A TypeSite of 0 or less means no type was picked, so nothing is created.
                        if (frm.TypeSite > 0)
                        {
                            SetSiteType(frm.TypeSite);
                            // Creation starts again only after SetSiteType has chosen the form to
                            // open.
                            this.browse.AppelCreation(null);
                        }
                    };
                    frm.ShowOwned(this);
                }
            };
		}


		//***************************************************
		private void browse_SelectedIndexChanged(object sender, System.EventArgs e)
		//***************************************************
		{
            if (this.browse.SelectValide())
            {
                // s.site_type is the only extra column in SqlAddColSelect and is read here as
                // custom data 0. A null value converts to 0, which clears the form type.
                SetSiteType(Convert.ToInt16(this.browse.GetCustomData((int)0)));
            }
		}

		/// <summary>
		/// Clean up any Resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		//*************************************************
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose( disposing ); 
		}

	#region Code généré par le Concepteur Windows Form

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		//*******************************
		{
			this.bColumnNom = new Browse.BrowseColumnHeader();
			this.bColumnDomainName = new Browse.BrowseColumnHeader();
			this.bColumnDesc = new Browse.BrowseColumnHeader();
			this.bColumnKeywords = new Browse.BrowseColumnHeader();
			this.bColumnMagasin = new Browse.BrowseColumnHeader();
			this.bColumnTemplate = new Browse.BrowseColumnHeader();
			((System.ComponentModel.ISupportInitialize)(this.vPictureBox)).BeginInit();
			this.vTabControl.SuspendLayout();
			this.vTabPageMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// vSeparator1
			// 
			this.vToolTip.SetToolTip(this.vSeparator1, null);
			// 
			// vSeparator2
			// 
			this.vToolTip.SetToolTip(this.vSeparator2, null);
			// 
			// vLabelTxt
			// 
			this.vLabelTxt.Size = new System.Drawing.Size(372, 40);
			this.vLabelTxt.Text = "Gérer dans cette fenêtre la liste de vos sites Internet.";
			this.vToolTip.SetToolTip(this.vLabelTxt, null);
			// 
			// vButtonClose
			// 
            
			this.vToolTip.SetToolTip(this.vButtonClose, "Ferme la fenêtre");
			// 
			// vButtonSelect
			// 
			this.vToolTip.SetToolTip(this.vButtonSelect, "Sélectionne l\'élément");
			// 
			// vButtonCreate
			// 
			this.vToolTip.SetToolTip(this.vButtonCreate, "Crée un nouvel enregistrement");
			// 
			// vButtonModify
			// 
			this.vButtonModify.Location = new System.Drawing.Point(89, 249);
			this.vToolTip.SetToolTip(this.vButtonModify, "Modifie l\'enregistrement actuellement sélectionné");
			// 
			// vButtonDelete
			// 
			this.vButtonDelete.Location = new System.Drawing.Point(170, 249);
			this.vToolTip.SetToolTip(this.vButtonDelete, "Supprime l\'enregistrement actuellement sélectionné");
			// 
			// vPictureBox
			// 
			this.vToolTip.SetToolTip(this.vPictureBox, null);
			// 
			// vTabControl
			// 
			this.vToolTip.SetToolTip(this.vTabControl, null);
			// 
			// vTabPageMain
			// 
			this.vToolTip.SetToolTip(this.vTabPageMain, null);
			// 
			// browse
			// 
			this.browse.Columns.AddRange(new Listes.BColumnHeader[] {
						this.bColumnNom,
						this.bColumnDomainName,
						this.bColumnDesc,
						this.bColumnKeywords,
						this.bColumnMagasin,
						this.bColumnTemplate});
			this.browse.GuidBrowse = "{922A8EB5-1E39-41D9-92DB-C61FB3663F28}";
			this.browse.SqlAddColSelect = "s.site_type";
			this.browse.SqlAddWhere = "s.quarantaine = 0";
			this.browse.SqlAddTable = "si_site AS s LEFT JOIN magasin AS m ON (m.no_magasin = s.no_magasin) LEFT JOIN si_" +
				"template AS st ON (st.no_si_template = s.no_si_template)";
			this.browse.SqlChampDeReference = "s.no_si_site";
			this.browse.TailleHeader = 20;
			this.browse.Tailleligne = 18;
			this.browse.TailleSupHeader = 20;
			this.vToolTip.SetToolTip(this.browse, null);
			this.browse.TypeFormSaisie = "iCatalog.ManageWebsites.WebsiteModif, iCatalog";
			this.browse.SelectedIndexChanged += new Listes.BListView.PSelectedIndexChanged(this.browse_SelectedIndexChanged);
			// 
			// bColumnNom
			// 
			this.bColumnNom.AutoGt = true;
			this.bColumnNom.ChampSQL = "s.libelle";
			this.bColumnNom.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnNom.ColForeColor = System.Drawing.Color.Black;
			this.bColumnNom.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnNom.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnNom.IconPackImg = null;
			this.bColumnNom.ListView = this.browse;
			this.bColumnNom.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnNom.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnNom.Text = "Nom du site";
			this.bColumnNom.Width = 120;
			// 
			// bColumnDomainName
			// 
			this.bColumnDomainName.AutoGt = true;
			this.bColumnDomainName.ChampSQL = "s.main_domain_name";
			this.bColumnDomainName.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnDomainName.ColForeColor = System.Drawing.Color.Black;
			this.bColumnDomainName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnDomainName.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnDomainName.FormatChamp = RepCommon.ColumnCasing.ccLower;
			this.bColumnDomainName.IconPackImg = null;
			this.bColumnDomainName.ListView = this.browse;
			this.bColumnDomainName.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnDomainName.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnDomainName.Text = "Nom de domaine";
			this.bColumnDomainName.Width = 120;
			// 
			// bColumnDesc
			// 
			this.bColumnDesc.AutoGt = true;
			this.bColumnDesc.ChampSQL = "s.description";
			this.bColumnDesc.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnDesc.ColForeColor = System.Drawing.Color.Black;
			this.bColumnDesc.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnDesc.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnDesc.IconPackImg = null;
			this.bColumnDesc.ListView = this.browse;
			this.bColumnDesc.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnDesc.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnDesc.Text = "Description";
			this.bColumnDesc.Width = 200;
			// 
			// bColumnKeywords
			// 
			this.bColumnKeywords.AutoGt = true;
			this.bColumnKeywords.ChampSQL = "s.keywords";
			this.bColumnKeywords.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnKeywords.ColForeColor = System.Drawing.Color.Black;
			this.bColumnKeywords.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnKeywords.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnKeywords.IconPackImg = null;
			this.bColumnKeywords.ListView = this.browse;
			this.bColumnKeywords.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnKeywords.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnKeywords.Text = "Mots-clé";
			this.bColumnKeywords.Width = 120;
			// 
			// bColumnMagasin
			// 
			this.bColumnMagasin.AutoGt = true;
			this.bColumnMagasin.ChampSQL = "m.nom";
			this.bColumnMagasin.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnMagasin.ColForeColor = System.Drawing.Color.Black;
			this.bColumnMagasin.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnMagasin.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnMagasin.IconPackImg = null;
			this.bColumnMagasin.ListView = this.browse;
			this.bColumnMagasin.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnMagasin.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnMagasin.Text = "Magasin de référence";
			this.bColumnMagasin.Width = 90;
			// 
			// bColumnTemplate
			// 
			this.bColumnTemplate.AutoGt = true;
			this.bColumnTemplate.ChampSQL = "st.libelle";
			this.bColumnTemplate.ColFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnTemplate.ColForeColor = System.Drawing.Color.Black;
			this.bColumnTemplate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnTemplate.ForeColor = System.Drawing.SystemColors.ControlText;
			this.bColumnTemplate.IconPackImg = null;
			this.bColumnTemplate.ListView = this.browse;
			this.bColumnTemplate.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
			this.bColumnTemplate.SFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.bColumnTemplate.Text = "Canevas";
			this.bColumnTemplate.Width = 90;
			// 
			// WebsitesList
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(448, 286);
			this.Intro = "Gérer dans cette fenêtre la liste de vos sites Internet.";
			this.Name = "WebsitesList";
			this.Rights = ((IOLicence.CSTRights)(225));
            this.Text = "Liste des sites Internet";
			this.vToolTip.SetToolTip(this, null);
			((System.ComponentModel.ISupportInitialize)(this.vPictureBox)).EndInit();
			this.vTabControl.ResumeLayout(false);
			this.vTabPageMain.ResumeLayout(false);
			this.ResumeLayout(false);
		}
#endregion
	}
}
