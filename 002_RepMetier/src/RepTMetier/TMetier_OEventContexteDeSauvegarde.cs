using System;
using System.Collections.Generic;
using logger;

using RepGestionBase.Replication;
using RepGestionBase;
using CMetier = RepMetier.CMetier;

namespace RepMetier
{
    /// <summary>
    /// Les Arguments des ReplicationEventHandler
    /// </summary>
    public class InstructionsEventArgs : EventArgs
    {
        /// <summary>
        /// Both references are stored as passed. Instructions may be null, for instance when raised
        /// from a block write.
        /// </summary>
        public readonly List<Instruction> Instructions;
        public readonly BlockInstructions BlockInstructions;

        /// <summary>
        /// Appel join dans un argument qui ne sera pas retournť
        /// </summary>
        /// <param name="BlockInstructions"></param>
        /// <param name="Instructions"></param>
        public InstructionsEventArgs(BlockInstructions BlockInstructions, List<Instruction> Instructions)
        {
            this.Instructions = Instructions;
            this.BlockInstructions = BlockInstructions;
        }
    }

}
