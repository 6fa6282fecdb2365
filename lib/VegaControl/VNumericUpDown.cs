using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace VegaControl
{
    /// <summary>Une saisie numérique : ValueInt (sa valeur entière) ; DataChanged est levé quand la valeur change.</summary>
    public class VNumericUpDown : NumericUpDown
    {
        public event EventHandler DataChanged;

        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ValueInt
        {
            get { return (int)Math.Round(Value); }
            set { Value = Math.Max(Minimum, Math.Min(Maximum, value)); }
        }

        /// <summary>
        /// Le texte vient d'être mis à la valeur : la prochaine modification du texte est une saisie. Sous Mono, ChangingText restait
        /// levé quand le texte ne changeait pas (« 0 » au départ, ou la valeur qui vient d'être saisie) : la frappe suivante n'était pas
        /// prise pour une saisie, et Value ne la lisait pas.
        /// </summary>
        protected override void UpdateEditText()
        {
            base.UpdateEditText();
            ChangingText = false;
        }

        protected override void OnValueChanged(EventArgs e)
        {
            base.OnValueChanged(e);
            if (DataChanged != null) DataChanged(this, EventArgs.Empty);
        }
    }
}
