namespace sydaZo.GestionCdes.FIAnet
{
    /// <summary>
    /// Les états de si_entcdecli.fianet_sac que le contrôle FIAnet traite : une commande à soumettre (demande) et une commande
    /// soumise dont on attend l'évaluation. Mêmes valeurs que FIAnet_SAC.CtrlState.Demande / Encours, écrites dans la même colonne.
    /// </summary>
    public enum FIAnetOptInEtat
    {
        DemandeActiv = FIAnet_SAC.CtrlState.Demande,
        EnCoursDemandeActiv = FIAnet_SAC.CtrlState.Encours,
    }

    /// <summary>Le type de saisie déclaré à FIAnet (&lt;saisiecommande&gt;) : une commande client, ou un devis.</summary>
    public enum Evaluation
    {
        CdeClient = 1,
        Devis = 2,
    }
}
