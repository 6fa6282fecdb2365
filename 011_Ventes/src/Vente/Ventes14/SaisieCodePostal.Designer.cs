namespace Ventes
{
    partial class SaisieCodePostal
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.vButtonTemplateOK = new VegaControl.Templates.VButtonTemplate();
            this.vButtonTemplateCancel = new VegaControl.Templates.VButtonTemplate();
            this.vLabel1 = new VegaControl.VLabel();
            this.fileSchemaCP = new LienSGBDM.UIs.FileSchema(this.components);
            this.schemaTextBoxCodePostal = new LienSGBDM.UIs.SchemaTextBox();
            this.vGroupBoxCP = new VegaControl.VGroupBox();
            this.vGroupBoxCP.SuspendLayout();
            this.SuspendLayout();
            // 
            // vButtonTemplateOK
            // 
            this.vButtonTemplateOK.ButtonTemplate = VegaControl.Templates.VButtonTemplateType.OK;
            this.vButtonTemplateOK.Location = new System.Drawing.Point(140, 75);
            this.vButtonTemplateOK.Name = "vButtonTemplateOK";
            this.vButtonTemplateOK.TabIndex = 1;
            this.vToolTip.SetToolTip(this.vButtonTemplateOK, "Valide les modifications et ferme la fenêtre");
            this.vButtonTemplateOK.UseVisualStyleBackColor = true;
            this.vButtonTemplateOK.Click += new System.EventHandler(this.vButtonTemplateOK_Click);
            // 
            // vButtonTemplateCancel
            // 
            this.vButtonTemplateCancel.ButtonTemplate = VegaControl.Templates.VButtonTemplateType.Cancel;
            this.vButtonTemplateCancel.Location = new System.Drawing.Point(221, 75);
            this.vButtonTemplateCancel.Name = "vButtonTemplateCancel";
            this.vButtonTemplateCancel.TabIndex = 2;
            this.vToolTip.SetToolTip(this.vButtonTemplateCancel, "Annule la modification des données et revient aux valeurs précédentes");
            this.vButtonTemplateCancel.UseVisualStyleBackColor = true;
            this.vButtonTemplateCancel.Click += new System.EventHandler(this.vButtonTemplateCancel_Click);
            // 
            // vLabel1
            // 
            this.vLabel1.AutoSize = true;
            this.vLabel1.BackColor = System.Drawing.SystemColors.Control;
            this.vLabel1.ForeColor = System.Drawing.SystemColors.WindowText;
            this.vLabel1.Location = new System.Drawing.Point(7, 25);
            this.vLabel1.Name = "vLabel1";
            this.vLabel1.Size = new System.Drawing.Size(187, 13);
            this.vLabel1.TabIndex = 0;
            this.vLabel1.Text = "Veuillez saisir le code postal du client :";
            this.vToolTip.SetToolTip(this.vLabel1, "");
            // 
            // fileSchemaCP
            // 
            this.fileSchemaCP.Table = "ligvte";
            // 
            // schemaTextBoxCodePostal
            // 
            this.schemaTextBoxCodePostal.Champs = "code_postal";
            this.schemaTextBoxCodePostal.FileSchema = this.fileSchemaCP;
            this.schemaTextBoxCodePostal.ForceColor = false;
            this.schemaTextBoxCodePostal.Location = new System.Drawing.Point(212, 22);
            this.schemaTextBoxCodePostal.Name = "schemaTextBoxCodePostal";
            this.schemaTextBoxCodePostal.Size = new System.Drawing.Size(69, 20);
            this.schemaTextBoxCodePostal.SupportTransparency = false;
            this.schemaTextBoxCodePostal.TabIndex = 1;
            this.schemaTextBoxCodePostal.TextInterieur = "";
            this.vToolTip.SetToolTip(this.schemaTextBoxCodePostal, "");
            // 
            // vGroupBoxCP
            // 
            this.vGroupBoxCP.BackColor = System.Drawing.SystemColors.Control;
            this.vGroupBoxCP.Controls.Add(this.vLabel1);
            this.vGroupBoxCP.Controls.Add(this.schemaTextBoxCodePostal);
            this.vGroupBoxCP.Location = new System.Drawing.Point(9, 12);
            this.vGroupBoxCP.Name = "vGroupBoxCP";
            this.vGroupBoxCP.Size = new System.Drawing.Size(287, 55);
            this.vGroupBoxCP.TabIndex = 0;
            this.vGroupBoxCP.TabStop = false;
            this.vGroupBoxCP.Text = "Code postal";
            this.vToolTip.SetToolTip(this.vGroupBoxCP, "");
            // 
            // SaisieCodePostal
            // 
            this.AcceptButton = this.vButtonTemplateOK;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.CancelButton = this.vButtonTemplateCancel;
            this.ClientSize = new System.Drawing.Size(309, 110);
            this.Controls.Add(this.vGroupBoxCP);
            this.Controls.Add(this.vButtonTemplateCancel);
            this.Controls.Add(this.vButtonTemplateOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.Name = "SaisieCodePostal";
            this.Text = "Saisie du code postal";
            this.vToolTip.SetToolTip(this, "");
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SaisieCodePostal_FormClosing);
            this.vGroupBoxCP.ResumeLayout(false);
            this.vGroupBoxCP.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private VegaControl.Templates.VButtonTemplate vButtonTemplateOK;
        private VegaControl.Templates.VButtonTemplate vButtonTemplateCancel;
        private VegaControl.VLabel vLabel1;
        private LienSGBDM.UIs.FileSchema fileSchemaCP;
        private LienSGBDM.UIs.SchemaTextBox schemaTextBoxCodePostal;
        private VegaControl.VGroupBox vGroupBoxCP;
    }
}
