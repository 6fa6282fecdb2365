using System.Collections.Generic;
using System.Linq;
using RepCommon;
using RepGestionBase;
using norteRo;
using torbeZo;

namespace ralrifen_Ventes
{
    public partial class MetierDebit
    {
        /// <summary>
        /// Les erreurs de contrôle d'un débit (CheckData) sous les noms de la vente à distance (les ventes d'expédition des colis).
        /// Les valeurs sont celles de CErrorDebit pour les contrôles que ce module fait ; les autres ne sont jamais levées ici.
        /// </summary>
        public enum ErreurDebit
        {
            IL_FAUT_AU_MOINS_UN_DETAIL = CErrorDebit.AucunArticle,
            LE_MONTANT_FINAL_EST_NEGATIF = CErrorDebit.TotalDebitNegatif,
            LE_MONTANT_REGLE_NEST_PAS_EGAL_AU_MONTANT_TOTAL = CErrorDebit.TotalNonSolde,
            LE_MONTANT_DU_COMPORTEMENT_REGLEMENT_EST_NUL = CErrorDebit.AucunReglementAuto,
            LE_MODE_DE_REGLEMENT_EST_INVALIDE = CErrorDebit.ReglementAvecCarte,
            LE_LIBELLE_DU_DEBIT_EST_VIDE = 100,
            DEBIT_HORS_DEVIS_INTERDIT = 101,
            VALEUR_TVA_INVALIDE = 102,
            AUCUNE_MONNAIE = 103,
            LA_DATE_DE_CREATION_EST_INVALIDE = 104,
            LES_REGLEMENTS_SOLDENT_DEJA_UNE_FACTURE = 105,
            LE_NO_RAYON_NEST_PAS_CONFORME_AUX_REGLES_DE_REPARTITION = 106,
        }

        /// <summary>
        /// Attache la carte du client (par le numéro de sa carte, de son membre ou de sa famille, comme AddCarte à quatre arguments),
        /// en ne retenant que les cartes de ce code et de ce type quand ils sont donnés.
        /// </summary>
        public void AddCarte(ContexteMetier Contexte, long? No_Carte, long? No_Membre, long? No_FamilleClient, string Code, long? No_TypeCarte)
        {
            if (No_TypeCarte == null && string.IsNullOrEmpty(Code))
            {
                AddCarte(Contexte, No_Carte, No_Membre, No_FamilleClient);
                return;
            }
            List<MetierCarteClient> Cartes = LoadFromCarteClient(Contexte, No_Carte, No_Membre, No_FamilleClient)
                .Where(C => (No_TypeCarte == null || C.GetCarteClientNoTypeCarte() == No_TypeCarte) && (string.IsNullOrEmpty(Code) || C.GetCarteClientCode().Trim() == Code.Trim())).ToList();
            List<MetierCarteClient> Bloque, Valide, Invalide;
            TriDesCarte(Contexte, Cartes, out Bloque, out Valide, out Invalide);
            foreach (List<MetierCarteClient> Liste in new[] { Bloque, Valide })
                foreach (MetierCarteClient Carte in Liste)
                    if (Carte.IsCarteExistante())
                    {
                        AddCarte(Contexte, Carte);
                        return;
                    }
        }

        /// <summary>Reprend le bon de ce numéro en règlement (voir AddBonModReg(ctx, long)).</summary>
        public ModReg AddBonModReg(ContexteMetier Contexte, long? No_Bon)
        {
            return AddBonModReg(Contexte, No_Bon.Value);
        }

        /// <summary>Une prestation sans stock (frais de port…) vendue sur une sous-famille, pour ce montant, quantité 1.</summary>
        public DetVte AddDetail(ContexteMetier Contexte, long No_Sous_Famille, QueVeuxTu.TAction Action, decimal Pv)
        {
            return AddDetail(Contexte, (long?)No_Sous_Famille, 1, Pv);
        }

        /// <summary>Ajoute un règlement du premier mode de la journée qui a ce comportement (voir AddModReg(long…)) ; null s'il n'y en a pas.</summary>
        public ModReg AddModReg(ComportementReglement Comportement, decimal Montant)
        {
            MetierJourneeVente.Reglement R = _MetierJourneeVente.GetReglement(Comportement);
            return R == null ? null : _AddModReg(R, Montant, null);
        }
    }
}
