using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using logger;
using LoadResources;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace RepMetier
{
    public abstract class CMetier : RepMetier.IMetier
    {
        /// <summary>
        /// Error code given to the UEG_Exception raised for incompatible data, failed validation,
        /// an unused where alias and a missing or already open transaction.
        /// </summary>
        private const int ErrAttrBdD = 16777379;

        /// <summary>
        /// Passed to EvCheckData once per error code from ListCheckData; a handler sets
        /// ForceValidation to accept that error, and CheckData succeeds only if every error is
        /// accepted this way.
        /// </summary>
        public class CheckDataEventArgs : EventArgs
        {
            public int Erreur;
            public bool ForceValidation;
            public CheckDataEventArgs() { }
            public CheckDataEventArgs(int Erreur)
            {
                this.Erreur = Erreur;
            }
        }

        public class MetierEventArgs : EventArgs
        {
            public readonly CMetier Metier;
            public MetierEventArgs(CMetier Metier)
            {
                this.Metier = Metier;
            }
        }

        public class ContexteMetierEventArgs : MetierEventArgs
        {
            public readonly ContexteMetier ContexteMetier;
            public ContexteMetierEventArgs(ContexteMetier ContexteMetier, CMetier Metier)
                : base(Metier)
            {
                this.ContexteMetier = ContexteMetier;
            }
        }

        /// <summary>
        /// Carries the NoReturns gathered from the replicator sends and the ContexteDeSauvegarde of
        /// the save, for handlers that run after data has been written.
        /// </summary>
        public class ContexteMetierNoReturnsEventArgs : ContexteMetierEventArgs
        {
            public readonly NoReturns NoReturns;
            public readonly ContexteDeSauvegarde ContexteDeSauvegarde;
            public ContexteMetierNoReturnsEventArgs(ContexteMetier ContexteMetier, CMetier Metier, NoReturns NoReturns, ContexteDeSauvegarde ContexteDeSauvegarde)
                : base(ContexteMetier, Metier)
            {
                this.NoReturns = NoReturns;
                this.ContexteDeSauvegarde = ContexteDeSauvegarde;
            }
        }

        /// <summary>
        /// Used by the events raised inside BlockSauvegarde, while the lock and any database
        /// transaction are still held; the handler gets the ContextTransaction itself.
        /// </summary>
        public class ContexteMetierNoReturnsEnTransactionEventArgs : ContexteMetierNoReturnsEventArgs
        {
            public readonly ContextTransaction ContextTransaction;
            public ContexteMetierNoReturnsEnTransactionEventArgs(ContexteMetier ContexteMetier, CMetier Metier, NoReturns NoReturns, ContexteDeSauvegarde ContexteDeSauvegarde, ContextTransaction ContextTransaction)
                : base(ContexteMetier, Metier, NoReturns, ContexteDeSauvegarde)
            {
                this.ContextTransaction = ContextTransaction;
            }
        }

        /// <summary>
        /// Given to load handlers with the same condition list that the tables will read, so an
        /// EvAvantLoad handler or plugin can change that list before Read runs.
        /// </summary>
        public class ContexteMetierForLoadEventArgs : ContexteMetierEventArgs
        {
            public readonly List<ChampWhere> ChampWheres;
            public readonly ContexteDeLecture ContexteDeLecture;
            /// <summary>
            /// Alias-to-condition lookup built on the first ReturnCondition call and kept
            /// afterwards, so conditions added to ChampWheres after that call are not seen.
            /// </summary>
            private Dictionary<string, ChampWhere> _DicWhere;
            public ContexteMetierForLoadEventArgs(ContexteMetier ContexteMetier, CMetier Metier, List<ChampWhere> ChampWheres, ContexteDeLecture ContexteDeLecture)
                : base(ContexteMetier, Metier)
            {
                this.ChampWheres = ChampWheres;
                this.ContexteDeLecture = ContexteDeLecture;
            }
            /// <summary>
            /// Returns the condition text registered for an alias, or an empty string when none has
            /// that alias; e.g. with one ChampWhere for alias "A", ReturnCondition("B") gives "".
            /// </summary>
            public string ReturnCondition(string Alias)
            {
                if (_DicWhere == null)
                {
                    _DicWhere = ChampWhere.DicChampWhere(ChampWheres);
                }
                if (_DicWhere.ContainsKey(Alias))
                {
                    return _DicWhere[Alias].Condition;
                }
                return "";
            }
        }

        /// <summary>
        /// Read progress reported by ReadStatus: Encours while a load runs, Lue after a successful
        /// load or reload, NonLue at start and after a failed load or a reload that rebuilt the
        /// object.
        /// </summary>
        [Flags]
        public enum SqlPCState
        {
            NonLue = 0,
            Encours = 1,
            Lue = 2,
        }

        /// <summary>
        /// Raised by CheckData once for each error code; see CheckDataEventArgs for how handlers
        /// accept errors.
        /// </summary>
        public event EventHandler<CheckDataEventArgs> EvCheckData;
        /// <summary>
        /// Evenement de mise à jour de variable: Utilisé pour les formules et variable.
        /// </summary>
        public event EventHandler<MetierEventArgs> EvMiseAjourVariable;

        /// <summary>
        /// Evenement pour vérifier l'unicité d'un champ par exemple
        /// </summary>
        public event EventHandler<ContexteMetierEventArgs> EvAvantSauvegarde;
        /// <summary>
        /// Les événements de MultiTransaction passe un contexte de transaction car il y en à potentiellement plusieurs
        /// </summary>
        public event EventHandler<ContexteMetierNoReturnsEnTransactionEventArgs> EvAvantSauvegardeBlock;
        /// <summary>
        /// Evenemement sur Load
        /// </summary>
        public event EventHandler<ContexteMetierForLoadEventArgs> EvApresLoad;
        /// <summary>
        /// Evenement avant le load, c'est surtout le event load qui est utilisé
        /// </summary>
        public event EventHandler<ContexteMetierForLoadEventArgs> EvAvantLoad;
        /// <summary>
        /// Evenemement après la sauvegarde
        /// </summary>
        public event EventHandler<ContexteMetierNoReturnsEventArgs> EvApresSauvegarde;

        /// <summary>
        /// Raised by BlockSauvegarde once all modified tables have been written and sent, while
        /// MutexRead and any database transaction are still held, just before the caller commits.
        /// </summary>
        public event EventHandler<ContexteMetierNoReturnsEnTransactionEventArgs> EvApresSauvegardeAvantCommit;
        /// <summary>
        /// Evenement à l'initialisation d'un métier
        /// </summary>
        public event EventHandler<MetierEventArgs> EvInitialisation;

        /// <summary>
        /// State shared between a parent object and the children built with NewMetier(Parent): the
        /// plugin registry and the magic-number lookup of table classes.
        /// </summary>
        public class ContexteCMetier
        {
            /// <summary>
            /// Finds a table class by its magic number in DicMagic, returning null rather than
            /// throwing when the number is unknown.
            /// </summary>
            public TClassTable GetClassTable(MagicNumber MagicNumber)
            {
                if (DicMagic.ContainsKey(MagicNumber.Magic))
                {
                    return DicMagic[MagicNumber.Magic];
                }
                return null;
            }
            /// <summary>
            /// Plugins keyed first by alias, then by the plugin's runtime type name, so one alias
            /// holds at most one plugin of each type.
            /// </summary>
            internal readonly Dictionary<string, Dictionary<string, PluginMetier>> PluginMetiers = new Dictionary<string, Dictionary<string, PluginMetier>>();

            public Dictionary<long, TClassTable> DicMagic = new Dictionary<long, TClassTable>();
        }

        /// <summary>
        /// The transaction opened by BeginTransation and cleared by Commit or RollBack;
        /// BlockSauvegarde, SauvegardeParBlock, Commit and SetReload throw while it is null.
        /// </summary>
        private ContextTransaction _ContextTransaction;
        /// <summary>
        /// Table classes built by NewClass; index 0 is treated as the principal table by RetourRef,
        /// InstructionDelete and the GetPrincipal methods, and loads and saves walk the array in
        /// order.
        /// </summary>
        protected internal TClassTable[] ClassTables;
        public readonly ULog Logs;
        /// <summary>
        /// Maximum instructions per replicator send in SauvegardeParBlock; the default 0 sends each
        /// block in one piece.
        /// </summary>
        private int _TailleBlockInstructions;
        private SqlPCState _SqlPCState;
       
        /// <summary>
        /// Replaced by the parent's context in NewMetier(Parent), so plugins added afterwards
        /// through either object are seen by both.
        /// </summary>
        protected CMetier.ContexteCMetier _ContexteCMetier = new CMetier.ContexteCMetier();
       
        /// <summary>
        /// A chaque fin de BlockSauvegarde passage automatique à l'étape suivante
        /// </summary>
        public bool ActiveAutoStepIndex = true;
        /// <summary>
        /// When false, ControleWhere skips its check and conditions left unused after reading raise
        /// no error.
        /// </summary>
        protected bool IsControleWhere = true;
        /// <summary>
        /// Mutex sur les objets pour les actions concurrente
        /// </summary>
        protected readonly object MutexRead = new object();

        /// <summary>
        /// Whether Sauvegarde opens a database transaction through ContexteMetier.Transaction; when
        /// false the instructions are sent without one and Commit only calls OnEvReload and
        /// OnEvCloture on the inner context.
        /// </summary>
        private bool _TransactionClient = true;
      
        /// <summary>
        /// Priority and job type used for every replicator send from SauvegardeParBlock unless its
        /// caller passes its own.
        /// </summary>
        private RepCommon.Constantes.RepPriorities _RepPriorities = RepCommon.Constantes.RepPriorities.SaisieInteractive;
        private RepCommon.Constantes.JobTypes _JobTypes = RepCommon.Constantes.JobTypes.OrdreManuel;
        /// <summary>
        /// When true, each block is sent with the shop codes of its InformationBlock and new
        /// ContexteDeSauvegarde objects are built with segmentation; when false blocks go out with
        /// an empty shop list.
        /// </summary>
        private bool _SegmentationMagasin = true;

        /// <summary>
        /// Returns the error codes for the current data, empty when valid; CheckData wraps any
        /// exception thrown here into a data-incompatibility error.
        /// </summary>
        public abstract List<int> ListCheckData(ContexteMetier ContexteMetier);

        /// <summary>
        /// Builds the table classes for this object, with Parent given when the object is a child;
        /// NewMetier stores the result in ClassTables.
        /// </summary>
        protected abstract TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier);

        public SqlPCState ReadStatus { get { return _SqlPCState; } }

        protected RepCommon.Constantes.JobTypes JobTypes
        {
            get { return _JobTypes; }
            set { _JobTypes = value; }
        }

        protected bool SegmentationMagasin
        {
            get { return _SegmentationMagasin; }
            set { _SegmentationMagasin = value; }
        }

        protected RepCommon.Constantes.RepPriorities RepPriorities
        {
            get { return _RepPriorities; }
            set { _RepPriorities = value; }
        }

        public RepCommon.Constantes.RepPriorities GetRepPriorities()
        {
            return _RepPriorities;
        }

        protected int TailleBlockInstructions
        {
            get { return _TailleBlockInstructions; }
            set { _TailleBlockInstructions = value; }
        }

        protected bool TransactionClient
        {
            get { return _TransactionClient; }
            set { _TransactionClient = value; }
        }

        public CMetier()
            : this(true) { }

        public CMetier(bool Init)
        {
            // Journal is virtual and is read here, before any derived constructor body has run.
            // With Init false the table classes are not built, so ClassTables stays null until
            // NewMetier is called.
            Logs = ULog.AppLog.OpenLog(Journal);
            if (Init) NewMetier();
        }
        /// <summary>
        /// Registers the plugins before building the tables, so NewMetier already calls
        /// OnInitialisation on each of them; a null sequence is treated as none.
        /// </summary>
        public CMetier(IEnumerable<PluginMetier> PluginMetiers)
            : this(false)
        {
            if (PluginMetiers != null)
            {
                foreach (PluginMetier PluginMetier in PluginMetiers)
                {
                    AddPlugin(PluginMetier);
                }
            }
            NewMetier();
        }
        /// <summary>
        /// Same as the previous constructor but lets the caller defer NewMetier; until it is called
        /// ClassTables is null.
        /// </summary>
        public CMetier(IEnumerable<PluginMetier> PluginMetiers, bool Init)
            : this(false)
        {
            if (PluginMetiers != null)
            {
                foreach (PluginMetier PluginMetier in PluginMetiers)
                {
                    AddPlugin(PluginMetier);
                }
            }
            if (Init)
                NewMetier();
        }

        /// <summary>
        /// Turns an error code from ListCheckData into text through ErreurAttribut; BeginTransation
        /// joins these texts in its validation message.
        /// </summary>
        public string DescriptionError(int Error)
        {
            return ErreurAttribut.Return(this, Error);
        }

        public virtual string GetQualification()
        {
            return "";
        }

        /// <summary>
        /// ListErreur always receives every error code, even those a handler accepts. Example:
        /// codes 3 and 7, with the handler setting ForceValidation only for 3, make Valide false
        /// and the result false; with no handler the result is simply whether the list is empty.
        /// </summary>
        public bool CheckData(ContexteMetier ContexteMetier, out List<int> ListErreur)
        {
            List<int> Erreurs = new List<int>();
            ListErreur = Erreurs;
            try
            {
                Erreurs.AddRange(ListCheckData(ContexteMetier));
            }
            catch (Exception e)
            {
                throw new UEG_Exception(e, ErrAttrBdD, LoadPack.Translate("Donnée incompatible avec l'objet"));
            }
            if (EvCheckData != null)
            {
                // Starts true, so an empty error list, or one where every code is accepted,
                // returns true here.
                bool Valide = true;
                foreach (int Erreur in Erreurs)
                {
                    CheckDataEventArgs Args = new CheckDataEventArgs(Erreur);
                    EvCheckData(this, Args);
                    Valide &= Args.ForceValidation;
                }
                if (Valide)
                {
                    return true;
                }
            }
            return Erreurs.Count == 0;
        }

        /// <summary>
        /// Attaches the handler only for this call and detaches it in finally, even when validation
        /// throws; handlers already attached to EvCheckData also run.
        /// </summary>
        public bool CheckData(ContexteMetier ContexteMetier, EventHandler<CheckDataEventArgs> EvCheckData)
        {
            this.EvCheckData += EvCheckData;
            try
            {
                List<int> Erreurs = null;
                return CheckData(ContexteMetier, out Erreurs);
            }
            finally
            {
                this.EvCheckData -= EvCheckData;
            }
        }

        /// <summary>
        /// Reads the field named by the principal table's _NomNo_Interne, giving an empty string
        /// when there are no tables or the value is null.
        /// </summary>
        public virtual string RetourRef()
        {
            if (ClassTables != null && ClassTables.Length != 0)
            {
                TClassTable ClassTable = ClassTables[0];
                object Valeur = ClassTable[ClassTable._Comportement._NomNo_Interne];
                if (Valeur == null)
                {
                    return "";
                }
                return Valeur.ToString();
            }
            return "";
        }

        /// <summary>
        /// Deletion is expressed as one quarantine instruction on the principal table for the given
        /// number; derived classes can override to return more instructions.
        /// </summary>
        public virtual Instructions InstructionDelete(string No_Metier, TypeQuarantaine Quarantaine)
        {
            return new Instructions
            {
                new InstructionQuarantaine(ClassTables[0]._Comportement._Table, No_Metier, Quarantaine),
            };
        }

        /// <summary>
        /// Skips the event for an object in creation, as Load does, so new documents raise no
        /// after-load event.
        /// </summary>
        protected internal void OnApresLoad(ContexteMetier ContexteMetier, List<ChampWhere> ChampWheres, ContexteDeLecture ContexteDeLecture)
        {
            if (!IsCreation())
            {
                if (EvApresLoad != null) EvApresLoad(this, new ContexteMetierForLoadEventArgs(ContexteMetier, this, ChampWheres, ContexteDeLecture));
            }
        }

        /// <summary>
        /// Refreshes variables first so EvAvantSauvegarde handlers see updated formula values.
        /// </summary>
        protected internal void OnAvantSauvegarde(ContexteMetier ContexteMetier)
        {
            if (EvMiseAjourVariable != null) EvMiseAjourVariable(this, new ContexteMetierEventArgs(ContexteMetier, this));
            if (EvAvantSauvegarde != null) EvAvantSauvegarde(this, new ContexteMetierEventArgs(ContexteMetier, this));
        }

        protected internal void OnAvantLoad(ContexteMetier ContexteMetier, List<ChampWhere> ChampWheres, ContexteDeLecture ContexteDeLecture)
        {
            if (EvAvantLoad != null) EvAvantLoad(this, new ContexteMetierForLoadEventArgs(ContexteMetier, this, ChampWheres, ContexteDeLecture));
        }

        protected internal void OnApresSauvegarde(ContexteMetier ContexteMetier, NoReturns NoReturns, ContexteDeSauvegarde ContexteDeSauvegarde)
        {
            if (EvApresSauvegarde != null) EvApresSauvegarde(this, new ContexteMetierNoReturnsEventArgs(ContexteMetier, this, NoReturns, ContexteDeSauvegarde));
        }

        protected internal void OnInitialisation()
        {
            if (EvInitialisation != null) EvInitialisation(this, new MetierEventArgs(this));
        }

        /// <summary>
        /// Raises EvApresSauvegardeAvantCommit from the given transaction's stored ContexteMetier,
        /// save context and collected NoReturns.
        /// </summary>
        protected internal void OnEvApresSauvegardeAvantCommit(ContextTransaction ContextTransaction)
        {
            if (EvApresSauvegardeAvantCommit != null)
            {
                EvApresSauvegardeAvantCommit(this, new ContexteMetierNoReturnsEnTransactionEventArgs(ContextTransaction.ContexteMetier, this, ContextTransaction.Ret, ContextTransaction.ContextedeSauvegarde, ContextTransaction));
            }
        }

        public void ClearPlugin()
        {
            _ContexteCMetier.PluginMetiers.Clear();
        }

        /// <summary>
        /// Dictionary.Add throws when a plugin of the same runtime type is already registered under
        /// this alias.
        /// </summary>
        public void AddPlugin(PluginMetier PluginMetier)
        {
            if (!_ContexteCMetier.PluginMetiers.ContainsKey(PluginMetier._Alias))
            {
                _ContexteCMetier.PluginMetiers.Add(PluginMetier._Alias, new Dictionary<string, PluginMetier>());
            }
            _ContexteCMetier.PluginMetiers[PluginMetier._Alias].Add(PluginMetier.GetType().Name, PluginMetier);
        }

        /// <summary>
        /// Removes by alias and runtime type name, and drops the alias entry once it holds no
        /// plugin; a plugin that is not registered is ignored.
        /// </summary>
        public void RemovePlugin(PluginMetier PluginMetier)
        {
            if (_ContexteCMetier.PluginMetiers.ContainsKey(PluginMetier._Alias))
            {
                if (_ContexteCMetier.PluginMetiers[PluginMetier._Alias].ContainsKey(PluginMetier.GetType().Name))
                {
                    _ContexteCMetier.PluginMetiers[PluginMetier._Alias].Remove(PluginMetier.GetType().Name);
                }
                if (_ContexteCMetier.PluginMetiers[PluginMetier._Alias].Count == 0)
                {
                    _ContexteCMetier.PluginMetiers.Remove(PluginMetier._Alias);
                }
            }
        }

        public void RemovePlugin(string Alias, string TypePlugin)
        {
            if (_ContexteCMetier.PluginMetiers.ContainsKey(Alias))
            {
                if (_ContexteCMetier.PluginMetiers[Alias].ContainsKey(TypePlugin))
                {
                    _ContexteCMetier.PluginMetiers[Alias].Remove(TypePlugin);
                }
                if (_ContexteCMetier.PluginMetiers[Alias].Count == 0)
                {
                    _ContexteCMetier.PluginMetiers.Remove(Alias);
                }
            }
        }

        /// <summary>
        /// Removes every plugin under the alias at once.
        /// </summary>
        public void RemovePlugin(string Alias)
        {
            if (_ContexteCMetier.PluginMetiers.ContainsKey(Alias))
            {
                _ContexteCMetier.PluginMetiers.Remove(Alias);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown alias; the two-key overload below does the
        /// same for an unknown type name.
        /// </summary>
        public Dictionary<string, PluginMetier> GetPluginMetier(string Alias)
        {
            return _ContexteCMetier.PluginMetiers[Alias];
        }

        public PluginMetier GetPluginMetier(string Alias, string TypePlugin)
        {
            return _ContexteCMetier.PluginMetiers[Alias][TypePlugin];
        }

        public virtual GenericPluginMetier CreatePluginMetier(string Alias)
        {
            return new GenericPluginMetier(this, Alias);
        }

        public void NewMetier()
        {
            NewMetier(null);
        }
        /// <summary>
        /// Attention, si Parent non null, vous devez vous débrouiller pour que la classe soit bien placer dans ClassTables.
        /// </summary>
        /// <param name="Parent"></param>
        public virtual void NewMetier(TClassTable Parent)
        {
            // A child adopts its parent's ContexteCMetier before NewClass runs, so the new tables
            // and the plugin loop below use the shared registry.
            if (Parent != null)
            {
                _ContexteCMetier = Parent._ContexteCMetier;
            }
            // Replaces all table classes, discarding any loaded or edited data; both Load methods
            // and the reload handler call NewMetier for this reset.
            ClassTables = NewClass(Parent, _ContexteCMetier);

            // Raised on every rebuild, including after a failed load, not only at construction.
            if (EvInitialisation != null)
            {
                EvInitialisation(this, new MetierEventArgs(this));
            }

            foreach (Dictionary<string, PluginMetier> PluginMetiers in _ContexteCMetier.PluginMetiers.Values)
            {
                foreach (PluginMetier PluginMetier in PluginMetiers.Values)
                {
                    PluginMetier.OnInitialisation(this);
                }
            }
        }

        /// <summary>
        /// Refreshes variables before testing so formula-driven fields count; true if any table
        /// reports IsModification. IsChanged differs only in testing IsModificationChamps.
        /// </summary>
        public virtual bool IsModification()
        {
            if (EvMiseAjourVariable != null)
            {
                EvMiseAjourVariable(this, new MetierEventArgs(this));
            }
            foreach (TClassTable ClassTable in ClassTables)
            {
                if (ClassTable.IsModification) return true;
            }
            return false;
        }

        public virtual bool IsChanged()
        {
            if (EvMiseAjourVariable != null)
            {
                EvMiseAjourVariable(this, new MetierEventArgs(this));
            }
            foreach (TClassTable ClassTable in ClassTables)
            {
                if (ClassTable.IsModificationChamps) return true;
            }
            return false;
        }
        /// <summary>
        /// True as soon as any table is in creation, even if the others were loaded.
        /// </summary>
        public virtual bool IsCreation()
        {

            foreach (TClassTable ClassTable in ClassTables)
            {
                if (ClassTable.IsCreation) return true;
            }
            return false;

        }
        /// <summary>
        /// Takes MutexRead so a table is not cleared while a load or an open save holds the lock.
        /// </summary>
        protected virtual void Clear(TClassTable ClassTable)
        {
            lock (MutexRead)
            {

                ClassTable.Clear();
            }
        }
        /// <summary>
        /// Set by CloneNew and never reset in this class, so it stays true after a later Load or
        /// NewMetier.
        /// </summary>
        private bool _IsClone = false;
        public bool IsClone { get { return _IsClone; } }

        /// <summary>
        /// Only writable tables that are not link tables are turned into new copies; link tables
        /// and read-only tables keep their state. Plugins then get OnClone.
        /// </summary>
        public virtual void CloneNew()
        {
            _IsClone=true;
            foreach (TClassTable ClassTable in ClassTables)
            {
                if (ClassTable._RefTable.TypeInsWrite != TypeInsWrite.Lien && (ClassTable.TypeRW & TypeRW.Ecriture) == TypeRW.Ecriture)
                {
                    ClassTable.CloneNew();
                }
            }
            foreach (Dictionary<string, PluginMetier> PluginMetiers in _ContexteCMetier.PluginMetiers.Values)
            {
                foreach (PluginMetier PluginMetier in PluginMetiers.Values)
                {
                    PluginMetier.OnClone(this);
                }
            }
        }
        /// <summary>
        /// Log name opened in the constructor; defaults to the runtime type name.
        /// </summary>
        protected virtual string Journal { get { return GetType().Name; } }

        /// <summary>
        /// Retourne le numéro "réel" de l'onglet ppal
        /// </summary>
        /// <returns></returns>
        public string GetPrincipalTable()
        {
            if (ClassTables != null && ClassTables.Length !=0)
            {
                return ClassTables[0]._RefTable.Table;
            }
            return null;
        }
        /// <summary>
        /// Retourne le numéro de l'index de jointure de l'onglet ppal
        /// </summary>
        /// <returns></returns>
        public string GetPrincipalAlias()
        {
            if (ClassTables != null && ClassTables.Length != 0)
            {
                return ClassTables[0]._RefTable.Alias;
            }
            return null;
        }

       
        /// <summary>
        /// Like the two methods above, returns null when no tables exist rather than throwing.
        /// </summary>
        public MagicField GetPrincipalMagicField( string index)
        {
            if (ClassTables != null && ClassTables.Length != 0)
            {
                return ClassTables[0].GetMagicField(index);
            }
            return null;
        }
        /// <summary>
        /// Charge le métier à partir du numéro de la table principale
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="numero"></param>
        public void Load(ContexteMetier ContexteMetier, long numero)
        {
            // Builds one condition on the principal alias; e.g. alias "A", table "art" and numero
            // 42 give the condition "A.no_art = 42".
            Load(ContexteMetier, new ChampWhere(GetPrincipalAlias(), GetPrincipalAlias() + "." + "no_" + GetPrincipalTable() + " = " + numero));
        }
        /// <summary>
        /// Recherche dans la ChampWheres une alias spécifique
        /// </summary>
        /// <param name="ChampWheres"></param>
        /// <returns></returns>
        static internal List<ChampWhere> _GetListe(ChampWhere[] ChampWheres)
        {
            // Copies the conditions into a new list, empty for a null array, so handlers can add
            // to it without touching the caller's array; the ChampWhere objects themselves are
            // shared.
            List<ChampWhere> L1 = new List<ChampWhere>();
            if (ChampWheres != null)
            {
                L1.AddRange(ChampWheres);
            }
            return L1;
        }
        /// <summary>
        /// Full load under MutexRead, which an open save transaction also holds, so a load from
        /// another thread waits until that save commits or rolls back.
        /// </summary>
        public void Load(ContexteMetier ContexteMetier, params ChampWhere[] ChampWheres)
        {

            lock (MutexRead)
            {
                try
                {
                    // Returns without touching ReadStatus when the tables were never built, for
                    // example after construction with Init false.
                    if (ClassTables == null) return;
                    _SqlPCState = SqlPCState.Encours;

                    List<ChampWhere> L1 = _GetListe(ChampWheres);

                    ContexteDeLecture ContexteDeLecture = new ContexteDeLecture();
                    // EvAvantLoad and plugin OnAvantLoad see the same list L1 that Read gets, so
                    // changes they make to it reach every table.
                    if (EvAvantLoad != null) EvAvantLoad(this, new ContexteMetierForLoadEventArgs(ContexteMetier, this, L1, ContexteDeLecture));
                    foreach (Dictionary<string, PluginMetier> PluginMetiers in _ContexteCMetier.PluginMetiers.Values)
                    {
                        foreach (PluginMetier PluginMetier in PluginMetiers.Values)
                        {
                            PluginMetier.OnAvantLoad(ContexteMetier, this, L1, ContexteDeLecture);
                        }
                    }
                    // Tables read in array order, all with the same ContexteDeLecture and
                    // condition list.
                    foreach (TClassTable ClassTable in ClassTables)
                    {
                        ClassTable.Read(ContexteMetier.ProgressTraitment, ContexteMetier.Pool, ContexteDeLecture, L1);
                    }
                    // Runs after every table has read, so each condition is judged against all
                    // tables, not only the first.
                    ControleWhere(L1);

                    foreach (Dictionary<string, PluginMetier> PluginMetiers in _ContexteCMetier.PluginMetiers.Values)
                    {
                        foreach (PluginMetier PluginMetier in PluginMetiers.Values)
                        {
                            PluginMetier.OnApresLoad(ContexteMetier, this, L1, ContexteDeLecture);
                        }
                    }

                    if (!IsCreation())   // Eviter les logs de lecture à chaque document en création
                    {
                        if (EvApresLoad != null) EvApresLoad(this, new ContexteMetierForLoadEventArgs(ContexteMetier, this, L1, ContexteDeLecture));
                    }
                    _SqlPCState = SqlPCState.Lue;
                }
                catch
                {
                    // Any failure, including one from an event or plugin, rebuilds empty tables so
                    // no half-loaded data remains, then rethrows; NewMetier raises
                    // EvInitialisation and plugin OnInitialisation again.
                    NewMetier();
                    _SqlPCState = SqlPCState.NonLue;
                    throw;
                }
            }
        }

        /// <summary>
        /// Each condition whose USE flag is still false after reading raises an error naming its
        /// alias; in Load that error then resets the object through the catch.
        /// </summary>
        private void ControleWhere(   List<ChampWhere> ChampWheres)
        {
            if (!IsControleWhere)
                return;
            foreach (ChampWhere ChampWhere in ChampWheres)
            {
                if (!ChampWhere.USE)
                {
                    throw  new UEG_Exception(ErrAttrBdD,
                        LoadPack.StringFormat("Where d'alias inconnue : {0}", ChampWhere.Alias));
                }
            }
        }
        /// <summary>
        /// Same sequence as the full Load but reads only the given table, while ControleWhere still
        /// checks every condition and the after-load hooks see the whole object; there is no null
        /// check on ClassTables here.
        /// </summary>
        protected void Load(ContexteMetier ContexteMetier, TClassTable ClassTable, params ChampWhere[] ChampWheres)
        {

            lock (MutexRead)
            {
                try
                {
                    _SqlPCState = SqlPCState.Encours;
                    List<ChampWhere> L1 = _GetListe(ChampWheres);
                    ContexteDeLecture ContexteDeLecture = new ContexteDeLecture();
                    if (EvAvantLoad != null) EvAvantLoad(this, new ContexteMetierForLoadEventArgs(ContexteMetier, this, L1, ContexteDeLecture));
                    foreach (Dictionary<string, PluginMetier> PluginMetiers in _ContexteCMetier.PluginMetiers.Values)
                    {
                        foreach (PluginMetier PluginMetier in PluginMetiers.Values)
                        {
                            PluginMetier.OnAvantLoad(ContexteMetier, this, L1, ContexteDeLecture);
                        }
                    }

                    ClassTable.Read(ContexteMetier.ProgressTraitment, ContexteMetier.Pool, ContexteDeLecture, L1);

                    ControleWhere(L1);

                    foreach (Dictionary<string, PluginMetier> PluginMetiers in _ContexteCMetier.PluginMetiers.Values)
                    {
                        foreach (PluginMetier PluginMetier in PluginMetiers.Values)
                        {
                            PluginMetier.OnApresLoad(ContexteMetier, this, L1, ContexteDeLecture);
                        }
                    }

                    if (!IsCreation())   // Eviter les logs de lecture à chaque document en création
                    {
                        if (EvApresLoad != null) EvApresLoad(this, new ContexteMetierForLoadEventArgs(ContexteMetier, this, L1, ContexteDeLecture));
                    }

                    _SqlPCState = SqlPCState.Lue;
                }
                catch
                {
                    NewMetier();
                    _SqlPCState = SqlPCState.NonLue;
                    throw;
                }
            }
        }

        /// <summary>
        /// Permet de lire des données sans utilisé le systéme de consistence de client
        /// Utiliser pour les imports pour accélérer le traitement
        /// </summary>
        /// <param name="Contexte"></param>
        /// <param name="Data"></param>
        /// <param name="ChampWheres"></param>
        protected void LoadPartiel(ContexteMetier Contexte, object Data, params ChampWhere[] ChampWheres)
        {
            
            // Unlike Load, raises no events, calls no plugins and does not rebuild the object on
            // failure, so tables keep whatever _LoadPartiel set before throwing; only ReadStatus
            // goes back to NonLue.
            lock (MutexRead)
            {
                try
                {
                    _SqlPCState = SqlPCState.Encours;
                    _LoadPartiel(Contexte,Data, ChampWheres);
                    // Checks a fresh list of the same ChampWhere objects, so the USE flags left by
                    // _LoadPartiel are what count.
                    ControleWhere   (_GetListe(ChampWheres));
                  
                    _SqlPCState = SqlPCState.Lue;
                }
                catch
                {

                    _SqlPCState = SqlPCState.NonLue;
                    throw;
                }
            }
        }
        /// <summary>
        /// Does nothing here; derived classes fill the tables from Data.
        /// </summary>
        protected virtual void _LoadPartiel(ContexteMetier Contexte, object Data, params ChampWhere [] ChampWheres)
        {
        }
        /// <summary>
        /// Ne retourne pas la réF du ticket après la sauvestarde:
        ///  Pour avoir la ref il faut faire un ToStr
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="Reload"></param>
        public virtual void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            ContextTransaction ContextTransaction = BeginTransation(ContexteMetier    ,TransactionClient);// Les tickets client de caisse sont toujours à jour on ne les reloades pas à chaque souvegarde
            // BeginTransation set ForceSauve to true; clearing it here means BlockSauvegarde skips
            // the read-state cascade and RollBack skips AnnuleExist for this path.
            ContextTransaction.ForceSauve = false;
            // ContexteMetier.Transaction already received the default true from BeginTransation;
            // the reload handler reads this field when it runs, so it follows this argument.
            ContextTransaction.Reload = Reload;
            try
            {
                // A failure inside BlockSauvegarde already rolls back the database and releases
                // the lock; the RollBack below then finds the lock counter at zero, so it does not
                // release the lock again, and clears _ContextTransaction.
                BlockSauvegarde();
                try
                {
                    Commit();
                }
                catch (CancelException)
                {
                    // A cancellation during commit is rolled back and swallowed, so the caller
                    // gets a normal return.
                    RollBack();
                }
                catch (Exception)
                {
                    RollBack();
                    throw;
                }
            }
            catch (CancelException)
            {
                // Cancellation while writing blocks ends the same way: rolled back and not
                // rethrown.
                RollBack();
            }
                catch (Exception e)
            {
                // Other failures are rolled back, logged as a warning under the "Tansaction" log
                // scope, and rethrown.
                RollBack();
                using (ContexteMetier.UseLog("Tansaction"))
                {
                    ContexteMetier.Logs.Warning(e);
                }
                throw e;
            }
        }
        /// <summary>
        /// Per-save state: the database flag, the save context, collected NoReturns and the Reload
        /// and ForceSauve options, plus a counter that pairs each EnterMonitor with at most one
        /// real Monitor.Exit.
        /// </summary>
        public class ContextTransaction
        {
            internal bool Transaction;
            internal ContexteDeSauvegarde ContextedeSauvegarde;
            internal ContexteMetier ContexteMetier;
            internal NoReturns Ret = new NoReturns();
            internal bool Reload;
            internal bool ForceSauve;

            /// <summary>
            /// Number of times MutexRead was entered through this object and not yet released;
            /// guarded by _OCptMutex.
            /// </summary>
            private int _CptMutex = 0;
            private object _OCptMutex = new object();
            public ContexteMetier.ContexteTransaction InterContexteTransaction;
            /// <summary>
            /// The counter is incremented only after CancelableEnterMonitor returns with the lock
            /// held.
            /// </summary>
            public void EnterMonitor(ProgressTraitment ProgressTraitment, object MutexRead)
            {
                ProgressTraitment.CancelableEnterMonitor(MutexRead);
                lock (_OCptMutex)
                {
                    _CptMutex++;
                }
            }
            /// <summary>
            /// Attention pas de CancelableEnterMonitor, Pour mettre en attente
            /// le retour de l'exception de Progress traitement
            /// </summary>
            /// <param name="MutexRead"></param>
            public void ExitMonitor(object MutexRead)
            {
                // An exit with the counter already at zero leaves it at zero and skips
                // Monitor.Exit, so the several cleanup paths that each call ExitMonitor release
                // the lock once. Example: after Commit's catch calls RollBack (counter 1 to 0,
                // lock released), the finally's own call reaches -1, resets to 0 and does nothing.
                lock (_OCptMutex)
                {
                    _CptMutex--;
                    if (_CptMutex < 0)
                    {
                        _CptMutex = 0;
                    }
                    else Monitor.Exit(MutexRead);
                }
            }
        }

        /// <summary>
        /// Opens a save: validates, takes MutexRead for the whole save, raises the before-save
        /// hooks, opens the inner transaction or a blank one, finds or creates the
        /// ContexteDeSauvegarde and attaches the after-save handler. The lock stays held until
        /// Commit, RollBack or a failing BlockSauvegarde releases it.
        /// </summary>
        protected ContextTransaction BeginTransation(ContexteMetier ContexteMetier, bool Transaction = true, bool Reload = true)
        {
            // Controle de validation des données
            List<int> L1 = null;
            // Validation runs before the lock is taken, so invalid data fails without blocking; a
            // false result always comes with at least one code in L1.
            if (!CheckData(ContexteMetier, out L1))
            {

                StringBuilder SB = new StringBuilder();
                foreach (int Erreur in L1)
                {
                    SB.Append(DescriptionError(Erreur));
                    SB.Append(" ,");
                }
                // Drops the trailing " ," left after the last description; L1 is never empty here.
                SB.Remove(SB.Length - 2, 2);
                throw new UEG_Exception(ErrAttrBdD, LoadPack.StringFormat("Une des données n'est pas correcte : {0} dans l'objet {1} {2}", SB.ToString(), this.GetType().ToString(), this.GetQualification()));
            }
            

            ContextTransaction ContextTransaction = new ContextTransaction();

            ContextTransaction.EnterMonitor(ContexteMetier.ProgressTraitment, MutexRead);

            try
            {
                // A leftover transaction on this object is an error only when the ContexteMetier
                // reports an open database transaction; otherwise it is dropped and replaced.
                if (_ContextTransaction != null)
                {
                    if (ContexteMetier.IsTransaction)
                    {
                        throw new UEG_Exception(ErrAttrBdD, LoadPack.StringFormat("Transaction déjà ouvert"));
                    }
                    _ContextTransaction = null;
                }
                ContextTransaction.ContexteMetier = ContexteMetier;
                ContextTransaction.Transaction = Transaction;
                ContextTransaction.Reload = Reload;
                ContextTransaction.ForceSauve = true;
                // Variable refresh, EvAvantSauvegarde and plugin OnAvantSauvegarde run with the
                // lock held, before any database transaction is opened; a throw here releases the
                // lock through the catch below.
                if (EvMiseAjourVariable != null)
                {
                    EvMiseAjourVariable(this, new ContexteMetierEventArgs(ContexteMetier, this));
                }
                if (EvAvantSauvegarde != null)
                {
                    EvAvantSauvegarde(this, new ContexteMetierEventArgs(ContexteMetier, this));
                }
                foreach (Dictionary<string, PluginMetier> PluginMetiers in _ContexteCMetier.PluginMetiers.Values)
                {
                    foreach (PluginMetier PluginMetier in PluginMetiers.Values)
                    {
                        PluginMetier.OnAvantSauvegarde(ContexteMetier, this);
                    }
                }


                if (Transaction)
                {
                    // When DonneesTransaction holds several ContexteDeSauvegarde objects, the last
                    // one found wins.
                    ContextTransaction.InterContexteTransaction = ContexteMetier.Transaction(ContextTransaction.Reload);
                    foreach (Object O in ContextTransaction.InterContexteTransaction.DonneesTransaction)
                    {
                        if (O is ContexteDeSauvegarde)
                        {
                            ContextTransaction.ContextedeSauvegarde = (ContexteDeSauvegarde)O;
                        }
                    }
                }
                else
                {

                    ContextTransaction.InterContexteTransaction  = new RepGestionBase.ContexteMetier.ContexteTransaction(); // Evite un null
                }

                // A new save context built with the segmentation flag is added to
                // DonneesTransaction, the collection the loop above searches.
                if (ContextTransaction.ContextedeSauvegarde == null)
                {
                    ContextTransaction.ContextedeSauvegarde = new ContexteDeSauvegarde(_SegmentationMagasin);
                    ContextTransaction.InterContexteTransaction.DonneesTransaction.Add(ContextTransaction.ContextedeSauvegarde);
                }

                // After-save handler: collects the NoReturns, then with Reload either rebuilds the
                // object or reapplies magic ids and moves writable tables and their cascade back
                // to read state, and finally calls plugin OnApresSauvegarde and EvApresSauvegarde.
                // It closes over ContextTransaction, so it reads Reload when it fires, not when
                // attached.
                ContextTransaction.InterContexteTransaction.EvReloadTClasseTable += (sender, e) =>
            {
                ContextTransaction.Ret.Add(e. NoReturns);
                if (ContextTransaction.Reload)
                {
                    // One table marked A_Supprimer is enough to rebuild the whole object with
                    // NewMetier and set ReadStatus to NonLue.
                    bool FORC = false;
                    foreach (TClassTable T in ClassTables)
                    {
                        if (T.A_Supprimer)
                        {
                            FORC = true;
                        }
                    }
                    if (FORC)
                    {
                        NewMetier();
                        _SqlPCState = SqlPCState.NonLue;
                    }
                    else
                    {
                        ContextTransaction.ContextedeSauvegarde.SetMagic(ContextTransaction.Ret);
                        HashSet<TClassTable> TClassTableHashSetReload = new HashSet<TClassTable>();
                        foreach (TClassTable TClassTable in ClassTables)
                        {
                            if ((TClassTable.TypeRW & TypeRW.Ecriture) == TypeRW.Ecriture)
                            {
                                TClassTable.SetLectureAllCascade(TClassTableHashSetReload);
                            }

                        }
                        _SqlPCState = SqlPCState.Lue;
                    }
                }
                foreach (Dictionary<string, PluginMetier> PluginMetiers in _ContexteCMetier.PluginMetiers.Values)
                {
                    foreach (PluginMetier PluginMetier in PluginMetiers.Values)
                    {
                        PluginMetier.OnApresSauvegarde(ContextTransaction.ContexteMetier, this, ContextTransaction.Ret, ContextTransaction.ContextedeSauvegarde);
                    }
                }
                if (EvApresSauvegarde != null)
                {
                    EvApresSauvegarde(this, new ContexteMetierNoReturnsEventArgs(ContextTransaction.ContexteMetier, this, ContextTransaction.Ret, ContextTransaction.ContextedeSauvegarde));
                }

            };
                // Stored only once every step above succeeded; if any step threw, it is not stored
                // and the lock is released.
                _ContextTransaction = ContextTransaction;
                return ContextTransaction;
            }
            catch
            {
                ContextTransaction.ExitMonitor(MutexRead);
                throw;
            }
        }

        /// <summary>
        /// Sends the pending changes of the open transaction from BeginTransation, counting one
        /// item in ProgressTraitment.Stats per call.
        /// </summary>
        protected void BlockSauvegarde()
        {
            if (_ContextTransaction == null)
            {
                throw new UEG_Exception(ErrAttrBdD, LoadPack.StringFormat("Transaction n'est pas ouvert {0}", this.GetType().ToString()));
            }
            // Cancellation is checked before counting the item and again before each instruction
            // block.
            _ContextTransaction.ContexteMetier.ProgressTraitment.CancelCheck();

            _ContextTransaction.ContexteMetier.ProgressTraitment.Stats.CurrentNbMade++;
            try
            {
                if (EvAvantSauvegardeBlock != null) EvAvantSauvegardeBlock(this, new ContexteMetierNoReturnsEnTransactionEventArgs(_ContextTransaction.ContexteMetier, this, _ContextTransaction.Ret, _ContextTransaction.ContextedeSauvegarde, _ContextTransaction));

                // Attention les collections sont en base à blanc

                foreach (TClassTable ClassTable in ClassTables)
                {
                    // Only tables reporting changes are written; Write turns one table's changes
                    // into blocks that can each name their own shops.
                    if (ClassTable.IsModification)
                    {
                        BlockInstructions BlockInstructions = ClassTable.Write(_ContextTransaction.ContextedeSauvegarde);
                        if (BlockInstructions != null)
                        {
                            foreach (BlockInstructions.InformationBlock InformationBlock in BlockInstructions)
                            {
                                _ContextTransaction.ContexteMetier.ProgressTraitment.CancelCheck();
                                // Empty blocks are skipped so no empty send reaches the
                                // replicator.
                                if (InformationBlock.Instructions.Count == 0) continue;
                                string[] Magasins = new string[0];
                                if (_SegmentationMagasin)
                                {
                                    Magasins = InformationBlock.Magasins;
                                }
                                SauvegardeParBlock(_TailleBlockInstructions, InformationBlock.GetInstuctions(), Magasins);
                            }
                        }
                    }
                }
                if (EvApresSauvegardeAvantCommit != null) EvApresSauvegardeAvantCommit(this, new ContexteMetierNoReturnsEnTransactionEventArgs(_ContextTransaction.ContexteMetier, this, _ContextTransaction.Ret, _ContextTransaction.ContextedeSauvegarde, _ContextTransaction));

                // Only when the transaction was opened with ForceSauve (Sauvegarde clears it):
                // every table, writable or not, is moved back to read state here, before commit.
                if (_ContextTransaction.ForceSauve)
                {
                    HashSet<TClassTable> TClassTableHashSetReload = new HashSet<TClassTable>();
                    foreach (TClassTable TClassTable in ClassTables)
                    {
                            TClassTable.SetLectureAllCascade(TClassTableHashSetReload);
                    }
                }
            }
            catch
            {
                // Rolls back the database and releases the lock, ignoring any error from that
                // cleanup so the original exception is rethrown; _ContextTransaction is left set
                // for the caller's RollBack.
                try
                {
                    try
                    {
                        if (_ContextTransaction.Transaction)
                        {
                            _ContextTransaction.ContexteMetier.RollBack();
                        }
                    }
                    finally
                    {
                        _ContextTransaction.ExitMonitor(MutexRead);
                    }
                }
                catch
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Sauvegarder les données avec InstructionReturn de Taille TailleBlockInstructions
        /// La valeur de retour est dans les propriétés ClassTables[X].InstructionReturn
        /// </summary>
        protected void SauvegardeParBlock(int TailleBlockInstructions, Instructions Instructions, string[] No_Magasins = null, RepCommon.Constantes.RepPriorities? RepPriorities = null, RepCommon.Constantes.JobTypes? JobTypes = null, bool Differee = false)
        {
            // A null shop list means no shop; the priority and job type fall back to the object's
            // properties when not given.
            if (No_Magasins == null) No_Magasins = new string[0];
            RepCommon.Constantes.RepPriorities _RepPriorties = this._RepPriorities;
            if (RepPriorities != null) _RepPriorties = RepPriorities.Value;
            RepCommon.Constantes.JobTypes _JobTypes = this._JobTypes;
            if (JobTypes != null) _JobTypes = JobTypes.Value;
            if (_ContextTransaction == null)
            {
                throw new UEG_Exception(ErrAttrBdD, LoadPack.StringFormat("Transaction n'est pas ouvert {0}", this.GetType().ToString()));
            }
            // No splitting when the size is 0 or the list already fits; e.g. size 100 and 80
            // instructions give one send.
            if (TailleBlockInstructions == 0 || Instructions.Count <= TailleBlockInstructions)
            {
                _ContextTransaction.Ret.Add(_ContextTransaction.ContexteMetier.SendToReplicateur(Instructions, _RepPriorties, _JobTypes, No_Magasins, Differee));
            }
            else
            {

                // Otherwise instructions are gathered until ConditionCoupureInstruction asks for a
                // cut; with the default rule, 250 instructions and size 100 give sends of 100, 100
                // and 50. Each send's NoReturns is added to Ret, which the after-save handler and
                // SetReload use.
                Instructions InsTemp = new Instructions();
                foreach (Instruction Instruction in Instructions)
                {
                    InsTemp.Add(Instruction);
                    if (ConditionCoupureInstruction(InsTemp, Instruction, TailleBlockInstructions))
                    {
                        _ContextTransaction.ContexteMetier.ProgressTraitment.CancelCheck();
                        _ContextTransaction.Ret.Add(_ContextTransaction.ContexteMetier.SendToReplicateur(InsTemp, _RepPriorties, _JobTypes, No_Magasins, Differee));
                        InsTemp = new Instructions();
                    }
                }
                // The remainder is sent without a cancellation check before it.
                if (InsTemp.Count > 0)
                {
                    _ContextTransaction.Ret.Add(_ContextTransaction.ContexteMetier.SendToReplicateur(InsTemp, _RepPriorties, _JobTypes, No_Magasins, Differee));
                    InsTemp = new Instructions();
                }
            }
        }


        /// <summary>
        /// Valide la transaction en cours
        /// </summary>
        protected void Commit()
        {
            // Non-null only on the path without a database transaction, so OnEvCloture fires only
            // there and only after the lock is released.
            ContexteMetier.ContexteTransaction ICT = null;
            RepGestionBase.ContexteMetier.ContextEventCommitArgs ContextEventCommitArgs = null;
            ContextTransaction ContextTransaction = _ContextTransaction;
            if (ContextTransaction == null)
            {
                throw new UEG_Exception(ErrAttrBdD, LoadPack.StringFormat("Transaction n'est pas ouvert {0}", this.GetType().ToString()));
            }
            try
            {
                // Moves progress to the next step only when one remains: with NbSteps 3, index 1
                // advances to 2 and index 2 stays.
                if (ActiveAutoStepIndex)
                {
                    if (ContextTransaction.ContexteMetier.ProgressTraitment.Stats.CurrentStepIndex +1 <
                        ContextTransaction.ContexteMetier.ProgressTraitment.Stats.NbSteps)
                    {
                        ContextTransaction.ContexteMetier.ProgressTraitment.Stats.ChangeToStep(++ContextTransaction.ContexteMetier.ProgressTraitment.Stats.CurrentStepIndex, ContextTransaction.ContexteMetier.Compteur);
                    }
                }
                // With a database transaction ContexteMetier.Commit finishes it; otherwise the
                // collected NoReturns are passed to OnEvReload of the inner context.
                if (ContextTransaction.Transaction)
                {
                    ContextTransaction.ContexteMetier.Commit();
                }
                else
                {
                    ContextEventCommitArgs = new ContexteMetier.ContextEventCommitArgs(ContextTransaction.Ret);
                    ContextTransaction.InterContexteTransaction.OnEvReload(ContextEventCommitArgs);
                    ICT = ContextTransaction.InterContexteTransaction;
                }
            }
            catch
            {
                // On failure RollBack releases the lock and clears the field, so the ExitMonitor
                // in finally then finds the counter at zero.
                RollBack();
                throw;
            }
            finally
            {
                // Runs on success and failure: releases MutexRead and clears the transaction
                // before OnEvCloture, so closing handlers run with this object free for a new
                // BeginTransation.
                ContextTransaction.ExitMonitor(MutexRead);

                _ContextTransaction = null;
                if (ICT != null)
                {
                    ICT.OnEvCloture(ContextEventCommitArgs);
                }
            }
        }

        /// <summary>
        /// Utilisé pour SetLectureAllCascade pour les rechargement, pour Réalimenter les Id Magic.
        /// </summary>
        protected void SetReload()
        {
            // Needs an open transaction; applies the NoReturns collected so far to the save
            // context's magic ids through SetMagic, the same step the reload handler performs.
            if (_ContextTransaction == null)
            {
                throw new UEG_Exception(ErrAttrBdD, LoadPack.StringFormat("Transaction n'est pas ouvert {0}", this.GetType().ToString()));
            }
            _ContextTransaction.ContextedeSauvegarde.SetMagic(_ContextTransaction.Ret);
        }


        /// <summary>
        /// Invalide la transaction en cours
        /// </summary>
        protected void RollBack()
        {
            // With no open transaction this only leaves _ContextTransaction null. The outer
            // finally clears the field even when the database rollback or AnnuleExist throws.
            try
            {
                if (_ContextTransaction != null)
                {
                    try
                    {
                        if (_ContextTransaction.Transaction)
                        {
                            _ContextTransaction.ContexteMetier.RollBack();
                        }
                        // AnnuleExist runs on every table only for transactions opened with
                        // ForceSauve, which Sauvegarde clears.
                        if (_ContextTransaction.ForceSauve)
                        {
                            foreach (TClassTable ClassTable in ClassTables)
                            {
                                ClassTable.AnnuleExist();
                            }
                        }
                    }
                    finally
                    {
                        _ContextTransaction.ExitMonitor(MutexRead);
                    }
                }
            }
            finally
            {
                _ContextTransaction = null;
            }
        }
        /// <summary>
        /// Fonction à redéfinir: indique s'il faut couper le bloc d'instructions en cours
        /// </summary>
        /// <param name="InsTemp"></param>
        /// <param name="InsEnCours"></param>
        /// <param name="TailleBlockInstructions"></param>
        /// <returns></returns>
        protected virtual bool ConditionCoupureInstruction(Instructions InsTemp, Instruction InsEnCours, int TailleBlockInstructions)
        {
            // InsTemp already contains InsEnCours when this is called, so the default cuts right
            // after the instruction that fills the block.
            return InsTemp.Count >= TailleBlockInstructions;
        }
        /// <summary>
        /// Sends deletes for the numbers in column 0 of the query result, 500 per
        /// InstructionDeleteMasse; e.g. 1234 rows give three sends of 500, 500 and 234. Each send
        /// goes straight through ContexteMetier with Reception priority, outside this object's
        /// transaction and Ret.
        /// </summary>
        protected static void DeleteMasseSQL(ContexteMetier ContexteMetier, string query, string Table)
        {
            List<string> listno = new List<string>();
            ContexteMetier.SQLReader(query, data =>
            {
                listno.Add(data.DataReader.GetString(0));
                if (listno.Count >= 500)
                {
                    InstructionDeleteMasse Ins = new InstructionDeleteMasse(Table, listno);
                    Ins.Erreur = false;
                    Instructions TBlockInstructions = new Instructions
                    {
                        Ins,
                    };

                    ContexteMetier.SendToReplicateur(TBlockInstructions, RepCommon.Constantes.RepPriorities.Reception, RepCommon.Constantes.JobTypes.OrdreManuel);
                    listno = new List<string>();
                }
            });
            if (listno.Count > 0)
            {
                InstructionDeleteMasse Ins = new InstructionDeleteMasse(Table, listno);
                Ins.Erreur = false;
                Instructions TBlockInstructions = new Instructions
                {
                    Ins,
                };
                ContexteMetier.SendToReplicateur(TBlockInstructions, RepCommon.Constantes.RepPriorities.Reception, RepCommon.Constantes.JobTypes.OrdreManuel);
                listno = new List<string>();
            }
        }

        /// <summary>
        /// One InstructionDeleteWithCondition per row, with columns 0 and 1 as the values of
        /// refcondition1 and refcondition2, sent in batches of 1000. A call with exactly two
        /// reference names binds here rather than to the params overload, so a null condition is
        /// not redirected for it.
        /// </summary>
        protected static void DeleteMasseSQL(ContexteMetier ContexteMetier, string query, string Table, string condition, string refcondition1, string refcondition2)
        {
            Instructions ins = new Instructions();
            ContexteMetier.SQLReader(query, data =>
            {
                var InsTmp= new InstructionDeleteWithCondition(Table, condition, new Field(refcondition1, data.DataReader.GetString(0)), new Field(refcondition2, data.DataReader.GetString(1)));
                InsTmp.Erreur = false;
                ins.Add(InsTmp);
                if (ins.Count >= 1000)
                {
                    ContexteMetier.SendToReplicateur(ins, RepCommon.Constantes.RepPriorities.Reception, RepCommon.Constantes.JobTypes.OrdreManuel);
                    ins = new Instructions();
                }
            });
            if(ins.Count >0)
            {
                ContexteMetier.SendToReplicateur(ins, RepCommon.Constantes.RepPriorities.Reception, RepCommon.Constantes.JobTypes.OrdreManuel);
                ins = new Instructions();
            }
        }

        /// <summary>
        /// Sends a single delete for the given number, with the same priority and job type as the
        /// batch deletes.
        /// </summary>
        protected static void DeleteMasseSQL(ContexteMetier ContexteMetier, string Table, long no)
        {
            InstructionDelete Ins = new InstructionDelete(Table, no.ToString());
            Ins.Erreur = false;
            Instructions TBlockInstructions = new Instructions
                {
                    Ins,
                };
              ContexteMetier.SendToReplicateur(TBlockInstructions, RepCommon.Constantes.RepPriorities.Reception, RepCommon.Constantes.JobTypes.OrdreManuel);

        }
        /// <summary>
        /// Supprime les enregistrements que la requête donne : condition null, par leurs numéros (colonne 0) ; sinon avec la
        /// condition, {0}, {1}… prenant les valeurs des colonnes 0, 1… sous les noms de champs refconditions.
        /// </summary>
        protected static void DeleteMasseSQL(ContexteMetier ContexteMetier, string query, string Table, string condition, params string[] refconditions)
        {
            // A null condition means deletion by number: the 500-row batch overload handles it and
            // refconditions are ignored.
            if (condition == null)
            {
                DeleteMasseSQL(ContexteMetier, query, Table);
                return;
            }
            Instructions ins = new Instructions();
            ContexteMetier.SQLReader(query, data =>
            {
                // Each row gives one Field per name, taking column i for refconditions[i]; e.g.
                // names "a","b" and row ("1","2") give a=1 and b=2. The query must return at least
                // as many columns as names.
                Field[] Champs = new Field[refconditions.Length];
                for (int i = 0; i < refconditions.Length; i++)
                    Champs[i] = new Field(refconditions[i], data.DataReader.GetString(i));
                var InsTmp = new InstructionDeleteWithCondition(Table, condition, Champs);
                InsTmp.Erreur = false;
                ins.Add(InsTmp);
                if (ins.Count >= 1000)
                {
                    ContexteMetier.SendToReplicateur(ins, RepCommon.Constantes.RepPriorities.Reception, RepCommon.Constantes.JobTypes.OrdreManuel);
                    ins = new Instructions();
                }
            });
            if (ins.Count > 0)
                ContexteMetier.SendToReplicateur(ins, RepCommon.Constantes.RepPriorities.Reception, RepCommon.Constantes.JobTypes.OrdreManuel);
        }

        /// <summary>
        /// True when the quarantaine column is non-zero. Table fills both {1} places and no fills
        /// {0}: table "t" and 5 give "SELECT quarantaine FROM t WHERE no_t = 5". No row leaves the
        /// value at 0, so the answer is false; with several rows the last one read decides.
        /// </summary>
        protected static bool IsDeleteMasseSQL(ContexteMetier ContexteMetier, string Table, long no)
        {
            int quarantaine = 0;

            ContexteMetier.SQLReader(string.Format("SELECT quarantaine FROM {1} WHERE no_{1} = {0}", no, Table), data => {
                quarantaine = data.DataReader.GetInt32(0);
            });
            if (quarantaine == 0)
            {
                return false;
            }
            return true;
        }
    }
}
