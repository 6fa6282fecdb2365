namespace RepGestionBase
{
    public partial class ReplicationDaemon
    {
        /// <summary>
        /// Vrai si le serveur tourne sur la base centrale (le réplicateur principal) : NUR 0, ou une base sans NUR (-1), installée seule,
        /// qui est son propre serveur central (comme ContexteMetier.IsTLR). Les traitements qui parlent aux sites extérieurs ne tournent que là.
        /// </summary>
        public bool IsTLR
        {
            get { return Environment.NUR == 0 || Environment.NUR == -1; }
        }

        /// <summary>
        /// Vrai si le serveur tourne isolé (mode école) : il ne doit alors échanger avec aucun site ni service extérieur.
        /// Faux tant que le démarrage ne l'a pas mis dans ce mode.
        /// </summary>
        public bool IsIsolated { get; set; }
    }
}
