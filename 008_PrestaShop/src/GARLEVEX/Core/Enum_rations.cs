namespace sydaZo.GARLEVEX
{
    /// <summary>
    /// Types de recherche possible
    /// </summary>
    public enum IPSIOQueryType
    {
        /// <summary>
        /// Identifiant du document
        /// </summary>
        ID=0,

        /// <summary>
        /// Révision (pour IPSIO seulement)
        /// </summary>
        REV=1
    }
}
