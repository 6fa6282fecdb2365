/*
 * Percentage entry box: the user types a number of percent, the value is stored as a fraction and
 * displayed with the percent format.
 */
using System;
using VegaControl;
using TemplateObjet.API;
using System.Globalization;

namespace Ventes
{
    public class EditBoxP100 : EditBoxVte
    {
        private object _Donnee = 0;

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                // Group separators are removed and '.' becomes the culture's decimal separator, so
                // under a comma culture "0.15" is read as 0,15, stored as that decimal and shown
                // as 15 % by the p format. A non-numeric value is kept as given and shown with
                // ToString.
                string Text = System.Convert.ToString(value);
                Text = Text.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
                Text = Text.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                if (FormatString.IsNumeric(Text))
                {
                    _Donnee = (decimal)(System.Convert.ToDecimal(Text, System.Globalization.NumberFormatInfo.CurrentInfo));
                    _Edit.Text = String.Format("{0:p}", _Donnee);
                    return;
                }
                _Donnee = value;
                _Edit.Text = _Donnee.ToString();
            }
        }

        public override bool OnValidating()
        {
            string Text = _Edit.Text.Trim();
            try
            {
                Text = Text.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
                Text = Text.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                // The percent sign is dropped and the number divided by 100, so typing "15 %"
                // stores 0.15.
                Text = Text.Replace('%', ' ').Trim();
                _Donnee = System.Convert.ToDecimal(Text, System.Globalization.NumberFormatInfo.CurrentInfo) / (decimal)100;
                return true;
            }
            catch
            {
                // On a parse failure the abandon keyword is accepted and stored as text. Any other
                // text redisplays the previous value and returns false.
                if (Text.ToUpper() == OVentesNF525.Abandon) { _Donnee = Text; return true; }
                Donnee = _Donnee;
            }
            return false;
        }

        public override void Defaut()
        {
            Donnee = (decimal)0;
        }
    }
}
