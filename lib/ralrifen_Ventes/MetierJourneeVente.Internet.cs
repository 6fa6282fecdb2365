using System.Collections.Generic;
using RepCommon;

namespace ralrifen_Ventes
{
    public partial class MetierJourneeVente
    {
        /// <summary>Les modes de règlement de la dernière journée lue (MetierDebit.GetEspece).</summary>
        static List<Reglement> _DerniersReglements;

        /// <summary>Le premier mode de règlement de la journée qui a tous ces comportements, null s'il n'y en a pas.</summary>
        public Reglement GetReglement(ComportementReglement Comportement)
        {
            return GetReglement(Comportement, null);
        }

        /// <summary>Le mode de règlement en espèces de la dernière journée de vente lue par ce programme, null si aucune.</summary>
        internal static Reglement DerniereReglementEspeces()
        {
            List<Reglement> Reglements = _DerniersReglements;
            if (Reglements == null) return null;
            lock (Reglements)
                foreach (Reglement R in Reglements)
                    if (R.TypeReglement == TypeReglement.Especes && (R.ComportementReglement & ComportementReglement.Devise) == 0) return R;
            return null;
        }
    }
}
