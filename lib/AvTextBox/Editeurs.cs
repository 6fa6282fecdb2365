/*
 * Provides three cell editors, one for an amount, one for an enum value and one for a dictionary
 * key. Each wraps a single docked inner control, registers it with SuivrePerteFocus and exposes it
 * as ControleActif. Each stores its value in _Donnee as a new object array, rebuilt both when
 * Donnee is set and when OnValidating accepts the input. Donnee accepts either an array, whose
 * first element is the value, or a bare value.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using Listes;
using VegaControl;

namespace AvTextBox
{
    /// <summary>
    /// Saisie d'un montant dans une case : Donnee = { montant, symbole de la monnaie } (le symbole est gardé) ; AvNumerique
    /// (ses bornes, ses décimales : celles de l'utilisateur) fait la saisie.
    /// </summary>
    public class AvRControlMonetaire : AvRControl
    {
        /// <summary>La zone numérique de la saisie.</summary>
        public readonly VNumericUpDown AvNumerique;
        object _Symbole = "";

        public AvRControlMonetaire()
        {
            AvNumerique = new VNumericUpDown();
            AvNumerique.Dock = DockStyle.Fill;
            AvNumerique.Minimum = 0;
            AvNumerique.Maximum = 999999999m;
            AvNumerique.TextAlign = HorizontalAlignment.Right;
            var p = Parametre.CurrentUser.Params;
            // The number of decimals comes from the user's TailleDecimal, with negative values
            // raised to 0. When the parameters are missing, 2 decimals are used.
            AvNumerique.DecimalPlaces = p != null && p.Comportement != null ? Math.Max(0, p.Comportement.TailleDecimal) : 2;
            Controls.Add(AvNumerique);
            SuivrePerteFocus(AvNumerique);
            _Donnee = new object[] { 0m, "" };
        }

        protected override Control ControleActif { get { return AvNumerique; } }

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                object[] t = value as object[];
                // A bare value is taken as the amount, and an empty array gives 0.
                object montant = t != null ? (t.Length > 0 ? t[0] : 0m) : value;
                // The symbol is replaced only when the array has at least two elements. Otherwise
                // the previous symbol is kept in the new array.
                if (t != null && t.Length > 1) _Symbole = t[1];
                decimal m = montant == null || montant is DBNull ? 0m : Convert.ToDecimal(montant, CultureInfo.InvariantCulture);
                // The amount is clamped to the control's range: -5 becomes 0, and 2000000000
                // becomes 999999999.
                m = Math.Max(AvNumerique.Minimum, Math.Min(AvNumerique.Maximum, m));
                AvNumerique.Value = m;
                _Donnee = new object[] { m, _Symbole };
            }
        }

        public override bool OnValidating()
        {
            decimal m;
            // Group separators and spaces are removed, then "." is turned into the culture's
            // decimal separator. Under a culture with "," for groups and "." for decimals,
            // "1,234.50" becomes "1234.50" and parses as 1234.50.
            string texte = AvNumerique.Text.Trim().Replace(NumberFormatInfo.CurrentInfo.NumberGroupSeparator, "").Replace(" ", "");
            texte = texte.Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
            if (!decimal.TryParse(texte, NumberStyles.Number, CultureInfo.CurrentCulture, out m)) return false;
            // Out-of-range input is rejected here, whereas the Donnee setter clamps it instead.
            if (m < AvNumerique.Minimum || m > AvNumerique.Maximum) return false;
            AvNumerique.Value = m;
            _Donnee = new object[] { m, _Symbole };
            return true;
        }

        public override void Activer()
        {
            AvNumerique.Focus();
            // All the text is selected so that typing replaces the amount.
            AvNumerique.Select(0, AvNumerique.Text.Length);
        }
    }

    /// <summary>Choix d'une valeur d'énumération dans une case : Donnee = { valeur, description }.</summary>
    public class AvRControlComboBoxEnum : AvRControl
    {
        /// <summary>La liste déroulante de la saisie.</summary>
        public readonly AvComboBoxEnum AvComboBox;

        public AvRControlComboBoxEnum(Type Enumeration)
        {
            AvComboBox = new AvComboBoxEnum();
            AvComboBox.Dock = DockStyle.Fill;
            // The enum is passed to the combo by its assembly-qualified name.
            AvComboBox.Enumeration = Enumeration.AssemblyQualifiedName;
            Controls.Add(AvComboBox);
            SuivrePerteFocus(AvComboBox);
            Height = AvComboBox.Height;
        }

        protected override Control ControleActif { get { return AvComboBox; } }

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                object[] t = value as object[];
                object v = t != null ? (t.Length > 0 ? t[0] : null) : value;
                AvComboBox.SelectedItem = v;
                // The combo's own SelectedItem and Text are stored rather than v, so Donnee holds
                // what the combo actually selected together with its displayed text.
                _Donnee = new object[] { AvComboBox.SelectedItem, AvComboBox.Text };
            }
        }

        public override bool OnValidating()
        {
            // Validation fails while nothing is selected.
            if (AvComboBox.SelectedItem == null) return false;
            _Donnee = new object[] { AvComboBox.SelectedItem, AvComboBox.Text };
            return true;
        }
    }

    /// <summary>Choix d'une clé d'un dictionnaire (AvComboBox.Values : clé → libellé) dans une case : Donnee = { clé }.</summary>
    public class AvRControlComboBoxMap : AvRControl
    {
        /// <summary>La liste déroulante de la saisie.</summary>
        public readonly AvComboBoxMap AvComboBox;

        public AvRControlComboBoxMap()
        {
            AvComboBox = new AvComboBoxMap();
            AvComboBox.Dock = DockStyle.Fill;
            Controls.Add(AvComboBox);
            SuivrePerteFocus(AvComboBox);
            Height = AvComboBox.Height;
        }

        protected override Control ControleActif { get { return AvComboBox; } }

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                object[] t = value as object[];
                object v = t != null ? (t.Length > 0 ? t[0] : null) : value;
                AvComboBox.SelectedItem = v;
                _Donnee = new object[] { AvComboBox.SelectedItem };
            }
        }

        public override bool OnValidating()
        {
            // Whatever SelectedItem holds is accepted, with no check.
            _Donnee = new object[] { AvComboBox.SelectedItem };
            return true;
        }
    }
}
