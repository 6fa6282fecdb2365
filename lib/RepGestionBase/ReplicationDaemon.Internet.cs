using RepCommon.Utilitaires;
using TemplateObjet;

namespace RepGestionBase
{
    public partial class ReplicationDaemon
    {
        ProgressTraitment _General;

        /// <summary>
        /// Le traitement général sous lequel tournent les démons du serveur (propagation vers les sites web, écoute des sites), enfant
        /// du traitement du serveur : son annulation (à l'arrêt des démons) les arrête sans annuler le serveur, y compris ceux qui
        /// démarreraient encore après elle.
        /// </summary>
        public ProgressTraitment GetGeneralTraitment()
        {
            lock (Environment)
            {
                if (_General == null)
                {
                    _General = new ProgressTraitment(Logs, "Démons du serveur");
                    Traitment.Register(_General);
                }
                return _General;
            }
        }

        /// <summary>
        /// Diffuse une notification (canal, message) aux sessions du type donné connectées au serveur, sauf à celle donnée (Exclue).
        /// Facultative : aucune session n'est tenue de la recevoir. Ce serveur n'a pas de sessions TCP de postes ou de réplicateurs
        /// connectés : la notification est écrite au journal du serveur (Debug), où les suivre.
        /// </summary>
        public void OptionalBroadCast(ProgressTraitment Traitment, string Canal, string Message, SessionType Sessions, object Exclue)
        {
            Logs.Debug("{0} ({1}) : {2}", Canal, Sessions, Message);
        }
    }
}
