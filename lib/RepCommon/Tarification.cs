namespace RepCommon
{
    /// <summary>
    /// Tarification d'un prix de vente, gardée dans les colonnes tarification (mvtent, mvtdet) : la valeur n donne la colonne
    /// de prix de l'article « pv » + ('a' + n) (0 : pva, le prix TTC en boutique, … 5 : pvf). -1 : aucune tarification.
    /// </summary>
    public enum Tarification
    {
        Aucun = -1, Aucune = Aucun,
        A = 0, B = 1, C = 2, D = 3, E = 4, F = 5,
    }
}
