/*
 * Modal dialog asking for the reason of an action on a ticket. It shows the formatted ticket
 * number and keeps Valider enabled only while the trimmed reason is not empty. It closes with OK
 * or Cancel, and the caller then reads Libelle and No_LigVte.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using RepGestionBase;
using VegaControl;
using VegaControl.Templates;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Motif obligatoire d'une action sur un ticket validé (annulation, annulation pour modification) : NF525 ne permet aucune
    /// modification sans trace, le motif accompagne l'annulation. OK n'est permis qu'avec un motif ; Libelle le rend.
    /// </summary>
    public class ActionMessageTicket : VForm
    {
        private readonly long _No_LigVte;
        private VLabel vLabelTicket;
        private VLabel vLabelMotif;
        private VTextBox vTextBoxMotif;
        private VButtonTemplate vOk;
        private VButtonTemplate vAnnuler;

        public ActionMessageTicket(long No_LigVte)
        {
            _No_LigVte = No_LigVte;
            InitializeComponent();
            vLabelTicket.Text = LoadPack.StringFormat("Ticket {0}", Signature.FormatNF525DocumentTicket(No_LigVte));
            // The reason box starts empty, so OK starts disabled. vTextBoxMotif_TextChanged
            // enables it again.
            vOk.Enabled = false;
        }

        /// <summary>Le motif saisi.</summary>
        public string Libelle
        {
            // The text is trimmed, so a reason made only of spaces counts as empty.
            get { return vTextBoxMotif.Text.Trim(); }
        }

        public long No_LigVte
        {
            get { return _No_LigVte; }
        }

        private void vTextBoxMotif_TextChanged(object sender, EventArgs e)
        {
            vOk.Enabled = Libelle != "";
        }

        private void vOk_Click(object sender, EventArgs e)
        {
            // This is checked again before closing, so a blank reason never returns OK.
            if (Libelle == "")
            {
                new VCtrlHotSpot(vTextBoxMotif, 150994945);
                return;
            }
            // vOk has DialogResult None, so the result is set only here, after the check.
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
            this.vLabelTicket = new VLabel();
            this.vLabelMotif = new VLabel();
            this.vTextBoxMotif = new VTextBox();
            this.vOk = new VButtonTemplate();
            this.vAnnuler = new VButtonTemplate();
            this.SuspendLayout();
            // 
            // vLabelTicket
            // 
            this.vLabelTicket.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            this.vLabelTicket.Location = new Point(12, 12);
            this.vLabelTicket.Name = "vLabelTicket";
            this.vLabelTicket.Size = new Size(376, 16);
            // 
            // vLabelMotif
            // 
            this.vLabelMotif.Location = new Point(12, 36);
            this.vLabelMotif.Name = "vLabelMotif";
            this.vLabelMotif.Size = new Size(376, 16);
            this.vLabelMotif.Text = LoadPack.Translate("Motif (obligatoire) :");
            // 
            // vTextBoxMotif
            // 
            this.vTextBoxMotif.Location = new Point(12, 56);
            this.vTextBoxMotif.MaxLength = 255;
            this.vTextBoxMotif.Multiline = true;
            this.vTextBoxMotif.Name = "vTextBoxMotif";
            this.vTextBoxMotif.Size = new Size(376, 60);
            this.vTextBoxMotif.TabIndex = 0;
            this.vTextBoxMotif.TextChanged += new EventHandler(this.vTextBoxMotif_TextChanged);
            // 
            // vOk
            // 
            this.vOk.ButtonTemplate = VButtonTemplateType.OK;
            this.vOk.Location = new Point(216, 126);
            this.vOk.Name = "vOk";
            this.vOk.Size = new Size(84, 32);
            this.vOk.TabIndex = 1;
            this.vOk.Text = LoadPack.Translate("&Valider");
            this.vOk.DialogResult = DialogResult.None;
            this.vOk.Click += new EventHandler(this.vOk_Click);
            // 
            // vAnnuler
            // 
            this.vAnnuler.ButtonTemplate = VButtonTemplateType.Annuler;
            this.vAnnuler.Location = new Point(304, 126);
            this.vAnnuler.Name = "vAnnuler";
            this.vAnnuler.Size = new Size(84, 32);
            this.vAnnuler.TabIndex = 2;
            this.vAnnuler.Text = LoadPack.Translate("&Annuler");
            this.vAnnuler.DialogResult = DialogResult.None;
            this.vAnnuler.Click += new EventHandler(this.vAnnuler_Click);
            // 
            // ActionMessageTicket
            // 
            this.AcceptButton = this.vOk;
            this.CancelButton = this.vAnnuler;
            this.ClientSize = new Size(400, 170);
            this.Controls.Add(this.vLabelTicket);
            this.Controls.Add(this.vLabelMotif);
            this.Controls.Add(this.vTextBoxMotif);
            this.Controls.Add(this.vOk);
            this.Controls.Add(this.vAnnuler);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ActionMessageTicket";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = LoadPack.Translate("Motif de l'action sur le ticket");
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
