using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;
using Listes;
using LoadResources;
using logger;
using RepGestionSQL;
using TemplateObjet;

namespace Browse
{
    /// <summary>Procédure appelée pour chaque ligne construite (feuilles et nœuds de l'arbre) : icônes, cases calculées.</summary>
    public delegate void PGT(Browse Browse, BListViewItem Ligne);

    /// <summary>Les libellés des groupes (de la racine vers la ligne) sous lesquels une ligne se range dans l'arbre.</summary>
    public delegate string[] TTreeFormat(BListViewItem Ligne);

    /// <summary>Après la lecture : l'écran complète les lignes (IndexDeSelection : la ligne à sélectionner ensuite).</summary>
    public delegate void PAppelTraitement(Traitment Source, ProgressStats Stats, ref BListViewItem IndexDeSelection, BListViewItemCollection Items);

    /// <summary>
    /// La liste liée à la base : sa requête est construite à chaque génération avec les champs des colonnes
    /// (BrowseColumnHeader.ChampSQL, un ou plusieurs champs par colonne), le champ de référence des lignes
    /// (SqlChampDeReference), les données personnalisées (SqlAddColSelect), les tables (SqlAddTable), la condition
    /// (SqlAddWhere), le regroupement (ActiveGroupeBy) et l'ordre (SqlAddOrder, sinon la colonne triée). La lecture passe
    /// par les connexions de SGBDM, en tâche de fond pour GeneListe. Les lignes peuvent se ranger en arbre (TreeFormat) :
    /// des nœuds de groupe portent alors la somme de leurs lignes pour les colonnes AutoGt.
    /// </summary>
    public class Browse : ListeAvecBouton
    {
        int _VersionLecture;

        /// <summary>Les tables lues (la clause FROM).</summary>
        public string SqlAddTable { get; set; } = "";
        /// <summary>La condition des lignes (la clause WHERE).</summary>
        public string SqlAddWhere { get; set; } = "";
        /// <summary>Les données personnalisées lues après la référence de chaque ligne (GetCustomData).</summary>
        public string SqlAddColSelect { get; set; } = "";
        /// <summary>L'ordre des lignes ; vide : la colonne dont l'en-tête montre le tri.</summary>
        public string SqlAddOrder { get; set; } = "";
        /// <summary>Le champ qui fait la référence des lignes (ChampDeReference, gardée en texte).</summary>
        public string SqlChampDeReference { get; set; } = "";
        /// <summary>Une condition de liaison ajoutée à SqlAddWhere.</summary>
        public string SQLLien { get; set; } = "";
        /// <summary>Regroupe les lignes sur les champs qui ne sont pas des agrégats (GROUP BY).</summary>
        public bool ActiveGroupeBy { get; set; }
        /// <summary>Lignes distinctes (SELECT DISTINCT).</summary>
        public bool Distinct { get; set; }
        /// <summary>Si plus grand que 0 : join_collapse_limit de PostgreSQL pendant la lecture.</summary>
        public int Join_collapse_limit { get; set; }
        /// <summary>Identifiant de la liste (sauvegarde de sa disposition).</summary>
        public string GuidBrowse { get; set; } = "";
        /// <summary>Les en-têtes sont traduits (LoadPack.Translate).</summary>
        public bool SupportLocalization { get; set; }
        /// <summary>Bouton du lien vers les fiches liées.</summary>
        public Button BLien { get; set; }
        /// <summary>Les fiches liées à la liste.</summary>
        public object LinkedTabForms { get; set; }

        /// <summary>Procédure appelée pour chaque ligne construite.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public PGT procGT { get; set; }

        /// <summary>Le rangement des lignes en arbre ; null : pas d'arbre.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public TTreeFormat TreeFormat { get; set; }

        /// <summary>Après la lecture, dans la tâche de fond : l'écran complète les lignes.</summary>
        public event PAppelTraitement AppelTraitement;

        /// <summary>La requête de la dernière génération.</summary>
        [Browsable(false)]
        public string DerniereRequete { get; private set; }

        #region Requête

        /// <summary>Ce qu'il faut savoir pour lire les lignes d'une requête.</summary>
        internal class Plan
        {
            public string Requete;
            public int[] NbChamps;
            public int NbCustom;
            public int NbColonnes;
        }

        /// <summary>Les champs d'une liste SQL séparée par des virgules (hors parenthèses et chaînes).</summary>
        public static List<string> DecouperChamps(string Liste)
        {
            return SqlTexte.Decouper(Liste);
        }

        /// <summary>La requête de la liste, telle qu'elle est construite maintenant.</summary>
        public string RequeteSQL()
        {
            return Planifier().Requete;
        }

        internal Plan Planifier()
        {
            Plan plan = new Plan();
            plan.NbColonnes = Columns.Count;
            plan.NbChamps = new int[Columns.Count];
            List<string> select = new List<string>();
            List<int> premierChamp = new List<int>();
            for (int c = 0; c < Columns.Count; c++)
            {
                BrowseColumnHeader bc = Columns[c] as BrowseColumnHeader;
                List<string> champs = bc == null ? new List<string>() : SqlTexte.Decouper(bc.ChampSQL);
                if (champs.Count == 0) champs.Add("NULL");
                premierChamp.Add(select.Count + 1);
                plan.NbChamps[c] = champs.Count;
                select.AddRange(champs);
            }
            select.Add(string.IsNullOrEmpty(SqlChampDeReference) ? "NULL" : SqlChampDeReference);
            List<string> custom = SqlTexte.Decouper(SqlAddColSelect);
            plan.NbCustom = custom.Count;
            select.AddRange(custom);

            StringBuilder sb = new StringBuilder("SELECT ");
            if (Distinct) sb.Append("DISTINCT ");
            sb.Append(string.Join(", ", select.ToArray()));
            if (!string.IsNullOrEmpty(SqlAddTable)) sb.Append(" FROM ").Append(SqlAddTable);
            List<string> conditions = new List<string>();
            if (!string.IsNullOrEmpty(SqlAddWhere) && SqlAddWhere.Trim().Length > 0) conditions.Add("(" + SqlAddWhere + ")");
            if (!string.IsNullOrEmpty(SQLLien) && SQLLien.Trim().Length > 0) conditions.Add("(" + SQLLien + ")");
            if (conditions.Count > 0) sb.Append(" WHERE ").Append(string.Join(" AND ", conditions.ToArray()));
            if (ActiveGroupeBy)
            {
                List<string> groupes = new List<string>();
                for (int i = 0; i < select.Count; i++)
                    if (!SqlTexte.EstAgregat(select[i]) && !SqlTexte.EstConstante(select[i])) groupes.Add((i + 1).ToString(CultureInfo.InvariantCulture));
                if (groupes.Count > 0 && groupes.Count < select.Count) sb.Append(" GROUP BY ").Append(string.Join(", ", groupes.ToArray()));
            }
            string ordre = SqlAddOrder;
            if (string.IsNullOrEmpty(ordre) || ordre.Trim().Length == 0)
            {
                ordre = "";
                for (int c = 0; c < Columns.Count; c++)
                {
                    int image = Columns[c].ImageIndex;
                    if ((image == 0 || image == 1) && Columns[c] is BrowseColumnHeader && !string.IsNullOrEmpty(((BrowseColumnHeader)Columns[c]).ChampSQL))
                    {
                        ordre = premierChamp[c].ToString(CultureInfo.InvariantCulture) + (image == 1 ? " DESC" : "");
                        break;
                    }
                }
            }
            if (ordre.Length > 0) sb.Append(" ORDER BY ").Append(ordre);
            plan.Requete = sb.ToString();
            return plan;
        }

        #endregion

        #region Génération

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (SupportLocalization)
                foreach (BColumnHeader c in Columns) c.Text = LoadPack.Translate(c.Text);
        }

        protected override bool PeutSeGenerer
        {
            get { return SGBDM.ListeConnexions != null && !string.IsNullOrEmpty(SqlAddTable); }
        }

        /// <summary>Lit la liste en tâche de fond (la fenêtre reste dessinée ; une fenêtre d'avancement si c'est long).</summary>
        public override void GeneListe()
        {
            Form fenetre = FindForm();
            if (!IsHandleCreated || fenetre == null || !Application.MessageLoop)
            {
                GeneListeNonThread();
                return;
            }
            Genere = true;
            object reference = DebutGeneration();
            int version = ++_VersionLecture;
            Plan plan = Planifier();
            BListViewItemCollection lignes = null;
            BListViewItem aSelectionner = null;
            Traitment t = new Traitment(LoadPack.Translate("Lecture de la liste"));
            t.TraitmentProc += (source, stats) => lignes = Lire(source, plan, reference, out aSelectionner);
            t.TraitmentComplete += (Traitment source, Exception erreur, ref bool traitee) =>
            {
                if (version != _VersionLecture || IsDisposed) { traitee = true; return; }
                if (erreur != null) lignes = new BListViewItemCollection();
                FinGeneration(lignes, aSelectionner != null ? ReferenceDe(aSelectionner) : reference);
            };
            t.BeginExecute(fenetre);
        }

        /// <summary>Lit la liste tout de suite, dans ce fil.</summary>
        public override void GeneListeNonThread()
        {
            Genere = true;
            object reference = DebutGeneration();
            ++_VersionLecture;
            Plan plan = Planifier();
            BListViewItem aSelectionner;
            BListViewItemCollection lignes;
            try
            {
                lignes = Lire(new Traitment(), plan, reference, out aSelectionner);
            }
            catch
            {
                FinGeneration(new BListViewItemCollection(), null);
                throw;
            }
            FinGeneration(lignes, aSelectionner != null ? ReferenceDe(aSelectionner) : reference);
        }

        object ReferenceDe(BListViewItem item)
        {
            return item.Donnee(Columns.Count);
        }

        /// <summary>Lit les lignes de la requête, les range en arbre, appelle procGT et AppelTraitement.</summary>
        internal BListViewItemCollection Lire(Traitment Source, Plan plan, object Reference, out BListViewItem ASelectionner)
        {
            if (SGBDM.ListeConnexions == null) throw new InvalidOperationException(LoadPack.Translate("La base n'est pas ouverte."));
            DerniereRequete = plan.Requete;
            List<BListViewItem> feuilles = new List<BListViewItem>();
            SQLDirectReader lecteur = new SQLDirectReader(SGBDM.ListeConnexions, plan.Requete);
            if (Join_collapse_limit > 0)
            {
                int limite = Join_collapse_limit;
                lecteur.BeforeSQLExecute += (r, a) => Executer(r, "SET join_collapse_limit = " + limite.ToString(CultureInfo.InvariantCulture));
            }
            lecteur.DatasTraitment += (r, resultat) =>
            {
                if (resultat.DataReader == null) return;
                int nb = resultat.DataReader.FieldCount;
                object[] valeurs = new object[nb];
                while (resultat.DataReader.Read())
                {
                    r.CancelCheck();
                    resultat.DataReader.GetValues(valeurs);
                    feuilles.Add(Ligne(plan, valeurs));
                }
                if (Join_collapse_limit > 0)
                {
                    // La connexion n'exécute une autre commande qu'une fois le lecteur fermé.
                    resultat.DataReader.Close();
                    Executer(r, "RESET join_collapse_limit");
                }
            };
            lecteur.Execute(Source);

            BListViewItemCollection lignes = TreeFormat == null ? Plat(feuilles) : Arbre(feuilles);
            if (procGT != null) foreach (BListViewItem item in lignes) procGT(this, item);

            ASelectionner = null;
            if (Reference != null)
                foreach (BListViewItem item in lignes)
                    if (!item.Noeud && Equals(item.Donnee(plan.NbColonnes), Reference)) { ASelectionner = item; break; }
            if (AppelTraitement != null) AppelTraitement(Source, Source.Stats, ref ASelectionner, lignes);
            return lignes;
        }

        static void Executer(SQLDirectReader lecteur, string sql)
        {
            if (lecteur.SQLConnection == null) return;
            using (var cmd = lecteur.SQLConnection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Une ligne : les champs de chaque colonne (une valeur, ou un tableau s'il y en a plusieurs), la référence en texte, les données personnalisées.</summary>
        static BListViewItem Ligne(Plan plan, object[] valeurs)
        {
            BListViewItem item = new BListViewItem(plan.NbColonnes + 1 + plan.NbCustom);
            int p = 0;
            for (int c = 0; c < plan.NbColonnes; c++)
            {
                int n = plan.NbChamps[c];
                if (n == 1) item.data[c].donnee = valeurs[p];
                else
                {
                    object[] t = new object[n];
                    Array.Copy(valeurs, p, t, 0, n);
                    item.data[c].donnee = t;
                }
                p += n;
            }
            object reference = valeurs[p++];
            item.data[plan.NbColonnes].donnee = reference == null || reference is DBNull ? null : Convert.ToString(reference, CultureInfo.InvariantCulture);
            for (int i = 0; i < plan.NbCustom; i++) item.data[plan.NbColonnes + 1 + i].donnee = valeurs[p++];
            return item;
        }

        static BListViewItemCollection Plat(List<BListViewItem> feuilles)
        {
            BListViewItemCollection l = new BListViewItemCollection();
            l.AddRange(feuilles);
            return l;
        }

        /// <summary>Range les lignes sous des nœuds de groupe (dans l'ordre de lecture) ; les nœuds ont la somme des colonnes AutoGt.</summary>
        BListViewItemCollection Arbre(List<BListViewItem> feuilles)
        {
            BListViewItemCollection l = new BListViewItemCollection();
            string[] precedents = new string[0];
            BColumnHeader colArbre = TreeColumn ?? (Columns.Count > 0 ? PremiereAffichee() : null);
            int cArbre = colArbre == null ? 0 : Columns.IndexOf(colArbre);
            foreach (BListViewItem feuille in feuilles)
            {
                string[] groupes = TreeFormat(feuille) ?? new string[0];
                int commun = 0;
                while (commun < groupes.Length && commun < precedents.Length && groupes[commun] == precedents[commun]) commun++;
                for (int n = commun; n < groupes.Length; n++)
                {
                    BListViewItem noeud = new BListViewItem(Columns.Count);
                    noeud.Noeud = true;
                    noeud.NiveauAbs = n + 1;
                    noeud.data[cArbre].donnee = groupes[n];
                    l.Add(noeud);
                }
                feuille.NiveauAbs = groupes.Length + 1;
                l.Add(feuille);
                precedents = groupes;
            }
            SommesDesNoeuds(l, cArbre);
            return l;
        }

        BColumnHeader PremiereAffichee()
        {
            foreach (BColumnHeader c in Columns) if (!c.Cachee) return c;
            return Columns[0];
        }

        void SommesDesNoeuds(BListViewItemCollection l, int cArbre)
        {
            for (int i = 0; i < l.Count; i++)
            {
                BListViewItem noeud = l[i];
                if (!noeud.Noeud) continue;
                for (int c = 0; c < Columns.Count; c++)
                {
                    BrowseColumnHeader bc = Columns[c] as BrowseColumnHeader;
                    if (c == cArbre || bc == null || !bc.AutoGt) continue;
                    decimal somme = 0;
                    bool numerique = false;
                    object[] modele = null;
                    for (int j = i + 1; j < l.Count && l[j].NiveauAbs > noeud.NiveauAbs; j++)
                    {
                        if (l[j].Noeud) continue;
                        object d = l[j].Donnee(c);
                        object[] t = d as object[];
                        object v = t != null ? (t.Length > 0 ? t[0] : null) : d;
                        if (v is decimal || v is double || v is float || v is int || v is long || v is short)
                        {
                            numerique = true;
                            somme += Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                            if (modele == null && t != null) modele = t;
                        }
                    }
                    if (!numerique) continue;
                    if (modele != null)
                    {
                        object[] copie = (object[])modele.Clone();
                        copie[0] = somme;
                        noeud.data[c].donnee = copie;
                    }
                    else noeud.data[c].donnee = somme;
                }
            }
        }

        /// <summary>Le tri par un en-tête relit la liste dans l'ordre de la colonne (quand l'écran n'impose pas l'ordre).</summary>
        protected override void Trier(BColumnHeader Colonne, bool Croissant)
        {
            if (!string.IsNullOrEmpty(SqlAddOrder) && SqlAddOrder.Trim().Length > 0)
            {
                base.Trier(Colonne, Croissant);
                return;
            }
            if (SGBDM.ListeConnexions != null && !string.IsNullOrEmpty(SqlAddTable)) GeneListe();
            else base.Trier(Colonne, Croissant);
        }

        #endregion
    }

    /// <summary>Découpage des listes de champs SQL.</summary>
    internal static class SqlTexte
    {
        static readonly Regex Agregat = new Regex(@"\b(sum|count|avg|min|max|array_agg|array_accum|string_agg|bool_and|bool_or|every|stddev|variance)\s*\(",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Les champs d'une liste séparée par des virgules (hors parenthèses et chaînes).</summary>
        public static List<string> Decouper(string liste)
        {
            List<string> champs = new List<string>();
            if (string.IsNullOrEmpty(liste)) return champs;
            int profondeur = 0;
            bool chaine = false;
            StringBuilder sb = new StringBuilder();
            foreach (char ch in liste)
            {
                if (ch == '\'') chaine = !chaine;
                if (!chaine)
                {
                    if (ch == '(') profondeur++;
                    else if (ch == ')') profondeur--;
                    else if (ch == ',' && profondeur == 0)
                    {
                        if (sb.ToString().Trim().Length > 0) champs.Add(sb.ToString().Trim());
                        sb.Length = 0;
                        continue;
                    }
                }
                sb.Append(ch);
            }
            if (sb.ToString().Trim().Length > 0) champs.Add(sb.ToString().Trim());
            return champs;
        }

        /// <summary>Vrai si le champ calcule un agrégat (il ne va pas dans le GROUP BY).</summary>
        public static bool EstAgregat(string champ)
        {
            return Agregat.IsMatch(champ);
        }

        /// <summary>Vrai pour une constante (NULL, nombre, chaîne) : inutile de regrouper dessus.</summary>
        public static bool EstConstante(string champ)
        {
            string c = champ.Trim();
            if (c.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return true;
            if (c.Length >= 2 && c[0] == '\'' && c[c.Length - 1] == '\'') return true;
            decimal d;
            return decimal.TryParse(c, NumberStyles.Number, CultureInfo.InvariantCulture, out d);
        }
    }
}
