using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using logger;
using PlugIns;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests
{
    /// <summary>La base de test, ouverte une fois par l'hôte du programme (RALRIFEN_DB, sinon la base par défaut).</summary>
    public class DbFixture : IDisposable
    {
        public readonly string Url = Environment.GetEnvironmentVariable("RALRIFEN_DB") ?? Hote.BaseParDefaut;
        public readonly SqlConnectionsPool Pool;

        public DbFixture()
        {
            Pool = Hote.OuvrirBase(Url, new ProgressTraitment());
        }

        public void Dispose()
        {
            Pool.CloseConnections(new ProgressTraitment());
        }

        /// <summary>Exécute des instructions SQL sur une connexion du pool.</summary>
        public void Sql(string sql)
        {
            IDbConnection c = Pool.GetConnection(new ProgressTraitment());
            try { using (IDbCommand cmd = c.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); } }
            finally { Pool.Delock(c); }
        }

        public object Scalar(string sql) { return new ContexteMetier(new ProgressTraitment(), Pool).SQLReader(sql); }

        /// <summary>Les lignes du résultat, leurs valeurs séparées d'un espace (« - » pour NULL).</summary>
        public List<string> Lignes(string sql)
        {
            List<string> r = new List<string>();
            new ContexteMetier(new ProgressTraitment(), Pool).SQLReader(sql, l =>
            {
                string[] v = new string[l.DataReader.FieldCount];
                // The invariant culture makes the text the same on every machine, e.g. 1.5 rather
                // than "1,5".
                for (int i = 0; i < v.Length; i++) v[i] = l.DataReader.IsDBNull(i) ? "-" : Convert.ToString(l.DataReader.GetValue(i), CultureInfo.InvariantCulture);
                r.Add(string.Join(" ", v));
            });
            return r;
        }

        /// <summary>
        /// L'entrée est refusée faute de la licence de son module ; derrière cette vérification, sa tâche est exécutée avec ces arguments
        /// dans un contexte du serveur (comme ReplicationDaemon.Lancer le ferait, dans l'environnement donné ou celui du serveur), son journal capturé.
        /// </summary>
        public CronTache.CronTacheRunOutArgs DerriereLaLicence(ReplicationDaemon daemon, string module, string entree, string xml, out string journal, RepEnvironment env = null)
        {
            PluginEntry entry = daemon.Plugins.SearchEntry(entree);
            // Lancer must throw before running anything, so the task below runs only through this
            // direct path.
            UnauthorizedAccessException refus = Assert.Throws<UnauthorizedAccessException>(() => daemon.Lancer(entry, xml, daemon.CreateEnvironment(), DateTime.MinValue));
            Assert.Contains(module + " demande une licence", refus.Message);

            // true allows a non-public constructor; building the task here skips the licence check
            // done by Lancer.
            CronTache tache = (CronTache)Activator.CreateInstance(entry.Type, true);
            tache.LastExecution = DateTime.MinValue;
            tache.Configurer(xml);
            CronTache.CronTacheRunOutArgs resultat = null;
            // The borrowed connection goes back to the pool in the finally, even when the task
            // throws.
            IDbConnection c = Pool.GetConnection(new ProgressTraitment());
            try
            {
                journal = Journal.Capturer(() => resultat = tache.Executer(new ContexteReplicateur(new ProgressTraitment(ULog.AppLog.OpenLog(entree), entree), env ?? daemon.CreateEnvironment(), c)));
            }
            finally { Pool.Delock(c); }
            return resultat;
        }
    }

    public static class Journal
    {
        /// <summary>Ce que les journaux (ULog) écrivent pendant l'action.</summary>
        public static string Capturer(Action action)
        {
            StringWriter texte = new StringWriter();
            TextWriter log = ULog.Sortie;
            // Synchronized because the logs may be written from several threads during the action.
            ULog.Sortie = TextWriter.Synchronized(texte);
            try { action(); }
            finally { ULog.Sortie = log; }
            return texte.ToString();
        }
    }

    /// <summary>
    /// Every test in the "db" collection shares one DbFixture, so the database opens once and
    /// closes after the last one.
    /// </summary>
    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DbFixture> { }
}
