using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using RepCommon;

namespace Listes
{
    /// <summary>
    /// Un contrôle de saisie de case : la liste le pose sur la case, lui donne la donnée de la case (Donnee), et, à la
    /// validation (Entrée, Tab), lui demande de lire sa saisie (OnValidating) avant de reprendre sa Donnee dans la case.
    /// Entrée et Tab valident, Échap annule.
    /// </summary>
    public class AvRControl : UserControl
    {
        protected object _Donnee;

        public AvRControl()
        {
            SetStyle(ControlStyles.Selectable, true);
            Visible = false;
        }

        /// <summary>La donnée de la case qu'il modifie.</summary>
        public virtual object Donnee
        {
            get { return _Donnee; }
            set { _Donnee = value; }
        }

        /// <summary>Lit la saisie dans Donnee ; faux si elle n'est pas valable.</summary>
        public virtual bool OnValidating()
        {
            return true;
        }

        /// <summary>Le contrôle qui reçoit le clavier pendant la saisie.</summary>
        protected virtual Control ControleActif { get { return this; } }

        /// <summary>Donne le clavier à la saisie.</summary>
        public virtual void Activer()
        {
            Control c = ControleActif;
            c.Focus();
            TextBox t = c as TextBox;
            if (t != null) t.SelectAll();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            BListView liste = Parent as BListView;
            if (liste != null && liste.ToucheSaisie(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Fait remonter la perte du clavier d'un contrôle intérieur comme celle de ce contrôle.</summary>
        protected void SuivrePerteFocus(Control Interieur)
        {
            Interieur.LostFocus += delegate (object sender, EventArgs e)
            {
                if (!ContainsFocus) OnLostFocus(e);
            };
        }
    }

    /// <summary>Un contrôle de saisie fait d'une zone de texte (_Edit).</summary>
    public class AvRControlTexte : AvRControl
    {
        protected TextBox _Edit;

        public AvRControlTexte()
        {
            _Edit = new VegaControl.VTextBox();
            _Edit.BorderStyle = BorderStyle.FixedSingle;
            _Edit.Dock = DockStyle.Fill;
            Controls.Add(_Edit);
            SuivrePerteFocus(_Edit);
        }

        protected override Control ControleActif { get { return _Edit; } }

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                _Donnee = value;
                object v = value is object[] && ((object[])value).Length > 0 ? ((object[])value)[0] : value;
                _Edit.Text = v == null || v is DBNull ? "" : Convert.ToString(v, CultureInfo.CurrentCulture);
            }
        }

        public override bool OnValidating()
        {
            if (_Donnee is object[] && ((object[])_Donnee).Length > 0)
            {
                object[] t = (object[])((object[])_Donnee).Clone();
                t[0] = _Edit.Text;
                _Donnee = t;
            }
            else _Donnee = _Edit.Text;
            return true;
        }
    }

    /// <summary>
    /// Saisie d'une quantité : Donnee = { quantité (entier, en unités de vente), texte affiché }. À la pièce, la quantité
    /// tapée ; pour un article vendu à la mesure (SystemeMetrique), la mesure tapée dans l'unité d'affichage (m, m², kg…)
    /// est convertie en nombre de tailles de vente (TailleConvert, en unités de base).
    /// </summary>
    public class AvRControlQte : AvRControlTexte
    {
        public AvRControlQte()
        {
            _Donnee = new object[] { 0, "" };
            _Edit.TextAlign = HorizontalAlignment.Right;
        }

        /// <summary>Comment se vend l'article de la ligne.</summary>
        public SystemeMetrique SystemeMetrique { get; set; }

        /// <summary>La taille de vente de l'article (unités de base), pour l'affichage.</summary>
        public int Taille { get; set; }

        /// <summary>La taille de vente qui sert à convertir la mesure tapée en quantité.</summary>
        public int TailleConvert { get; set; }

        bool EstMetrique
        {
            get { return SystemeMetrique != SystemeMetrique.None && (TailleConvert > 0 || Taille > 0); }
        }

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                object[] t = value as object[];
                if (t == null || t.Length < 2) t = new object[] { value ?? 0, "" };
                _Donnee = t;
                if (EstMetrique)
                    _Edit.Text = ConvertionMetrique.AfficheQte(SystemeMetrique, BListViewModule.EnDecimal(t[0]), Taille > 0 ? Taille : TailleConvert);
                else
                    _Edit.Text = Convert.ToString(t[0], CultureInfo.CurrentCulture);
            }
        }

        public override bool OnValidating()
        {
            string texte = _Edit.Text.Trim();
            texte = texte.Replace(NumberFormatInfo.CurrentInfo.NumberGroupSeparator, "").Replace(" ", "");
            texte = texte.Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
            string nombre = "";
            foreach (char c in texte)
                if (char.IsDigit(c) || c == '-' || NumberFormatInfo.CurrentInfo.NumberDecimalSeparator.IndexOf(c) >= 0) nombre += c;
                else break;
            decimal valeur;
            if (!decimal.TryParse(nombre, NumberStyles.Number, CultureInfo.CurrentCulture, out valeur)) return false;
            int quantite;
            if (EstMetrique)
            {
                int taille = TailleConvert > 0 ? TailleConvert : Taille;
                decimal base_ = ConvertionMetrique.BasePv(SystemeMetrique, taille);
                quantite = (int)Math.Round(valeur * base_ / taille, MidpointRounding.AwayFromZero);
                if (quantite == 0 && valeur != 0) quantite = Math.Sign(valeur);
                _Donnee = new object[] { quantite, ConvertionMetrique.AfficheQte(SystemeMetrique, quantite, Taille > 0 ? Taille : TailleConvert) };
            }
            else
            {
                if (valeur != Math.Truncate(valeur)) return false;
                quantite = (int)valeur;
                _Donnee = new object[] { quantite, quantite.ToString(CultureInfo.CurrentCulture) };
            }
            return true;
        }
    }

    /// <summary>Les contrôles de saisie d'une liste ; une colonne choisit le sien par son index (BColumnHeader.TypeSaisie).</summary>
    public class ControlSaisieCollection : CollectionBase
    {
        public AvRControl this[int index]
        {
            get { return (AvRControl)List[index]; }
        }

        public int Add(AvRControl Controle) { return List.Add(Controle); }

        public bool Contains(AvRControl Controle) { return List.Contains(Controle); }

        public int IndexOf(AvRControl Controle) { return List.IndexOf(Controle); }
    }
}
