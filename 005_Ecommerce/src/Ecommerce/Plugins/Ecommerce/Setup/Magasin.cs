/*
 * Edits the web catalogue details of one selected website through a single PMSiMagasin plugin.
 * Choosing a site calls AddSiMagasin with its number and keeps the returned handle in
 * _MagicSiMagasin. RefreshUI then copies that entry's photo sequence, label, description and
 * published flag into the controls. Each edit handler writes its value back through the plugin,
 * but only while a handle is held. SiteDefault runs on form Load and again after the plugin raises
 * EvApresLoad.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using AvForm;
using AvForm.FormFlottante;
using AvTextBox;
using iCatalog.Properties;
using LienSGBDM.UIs;
using Listes;
using sydaZo.PluginMetier.PluginTable;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepMetier;
using SqlPhotosCollection;
using Parametre;
using VegaControl;
using VegaControl.Templates;

namespace iCatalog.PluginsBaseSetup
{
    public class Magasin : TabForm, IPluginMetier
    {
        /// <summary>
        /// Handle to the entry being edited. Null means no site is chosen: the group box is
        /// disabled and edits are not stored.
        /// </summary>
        MagicNumber _MagicSiMagasin;
        /// <summary>
        /// Created once in the constructor and returned by PluginMetiers, so the host sees the same
        /// instance this form writes to.
        /// </summary>
        PMSiMagasin _PMSiMagasin;

        private IContainer components;
        private VGroupBox vGroupBoxSI;
        private AvRechFile avRechFileSite;
        private VExplainations vExplainations1;
        private FileSchema fileSchema1;
        private SchemaTextBox schemaTextBoxLibelle;
        private VExplainations vExplainations2;
        private VLabel vLabel3;
        private VLabel vLabel1;
        private Diaporama diaporama;
        private VTextBox vTextBoxDescription;
        private VSplitContainer vSplitContainer1;
        private VCheckBox vCheckBox1;

        public Magasin()
        {
            InitializeComponent();
                _PMSiMagasin = new PMSiMagasin();
                // BeginInvoke needs a window handle, hence the IsHandleCreated check. If no handle
                // exists yet, the Load handler runs SiteDefault later anyway.
                _PMSiMagasin.EvApresLoad += (sender, e) =>
                    {
                        if (IsHandleCreated)
                        {
                            BeginInvoke(new ThreadStart(SiteDefault));
                        }
                    };
                Load += (sender, e) => SiteDefault();
        }

        void SiteDefault()
        {
            // The user's default website is applied only when nothing is chosen, so an existing
            // selection is not overwritten.
            if (avRechFileSite.Choix == "" && !string.IsNullOrEmpty(CurrentUser.Params.Comportement.NoWebsiteDefaut))
                avRechFileSite.Choix = CurrentUser.Params.Comportement.NoWebsiteDefaut;
            if (avRechFileSite.Choix != "")
            {
                // A fresh handle is fetched on every call and replaces any previous one.
                _MagicSiMagasin = _PMSiMagasin.AddSiMagasin(avRechFileSite.ChoixNo);
            }
            RefreshUI();
        }

        void RefreshUI()
        {
            // The controls are cleared while the handle is null, so their change handlers store
            // nothing.
            if (_MagicSiMagasin == null)
            {
                this.diaporama.NoDiaporama = 0;
                this.schemaTextBoxLibelle.Text = "";
                this.vTextBoxDescription.Text = "";
                this.vGroupBoxSI.Enabled = false;
                vCheckBox1.Checked = false;
            }
            else
            {
                this.vGroupBoxSI.Enabled = true;
                // Assigning these controls raises their change handlers, which write the same
                // values straight back through the setters.
                this.diaporama.NoDiaporama = _PMSiMagasin.GetSiMagasinNoSequencePhoto(_MagicSiMagasin);
                this.schemaTextBoxLibelle.Text = _PMSiMagasin.GetSiMagasinLibelle(_MagicSiMagasin);
                // The description is read as an array of lines but stored from the single Text
                // string, line breaks included.
                this.vTextBoxDescription.Lines = _PMSiMagasin.GetSiMagasinDescription(_MagicSiMagasin);
                vCheckBox1.Checked = _PMSiMagasin.GetSiMagasinPublished(_MagicSiMagasin);
            }
        }

        /// <summary>
        /// Typed validation and button selection both rebind the handle and reload the controls the
        /// same way.
        /// </summary>
        private void avRechFileSite_AvValidated(object sender, EventArgs e)
        {
            _MagicSiMagasin = _PMSiMagasin.AddSiMagasin(avRechFileSite.ChoixNo);
            RefreshUI();
        }

        private void avRechFileSite_ApresSelectionParBouton(object source, BrowseEventDataArgs e)
        {
            _MagicSiMagasin = _PMSiMagasin.AddSiMagasin(avRechFileSite.ChoixNo);
            RefreshUI();
        }

        private void schemaTextBoxLibelle_TextChanged(object sender, EventArgs e)
        {
            if (_MagicSiMagasin != null)
                _PMSiMagasin.SetSiMagasinLibelle(_MagicSiMagasin, this.schemaTextBoxLibelle.Text);
        }

        private void vTextBoxDescription_TextChanged(object sender, EventArgs e)
        {
            if (_MagicSiMagasin != null)
                _PMSiMagasin.SetSiMagasinDescription(_MagicSiMagasin, this.vTextBoxDescription.Text);
        }

        private void diaporama_DiaporamaBinded(Diaporama Source)
        {
            if (_MagicSiMagasin != null)
                _PMSiMagasin.SetSiMagasinNoSequencePhoto(_MagicSiMagasin, diaporama.NoDiaporama);
        }

        /// <summary>
        /// A new one-element list is built on each read.
        /// </summary>
        public List<PluginMetier> PluginMetiers
        {
            get
            {
                return new List<PluginMetier>() { _PMSiMagasin };
            }
        }

        private void vCheckBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (_MagicSiMagasin != null)
                _PMSiMagasin.SetSiMagasinPublished(_MagicSiMagasin, vCheckBox1.Checked);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.vGroupBoxSI = new VGroupBox();
            this.vSplitContainer1 = new VSplitContainer();
            this.diaporama = new Diaporama();
            this.vCheckBox1 = new VCheckBox();
            this.vLabel1 = new VLabel();
            this.vTextBoxDescription = new VTextBox();
            this.vLabel3 = new VLabel();
            this.schemaTextBoxLibelle = new SchemaTextBox();
            this.fileSchema1 = new FileSchema(this.components);
            this.vExplainations2 = new VExplainations();
            this.avRechFileSite = new AvRechFile();
            this.vExplainations1 = new VExplainations();
            this.vGroupBoxSI.SuspendLayout();
            ((ISupportInitialize)this.vSplitContainer1).BeginInit();
            this.vSplitContainer1.Panel1.SuspendLayout();
            this.vSplitContainer1.Panel2.SuspendLayout();
            this.vSplitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // vGroupBoxSI
            // 
            this.vGroupBoxSI.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.vGroupBoxSI.BackColor = System.Drawing.SystemColors.Control;
            this.vGroupBoxSI.Controls.Add(this.vSplitContainer1);
            this.vGroupBoxSI.Location = new System.Drawing.Point(9, 53);
            this.vGroupBoxSI.Name = "vGroupBoxSI";
            this.vGroupBoxSI.Size = new System.Drawing.Size(417, 252);
            this.vGroupBoxSI.TabIndex = 2;
            this.vGroupBoxSI.TabStop = false;
            this.vGroupBoxSI.Text = "Informations catalogue";
            this.vToolTip.SetToolTip(this.vGroupBoxSI, "");
            // 
            // vSplitContainer1
            // 
            this.vSplitContainer1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.vSplitContainer1.BackColor = System.Drawing.SystemColors.Control;
            this.vSplitContainer1.Location = new System.Drawing.Point(6, 19);
            this.vSplitContainer1.Name = "vSplitContainer1";
            // 
            // vSplitContainer1.Panel1
            // 
            this.vSplitContainer1.Panel1.BackColor = System.Drawing.SystemColors.Control;
            this.vSplitContainer1.Panel1.Controls.Add(this.diaporama);
            this.vToolTip.SetToolTip(this.vSplitContainer1.Panel1, "");
            // 
            // vSplitContainer1.Panel2
            // 
            this.vSplitContainer1.Panel2.BackColor = System.Drawing.SystemColors.Control;
            this.vSplitContainer1.Panel2.Controls.Add(this.vCheckBox1);
            this.vSplitContainer1.Panel2.Controls.Add(this.vLabel1);
            this.vSplitContainer1.Panel2.Controls.Add(this.vTextBoxDescription);
            this.vSplitContainer1.Panel2.Controls.Add(this.vLabel3);
            this.vSplitContainer1.Panel2.Controls.Add(this.schemaTextBoxLibelle);
            this.vSplitContainer1.Panel2.Controls.Add(this.vExplainations2);
            this.vToolTip.SetToolTip(this.vSplitContainer1.Panel2, "");
            this.vSplitContainer1.Size = new System.Drawing.Size(405, 227);
            this.vSplitContainer1.SplitterDistance = 135;
            this.vSplitContainer1.TabIndex = 0;
            this.vSplitContainer1.TabStop = false;
            this.vToolTip.SetToolTip(this.vSplitContainer1, "");
            // 
            // diaporama
            // 
            this.diaporama.AllowDrop = true;
            this.diaporama.BackColor = System.Drawing.SystemColors.Window;
            this.diaporama.Dock = DockStyle.Fill;
            this.diaporama.Location = new System.Drawing.Point(0, 0);
            this.diaporama.Modifiable = DiaporamaModifiableState.Modifiable;
            this.diaporama.Name = "diaporama";
            this.diaporama.PhotosSizeMax = 0;
            this.diaporama.RepPriorities = RepPriorities.Normal;
            this.diaporama.Size = new System.Drawing.Size(135, 227);
            this.diaporama.SlideTime = 2000;
            this.diaporama.TabIndex = 0;
            this.diaporama.TitleDiaporamaByDefault = "Diaporama";
            this.vToolTip.SetToolTip(this.diaporama, "");
            this.diaporama.DiaporamaBinded += new StdDiaporamaEvent(this.diaporama_DiaporamaBinded);
            // 
            // vCheckBox1
            // 
            this.vCheckBox1.AutoSize = true;
            this.vCheckBox1.BackColor = System.Drawing.SystemColors.Control;
            this.vCheckBox1.ImageFromIconPack = null;
            this.vCheckBox1.Location = new System.Drawing.Point(2, 0);
            this.vCheckBox1.Name = "vCheckBox1";
            this.vCheckBox1.Size = new System.Drawing.Size(200, 17);
            this.vCheckBox1.TabIndex = 0;
            this.vCheckBox1.Text = "&Publier ce magasin sur le site internet";
            this.vToolTip.SetToolTip(this.vCheckBox1, "");
            this.vCheckBox1.UseVisualStyleBackColor = true;
            this.vCheckBox1.CheckedChanged += new EventHandler(this.vCheckBox1_CheckedChanged);
            // 
            // vLabel1
            // 
            this.vLabel1.AutoSize = true;
            this.vLabel1.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel1.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel1.Location = new System.Drawing.Point(-1, 29);
            this.vLabel1.Name = "vLabel1";
            this.vLabel1.Size = new System.Drawing.Size(43, 13);
            this.vLabel1.TabIndex = 1;
            this.vLabel1.Text = "&Libellé :";
            this.vToolTip.SetToolTip(this.vLabel1, "");
            // 
            // vTextBoxDescription
            // 
            this.vTextBoxDescription.AcceptsReturn = true;
            this.vTextBoxDescription.AcceptsTab = true;
            this.vTextBoxDescription.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.vTextBoxDescription.ForceColor = false;
            this.vTextBoxDescription.Location = new System.Drawing.Point(2, 126);
            this.vTextBoxDescription.Multiline = true;
            this.vTextBoxDescription.Name = "vTextBoxDescription";
            this.vTextBoxDescription.Size = new System.Drawing.Size(264, 101);
            this.vTextBoxDescription.SupportTransparency = false;
            this.vTextBoxDescription.TabIndex = 4;
            this.vTextBoxDescription.TextInterieur = "";
            this.vToolTip.SetToolTip(this.vTextBoxDescription, "");
            this.vTextBoxDescription.TextChanged += new EventHandler(this.vTextBoxDescription_TextChanged);
            // 
            // vLabel3
            // 
            this.vLabel3.AutoSize = true;
            this.vLabel3.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel3.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel3.Location = new System.Drawing.Point(-1, 110);
            this.vLabel3.Name = "vLabel3";
            this.vLabel3.Size = new System.Drawing.Size(69, 13);
            this.vLabel3.TabIndex = 3;
            this.vLabel3.Text = "&Description : ";
            this.vToolTip.SetToolTip(this.vLabel3, "");
            // 
            // schemaTextBoxLibelle
            // 
            this.schemaTextBoxLibelle.Affichage = SchemaTextBox.TAffichage.Normal;
            this.schemaTextBoxLibelle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.schemaTextBoxLibelle.Champs = "libelle";
            this.schemaTextBoxLibelle.FileSchema = this.fileSchema1;
            this.schemaTextBoxLibelle.ForceColor = false;
            this.schemaTextBoxLibelle.Location = new System.Drawing.Point(2, 78);
            this.schemaTextBoxLibelle.Name = "schemaTextBoxLibelle";
            this.schemaTextBoxLibelle.Size = new System.Drawing.Size(264, 20);
            this.schemaTextBoxLibelle.SupportTransparency = false;
            this.schemaTextBoxLibelle.TabIndex = 2;
            this.schemaTextBoxLibelle.TextInterieur = "";
            this.vToolTip.SetToolTip(this.schemaTextBoxLibelle, "");
            this.schemaTextBoxLibelle.TextChanged += new EventHandler(this.schemaTextBoxLibelle_TextChanged);
            // 
            // fileSchema1
            // 
            this.fileSchema1.Table = "si_magasin";
            // 
            // vExplainations2
            // 
            this.vExplainations2.BackColor = System.Drawing.SystemColors.Control;
            this.vExplainations2.ColorFix = true;
            this.vExplainations2.ForeColor = System.Drawing.SystemColors.Highlight;
            this.vExplainations2.Image = null;
            this.vExplainations2.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.vExplainations2.Location = new System.Drawing.Point(-1, 42);
            this.vExplainations2.Name = "vExplainations2";
            this.vExplainations2.Size = new System.Drawing.Size(220, 33);
            this.vExplainations2.TabIndex = 4;
            this.vExplainations2.Text = "Ne pas renseigner pour réutiliser celui du magasin";
            this.vExplainations2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vToolTip.SetToolTip(this.vExplainations2, "");
            // 
            // avRechFileSite
            // 
            this.avRechFileSite.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.avRechFileSite.BackColor = System.Drawing.SystemColors.Control;
            this.avRechFileSite.FormSize = new System.Drawing.Size(0, 0);
            this.avRechFileSite.IgnoreRef = "";
            this.avRechFileSite.Location = new System.Drawing.Point(6, 26);
            this.avRechFileSite.Name = "avRechFileSite";
            this.avRechFileSite.Size = new System.Drawing.Size(335, 21);
            this.avRechFileSite.TabIndex = 1;
            this.avRechFileSite.TableToUse = AvRechFile.table.website;
            this.vToolTip.SetToolTip(this.avRechFileSite, "");
            this.avRechFileSite.ApresSelectionParBouton += this.avRechFileSite_ApresSelectionParBouton;
            this.avRechFileSite.AvValidated += new EventHandler(this.avRechFileSite_AvValidated);
            // 
            // vExplainations1
            // 
            this.vExplainations1.BackColor = System.Drawing.SystemColors.Control;
            this.vExplainations1.ColorFix = true;
            this.vExplainations1.ForeColor = System.Drawing.SystemColors.Highlight;
            this.vExplainations1.Image = null;
            this.vExplainations1.ImageAlign = System.Drawing.ContentAlignment.TopLeft;
            this.vExplainations1.Location = new System.Drawing.Point(3, 5);
            this.vExplainations1.Name = "vExplainations1";
            this.vExplainations1.Size = new System.Drawing.Size(356, 18);
            this.vExplainations1.TabIndex = 0;
            this.vExplainations1.Text = "Vous souhaitez modifier les informations du site internet suivant :";
            this.vExplainations1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vToolTip.SetToolTip(this.vExplainations1, "");
            // 
            // Magasin
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.vExplainations1);
            this.Controls.Add(this.avRechFileSite);
            this.Controls.Add(this.vGroupBoxSI);
            this.Name = "Magasin";
            this.Size = new System.Drawing.Size(434, 316);
            this.Titre = "Informations Internet";
            this.vToolTip.SetToolTip(this, "");
            this.vGroupBoxSI.ResumeLayout(false);
            this.vSplitContainer1.Panel1.ResumeLayout(false);
            this.vSplitContainer1.Panel2.ResumeLayout(false);
            this.vSplitContainer1.Panel2.PerformLayout();
            ((ISupportInitialize)this.vSplitContainer1).EndInit();
            this.vSplitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

    }
}
