/*
 * Paints a count badge on a toolbar button: after the button's normal painting, a red rounded
 * shape with white text is drawn in its top-right corner, sized from the measured text. Setting
 * PuceText repaints the button, and an empty text draws no badge.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VegaControl
{
    /// <summary>
    /// Un bouton de barre d'outils qui peut porter une pastille : PuceText, dessiné en blanc sur un disque rouge dans
    /// son coin haut droit (un compteur, « -3 » par exemple) ; vide, pas de pastille.
    /// </summary>
    public class VToolStripButton : ToolStripButton
    {
        string _PuceText = "";

        public VToolStripButton() { }
        public VToolStripButton(string Texte) : base(Texte) { }
        public VToolStripButton(string Texte, Image Image) : base(Texte, Image) { }

        public string PuceText
        {
            get { return _PuceText; }
            set
            {
                // Null is stored as an empty string, so OnPaint's single empty check covers both
                // cases, and Invalidate makes the new badge appear.
                _PuceText = value ?? "";
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_PuceText == "") return;
            // The badge font is bold and one point smaller than the button's, but never below 6
            // points: a 9 pt font gives 8 pt, a 6 pt font stays 6 pt.
            using (Font police = new Font(Font.FontFamily, Math.Max(6f, Font.Size - 1f), FontStyle.Bold))
            {
                SizeF taille = e.Graphics.MeasureString(_PuceText, police);
                // The width is at least the text height, so a single digit gives a circle and
                // longer text stretches it into a pill.
                float largeur = Math.Max(taille.Width + 4, taille.Height);
                RectangleF disque = new RectangleF(Width - largeur - 1, 1, largeur, taille.Height);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath chemin = new GraphicsPath())
                {
                    float r = disque.Height;
                    // Two half-circle arcs whose diameter is the badge height, the left one from
                    // 90° to 270° and the right one from 270° to 90°; CloseFigure joins them with
                    // straight top and bottom edges.
                    chemin.AddArc(disque.X, disque.Y, r, r, 90, 180);
                    chemin.AddArc(disque.Right - r, disque.Y, r, r, 270, 180);
                    chemin.CloseFigure();
                    e.Graphics.FillPath(Brushes.Red, chemin);
                }
                using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    e.Graphics.DrawString(_PuceText, police, Brushes.White, disque, centre);
            }
        }
    }
}
