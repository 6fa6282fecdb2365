namespace RepCommon.Constantes
{
    /// <summary>Priorité d'un envoi d'instructions au réplicateur.</summary>
    public enum RepPriorities
    {
        Absolute, Critical, REALTIME_PING, PriorityQuery, SaisieInteractive, PrioriteCreation, ePushPriority, FicheArticle,
        Tlr, Reception, Normal, Normale = Normal, Modere, Low, LOW = Low, LowDeffered, TresBasse, Minimal, BackGround,
        None, AucunServeur,
    }

    /// <summary>Nature du travail envoyé au réplicateur (journal, statistiques).</summary>
    public enum JobTypes
    {
        OrdreManuel, Gestion, base_gestion, Modif, JobEcriture, Synchro, atReplication, ReplicateurInstruction, HIGH_PRIORITY, SANS_LOG,
    }
}
