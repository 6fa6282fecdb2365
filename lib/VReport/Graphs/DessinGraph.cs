/*
 * Draws categories against up to two value axes inside a rectangle, or a centred "no data" text
 * when there are no categories or axes. Each axis range comes from its visible series, always
 * includes zero, and is rounded out to a round step. That range sets the margins, grid, tick
 * labels and the vertical mapping that bars and lines share. Bars sit side by side in each
 * category, lines are drawn over them, and each series is coloured by its position in the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VReport.Formaters;
using VReport.Graphs.TypeDonnees;

namespace VReport.Graphs
{
    /// <summary>
    /// Dessine les séries d'un graphique dans un rectangle : les catégories en abscisse, un ou deux axes de valeurs gradués
    /// (gauche : le premier axe, droite : le second), les séries en barres côte à côte, les séries en lignes par-dessus.
    /// </summary>
    public static class DessinGraph
    {
        /// <summary>Les couleurs des séries, dans l'ordre.</summary>
        public static readonly Color[] Couleurs =
        {
            Color.FromArgb(70, 110, 180), Color.FromArgb(230, 140, 40), Color.FromArgb(90, 160, 80), Color.FromArgb(190, 60, 60),
            Color.FromArgb(130, 100, 170), Color.FromArgb(150, 190, 230), Color.FromArgb(245, 195, 130), Color.FromArgb(160, 210, 150),
            Color.FromArgb(225, 150, 150), Color.FromArgb(190, 170, 215),
        };

        /// <summary>
        /// Colours cycle through the ten entries, so index 12 gets the third colour.
        /// </summary>
        public static Color Couleur(int Index) { return Couleurs[Index % Couleurs.Length]; }

        /// <summary>Dessine les séries visibles de Series dans Zone.</summary>
        public static void Dessiner(Graphics g, Rectangle Zone, SeriesGraph Series, Font Police)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            List<string> categories = Series.Categories();
            List<string> axes = Series.Axes();
            if (categories.Count == 0 || axes.Count == 0)
            {
                TextRenderer.DrawText(g, LoadResources.LoadPack.Translate("Aucune donnée"), Police, Zone, SystemColors.GrayText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // Both ends start at zero, so every range contains zero and bars can grow from a zero
            // line. An axis keeps the format of its first visible series, moving on while that
            // format is still an empty string.
            decimal[] min = { 0, 0 }, max = { 0, 0 };
            string[] format = { "", "" };
            bool[] utilise = { false, false };
            foreach (var kv in Series.Series)
            {
                if (!kv.Value.Visible) continue;
                int a = Series.IndexAxe(kv.Key);
                utilise[a] = true;
                if (format[a] == "") format[a] = kv.Value.Format;
                foreach (var v in kv.Value.Valeurs)
                {
                    if (v.Value > max[a]) max[a] = v.Value;
                    if (v.Value < min[a]) min[a] = v.Value;
                }
            }
            decimal[] pas = new decimal[2];
            for (int a = 0; a < 2; a++)
            {
                // A flat range is widened to one unit so the step is not computed from zero. For
                // example, values up to 37 give Pas(37, 5) = 10, so the axis runs from 0 to 40.
                // All zeros give 0 to 1 in steps of 0.2.
                if (max[a] == min[a]) max[a] = min[a] + 1;
                pas[a] = ValeurFormater.Pas(max[a] - min[a], 5);
                max[a] = Math.Ceiling(max[a] / pas[a]) * pas[a];
                min[a] = Math.Floor(min[a] / pas[a]) * pas[a];
            }
            // A used axis reserves its widest tick label plus 8 pixels; an unused one reserves
            // only 8.
            int margeG = utilise[0] ? LargeurGraduations(g, Police, min[0], max[0], pas[0], format[0]) + 8 : 8;
            int margeD = utilise[1] ? LargeurGraduations(g, Police, min[1], max[1], pas[1], format[1]) + 8 : 8;
            int hTexte = Police.Height + 4;
            // The plot leaves a text row above for axis titles and one below for category labels,
            // and it is never smaller than 10 pixels either way.
            Rectangle trace = new Rectangle(Zone.X + margeG, Zone.Y + hTexte, Math.Max(10, Zone.Width - margeG - margeD), Math.Max(10, Zone.Height - 2 * hTexte - 4));

            using (Pen grille = new Pen(Color.FromArgb(225, 225, 225)))
            using (Pen axe = new Pen(Color.Gray))
            {
                for (int a = 0; a < 2; a++)
                {
                    if (!utilise[a]) continue;
                    TextRenderer.DrawText(g, axes.Count > a ? axes[a].Replace('\n', ' ') : "", Police,
                        new Rectangle(a == 0 ? Zone.X : trace.Right - 200, Zone.Y, 200 + (a == 0 ? margeG : margeD), hTexte),
                        SystemColors.GrayText, a == 0 ? TextFormatFlags.Left : TextFormatFlags.Right);
                    for (decimal v = min[a]; v <= max[a]; v += pas[a])
                    {
                        int y = Y(v, min[a], max[a], trace);
                        // Grid lines follow the left axis ticks, or the right axis ticks when the
                        // left axis is unused, so only one grid is drawn.
                        if (a == 0 || !utilise[0]) g.DrawLine(grille, trace.Left, y, trace.Right, y);
                        string t = ValeurFormater.Texte(v, format[a]);
                        Rectangle r = a == 0 ? new Rectangle(Zone.X, y - hTexte / 2, margeG - 4, hTexte) : new Rectangle(trace.Right + 4, y - hTexte / 2, margeD - 4, hTexte);
                        TextRenderer.DrawText(g, t, Police, r, SystemColors.ControlText, (a == 0 ? TextFormatFlags.Right : TextFormatFlags.Left) | TextFormatFlags.VerticalCenter);
                    }
                }
                g.DrawLine(axe, trace.Left, trace.Top, trace.Left, trace.Bottom);
                g.DrawLine(axe, trace.Left, trace.Bottom, trace.Right, trace.Bottom);
                if (utilise[1]) g.DrawLine(axe, trace.Right, trace.Top, trace.Right, trace.Bottom);
            }

            float largeurCat = (float)trace.Width / categories.Count;
            List<KeyValuePair<int, Serie>> barres = new List<KeyValuePair<int, Serie>>();
            for (int i = 0; i < Series.Series.Count; i++)
                if (Series.Series[i].Value.Visible && Series.Series[i].Value.Type == TypeGraphSerie.GS_Bar) barres.Add(new KeyValuePair<int, Serie>(i, Series.Series[i].Value));
            // Bar series share 80% of each category's width, leaving 10% on each side. For
            // example, a 400-pixel plot with 4 categories and 2 bar series gives 40-pixel bars
            // starting 10 pixels into each 100-pixel slot.
            float largeurBarre = barres.Count == 0 ? 0 : largeurCat * 0.8f / barres.Count;
            for (int c = 0; c < categories.Count; c++)
            {
                float x0 = trace.Left + c * largeurCat + largeurCat * 0.1f;
                for (int b = 0; b < barres.Count; b++)
                {
                    decimal? v = barres[b].Value.Valeur(categories[c]);
                    if (!v.HasValue) continue;
                    int a = Series.IndexAxe(Series.Series[barres[b].Key].Key);
                    int y = Y(v.Value, min[a], max[a], trace), y0 = Y(0, min[a], max[a], trace);
                    // The bar spans from the zero line to the value, so negative values hang below
                    // zero. One pixel separates neighbouring bars, and no bar is narrower than 1
                    // pixel.
                    RectangleF r = new RectangleF(x0 + b * largeurBarre, Math.Min(y, y0), Math.Max(1, largeurBarre - 1), Math.Abs(y0 - y));
                    using (Brush br = new SolidBrush(Couleur(barres[b].Key))) g.FillRectangle(br, r);
                }
                Rectangle rc = new Rectangle((int)(trace.Left + c * largeurCat), trace.Bottom + 2, (int)largeurCat, hTexte);
                TextRenderer.DrawText(g, categories[c], Police, rc, SystemColors.ControlText, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            }
            // Lines are drawn after the bars so they stay on top. Each point sits at the centre of
            // its category, and missing values are skipped, so the line joins across gaps.
            for (int i = 0; i < Series.Series.Count; i++)
            {
                Serie s = Series.Series[i].Value;
                if (!s.Visible || s.Type != TypeGraphSerie.GS_Line) continue;
                int a = Series.IndexAxe(Series.Series[i].Key);
                List<PointF> points = new List<PointF>();
                for (int c = 0; c < categories.Count; c++)
                {
                    decimal? v = s.Valeur(categories[c]);
                    if (v.HasValue) points.Add(new PointF(trace.Left + (c + 0.5f) * largeurCat, Y(v.Value, min[a], max[a], trace)));
                }
                using (Pen p = new Pen(Couleur(i), 2))
                {
                    // A series with a single value shows only its marker.
                    if (points.Count > 1) g.DrawLines(p, points.ToArray());
                    foreach (PointF pt in points) g.DrawEllipse(p, pt.X - 2, pt.Y - 2, 4, 4);
                }
            }
        }

        /// <summary>
        /// Maps a value linearly onto the plot height, counting up from the bottom. For example,
        /// with a range of 0 to 40 and a 200-pixel plot, the value 10 lands 50 pixels above the
        /// bottom.
        /// </summary>
        static int Y(decimal v, decimal min, decimal max, Rectangle trace)
        {
            if (max == min) return trace.Bottom;
            return trace.Bottom - (int)Math.Round((double)((v - min) / (max - min)) * trace.Height);
        }

        static int LargeurGraduations(Graphics g, Font police, decimal min, decimal max, decimal pas, string format)
        {
            // Starting at 20 keeps a minimum margin even when all labels are short.
            int l = 20;
            for (decimal v = min; v <= max; v += pas)
                l = Math.Max(l, TextRenderer.MeasureText(g, ValeurFormater.Texte(v, format), police).Width);
            return l;
        }
    }
}
