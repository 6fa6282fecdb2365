using System;
using System.Globalization;
using System.Windows.Forms;
using DesignProgress;
using IOLicence;
using LoadResources;
using logger;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace LienSGBDM
{
    /// <summary>
    /// Le lien des écrans avec la base : le pool de connexions (ListeConnexions), la session du poste (Replicateur : utilisateur,
    /// droits de son profil, jeton du magasin et de la caisse, service, licence, paramètres), et Action, qui exécute le travail d'un
    /// écran hors de l'interface sur un contexte métier (ContexteFrontEnd) pendant que sa fenêtre attend, désactivée.
    /// Chaque contexte des écrans est un SGBDM : ForceRefresh y demande que la fenêtre soit redessinée après le travail.
    /// </summary>
    public abstract class SGBDM : ContexteMetier
    {
        static ReplicateurClient _Replicateur = new ReplicateurClient(null, new ReplicateurClient.Jeton("", 0), new ReplicateurClient.Service(0, 0), new Rights(false), null, null);

        protected SGBDM(ProgressTraitment Traitment, ISqlConnectionsPool Pool) : base(Traitment, Pool)
        {
        }

        /// <summary>Le pool de connexions de la base ouverte (null avant Connecter).</summary>
        public static SqlConnectionsPool ListeConnexions { get; private set; }

        /// <summary>La session du poste : utilisateur, droits, jeton, service, licence, paramètres.</summary>
        public static ReplicateurClient Replicateur { get { return _Replicateur; } }

        /// <summary>Vrai : la fenêtre qui a lancé le travail (Action) est redessinée après lui, ses données ayant changé.</summary>
        public bool ForceRefresh { get; set; }

        /// <summary>
        /// Ouvre la session du poste sur la base : le profil et le magasin de ses paramètres (UserParams.No_Profil, No_Magasin),
        /// ses droits lus dans la base (groupes de droits du profil), la caisse qu'il tient (0 : aucune ; un poste de caisse s'identifie
        /// par la clé de sa caisse, TokenKind.Keycode, sinon par le profil, TokenKind.Login), la licence.
        /// Le profil doit exister et ne pas être supprimé.
        /// </summary>
        public static void Connecter(SqlConnectionsPool Pool, IParamsValues UserParams, int CodeCaisse, global::IOLicence.IOLicence Licence)
        {
            if (Pool == null) throw new ArgumentNullException("Pool");
            ProgressTraitment traitment = new ProgressTraitment(ULog.AppLog, "Connexion");
            string noProfil = UserParams == null ? "" : UserParams.No_Profil;
            string nom = "";
            if (noProfil != "")
            {
                long no;
                object lu = long.TryParse(noProfil, out no)
                    ? SQLDirectReader.Scalar(traitment, Pool, string.Format("SELECT nom FROM profil WHERE no_profil = {0} AND quarantaine = 0", no))
                    : null;
                if (lu == null)
                    throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le profil {0} n'existe pas ou a été supprimé", noProfil));
                nom = Convert.ToString(lu, CultureInfo.InvariantCulture);
            }
            Rights droits = ReplicateurClient.LireDroits(traitment, Pool, noProfil);
            int nur = Pool.BDD_NUR >= 0 ? Pool.BDD_NUR & ((1 << RepGestionBase.Replication.Replicateur.BitsNUR) - 1) : 0;
            ListeConnexions = Pool;
            _Replicateur = new ReplicateurClient(
                new ReplicateurClient.Utilisateur(noProfil, UserParams != null && UserParams.Username != "" ? UserParams.Username : nom,
                    CodeCaisse > 0 ? TokenKind.Keycode : TokenKind.Login),
                new ReplicateurClient.Jeton(UserParams == null ? "" : UserParams.No_Magasin, CodeCaisse),
                new ReplicateurClient.Service(nur, nur), droits, Licence, UserParams);
            traitment.Logs.Info(LoadPack.StringFormat("Session ouverte : profil {0} « {1} », magasin {2}, caisse {3}", noProfil, nom,
                _Replicateur.CurrentToken.NoMagasin, CodeCaisse));
        }

        /// <summary>
        /// Exécute le travail d'un écran : Travail tourne hors de l'interface sur un ContexteFrontEnd, la fenêtre désactivée ; ensuite,
        /// sur le fil de l'interface, la fenêtre est réactivée et Fin est appelé (Erreur, si le travail a échoué : vrai si l'erreur est prise
        /// en charge, sinon elle est montrée à l'utilisateur). Une transaction laissée ouverte par un travail en erreur est annulée.
        /// </summary>
        public static void Action(Form Fenetre, Action<ContexteFrontEnd> Travail, Action<Traitment> Fin = null, Func<Traitment, Exception, bool> Erreur = null)
        {
            Traitment traitment = new Traitment();
            ContexteFrontEnd contexte = new ContexteFrontEnd(traitment);
            bool desactivee = false;
            traitment.TraitmentProc += (Traitment Source, ProgressStats Stats) => Travail(contexte);
            traitment.TraitmentComplete += (Traitment Source, Exception Error, ref bool ExceptionHandled) =>
            {
                if (desactivee && !Fenetre.IsDisposed) Fenetre.Enabled = true;
                if (Error != null)
                {
                    contexte.RollBack();
                    if (Erreur != null) ExceptionHandled = Erreur(Source, Error);
                    return;
                }
                if (Fin != null) Fin(Source);
                if (contexte.ForceRefresh && Fenetre != null && !Fenetre.IsDisposed) Fenetre.Refresh();
            };
            if (Fenetre != null && Fenetre.Enabled && Fenetre.IsHandleCreated && (Application.MessageLoop || Fenetre.Visible))
            {
                desactivee = true;
                Fenetre.Enabled = false;
            }
            traitment.BeginExecute(Fenetre);
        }

        /// <summary>
        /// Envoie une instruction au réplicateur depuis un écran (Action sous le titre donné), avec sa priorité, son type de travail et
        /// les magasins concernés (string[] ; null : tous).
        /// </summary>
        public static void SendToReplicateur(Form Fenetre, string Titre, RepPriorities Priorite, object Magasins, JobTypes Travail, Instruction Instruction)
        {
            ULog.AppLog.Info(LoadPack.Translate(Titre));
            Action(Fenetre, c => c.SendToReplicateur(new Instructions { Instruction }, Priorite, Travail, Magasins as string[]));
        }
    }

    /// <summary>
    /// Le contexte métier des écrans : le traitement qui le porte, le pool de la session (SGBDM.ListeConnexions), les paramètres,
    /// les droits et la licence de l'utilisateur connecté.
    /// </summary>
    public class ContexteFrontEnd : SGBDM
    {
        public ContexteFrontEnd(ProgressTraitment Traitment) : base(Traitment, PoolOuvert())
        {
            UserParams = Replicateur.UserParams;
            Rights = Replicateur.CurrentRights;
            IOLicence = Replicateur.CurrentLicence;
        }

        static ISqlConnectionsPool PoolOuvert()
        {
            if (ListeConnexions == null)
                throw new InvalidOperationException(LoadPack.Translate("Aucune base n'est ouverte pour les écrans (SGBDM.Connecter)"));
            return ListeConnexions;
        }

        /// <summary>La première colonne de la première ligne de la requête, en nombre ; null sans ligne ou si elle est NULL.</summary>
        public long? SQL_SelectValue(string Requete)
        {
            object valeur = null;
            bool lue = false;
            SQLReader(Requete, Ligne =>
            {
                if (lue) return;
                lue = true;
                valeur = Ligne.DataReader.IsDBNull(0) ? null : Ligne.DataReader.GetValue(0);
            });
            return valeur == null ? (long?)null : Convert.ToInt64(valeur, CultureInfo.InvariantCulture);
        }

        /// <summary>Le contexte où les objets métier d'une commande de l'écran se chargent et s'enregistrent : celui-ci.</summary>
        public ContexteMetier CommandContext()
        {
            return this;
        }
    }
}
