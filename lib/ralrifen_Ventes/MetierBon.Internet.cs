using static TemplateObjet.ParamsControl.TypeParametre;

namespace ralrifen_Ventes
{
    public partial class MetierBon
    {
        /// <summary>Change le montant du bon, même déjà émis (un bon en pourcentage prend le montant qu'il a payé).</summary>
        public void SetBonMontantMemeSiEmis(decimal Montant)
        {
            _Bon["montant"] = Montant;
        }

        /// <summary>
        /// Ce que le bon paie sur un reste à payer (voir GetMontant à quatre arguments), arrondi selon la règle d'arrondi donnée ;
        /// NoMonnaie : 0 pour la monnaie du débit (aucune conversion).
        /// </summary>
        public decimal GetMontant(decimal ResteAPayer, ref decimal EnDevise, Arrondi Arrondi, int Decimales, bool Depassement, int NoMonnaie)
        {
            decimal Montant = GetMontant(ResteAPayer, ref EnDevise, Decimales, Depassement);
            return Arrondi == null ? Montant : Arrondi.Round(Montant, Decimales);
        }
    }
}
