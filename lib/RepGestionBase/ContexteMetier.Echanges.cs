using LoadResources;
using logger;
using TemplateObjet;

namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        /// <summary>
        /// Comme UseLog à cinq arguments ; Schema, s'il est donné, reçoit aussi l'ouverture du journal dans le fichier du journal
        /// d'application de ce schéma (ULog.DossierJournaux/&lt;schéma&gt;.log), pour retrouver le traitement hors de la console.
        /// </summary>
        public ProgressTraitment.LogSwitch UseLog(string Journal, bool Debut, bool Fin, bool Detail, bool SousJournal, string Schema)
        {
            ProgressTraitment.LogSwitch Switch = UseLog(Journal, Debut, Fin, Detail, SousJournal);
            if (Schema != null)
                Logs.Info(LoadPack.StringFormat("Ouverture du journal {0}", Logs.Journal), TypeLogApplicatif.CreateFileandConsole, Schema);
            return Switch;
        }
    }
}
