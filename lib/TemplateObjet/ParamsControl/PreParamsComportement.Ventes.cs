namespace TemplateObjet.ParamsControl
{
    /// <summary>Les réglages de la caisse qui touchent au poste (tiroir-caisse, lecture des codes barres), rangés par piu_ChangePrices.ParamVente.</summary>
    public partial class PreParamsComportement
    {
        /// <summary>Le tiroir-caisse du poste.</summary>
        public class TOptionVente
        {
            /// <summary>Le tiroir s'ouvre à l'enregistrement d'un ticket (fin de transaction).</summary>
            public bool OpenTiroirFC = true;
            /// <summary>Le tiroir s'ouvre à la remise en banque et à la fin de journée.</summary>
            public bool OpenTiroirFin = true;
        }

        /// <summary>La lecture des codes barres en caisse.</summary>
        public class TParamCodeBarres
        {
            /// <summary>Faux : un code inconnu est contrôlé (clé EAN 13 d'un code numérique, refus d'une référence alphanumérique) ; vrai : il ne l'est pas.</summary>
            public bool VerifeAlpha;
        }

        public TOptionVente OptionVente = new TOptionVente();
        public TParamCodeBarres ParamCodeBarres = new TParamCodeBarres();
    }
}
