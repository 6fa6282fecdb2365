namespace logger
{
    public partial class ULog
    {
        /// <summary>Vrai si le journal a reçu au moins une erreur.</summary>
        public bool HasErrors { get { return NbErreurs > 0; } }

        /// <summary>Vrai si le journal a reçu au moins un avertissement.</summary>
        public bool HasWarning { get { return NbWarnings > 0; } }
    }

    /// <summary>Codes des erreurs des imports de fichiers (Référencier) : une valeur du fichier ne convient pas.</summary>
    public static class ErrorSystem
    {
        /// <summary>Une valeur obligatoire manque ou est incorrecte dans le fichier (argument : ce qu'elle désigne).</summary>
        public const int BadValueImport = 0x01000080;
        /// <summary>Une valeur du fichier est plus longue que sa colonne.</summary>
        public const int BadSizeImport = 0x01000081;
    }
}
