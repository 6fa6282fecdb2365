using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using LoadResources;
using logger;
using VegaControl;

namespace AvForm
{
    /// <summary>
    /// La fenêtre des écrans.
    /// ShowOwned(parent) l'ouvre au-dessus de son parent, qu'elle tient désactivé jusqu'à sa fermeture (ou UnholdFormParentFocus) ;
    /// ApresParentReactive est levé après sa fermeture, le parent réactivé (sender : cette fenêtre). ControlFermeture est levé
    /// à la demande de fermeture (Cancel la refuse), sauf par Kill. SauvePos : sa position et sa taille sont gardées d'une
    /// ouverture à l'autre ; AutoVisible faux : elle reste invisible (fenêtre de lancement).
    /// </summary>
    public class VForm : Form
    {
        /// <summary>Les bulles d'aide des contrôles de la fenêtre.</summary>
        protected VTooltip vToolTip;

        Form _ParentTenu;
        bool _Tue;
        bool _SauvePos = true;
        bool _AutoVisible = true;
        bool _PositionLue;

        public VForm()
        {
            vToolTip = new VTooltip();
        }

        /// <summary>Levé quand la fenêtre est fermée et que son parent a repris la main.</summary>
        public event EventHandler ApresParentReactive;

        /// <summary>Levé à la demande de fermeture (utilisateur ou Close) ; e.Cancel la refuse. Kill ferme sans le lever.</summary>
        public event FormClosingEventHandler ControlFermeture;

        /// <summary>Le contrôle qui reprend le focus quand la fenêtre est réactivée après une fenêtre qu'elle a ouverte.</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Control FocusControl { get; set; }

        /// <summary>Vrai : la position et la taille de la fenêtre sont gardées (par type de fenêtre) et reprises à l'ouverture.</summary>
        [DefaultValue(true)]
        public bool SauvePos
        {
            get { return _SauvePos; }
            set { _SauvePos = value; }
        }

        /// <summary>Faux : la fenêtre ne se montre pas (elle est créée, reçoit Shown, et travaille sans être vue).</summary>
        [DefaultValue(true)]
        public bool AutoVisible
        {
            get { return _AutoVisible; }
            set
            {
                _AutoVisible = value;
                if (!value)
                {
                    ShowInTaskbar = false;
                    Opacity = 0;
                }
                else
                    Opacity = 1;
            }
        }

        /// <summary>Ouvre la fenêtre au-dessus de la fenêtre du contrôle donné, qui reste désactivée jusqu'à sa fermeture.</summary>
        public void ShowOwned(Control Proprietaire)
        {
            Form parent = Proprietaire as Form ?? (Proprietaire != null ? Proprietaire.FindForm() : null);
            if (parent != null && parent != this && !parent.IsDisposed)
            {
                Owner = parent;
                _ParentTenu = parent;
                parent.Enabled = false;
            }
            Show();
        }

        /// <summary>Rend la main au parent tenu par ShowOwned sans fermer la fenêtre.</summary>
        public void UnholdFormParentFocus()
        {
            Form parent = _ParentTenu;
            _ParentTenu = null;
            if (parent == null || parent.IsDisposed) return;
            parent.Enabled = true;
            parent.Activate();
            VForm vparent = parent as VForm;
            if (vparent != null && vparent.FocusControl != null && vparent.FocusControl.CanFocus)
                vparent.FocusControl.Focus();
        }

        /// <summary>Ferme la fenêtre sans demander (ControlFermeture n'est pas levé).</summary>
        public void Kill()
        {
            _Tue = true;
            Close();
        }

        /// <summary>Le contrôle qui a le focus dans la fenêtre (le plus profond des contrôles actifs).</summary>
        public Control GetActiveControl()
        {
            Control actif = ActiveControl;
            while (actif is ContainerControl && ((ContainerControl)actif).ActiveControl != null)
                actif = ((ContainerControl)actif).ActiveControl;
            return actif;
        }

        protected override void OnLoad(EventArgs e)
        {
            if (_SauvePos && !DesignMode) LirePosition();
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            // Centrée sur un parent petit ou près d'un bord, la fenêtre reste dans l'écran (comme CenterToParent sous Windows).
            if (!DesignMode && WindowState == FormWindowState.Normal && _AutoVisible)
            {
                Rectangle ecran = Screen.FromControl(this).WorkingArea;
                int x = Math.Max(ecran.Left, Math.Min(Left, ecran.Right - Width));
                int y = Math.Max(ecran.Top, Math.Min(Top, ecran.Bottom - Height));
                if (x != Left || y != Top) Location = new Point(x, y);
            }
            base.OnShown(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_Tue && ControlFermeture != null) ControlFermeture(this, e);
            base.OnFormClosing(e);
            if (!e.Cancel && _SauvePos && _PositionLue) EcrirePosition();
            if (e.Cancel) _Tue = false;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            UnholdFormParentFocus();
            if (ApresParentReactive != null) ApresParentReactive(this, EventArgs.Empty);
        }

        /// <summary>
        /// Le nom sous lequel la position de la fenêtre est gardée : son type ; une fenêtre qui montre des contenus différents
        /// (la fenêtre des fiches) le complète du type de son contenu.
        /// </summary>
        protected virtual string NomPosition { get { return GetType().FullName; } }

        /// <summary>Le fichier où la position de ce type de fenêtre est gardée.</summary>
        string FichierPosition
        {
            get
            {
                string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ralrifen", "fenetres");
                return Path.Combine(dossier, NomPosition + ".pos");
            }
        }

        void LirePosition()
        {
            _PositionLue = true;
            try
            {
                if (!File.Exists(FichierPosition)) return;
                string[] p = File.ReadAllText(FichierPosition).Trim().Split(' ');
                Rectangle r = new Rectangle(int.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1], CultureInfo.InvariantCulture),
                    int.Parse(p[2], CultureInfo.InvariantCulture), int.Parse(p[3], CultureInfo.InvariantCulture));
                // Seulement si la fenêtre reste visible sur un écran.
                foreach (Screen ecran in Screen.AllScreens)
                    if (ecran.WorkingArea.IntersectsWith(r))
                    {
                        StartPosition = FormStartPosition.Manual;
                        Location = r.Location;
                        if (FormBorderStyle == FormBorderStyle.Sizable || FormBorderStyle == FormBorderStyle.SizableToolWindow)
                            Size = r.Size;
                        if (p.Length > 4 && p[4] == "max") WindowState = FormWindowState.Maximized;
                        break;
                    }
            }
            catch (Exception ex)
            {
                ULog.AppLog.Warning(ex, LoadPack.StringFormat("Position de la fenêtre {0} illisible", GetType().Name));
            }
        }

        void EcrirePosition()
        {
            try
            {
                Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                Directory.CreateDirectory(Path.GetDirectoryName(FichierPosition));
                File.WriteAllText(FichierPosition, string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4}",
                    r.X, r.Y, r.Width, r.Height, WindowState == FormWindowState.Maximized ? "max" : "normal"));
            }
            catch (Exception ex)
            {
                ULog.AppLog.Warning(ex, LoadPack.StringFormat("Position de la fenêtre {0} non enregistrée", GetType().Name));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && vToolTip != null)
            {
                vToolTip.Dispose();
                vToolTip = null;
            }
            base.Dispose(disposing);
        }
    }
}
