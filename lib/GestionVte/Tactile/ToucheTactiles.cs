using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Xml.Serialization;
using TemplateObjet;
using VegaControl;

namespace GestionVte.Tactile
{
    /// <summary>
    /// Une touche d'un clavier tactile de caisse : son libellé, le texte qu'elle envoie à la recherche de la vente (un code barres,
    /// un code de règlement, « FT »…) et sa place dans la grille du clavier.
    /// </summary>
    public class ToucheTactile
    {
        public string Libelle = "";
        /// <summary>Texte envoyé à la saisie de la vente</summary>
        public string Code = "";
        public int Ligne;
        public int Colonne;
        /// <summary>Nombre de cases occupées en largeur et en hauteur</summary>
        public int Largeur = 1;
        public int Hauteur = 1;
        public Color Couleur = SystemColors.Control;
    }

    /// <summary>Les touches d'un clavier tactile.</summary>
    public class ToucheTactiles : List<ToucheTactile>
    {
        /// <summary>Nombre de lignes de la grille (la plus basse des touches)</summary>
        public int Lignes
        {
            get
            {
                int n = 0;
                foreach (var t in this) n = Math.Max(n, t.Ligne + Math.Max(1, t.Hauteur));
                return n;
            }
        }

        /// <summary>Nombre de colonnes de la grille</summary>
        public int Colonnes
        {
            get
            {
                int n = 0;
                foreach (var t in this) n = Math.Max(n, t.Colonne + Math.Max(1, t.Largeur));
                return n;
            }
        }
    }

    /// <summary>Une touche telle que gardée dans clavierstactile.donnees.</summary>
    public class ToucheXML
    {
        [XmlAttribute("libelle")] public string Libelle = "";
        [XmlAttribute("code")] public string Code = "";
        [XmlAttribute("ligne")] public int Ligne;
        [XmlAttribute("colonne")] public int Colonne;
        [XmlAttribute("largeur")] public int Largeur = 1;
        [XmlAttribute("hauteur")] public int Hauteur = 1;
        /// <summary>Couleur HTML (#RRGGBB) ou nom de couleur ; vide : couleur des boutons</summary>
        [XmlAttribute("couleur")] public string Couleur = "";
    }

    /// <summary>
    /// Un clavier tactile gardé en XML dans la table clavierstactile (colonne donnees) :
    /// &lt;ClavierTactile taille="48"&gt;&lt;Touche libelle="CB" code="CB" ligne="0" colonne="0"/&gt;…&lt;/ClavierTactile&gt;.
    /// Taille : la taille d'une case en pixels.
    /// </summary>
    [XmlRoot("ClavierTactile")]
    public class ToucheTactilesXML : SerializableXml<ToucheTactilesXML>
    {
        [XmlAttribute("taille")] public int Taille = 48;
        [XmlElement("Touche")] public List<ToucheXML> Touches = new List<ToucheXML>();

        /// <summary>Les touches du clavier.</summary>
        public ToucheTactiles GetToucheTactiles()
        {
            var touches = new ToucheTactiles();
            foreach (var x in Touches)
            {
                Color couleur = SystemColors.Control;
                if (!string.IsNullOrEmpty(x.Couleur))
                {
                    try { couleur = ColorTranslator.FromHtml(x.Couleur); }
                    catch (Exception) { couleur = SystemColors.Control; }
                }
                touches.Add(new ToucheTactile
                {
                    Libelle = x.Libelle ?? "",
                    Code = x.Code ?? "",
                    Ligne = Math.Max(0, x.Ligne),
                    Colonne = Math.Max(0, x.Colonne),
                    Largeur = Math.Max(1, x.Largeur),
                    Hauteur = Math.Max(1, x.Hauteur),
                    Couleur = couleur
                });
            }
            return touches;
        }
    }

    /// <summary>Touche pressée sur un clavier tactile.</summary>
    public class ToucheEventArgs : EventArgs
    {
        public readonly ToucheTactile Touche;

        public ToucheEventArgs(ToucheTactile Touche)
        {
            this.Touche = Touche;
        }
    }

    /// <summary>Le panneau d'un clavier tactile : un bouton par touche, placés sur une grille de cases de Taille pixels.</summary>
    public class PanneauTactile : VPanel
    {
        /// <summary>Une touche a été pressée.</summary>
        public event EventHandler<ToucheEventArgs> TouchePressee;

        public PanneauTactile()
        {
            AutoScroll = true;
        }

        /// <summary>
        /// Construit les boutons du clavier ; Vertical : le clavier est à droite de la fenêtre (sa largeur suit la grille), sinon
        /// en bas (sa hauteur suit la grille).
        /// </summary>
        public void Build(ToucheTactiles Touches, int Taille, bool Vertical)
        {
            SuspendLayout();
            try
            {
                foreach (Control c in Controls) c.Dispose();
                Controls.Clear();
                if (Touches == null) return;
                if (Taille <= 0) Taille = 48;
                foreach (var t in Touches)
                {
                    var b = new VButton();
                    b.Text = t.Libelle;
                    b.BackColor = t.Couleur;
                    b.UseVisualStyleBackColor = t.Couleur == SystemColors.Control;
                    b.SetBounds(t.Colonne * Taille + 2, t.Ligne * Taille + 2, t.Largeur * Taille - 4, t.Hauteur * Taille - 4);
                    b.TabStop = false;
                    var touche = t;
                    b.Click += (s, e) => TouchePressee?.Invoke(this, new ToucheEventArgs(touche));
                    Controls.Add(b);
                }
                if (Vertical)
                    Width = Touches.Colonnes * Taille + 4 + (Touches.Lignes * Taille + 4 > Height ? SystemInformation.VerticalScrollBarWidth : 0);
                else
                    Height = Touches.Lignes * Taille + 4 + (Touches.Colonnes * Taille + 4 > Width ? SystemInformation.HorizontalScrollBarHeight : 0);
            }
            finally
            {
                ResumeLayout();
            }
        }
    }
}
