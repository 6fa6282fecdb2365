namespace RepGestionBase.Replication
{
    /// <summary>
    /// Un travail de réplication : les instructions d'une même transaction, que l'on remplit puis que l'on envoie
    /// (ContexteMetier.SendToReplicateur(RepJob)) ou que l'on fait exécuter par une Operation.
    /// </summary>
    public class RepJob
    {
        public Instructions Instructions { get; } = new Instructions();

        public RepJob() { }

        public RepJob(Instruction Instruction)
        {
            Instructions.Add(Instruction);
        }
    }

    public partial class Operation
    {
        public Operation() { }

        /// <summary>Une opération qui exécutera les instructions du travail.</summary>
        public Operation(RepJob Job)
        {
            Instructions.Add(Job.Instructions);
        }
    }
}
