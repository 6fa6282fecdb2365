using System.ComponentModel;
using System.Globalization;
using AvTextBox.Refer;
using Listes;

namespace AvTextBox
{
    /// <summary>
    /// Une zone de recherche sur une table que l'écran décrit : Table (ou SqlAddTable, la clause FROM), RefInterne /
    /// SqlChampDeReference (le numéro), Champ (le libellé montré), Champs (les champs où le texte est cherché, séparés par
    /// des virgules), SqlAddWhere et SQLAddCondition (les enregistrements proposés), Columns (la fenêtre de choix),
    /// BaseModifier (la fiche qui y crée et modifie), Filtre (donné à cette fiche comme contexte).
    /// </summary>
    public class AvRecherche : RechercheBase
    {
        readonly global::Browse.Browse _Colonnes = new global::Browse.Browse();

        public string Table { get; set; } = "";
        public string Champ { get; set; } = "";
        public string Champs { get; set; } = "";
        public string RefInterne { get; set; } = "";
        public string SqlChampDeReference { get; set; } = "";
        public string SqlAddTable { get; set; } = "";
        public string SqlAddWhere { get; set; } = "";
        /// <summary>Condition ajoutée (« AND … ») à toute recherche.</summary>
        public string SQLAddCondition { get; set; } = "";
        /// <summary>La fiche (« Espace.Type, Assemblage ») de Créer et Modifier dans la fenêtre de choix.</summary>
        public string BaseModifier { get; set; } = "";
        public bool Distinct { get; set; }
        /// <summary>La fenêtre de choix s'ouvre dès qu'on entre dans la zone vide.</summary>
        public bool PreActiveRechereche { get; set; }
        /// <summary>Le titre de la fenêtre de choix.</summary>
        public string Titre { get; set; } = "";
        /// <summary>La valeur qui restreint la recherche (le contexte de la fiche BaseModifier).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object Filtre { get; set; }

        /// <summary>Les colonnes de la fenêtre de choix.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public BColumnHeaderCollection Columns { get { return _Colonnes.Columns; } }

        public AvRecherche()
        {
            vSaisieText.Enter += (s, e) =>
            {
                if (PreActiveRechereche && vSaisieText.Text.Length == 0 && !IsSelect()) OuvrirChoix("");
            };
        }

        protected override ReferTable Definition
        {
            get
            {
                string id = SqlChampDeReference != "" ? SqlChampDeReference : RefInterne;
                string[] recherche = global::Browse.Browse.DecouperChamps(Champs != "" ? Champs : Champ).ToArray();
                return new ReferTable(SqlAddTable != "" ? SqlAddTable : Table, id, Champ == "" ? id : Champ, SqlAddWhere, Titre, recherche);
            }
        }

        protected override string ConditionEcran
        {
            get { return SQLAddCondition; }
        }

        protected override string FicheDeChoix { get { return BaseModifier; } }

        protected override void ConfigurerListe(global::Browse.Browse b, string texte)
        {
            if (_Colonnes.Columns.Count == 0)
            {
                base.ConfigurerListe(b, texte);
            }
            else
            {
                BColumnHeader[] t = new BColumnHeader[_Colonnes.Columns.Count];
                for (int i = 0; i < t.Length; i++) t[i] = _Colonnes.Columns[i];
                _Colonnes.Columns.Clear();
                b.Columns.AddRange(t);
                ReferTable d = Definition;
                b.SqlAddTable = d.Table;
                b.SqlChampDeReference = d.Id;
                b.SqlAddColSelect = d.Libelle;
                var conditions = new System.Collections.Generic.List<string>();
                string w = (SqlAddWhere ?? "").Trim();
                if (w != "") conditions.Add("(" + w + ")");
                string c = (SQLAddCondition ?? "").Trim();
                if (c.StartsWith("AND ", System.StringComparison.OrdinalIgnoreCase)) c = c.Substring(4).Trim();
                if (c != "") conditions.Add("(" + c + ")");
                if (texte != "") conditions.Add(RechercheTexte(texte));
                if (!string.IsNullOrEmpty(IgnoreRef)) conditions.Add(string.Format(CultureInfo.InvariantCulture, "CAST({0} AS TEXT) <> '{1}'", d.Id, IgnoreRef.Replace("'", "''")));
                b.SqlAddWhere = string.Join(" AND ", conditions.ToArray());
            }
            b.Distinct = Distinct;
            b.EventCreation += (s, e) => e.BrowseContext = Filtre;
        }

        string RechercheTexte(string texte)
        {
            string t = texte.Replace("'", "''");
            var ou = new System.Collections.Generic.List<string>();
            foreach (string c in Definition.Recherche) ou.Add(string.Format(CultureInfo.InvariantCulture, "{0} ILIKE '{1}%'", c, t));
            return ou.Count == 0 ? "" : "(" + string.Join(" OR ", ou.ToArray()) + ")";
        }

        protected override void ChoixFerme(global::Browse.Browse b)
        {
            if (_Colonnes.Columns.Count > 0 || b.Columns.Count == 0) return;
            BColumnHeader[] t = new BColumnHeader[b.Columns.Count];
            for (int i = 0; i < t.Length; i++) t[i] = b.Columns[i];
            b.Columns.Clear();
            _Colonnes.Columns.AddRange(t);
        }
    }
}
