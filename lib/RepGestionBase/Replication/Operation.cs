using System.Data;
using TemplateObjet;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Un lot d'instructions à faire écrire par le réplicateur, dans une transaction validée aussitôt : par un contexte
    /// (TraitementOperation(ctx) : dans sa transaction s'il en a une ouverte), ou sur une connexion donnée du serveur, dans un
    /// contexte de réplicateur créé pour l'occasion.
    /// </summary>
    public class Operation
    {
        public Instructions Instructions { get; } = new Instructions();

        public NoReturns TraitementOperation(ContexteMetier ContexteMetier)
        {
            return ContexteMetier.SendToReplicateur(Instructions);
        }

        public NoReturns TraitementOperation(ProgressTraitment Traitment, RepEnvironment Environment, IDbConnection SqlConnection)
        {
            return new ContexteReplicateur(Traitment, Environment, SqlConnection).SendToReplicateur(Instructions);
        }
    }
}
