namespace logger
{
    /// <summary>
    /// Les erreurs de la couche réseau et des échanges de fichiers (codes de la plage 0x02xxxxxx, comme les autres erreurs réseau).
    /// Le texte de chacune est au catalogue de UEG_Error.
    /// </summary>
    public enum eThrowErrNetworkLayer
    {
        /// <summary>Un traitement du serveur s'arrête sur une donnée reçue incorrecte ; argument : le détail.</summary>
        DaemonMain_Exception11 = 0x020000B1,
        /// <summary>Le contrôle d'un fichier transféré (déjà traité ou non) n'a pas pu être lu.</summary>
        TransfertFiles_Exception01 = 0x020000C1,
    }
}
