namespace RepGestionBase.Utilitaire
{
    /// <summary>La nature d'une ligne d'écart entre un contrôle (lecture de codes barres) et les documents (MetierMvt.MetierDiff).</summary>
    public enum Typeligne
    {
        /// <summary>La quantité d'un article diffère de celle du document.</summary>
        VariationQte_Article,
        /// <summary>Un code ou une ligne qui n'appartient à aucun document ou article connu.</summary>
        SansReference,
        /// <summary>Une erreur qui empêche de valider.</summary>
        Erreur,
        /// <summary>Une alerte à signaler, qui n'empêche pas de valider.</summary>
        Alerte,
    }
}
