using System.Data;
using RepCommon.Constantes;
using TemplateObjet;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Un lot d'instructions à faire écrire par le réplicateur, dans une transaction validée aussitôt : par un contexte
    /// (TraitementOperation(ctx) : dans sa transaction s'il en a une ouverte), ou sur une connexion donnée du serveur, dans un
    /// contexte de réplicateur créé pour l'occasion.
    /// </summary>
    public partial class Operation
    {
        public Instructions Instructions { get; } = new Instructions();

        /// <summary>La priorité de l'envoi (réplication vers les autres bases) ; la base locale est écrite tout de suite quelle qu'elle soit.</summary>
        public RepPriorities Priority { get; set; } = RepPriorities.Normal;

        public NoReturns TraitementOperation(ContexteMetier ContexteMetier)
        {
            return ContexteMetier.SendToReplicateur(Instructions, Priority);
        }

        public NoReturns TraitementOperation(ProgressTraitment Traitment, RepEnvironment Environment, IDbConnection SqlConnection)
        {
            return new ContexteReplicateur(Traitment, Environment, SqlConnection).SendToReplicateur(Instructions, Priority);
        }
    }
}
