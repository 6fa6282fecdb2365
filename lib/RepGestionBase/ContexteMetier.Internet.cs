using RepGestionBase.Replication;

namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        /// <summary>Fait écrire par le réplicateur les instructions du travail (une transaction).</summary>
        public NoReturns SendToReplicateur(RepJob Job)
        {
            return SendToReplicateur(Job.Instructions);
        }
    }
}
