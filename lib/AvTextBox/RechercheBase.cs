using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using AvForm;
using AvTextBox.Refer;
using LienSGBDM;
using Listes;
using LoadResources;
using logger;
using RepGestionSQL;
using TemplateObjet;
using VegaControl;

namespace AvTextBox
{
    /// <summary>
    /// Une zone de recherche d'un enregistrement : le texte tapé est cherché dans la table quand la saisie est validée (un
    /// seul enregistrement : il est choisi ; plusieurs : la fenêtre de choix s'ouvre sur eux ; aucun : une bulle le dit) ; le
    /// bouton ouvre la fenêtre de choix sur toute la table. Choix est le numéro de l'enregistrement choisi ("" : aucun).
    /// </summary>
    public abstract class RechercheBase : UserControl
    {
        /// <summary>La zone de texte de la recherche.</summary>
        public VTextBox vSaisieText;
        protected Button _Bouton;
        string _Choix = "";
        string _TexteChoisi = "";
        bool _Silence;
        string _AddColSelect = "";

        /// <summary>Le choix a changé.</summary>
        public event EventHandler DataChanged;
        /// <summary>Un choix a été validé (par la saisie, le bouton, ou le programme).</summary>
        public event EventHandler DataValidated;
        /// <summary>Un choix a été validé par l'utilisateur.</summary>
        public event EventHandler AvValidated;
        /// <summary>Un enregistrement a été choisi avec la fenêtre de choix du bouton.</summary>
        public event Templates.ManagingParent.SelectEventHandler ApresSelectionParBouton;
        /// <summary>La recherche du texte tapé est finie.</summary>
        public event EventHandler EvFinRecherche;

        protected RechercheBase()
        {
            vSaisieText = new VTextBox();
            _Bouton = new Button { Padding = new Padding(0), UseVisualStyleBackColor = true };
            _Bouton.Text = "...";
            _Bouton.Font = new Font(Control.DefaultFont.FontFamily, 7f);
            _Bouton.Width = 24;
            _Bouton.Dock = DockStyle.Right;
            _Bouton.TabStop = false;
            _Bouton.Click += (s, e) => OuvrirChoix("");
            vSaisieText.Dock = DockStyle.Fill;
            vSaisieText.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F4 || (e.KeyCode == Keys.Down && e.Alt)) { OuvrirChoix(vSaisieText.Text.Trim()); e.Handled = true; }
            };
            vSaisieText.TextChanged += (s, e) => { if (!_Silence) OnDataChanged(); };
            vSaisieText.Validating += (s, e) => { if (!ValiderTexte()) e.Cancel = false; };
            Controls.Add(vSaisieText);
            Controls.Add(_Bouton);
            Height = 21;
        }

        /// <summary>La table et ses champs.</summary>
        protected abstract ReferTable Definition { get; }

        /// <summary>Une condition ajoutée par l'écran (« AND … » ou une condition simple).</summary>
        protected virtual string ConditionEcran { get { return ""; } }

        /// <summary>La taille de la fenêtre de choix (0, 0 : sa taille par défaut).</summary>
        public Size FormSize { get; set; }

        /// <summary>Un numéro d'enregistrement que la recherche ne propose pas.</summary>
        public string IgnoreRef { get; set; } = "";

        /// <summary>Le numéro de l'enregistrement choisi ("" : aucun) ; l'affecter le choisit (son libellé est lu dans la base).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Choix
        {
            get { return _Choix; }
            set { Choisir(value, null, true); }
        }

        /// <summary>Le numéro choisi (0 : aucun) ; l'affecter le choisit.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public long ChoixNo
        {
            get
            {
                long no;
                return long.TryParse(_Choix, NumberStyles.Integer, CultureInfo.InvariantCulture, out no) ? no : 0;
            }
            set { Choisir(value == 0 ? "" : value.ToString(CultureInfo.InvariantCulture), null, true); }
        }

        /// <summary>Le numéro choisi (null : aucun) ; l'affecter le choisit comme ChoixNo (son libellé est lu dans la base, l'écran est prévenu).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public long? NextGenChoix
        {
            get { long no = ChoixNo; return no == 0 ? (long?)null : no; }
            set { Choisir(value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "", null, true); }
        }

        /// <summary>Le texte montré.</summary>
        public override string Text
        {
            get { return vSaisieText == null ? "" : vSaisieText.Text; }
            set { if (vSaisieText != null) vSaisieText.Text = value; }
        }

        /// <summary>Fixe le numéro et le texte sans lire la base ni prévenir l'écran.</summary>
        public void FixeValeur(string Numero, string Texte)
        {
            _Choix = Numero ?? "";
            Montrer(Texte ?? "");
        }

        /// <summary>
        /// Montre ce texte comme s'il avait été tapé : l'enregistrement qu'il désigne seul (un seul dont un champ commence par lui)
        /// devient le choix, sans prévenir l'écran ; sinon le choix ne change pas (011 UtilitaireCaisseNF525 : le pays d'une facture,
        /// gardé en texte, FixeValeur("0", pays) puis InitText(pays)).
        /// </summary>
        public void InitText(string Texte)
        {
            Montrer(Texte ?? "");
            string texte = (Texte ?? "").Trim();
            if (texte == "" || SGBDM.ListeConnexions == null || Definition == null) return;
            List<KeyValuePair<string, string>> trouves = Chercher(texte, 2);
            if (trouves.Count == 1) _Choix = trouves[0].Key;
        }

        /// <summary>Efface le choix et le texte.</summary>
        public void ResetObject()
        {
            _Choix = "";
            Montrer("");
        }

        /// <summary>Vrai si un enregistrement est choisi.</summary>
        public bool IsSelect()
        {
            return _Choix != "" && _Choix != "0";
        }

        /// <summary>Sélectionne le texte de la zone.</summary>
        public void SelectAll()
        {
            vSaisieText.SelectAll();
        }

        /// <summary>Des champs montrés en plus dans la fenêtre de choix.</summary>
        public void SetSqlAddColSelect(string Champs)
        {
            _AddColSelect = Champs ?? "";
        }

        /// <summary>
        /// Vérifie la saisie : un texte doit correspondre à un enregistrement choisi ; Obligatoire : il en faut un. Sinon une
        /// bulle le signale et la réponse est faux.
        /// </summary>
        public bool CheckMustExist(bool Obligatoire)
        {
            bool vide = vSaisieText.Text.Trim().Length == 0;
            if (vide && !Obligatoire) return true;
            if (!vide && IsSelect() && vSaisieText.Text == _TexteChoisi) return true;
            new VCtrlHotSpot(this, LoadPack.Translate("Saisie incomplète"),
                vide ? LoadPack.Translate("Ce choix est obligatoire.") : LoadPack.Translate("Aucun enregistrement ne correspond à cette saisie."),
                AvForm.HotSpot.VCtrlHotSpotMode.Auto);
            return false;
        }

        void Montrer(string texte)
        {
            _Silence = true;
            try
            {
                vSaisieText.Text = texte;
                _TexteChoisi = texte;
            }
            finally { _Silence = false; }
        }

        protected virtual void OnDataChanged()
        {
            if (DataChanged != null) DataChanged(this, EventArgs.Empty);
        }

        /// <summary>Choisit le numéro ; Libelle null : lu dans la base ; Evenements : l'écran est prévenu (DataChanged, DataValidated).</summary>
        protected void Choisir(string numero, string libelle, bool evenements)
        {
            numero = numero ?? "";
            _Choix = numero;
            if (libelle == null)
                libelle = numero == "" ? "" : LireLibelle(numero);
            Montrer(libelle);
            if (!evenements) return;
            OnDataChanged();
            if (DataValidated != null) DataValidated(this, EventArgs.Empty);
        }

        string Where(string texte, bool parNumero, string numero)
        {
            ReferTable d = Definition;
            List<string> c = new List<string>();
            if (!string.IsNullOrEmpty(d.Condition)) c.Add("(" + d.Condition + ")");
            string ecran = (ConditionEcran ?? "").Trim();
            if (ecran.StartsWith("AND ", StringComparison.OrdinalIgnoreCase)) ecran = ecran.Substring(4);
            if (ecran.Length > 0) c.Add("(" + ecran + ")");
            if (parNumero) c.Add(string.Format("CAST({0} AS TEXT) = '{1}'", d.Id, numero.Replace("'", "''")));
            else if (!string.IsNullOrEmpty(texte))
            {
                string t = texte.Replace("'", "''").Replace("%", "\\%").Replace("_", "\\_");
                List<string> ou = new List<string>();
                foreach (string champ in d.Recherche) ou.Add(string.Format("{0} ILIKE '{1}%'", champ, t));
                ou.Add(string.Format("{0} ILIKE '%{1}%'", d.Libelle, t));
                c.Add("(" + string.Join(" OR ", ou.ToArray()) + ")");
            }
            if (!string.IsNullOrEmpty(IgnoreRef)) c.Add(string.Format("CAST({0} AS TEXT) <> '{1}'", d.Id, IgnoreRef.Replace("'", "''")));
            return c.Count == 0 ? "" : string.Join(" AND ", c.ToArray());
        }

        string LireLibelle(string numero)
        {
            ReferTable d = Definition;
            if (SGBDM.ListeConnexions == null || d == null) return numero;
            string w = Where(null, true, numero);
            string sql = string.Format("SELECT {0} FROM {1}{2} LIMIT 1", d.Libelle, d.Table, w == "" ? "" : " WHERE " + w);
            try
            {
                object v = SQLDirectReader.Scalar(new ProgressTraitment(), SGBDM.ListeConnexions, sql);
                return v == null || v is DBNull ? "" : Convert.ToString(v, CultureInfo.CurrentCulture);
            }
            catch (Exception ex)
            {
                ULog.AppLog.Warning(ex, LoadPack.Translate("Lecture du libellé de {0} {1}"), d.Table, numero);
                return "";
            }
        }

        /// <summary>Les enregistrements (numéro, libellé) dont un champ commence par le texte (au plus Max).</summary>
        public List<KeyValuePair<string, string>> Chercher(string Texte, int Max)
        {
            ReferTable d = Definition;
            List<KeyValuePair<string, string>> l = new List<KeyValuePair<string, string>>();
            string w = Where(Texte, false, null);
            string sql = string.Format("SELECT {0}, {1} FROM {2}{3} ORDER BY 2 LIMIT {4}", d.Id, d.Libelle, d.Table, w == "" ? "" : " WHERE " + w, Max);
            SQLDirectReader r = new SQLDirectReader(SGBDM.ListeConnexions, sql);
            r.DatasTraitment += (lecteur, resultat) =>
            {
                while (resultat.DataReader.Read())
                    l.Add(new KeyValuePair<string, string>(Convert.ToString(resultat.DataReader.GetValue(0), CultureInfo.InvariantCulture),
                        Convert.ToString(resultat.DataReader.GetValue(1), CultureInfo.CurrentCulture)));
            };
            r.Execute(new ProgressTraitment());
            return l;
        }

        /// <summary>Cherche le texte tapé (s'il a changé depuis le dernier choix) ; faux s'il ne correspond à rien.</summary>
        protected bool ValiderTexte()
        {
            string texte = vSaisieText.Text.Trim();
            if (texte == _TexteChoisi.Trim() && (texte == "" || IsSelect())) return true;
            try
            {
                if (texte == "")
                {
                    Choisir("", "", true);
                    if (AvValidated != null) AvValidated(this, EventArgs.Empty);
                    return true;
                }
                if (SGBDM.ListeConnexions == null) return false;
                List<KeyValuePair<string, string>> trouves = Chercher(texte, 2);
                if (trouves.Count == 1)
                {
                    Choisir(trouves[0].Key, trouves[0].Value, true);
                    if (AvValidated != null) AvValidated(this, EventArgs.Empty);
                    return true;
                }
                if (trouves.Count > 1)
                {
                    OuvrirChoix(texte);
                    return IsSelect();
                }
                _Choix = "";
                new VCtrlHotSpot(this, LoadPack.Translate("Recherche"), LoadPack.StringFormat("Aucun enregistrement ne correspond à « {0} ».", texte),
                    AvForm.HotSpot.VCtrlHotSpotMode.Auto);
                return false;
            }
            finally
            {
                if (EvFinRecherche != null) EvFinRecherche(this, EventArgs.Empty);
            }
        }

        /// <summary>Prépare la liste de la fenêtre de choix, filtrée par le texte.</summary>
        protected virtual void ConfigurerListe(global::Browse.Browse b, string texte)
        {
            ReferTable d = Definition;
            List<BColumnHeader> colonnes = new List<BColumnHeader>();
            bool premiere = true;
            foreach (KeyValuePair<string, string> c in d.Colonnes)
            {
                colonnes.Add(new global::Browse.BrowseColumnHeader { Text = LoadPack.Translate(c.Key), ChampSQL = c.Value, Width = 140, ImageIndex = premiere ? 0 : -1 });
                premiere = false;
            }
            foreach (string champ in global::Browse.Browse.DecouperChamps(_AddColSelect))
                colonnes.Add(new global::Browse.BrowseColumnHeader { Text = champ, ChampSQL = champ, Width = 90 });
            b.Columns.AddRange(colonnes.ToArray());
            b.SqlAddTable = d.Table;
            b.SqlChampDeReference = d.Id;
            b.SqlAddColSelect = d.Libelle;
            b.SqlAddWhere = Where(texte, false, null);
        }

        /// <summary>La fenêtre de choix est fermée (la liste rend ce qu'elle a emprunté).</summary>
        protected virtual void ChoixFerme(global::Browse.Browse b) { }

        /// <summary>Ouvre la fenêtre de choix (filtrée par le texte) ; le choix validé devient celui de la zone.</summary>
        protected void OuvrirChoix(string texte)
        {
            if (SGBDM.ListeConnexions == null) return;
            Templates.ManagingWindow fenetre = new Templates.ManagingWindow();
            ConfigurerListe(fenetre.Liste, texte);
            fenetre.Liste.TypeFormSaisie = FicheDeChoix;
            fenetre.ModeSelection = true;
            fenetre.Text = Definition.Titre == "" ? LoadPack.Translate("Choix") : LoadPack.Translate(Definition.Titre);
            fenetre.Intro = LoadPack.Translate("Choisissez un enregistrement puis cliquez sur Sélectionner.");
            if (FormSize.Width > 0 && FormSize.Height > 0) fenetre.Size = FormSize;
            if (_Choix != "") fenetre.Liste.SelectReference = _Choix;
            fenetre.EventSelect += (s, e) =>
            {
                object[] choix = e.ChampsDeSelection as object[];
                if (choix == null || choix.Length == 0) return;
                string numero = Convert.ToString(choix[0], CultureInfo.InvariantCulture);
                string libelle = Convert.ToString(fenetre.Liste.GetCustomData(0), CultureInfo.CurrentCulture);
                Choisir(numero, libelle, true);
                if (ApresSelectionParBouton != null) ApresSelectionParBouton(this, e);
                if (AvValidated != null) AvValidated(this, EventArgs.Empty);
            };
            fenetre.ApresParentReactive += (s, e) =>
            {
                ChoixFerme(fenetre.Liste);
                if (vSaisieText.CanFocus) vSaisieText.Focus();
            };
            fenetre.ShowOwned(this);
            fenetre.Liste.GeneListe();
        }

        /// <summary>La fiche ouverte par Créer et Modifier dans la fenêtre de choix ("" : aucune).</summary>
        protected virtual string FicheDeChoix { get { return ""; } }

    }
}
