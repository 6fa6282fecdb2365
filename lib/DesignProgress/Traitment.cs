using System;
using System.Threading;
using System.Windows.Forms;
using LoadResources;
using logger;
using TemplateObjet;

namespace DesignProgress
{
    /// <summary>
    /// Un traitement d'écran : son travail (TraitmentProc) tourne sur un fil à part pendant que la fenêtre qui l'a lancé reste
    /// dessinée ; s'il dure plus de QuietTime secondes, une fenêtre montre son avancement et permet de l'annuler. Sa fin
    /// (TraitmentComplete) est appelée sur le fil de l'interface ; une erreur que la fin ne prend pas en charge est montrée
    /// à l'utilisateur et écrite au journal. Sans interface (pas de boucle de messages), le travail et sa fin s'exécutent
    /// à la suite sur le fil appelant.
    /// </summary>
    public class Traitment : ProgressTraitment
    {
        /// <summary>Le travail d'un traitement : il tourne hors de l'interface et rend compte de son avancement dans Stats.</summary>
        public delegate void TraitmentProcEventHandler(Traitment Source, ProgressStats Stats);

        /// <summary>
        /// La fin d'un traitement, dans l'interface : Error est l'exception du travail (null s'il a réussi) ; mettre ExceptionHandled
        /// à vrai évite que l'erreur soit montrée à l'utilisateur.
        /// </summary>
        public delegate void TraitmentCompleteEventHandler(Traitment Source, Exception Error, ref bool ExceptionHandled);

        FenetreProgression _Fenetre;
        Thread _Fil;
        volatile bool _Termine;
        Exception _Erreur;

        public Traitment() : this(null) { }

        public Traitment(string Titre) : base(null, Titre)
        {
        }

        /// <summary>Le délai (secondes) avant que la fenêtre d'avancement n'apparaisse ; 0 : tout de suite.</summary>
        public int QuietTime = 1;

        /// <summary>Le délai (millisecondes) avant la fenêtre d'avancement quand il est donné ainsi ; sinon QuietTime.</summary>
        protected int DelaiFenetreMs = -1;

        double Delai { get { return DelaiFenetreMs >= 0 ? DelaiFenetreMs / 1000.0 : QuietTime; } }

        /// <summary>Le texte de la fenêtre d'avancement (son titre par défaut).</summary>
        protected string Message;

        /// <summary>Faux : la fenêtre d'avancement n'apparaît jamais.</summary>
        public bool AvecFenetre = true;

        public event TraitmentProcEventHandler TraitmentProc;
        public event TraitmentCompleteEventHandler TraitmentComplete;

        /// <summary>Ajoute un travail (écriture enchaînée).</summary>
        public Traitment OnDo(TraitmentProcEventHandler Proc)
        {
            TraitmentProc += Proc;
            return this;
        }

        /// <summary>Ajoute une fin (écriture enchaînée).</summary>
        public Traitment OnEnd(TraitmentCompleteEventHandler Fin)
        {
            TraitmentComplete += Fin;
            return this;
        }

        /// <summary>Lance le travail et rend la main aussitôt ; la fin est appelée sur le fil de Owner (la fenêtre qui attend).</summary>
        public void BeginExecute(Form Owner)
        {
            Form proprietaire = Owner ?? Form.ActiveForm;
            if (proprietaire == null || proprietaire.IsDisposed || !proprietaire.IsHandleCreated || !(Application.MessageLoop || proprietaire.Visible))
            {
                Executer();
                Terminer(proprietaire);
                return;
            }
            Demarrer();
            System.Windows.Forms.Timer minuterie = new System.Windows.Forms.Timer { Interval = 50 };
            DateTime debut = DateTime.Now;
            minuterie.Tick += (s, e) =>
            {
                if (_Termine)
                {
                    minuterie.Stop();
                    minuterie.Dispose();
                    _Fil.Join();
                    Terminer(proprietaire);
                }
                else if (_Fenetre == null && AvecFenetre && (DateTime.Now - debut).TotalSeconds >= Delai)
                    OuvrirFenetre(proprietaire);
            };
            minuterie.Start();
        }

        /// <summary>
        /// Exécute le travail et attend sa fin (la fin comprise) ; dans l'interface, les fenêtres restent dessinées pendant
        /// l'attente et la fenêtre d'avancement apparaît après QuietTime secondes.
        /// </summary>
        public override void Execute(params object[] donnees)
        {
            base.Execute(donnees);
            Form proprietaire = Form.ActiveForm;
            if (!AvecInterface)
            {
                Executer();
                Terminer(proprietaire);
                return;
            }
            Demarrer();
            DateTime debut = DateTime.Now;
            while (!_Fil.Join(20))
            {
                if (_Fenetre == null && AvecFenetre && (DateTime.Now - debut).TotalSeconds >= Delai)
                    OuvrirFenetre(proprietaire);
                Application.DoEvents();
            }
            Terminer(proprietaire);
        }

        /// <summary>Ferme la fenêtre d'avancement (avant d'ouvrir une autre fenêtre depuis la fin, par exemple).</summary>
        public void CloseProgressWindow()
        {
            FenetreProgression fenetre = _Fenetre;
            _Fenetre = null;
            if (fenetre == null || fenetre.IsDisposed) return;
            if (fenetre.InvokeRequired) fenetre.BeginInvoke(new MethodInvoker(fenetre.Fermer));
            else fenetre.Fermer();
        }

        void Demarrer()
        {
            _Termine = false;
            _Fil = new Thread(() =>
            {
                try
                {
                    Executer();
                }
                finally
                {
                    _Termine = true;
                }
            });
            _Fil.IsBackground = true;
            _Fil.Name = Name ?? "Traitment";
            _Fil.Start();
        }

        /// <summary>Le travail : chaque TraitmentProc, l'erreur gardée pour la fin.</summary>
        void Executer()
        {
            _Erreur = null;
            try
            {
                if (TraitmentProc != null) TraitmentProc(this, Stats);
            }
            catch (Exception ex)
            {
                _Erreur = ex;
            }
        }

        void OuvrirFenetre(Form proprietaire)
        {
            _Fenetre = new FenetreProgression(this, Message ?? Name);
            _Fenetre.Show(proprietaire != null && !proprietaire.IsDisposed ? proprietaire : null);
        }

        /// <summary>La fin : ferme la fenêtre d'avancement, appelle TraitmentComplete, montre l'erreur que personne n'a prise en charge.</summary>
        void Terminer(Form proprietaire)
        {
            CloseProgressWindow();
            Exception erreur = _Erreur;
            bool prise = false;
            try
            {
                if (TraitmentComplete != null) TraitmentComplete(this, erreur, ref prise);
            }
            catch (Exception ex)
            {
                if (erreur == null) erreur = ex;
                prise = false;
            }
            if (erreur != null && !prise)
                MontrerErreur(proprietaire, erreur, Logs);
        }

        /// <summary>
        /// Vrai si l'application a une interface : sa boucle de messages tourne, ou une de ses fenêtres est montrée (pendant Load et
        /// Shown de la première fenêtre, Mono n'est pas encore dans la boucle de messages).
        /// </summary>
        static bool AvecInterface
        {
            get
            {
                if (Application.MessageLoop) return true;
                foreach (Form f in Application.OpenForms)
                    if (f.Visible && f.IsHandleCreated) return true;
                return false;
            }
        }

        /// <summary>Écrit l'erreur au journal et la montre à l'utilisateur (une annulation demandée par l'utilisateur n'est pas montrée, ni une erreur dont la fenêtre est fermée).</summary>
        internal static void MontrerErreur(IWin32Window proprietaire, Exception erreur, ULog journal)
        {
            CancelException annulation = erreur as CancelException;
            if (annulation != null)
            {
                journal.Info(LoadPack.Translate("Traitement annulé"));
                return;
            }
            journal.Error(erreur);
            // la fenêtre qui attendait a été fermée : personne à qui la montrer, elle reste au journal
            if (!AvecInterface || (proprietaire is Control && ((Control)proprietaire).IsDisposed)) return;
            UEG_Exception codee = erreur as UEG_Exception;
            string titre = codee != null ? codee.UError.Titre : LoadPack.Translate("Erreur");
            string texte = codee != null ? codee.UError.Message + Environment.NewLine + Environment.NewLine + codee.UError.Solution : erreur.Message;
            MessageBox.Show(proprietaire, texte, titre, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
