/*
 * Keeps a set of rows that can be loaded from SQL, looked up, changed and saved, and is itself a
 * TClassTable, so it can act as one table inside a larger structure. Rows live in _ClassTables and
 * are also indexed twice: by magic number in _DicClass and by internal number in _DicNoClass.
 * Every add or remove path updates these structures together, so lookups match the list. Read
 * fills the set from a query, the aggregate properties ask each row in turn, and Write gathers
 * each row's instructions into a single block.
 */
using RepGestionSQL;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using logger;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier.Lecteur;
using RepCommon;
using TemplateObjet;

using CMetier = RepMetier.CMetier;

namespace RepMetier
{
    /// <summary>
    /// A table that holds rows. Most members loop over the rows, and Read and Write pass the same
    /// context objects on to each row.
    /// </summary>
    public class TClassTables : TClassTable, IEnumerable<TClassTable>, IEnumerable
    {
        /// <summary>
        /// Returns at once unless the read flag is set. Otherwise it runs the query built from
        /// ChampWheres on Reader's connection, turns each result row into a new indexed row, then
        /// loads linked data for all rows in one pass.
        /// </summary>
        public override void Read(SQLDirectReader Reader, ContexteDeLecture ContexteDeLecture, List<ChampWhere> ChampWheres)
        {
            if (!TypeRW.HasFlag(TypeRW.Lecture)) return;

            // InitRead comes before the query is built, because _CalculSql is given the same
            // context.
            ContexteDeLecture.InitRead();

            SQLDirectReader SQLDirectReader = new SQLDirectReader(Reader.SQLConnection, _CalculSql(ChampWheres, ContexteDeLecture));

            // The handler runs inside Execute, and one event-args object is shared by every row of
            // the result.
            SQLDirectReader.DatasTraitment +=
                delegate(SQLDirectReader iReader, SQLReaderResult SqlDataResult)
                {
                    // Log
                    ContexteDeLecture.ContexteDeLectureEventArgs Args = new ContexteDeLecture.ContexteDeLectureEventArgs(ContexteDeLecture);

                    while (SqlDataResult.DataReader.Read())
                    {
                        // Check interruption
                        iReader.CancelCheck();

                        TClassTable ClassTable = this.AddNewClassTable();

                        ClassTable._Implementation(SqlDataResult.DataReader, ContexteDeLecture);
                        // AddNewClassTable registered the row before it held data, so its internal
                        // number was still null and _AddNo skipped it. Calling _AddNo again after
                        // _Implementation indexes the loaded number.
                        this._AddNo(ClassTable);

                        // Raised once the row is filled and indexed, so a handler can already find
                        // it through GetNo or the magic-number indexer.
                        OnEvImplementation(ClassTable, Args);
                    }
                };

            // Linked data is read only after Execute has returned, when every row of the result
            // exists.
            SQLDirectReader.Execute(Reader);

            // Lecture des donnťes liťes pour l'ensemble des tables
            this.LectureMultiple(Reader, ContexteDeLecture, ChampWheres);
        }

        /// <summary>
        /// True as soon as any row reports a change. An empty set gives false, and the set's own
        /// fields are not checked.
        /// </summary>
        public override bool IsModification
        {
            get
            {
                // Vťrification des lignes au cas par cas
                foreach (TClassTable TClass in _ClassTables)
                {
                    if (TClass.IsModification) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Same any-row rule as IsModification, applied to field changes only.
        /// </summary>
        public override bool IsModificationChamps
        {
            get
            {
                // Vťrification par table
                foreach (TClassTable TClass in _ClassTables)
                {
                    if (TClass.IsModificationChamps) return true;
                }
                return false;
            }
        }

        public override TClassTable this[int Index]
        {
            get
            {
                return _ClassTables[Index];
            }
        }

        /// <summary>
        /// Maps each row's magic number to the row. Add, AddRange, Insert and InsertRange use
        /// Dictionary.Add, so a row whose magic number is already present makes them throw.
        /// </summary>
        private Dictionary<long, TClassTable> _DicClass = new Dictionary<long, TClassTable>();

        /// <summary>
        /// Returns null for an unknown magic number instead of throwing.
        /// </summary>
        public override TClassTable this[MagicNumber MagicNumber]
        {
            get
            {
                if (_DicClass.ContainsKey(MagicNumber.Magic)) return _DicClass[MagicNumber.Magic];
                return null;
            }
        }

        /// <summary>
        /// Maps internal numbers to rows. A row appears here only if its number was not null when
        /// _AddNo ran, and when two rows share a number the first one stays.
        /// </summary>
        private Dictionary<long, TClassTable> _DicNoClass = new Dictionary<long, TClassTable>();

        internal TClassTables() { }

        public TClassTables(TClassTable Parent, TRefTable RefTable)
            : base(Parent, RefTable)
        {
        }

        public TClassTables(TRefTable RefTable, RepMetier.CMetier.ContexteCMetier ContexteCMetier)
            : base(null, null, RefTable, ContexteCMetier)
        {
        }

        /// <summary>
        /// When a parent is given, its context wins over the one passed in, so rows under a parent
        /// share its context.
        /// </summary>
        public TClassTables(TClassTable Parent, TRefTable RefTable, RepMetier.CMetier.ContexteCMetier ContexteCMetier)
            : base(null, Parent, RefTable, Parent == null ? ContexteCMetier : Parent._ContexteCMetier)
        {
        }

        /// <summary>
        /// Builds a row tied to this set with the same parent, table reference and context, but
        /// does not add it. Any failure during construction is replaced by a UEG_Exception with a
        /// fixed code.
        /// </summary>
        public virtual TClassTable NewClassTable()
        {
            try
            {
                return new TClassTable(this, Parent, _RefTable, _ContexteCMetier);
            }
            catch
            {
                throw new UEG_Exception(0x0100009B);
            }
        }

        public delegate void AddNew(TClassTable ClassTable, params object[] Champs);

        /// <summary>
        /// The row is already in the list and both indexes before _RefTable sets it up with Champs.
        /// </summary>
        public virtual TClassTable AddNewClassTable(params object[] Champs)
        {
            TClassTable NewClass = this.NewClassTable();

            this.Add(NewClass);
            _RefTable.AddNewClassTable(NewClass, Champs);

            return NewClass;
        }

        public virtual TClassTable AddNewClassTable()
        {
            TClassTable NewClass = this.NewClassTable();

            this.Add(NewClass);

            return NewClass;
        }

        /// <summary>
        /// The magic number given back is the key for this[MagicNumber], Delete(MagicNumber) and
        /// Restore(MagicNumber).
        /// </summary>
        public virtual TClassTable AddNewClassTable(out MagicNumber MagicNumber)
        {
            TClassTable NewClass = this.NewClassTable();

            this.Add(NewClass);
            MagicNumber = NewClass.MagicNumber;

            return NewClass;
        }

        /// <summary>
        /// An unknown field does nothing. A known field is set on the set itself and then on every
        /// row.
        /// </summary>
        public override void SetLecture(string Champ, object Donnee)
        {
            if (_Comportement.IsChampExist(Champ))
            {
                base.SetLecture(Champ, Donnee);

                foreach (TClassTable TClass in _ClassTables)
                {
                    TClass.SetLecture(Champ, Donnee);
                }
            }
        }

        /// <summary>
        /// Positionne les valeurs spťcifiťes dans les champs dťclarťs.
        /// </summary>
        /// <param name="Champs">Liste des champs dont la valeur est ŗ modifier</param>
        /// <param name="Donnees">Liste des valeurs associťes</param>
        public override void SetLecture(string[] Champs, object[] Donnees)
        {
            base.SetLecture(Champs, Donnees);

            // Per row, only fields known to _Comportement are written. Cpt moves forward even for
            // skipped fields, so values stay aligned: with Champs {A, X, B} and X unknown, rows
            // get A=Donnees[0] and B=Donnees[2].
            foreach (TClassTable TClass in _ClassTables)
            {
                int Cpt = 0;
                foreach (string Champ in Champs)
                {
                    if (_Comportement.IsChampExist(Champ))
                    {
                        TClass._TableDonnee[Champ].Lecture = Donnees[Cpt];
                    }
                    Cpt++;
                }
            }
        }

        /// <summary>
        /// Marks every field of every row as read, then marks the set's own data as present in the
        /// database.
        /// </summary>
        public override void SetLectureAll()
        {
            foreach (TClassTable TClass in _ClassTables)
            {
                foreach (ChampDonnee Champ in TClass._TableDonnee.Values) Champ.SetLecture();
            }
            _TableDonnee._ExistBase = true;
        }

        /// <summary>
        /// HClass holds the sets already visited. A set found there returns at once, so rows that
        /// point back to it do not cause endless recursion.
        /// </summary>
        public override void SetLectureAllCascade(HashSet<TClassTable> HClass)
        {
            if (HClass.Contains(this)) return;
            else HClass.Add(this);

            foreach (TClassTable TClass in _ClassTables) TClass.SetLectureAllCascade(HClass);
        }

        /// <summary>
        /// Modifier la Table d'un enregistrement
        /// </summary>
        /// <param name="Nom"></param>
        /// <param name="TClass"></param>
        public override void SetTable(string Nom, TClassTable TClass)
        {
        }
        #region auto search
        /// <summary>
        /// Retourne la ligne avec le NŮ Interne.
        /// </summary>
        /// <remarks>
        /// Nťcessite le chargement du champ No pour pouvoir la trouver.
        /// </remarks>
        /// <param name="Index">Le NŮ Interne</param>
        /// <returns>Une Ligne si celle-ci existe, sinon Null.</returns>
        public override TClassTable GetNo(long Index)
        {
            // Only finds rows whose internal number was set when _AddNo ran for them.
            if (_DicNoClass.ContainsKey(Index)) return _DicNoClass[Index];
            return null;
        }

        /// <summary>
        /// Retourne la ligne avec le NŮ Interne.
        /// </summary>
        /// <remarks>
        /// Nťcessite le chargement du champ No pour pouvoir la trouver.
        /// </remarks>
        /// <param name="Index">Le NŮ Interne</param>
        /// <returns>Une Ligne si celle-ci existe, sinon Null.</returns>
        public override TClassTable GetNo(string Index)
        {
            // Convert.ToInt64 throws on text that is not a number and turns null into 0, which is
            // then looked up.
            long LgIndex = Convert.ToInt64(Index);

            if (_DicNoClass.ContainsKey(LgIndex)) return _DicNoClass[LgIndex];
            return null;
        }
        #endregion

        /// <summary>
        /// Supprimer toutes les lignes.
        /// </summary>
        public override void Delete()
        {
            Delete(false);
        }

        /// <summary>
        /// Supprimer toutes les lignes inexistantes en base.
        /// </summary>
        public override void Delete(bool Inexistant)
        {
            // Rows never stored in the database are removed at once. Stored rows are marked for
            // deletion through their own Delete, unless Inexistant is true, which leaves them as
            // they are. Removal happens after the loop so the list is not changed while it is
            // being enumerated.
            List<TClassTable> ListClassTable = new List<TClassTable>();

            foreach (TClassTable TClass in this)
            {
                if (!TClass._TableDonnee._ExistBase) ListClassTable.Add(TClass);
                else if (!Inexistant) TClass.Delete();
            }

            RemoveRange(ListClassTable);
        }

        /// <summary>
        /// Drops only rows that are both missing from the database and flagged A_Supprimer.
        /// </summary>
        public void RemouveInutile()
        {
            List<TClassTable> ListClassTable = new List<TClassTable>();

            foreach (TClassTable TClass in this)
            {
                if (!TClass._TableDonnee._ExistBase && TClass.A_Supprimer)
                    ListClassTable.Add(TClass);
            }

            RemoveRange(ListClassTable);
        }

        /// <summary>
        /// Restore all lines.
        /// </summary>
        public override void Restore()
        {
            foreach (TClassTable TClass in this)
            {
                TClass.Restore();
            }
        }

        /// <summary>
        /// Supprimer la ligne demandťe.
        /// </summary>
        public override void Delete(MagicNumber MagicNumber)
        {
            // An unknown magic number is ignored. Unsaved rows are removed, saved ones are only
            // marked.
            if (_DicClass.ContainsKey(MagicNumber.Magic))
            {
                TClassTable TClass = _DicClass[MagicNumber.Magic];

                if (!TClass._TableDonnee._ExistBase) Remove(TClass); // Si la donnťe n'est pas prťsente en base
                else TClass.Delete();
            }
        }

        /// <summary>
        /// Annuler le delete (De ToDelete il passe Ó False)
        /// </summary>
        public override void Restore(MagicNumber MagicNumber)
        {
            if (_DicClass.ContainsKey(MagicNumber.Magic))
            {
                _DicClass[MagicNumber.Magic].Restore();
            }
        }

        public override void CloneNew()
        {
            // Link-type tables keep their internal number. Other tables clear it so the copy is
            // saved as new.
            if (this._RefTable.TypeInsWrite != TypeInsWrite.Lien)
            {
                SetLecture(_Comportement.NomNo_Interne, null);
            }

            this._TableDonnee._ExistBase = false;

            if ((this._RefTable.TypeRW & TypeRW.WRITE) == TypeRW.WRITE)
            {
                // When the table is writable, the internal-number index is emptied so rows are no
                // longer found by their old numbers.
                _DicNoClass.Clear();
            }

            foreach (TClassTable TClass in _ClassTables)
            {
                // Each row is taken out of the index, cloned, then added back under the magic
                // number read again after CloneNew.
                _DicClass.Remove(TClass.MagicNumber.Magic);
                TClass.CloneNew();
                _DicClass.Add(TClass.MagicNumber.Magic, TClass);
            }
        }

        // When a WriteTransaction Error
        public override void AnnuleExist()
        {
            // Each row undoes its own existence flag after a failed write transaction.
            foreach (TClassTable TClass in this)
            {
                TClass.AnnuleExist();
            }
        }

        public override bool IsCreation
        {
            get
            {
                foreach (TClassTable TClass in this)
                {
                    if (TClass.IsCreation) return true;
                }
                return false;
            }
        }

        public override bool IsPrimaryKey
        {
            get
            {
                foreach (TClassTable TClass in this)
                {
                    // True when any row holds a reference for the internal-number field.
                    if (TClass.IsRefExist(_Comportement.NomNo_Interne)) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads the row's internal number. Null means no number yet and is skipped, and a number
        /// already present keeps its first row. The value must be a boxed Int64 for the cast to
        /// succeed.
        /// </summary>
        internal void _AddNo(TClassTable ClassTable)
        {
            object Orsn = ClassTable.GetValue(ClassTable._Comportement._NomNo_Interne);

            if (Orsn != null)
            {
                Int64 No = (Int64)Orsn;
                if (!_DicNoClass.ContainsKey(No))
                    _DicNoClass.Add(No, ClassTable);
            }
        }

        private void _RemoveNo(TClassTable ClassTable)
        {
            object Orsn = ClassTable.GetValue(ClassTable._Comportement._NomNo_Interne);

            if (Orsn != null)
            {
                Int64 No = (Int64)Orsn;
                if (_DicNoClass.ContainsKey(No))
                    _DicNoClass.Remove(No);
            }
        }

        /// <summary>
        /// Keeps the list and both indexes in step. Adding rows any other way would leave GetNo and
        /// the magic indexer out of date.
        /// </summary>
        protected void Add(TClassTable ClassTable)
        {
            _AddNo(ClassTable);
            _DicClass.Add(ClassTable._MagicNumber.Magic, ClassTable);
            _ClassTables.Add(ClassTable);
        }

        /// <summary>
        /// ClassTables is enumerated twice, once for the indexes and once for the list, so it must
        /// give the same rows both times.
        /// </summary>
        protected void AddRange(IEnumerable<TClassTable> ClassTables)
        {
            foreach (TClassTable TClass in ClassTables)
            {
                _AddNo(TClass);
                _DicClass.Add(TClass._MagicNumber.Magic, TClass);
            }

            _ClassTables.AddRange(ClassTables);
        }
        /// <summary>
        /// Vide la collection.
        /// </summary>
        /// <remarks>Ne pas utiliser, seulement pour les tests.</remarks>
        protected internal override void Clear()
        {
            // Rows are cleared first, then the set's own data, then both indexes are emptied.
            foreach (TClassTable TClass in _ClassTables) TClass.Clear();

            base.Clear();              // Pour la ClassTable "actuelle"
            _DicNoClass.Clear();
            _DicClass.Clear();
        }

        protected void Insert(int Index, TClassTable ClassTable)
        {
            _AddNo(ClassTable);
            _DicClass.Add(ClassTable._MagicNumber.Magic, ClassTable);
            _ClassTables.Insert(Index, ClassTable);
        }

        protected void InsertRange(int Index, IEnumerable<TClassTable> ClassTables)
        {
            foreach (TClassTable TClass in ClassTables)
            {
                _AddNo(TClass);
                _DicClass.Add(TClass._MagicNumber.Magic, TClass);
            }

            _ClassTables.InsertRange(Index, ClassTables);
        }

        public void Remove(TClassTable ClassTable)
        {
            // The row's data is cleared, then the row leaves both indexes and the list.
            ClassTable.Clear();

            _RemoveNo(ClassTable);
            _DicClass.Remove(ClassTable._MagicNumber.Magic);
            _ClassTables.Remove(ClassTable);
        }

        public void RemoveAt(int Index)
        {
            _ClassTables[Index].Clear();

            _RemoveNo(_ClassTables[Index]);
            _DicClass.Remove(_ClassTables[Index]._MagicNumber.Magic);
            _ClassTables.RemoveAt(Index);
        }

        public void RemoveRange(int Index, int Count)
        {
            // Every row in the range is cleared and unregistered before the list removes the whole
            // block at once.
            for (int Cpt = Index; Cpt < Index + Count; Cpt++)
            {
                _ClassTables[Cpt].Clear();

                _RemoveNo(_ClassTables[Cpt]);
                _DicClass.Remove(_ClassTables[Cpt]._MagicNumber.Magic);
            }

            _ClassTables.RemoveRange(Index, Count);
        }

        public void RemoveRange(IEnumerable<TClassTable> List)
        {
            // Copying first lets List be this set itself without changing it while it is being
            // enumerated.
            List<TClassTable> Pipi = new List<TClassTable>();

            foreach (TClassTable Line in List) Pipi.Add(Line);
            foreach (TClassTable Line in Pipi)
            {
                Line.Clear();
                Remove(Line);
            }
        }

        public void RemoveAll(Predicate<TClassTable> PClassTables)
        {
            List<TClassTable> Pipi = new List<TClassTable>();

            // Matches are collected first and removed afterwards, for the same enumeration reason.
            foreach (TClassTable Line in _ClassTables)
            {
                if (PClassTables(Line)) Pipi.Add(Line);
            }
            foreach (TClassTable Line in Pipi)
            {
                Line.Clear();
                Remove(Line);
            }
        }

        public void RemoveAll()
        {
            List<TClassTable> Pipi = new List<TClassTable>();

            foreach (TClassTable Line in _ClassTables)
            {
                Pipi.Add(Line);
            }
            foreach (TClassTable Line in Pipi)
            {
                Line.Clear();
                Remove(Line);
            }
        }

        public override int Count
        {
            get
            {
                return _ClassTables.Count;
            }
        }

        public override IEnumerator<TClassTable> GetEnumerator()
        {
            return _ClassTables.GetEnumerator();
        }

        /// <summary>
        /// Pour les ForEach
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _ClassTables.GetEnumerator();
        }

        /// <summary>
        /// Compares two rows field by field in the given order, and the first non-zero result
        /// decides. Each value of x must implement IComparable.
        /// </summary>
        class _ISort : IComparer<TClassTable>
        {
            string[] _Champs;

            public _ISort(params string[] Champs)
            {
                _Champs = Champs;
            }

            public int Compare(TClassTable x, TClassTable y)
            {
                foreach (string Champ in _Champs)
                {
                    // Trier que des champs ComparableSQL
                    int Resulat = (x[Champ] as IComparable).CompareTo(y[Champ]);

                    if (Resulat != 0)
                        return Resulat;
                }
                return 0;
            }
        }

        public override void Sort(params string[] Champs)
        {
            // Null or no fields leaves the order as it is.
            if (Champs == null || Champs.Length == 0) return;

            _ISort _Sort = new _ISort(Champs);
            // Only positions change. Both indexes are keyed by numbers, so they stay valid.
            _ClassTables.Sort(_Sort);
        }

        public override BlockInstructions Write(ContexteDeSauvegarde ContexteDeSauvegarde)
        {
            // Returns null unless TypeRW is exactly WRITE or READWRITE.
            if (this.TypeRW != TypeRW.WRITE && this.TypeRW != TypeRW.READWRITE) return null;

            BlockInstructions BlockInstructions = new BlockInstructions();

            foreach (TClassTable TClass in this)
            {
                // All rows write into one block. RetourEnCours is worked out again for each row
                // from the current list of stores.
                TClass._Write(BlockInstructions, ContexteDeSauvegarde, BlockInstructions.RetourEnCours(ContexteDeSauvegarde._ListMagasin.ToArray()), false);
            }

            // Raised once, after every row has added its instructions.
            OnEvConstructionInstructions(BlockInstructions, null);

            return BlockInstructions;
        }

    }
}
