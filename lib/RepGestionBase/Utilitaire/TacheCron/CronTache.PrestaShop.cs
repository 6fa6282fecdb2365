namespace ralrifen_Systeme.Utilitaire
{
    public abstract partial class CronTache
    {
        /// <summary>
        /// Vrai si la tâche écrit son journal en lignes datées par opération (Do/DoStep), faux pour un journal de texte simple.
        /// Ces deux réglages sont déclarés par les tâches (PrestaShopCron) ; le journal de ce serveur est toujours en lignes datées
        /// et il n'est transmis à personne : aucun des deux n'est lu.
        /// </summary>
        public virtual bool ModernLog { get { return false; } }

        /// <summary>
        /// Le niveau à partir duquel le journal de l'exécution est à transmettre (0 : toujours, 1 : avertissements, 2 : erreurs) ;
        /// une tâche qui ne le dit pas ne transmet son journal qu'en cas d'erreur.
        /// </summary>
        public virtual int LogSendTrigger { get { return 2; } }
    }
}
