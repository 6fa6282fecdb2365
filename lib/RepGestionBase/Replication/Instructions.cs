using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LoadResources;
using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>Une écriture envoyée au réplicateur, qui la traduit en SQL dans la transaction (Executer).</summary>
    public abstract class Instruction
    {
        public readonly string Table;
        /// <summary>Vrai (par défaut) : une mise à jour ou suppression qui ne touche aucune ligne est une erreur.</summary>
        public bool Erreur = true;

        /// <summary>
        /// Les instructions filles, exécutées après celle-ci : les insertions filles d'une insertion reçoivent son numéro interne
        /// (InstructionInsert) ; celles d'une mise à jour s'exécutent telles quelles après elle (InsUpdateMagic).
        /// </summary>
        public readonly Instructions Instructions = new Instructions();

        protected Instruction(string Table)
        {
            this.Table = (Table ?? "").Trim();
        }

        protected string NomNo_Interne { get { return "no_" + Table; } }

        public abstract void Executer(Replicateur Replicateur);

        /// <summary>Exécute une mise à jour ou une suppression, en erreur si elle ne touche aucune ligne et que Erreur est vrai.</summary>
        protected int Modifier(Replicateur Replicateur, string Sql)
        {
            int Nombre = Replicateur.NonQuery(Sql);
            if (Nombre == 0 && Erreur)
                throw new logger.UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Aucune ligne de {0} n'a été modifiée : {1}", Table, Sql));
            return Nombre;
        }

        /// <summary>La condition où {0}, {1}… sont les valeurs des champs donnés (la condition telle quelle sans champ).</summary>
        protected static string Condition(Replicateur Replicateur, string Condition, IEnumerable<Field> Fields)
        {
            if (Fields == null || !Fields.Any()) return Condition;
            return string.Format(Condition, Fields.Select(f => (object)f.ValeurSQL(Replicateur)).ToArray());
        }

        /// <summary>« champ = valeur, … » des champs (le dernier d'un même nom l'emporte ; un UField ajoute à la valeur en base).</summary>
        protected static string Affectations(Replicateur Replicateur, IEnumerable<Field> Fields)
        {
            Dictionary<string, string> Valeurs = new Dictionary<string, string>();
            List<string> Ordre = new List<string>();
            foreach (Field F in Fields)
            {
                if (!Valeurs.ContainsKey(F.Name)) Ordre.Add(F.Name);
                Valeurs[F.Name] = F.AffectationSQL(Replicateur);
            }
            return string.Join(", ", Ordre.Select(n => Valeurs[n]));
        }
    }

    public class Instructions : List<Instruction>
    {
        public void Add(params Instruction[] Instructions)
        {
            AddRange(Instructions);
        }

        /// <summary>Ajoute toutes les instructions de la liste.</summary>
        public void Add(Instructions Instructions)
        {
            AddRange(Instructions);
        }

        /// <summary>
        /// Ajoute la mise à jour des compteurs d'un article, donnée par un dictionnaire de valeurs d'un objet de type TypeObjet
        /// (les champs d'un TClassTable de détail de document) : no_critmod et no_libtaille désignent l'article (variante et taille),
        /// chaque clé qui ne commence pas par no_ est un compteur d'article auquel la valeur s'ajoute ; no_mvtdet, la ligne de document
        /// qui fait le mouvement, ne figure qu'au journal. L'article est celui du (des) magasin(s) à qui l'envoi est destiné
        /// (No_Magasins de SendToReplicateur / SauvegardeParBlock) : les instructions d'un magasin s'envoient ensemble.
        /// Les valeurs sont copiées : le dictionnaire peut changer ensuite.
        /// SQL : UPDATE article SET qt_dispo = COALESCE(qt_dispo, 0) + v WHERE no_critmod = c AND no_libtaille = t AND no_magasin IN(magasins de l'envoi).
        /// </summary>
        public void AddUpdate(Type TypeObjet, Dictionary<string, long> Valeurs)
        {
            Add(new InstMajArticleMagasins(TypeObjet, Valeurs));
        }
    }

    /// <summary>La mise à jour des compteurs d'un article dans les magasins de l'envoi (Instructions.AddUpdate).</summary>
    internal class InstMajArticleMagasins : Instruction
    {
        readonly Type _TypeObjet;
        readonly Dictionary<string, long> _Valeurs;

        public InstMajArticleMagasins(Type TypeObjet, Dictionary<string, long> Valeurs) : base("article")
        {
            _TypeObjet = TypeObjet;
            _Valeurs = new Dictionary<string, long>(Valeurs, StringComparer.OrdinalIgnoreCase);
            if (!_Valeurs.ContainsKey("no_critmod") || !_Valeurs.ContainsKey("no_libtaille"))
                throw new ArgumentException(LoadPack.Translate("La mise à jour d'un article demande no_critmod et no_libtaille"));
            Erreur = false;
        }

        public override void Executer(Replicateur Replicateur)
        {
            List<string> Magasins = new List<string>();
            foreach (string M in Replicateur.Magasins)
            {
                long No;
                if (long.TryParse(M, NumberStyles.Integer, CultureInfo.InvariantCulture, out No)) Magasins.Add(No.ToString(CultureInfo.InvariantCulture));
            }
            if (Magasins.Count == 0)
                throw new logger.UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("La mise à jour de l'article de la variante {0}, taille {1} ({2}) ne nomme aucun magasin", _Valeurs["no_critmod"], _Valeurs["no_libtaille"], _TypeObjet == null ? "" : _TypeObjet.Name));
            List<Field> Compteurs = new List<Field>();
            foreach (KeyValuePair<string, long> kv in _Valeurs)
                if (!kv.Key.StartsWith("no_", StringComparison.OrdinalIgnoreCase)) Compteurs.Add(new UField(kv.Key.ToLowerInvariant(), kv.Value, "+"));
            if (Compteurs.Count == 0) return;
            long Ligne;
            if (_Valeurs.TryGetValue("no_mvtdet", out Ligne))
                Replicateur.Contexte.Logs.Debug("Mise à jour de l'article (ligne {0}) dans les magasins {1}", Ligne, string.Join(",", Magasins));
            Modifier(Replicateur, string.Format(CultureInfo.InvariantCulture, "UPDATE article SET {0} WHERE no_critmod = {1} AND no_libtaille = {2} AND no_magasin IN({3})",
                Affectations(Replicateur, Compteurs), _Valeurs["no_critmod"], _Valeurs["no_libtaille"], string.Join(",", Magasins)));
        }
    }

    /// <summary>Insertion ou mise à jour d'un enregistrement avec ses champs.</summary>
    public abstract class InstructionIU : Instruction
    {
        public readonly Fields Fields;

        protected InstructionIU(string Table, IEnumerable<Field> Fields) : base(Table)
        {
            this.Fields = Fields as Fields ?? new Fields(Fields ?? new Field[0]);
        }
    }

    /// <summary>
    /// Insertion : INSERT INTO table (champs) VALUES (valeurs) RETURNING no_table, calculs automatiques.
    /// Le numéro interne est donné par le réplicateur, (nextval('no_interne') &lt;&lt; 14) | NUR, quand le champ no_&lt;table&gt; est un
    /// champ magique sans valeur ou qu'aucun champ ne le donne (et que la table a cette colonne) ; il revient dans les NoReturns
    /// (ReturnNo_Interne(table)) et sous le numéro magique du champ. Les calculs automatiques (AutoCode, AutoMulti), donnés parmi
    /// les champs ou attachés par les objets métier, sont faits dans la même requête.
    /// </summary>
    public class InsInsertMagic : InstructionIU
    {
        public readonly AutoCalCul[] AutoCalCuls;
        /// <summary>Le numéro magique du numéro interne donné quand aucun champ ne le porte.</summary>
        public readonly MagicNumber MagicNumber = MagicNumber.CreateMagic();

        public InsInsertMagic(string Table, params Field[] Fields) : this(Table, (IEnumerable<Field>)Fields) { }

        public InsInsertMagic(string Table, IEnumerable<Field> Fields) : this(Table, Fields, new AutoCalCul[0]) { }

        public InsInsertMagic(string Table, IEnumerable<Field> Fields, AutoCalCul[] AutoCalCuls) : base(Table, Fields)
        {
            this.AutoCalCuls = AutoCalCuls ?? new AutoCalCul[0];
        }

        /// <summary>La valeur SQL du numéro interne de l'enregistrement inséré par la dernière exécution (null sans numéro interne).</summary>
        protected object NoInsere { get; private set; }

        public override void Executer(Replicateur Replicateur)
        {
            Inserer(Replicateur, null);
        }

        /// <summary>Insère l'enregistrement ; Parent, s'il n'est pas null et qu'aucun champ ne le donne déjà, s'ajoute aux champs.</summary>
        protected internal void Inserer(Replicateur Replicateur, Field Parent)
        {
            List<Field> Champs = new List<Field>(Fields.Where(f => f != null));
            // Un champ du numéro de la mère donné vide (l'enregistrement parent n'avait pas encore de numéro) reçoit celui de la mère.
            if (Parent != null) Champs.RemoveAll(f => f.Name == Parent.Name && !(f is MagicField) && !(f is AutoCalCul) && string.IsNullOrEmpty(f.Value));
            if (Parent != null && Champs.All(f => f.Name != Parent.Name)) Champs.Add(Parent);

            List<string> Noms = new List<string>();
            Dictionary<string, string> Valeurs = new Dictionary<string, string>();
            List<string> Retours = new List<string>();
            List<long> Magics = new List<long>();
            Action<string, string> Ecrire = (Nom, Valeur) =>
            {
                if (!Valeurs.ContainsKey(Nom)) Noms.Add(Nom);
                Valeurs[Nom] = Valeur;
            };
            Fields Tous = new Fields(Champs);
            foreach (Field F in Champs)
            {
                MagicField M = F as MagicField;
                AutoCalCul Auto = F as AutoCalCul ?? (M == null ? null : Array.Find(AutoCalCuls, a => a.IdAuto == M.MagicID));
                if (Auto != null)
                {
                    if (!string.IsNullOrEmpty(Auto.ForceValeur))
                    {
                        Ecrire(F.Name, "'" + StringSQL.AddSlash(Auto.ForceValeur) + "'");
                        Retours.Add(F.Name); Magics.Add(Auto.IdAuto);
                    }
                    else if (Replicateur.IsMagicConnu(Auto.IdAuto))
                        Ecrire(F.Name, Replicateur.ValeurMagic(Auto.IdAuto, "", F.Name));
                    else
                    {
                        Ecrire(F.Name, Auto.ExpressionSQL(Replicateur, Table, Tous));
                        Retours.Add(F.Name); Magics.Add(Auto.IdAuto);
                    }
                }
                else if (M != null && F.Name == NomNo_Interne && !Replicateur.IsMagicConnu(M.MagicID))
                {
                    Ecrire(F.Name, string.IsNullOrEmpty(M.Value) ? Replicateur.ExpressionNo_Interne : M.ValeurSQL(Replicateur));
                    Retours.Add(F.Name); Magics.Add(M.MagicID);
                }
                else Ecrire(F.Name, F.ValeurSQL(Replicateur));
            }
            if (!Valeurs.ContainsKey(NomNo_Interne) && Replicateur.ColonneExiste(Table, NomNo_Interne))
            {
                Ecrire(NomNo_Interne, Replicateur.ExpressionNo_Interne);
                Retours.Add(NomNo_Interne); Magics.Add(MagicNumber.Magic);
            }
            else if (Valeurs.ContainsKey(NomNo_Interne) && !Retours.Contains(NomNo_Interne))
            {
                Retours.Add(NomNo_Interne); Magics.Add(MagicNumber.Magic);
            }
            NoInsere = null;
            string Sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", Table, string.Join(", ", Noms), string.Join(", ", Noms.Select(n => Valeurs[n])));
            if (Retours.Count == 0)
            {
                Replicateur.NonQuery(Sql);
                return;
            }
            Replicateur.Lire(Sql + " RETURNING " + string.Join(", ", Retours), Ligne =>
            {
                for (int i = 0; i < Retours.Count; i++)
                {
                    Replicateur.SetMagic(Magics[i], Ligne.GetValue(i), Table, Retours[i]);
                    if (Retours[i] == NomNo_Interne) NoInsere = Ligne.GetValue(i);
                }
            });
        }
    }

    /// <summary>
    /// Insertion d'un enregistrement (comme InsInsertMagic), suivie de ses instructions filles (Instructions) : une insertion fille
    /// qui ne donne pas le champ no_&lt;table mère&gt; reçoit le numéro interne donné à l'enregistrement inséré
    /// (enttrabar puis ses tracode ; ligcde puis ses detcde).
    /// </summary>
    public class InstructionInsert : InsInsertMagic
    {
        public InstructionInsert(string Table, params Field[] Fields) : base(Table, Fields) { }

        public InstructionInsert(string Table, IEnumerable<Field> Fields) : base(Table, Fields) { }

        /// <summary>
        /// Insertion avec des calculs automatiques (AutoMulti, AutoNumFacture…) : chacun s'ajoute aux champs, sauf si un champ
        /// de l'insertion donne déjà une valeur à son champ (un numéro imposé par le site qui a créé l'enregistrement).
        /// </summary>
        public InstructionInsert(string Table, IEnumerable<Field> Fields, params AutoCalCul[] AutoCalCuls)
            : base(Table, AvecCalculs(Fields, AutoCalCuls)) { }

        static IEnumerable<Field> AvecCalculs(IEnumerable<Field> Fields, AutoCalCul[] AutoCalCuls)
        {
            List<Field> Champs = new List<Field>(Fields ?? new Field[0]);
            foreach (AutoCalCul Auto in AutoCalCuls ?? new AutoCalCul[0])
                if (Auto != null && !Champs.Any(f => f != null && f.Name == Auto.Name && !string.IsNullOrEmpty(f.Value) && f.Value != Field.Nil)) Champs.Add(Auto);
            return Champs;
        }

        /// <summary>L'instruction elle-même, pour la lier à une autre (InstArticle.Liens : l'article du détail inséré).</summary>
        public Instruction IdInsttruction { get { return this; } }

        public override void Executer(Replicateur Replicateur)
        {
            base.Executer(Replicateur);
            Field Parent = NoInsere == null ? null : new NumField(NomNo_Interne, Convert.ToString(NoInsere, CultureInfo.InvariantCulture));
            foreach (Instruction Fille in Instructions)
            {
                Replicateur.Contexte.ProgressTraitment.CancelCheck();
                InsInsertMagic Insertion = Fille as InsInsertMagic;
                if (Insertion != null && Parent != null && !(Fille is InstructionInsert) && !(Fille is InstInsertToUpdateMagic) && !(Fille is InstArticleSansPrix)) Insertion.Inserer(Replicateur, Parent);
                else if (Fille is InstructionInsert && Parent != null) ((InstructionInsert)Fille).ExecuterSous(Replicateur, Parent);
                else Fille.Executer(Replicateur);
            }
        }

        void ExecuterSous(Replicateur Replicateur, Field Parent)
        {
            Inserer(Replicateur, Parent);
            Field Moi = NoInsere == null ? null : new NumField(NomNo_Interne, Convert.ToString(NoInsere, CultureInfo.InvariantCulture));
            foreach (Instruction Fille in Instructions)
            {
                InsInsertMagic Insertion = Fille as InsInsertMagic;
                if (Fille is InstructionInsert && Moi != null) ((InstructionInsert)Fille).ExecuterSous(Replicateur, Moi);
                else if (Insertion != null && Moi != null && !(Fille is InstInsertToUpdateMagic) && !(Fille is InstArticleSansPrix)) Insertion.Inserer(Replicateur, Moi);
                else Fille.Executer(Replicateur);
            }
        }
    }

    /// <summary>
    /// Insertion, ou mise à jour de l'enregistrement qui a déjà les mêmes valeurs dans les champs des contraintes UNIQUE
    /// de la table ; son numéro interne revient alors pour le champ magique. SQL : SELECT no_table (ou 1) FROM table WHERE
    /// clés = valeurs LIMIT 1 ; trouvé : UPDATE table SET champs WHERE clés (un UField ajoute : qsi = COALESCE(qsi, 0) + 5),
    /// sinon INSERT (un UField écrit sa valeur). ForceUpdateMaster demande, dans un réseau répliqué, que la mise à jour remonte
    /// aussi au serveur central ; sur la base locale elle ne change pas le SQL.
    /// </summary>
    public class InstInsertToUpdateMagic : InsInsertMagic
    {
        public bool ForceUpdateMaster = true;

        public InstInsertToUpdateMagic(string Table, IEnumerable<Field> Fields) : base(Table, Fields) { }

        public override void Executer(Replicateur Replicateur)
        {
            HashSet<string> Uniques = Replicateur.ColonnesUniques(Table);
            List<Field> Cles = Fields.Where(f => f != null && Uniques.Contains(f.Name) && !(f is UField)).ToList();
            if (Cles.Count > 0)
            {
                string Where = string.Join(" AND ", Cles.Select(f => f.Name + " = " + f.ValeurSQL(Replicateur)));
                bool AvecNo = Replicateur.ColonneExiste(Table, NomNo_Interne);
                object Existant = Replicateur.Scalar(string.Format("SELECT {0} FROM {1} WHERE {2} LIMIT 1", AvecNo ? NomNo_Interne : "1", Table, Where));
                if (Existant != null)
                {
                    MagicField No = Fields.ReturnObject(NomNo_Interne) as MagicField;
                    List<Field> Valeurs = Fields.Where(f => f != null && f.Name != NomNo_Interne && !Cles.Contains(f)).ToList();
                    if (Valeurs.Count > 0) Modifier(Replicateur, string.Format("UPDATE {0} SET {1} WHERE {2}", Table, Affectations(Replicateur, Valeurs), Where));
                    if (No != null && AvecNo) Replicateur.SetMagic(No.MagicID, Existant, Table, NomNo_Interne);
                    return;
                }
            }
            base.Executer(Replicateur);
        }
    }

    /// <summary>Insertion dans une table de lien (sans numéro interne propre).</summary>
    public class InstInsertLienMagic : InsInsertMagic
    {
        public InstInsertLienMagic(string Table, Field[] Fields, bool Erreur) : base(Table, (IEnumerable<Field>)Fields)
        {
            this.Erreur = Erreur;
        }
    }

    /// <summary>
    /// Mise à jour d'un enregistrement désigné par son numéro interne, par le numéro magique qui l'a créé ou par un champ magique :
    /// UPDATE table SET champs WHERE no_table = numéro (un UField ajoute à la valeur en base).
    /// </summary>
    public class InsUpdateMagic : InstructionIU
    {
        public readonly MagicNumber MagicNumber;
        public readonly string No_Interne;
        public readonly MagicField MagicField;

        public InsUpdateMagic(string Table, IEnumerable<Field> Fields, MagicNumber MagicNumber) : base(Table, Fields)
        {
            this.MagicNumber = MagicNumber;
        }

        public InsUpdateMagic(string Table, IEnumerable<Field> Fields, string No_Interne) : base(Table, Fields)
        {
            this.No_Interne = No_Interne;
        }

        public InsUpdateMagic(string Table, IEnumerable<Field> Fields, MagicField MagicField) : base(Table, Fields)
        {
            this.MagicField = MagicField;
        }

        public override void Executer(Replicateur Replicateur)
        {
            string No;
            if (MagicNumber != null) No = Replicateur.ValeurMagic(MagicNumber.Magic, "", NomNo_Interne);
            else if (MagicField != null) No = MagicField.ValeurSQL(Replicateur);
            else No = new Field(NomNo_Interne, No_Interne).ValeurSQL(Replicateur);
            if (Fields.Count(f => f != null) > 0)
                Modifier(Replicateur, string.Format("UPDATE {0} SET {1} WHERE {2} = {3}", Table, Affectations(Replicateur, Fields.Where(f => f != null)), NomNo_Interne, No));
            foreach (Instruction Fille in Instructions)
            {
                Replicateur.Contexte.ProgressTraitment.CancelCheck();
                Fille.Executer(Replicateur);
            }
        }
    }

    /// <summary>Mise à jour d'un enregistrement par son numéro interne : UPDATE table SET champs WHERE no_table = numéro.</summary>
    public class InstructionUpdate : InsUpdateMagic
    {
        public InstructionUpdate(string Table, IEnumerable<Field> Fields, string No_Interne) : base(Table, Fields, No_Interne) { }

        public InstructionUpdate(string Table, Field Field, string No_Interne) : base(Table, new[] { Field }, No_Interne) { }

        public InstructionUpdate(string Table, Field Field1, Field Field2, Field Field3, Field Field4, Field Field5, string No_Interne)
            : base(Table, new[] { Field1, Field2, Field3, Field4, Field5 }, No_Interne) { }
    }

    /// <summary>Mise à jour d'un champ d'un enregistrement par son numéro interne : UPDATE table SET champ WHERE no_table = numéro.</summary>
    public class InstUpdateNoInterne : InsUpdateMagic
    {
        public InstUpdateNoInterne(string Table, Field Field, string No_Interne) : base(Table, new[] { Field }, No_Interne) { }

        public InstUpdateNoInterne(string Table, Field[] Fields, string No_Interne) : base(Table, Fields, No_Interne) { }
    }

    /// <summary>
    /// Mise à jour des enregistrements qui vérifient une condition ({0}, {1}… : valeurs des champs de condition) :
    /// UPDATE table SET champs WHERE condition. MAJUpdate (vrai par défaut) marque, dans un réseau répliqué, une modification
    /// à propager comme telle ; faux pour les compteurs que chaque base recalcule ; sur la base locale il ne change pas le SQL.
    /// </summary>
    public class InsUpdateConditionMagic : InstructionIU
    {
        public readonly string Query;
        public readonly Field[] ConditionFields;
        public bool MAJUpdate = true;

        public InsUpdateConditionMagic(string Table, Field[] Fields, string Query, Field[] ConditionFields, bool Erreur) : base(Table, Fields)
        {
            this.Query = Query;
            this.ConditionFields = ConditionFields ?? new Field[0];
            this.Erreur = Erreur;
        }

        public InsUpdateConditionMagic(string Table, Field[] Fields, string Query, params Field[] ConditionFields) : base(Table, Fields)
        {
            this.Query = Query;
            this.ConditionFields = ConditionFields ?? new Field[0];
        }

        public override void Executer(Replicateur Replicateur)
        {
            if (Fields.Count == 0) return;
            Modifier(Replicateur, string.Format("UPDATE {0} SET {1} WHERE {2}", Table, Affectations(Replicateur, Fields), Condition(Replicateur, Query, ConditionFields)));
        }
    }

    /// <summary>
    /// Mise à jour des enregistrements qui vérifient une condition (comme InsUpdateConditionMagic) ; la condition est donnée avec
    /// ses champs ({0}, {1}…) ou déjà écrite. ForceUpdateMaster demande, dans un réseau répliqué, que la mise à jour soit faite
    /// aussi sur le serveur central ; sur la base locale elle ne change pas le SQL. Mise à jour en masse : ne toucher aucune ligne
    /// n'est pas une erreur (Erreur faux par défaut).
    /// </summary>
    public class InstructionUpdateWithCondition : InsUpdateConditionMagic
    {
        public bool ForceUpdateMaster;

        public InstructionUpdateWithCondition(string Table, Field[] Fields, string Query, params Field[] ConditionFields) : base(Table, Fields, Query, ConditionFields)
        {
            Erreur = false;
        }

        public InstructionUpdateWithCondition(string Table, Field[] Fields, string Query, bool Erreur) : base(Table, Fields, Query, new Field[0], Erreur) { }
    }

    /// <summary>Suppression d'un enregistrement par son numéro interne : DELETE FROM table WHERE no_table = numéro.</summary>
    public class InstructionDelete : Instruction
    {
        public readonly string No_Interne;

        public InstructionDelete(string Table, string No_Interne) : base(Table)
        {
            this.No_Interne = No_Interne;
        }

        public override void Executer(Replicateur Replicateur)
        {
            Modifier(Replicateur, string.Format("DELETE FROM {0} WHERE {1} = {2}", Table, NomNo_Interne, new Field(NomNo_Interne, No_Interne).ValeurSQL(Replicateur)));
        }
    }

    /// <summary>
    /// Suppression des enregistrements qui vérifient une condition ({0}, {1}… : valeurs des champs) : DELETE FROM table WHERE condition.
    /// Suppression en masse : ne toucher aucune ligne n'est pas une erreur (Erreur faux par défaut ; « supprimer toutes les en-têtes »
    /// d'une table vide réussit).
    /// </summary>
    public class InstructionDeleteWithCondition : Instruction
    {
        public readonly string Query;
        public readonly Field[] ConditionFields;

        public InstructionDeleteWithCondition(string Table, string Query, params Field[] ConditionFields) : base(Table)
        {
            this.Query = Query;
            this.ConditionFields = ConditionFields ?? new Field[0];
            Erreur = false;
        }

        public InstructionDeleteWithCondition(string Table, string Query, Field[] ConditionFields, bool Erreur) : this(Table, Query, ConditionFields)
        {
            this.Erreur = Erreur;
        }

        /// <summary>Suppression des enregistrements qui vérifient la condition écrite Query ; Erreur : ne toucher aucune ligne est une erreur.</summary>
        public InstructionDeleteWithCondition(string Table, string Query, bool Erreur) : this(Table, Query, new Field[0], Erreur) { }

        public override void Executer(Replicateur Replicateur)
        {
            Modifier(Replicateur, string.Format("DELETE FROM {0} WHERE {1}", Table, Condition(Replicateur, Query, ConditionFields)));
        }
    }

    /// <summary>Passe un enregistrement en quarantaine (ou l'en sort) : UPDATE table SET quarantaine = q WHERE no_table = numéro.</summary>
    public class InstructionQuarantaine : Instruction
    {
        public readonly string No_Interne;
        public readonly TypeQuarantaine Quarantaine;

        public InstructionQuarantaine(string Table, string No_Interne, TypeQuarantaine Quarantaine) : base(Table)
        {
            this.No_Interne = No_Interne;
            this.Quarantaine = Quarantaine;
        }

        public override void Executer(Replicateur Replicateur)
        {
            Modifier(Replicateur, string.Format("UPDATE {0} SET quarantaine = {1} WHERE {2} = {3}", Table, (int)Quarantaine, NomNo_Interne, new Field(NomNo_Interne, No_Interne).ValeurSQL(Replicateur)));
        }
    }

    /// <summary>
    /// Passe en quarantaine (ou en sort) les enregistrements qui vérifient une condition ({0}, {1}… : valeurs des champs) :
    /// UPDATE table SET quarantaine = q WHERE condition. Aucune ligne touchée n'est pas une erreur (Erreur faux par défaut).
    /// </summary>
    public class InstQuanrantaineWithCondition : Instruction
    {
        public readonly string Query;
        public readonly TypeQuarantaine Quarantaine;
        public readonly Field[] ConditionFields;

        public InstQuanrantaineWithCondition(string Table, string Query, TypeQuarantaine Quarantaine, params Field[] ConditionFields) : base(Table)
        {
            this.Query = Query;
            this.Quarantaine = Quarantaine;
            this.ConditionFields = ConditionFields ?? new Field[0];
            Erreur = false;
        }

        public override void Executer(Replicateur Replicateur)
        {
            Modifier(Replicateur, string.Format("UPDATE {0} SET quarantaine = {1} WHERE {2}", Table, (int)Quarantaine, Condition(Replicateur, Query, ConditionFields)));
        }
    }

    /// <summary>
    /// Passe un magasin en quarantaine (ou l'en sort) avec ses données propres : sa fiche, ses articles (le stock et les prix du
    /// magasin) et ses photos. Ses documents (mouvements, commandes, ventes, factures) restent tels quels.
    /// SQL : UPDATE magasin SET quarantaine = q WHERE no_magasin = n (en erreur si le magasin n'existe pas) ;
    /// UPDATE article SET quarantaine = q WHERE no_magasin = n ; UPDATE magasinphoto SET quarantaine = q WHERE no_magasin = n.
    /// </summary>
    public class MagasinQuarantaine : Instruction
    {
        public readonly string No_Magasin;
        public readonly TypeQuarantaine Quarantaine;

        public MagasinQuarantaine(string No_Magasin, TypeQuarantaine Quarantaine) : base("magasin")
        {
            this.No_Magasin = No_Magasin;
            this.Quarantaine = Quarantaine;
        }

        public override void Executer(Replicateur Replicateur)
        {
            string No = new Field("no_magasin", No_Magasin).ValeurSQL(Replicateur);
            Modifier(Replicateur, string.Format("UPDATE magasin SET quarantaine = {0} WHERE no_magasin = {1}", (int)Quarantaine, No));
            foreach (string Table in new[] { "article", "magasinphoto" })
                if (Replicateur.ColonneExiste(Table, "no_magasin") && Replicateur.ColonneExiste(Table, "quarantaine"))
                    Replicateur.NonQuery(string.Format("UPDATE {0} SET quarantaine = {1} WHERE no_magasin = {2}", Table, (int)Quarantaine, No));
        }
    }

    /// <summary>
    /// Suppression d'une liste d'enregistrements. Sans condition : DELETE FROM table WHERE no_table IN(numéros) ; avec une
    /// condition, {0} y est la liste des numéros et {1}, {2}… les valeurs des champs :
    /// DELETE FROM invnewcritmod WHERE no_invent = 123 AND no_critmod NOT IN('1','2').
    /// </summary>
    public class InstructionDeleteMasse : Instruction
    {
        public readonly List<string> No_Internes;
        public readonly string Query;
        public readonly Field[] ConditionFields;

        public InstructionDeleteMasse(string Table, List<string> No_Internes) : base(Table)
        {
            this.No_Internes = new List<string>(No_Internes);
        }

        public InstructionDeleteMasse(string Table, List<string> No_Internes, string Query, Field[] ConditionFields) : this(Table, No_Internes)
        {
            this.Query = Query;
            this.ConditionFields = ConditionFields ?? new Field[0];
            Erreur = false;
        }

        public override void Executer(Replicateur Replicateur)
        {
            string Liste = string.Join(",", No_Internes.Select(n => new Field(NomNo_Interne, n).ValeurSQL(Replicateur)));
            if (Query == null)
            {
                if (No_Internes.Count == 0) return;
                Modifier(Replicateur, string.Format("DELETE FROM {0} WHERE {1} IN({2})", Table, NomNo_Interne, Liste));
                return;
            }
            List<object> Valeurs = new List<object> { No_Internes.Count == 0 ? "SELECT NULL::bigint WHERE FALSE" : Liste };
            Valeurs.AddRange(ConditionFields.Select(f => (object)f.ValeurSQL(Replicateur)));
            Modifier(Replicateur, string.Format("DELETE FROM {0} WHERE {1}", Table, string.Format(Query, Valeurs.ToArray())));
        }
    }

    /// <summary>Une requête SQL écrite telle quelle, exécutée dans la transaction (aucune ligne touchée n'est pas une erreur).</summary>
    public class InstSQL : Instruction
    {
        public readonly string Sql;

        public InstSQL(string Sql) : base("")
        {
            this.Sql = Sql;
            Erreur = false;
        }

        public override void Executer(Replicateur Replicateur)
        {
            Replicateur.NonQuery(Sql);
        }
    }

    /// <summary>
    /// Correspondance d'un numéro interne remplacé (fusion) : l'ancien numéro vno_interne de la table nomtable vaut désormais
    /// rno_interne. SQL : UPDATE mappage SET rno_interne = nouveau WHERE nomtable = t AND rno_interne = ancien (les anciennes
    /// correspondances vers le numéro remplacé suivent) ; INSERT INTO mappage (nomtable, vno_interne, rno_interne) VALUES (…)
    /// ON CONFLICT (nomtable, vno_interne) DO UPDATE SET rno_interne = EXCLUDED.rno_interne.
    /// </summary>
    public class InstMappage : Instruction
    {
        public readonly Field Vno_Interne;
        public readonly Field Rno_Interne;
        public readonly Field NomTable;

        public InstMappage(Field Vno_Interne, Field Rno_Interne, Field NomTable) : base("mappage")
        {
            this.Vno_Interne = Vno_Interne;
            this.Rno_Interne = Rno_Interne;
            this.NomTable = NomTable;
        }

        public override void Executer(Replicateur Replicateur)
        {
            string Ancien = Vno_Interne.ValeurSQL(Replicateur), Nouveau = Rno_Interne.ValeurSQL(Replicateur), Nom = NomTable.ValeurSQL(Replicateur);
            Replicateur.NonQuery(string.Format("UPDATE mappage SET rno_interne = {0} WHERE nomtable = {1} AND rno_interne = {2}", Nouveau, Nom, Ancien));
            Replicateur.NonQuery(string.Format("INSERT INTO mappage ({3}, {4}, {5}) VALUES ({0}, {1}, {2}) ON CONFLICT (nomtable, vno_interne) DO UPDATE SET rno_interne = EXCLUDED.rno_interne",
                Nom, Ancien, Nouveau, NomTable.Name, Vno_Interne.Name, Rno_Interne.Name));
        }
    }

    /// <summary>
    /// Recalcule le prix d'achat moyen pondéré (pamp) des articles d'une variante dans un magasin (de toutes ses tailles, ou d'une
    /// taille) quand qte unités y entrent au prix pa (qte négative : elles en sortent) : pamp = (s × pamp + qte × pa) / (s + qte), où s
    /// est le stock des articles (négatif compté 0) avant que la quantité y soit portée. Pour toute la variante, s et s × pamp sont
    /// les sommes sur ses tailles et toutes prennent le même pamp. Le pamp ne change pas si s + qte ≤ 0 ; le stock n'est pas touché.
    /// SQL : UPDATE article SET pamp = (t.valeur + qte * pa) / (t.stock + qte) FROM (SELECT SUM(GREATEST(stock, 0)) AS stock,
    /// SUM(GREATEST(stock, 0) * pamp) AS valeur FROM article WHERE no_critmod = c AND no_magasin = m [AND no_libtaille = l]) AS t
    /// WHERE article.no_critmod = c AND article.no_magasin = m [AND article.no_libtaille = l] AND t.stock + qte > 0.
    /// </summary>
    public class InstMajPAMP : Instruction
    {
        public readonly string No_CritMod;
        public readonly string No_Magasin;
        public readonly string No_LibTaille;
        public readonly decimal PA;
        public readonly int Qte;

        public InstMajPAMP(string No_CritMod, string No_Magasin, decimal PA, int Qte) : this(No_CritMod, No_Magasin, null, PA, Qte) { }

        public InstMajPAMP(string No_CritMod, string No_Magasin, string No_LibTaille, decimal PA, int Qte) : base("article")
        {
            this.No_CritMod = No_CritMod;
            this.No_Magasin = No_Magasin;
            this.No_LibTaille = No_LibTaille;
            this.PA = PA;
            this.Qte = Qte;
            Erreur = false;
        }

        public override void Executer(Replicateur Replicateur)
        {
            if (Qte == 0) return;
            string Cond = "no_critmod = " + new Field("no_critmod", No_CritMod).ValeurSQL(Replicateur) + " AND no_magasin = " + new Field("no_magasin", No_Magasin).ValeurSQL(Replicateur);
            if (!string.IsNullOrEmpty(No_LibTaille)) Cond += " AND no_libtaille = " + new Field("no_libtaille", No_LibTaille).ValeurSQL(Replicateur);
            string Q = Qte.ToString(CultureInfo.InvariantCulture), P = StringSQL.FormatSQLDecimal(PA);
            Modifier(Replicateur, string.Format("UPDATE article SET pamp = (t.valeur + {0} * {1}) / (t.stock + {0}) " +
                "FROM (SELECT SUM(GREATEST(stock, 0)) AS stock, SUM(GREATEST(stock, 0) * pamp) AS valeur FROM article WHERE {2}) AS t " +
                "WHERE {3} AND t.stock + {0} > 0", Q, P, Cond, "article." + Cond.Replace(" AND ", " AND article.")));
        }
    }

    /// <summary>
    /// Crée l'article (sans prix : ceux de la table par défaut) d'une variante, d'une taille et d'un magasin qui n'en a pas, et donne
    /// son numéro au champ magique no_article ajouté à Fields (l'article existant s'il y en a déjà un).
    /// SQL : SELECT no_article FROM article WHERE no_critmod = c AND no_magasin = m AND no_libtaille = l LIMIT 1 ; s'il n'y en a pas,
    /// INSERT INTO article (no_critmod, no_magasin, no_libtaille, no_article) VALUES (c, m, l, (nextval('no_interne') &lt;&lt; 14) | NUR) RETURNING no_article.
    /// </summary>
    public class InstArticleSansPrix : InsInsertMagic
    {
        public InstArticleSansPrix(string No_CritMod, string No_Magasin, string No_LibTaille)
            : base("article", new Fields { new Field("no_critmod", No_CritMod), new Field("no_magasin", No_Magasin), new Field("no_libtaille", No_LibTaille) }) { }

        public override void Executer(Replicateur Replicateur)
        {
            string Where = string.Join(" AND ", new[] { "no_critmod", "no_magasin", "no_libtaille" }.Select(c => c + " = " + Fields.ReturnObject(c).ValeurSQL(Replicateur)));
            object Existant = Replicateur.Scalar("SELECT no_article FROM article WHERE " + Where + " LIMIT 1");
            if (Existant != null)
            {
                MagicField No = Fields.ReturnObject("no_article") as MagicField;
                Replicateur.SetMagic(No != null ? No.MagicID : MagicNumber.Magic, Existant, Table, "no_article");
                return;
            }
            base.Executer(Replicateur);
        }
    }
}
