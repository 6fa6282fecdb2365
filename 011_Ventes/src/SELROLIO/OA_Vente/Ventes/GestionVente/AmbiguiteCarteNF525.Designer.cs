namespace Ventes.GestionVente
{
    public partial class AmbiguiteCarteNF525  : AvForm.VForm
    {
        private VegaControl.Templates.VButtonTemplate vAnnuler;
        private VegaControl.Templates.VButtonTemplate vSelect;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form
        ListeCarte bClassWrite;

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.vAnnuler = new VegaControl.Templates.VButtonTemplate();
            this.vSelect = new VegaControl.Templates.VButtonTemplate();
            this.bClassWrite = new ListeCarte();
            this.SuspendLayout();
            // 
            // vAnnuler
            // 
            this.vAnnuler.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.vAnnuler.ButtonTemplate = VegaControl.Templates.VButtonTemplateType.Annuler;
            this.vAnnuler.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.vAnnuler.IconSize = 32;
            this.vAnnuler.Image = null;
            this.vAnnuler.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vAnnuler.ImageFromIconPack = "Annuler";
            this.vAnnuler.Location = new System.Drawing.Point(312, 233);
            this.vAnnuler.MultiLineLabel = true;
            this.vAnnuler.Name = "vAnnuler";
            this.vAnnuler.Size = new System.Drawing.Size(75, 23);
            this.vAnnuler.TabIndex = 2;
            this.vAnnuler.Text = "&Annuler";
            this.vToolTip.SetToolTip(this.vAnnuler, "Annule la modification des données et revient aux valeurs précédentes");
            this.vAnnuler.UseVisualStyleBackColor = true;
            this.vAnnuler.Click += new System.EventHandler(this.vAnnuler_Click);
            // 
            // vSelect
            // 
            this.vSelect.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.vSelect.ButtonTemplate = VegaControl.Templates.VButtonTemplateType.MultiImageTexte;
            this.vSelect.IconSize = 32;
            this.vSelect.Image = null;
            this.vSelect.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vSelect.ImageFromIconPack = "Ok";
            this.vSelect.Location = new System.Drawing.Point(215, 233);
            this.vSelect.MultiLineLabel = true;
            this.vSelect.Name = "vSelect";
            this.vSelect.Size = new System.Drawing.Size(91, 23);
            this.vSelect.TabIndex = 1;
            this.vSelect.Text = "Sé&lectionner";
            this.vToolTip.SetToolTip(this.vSelect, "Sélectionne l\'élément");
            this.vSelect.UseVisualStyleBackColor = true;
            this.vSelect.Click += new System.EventHandler(this.vSelect_Click);
            // 
            // bClassWrite
            // 
            this.bClassWrite.AllowDrop = true;
            this.bClassWrite.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.bClassWrite.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.bClassWrite.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.bClassWrite.BCreer = null;
            this.bClassWrite.BModifier = null;
            this.bClassWrite.BSelect = this.vSelect;
            this.bClassWrite.BSupprimer = null;
            this.bClassWrite.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.bClassWrite.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.bClassWrite.ColorGrille = System.Drawing.Color.LightGray;
            this.bClassWrite.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.bClassWrite.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.bClassWrite.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.bClassWrite.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.bClassWrite.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.bClassWrite.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.bClassWrite.Location = new System.Drawing.Point(12, 12);
            this.bClassWrite.Name = "bClassWrite";
            this.bClassWrite.SelectNiveauTree = 0;
            this.bClassWrite.Size = new System.Drawing.Size(375, 215);
            this.bClassWrite.TabIndex = 3;
            this.bClassWrite.TailleHeader = 20;
            this.bClassWrite.Tailleligne = 18;
            this.bClassWrite.TailleSupHeader = 20;
            this.bClassWrite.Text = "browseClassWrites1";
            this.vToolTip.SetToolTip(this.bClassWrite, null);
            this.bClassWrite.TreeColumn = null;
            this.bClassWrite.TypeFormSaisie = "";
            // 
            // AmbiguiteCarte
            // 
            this.AcceptButton = this.vSelect;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.CancelButton = this.vAnnuler;
            this.ClientSize = new System.Drawing.Size(399, 266);
            this.Controls.Add(this.bClassWrite);
            this.Controls.Add(this.vSelect);
            this.Controls.Add(this.vAnnuler);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AmbiguiteCarte";
            this.Text = "Quelle est la carte de fidélisation à utiliser?";
            this.vToolTip.SetToolTip(this, null);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
