// Stand-in for the card payment terminal (TPE: "terminal de paiement électronique") that the till drives over a serial line with the
// Concert protocol. Nothing is sent to a device: the request the till would send is written as a file in the folder given by the
// start's setting RALRIFEN_TPE, and the terminal's answer is read back from that folder (whoever plays the terminal — a person, a test —
// writes it). The terminal is active (OptionTpe.Actif) only when the setting is given.
//   request  <folder>/NNNNNN.demande : one Concert message line  PP MMMMMMMM R M T DDD XXXXXXXXXX  (no spaces):
//            PP till number (2 digits), MMMMMMMM amount in cents (8 digits), R answer wanted (1), M mode (1 = card), T type (0 = debit),
//            DDD ISO 4217 numeric currency code, XXXXXXXXXX private data (10 characters, spaces)
//   answer   <folder>/NNNNNN.reponse : PP S MMMMMMMM ... where S is the status: '0' accepted, 'R' accepted after a voice authorisation
//            ("redite"), any other value refused. The amount of the answer is the amount paid.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using LoadResources;
using logger;
using RepMetier.MsgLog;

namespace ProtConcert
{
    /// <summary>État d'une transaction du terminal de paiement.</summary>
    public enum StatTpe
    {
        /// <summary>Demande envoyée, réponse attendue</summary>
        TpeAttente = 0,
        /// <summary>Paiement accepté par le terminal</summary>
        TpePaye = 1,
        /// <summary>Paiement accepté après autorisation vocale (réponse « redite » par le terminal)</summary>
        TpeRidere = 2,
        /// <summary>Paiement refusé par le terminal</summary>
        TpeRefuse = 3,
        /// <summary>Transaction abandonnée à la caisse</summary>
        TpeAbandon = 4,
        /// <summary>Le terminal n'a pas pu être joint</summary>
        TpeErreur = 5
    }

    /// <summary>Réponse du terminal à une demande de paiement.</summary>
    public class TpeEventArgs : EventArgs
    {
        public readonly StatTpe CodeTpe;
        /// <summary>Montant payé annoncé par le terminal</summary>
        public readonly decimal Montant;
        /// <summary>Message du terminal tel que reçu (vide sans réponse)</summary>
        public readonly string Reponse;

        public TpeEventArgs(StatTpe CodeTpe, decimal Montant, string Reponse)
        {
            this.CodeTpe = CodeTpe;
            this.Montant = Montant;
            this.Reponse = Reponse ?? "";
        }
    }

    /// <summary>Ligne série du terminal : ici le dossier où la demande est déposée et où la réponse est lue.</summary>
    public class PortTpe
    {
        public readonly string Dossier;

        public PortTpe(string Dossier)
        {
            this.Dossier = Dossier;
        }

        /// <summary>Écrit la demande ; rend son numéro (nom des fichiers de la demande et de la réponse).</summary>
        public string Envoyer(string Message)
        {
            Directory.CreateDirectory(Dossier);
            int numero = 1;
            foreach (string f in Directory.GetFiles(Dossier, "*.demande"))
            {
                int n;
                if (int.TryParse(Path.GetFileNameWithoutExtension(f), out n) && n >= numero) numero = n + 1;
            }
            string nom = numero.ToString("000000");
            File.WriteAllText(Path.Combine(Dossier, nom + ".demande"), Message + "\n", Encoding.ASCII);
            return nom;
        }

        /// <summary>La réponse du terminal à la demande, ou null tant qu'il n'a pas répondu.</summary>
        public string LireReponse(string Numero)
        {
            string chemin = Path.Combine(Dossier, Numero + ".reponse");
            if (!File.Exists(chemin)) return null;
            try
            {
                return File.ReadAllText(chemin, Encoding.ASCII).Trim();
            }
            catch (IOException)
            {
                return null; // en cours d'écriture
            }
        }
    }

    /// <summary>Paiement par carte d'un montant sur le terminal : envoie la demande, affiche l'attente, rend la réponse au demandeur.</summary>
    public class Tpe
    {
        private readonly decimal _Montant;
        private readonly int _Caisse;
        private readonly string _CodeMonnaie;
        private readonly PortTpe _Port;
        private readonly Form _Owner;
        private readonly EventHandler<TpeEventArgs> _Retour;
        private readonly UMsgLogCSTRights _Log;

        public Tpe(decimal Montant, int Caisse, string CodeMonnaie, PortTpe Port, Form Owner, EventHandler<TpeEventArgs> Retour, UMsgLogCSTRights Log)
        {
            _Montant = Montant;
            _Caisse = Caisse;
            _CodeMonnaie = CodeMonnaie;
            _Port = Port;
            _Owner = Owner;
            _Retour = Retour;
            _Log = Log;
        }

        /// <summary>Message Concert de la demande de débit.</summary>
        public static string MessageDemande(int Caisse, decimal Montant, string CodeMonnaie)
        {
            long centimes = (long)Math.Round(Montant * 100m, MidpointRounding.AwayFromZero);
            string devise = (CodeMonnaie ?? "").Trim();
            if (devise.Length != 3) devise = "978";
            return string.Format(CultureInfo.InvariantCulture, "{0:00}{1:00000000}110{2}{3}", Caisse % 100, centimes, devise, new string(' ', 10));
        }

        /// <summary>Lit le message de réponse du terminal.</summary>
        public static TpeEventArgs LireMessageReponse(string Reponse)
        {
            if (string.IsNullOrEmpty(Reponse) || Reponse.Length < 3)
                return new TpeEventArgs(StatTpe.TpeErreur, 0m, Reponse);
            decimal montant = 0m;
            long centimes;
            if (Reponse.Length >= 11 && long.TryParse(Reponse.Substring(3, 8), NumberStyles.None, CultureInfo.InvariantCulture, out centimes))
                montant = centimes / 100m;
            switch (Reponse[2])
            {
                case '0':
                    return new TpeEventArgs(StatTpe.TpePaye, montant, Reponse);
                case 'R':
                    return new TpeEventArgs(StatTpe.TpeRidere, montant, Reponse);
                default:
                    return new TpeEventArgs(StatTpe.TpeRefuse, montant, Reponse);
            }
        }

        /// <summary>Envoie la demande et ouvre la fenêtre d'attente de la réponse du terminal.</summary>
        public void Run()
        {
            string message = MessageDemande(_Caisse, _Montant, _CodeMonnaie);
            if (_Log != null)
            {
                _Log.InsertLog();
            }
            ULog.AppLog.Info(LoadPack.StringFormat("TPE : demande de paiement de {0} (caisse {1}) : {2}", _Montant, _Caisse, message));
            string numero;
            try
            {
                numero = _Port.Envoyer(message);
            }
            catch (Exception e)
            {
                ULog.AppLog.Warning(e, LoadPack.Translate("TPE : le terminal de paiement ne répond pas"));
                var erreur = new CommunicationTpe(_Montant, null, null);
                _Retour?.Invoke(erreur, new TpeEventArgs(StatTpe.TpeErreur, 0m, ""));
                return;
            }
            var fenetre = new CommunicationTpe(_Montant, _Port, numero);
            fenetre.Reponse += (sender, e) =>
            {
                ULog.AppLog.Info(LoadPack.StringFormat("TPE : réponse {0} pour la demande {1}", e.CodeTpe, numero));
                _Retour?.Invoke(sender, e);
            };
            if (_Owner != null)
                fenetre.Show(_Owner);
            else
                fenetre.Show();
        }
    }

    /// <summary>Fenêtre d'attente de la réponse du terminal ; l'abandon rend TpeAbandon.</summary>
    public class CommunicationTpe : Form
    {
        private readonly PortTpe _Port;
        private readonly string _Numero;
        private readonly Timer _Timer = new Timer();
        private readonly Label _Label = new Label();
        private readonly Button _Abandon = new Button();
        private bool _Repondu;

        /// <summary>Réponse du terminal (ou abandon)</summary>
        public event EventHandler<TpeEventArgs> Reponse;

        public CommunicationTpe(decimal Montant, PortTpe Port, string Numero)
        {
            _Port = Port;
            _Numero = Numero;
            Text = LoadPack.Translate("Terminal de paiement");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(320, 100);
            _Label.SetBounds(12, 12, 296, 40);
            _Label.Text = LoadPack.StringFormat("Paiement de {0:n2} : suivez les instructions du terminal", Montant);
            _Abandon.SetBounds(220, 64, 88, 24);
            _Abandon.Text = LoadPack.Translate("Abandonner");
            _Abandon.Click += (s, e) => Terminer(new TpeEventArgs(StatTpe.TpeAbandon, 0m, ""));
            Controls.Add(_Label);
            Controls.Add(_Abandon);
            _Timer.Interval = 300;
            _Timer.Tick += (s, e) => Lire();
            if (_Port != null) _Timer.Start();
        }

        private void Lire()
        {
            string reponse = _Port.LireReponse(_Numero);
            if (reponse != null)
                Terminer(Tpe.LireMessageReponse(reponse));
        }

        private void Terminer(TpeEventArgs e)
        {
            if (_Repondu) return;
            _Repondu = true;
            _Timer.Stop();
            Reponse?.Invoke(this, e);
            if (!IsDisposed && e.CodeTpe != StatTpe.TpePaye && e.CodeTpe != StatTpe.TpeRidere)
                CloseFrom();
        }

        /// <summary>Ferme la fenêtre d'attente.</summary>
        public void CloseFrom()
        {
            _Timer.Stop();
            if (!IsDisposed) Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _Timer.Stop();
            if (!_Repondu)
            {
                _Repondu = true;
                Reponse?.Invoke(this, new TpeEventArgs(StatTpe.TpeAbandon, 0m, ""));
            }
            base.OnFormClosed(e);
        }
    }
}

namespace ProtConcert.OptionTPE
{
    /// <summary>Paramétrage du port du terminal : le dossier de la ligne (RALRIFEN_TPE).</summary>
    public class TpePortOption
    {
        public string Dossier;

        public TpePortOption(string Dossier)
        {
            this.Dossier = Dossier;
        }

        public PortTpe CreatePort()
        {
            return new PortTpe(Dossier);
        }
    }

    /// <summary>Paramétrage du terminal de paiement de la caisse.</summary>
    public static class OptionTpe
    {
        /// <summary>Nom du réglage de la ligne du terminal (dossier)</summary>
        public const string Reglage = "RALRIFEN_TPE";

        /// <summary>Le terminal est branché (réglage donné)</summary>
        public static bool Actif { get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(Reglage)); } }

        /// <summary>Monnaie des paiements (code ISO 4217 numérique ; RALRIFEN_TPE_MONNAIE, défaut 978 = euro)</summary>
        public static string CodeMonnaie
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("RALRIFEN_TPE_MONNAIE");
                return string.IsNullOrEmpty(v) ? "978" : v;
            }
        }

        public static TpePortOption TpePort { get { return new TpePortOption(Environment.GetEnvironmentVariable(Reglage) ?? ""); } }
    }
}
