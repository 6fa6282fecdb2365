using System;
using System.Data;
using LoadResources;
using norteRo.Metier.Mouvement;
using norteRo.StockMini;
using norteRo.Utilitaire;
using RepGestionBase;
using TemplateObjet;

namespace Ralrifen
{
    /// <summary>
    /// Les routines de la gestion de stock (007) que le serveur appelle sans entrée de module :
    /// toutes les heures, le contrôle des alertes de stock (il compte ces appels et agit tous les IntervalleVerifAlertesStock,
    /// un paramètre en heures) ;
    /// au démarrage puis toutes les 24 heures, la purge de la base (reportée de 24 h quand des opérations différées attendent)
    /// et la facturation automatique de la dernière période échue.
    /// </summary>
    public static partial class Hote
    {
        public static void JoindreRoutinesStock(ReplicationDaemon daemon, ProgressTraitment traitment)
        {
            ScanStockIdealAlerts alertes = new ScanStockIdealAlerts(traitment, daemon);
            DateTime heureFaite = DateTime.MinValue, jourFait = DateTime.MinValue;
            daemon.EvBattement += (sender, e) =>
            {
                if (DateTime.Now - heureFaite < TimeSpan.FromHours(1)) return;
                heureFaite = DateTime.Now;
                alertes.EntryPoint();
            };
            daemon.EvBattement += (sender, e) =>
            {
                if (DateTime.Now - jourFait < TimeSpan.FromHours(24)) return;
                jourFait = DateTime.Now;
                Journaliere(daemon, "Purge de la base", MetierSuppressionBASE.Delete);
                Journaliere(daemon, "Facturation automatique", MetierFacture.AutoCreateAllFactures);
            };
        }

        /// <summary>Exécute une routine dans un contexte du serveur sur une connexion ; son erreur est écrite au journal.</summary>
        static void Journaliere(ReplicationDaemon daemon, string nom, Action<ContexteMetier> routine)
        {
            IDbConnection connexion = daemon.SqlPool.GetConnection(daemon.Traitment);
            try
            {
                ContexteReplicateur ctx = new ContexteReplicateur(new ProgressTraitment(daemon.Logs.OpenLog(nom), nom), daemon.CreateEnvironment(), connexion);
                try
                {
                    routine(ctx);
                }
                catch (Exception ex)
                {
                    ctx.RollBack();
                    ctx.Logs.Error(ex, LoadPack.StringFormat("Routine « {0} »", nom));
                }
            }
            finally
            {
                daemon.SqlPool.Delock(connexion);
            }
        }
    }
}
