/*
 * Holds field values read from the database beside their current values, so that changes can be
 * detected. TableDonnee keeps one ChampDonnee per structure field of a Comportement.
 * DicInfoLecture stores InfoLecture results by key and also in insertion order. Each InfoLecture
 * collects the numbers read and a class table per number.
 */
using System.Collections.Generic;
using RepGestionBase.Replication;
using RepGestionBase;

namespace RepMetier.Lecteur
{
    internal class Lien
    {
		public readonly int Id;
        public readonly string Champ = "";

        private Lien()
        {
        }

        public Lien(int Id, string Champ)
        {
            this.Id = Id;
            this.Champ = Champ;
        }
    }

    internal class DicInfoLecture : Dictionary<string, InfoLecture>
    {
        /// <summary>
        /// Looks entries up by position in insertion order, kept in _List, alongside the inherited
        /// string-key lookup; an index out of range throws.
        /// </summary>
        public new InfoLecture this[int Index]
        {
            get
            {
                return _List[Index];
            }
        }
        public new void Add(string Key, InfoLecture InfoLecture)
        {
            // base.Add runs first, so a duplicate key throws before _List changes, which keeps
            // both stores aligned.
            base.Add(Key, InfoLecture);
            _List.Add(InfoLecture);
        }
        public new void Clear()
        {
            // Both stores are cleared together; otherwise positions would point at entries that
            // were removed.
            base.Clear();
            _List.Clear();
        }

        readonly List<InfoLecture> _List = new List<InfoLecture>();
    }

    internal class InfoLecture
    {
		public readonly List<long> ListeNo = new List<long>();
		public readonly Dictionary<long, TClassTable> DicClassTable = new Dictionary<long, TClassTable>();
    }
    internal class ChampDonnee
    {
        /// <summary>
        /// Current value. _Lecture holds the value last read and is the reference used to detect
        /// changes.
        /// </summary>
        object _Valeur;

        internal object _Lecture;
        internal MagicField _MagicField;

        internal object Lecture
        {
            get
            {
                return _Lecture;
            }
            // Sets both values, so the field reads as unchanged.
            set
            {
                _Lecture = value;
                _Valeur = value;
            }
        }

        public object Valeur
        {
            get
            {
                return _Valeur;
            }
            set
            {
                _Valeur = value;
            }
        }

        public bool IsModification()
        {
            // object.Equals compares boxed values by content and accepts nulls. Example: read 5,
            // current 5 gives false; read null, current null also gives false.
            return !Equals(_Lecture, _Valeur);
        }

        public bool IsModification(bool EnCreation)
        {
			// A pending MagicField counts as a change whatever the values are.
			if (_MagicField != null)
            {
                return true;
            }

            // During creation, a field counts as changed only when it holds a non-null value.
            if (EnCreation)
            {
                return (_Valeur != null);
            }
            else
            {
                return IsModification();
            }
        }

        internal void SetLecture(object Valeur)
        {
            // A non-null value drops the MagicField. A null value keeps it, so
            // IsModification(bool) still reports a change.
            if (Valeur != null)
            {
                _MagicField = null;
            }
            _Lecture = Valeur;
            _Valeur = Valeur;
        }

        /// <summary>
        /// Marks the current value as read, so IsModification() returns false.
        /// </summary>
        internal void SetLecture()
        {
            if (_Valeur != null)
            {
                _MagicField = null;
            }
            _Lecture = _Valeur;
        }

        internal void SetModification()
        {
            if (_Valeur != null)
            {
                _MagicField = null;
            }

            // With the read value cleared, a non-null current value counts as modified. A null
            // current value equals null and does not count.
            _Lecture = null;
        }
    }

    internal class TableDonnee : Dictionary<string, ChampDonnee>
    {
        internal bool _ExistBase;

        TableDonnee()
        {
        }

        public TableDonnee(Comportement Comportement)
        {
            // Starts one empty entry per structure field, keyed by its Champ name; a repeated
            // Champ name makes Add throw.
            foreach (RepCommon.TClassChampStruct x in Comportement._ChampsStructure.Values)
            {
                Add(x.Champ, new ChampDonnee());
            }
        }
    }
}
