/*
 * Draws combo-box rows itself so that they can alternate colours, and builds two lists on top of
 * it. One list holds the values of an enum found by type name; the other holds labels keyed by
 * strings. In both lists each row is a private Element object whose ToString gives the shown text.
 * A hiding SelectedItem converts between that row and the enum value or key, and setting
 * SelectedItem searches the rows to pick a SelectedIndex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using LoadResources;
using TemplateObjet;

namespace VegaControl
{
    /// <summary>
    /// Une liste déroulante aux lignes de couleurs alternées (BackColor_ligne1/ForeColor_ligne1 pour les lignes paires,
    /// BackColor_ligne2/ForeColor_ligne2 pour les impaires) ; la ligne choisie prend les couleurs de sélection du système.
    /// </summary>
    public class VComboBox : ComboBox
    {
        /// <summary>
        /// Both row styles start with the window colours, so the rows do not alternate until one of
        /// the four properties below changes.
        /// </summary>
        Color _Fond1 = SystemColors.Window, _Fond2 = SystemColors.Window;
        Color _Ecriture1 = SystemColors.WindowText, _Ecriture2 = SystemColors.WindowText;

        public VComboBox()
        {
            // OwnerDrawFixed makes the control call OnDrawItem for every row, all of the same
            // height, instead of drawing the rows itself.
            DrawMode = DrawMode.OwnerDrawFixed;
        }

        public Color BackColor_ligne1 { get { return _Fond1; } set { _Fond1 = value; Invalidate(); } }
        public Color BackColor_ligne2 { get { return _Fond2; } set { _Fond2 = value; Invalidate(); } }
        public Color ForeColor_ligne1 { get { return _Ecriture1; } set { _Ecriture1 = value; Invalidate(); } }
        public Color ForeColor_ligne2 { get { return _Ecriture2; } set { _Ecriture2 = value; Invalidate(); } }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // An index of -1 means there is no row to draw, for example an empty list, so the
            // default drawing is used.
            if (e.Index < 0)
            {
                base.OnDrawItem(e);
                return;
            }
            bool choisie = (e.State & DrawItemState.Selected) != 0;
            // Even indexes take the first colours and odd ones the second: row 0 uses _Fond1, row
            // 1 uses _Fond2, row 2 uses _Fond1 again. A selected row uses the highlight colours
            // whatever its index.
            Color fond = choisie ? SystemColors.Highlight : (e.Index % 2 == 0 ? _Fond1 : _Fond2);
            Color ecriture = choisie ? SystemColors.HighlightText : (e.Index % 2 == 0 ? _Ecriture1 : _Ecriture2);
            using (SolidBrush pinceau = new SolidBrush(fond))
                e.Graphics.FillRectangle(pinceau, e.Bounds);
            // GetItemText returns the row's ToString here, so the Element classes below choose the
            // shown text. The control font is used when the event gives none, and long text ends
            // with an ellipsis.
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font ?? Font, e.Bounds, ecriture, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
        }
    }

    /// <summary>
    /// La liste des valeurs d'une énumération : Enumeration est le nom complet du type (« Espace.Type » ou « Espace.Type, Assemblage ») ;
    /// chaque ligne montre la description de la valeur (EnumDescription) ; SelectedItem est la valeur choisie (la première dès le remplissage).
    /// </summary>
    public class AvComboBoxEnum : VComboBox
    {
        /// <summary>Une ligne : la valeur et son texte.</summary>
        class Element
        {
            public readonly Enum Valeur;
            public Element(Enum Valeur) { this.Valeur = Valeur; }
            /// <summary>
            /// Each row shows the enum value's description rather than the member name.
            /// </summary>
            public override string ToString() { return EnumDescription.ReturnDescription(Valeur); }
        }

        string _Enumeration = "";

        public AvComboBoxEnum()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        [DefaultValue("")]
        public string Enumeration
        {
            get { return _Enumeration; }
            set
            {
                _Enumeration = value ?? "";
                // The list is emptied and the name stored before the type lookup, so an unknown
                // name that makes TrouverType throw still leaves an empty list.
                Items.Clear();
                Type type = TrouverType(_Enumeration);
                if (type == null) return;
                // Enum.GetValues returns one entry for each member name, so two names with the
                // same value would give two equal boxed values. The set keeps only the first of
                // them.
                HashSet<object> vues = new HashSet<object>();
                foreach (object valeur in Enum.GetValues(type))
                    if (vues.Add(valeur)) Items.Add(new Element((Enum)valeur));
                // A filled list always starts with its first value chosen.
                if (Items.Count > 0) SelectedIndex = 0;
            }
        }

        /// <summary>La valeur d'énumération choisie (null sans choix) ; l'affecter choisit sa ligne.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new object SelectedItem
        {
            get
            {
                Element e = base.SelectedItem as Element;
                return e == null ? null : e.Valeur;
            }
            set
            {
                // A row matches when it equals the value or has the same numeric value, so an int
                // 2 selects the member whose value is 2. A value that cannot be converted gives
                // null, which never equals a number.
                for (int i = 0; i < Items.Count; i++)
                    if (Equals(((Element)Items[i]).Valeur, value) || (value != null && Convert.ToInt64(((Element)Items[i]).Valeur) == ConvertirEnNombre(value)))
                    {
                        SelectedIndex = i;
                        return;
                    }
                // A value found in no row, or null, clears the choice.
                SelectedIndex = -1;
            }
        }

        static long? ConvertirEnNombre(object valeur)
        {
            try { return Convert.ToInt64(valeur); }
            catch { return null; }
        }

        /// <summary>Le type nommé, cherché dans les assemblages chargés s'il n'a pas de nom d'assemblage.</summary>
        static Type TrouverType(string nom)
        {
            // An empty name means no enum, and the list stays empty.
            if (nom == "") return null;
            Type type = Type.GetType(nom, false);
            if (type != null && type.IsEnum) return type;
            // Type.GetType only searches the calling assembly and mscorlib unless the name
            // includes an assembly. The part before the first comma is therefore searched again in
            // every loaded assembly.
            string court = nom.Split(',')[0].Trim();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = a.GetType(court, false);
                if (type != null && type.IsEnum) return type;
            }
            throw new ArgumentException(LoadPack.StringFormat("L'énumération « {0} » n'existe pas", nom));
        }
    }

    /// <summary>
    /// Une liste de libellés indexés par une clé : Values (clé → libellé) la remplit, dans l'ordre du dictionnaire ;
    /// SelectedItem est la clé choisie (null sans choix) ; l'affecter choisit sa ligne.
    /// </summary>
    public class AvComboBoxMap : VComboBox
    {
        class Element
        {
            public readonly string Cle, Libelle;
            public Element(string Cle, string Libelle) { this.Cle = Cle; this.Libelle = Libelle; }
            public override string ToString() { return Libelle; }
        }

        Dictionary<string, string> _Values = new Dictionary<string, string>();

        public AvComboBoxMap()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Dictionary<string, string> Values
        {
            get { return _Values; }
            set
            {
                // The chosen key is read before the rows are rebuilt and applied again afterwards.
                // The same key stays chosen if the new dictionary still has it; otherwise nothing
                // is chosen.
                object choix = SelectedItem;
                _Values = value ?? new Dictionary<string, string>();
                Items.Clear();
                foreach (KeyValuePair<string, string> kv in _Values)
                    Items.Add(new Element(kv.Key, kv.Value));
                SelectedItem = choix;
            }
        }

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public new object SelectedItem
        {
            get
            {
                Element e = base.SelectedItem as Element;
                return e == null ? null : e.Cle;
            }
            set
            {
                // The value is compared as text, so an int 5 selects the row whose key is "5".
                string cle = value == null ? null : Convert.ToString(value);
                for (int i = 0; i < Items.Count; i++)
                    if (((Element)Items[i]).Cle == cle)
                    {
                        SelectedIndex = i;
                        return;
                    }
                SelectedIndex = -1;
            }
        }
    }
}
