namespace norteRo.StockMini
{
    /// <summary>
    /// Type d'une règle d'alerte de stock (alerte.type_alerte), évaluée par ScanStockIdealAlerts sur les ventes depuis la date
    /// de la règle et le stock des articles du filtre (coefficient de ParamsAlerte).
    /// </summary>
    public enum TypeAlerte
    {
        /// <summary>Alerte quand les ventes dépassent le coefficient fois le stock (l'article se vend plus vite que prévu).</summary>
        PourcentVentesStock = 0,
        /// <summary>Alerte, passé le jour de la règle, quand les ventes restent sous le coefficient fois le stock (l'article ne se vend pas).</summary>
        PourcentNonVentesStock = 1,
    }
}
