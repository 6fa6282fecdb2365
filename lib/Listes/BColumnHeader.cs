using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using RepCommon;

namespace Listes
{
    /// <summary>
    /// Une colonne de BListView : son en-tête (un contrôle dans la bande des en-têtes, qui peut recevoir d'autres contrôles),
    /// sa largeur, la mise en forme de ses cases (FormatChamp, ou la procédure procStyle qui reçoit les valeurs de la case),
    /// et sa saisie (ColonneEdit : la case se modifie avec le contrôle ControlSaisies[TypeSaisie] de la liste).
    /// </summary>
    [ToolboxItem(false), DesignTimeVisible(false)]
    public class BColumnHeader : Component, IDonneeTransform
    {
        string _Text = "";
        int _Width = 60;
        int _ImageIndex = -1;
        bool _Cachee;
        BListView _ListView;
        Font _Font;
        Color _ForeColor = SystemColors.ControlText;
        internal readonly EnTeteColonne _Control;

        public BColumnHeader()
        {
            _Control = new EnTeteColonne(this);
        }

        /// <summary>Le texte de l'en-tête.</summary>
        public string Text
        {
            get { return _Text; }
            set { _Text = value ?? ""; _Control.Invalidate(); }
        }

        /// <summary>La largeur de la colonne en pixels.</summary>
        public int Width
        {
            get { return _Width; }
            set
            {
                _Width = Math.Max(0, value);
                if (_ListView != null) _ListView.DispositionColonnes();
            }
        }

        /// <summary>La liste de la colonne.</summary>
        public BListView ListView
        {
            get { return _ListView; }
            set
            {
                if (_ListView == value) return;
                if (_ListView != null && _ListView.Columns.Contains(this)) _ListView.Columns.Remove(this);
                _ListView = value;
                if (value != null && !value.Columns.Contains(this)) value.Columns.Add(this);
            }
        }

        /// <summary>La position de la colonne dans la collection (l'index de ses cases dans BListViewItem.data).</summary>
        public int Index
        {
            get { return _ListView == null ? -1 : _ListView.Columns.IndexOf(this); }
        }

        /// <summary>La position de la colonne parmi les colonnes affichées (pour ColSelect et EditCase).</summary>
        public int PosIndex
        {
            get { return _ListView == null ? -1 : _ListView.PositionAffichee(this); }
        }

        /// <summary>Police et couleur de l'en-tête.</summary>
        public Font Font
        {
            get { return _Font ?? Control.DefaultFont; }
            set { _Font = value; _Control.Invalidate(); }
        }

        public Color ForeColor
        {
            get { return _ForeColor; }
            set { _ForeColor = value; _Control.Invalidate(); }
        }

        /// <summary>Police et couleur des cases.</summary>
        public Font ColFont { get; set; }
        public Color ColForeColor { get; set; } = Color.Empty;

        /// <summary>Police de la ligne des totaux.</summary>
        public Font SFont { get; set; }

        /// <summary>Alignement du texte des cases (par défaut : à droite pour les nombres, à gauche sinon).</summary>
        public ContentAlignment ColAlign
        {
            get { return _ColAlign; }
            set { _ColAlign = value; ColAlignDonne = true; }
        }
        ContentAlignment _ColAlign = ContentAlignment.MiddleLeft;
        internal bool ColAlignDonne;

        /// <summary>Mise en forme des cases quand la colonne n'a pas de procédure d'affichage.</summary>
        public ColumnCasing FormatChamp { get; set; } = ColumnCasing.Standard;

        /// <summary>Procédure d'affichage : reçoit les paramètres de l'utilisateur, la colonne et les valeurs de la case.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ProcedureFormatage.PTransform procStyle { get; set; }

        /// <summary>La case est modifiable (par le contrôle ControlSaisies[TypeSaisie] de la liste).</summary>
        public bool ColonneEdit { get; set; }

        /// <summary>Index, dans BListView.ControlSaisies, du contrôle qui modifie les cases de la colonne (voir ListeTypeSaisie).</summary>
        public int TypeSaisie { get; set; }

        /// <summary>La ligne des totaux montre la somme de la colonne (nombres) ou le nombre de lignes (autres).</summary>
        public bool AutoTotal { get; set; }

        /// <summary>Image de l'en-tête (ordre du tri) : 0 croissant, 1 décroissant, -1 aucune.</summary>
        public int ImageIndex
        {
            get { return _ImageIndex; }
            set { _ImageIndex = value; _Control.Invalidate(); }
        }

        /// <summary>Nom d'une image du paquet d'icônes montrée dans l'en-tête.</summary>
        public string IconPackImg { get; set; }

        /// <summary>Marges du texte de l'en-tête (X, Y décalent ; Width, Height s'ajoutent à la taille).</summary>
        public Rectangle MargeColumn
        {
            get { return _Marge; }
            set { _Marge = value; _Control.Invalidate(); }
        }
        Rectangle _Marge;

        /// <summary>Bulle d'aide de l'en-tête (« ?IMG&lt;nom&gt; » y montre une image du paquet d'icônes).</summary>
        public string InfoToolTip
        {
            get { return _InfoToolTip; }
            set { _InfoToolTip = value ?? ""; _Control.MettreBulle(); }
        }
        string _InfoToolTip = "";

        /// <summary>Le contrôle de l'en-tête dans la bande des en-têtes de la liste.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Control Control { get { return _Control; } }

        /// <summary>Place un contrôle dans l'en-tête de la colonne.</summary>
        public void AddControl(Control Controle)
        {
            _Control.Controls.Add(Controle);
            Controle.BringToFront();
        }

        /// <summary>La colonne n'est plus affichée (ses cases restent lues et gardées).</summary>
        public void Cacher()
        {
            _Cachee = true;
            if (_ListView != null) _ListView.DispositionColonnes();
        }

        /// <summary>La colonne est de nouveau affichée.</summary>
        public void Montrer()
        {
            _Cachee = false;
            if (_ListView != null) _ListView.DispositionColonnes();
        }

        [Browsable(false)]
        public bool Cachee { get { return _Cachee; } }

        internal void Attacher(BListView liste)
        {
            if (liste == null && _Control.Parent != null) _Control.Parent.Controls.Remove(_Control);
            _ListView = liste;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _Control.Dispose();
            base.Dispose(disposing);
        }

        public override string ToString() { return _Text; }

        /// <summary>Le contrôle qui dessine l'en-tête d'une colonne.</summary>
        internal class EnTeteColonne : Panel
        {
            readonly BColumnHeader _Colonne;
            ToolTip _Bulle;
            int _DebutRedim = -1;

            public EnTeteColonne(BColumnHeader colonne)
            {
                _Colonne = colonne;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
                BackColor = SystemColors.Control;
            }

            internal void MettreBulle()
            {
                string texte = _Colonne._InfoToolTip;
                if (string.IsNullOrEmpty(texte))
                {
                    if (_Bulle != null) _Bulle.SetToolTip(this, "");
                    return;
                }
                if (_Bulle == null) _Bulle = new ToolTip();
                _Bulle.SetToolTip(this, System.Text.RegularExpressions.Regex.Replace(texte, @"\?IMG<[^>]*>\s*", "• "));
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Rectangle r = ClientRectangle;
                using (Brush fond = new SolidBrush(BackColor)) g.FillRectangle(fond, r);
                ControlPaint.DrawBorder3D(g, r, Border3DStyle.Etched, Border3DSide.Right | Border3DSide.Bottom);
                Rectangle texte = new Rectangle(r.X + 3 + _Colonne._Marge.X, r.Y + _Colonne._Marge.Y,
                    r.Width - 6 + _Colonne._Marge.Width, r.Height + _Colonne._Marge.Height);
                int fleche = _Colonne._ImageIndex;
                if (fleche == 0 || fleche == 1)
                {
                    int x = texte.Right - 9, y = r.Height / 2;
                    Point[] p = fleche == 0
                        ? new[] { new Point(x, y + 2), new Point(x + 7, y + 2), new Point(x + 3, y - 2) }
                        : new[] { new Point(x, y - 2), new Point(x + 7, y - 2), new Point(x + 3, y + 2) };
                    g.FillPolygon(SystemBrushes.ControlDarkDark, p);
                    texte.Width -= 11;
                }
                TextRenderer.DrawText(g, _Colonne._Text, _Colonne.Font, texte, _Colonne._ForeColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.Left | TextFormatFlags.SingleLine);
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (_DebutRedim >= 0)
                {
                    _Colonne.Width = Math.Max(8, e.X);
                    return;
                }
                Cursor = e.X >= Width - 4 ? Cursors.VSplit : Cursors.Default;
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button == MouseButtons.Left && e.X >= Width - 4) _DebutRedim = e.X;
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (_DebutRedim >= 0)
                {
                    _DebutRedim = -1;
                    return;
                }
                if (e.Button == MouseButtons.Left && _Colonne._ListView != null)
                    _Colonne._ListView.ClicEnTete(_Colonne);
            }
        }
    }

    /// <summary>Les colonnes d'une liste, dans l'ordre de leurs cases.</summary>
    public class BColumnHeaderCollection : CollectionBase
    {
        readonly BListView _Liste;

        internal BColumnHeaderCollection(BListView liste)
        {
            _Liste = liste;
        }

        public BColumnHeader this[int index]
        {
            get { return (BColumnHeader)List[index]; }
        }

        public int Add(BColumnHeader Colonne)
        {
            return List.Add(Colonne);
        }

        public void AddRange(BColumnHeader[] Colonnes)
        {
            foreach (BColumnHeader c in Colonnes) if (!Contains(c)) List.Add(c);
        }

        public bool Contains(BColumnHeader Colonne) { return List.Contains(Colonne); }

        public int IndexOf(BColumnHeader Colonne) { return List.IndexOf(Colonne); }

        public void Insert(int index, BColumnHeader Colonne) { List.Insert(index, Colonne); }

        public void Remove(BColumnHeader Colonne) { List.Remove(Colonne); }

        protected override void OnInsertComplete(int index, object value)
        {
            base.OnInsertComplete(index, value);
            ((BColumnHeader)value).Attacher(_Liste);
            _Liste.DispositionColonnes();
        }

        protected override void OnRemoveComplete(int index, object value)
        {
            base.OnRemoveComplete(index, value);
            ((BColumnHeader)value).Attacher(null);
            _Liste.DispositionColonnes();
        }

        protected override void OnClear()
        {
            foreach (BColumnHeader c in InnerList) c.Attacher(null);
            base.OnClear();
        }

        protected override void OnClearComplete()
        {
            base.OnClearComplete();
            _Liste.DispositionColonnes();
        }
    }
}
