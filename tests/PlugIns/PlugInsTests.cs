/*
 * Runs the plugin host against the test modules t4 and t4-licence. The daemon started through Hote
 * lists their entries in its log and stores each declared parameter in the table that matches its
 * location. The cron task runs once from the command line and again on its schedule. Entries are
 * refused when the right or the licence is missing. Capturer redirects the ULog output and the
 * console together so the assertions can read what the host printed, and Scalar reads single
 * values back through the shared fixture's pool.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using IOLicence;
using logger;
using PlugIns;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Ralrifen.Tests.PlugIns
{
    [Collection("db")]
    public class PlugInsTests
    {
        readonly DbFixture _Db;
        public PlugInsTests(DbFixture db) { _Db = db; }

        /// <summary>Ce que le journal et la console reçoivent pendant l'action.</summary>
        static string Capturer(Action action)
        {
            StringWriter texte = new StringWriter();
            // One synchronized writer receives both sinks, because in the cron test the daemon
            // thread writes while the test thread polls. The previous writers are restored in
            // finally, even when the action throws.
            TextWriter sortie = TextWriter.Synchronized(texte), log = ULog.Sortie, console = Console.Out;
            ULog.Sortie = sortie;
            Console.SetOut(sortie);
            try { action(); }
            finally { ULog.Sortie = log; Console.SetOut(console); }
            return texte.ToString();
        }

        object Scalar(string sql) { return SQLDirectReader.Scalar(new ProgressTraitment(), _Db.Pool, sql); }

        [Fact]
        public void DaemonLoadsPluginsAndListsTheirEntriesInItsLog()
        {
            // The log must list each entry with its class and module, along with the licence
            // refusal for t4-licence.
            string log = Capturer(() => Hote.DemarrerServeur(_Db.Pool, new ProgressTraitment(ULog.AppLog, "t4")));
            Assert.Contains("Entrée « t4 tâche » (PluginCronTache, Ralrifen.Tests.PlugIns.TacheT4) du module t4", log);
            Assert.Contains("Entrée « t4 licenciée » (PluginCronTache, Ralrifen.Tests.PlugIns.TacheT4) du module t4-licence", log);
            Assert.Contains("Le module t4-licence demande une licence, et il n'y en a pas de valide", log);
        }

        [Fact]
        public void ParametersAreStoredWhereTheirLocationSaysWithDefaultsAndDependencies()
        {
            // Removing the stored t4 values from all four parameter tables makes each run start
            // from the declared defaults.
            foreach (string table in new[] { "params_base", "params_magasin", "params_profil", "params_magasin_profil" })
                _Db.Sql("DELETE FROM " + table + " WHERE params_key LIKE 't4%'");
            ReplicationDaemon daemon = Hote.DemarrerServeur(_Db.Pool, new ProgressTraitment());
            // Each call builds a fresh environment for a profile and a store number, so a value
            // read here comes from storage and not from an earlier IParamsValues.
            Func<string, string, IParamsValues> valeurs = (profil, magasin) => daemon.CreateEnvironment(profil, magasin, daemon.Rights).UserParams;

            IParamsValues v = valeurs("1", "1");
            Assert.Equal("b", v.GetString("t4Base"));
            Assert.Equal(5, v.GetInt32("t4Magasin"));
            Assert.False(v.GetBool("t4Profil"));
            // LocalComportement already holds 3, the t4Decimales default that PluginT4.ApplyParams
            // copies into TailleDecimal.
            Assert.Equal(3, v.LocalComportement.TailleDecimal);
            Assert.Equal(DayOfWeek.Monday, v.GetValue("t4Mode"));
            v.SetValue("t4Base", "x");
            v.SetValue("t4Magasin", 7);
            v.SetValue("t4Profil", true);
            v.SetValue("t4Decimales", 4);
            v.SetValue("t4Mode", DayOfWeek.Friday);
            v.SetValue("t4Seuil", 2.25M);
            v.SetValue("t4Libre", 12);

            // Reading profile 1 in store 1 again shows the writes were stored; t4Decimales=4
            // reaches Comportement through ApplyParams.
            v = valeurs("1", "1");
            Assert.Equal(4, v.Comportement.TailleDecimal);
            Assert.Equal(DayOfWeek.Friday, v.GetValue("t4Mode"));
            Assert.Equal(12, v.GetInt32("t4Libre"));
            // t4Seuil depends on t4Actif being true, so while t4Actif is false the stored 2.25 is
            // hidden and the default 1.5 is read. Once t4Actif is set, a new read returns 2.25.
            Assert.Equal(1.5M, v.GetDecimal("t4Seuil"));
            v.SetValue("t4Actif", true);
            Assert.Equal(2.25M, valeurs("1", "1").GetDecimal("t4Seuil"));
            // The store value is kept in params_magasin as text, under the lowercased key
            // t4magasin.
            Assert.Equal("7", Scalar("SELECT params_value FROM params_magasin WHERE no_magasin = 1 AND params_key = 't4magasin'"));

            // Profile 1 in store 2 sees the forall value x and profile 1's true. The onlyhim store
            // value falls back to 5, and the userandhim decimals fall back to 3.
            v = valeurs("1", "2");
            Assert.Equal("x", v.GetString("t4Base"));
            Assert.Equal(5, v.GetInt32("t4Magasin"));
            Assert.True(v.GetBool("t4Profil"));
            Assert.Equal(3, v.GetInt32("t4Decimales"));
            // Profile 2 in store 1 sees store 1's 7 but not profile 1's true. t4Libre, which was
            // set for profile 1 but is not declared by PluginT4, reads 0 here.
            v = valeurs("2", "1");
            Assert.Equal(7, v.GetInt32("t4Magasin"));
            Assert.False(v.GetBool("t4Profil"));
            Assert.Equal(0, v.GetInt32("t4Libre"));
            // Writing a store-located value with an empty store number throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => valeurs("1", "").SetValue("t4Magasin", 8));
        }

        [Fact]
        public void CronTaskRunsOnceWithXmlArgumentsAndOnItsSchedule()
        {
            // Dropping t4_trace and the t4 crontab rows lets this run record premiere as true,
            // because TacheT4 writes true only while LastExecution is DateTime.MinValue.
            _Db.Sql("DROP TABLE IF EXISTS t4_trace; DELETE FROM crontab WHERE nom LIKE 't4 %'");
            int code = -1;
            // The name=value pairs after the entry name become the task's XML arguments. Lowercase
            // nombre=3 still fills the Nombre field, as the trace row shows.
            string sortie = Capturer(() => code = Program.Main(new[] { "run", "t4 tâche", "Texte=bonjour", "nombre=3" }));
            Assert.Equal(0, code);
            Assert.Contains("<Texte>bonjour</Texte>", sortie);
            Assert.Contains("Résultat de « t4 tâche » : OK", sortie);
            Assert.Contains("bonjour x3", sortie);
            Assert.Equal(1L, Scalar("SELECT count(*) FROM t4_trace WHERE texte = 'bonjour' AND nombre = 3 AND premiere"));

            string xml = new ArgsT4 { Texte = "planifié", Nombre = 2 }.ToXml();
            // Quotes in the XML are doubled for the SQL literal, and every field of the schedule
            // is a wildcard.
            _Db.Sql("INSERT INTO crontab (nom, arguments, planification) VALUES ('t4 tâche', '" + xml.Replace("'", "''") + "', '* * * * * *')");
            // In daemon mode Program.Main blocks until Hote.ArretServeur is set, so it runs on its
            // own thread and writes its exit code into code from there.
            Thread serveur = new Thread(() => code = Program.Main(new[] { "daemon" }));
            object message;
            try
            {
                sortie = Capturer(() =>
                {
                    serveur.Start();
                    // Polls every 100 ms, for at most 200 tries (about 20 seconds), until
                    // derniere_execution is no longer null.
                    for (int i = 0; i < 200 && Scalar("SELECT derniere_execution FROM crontab WHERE nom = 't4 tâche'") is DBNull; i++)
                        Thread.Sleep(100);
                    Hote.ArretServeur.Set();
                    serveur.Join();
                });
                // The message is read before finally deletes the t4 crontab rows, and only from a
                // run that is not marked as an error.
                message = Scalar("SELECT dernier_message FROM crontab WHERE nom = 't4 tâche' AND NOT derniere_erreur");
            }
            finally { _Db.Sql("DELETE FROM crontab WHERE nom LIKE 't4 %'"); }
            Assert.Equal(0, code);
            Assert.Contains("Serveur arrêté", sortie);
            Assert.Equal("planifié x2", message);
            // premiere is true for the scheduled run as well, because its crontab row was newly
            // inserted.
            Assert.Equal(1L, Scalar("SELECT count(*) FROM t4_trace WHERE texte = 'planifié' AND nombre = 2 AND premiere"));
        }

        [Fact]
        public void EntryIsRefusedWithoutItsRightsOrLicence()
        {
            int code = -1;
            string sortie;
            // The stub licence server answers on the address handed to the process through
            // RALRIFEN_LICENCE. The variable is cleared in finally so other tests do not inherit
            // it.
            using (new Stubs.ServeurLicence("http://127.0.0.1:7458/licence/"))
            {
                Environment.SetEnvironmentVariable("RALRIFEN_LICENCE", "http://127.0.0.1:7458/licence/");
                try { sortie = Capturer(() => code = Program.Main(new[] { "run", "t4 licenciée" })); }
                finally { Environment.SetEnvironmentVariable("RALRIFEN_LICENCE", null); }
            }
            // The refused run exits with 3, and its output carries the stub's Motif text and the
            // refusal line.
            Assert.Equal(3, code);
            Assert.Contains(Stubs.ServeurLicence.Motif, sortie);
            Assert.Contains("« t4 licenciée » refusé : Le module t4-licence demande une licence", sortie);

            ReplicationDaemon daemon = Hote.DemarrerServeur(_Db.Pool, new ProgressTraitment());
            PluginEntry protegee = daemon.Plugins.SearchEntry("t4 protégée");
            // With Rights(false) the protected entry throws UnauthorizedAccessException; with
            // RIGHT_SERVICECRON it runs without error.
            Assert.Throws<UnauthorizedAccessException>(() => daemon.Lancer(protegee, "", daemon.CreateEnvironment("", "", new Rights(false)), DateTime.MinValue));
            Assert.False(daemon.Lancer(protegee, "", daemon.CreateEnvironment("", "", new Rights(CSTRights.RIGHT_SERVICECRON)), DateTime.MinValue).IsError);
            CSTRights combinaison = CSTRights.Admin | CSTRights.Modify | CSTRights.Consult;
            // ContainsAll needs every flag of the combination: Admin and Modify alone fail, and
            // adding Consult passes.
            Assert.False(new Rights(CSTRights.Admin, CSTRights.Modify).ContainsAll(combinaison));
            Assert.True(new Rights(CSTRights.Admin, CSTRights.Modify, CSTRights.Consult).ContainsAll(combinaison));
        }
    }
}
