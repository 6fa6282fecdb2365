/*
 * Turns a small HTML page into a grid of WinForms labels, without using a browser engine. Lire
 * splits the markup with a regex into tags and text runs. While it does so, it tracks the open
 * row, the open cell, the pending link and the nesting depth of ignored and blinking sections, and
 * it returns rows of cells. Construire discards the child controls and rebuilds them from those
 * rows each time Html is set, and on resize once a handle exists. Link spans are stored as offsets
 * into a cell's text and become LinkLabel links, whose clicks raise LienClique with the href.
 * Blinking labels go into a shared list that a timer toggles; the list and the timer are reset at
 * the start of every rebuild.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Ventes
{
    /// <summary>Un lien du panneau d'information cliqué : son adresse (href : « code:… », « rfactive: », « #carte »…).</summary>
    public class LienEventArgs : EventArgs
    {
        public readonly string Href;

        public LienEventArgs(string Href)
        {
            this.Href = Href;
        }
    }

    /// <summary>
    /// Le panneau d'information de la vente : il montre la page HTML que fait OVentesNF525.InformationHtml (MiniHtmlWriter) —
    /// des tableaux de lignes d'en-têtes (th) et de cases (td) avec des liens (a) et du texte clignotant (blink) — sans moteur
    /// de navigateur : chaque ligne devient une rangée de cases, chaque case un texte où les liens sont cliquables.
    /// </summary>
    public class PanneauInformation : VegaControl.VPanel
    {
        /// <summary>
        /// Group 1 holds the slash of an end tag, group 2 the tag name, group 3 the raw attributes,
        /// and group 4 a text run between tags; a '&lt;' that does not start a tag matches neither
        /// branch and is skipped.
        /// </summary>
        private static readonly Regex _Jeton = new Regex(@"<(/?)([a-zA-Z]+)([^>]*)>|([^<]+)", RegexOptions.Compiled);
        /// <summary>
        /// Only double-quoted values are recognised, so href=x or href='x' is ignored.
        /// </summary>
        private static readonly Regex _Attribut = new Regex(@"([a-zA-Z\-]+)\s*=\s*""([^""]*)""", RegexOptions.Compiled);

        private string _Html = "";
        /// <summary>
        /// Every 700 ms the tick flips Visible on each control in _Clignotants; all labels start
        /// visible, so they blink in step.
        /// </summary>
        private readonly Timer _Clignotement = new Timer();
        private readonly List<Control> _Clignotants = new List<Control>();

        /// <summary>Couleur des en-têtes (th)</summary>
        public Color FondEnTete = Color.FromArgb(0xDD, 0xE6, 0xF4);
        public Color EcritureEnTete = Color.FromArgb(0x1F, 0x3A, 0x68);

        /// <summary>Un lien a été cliqué.</summary>
        public event EventHandler<LienEventArgs> LienClique;

        public PanneauInformation()
        {
            AutoScroll = true;
            BackColor = SystemColors.Window;
            _Clignotement.Interval = 700;
            _Clignotement.Tick += (s, e) =>
            {
                foreach (Control c in _Clignotants) c.Visible = !c.Visible;
            };
        }

        /// <summary>Une case : son texte, ses liens (début, longueur, adresse), en-tête ou non, clignotante ou non.</summary>
        internal class Case
        {
            public string Texte = "";
            public List<Tuple<int, int, string>> Liens = new List<Tuple<int, int, string>>();
            public bool EnTete;
            public bool Clignote;
            /// <summary>
            /// Colspan, never below 1, used by Construire as a width weight.
            /// </summary>
            public int Colonnes = 1;
        }

        /// <summary>Les rangées de cases de la page (une rangée vide sépare deux tableaux).</summary>
        internal static List<List<Case>> Lire(string Html)
        {
            var rangees = new List<List<Case>>();
            List<Case> rangee = null;
            Case c = null;
            string lien = null;
            int debutLien = 0;
            // Nesting depths of head/script/style/title and of blink; both are clamped at zero, so
            // a stray end tag cannot make later text wrongly ignored or unblinking.
            int ignorer = 0, clignote = 0;
            foreach (Match m in _Jeton.Matches(Html ?? ""))
            {
                if (m.Groups[4].Success)
                {
                    if (ignorer > 0) continue;
                    // Whitespace runs collapse to one space before entities are decoded, so "a\n
                    // b" becomes "a b".
                    string t = WebUtility.HtmlDecode(Regex.Replace(m.Groups[4].Value, @"\s+", " "));
                    // Whitespace-only text is dropped while no cell is open or the open cell is
                    // still empty, so indentation between tags never creates cells or leading
                    // spaces.
                    if (t.Trim().Length == 0 && (c == null || c.Texte.Length == 0)) continue;
                    if (c == null)
                    {
                        // Text outside any td/th still gets a cell, in a new row if none is open.
                        if (rangee == null) { rangee = new List<Case>(); rangees.Add(rangee); }
                        c = new Case();
                        rangee.Add(c);
                    }
                    c.Texte += t;
                    // One blinking fragment flags the whole cell, so the entire label blinks.
                    if (clignote > 0) c.Clignote = true;
                    continue;
                }
                bool fin = m.Groups[1].Value == "/";
                string balise = m.Groups[2].Value.ToLowerInvariant();
                string attributs = m.Groups[3].Value;
                switch (balise)
                {
                    case "head":
                    case "script":
                    case "style":
                    case "title":
                        ignorer += fin ? -1 : 1;
                        if (ignorer < 0) ignorer = 0;
                        break;
                    case "table":
                        // An opening table adds an empty row, which Construire renders as a
                        // 4-pixel gap and Texte skips.
                        if (!fin) rangees.Add(new List<Case>());
                        rangee = null;
                        c = null;
                        break;
                    case "tr":
                        if (fin) { rangee = null; c = null; }
                        else { rangee = new List<Case>(); rangees.Add(rangee); c = null; }
                        break;
                    case "th":
                    case "td":
                        // Closing a cell keeps the row open, so text that follows lands in a new
                        // cell of the same row.
                        if (fin) { c = null; break; }
                        if (rangee == null) { rangee = new List<Case>(); rangees.Add(rangee); }
                        c = new Case { EnTete = balise == "th" };
                        foreach (Match a in _Attribut.Matches(attributs))
                        {
                            int n;
                            // colspan="0" or a negative value becomes 1; a non-numeric value
                            // leaves the default.
                            if (a.Groups[1].Value.ToLowerInvariant() == "colspan" && int.TryParse(a.Groups[2].Value, out n)) c.Colonnes = Math.Max(1, n);
                        }
                        rangee.Add(c);
                        break;
                    case "a":
                        if (!fin)
                        {
                            // Without an href, lien stays null and the closing tag records
                            // nothing.
                            lien = null;
                            foreach (Match a in _Attribut.Matches(attributs))
                                if (a.Groups[1].Value.ToLowerInvariant() == "href") lien = WebUtility.HtmlDecode(a.Groups[2].Value);
                            if (c == null)
                            {
                                if (rangee == null) { rangee = new List<Case>(); rangees.Add(rangee); }
                                c = new Case();
                                rangee.Add(c);
                            }
                            // The link starts at the cell's current text length, and the closing
                            // tag takes everything added since. For example, with "Total " already
                            // in the cell, <a href="code:12">voir</a> gives (6, 4, "code:12").
                            debutLien = c.Texte.Length;
                        }
                        else if (lien != null && c != null)
                        {
                            // Links that enclose no text are dropped.
                            if (c.Texte.Length > debutLien) c.Liens.Add(Tuple.Create(debutLien, c.Texte.Length - debutLien, lien));
                            lien = null;
                        }
                        break;
                    case "br":
                        // A br outside any cell is ignored.
                        if (c != null) c.Texte += "\n";
                        break;
                    case "blink":
                        clignote += fin ? -1 : 1;
                        if (clignote < 0) clignote = 0;
                        break;
                }
            }
            return rangees;
        }

        /// <summary>La page montrée.</summary>
        public string Html
        {
            get { return _Html; }
            set
            {
                // Null is stored as an empty string, and every assignment rebuilds, even with the
                // same value.
                _Html = value ?? "";
                Construire();
            }
        }

        /// <summary>Le texte montré, rangée par rangée (cases séparées par des tabulations).</summary>
        public string Texte
        {
            get
            {
                // Re-parses _Html instead of reading the controls; cell texts are trimmed and
                // empty rows skipped.
                var sb = new System.Text.StringBuilder();
                foreach (var r in Lire(_Html))
                {
                    if (r.Count == 0) continue;
                    var cases = new List<string>();
                    foreach (var c in r) cases.Add(c.Texte.Trim());
                    sb.AppendLine(string.Join("\t", cases.ToArray()));
                }
                return sb.ToString();
            }
        }

        private void Construire()
        {
            SuspendLayout();
            try
            {
                // The timer is stopped and the list emptied before the old labels are disposed, so
                // a tick never touches a disposed control.
                _Clignotement.Stop();
                _Clignotants.Clear();
                while (Controls.Count > 0) Controls[0].Dispose();
                Controls.Clear();
                // Usable width is the client width less the scrollbar and a 4-pixel margin, at
                // least 100. For example, 300 − 17 − 4 = 279.
                int largeur = Math.Max(100, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
                int y = 2;
                Font normale = new Font("Arial", 8.25F);
                Font grasse = new Font("Verdana", 7.5F, FontStyle.Bold);
                foreach (var rangee in Lire(_Html))
                {
                    if (rangee.Count == 0) { y += 4; continue; }
                    int colonnes = 0;
                    foreach (var c in rangee) colonnes += c.Colonnes;
                    // A leading header in a row with other cells takes 40% of the width, and the
                    // rest is shared by colspan. With 279: the header gets 279*40/100 = 111, and
                    // two td cells share 168, 84 each.
                    bool premiereEnTete = rangee[0].EnTete && rangee.Count > 1;
                    int largeurEnTete = premiereEnTete ? largeur * 40 / 100 : 0;
                    int reste = largeur - largeurEnTete;
                    int restantes = colonnes - (premiereEnTete ? rangee[0].Colonnes : 0);
                    int x = 2, hauteur = 0;
                    var controles = new List<Control>();
                    foreach (var c in rangee)
                    {
                        // Without a leading header, cells with colspans 1 and 2 over 279 get 93
                        // and 186; integer division can leave a few pixels unused on the right.
                        int l = premiereEnTete && c == rangee[0] ? largeurEnTete : (restantes <= 0 ? reste : reste * c.Colonnes / restantes);
                        Font f = c.EnTete ? grasse : normale;
                        Label etiquette;
                        if (c.Liens.Count > 0)
                        {
                            LinkLabel ll = new LinkLabel();
                            // Newlines produced by br are trimmed at both ends; link offsets are
                            // then clamped to the trimmed length, and a span that falls outside it
                            // is dropped.
                            ll.Text = c.Texte.Trim('\n');
                            foreach (var lien in c.Liens)
                            {
                                int debut = Math.Min(lien.Item1, ll.Text.Length);
                                int longueur = Math.Min(lien.Item2, ll.Text.Length - debut);
                                if (longueur > 0) ll.Links.Add(debut, longueur, lien.Item3);
                            }
                            // The href travels in LinkData, and the handler passes it on as a
                            // string.
                            ll.LinkClicked += (s, e) => LienClique?.Invoke(this, new LienEventArgs(Convert.ToString(e.Link.LinkData)));
                            etiquette = ll;
                        }
                        else
                        {
                            etiquette = new Label();
                            etiquette.Text = c.Texte.Trim('\n');
                        }
                        etiquette.Font = f;
                        etiquette.AutoSize = false;
                        etiquette.BorderStyle = BorderStyle.FixedSingle;
                        etiquette.BackColor = c.EnTete ? FondEnTete : Color.White;
                        etiquette.ForeColor = c.Clignote ? Color.Red : (c.EnTete ? EcritureEnTete : SystemColors.ControlText);
                        // Height is measured with word wrap at the label width minus 6 (minimum
                        // 10); an empty text is measured as a space so the cell still gets one
                        // line of height.
                        Size taille = TextRenderer.MeasureText(etiquette.Text.Length == 0 ? " " : etiquette.Text, f, new Size(Math.Max(10, l - 6), 0), TextFormatFlags.WordBreak);
                        etiquette.SetBounds(x, y, l, taille.Height + 6);
                        hauteur = Math.Max(hauteur, taille.Height + 6);
                        if (c.Clignote) _Clignotants.Add(etiquette);
                        controles.Add(etiquette);
                        x += l;
                    }
                    // Every label of the row takes the tallest cell's height, and labels are added
                    // only after the whole row has been measured.
                    foreach (Control c in controles)
                    {
                        c.Height = hauteur;
                        Controls.Add(c);
                    }
                    y += hauteur;
                }
                // The timer runs only when at least one cell blinks.
                if (_Clignotants.Count > 0) _Clignotement.Start();
            }
            finally
            {
                ResumeLayout();
            }
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            // Widths depend on ClientSize, so the layout is rebuilt on resize, but only once there
            // is content and a window handle.
            if (_Html.Length > 0 && IsHandleCreated) Construire();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to no container, so it is disposed here.
            if (disposing) _Clignotement.Dispose();
            base.Dispose(disposing);
        }
    }
}
