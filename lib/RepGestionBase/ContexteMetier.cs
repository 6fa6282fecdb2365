using System;
using System.Collections.Generic;
using LoadResources;
using logger;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace RepGestionBase
{
    /// <summary>
    /// Le contexte d'un travail sur les objets métier : le traitement qui le porte (annulation, avancement, journal),
    /// le pool de la base où il lit, et le réplicateur où il écrit, dans une transaction ou envoi par envoi.
    /// </summary>
    public partial class ContexteMetier
    {
        public class ContextEventCommitArgs : EventArgs
        {
            public readonly NoReturns NoReturns;

            public ContextEventCommitArgs(NoReturns NoReturns)
            {
                this.NoReturns = NoReturns;
            }
        }

        /// <summary>Une transaction du contexte, partagée par les objets métier qui y sauvegardent.</summary>
        public class ContexteTransaction
        {
            /// <summary>Données partagées par les participants de la transaction.</summary>
            public readonly IList<object> DonneesTransaction = new List<object>();
            /// <summary>Après la validation, pour recharger les objets avec les numéros donnés (transaction ouverte avec Reload).</summary>
            public event EventHandler<ContextEventCommitArgs> EvReloadTClasseTable;
            /// <summary>Après la validation, en dernier.</summary>
            public event EventHandler<ContextEventCommitArgs> EvCloture;

            public void OnEvReload(ContextEventCommitArgs Args)
            {
                if (EvReloadTClasseTable != null) EvReloadTClasseTable(this, Args);
            }

            public void OnEvCloture(ContextEventCommitArgs Args)
            {
                if (EvCloture != null) EvCloture(this, Args);
            }
        }

        readonly Replicateur _Replicateur;
        ContexteTransaction _Transaction;
        int _Niveau;
        bool _Reload;
        NoReturns _RetoursTransaction;

        public ContexteMetier(ProgressTraitment ProgressTraitment, ISqlConnectionsPool Pool)
        {
            this.ProgressTraitment = ProgressTraitment ?? new ProgressTraitment();
            this.Pool = Pool;
            _Replicateur = new Replicateur(this);
        }

        public ProgressTraitment ProgressTraitment { get; protected set; }

        public ISqlConnectionsPool Pool { get; protected set; }

        /// <summary>Le journal du contexte : celui du traitement (celui ouvert par UseLog jusqu'à son Dispose).</summary>
        public ULog Logs { get { return ProgressTraitment.Logs; } }

        /// <summary>Écrit dans le journal nommé jusqu'au Dispose.</summary>
        public ProgressTraitment.LogSwitch UseLog(string Journal)
        {
            return UseLog(Journal, false, false, false, false);
        }

        /// <summary>Écrit dans le journal nommé jusqu'au Dispose ; Debut : une ligne l'ouvre ; Fin : une ligne le ferme avec ses nombres d'avertissements et d'erreurs.</summary>
        public ProgressTraitment.LogSwitch UseLog(string Journal, bool Debut, bool Fin)
        {
            return UseLog(Journal, Debut, Fin, false, false);
        }

        /// <summary>
        /// Écrit dans le journal nommé jusqu'au Dispose. Debut : une ligne l'ouvre ; Fin : une ligne le ferme avec ses nombres
        /// d'avertissements et d'erreurs ; Detail : les lignes de mise au point (Debug) sont écrites tant qu'il est ouvert ;
        /// SousJournal : il porte le nom du journal en cours suivi du sien (« Transfert/Ctrl-Diff »).
        /// </summary>
        public ProgressTraitment.LogSwitch UseLog(string Journal, bool Debut, bool Fin, bool Detail, bool SousJournal)
        {
            ULog Actuel = Logs;
            ULog Log = Actuel.OpenLog(SousJournal && Actuel.Journal != "" ? Actuel.Journal + "/" + Journal : Journal);
            return new JournalEnCours(ProgressTraitment, Log, Fin, Detail, Debut);
        }

        /// <summary>Le journal ouvert par UseLog ; l'écriture de fin et la remise du mode Debug se font à son Dispose (par IDisposable).</summary>
        class JournalEnCours : ProgressTraitment.LogSwitch, IDisposable
        {
            readonly bool _Fin;
            readonly bool _Detail;
            readonly bool _DebugAvant;
            bool _Ferme;

            public JournalEnCours(ProgressTraitment Traitment, ULog Log, bool Fin, bool Detail, bool Debut) : base(Traitment, Log)
            {
                _Fin = Fin;
                _Detail = Detail;
                _DebugAvant = ULog.DebugGlobal;
                if (Detail) ULog.DebugGlobal = true;
                if (Debut) Log.Info(LoadPack.StringFormat("Début du journal {0}", Log.Journal));
            }

            void IDisposable.Dispose()
            {
                if (!_Ferme)
                {
                    _Ferme = true;
                    if (_Fin) Log.Info(LoadPack.StringFormat("Fin du journal {0} : {1} avertissement(s), {2} erreur(s)", Log.Journal, Log.NbWarnings, Log.NbErreurs));
                    if (_Detail) ULog.DebugGlobal = _DebugAvant;
                }
                Dispose();
            }
        }

        public bool IsTransaction { get { return _Transaction != null; } }

        /// <summary>Nombre d'instructions envoyées au réplicateur depuis le début de la transaction (ou du contexte).</summary>
        public int Compteur { get; private set; }

        /// <summary>Le numéro de nœud de la base (pool.BDD_NUR ; -1 sur une base qui n'en a pas).</summary>
        public virtual int NUR
        {
            get
            {
                ISqlConnectionsPool P = Pool;
                while (P is SqlDirectConnection) P = ((SqlDirectConnection)P).BasePooler;
                SqlConnectionsPool Pooler = P as SqlConnectionsPool;
                return Pooler == null ? -1 : Pooler.BDD_NUR;
            }
        }

        /// <summary>
        /// Ouvre une transaction, ou entre dans celle qui est ouverte : seul le Commit qui répond au premier Transaction valide.
        /// Reload : EvReloadTClasseTable est levé après la validation.
        /// </summary>
        public ContexteTransaction Transaction(bool Reload)
        {
            if (_Transaction == null)
            {
                _Transaction = new ContexteTransaction();
                _RetoursTransaction = new NoReturns();
                _Reload = false;
                _Niveau = 0;
                Compteur = 0;
            }
            _Reload |= Reload;
            _Niveau++;
            return _Transaction;
        }

        /// <summary>Valide la transaction (au dernier niveau), puis lève EvReloadTClasseTable et EvCloture avec les numéros donnés.</summary>
        public void Commit()
        {
            if (_Transaction == null || --_Niveau > 0) return;
            ContexteTransaction Transaction = _Transaction;
            ContextEventCommitArgs Args = new ContextEventCommitArgs(_RetoursTransaction);
            _Transaction = null;
            _RetoursTransaction = null;
            try
            {
                _Replicateur.Valider();
            }
            finally
            {
                _Replicateur.OublierMagics();
            }
            if (_Reload) Transaction.OnEvReload(Args);
            Transaction.OnEvCloture(Args);
        }

        /// <summary>Annule toute la transaction ouverte ; sans transaction, ne fait rien (peut donc être appelé deux fois).</summary>
        public void RollBack()
        {
            if (_Transaction == null) return;
            _Transaction = null;
            _RetoursTransaction = null;
            _Niveau = 0;
            try
            {
                _Replicateur.Annuler();
            }
            finally
            {
                _Replicateur.OublierMagics();
            }
        }

        /// <summary>
        /// Envoie les instructions au réplicateur, qui les écrit dans la base : dans la transaction ouverte, sinon dans une
        /// transaction validée aussitôt. La priorité, le type de travail, les magasins (segmentation) et le différé règlent
        /// la réplication vers les autres bases ; le réplicateur local écrit dans celle-ci, tout de suite.
        /// </summary>
        public virtual NoReturns SendToReplicateur(Instructions Instructions, RepPriorities RepPriorities = RepPriorities.Normal, JobTypes JobTypes = JobTypes.OrdreManuel, string[] No_Magasins = null, bool Differee = false)
        {
            Logs.Debug("Envoi au réplicateur : {0} instruction(s), priorité {1}, travail {2}, magasins [{3}]", Instructions.Count, RepPriorities, JobTypes, string.Join(",", No_Magasins ?? new string[0]));
            Compteur += Instructions.Count;
            if (_Transaction != null)
            {
                NoReturns Retours = _Replicateur.Executer(Instructions, No_Magasins);
                _RetoursTransaction.Add(Retours);
                return Retours;
            }
            try
            {
                NoReturns Retours = _Replicateur.Executer(Instructions, No_Magasins);
                _Replicateur.Valider();
                return Retours;
            }
            catch
            {
                _Replicateur.Annuler();
                throw;
            }
        }

        /// <summary>
        /// Comme l'envoi à cinq arguments ; AttendreRetours faux, l'envoyeur n'attend pas les numéros donnés (le réplicateur d'un
        /// réseau peut différer l'écriture) : le réplicateur local écrit tout de suite et les rend toujours.
        /// </summary>
        public NoReturns SendToReplicateur(Instructions Instructions, RepPriorities RepPriorities, JobTypes JobTypes, string[] No_Magasins, bool Differee, bool AttendreRetours)
        {
            return SendToReplicateur(Instructions, RepPriorities, JobTypes, No_Magasins, Differee);
        }

        public NoReturns SendToReplicateur(Instruction Instruction, RepPriorities RepPriorities = RepPriorities.Normal, JobTypes JobTypes = JobTypes.OrdreManuel)
        {
            return SendToReplicateur(new Instructions { Instruction }, RepPriorities, JobTypes);
        }

        /// <summary>Lit la requête sur le pool : ParLigne est appelé pour chaque ligne, le lecteur placé dessus.</summary>
        public void SQLReader(string Query, Action<SQLReaderResult> ParLigne)
        {
            SQLDirectReader Reader = new SQLDirectReader(Pool, Query);
            Reader.DatasTraitment += (iReader, Resultat) =>
            {
                while (Resultat.DataReader.Read())
                {
                    iReader.CancelCheck();
                    ParLigne(Resultat);
                }
            };
            Reader.Execute(ProgressTraitment);
        }

        /// <summary>Ouvre une connexion du pool et y fait travailler le lecteur : Traitement y crée et exécute ses commandes (SQLDirectReader.CreateCommand).</summary>
        public void SQLReader(Action<SQLDirectReader> Traitement)
        {
            SQLDirectReader Reader = new SQLDirectReader(Pool);
            Reader.RawTraitement += iReader => Traitement(iReader);
            Reader.Execute(ProgressTraitment);
        }

        /// <summary>La première colonne de la requête (de sa dernière ligne), ou null sans ligne.</summary>
        public object SQLReader(string Query)
        {
            return SQLDirectReader.Scalar(ProgressTraitment, Pool, Query);
        }
    }
}
