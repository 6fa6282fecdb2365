using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using CustomReports;
using DesignProgress;
using LoadResources;
using logger;
using RepGestionBase;

namespace LienSGBDM.Impressions
{
    /// <summary>Une édition que VReporter construit et montre : son titre, et ses pages rendues pour un contexte et une culture.</summary>
    public interface IEdition
    {
        string Titre { get; }
        CustomReportFormater Construire(ContexteMetier Contexte, CultureInfo Culture);
    }

    /// <summary>
    /// L'aperçu des éditions : le document est construit hors de l'interface, enregistré en PDF dans le dossier des impressions
    /// (RALRIFEN_IMPRESSIONS, sinon ralrifen/impressions dans le dossier temporaire), puis montré dans une fenêtre d'aperçu d'où
    /// l'utilisateur l'ouvre (visionneuse du système) ou le ferme.
    /// </summary>
    public static class VReporter
    {
        /// <summary>Le dossier où les éditions sont enregistrées.</summary>
        internal static string DossierImpressions
        {
            get
            {
                string dossier = Environment.GetEnvironmentVariable("RALRIFEN_IMPRESSIONS");
                if (string.IsNullOrEmpty(dossier)) dossier = Path.Combine(Path.GetTempPath(), "ralrifen", "impressions");
                Directory.CreateDirectory(dossier);
                return dossier;
            }
        }

        /// <summary>
        /// Construit l'édition et en montre l'aperçu au-dessus de Fenetre. Appelé depuis le travail d'un écran (hors de l'interface),
        /// il construit sur place et montre l'aperçu sur le fil de la fenêtre.
        /// </summary>
        public static void BuildAndPreview(Form Fenetre, IEdition Edition, CultureInfo Culture)
        {
            if (Fenetre != null && Fenetre.IsHandleCreated && Fenetre.InvokeRequired)
            {
                string fichier = Enregistrer(Edition.Construire(new ContexteFrontEnd(new Traitment(Edition.Titre)), Culture), Edition.Titre);
                if (fichier != null) Fenetre.BeginInvoke(new MethodInvoker(() => Montrer(Fenetre, fichier, Edition.Titre)));
                return;
            }
            string pdf = null;
            SGBDM.Action(Fenetre, c => pdf = Enregistrer(Edition.Construire(c, Culture), Edition.Titre), t =>
            {
                if (pdf != null) Montrer(Fenetre, pdf, Edition.Titre);
            });
        }

        /// <summary>
        /// Construit un document (Construire, sur un contexte de l'écran, hors de l'interface ; null : rien à imprimer), l'enregistre et
        /// en montre l'aperçu ; Fin est appelé ensuite. Erreur : vrai si l'erreur est prise en charge, sinon elle est montrée.
        /// </summary>
        public static void LoadPrintEnvAndLaunch(Control Fenetre, Func<ContexteMetier, CustomReportFormater> Construire, Action Fin, Func<Exception, bool> Erreur)
        {
            Form fenetre = Fenetre as Form ?? (Fenetre != null ? Fenetre.FindForm() : null);
            string titre = fenetre != null ? fenetre.Text : LoadPack.Translate("Impression");
            string pdf = null;
            SGBDM.Action(fenetre, c => pdf = Enregistrer(Construire(c), titre), t =>
            {
                if (pdf != null) Montrer(fenetre, pdf, titre);
                if (Fin != null) Fin();
            }, Erreur == null ? (Func<Traitment, Exception, bool>)null : (t, ex) => Erreur(ex));
        }

        /// <summary>Enregistre le document en PDF ; null s'il n'y a rien (pas de document).</summary>
        static string Enregistrer(CustomReportFormater Document, string Titre)
        {
            if (Document == null) return null;
            string nom = string.Join("_", (string.IsNullOrEmpty(Titre) ? "edition" : Titre).Split(Path.GetInvalidFileNameChars())).Replace(' ', '_');
            string fichier = Path.Combine(DossierImpressions, string.Format("{0}-{1:yyyyMMdd-HHmmss-fff}.pdf", nom, DateTime.Now));
            Document.SavePDF(fichier);
            ULog.AppLog.Info(LoadPack.StringFormat("Édition « {0} » enregistrée : {1}", Titre, fichier));
            return fichier;
        }

        static void Montrer(Form Proprietaire, string Fichier, string Titre)
        {
            if (!Application.MessageLoop && (Proprietaire == null || !Proprietaire.Visible)) return;
            new Apercu(Fichier, Titre).Show();
        }

        /// <summary>La fenêtre d'aperçu : le titre de l'édition, son fichier, Ouvrir (visionneuse du système) et Fermer.</summary>
        class Apercu : Form
        {
            public Apercu(string Fichier, string Titre)
            {
                Text = LoadPack.StringFormat("Aperçu : {0}", Titre);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = new Size(460, 120);
                Label texte = new Label { Text = LoadPack.StringFormat("L'édition « {0} » est prête :", Titre), AutoSize = false };
                texte.SetBounds(12, 12, 436, 20);
                TextBox chemin = new TextBox { Text = Fichier, ReadOnly = true };
                chemin.SetBounds(12, 36, 436, 20);
                Button ouvrir = new Button { Text = LoadPack.Translate("Ouvrir") };
                ouvrir.SetBounds(276, 80, 80, 28);
                ouvrir.Click += (s, e) =>
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo("xdg-open", "\"" + Fichier + "\"") { UseShellExecute = false });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, LoadPack.Translate("Ouverture impossible"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                Button fermer = new Button { Text = LoadPack.Translate("Fermer"), DialogResult = DialogResult.Cancel };
                fermer.SetBounds(368, 80, 80, 28);
                fermer.Click += (s, e) => Close();
                CancelButton = fermer;
                Controls.AddRange(new Control[] { texte, chemin, ouvrir, fermer });
            }
        }
    }
}
