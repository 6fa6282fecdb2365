/*
 * Builds log message text and sends it to a ULog logger. ToString calls the virtual
 * GenerationString, which starts a fresh builder that derived classes then append to. InsertLog
 * passes the result to the logger's Info method. UMsgLogCSTRights adds a name, a profile number
 * and a set of rights to the message.
 */
using System.Text;
using RepGestionBase.Replication;
using logger;
using IOLicence;

namespace RepMetier.MsgLog
{
    /// <summary>Conteneur de message de log</summary>
    public class UMsgLog
    {
		protected ULog _Logs;
        /// <summary>
        /// Replaced on every ToString call, so it stays null until the first call.
        /// </summary>
        protected StringBuilder _Log;

        public UMsgLog(ULog Logs)
        {
            _Logs = Logs;
        }

        protected virtual void GenerationString()
        {
            _Log = new StringBuilder();
        }

        public override string ToString()
        {
            GenerationString();
            return _Log.ToString();
        }

        public virtual void InsertLog()
        {
            // Without a logger nothing is written, and ToString is not called.
            if (_Logs != null)
            {
                _Logs.Info(this.ToString());
            }
        }

    }

    public class UMsgLogCSTRights : UMsgLog
    {
		public string Nom = "";
        public CSTRights CSTRights;
        public string No_Profil = "";

        public UMsgLogCSTRights(ULog Logs, string Nom, CSTRights CSTRights, string No_Profil) : base(Logs)
        {
            this.Nom = Nom;
            this.CSTRights = CSTRights;
            this.No_Profil = No_Profil;
        }

        public UMsgLogCSTRights(ULog Logs) : base(Logs)
        {
        }

        protected override void GenerationString()
        {
            // Must come first, because it replaces _Log with a new builder. Appending before it
            // would fail on the first call, or would land in the builder that is then thrown away.
            base.GenerationString();
            _Log.Append(" ");
            _Log.Append(Nom);
            _Log.Append(" ");
            _Log.Append(No_Profil);
            _Log.Append(" ");
            // Example: Nom "A", No_Profil "3" and None give " A 3 ", with the trailing space kept.
            if (CSTRights != CSTRights.None)
                _Log.Append(CSTRights.ToString());
        }

        /// <summary>
        /// Copies the three message fields from another message, while this message keeps its own
        /// logger.
        /// </summary>
        public void SauUMsgLogCSTRights(UMsgLogCSTRights UMsgLogCSTRights)
        {
            this.CSTRights = UMsgLogCSTRights.CSTRights;
            this.No_Profil = UMsgLogCSTRights.No_Profil;
            this.Nom = UMsgLogCSTRights.Nom;
        }
    }

}
