using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using logger;
using LoadResources;
using RepCommon;
using TemplateObjet;
using VegaControl;

namespace Listes
{
    /// <summary>
    /// La liste (grille) des écrans : une bande d'en-têtes de colonnes, des lignes dessinées (BListViewItem, une case par
    /// colonne), un arbre facultatif (lignes de niveau NiveauAbs, nœuds repliables), une ligne des totaux (donneeTotal), la
    /// sélection d'une ligne et d'une case (Selected, ColSelect), et la saisie dans les cases des colonnes modifiables avec
    /// les contrôles de ControlSaisies. Ses lignes viennent de l'écran (Items) ou de ses dérivées (BrowseMem, Browse) qui
    /// les construisent à chaque génération (GeneListe).
    /// </summary>
    public partial class BListView : UserControl
    {
        public delegate void PEdit(object sender, EventArgsEdit e);
        public delegate void PSelectedIndexChanged(object sender, EventArgs e);

        readonly BColumnHeaderCollection _Columns;
        readonly BListViewItemCollection _Items = new BListViewItemCollection();
        readonly List<BStyle> _StyleCase = new List<BStyle>();
        readonly ControlSaisieCollection _ControlSaisies = new ControlSaisieCollection();
        readonly Panel _BandeEnTetes;
        readonly VScrollBar _VScroll;
        readonly HScrollBar _HScroll;
        readonly VContextMenu _MBrowse;
        BListViewItem _donneeTotal;
        int _Selected = -1;
        int _ColSelect = -1;
        int _Survol = -1;
        int _TailleHeader = 20;
        int _Tailleligne = 18;
        bool _HeaderVisible = true;
        bool _LigneTotal;
        List<int> _Visibles = new List<int>();
        int _NbItemsConnus = -1;
        object _ReferenceAttendue;
        bool _AReferenceAttendue;
        bool _PrintTotal;

        public BListView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            _Columns = new BColumnHeaderCollection(this);
            BackColor = SystemColors.Window;
            _BandeEnTetes = new Panel();
            _BandeEnTetes.BackColor = SystemColors.Control;
            _BandeEnTetes.Height = _TailleHeader;
            _VScroll = new VScrollBar();
            _VScroll.Visible = false;
            _VScroll.Scroll += (s, e) => { Invalidate(); PlacerSaisie(); };
            _VScroll.ValueChanged += (s, e) => { Invalidate(); PlacerSaisie(); };
            _HScroll = new HScrollBar();
            _HScroll.Visible = false;
            _HScroll.ValueChanged += (s, e) => { DispositionColonnes(); };
            Controls.Add(_BandeEnTetes);
            Controls.Add(_VScroll);
            Controls.Add(_HScroll);

            _MBrowse = new VContextMenu();
            VMenuItem actualiser = new VMenuItem(LoadPack.Translate("Actualiser la liste"));
            actualiser.Click += (s, e) => GeneListe();
            VMenuItem copier = new VMenuItem(LoadPack.Translate("Copier la ligne"));
            copier.Click += (s, e) => CopierLigne();
            _MBrowse.MenuItems.Add(actualiser);
            _MBrowse.MenuItems.Add(copier);
            _MBrowse.Popup += (s, e) => copier.Enabled = SelectedItem != null;
            ContextMenu = _MBrowse;
        }

        #region Apparence

        public Color BackColor_ligne1 { get; set; } = Color.FromArgb(220, 232, 255);
        public Color BackColor_ligne2 { get; set; } = SystemColors.Window;
        public Color ForeColor_ligne1 { get; set; } = SystemColors.WindowText;
        public Color ForeColor_ligne2 { get; set; } = SystemColors.WindowText;
        public Color ColorDisable { get; set; } = SystemColors.GrayText;
        public Color ColorFondTotal { get; set; } = SystemColors.Window;
        public Color ColorGrille { get; set; } = Color.LightGray;
        public Color ColorPreSelectFond { get; set; } = Color.FromArgb(233, 242, 250);
        public Color ColorSelectContour { get; set; } = SystemColors.Highlight;
        public Color ColorSelectFond { get; set; } = Color.FromArgb(189, 219, 248);
        public Color ColorTotal { get; set; } = SystemColors.WindowText;

        /// <summary>Lignes de la grille entre les colonnes.</summary>
        public bool GrillVertical { get; set; } = true;

        /// <summary>Dessin « Metro » : sans alternance de couleur des lignes ni grille.</summary>
        public bool Metro { get; set; }

        /// <summary>Hauteur de la bande des en-têtes.</summary>
        public int TailleHeader
        {
            get { return _TailleHeader; }
            set { _TailleHeader = Math.Max(1, value); DispositionColonnes(); }
        }

        /// <summary>Hauteur d'une ligne.</summary>
        public int Tailleligne
        {
            get { return _Tailleligne; }
            set { _Tailleligne = Math.Max(4, value); DispositionColonnes(); }
        }

        /// <summary>Hauteur de la bande des en-têtes de regroupement (au-dessus des en-têtes).</summary>
        public int TailleSupHeader { get; set; } = 20;

        /// <summary>La bande des en-têtes est montrée.</summary>
        public bool HeaderVisible
        {
            get { return _HeaderVisible; }
            set { _HeaderVisible = value; DispositionColonnes(); }
        }

        /// <summary>Un clic sur un en-tête trie la liste sur sa colonne.</summary>
        public bool HeaderCliquable { get; set; } = true;

        /// <summary>Les colonnes peuvent changer de place.</summary>
        public bool ColumnMove { get; set; } = true;

        /// <summary>La ligne des totaux est montrée en bas de la liste.</summary>
        public bool LigneTotal
        {
            get { return _LigneTotal; }
            set { _LigneTotal = value; DispositionColonnes(); }
        }

        /// <summary>Les images des styles de case.</summary>
        public ImageList SmallImageList { get; set; }

        /// <summary>Les styles que les cases prennent par leur index (BListViewModule.Apparence).</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public List<BStyle> StyleCase { get { return _StyleCase; } }

        /// <summary>La colonne qui porte l'arbre (indentation et boutons des nœuds) ; nulle : la première colonne affichée.</summary>
        public BColumnHeader TreeColumn { get; set; }

        /// <summary>Niveau minimal (NiveauAbs) d'une ligne pour que sa sélection soit valable (0 : toute ligne).</summary>
        public int SelectNiveauTree { get; set; }

        /// <summary>Un double clic (ou Entrée sur une case non modifiable) déclenche ce bouton.</summary>
        public Button DoubleClic { get; set; }

        /// <summary>Le menu de la liste sauve la disposition des colonnes.</summary>
        public bool MenuSauve { get; set; } = true;

        /// <summary>La disposition des colonnes est sauvée avec la liste.</summary>
        public bool SauveColList { get; set; } = true;

        /// <summary>La liste elle-même est sauvée (filtres, ordre).</summary>
        public bool SauveBrowseList { get; set; }

        /// <summary>Les fiches ouvertes depuis la liste sont des fenêtres surgissantes.</summary>
        public bool FenetrePop { get; set; } = true;

        /// <summary>Le menu contextuel de la liste.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public VContextMenu MBrowse { get { return _MBrowse; } }

        #endregion

        #region Données

        /// <summary>Les colonnes, dans l'ordre de leurs cases.</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public BColumnHeaderCollection Columns { get { return _Columns; } }

        /// <summary>Les lignes, dans l'ordre de l'affichage.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BListViewItemCollection Items { get { return _Items; } }

        /// <summary>Les contrôles de saisie des cases (une colonne prend le sien par TypeSaisie).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ControlSaisieCollection ControlSaisies { get { return _ControlSaisies; } }

        /// <summary>La ligne des totaux : une case par colonne (sommes des colonnes AutoTotal, ou ce que l'écran y met).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BListViewItem donneeTotal
        {
            get
            {
                if (_donneeTotal == null) _donneeTotal = new BListViewItem(_Columns.Count);
                else if (_donneeTotal.data.Length < _Columns.Count) _donneeTotal.Case(_Columns.Count - 1);
                return _donneeTotal;
            }
            set { _donneeTotal = value; }
        }

        /// <summary>Vrai pendant la mise en forme de la ligne des totaux (les procédures d'affichage le lisent).</summary>
        [Browsable(false)]
        public bool PrintTotal { get { return _PrintTotal; } }

        /// <summary>La référence de la ligne Ligne (sa case data[Columns.Count]), ou null.</summary>
        public object GetChampDeReference(int Ligne)
        {
            if (Ligne < 0 || Ligne >= _Items.Count) return null;
            BListViewItem item = _Items[Ligne];
            if (item == null || item.Noeud) return null;
            return item.Donnee(_Columns.Count);
        }

        /// <summary>La référence de la ligne sélectionnée, ou null.</summary>
        [Browsable(false)]
        public object ChampDeReference
        {
            get { return GetChampDeReference(_Selected); }
        }

        /// <summary>La donnée personnalisée Index (lue après la référence) de la ligne sélectionnée.</summary>
        public object GetCustomData(int Index)
        {
            return GetCustomData(_Selected, Index);
        }

        /// <summary>La donnée personnalisée Index de la ligne Ligne.</summary>
        public object GetCustomData(int Ligne, int Index)
        {
            if (Ligne < 0 || Ligne >= _Items.Count) return null;
            BListViewItem item = _Items[Ligne];
            if (item == null || item.Noeud) return null;
            return item.Donnee(_Columns.Count + 1 + Index);
        }

        /// <summary>Date courte d'une donnée (vide si elle n'en est pas une).</summary>
        public static string ReturnDate(object Donnee)
        {
            if (Donnee is DateTime)
            {
                DateTime d = (DateTime)Donnee;
                return d == DateTime.MinValue ? "" : d.ToString("d", CultureInfo.CurrentCulture);
            }
            if (Donnee == null || Donnee is DBNull) return "";
            DateTime lu;
            return DateTime.TryParse(Convert.ToString(Donnee, CultureInfo.CurrentCulture), out lu) ? lu.ToString("d", CultureInfo.CurrentCulture) : "";
        }

        /// <summary>Nombre avec deux décimales (vide si la donnée est vide).</summary>
        public static string ReturnDouble0(object Donnee)
        {
            if (Donnee == null || Donnee is DBNull) return "";
            return BListViewModule.EnDecimal(Donnee).ToString("N2", CultureInfo.CurrentCulture);
        }

        #endregion

        #region Sélection

        public event PSelectedIndexChanged SelectedIndexChanged;

        /// <summary>L'index (dans Items) de la ligne sélectionnée ; -1 : aucune.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Selected
        {
            get { return _Selected; }
            set { SelectionnerLigne(value, true); }
        }

        /// <summary>La ligne sélectionnée, ou null.</summary>
        [Browsable(false)]
        public BListViewItem SelectedItem
        {
            get { return _Selected >= 0 && _Selected < _Items.Count ? _Items[_Selected] : null; }
        }

        /// <summary>Vrai si une ligne est sélectionnée, et de niveau SelectNiveauTree au moins.</summary>
        public bool SelectValide()
        {
            BListViewItem item = SelectedItem;
            if (item == null) return false;
            return SelectNiveauTree <= 0 || item.NiveauAbs >= SelectNiveauTree;
        }

        /// <summary>Sélectionne la ligne de cette référence (maintenant si elle est là, et après la prochaine génération).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object SelectReference
        {
            get { return ChampDeReference; }
            set
            {
                _ReferenceAttendue = value;
                _AReferenceAttendue = true;
                int i = IndexDeReference(value);
                if (i >= 0) SelectionnerLigne(i, true);
            }
        }

        /// <summary>La position (parmi les colonnes affichées) de la case sélectionnée.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ColSelect
        {
            get { return _ColSelect; }
            set { _ColSelect = value; Invalidate(); }
        }

        /// <summary>Après une génération, la liste prend le clavier (et ouvre la saisie de la case ColSelect si elle est modifiable).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ActiveFocus { get; set; }

        /// <summary>Tab sur la dernière case modifiable d'une ligne passe à la ligne suivante.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AutoFocus { get; set; } = true;

        int IndexDeReference(object reference)
        {
            if (reference == null) return -1;
            for (int i = 0; i < _Items.Count; i++)
            {
                object r = GetChampDeReference(i);
                if (r != null && (ReferenceEquals(r, reference) || r.Equals(reference))) return i;
            }
            return -1;
        }

        internal void SelectionnerLigne(int index, bool evenement)
        {
            if (index < -1 || index >= _Items.Count) index = _Items.Count > 0 ? Math.Max(-1, Math.Min(index, _Items.Count - 1)) : -1;
            bool change = index != _Selected;
            if (change && _SaisieControle != null) ValiderSaisie(false);
            _Selected = index;
            RendreVisible(index);
            Invalidate();
            if (change && evenement) OnSelectedIndexChanged(EventArgs.Empty);
        }

        protected virtual void OnSelectedIndexChanged(EventArgs e)
        {
            if (SelectedIndexChanged != null) SelectedIndexChanged(this, e);
            BoutonsSelonSelection();
        }

        /// <summary>Met à jour ce qui dépend de la sélection (les boutons d'une ListeAvecBouton).</summary>
        protected virtual void BoutonsSelonSelection() { }

        #endregion

        #region Génération

        /// <summary>Avant chaque génération.</summary>
        public event EventHandler EventAvantGesliste;
        /// <summary>Après la construction des lignes, avant les totaux et l'affichage.</summary>
        public event EventHandler ApresGenerationList;
        /// <summary>Après la construction de la liste (totaux calculés), avant la sélection.</summary>
        public event EventHandler<EventBrowseArgs> ApresConstructionListe;

        /// <summary>Génère la liste (ses dérivées lisent leurs données, en tâche de fond pour Browse).</summary>
        public virtual void GeneListe()
        {
            GeneListeNonThread();
        }

        /// <summary>Génère la liste tout de suite, dans ce fil.</summary>
        public virtual void GeneListeNonThread()
        {
            object reference = DebutGeneration();
            BListViewItemCollection lignes = ConstruireLignes(null);
            FinGeneration(lignes, reference);
        }

        /// <summary>Les lignes de la liste (null : garder Items tel que l'écran l'a rempli).</summary>
        protected virtual BListViewItemCollection ConstruireLignes(ProgressTraitment Traitment)
        {
            return null;
        }

        /// <summary>Début d'une génération : fin de la saisie en cours, événement EventAvantGesliste ; rend la référence sélectionnée.</summary>
        protected object DebutGeneration()
        {
            AnnuleSaisie();
            object reference = ChampDeReference;
            if (EventAvantGesliste != null) EventAvantGesliste(this, EventArgs.Empty);
            return reference;
        }

        /// <summary>Fin d'une génération : les lignes, les totaux, la sélection, l'affichage, les événements.</summary>
        protected void FinGeneration(BListViewItemCollection Lignes, object ReferenceAvant)
        {
            int ancien = _Selected;
            if (Lignes != null && !ReferenceEquals(Lignes, _Items))
            {
                _Items.Clear();
                _Items.AddRange(Lignes);
            }
            _NbItemsConnus = -1;
            if (ApresGenerationList != null) ApresGenerationList(this, EventArgs.Empty);
            _donneeTotal = new BListViewItem(_Columns.Count);
            CalculTotaux();
            if (ApresConstructionListe != null) ApresConstructionListe(this, new EventBrowseArgs(_Items));

            int index = -1;
            if (_AReferenceAttendue)
            {
                index = IndexDeReference(_ReferenceAttendue);
                _AReferenceAttendue = false;
                _ReferenceAttendue = null;
            }
            if (index < 0) index = IndexDeReference(ReferenceAvant);
            if (index < 0) index = _Items.Count == 0 ? -1 : Math.Max(0, Math.Min(ancien, _Items.Count - 1));
            _Selected = index;
            CalculVisibles();
            DispositionColonnes();
            RendreVisible(index);
            Invalidate();
            OnSelectedIndexChanged(EventArgs.Empty);

            if (ActiveFocus && Visible && CanFocus)
            {
                Focus();
                BColumnHeader col = ColonneAffichee(_ColSelect);
                if (SaisieBox && col != null && col.ColonneEdit && _Selected >= 0) EditCase(_Selected, _ColSelect);
            }
        }

        /// <summary>La ligne des totaux : somme des colonnes AutoTotal (nombres) ou nombre de lignes (autres colonnes) ; les autres cases ne changent pas.</summary>
        protected virtual void CalculTotaux()
        {
            BListViewItem total = donneeTotal;
            for (int c = 0; c < _Columns.Count; c++)
            {
                BColumnHeader col = _Columns[c];
                if (!col.AutoTotal) continue;
                decimal somme = 0;
                long nombre = 0;
                bool numerique = false;
                object[] modele = null;
                foreach (BListViewItem item in _Items)
                {
                    if (item == null || item.Noeud) continue;
                    nombre++;
                    object donnee = item.Donnee(c);
                    object[] t = donnee as object[];
                    object v = t != null ? (t.Length > 0 ? t[0] : null) : donnee;
                    if (BListViewModule.EstNombre(v))
                    {
                        numerique = true;
                        somme += BListViewModule.EnDecimal(v);
                        if (modele == null && t != null) modele = t;
                    }
                }
                if (numerique)
                {
                    if (modele != null)
                    {
                        object[] copie = (object[])modele.Clone();
                        copie[0] = somme;
                        total.data[c].donnee = copie;
                    }
                    else total.data[c].donnee = somme;
                }
                else total.data[c].donnee = nombre;
            }
        }

        #endregion

        #region Arbre

        /// <summary>Replie ou déplie le nœud de la ligne Ligne.</summary>
        public void BasculerNoeud(int Ligne)
        {
            if (Ligne < 0 || Ligne >= _Items.Count || !_Items[Ligne].Noeud) return;
            _Items[Ligne].Replie = !_Items[Ligne].Replie;
            _NbItemsConnus = -1;
            CalculVisibles();
            DispositionColonnes();
            Invalidate();
        }

        /// <summary>Les index (dans Items) des lignes montrées : celles qui ne sont pas sous un nœud replié.</summary>
        void CalculVisibles()
        {
            List<int> v = new List<int>(_Items.Count);
            int niveauReplie = int.MaxValue;
            for (int i = 0; i < _Items.Count; i++)
            {
                BListViewItem item = _Items[i];
                if (item == null) continue;
                if (item.NiveauAbs > niveauReplie) continue;
                niveauReplie = int.MaxValue;
                v.Add(i);
                if (item.Noeud && item.Replie) niveauReplie = item.NiveauAbs;
            }
            _Visibles = v;
            _NbItemsConnus = _Items.Count;
        }

        List<int> Visibles
        {
            get
            {
                if (_NbItemsConnus != _Items.Count) CalculVisibles();
                return _Visibles;
            }
        }

        bool EstArbre
        {
            get
            {
                foreach (BListViewItem item in _Items) if (item != null && (item.Noeud || item.NiveauAbs > 1)) return true;
                return false;
            }
        }

        #endregion

        void CopierLigne()
        {
            BListViewItem item = SelectedItem;
            if (item == null) return;
            StringBuilder sb = new StringBuilder();
            foreach (BColumnHeader col in ColonnesAffichees())
            {
                if (sb.Length > 0) sb.Append('\t');
                sb.Append(TexteCase(item, col, false));
            }
            try { Clipboard.SetText(sb.ToString()); }
            catch (Exception ex) { ULog.AppLog.Warning(ex, LoadPack.Translate("Copie de la ligne impossible")); }
        }

        /// <summary>Le texte d'une case : la procédure d'affichage de la colonne, ou sa mise en forme (FormatChamp).</summary>
        public string TexteCase(BListViewItem Item, BColumnHeader Colonne, bool Total)
        {
            if (Item == null || Colonne == null) return "";
            int c = _Columns.IndexOf(Colonne);
            if (c < 0 || c >= Item.data.Length || Item.data[c] == null) return "";
            object donnee = Item.data[c].donnee;
            if (donnee == null) return "";
            bool ancien = _PrintTotal;
            _PrintTotal = Total;
            try
            {
                if (Colonne.procStyle != null)
                {
                    object[] valeurs = donnee as object[] ?? new object[] { donnee };
                    return Colonne.procStyle(Parametre.CurrentUser.Params, Colonne, valeurs) ?? "";
                }
                object v = donnee is object[] ? (((object[])donnee).Length > 0 ? ((object[])donnee)[0] : null) : donnee;
                int decimales = 2;
                var p = Parametre.CurrentUser.Params;
                if (p != null && p.Comportement != null) decimales = p.Comportement.TailleDecimal;
                return ColumnCasings.Appliquer(Colonne.FormatChamp, v, decimales);
            }
            catch (Exception ex)
            {
                ULog.AppLog.Debug("Mise en forme de la colonne {0} : {1}", Colonne.Text, ex.Message);
                return Convert.ToString(donnee is object[] && ((object[])donnee).Length > 0 ? ((object[])donnee)[0] : donnee, CultureInfo.CurrentCulture);
            }
            finally
            {
                _PrintTotal = ancien;
            }
        }
    }
}
