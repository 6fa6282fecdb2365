/*
 * Lays out, paints and drives the rows of the list from the mouse and the keyboard. Visibles holds
 * the indexes of Items in display order, so a row's rank in Visibles is its screen order;
 * _VScroll.Value is the rank of the first row shown, and _HScroll.Value is the horizontal offset
 * in pixels. A column's "position" is its rank among the non-hidden columns, while its cells are
 * read through its index in _Columns. ZoneLignes depends on which scroll bars are visible, so
 * DispositionColonnes must run after any change to columns, rows or size before painting or
 * hit-testing give correct results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Listes
{
    public partial class BListView
    {
        /// <summary>
        /// Pixels per tree level; it is also the width of the zone around the expand box that a
        /// click toggles.
        /// </summary>
        const int Indentation = 14;

        /// <summary>Les colonnes affichées, dans l'ordre de l'affichage.</summary>
        internal List<BColumnHeader> ColonnesAffichees()
        {
            // Rebuilt on each call from _Columns order, skipping hidden ones; for columns A, B
            // (hidden), C, column C keeps Index 2 but has position 1.
            List<BColumnHeader> l = new List<BColumnHeader>();
            foreach (BColumnHeader c in _Columns) if (!c.Cachee) l.Add(c);
            return l;
        }

        internal int PositionAffichee(BColumnHeader colonne)
        {
            // -1 when the column is hidden or not in this list.
            return ColonnesAffichees().IndexOf(colonne);
        }

        /// <summary>La colonne affichée à la position Pos, ou null.</summary>
        public BColumnHeader ColonneAffichee(int Pos)
        {
            List<BColumnHeader> l = ColonnesAffichees();
            return Pos >= 0 && Pos < l.Count ? l[Pos] : null;
        }

        /// <summary>
        /// The header band takes no height when it is hidden, so rows start at the top.
        /// </summary>
        int HauteurEnTete { get { return _HeaderVisible ? _TailleHeader : 0; } }

        /// <summary>
        /// The totals line takes one row height, carved out of the bottom of the row area.
        /// </summary>
        int HauteurTotal { get { return _LigneTotal ? _Tailleligne : 0; } }

        /// <summary>La zone des lignes (sous les en-têtes, au-dessus de la ligne des totaux et des barres de défilement).</summary>
        Rectangle ZoneLignes
        {
            get
            {
                // Reads Visible on the scroll bars, so the result is only right once
                // DispositionColonnes has decided them.
                int droite = _VScroll.Visible ? _VScroll.Width : 0;
                int bas = _HScroll.Visible ? _HScroll.Height : 0;
                return new Rectangle(0, HauteurEnTete, Math.Max(0, ClientSize.Width - droite),
                    Math.Max(0, ClientSize.Height - HauteurEnTete - bas - HauteurTotal));
            }
        }

        /// <summary>
        /// Never less than 1, so paging keys and the scroll bar's LargeChange stay non-zero even
        /// when the area is shorter than a row; 100 px with 18 px rows gives 5.
        /// </summary>
        int LignesParPage { get { return Math.Max(1, ZoneLignes.Height / _Tailleligne); } }

        int LargeurTotale
        {
            get
            {
                int l = 0;
                foreach (BColumnHeader c in ColonnesAffichees()) l += c.Width;
                return l;
            }
        }

        /// <summary>Place les en-têtes et les barres de défilement selon les colonnes et la taille de la liste.</summary>
        internal void DispositionColonnes()
        {
            // Setters and OnLayout can call this before the header band exists.
            if (_BandeEnTetes == null) return;
            int nb = Visibles.Count;
            int largeur = LargeurTotale;
            // The vertical bar is decided first; the horizontal test then subtracts its width, and
            // if only the horizontal bar is needed the vertical test is redone with the height
            // that bar takes.
            bool vs = nb * _Tailleligne > ClientSize.Height - HauteurEnTete - HauteurTotal;
            bool hs = largeur > ClientSize.Width - (vs ? _VScroll.Width : 0);
            if (!vs && hs) vs = nb * _Tailleligne > ClientSize.Height - HauteurEnTete - HauteurTotal - _HScroll.Height;
            _VScroll.Visible = vs;
            _HScroll.Visible = hs;
            Rectangle z = ZoneLignes;
            if (vs)
            {
                _VScroll.SetBounds(ClientSize.Width - _VScroll.Width, 0, _VScroll.Width, ClientSize.Height - (hs ? _HScroll.Height : 0));
                _VScroll.Minimum = 0;
                _VScroll.LargeChange = LignesParPage;
                _VScroll.SmallChange = 1;
                // With Maximum = nb - 1 and LargeChange = LignesParPage, the highest value a user
                // can reach is nb - LignesParPage; the clamp keeps Value there after rows are
                // removed or the area grows, e.g. 50 rows at 10 per page allow at most 40.
                _VScroll.Maximum = Math.Max(0, nb - 1);
                if (_VScroll.Value > Math.Max(0, nb - LignesParPage)) _VScroll.Value = Math.Max(0, nb - LignesParPage);
            }
            else if (_VScroll.Value != 0) _VScroll.Value = 0;
            if (hs)
            {
                _HScroll.SetBounds(0, ClientSize.Height - _HScroll.Height, z.Width, _HScroll.Height);
                _HScroll.Minimum = 0;
                _HScroll.LargeChange = Math.Max(1, z.Width);
                _HScroll.SmallChange = 20;
                // Maximum is the total column width and LargeChange the visible width, so
                // scrolling stops once the last column's right edge is in view.
                _HScroll.Maximum = Math.Max(0, largeur);
            }
            else if (_HScroll.Value != 0) _HScroll.Value = 0;

            _BandeEnTetes.Visible = _HeaderVisible;
            _BandeEnTetes.SetBounds(0, 0, z.Width, HauteurEnTete);
            // Header controls start at minus the horizontal offset so they scroll with the cells
            // below them.
            int x = -(hs ? _HScroll.Value : 0);
            foreach (BColumnHeader c in _Columns)
            {
                Control ct = c.Control;
                if (c.Cachee)
                {
                    // Hidden columns keep their header control in the band, only invisible.
                    ct.Visible = false;
                    continue;
                }
                // Header controls are added to the band when first placed.
                if (ct.Parent != _BandeEnTetes) _BandeEnTetes.Controls.Add(ct);
                ct.SetBounds(x, 0, c.Width, HauteurEnTete);
                ct.Visible = true;
                x += c.Width;
            }
            PlacerSaisie();
            Invalidate();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Every layout pass, including resizes, recomputes bars and header positions.
            DispositionColonnes();
        }

        /// <summary>Fait défiler pour que la ligne Index (de Items) soit montrée.</summary>
        void RendreVisible(int index)
        {
            // pos is the row's rank on screen; nothing happens if the row is filtered out or
            // everything fits without a vertical bar.
            int pos = Visibles.IndexOf(index);
            if (pos < 0 || !_VScroll.Visible) return;
            int premier = _VScroll.Value;
            if (pos < premier) _VScroll.Value = pos;
            else if (pos >= premier + LignesParPage) _VScroll.Value = Math.Min(_VScroll.Maximum, pos - LignesParPage + 1);
        }

        int PremiereLigneMontree { get { return _VScroll.Visible ? _VScroll.Value : 0; } }

        int DecalageX { get { return _HScroll.Visible ? _HScroll.Value : 0; } }

        /// <summary>Le rectangle de la case de la ligne Index (de Items) et de la colonne affichée Pos (vide si elle n'est pas montrée).</summary>
        internal Rectangle RectangleCase(int index, int pos)
        {
            int rang = Visibles.IndexOf(index) - PremiereLigneMontree;
            // LignesParPage + 1 is allowed because the paint loop also draws the partly visible
            // row at the bottom.
            if (rang < 0 || rang >= LignesParPage + 1) return Rectangle.Empty;
            List<BColumnHeader> cols = ColonnesAffichees();
            if (pos < 0 || pos >= cols.Count) return Rectangle.Empty;
            int x = -DecalageX;
            // x is the sum of widths of the displayed columns before pos, shifted by the
            // horizontal scroll.
            for (int i = 0; i < pos; i++) x += cols[i].Width;
            Rectangle z = ZoneLignes;
            return new Rectangle(x, z.Y + rang * _Tailleligne, cols[pos].Width, _Tailleligne);
        }

        /// <summary>La ligne (index de Items) et la colonne affichée sous un point ; -1 hors des lignes.</summary>
        void Toucher(Point p, out int index, out int pos, out int xDansCase)
        {
            index = -1;
            pos = -1;
            xDansCase = 0;
            Rectangle z = ZoneLignes;
            if (!z.Contains(p)) return;
            // Rank from the point's height plus the first shown row; past the last row index stays
            // -1 while the column is still found.
            int rang = (p.Y - z.Y) / _Tailleligne + PremiereLigneMontree;
            if (rang >= 0 && rang < Visibles.Count) index = Visibles[rang];
            int x = -DecalageX;
            List<BColumnHeader> cols = ColonnesAffichees();
            for (int i = 0; i < cols.Count; i++)
            {
                if (p.X >= x && p.X < x + cols[i].Width)
                {
                    pos = i;
                    // Offset inside the cell; OnMouseDown uses it to test clicks on the tree
                    // expand box.
                    xDansCase = p.X - x;
                    break;
                }
                x += cols[i].Width;
            }
        }

        /// <summary>La ligne (index dans Items) et la colonne sous un point de la liste ; faux hors des lignes.</summary>
        public bool CaseSous(Point Point, out int Ligne, out BColumnHeader Colonne)
        {
            int pos, x;
            Toucher(Point, out Ligne, out pos, out x);
            // Colonne can be null when the point is beside the last column while Ligne is valid.
            Colonne = ColonneAffichee(pos);
            return Ligne >= 0;
        }

        BColumnHeader ColonneArbre
        {
            get
            {
                // TreeColumn is used only if it is shown and belongs to this list; otherwise the
                // first displayed column carries the tree.
                if (TreeColumn != null && !TreeColumn.Cachee && _Columns.Contains(TreeColumn)) return TreeColumn;
                List<BColumnHeader> l = ColonnesAffichees();
                return l.Count > 0 ? l[0] : null;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Rectangle z = ZoneLignes;
            // Clears everything below the header band, the totals line included.
            g.FillRectangle(SystemBrushes.Window, new Rectangle(0, z.Y, ClientSize.Width, ClientSize.Height - z.Y));
            List<BColumnHeader> cols = ColonnesAffichees();
            List<int> vis = Visibles;
            bool arbre = EstArbre;
            BColumnHeader colArbre = arbre ? ColonneArbre : null;
            int premier = PremiereLigneMontree;
            // Clipping to the row area keeps the extra partial row from spilling over the totals
            // line or the scroll bars.
            g.SetClip(z);
            // Stripes follow the absolute rank premier + rang, so they do not swap colours when
            // the list scrolls.
            for (int rang = 0; rang <= LignesParPage && premier + rang < vis.Count; rang++)
            {
                int index = vis[premier + rang];
                BListViewItem item = _Items[index];
                Rectangle ligne = new Rectangle(z.X, z.Y + rang * _Tailleligne, z.Width, _Tailleligne);
                DessinerLigne(g, item, index, ligne, cols, colArbre, (premier + rang) % 2 == 0, false);
            }
            g.ResetClip();
            if (_LigneTotal)
            {
                // The totals line sits just under the row area because ZoneLignes already left out
                // HauteurTotal.
                Rectangle ligne = new Rectangle(z.X, z.Bottom, z.Width, _Tailleligne);
                g.SetClip(ligne);
                // Index -1 keeps the totals line from ever looking selected or hovered, and null
                // gives it no tree indent.
                DessinerLigne(g, donneeTotal, -1, ligne, cols, null, false, true);
                using (Pen p = new Pen(ColorGrille)) g.DrawLine(p, ligne.X, ligne.Y, ligne.Right, ligne.Y);
                g.ResetClip();
            }
        }

        void DessinerLigne(Graphics g, BListViewItem item, int index, Rectangle ligne, List<BColumnHeader> cols,
            BColumnHeader colArbre, bool pair, bool total)
        {
            // Background order: totals colour, else stripe colour (Metro uses one colour for all
            // rows), then hover, then selection on top.
            bool selection = !total && index == _Selected && index >= 0;
            Color fond = total ? ColorFondTotal : (Metro ? BackColor_ligne2 : (pair ? BackColor_ligne1 : BackColor_ligne2));
            if (!total && index == _Survol && !selection) fond = ColorPreSelectFond;
            if (selection) fond = ColorSelectFond;
            Color encre = total ? ColorTotal : (pair ? ForeColor_ligne1 : ForeColor_ligne2);
            // A disabled list draws all text in the disabled colour, overriding stripes and
            // totals.
            if (!Enabled) encre = ColorDisable;
            using (Brush b = new SolidBrush(fond)) g.FillRectangle(b, ligne);

            int x = ligne.X - DecalageX;
            Pen grille = new Pen(ColorGrille);
            try
            {
                for (int pos = 0; pos < cols.Count; pos++)
                {
                    BColumnHeader col = cols[pos];
                    Rectangle cas = new Rectangle(x, ligne.Y, col.Width, ligne.Height);
                    // x advances before the visibility test so cells after a skipped one stay in
                    // place.
                    x += col.Width;
                    // Cells wholly outside the row's width are not drawn.
                    if (cas.Right < ligne.X || cas.X > ligne.Right) continue;
                    DessinerCase(g, item, col, cas, encre, fond, col == colArbre, total);
                    // The focus rectangle marks the current column of the selected row, only while
                    // cell editing is on and the list has focus.
                    if (selection && SaisieBox && pos == _ColSelect && Focused)
                        ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(cas, -1, -1));
                    if (GrillVertical && !Metro) g.DrawLine(grille, cas.Right - 1, cas.Y, cas.Right - 1, cas.Bottom - 1);
                }
                if (!Metro) g.DrawLine(grille, ligne.X, ligne.Bottom - 1, ligne.Right, ligne.Bottom - 1);
                if (selection)
                    using (Pen p = new Pen(ColorSelectContour)) g.DrawRectangle(p, ligne.X, ligne.Y, ligne.Width - 1, ligne.Height - 1);
            }
            finally
            {
                grille.Dispose();
            }
        }

        void DessinerCase(Graphics g, BListViewItem item, BColumnHeader col, Rectangle cas, Color encre, Color fond, bool arbre, bool total)
        {
            // Cells are read by the column's index in _Columns, not by its displayed position; a
            // row with a shorter data array gets no module.
            int c = _Columns.IndexOf(col);
            BListViewModule module = c >= 0 && c < item.data.Length ? item.data[c] : null;
            // Totals use SFont, then ColFont, then the list font; other rows use ColFont, then the
            // list font.
            Font police = total ? (col.SFont ?? col.ColFont ?? Font) : (col.ColFont ?? Font);
            if (!col.ColForeColor.IsEmpty && !total && Enabled) encre = col.ColForeColor;
            Rectangle texte = Rectangle.Inflate(cas, -2, 0);
            if (arbre)
            {
                // Level 1 gets no indent; level 2 shifts by 14 px and then by one more Indentation
                // for the box, so its text starts 28 px in.
                int decal = (item.NiveauAbs - 1) * Indentation;
                if (item.Noeud)
                {
                    Rectangle bouton = new Rectangle(texte.X + decal + 1, cas.Y + (cas.Height - 9) / 2, 9, 9);
                    g.FillRectangle(SystemBrushes.Window, bouton);
                    g.DrawRectangle(SystemPens.ControlDark, bouton);
                    g.DrawLine(SystemPens.ControlText, bouton.X + 2, bouton.Y + 4, bouton.X + 6, bouton.Y + 4);
                    // The horizontal bar makes a minus; a collapsed node adds the vertical bar to
                    // show a plus.
                    if (item.Replie) g.DrawLine(SystemPens.ControlText, bouton.X + 4, bouton.Y + 2, bouton.X + 4, bouton.Y + 6);
                }
                decal += Indentation;
                texte.X += decal;
                texte.Width -= decal;
            }
            // Apparence selects a BStyle in _StyleCase; a negative or too large value leaves the
            // cell unstyled.
            if (module != null && module.Apparence >= 0 && module.Apparence < _StyleCase.Count)
            {
                BStyle style = _StyleCase[module.Apparence];
                bool sel = !total && _Items.IndexOf(item) == _Selected;
                // On the selected row the style's background is painted only if it has a selection
                // background, so the row's selection colour shows otherwise.
                Color fondStyle = sel && !style.SelectBackColor.IsEmpty ? style.SelectBackColor : (sel ? Color.Empty : style.BackColor);
                if (!fondStyle.IsEmpty)
                    using (Brush b = new SolidBrush(fondStyle)) g.FillRectangle(b, cas);
                Color encreStyle = sel && !style.SelectForeColor.IsEmpty ? style.SelectForeColor : style.ForeColor;
                if (!encreStyle.IsEmpty) encre = encreStyle;
                Font policeStyle = sel && style.SelectFont != null ? style.SelectFont : style.Font;
                if (policeStyle != null) police = policeStyle;
                if (!style.CadreColor.IsEmpty)
                    using (Pen p = new Pen(style.CadreColor)) g.DrawRectangle(p, cas.X, cas.Y, cas.Width - 2, cas.Height - 2);
                Image image = style.Image(SmallImageList);
                if (image != null)
                {
                    // The icon is square, at least 8 px, at most 2 px less than the cell height,
                    // and pushes the text to its right.
                    int h = Math.Min(Math.Max(8, style.IconSize), cas.Height - 2);
                    g.DrawImage(image, new Rectangle(texte.X, cas.Y + (cas.Height - h) / 2, h, h));
                    texte.X += h + 2;
                    texte.Width -= h + 2;
                }
            }
            // Styles and icons are drawn even when there is no text; a missing module draws
            // nothing more.
            if (module == null || texte.Width <= 0) return;
            string s = TexteCase(item, col, total);
            if (s.Length == 0) return;
            TextFormatFlags f = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
            ContentAlignment a = col.ColAlign;
            // Numbers are right-aligned by default only while ColAlign was never set and the
            // column has no procStyle.
            if (!col.ColAlignDonne && col.procStyle == null && BListViewModule.EstNombre(module.Valeur)) a = ContentAlignment.MiddleRight;
            if (a == ContentAlignment.MiddleRight || a == ContentAlignment.TopRight || a == ContentAlignment.BottomRight) f |= TextFormatFlags.Right;
            else if (a == ContentAlignment.MiddleCenter || a == ContentAlignment.TopCenter || a == ContentAlignment.BottomCenter) f |= TextFormatFlags.HorizontalCenter;
            // The bold font is created here for totals and node rows and disposed just after
            // drawing; fonts taken from columns or styles are not disposed.
            if (total || item.Noeud) police = new Font(police, FontStyle.Bold);
            TextRenderer.DrawText(g, s, police, texte, encre, f);
            if (total || item.Noeud) police.Dispose();
        }

        #region Souris et clavier

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index, pos, x;
            Toucher(e.Location, out index, out pos, out x);
            // Repaints only when the hovered row changes, not on every mouse move.
            if (index != _Survol)
            {
                _Survol = index;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_Survol != -1)
            {
                _Survol = -1;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!Focused && !ContainsFocus) Focus();
            base.OnMouseDown(e);
            int index, pos, x;
            Toucher(e.Location, out index, out pos, out x);
            if (index < 0) return;
            BListViewItem item = _Items[index];
            // The expand box zone spans x from decal to decal + 14, where decal adds the 2 px text
            // margin; at level 1 that is 2 to 15.
            if (item.Noeud && EstArbre && ColonneAffichee(pos) == ColonneArbre)
            {
                int decal = (item.NiveauAbs - 1) * Indentation + 2;
                if (x >= decal && x < decal + Indentation)
                {
                    BasculerNoeud(index);
                    return;
                }
            }
            // Read before the selection changes, so a single click on the already selected cell
            // opens the editor, while the first click only selects.
            bool dejaSelectionnee = index == _Selected && pos == _ColSelect;
            SelectionnerLigne(index, true);
            if (pos >= 0) _ColSelect = pos;
            Invalidate();
            if (e.Button == MouseButtons.Left && e.Clicks == 1 && dejaSelectionnee)
            {
                BColumnHeader col = ColonneAffichee(pos);
                if (SaisieBox && col != null && col.ColonneEdit) EditCase(index, pos);
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int index, pos, x;
            Toucher(e.Location, out index, out pos, out x);
            if (index < 0) return;
            BColumnHeader col = ColonneAffichee(pos);
            // Double-click order: edit an editable cell, else toggle a node, else run the
            // DoubleClic button if enabled.
            if (SaisieBox && col != null && col.ColonneEdit)
            {
                EditCase(index, pos);
                return;
            }
            if (_Items[index].Noeud)
            {
                BasculerNoeud(index);
                return;
            }
            if (DoubleClic != null && DoubleClic.Enabled) DoubleClic.PerformClick();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!_VScroll.Visible) return;
            // Each wheel event moves 3 rows whatever the size of Delta, clamped to 0 through Count
            // - LignesParPage.
            int v = _VScroll.Value - Math.Sign(e.Delta) * 3;
            _VScroll.Value = Math.Max(0, Math.Min(Math.Max(0, Visibles.Count - LignesParPage), v));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                // Claiming these keys keeps the form from using them for focus moves or its accept
                // button, so they reach OnKeyDown.
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.Home:
                case Keys.End:
                case Keys.Enter:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            List<int> vis = Visibles;
            // With no selection rang is -1; Down then selects the first row and Up is clamped to
            // it.
            int rang = vis.IndexOf(_Selected);
            int nouveau = rang;
            switch (e.KeyCode)
            {
                case Keys.Up: nouveau = rang - 1; break;
                case Keys.Down: nouveau = rang + 1; break;
                case Keys.PageUp: nouveau = rang - LignesParPage; break;
                case Keys.PageDown: nouveau = rang + LignesParPage; break;
                case Keys.Home: nouveau = 0; break;
                case Keys.End: nouveau = vis.Count - 1; break;
                case Keys.Left:
                    // Left moves to the previous column; at the first column it collapses an
                    // expanded node.
                    if (_ColSelect > 0) ColSelect = _ColSelect - 1;
                    else if (SelectedItem != null && SelectedItem.Noeud && !SelectedItem.Replie) BasculerNoeud(_Selected);
                    e.Handled = true;
                    return;
                case Keys.Right:
                    // Right expands a collapsed node first, and only otherwise moves to the next
                    // column.
                    if (SelectedItem != null && SelectedItem.Noeud && SelectedItem.Replie) BasculerNoeud(_Selected);
                    else if (_ColSelect < ColonnesAffichees().Count - 1) ColSelect = _ColSelect + 1;
                    e.Handled = true;
                    return;
                case Keys.Enter:
                case Keys.F2:
                    {
                        BColumnHeader col = ColonneAffichee(_ColSelect);
                        if (SaisieBox && col != null && col.ColonneEdit && _Selected >= 0) EditCase(_Selected, _ColSelect);
                        else if (e.KeyCode == Keys.Enter && DoubleClic != null && DoubleClic.Enabled) DoubleClic.PerformClick();
                        e.Handled = true;
                        return;
                    }
                default:
                    return;
            }
            if (vis.Count == 0) return;
            // The target rank is clamped into the visible rows, so PageDown near the end stops on
            // the last row.
            nouveau = Math.Max(0, Math.Min(vis.Count - 1, nouveau));
            SelectionnerLigne(vis[nouveau], true);
            e.Handled = true;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        /// <summary>Un clic sur l'en-tête d'une colonne : tri sur cette colonne.</summary>
        internal void ClicEnTete(BColumnHeader colonne)
        {
            if (!HeaderCliquable) return;
            // A column showing the ascending arrow (0) switches to descending (1); any other state
            // sorts ascending.
            int sens = colonne.ImageIndex == 0 ? 1 : 0;
            // Only one column keeps a sort arrow.
            foreach (BColumnHeader c in _Columns) if (c != colonne && (c.ImageIndex == 0 || c.ImageIndex == 1)) c.ImageIndex = -1;
            colonne.ImageIndex = sens;
            Trier(colonne, sens == 0);
        }

        /// <summary>Trie la liste sur la colonne (ses dérivées liées à des données relisent dans cet ordre).</summary>
        protected virtual void Trier(BColumnHeader Colonne, bool Croissant)
        {
            int c = _Columns.IndexOf(Colonne);
            // A tree list or a column not in this list is left unsorted.
            if (c < 0 || EstArbre) return;
            object reference = ChampDeReference;
            BListViewItem selection = SelectedItem;
            List<BListViewItem> l = new List<BListViewItem>();
            foreach (BListViewItem item in _Items) l.Add(item);
            Comparison<BListViewItem> cmp = (a, b) =>
            {
                object va = a.data.Length > c && a.data[c] != null ? a.data[c].Valeur : null;
                object vb = b.data.Length > c && b.data[c] != null ? b.data[c].Valeur : null;
                int r = Comparer(va, vb);
                return Croissant ? r : -r;
            };
            // Tri stable : à égalité, l'ordre d'avant.
            List<KeyValuePair<int, BListViewItem>> indexees = new List<KeyValuePair<int, BListViewItem>>();
            for (int i = 0; i < l.Count; i++) indexees.Add(new KeyValuePair<int, BListViewItem>(i, l[i]));
            // List.Sort is not stable, so ties fall back to the previous position to keep equal
            // rows in their old order.
            indexees.Sort((a, b) => { int r = cmp(a.Value, b.Value); return r != 0 ? r : a.Key.CompareTo(b.Key); });
            _Items.Clear();
            foreach (var kv in indexees) _Items.Add(kv.Value);
            _NbItemsConnus = -1;
            // The selection follows its item to its new index rather than staying on the old row
            // number.
            _Selected = selection == null ? -1 : _Items.IndexOf(selection);
            Invalidate();
        }

        internal static int Comparer(object a, object b)
        {
            bool na = a == null || a is DBNull, nb = b == null || b is DBNull;
            // null and DBNull compare equal to each other and sort before every value.
            if (na || nb) return na == nb ? 0 : (na ? -1 : 1);
            if (BListViewModule.EstNombre(a) && BListViewModule.EstNombre(b))
                return BListViewModule.EnDecimal(a).CompareTo(BListViewModule.EnDecimal(b));
            IComparable ca = a as IComparable;
            if (ca != null && a.GetType() == b.GetType()) return ca.CompareTo(b);
            // Mixed or non-comparable types fall back to a case-insensitive comparison of their
            // text in the current culture.
            return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCultureIgnoreCase);
        }

        #endregion
    }
}
