using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AvForm.HotSpot;
using LoadResources;
using logger;

namespace AvForm.HotSpot
{
    /// <summary>Comment un point chaud se ferme.</summary>
    public enum VCtrlHotSpotMode
    {
        /// <summary>De lui-même : quand la saisie du contrôle change, au clic, ou après quelques secondes.</summary>
        Auto,
        /// <summary>Seulement au clic ou par Close().</summary>
        Manual,
    }
}

namespace AvForm
{
    /// <summary>
    /// Un point chaud : une bulle posée sous un contrôle, qui dit à l'utilisateur ce qui ne va pas dans sa saisie (une erreur
    /// codée UEG_Error, ou un titre et un texte). Le contrôle reçoit le focus ; une nouvelle bulle sur le même contrôle remplace
    /// l'ancienne. Le message est aussi écrit au journal de l'application.
    /// </summary>
    public class VCtrlHotSpot
    {
        const int DureeAuto = 8000;
        static readonly Dictionary<Control, VCtrlHotSpot> _Ouverts = new Dictionary<Control, VCtrlHotSpot>();

        readonly Control _Control;
        readonly VCtrlHotSpotMode _Mode;
        Bulle _Bulle;
        Timer _Minuterie;

        /// <summary>La bulle de l'erreur de ce code (UEG_Error).</summary>
        public VCtrlHotSpot(Control Control, int Code) : this(Control, new UEG_Error(Code)) { }

        /// <summary>La bulle de l'erreur : son titre et son texte.</summary>
        public VCtrlHotSpot(Control Control, UEG_Error Erreur)
            : this(Control, Erreur.Titre, Erreur.Message, VCtrlHotSpotMode.Auto) { }

        public VCtrlHotSpot(Control Control, string Titre, string Texte, VCtrlHotSpotMode Mode)
        {
            _Control = Control;
            _Mode = Mode;
            _Titre = Titre ?? "";
            _Texte = Texte ?? "";
            ULog.AppLog.Info(LoadPack.StringFormat("{0} : {1}", _Titre, _Texte));
            if (Control == null) return;
            VCtrlHotSpot ancien;
            if (_Ouverts.TryGetValue(Control, out ancien)) ancien.Close();
            if (Control.IsDisposed || !Control.IsHandleCreated || !Control.Visible) return;
            _Ouverts[Control] = this;
            Ouvrir();
        }

        readonly string _Titre, _Texte;

        void Ouvrir()
        {
            Form fenetre = _Control.FindForm();
            _Bulle = new Bulle(_Titre, _Texte);
            _Bulle.Click += (s, e) => Close();
            Point bas = _Control.PointToScreen(new Point(0, _Control.Height));
            _Bulle.Location = new Point(bas.X, bas.Y + 2);
            _Bulle.Show(fenetre);
            if (_Control.CanFocus) _Control.Focus();

            _Control.Disposed += Fermer;
            _Control.VisibleChanged += Fermer;
            if (fenetre != null)
            {
                fenetre.FormClosed += Fermer;
                fenetre.Move += Fermer;
            }
            if (_Mode == VCtrlHotSpotMode.Auto)
            {
                _Control.TextChanged += Fermer;
                _Minuterie = new Timer { Interval = DureeAuto };
                _Minuterie.Tick += Fermer;
                _Minuterie.Start();
            }
        }

        void Fermer(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>Ferme la bulle.</summary>
        public void Close()
        {
            VCtrlHotSpot ouvert;
            if (_Control != null && _Ouverts.TryGetValue(_Control, out ouvert) && ouvert == this)
                _Ouverts.Remove(_Control);
            if (_Bulle == null) return;
            Bulle bulle = _Bulle;
            _Bulle = null;
            if (_Minuterie != null)
            {
                _Minuterie.Stop();
                _Minuterie.Dispose();
                _Minuterie = null;
            }
            _Control.Disposed -= Fermer;
            _Control.VisibleChanged -= Fermer;
            _Control.TextChanged -= Fermer;
            Form fenetre = bulle.Owner;
            if (fenetre != null)
            {
                fenetre.FormClosed -= Fermer;
                fenetre.Move -= Fermer;
            }
            if (!bulle.IsDisposed)
            {
                bulle.Close();
                bulle.Dispose();
            }
        }

        /// <summary>La bulle : une petite fenêtre sans bord, fond d'aide, cadre rouge, titre en gras puis le texte.</summary>
        class Bulle : Form
        {
            readonly string _Titre, _Texte;
            readonly Font _Gras;

            public Bulle(string Titre, string Texte)
            {
                _Titre = Titre;
                _Texte = Texte;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = SystemColors.Info;
                ForeColor = SystemColors.InfoText;
                _Gras = new Font(Font, FontStyle.Bold);
                Size titre = TextRenderer.MeasureText(_Titre, _Gras, new Size(340, 0), TextFormatFlags.WordBreak);
                Size texte = TextRenderer.MeasureText(_Texte, Font, new Size(340, 0), TextFormatFlags.WordBreak);
                ClientSize = new Size(Math.Max(120, Math.Max(titre.Width, texte.Width) + 16), titre.Height + texte.Height + 18);
                Cursor = Cursors.Hand;
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                e.Graphics.DrawRectangle(Pens.Firebrick, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                Size titre = TextRenderer.MeasureText(_Titre, _Gras, new Size(340, 0), TextFormatFlags.WordBreak);
                TextRenderer.DrawText(e.Graphics, _Titre, _Gras, new Rectangle(8, 6, ClientSize.Width - 16, titre.Height), Color.Firebrick, TextFormatFlags.WordBreak);
                TextRenderer.DrawText(e.Graphics, _Texte, Font, new Rectangle(8, 10 + titre.Height, ClientSize.Width - 16, ClientSize.Height - titre.Height - 12), ForeColor, TextFormatFlags.WordBreak);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) _Gras.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
