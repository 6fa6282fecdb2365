/*
 * Runs the stock module's background jobs against a live database and a started replication
 * daemon: the alert scan, the base purge and the resolution of parameters. Each test seeds its own
 * rows through Sql, which runs on one connection held for the whole instance. Ctx wraps that same
 * connection in a new ContexteReplicateur for the code under test. Alert mail goes to the
 * in-process Courrier server, which is found through the RALRIFEN_SMTP variable it sets for its
 * lifetime. Test keys sit in the 6000000 range, and the cleanup statements delete only that range.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using norteRo.StockMini;
using norteRo.Utilitaire;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Ralrifen.Tests.Stock
{
    /// <summary>Les travaux de fond de la gestion de stock (007) : alertes de stock, purge de la base, paramètres du module.</summary>
    [Collection("db")]
    public class AlertesPurgeParamsTests : IDisposable
    {
        /// <summary>
        /// These are fixed keys. EnAlerte subtracts 6000100 from rule numbers and 6000000 from
        /// article numbers, so A38 shows as 11, A39 as 12 and B38 as 13.
        /// </summary>
        const long Alpha = 6000001, Beta = 6000002, Critmod = 6000003, A38 = 6000011, A39 = 6000012, B38 = 6000013, Profil = 6000020;

        readonly DbFixture _Db;
        readonly ReplicationDaemon _Daemon;
        readonly IDbConnection _Conn;

        /// <summary>
        /// Each test instance gets one daemon and one pooled connection. The connection stays taken
        /// until Dispose gives it back with Delock.
        /// </summary>
        public AlertesPurgeParamsTests(DbFixture db)
        {
            _Db = db;
            _Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
            _Conn = db.Pool.GetConnection(new ProgressTraitment());
        }

        public void Dispose()
        {
            _Db.Pool.Delock(_Conn);
        }

        /// <summary>
        /// Each call builds a new context over the shared connection, with a new environment from
        /// the daemon.
        /// </summary>
        ContexteReplicateur Ctx() { return new ContexteReplicateur(new ProgressTraitment(), _Daemon.CreateEnvironment(), _Conn); }

        void Sql(string sql) { using (IDbCommand cmd = _Conn.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); } }

        /// <summary>
        /// Scalar goes through the replicator context, while Sql runs straight on the raw
        /// connection.
        /// </summary>
        object Scalar(string sql) { return Ctx().SQLReader(sql); }

        /// <summary>Un serveur de courrier qui garde les messages reçus (le texte entre DATA et le point final).</summary>
        class Courrier : IDisposable
        {
            readonly TcpListener _Ecoute = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// The previous value is kept so that Dispose can put it back. If it was unset, this
            /// holds null, and restoring null removes the variable again.
            /// </summary>
            readonly string _Ancien = Environment.GetEnvironmentVariable("RALRIFEN_SMTP");
            public readonly List<string> Messages = new List<string>();

            public Courrier()
            {
                _Ecoute.Start();
                // Port 0 lets the operating system pick a free port. The chosen port is read back
                // from LocalEndpoint and published so the code under test connects here.
                Environment.SetEnvironmentVariable("RALRIFEN_SMTP", "127.0.0.1:" + ((IPEndPoint)_Ecoute.LocalEndpoint).Port);
                // Connections are served one at a time on a background thread. Stop in Dispose
                // makes AcceptTcpClient throw, and the two catches end the loop without an error.
                new Thread(() =>
                {
                    try { while (true) using (TcpClient c = _Ecoute.AcceptTcpClient()) Servir(c.GetStream()); }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Sends the 220 greeting, then answers every command with 250, apart from two cases.
            /// DATA gets 354, then the lines up to a lone dot are collected and 250 follows. QUIT
            /// gets 221 and the session ends. No other command is interpreted.
            /// </summary>
            void Servir(Stream flux)
            {
                StreamReader l = new StreamReader(flux, Encoding.ASCII);
                StreamWriter e = new StreamWriter(flux, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                e.WriteLine("220 test");
                string ligne;
                while ((ligne = l.ReadLine()) != null)
                {
                    if (ligne.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        e.WriteLine("354 go");
                        StringBuilder m = new StringBuilder();
                        while ((ligne = l.ReadLine()) != null && ligne != ".") m.AppendLine(ligne);
                        // The lock is there because the accept thread adds messages while the test
                        // thread may be reading the list.
                        lock (Messages) Messages.Add(m.ToString());
                    }
                    else if (ligne.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase)) { e.WriteLine("221 bye"); return; }
                    e.WriteLine("250 OK");
                }
            }

            /// <summary>Le corps du message i, décodé de sa base64.</summary>
            public string Corps(int i)
            {
                // Normalising line ends lets the first blank line, which separates headers from
                // body, be found as two newlines. Everything after it is taken as a single base64
                // body with its line breaks removed; a body that is not pure base64 makes
                // FromBase64String throw.
                string m = Messages[i].Replace("\r\n", "\n");
                string base64 = m.Substring(m.IndexOf("\n\n", StringComparison.Ordinal) + 2).Replace("\n", "");
                return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            }

            public void Dispose()
            {
                // Stopping the listener ends the accept thread; the variable is then restored.
                _Ecoute.Stop();
                Environment.SetEnvironmentVariable("RALRIFEN_SMTP", _Ancien);
            }
        }

        /// <summary>Deux magasins, une botte en 38 et 39 : ventes validées d'hier 5 (alpha 38, stock 2), 1 (alpha 39, stock 8), 1 (beta 38, stock 10).</summary>
        void Stocks()
        {
            // Clears the alerts, this range's sales and the profile's subscriptions, then reseeds.
            // ON CONFLICT DO NOTHING keeps shared rows left by earlier runs, but articles are
            // deleted and reinserted so that stock starts at 2, 8 and 10 every time. The sale of 9
            // on A39 has maj 0, unlike the others, and a system sender address is upserted.
            Sql("DELETE FROM alerte; DELETE FROM alerte_article; DELETE FROM detvte WHERE no_article BETWEEN 6000000 AND 6000099; DELETE FROM abonnement_infosyst WHERE no_profil = " + Profil + ";" +
                "INSERT INTO magasin (no_magasin, code_magasin, nom) VALUES (" + Alpha + ", 9001, 'alpha'), (" + Beta + ", 9002, 'beta') ON CONFLICT DO NOTHING;" +
                "INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (6000031, 6000030, '38', 1), (6000032, 6000030, '39', 2) ON CONFLICT DO NOTHING;" +
                "INSERT INTO modele (no_modele, code_modele) VALUES (6000040, 'T5BOTTE') ON CONFLICT DO NOTHING;" +
                "INSERT INTO critmod (no_critmod, no_modele) VALUES (" + Critmod + ", 6000040) ON CONFLICT DO NOTHING;" +
                "DELETE FROM article WHERE no_critmod = " + Critmod + ";" +
                "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock) VALUES (" + A38 + ", " + Critmod + ", 6000031, " + Alpha + ", 2), (" + A39 + ", " + Critmod + ", 6000032, " + Alpha + ", 8), (" + B38 + ", " + Critmod + ", 6000031, " + Beta + ", 10);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, no_article, qt_vte, date_vte, maj) VALUES (6000051, 0, " + A38 + ", 5, current_date - 1, 2), (6000052, 0, " + A39 + ", 1, current_date - 1, 2), " +
                "(6000053, 0, " + B38 + ", 1, current_date - 1, 2), (6000054, 0, " + A39 + ", 9, current_date - 1, 0);" +
                "INSERT INTO profil (no_profil, nom, mail) VALUES (" + Profil + ", 't5', 'chef@t5.test') ON CONFLICT DO NOTHING;" +
                "INSERT INTO abonnement_infosyst (no_profil, typeinfosyst) VALUES (" + Profil + ", 1);" +
                "INSERT INTO params_base (params_key, params_value) VALUES ('mailsysteme', 'systeme@t5.test') ON CONFLICT (params_key) DO UPDATE SET params_value = EXCLUDED.params_value;");
        }

        /// <summary>
        /// Inserts a rule dated ilYa days back, with nb_jours 0. Its coefficient and type go into
        /// valeur as ParamsAlerte XML, with quotes doubled for the SQL literal; filtre is spliced
        /// in as given.
        /// </summary>
        void Regle(long no, string libelle, int type, decimal coef, int ilYa, string filtre = "")
        {
            Sql(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "INSERT INTO alerte (no_alerte, libelle, date, filtre, nb_jours, type_alerte, valeur) VALUES ({0}, '{1}', current_date - {2}, '{3}', 0, {4}, '{5}')",
                no, libelle, ilYa, filtre, type, new ParamsAlerte { Coefficient = coef, TypeAlerte = type }.ToXml().Replace("'", "''")));
        }

        /// <summary>
        /// Lists the rows in alert as 'rule:article' offsets, ordered by rule then article; for
        /// example, rule 6000101 on A38 gives '1:11'. When no row matches, string_agg yields NULL,
        /// and Convert.ToString turns that into an empty string.
        /// </summary>
        string EnAlerte() { return Convert.ToString(Scalar("SELECT string_agg(no_alerte - 6000100 || ':' || no_article - 6000000, ' ' ORDER BY no_alerte, no_article) FROM alerte_article WHERE enalerte AND no_article BETWEEN 6000000 AND 6000099")); }

        /// <summary>
        /// Three calls: in these tests the scan has acted by the third.
        /// </summary>
        static void Battements(ScanStockIdealAlerts scan) { for (int i = 0; i < 3; i++) scan.EntryPoint(); }

        [Fact]
        public void LeScanToutesLesNHeuresMetEnAlerteLesArticlesEtEnvoieLaListeAuxAbonnes()
        {
            Stocks();
            Regle(6000101, "ventes fortes", (int)TypeAlerte.PourcentVentesStock, 0.5m, 7);
            using (Courrier courrier = new Courrier())
            {
                ScanStockIdealAlerts scan = new ScanStockIdealAlerts(new ProgressTraitment(), _Daemon);
                // The first two calls put nothing in alert. The third marks A38, whose 5 sales
                // reach 0.5 × 7 (stock 2 plus 5 sold), while A39 (1 against 0.5 × 9) and B38 (1
                // against 0.5 × 11) fall short.
                scan.EntryPoint();
                scan.EntryPoint();
                Assert.Equal("", EnAlerte());
                scan.EntryPoint();
                Assert.Equal("1:11", EnAlerte());
                // One mail goes to the subscribed profile.
                Assert.Single(courrier.Messages);
                Assert.Contains("Subject: Alertes de stock", courrier.Messages[0]);
                Assert.Contains("Une alerte de type 'ventes fortes' a été déclenchée sur le modèle T5BOTTE de taille 38 pour le magasin alpha.", courrier.Corps(0));
            }
        }

        [Fact]
        public void LesReglesSuiventLesVentesValideesLeFiltreEtNAlertentQuUneFois()
        {
            Stocks();
            Regle(6000101, "ventes fortes", (int)TypeAlerte.PourcentVentesStock, 0.5m, 7);
            // The 5 % rule is restricted to alpha. It marks both alpha articles (5 ≥ 0.35 and 1 ≥
            // 0.45) but not B38.
            Regle(6000102, "alpha", (int)TypeAlerte.PourcentVentesStock, 0.05m, 7,
                "<Filtre><Critere Nom=\"Magasin\" ExclureTout=\"true\"><Inclure>" + Alpha + "</Inclure></Critere></Filtre>");
            Regle(6000103, "invendus", (int)TypeAlerte.PourcentNonVentesStock, 0.2m, 0);
            using (Courrier courrier = new Courrier())
            {
                ScanStockIdealAlerts scan = new ScanStockIdealAlerts(new ProgressTraitment(), _Daemon);
                Battements(scan);
                // 39 alpha : 1 vente validée (la vente de 9 non validée ne compte pas) ; « invendus » ne vaut qu'après son jour.
                Assert.Equal("1:11 2:11 2:12", EnAlerte());
                // There is one mail per rule that fired; the second holds both alpha alerts and
                // nothing from the first rule.
                Assert.Equal(2, courrier.Messages.Count);
                Assert.Equal(2, courrier.Corps(1).Split(new[] { "Une alerte de type 'alpha'" }, StringSplitOptions.None).Length - 1);
                Assert.DoesNotContain("ventes fortes", courrier.Corps(1));

                // Another round sends no mail, because articles already in alert are not reported
                // again.
                Battements(scan);
                Assert.Equal(2, courrier.Messages.Count);

                // Moves rule 2's filter to beta and dates rule 3 a week back. Afterwards rule 2's
                // alpha alerts are gone, and B38 (1 ≥ 0.05 × 11) takes their place.
                Sql("UPDATE alerte SET filtre = '<Filtre><Critere Nom=\"Magasin\" ExclureTout=\"true\"><Inclure>" + Beta + "</Inclure></Critere></Filtre>' WHERE no_alerte = 6000102;" +
                    "UPDATE alerte SET date = current_date - 7 WHERE no_alerte = 6000103");
                Battements(scan);
                // beta 38 : 1 < 0,2 × 11 ; alpha 39 : 1 < 0,2 × 9 ; alpha 38 : 5 ≥ 0,2 × 7.
                Assert.Equal("1:11 2:13 3:12 3:13", EnAlerte());
                // beta 39 : aucune vente depuis la date de la règle, 0 < 0,2 × 4.
                Sql("INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock) VALUES (6000014, " + Critmod + ", 6000032, " + Beta + ", 4)");
                Battements(scan);
                // Only the new article is added; the alerts already raised stay.
                Assert.Equal("1:11 2:13 3:12 3:13 3:14", EnAlerte());
            }
        }

        [Fact]
        public void LaPurgeSupprimeLesVieuxDocumentsEnQuarantaineEtLeursLignesSaufSiDesOperationsAttendent()
        {
            // Seeds movement headers 201 (quarantined, two months old), 202 (quarantined, five
            // days old) and 203 (not quarantined), with line and detail rows under 201 and 202. It
            // also adds a quarantined mailing with one member and three logs, two of them with
            // details. The age of header 201 is set again after its children are inserted, so it
            // is two months old when the purge runs. The operations row is what the first purge
            // must respect.
            Sql("DELETE FROM operations; DELETE FROM entmvt WHERE no_entmvt BETWEEN 6000200 AND 6000299; DELETE FROM ligmvt WHERE no_ligmvt BETWEEN 6000200 AND 6000299; DELETE FROM detmvt WHERE no_detmvt BETWEEN 6000200 AND 6000299;" +
                "DELETE FROM mailing WHERE no_mailing BETWEEN 6000200 AND 6000299; DELETE FROM mailingmembre WHERE no_mailingmembre BETWEEN 6000200 AND 6000299; DELETE FROM logapplicatif WHERE no_logapplicatif BETWEEN 6000200 AND 6000299;" +
                "DELETE FROM detlog WHERE no_detlog BETWEEN 6000200 AND 6000299;" +
                "INSERT INTO entmvt (no_entmvt, no_magasin, quarantaine, t_lastmodif) VALUES (6000201, 1, 1, now() - interval '2 months'), (6000202, 1, 1, now() - interval '5 days'), (6000203, 1, 0, now() - interval '2 months');" +
                "INSERT INTO ligmvt (no_ligmvt, no_entmvt, no_critmod) VALUES (6000211, 6000201, 1), (6000212, 6000202, 1);" +
                "INSERT INTO detmvt (no_detmvt, no_ligmvt, qt_liv) VALUES (6000221, 6000211, 1), (6000222, 6000212, 1);" +
                "UPDATE entmvt SET t_lastmodif = now() - interval '2 months' WHERE no_entmvt = 6000201;" +
                "INSERT INTO mailing (no_mailing, quarantaine, t_lastmodif) VALUES (6000231, 1, now() - interval '2 months');" +
                "INSERT INTO mailingmembre (no_mailingmembre, no_mailing, no_membre) VALUES (6000232, 6000231, 1);" +
                "INSERT INTO logapplicatif (no_logapplicatif, date, type, quarantaine) VALUES (6000241, now() - interval '5 months', 1, 0), (6000242, now() - interval '5 months', 2, 0), (6000243, now(), 3, 2);" +
                "INSERT INTO detlog (no_detlog, no_logapplicatif) VALUES (6000251, 6000241), (6000252, 6000242);" +
                "INSERT INTO operations (no_operations, flag) VALUES (6000299, 2)");
            // Lists the surviving ids, minus 6000200, across all seven tables, so the state can be
            // compared before and after.
            Func<string> reste = () => Convert.ToString(Scalar("SELECT string_agg((n - 6000200)::text, ' ' ORDER BY n) FROM (SELECT no_entmvt AS n FROM entmvt UNION ALL SELECT no_ligmvt FROM ligmvt UNION ALL SELECT no_detmvt FROM detmvt " +
                "UNION ALL SELECT no_mailing FROM mailing UNION ALL SELECT no_mailingmembre FROM mailingmembre UNION ALL SELECT no_logapplicatif FROM logapplicatif UNION ALL SELECT no_detlog FROM detlog) AS t WHERE n BETWEEN 6000200 AND 6000299"));
            string tout = reste();
            // While an operations row is pending, the purge leaves every row in place.
            MetierSuppressionBASE.Delete(Ctx());
            Assert.Equal(tout, reste());

            Sql("DELETE FROM operations");
            MetierSuppressionBASE.Delete(Ctx());
            Assert.Equal("2 3 12 22 42 52", reste());
        }

        [Fact]
        public void LesParametresDuModuleArriventDansLeComportementSelonLaBaseLeMagasinEtLeProfil()
        {
            // Sets parameters at three levels: base, store, and store with profile. The old values
            // are deleted first, so each run starts from these rows alone.
            Sql("DELETE FROM params_base WHERE params_key IN ('numformatfacture', 'istypedefaut8'); DELETE FROM params_magasin WHERE no_magasin IN (" + Alpha + ", " + Beta + ");" +
                "DELETE FROM params_magasin_profil WHERE no_profil = " + Profil + ";" +
                "INSERT INTO params_base (params_key, params_value) VALUES ('numformatfacture', '3'), ('istypedefaut8', 'true');" +
                "INSERT INTO params_magasin (no_magasin, params_key, params_value) VALUES (" + Alpha + ", 'collectiondefaut', '12345'), (" + Alpha + ", 'optionscoefdepot', '1.5'), " +
                "(" + Beta + ", 'optionscoeflocal', 'true'), (" + Beta + ", 'optionscoefdepot', '1.8');" +
                "INSERT INTO params_magasin_profil (no_magasin, no_profil, params_key, params_value) VALUES (" + Alpha + ", " + Profil + ", 'optionsrrtpardepot', 'true'), (" + Alpha + ", " + Profil + ", 'motpacode', '');");
            // Zero means the level is left out and passed as an empty string. For example, (0, 0)
            // reads server-wide values and (Profil, Alpha) reads alpha as seen by the profile.
            Func<long, long, IParamsValues> valeurs = (profil, magasin) => _Daemon.CreateEnvironment(profil == 0 ? "" : profil.ToString(), magasin == 0 ? "" : magasin.ToString(), _Daemon.Rights).UserParams;
            IParamsValues serveur = valeurs(0, 0), alpha = valeurs(0, Alpha), alphaProfil = valeurs(Profil, Alpha), beta = valeurs(Profil, Beta);

            Assert.Equal("3", serveur.LocalComportement.NumFormatFacture);
            Assert.True(serveur.GetBool("istypedefaut8"));
            // Alpha gets its own collection; beta and the server fall back to 16384.
            Assert.Equal(new[] { "12345", "16384", "16384" }, new[] { alpha, beta, serveur }.Select(v => v.LocalComportement.CollectionDefaut));
            // Only the view of the profile at alpha sees optionsrrtpardepot.
            Assert.Equal(new[] { true, false, false }, new[] { alphaProfil, alpha, beta }.Select(v => v.LocalComportement.OptionsRRTParDepot));
            // Alpha's stored 1.5 reads back as 1, while beta, which also has optionscoeflocal set,
            // reads its 1.8.
            Assert.Equal(new[] { 1m, 1.8m }, new[] { alpha, beta }.Select(v => v.GetDecimal("OptionsCoefDepot")));
            // The profile's empty motpacode at alpha gives a different code from the one returned
            // without the profile.
            Assert.Equal(new[] { "??????????", "ABCDEFGHIJ" }, new[] { alphaProfil, alpha }.Select(v => v.LocalComportement.MotAchatCode));
        }
    }
}
