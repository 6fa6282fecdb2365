using System;
using System.Collections.Generic;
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
        ULog _Log;

        public ContexteMetier(ProgressTraitment ProgressTraitment, ISqlConnectionsPool Pool)
        {
            this.ProgressTraitment = ProgressTraitment ?? new ProgressTraitment();
            this.Pool = Pool;
            _Replicateur = new Replicateur(this);
        }

        public ProgressTraitment ProgressTraitment { get; protected set; }

        public ISqlConnectionsPool Pool { get; protected set; }

        /// <summary>Le journal du contexte : celui ouvert par UseLog, sinon celui du traitement.</summary>
        public ULog Logs { get { return _Log ?? ProgressTraitment.Logs; } }

        /// <summary>Écrit dans le journal nommé jusqu'au Dispose.</summary>
        public IDisposable UseLog(string Journal)
        {
            return new JournalEnCours(this, Logs.OpenLog(Journal));
        }

        class JournalEnCours : IDisposable
        {
            readonly ContexteMetier _Contexte;
            readonly ULog _Precedent;

            public JournalEnCours(ContexteMetier Contexte, ULog Log)
            {
                _Contexte = Contexte;
                _Precedent = Contexte._Log;
                Contexte._Log = Log;
            }

            public void Dispose()
            {
                _Contexte._Log = _Precedent;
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
                NoReturns Retours = _Replicateur.Executer(Instructions);
                _RetoursTransaction.Add(Retours);
                return Retours;
            }
            try
            {
                NoReturns Retours = _Replicateur.Executer(Instructions);
                _Replicateur.Valider();
                return Retours;
            }
            catch
            {
                _Replicateur.Annuler();
                throw;
            }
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

        /// <summary>La première colonne de la requête (de sa dernière ligne), ou null sans ligne.</summary>
        public object SQLReader(string Query)
        {
            return SQLDirectReader.Scalar(ProgressTraitment, Pool, Query);
        }
    }
}
