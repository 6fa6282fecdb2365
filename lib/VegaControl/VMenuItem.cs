/*
 * Draws context-menu items itself, with a coloured strip on the left that holds the item's image
 * or check mark. Each VMenuItem finds its root menu by walking up its parents. When that menu is a
 * VContextMenu, it gives the strip colour and a fallback image. OnMeasureItem and OnDrawItem use
 * the same strip width and the same text, including the shortcut, so the measured size fits what
 * is drawn.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VegaControl
{
    /// <summary>
    /// Un menu contextuel dont les éléments dessinés par eux-mêmes (VMenuItem.OwnerDraw) ont une barre de gauche de la couleur
    /// ColorBar, où se dessine leur image (ou IconMenu, l'image du menu, pour ceux qui n'en ont pas).
    /// </summary>
    public class VContextMenu : ContextMenu
    {
        public VContextMenu() { }
        public VContextMenu(MenuItem[] Elements) : base(Elements) { }

        /// <summary>
        /// The strip falls back to this same colour when the root menu is not a VContextMenu.
        /// </summary>
        public Color ColorBar { get; set; } = SystemColors.Control;

        [DefaultValue(null)]
        public Image IconMenu { get; set; }
    }

    /// <summary>
    /// Un élément de menu avec une image (Image, ou ImageFromIconPack : le nom de l'image dans le pack d'icônes, en 16x16),
    /// dessinée à gauche de son texte quand OwnerDraw est vrai.
    /// </summary>
    public class VMenuItem : MenuItem
    {
        /// <summary>
        /// Width in pixels of the left strip. Images and check marks are 16 pixels wide and are
        /// centred in it.
        /// </summary>
        const int Barre = 24;
        string _ImageFromIconPack;

        public VMenuItem() { }
        public VMenuItem(string Texte) : base(Texte) { }
        public VMenuItem(string Texte, EventHandler Clic) : base(Texte, Clic) { }
        public VMenuItem(string Texte, EventHandler Clic, Shortcut Raccourci) : base(Texte, Clic, Raccourci) { }
        public VMenuItem(string Texte, MenuItem[] Elements) : base(Texte, Elements) { }

        [DefaultValue(null)]
        public Image Image { get; set; }

        [DefaultValue(null)]
        public string ImageFromIconPack
        {
            get { return _ImageFromIconPack; }
            set
            {
                _ImageFromIconPack = value;
                if (!string.IsNullOrEmpty(value))
                    Image = IconesDuPack.Charger(value, 16);
            }
        }

        VContextMenu MenuParent
        {
            get
            {
                // Submenu items have a MenuItem as parent, so the loop climbs up to the top menu.
                // The result is null when that menu is not a VContextMenu.
                Menu m = Parent;
                while (m is MenuItem) m = ((MenuItem)m).Parent;
                return m as VContextMenu;
            }
        }

        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            base.OnMeasureItem(e);
            // An item whose text is "-" is a separator. It is a thin 5-pixel row with only the
            // strip width.
            if (Text == "-")
            {
                e.ItemHeight = 5;
                e.ItemWidth = Barre;
                return;
            }
            Size taille = TextRenderer.MeasureText(Texte(), SystemInformation.MenuFont);
            // Text measured at 100×15 gives a height of Math.Max(20, 19) = 20 and a width of 24 +
            // 12 + 100 + 32 = 168. The extra width leaves room for the text margin and the
            // shortcut column.
            e.ItemHeight = Math.Max(20, taille.Height + 4);
            e.ItemWidth = Barre + 12 + taille.Width + 32;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            base.OnDrawItem(e);
            VContextMenu menu = MenuParent;
            Rectangle barre = new Rectangle(e.Bounds.X, e.Bounds.Y, Barre, e.Bounds.Height);
            Rectangle zone = new Rectangle(e.Bounds.X + Barre, e.Bounds.Y, e.Bounds.Width - Barre, e.Bounds.Height);
            // Without a VContextMenu at the root, the strip uses the control colour.
            using (SolidBrush fond = new SolidBrush(menu != null ? menu.ColorBar : SystemColors.Control))
                e.Graphics.FillRectangle(fond, barre);
            // A disabled item is never highlighted, even when it is under the pointer.
            bool choisi = (e.State & DrawItemState.Selected) != 0 && Enabled;
            e.Graphics.FillRectangle(choisi ? SystemBrushes.Highlight : SystemBrushes.Menu, zone);
            if (Text == "-")
            {
                int y = zone.Y + zone.Height / 2;
                e.Graphics.DrawLine(SystemPens.ControlDark, zone.X + 4, y, zone.Right - 4, y);
                return;
            }
            // An item with no image of its own takes the menu's IconMenu, if there is one.
            Image image = Image ?? (menu != null ? menu.IconMenu : null);
            if (image != null)
                e.Graphics.DrawImage(image, new Rectangle(barre.X + (Barre - 16) / 2, barre.Y + (barre.Height - 16) / 2, 16, 16));
            if (Checked)
                ControlPaint.DrawMenuGlyph(e.Graphics, new Rectangle(barre.X + 4, barre.Y + (barre.Height - 16) / 2, 16, 16), MenuGlyph.Checkmark);
            Color couleur = !Enabled ? SystemColors.GrayText : choisi ? SystemColors.HighlightText : SystemColors.MenuText;
            TextRenderer.DrawText(e.Graphics, Texte(), SystemInformation.MenuFont, new Rectangle(zone.X + 6, zone.Y, zone.Width - 6, zone.Height), couleur,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        string Texte()
        {
            // The shortcut is added after a tab, written the way the Keys converter formats it,
            // and only when it is shown.
            return Shortcut != Shortcut.None && ShowShortcut ? Text + "\t" + TypeDescriptor.GetConverter(typeof(Keys)).ConvertToString((Keys)Shortcut) : Text;
        }
    }
}
