using System;
using LoadResources;
using RepGestionBase;
using sydaZo.GestionCdes;
using sydaZo.GestionCdes.FIAnet;
using TemplateObjet;

namespace Ralrifen
{
    /// <summary>
    /// Les routines des commandes des sites internet (partie 008) que le serveur appelle sans entrée de module :
    /// toutes les heures, l'annulation des réservations dont la date de retrait est passée (CommandeClient.AnnulationCommandesCaduque) ;
    /// toutes les 10 minutes, le contrôle anti-fraude FIAnet des commandes des sites iCatalog (FIAnet_SAC.Process : soumission des
    /// commandes demandées — refusée sans l'option de licence —, interrogation de celles en cours), au service du réglage RALRIFEN_FIANET.
    /// </summary>
    public static partial class Hote
    {
        public static void JoindreRoutinesCommandes(ReplicationDaemon daemon, ProgressTraitment traitment)
        {
            DateTime caduquesFaites = DateTime.MinValue, fianetFait = DateTime.MinValue;
            daemon.EvBattement += (sender, e) =>
            {
                if (DateTime.Now - caduquesFaites < TimeSpan.FromHours(1)) return;
                caduquesFaites = DateTime.Now;
                Journaliere(daemon, "Réservations caduques", CommandeClient.AnnulationCommandesCaduque);
            };
            daemon.EvBattement += (sender, e) =>
            {
                if (DateTime.Now - fianetFait < TimeSpan.FromMinutes(10)) return;
                fianetFait = DateTime.Now;
                ProgressTraitment fianet = new ProgressTraitment(daemon.Logs.OpenLog("FIAnet"), "FIAnet");
                try
                {
                    FIAnet_SAC.Process(fianet, daemon.CreateEnvironment(),
                        ConfigSiteInternet.All(fianet, daemon.SqlPool, ConfigSiteInternet.SiteTypes.IPS));
                }
                catch (Exception ex)
                {
                    fianet.Logs.Error(ex, LoadPack.Translate("Contrôle FIAnet des commandes"));
                }
            };
        }
    }
}
