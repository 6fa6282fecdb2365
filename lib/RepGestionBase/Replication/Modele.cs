using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Numéro magique : identifiant d'un enregistrement en mémoire, unique dans le processus, qui tient lieu de son
    /// numéro interne (no_) tant que le réplicateur ne l'a pas encore donné.
    /// </summary>
    public class MagicNumber
    {
        static long _Dernier;

        public readonly long Magic;

        MagicNumber(long Magic)
        {
            this.Magic = Magic;
        }

        public static MagicNumber CreateMagic()
        {
            return new MagicNumber(Interlocked.Increment(ref _Dernier));
        }

        public static MagicNumber CreateMagic(long Magic)
        {
            return new MagicNumber(Magic);
        }

        public override string ToString()
        {
            return Magic.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Un champ à écrire : son nom et sa valeur, écrite en littéral SQL entre apostrophes.</summary>
    public class Field
    {
        /// <summary>Valeur qui s'écrit NULL.</summary>
        public const string Nil = "%nil%";

        public readonly string Name;
        public string Value;

        public Field(string Name, string Value)
        {
            this.Name = Name;
            this.Value = Value;
        }

        /// <summary>La valeur du champ dans une requête SQL.</summary>
        public virtual string ValeurSQL(Replicateur Replicateur)
        {
            if (Value == null || Value == Nil) return "NULL";
            return "'" + StringSQL.AddSlash(Value) + "'";
        }
    }

    /// <summary>Un champ dont la valeur s'écrit telle quelle (nombre, expression, date formatée…).</summary>
    public class NumField : Field
    {
        public NumField(string Name, string Value) : base(Name, Value) { }

        public override string ValeurSQL(Replicateur Replicateur)
        {
            return Value == null || Value == Nil ? "NULL" : Value;
        }
    }

    /// <summary>
    /// Un champ qui vaut le numéro donné par le réplicateur à l'enregistrement de numéro magique MagicID
    /// (ou, s'il n'en a pas encore donné, sa propre valeur).
    /// </summary>
    public class MagicField : Field
    {
        public readonly long MagicID;

        public MagicField(string Name, string Value, long MagicID) : base(Name, Value)
        {
            this.MagicID = MagicID;
        }

        public override string ValeurSQL(Replicateur Replicateur)
        {
            return Replicateur.ValeurMagic(MagicID, Value, Name);
        }
    }

    public class Fields : List<Field>
    {
        public Fields() { }
        public Fields(IEnumerable<Field> Fields) : base(Fields) { }

        /// <summary>Le dernier champ de ce nom, ou null.</summary>
        public Field ReturnObject(string Name)
        {
            return FindLast(f => f != null && f.Name == Name);
        }
    }

    /// <summary>
    /// Calcul automatique d'un champ à l'insertion (un code, un compteur…), fait par le réplicateur dans la transaction.
    /// La valeur donnée revient dans les NoReturns sous le numéro IdAuto.
    /// </summary>
    public abstract class AutoCalCul
    {
        public readonly string ChampAutoCalcul;
        public long IdAuto { get; set; }
        /// <summary>Si elle n'est pas vide, la valeur à écrire au lieu du calcul.</summary>
        public string ForceValeur { get; set; }

        protected AutoCalCul(string ChampAutoCalcul)
        {
            this.ChampAutoCalcul = ChampAutoCalcul;
            IdAuto = MagicNumber.CreateMagic().Magic;
            ForceValeur = "";
        }

        /// <summary>L'expression SQL qui donne la valeur du champ à l'insertion dans la table, avec les autres champs écrits.</summary>
        public abstract string ExpressionSQL(Replicateur Replicateur, string Table, Fields Fields);
    }

    public enum ErrorReplicationIdMessageCustom
    {
        /// <summary>Erreur d'une instruction, remontée telle quelle à l'appelant (codes ≥ 0x09000000).</summary>
        Remonterr = 0x09000001,
    }

    /// <summary>Les numéros donnés par le réplicateur aux numéros magiques (numéros internes et calculs automatiques).</summary>
    public class NoReturns
    {
        public class IDRetour
        {
            public long IDMagic;
            public bool IsInt64;
            public object Valeur;
            public string Table;
            public string Champ;
        }

        readonly List<IDRetour> _ListMagic = new List<IDRetour>();
        readonly Dictionary<long, IDRetour> _DicMagic = new Dictionary<long, IDRetour>();

        public IEnumerable<IDRetour> ListMagic { get { return _ListMagic; } }

        /// <summary>Ajoute les retours d'un autre envoi ; un numéro magique déjà présent prend la nouvelle valeur.</summary>
        public void Add(NoReturns Returns)
        {
            if (Returns == null || Returns == this) return;
            foreach (IDRetour ID in Returns._ListMagic) Add(ID);
        }

        public void Add(IDRetour ID)
        {
            IDRetour Existant;
            if (_DicMagic.TryGetValue(ID.IDMagic, out Existant)) _ListMagic[_ListMagic.IndexOf(Existant)] = ID;
            else _ListMagic.Add(ID);
            _DicMagic[ID.IDMagic] = ID;
        }

        /// <summary>Le numéro interne donné au premier enregistrement inséré dans la table, ou null.</summary>
        public string ReturnNo_Interne(string Table)
        {
            IDRetour ID = _ListMagic.Find(i => i.Table == Table && i.Champ == "no_" + Table);
            return ID == null ? null : Convert.ToString(ID.Valeur, CultureInfo.InvariantCulture);
        }
    }
}
