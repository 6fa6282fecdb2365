using System;
using System.Data;
using System.Threading;
using LoadResources;
using Npgsql;
using RepCommon;
using RepGestionBase;
using sydaZo.GARLEVEX;
using TemplateObjet;

namespace Ralrifen
{
    /// <summary>
    /// Les sites web iCatalog (partie 008, protocole GARLEVEX), que le serveur du vendeur faisait tourner sans entrée de module :
    /// la propagation vers les sites (ipsPushToServer, créée avec le serveur et démarrée à son premier battement ; elle démarre
    /// l'écoute de chaque site, ipsPopFromServer) et ses invalidations : chaque modification d'une table que les sites reçoivent
    /// est signalée par la base (NOTIFY ralrifen_modif '&lt;table&gt;', déclencheurs de schema.sql, quel que soit le programme qui
    /// l'a faite) et invalide la propagation de cette table (si_site : la configuration des sites est rechargée).
    /// À l'arrêt du serveur (ArretServeur), l'écoute des modifications, la propagation et l'écoute des sites s'arrêtent.
    /// Les routines des commandes de ces sites (HoteCommandes.cs) sont jointes avec eux.
    /// </summary>
    public static partial class Hote
    {
        public static void JoindreSitesInternet(ReplicationDaemon daemon, ProgressTraitment traitment)
        {
            JoindreRoutinesCommandes(daemon, traitment);
            ProgressTraitment demons = daemon.GetGeneralTraitment();
            ipsPushToServer propagation = new ipsPushToServer(daemon, demons);
            bool demarree = false;
            daemon.EvBattement += (sender, e) =>
            {
                if (demarree) return;
                demarree = true;
                propagation.Start();
                new Thread(() => EcouterModifications(daemon, demons, propagation)) { Name = "ralrifen_modif", IsBackground = true }.Start();
            };
        }

        /// <summary>
        /// Écoute les modifications signalées par la base jusqu'à l'arrêt du serveur, puis arrête la propagation et l'écoute des sites :
        /// leur traitement (demons) est annulé d'abord, ce qui interrompt leurs attentes.
        /// </summary>
        static void EcouterModifications(ReplicationDaemon daemon, ProgressTraitment demons, ipsPushToServer propagation)
        {
            try
            {
                while (!ArretServeur.WaitOne(0))
                {
                    try
                    {
                        using (NpgsqlConnection connexion = (NpgsqlConnection)StringSQL.CreateConnection(daemon.SqlPool.DbURL))
                        {
                            if (connexion.State != ConnectionState.Open) connexion.Open();
                            connexion.Notification += (sender, e) => propagation.Invalidate(e.Payload);
                            using (NpgsqlCommand ecoute = new NpgsqlCommand("LISTEN ralrifen_modif", connexion))
                                ecoute.ExecuteNonQuery();
                            while (!ArretServeur.WaitOne(0))
                                connexion.Wait(500);
                        }
                    }
                    catch (Exception ex)
                    {
                        daemon.Logs.Error(ex, LoadPack.Translate("Écoute des modifications de la base pour les sites web"));
                        ArretServeur.WaitOne(5000);
                    }
                }
            }
            finally
            {
                try
                {
                    demons.Cancel();
                    propagation.Stop();
                }
                catch (Exception ex)
                {
                    daemon.Logs.Error(ex, LoadPack.Translate("Arrêt de la propagation vers les sites web"));
                }
            }
        }
    }
}
