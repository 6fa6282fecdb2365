using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VReport;
using VReport.Formaters;
using VReport.Graphs;
using VReport.Graphs.TypeDonnees;

namespace GraphStat
{
    /// <summary>
    /// Le graphique des statistiques : les séries de Stat dessinées (barres et lignes, un ou deux axes de valeurs), et leur
    /// légende en dessous (couleur, nom, total de la série) : un clic sur une entrée montre ou cache sa série, sa bulle donne
    /// l'explication de la série. BeginGraph / EndGraph encadrent un remplissage (le dessin attend EndGraph).
    /// </summary>
    public class Statistique : UserControl
    {
        readonly SeriesGraph _Stat = new SeriesGraph();
        readonly Panel _Trace;
        readonly FlowLayoutPanel _Legende;
        readonly ToolTip _Bulle = new ToolTip();
        int _Remplissage;

        public Statistique()
        {
            BackColor = SystemColors.Control;
            _Trace = new TracePanel(this) { Dock = DockStyle.Fill, BackColor = SystemColors.Window };
            _Legende = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, AutoScroll = true, BackColor = SystemColors.Control, Padding = new Padding(4) };
            Controls.Add(_Trace);
            Controls.Add(_Legende);
            _Stat.Change += (s, e) => { if (_Remplissage == 0) Redessiner(); };
        }

        /// <summary>Les séries du graphique, par axe.</summary>
        public SeriesGraph Stat { get { return _Stat; } }

        /// <summary>Début d'un remplissage : le graphique n'est plus redessiné à chaque changement.</summary>
        public void BeginGraph()
        {
            _Remplissage++;
        }

        /// <summary>Fin d'un remplissage : la légende est refaite et le graphique redessiné.</summary>
        public void EndGraph()
        {
            if (_Remplissage > 0) _Remplissage--;
            if (_Remplissage == 0) Redessiner();
        }

        void Redessiner()
        {
            _Legende.SuspendLayout();
            for (int i = _Legende.Controls.Count - 1; i >= 0; i--) _Legende.Controls[i].Dispose();
            _Legende.Controls.Clear();
            for (int i = 0; i < _Stat.Series.Count; i++)
            {
                Serie s = _Stat.Series[i].Value;
                CheckBox entree = new CheckBox
                {
                    AutoSize = true,
                    Checked = s.Visible,
                    Text = s.Legende + " : " + ValeurFormater.Texte(s.Total(), s.Format),
                    ForeColor = DessinGraph.Couleur(i),
                    Font = new Font(Font, FontStyle.Bold),
                };
                if (s.Explication != "") _Bulle.SetToolTip(entree, s.Explication);
                entree.CheckedChanged += (o, e) => { s.Visible = entree.Checked; _Trace.Invalidate(); };
                _Legende.Controls.Add(entree);
            }
            _Legende.ResumeLayout();
            _Trace.Invalidate();
        }

        class TracePanel : Panel
        {
            readonly Statistique _Graph;

            public TracePanel(Statistique graph)
            {
                _Graph = graph;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.Clear(BackColor);
                Rectangle zone = Rectangle.Inflate(ClientRectangle, -8, -6);
                DessinGraph.Dessiner(e.Graphics, zone, _Graph._Stat, Font);
            }
        }
    }
}
