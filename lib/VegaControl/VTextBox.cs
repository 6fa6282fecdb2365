using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VegaControl
{
    /// <summary>
    /// La zone de saisie des écrans :
    /// TextInterieur : le texte d'invite, en gris dans la zone tant qu'elle est vide et n'a pas le focus ;
    /// PressTabKey : levé à la touche Tab, et à Entrée quand quelqu'un le suit (hors saisie multiligne) ; Cancel garde le focus dans la zone, sinon il
    /// passe au contrôle suivant ;
    /// DataChanged : levé quand la saisie validée diffère de la précédente (à la validation, ou à Tab/Entrée) ;
    /// SupportTransparency : le fond suit celui du parent ; ForceColor : les couleurs données restent en lecture seule ou désactivée.
    /// </summary>
    public class VTextBox : TextBox
    {
        /// <summary>La touche Tab (ou Entrée) dans la zone ; Cancel : le focus y reste.</summary>
        public class EventArgTab : EventArgs
        {
            public bool Cancel;
            /// <summary>Vrai si Maj était enfoncée (Maj+Tab : vers le contrôle précédent).</summary>
            public readonly bool Arriere;

            public EventArgTab() { }

            public EventArgTab(bool Arriere)
            {
                this.Arriere = Arriere;
            }
        }

        readonly Label _Invite = new Label();
        string _DerniereValeur = "";
        bool _SupportTransparency;
        bool _ForceColor;
        Color _Fond = Color.Empty, _Ecriture = Color.Empty;

        public event EventHandler<EventArgTab> PressTabKey;
        public event EventHandler DataChanged;

        public VTextBox()
        {
            _Invite.ForeColor = SystemColors.GrayText;
            _Invite.BackColor = Color.Transparent;
            _Invite.AutoSize = false;
            _Invite.Visible = false;
            _Invite.Cursor = Cursors.IBeam;
            _Invite.Click += (s, e) => Focus();
            Controls.Add(_Invite);
        }

        [DefaultValue("")]
        public string TextInterieur
        {
            get { return _Invite.Text; }
            set
            {
                _Invite.Text = value ?? "";
                MontrerInvite();
            }
        }

        [DefaultValue(false)]
        public bool SupportTransparency
        {
            get { return _SupportTransparency; }
            set
            {
                _SupportTransparency = value;
                SuivreFondParent();
            }
        }

        [DefaultValue(false)]
        public bool ForceColor
        {
            get { return _ForceColor; }
            set
            {
                _ForceColor = value;
                if (value)
                {
                    _Fond = BackColor;
                    _Ecriture = ForeColor;
                }
            }
        }

        /// <summary>Valide la saisie comme à la sortie de la zone (Validating puis Validated) ; faux si elle est refusée.</summary>
        public bool OnValidating()
        {
            CancelEventArgs e = new CancelEventArgs();
            OnValidating(e);
            if (e.Cancel) return false;
            OnValidated(EventArgs.Empty);
            return true;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            Keys touche = keyData & Keys.KeyCode;
            bool modifs = (keyData & (Keys.Control | Keys.Alt)) != 0;
            // Entrée vaut Tab pour une zone que l'écran suit (PressTabKey : un code-barres lu se termine par Entrée) ; sinon elle
            // garde son rôle (le bouton par défaut de la fenêtre).
            if (!modifs && (touche == Keys.Tab || (touche == Keys.Return && PressTabKey != null && !(Multiline && AcceptsReturn))))
            {
                EventArgTab e = new EventArgTab((keyData & Keys.Shift) != 0);
                SignalerChangement();
                if (PressTabKey != null) PressTabKey(this, e);
                if (e.Cancel) return true;
                if (touche == Keys.Return)
                {
                    Form f = FindForm();
                    if (f != null) f.SelectNextControl(this, !e.Arriere, true, true, true);
                    return true;
                }
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnValidated(EventArgs e)
        {
            base.OnValidated(e);
            SignalerChangement();
        }

        /// <summary>Lève DataChanged si la saisie a changé depuis le dernier signalement.</summary>
        void SignalerChangement()
        {
            string valeur = Text ?? "";
            if (valeur == _DerniereValeur) return;
            _DerniereValeur = valeur;
            if (DataChanged != null) DataChanged(this, EventArgs.Empty);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            MontrerInvite();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            MontrerInvite();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            MontrerInvite();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _Invite.SetBounds(1, 1, Math.Max(0, ClientSize.Width - 2), Math.Max(0, ClientSize.Height - 2));
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            _Invite.Font = Font;
        }

        void MontrerInvite()
        {
            _Invite.Visible = _Invite.Text != "" && TextLength == 0 && !Focused;
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            SuivreFondParent();
        }

        protected override void OnParentBackColorChanged(EventArgs e)
        {
            base.OnParentBackColorChanged(e);
            SuivreFondParent();
        }

        void SuivreFondParent()
        {
            if (_SupportTransparency && Parent != null)
                BackColor = Parent.BackColor;
        }

        protected override void OnReadOnlyChanged(EventArgs e)
        {
            base.OnReadOnlyChanged(e);
            RemettreCouleurs();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            RemettreCouleurs();
        }

        void RemettreCouleurs()
        {
            if (!_ForceColor) return;
            if (!_Fond.IsEmpty) BackColor = _Fond;
            if (!_Ecriture.IsEmpty) ForeColor = _Ecriture;
        }
    }
}
