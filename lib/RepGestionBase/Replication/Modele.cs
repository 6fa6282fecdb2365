using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using LoadResources;
using logger;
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

        public readonly uint Magic;

        MagicNumber(uint Magic)
        {
            this.Magic = Magic;
        }

        public static MagicNumber CreateMagic()
        {
            return new MagicNumber(unchecked((uint)Interlocked.Increment(ref _Dernier)));
        }

        public static MagicNumber CreateMagic(long Magic)
        {
            return new MagicNumber(unchecked((uint)Magic));
        }

        public override string ToString()
        {
            return Magic.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Un champ à écrire : son nom et sa valeur. La valeur s'écrit en littéral SQL entre apostrophes, ou telle quelle
    /// (nombre, expression SQL) si IsNumeric. Construit sur une valeur typée, le champ l'écrit au format SQL de son type :
    /// entiers et décimaux tels quels (culture invariante), booléens true/false, dates 'aaaa-mm-jj hh:mm:ss.fff', énumérations
    /// par leur valeur entière, null en NULL.
    /// </summary>
    public class Field
    {
        /// <summary>Valeur qui s'écrit NULL.</summary>
        public const string Nil = "%nil%";

        public readonly string Name;
        public string Value;
        /// <summary>La valeur s'écrit telle quelle dans la requête (nombre ou expression SQL), sans apostrophes.</summary>
        public bool IsNumeric { get; set; }

        public Field(string Name, string Value)
        {
            this.Name = Name;
            this.Value = Value;
        }

        public Field(string Name, object Value)
        {
            this.Name = Name;
            bool Numerique;
            this.Value = ValeurTexte(Value, out Numerique);
            IsNumeric = Numerique;
        }

        /// <summary>Le texte SQL d'une valeur typée ; Numerique : elle s'écrit sans apostrophes.</summary>
        internal static string ValeurTexte(object Valeur, out bool Numerique)
        {
            Numerique = true;
            if (Valeur == null || Valeur is DBNull) return Nil;
            if (Valeur is string)
            {
                Numerique = false;
                return (string)Valeur;
            }
            if (Valeur is bool) return (bool)Valeur ? "true" : "false";
            if (Valeur is Enum) return Convert.ToInt64(Valeur, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (Valeur is DateTime)
            {
                Numerique = false;
                return StringSQL.FormatSQLDateTime((DateTime)Valeur);
            }
            if (Valeur is decimal) return StringSQL.FormatSQLDecimal((decimal)Valeur);
            if (Valeur is double) return StringSQL.FormatSQLDouble((double)Valeur);
            if (Valeur is float) return StringSQL.FormatSQLDouble((float)Valeur);
            if (Valeur is long || Valeur is int || Valeur is short || Valeur is byte || Valeur is sbyte || Valeur is ushort || Valeur is uint || Valeur is ulong)
                return Convert.ToString(Valeur, CultureInfo.InvariantCulture);
            Numerique = false;
            return Convert.ToString(Valeur, CultureInfo.InvariantCulture);
        }

        /// <summary>La valeur du champ dans une requête SQL.</summary>
        public virtual string ValeurSQL(Replicateur Replicateur)
        {
            if (Value == null || Value == Nil) return "NULL";
            if (IsNumeric) return Value;
            return "'" + StringSQL.AddSlash(Value) + "'";
        }

        /// <summary>« champ = valeur » dans un UPDATE.</summary>
        public virtual string AffectationSQL(Replicateur Replicateur)
        {
            return Name + " = " + ValeurSQL(Replicateur);
        }
    }

    /// <summary>Un champ dont la valeur s'écrit telle quelle (nombre, expression, date formatée…).</summary>
    public class NumField : Field
    {
        public NumField(string Name, string Value) : base(Name, Value)
        {
            IsNumeric = true;
        }
    }

    /// <summary>
    /// Un champ qui se met à jour à partir de sa valeur en base : UField("qt_mvt", 3, "+") écrit « qt_mvt = COALESCE(qt_mvt, 0) + 3 »
    /// dans un UPDATE (opérateurs + - * /). La valeur par défaut (""= 0) remplace une valeur NULL en base. À l'insertion d'un
    /// nouvel enregistrement, le champ vaut « défaut opérateur valeur » (la valeur seule pour + et un défaut vide).
    /// </summary>
    public class UField : Field
    {
        public readonly string Operateur;
        public readonly string ValeurDefaut;

        public UField(string Name, object Value, string Operateur, string ValeurDefaut = "") : base(Name, Value)
        {
            if (Operateur != "+" && Operateur != "-" && Operateur != "*" && Operateur != "/")
                throw new ArgumentException(LoadPack.StringFormat("Opérateur {0} inconnu pour le champ {1}", Operateur, Name));
            this.Operateur = Operateur;
            this.ValeurDefaut = ValeurDefaut ?? "";
        }

        string Defaut(Replicateur Replicateur)
        {
            if (ValeurDefaut == "") return "0";
            decimal Nombre;
            return new Field(Name, ValeurDefaut) { IsNumeric = decimal.TryParse(ValeurDefaut, NumberStyles.Number, CultureInfo.InvariantCulture, out Nombre) }.ValeurSQL(Replicateur);
        }

        /// <summary>La valeur écrite à l'insertion : défaut opérateur valeur.</summary>
        public override string ValeurSQL(Replicateur Replicateur)
        {
            string Valeur = base.ValeurSQL(Replicateur);
            if (ValeurDefaut == "" && Operateur == "+") return Valeur;
            return "(" + Defaut(Replicateur) + " " + Operateur + " " + Valeur + ")";
        }

        public override string AffectationSQL(Replicateur Replicateur)
        {
            return Name + " = COALESCE(" + Name + ", " + Defaut(Replicateur) + ") " + Operateur + " " + base.ValeurSQL(Replicateur);
        }
    }

    /// <summary>
    /// Un champ qui vaut le numéro donné par le réplicateur à l'enregistrement de numéro magique MagicID
    /// (ou, s'il n'en a pas encore donné, sa propre valeur). Sans numéro magique, le champ en prend un nouveau :
    /// l'insertion qui le porte (champ no_&lt;table&gt; sans valeur) lui fait donner le numéro de l'enregistrement créé.
    /// </summary>
    public class MagicField : Field
    {
        public readonly long MagicID;

        public MagicField(string Name, string Value, long MagicID) : base(Name, Value)
        {
            this.MagicID = MagicID;
        }

        public MagicField(string Name, string Value, MagicNumber MagicNumber) : this(Name, Value, MagicNumber.Magic) { }

        public MagicField(string Name, string Value) : this(Name, Value, MagicNumber.CreateMagic().Magic) { }

        public MagicField(string Name) : this(Name, "") { }

        public override string ValeurSQL(Replicateur Replicateur)
        {
            return Replicateur.ValeurMagic(MagicID, Value, Name);
        }
    }

    public class Fields : List<Field>
    {
        public Fields() { }
        public Fields(IEnumerable<Field> Fields) : base(Fields) { }

        /// <summary>Ajoute tous ces champs.</summary>
        public void Add(params Field[] Fields)
        {
            AddRange(Fields);
        }

        /// <summary>Le dernier champ de ce nom, ou null.</summary>
        public Field ReturnObject(string Name)
        {
            return FindLast(f => f != null && f.Name == Name);
        }
    }

    /// <summary>
    /// Calcul automatique d'un champ à l'insertion (un code, un compteur…), fait par le réplicateur dans la transaction.
    /// Il se donne parmi les champs d'une insertion (InstructionInsert), ou s'attache à un enregistrement des objets métier
    /// (TClassTable.AddAutoCalcul), qui écrivent alors un MagicField de numéro IdAuto. La valeur donnée revient dans les NoReturns
    /// sous le numéro IdAuto ; les insertions suivantes qui portent le même calcul (même IdAuto) reprennent cette valeur.
    /// </summary>
    public abstract class AutoCalCul : Field
    {
        public readonly string ChampAutoCalcul;
        public long IdAuto { get; set; }
        /// <summary>Si elle n'est pas vide, la valeur à écrire au lieu du calcul.</summary>
        public string ForceValeur { get; set; }

        protected AutoCalCul(string ChampAutoCalcul) : base(ChampAutoCalcul, "")
        {
            this.ChampAutoCalcul = ChampAutoCalcul;
            IdAuto = MagicNumber.CreateMagic().Magic;
            ForceValeur = "";
        }

        /// <summary>L'expression SQL qui donne la valeur du champ à l'insertion dans la table, avec les autres champs écrits.</summary>
        public abstract string ExpressionSQL(Replicateur Replicateur, string Table, Fields Fields);

        /// <summary>Un calcul ne s'écrit que dans une insertion, qui en fait l'expression.</summary>
        public override string ValeurSQL(Replicateur Replicateur)
        {
            if (Replicateur.IsMagicConnu(IdAuto)) return Replicateur.ValeurMagic(IdAuto, "", Name);
            throw new UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Le calcul automatique du champ {0} ne se fait qu'à l'insertion", Name));
        }

        /// <summary>La partie « compteur » des codes et numéros : (compteur &lt;&lt; 14) | NUR, comme les numéros internes.</summary>
        protected static string Compteur(Replicateur Replicateur, string Table, string Champ, string Condition)
        {
            int NUR = Replicateur.NURCode;
            return string.Format(CultureInfo.InvariantCulture,
                "(((COALESCE((SELECT MAX({1} >> {4}) FROM {0} WHERE ({1} & {5}) = {2}{3}), 0) + 1) << {4}) | {2})",
                Table, Champ, NUR, string.IsNullOrEmpty(Condition) ? "" : " AND " + Condition, Replicateur.BitsNUR, (1 << Replicateur.BitsNUR) - 1);
        }
    }

    /// <summary>
    /// Code d'un document (ou numéro d'une ligne) : un compteur par regroupement. AutoCode("code_ent", "no_collection", "typeent", "")
    /// donne au nouvel enregistrement le compteur suivant parmi ceux de la table qui ont les mêmes no_collection et typeent (valeurs des
    /// champs de l'insertion ; un champ de regroupement absent vaut NULL) et qui ont été créés sur ce nœud. La valeur est
    /// (compteur &lt;&lt; 14) | NUR : MetierFacture imprime le numéro « année-NUR-compteur » (codefacture &amp; 0x3FFF, codefacture &gt;&gt; 14).
    /// SQL (dans la transaction) : SELECT pg_advisory_xact_lock(hashtext('AutoCode:table.champ:valeurs')), puis dans l'INSERT
    /// champ = (((COALESCE((SELECT MAX(champ &gt;&gt; 14) FROM table WHERE (champ &amp; 16383) = NUR AND g1 IS NOT DISTINCT FROM v1 …), 0) + 1) &lt;&lt; 14) | NUR).
    /// Le verrou sérialise les transactions qui numérotent le même regroupement : deux documents n'ont jamais le même code.
    /// </summary>
    public class AutoCode : AutoCalCul
    {
        public readonly string[] Regroupements;

        public AutoCode(string ChampAutoCalcul, string Regroupement1, string Regroupement2, string Regroupement3) : base(ChampAutoCalcul)
        {
            List<string> Liste = new List<string>();
            foreach (string R in new[] { Regroupement1, Regroupement2, Regroupement3 })
                if (!string.IsNullOrEmpty(R)) Liste.Add(R.Trim());
            Regroupements = Liste.ToArray();
        }

        public override string ExpressionSQL(Replicateur Replicateur, string Table, Fields Fields)
        {
            List<string> Conditions = new List<string>();
            List<string> Valeurs = new List<string>();
            foreach (string R in Regroupements)
            {
                Field F = Fields.ReturnObject(R);
                string V = F == null || F is AutoCalCul ? "NULL" : F.ValeurSQL(Replicateur);
                Conditions.Add(R + " IS NOT DISTINCT FROM " + V);
                Valeurs.Add(V);
            }
            Replicateur.Verrouiller("AutoCode:" + Table + "." + ChampAutoCalcul + ":" + string.Join(",", Valeurs));
            return Compteur(Replicateur, Table, ChampAutoCalcul, string.Join(" AND ", Conditions));
        }
    }

    /// <summary>
    /// Numéro commun aux enregistrements d'un même document multi-magasins (entmulti des en-têtes, ligmulti des lignes) :
    /// le compteur suivant de la colonne dans la table, pour ce nœud, (compteur &lt;&lt; 14) | NUR. La première insertion qui porte
    /// le calcul le prend, les suivantes qui portent le même (même IdAuto : un REntMvts, TClassTable.SetPointeurMemoireAutoCalcul)
    /// reprennent la même valeur. SQL : SELECT pg_advisory_xact_lock(hashtext('AutoMulti:table.champ')), puis dans l'INSERT
    /// champ = (((COALESCE((SELECT MAX(champ &gt;&gt; 14) FROM table WHERE (champ &amp; 16383) = NUR), 0) + 1) &lt;&lt; 14) | NUR).
    /// </summary>
    public class AutoMulti : AutoCalCul
    {
        public AutoMulti(string ChampAutoCalcul) : base(ChampAutoCalcul) { }

        public override string ExpressionSQL(Replicateur Replicateur, string Table, Fields Fields)
        {
            Replicateur.Verrouiller("AutoMulti:" + Table + "." + ChampAutoCalcul);
            return Compteur(Replicateur, Table, ChampAutoCalcul, null);
        }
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
