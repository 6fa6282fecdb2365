/*
 * Holds the reason, explanation and creating thread for a SQL access lock; the internal
 * constructor checks the reason and fills in a default explanation.
 */
using System;
using System.Threading;
using TemplateObjet;

namespace RepGestionSQL
{
    public class SqlAccessLockContext
    {
        public int LockProgress;
        public readonly Thread LockingThread;
        public readonly SqlMaintenanceOperation LockReason = SqlMaintenanceOperation.otherMotif;
        public readonly string LockExplain = "";

        internal SqlAccessLockContext(SqlMaintenanceOperation LockReason, string LockExplain)
        {
            // noMotif throws, so every instance carries a real reason.
            if (LockReason == SqlMaintenanceOperation.noMotif)
            {
                throw new ArgumentException("LockReason");
            }
            this.LockReason = LockReason;
            // Null or empty text falls back to the reason's enum description.
            if (LockExplain == null || LockExplain == "")
            {
                this.LockExplain = EnumDescription.ReturnDescription(LockReason);
            }
            else
            {
                this.LockExplain = LockExplain;
            }
            LockingThread = Thread.CurrentThread;
        }
    }
}
