/*
 * Holds one record of a tree of related tables in memory, with methods to load it from SQL and
 * turn its changes into write instructions. Each node keeps its field cells in a TableDonnee, a
 * Comportement shared by every node of the same alias in the tree, single children in _DicTable
 * and child collections in _DicTables. The constructor links a node to its parent, makes them
 * share primary-key cells, runs the RefTable and plugin construction hooks and registers the node
 * by MagicNumber in the context. Reading builds one SELECT with nested LEFT JOINs over the
 * readable subtree and fills nodes row by row through _Implementation. LectureMultiple then runs
 * one query per child collection, filtered by the parent numbers queued during the first pass.
 * Writing walks the writable subtree, converts changed fields with AutoFields and picks an insert,
 * update or delete Instruction per node from TypeInsWrite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using logger;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using LoadResources;
using RepMetier.Lecteur;

namespace RepMetier
{
    /// <summary>
    /// A node of the record tree that also acts as its own one-element collection: the generic
    /// enumerator, Count and both indexers see only this node, and they are virtual so a derived
    /// collection type such as TClassTables can return more.
    /// </summary>
    public class TClassTable : IEnumerable<TClassTable>, IEnumerator
    {
        /// <summary>
        /// Table definition this node was built from; it supplies Table, Alias, TypeRW,
        /// TypeInsWrite and EstLien, plus the construction and manual-instruction hooks. Readonly,
        /// so it is set only by the main constructor.
        /// </summary>
        protected internal readonly TRefTable _RefTable;
        /// <summary>
        /// Field structure and read/write mode for this alias. Nodes of one tree share one instance
        /// per alias through _DicComportement, so a TypeRW change made through one node applies to
        /// every node with that alias.
        /// </summary>
        protected internal Comportement _Comportement;
        /// <summary>
        /// Field name to ChampDonnee map. ChampDonnee is a class, so entries can be the very same
        /// objects as in another node (constructor key sharing, LienTClassTable,
        /// SetPointeurMemoire), and a value set through one node is then seen by the other;
        /// _ExistBase tells whether the record counts as existing in the base.
        /// </summary>
        internal TableDonnee _TableDonnee;
        /// <summary>
        /// Identity of this node: created in the constructor and renewed by the clone methods; its
        /// Magic value keys DicMagic and tags the MagicFields of numbers not yet known.
        /// </summary>
        internal MagicNumber _MagicNumber;
        protected TClassTable _Parent;
        /// <summary>
        /// Single children by alias, created on first need by _AddTable or GetTable(); it stays
        /// null while no child is attached, so code that walks it either tests for null or goes
        /// through GetTable().
        /// </summary>
        internal Dictionary<string, TClassTable> _DicTable;
        /// <summary>
        /// Shared context holding PluginMetiers and the DicMagic registry; constructors built with
        /// a parent take the parent's context.
        /// </summary>
        protected internal CMetier.ContexteCMetier _ContexteCMetier;
        /// <summary>
        /// Child collections by alias, with the same on-demand creation as _DicTable.
        /// </summary>
        internal Dictionary<string, TClassTables> _DicTables;
        /// <summary>
        /// Alias to Comportement registry. The root node creates it and every descendant gets the
        /// same dictionary object, which is what gives one Comportement per alias in a tree.
        /// </summary>
        private Dictionary<string, Comportement> _DicComportement;

        /// <summary>
        /// Auto-calculated fields added by AddAutoCalcul; null until the first is added. On a
        /// creation AutoFields turns each into a MagicField and the insert instructions receive the
        /// array.
        /// </summary>
        protected List<AutoCalCul> _AutoCalCuls;

        /// <summary>
        /// Raised at the end of _Write, once this node's instruction and all of its children's have
        /// been placed in the current list.
        /// </summary>
        public event EventHandler<InstructionsEventArgs> EvConstructionInstructions;
        /// <summary>
        /// Raised during reading once per row applied to this node, after its own fields are set
        /// and before its single children are filled.
        /// </summary>
        public event EventHandler<ContexteDeLecture.ContexteDeLectureEventArgs> EvImplementation;

        /// <summary>
        /// Instruction built by the last _Write of this node. It is cleared at the start of each
        /// _Write, so a child that reads its parent's instruction sees only the one built in the
        /// same pass.
        /// </summary>
        protected Instruction _Instruction;

        public Instruction Instruction
        {
            get { return _Instruction; }
        }

        /// <summary>
        /// Cursor of the non-generic enumerator: -1 before the first MoveNext, 0 while positioned
        /// on this node, above 0 once past the end.
        /// </summary>
        private int _IEnumeratorPos = -1;
        /// <summary>
        /// List reordered by the Sort overloads and SetTablePosition and emptied by Clear; nothing
        /// in this class adds to it.
        /// </summary>
        protected internal List<TClassTable> _ClassTables = new List<TClassTable>();
        /// <summary>
        /// Set by Delete, cleared by Restore. A marked node that is still a creation is skipped
        /// entirely by _Write, while a marked existing link table produces a delete instruction.
        /// </summary>
        protected internal bool _A_Supprimer;

        #region Constructeur
        /// <summary>
        /// Only builds the A_Afficher view; every other field stays unset until the main
        /// constructor below has run.
        /// </summary>
        internal TClassTable()
        {
            _EnumerableNonQuarantaine = new EnumerableNonQuarantaine(this);
        }

        /// <summary>
        /// ParentList is non-null when the node is built as an element of a collection. In that
        /// case the node is not registered in the parent's _DicTable, and plugins receive the
        /// parent instead of this node as their _Parent.
        /// </summary>
        protected internal TClassTable(TClassTables ParentList, TClassTable Parent, TRefTable RefTable, CMetier.ContexteCMetier ContexteCMetier)
            : this()
        {
            _RefTable = RefTable;
            _Parent = Parent;
            _ContexteCMetier = ContexteCMetier;
            // A fresh magic number for each node; it is entered in DicMagic at the very end of
            // construction.
            _MagicNumber = MagicNumber.CreateMagic();

            // The root creates the alias registry and children reuse the parent's, so the lookup
            // below finds a Comportement built anywhere earlier in the same tree.
            if (Parent == null)
            {
                _DicComportement = new Dictionary<string, Comportement>();
            }
            else
            {
                _DicComportement = Parent._DicComportement;
            }

            // Reuse the Comportement already built for this alias, otherwise create one from the
            // RefTable and copy its TypeRW. A new one is registered only at the end, after the
            // construction hooks have run on it.
            if (_DicComportement.ContainsKey(RefTable.Alias))
            {
                _Comportement = _DicComportement[RefTable.Alias];
            }
            else
            {
                _Comportement = new Comportement(RefTable.Table, RefTable.Alias);
                _Comportement.TypeRW = RefTable.TypeRW;
            }

            // Each node has its own TableDonnee even when its Comportement is shared with other
            // nodes.
            _TableDonnee = new TableDonnee(_Comportement);

            // Registers the node under its alias: _AddTable routes a TClassTables into _DicTables
            // and anything else into _DicTable, and Dictionary.Add throws ArgumentException if the
            // alias is already there.
            if (Parent != null && ParentList == null)
            {
                _Parent._AddTable(RefTable.Alias, this);
            }

            if (Parent != null)
            {
                // Partage de la clé primaire entre le parent et l'enfant
                foreach (TClassChampStruct ChampStruct in Parent._Comportement._ChampsStructure.Values)
                {
                    if (ChampStruct.ClePrimaire)
                    {
                        if (_TableDonnee.ContainsKey(ChampStruct.Champ))
                            _TableDonnee[ChampStruct.Champ] = Parent._TableDonnee[ChampStruct.Champ];
                        // The break sits inside the key test, so only the first primary-key field
                        // of each side is looked at, whether or not the other side has it.
                        break;
                    }
                }

                foreach (TClassChampStruct ChampStruct in _Comportement._ChampsStructure.Values)
                {
                    if (ChampStruct.ClePrimaire)
                    {
                        if (Parent._TableDonnee.ContainsKey(ChampStruct.Champ))
                            _TableDonnee[ChampStruct.Champ] = Parent._TableDonnee[ChampStruct.Champ];
                        break;
                    }
                }
            }

            // Runs the table definition's construction hook on the linked node, before the plugin
            // hooks and before the Comportement is finalised.
            RefTable.Construction(this);

            // Each plugin registered for this alias gets the construction event in turn, then its
            // _Parent is set to this node, or to the parent when the node is a collection element.
            if (ContexteCMetier.PluginMetiers.Count > 0 && ContexteCMetier.PluginMetiers.ContainsKey(_Comportement._Alias))
            {
                foreach (PluginMetier Plugin in ContexteCMetier.PluginMetiers[_Comportement._Alias].Values)
                {
                    Plugin.PluginTable.EvConstruction(this, new TRefTable.EventArgsConstruction(this));
                    if (ParentList == null || Parent == null)
                    {
                        Plugin._Parent = this;
                    }
                    else
                    {
                        Plugin._Parent = Parent;
                    }
                }
            }

            // Only the first node built for an alias formats and registers its Comportement, so
            // FormatChampsLecture runs once per alias per tree and later nodes reuse it as is.
            if (!_DicComportement.ContainsKey(RefTable.Alias))
            {
                _Comportement.FormatChampsLecture();
                _DicComportement.Add(RefTable.Alias, _Comportement);
            }

            // Makes the node findable by its magic number; if the number is already present, the
            // earlier node stays registered.
            if (!ContexteCMetier.DicMagic.ContainsKey(_MagicNumber.Magic))
            {
                ContexteCMetier.DicMagic.Add(_MagicNumber.Magic, this);
            }
        }

        /// <summary>
        /// Takes the context from Parent, so Parent must not be null here.
        /// </summary>
        public TClassTable(TClassTable Parent, TRefTable RefTable)
            : this(null, Parent, RefTable, Parent._ContexteCMetier)
        {
        }

        public TClassTable(TRefTable RefTable, CMetier.ContexteCMetier ContexteCMetier)
            : this(null, null, RefTable, ContexteCMetier)
        {
        }

        /// <summary>
        /// Accepts a null Parent, in which case the given context is used; with a parent, the
        /// parent's context wins over the argument.
        /// </summary>
        public TClassTable(TClassTable Parent, TRefTable RefTable, CMetier.ContexteCMetier ContexteCMetier)
            : this(null, Parent, RefTable, Parent == null ? ContexteCMetier : Parent._ContexteCMetier)
        {
        }
        #endregion

        #region Propriété
        /// <summary>
        /// Reads and writes the shared Comportement, so setting it changes the mode of every node
        /// of the same alias in the tree.
        /// </summary>
        public TypeRW TypeRW
        {
            get { return _Comportement.TypeRW; }
            set { _Comportement.TypeRW = value; }
        }

        public MagicNumber MagicNumber
        {
            get
            {
                return _MagicNumber;
            }
        }

        /// <summary>
        /// As a lone node, index 0 is the node itself and any other index gives null rather than an
        /// exception.
        /// </summary>
        public virtual TClassTable this[int Index] {
            get {
                if (Index == 0) {
                    return this;
                }
                return null;
            }
        }

        /// <summary>
        /// Gives this node when the magic values match, otherwise null.
        /// </summary>
        public virtual TClassTable this[MagicNumber MagicNumber] {
            get
            {
                if (this.MagicNumber.Magic == MagicNumber.Magic)
                {
                    return this;
                }
                return null;
            }
        }

        protected EnumerableNonQuarantaine _EnumerableNonQuarantaine;
        public EnumerableNonQuarantaine A_Afficher
        {
            get
            {
                return _EnumerableNonQuarantaine;
            }
        }

        /// <summary>
        /// True when the record needs writing: not yet in the base, a link table marked for
        /// deletion, any writable field changed, or any writable child or collection reporting a
        /// change. The test stops at the first hit, and children whose TypeRW lacks Ecriture are
        /// never consulted.
        /// </summary>
        public virtual bool IsModification
        {
            get
            {
                if (!_TableDonnee._ExistBase)
                    return true;

                if (_A_Supprimer &&
                    _RefTable.EstLien)
                {
                    return true;
                }

                foreach (TClassChampStruct ChampStruct in _Comportement._ChampsStructure.Values)
                {
                    if (ChampStruct.TypeChamp.HasFlag(TypeRW.Ecriture))
                    {
                        if (_TableDonnee[ChampStruct.Champ].IsModification())
                            return true;
                    }
                }

                if (_DicTable != null)
                {
                    foreach (TClassTable iTable in _DicTable.Values)
                    {
                        if (iTable.TypeRW.HasFlag(TypeRW.Ecriture))
                        {
                            if (iTable.IsModification)
                                return true;
                        }
                    }
                }

                if (_DicTables != null)
                {
                    foreach (TClassTables iTable in _DicTables.Values)
                    {
                        if (iTable.TypeRW.HasFlag(TypeRW.Ecriture))
                        {
                            if (iTable.IsModification)
                                return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Same walk as IsModification, but a record missing from the base is not counted as
        /// changed by that fact alone, and children are asked through IsModificationChamps too.
        /// </summary>
        public virtual bool IsModificationChamps
        {
            get
            {
                if (_A_Supprimer &&
                    _RefTable.EstLien)
                {
                    return true;
                }

                foreach (TClassChampStruct ChampStruct in _Comportement._ChampsStructure.Values)
                {
                    if (ChampStruct.TypeChamp.HasFlag(TypeRW.Ecriture))
                    {
                        if (_TableDonnee[ChampStruct.Champ].IsModification())
                            return true;
                    }
                }

                if (_DicTable != null)
                {
                    foreach (TClassTable iTable in _DicTable.Values)
                    {
                        if (iTable.TypeRW.HasFlag(TypeRW.Ecriture))
                        {
                            if (iTable.IsModificationChamps)
                                return true;
                        }
                    }
                }

                if (_DicTables != null)
                {
                    foreach (TClassTables iTable in _DicTables.Values)
                    {
                        if (iTable.TypeRW.HasFlag(TypeRW.Ecriture))
                        {
                            if (iTable.IsModificationChamps)
                                return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Looks only at this node: missing from the base, or any writable field changed. _Write
        /// uses it to decide whether to build Fields at all.
        /// </summary>
        public virtual bool IsModificationChamp
        {
            get
            {
                if (!_TableDonnee._ExistBase)
                    return true;

                foreach (TClassChampStruct ChampStruct in _Comportement._ChampsStructure.Values)
                {
                    if (ChampStruct.TypeChamp.HasFlag(TypeRW.Ecriture))
                    {
                        if (_TableDonnee[ChampStruct.Champ].IsModification())
                            return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Names of changed writable fields, plus the aliases of writable children and collections
        /// whose IsModificationChamps is true. The HashSet keeps each name once, even if a field
        /// and a child alias coincide.
        /// </summary>
        public HashSet<string> GetModifiedFields()
        {
            HashSet<string> FieldStrings = new HashSet<string>();
            foreach (TClassChampStruct ChampStruct in _Comportement._ChampsStructure.Values)
            {
                if (ChampStruct.TypeChamp.HasFlag(TypeRW.Ecriture))
                {
                    if (_TableDonnee[ChampStruct.Champ].IsModification())
                    {
                        FieldStrings.Add(ChampStruct.Champ);
                    }
                }
            }

            if (_DicTable != null)
            {
                foreach (KeyValuePair<string, TClassTable> iTable in _DicTable)
                {
                    if (iTable.Value.TypeRW.HasFlag(TypeRW.Ecriture))
                    {
                        if (iTable.Value.IsModificationChamps)
                        {
                            FieldStrings.Add(iTable.Key);
                        }
                    }
                }
            }

            if (_DicTables != null)
            {
                foreach (KeyValuePair<string, TClassTables> iTable in _DicTables)
                {
                    if (iTable.Value.TypeRW.HasFlag(TypeRW.Ecriture))
                    {
                        if (iTable.Value.IsModificationChamps)
                        {
                            FieldStrings.Add(iTable.Key);
                        }
                    }
                }
            }

            return FieldStrings;
        }

        /// <summary>
        /// A record not yet in the base reports every field as changed; otherwise the field is
        /// looked up by the name exactly as given, without lowercasing.
        /// </summary>
        public bool IsGetModificationChamp(string Champ)
        {
            if (!_TableDonnee._ExistBase)
                return true;

            if(_TableDonnee[Champ] .IsModification())
                return true;

            return false;
        }

        public Comportement Comportement
        {
            get
            {
                return _Comportement;
            }
        }

        public TClassTable Parent
        {
            get
            {
                return _Parent;
            }
        }

        public List<AutoCalCul> AutoCalCuls
        {
            get
            {
                return _AutoCalCuls;
            }
        }

        /// <summary>
        /// Lookup order: field by lowercased name, then single child by exact alias, then
        /// collection by exact alias. A field holding null and an unknown name both return null, so
        /// the result cannot tell them apart.
        /// </summary>
        public object this[string Index]
        {
            get
            {
                if (_TableDonnee.ContainsKey(Index.ToLower()))
                    return _TableDonnee[Index.ToLower()].Valeur;
                else if (_DicTable != null && _DicTable.ContainsKey(Index))
                    return _DicTable[Index];
                else if (_DicTables != null && _DicTables.ContainsKey(Index))
                    return _DicTables[Index];
                return null;
            }
            // An existing field gets the value. A TClassTable goes to SetTable, which only
            // replaces an already registered child under strict TypeRW rules. Any other value
            // creates a new field under the lowercased name.
            set
            {
                if (_TableDonnee.ContainsKey(Index.ToLower()))
                    _TableDonnee[Index.ToLower()].Valeur = value;
                else if(value is TClassTable)
                {
                    SetTable(Index, (TClassTable)value);
                }
                else
                {
                    _TableDonnee.Add(Index.ToLower(), new  ChampDonnee());
                    _TableDonnee[Index.ToLower()].Valeur = value;
                }
            }
        }

        public bool A_Supprimer
        {
            get
            {
                return _A_Supprimer;
            }
        }

        protected TypeInsWrite TypeInsWrite
        {
            get
            {
                return _RefTable.TypeInsWrite;
            }
        }
        #endregion

        #region Methode

        /// <summary>
        /// Returns only this node, through a new list each call, so nested foreach loops over the
        /// same node do not interfere.
        /// </summary>
        public virtual IEnumerator<TClassTable> GetEnumerator()
        {
            List<TClassTable> items = new List<TClassTable>();
            items.Add(this);
            return items.GetEnumerator();
        }

        /// <summary>
        /// Returns the node itself, so all non-generic enumerations share one cursor; after a full
        /// pass MoveNext keeps returning false until Reset is called.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        /// <summary>
        /// Valid only right after the first successful MoveNext; before it or past the end it
        /// throws InvalidOperationException.
        /// </summary>
        public object Current
        {
            get
            {
                if (_IEnumeratorPos == 0)
                    return this;

                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// The cursor goes -1 to 0 (true), then 1 (false), and keeps rising on further calls.
        /// </summary>
        public bool MoveNext()
        {
            _IEnumeratorPos++;
            return _IEnumeratorPos < 1;
        }

        public void Reset()
        {
            _IEnumeratorPos = -1;
        }

        public virtual int Count
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Unlike the string indexer, the field name is tested exactly as given, not lowercased.
        /// </summary>
        protected bool ContainsKey(string Index)
        {
            if (_TableDonnee.ContainsKey(Index))
                return true;
            if (_DicTable != null && _DicTable.ContainsKey(Index))
                return true;
            if (_DicTables != null && _DicTables.ContainsKey(Index))
                return true;
            return false;
        }

        /// <summary>
        /// Clears children before emptying the dictionaries, and each node removes its own DicMagic
        /// entry, so the whole subtree leaves the registry. The node's TableDonnee is not touched.
        /// </summary>
        protected internal virtual void Clear()
        {
            if (_DicTable != null)
            {
                foreach (TClassTable al in _DicTable.Values)
                {
                    al.Clear();
                }

                _DicTable.Clear();
            }
            if (_DicTables != null)
            {
                foreach (TClassTables al in _DicTables.Values)
                {
                    al.Clear();
                }

                _DicTables.Clear();
            }

            if (_ContexteCMetier != null && _ContexteCMetier.DicMagic.ContainsKey(_MagicNumber.Magic))
                _ContexteCMetier.DicMagic.Remove(_MagicNumber.Magic);

            _ClassTables.Clear();
        }

        public virtual void Sort(params string[] Champs)
        {
        }

        /// <summary>
        /// These overloads reorder _ClassTables through List&lt;T&gt;.Sort. The parameterless one
        /// uses the default comparer, which throws InvalidOperationException when the elements
        /// implement no IComparable.
        /// </summary>
        public void Sort(Comparison<TClassTable> Comparison)
        {
            _ClassTables.Sort(Comparison);
        }

        public void Sort(IComparer<TClassTable> Comparer)
        {
            _ClassTables.Sort(Comparer);
        }

        public void Sort(int Index, int Count, IComparer<TClassTable> Comparer)
        {
            _ClassTables.Sort(Index, Count, Comparer);
        }

        public void Sort()
        {
            _ClassTables.Sort();
        }

        /// <summary>
        /// Moves the entry with the given magic number inside _ClassTables. Pos is absolute when
        /// Fixe is true, otherwise an offset from the current index; for example current index 2
        /// with Fixe false and Pos -1 starts from target 1.
        /// </summary>
        public void SetTablePosition(MagicNumber MagicNumber, int Pos, bool Fixe)
        {
            TClassTable GetTable = this[MagicNumber];
            int PosActuel = _ClassTables.IndexOf(GetTable);

            if (!Fixe)
            {
                Pos = PosActuel + Pos;
            }

            int PosParam = 0;
            int retourPos = Pos;

            // Walks the nodes in enumeration order, counting entries not marked for deletion and
            // shifting the target by one for each entry that lies on the path of the move, so that
            // marked entries do not count as positions.
            foreach (TClassTable ClassTable in this)
            {
                if (!ClassTable.A_Supprimer)
                {
                    PosParam++;
                }
                else
                {
                    if (Pos < PosActuel && PosParam >= Pos)
                    {
                        retourPos--;
                    }
                }

                if (Pos > PosActuel && PosParam >= PosActuel)
                {
                    retourPos++;
                }
            }

            Pos = retourPos;


            // Clamp to the list bounds: with 4 entries a target of -3 becomes 0 and a target of 9
            // becomes 3.
            if (Pos < 0)
            {
                Pos = 0;
            }
            else if (Pos > _ClassTables.Count - 1)
            {
                Pos = _ClassTables.Count - 1;
            }

            // Remove then Insert at the final index; nothing moves when the target equals the
            // current index.
            if (Pos != PosActuel)
            {
                _ClassTables.Remove(GetTable);
                _ClassTables.Insert(Pos, GetTable);
            }
        }

        /// <summary>
        /// Makes this node use the TableDonnee of the Cpt-th table of the CMetier, then does the
        /// same for each child of that table with a matching alias in this node. A non-zero
        /// ForceRead first overrides that table's TypeRW, and so its shared Comportement.
        /// </summary>
        public void LienTClassTable(ContexteDeLecture ContexteDeLecture, CMetier CMetier, int Cpt = 0, TypeRW ForceRead = 0)
        {
            if (ForceRead != 0)
                CMetier.ClassTables[Cpt].TypeRW = ForceRead;
            LienTClassTable(ContexteDeLecture, CMetier.ClassTables[Cpt]);

            // Aliases present in the CMetier table but not under this node are skipped because
            // GetTable returns null for them.
            foreach (TClassTable CMetierTable in CMetier.ClassTables[Cpt].GetTable())
            {
                TClassTable ClassTable = GetTable(CMetierTable.Comportement.Alias);
                if (ClassTable != null)
                    ClassTable.LienTClassTable(ContexteDeLecture, CMetierTable);
            }
        }

        /// <summary>
        /// Shares a single cell: the CMetier's table gets this node's ChampDonnee object for
        /// Variable, so later changes on either side show on both.
        /// </summary>
        public void LienTClassTable(string Variable, CMetier CMetier, int Cpt = 0)
        {
            CMetier.ClassTables[Cpt]._TableDonnee[Variable] = _TableDonnee[Variable];
        }

        /// <summary>
        /// Replaces this node's whole TableDonnee with the reader's. The key links that follow must
        /// come after the swap, because they are written into the new map.
        /// </summary>
        public void LienTClassTable(ContexteDeLecture ContexteDeLecture, TClassTable ClassTableRead)
        {
            _TableDonnee = ClassTableRead._TableDonnee;


            // Re-link internal numbers with this node's parent in both directions, so the key
            // cells stay shared after the swap.
            if (_Parent != null)
            {
                if (_Comportement.IsChampExist(_Parent._Comportement.NomNo_Interne))
                    _TableDonnee[_Parent._Comportement.NomNo_Interne] = _Parent._TableDonnee[_Parent._Comportement.NomNo_Interne];

                if (_Parent._Comportement.IsChampExist(_Comportement.NomNo_Interne))
                    _Parent._TableDonnee[_Comportement.NomNo_Interne] = _TableDonnee[_Comportement.NomNo_Interne];
            }

            // The same re-linking on the side of the source node's parent, so that parent also
            // points at the cells now used here.
            if (ClassTableRead.Parent != null)
            {
                if (_Comportement.IsChampExist(ClassTableRead._Parent._Comportement.NomNo_Interne))
                    _TableDonnee[ClassTableRead._Parent._Comportement.NomNo_Interne] = ClassTableRead._Parent._TableDonnee[ClassTableRead._Parent._Comportement.NomNo_Interne];

                if (ClassTableRead._Parent._Comportement.IsChampExist(ClassTableRead._Comportement.NomNo_Interne))
                    ClassTableRead._Parent._TableDonnee[_Comportement.NomNo_Interne] = ClassTableRead._TableDonnee[_Comportement.NomNo_Interne];
            }
        }

        /// <summary>
        /// Applies the current row to this node and then its single children. Nodes of the same
        /// table are deduplicated by internal number through DicClassTable, and nodes with child
        /// collections queue their number in InfoLectures for LectureMultiple.
        /// </summary>
        internal void _Implementation(IDataReader DataReader, ContexteDeLecture ContexteDeLecture)
        {
            if (TypeRW.HasFlag(TypeRW.Lecture))
            {
                // One map per table name rather than per alias, so two aliases of the same table
                // share one dedup map.
                if (!ContexteDeLecture.DicClassTable.ContainsKey(_Comportement.Table))
                {
                    ContexteDeLecture.DicClassTable.Add(_Comportement.Table, new Dictionary<long, TClassTable>());
                }

                Dictionary<long, TClassTable> DicTabNo = ContexteDeLecture.DicClassTable[_Comportement.Table];

                // no stays 0 when the number cannot be determined; 0 then keeps the node out of
                // the InfoLectures queue.
                long no = 0;
                if (_Comportement.IsChampExist(_Comportement.NomNo_Interne))
                {
                    no = ((IDataRecord)DataReader).GetInt64(Comportement.GetOrdinal(DataReader, ContexteDeLecture, _Comportement.ChampNo_Interne));
                    // A row number of 0 stops here: neither this node's fields nor its children
                    // are filled, and no event is raised.
                    if (no == 0)
                    {
                        // Création
                        // Pas d'implémentation
                        return;
                    }

                    if (DicTabNo.ContainsKey(no))
                    {
                        // Existe déjà
                        // met à jour les champs qui existe
                        // met à jour le pointeur
                        if(_Parent != null && _Parent._DicTable != null)
                        {
                            // The record was already read in this context: the parent's link cell
                            // and this alias's child TableDonnee are redirected to the first copy,
                            // so every parent shows one shared set of values. The row is still
                            // applied below, into that shared map.
                            TClassTable iClassCopie = DicTabNo[no];
                            if (_Comportement.IsChampExist(_Parent._Comportement.NomNo_Interne))
                                _Parent._TableDonnee[_Parent._Comportement.NomNo_Interne] = iClassCopie._TableDonnee[_Parent._Comportement.NomNo_Interne];
                            else if (_Parent._Comportement.IsChampExist(_Comportement.NomNo_Interne))
                                _Parent._TableDonnee[_Comportement.NomNo_Interne] = iClassCopie._TableDonnee[_Comportement.NomNo_Interne];
                            
                            _Parent._DicTable[_Comportement.Alias]._TableDonnee = iClassCopie._TableDonnee;

                        }
                    }
                    else
                    {
                        // Ajoute dans les pointeurs
                        DicTabNo.Add(no, this);
                    }
                }
                else if (_DicTable != null && _DicTable.Values.Count > 0)
                {
                    // Sans champ primaire
                    // calcul du no
                    foreach (TClassTable DicTable in _DicTable.Values)
                    {
                        // No internal-number field: the number comes from the first single child
                        // whose number field this table also has, read from the column
                        // '<alias>_no_<child table>'; for alias 'l' and child table 'article' that
                        // is 'l_no_article'.
                        if (_Comportement.IsChampExist(DicTable._Comportement._NomNo_Interne))
                        {
                            no = ((IDataRecord)DataReader).GetInt64(Comportement.GetOrdinal(DataReader, ContexteDeLecture, string.Format("{0}_no_{1}", _Comportement._Alias, DicTable._Comportement._Table)));
                            break;
                        }
                    }
                }


                // Met les champs puisque les pointeur sont fait
                _Comportement._Implementation(DataReader, ContexteDeLecture, this);

                // Mais a jour l'index des tables
                if (_Parent != null)
                {
                    // Key links are made again after the row has been applied: the child takes the
                    // parent's cell when it carries the parent's number, otherwise takes the
                    // parent's cell for its own number. Only one of the two links is made, and the
                    // replaced cell's row value is no longer visible through this node.
                    if (_Comportement.IsChampExist(_Parent._Comportement.NomNo_Interne))
                    {
                        _TableDonnee[_Parent._Comportement.NomNo_Interne] = _Parent._TableDonnee[_Parent._Comportement.NomNo_Interne];
                    }
                    else if (_Parent._Comportement.IsChampExist(_Comportement.NomNo_Interne))
                    {
                        _TableDonnee[_Comportement.NomNo_Interne] = _Parent._TableDonnee[_Comportement.NomNo_Interne];
                    }
                }

                // Queues only nodes that have child collections and a known number. ListeNo keeps
                // the order numbers were first seen, and the DicClassTable check keeps a number
                // from being queued twice.
                if (_DicTables != null && _DicTables.Values.Count > 0 && no != 0)
                {
                    if (!ContexteDeLecture.InfoLectures.ContainsKey(_Comportement.Alias))
                    {
                        ContexteDeLecture.InfoLectures.Add(_Comportement.Alias, new Lecteur.InfoLecture());
                    }

                    InfoLecture info = ContexteDeLecture.InfoLectures[_Comportement.Alias];

                    if (!info.DicClassTable.ContainsKey(no))
                    {
                        info.ListeNo.Add(no);
                        info.DicClassTable.Add(no, this);
                    }
                }

                // Raised before the single children are filled, so handlers see this node's values
                // but not yet its children's.
                if (EvImplementation != null)
                {
                    EvImplementation(this, new ContexteDeLecture.ContexteDeLectureEventArgs(ContexteDeLecture));
                }

                if (_DicTable != null)
                {
                    // Iterates over a copy of the keys, so entries of _DicTable can be replaced
                    // during the loop without invalidating the dictionary enumerator.
                    List<string> KeyTable = new List<string>();
                    KeyTable.AddRange(_DicTable.Keys);

                    foreach (string key in KeyTable)
                    {
                        _DicTable[key]._Implementation(DataReader, ContexteDeLecture);
                    }
                }
            }
            else
            {
                // A node that is not read still gets values: if the same table was already read
                // and the parent holds this node's number, the node takes the earlier copy's
                // TableDonnee. A null parent value converts to 0, which is never a key since rows
                // numbered 0 return before being added.
                if (_Parent != null && _Parent._DicTable != null)
                {
                    if (ContexteDeLecture.DicClassTable.ContainsKey(_Comportement.Table) && _Parent._Comportement.IsChampExist(_Comportement.NomNo_Interne))
                    {
                        Dictionary<long, TClassTable> DicTabNo = ContexteDeLecture.DicClassTable[_Comportement.Table];
                        long no = Convert.ToInt64(_Parent[_Comportement.NomNo_Interne]);
                        if (DicTabNo.ContainsKey(no))
                        {
                            TClassTable iClassCopie = DicTabNo[no];
                            _Parent._DicTable[_Comportement.Alias]._TableDonnee = iClassCopie._TableDonnee;

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one SELECT for the readable subtree: columns from _AddChamp, FROM and nested LEFT
        /// JOINs from _AddFrom, WHERE from _AddWhere plus an optional parent-number filter, ORDER
        /// BY from _AddGroupBy. Conditions are looked up by alias, and each part flags the
        /// ChampWhere it used through USE.
        /// </summary>
        internal string _CalculSql(List<ChampWhere> ChampWheres, ContexteDeLecture ContexteDeLecture)
        {
            Dictionary<string, ChampWhere> DicChampWheres = ChampWhere.DicChampWhere(ChampWheres);

            StringBuilder Query = new StringBuilder();
            Query.Append("SELECT ");
            _AddChamp(Query);
            // Retire la dernière virgule
            Query.Remove(Query.Length - 2, 2);
            Query.Append(" ");
            _AddFrom(Query, DicChampWheres);

            StringBuilder Where = new StringBuilder();
            _AddWhere(Where, DicChampWheres);

            // True when this node is loaded as a child collection after its parent: the parent's
            // alias has numbers queued in InfoLectures. The query is then limited to rows whose
            // no_<parent table> is in that list, e.g. parent table 'commande' gives
            // '<alias>.no_commande IN(...)' with the list built by StringSQL.GenerationIN.
            bool FiltreParent = _Parent != null
                && ContexteDeLecture.InfoLectures.ContainsKey(_Parent._Comportement.Alias)
                && ContexteDeLecture.InfoLectures[_Parent._Comportement.Alias].ListeNo.Count != 0;

            // _AddWhere ends each condition with ' AND '; removing 4 characters drops 'AND ' and
            // leaves a trailing space before any parent filter.
            if (Where.Length > 0)
            {
                // Retire le dernier AND
                Where.Remove(Where.Length - 4, 4);
                Query.Append("WHERE ");
                Query.Append(Where.ToString());

                if (FiltreParent)
                {
                    Query.AppendFormat(" AND {0}.no_{1} IN({2})", _Comportement.Alias, _Parent._Comportement.Table, StringSQL.GenerationIN(ContexteDeLecture.InfoLectures[_Parent._Comportement.Alias].ListeNo));
                }
            }
            else if (FiltreParent)
            {
                Query.AppendFormat("WHERE {0}.no_{1} IN({2})", _Comportement.Alias, _Parent._Comportement.Table, StringSQL.GenerationIN(ContexteDeLecture.InfoLectures[_Parent._Comportement.Alias].ListeNo));
            }

            // _AddGroupBy supplies the ORDER BY terms, appended in tree order.
            StringBuilder Order = new StringBuilder();
            _AddGroupBy(Order, DicChampWheres);
            if (Order.Length > 0)
            {
                Query.Append(" ORDER BY ");
                Query.Append(Order.ToString());
            }

            return Query.ToString();
        }

        /// <summary>
        /// Columns of this node, then recursively of its readable single children; collections in
        /// _DicTables are not part of this query and are loaded by LectureMultiple.
        /// </summary>
        private void _AddChamp(StringBuilder Query)
        {
            if (TypeRW.HasFlag(TypeRW.Lecture))
            {
                _Comportement._AddChamp(Query);

                if (this._DicTable != null)
                {
                    foreach (TClassTable CClasseT in this._DicTable.Values)
                    {
                        if (CClasseT.TypeRW.HasFlag(TypeRW.Lecture))
                            CClasseT._AddChamp(Query);
                    }
                }
            }
        }

        /// <summary>
        /// The root table gets an AS clause only when its alias differs from its table name. Each
        /// readable child adds a LEFT JOIN, so parent rows come back even without matching child
        /// rows.
        /// </summary>
        private void _AddFrom(StringBuilder Query, System.Collections.Generic.Dictionary<string, ChampWhere> DicChampWheres)
        {
            if (_Comportement.TypeRW.HasFlag(TypeRW.Lecture))
            {
                Query.Append("FROM ");
                Query.Append(this._Comportement.Table);
                if (this._Comportement.Table != this._Comportement.Alias)
                {
                    Query.AppendFormat(" AS {0}", this._Comportement.Alias);
                }
                Query.Append(" ");

                if (this._DicTable != null)
                {
                    foreach (TClassTable CClasseT in this._DicTable.Values)
                    {
                        if (CClasseT._Comportement.TypeRW.HasFlag(TypeRW.Lecture))
                            CClasseT._AddLeft(Query, this._Comportement.Table, this._Comportement.Alias, DicChampWheres);
                    }
                }
            }
        }

        /// <summary>
        /// Join key: when this child has a usable no_&lt;parent table&gt; field, both sides are
        /// joined on it; otherwise on no_&lt;child table&gt;, the parent holding the child's
        /// number. Example: parent alias 'c', child table 'client' alias 'cl' without no_commande
        /// gives 'LEFT JOIN client AS cl ON(cl.no_client = c.no_client'.
        /// </summary>
        private void _AddLeft(StringBuilder Query, string table, string Alias, System.Collections.Generic.Dictionary<string, ChampWhere> DicChampWheres)
        {
            if (this._Comportement.TypeRW.HasFlag(TypeRW.Lecture))
            {
                Query.Append("LEFT JOIN ");
                Query.Append(this._Comportement.Table);
                if (this._Comportement.Table != this._Comportement.Alias)
                {
                    Query.AppendFormat(" AS {0}", this._Comportement.Alias);
                }

                if (this._Comportement._ChampsStructure.ContainsKey(string.Format("no_{0}", table)) && this._Comportement._ChampsStructure[string.Format("no_{0}", table)].TypeChamp != TypeRW.Aucun)
                {
                    Query.AppendFormat(" ON({0}.no_{1} = {2}.no_{1}", this._Comportement.Alias, table, Alias);
                }
                else
                {
                    Query.AppendFormat(" ON({0}.no_{1} = {2}.no_{1}", this._Comportement.Alias, this._Comportement.Table, Alias);
                }

                // An ON condition for this alias goes inside the parentheses, so it restricts the
                // joined rows without dropping parent rows.
                if (DicChampWheres.ContainsKey(_Comportement.Alias) && DicChampWheres[_Comportement.Alias].ConditionON != "")
                {
                    Query.Append(" AND ");
                    Query.Append(DicChampWheres[_Comportement.Alias].ConditionON);
                    DicChampWheres[_Comportement.Alias].USE = true;
                }

                Query.Append(") ");


                // Deeper children join against this child's table and alias, giving a chain of
                // LEFT JOINs; a child that is not readable ends its branch.
                if (this._DicTable != null)
                {
                    foreach (TClassTable CClasseT in this._DicTable.Values)
                    {
                        if (CClasseT._Comportement.TypeRW.HasFlag(TypeRW.Lecture))
                            CClasseT._AddLeft(Query, this._Comportement.Table, this._Comportement.Alias, DicChampWheres);
                    }
                }
            }
        }

        /// <summary>
        /// Each readable node with a non-empty Condition adds 'condition AND '; the caller trims
        /// the final 'AND '. Nodes under a non-readable node contribute nothing.
        /// </summary>
        private void _AddWhere(StringBuilder Query, System.Collections.Generic.Dictionary<string, ChampWhere> DicChampWheres)
        {
            if (this._Comportement.TypeRW.HasFlag(TypeRW.Lecture))
            {
                if (DicChampWheres.ContainsKey(_Comportement.Alias) && DicChampWheres[_Comportement.Alias].Condition != "")
                {
                    Query.Append(DicChampWheres[_Comportement.Alias].Condition);
                    Query.Append(" AND ");
                    DicChampWheres[_Comportement.Alias].USE = true;
                }

                if (this._DicTable != null)
                {
                    foreach (TClassTable CClasseT in this._DicTable.Values)
                    {
                        if (CClasseT._Comportement.TypeRW.HasFlag(TypeRW.Lecture))
                            CClasseT._AddWhere(Query, DicChampWheres);
                    }
                }
            }
        }

        /// <summary>
        /// Order terms are joined with ', '; the first one gets no separator because the builder is
        /// still empty.
        /// </summary>
        private void _AddGroupBy(StringBuilder Query, System.Collections.Generic.Dictionary<string, ChampWhere> DicChampWheres)
        {
            if (this._Comportement.TypeRW.HasFlag(TypeRW.Lecture))
            {

                if (DicChampWheres.ContainsKey(_Comportement.Alias) && DicChampWheres[_Comportement.Alias].Order != "")
                {
                    if (Query.Length > 0)
                        Query.Append(", ");
                    Query.Append(DicChampWheres[_Comportement.Alias].Order);
                    DicChampWheres[_Comportement.Alias].USE = true;
                }

                if (this._DicTable != null)
                {
                    foreach (TClassTable CClasseT in this._DicTable.Values)
                    {
                        if (CClasseT._Comportement.TypeRW.HasFlag(TypeRW.Lecture))
                            CClasseT._AddGroupBy(Query, DicChampWheres);
                    }
                }
            }
        }

        /// <summary>
        /// Every Read overload ends in Read(SQLDirectReader, ContexteDeLecture,
        /// List&lt;ChampWhere&gt;). Overloads that take no ContexteDeLecture create a new one, so
        /// the dedup maps and collection queues do not carry over between calls.
        /// </summary>
        public void Read(ContexteMetier ContexteMetier, params ChampWhere[] ChampWheres)
        {
            List<ChampWhere> WhereList = CMetier._GetListe(ChampWheres);

            this.Read(ContexteMetier, WhereList);
        }

        /// <summary>
        /// Uses the ContexteMetier's progress object and connection pool.
        /// </summary>
        public void Read(ContexteMetier ContexteMetier, List<ChampWhere> ChampWheres)
        {
            ContexteDeLecture ContexteDeLecture = new ContexteDeLecture();

            this.Read(ContexteMetier.ProgressTraitment, ContexteMetier.Pool, ContexteDeLecture, ChampWheres);
        }

        /// <summary>
        /// Runs the main query, applies each row, then loads the child collections; a node without
        /// the Lecture flag reads nothing.
        /// </summary>
        public virtual void Read(SQLDirectReader Reader, ContexteDeLecture ContexteDeLecture, List<ChampWhere> ChampWheres)
        {
            if (TypeRW.HasFlag(TypeRW.Lecture))
            {
                ContexteDeLecture.InitRead();

                SQLDirectReader ReaderFil = new SQLDirectReader(Reader.SQLConnection, _CalculSql(ChampWheres, ContexteDeLecture));
                // The reader's cancel check runs before each row is applied.
                ReaderFil.DatasTraitment += delegate(SQLDirectReader iReader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        iReader.CancelCheck();
                        _Implementation(SqlDataResult.DataReader, ContexteDeLecture);
                    }
                };
                ReaderFil.Execute(Reader);

                // Must follow the main query, since it works from the numbers queued in
                // InfoLectures while the rows were applied.
                LectureMultiple(Reader, ContexteDeLecture, ChampWheres);
            }
        }

        /// <summary>
        /// For each queued alias, one queued node serves as template. For each readable collection
        /// of it whose table carries the template's number field, the collection query is run and
        /// each row goes to the collection of the node whose number matches.
        /// </summary>
        internal void LectureMultiple(SQLDirectReader Reader, ContexteDeLecture ContexteDeLecture, List<ChampWhere> ChampWheres)
        {
            // Indexed loop with Count read each time: nodes filled here can queue their own
            // collections in InfoLectures, and those are handled in later iterations.
            for (int i = 0; i < ContexteDeLecture.InfoLectures.Count; i++)
            {
                InfoLecture info = ContexteDeLecture.InfoLectures[i];
                TClassTable First = null;
                foreach (TClassTable _First in info.DicClassTable.Values)
                {
                    First = _First;
                    break;
                }

                if (First != null)
                {
                    foreach (KeyValuePair<string, TClassTables> kv in First._DicTables)
                    {
                        TClassTables TablesFil = kv.Value;

                        if (TablesFil.TypeRW.HasFlag(TypeRW.Lecture))
                        {
                            string ChampFil = First._Comportement.NomNo_Interne;

                            if (TablesFil._Comportement.IsChampExist(ChampFil))
                            {
                                // Column holding the parent number in the collection query,
                                // '<collection alias>_<number field>'; alias 'lig' and field
                                // 'no_commande' give 'lig_no_commande'.
                                string AliasChamp = string.Format("{0}_{1}", TablesFil._Comportement.Alias, ChampFil);
                                SQLDirectReader ReaderFil = new SQLDirectReader(Reader.SQLConnection, TablesFil._CalculSql(ChampWheres, ContexteDeLecture));
                                ReaderFil.DatasTraitment += delegate(SQLDirectReader iReader, SQLReaderResult SqlDataResult)
                                {
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        iReader.CancelCheck();
                                        long no = SqlDataResult.DataReader.GetInt64(Comportement.GetOrdinal(SqlDataResult.DataReader, ContexteDeLecture, AliasChamp));

                                        // Rows whose parent number was not queued are ignored.
                                        // Otherwise a new element is added to that parent's own
                                        // collection, filled from the row and then indexed by
                                        // number in it.
                                        if (info.DicClassTable.ContainsKey(no))
                                        {
                                            TClassTables iTablesFil = info.DicClassTable[no]._DicTables[kv.Key];
                                            TClassTable NewTable = iTablesFil.AddNewClassTable();
                                            NewTable._Implementation(SqlDataResult.DataReader, ContexteDeLecture);

                                            iTablesFil._AddNo(NewTable);

                                        }
                                    }
                                };
                                ReaderFil.Execute(Reader);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pool-based read with a fresh ContexteDeLecture.
        /// </summary>
        public void Read(ProgressTraitment Traitement, ISqlConnectionsPool Pool, List<ChampWhere> ChampWheres)
        {
            ContexteDeLecture ContexteDeLecture = new ContexteDeLecture();

            this.Read(Traitement, Pool, ContexteDeLecture, ChampWheres);
        }

        /// <summary>
        /// Same as the pool overload but on a given connection.
        /// </summary>
        public void Read(ProgressTraitment Traitement, IDbConnection SqlConnection, List<ChampWhere> ChampWheres)
        {
            ContexteDeLecture ContexteDeLecture = new ContexteDeLecture();

            this.Read(Traitement, SqlConnection, ContexteDeLecture, ChampWheres);
        }

        public void Read(SQLDirectReader Reader, params ChampWhere[] ChampWheres)
        {
            ContexteDeLecture ContexteDeLecture = new ContexteDeLecture();

            Read(Reader, ContexteDeLecture, CMetier._GetListe(ChampWheres));
        }

        public void Read(ContexteMetier ContexteMetier, ContexteDeLecture ContexteDeLecture, params ChampWhere[] ChampWheres)
        {
            List<ChampWhere> WhereList = CMetier._GetListe(ChampWheres);

            this.Read(ContexteMetier.ProgressTraitment, ContexteMetier.Pool, ContexteDeLecture, WhereList);
        }

        public void Read(ContexteMetier ContexteMetier, ContexteDeLecture ContexteDeLecture, List<ChampWhere> ChampWheres)
        {
            this.Read(ContexteMetier.ProgressTraitment, ContexteMetier.Pool, ContexteDeLecture, ChampWheres);
        }

        /// <summary>
        /// Creates a reader on the pool and does the actual read in its RawTraitement handler,
        /// started by Execute with the progress object.
        /// </summary>
        public void Read(ProgressTraitment Traitement, ISqlConnectionsPool Pool, ContexteDeLecture ContexteDeLecture, List<ChampWhere> ChampWheres)
        {
            if (TypeRW.HasFlag(TypeRW.Lecture))
            {
                SQLDirectReader Reader = new SQLDirectReader(Pool);
                Reader.RawTraitement += delegate(SQLDirectReader Rawreader)
                {
                    this.Read(Reader, ContexteDeLecture, ChampWheres);
                };
                Reader.Execute(Traitement);
            }
        }

        /// <summary>
        /// Same as the pool version on a single connection.
        /// </summary>
        public void Read(ProgressTraitment Traitement, IDbConnection SqlConnection, ContexteDeLecture ContexteDeLecture, List<ChampWhere> ChampWheres)
        {
            if (TypeRW.HasFlag(TypeRW.Lecture))
            {
                SQLDirectReader Reader = new SQLDirectReader(SqlConnection);
                Reader.RawTraitement += delegate(SQLDirectReader Rawreader)
                {
                    this.Read(Reader, ContexteDeLecture, ChampWheres);
                };
                Reader.Execute(Traitement);
            }
        }

        /// <summary>
        /// Converts this node's fields into Fields for an insert or update. ForceCreation is set
        /// when the internal number is null: CREATION-flagged fields are then included and
        /// IsModification is asked with it. A field goes in when changed, part of a unique key, the
        /// primary key, or, with ForceAll, not null.
        /// </summary>
        public Fields AutoFields(ContexteDeSauvegarde ContexteDeSauvegarde, bool ForceAll)
        {
            bool ForceCreation = false;

            if (this[_Comportement.NomNo_Interne] == null)
                ForceCreation = true;

            Fields ReturnFields = new Fields();

            foreach (TClassChampStruct iChampStruct in _Comportement._ChampsStructure.Values)
            {
                try
                {
                    if (iChampStruct.TypeChamp.HasFlag(TypeRW.Ecriture) || (ForceCreation && iChampStruct.TypeChamp.HasFlag(TypeRW.CREATION)))
                    {
                        if (_TableDonnee[iChampStruct.Champ].IsModification(ForceCreation) || iChampStruct.UseCleUnique || iChampStruct.ClePrimaire
                            || (ForceAll && _TableDonnee[iChampStruct.Champ].Valeur != null))
                        {
                            Field RetourField = null;

                            // Primary key: a stored MagicField is reused and registered in the
                            // save context; a new key gets a MagicField tagged with this node's
                            // magic number so later instructions can refer to the number before it
                            // exists; a known key goes out as a plain Field.
                            if (iChampStruct.ClePrimaire)
                            {
                                if (_TableDonnee[iChampStruct.Champ]._MagicField != null)
                                {
                                    RetourField = _TableDonnee[iChampStruct.Champ]._MagicField;
                                    ContexteDeSauvegarde.SetIDMagic(_TableDonnee[iChampStruct.Champ]._MagicField.MagicID, _TableDonnee[iChampStruct.Champ]);
                                }
                                else if (IsNew(iChampStruct.Champ))
                                {
                                    if (_TableDonnee[iChampStruct.Champ]._MagicField == null ||
                                        _TableDonnee[iChampStruct.Champ]._MagicField.MagicID != MagicNumber.Magic)
                                    {
                                        MagicField iField = new MagicField(iChampStruct.Champ, (_TableDonnee[iChampStruct.Champ].Valeur == null) ? "" : _TableDonnee[iChampStruct.Champ].Valeur.ToString(), MagicNumber.Magic);
                                        _TableDonnee[iChampStruct.Champ]._MagicField = iField;
                                    }
                                    RetourField = _TableDonnee[iChampStruct.Champ]._MagicField;
                                    ContexteDeSauvegarde.SetIDMagic(MagicNumber.Magic, _TableDonnee[iChampStruct.Champ]);
                                }
                                else
                                {
                                    RetourField = new Field(iChampStruct.Champ, _TableDonnee[iChampStruct.Champ].Valeur.ToString());
                                }
                            }
                            else if (_TableDonnee[iChampStruct.Champ]._MagicField != null)
                            {
                                // A non-key field tied to a MagicField keeps that magic id rather
                                // than being sent as a literal value.
                                RetourField = new MagicField(iChampStruct.Champ, ((Field)_TableDonnee[iChampStruct.Champ]._MagicField).Value, _TableDonnee[iChampStruct.Champ]._MagicField.MagicID); ;
                            }
                            else if (_TableDonnee[iChampStruct.Champ].Valeur == null || _TableDonnee[iChampStruct.Champ].Valeur == DBNull.Value)
                            {
                                RetourField = new NumField(iChampStruct.Champ, "%nil%");
                            }
                            else if (iChampStruct.Type == TClassChampStruct.TypeDeChamps.Int)
                            {
                                object Valeur = _TableDonnee[iChampStruct.Champ].Valeur;
                                // Enums stored in an Int field go out as their numeric value: an
                                // enum member worth 3 gives '3'.
                                RetourField = new NumField(iChampStruct.Champ, Valeur is Enum ? Convert.ToInt64(Valeur).ToString() : Valeur.ToString());
                            }
                            else if (iChampStruct.Type == TClassChampStruct.TypeDeChamps.Decimal)
                            {
                                RetourField = new NumField(iChampStruct.Champ, StringSQL.FormatSQLDecimal((decimal)_TableDonnee[iChampStruct.Champ].Valeur));
                            }
                            else if (iChampStruct.Type == TClassChampStruct.TypeDeChamps.Date)
                            {
                                // DateTime.MinValue counts as no date and is sent as '%nil%'.
                                if ((DateTime)_TableDonnee[iChampStruct.Champ].Valeur == DateTime.MinValue)
                                {
                                    RetourField = new NumField(iChampStruct.Champ, "%nil%");
                                }
                                else
                                {
                                    RetourField = new Field(iChampStruct.Champ, StringSQL.FormatSQLDate((DateTime)_TableDonnee[iChampStruct.Champ].Valeur));
                                }
                            }
                            else if (iChampStruct.Type == TClassChampStruct.TypeDeChamps.String)
                            {
                                string valeur = _TableDonnee[iChampStruct.Champ].Valeur.ToString();
                                int Taille;

                                // Text is cut to Taille characters, and Taille of 0 or less means
                                // no limit. With Taille 5, 'abcdefgh' becomes 'abcde' while 'abc'
                                // stays 'abc'.
                                if (iChampStruct.Taille <= 0)
                                {
                                    Taille = valeur.Length;
                                }
                                else
                                {
                                    Taille = Convert.ToInt32(iChampStruct.Taille);
                                }
                                RetourField = new Field(iChampStruct.Champ, valeur.Substring(0, Math.Min(valeur.Length, Taille)));
                            }
                            else if (iChampStruct.Type == TClassChampStruct.TypeDeChamps.DateHeure)
                            {
                                RetourField = new Field(iChampStruct.Champ, StringSQL.FormatSQLDateTime((DateTime)_TableDonnee[iChampStruct.Champ].Valeur));
                            }
                            // BOOL /ENUM
                            else if (_TableDonnee[iChampStruct.Champ].Valeur is Enum)
                            {
                                RetourField = new NumField(iChampStruct.Champ, ((int)_TableDonnee[iChampStruct.Champ].Valeur).ToString());
                            }
                            else if (iChampStruct.Type == TClassChampStruct.TypeDeChamps.Double)
                            {
                                RetourField = new NumField(iChampStruct.Champ, StringSQL.FormatSQLDouble((double)_TableDonnee[iChampStruct.Champ].Valeur));
                            }
                            else if (iChampStruct.Type == TClassChampStruct.TypeDeChamps.NumericArray)
                            {
                                RetourField = new NumField(iChampStruct.Champ, StringSQL.FormatSQLNumericArray((Array)_TableDonnee[iChampStruct.Champ].Valeur));
                            }
                            else
                            {
                                RetourField = new Field(iChampStruct.Champ, _TableDonnee[iChampStruct.Champ].Valeur.ToString());
                            }

                            ReturnFields.Add(RetourField);
                        }
                    }
                }
                catch ( Exception e)
                {
                    throw new UEG_Exception(e, (int)ErrorReplicationIdMessageCustom.Remonterr, new object[] { LoadPack.StringFormat("Erreur sur le champ {0}", iChampStruct.Champ)});
                }
            }

            // Gestion des calcul auto
            if (_AutoCalCuls != null && _AutoCalCuls.Count >= 0 && (ForceCreation || IsCreation))
            {
                foreach (AutoCalCul iAuto in _AutoCalCuls)
                {
                    Field iField = ReturnFields.ReturnObject(iAuto.ChampAutoCalcul);
                    string Valeur = "";
                    if (iField != null && iField.Value != "%nil%")
                    {
                        Valeur = iField.Value;
                    }


                    MagicField MagicField1 = new MagicField(iAuto.ChampAutoCalcul, Valeur, iAuto.IdAuto);
                    ContexteDeSauvegarde.SetIDMagic(MagicField1.MagicID, _TableDonnee[iAuto.ChampAutoCalcul]);
                    ReturnFields.Add(MagicField1);
                }
            }

            return ReturnFields;
        }

        /// <summary>Table de référence en création différée (TypeInsWrite.CreationQuandEcriture + TypeRW.CreationDifferee) : écrite pour être créée.</summary>
        internal bool IsCreationQuandEcriture
        {
            get { return _RefTable.TypeInsWrite == TypeInsWrite.CreationQuandEcriture && TypeRW.HasFlag(TypeRW.CreationDifferee) && IsCreation; }
        }

        /// <summary>
        /// Writes the children after this node. When this node's number is known it is first put
        /// into each child's field of the same name, so the children's rows carry the parent's
        /// number.
        /// </summary>
        private void _WriteFils(BlockInstructions BlockInstructions, ContexteDeSauvegarde ContexteDeSauvegarde, List<Instruction> EnCours, bool Segmentation)
        {
            // Read once before any child is written.
            object No = this[_Comportement.NomNo_Interne];

            if (_DicTable != null)
            {
                foreach (TClassTable iTable in _DicTable.Values)
                {
                    // A single child is written when writable, or when it is a deferred-creation
                    // reference that needs creating.
                    if (iTable.TypeRW.HasFlag(TypeRW.Ecriture) || iTable.IsCreationQuandEcriture)
                    {
                        if (No != null)
                        {
                            iTable._SetChamp(_Comportement.NomNo_Interne, No);
                        }

                        iTable._Write(BlockInstructions, ContexteDeSauvegarde, EnCours, Segmentation);
                    }
                }
            }

            if (_DicTables != null)
            {
                foreach (TClassTables iTables in _DicTables.Values)
                {
                    // Collections are written element by element, and only when the collection's
                    // TypeRW includes Ecriture.
                    if (iTables.TypeRW.HasFlag(TypeRW.Ecriture))
                    {
                        foreach (TClassTable iTable in iTables)
                        {
                            if (No != null)
                            {
                                iTable._SetChamp(_Comportement.NomNo_Interne, No);
                            }

                            iTable._Write(BlockInstructions, ContexteDeSauvegarde, EnCours, Segmentation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for saving: creates a BlockInstructions and starts _Write on the list
        /// RetourEnCours gives for _ListMagasin. Returns null when the node is not writable.
        /// </summary>
        public virtual BlockInstructions Write(ContexteDeSauvegarde ContexteDeSauvegarde)
        {
            if (TypeRW.HasFlag(TypeRW.Ecriture))
            {
                BlockInstructions BlockInstructions = new RepMetier.BlockInstructions();
                _Write(BlockInstructions, ContexteDeSauvegarde, BlockInstructions.RetourEnCours(ContexteDeSauvegarde._ListMagasin.ToArray()), false);

                return BlockInstructions;
            }

            return null;
        }

        protected internal virtual void _Write(RepMetier.BlockInstructions BlockInstructions, ContexteDeSauvegarde ContexteDeSauvegarde, List<Instruction> EnCours, bool Segmentation)
        {
            // A deleted record that was never created produces nothing, and its children are not
            // visited either.
            if (_A_Supprimer && IsCreation)
                return;

            // Cleared so children never see an instruction left over from a previous Write.
            _Instruction = null;

            // With segmentation on, the instruction list is chosen once per branch: the list for
            // the context's _ListMagasin when it has entries, otherwise the list for this node's
            // no_magasin value. Descendants receive Segmentation true and keep that list.
            if (!Segmentation && ContexteDeSauvegarde.Segmentation)
            {
                if (ContexteDeSauvegarde._ListMagasin.Count > 0)
                {
                    EnCours = BlockInstructions.RetourEnCours(ContexteDeSauvegarde._ListMagasin.ToArray());
                    Segmentation = true;
                }
                else if (this.Comportement.IsChampExist("no_magasin"))
                {
                    object Magasin = this["no_magasin"];
                    if (Magasin != null)
                    {
                        long no = Convert.ToInt64(Magasin);
                        EnCours = BlockInstructions.RetourEnCours(new long[] { no });
                        Segmentation = true;
                    }
                }
            }

            Fields Fields = null;

            // Si des modif Auto sur le champs il faut avoir des modif
            // et on fait ça juste pour la table actuel
            if (IsModificationChamp)
            {
                // With TypeInsWrite.AllFields every non-null field selected by AutoFields is sent,
                // not only the changed ones.
                Fields = AutoFields(ContexteDeSauvegarde, _RefTable.TypeInsWrite == TypeInsWrite.AllFields);
            }

            // Construction des instruction sql
            if (Fields != null && Fields.Count != 0)
            {
                bool NotChangeEncours = true;

                // A new child whose number is stored on its parent is placed at the parent's
                // position, ahead of the parent's instruction, and the parent's insert/update also
                // gets the child's number field, so the parent row can refer to the child's new
                // number.
                if (_Parent != null &&
                    _Parent.Instruction != null &&
                    IsCreation &&
                    _Parent._Comportement.IsChampExist(_Comportement.NomNo_Interne))
                {
                    int LienParent = EnCours.IndexOf(_Parent.Instruction);

                    if (LienParent >= 0)
                    {
                        ConstructionWrite(Fields, EnCours, LienParent);

                        if (_Parent.Instruction is InstructionIU)
                        {
                            ((InstructionIU)_Parent.Instruction).Fields.Add(Fields.ReturnObject(_Comportement.NomNo_Interne));
                        }

                        NotChangeEncours = false;
                    }
                }

                if (NotChangeEncours)
                {
                    ConstructionWrite(Fields, EnCours, -1);
                }
            }
            else if (_A_Supprimer && _RefTable.EstLien)
            {
                ConstructionWrite(Fields, EnCours, -1);
            }

            // Children come after this node so they can find its instruction through
            // _Parent.Instruction.
            _WriteFils(BlockInstructions, ContexteDeSauvegarde, EnCours, Segmentation);

            OnEvConstructionInstructions(BlockInstructions, EnCours);
        }

        protected void OnEvConstructionInstructions(BlockInstructions BlockInstructions, List<Instruction> EnCours)
        {
            if (EvConstructionInstructions != null)
            {
                EvConstructionInstructions(this, new InstructionsEventArgs(BlockInstructions, EnCours));
            }
        }

        public delegate void Construction(TClassTable Parent);

        /// <summary>
        /// Pos -1 appends; any other value inserts at Pos. The inner overload can change Pos: a
        /// link deletion sets it to 0, putting the delete at the head of the list.
        /// </summary>
        protected virtual void ConstructionWrite(Fields Fields, List<Instruction> EnCours, int Pos)
        {
            List<Instruction> LesNouveaux = ConstructionWrite(Fields, ref Pos);
            if (Pos == -1)
            {
                EnCours.AddRange(LesNouveaux);
                return;
            }

            EnCours.InsertRange(Pos, LesNouveaux);
        }

        /// <summary>
        /// Flattens the blocks of a new Write into one list in block order, with a cancel check
        /// before each block.
        /// </summary>
        public virtual List<Instruction> GetNewList(CMetier.ContextTransaction ContextTransaction)
        {
            List<Instruction> ListInstructions = new List<Instruction>();
            foreach (BlockInstructions.InformationBlock Block in Write(ContextTransaction.ContextedeSauvegarde))
            {
                ContextTransaction.ContexteMetier.ProgressTraitment.CancelCheck();
                if (Block.Instructions.Count != 0)
                {
                    ListInstructions.AddRange(Block.Instructions);
                }
            }

            return ListInstructions;
        }

        /// <summary>
        /// Picks the instruction from TypeInsWrite and the record state. The common pattern is:
        /// creation gives an insert; an existing record with a null number gives an update tied to
        /// the magic id of the number's MagicField; otherwise an update by the number as text.
        /// </summary>
        protected virtual List<Instruction> ConstructionWrite(Fields Fields, ref int Pos)
        {
            List<Instruction> LesNouveaux = new List<Instruction>();

            switch (_RefTable.TypeInsWrite)
            {
                case TypeInsWrite.Normal:
                case TypeInsWrite.NoRigths:
                case TypeInsWrite.AllFields:
                case TypeInsWrite.CreationQuandEcriture:
                case TypeInsWrite.EcritureQuandLectureSeul:
                    if (IsCreation)
                    {
                        if (_AutoCalCuls == null || _AutoCalCuls.Count == 0)
                        {
                            _Instruction = new InsInsertMagic(_Comportement.Table, Fields);
                        }
                        else
                        {
                            _Instruction = new InsInsertMagic(_Comportement.Table, Fields, _AutoCalCuls.ToArray());
                        }
                    }
                    else if (this[_Comportement.NomNo_Interne] == null)
                    {
                        // GetMagicField gives the stored MagicField of the number or builds one
                        // from this node's magic number, and the update is addressed by that id.
                        _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, MagicNumber.CreateMagic(GetMagicField(_Comportement.NomNo_Interne).MagicID));
                    }
                    else
                    {
                        _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, Convert.ToString(this[_Comportement.NomNo_Interne]));
                    }
                    break;
                // Also inserts when the table has no internal number field at all; auto
                // calculations are refused in that insert case.
                case TypeInsWrite.IWUpdateInsert:
                    if (IsCreation || !_Comportement.IsChampExist(_Comportement.NomNo_Interne))
                    {
                        if (_AutoCalCuls != null && _AutoCalCuls.Count > 0)
                            throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, new object[] { LoadPack.Translate("AutoCalCuls n'est pas pris en charge par IWUpdateInsert") });
                        _Instruction = new InstInsertToUpdateMagic(_Comportement.Table, Fields);
                    }
                    else if (this[_Comportement.NomNo_Interne] == null)
                    {
                        _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, MagicNumber.CreateMagic(GetMagicField(_Comportement.NomNo_Interne).MagicID));
                    }
                    else
                    {
                        _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, Convert.ToString(this[_Comportement.NomNo_Interne]));
                    }
                    break;
                case TypeInsWrite.InsertToUpdate:
                    if (IsCreation)
                    {
                        if (_AutoCalCuls == null || _AutoCalCuls.Count == 0)
                        {
                            _Instruction = new InstInsertToUpdateMagic(_Comportement.Table, Fields);
                        }
                        else
                        {
                            throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, new object[] { LoadPack.Translate("AutoCalCuls n'est pas pris en charge par InsertToUpdate") });
                        }
                    }
                    else if (this[_Comportement.NomNo_Interne] == null)
                    {
                        _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, MagicNumber.CreateMagic(GetMagicField(_Comportement.NomNo_Interne).MagicID));
                    }
                    else
                    {
                        _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, Convert.ToString(this[_Comportement.NomNo_Interne]));
                    }
                    break;
                // Also inserts when the read value of the number is null, i.e. the number was set
                // but never read from the base; _IsNew consults the read value in this mode too.
                case TypeInsWrite.ForceNoInterne:
                    if (IsCreation || GetOldValue(this.Comportement.NomNo_Interne) == null)
                    {
                        if (_AutoCalCuls == null || _AutoCalCuls.Count == 0)
                        {
                            _Instruction = new InsInsertMagic(_Comportement.Table, Fields);
                        }
                        else
                        {
                            _Instruction = new InsInsertMagic(_Comportement.Table, Fields, _AutoCalCuls.ToArray());
                        }
                    }
                    else if (this[_Comportement.NomNo_Interne] == null)
                    {
                        _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, MagicNumber.CreateMagic(GetMagicField(_Comportement.NomNo_Interne).MagicID));
                    }
                    else
                    {
                        _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, Convert.ToString(this[_Comportement.NomNo_Interne]));
                    }
                    break;
                // Existing records produce no instruction in this mode.
                case TypeInsWrite.InsertOnly:
                    if (IsCreation)
                    {
                        if (_AutoCalCuls == null || _AutoCalCuls.Count == 0)
                        {
                            _Instruction = new InsInsertMagic(_Comportement.Table, Fields);
                        }
                        else
                        {
                            _Instruction = new InsInsertMagic(_Comportement.Table, Fields, _AutoCalCuls.ToArray());
                        }
                    }
                    break;

                // Link tables: a table with its own number uses insert, update or delete by
                // number; one without is addressed by a condition on the parent's and a child's
                // numbers built by _CalCulCondition.
                case TypeInsWrite.Lien:
                case TypeInsWrite.CASCADE_2:
                    if (IsCreation)
                    {
                        if (_AutoCalCuls == null || _AutoCalCuls.Count == 0)
                        {
                            if (_Comportement.IsChampExist(_Comportement.NomNo_Interne))
                            {
                                _Instruction = new InsInsertMagic(_Comportement.Table, Fields);
                            }
                            else
                            {
                                _Instruction = new InstInsertLienMagic(_Comportement.Table, Fields.ToArray(), false);
                            }
                        }
                        else
                        {
                            if (_Comportement.IsChampExist(_Comportement.NomNo_Interne))
                            {
                                _Instruction = new InsInsertMagic(_Comportement.Table, Fields, _AutoCalCuls.ToArray());
                            }
                            else
                            {
                                throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, new object[] { LoadPack.Translate("AutoCalCuls n'est pas pris en charge par Lien") });
                            }
                        }
                    }
                    else
                    {
                        if (_A_Supprimer)
                        {
                            // Deletes go to the head of the current list (Pos 0), ahead of the
                            // inserts and updates of the same pass.
                            Pos = 0;

                            if (_Comportement.IsChampExist(_Comportement.NomNo_Interne))
                            {
                                _Instruction = new InstructionDelete(_Comportement.Table, Convert.ToString(this[_Comportement.NomNo_Interne]));
                            }
                            else
                            {
                                string Query = "";
                                List<Field> lstField = new List<Field>();
                                // false: the condition uses the child number as read from the
                                // base, so the row is matched as it is stored.
                                _CalCulCondition(ref Query, lstField, false);

                                _Instruction = new InstructionDeleteWithCondition(_Comportement.Table, Query, lstField.ToArray(), false);
                            }
                        }
                        else
                        {
                            if (_Comportement.IsChampExist(_Comportement.NomNo_Interne))
                            {
                                if (this[_Comportement.NomNo_Interne] == null)
                                {
                                    _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, MagicNumber.CreateMagic(GetMagicField(_Comportement.NomNo_Interne).MagicID));
                                }
                                else
                                {
                                    _Instruction = new InsUpdateMagic(_Comportement.Table, Fields, Convert.ToString(this[_Comportement.NomNo_Interne]));
                                }
                            }
                            else
                            {
                                string Query = "";
                                List<Field> lstField = new List<Field>();
                                // true: the condition uses the current child number.
                                _CalCulCondition(ref Query, lstField, true);

                                _Instruction = new InsUpdateConditionMagic(_Comportement.Table, Fields.ToArray(), Query, lstField.ToArray(), false);
                            }
                        }
                    }
                    break;

                // Manual modes let the table definition build the instruction; a null result adds
                // nothing.
                case TypeInsWrite.Manuel:
                case TypeInsWrite.WithLimitedRigths:
                    _Instruction = _RefTable.OnCreateInstructionForManual(_Comportement.Table, Fields);
                    break;

                // Any other mode is refused with an exception naming it.
                default:
                    throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, new object[] { LoadPack.StringFormat("{0} n'est pas pris en charge", _RefTable.TypeInsWrite) });
            }

            if (_Instruction != null)
            {
                LesNouveaux.Add(_Instruction);
            }

            return LesNouveaux;
        }

        /// <summary>
        /// A record flagged as existing in the base is never new, whatever its number.
        /// </summary>
        protected bool IsNew(string Nom)
        {
            if (_TableDonnee._ExistBase)
                return false;
            return _IsNew(Nom);
        }

        /// <summary>
        /// Looks only at the number value and ignores _ExistBase.
        /// </summary>
        protected internal bool IsRefExist(string Nom)
        {
            return !_IsNew(Nom);
        }

        /// <summary>
        /// New when the number is null, or is '' or '0' as text. ForceNoInterne looks at the read
        /// value, other modes at the current one. Example: current value 0 gives '0', so new; 15
        /// gives not new.
        /// </summary>
        protected internal bool _IsNew(string Nom)
        {
            object No = null;
            if (this.TypeInsWrite == TypeInsWrite.ForceNoInterne)
            {
                No = GetOldValue(Nom);
            }
            else
            {
                No = GetValue(Nom);
            }

            if (No == null)
                return true;

            string No2 = No.ToString();

            if (No2 == "" || No2 == "0")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Force une création
        /// </summary>
        public void SetCreation()
        {
            // With the flag off and the number null, IsCreation becomes true and the next write
            // takes the insert branches.
            _TableDonnee._ExistBase = false;
            this[_Comportement.NomNo_Interne] = null;
        }
        /// <summary>
        /// Test si la création
        /// </summary>
        public virtual bool IsCreation
        {
            get
            {
                return IsNew(_Comportement.NomNo_Interne);
            }
        }
        /// <summary>
        /// Test si existe en base
        /// </summary>
        public virtual bool IsPrimaryKey
        {
            get
            {
                return IsRefExist(_Comportement.NomNo_Interne);
            }
        }

        /// <summary>
        /// Builds the condition for link rows without their own number: '&lt;parent number&gt; =
        /// {0}', plus ' AND &lt;child number&gt; = {1}' for the first single child whose number
        /// field this table has. Example: no_commande 12 and no_article 7 give 'no_commande = {0}
        /// AND no_article = {1}' with Fields ['12', '7'] in that order.
        /// </summary>
        private void _CalCulCondition(ref string Query, List<Field> Fields, bool UpdateOrDelete)
        {
            bool Trouv = false;
            // _Parent is used directly, so this is reached only for a node with a parent; a table
            // lacking the parent's number field throws.
            if (_Comportement.IsChampExist(_Parent.Comportement._NomNo_Interne))
            {
                Query = string.Format("{0} = {1}", _Parent.Comportement._NomNo_Interne, "{0}");
                Fields.Add(new Field(_Parent.Comportement._NomNo_Interne, this[_Parent.Comportement._NomNo_Interne].ToString()));
            }
            else
            {
                throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, new object[] { LoadPack.Translate("Le parent est incorrecte impossible de déterminé les liens de update/delete") });
            }

            foreach (TClassTable Table in GetTable())
            {
                if (_Comportement.IsChampExist(Table.Comportement._NomNo_Interne))
                {
                    if (UpdateOrDelete)
                    {
                        if (this[Table.Comportement._NomNo_Interne] != null)
                        {
                            Query += string.Format(" AND {0} = {1}", Table.Comportement._NomNo_Interne, "{1}");
                            Fields.Add(new Field(Table.Comportement._NomNo_Interne, this[Table.Comportement._NomNo_Interne].ToString()));
                        }
                    }
                    else
                    {
                        if (GetOldValue(Table.Comportement._NomNo_Interne) != null)
                        {
                            Query += string.Format(" AND {0} = {1}", Table.Comportement._NomNo_Interne, "{1}");
                            Fields.Add(new Field(Table.Comportement._NomNo_Interne, GetOldValue(Table.Comportement._NomNo_Interne).ToString()));
                        }
                    }

                    // The first matching child ends the search even when its value is null and no
                    // child condition was added; no matching child at all throws.
                    Trouv = true;
                    break;
                }
            }

            if (!Trouv)
            {
                throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, new object[] { LoadPack.Translate("L'enfant est incorrecte impossible de déterminé les liens de update/delete") });
            }
        }

        /// <summary>
        /// Force pour l'update
        /// </summary>
        public virtual void SetLectureAll()
        {
            // Calls SetLecture on every field and flags the record as existing, ahead of an
            // update. A deleted record that was never in the base is left untouched.
            if (_A_Supprimer && !_TableDonnee._ExistBase)
                return;

            foreach (ChampDonnee Champ in _TableDonnee.Values)
            {
                Champ.SetLecture();
            }
            _TableDonnee._ExistBase = true;
        }

        /// <summary>
        /// HClass holds the nodes already handled, so a node reachable by two paths is processed
        /// once and the recursion cannot loop.
        /// </summary>
        public virtual void SetLectureAllCascade(HashSet<TClassTable> HClass)
        {
            if (!HClass.Contains(this))
            {
                SetLectureAll();
                HClass.Add(this);
            }
            else
            {
                return;
            }

            if (_DicTable != null)
            {
                foreach (TClassTable Table in _DicTable.Values)
                {
                    Table.SetLectureAllCascade(HClass);
                }
            }

            if (_DicTables != null)
            {
                foreach (TClassTables Tables in _DicTables.Values)
                {
                    Tables.SetLectureAllCascade(HClass);
                }
            }
        }

        /// <summary>
        /// Creates the list on first use; order of addition is the order the calculations are later
        /// emitted.
        /// </summary>
        public void AddAutoCalcul(AutoCalCul AutoCalCul)
        {
            if (_AutoCalCuls == null)
                _AutoCalCuls = new List<AutoCalCul>();

            _AutoCalCuls.Add(AutoCalCul);
        }

        /// <summary>
        /// Routes collections to _DicTables and single nodes to _DicTable; a duplicate alias makes
        /// Dictionary.Add throw ArgumentException.
        /// </summary>
        private void _AddTable(string Alias, TClassTable ClassTable)
        {
            if (ClassTable is TClassTables) {
                if (_DicTables == null)
                    _DicTables = new Dictionary<string, TClassTables>();

                _DicTables.Add(Alias, (TClassTables)ClassTable);
            }
            else
            {
                if (_DicTable == null)
                    _DicTable = new Dictionary<string, TClassTable>();

                _DicTable.Add(Alias, ClassTable);
            }
        }

        /// <summary>
        /// Returns the ChampDonnee object itself, not its value, or null when the name is unknown.
        /// </summary>
        public object GetChampDonnee(string Index)
        {
            if (_TableDonnee.ContainsKey(Index))
                return _TableDonnee[Index.ToLower()];

            return null;
        }

        /// <summary>
        /// false for an unknown name.
        /// </summary>
        public bool GetIsModifDonnee(string Index)
        {
            if (_TableDonnee.ContainsKey(Index))
                return _TableDonnee[Index.ToLower()].IsModification();

            return false;
        }

        /// <summary>
        /// true as soon as one name is changed; an empty argument list gives false.
        /// </summary>
        public bool GetIsModifDonnee(params string[] Index)
        {
            foreach (string iIndex in Index)
            {
                if (GetIsModifDonnee(iIndex))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Unknown names are ignored.
        /// </summary>
        public void SetModifDonnee(string Index)
        {
            if (_TableDonnee.ContainsKey(Index))
                _TableDonnee[Index.ToLower()].SetModification();
        }

        /// <summary>
        /// Replaces the cell object, which ends any sharing of the previous cell with other nodes;
        /// a value that is not a ChampDonnee fails the cast with InvalidCastException.
        /// </summary>
        public void SetChampDonnee(string Index, object ChampDonnee)
        {
            if (_TableDonnee.ContainsKey(Index))
                _TableDonnee[Index.ToLower()] = (ChampDonnee)ChampDonnee;
        }

        /// <summary>
        /// Current value, or null for an unknown name.
        /// </summary>
        public object GetValue(string Index)
        {
            if (_TableDonnee.ContainsKey(Index))
                return _TableDonnee[Index.ToLower()].Valeur;

            return null;
        }

        /// <summary>
        /// Value as read from the base (Lecture), or null for an unknown name.
        /// </summary>
        public object GetOldValue(string Index)
        {
            if (_TableDonnee.ContainsKey(Index))
                return _TableDonnee[Index.ToLower()].Lecture;

            return null;
        }

        /// <summary>
        /// Without a stored MagicField, builds one from the current value (empty when null) and
        /// this node's magic number; that new object is not stored on the field.
        /// </summary>
        public MagicField GetMagicField(string Index)
        {
            if (_TableDonnee.ContainsKey(Index))
            {
                if (_TableDonnee[Index]._MagicField != null)
                {
                    return _TableDonnee[Index]._MagicField;
                }
                return new MagicField(Index, (_TableDonnee[Index].Valeur != null) ? _TableDonnee[Index].Valeur.ToString() : "", MagicNumber.Magic);
            }

            return null;
        }

        /// <summary>
        /// Unknown names are ignored.
        /// </summary>
        public void SetMagicField(string Index, MagicField MagicField)
        {
            if (_TableDonnee.ContainsKey(Index))
            {
                _TableDonnee[Index]._MagicField = MagicField;
            }
        }
        #endregion

        #region Ssss
        /// <summary>
        /// null when the alias is not a single child of this node.
        /// </summary>
        public TClassTable GetTable(string Index)
        {
            if (_DicTable != null && _DicTable.ContainsKey(Index))
                return _DicTable[Index];

            return null;
        }

        /// <summary>
        /// Creates the dictionary when missing so callers can always iterate the result.
        /// </summary>
        public IEnumerable<TClassTable> GetTable()
        {
            if (_DicTable == null)
                _DicTable = new Dictionary<string, TClassTable>();

            return _DicTable.Values;
        }

        /// <summary>
        /// For an unknown alias returns a new empty TClassTables, not attached to this node,
        /// instead of null.
        /// </summary>
        public TClassTables GetTables(string Index)
        {
            if (_DicTables != null && _DicTables.ContainsKey(Index))
                return _DicTables[Index];

            return new TClassTables();
        }

        /// <summary>
        /// Creates the dictionary when missing so callers can always iterate the result.
        /// </summary>
        public IEnumerable<TClassTables> GetTables()
        {
            if (_DicTables == null)
                _DicTables = new Dictionary<string, TClassTables>();

            return _DicTables.Values;
        }
        #endregion

        #region ClassTable
        /// <summary>
        /// Returns this node when its number matches; the stored number must be a boxed long, since
        /// unboxing to long fails for other numeric types.
        /// </summary>
        public virtual TClassTable GetNo(long Index) {
            object No = GetValue(_Comportement._NomNo_Interne);
            if (No != null && (long)No == Index)
            {
                return this;
            }
            return null;
        }

        /// <summary>
        /// Convert.ToInt64 throws FormatException on non-numeric text and turns null into 0.
        /// </summary>
        public virtual TClassTable GetNo(string Index)
        {
            long NoInterne = Convert.ToInt64(Index);
            object No = GetValue(_Comportement._NomNo_Interne);
            if (No != null && (long)No == NoInterne)
            {
                return this;
            }
            return null;
        }

        /// <summary>
        /// Replaces an existing child only, and only when the new node is purely Lecture (exact
        /// equality, so Lu_Ecrit does not qualify) or, under EcritureQuandLectureSeul, readable but
        /// not writable. When this table holds the child's number, the child's number cell becomes
        /// this node's cell and is then set to the child's number, so the parent now points at the
        /// new child.
        /// </summary>
        public virtual void SetTable(string Nom, TClassTable TClass)
        {
            if (TClass._Comportement.TypeRW == TypeRW.Lecture
                || (_RefTable.TypeInsWrite == TypeInsWrite.EcritureQuandLectureSeul && TClass._Comportement.TypeRW.HasFlag(TypeRW.Lecture) && !TClass._Comportement.TypeRW.HasFlag(TypeRW.Ecriture)))
            {
                if(_DicTable != null &&
                    _DicTable.ContainsKey(Nom))
                {
                    _DicTable[Nom] = TClass;
                    if (_Comportement.IsChampExist(TClass._Comportement._NomNo_Interne))
                    {
                        long No = (long)TClass._TableDonnee[TClass._Comportement._NomNo_Interne].Valeur;
                        TClass._TableDonnee[TClass._Comportement._NomNo_Interne] = _TableDonnee[TClass._Comportement._NomNo_Interne];
                        this[TClass._Comportement._NomNo_Interne] = No;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the child without any TypeRW check and makes this node its parent. The parent
        /// takes the child's number cell, then sets that cell's read value to the parent's former
        /// read value; since the cell is shared, the child's read value changes too.
        /// </summary>
        public virtual void SetTableCategorie(string Nom, TClassTable TClass)
        {
            if (_DicTable != null &&
                    _DicTable.ContainsKey(Nom))
            {
                _DicTable[Nom] = TClass;
                TClass._Parent = this;
                if (_Comportement.IsChampExist(TClass._Comportement._NomNo_Interne))
                {
                    object No = _TableDonnee[TClass._Comportement._NomNo_Interne].Lecture;
                    _TableDonnee[TClass._Comportement._NomNo_Interne] = TClass._TableDonnee[TClass._Comportement._NomNo_Interne];
                    _TableDonnee[TClass._Comportement._NomNo_Interne]._Lecture = No;
                }
            }
        }

        /// <summary>
        /// Sets the read value and drops any MagicField, so the field no longer refers to a pending
        /// magic id.
        /// </summary>
        public virtual void SetLecture(string Champ, object Donnee)
        {
            if(_Comportement.IsChampExist(Champ))
            {
                _TableDonnee[Champ].Lecture = Donnee;
                _TableDonnee[Champ]._MagicField = null;
            }
        }

        /// <summary>Donne au champ, comme valeur lue, la valeur vide de son type : "" pour un texte, 0 pour un nombre, null sinon.</summary>
        public virtual void SetLecture(string Champ)
        {
            if (!_Comportement.IsChampExist(Champ))
                return;
            switch (_Comportement._ChampsStructure[Champ].Type)
            {
                case RepCommon.TClassChampStruct.TypeDeChamps.String: SetLecture(Champ, ""); break;
                case RepCommon.TClassChampStruct.TypeDeChamps.Int: SetLecture(Champ, 0); break;
                case RepCommon.TClassChampStruct.TypeDeChamps.Decimal: SetLecture(Champ, 0m); break;
                case RepCommon.TClassChampStruct.TypeDeChamps.Double: SetLecture(Champ, 0d); break;
                default: SetLecture(Champ, null); break;
            }
        }

        /// <summary>
        /// Current value only; a field absent from the structure is ignored.
        /// </summary>
        private void _SetChamp(string Champ, object Donnee)
        {
            if (_Comportement.IsChampExist(Champ))
            {
                _TableDonnee[Champ].Valeur = Donnee;
            }
        }

        /// <summary>
        /// Donnees is indexed in step with Champs, unknown names included, so positions stay
        /// aligned; a shorter Donnees throws IndexOutOfRangeException once a known name past its
        /// end is reached.
        /// </summary>
        public virtual void SetLecture(string[] Champs, object[] Donnees)
        {
            int Cpt = 0;
            foreach (string Champ in Champs)
            {
                if (_Comportement.IsChampExist(Champ))
                {
                    _TableDonnee[Champ].Lecture = Donnees[Cpt];
                }
                Cpt++;
            }
            
        }

        /// <summary>
        /// Afterwards both nodes read and write the same ChampDonnee for Champ.
        /// </summary>
        public void SetPointeurMemoire(TClassTable Class, string Champ)
        {
            _TableDonnee[Champ] = Class._TableDonnee[Champ];
        }

        /// <summary>
        /// Same sharing when the field has a different name on the other node.
        /// </summary>
        public void SetPointeurMemoire(TClassTable Class, string Champ, string ChampClass)
        {
            _TableDonnee[Champ] = Class._TableDonnee[ChampClass];
        }

        /// <summary>
        /// Sets ForceValeur on the other node's AutoCalCul, makes this node use that same
        /// AutoCalCul object at Index, then shares the calculated field's cell. Both lists must
        /// have an entry at Index.
        /// </summary>
        public void SetPointeurMemoireAutoCalcul(TClassTable Class, int Index, string ForceValeur = "") {
            Class._AutoCalCuls[Index].ForceValeur = ForceValeur;
            _AutoCalCuls[Index] = Class._AutoCalCuls[Index];
            SetPointeurMemoire(Class, _AutoCalCuls[Index].ChampAutoCalcul , _AutoCalCuls[Index].ChampAutoCalcul);
        }
        #endregion

        #region Lecture ON/OFF
        /// <summary>
        /// Changes the shared Comportement, so every node of this alias in the tree stops reading
        /// and writing.
        /// </summary>
        public void LectureOFF()
        {
            this.Comportement.TypeRW = TypeRW.Aucun;
        }

        /// <summary>
        /// Sets Lu_Ecrit on the shared Comportement, affecting every node of this alias.
        /// </summary>
        public void LectureON()
        {
            this.Comportement.TypeRW = TypeRW.Lu_Ecrit;
        }
        public void LectureON(TypeRW TypeRW)
        {
            this.Comportement.TypeRW = TypeRW;
        }
        #endregion
        #region Surchage de Properties
        /// <summary>
        /// Lets code elsewhere in the assembly raise EvImplementation with another node as sender.
        /// </summary>
        internal void OnEvImplementation(TClassTable ClassTable, ContexteDeLecture.ContexteDeLectureEventArgs ContexteDeLectureEventArgs)
        {
            if (EvImplementation != null)
            {
                EvImplementation(ClassTable, ContexteDeLectureEventArgs);
            }
        }



        #endregion

        #region Delete/Restore
        /// <summary>
        /// Sets quarantaine to 1 when the table has that field, marks only this node, then cascades
        /// with Delete(true). At this level Delete(bool) just walks further down, so single
        /// children are not marked themselves.
        /// </summary>
        public virtual void Delete()
        {
            if (_TableDonnee.ContainsKey("quarantaine"))
                _TableDonnee["quarantaine"].Valeur = 1;

            _A_Supprimer = true;
            Delete(true);
        }

        public virtual void Delete(bool Inexistant)
        {
            if (Inexistant)
            {
                foreach (TClassTable Table in this.GetTable())
                {
                    Table.Delete(Inexistant);
                }

                foreach (TClassTables Tables in this.GetTables())
                {
                    Tables.Delete(Inexistant);
                }
            }
        }

        /// <summary>
        /// Resets quarantaine to 0 when present and unmarks this node; children are left as they
        /// are.
        /// </summary>
        public virtual void Restore()
        {
            if (_TableDonnee.ContainsKey("quarantaine"))
                _TableDonnee["quarantaine"].Valeur = 0;
            _A_Supprimer = false;
        }

        /// <summary>
        /// Acts only when the magic value is this node's own.
        /// </summary>
        public virtual void Delete(MagicNumber MagicNumber)
        {
            if (this.MagicNumber.Magic == MagicNumber.Magic)
            {
                this.Delete();
            }
        }

        public virtual void Restore(MagicNumber MagicNumber)
        {
            if (this.MagicNumber.Magic == MagicNumber.Magic)
            {
                this.Restore();
            }
        }

        public void Delete(TClassTable ClassTable)
        {
            this.Delete(ClassTable.MagicNumber);
        }

        public virtual void Restore(TClassTable ClassTable)
        {
            this.Restore(ClassTable.MagicNumber);
        }
        #endregion

        #region Clone
        /// <summary>
        /// Prepares the node to be inserted as a copy. A writable CASCADE_2 link gets a new magic
        /// number and a cleared read number but its children are untouched, so the copy points at
        /// the same linked records. Writable non-Lien nodes also renew each IdAuto, clear the read
        /// values of those fields and of the number, and recurse; Lien and non-writable nodes only
        /// lose _ExistBase.
        /// </summary>
        public virtual void CloneNew()
        {
            _TableDonnee._ExistBase = false;

            if (_RefTable.TypeInsWrite == TypeInsWrite.CASCADE_2 && this.TypeRW.HasFlag(TypeRW.Ecriture))
            {
                // Nouveau lien vers le même enregistrement lié.
                this._MagicNumber = MagicNumber.CreateMagic();
                // SetLecture clears the read value and MagicField of the number; the current
                // number value itself is not changed here.
                SetLecture(_Comportement.NomNo_Interne, null);
                return;
            }

            if (_RefTable.TypeInsWrite != TypeInsWrite.Lien && (this.TypeRW.HasFlag(TypeRW.Ecriture)))
            {
                this._MagicNumber = MagicNumber.CreateMagic();
                if (_AutoCalCuls != null)
                {
                    foreach (AutoCalCul Auto in _AutoCalCuls)
                    {
                        Auto.IdAuto = MagicNumber.CreateMagic().Magic;
                        SetLecture(Auto.ChampAutoCalcul, null);
                    }
                }

                SetLecture(_Comportement.NomNo_Interne, null);

                foreach (TClassTable Item in this.GetTable())
                {
                    Item.CloneNew();
                }

                foreach (TClassTables Item in this.GetTables())
                {
                    Item.CloneNew();
                }
            }
        }

        /// <summary>
        /// Same reset as CloneNew for writable non-Lien nodes, but every node except CASCADE_2 then
        /// recurses into children, Lien ones included. NotClone names aliases of direct children to
        /// leave out; deeper levels get null, so the exclusion does not reach them.
        /// </summary>
        public void CloneTClassTable(HashSet<string> NotClone = null)
        {
            if(NotClone == null)
                NotClone = new HashSet<string>();
            _TableDonnee._ExistBase = false;

            if (_RefTable.TypeInsWrite != TypeInsWrite.Lien && (this.TypeRW.HasFlag(TypeRW.Ecriture)))
            {
                this._MagicNumber = MagicNumber.CreateMagic();
                if (_AutoCalCuls != null)
                {
                    foreach (AutoCalCul Auto in _AutoCalCuls)
                    {
                        Auto.IdAuto = MagicNumber.CreateMagic().Magic;
                        SetLecture(Auto.ChampAutoCalcul, null);
                    }
                }

                SetLecture(_Comportement.NomNo_Interne, null);
            }

            // Un lien CASCADE_2 cloné garde l'enregistrement lié.
            if (_RefTable.TypeInsWrite == TypeInsWrite.CASCADE_2)
                return;

            foreach (TClassTable Item in this.GetTable())
            {
                if(!NotClone.Contains(Item._RefTable.Alias))
                    Item.CloneTClassTable(null);
            }

            foreach (TClassTables Item in this.GetTables())
            {
                if (!NotClone.Contains(Item._RefTable.Alias))
                    Item.CloneTClassTable(null);
            }
        }
        #endregion

        /// <summary>
        /// Drops the existing flag on records whose RefTable allows writing and whose number is
        /// empty or 0, then recurses into all children; such records then count as creations and
        /// are written as inserts.
        /// </summary>
        public virtual void AnnuleExist()
        {
            if (_TableDonnee._ExistBase && _RefTable.TypeRW.HasFlag(TypeRW.Ecriture) && _IsNew(_Comportement.NomNo_Interne))
            {
                _TableDonnee._ExistBase = false;
            }

            foreach (TClassTable CTable in this.GetTable())
            {
                CTable.AnnuleExist();
            }
            foreach (TClassTables CTable in this.GetTables())
            {
                CTable.AnnuleExist();
            }
        }
    }

}
