using System;
using System.Collections.Generic;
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

        protected Instruction(string Table)
        {
            this.Table = Table.Trim();
        }

        protected string NomNo_Interne { get { return "no_" + Table; } }

        public abstract void Executer(Replicateur Replicateur);

        /// <summary>Exécute une mise à jour ou une suppression, en erreur si elle ne touche aucune ligne et que Erreur est vrai.</summary>
        protected void Modifier(Replicateur Replicateur, string Sql)
        {
            if (Replicateur.NonQuery(Sql) == 0 && Erreur)
                throw new logger.UEG_Exception((int)ErrorReplicationIdMessageCustom.Remonterr, LoadPack.StringFormat("Aucune ligne de {0} n'a été modifiée : {1}", Table, Sql));
        }

        /// <summary>La condition où {0}, {1}… sont les valeurs des champs donnés.</summary>
        protected static string Condition(Replicateur Replicateur, string Condition, IEnumerable<Field> Fields)
        {
            return string.Format(Condition, Fields.Select(f => (object)f.ValeurSQL(Replicateur)).ToArray());
        }

        /// <summary>« champ = valeur, … » des champs (le dernier d'un même nom l'emporte).</summary>
        protected static string Affectations(Replicateur Replicateur, IEnumerable<Field> Fields)
        {
            Dictionary<string, string> Valeurs = new Dictionary<string, string>();
            foreach (Field F in Fields) Valeurs[F.Name] = F.ValeurSQL(Replicateur);
            return string.Join(", ", Valeurs.Select(kv => kv.Key + " = " + kv.Value));
        }
    }

    public class Instructions : List<Instruction>
    {
        public void Add(params Instruction[] Instructions)
        {
            AddRange(Instructions);
        }
    }

    /// <summary>Insertion ou mise à jour d'un enregistrement avec ses champs.</summary>
    public abstract class InstructionIU : Instruction
    {
        public readonly Fields Fields;

        protected InstructionIU(string Table, IEnumerable<Field> Fields) : base(Table)
        {
            this.Fields = Fields as Fields ?? new Fields(Fields);
        }
    }

    /// <summary>
    /// Insertion. Le numéro interne (champ magique no_&lt;table&gt; sans valeur) et les calculs automatiques sont donnés
    /// par le réplicateur et reviennent dans les NoReturns.
    /// </summary>
    public class InsInsertMagic : InstructionIU
    {
        public readonly AutoCalCul[] AutoCalCuls;

        public InsInsertMagic(string Table, Fields Fields) : this(Table, Fields, new AutoCalCul[0]) { }

        public InsInsertMagic(string Table, Fields Fields, AutoCalCul[] AutoCalCuls) : base(Table, Fields)
        {
            this.AutoCalCuls = AutoCalCuls ?? new AutoCalCul[0];
        }

        protected InsInsertMagic(string Table, IEnumerable<Field> Fields) : base(Table, Fields)
        {
            AutoCalCuls = new AutoCalCul[0];
        }

        public override void Executer(Replicateur Replicateur)
        {
            Dictionary<string, string> Valeurs = new Dictionary<string, string>();
            List<string> Retours = new List<string>();
            List<long> Magics = new List<long>();
            foreach (Field F in Fields)
            {
                MagicField M = F as MagicField;
                AutoCalCul Auto = M == null ? null : Array.Find(AutoCalCuls, a => a.IdAuto == M.MagicID);
                if (Auto != null)
                {
                    Valeurs[F.Name] = string.IsNullOrEmpty(Auto.ForceValeur) ? Auto.ExpressionSQL(Replicateur, Table, Fields) : "'" + StringSQL.AddSlash(Auto.ForceValeur) + "'";
                    Retours.Add(F.Name); Magics.Add(Auto.IdAuto);
                }
                else if (M != null && F.Name == NomNo_Interne && !Replicateur.IsMagicConnu(M.MagicID))
                {
                    Valeurs[F.Name] = string.IsNullOrEmpty(M.Value) ? Replicateur.ExpressionNo_Interne : M.ValeurSQL(Replicateur);
                    Retours.Add(F.Name); Magics.Add(M.MagicID);
                }
                else Valeurs[F.Name] = F.ValeurSQL(Replicateur);
            }
            string Sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", Table, string.Join(", ", Valeurs.Keys), string.Join(", ", Valeurs.Values));
            if (Retours.Count == 0)
            {
                Replicateur.NonQuery(Sql);
                return;
            }
            Replicateur.Lire(Sql + " RETURNING " + string.Join(", ", Retours), Ligne =>
            {
                for (int i = 0; i < Retours.Count; i++) Replicateur.SetMagic(Magics[i], Ligne.GetValue(i), Table, Retours[i]);
            });
        }
    }

    /// <summary>
    /// Insertion, ou mise à jour de l'enregistrement qui a déjà les mêmes valeurs dans les champs des contraintes UNIQUE
    /// de la table (TClassChampStruct.UseCleUnique) ; son numéro interne revient alors pour le champ magique.
    /// </summary>
    public class InstInsertToUpdateMagic : InsInsertMagic
    {
        public InstInsertToUpdateMagic(string Table, IEnumerable<Field> Fields) : base(Table, Fields) { }

        public override void Executer(Replicateur Replicateur)
        {
            Dictionary<string, TClassChampStruct> Structure = ListeTable.TableRefGeneral == null ? new Dictionary<string, TClassChampStruct>() : ListeTable.TableRefGeneral.CloneChamp(Table);
            List<Field> Cles = Fields.Where(f => Structure.ContainsKey(f.Name) && Structure[f.Name].UseCleUnique).ToList();
            if (Cles.Count > 0)
            {
                string Where = string.Join(" AND ", Cles.Select(f => f.Name + " = " + f.ValeurSQL(Replicateur)));
                bool AvecNo = Structure.ContainsKey(NomNo_Interne);
                object Existant = Replicateur.Scalar(string.Format("SELECT {0} FROM {1} WHERE {2} LIMIT 1", AvecNo ? NomNo_Interne : "1", Table, Where));
                if (Existant != null)
                {
                    MagicField No = Fields.ReturnObject(NomNo_Interne) as MagicField;
                    List<Field> Valeurs = Fields.Where(f => f.Name != NomNo_Interne).ToList();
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
        public InstInsertLienMagic(string Table, Field[] Fields, bool Erreur) : base(Table, Fields)
        {
            this.Erreur = Erreur;
        }
    }

    /// <summary>Mise à jour d'un enregistrement désigné par son numéro interne, ou par le numéro magique qui l'a créé.</summary>
    public class InsUpdateMagic : InstructionIU
    {
        public readonly MagicNumber MagicNumber;
        public readonly string No_Interne;

        public InsUpdateMagic(string Table, Fields Fields, MagicNumber MagicNumber) : base(Table, Fields)
        {
            this.MagicNumber = MagicNumber;
        }

        public InsUpdateMagic(string Table, Fields Fields, string No_Interne) : base(Table, Fields)
        {
            this.No_Interne = No_Interne;
        }

        public override void Executer(Replicateur Replicateur)
        {
            string No = MagicNumber != null ? Replicateur.ValeurMagic(MagicNumber.Magic, "", NomNo_Interne) : new Field(NomNo_Interne, No_Interne).ValeurSQL(Replicateur);
            Modifier(Replicateur, string.Format("UPDATE {0} SET {1} WHERE {2} = {3}", Table, Affectations(Replicateur, Fields), NomNo_Interne, No));
        }
    }

    /// <summary>Mise à jour des enregistrements qui vérifient une condition ({0}, {1}… : valeurs des champs de condition).</summary>
    public class InsUpdateConditionMagic : InstructionIU
    {
        public readonly string Query;
        public readonly Field[] ConditionFields;

        public InsUpdateConditionMagic(string Table, Field[] Fields, string Query, Field[] ConditionFields, bool Erreur) : base(Table, Fields)
        {
            this.Query = Query;
            this.ConditionFields = ConditionFields;
            this.Erreur = Erreur;
        }

        public override void Executer(Replicateur Replicateur)
        {
            Modifier(Replicateur, string.Format("UPDATE {0} SET {1} WHERE {2}", Table, Affectations(Replicateur, Fields), Condition(Replicateur, Query, ConditionFields)));
        }
    }

    /// <summary>Suppression d'un enregistrement par son numéro interne.</summary>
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

    /// <summary>Suppression des enregistrements qui vérifient une condition ({0}, {1}… : valeurs des champs).</summary>
    public class InstructionDeleteWithCondition : Instruction
    {
        public readonly string Query;
        public readonly Field[] ConditionFields;

        public InstructionDeleteWithCondition(string Table, string Query, params Field[] ConditionFields) : base(Table)
        {
            this.Query = Query;
            this.ConditionFields = ConditionFields;
        }

        public InstructionDeleteWithCondition(string Table, string Query, Field[] ConditionFields, bool Erreur) : this(Table, Query, ConditionFields)
        {
            this.Erreur = Erreur;
        }

        public override void Executer(Replicateur Replicateur)
        {
            Modifier(Replicateur, string.Format("DELETE FROM {0} WHERE {1}", Table, Condition(Replicateur, Query, ConditionFields)));
        }
    }

    /// <summary>Passe un enregistrement en quarantaine (ou l'en sort) : colonne quarantaine.</summary>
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

    /// <summary>Suppression d'une liste d'enregistrements par leurs numéros internes.</summary>
    public class InstructionDeleteMasse : Instruction
    {
        public readonly List<string> No_Internes;

        public InstructionDeleteMasse(string Table, List<string> No_Internes) : base(Table)
        {
            this.No_Internes = new List<string>(No_Internes);
        }

        public override void Executer(Replicateur Replicateur)
        {
            if (No_Internes.Count == 0) return;
            Modifier(Replicateur, string.Format("DELETE FROM {0} WHERE {1} IN({2})", Table, NomNo_Interne, string.Join(",", No_Internes.Select(n => new Field(NomNo_Interne, n).ValeurSQL(Replicateur)))));
        }
    }
}
