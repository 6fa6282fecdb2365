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

        protected override void OnValueChanged(EventArgs e)
        {
            base.OnValueChanged(e);
            if (DataChanged != null) DataChanged(this, EventArgs.Empty);
        }
    }
}
