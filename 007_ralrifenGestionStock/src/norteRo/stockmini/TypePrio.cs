namespace norteRo.StockMini
{
    /// <summary>Façon de classer les magasins pour le réapprovisionnement (ReapproArgs.TypePriorite).</summary>
    public enum TypePrio
    {
        /// <summary>Priorités calculées par déclinaison sur les ventes et livraisons (CalculPrioReapro.Calcul).</summary>
        AutoPrio = 1,
        /// <summary>Priorités des magasins fixées dans les arguments (ManagePrioMag).</summary>
        ForcedPrio = 2,
        /// <summary>Priorités calculées auparavant et enregistrées par déclinaison (table prioreappro).</summary>
        SavedPrio = 3,
    }
}
