namespace logger
{
    public partial class ULog
    {
        /// <summary>Change l'état de l'opération en cours (« Attente », « Traitement des données importées »…) : écrit en Debug.</summary>
        public void DoChange(string format, params object[] args)
        {
            Write(Niveau.Debug, "~ " + Format(format, args));
        }
    }
}
