/*
 * Changes a ticket's message. On Load, the current ligvte.libelle is read and shown. Valider
 * closes at once when the trimmed text is unchanged; otherwise it sends an update of libelle
 * through the replicator and logs the old and new text, closing with OK once that is done.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using RepGestionBase;
using RepGestionBase.Replication;
using VegaControl;
using VegaControl.Templates;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Modifie le message (la note) d'un ticket : ligvte.libelle, lu à l'ouverture et écrit par le réplicateur à la validation.
    /// Le message ne fait pas partie des données signées du ticket ; le bouton qui ouvre cette fenêtre exige le droit
    /// GestionDesVentesInSchedulerNF525.
    /// </summary>
    public class ModificationMessageTicket : VForm
    {
        private readonly long _No_LigVte;
        /// <summary>
        /// The message as read from the database, compared with the trimmed input so that an
        /// unchanged message is not written.
        /// </summary>
        private string _Ancien = "";
        private VLabel vLabelTicket;
        private VTextBox vTextBoxMessage;
        private VButtonTemplate vOk;
        private VButtonTemplate vAnnuler;

        public ModificationMessageTicket(long No_LigVte)
        {
            _No_LigVte = No_LigVte;
            InitializeComponent();
            vLabelTicket.Text = LoadPack.StringFormat("Message du ticket {0}", Signature.FormatNF525DocumentTicket(No_LigVte));
            Load += ModificationMessageTicket_Load;
        }

        void ModificationMessageTicket_Load(object sender, EventArgs e)
        {
            string message = "";
            SGBDM.Action(this, c =>
            {
                // COALESCE turns a NULL libelle into "", so a ticket without a message opens with
                // an empty box.
                message = Convert.ToString(c.SQLReader(string.Format("SELECT COALESCE(libelle, '') FROM ligvte WHERE no_ligvte = {0}", _No_LigVte)));
            }, t =>
            {
                _Ancien = message ?? "";
                vTextBoxMessage.Text = _Ancien;
                // With the text selected, typing replaces the old message directly.
                vTextBoxMessage.SelectAll();
            });
        }

        /// <summary>Le message saisi.</summary>
        public string Message
        {
            get { return vTextBoxMessage.Text.Trim(); }
        }

        private void vOk_Click(object sender, EventArgs e)
        {
            // The comparison is exact and case-sensitive, so a stored value with trailing spaces
            // differs from its trimmed form and is rewritten.
            if (Message == _Ancien)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // The value written and logged is the one taken at click time.
            string message = Message;
            SGBDM.Action(this, c =>
            {
                Instructions ins = new Instructions();
                // Only the libelle field of the ligvte row keyed by _No_LigVte is updated.
                ins.Add(new InsUpdateMagic("ligvte", new Field[] { new Field("libelle", message) }, _No_LigVte.ToString()));
                c.SendToReplicateur(ins);
                c.Logs.Info(LoadPack.StringFormat("Message du ticket {0} modifié : « {1} » → « {2} »", Signature.FormatNF525DocumentTicket(_No_LigVte), _Ancien, message));
            }, t =>
            {
                DialogResult = DialogResult.OK;
                Close();
            });
        }

        private void vAnnuler_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void InitializeComponent()
        {
            this.vLabelTicket = new VLabel();
            this.vTextBoxMessage = new VTextBox();
            this.vOk = new VButtonTemplate();
            this.vAnnuler = new VButtonTemplate();
            this.SuspendLayout();
            // 
            // vLabelTicket
            // 
            this.vLabelTicket.Location = new Point(12, 12);
            this.vLabelTicket.Name = "vLabelTicket";
            this.vLabelTicket.Size = new Size(376, 16);
            // 
            // vTextBoxMessage
            // 
            this.vTextBoxMessage.Location = new Point(12, 34);
            this.vTextBoxMessage.MaxLength = 255;
            this.vTextBoxMessage.Multiline = true;
            this.vTextBoxMessage.Name = "vTextBoxMessage";
            this.vTextBoxMessage.Size = new Size(376, 80);
            this.vTextBoxMessage.TabIndex = 0;
            // 
            // vOk
            // 
            this.vOk.ButtonTemplate = VButtonTemplateType.OK;
            this.vOk.DialogResult = DialogResult.None;
            this.vOk.Location = new Point(216, 124);
            this.vOk.Name = "vOk";
            this.vOk.Size = new Size(84, 32);
            this.vOk.TabIndex = 1;
            this.vOk.Text = LoadPack.Translate("&Valider");
            this.vOk.Click += new EventHandler(this.vOk_Click);
            // 
            // vAnnuler
            // 
            this.vAnnuler.ButtonTemplate = VButtonTemplateType.Annuler;
            this.vAnnuler.DialogResult = DialogResult.None;
            this.vAnnuler.Location = new Point(304, 124);
            this.vAnnuler.Name = "vAnnuler";
            this.vAnnuler.Size = new Size(84, 32);
            this.vAnnuler.TabIndex = 2;
            this.vAnnuler.Text = LoadPack.Translate("&Annuler");
            this.vAnnuler.Click += new EventHandler(this.vAnnuler_Click);
            // 
            // ModificationMessageTicket
            // 
            this.CancelButton = this.vAnnuler;
            this.ClientSize = new Size(400, 168);
            this.Controls.Add(this.vLabelTicket);
            this.Controls.Add(this.vTextBoxMessage);
            this.Controls.Add(this.vOk);
            this.Controls.Add(this.vAnnuler);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ModificationMessageTicket";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = LoadPack.Translate("Modification du message du ticket");
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
