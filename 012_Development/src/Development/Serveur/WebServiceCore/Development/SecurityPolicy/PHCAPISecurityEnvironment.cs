using EmbeddedHttpServer.Core;
using IOLicence;
using TemplateObjet;

namespace WebServiceCore.SecurityPolicy
{
    /// <summary>
    /// variables fournit aux évaluations des clauses de sécurité
    /// </summary>
    public class PHCAPISecurityEnvironment
    {
        /// <summary>
        /// etat du traitement de la requete
        /// </summary>
        public readonly ProgressTraitment CheckTraitment;

        /// <summary>
        /// Gestionnaire de l'api http-component
        /// </summary>
        public readonly API.HttpComponentAPIManager Manager;

        /// <summary>
        /// Réponse pour la lecture des headers et/ou cookies de la requête
        /// </summary>
        public readonly HttpResponse Response;

        /// <summary>
        /// Droit de l'utilisateur courant
        /// </summary>
        private Rights _UserRights;
        /// <summary>
        /// Resolved lazily, so DrainUserRights runs only when a policy actually reads rights, and
        /// at most once per instance.
        /// </summary>
        public Rights UserRights
        {
            get
            {
                if (_UserRights == null)
                {
                    _UserRights = Manager.DrainUserRights(CheckTraitment, Response);
                    // A null result is replaced by a Rights built with false, so policies never
                    // receive null and the drain is not retried.
                    if (_UserRights == null)
                        _UserRights = new Rights(false);
                }                   
                return _UserRights;
            }
        }

        public PHCAPISecurityEnvironment(ProgressTraitment checkTraitment, API.HttpComponentAPIManager manager, HttpResponse response)
        {
            this.CheckTraitment = checkTraitment;
            this.Manager = manager;
            this.Response = response;
        }
    }
}
