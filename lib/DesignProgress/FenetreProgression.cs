/*
 * Shows a modeless progress dialog for a running Traitment. A Windows Forms timer polls the
 * processing's Stats every 200 ms on the interface thread and updates the step label and the bar.
 * The Annuler button forwards a cancel request, and Fermer closes and disposes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LoadResources;
using TemplateObjet;

namespace DesignProgress
{
    /// <summary>
    /// La fenêtre d'avancement d'un traitement : son texte, l'étape en cours, la barre d'avancement (Stats) et le bouton
    /// Annuler, qui demande l'annulation du traitement (il s'arrête à son prochain CancelCheck).
    /// </summary>
    internal class FenetreProgression : Form
    {
        readonly ProgressTraitment _Traitment;
        readonly Label _Texte = new Label();
        readonly Label _Etape = new Label();
        readonly ProgressBar _Barre = new ProgressBar();
        readonly Button _Annuler = new Button();
        readonly Timer _Rafraichir = new Timer();

        public FenetreProgression(ProgressTraitment Traitment, string Texte)
        {
            _Traitment = Traitment;
            Text = LoadPack.Translate("Veuillez patienter…");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // With no control box, the dialog has no close button of its own.
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 120);

            _Texte.SetBounds(12, 10, 356, 20);
            _Texte.Text = string.IsNullOrEmpty(Texte) ? LoadPack.Translate("Traitement en cours") : LoadPack.Translate(Texte);
            _Etape.SetBounds(12, 32, 356, 18);
            _Barre.SetBounds(12, 54, 356, 18);
            _Barre.Style = ProgressBarStyle.Marquee;
            _Annuler.SetBounds(288, 82, 80, 26);
            _Annuler.Text = LoadPack.Translate("Annuler");
            _Annuler.Click += (s, e) =>
            {
                // The button is disabled first; Rafraichir stops overwriting the step label while
                // it is disabled, so "Annulation en cours…" stays visible.
                _Annuler.Enabled = false;
                _Etape.Text = LoadPack.Translate("Annulation en cours…");
                _Traitment.Cancel();
            };
            Controls.AddRange(new Control[] { _Texte, _Etape, _Barre, _Annuler });

            _Rafraichir.Interval = 200;
            _Rafraichir.Tick += (s, e) => Rafraichir();
            _Rafraichir.Start();
        }

        void Rafraichir()
        {
            ProgressStats stats = _Traitment.Stats;
            ProgressStep[] etapes = stats.Steps;
            if (_Annuler.Enabled && etapes.Length > 0 && stats.CurrentStepIndex >= 0 && stats.CurrentStepIndex < etapes.Length)
                _Etape.Text = etapes[stats.CurrentStepIndex].Titre;
            // With a known total, the bar runs on a 0–1000 scale: 37 made out of 120 gives 37 ×
            // 1000 / 120 = 308, and values outside the range are clamped. With no total, it stays
            // in marquee mode.
            if (stats.CurrentNbToDo > 0)
            {
                _Barre.Style = ProgressBarStyle.Continuous;
                _Barre.Maximum = 1000;
                _Barre.Value = (int)Math.Max(0, Math.Min(1000, stats.CurrentNbMade * 1000 / stats.CurrentNbToDo));
            }
            else
                _Barre.Style = ProgressBarStyle.Marquee;
        }

        public void Fermer()
        {
            // The timer is stopped before the form is disposed, so no tick reads Stats on a closed
            // window.
            _Rafraichir.Stop();
            _Rafraichir.Dispose();
            Close();
            Dispose();
        }
    }
}
