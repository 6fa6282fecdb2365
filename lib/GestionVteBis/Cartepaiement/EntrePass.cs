/*
 * A dialog that asks for the password of a prepaid card. Each wrong entry is counted, the field is
 * cleared and a hint bubble shows the tries left. The form closes with OK on a match, and with
 * Cancel at the limit or on Annuler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using VegaControl;
using VegaControl.Templates;

namespace GestionVteBis.Cartepaiement
{
    /// <summary>
    /// Mot de passe d'une carte prépayée avant son utilisation en règlement : OK seulement quand le mot saisi est celui de la carte ;
    /// après trois essais faux la fenêtre se ferme en Cancel.
    /// </summary>
    public class EntrePass : VForm
    {
        /// <summary>
        /// The count of wrong entries that closes the form. The third wrong one gives Cancel.
        /// </summary>
        public const int EssaisMax = 3;

        private readonly string _MotDePasse;
        private int _Essais;
        private VLabel vLabel;
        private VTextBox vTextBoxPass;
        private VButtonTemplate vOk;
        private VButtonTemplate vAnnuler;
        /// <summary>
        /// The error bubble currently shown. It is closed before each new check and when the form
        /// closes.
        /// </summary>
        private VCtrlHotSpot _HotSpot;

        public EntrePass(string MotDePasse)
        {
            // A null password becomes "", so an empty entry then matches.
            _MotDePasse = MotDePasse ?? "";
            InitializeComponent();
        }

        /// <summary>Nombre d'essais faux</summary>
        public int Essais { get { return _Essais; } }

        /// <summary>Vérifie le mot saisi ; vrai s'il est juste.</summary>
        public bool Verifier(string Saisie)
        {
            // The comparison is ordinal, so case matters. Only wrong entries are counted.
            if (string.Equals(Saisie ?? "", _MotDePasse, StringComparison.Ordinal))
                return true;
            _Essais++;
            return false;
        }

        private void vOk_Click(object sender, EventArgs e)
        {
            // Closes the earlier bubble first, so that only one bubble is ever open.
            if (_HotSpot != null)
            {
                _HotSpot.Close();
                _HotSpot = null;
            }
            if (Verifier(vTextBoxPass.Text))
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else if (_Essais >= EssaisMax)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else
            {
                vTextBoxPass.Text = "";
                _HotSpot = new VCtrlHotSpot(vTextBoxPass, LoadPack.Translate("Mot de passe"),
                    LoadPack.StringFormat("Mot de passe incorrect ({0} essai(s) restant(s))", EssaisMax - _Essais), AvForm.HotSpot.VCtrlHotSpotMode.Manual);
                vTextBoxPass.Focus();
            }
        }

        private void vAnnuler_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Closes any open bubble so that it doesn't stay on screen after the form.
            if (_HotSpot != null) _HotSpot.Close();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Both buttons have DialogResult None, so a click doesn't close the form by itself. Their
        /// handlers set the result.
        /// </summary>
        private void InitializeComponent()
        {
            this.vLabel = new VLabel();
            this.vTextBoxPass = new VTextBox();
            this.vOk = new VButtonTemplate();
            this.vAnnuler = new VButtonTemplate();
            this.SuspendLayout();
            this.vLabel.Location = new Point(12, 14);
            this.vLabel.Name = "vLabel";
            this.vLabel.Size = new Size(250, 16);
            this.vLabel.Text = LoadPack.Translate("Mot de passe de la carte pré-payée :");
            this.vTextBoxPass.Location = new Point(12, 34);
            this.vTextBoxPass.Name = "vTextBoxPass";
            this.vTextBoxPass.PasswordChar = '*';
            this.vTextBoxPass.Size = new Size(250, 20);
            this.vTextBoxPass.TabIndex = 0;
            this.vOk.ButtonTemplate = VButtonTemplateType.OK;
            this.vOk.DialogResult = DialogResult.None;
            this.vOk.Location = new Point(90, 64);
            this.vOk.Name = "vOk";
            this.vOk.Size = new Size(84, 32);
            this.vOk.TabIndex = 1;
            this.vOk.Text = LoadPack.Translate("&Valider");
            this.vOk.Click += new EventHandler(this.vOk_Click);
            this.vAnnuler.ButtonTemplate = VButtonTemplateType.Annuler;
            this.vAnnuler.DialogResult = DialogResult.None;
            this.vAnnuler.Location = new Point(178, 64);
            this.vAnnuler.Name = "vAnnuler";
            this.vAnnuler.Size = new Size(84, 32);
            this.vAnnuler.TabIndex = 2;
            this.vAnnuler.Text = LoadPack.Translate("&Annuler");
            this.vAnnuler.Click += new EventHandler(this.vAnnuler_Click);
            this.AcceptButton = this.vOk;
            this.CancelButton = this.vAnnuler;
            this.ClientSize = new Size(274, 106);
            this.Controls.Add(this.vLabel);
            this.Controls.Add(this.vTextBoxPass);
            this.Controls.Add(this.vOk);
            this.Controls.Add(this.vAnnuler);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "EntrePass";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = LoadPack.Translate("Carte pré-payée");
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
