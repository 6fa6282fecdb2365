using System;
using System.Collections.Generic;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    /// <summary>
    /// Un enregistrement écrit par instructions de réplication, sans objet métier : ses champs sont des propriétés, son numéro
    /// interne revient du réplicateur (SetNoInterne). Tant qu'il n'a pas de numéro, ses enregistrements fils le désignent par le
    /// numéro magique de son insertion (le même envoi peut insérer l'en-tête et ses lignes).
    /// </summary>
    public abstract partial class ClassWrite
    {
        internal readonly string Table;
        internal readonly MagicNumber Magic = MagicNumber.CreateMagic();
        /// <summary>L'enregistrement est déjà écrit (par un envoi précédent) : seuls ses nouveaux fils le seront.</summary>
        internal bool Ecrit;

        protected ClassWrite(string Table)
        {
            this.Table = Table;
            No_Interne = "";
        }

        /// <summary>Le numéro interne de l'enregistrement en base, "" tant qu'il n'en a pas.</summary>
        public string No_Interne { get; private set; }

        /// <summary>Vrai si l'enregistrement existe en base (il a son numéro interne).</summary>
        public bool ReadOk()
        {
            return !string.IsNullOrEmpty(No_Interne);
        }

        public void SetNoInterne(string No_Interne)
        {
            this.No_Interne = No_Interne ?? "";
        }

        /// <summary>Le champ no_&lt;table&gt; qui désigne l'enregistrement : son numéro, ou le numéro magique de son insertion.</summary>
        internal Field ChampNo()
        {
            return ReadOk() ? (Field)new Field("no_" + Table, No_Interne) : new MagicField("no_" + Table, "", Magic);
        }

        /// <summary>Un champ de numéro interne : NULL s'il est vide.</summary>
        internal static Field ChampNo(string Nom, string Valeur)
        {
            return new Field(Nom, string.IsNullOrEmpty(Valeur) ? Field.Nil : Valeur);
        }

        /// <summary>Ajoute aux instructions l'écriture de ce qui n'est pas encore écrit (l'enregistrement, puis ses fils).</summary>
        internal abstract void Ecrire(Instructions Instructions, EcritureContexte Contexte);

        /// <summary>Marque l'enregistrement et ses fils comme écrits (ForceNew).</summary>
        internal virtual void Figer()
        {
            Ecrit = true;
        }
    }

    /// <summary>Ce que partagent les enregistrements écrits ensemble par un même InstructionWrite.</summary>
    internal class EcritureContexte
    {
        /// <summary>Le numéro multi commun des en-têtes, par table et champ.</summary>
        public readonly Dictionary<string, AutoMulti> Multis = new Dictionary<string, AutoMulti>();

        public AutoMulti Multi(string Table, string Champ)
        {
            AutoMulti Auto;
            if (!Multis.TryGetValue(Table + "." + Champ, out Auto)) Multis.Add(Table + "." + Champ, Auto = new AutoMulti(Champ));
            return Auto;
        }
    }

    /// <summary>
    /// Une liste d'enregistrements écrits ensemble. InstructionWrite donne les instructions qui écrivent ce qui n'est pas encore
    /// écrit : les en-têtes sans numéro (insérés avec un même numéro multi), puis les lignes et détails ajoutés depuis le dernier
    /// ForceNew. ForceNew marque l'état présent comme écrit, une fois les numéros revenus (SetNoInterne) : les InstructionWrite
    /// suivants n'écrivent que ce qui est ajouté ensuite.
    /// </summary>
    public class TClassWrites<T> : List<T> where T : ClassWrite
    {
        public Instructions InstructionWrite()
        {
            Instructions Instructions = new Instructions();
            EcritureContexte Contexte = new EcritureContexte();
            foreach (T Item in this) Item.Ecrire(Instructions, Contexte);
            return Instructions;
        }

        public void ForceNew()
        {
            foreach (T Item in this) Item.Figer();
        }
    }
}
