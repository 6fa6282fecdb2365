using System;

namespace ralrifen_Systeme.Utilitaire
{
    public abstract partial class CronTache
    {
        /// <summary>L'avancement d'un envoi de fichiers d'une tâche (pourcentage envoyé), pour qui l'affiche.</summary>
        public class UploadProgressEventArgs : EventArgs
        {
            public int PercentProgress;
        }
    }
}
