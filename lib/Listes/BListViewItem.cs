using System;
using System.Collections;
using System.Globalization;

namespace Listes
{
    /// <summary>
    /// Une case d'une ligne de liste : la donnée de la colonne (une valeur, ou un tableau quand la colonne lit plusieurs
    /// champs : la procédure d'affichage de la colonne reçoit ce tableau), et son apparence (index dans BListView.StyleCase).
    /// </summary>
    public class BListViewModule
    {
        /// <summary>La donnée de la case (une valeur, ou object[] des valeurs lues pour la colonne).</summary>
        public object donnee;

        /// <summary>L'index du style de la case dans BListView.StyleCase ; -1 : aucun.</summary>
        public int Apparence = -1;

        public BListViewModule() { }

        public BListViewModule(object[] Donnees) { donnee = Donnees; }

        public BListViewModule(string Donnee) { donnee = Donnee; }

        /// <summary>La donnée de la case (le même objet que donnee : un tableau modifié en place change la case).</summary>
        public object Donnees
        {
            get { return donnee; }
            set { donnee = value; }
        }

        /// <summary>La première valeur de la case (la valeur elle-même, ou le premier élément de son tableau).</summary>
        public object Valeur
        {
            get
            {
                object[] t = donnee as object[];
                if (t != null) return t.Length > 0 ? t[0] : null;
                return donnee;
            }
        }

        /// <summary>La première valeur en décimal (0 si vide) ; l'affecter remplace la première valeur.</summary>
        public decimal Decimal
        {
            get { return EnDecimal(Valeur); }
            set { Remplace(value); }
        }

        /// <summary>La première valeur en entier long (0 si vide) ; l'affecter remplace la première valeur.</summary>
        public long Int64
        {
            get { return (long)Math.Round(EnDecimal(Valeur), MidpointRounding.AwayFromZero); }
            set { Remplace(value); }
        }

        void Remplace(object v)
        {
            object[] t = donnee as object[];
            if (t != null && t.Length > 0) t[0] = v;
            else donnee = v;
        }

        internal static decimal EnDecimal(object v)
        {
            if (v == null || v is DBNull) return 0m;
            if (v is string)
            {
                decimal d;
                string s = ((string)v).Trim();
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out d)) return d;
                if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return d;
                return 0m;
            }
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
            catch (InvalidCastException) { return 0m; }
            catch (FormatException) { return 0m; }
        }

        internal static bool EstNombre(object v)
        {
            return v is decimal || v is double || v is float || v is int || v is long || v is short || v is byte || v is uint || v is ulong;
        }

        internal BListViewModule Copie()
        {
            BListViewModule m = new BListViewModule();
            object[] t = donnee as object[];
            m.donnee = t != null ? (object[])t.Clone() : donnee;
            m.Apparence = Apparence;
            return m;
        }
    }

    /// <summary>
    /// Une ligne de liste : une case par colonne (data[colonne.Index]), puis, pour les listes liées à des données, la
    /// référence de la ligne (data[Columns.Count]) et les données personnalisées (data[Columns.Count + 1 + n]).
    /// </summary>
    public class BListViewItem
    {
        public BListViewModule[] data;

        /// <summary>Niveau de la ligne dans l'arbre, à partir de 1 (1 : ligne d'une liste sans arbre, ou nœud racine).</summary>
        public int NiveauAbs = 1;

        /// <summary>Vrai pour un nœud de regroupement de l'arbre (il n'a ni référence ni données personnalisées).</summary>
        public bool Noeud;

        /// <summary>Nœud replié : ses lignes filles ne sont pas montrées.</summary>
        public bool Replie;

        /// <summary>Une ligne de cases ; une case nulle devient une case vide.</summary>
        public BListViewItem(params BListViewModule[] Modules)
        {
            data = Modules ?? new BListViewModule[0];
            for (int i = 0; i < data.Length; i++)
                if (data[i] == null) data[i] = new BListViewModule();
        }

        /// <summary>Une ligne de Nb cases vides.</summary>
        public BListViewItem(int Nb)
            : this(new BListViewModule[Nb])
        {
        }

        /// <summary>La case Index, créée (vide) si la ligne est plus courte.</summary>
        public BListViewModule Case(int Index)
        {
            if (Index < 0) return null;
            if (Index >= data.Length)
            {
                BListViewModule[] t = new BListViewModule[Index + 1];
                Array.Copy(data, t, data.Length);
                for (int i = data.Length; i < t.Length; i++) t[i] = new BListViewModule();
                data = t;
            }
            return data[Index];
        }

        /// <summary>La donnée de la case Index, ou null si la ligne n'a pas cette case.</summary>
        public object Donnee(int Index)
        {
            if (Index < 0 || Index >= data.Length || data[Index] == null) return null;
            return data[Index].donnee;
        }
    }

    /// <summary>Les lignes d'une liste, dans l'ordre de l'affichage.</summary>
    public class BListViewItemCollection : ArrayList
    {
        public new BListViewItem this[int index]
        {
            get { return (BListViewItem)base[index]; }
            set { base[index] = value; }
        }
    }
}
