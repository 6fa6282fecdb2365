namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        /// <summary>
        /// Vrai quand le contexte travaille sans interface (tâche planifiée, service, fil d'une impression en fond) : ce qu'il produit
        /// (documents, messages) n'est montré à personne, l'appelant l'enregistre ou le journalise. Faux par défaut.
        /// </summary>
        public bool IsolatedMode { get; set; }
    }
}
