/*
 * Shows a modal dialog that asks for a supervisor's identifier and password to grant rights the
 * current user lacks. The constructor lays out fixed-position controls and lists the missing
 * rights through VBVerrouNext.Decrire. Each Valider press passes the context, the entered
 * credentials and the missing rights to VBVerrouNext.Verifier. A granted supervisor is kept in
 * Accord and closes the dialog with OK. Otherwise the refusal reason is shown and the user can try
 * again; the caller reads Accord only after ShowDialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using IOLicence;
using LoadResources;
using RepGestionBase;
using VegaControl;
using VegaControl.Templates;

namespace AvControl
{
    /// <summary>
    /// La fenêtre de l'invite de droits : ce qui est demandé, l'identifiant et le mot de passe du superviseur ; Valider les vérifie
    /// (VBVerrouNext.Verifier) et ferme la fenêtre s'ils accordent les droits, sinon dit pourquoi et laisse recommencer.
    /// </summary>
    internal class FenetreVerrou : VForm
    {
        readonly ContexteMetier _Contexte;
        readonly List<QDroit> _Manquants;
        readonly VTextBox _Identifiant = new VTextBox();
        readonly VTextBox _MotDePasse = new VTextBox();
        readonly VLabel _Refus = new VLabel();

        public FenetreVerrou(ContexteMetier Contexte, List<QDroit> Manquants)
        {
            _Contexte = Contexte;
            _Manquants = Manquants;
            // Turned off so the dialog never reuses a saved position or size; VForm then skips
            // reading and writing its position file.
            SauvePos = false;
            Text = LoadPack.Translate("Autorisation requise");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 228);

            PictureBox verrou = new PictureBox { Image = LoadPack.Images("Verrou", 48), SizeMode = PictureBoxSizeMode.CenterImage };
            verrou.SetBounds(12, 12, 48, 48);
            VLabel explication = new VLabel
            {
                Text = LoadPack.StringFormat("Vous n'avez pas le droit de faire cette action ({0}).\nUn superviseur peut l'autoriser :", VBVerrouNext.Decrire(Manquants)),
                AutoSize = false,
            };
            explication.SetBounds(70, 12, 338, 52);
            VLabel lIdentifiant = new VLabel { Text = LoadPack.Translate("Identifiant"), AutoSize = false };
            lIdentifiant.SetBounds(70, 74, 110, 20);
            _Identifiant.SetBounds(180, 72, 228, 20);
            VLabel lMotDePasse = new VLabel { Text = LoadPack.Translate("Mot de passe"), AutoSize = false };
            lMotDePasse.SetBounds(70, 102, 110, 20);
            _MotDePasse.SetBounds(180, 100, 228, 20);
            _MotDePasse.UseSystemPasswordChar = true;
            _Refus.ForeColor = Color.Firebrick;
            _Refus.AutoSize = false;
            _Refus.SetBounds(70, 128, 338, 36);

            VButtonTemplate valider = new VButtonTemplate { ButtonTemplate = VButtonTemplateType.OK, Text = LoadPack.Translate("&Valider") };
            // With None, a click (or Enter, through AcceptButton) does not close the dialog on its
            // own; only Valider closes it, and only when the rights are granted.
            valider.DialogResult = DialogResult.None;
            valider.SetBounds(204, 176, 100, 40);
            valider.Click += (s, e) => Valider();
            VButtonTemplate annuler = new VButtonTemplate { ButtonTemplate = VButtonTemplateType.Annuler, Text = LoadPack.Translate("&Annuler") };
            annuler.SetBounds(308, 176, 100, 40);
            AcceptButton = valider;
            // Escape or Annuler closes without setting DialogResult to OK, so Accord stays null
            // and the caller treats the request as refused.
            CancelButton = annuler;
            Controls.AddRange(new Control[] { verrou, explication, lIdentifiant, _Identifiant, lMotDePasse, _MotDePasse, _Refus, valider, annuler });
            vToolTip.SetToolTip(_Identifiant, LoadPack.Translate("Identifiant (ou numéro de profil) du superviseur"));
        }

        /// <summary>Le superviseur qui a accordé les droits (null tant que rien n'est accordé).</summary>
        public VBVerrouNext.Superviseur Accord { get; private set; }

        void Valider()
        {
            string refus;
            Cursor = Cursors.WaitCursor;
            try
            {
                Accord = VBVerrouNext.Verifier(_Contexte, _Identifiant.Text, _MotDePasse.Text, _Manquants, out refus);
            }
            catch (Exception ex)
            {
                // A failure during verification, such as a database error, is logged and its
                // message shown as the refusal, so the dialog stays open for another try.
                _Contexte.Logs.Error(ex);
                refus = ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // Any non-null result means the identifier, password and supervisor rights all passed
            // the checks.
            if (Accord != null)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            _Refus.Text = refus;
            // Only the password is cleared, so a retry keeps the typed identifier and the focus
            // lands on the field to re-enter.
            _MotDePasse.Text = "";
            _MotDePasse.Focus();
        }
    }
}
