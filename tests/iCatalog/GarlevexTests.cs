/*
 * Integration tests that run the server's web-site replication against two in-process stub servers
 * and check both sides. On the iCatalog side, a `Serveur` wraps a daemon whose log is captured and
 * whose periodic loop runs on a background thread until the shared `Hote.ArretServeur` event is
 * set. The tests drive it through the stub's `/controle/...` endpoints, which let them read what
 * the site holds and its message journal, make it forget rows, and queue events for it to deliver.
 * On the PrestaShop side, the migration test copies one site's publications onto a second site,
 * exports the catalog to a stub shop and checks the redirection archive. Each test starts from
 * rows reinserted by the constructor and removed again by `Dispose`, all within one reserved
 * numeric range.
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
using ICSharpCode.SharpZipLib.Zip;
using logger;
using RepGestionBase;
using Stubs;
using sydaZo.GARLEVEX;
using sydaZo.PrestaShop;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.iCatalog
{
    /// <summary>
    /// Les sites web iCatalog (008, sydaZo.GARLEVEX) tels que le serveur les fait tourner (Hote.JoindreSitesInternet, jointe au serveur comme
    /// ralrifen daemon le fait), contre le serveur de site de remplacement (stubs/SiteICatalog) démarré par le test : propagation des données
    /// de l'ERP vers le site, resynchronisation complète, réception des événements du site ; et la migration d'un site IPS vers PrestaShop
    /// (ipsSite.CopySite / ConvertURL2PrestaShop, appelés par l'écran du site) contre la boutique de remplacement (stubs/PrestaShop).
    /// Un site 8300100 (magasin web 8300010), une robe en deux couleurs et deux tailles, deux photos, une cliente avec carte et bon.
    /// Données : numéros 8300000 à 8399999.
    /// </summary>
    [Collection("db")]
    public class GarlevexTests : IDisposable
    {
        /// <summary>
        /// `Site` is the iCatalog site the stub stands in for; `SitePS` is only used by the
        /// migration test as the copy target.
        /// </summary>
        const long Site = 8300100, SitePS = 8300101;
        /// <summary>
        /// This value is stored in `si_site.auth_id` and is long enough to be accepted as a site
        /// key, unlike the five-character one used in the rejected-token test.
        /// </summary>
        const string AuthID = "p3-auth-id-0123456789abcdef";

        /// <summary>
        /// Deletes run children before parents (order details, lines, payments and addresses, then
        /// headers) so that no row still points at a header being removed. The closing `DO` block
        /// applies the same range delete to each listed table through its `no_&lt;table&gt;`
        /// column, with `%I` quoting the table name.
        /// </summary>
        const string Nettoyage = @"
DELETE FROM mega_mappage_map WHERE nom = 'PrestaShop-8300101';
DELETE FROM si_detcdecli WHERE no_si_ligcdecli IN (SELECT l.no_si_ligcdecli FROM si_ligcdecli l JOIN si_entcdecli e USING (no_si_entcdecli) WHERE e.no_si_site BETWEEN 8300000 AND 8399999);
DELETE FROM si_ligcdecli WHERE no_si_entcdecli IN (SELECT no_si_entcdecli FROM si_entcdecli WHERE no_si_site BETWEEN 8300000 AND 8399999);
DELETE FROM si_modreg WHERE no_si_entcdecli IN (SELECT no_si_entcdecli FROM si_entcdecli WHERE no_si_site BETWEEN 8300000 AND 8399999);
DELETE FROM si_entcde_adr_liv WHERE no_si_entcde_adr_liv IN (SELECT no_si_entcde_adr_liv FROM si_entcdecli WHERE no_si_site BETWEEN 8300000 AND 8399999);
DELETE FROM si_entcdecli WHERE no_si_site BETWEEN 8300000 AND 8399999;
DELETE FROM detvte WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin BETWEEN 8300000 AND 8399999);
DELETE FROM modreg WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin BETWEEN 8300000 AND 8399999);
DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin BETWEEN 8300000 AND 8399999);
DELETE FROM entvte WHERE no_magasin BETWEEN 8300000 AND 8399999;
DELETE FROM carte WHERE no_membre BETWEEN 8300000 AND 8399999; DELETE FROM article WHERE no_critmod BETWEEN 8300000 AND 8399999;
DELETE FROM si_critmod WHERE no_si_site BETWEEN 8300000 AND 8399999; DELETE FROM si_marque WHERE no_si_site BETWEEN 8300000 AND 8399999;
DELETE FROM si_modele WHERE no_si_site BETWEEN 8300000 AND 8399999; DELETE FROM si_magasin WHERE no_si_site BETWEEN 8300000 AND 8399999;
DELETE FROM si_rayon WHERE no_si_site BETWEEN 8300000 AND 8399999; DELETE FROM si_famille WHERE no_si_site BETWEEN 8300000 AND 8399999;
DELETE FROM si_sous_famille WHERE no_si_site BETWEEN 8300000 AND 8399999;
DO $$ DECLARE t TEXT; BEGIN
  FOREACH t IN ARRAY ARRAY['article','critmod','modele','libtaille','grille_taille','marque','rayon','famille','sous_famille','magasin','monnaies',
    'si_site','photo','sequencephoto','listesequencephoto','membre','familleclient','adresses','typecarte','carte','code','bon','soldeentete',
    'soldemagasin','soldeprix','groupetheme','theme','thememodele','si_gamme_prix','si_alias_redirection','si_transporteur','vendeur','profil',
    'tauxtaxe','taxe','groupe_taxe','si_userrating'] LOOP
    EXECUTE format('DELETE FROM %I WHERE no_%s BETWEEN 8300000 AND 8399999', t, t);
  END LOOP; END $$;
";

        /// <summary>
        /// Fixture shared by the tests: two stores, one web and one physical, each carrying stock
        /// for the same red size, so the site's stock figure adds both. A dress model has a red and
        /// a blue variant in two sizes, and only the red one has a two-photo sequence. There is
        /// also a member with a 10% discount card and a 20-unit voucher, and a sale that lowers one
        /// red article. The `si_*` rows publish both variants, the web store, the brand and the
        /// department hierarchy on site 8300100.
        /// </summary>
        const string Donnees = @"
INSERT INTO monnaies (no_monnaies, libelle, symbole, codeiso) VALUES (8300001, 'p3 euro', '€', 'EUR');
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_monnaies) VALUES (8300010, 831, 'p3 web', 'paris', 1949696, 8300001), (8300011, 832, 'p3 boutique', 'lyon', 1949696, 8300001);
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, no_magasin) VALUES (8300015, 83, 'web', 8300010);
INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (8300025, 'p3 TVA 20');
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, libelle) VALUES (8300026, 8300025, 1949696, 1, 'TVA');
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date_debut, date_fin) VALUES (8300027, 8300026, 0.2, '2000-01-01', '9999-12-31');
INSERT INTO marque (no_marque, libelle) VALUES (8300020, 'p3 marque');
INSERT INTO rayon (no_rayon, code_rfs, libelle) VALUES (8300021, '8', 'p3 rayon');
INSERT INTO famille (no_famille, no_rayon, code_rfs, libelle) VALUES (8300022, 8300021, '81', 'p3 famille');
INSERT INTO sous_famille (no_sous_famille, no_famille, code_rfs, libelle, no_groupe_taxe) VALUES (8300023, 8300022, '811', 'p3 sous-famille', 8300025);
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (8300030, 'p3 S-M');
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (8300031, 8300030, 'S', 1), (8300032, 8300030, 'M', 2);
INSERT INTO modele (no_modele, code_modele, libelle, no_marque, no_sous_famille, no_grille_taille, no_groupe_taxe, no_categorie1, no_categorie2, no_categorie3, no_categorie4)
  VALUES (8300040, 'P3ROBE', 'p3 robe', 8300020, 8300023, 8300030, 8300025, 16384, 16384, 16384, 16384);
INSERT INTO photo (no_photo, md5, size, data) VALUES (8300130, md5('hello photo 1'), 13, encode('hello photo 1'::bytea, 'base64')),
  (8300131, md5('hello photo2'), 12, encode('hello photo2'::bytea, 'base64'));
INSERT INTO sequencephoto (no_sequencephoto, libelle) VALUES (8300135, 'p3 photos rouge');
INSERT INTO listesequencephoto (no_listesequencephoto, no_sequencephoto, no_photo, index) VALUES (8300136, 8300135, 8300130, 1), (8300137, 8300135, 8300131, 2);
INSERT INTO critmod (no_critmod, no_modele, no_collection, libelle, no_niveau1, no_niveau2, no_niveau3, no_niveau4, no_sequencephoto) VALUES
  (8300041, 8300040, 16384, 'rouge', 16384, 16384, 16384, 16384, 8300135), (8300042, 8300040, 16384, 'bleu', 16384, 16384, 16384, 16384, NULL);
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pva) VALUES
  (8300051, 8300041, 8300031, 8300010, 5, 49.90), (8300052, 8300041, 8300032, 8300010, 3, 49.90),
  (8300053, 8300042, 8300031, 8300010, 0, 39.90), (8300054, 8300042, 8300032, 8300010, 2, 39.90),
  (8300055, 8300041, 8300031, 8300011, 7, 49.90);
INSERT INTO adresses (no_adresses, raisonsociale, adresse1, code_postal, ville, no_pays) VALUES (8300202, 'Durand', '1 rue p3', '75001', 'paris', 1949696);
INSERT INTO familleclient (no_familleclient, no_adresses, flag) VALUES (8300201, 8300202, 0);
INSERT INTO membre (no_membre, no_familleclient, chef, nom, prenom, mail, ident, jj1, mm1, aa1, flag) VALUES (8300200, 8300201, true, 'durand', 'julie', 'julie@p3.test', 'Mme', 12, 5, 1980, 1);
INSERT INTO typecarte (no_typecarte, libelle, actioncarte, p100) VALUES (8300210, 'p3 remise', 2, 10);
INSERT INTO code (no_code, code, type) VALUES (8300212, 'P3CARTE', 2), (8300221, 'P3BON', 2);
INSERT INTO carte (no_carte, code, no_membre, no_typecarte, premise) VALUES (8300211, 'P3CARTE', 8300200, 8300210, 10);
INSERT INTO bon (no_bon, no_code, type_bon, montant, no_membre, no_monnaies, date_emis, date_validite) VALUES (8300220, 8300221, 0, 20, 8300200, 8300001, current_date, current_date + 365);
INSERT INTO soldeentete (no_soldeentete, libelle, code, ndemarque, internet) VALUES (8300230, 'p3 soldes', 'P3S', 1, true);
INSERT INTO soldemagasin (no_soldemagasin, no_soldeentete, no_magasin, date1, date_fin) VALUES (8300231, 8300230, 8300010, current_date - 1, current_date + 30);
INSERT INTO soldeprix (no_soldeprix, no_soldemagasin, no_article, pvs1) VALUES (8300232, 8300231, 8300051, 29.90);
INSERT INTO si_transporteur (no_si_transporteur, no_si_site, nom, description) VALUES (8300310, 8300100, 'p3 colis', 'livraison 48h');
INSERT INTO si_critmod (no_si_critmod, no_si_site, no_critmod, published, libelle) VALUES (8300110, 8300100, 8300041, 1, 'robe rouge du site'), (8300111, 8300100, 8300042, 1, '');
INSERT INTO si_magasin (no_si_magasin, no_si_site, no_magasin, published) VALUES (8300120, 8300100, 8300010, 1);
INSERT INTO si_marque (no_si_marque, no_si_site, no_marque, smart_url, summary) VALUES (8300121, 8300100, 8300020, 'p3-marque', 'la marque');
INSERT INTO si_rayon (no_si_rayon, no_si_site, no_rayon, smart_url, libelle) VALUES (8300122, 8300100, 8300021, 'mode', 'La mode');
INSERT INTO si_famille (no_si_famille, no_si_site, no_famille, smart_url) VALUES (8300123, 8300100, 8300022, 'mode/robes');
INSERT INTO si_sous_famille (no_si_sous_famille, no_si_site, no_sous_famille, smart_url) VALUES (8300124, 8300100, 8300023, 'mode/robes/ete');
INSERT INTO si_modele (no_si_modele, no_si_site, no_modele, libelle, description) VALUES (8300125, 8300100, 8300040, 'Robe d''été', 'Une robe légère');";

        /// <summary>
        /// Shared database fixture of the "db" collection, which runs these tests one after another
        /// against the same database.
        /// </summary>
        readonly DbFixture _Db;
        /// <summary>
        /// Unique per test instance, so the stub servers' working files never collide between runs.
        /// </summary>
        readonly string _Dossier = Path.Combine(Path.GetTempPath(), "p3-site-" + Guid.NewGuid().ToString("N"));

        public GarlevexTests(DbFixture db)
        {
            _Db = db;
            // Cleaning before inserting clears rows left behind by a run that stopped before
            // `Dispose`, which would otherwise break the inserts on duplicate keys.
            _Db.Sql(Nettoyage + Donnees);
        }

        public void Dispose()
        {
            // Tests that add rows inside the range, such as extra `si_site` rows or received
            // orders, are cleaned up here by the same script.
            _Db.Sql(Nettoyage);
            // Deletes recursively, since the stub servers may leave subfolders in the temporary
            // directory.
            if (Directory.Exists(_Dossier)) Directory.Delete(_Dossier, true);
        }

        /// <summary>Le site iCatalog de remplacement et le site si_site qui le désigne.</summary>
        SiteICatalog NouveauSite(string licenceID, string authID = AuthID)
        {
            // Creates the stub listening on a free local port; its `Domaine` is the host:port the
            // site row points at.
            SiteICatalog site = new SiteICatalog(Remplacant.PortLibre(), _Dossier, licenceID, authID) { AttentePop = 2000 };
            // The row ties the site to the web store, its sales clerk and the discount card type,
            // and gives the title that later comes back as the TITLE config parameter. The stub's
            // domain becomes `main_domain_name`, which is how the server reaches it.
            _Db.Sql(string.Format("INSERT INTO si_site (no_si_site, libelle, site_type, main_domain_name, auth_id, no_magasin, no_vendeur, caisse, no_typecarte, title, contact_mail) " +
                "VALUES ({0}, 'p3site', 1, '{1}', '{2}', 8300010, 8300015, 1, 8300210, 'Le site P3', 'contact@p3.test')", Site, site.Domaine, AuthID));
            return site;
        }

        /// <summary>
        /// Le serveur avec les sites web joints (Hote.JoindreSitesInternet, comme ralrifen daemon), qui bat chaque seconde jusqu'à son arrêt
        /// (ArretServeur) ; son journal est capturé. Dispose attend la fin de la propagation et de l'écoute des sites.
        /// </summary>
        sealed class Serveur : IDisposable
        {
            /// <summary>
            /// Exposed so tests can read the licence ID the stub must present and, in other code,
            /// the environment.
            /// </summary>
            public readonly ReplicationDaemon Daemon;
            readonly StringWriter _Journal = new StringWriter();
            /// <summary>
            /// `_Sortie` keeps the previous log output so `Dispose` can put it back and later tests
            /// are not left writing into this test's buffer.
            /// </summary>
            readonly TextWriter _Synchronise, _Sortie = ULog.Sortie;

            public Serveur(DbFixture db)
            {
                // Wrapped in a synchronized writer because the daemon thread writes while the test
                // thread reads `Journal`.
                ULog.Sortie = _Synchronise = TextWriter.Synchronized(_Journal);
                // Only creates the daemon; nothing runs until `Demarrer`, so tests can prepare the
                // database or the stub first.
                Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
            }

            public Serveur Demarrer()
            {
                // Attaches the web-site handling to the daemon in the same way the daemon host
                // does.
                Hote.JoindreSitesInternet(Daemon, Daemon.Traitment);
                // The stop event is static and shared; a previous `Dispose` left it set, so it
                // must be reset before the loop starts or the loop would stop at once.
                Hote.ArretServeur.Reset();
                // Runs as a background thread so a loop that never ends cannot keep the test
                // process alive.
                new Thread(() => Daemon.Executer(Hote.ArretServeur, TimeSpan.FromSeconds(1))) { IsBackground = true }.Start();
                return this;
            }

            // l'écrivain synchronisé verrouille sur lui-même
            public string Journal { get { lock (_Synchronise) return _Journal.ToString(); } }

            public void Dispose()
            {
                // Asks the loop to stop; the following wait relies on the log line the server
                // writes when its propagation pass closes.
                Hote.ArretServeur.Set();
                // Throws `TimeoutException` after 30 seconds if that line never appears.
                Attendre(() => Journal.Contains("< Démarrage de la propagation Service -> Site(s)"), "l'arrêt de la propagation");
                // A short grace period for writes still under way before the log output is
                // switched back.
                Thread.Sleep(200);
                ULog.Sortie = _Sortie;
            }
        }

        static void Attendre(Func<bool> condition, string quoi, int secondes = 30)
        {
            // Polls every 100 ms until the condition holds or the deadline passes. The condition
            // runs at least once, so a check that is already true returns without sleeping.
            for (DateTime limite = DateTime.Now.AddSeconds(secondes); DateTime.Now < limite; Thread.Sleep(100))
                if (condition()) return;
            // Reaching this line means the deadline passed; the message names what was awaited, to
            // help read a failing test.
            throw new TimeoutException("Attendu : " + quoi);
        }

        static string Lire(SiteICatalog site, string chemin)
        {
            // The stub serves text; UTF-8 decoding keeps accented labels, such as the model's
            // label, intact.
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                return wc.DownloadString("http://" + site.Domaine + chemin);
        }

        /// <summary>Ce que le site tient d'un type : id → "champ=valeur" séparés par des tabulations.</summary>
        static Dictionary<string, string> Tenu(SiteICatalog site, string nom)
        {
            // Each line is tab-separated and split into at most three parts. The second part is
            // the row id used as the key, and the third is the remaining `champ=valeur` fields
            // left joined. Empty lines from the trailing newline are skipped; a repeated id would
            // make `ToDictionary` throw.
            return Lire(site, "/controle/donnees?nom=" + nom).Split('\n').Where(l => l != "").Select(l => l.Split(new[] { '\t' }, 3))
                .ToDictionary(l => l[1], l => l[2]);
        }

        static string[] Journal(SiteICatalog site)
        {
            // Drops everything up to the first space of each line. A line with no space gives
            // index -1 and is therefore kept whole.
            return Lire(site, "/controle/journal").Split('\n').Select(l => l.Substring(l.IndexOf(' ') + 1)).ToArray();
        }

        // ------------------------------------------------------------------------------------------------------------ propagation

        [Fact]
        public void Propage_les_donnees_de_l_ERP_vers_le_site_puis_ce_qui_change()
        {
            using (Serveur serveur = new Serveur(_Db))
            using (SiteICatalog site = NouveauSite(serveur.Daemon.Environment.LicenceID))
            {
                serveur.Demarrer();
                // Waiting for the voucher means everything propagated before it has already
                // reached the site.
                Attendre(() => Tenu(site, "bon").ContainsKey("8300220"), "les 44 propagations jusqu'aux bons");

                // le jeton des clés publiées par le site, puis chaque propagation après la révision du site
                string[] journal = Journal(site);
                // Checks the first `revisionsList` exchange: the site answers it with a new
                // challenge before any data is accepted.
                Assert.Contains("revisionsList : NEW CHALLENGE", journal[Array.FindIndex(journal, l => l.StartsWith("revisionsList"))]);
                string[] photos = journal.Where(l => l.StartsWith("push photo")).ToArray();
                // At least two messages, one per photo, each carrying a single photo.
                Assert.True(photos.Length >= 2 && photos.All(l => l == "push photo 1")); // une photo par message (LimitTip 1)
                Assert.Contains("TITLE\tparam_name=TITLE\tparam_value=Le site P3", Lire(site, "/controle/donnees?nom=config"));
                Assert.Contains("libelle=robe rouge du site", Tenu(site, "critmod")["8300041"]);
                // The blue variant has an empty label on the site, so the ERP label is sent. For
                // the next line, red size S holds stock 5 in the web store and 7 in the other
                // store, giving `stock_imm=12` at the web store's price.
                Assert.Contains("libelle=bleu", Tenu(site, "critmod")["8300042"]);
                // stock de tous les magasins (méthode « tout le stock ») et prix du magasin web
                Assert.Contains("stock_imm=12\tstock_diff=0\tpv_normal=49.9000", Tenu(site, "article")["8300041-8300031"]);
                // The photo's `data` column is already base64 in the database, and the site
                // receives that same text.
                Assert.Contains("data=aGVsbG8gcGhvdG8gMQ==", Tenu(site, "photo")["8300130"]);
                // Built from the member's separate day, month and year columns.
                Assert.Contains("birthdate=1980-05-12 00:00:00.000", Tenu(site, "client")["8300200"]);
                Assert.Contains("code=P3CARTE", Tenu(site, "carte_fidelite")["8300211"]);
                // The card type's `p100` of 10 reaches the site as a fraction: 10 / 100 = 0.1000.
                Assert.Contains("p_remise=0.1000", Tenu(site, "type_carte_fidelite")["8300210"]);
                Assert.Contains("tags={", Tenu(site, "modele")["8300040"]);
                // Promo keys begin with the seven-digit sale header id, and only the sale flagged
                // for the internet is expected.
                Assert.Equal(new[] { "8300230" }, Tenu(site, "promos").Keys.Select(k => k.Substring(0, 7)).Distinct());

                // une modification dans la base (NOTIFY) : seul ce qui a changé part ; le site réclame (KOK) ce qu'il a perdu
                using (WebClient wc = new WebClient()) wc.UploadString("http://" + site.Domaine + "/controle/oublier?nom=modele&id=8300040", "");
                // Journal length before the change, so only later lines are inspected.
                int avant = Journal(site).Length;
                // The update alone is enough to trigger propagation; the test does not call the
                // server directly.
                _Db.Sql("UPDATE critmod SET libelle = 'rouge vif' WHERE no_critmod = 8300042");
                Attendre(() => Tenu(site, "critmod")["8300042"].Contains("libelle=rouge vif"), "la déclinaison modifiée");
                // Only push lines are kept, because pops and challenges interleave with them.
                string[] ensuite = Journal(site).Skip(avant).Where(l => l.StartsWith("push")).ToArray();
                // The site refuses the critmod because it no longer holds model 8300040 and names
                // that model in its refusal.
                Assert.Equal("push critmod 1 : KOK (modele:8300040)", ensuite[0]);
                // The server then sends the missing model before resending the critmod.
                Assert.Equal(new[] { "push modele 1", "push critmod 1" }, ensuite.Skip(1).Take(2));
                // Unchanged data such as photos and config is not sent again.
                Assert.DoesNotContain(ensuite, l => l.StartsWith("push photo") || l.StartsWith("push config"));
                Assert.True(Tenu(site, "modele").ContainsKey("8300040"));
            }
        }
        [Fact]
        public void Resynchronise_tout_le_site_quand_ips_sync_le_demande()
        {
            using (Serveur serveur = new Serveur(_Db))
            using (SiteICatalog site = NouveauSite(serveur.Daemon.Environment.LicenceID))
            {
                serveur.Demarrer();
                // An extra brand that must reach the site before it is deleted from the database.
                _Db.Sql("INSERT INTO marque (no_marque, libelle) VALUES (8300029, 'p3 ancienne')");
                Attendre(() => Tenu(site, "marque").ContainsKey("8300029") && Tenu(site, "bon").ContainsKey("8300220"), "la propagation");
                // une marque effacée de la base (sans quarantaine : rien ne la retire du site) et une déclinaison perdue par le site
                _Db.Sql("DELETE FROM marque WHERE no_marque = 8300029");
                // The site forgets a variant that the database still has, so only a full resync
                // can restore it.
                using (WebClient wc = new WebClient()) wc.UploadString("http://" + site.Domaine + "/controle/oublier?nom=critmod&id=8300042", "");
                // Marks where the resync's journal lines begin.
                int avant = Journal(site).Length;

                // Any non-zero `ips_sync` requests the full resync; the server sets it back to 0
                // once done, which the next wait checks.
                _Db.Sql("UPDATE si_site SET ips_sync = 10 WHERE no_si_site = " + Site);
                // Both conditions are required: the site has finished the full push and the
                // database flag has been cleared.
                Attendre(() => Journal(site).Skip(avant).Any(l => l.StartsWith("finishFullPush")) && Convert.ToInt32(_Db.Scalar("SELECT ips_sync FROM si_site WHERE no_si_site = " + Site)) == 0,
                    "la fin de la resynchronisation et ips_sync à 0");

                // Pops and challenge exchanges are dropped so that the indices below only cover
                // the push sequence.
                string[] resync = Journal(site).Skip(avant).Where(l => !l.StartsWith("pop") && !l.Contains("NEW CHALLENGE")).ToArray();
                // `prepareFullPush 0` marks a resend starting from revision 0.
                int prepare = Array.IndexOf(resync, "prepareFullPush 0"), fin = Array.FindIndex(resync, l => l.StartsWith("finishFullPush"));
                // The prepare line must be found and come before the finish line.
                Assert.True(prepare >= 0 && fin > prepare);
                // Keeps the push lines between prepare and finish.
                string[] pousses = resync.Skip(prepare).Take(fin - prepare).Where(l => l.StartsWith("push ")).ToArray();
                // tout depuis la révision 0, dans l'ordre des propagations
                Assert.Equal("push config 18", pousses.First());
                // Photos are pushed again in a full resync, unlike in an incremental change.
                Assert.Contains("push photo 1", pousses);
                // Models precede variants, so a variant never arrives before its model.
                Assert.True(Array.FindIndex(pousses, l => l.StartsWith("push modele")) < Array.FindIndex(pousses, l => l.StartsWith("push critmod")));
                Assert.Equal("finishFullPush 1", resync[fin]); // la marque effacée, seule à ne pas être renvoyée
                // The brand deleted from the database has left the site after the full push.
                Assert.False(Tenu(site, "marque").ContainsKey("8300029"));
                // The variant the site had forgotten was restored.
                Assert.True(Tenu(site, "critmod").ContainsKey("8300042"));
            }
        }

        [Fact]
        public void Un_site_sans_identifiant_valide_n_est_pas_connecte_et_un_jeton_refuse_arrete_l_envoi()
        {
            // The stub signs with an identifier that differs from the one stored for site 8300100.
            using (Serveur serveur = new Serveur(_Db))
            using (SiteICatalog site = new SiteICatalog(Remplacant.PortLibre(), _Dossier, serveur.Daemon.Environment.LicenceID, "un-autre-identifiant-du-site"))
            {
                // le site 8300100 signe avec un AuthID que son serveur ne connaît pas ; le site 8300102 n'a pas d'AuthID valide (< 16 caractères)
                _Db.Sql(string.Format("INSERT INTO si_site (no_si_site, libelle, site_type, main_domain_name, auth_id, no_magasin) VALUES " +
                    "({0}, 'p3site', 1, '{1}', '{2}', 8300010), (8300102, 'p3court', 1, '{1}', 'court', 8300010)", Site, site.Domaine, AuthID));
                // The loop only starts after both site rows exist, so its first pass sees them.
                serveur.Demarrer();
                // Two rejections in the stub's journal show the server tried more than once and
                // was refused each time.
                Attendre(() => serveur.Journal.Contains("BAD TOKEN") && Journal(site).Count(l => l.Contains("KO BAD TOKEN")) >= 2, "le refus du jeton");
                // The server's message for the row whose key is too short.
                Assert.Contains("Aucune clé d'identification valide n'a été fournie pour le site 127.0.0.1", serveur.Journal);
                // The refusal is logged on the server side as an unexpected reply.
                Assert.Contains("Le serveur du site a répondu de manière inattendue : KO/BAD TOKEN", serveur.Journal);
                // After a refused token, no revision list and no data are sent.
                Assert.DoesNotContain(Journal(site), l => l.StartsWith("push") || l == "revisionsList");
                // The stub holds no data at all.
                Assert.Equal("", Lire(site, "/controle/donnees"));
            }
        }

        // ------------------------------------------------------------------------------------------------------------ écoute

        /// <summary>
        /// Ce que le site donne : une inscription, son adresse, une commande payée par un bon de la cliente et par carte, une réservation en
        /// magasin, un avis, une visite.
        /// </summary>
        const string Evenements = @"<SOAPMsg xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema""><Requests>
  <SOAPRequest xsi:type=""SOAPRequestMembre""><IdSite>8300100</IdSite><NoMembre>8300300</NoMembre><Ident>M</Ident><Nom>martin</Nom><Prenom>paul</Prenom>
    <OldMail></OldMail><Mail>paul@p3.test</Mail><Tel>0140000000</Tel><Cellulaire>0600000000</Cellulaire><MotDePasse>secret</MotDePasse><Sexe>M</Sexe>
    <NoMagasin>8300010</NoMagasin><NoAdresse></NoAdresse><SQLDateNaissance>1975-03-04</SQLDateNaissance><Newsletter>true</Newsletter></SOAPRequest>
  <SOAPRequest xsi:type=""SOAPRequestAddress""><IdSite>8300100</IdSite><NoAdresse>8300301</NoAdresse><NoMembre>8300300</NoMembre><EmailMembre>paul@p3.test</EmailMembre>
    <OldLibelle></OldLibelle><Libelle>Maison</Libelle><RaisonSociale>Paul Martin</RaisonSociale><Adresse1>3 rue du site</Adresse1><CodePostal>69001</CodePostal>
    <Ville>lyon</Ville><NoPays>1949696</NoPays><Tel>0140000000</Tel><Delete>false</Delete><TypeAdresse>0</TypeAdresse></SOAPRequest>
  <SOAPRequest xsi:type=""SOAPRequestCreateCde""><IdCde>8300302</IdCde><IdSite>8300100</IdSite><IdClient>8300300</IdClient><EmailClient>paul@p3.test</EmailClient>
    <IdAdresseLivraison>8300301</IdAdresseLivraison><IdAdresseFacturation>8300301</IdAdresseFacturation><IdTransporteur>8300310</IdTransporteur><IP>127.0.0.1</IP>
    <Details>
      <SOAPRequestCdeDetail><IdCde>8300302</IdCde><NoCritmod>8300041</NoCritmod><NoLibTaille>8300031</NoLibTaille><Qty>1</Qty><PVUTTCNormalx100>4990</PVUTTCNormalx100><PVUTTCx100>4990</PVUTTCx100></SOAPRequestCdeDetail>
      <SOAPRequestCdeDetail><IdCde>8300302</IdCde><NoCritmod>8300042</NoCritmod><NoLibTaille>8300032</NoLibTaille><Qty>2</Qty><PVUTTCNormalx100>3990</PVUTTCNormalx100><PVUTTCx100>3990</PVUTTCx100></SOAPRequestCdeDetail>
    </Details>
    <Bons><SOAPRequestUseBon><IdCde>8300302</IdCde><IdBon>8300220</IdBon><Id>8300304</Id></SOAPRequestUseBon></Bons>
    <CCs><SOAPRequestUseCC><IdCde>8300302</IdCde><TypeReg>cb</TypeReg><Montantx100>10970</Montantx100><TypePayment>0</TypePayment><AuthorizationId>AUTH-P3-1</AuthorizationId><Id>8300305</Id></SOAPRequestUseCC></CCs>
    <TexteBL>sonner deux fois</TexteBL><FraisDePortx100>0</FraisDePortx100><RemiseClientx100>0</RemiseClientx100></SOAPRequest>
  <SOAPRequest xsi:type=""SOAPRequestCreateCde""><IdCde>8300306</IdCde><IdSite>8300100</IdSite><IdClient>8300300</IdClient><IdAdresseLivraison>8300301</IdAdresseLivraison>
    <IdAdresseFacturation>8300301</IdAdresseFacturation><IdTransporteur>8300310</IdTransporteur>
    <Details><SOAPRequestCdeDetail><IdCde>8300306</IdCde><NoCritmod>8300042</NoCritmod><NoLibTaille>8300031</NoLibTaille><Qty>1</Qty><PVUTTCNormalx100>3990</PVUTTCNormalx100><PVUTTCx100>3990</PVUTTCx100></SOAPRequestCdeDetail></Details>
    <UseResa><IdCde>8300306</IdCde><NoMagasin>8300011</NoMagasin><Validity>2</Validity></UseResa><FraisDePortx100>0</FraisDePortx100><RemiseClientx100>0</RemiseClientx100></SOAPRequest>
  <SOAPRequest xsi:type=""SOAPRequestUserRating""><IdModele>8300040</IdModele><IdMembre>8300300</IdMembre><IdSite>8300100</IdSite><IdUserRating>8300303</IdUserRating>
    <Date>2026-12-10 10:00:00</Date><Libelle>Très belle robe</Libelle><Texte>Tissu agréable.</Texte><Note>4</Note><Remove>false</Remove></SOAPRequest>
  <SOAPRequest xsi:type=""SOAPRequestVisit""><IdCritmod>8300041</IdCritmod><IdSICritmod>8300110</IdSICritmod><IdSite>8300100</IdSite></SOAPRequest>
</Requests></SOAPMsg>";

        [Fact]
        public void Recoit_les_evenements_du_site_les_applique_et_les_confirme()
        {
            // The server is created but not started yet, so the events can be queued on the stub
            // first.
            using (Serveur serveur = new Serveur(_Db))
            using (SiteICatalog site = NouveauSite(serveur.Daemon.Environment.LicenceID))
            {
                // Without this flag, the user rating would not be stored as the last asserts
                // require.
                _Db.Sql("UPDATE si_site SET flags = 4 WHERE no_si_site = " + Site); // avis des internautes acceptés
                string donne;
                // Queues the six requests on the stub, which hands them out when the server polls
                // it.
                using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 }) donne = wc.UploadString("http://" + site.Domaine + "/controle/evenements", Evenements);
                // The stub's answer reports six requests read and six queued.
                Assert.Equal("OK 6 6", donne);
                serveur.Demarrer();
                // Each queued event ends in a tab and 1 once the server has confirmed it.
                Attendre(() => Lire(site, "/controle/evenements").Split('\n').All(l => l.EndsWith("\t1")), "la confirmation des 6 événements");

                // The password itself is not compared, only that a non-empty value was stored.
                Assert.Equal(new[] { "martin paul paul@p3.test True 1" }, _Db.Lignes("SELECT nom, prenom, mail, motdepasse <> '', flag FROM membre WHERE no_membre = 8300300"));
                // The address is attached to the new member and keeps its label and company name.
                Assert.Equal(new[] { "8300300 Maison Paul Martin lyon" }, _Db.Lignes("SELECT no_membre, libelle, raisonsociale, ville FROM adresses WHERE no_adresses = 8300301"));
                // The first order is a delivery: 1 × 49.90 + 2 × 39.90 = 129.70. The second, with
                // `UseResa`, is a store reservation of one blue S at 39.90 with no delivery note.
                Assert.Equal(new[] { "8300302 0 8300300 8300310 129.7000 sonner deux fois", "8300306 1 8300300 8300310 39.9000 " },
                    _Db.Lignes("SELECT no_si_entcdecli, typecommande, no_membre, no_si_transporteur, totalttc, texte FROM si_entcdecli WHERE no_si_site = " + Site + " ORDER BY 1"));
                // One detail line per ordered size, resolved to the article rows of the variant
                // and size.
                Assert.Equal(new[] { "8300302 8300041 8300031 1 49.9000", "8300302 8300042 8300032 2 39.9000", "8300306 8300042 8300031 1 39.9000" },
                    _Db.Lignes("SELECT l.no_si_entcdecli, a.no_critmod, a.no_libtaille, d.qte_cde, d.pvuttc FROM si_detcdecli d JOIN si_ligcdecli l USING (no_si_ligcdecli) " +
                           "JOIN article a USING (no_article) WHERE l.no_si_entcdecli IN (8300302, 8300306) ORDER BY 1, 2, 3"));
                // The first order's payments add up to its total: 109.70 by card with its
                // authorization id, plus the 20.00 voucher identified by its code. Sorting by
                // amount descending fixes the order.
                Assert.Equal(new[] { "8300302 109.7000 AUTH-P3-1 -", "8300302 20.0000 P3BON 8300220" }, _Db.Lignes("SELECT m.no_si_entcdecli, m.rg, " +
                    "CASE WHEN m.no_bon IS NULL THEN m.transacid ELSE c.code END, COALESCE(m.no_bon::TEXT, '-') FROM si_modreg m LEFT JOIN bon b USING (no_bon) " +
                    "LEFT JOIN code c ON (c.no_code = b.no_code) WHERE m.no_si_entcdecli IN (8300302, 8300306) ORDER BY 2 DESC"));
                // The reservation is stored against the store named in `UseResa`, and its
                // cancellation date lies in the future.
                Assert.Equal(new[] { "8300011 True" }, _Db.Lignes("SELECT no_magasin, date_annulation > now() FROM si_entcdecli WHERE no_si_entcdecli = 8300306"));
                // The rating's `Note` of 4 is stored as `rate` for the model and member.
                Assert.Equal(new[] { "8300040 8300300 4 Très belle robe" }, _Db.Lignes("SELECT no_modele, no_membre, rate, libelle FROM si_userrating WHERE no_si_userrating = 8300303"));
                // The visit event increments the variant's visit count from nothing to 1.
                Assert.Equal(1L, Convert.ToInt64(_Db.Scalar("SELECT nb_visits FROM si_critmod WHERE no_si_critmod = 8300110")));
                // ce que l'ERP a fait des événements revient au site : le client et sa commande
                Attendre(() => Tenu(site, "orderhead").ContainsKey("8300302") && Tenu(site, "client").ContainsKey("8300300"), "la commande et le client renvoyés au site");
            }
        }

        // ------------------------------------------------------------------------------------------------------------ migration

        [Fact]
        public void Migre_le_site_IPS_vers_une_boutique_PrestaShop()
        {
            // A separate folder for the shop stub, deleted by the outer `finally`.
            string dossierPS = Path.Combine(Path.GetTempPath(), "p3-prestashop-" + Guid.NewGuid().ToString("N"));
            // The stub shop runs only for this test and accepts only the API key added next.
            using (ServeurPrestaShop boutique = new ServeurPrestaShop(Remplacant.PortLibre(), dossierPS))
            {
                // Cleanup of the shop folder must run even if an assert fails.
                try
                {
                    // Without this key, the shop stub would reject the API calls made with the
                    // config below.
                    boutique.AjouterCle("CLEP3");
                    // Maps the test tax group to shop tax 1 and points every miscellaneous,
                    // shipping and packaging department code at the fixture's sub-family 811.
                    PrestaShopXmlConfig config = new PrestaShopXmlConfig
                    {
                        URL = boutique.Adresse, APIKey = "CLEP3", CatalogMethod = PrestaShopCatalogMethod.Natural, LangID = 1, CategoryIndex = 0,
                        TaxesEquv = "8300025=1", CodeRFSDivers = "811", CodeRFSFraisDePort = "811", CodeRFSFraisEmballage = "811",
                        Options = PrestaShopSyncOptions.PAHT | PrestaShopSyncOptions.ManageCategories | PrestaShopSyncOptions.ManageLibelles,
                    };
                    // Two rows: the IPS source site and a type-2 site whose `params` holds the
                    // serialized config. Single quotes are doubled so the XML fits inside the SQL
                    // literal.
                    _Db.Sql(string.Format("INSERT INTO si_site (no_si_site, libelle, site_type, main_domain_name, auth_id, no_magasin) VALUES ({0}, 'p3site', 1, 'www.p3.test', '{1}', 8300010);" +
                        "INSERT INTO si_site (no_si_site, libelle, site_type, no_magasin, no_vendeur, caisse, params) VALUES ({2}, 'p3 prestashop', 2, 8300010, 8300015, 9, '{3}')",
                        Site, AuthID, SitePS, config.ToXml().Replace("'", "''")));
                    // The daemon is created but not started here; it only provides the environment
                    // and user parameters for the context.
                    ReplicationDaemon daemon = Hote.DemarrerServeur(_Db.Pool, new ProgressTraitment());
                    // le contexte de l'écran du site (005 WebsiteModif) : sur le pool, avec les paramètres de l'utilisateur
                    ContexteMetier ctx = new ContexteMetier(new ProgressTraitment(), _Db.Pool) { UserParams = daemon.CreateEnvironment().UserParams };

                    // Copies the source site's published variants, brand and model onto the
                    // PrestaShop site.
                    ipsSite.CopySite(ctx, Site, SitePS);
                    // Labels come across unchanged, the empty one included, and both variants get
                    // the same first-publish date.
                    Assert.Equal(new[] { "8300041 1 robe rouge du site 2001-01-01", "8300042 1  2001-01-01" }, _Db.Lignes("SELECT no_critmod, published, libelle, " +
                        "to_char(date_first_publish, 'YYYY-MM-DD') FROM si_critmod WHERE no_si_site = " + SitePS + " ORDER BY 1"));
                    // The brand's URL and summary are copied along with it.
                    Assert.Equal(new[] { "8300020 p3-marque la marque" }, _Db.Lignes("SELECT no_marque, smart_url, summary FROM si_marque WHERE no_si_site = " + SitePS));
                    Assert.Equal(new[] { "8300040 Robe d'été Une robe légère" }, _Db.Lignes("SELECT no_modele, libelle, description FROM si_modele WHERE no_si_site = " + SitePS));
                    // A second copy adds nothing, as the count check below confirms.
                    ipsSite.CopySite(ctx, Site, SitePS); // déjà copié : rien ne change
                    // `count(*)` returns a bigint, which is why the expected value is a long.
                    Assert.Equal(2L, _Db.Scalar("SELECT count(*) FROM si_critmod WHERE no_si_site = " + SitePS));

                    // le catalogue exporté vers la boutique, puis les redirections des anciennes adresses vers les nouvelles
                    new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, SitePS)).SyncProducts();
                    // Returns the path of a zip archive that the code below opens and then
                    // deletes.
                    string zip = ipsSite.ConvertURL2PrestaShop(ctx, Site, SitePS);
                    // Entry name mapped to its full text content.
                    Dictionary<string, string> fichiers = new Dictionary<string, string>();
                    // The `finally` deletes the archive even if reading it fails.
                    try
                    {
                        using (ZipFile z = new ZipFile(zip))
                            foreach (ZipEntry e in z)
                                using (StreamReader r = new StreamReader(z.GetInputStream(e))) fichiers[e.Name] = r.ReadToEnd();
                    }
                    finally { File.Delete(zip); }
                    // Exactly three entries, compared in sorted order.
                    Assert.Equal(new[] { "check.list", "redirections.htaccess", "redirections.nginx" }, fichiers.Keys.OrderBy(k => k));
                    // The id the shop gave to the single product created by the sync; the
                    // redirects must point to it.
                    string produit = boutique.Lister("products").Single().Element("id").Value;
                    // Carriage returns are removed so the list splits the same way whatever line
                    // endings were written.
                    string[] liste = fichiers["check.list"].Replace("\r", "").Split('\n');
                    // The first line is the shop address without a trailing slash.
                    Assert.Equal(boutique.Adresse.TrimEnd('/'), liste[0]);
                    // The remaining lines are the old site paths. Ordinal sorting puts
                    // "/p3-marque" before "/produit" because '3' sorts before 'r'.
                    Assert.Equal(new[] { "/mode", "/mode/robes", "/mode/robes/ete", "/p3-marque", "/produit/P3ROBE,id-8300041", "/produit/P3ROBE,id-8300042" },
                        liste.Skip(1).Where(l => l != "").OrderBy(l => l, StringComparer.Ordinal));
                    // Apache rule: any old variant URL ending in ",id-8300041" is redirected
                    // permanently to the product's page.
                    Assert.Contains("RewriteRule ^(.*),id-8300041$ /" + produit + "-.html [L,R=301]", fichiers["redirections.htaccess"]);
                    // The same redirect in nginx form, for the blue variant.
                    Assert.Contains("rewrite ^/(.*),id-8300042$ /" + produit + "-.html permanent;", fichiers["redirections.nginx"]);
                    // The brand's old path redirects to the shop manufacturer's id followed by an
                    // underscore.
                    Assert.Contains("rewrite ^/p3-marque/?$ /" + boutique.Lister("manufacturers").Single().Element("id").Value + "_ permanent;", fichiers["redirections.nginx"]);
                    // The sub-family path also has an Apache rule; only its start is checked.
                    Assert.Contains("RewriteRule ^mode/robes/ete/?$ /", fichiers["redirections.htaccess"]);
                }
                finally { if (Directory.Exists(dossierPS)) Directory.Delete(dossierPS, true); }
            }
        }

    }
}
