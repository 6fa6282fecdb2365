/*
 * Shows a small modal picker with two clickable logos and a cancel button, and reports the choice
 * through TypeSite. Clicking a logo stores 1 or 2 and closes the dialog at once. Cancel, or Escape
 * through CancelButton, closes it without touching TypeSite.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using AvForm;
using VegaControl;
using VegaControl.Templates;

namespace iCatalog.ManageWebsites
{
    public class ChoixSite : VForm
    {
        /// <summary>
        /// Read by the caller after the dialog closes. It is 1 for the left logo and 2 for the
        /// right one. It stays 0 on a fresh instance when the user cancels.
        /// </summary>
        public int TypeSite;

        private IContainer components;
        private VButtonTemplate vButtonTemplateAnnuler;
        private VLabel vLabel1;
        private PictureBox pictureBox1;
        private PictureBox pictureBox2;

        public ChoixSite()
        {
            InitializeComponent();
        }

        private void pictureBox1_Click(object sender, EventArgs e)
        {
            TypeSite = 1;
            this.Close();
        }

        private void pictureBox2_Click(object sender, EventArgs e)
        {
            TypeSite = 2;
            this.Close();
        }

        /// <summary>
        /// TypeSite is left as it was, so the caller can detect a cancel from its value.
        /// </summary>
        private void vButtonTemplateAnnuler_Click(object sender, EventArgs e)
        {
            this.Close();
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
            this.vButtonTemplateAnnuler = new VButtonTemplate();
            this.vLabel1 = new VLabel();
            this.pictureBox2 = new PictureBox();
            this.pictureBox1 = new PictureBox();
            ((ISupportInitialize)this.pictureBox2).BeginInit();
            ((ISupportInitialize)this.pictureBox1).BeginInit();
            this.SuspendLayout();
            // 
            // vButtonTemplateAnnuler
            // 
            this.vButtonTemplateAnnuler.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.vButtonTemplateAnnuler.ButtonTemplate = VButtonTemplateType.Annuler;
            this.vButtonTemplateAnnuler.DialogResult = DialogResult.Cancel;
            this.vButtonTemplateAnnuler.IconSize = 32;
            this.vButtonTemplateAnnuler.Image = null;
            this.vButtonTemplateAnnuler.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.vButtonTemplateAnnuler.ImageFromIconPack = "Annuler";
            this.vButtonTemplateAnnuler.Location = new System.Drawing.Point(288, 114);
            this.vButtonTemplateAnnuler.MultiLineLabel = true;
            this.vButtonTemplateAnnuler.Name = "vButtonTemplateAnnuler";
            this.vButtonTemplateAnnuler.Size = new System.Drawing.Size(75, 23);
            this.vButtonTemplateAnnuler.TabIndex = 1;
            this.vButtonTemplateAnnuler.Text = "&Annuler";
            this.vToolTip.SetToolTip(this.vButtonTemplateAnnuler, "Annule la modification des données et revient aux valeurs précédentes");
            this.vButtonTemplateAnnuler.UseVisualStyleBackColor = true;
            this.vButtonTemplateAnnuler.Click += new EventHandler(this.vButtonTemplateAnnuler_Click);
            // 
            // vLabel1
            // 
            this.vLabel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.vLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.vLabel1.Location = new System.Drawing.Point(12, 9);
            this.vLabel1.Name = "vLabel1";
            this.vLabel1.Size = new System.Drawing.Size(351, 22);
            this.vLabel1.TabIndex = 4;
            this.vLabel1.Text = "Choisissez le type de site Internet à créer :";
            this.vToolTip.SetToolTip(this.vLabel1, "");
            // 
            // pictureBox2
            // 
            this.pictureBox2.BackColor = System.Drawing.Color.White;
            this.pictureBox2.BorderStyle = BorderStyle.FixedSingle;
            this.pictureBox2.Cursor = Cursors.Hand;
            this.pictureBox2.Image = iCatalog.Properties.Resources.prestashop_logo;
            this.pictureBox2.Location = new System.Drawing.Point(198, 34);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(165, 74);
            this.pictureBox2.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox2.TabIndex = 6;
            this.pictureBox2.TabStop = false;
            this.vToolTip.SetToolTip(this.pictureBox2, "");
            this.pictureBox2.Click += new EventHandler(this.pictureBox2_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = System.Drawing.Color.White;
            this.pictureBox1.BorderStyle = BorderStyle.FixedSingle;
            this.pictureBox1.Cursor = Cursors.Hand;
            this.pictureBox1.Image = iCatalog.Properties.Resources.iPolarisStore;
            this.pictureBox1.Location = new System.Drawing.Point(15, 34);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(165, 74);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            this.vToolTip.SetToolTip(this.pictureBox1, "");
            this.pictureBox1.Click += new EventHandler(this.pictureBox1_Click);
            // 
            // ChoixSite
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.vButtonTemplateAnnuler;
            this.ClientSize = new System.Drawing.Size(375, 149);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.vLabel1);
            this.Controls.Add(this.vButtonTemplateAnnuler);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChoixSite";
            this.ShowIcon = false;
            this.Text = "Type de site à créer";
            this.vToolTip.SetToolTip(this, "");
            ((ISupportInitialize)this.pictureBox2).EndInit();
            ((ISupportInitialize)this.pictureBox1).EndInit();
            this.ResumeLayout(false);
        }
    }
}
