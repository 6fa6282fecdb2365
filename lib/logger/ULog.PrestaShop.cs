namespace logger
{
    public partial class ULog
    {
        /// <summary>Vrai quand les lignes de mise au point (Debug) sont écrites : les appelants y ajoutent alors leurs détails coûteux.</summary>
        public bool DebugMode { get { return DebugGlobal; } }
    }
}
