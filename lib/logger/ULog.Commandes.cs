namespace logger
{
    public partial class ULog
    {
        /// <summary>Change l'état de l'opération en cours et l'écrit au journal (Info) : « Soumission de la commande #… à FIAnet ».</summary>
        public void DoChangeAndLog(string format, params object[] args)
        {
            Write(Niveau.Info, "~ " + Format(format, args));
        }
    }
}
