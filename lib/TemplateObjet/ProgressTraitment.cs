using System;
using System.Collections.Generic;
using System.Threading;
using LoadResources;
using logger;

namespace TemplateObjet
{
    /// <summary>
    /// Un traitement annulable avec son avancement (Stats), son journal (Logs) et ses statistiques SQL.
    /// Les traitements enfants s'enregistrent auprès du parent (Register) : l'annulation du parent les annule,
    /// et ils écrivent dans son journal quand ils n'en ont pas.
    /// </summary>
    public partial class ProgressTraitment : ICancelable
    {
        const int CancelPollMs = 100;

        readonly List<ProgressTraitment> _Enfants = new List<ProgressTraitment>();
        ULog _Logs;
        volatile bool _Cancelled;

        public string Name;
        public ProgressTraitment Parent { get; private set; }
        public object ContextData;
        public object ContextReturnData;
        public readonly ProgressStats Stats = new ProgressStats();

        public int StatsSQLQueries { get; private set; }
        public double StatsSQLTimeToExecute { get; private set; }
        public double StatsSQLEllapsedTime { get; private set; }

        public ProgressTraitment() : this(null, null) { }
        public ProgressTraitment(ULog logs) : this(logs, null) { }
        public ProgressTraitment(ULog logs, string name)
        {
            _Logs = logs;
            Name = name;
        }

        /// <summary>Journal du traitement : le sien, sinon celui du parent, sinon le journal de l'application.</summary>
        public ULog Logs
        {
            get { return _Logs ?? (Parent != null ? Parent.Logs : ULog.AppLog); }
            set { _Logs = value; }
        }

        public bool IsCancelled { get { return _Cancelled || (Parent != null && Parent.IsCancelled); } }

        public virtual void Execute(ProgressTraitment parent, params object[] donnees)
        {
            if (donnees.Length > 0) ContextData = donnees;
            if (parent == null) { Execute(); return; }
            try
            {
                parent.Register(this);
                Execute();
            }
            finally
            {
                parent.Unregister(this);
            }
        }

        public virtual void Execute(params object[] donnees)
        {
            if (donnees.Length > 0) ContextData = donnees;
        }

        /// <summary>Demande l'annulation du traitement et de ses enfants.</summary>
        public void Cancel()
        {
            _Cancelled = true;
            AnnulerJetons();
            ProgressTraitment[] enfants;
            lock (_Enfants) enfants = _Enfants.ToArray();
            OnCancel();
            foreach (var enfant in enfants) enfant.Cancel();
        }

        protected virtual void OnCancel() { }

        /// <summary>Lève CancelException si le traitement (ou un parent) est annulé.</summary>
        public void CancelCheck()
        {
            if (IsCancelled) throw new CancelException();
        }

        /// <summary>Enregistre un traitement enfant ; faux si un enfant du même nom (non nul) l'est déjà.</summary>
        public bool Register(ProgressTraitment enfant)
        {
            lock (_Enfants)
            {
                if (enfant.Name != null && _Enfants.Exists(e => e.Name == enfant.Name)) return false;
                _Enfants.Add(enfant);
            }
            enfant.Parent = this;
            if (IsCancelled) enfant.Cancel();
            return true;
        }

        public override string ToString() { return Name ?? base.ToString(); }

        public void Unregister(ProgressTraitment enfant)
        {
            lock (_Enfants) _Enfants.Remove(enfant);
            if (enfant.Parent == this) enfant.Parent = null;
        }

        public void RecordSQLStats(int nbQueries, double timeToExecute, double ellapsedTime)
        {
            lock (_Enfants)
            {
                StatsSQLQueries += nbQueries;
                StatsSQLTimeToExecute += timeToExecute;
                StatsSQLEllapsedTime += ellapsedTime;
            }
        }

        /// <summary>Entre dans le moniteur de l'objet en restant annulable.</summary>
        public void CancelableEnterMonitor(object sync)
        {
            CancelableEnterMonitor(sync, Timeout.Infinite);
        }

        /// <summary>Entre dans le moniteur de l'objet en restant annulable ; faux si le délai (ms, négatif = infini) expire.</summary>
        public bool CancelableEnterMonitor(object sync, int timeOut)
        {
            DateTime limite = DateTime.UtcNow.AddMilliseconds(timeOut < 0 ? 0 : timeOut);
            while (true)
            {
                CancelCheck();
                if (Monitor.TryEnter(sync, CancelPollMs)) return true;
                if (timeOut >= 0 && DateTime.UtcNow >= limite) return false;
            }
        }
    }
}
