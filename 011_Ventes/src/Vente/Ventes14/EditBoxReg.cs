/*
 * Payment entry boxes. EditBoxReg edits a plain amount and shows it with the user's decimal count,
 * or with four decimals when the shorter format would hide digits. EditBoxDonneeReg edits the
 * extra datum of a payment method. Its value is an array whose item 1 holds the payment behaviour
 * flags and item 0 the datum. The flags decide, in the same order in the tooltip, in OnValidating
 * and in PTDonneeReg, whether that datum is a deferred-cheque date, a foreign currency amount, a
 * discount percentage, a free text or a barcode.
 */
using TemplateObjet.API;
using VegaControl;

namespace Ventes
{
	public class EditBoxReg : EditBoxVte
	{
        private object _Donnee = 0;

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                // Group separators are stripped and '.' is turned into the culture's decimal
                // separator before the numeric test, so both "1.5" and the local form parse.
                string Text = System.Convert.ToString(value);
                Text = Text.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
                Text = Text.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                if (FormatString.IsNumeric(Text))
                {
                    _Donnee = (System.Convert.ToDecimal(Text, System.Globalization.NumberFormatInfo.CurrentInfo));
                    int taillealefficher;
                    // TailleDecimal is the user's display precision. It becomes 4 when the value
                    // has more fractional digits than that. With TailleDecimal 2: 1.5 × 100 = 150
                    // is whole, so n2 shows 1.50. But 1.2345 × 100 = 123.45 is not whole, so n4
                    // shows 1.2345. Digits past the fourth are rounded by the format.
                    taillealefficher = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
                    decimal test = System.Convert.ToDecimal(_Donnee);
                    decimal tailedecc = (decimal)System.Math.Pow(10, taillealefficher);
                    if ((test * tailedecc) != System.Math.Truncate(test * tailedecc)) taillealefficher =4;
                    _Edit.Text = System.String.Format("{0:n" + taillealefficher + "}", _Donnee);
                    return;
                }
                // A non-numeric value, such as the abandon keyword, is stored unchanged and shown
                // with ToString.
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
                // Unlike the percentage box, the parsed decimal is stored as typed, with no
                // division.
                _Donnee = System.Convert.ToDecimal(Text, System.Globalization.NumberFormatInfo.CurrentInfo);
                return true;
            }
            catch
            {
                // On a parse failure the abandon keyword is accepted as text. Anything else
                // redisplays the previous value through the setter and returns false.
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

    public class EditBoxDonneeReg : EditBoxVte
    {
        private VTooltip _ToolTip = new VTooltip();
        /// <summary>
        /// Item 0 is the datum and item 1 the ComportementReglement flags. The setter replaces the
        /// whole array, so a caller's array becomes this field.
        /// </summary>
        private object[] _Donnee = new object[2];

        public EditBoxDonneeReg()
        {
            // Entering the box shows a hint that matches the payment behaviour, and leaving it
            // hides the hint.
            _Edit.Enter += new System.EventHandler(_Edit_Enter);
            _Edit.Leave += new System.EventHandler(_Edit_Leave);

            // Ici pour éviter que le control ne contrôle le pourcentage
            _Donnee[1] = RepCommon.ComportementReglement.FraisCaisse;
            _Donnee[0] = "";
        }

        void _Edit_Leave(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Form form = _Edit.FindForm();
            _ToolTip.Hide(form);
        }

        void _Edit_Enter(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Form form = _Edit.FindForm();
            // The edit position is mapped from its parent to screen coordinates and then to form
            // coordinates, because the tooltip is shown relative to the form.
            System.Drawing.Point Loc = _Edit.Parent.PointToScreen(_Edit.Location);
            Loc = form.PointToClient(Loc);
            string ToolTips = "";
            // The order matters: ChequeDif is tested first, Devise matches on any of its bits, and
            // the last two tests compare the ExceptionJustificatif part of the flags. When nothing
            // matches, an empty hint is shown.
            if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                RepCommon.ComportementReglement.ChequeDif) == RepCommon.ComportementReglement.ChequeDif)
            {
                ToolTips = LoadResources.LoadPack.Translate("Entrer la date de remise en banque");
            }
            else if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                RepCommon.ComportementReglement.Devise) != 0)
            {
                ToolTips = LoadResources.LoadPack.Translate("Entrer le montant du réglement dans la devise");
            }
            else if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                RepCommon.ComportementReglement.PourcentageRemise) == RepCommon.ComportementReglement.PourcentageRemise)
            {
                ToolTips = LoadResources.LoadPack.Translate("Entrer le pourcentage de remise");
            }
            else if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.FraisCaisse)
            {
                ToolTips = LoadResources.LoadPack.Translate("Entrer le motif des frais de caisse");
            }
            else if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) ==  RepCommon.ComportementReglement.Recharge) 
            {
                ToolTips = LoadResources.LoadPack.Translate("Entrer le codes barres de la carte à recharger");
            }
            // An int.MaxValue duration keeps the hint up until the Leave handler hides it.
            _ToolTip.Show(ToolTips, form, Loc, int.MaxValue);
        }

        public override object Donnee
        {
            get { return _Donnee; }
            set
            {
                _Donnee = (object[])value;
                // The text is rebuilt by PTDonneeReg from the new array. A value that is not an
                // object array makes the cast throw.
                this._Edit.Text = PTDonneeReg(Parametre.CurrentUser.Params, null, _Donnee);
            }
        }

        public override bool OnValidating()
        {
            string Text = _Edit.Text.Trim();
            try
            {
                // The tests run in the same order as PTDonneeReg, so what is parsed here is what
                // that method displays. A deferred cheque takes a date read by FormatDate.GetDate.
                if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.ChequeDif) == RepCommon.ComportementReglement.ChequeDif)
                {
                    _Donnee[0] = RepCommon.FormatDate.GetDate(Text);
                    return true;
                }
                else if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.Devise) != 0)
                {
                    // A foreign currency amount is stored as a plain decimal after the same
                    // separator normalisation as EditBoxReg.
                    Text = Text.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
                    Text = Text.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                    _Donnee[0] = System.Convert.ToDecimal(Text, System.Globalization.NumberFormatInfo.CurrentInfo);
                    return true;
                }
                else if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.PourcentageRemise) == RepCommon.ComportementReglement.PourcentageRemise)
                {
                    Text = Text.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
                    Text = Text.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                    // A discount is typed in percent and stored as a fraction: "10" or "10 %"
                    // gives 0.10, which PTDonneeReg shows as 10 %.
                    Text = Text.Replace('%', ' ').Trim();
                    _Donnee[0] = System.Convert.ToDecimal(Text, System.Globalization.NumberFormatInfo.CurrentInfo) / (decimal)100;
                    return true;
                }
                else if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.FraisCaisse)
                {
                    // Cash-desk costs keep the text exactly as typed, as their reason.
                    _Donnee[0] = Text;
                    return true;
                }
                else if ((((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Avoir ||
                    (((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Arrhes ||
                    (((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Acompte ||
                    (((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.BonAchat ||
                    (((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.FraisPort ||
                    (((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Recharge ||
                    (((RepCommon.ComportementReglement)_Donnee[1]) &
                    RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.AcompteBilletterie)
                {
                    // These categories take a barcode; spaces are removed before storing, and
                    // PTDonneeReg reformats it for display.
                    _Donnee[0] = FormatString.SuppressionEspace(Text);
                    return true;
                }
            }
            catch
            {
                // A parse failure still accepts the abandon keyword in item 0. Otherwise the
                // previous datum is redisplayed through the setter.
                if (Text.ToUpper() == OVentesNF525.Abandon) { _Donnee[0] = Text; return true; }
                Donnee = (object[])_Donnee;
            }
            // Reached also when no behaviour matches: item 0 and the text are left as they were.
            return false;
        }

        /// <summary>
        /// Formats Reader[0] according to the flags in Reader[1], with the same test order as the
        /// tooltip and OnValidating. It is static so a display can be built without a box instance.
        /// </summary>
        public static string PTDonneeReg(TemplateObjet.ParamsControl.IParamsValues UserParams, RepCommon.IDonneeTransform IDonneeTransform, object[] Reader) { 

            object Donnee = Reader[0];
            if ((((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.ChequeDif) == RepCommon.ComportementReglement.ChequeDif)
            {
                // Deferred cheques show their remittance date.
                return Listes.BListView.ReturnDate(Donnee);
            }
            else if ((((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.Devise) != 0)
            {
                // Currency amounts go through the list's numeric formatter.
                return Listes.BListView.ReturnDouble0(Donnee);
            }
            else if ((((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.PourcentageRemise) == RepCommon.ComportementReglement.PourcentageRemise)
            {
                // The stored fraction is shown as a percentage, so 0.1 gives 10 %.
                return System.String.Format("{0:p}", Donnee);
            }
            else if ((((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.FraisCaisse)
            {
                return Donnee.ToString();
            }
            else if ((((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Avoir ||
                (((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Arrhes ||
                (((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Acompte ||
                (((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.BonAchat ||
                (((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.FraisPort ||
                (((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Recharge ||
                (((RepCommon.ComportementReglement)Reader[1]) &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.AcompteBilletterie)
            {
                // Barcode categories are shown through the barcode formatter.
                return FormatString.FormatageCodeBarre(Donnee.ToString());
            }
            // Behaviours that match no branch show an empty text.
            return "";
        }

        public override void Defaut()
        {
            // Unlike OnValidating, these are separate ifs. When several behaviours match, the last
            // matching block's value remains; for example, ChequeDif combined with
            // PourcentageRemise ends with 1.
            RepCommon.ComportementReglement Comp = (RepCommon.ComportementReglement)_Donnee[1];
            if ((Comp &
                RepCommon.ComportementReglement.ChequeDif) == RepCommon.ComportementReglement.ChequeDif)
            {
                _Donnee[0] = System.DateTime.MinValue;
            }
            if ((Comp &
                RepCommon.ComportementReglement.Devise) != 0)
            {
                _Donnee[0] = 0;
            }
            if ((Comp &
                RepCommon.ComportementReglement.PourcentageRemise) == RepCommon.ComportementReglement.PourcentageRemise)
            {
                // The discount default is 1, which the p format shows as 100 %.
                _Donnee[0] = 1;
            }
            if ((Comp &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.FraisCaisse ||
                (Comp &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Avoir ||
                (Comp &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Arrhes ||
                (Comp &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Acompte ||
                (Comp &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.BonAchat ||
                (Comp &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.FraisPort ||
                (Comp &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.Recharge ||
                (Comp &
                RepCommon.ComportementReglement.ExceptionJustificatif) == RepCommon.ComportementReglement.AcompteBilletterie)
            {
                // Text and barcode categories start empty.
                _Donnee[0] = "";
            }
        }
    }
}
