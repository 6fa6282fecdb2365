/*
 * Edits the defect reason of one sale detail line; the trimmed text is written into the DetVte
 * object it was given, and only when Valider is clicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using ralrifen_Ventes;
using VegaControl;
using VegaControl.Templates;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Motif d'un article rendu défectueux (Ctrl+D ou colonne « Défectueux » du détail) : il est gardé sur le détail de vente et
    /// imprimé après la vente sur un ticket de réclamation (PortTicket.MessageDefectueur).
    /// </summary>
    public class MessageDefectueux : VForm
    {
        private readonly MetierDebit.DetVte _DetVte;
        private VLabel vLabelArticle;
        private VTextBox vTextBoxMotif;
        private VButtonTemplate vOk;
        private VButtonTemplate vAnnuler;

        public MessageDefectueux(MetierDebit.DetVte DetVte)
        {
            _DetVte = DetVte;
            InitializeComponent();
            vLabelArticle.Text = LoadPack.StringFormat("Motif du défaut de l'article {0}", DetVte.Code);
            // Prefilled with the current reason, or empty when none, so reopening edits the
            // earlier text.
            vTextBoxMotif.Text = DetVte.MessageDefectueux ?? "";
        }

        private void vOk_Click(object sender, EventArgs e)
        {
            // The caller's DetVte is changed in place, and whitespace-only input stores "".
            // Annuler or Escape leaves it untouched.
            _DetVte.MessageDefectueux = vTextBoxMotif.Text.Trim();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void vAnnuler_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeComponent()
        {
            this.vLabelArticle = new VLabel();
            this.vTextBoxMotif = new VTextBox();
            this.vOk = new VButtonTemplate();
            this.vAnnuler = new VButtonTemplate();
            this.SuspendLayout();
            this.vLabelArticle.Location = new Point(12, 12);
            this.vLabelArticle.Name = "vLabelArticle";
            this.vLabelArticle.Size = new Size(376, 16);
            this.vTextBoxMotif.Location = new Point(12, 34);
            this.vTextBoxMotif.MaxLength = 255;
            this.vTextBoxMotif.Multiline = true;
            this.vTextBoxMotif.Name = "vTextBoxMotif";
            this.vTextBoxMotif.Size = new Size(376, 80);
            this.vTextBoxMotif.TabIndex = 0;
            this.vOk.ButtonTemplate = VButtonTemplateType.OK;
            this.vOk.DialogResult = DialogResult.None;
            this.vOk.Location = new Point(216, 124);
            this.vOk.Name = "vOk";
            this.vOk.Size = new Size(84, 32);
            this.vOk.TabIndex = 1;
            this.vOk.Text = LoadPack.Translate("&Valider");
            this.vOk.Click += new EventHandler(this.vOk_Click);
            this.vAnnuler.ButtonTemplate = VButtonTemplateType.Annuler;
            this.vAnnuler.DialogResult = DialogResult.None;
            this.vAnnuler.Location = new Point(304, 124);
            this.vAnnuler.Name = "vAnnuler";
            this.vAnnuler.Size = new Size(84, 32);
            this.vAnnuler.TabIndex = 2;
            this.vAnnuler.Text = LoadPack.Translate("&Annuler");
            this.vAnnuler.Click += new EventHandler(this.vAnnuler_Click);
            this.CancelButton = this.vAnnuler;
            this.ClientSize = new Size(400, 168);
            this.Controls.Add(this.vLabelArticle);
            this.Controls.Add(this.vTextBoxMotif);
            this.Controls.Add(this.vOk);
            this.Controls.Add(this.vAnnuler);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageDefectueux";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = LoadPack.Translate("Article défectueux");
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
