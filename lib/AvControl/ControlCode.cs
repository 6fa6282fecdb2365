using System;
using System.ComponentModel;
using System.Globalization;
using LienSGBDM;
using RepCommon;
using VegaControl;

namespace AvControl
{
    /// <summary>
    /// La saisie d'un code de débit, tel que le ticket l'imprime : « caisse-numéro » (1-000042) ; un numéro seul est celui de la caisse
    /// du poste. Value est le code (numéro &lt;&lt; 14 | caisse), 0 si la saisie est vide ou illisible.
    /// </summary>
    public class ControlCode : VTextBox
    {
        long _Value;
        bool _Ecriture;

        [DefaultValue(0L)]
        public long Value
        {
            get { return _Value; }
            set
            {
                _Value = value;
                _Ecriture = true;
                try { Text = value == 0 ? "" : ProcedureFormatage.PCode(null, null, value); }
                finally { _Ecriture = false; }
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            if (!_Ecriture) _Value = Lire(Text);
            base.OnTextChanged(e);
        }

        protected override void OnValidated(EventArgs e)
        {
            if (_Value != 0) Value = _Value;
            base.OnValidated(e);
        }

        /// <summary>Le code saisi : « caisse-numéro », ou un numéro de la caisse du poste ; 0 si illisible.</summary>
        static long Lire(string Texte)
        {
            string t = (Texte ?? "").Trim();
            if (t == "") return 0;
            int tiret = t.IndexOf('-');
            long caisse, numero;
            if (tiret > 0)
            {
                if (!long.TryParse(t.Substring(0, tiret), NumberStyles.None, CultureInfo.InvariantCulture, out caisse)
                    || !long.TryParse(t.Substring(tiret + 1), NumberStyles.None, CultureInfo.InvariantCulture, out numero)
                    || caisse > 16383)
                    return 0;
            }
            else
            {
                if (!long.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out numero)) return 0;
                caisse = SGBDM.Replicateur.CurrentToken.CodeCaisse;
            }
            return (numero << 14) | caisse;
        }
    }
}
