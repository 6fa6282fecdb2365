/*
 * Drives the website screens end to end: each test seeds rows through the shared database fixture
 * and opens a screen with Ouvrir for a given profile. It then sets private controls by reflection,
 * calls event handlers directly and checks the saved rows with SQL. WinForms only moves forward
 * while messages are pumped, so every wait goes through Pomper, which loops on
 * Application.DoEvents, and Attendre turns a timeout into a failed assertion. Message boxes are
 * answered by a timer started with Repondre before the click that opens them, and their texts are
 * collected in _Boites. The shop form and the conversion run against a ServeurPrestaShop with its
 * own temporary folder, and the redirection audit runs against an HttpListener on a free port.
 * Dispose disposes every open form and deletes each file or folder listed in _Fichiers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AvTextBox;
using iCatalog.ManageWebsites;
using iCatalog.PluginsBaseSetup;
using ICSharpCode.SharpZipLib.Zip;
using LienSGBDM.UIs;
using Listes;
using SqlPhotosCollection;
using Stubs;
using sydaZo.GestionCdes;
using sydaZo.Parametrage;
using sydaZo.Parametrage.PaymentsConfig;
using sydaZo.PrestaShop;
using TemplateObjet;
using VegaControl;
using Xunit;
using Grille = global::Browse.Browse;
using WebsiteModif = global::iCatalog.ManageWebsites.WebsiteModif;

namespace Ralrifen.Tests.iCatalog
{
    /// <summary>
    /// Les écrans des sites Internet (partie 005), ouverts comme « ralrifen open » les ouvre (Hote.PreparerEcran) et cliqués : la liste des
    /// sites (WebsitesList), le choix du type de site (ChoixSite), la fiche d'un site iPolarisStore (WebsiteModif : tous ses onglets, clé,
    /// resynchronisation, conversion vers PrestaShop et audit des redirections), la fiche d'un site PrestaShop (WebsitePrestaShop, contre la
    /// boutique de remplacement stubs/PrestaShop) et l'onglet Internet de la fiche magasin (Magasin, enregistré avec le magasin) ; puis
    /// les droits et les refus. La licence est refusée ici : « Nouveau » ouvre la fiche iPolarisStore sans passer par ChoixSite.
    /// Données : numéros 8800000 à 8899999, sites nommés « essai-r1… ».
    /// </summary>
    [Collection("db")]
    public class EcransTests : IDisposable
    {
        /// <summary>
        /// Store, vendor, card-type and template rows from Donnees. Every seeded number stays in
        /// the 8800000–8899999 range, so the DELETEs at the top of Donnees can find leftovers from
        /// an earlier run.
        /// </summary>
        const long Lyon = 8800002, Web = 8800012, Claire = 8800003, VendeurWeb = 8800004, CarteWeb = 8800020, Classique = 8800030;
        /// <summary>
        /// Gerant and Administrateur are added to group 8800040 (rights '225') in Donnees, while
        /// Preparateur and SansDroit are not; the rights test depends on that split. Administrateur
        /// is inserted with DO NOTHING, so an existing profile 16384 is kept as it is.
        /// </summary>
        const long Gerant = 8800001, Preparateur = 8800005, SansDroit = 8800006, Administrateur = 16384;
        /// <summary>
        /// Site numbers inserted by Sites(). SiteSupprime is written with quarantaine 1, so it must
        /// never show up in the list.
        /// </summary>
        const long SiteIps = 8800100, SitePs = 8800101, SiteSupprime = 8800102;
        /// <summary>
        /// Registered as a valid API key on each ServeurPrestaShop, and stored as the APIKey and
        /// auth_id of site 8800101.
        /// </summary>
        const string Cle = "CLE-ESSAI-R1";

        /// <summary>
        /// Runs in the constructor, so once before every test. It deletes in dependency order
        /// first: si_magasin and the mapping rows, whose names are built as 'PrestaShop-' ||
        /// no_si_site, before si_site. It then re-inserts reference rows with ON CONFLICT, so a
        /// rerun never fails on duplicates. The upserts reset quarantaine to 0 on stores, profiles
        /// and sub-families, which undoes quarantine left by a previous run. The three sub-families
        /// carry the R1PORT, R1EMB and R1DIV codes that the shop form copies into its config.
        /// </summary>
        const string Donnees = @"
DELETE FROM si_magasin WHERE no_magasin IN (8800002, 8800012) OR no_si_site IN (SELECT no_si_site FROM si_site WHERE libelle LIKE 'essai-r1%');
DELETE FROM mega_mappage_map WHERE nom IN (SELECT 'PrestaShop-' || no_si_site FROM si_site WHERE libelle LIKE 'essai-r1%');
DELETE FROM si_site WHERE libelle LIKE 'essai-r1%' OR no_si_site BETWEEN 8800000 AND 8899999;
DELETE FROM params_magasin_profil WHERE no_profil = 8800001;
DELETE FROM mega_mappage_map WHERE no_mega_mappage_map = 8800110;
DELETE FROM mega_mappage_category WHERE no_mega_mappage_category BETWEEN 8800111 AND 8800113;
DELETE FROM mega_mappage_item WHERE no_mega_mappage_item = 8800114;
INSERT INTO monnaies (no_monnaies, libelle, symbole, codeiso) VALUES (8800010, 'euro', '€', 'EUR') ON CONFLICT DO NOTHING;
INSERT INTO societe (no_societe, nom, ville, no_pays) VALUES (8800090, 'Lyon Mode SARL', 'lyon', 1949696) ON CONFLICT DO NOTHING;
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_monnaies, no_societe) VALUES
  (8800002, 88, 'boutique lyon', 'lyon', 1949696, 8800010, 8800090), (8800012, 89, 'entrepôt web', 'villeurbanne', 1949696, 8800010, 8800090)
  ON CONFLICT (no_magasin) DO UPDATE SET no_societe = EXCLUDED.no_societe, quarantaine = 0;
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_magasin) VALUES (8800003, 881, 'DURAND', 'Claire', 8800002), (8800004, 882, 'WEB', 'Vendeur', 8800012) ON CONFLICT DO NOTHING;
INSERT INTO typecarte (no_typecarte, libelle) VALUES (8800020, 'Carte fidélité web') ON CONFLICT DO NOTHING;
INSERT INTO si_template (no_si_template, libelle, path) VALUES (8800030, 'Classique', 'classique'), (8800031, 'Moderne', 'moderne') ON CONFLICT DO NOTHING;
INSERT INTO profil (no_profil, nom, no_magasin, caisse) VALUES (8800001, 'Gérant Lyon', 8800002, 1), (8800005, 'Préparateur web', 8800012, 1), (8800006, 'Vendeuse Lyon', 8800002, 1)
  ON CONFLICT (no_profil) DO UPDATE SET quarantaine = 0;
INSERT INTO profil (no_profil, nom, no_magasin, caisse, no_rev_user) VALUES (16384, 'Administrateur', 8800002, 1, 8800999) ON CONFLICT (no_profil) DO NOTHING;
INSERT INTO groupe_profils (no_groupe_profils, groupname, rights) VALUES (8800040, 'Gestion des sites Internet', '225') ON CONFLICT (no_groupe_profils) DO UPDATE SET rights = EXCLUDED.rights;
INSERT INTO groupe_profils_composition (no_groupe_profils_composition, no_profil, no_groupe_profils, actif) VALUES
  (8800041, 8800001, 8800040, TRUE), (8800042, 16384, 8800040, TRUE) ON CONFLICT DO NOTHING;
INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (8800050, 'TVA 20 (essai R1)', 1) ON CONFLICT (no_groupe_taxe) DO UPDATE SET libelle = EXCLUDED.libelle;
INSERT INTO rayon (no_rayon, code_rfs, libelle) VALUES (8800070, 'R1SRV', 'Services') ON CONFLICT DO NOTHING;
INSERT INTO famille (no_famille, no_rayon, code_rfs, libelle) VALUES (8800071, 8800070, 'R1WEB', 'Vente à distance') ON CONFLICT DO NOTHING;
INSERT INTO sous_famille (no_sous_famille, no_famille, code_rfs, libelle, no_groupe_taxe) VALUES
  (8800072, 8800071, 'R1PORT', 'Frais de port', 8800050), (8800073, 8800071, 'R1EMB', 'Frais d''emballage', 8800050), (8800074, 8800071, 'R1DIV', 'Équilibrage', 8800050)
  ON CONFLICT (no_sous_famille) DO UPDATE SET code_rfs = EXCLUDED.code_rfs, quarantaine = 0;
";

        /// <summary>
        /// Shared database fixture for the "db" collection; xUnit does not run tests of one
        /// collection in parallel, so this cleanup and seeding never overlap.
        /// </summary>
        readonly DbFixture _Db;
        /// <summary>
        /// Texts of every message box the responder timer saw during this test. It is never
        /// cleared, and a box left open is recorded again on each tick, so tests only search it
        /// with Contains or Any.
        /// </summary>
        readonly List<string> _Boites = new List<string>();
        /// <summary>
        /// Temporary files and folders to delete in Dispose. Entries are added before the file is
        /// written, so a test that fails midway still cleans up.
        /// </summary>
        readonly List<string> _Fichiers = new List<string>();
        /// <summary>
        /// Only one responder runs at a time: Repondre disposes the previous timer before making a
        /// new one.
        /// </summary>
        System.Windows.Forms.Timer _Repondeur;

        /// <summary>
        /// xUnit builds a new instance for each test, so Donnees is replayed before every test.
        /// </summary>
        public EcransTests(DbFixture db)
        {
            _Db = db;
            _Db.Sql(Donnees);
        }

        public void Dispose()
        {
            // The timer is stopped before the forms are disposed, so it cannot tick over windows
            // that are being torn down.
            if (_Repondeur != null) _Repondeur.Dispose();
            // ToList copies OpenForms first, because disposing a form removes it from that
            // collection while it is being enumerated.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (!f.IsDisposed) f.Dispose();
            // An entry can be a single file (photo, key, archive) or a whole folder (a shop
            // directory), which is deleted recursively.
            foreach (string f in _Fichiers)
                if (File.Exists(f)) File.Delete(f);
                else if (Directory.Exists(f)) Directory.Delete(f, true);
        }

        // ------------------------------------------------------------------------------------------------ outils

        object Scalar(string sql)
        {
            // Reads one value with a new business context on the fixture pool. DBNull becomes
            // null, so callers can test for a missing row with == null, and Convert.ToString of
            // that result gives "".
            object r = new RepGestionBase.ContexteMetier(new ProgressTraitment(), _Db.Pool).SQLReader(sql);
            return r is DBNull ? null : r;
        }

        /// <summary>Ouvre un écran comme « ralrifen open » (la session du profil : magasin, caisse, droits), et le montre.</summary>
        Form Ouvrir(string type, long profil, params string[] autres)
        {
            // Builds the same argument list as the command line: the screen type, then "--profil"
            // and the number in invariant culture, then extras such as "--magasin" or
            // "reference=…".
            List<string> arguments = new List<string> { type, "--profil", profil.ToString(CultureInfo.InvariantCulture) };
            arguments.AddRange(autres);
            Form f = Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), arguments);
            // If the screen is still disabled after 20 seconds, the result of Pomper is ignored;
            // the later assertions then report the failure.
            if (!f.Visible) f.Show();
            Pomper(() => f.Enabled);
            return f;
        }

        /// <summary>Fait tourner l'interface jusqu'à la condition (20 s au plus).</summary>
        static bool Pomper(Func<bool> fini, int secondes = 20)
        {
            // Polling loop: pump messages, test the condition, sleep 20 ms. With the default 20
            // seconds that is at most about a thousand rounds, fewer when DoEvents itself takes
            // time.
            DateTime limite = DateTime.Now.AddSeconds(secondes);
            do
            {
                Application.DoEvents();
                if (fini()) return true;
                Thread.Sleep(20);
            } while (DateTime.Now < limite);
            // One last check after the deadline, so a condition that becomes true during the final
            // sleep still counts. The method never throws; callers decide what a false result
            // means.
            return fini();
        }

        /// <summary>Attend la condition ; sinon l'échec dit quelle attente (ligne) et les fenêtres ouvertes.</summary>
        static void Attendre(Func<bool> fini, [System.Runtime.CompilerServices.CallerLineNumber] int ligne = 0)
        {
            // The message gives the call site (supplied through CallerLineNumber) and every open
            // form by type name, tagged "(cachée)" when hidden and "(inactive)" when disabled.
            // That shows which window is blocking the wait.
            Assert.True(Pomper(fini), "attente de la ligne " + ligne + ", fenêtres : "
                + string.Join(", ", Application.OpenForms.Cast<Form>().Select(x => x.GetType().Name + (x.Visible ? "" : "(cachée)") + (x.Enabled ? "" : "(inactive)"))));
        }

        /// <summary>
        /// Reads a field by name, public or not, walking up the base types, because GetField on a
        /// derived type does not return private fields declared in a base class. It throws
        /// MissingFieldException when no class in the chain has the field.
        /// </summary>
        static T Champ<T>(object o, string nom)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, nom);
        }

        /// <summary>L'écouteur d'un événement d'un contrôle (Validated, Click d'un menu…), comme l'interface l'appelle.</summary>
        static void Appeler(object o, string methode, params object[] arguments)
        {
            MethodInfo m = o.GetType().GetMethod(methode, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // With no arguments, the handler gets (o, EventArgs.Empty), so the sender is the form
            // itself rather than the control. Handlers that take other parameters, such as
            // LireCleSIPS with a path, get the arguments as given.
            m.Invoke(o, arguments.Length > 0 ? arguments : new object[] { o, EventArgs.Empty });
        }

        /// <summary>Répond aux boîtes de message qui s'ouvriront (leur bouton de ce texte) ; leurs textes sont gardés dans _Boites.</summary>
        void Repondre(params string[] boutons)
        {
            if (_Repondeur != null) _Repondeur.Dispose();
            _Repondeur = new System.Windows.Forms.Timer { Interval = 100 };
            _Repondeur.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // A message box is recognised by its type's full name containing "MessageBox".
                    // Its text is read from the private msgbox_text field when that field exists;
                    // otherwise the window title is used.
                    if (f.IsDisposed || !f.GetType().FullName.Contains("MessageBox")) continue;
                    FieldInfo texte = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    _Boites.Add(texte == null ? f.Text : Convert.ToString(texte.GetValue(f)));
                    // The button texts are tried in the order given, and the first text that
                    // matches a button wins; '&' mnemonics are removed before comparing. Example:
                    // Repondre("Yes", "OK") clicks Yes on a Yes/No box and OK on a box that only
                    // has OK.
                    Button b = boutons.Select(t => Tous(f).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == t)).FirstOrDefault(x => x != null);
                    if (b != null) b.PerformClick();
                }
            };
            // The click that opens a box does not return until the box is closed, but a modal box
            // still processes timer messages. That is why every test calls Repondre before the
            // click, not after it.
            _Repondeur.Start();
        }

        /// <summary>
        /// Depth-first, parent before children, across the whole control tree, so controls inside
        /// group boxes and tab pages are found too.
        /// </summary>
        static IEnumerable<Control> Tous(Control c)
        {
            foreach (Control e in c.Controls)
            {
                yield return e;
                foreach (Control s in Tous(e)) yield return s;
            }
        }

        static void Cliquer(Control c, string texte)
        {
            // Text is compared exactly, '&' included. First throws InvalidOperationException if no
            // button has that text.
            Tous(c).OfType<Button>().First(b => b.Text == texte).PerformClick();
        }

        /// <summary>Valide la fiche et attend la fermeture de sa fenêtre (l'enregistrement se fait hors de l'interface).</summary>
        static bool Valider(Form fenetre, int secondes = 20)
        {
            // The button caption is looked up through the translation pack, so the click works
            // whatever the interface language.
            Cliquer(fenetre, global::LoadResources.LoadPack.Translate("&Valider"));
            // True once the form is disposed or hidden. A form refused on validation stays open,
            // and the shop test uses a 2-second timeout to assert false quickly.
            return Pomper(() => fenetre.IsDisposed || !fenetre.Visible, secondes);
        }

        static T Fenetre<T>() where T : Form
        {
            T f = null;
            // Only a window that is both visible and enabled counts. Null is returned if none
            // appears within 20 seconds.
            Pomper(() => (f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && x.Enabled)) != null);
            return f;
        }

        static Form FenetreNommee(string type, [System.Runtime.CompilerServices.CallerLineNumber] int ligne = 0)
        {
            Form f = null;
            // Matches the short type name, for windows whose class is not referenced here
            // (ApercuMessage, CleSite). On timeout it fails through Attendre at the caller's
            // position.
            Attendre(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == type && x.Visible)) != null, ligne);
            return f;
        }

        static BListViewItem Ligne(Grille b, long reference)
        {
            // The reference is read from the item data at index Columns.Count, one past the
            // displayed columns, and compared as an invariant string. Null means the row is not,
            // or not yet, in the list.
            return b.Items.Cast<BListViewItem>().FirstOrDefault(i => Convert.ToString(i.Donnee(b.Columns.Count)) == reference.ToString(CultureInfo.InvariantCulture));
        }

        ServeurPrestaShop Boutique()
        {
            // The folder is added to _Fichiers before the server is created, so Dispose removes it
            // even if the constructor throws.
            string dossier = Path.Combine(Path.GetTempPath(), "r1-prestashop-" + Guid.NewGuid().ToString("N"));
            _Fichiers.Add(dossier);
            ServeurPrestaShop boutique = new ServeurPrestaShop(Remplacant.PortLibre(), dossier);
            // Without this registration the server would not accept Cle, and the form's link check
            // would not load the shop lists.
            boutique.AjouterCle(Cle);
            return boutique;
        }

        string Photo()
        {
            string f = Path.Combine(Path.GetTempPath(), "r1-vitrine-" + Guid.NewGuid().ToString("N") + ".jpg");
            // An 80×50 image filled with one colour and saved as JPEG, just enough for the
            // slideshow to store a photo with data.
            using (Bitmap b = new Bitmap(80, 50))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.SteelBlue);
                b.Save(f, ImageFormat.Jpeg);
            }
            _Fichiers.Add(f);
            return f;
        }

        /// <summary>Un site iPolarisStore (8800100, magasin de Lyon, canevas Classique) et un site PrestaShop (8800101) vers la boutique donnée.</summary>
        void Sites(ServeurPrestaShop boutique = null)
        {
            // With no shop given, the URL is a fixed local address; tests that do not contact the
            // shop never pass one.
            PrestaShopXmlConfig cfg = new PrestaShopXmlConfig
            {
                URL = boutique == null ? "http://127.0.0.1:9/" : boutique.Adresse, APIKey = Cle,
                CodeRFSDivers = "R1DIV", CodeRFSFraisDePort = "R1PORT", CodeRFSFraisEmballage = "R1EMB",
            };
            // Placeholders: {0}–{2} are the three site numbers, {3} is the shop URL stored as the
            // domain name, {4} is the config XML with single quotes doubled for the SQL literal,
            // and {5} is Cle as auth_id. The si_magasin row links store 8800002 to SiteIps only,
            // with published 1.
            _Db.Sql(string.Format(CultureInfo.InvariantCulture, @"
INSERT INTO si_site (no_si_site, libelle, site_type, main_domain_name, description, keywords, no_magasin, no_vendeur, no_typecarte, no_si_template, auth_id)
  VALUES ({0}, 'essai-r1-lyon', 1, 'WWW.Essai-R1.FR', 'Boutique en ligne', 'mode, lyon', 8800002, 8800003, 8800020, 8800030, 'cle-du-site-essai-r1-0123456789');
INSERT INTO si_site (no_si_site, libelle, site_type, main_domain_name, no_magasin, no_vendeur, no_typecarte, params, auth_id)
  VALUES ({1}, 'essai-r1-presta', 2, '{3}', 8800012, 8800004, 8800020, '{4}', '{5}');
INSERT INTO si_site (no_si_site, libelle, site_type, quarantaine) VALUES ({2}, 'essai-r1-ancien', 1, 1);
INSERT INTO si_magasin (no_si_magasin, no_magasin, no_si_site, libelle, description, published) VALUES (8800080, 8800002, {0}, 'boutique lyon', 'Au cœur de la presqu''île', 1);
", SiteIps, SitePs, SiteSupprime, cfg.URL, cfg.ToXml().Replace("'", "''"), Cle));
        }

        // ------------------------------------------------------------------------------------------------ les jobs

        [Fact]
        public void LaListeMontreLesSitesAvecMagasinEtCanevasOuvreLaFicheDeLeurTypeEtSupprime()
        {
            // Three sites are seeded; the quarantined one must not show up in the list.
            Sites();
            WebsitesList liste = (WebsitesList)Ouvrir(typeof(WebsitesList).FullName, Gerant);
            Grille b = Champ<Grille>(liste, "browse");
            // Both rows are waited for before reading, because they may not be in the grid yet
            // when the screen turns enabled.
            Attendre(() => Ligne(b, SiteIps) != null && Ligne(b, SitePs) != null);

            BListViewItem ips = Ligne(b, SiteIps);
            // Column order checked here: 0 name, 2 description, 3 keywords, 4 store name, 5
            // template name. Column 1 is not checked.
            Assert.Equal("essai-r1-lyon", Convert.ToString(ips.Donnee(0)));
            Assert.Equal("Boutique en ligne", Convert.ToString(ips.Donnee(2)));
            Assert.Equal("mode, lyon", Convert.ToString(ips.Donnee(3)));
            Assert.Equal("boutique lyon", Convert.ToString(ips.Donnee(4)));
            Assert.Equal("Classique", Convert.ToString(ips.Donnee(5)));
            Assert.Null(Ligne(b, SiteSupprime));

            // L'éditeur suit le type de la ligne choisie.
            b.SelectReference = SitePs.ToString(CultureInfo.InvariantCulture);
            // TypeFormSaisie follows the selected row's site_type: 2 gives WebsitePrestaShop and 1
            // gives WebsiteModif. It is pumped until it changes, then compared in full, assembly
            // name included.
            Pomper(() => b.TypeFormSaisie.Contains("WebsitePrestaShop"));
            Assert.Equal("iCatalog.ManageWebsites.WebsitePrestaShop, iCatalog", b.TypeFormSaisie);
            b.SelectReference = SiteIps.ToString(CultureInfo.InvariantCulture);
            Pomper(() => b.TypeFormSaisie.Contains("WebsiteModif"));
            Assert.Equal("iCatalog.ManageWebsites.WebsiteModif, iCatalog", b.TypeFormSaisie);

            // « Nouveau » : la licence n'a pas IPSIO (refusée ici), la fiche iPolarisStore s'ouvre directement, sans ChoixSite.
            Champ<Button>(liste, "vButtonCreate").PerformClick();
            // A new site opens a RecordWindow whose contained form is WebsiteModif, and ChoixSite
            // is never shown.
            TemplateRecord.RecordTemplate.RecordWindow creation = Fenetre<TemplateRecord.RecordTemplate.RecordWindow>();
            Assert.IsType<WebsiteModif>(creation.GetContain());
            Assert.Empty(Application.OpenForms.OfType<ChoixSite>());
            creation.Close();

            // Supprimer : le site est mis en quarantaine et quitte la liste.
            b.SelectReference = SitePs.ToString(CultureInfo.InvariantCulture);
            // The delete button waits for the list to be enabled again after the selection change,
            // and the confirmation box is answered Yes by the responder started just before.
            Pomper(() => liste.Enabled);
            Repondre("Yes");
            Champ<Button>(liste, "vButtonDelete").PerformClick();
            // Deleting sets quarantaine to 1 rather than removing the row. The list then drops the
            // site, and the other site stays.
            Attendre(() => Convert.ToInt32(Scalar("SELECT quarantaine FROM si_site WHERE no_si_site = " + SitePs)) == 1);
            Attendre(() => Ligne(b, SitePs) == null);
            Assert.NotNull(Ligne(b, SiteIps));
        }

        [Fact]
        public void ChoixSiteDonneLeTypeDeSiteOuRien()
        {
            // Each case is a handler name and the TypeSite it must leave behind: the first picture
            // gives 1, the second gives 2, and cancel gives 0.
            foreach (var cas in new[] { Tuple.Create("pictureBox1_Click", 1), Tuple.Create("pictureBox2_Click", 2), Tuple.Create("vButtonTemplateAnnuler_Click", 0) })
            {
                // A new owner form for each case, so one case cannot leave the next with a
                // disabled parent.
                using (Form parent = new Form())
                {
                    parent.Show();
                    ChoixSite choix = new ChoixSite();
                    bool reactive = false;
                    choix.ApresParentReactive += (s, e) => reactive = true;
                    // ShowOwned disables the owner, as the assertion below checks. The handler
                    // must raise ApresParentReactive and enable the owner again, whichever button
                    // was used.
                    choix.ShowOwned(parent);
                    Pomper(() => choix.Visible);
                    Assert.False(parent.Enabled);
                    Appeler(choix, cas.Item1);
                    Attendre(() => reactive);
                    Assert.Equal(cas.Item2, choix.TypeSite);
                    Assert.True(parent.Enabled);
                }
            }
        }

        [Fact]
        public void LaFicheIPolarisStoreEnregistreTousSesOngletsSaCleSesMessagesEtDemandeLaResynchronisation()
        {
            // Opened with no reference, so this is a new site; resend stays disabled until the
            // site is saved and reopened.
            Form f = Ouvrir(typeof(WebsiteModif).FullName, Gerant);
            WebsiteModif fiche = (WebsiteModif)((IBrowseRecordFormTemplateContainer)f).GetContain();
            Assert.False(Champ<VButton>(fiche, "vButtonResend").Enabled);

            // Paramétrage du site
            Champ<SchemaTextBox>(fiche, "vTextBoxNomSite").Text = "Essai-R1-IPS";
            VTextBox domaine = Champ<VTextBox>(fiche, "vTextBoxDomainName");
            domaine.Text = "  WWW.Essai-R1.FR ";
            Appeler(fiche, "vTextBoxDomainName_Validated");
            Assert.Equal("www.essai-r1.fr", domaine.Text);
            Assert.Equal("http://www.essai-r1.fr/core/payment/cmcic/", Champ<VTextBox>(fiche, "vCMCICURLRetour").Text);
            Champ<SchemaTextBox>(fiche, "schemaTextBoxTitreSite").Text = "Essai R1";
            Champ<SchemaTextBox>(fiche, "schemaTextBoxContactEmail").Text = "contact@essai-r1.fr";
            Champ<VTextBox>(fiche, "vTextBoxDesc").Text = "La mode à Lyon";
            Champ<VTextBox>(fiche, "vTextBoxKeywords").Text = "mode, lyon";
            Champ<AvRechFile>(fiche, "avRechFileMagRef").Choix = Lyon.ToString(CultureInfo.InvariantCulture);
            Champ<AvRechFile>(fiche, "avRechFileVendeur").Choix = Claire.ToString(CultureInfo.InvariantCulture);
            Champ<AvRechFile>(fiche, "avRechFileTCarte").Choix = CarteWeb.ToString(CultureInfo.InvariantCulture);
            Champ<AvRechFile>(fiche, "avRechFileTemplate").Choix = Classique.ToString(CultureInfo.InvariantCulture);
            Champ<AvRechFile>(fiche, "avRechFileProfil").Choix = Preparateur.ToString(CultureInfo.InvariantCulture);
            // Index 2 is saved as stock_method 2 in the row checked after validation.
            Champ<VComboBox>(fiche, "vComboBoxPresentationStock").SelectedIndex = 2;
            Champ<AvComboBoxEnum>(fiche, "avComboBoxEnumCodeIso").SelectedItem = CodeISO.en;
            // Options
            Champ<VCheckBox>(fiche, "vCheckBoxStockDiffere").Checked = true;
            // These values come back from the database in order: caisse 3, newproducts_days 15,
            // stock_differe 1.
            Champ<VNumericUpDown>(fiche, "vNumericUpDownCaisse").ValueInt = 3;
            Champ<VNumericUpDown>(fiche, "vNumericUpDownNewP").ValueInt = 15;
            Champ<VCheckBox>(fiche, "vCheckBoxSMS").Checked = true;
            Champ<VCheckBox>(fiche, "vCheckBoxGiveAdvice").Checked = false;
            Champ<VTextBox>(fiche, "vTextBoxGA").Text = "UA-8800-1";
            // Paiements
            Champ<VCheckBox>(fiche, "vCheckBoxAvoir").Checked = true;
            Champ<VCheckBox>(fiche, "vCheckBoxChequeUse").Checked = true;
            // Ticking the use box enables the matching group of fields.
            Assert.True(Champ<VGroupBox>(fiche, "vGroupBoxCheque").Enabled);
            Champ<VTextBox>(fiche, "vTextBoxCHQOrdre").Text = "Lyon Mode SARL";
            Champ<VTextBox>(fiche, "vTextBoxCHQAdresse").Text = "12 rue Mercière\r\n69002 Lyon";
            Champ<VNumericUpDown>(fiche, "vNumericUpDownOrdreCHQ").ValueInt = 2;
            Champ<VCheckBox>(fiche, "vCheckBoxVirementUse").Checked = true;
            Champ<VTextBox>(fiche, "vTextBoxVIRCompte").Text = "FR76 1234 5678 9012";
            Champ<VCheckBox>(fiche, "vCheckBoxUsePAYPAL").Checked = true;
            Champ<VTextBox>(fiche, "vCheckBox_PAYPAL_MAIL").Text = "ventes@essai-r1.fr";
            Champ<VCheckBox>(fiche, "vCheckBox_PAYPAL_TESTMODE").Checked = false;
            Champ<VCheckBox>(fiche, "vCheckBoxSIPSUse").Checked = true;
            Champ<AvComboBoxEnum>(fiche, "avComboBoxEnumSIPSKit").SelectedItem = SIPSSuppliers.Sogen;
            Champ<VTextBox>(fiche, "vTextBoxSIPSMerchant").Text = "014295303911111";
            Champ<VNumericUpDown>(fiche, "vNumericUpDownSIPSCaptureDays").ValueInt = 3;
            // The key file ends with a newline, and the saved MerchantPK keeps it, so the file
            // content is stored as read.
            string cleSips = Path.Combine(Path.GetTempPath(), "r1-sips-" + Guid.NewGuid().ToString("N") + ".key");
            File.WriteAllText(cleSips, "CLE-SIPS-R1\n");
            _Fichiers.Add(cleSips);
            Appeler(fiche, "LireCleSIPS", cleSips);
            Champ<VCheckBox>(fiche, "vCheckBoxPAYBOX").Checked = true;
            Champ<VTextBox>(fiche, "vTextBoxPAYBOX_HMAC").Text = "ABCDEF0123";
            Champ<VCheckBox>(fiche, "vCheckBoxUseCMCIC").Checked = true;
            Champ<AvComboBoxEnum>(fiche, "vCBEnum_CMCIC_Provider").SelectedItem = CMCICSuppliers.CIC;
            Champ<VTextBox>(fiche, "vTextBoxCMCIC_MERCHANT_TPE").Text = "0123456";
            Champ<VCheckBox>(fiche, "vCheckBoxUseRESA").Checked = true;
            Champ<VNumericUpDown>(fiche, "vNumericUpDownRESAValid").ValueInt = 5;
            // Messages : le sujet de la confirmation de commande ; le corps de l'avis d'expédition modifié puis restauré ; aperçu et balises.
            AvComboBoxEnum typeMail = Champ<AvComboBoxEnum>(fiche, "avComboBoxEnumTypeMail");
            typeMail.SelectedItem = TypeMailSiteInternet.ConfirmationCde;
            Champ<VTextBox>(fiche, "vTextBoxSujet").Text = "Votre commande %CDE_NO% chez Essai R1";
            // Validated stores the subject in the template of the selected message type, which the
            // preview then uses.
            Appeler(fiche, "vTextBoxSujet_Validated");
            Appeler(fiche, "vButtonApercu_Click");
            Form apercu = FenetreNommee("ApercuMessage");
            string texteApercu = Tous(apercu).OfType<RichTextBox>().First().Text;
            // In the preview the %CDE_NO% tag is replaced by its label in brackets, and a sample
            // product line is shown.
            Assert.Contains("Votre commande [Référence de la commande] chez Essai R1", texteApercu);
            Assert.Contains("REFPRODUIT", texteApercu);
            apercu.Close();
            // The help button opens a message box listing the tags with their labels; it is
            // answered OK and its text is checked in _Boites.
            Repondre("OK");
            Appeler(fiche, "vButtonHelp_Click");
            Assert.Contains(_Boites, t => t.Contains("%CDE_NO% : Référence de la commande") && t.Contains("%SITE_NAME% : Nom du site Internet"));
            typeMail.SelectedItem = TypeMailSiteInternet.Expedition;
            VTextBox corps = Champ<VTextBox>(fiche, "vTextBoxCorps");
            // The default shipping body comes from a fresh ParametrageMails. Restore must bring
            // back exactly that text after the edit, line endings aside.
            string defaut = new ParametrageMails().GetTemplate(TypeMailSiteInternet.Expedition).Template;
            corps.Text = "<p>Colis parti</p>";
            Appeler(fiche, "vTextBoxCorps_Validated");
            Appeler(fiche, "vButtonRestore_Click");
            Assert.Equal(FormatLignes(defaut), FormatLignes(corps.Text));
            // FIAnet
            Champ<VTextBox>(fiche, "vTextBoxFIAnetSiteID").Text = "8801";
            Champ<VTextBox>(fiche, "vTextBoxFIANetLogin").Text = "essai-r1";
            Champ<VTextBox>(fiche, "vTextBoxFIAnetPassword").Text = "secret";
            Champ<VCheckBox>(fiche, "vCheckBoxFIANetTestMode").Checked = false;
            // La clé du site : tirée dans la fenêtre de la clé, enregistrée avec la fiche.
            Champ<VButton>(fiche, "vButtonKey").PerformClick();
            Form fenetreCle = FenetreNommee("CleSite");
            // The new-key button writes 32 lowercase hex digits into the form's _AuthID field; the
            // same value must reach auth_id on save.
            Tous(fenetreCle).OfType<Button>().First(x => x.Name == "vButtonNouvelleCle").PerformClick();
            string cle = Champ<string>(fiche, "_AuthID");
            Assert.Matches("^[0-9a-f]{32}$", cle);
            fenetreCle.Close();

            Assert.True(Valider(f));
            // The name typed as "Essai-R1-IPS" is looked up as 'essai-r1-ips', so the saved name
            // is lowercase.
            string no = Convert.ToString(Scalar("SELECT no_si_site FROM si_site WHERE libelle = 'essai-r1-ips'"));
            // concat_ws skips NULL columns, so any column left empty would shift every later value
            // and break the match. The order is: type 1, language en, domain, title, mail,
            // description, keywords, store, vendor, card type, template, profile 5, caisse 3, days
            // 15, stock_differe 1, closed 0, stock_method 2, key.
            Assert.Equal("1|en|www.essai-r1.fr|Essai R1|contact@essai-r1.fr|La mode à Lyon|mode, lyon|8800002|8800003|8800020|8800030|8800005|3|15|1|0|2|" + cle,
                Convert.ToString(Scalar("SELECT concat_ws('|', site_type, code_iso, main_domain_name, title, contact_mail, description, keywords, no_magasin, no_vendeur, " +
                    "no_typecarte, no_si_template, no_profil, caisse, newproducts_days, stock_differe, closed, stock_method, auth_id) FROM si_site WHERE no_si_site = " + no)));
            int flags = Convert.ToInt32(Scalar("SELECT flags FROM si_site WHERE no_si_site = " + no));
            // The saved flags must be exactly these four, so any extra or missing bit fails.
            Assert.Equal((int)(sydaZo.GestionCdes.Enums.FlagsConfigSite.MailEnabled | sydaZo.GestionCdes.Enums.FlagsConfigSite.RatingPostModeration
                | sydaZo.GestionCdes.Enums.FlagsConfigSite.SendSMS | sydaZo.GestionCdes.Enums.FlagsConfigSite.PaiementBons), flags);
            // The payment settings are stored as XML in payment_config and read back with
            // SerializableXml; the section that was not ticked must stay unused.
            IPSPaymentConfig paiements = SerializableXml<IPSPaymentConfig>.LoadFromXML(Convert.ToString(Scalar("SELECT payment_config FROM si_site WHERE no_si_site = " + no)));
            Assert.True(paiements.CHQ.Use && paiements.VIR.Use && paiements.PAYPAL.Use && paiements.SIPS.Use && paiements.PAYBOX.Use && paiements.CMCIC.Use && paiements.RESA.Use);
            Assert.False(paiements.CYBERPLUS.Use);
            Assert.Equal("Lyon Mode SARL", paiements.CHQ.Ordre);
            Assert.Equal(2, paiements.CHQ.OrdreAffichage);
            Assert.Equal(FormatLignes("12 rue Mercière\n69002 Lyon"), FormatLignes(paiements.CHQ.Adresse));
            Assert.Equal("FR76 1234 5678 9012", paiements.VIR.NumeroCompte);
            Assert.Equal("ventes@essai-r1.fr", paiements.PAYPAL.MerchantId);
            // The test-mode box was left unticked, and it reads back as InProduction true.
            Assert.True(paiements.PAYPAL.InProduction);
            Assert.Equal(SIPSSuppliers.Sogen, paiements.SIPS.Publisher);
            Assert.Equal("014295303911111", paiements.SIPS.MerchantID);
            Assert.Equal(3, paiements.SIPS.CaptureDays);
            Assert.Equal("CLE-SIPS-R1\n", paiements.SIPS.MerchantPK);
            Assert.Equal("ABCDEF0123", paiements.PAYBOX.HMAC);
            Assert.Equal(CMCICSuppliers.CIC, paiements.CMCIC.Publisher);
            Assert.Equal("0123456", paiements.CMCIC.MerchantTPE);
            Assert.Equal(5, paiements.RESA.Validity);
            // The options XML in params holds the four text and checkbox values from that tab plus
            // the tracking code. The unticked test box is saved as production True.
            ConfigSite options = SerializableXml<ConfigSite>.LoadFromXML(Convert.ToString(Scalar("SELECT params FROM si_site WHERE no_si_site = " + no)));
            Assert.Equal("8801|essai-r1|secret|True|UA-8800-1", string.Join("|", options.FIAnet_Id, options.FIAnet_Login, options.FIAnet_Password, options.FIAnet_Production, options.GoogleAnalytics));
            ParametrageMails mails = SerializableXml<ParametrageMails>.LoadFromXML(Convert.ToString(Scalar("SELECT mails_template FROM si_site WHERE no_si_site = " + no)));
            Assert.Equal("Votre commande %CDE_NO% chez Essai R1", mails.GetTemplate(TypeMailSiteInternet.ConfirmationCde).Sujet);
            Assert.Equal(FormatLignes(defaut), FormatLignes(mails.GetTemplate(TypeMailSiteInternet.Expedition).Template));

            // Modification : la fiche relit tout ; un nouveau titre est enregistré, la clé reste.
            f = Ouvrir(typeof(WebsiteModif).FullName, Gerant, "reference=" + no);
            fiche = (WebsiteModif)((IBrowseRecordFormTemplateContainer)f).GetContain();
            Assert.Equal("Essai R1", Champ<SchemaTextBox>(fiche, "schemaTextBoxTitreSite").Text);
            Assert.Equal(CodeISO.en, Champ<AvComboBoxEnum>(fiche, "avComboBoxEnumCodeIso").SelectedItem);
            Assert.Equal(SIPSSuppliers.Sogen, Champ<AvComboBoxEnum>(fiche, "avComboBoxEnumSIPSKit").SelectedItem);
            Assert.Equal(CMCICSuppliers.CIC, Champ<AvComboBoxEnum>(fiche, "vCBEnum_CMCIC_Provider").SelectedItem);
            Assert.True(Champ<VCheckBox>(fiche, "vCheckBoxSMS").Checked);
            Assert.False(Champ<VCheckBox>(fiche, "vCheckBoxGiveAdvice").Checked);
            Assert.Equal("Lyon Mode SARL", Champ<VTextBox>(fiche, "vTextBoxCHQOrdre").Text);
            Assert.Equal("8801", Champ<VTextBox>(fiche, "vTextBoxFIAnetSiteID").Text);
            Assert.Equal(2, Champ<VComboBox>(fiche, "vComboBoxPresentationStock").SelectedIndex);
            Assert.True(Champ<VButton>(fiche, "vButtonResend").Enabled);
            Champ<SchemaTextBox>(fiche, "schemaTextBoxTitreSite").Text = "Essai R1 Lyon";
            Assert.True(Valider(f));
            // Saving again changes the title but keeps the key drawn on creation.
            Assert.Equal("Essai R1 Lyon|" + cle, Convert.ToString(Scalar("SELECT title || '|' || auth_id FROM si_site WHERE no_si_site = " + no)));

            // Resynchroniser : globale (ips_sync 10), puis les données seules (11).
            f = Ouvrir(typeof(WebsiteModif).FullName, Gerant, "reference=" + no);
            fiche = (WebsiteModif)((IBrowseRecordFormTemplateContainer)f).GetContain();
            // The full resync sets ips_sync to 10, and the data-only resync sets it to 11. The
            // form is pumped until enabled between the two, so the second menu item is not clicked
            // while the first is still running.
            Appeler(fiche, "vMenuItemSyncAll_Click");
            Attendre(() => Convert.ToInt32(Scalar("SELECT ips_sync FROM si_site WHERE no_si_site = " + no)) == 10);
            Pomper(() => f.Enabled);
            Appeler(fiche, "vMenuItemSyncArts_Click");
            Attendre(() => Convert.ToInt32(Scalar("SELECT ips_sync FROM si_site WHERE no_si_site = " + no)) == 11);
        }

        static string FormatLignes(string texte)
        {
            return (texte ?? "").Replace("\r\n", "\n").Trim();
        }

        [Fact]
        public void LaConversionVersPrestaShopCopieLeSiteEcritLArchiveEtLAuditVerifieLesRedirections()
        {
            using (ServeurPrestaShop boutique = Boutique())
            {
                Sites(boutique);
                // The archive name includes the database's BDD_UID. Any old file is deleted first,
                // so waiting for File.Exists proves a new archive was written.
                string archive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "redirection-ips-" + _Db.Pool.BDD_UID + ".zip");
                _Fichiers.Add(archive);
                if (File.Exists(archive)) File.Delete(archive);

                Form f = Ouvrir(typeof(WebsiteModif).FullName, Gerant, "reference=" + SiteIps);
                WebsiteModif fiche = (WebsiteModif)((IBrowseRecordFormTemplateContainer)f).GetContain();
                VButton conversion = Champ<VButton>(fiche, "buttonConvertToPrestaShop");
                // The conversion button stays disabled until a target site is chosen.
                Assert.False(conversion.Enabled);
                Champ<AvRechFile>(fiche, "avRechFilePrestaShopId").Choix = SitePs.ToString(CultureInfo.InvariantCulture);
                Assert.True(conversion.Enabled);
                // Yes answers the confirmation and OK the final box. The wait ends only when that
                // box names the archive file.
                Repondre("Yes", "OK");
                Appeler(fiche, "buttonConvertToPrestaShop_Click");
                Attendre(() => File.Exists(archive) && _Boites.Any(t => t.Contains(Path.GetFileName(archive))));

                // Les textes du site sont copiés vers le site PrestaShop ; l'archive a sa liste d'adresses et les redirections.
                Assert.Equal("boutique lyon|Au cœur de la presqu'île|1", Convert.ToString(Scalar(
                    "SELECT libelle || '|' || description || '|' || published FROM si_magasin WHERE no_si_site = " + SitePs + " AND no_magasin = " + Lyon)));
                using (ZipFile zip = new ZipFile(archive))
                {
                    Assert.NotNull(zip.GetEntry("check.list"));
                    Assert.NotNull(zip.GetEntry("redirections.htaccess"));
                    Assert.NotNull(zip.GetEntry("redirections.nginx"));
                    // The first line of check.list is the shop address with no trailing slash; the
                    // paths to check follow it.
                    using (StreamReader l = new StreamReader(zip.GetInputStream(zip.GetEntry("check.list"))))
                        Assert.StartsWith(boutique.Adresse.TrimEnd('/'), l.ReadLine());
                }
                // Le site choisi est gardé dans les réglages du site iPolarisStore à l'enregistrement.
                Assert.True(Valider(f));
                Assert.Equal(SitePs.ToString(CultureInfo.InvariantCulture),
                    SerializableXml<ConfigSite>.LoadFromXML(Convert.ToString(Scalar("SELECT params FROM si_site WHERE no_si_site = " + SiteIps))).ConvertToPrestaShopId);
            }

            // L'audit : une adresse redirigée vers une page qui répond, une redirigée vers une page absente, une non redirigée.
            int port = Remplacant.PortLibre();
            using (HttpListener site = new HttpListener())
            {
                // A free port on loopback. The handler below sends one path to a page that answers
                // 200, one to a page that answers 404, and answers 404 to every other path.
                site.Prefixes.Add("http://127.0.0.1:" + port + "/");
                site.Start();
                Thread serveur = new Thread(() =>
                {
                    // Stop makes GetContext throw HttpListenerException or
                    // ObjectDisposedException; both are caught so the background thread ends
                    // quietly.
                    try
                    {
                        while (site.IsListening)
                        {
                            HttpListenerContext c = site.GetContext();
                            string chemin = c.Request.Url.AbsolutePath;
                            if (chemin == "/produit/robe,id-16400") { c.Response.StatusCode = 301; c.Response.RedirectLocation = "/5-.html"; }
                            else if (chemin == "/produit/pull,id-32784") { c.Response.StatusCode = 301; c.Response.RedirectLocation = "/9-.html"; }
                            else c.Response.StatusCode = chemin == "/5-.html" ? 200 : 404;
                            c.Response.Close();
                        }
                    }
                    catch (HttpListenerException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true };
                serveur.Start();
                string liste = Path.Combine(Path.GetTempPath(), "r1-audit-" + Guid.NewGuid().ToString("N") + ".zip");
                _Fichiers.Add(liste);
                using (ZipOutputStream zip = new ZipOutputStream(File.Create(liste)))
                {
                    zip.PutNextEntry(new ZipEntry("check.list"));
                    // Same layout as the written archive: the base address first, then one path
                    // per line.
                    byte[] contenu = System.Text.Encoding.UTF8.GetBytes("http://127.0.0.1:" + port + "\n/produit/robe,id-16400\n/produit/pull,id-32784\n/marque-atelier\n");
                    zip.Write(contenu, 0, contenu.Length);
                }
                // Runs in this thread while the listener thread answers. Results come back in file
                // order, one for each path.
                List<AuditRedirections.Resultat> resultats = AuditRedirections.Auditer(new ProgressTraitment(), liste);
                site.Stop();
                // First: redirected to a 200 page, so correct. Second: redirected, but the target
                // answers 404, so CodeCible is 404. Third: not redirected, and its own Code is
                // 404.
                Assert.Equal(new[] { true, false, false }, resultats.Select(r => r.Correcte).ToArray());
                Assert.Equal("http://127.0.0.1:" + port + "/5-.html", resultats[0].Cible);
                Assert.Equal(404, resultats[1].CodeCible);
                Assert.Equal(404, resultats[2].Code);
                string rapport = AuditRedirections.Rapport(resultats);
                // The summary counts 3 addresses: 1 correct and 2 failing, which matches the three
                // results above.
                Assert.Contains("3 adresse(s) vérifiée(s) : 1 correctement redirigée(s), 2 en défaut.", rapport);
                Assert.Contains("/marque-atelier : non redirigée (réponse 404)", rapport);
            }
        }

        [Fact]
        public void LaFichePrestaShopLitLaBoutiqueEnregistreSesReglagesEtReprogrammeOuReinitialiseLaSynchronisation()
        {
            using (ServeurPrestaShop boutique = Boutique())
            {
                // Profile 16384 with store 8800002; only this profile later gets the full reset
                // button.
                Form f = Ouvrir(typeof(WebsitePrestaShop).FullName, Administrateur, "--magasin", Lyon.ToString(CultureInfo.InvariantCulture));
                WebsitePrestaShop fiche = (WebsitePrestaShop)((IBrowseRecordFormTemplateContainer)f).GetContain();

                // Sans nom, la fiche est refusée.
                Assert.False(Valider(f, 2));
                Assert.Null(Scalar("SELECT no_si_site FROM si_site WHERE libelle LIKE 'essai-r1-presta%'"));

                // L'adresse et la clé de la boutique : « Vérification liaison... », puis les listes de la boutique.
                Champ<VTextBox>(fiche, "vTextBoxDomainName").Text = boutique.Adresse.TrimEnd('/');
                Appeler(fiche, "vTextBoxDomainName_Validated");
                Champ<VTextBox>(fiche, "vTextBoxAPIKey").Text = Cle;
                Appeler(fiche, "vTextBoxAPIKey_Validated");
                Assert.Equal("Vérification liaison...", Champ<Control>(fiche, "vLabelProgress").Text);
                AvComboBoxMap langues = Champ<AvComboBoxMap>(fiche, "avComboBoxMapLang");
                // Done when the language list has its two entries and the form is enabled again;
                // the label is then cleared and the first language chosen.
                Attendre(() => langues.Values.Count == 2 && f.Enabled);
                Assert.Equal("", Champ<Control>(fiche, "vLabelProgress").Text);
                Assert.Equal("1", langues.SelectedItem);
                Assert.Contains("Euro (€)", Champ<AvComboBoxMap>(fiche, "avComboBoxMapCurrency").Values.Values);
                Assert.Contains("Accueil", Champ<AvComboBoxMap>(fiche, "avComboBoxCategories").Values.Values);
                Assert.Contains("Livré", Champ<AvComboBoxMap>(fiche, "avComboBoxMapToImportState").Values.Values);
                Assert.Contains("Diminution", Champ<AvComboBoxMap>(fiche, "avComboBoxMapSMR").Values.Values);
                // The shop taxes as key→label; the key of the 20% rate is mapped to a tax group
                // further down.
                Dictionary<string, string> taxes = Champ<AvRControlComboBoxMap>(fiche, "prestaTaxesList").AvComboBox.Values;
                Assert.Contains("FR Taux standard (20%)", taxes.Values);

                // Paramétrage, classification, comportements, règlements et taxes.
                Champ<SchemaTextBox>(fiche, "vTextBoxNomSite").Text = "Essai-R1-Presta";
                Champ<AvRechFile>(fiche, "avRechFileMagRef").Choix = Web.ToString(CultureInfo.InvariantCulture);
                Champ<AvRechFile>(fiche, "avRechFileVendeur").Choix = VendeurWeb.ToString(CultureInfo.InvariantCulture);
                Champ<AvRechFile>(fiche, "avRechFileTCarte").Choix = CarteWeb.ToString(CultureInfo.InvariantCulture);
                Champ<AvRechFile>(fiche, "avRechFileRFSPort").Choix = "8800072";
                Champ<AvRechFile>(fiche, "avRechFileRFSEmballage").Choix = "8800073";
                Champ<AvRechFile>(fiche, "avRechFileRFSEquilibrage").Choix = "8800074";
                PrestaShopXmlConfig encours = Champ<PrestaShopXmlConfig>(fiche, "_CurrentCfg");
                // Choosing the three sub-families fills the config's R1PORT, R1EMB and R1DIV
                // codes. On failure the message prints the three codes, the form state, and
                // whether _CurrentCfg is still the same object.
                Assert.True(Pomper(() => encours.CodeRFSFraisDePort == "R1PORT" && encours.CodeRFSFraisEmballage == "R1EMB" && encours.CodeRFSDivers == "R1DIV" && f.Enabled),
                    encours.CodeRFSFraisDePort + "/" + encours.CodeRFSFraisEmballage + "/" + encours.CodeRFSDivers + "/" + f.Enabled + "/" + (encours == Champ<PrestaShopXmlConfig>(fiche, "_CurrentCfg")));
                // « Caisse Internet » tapée puis quittée par Tab.
                VNumericUpDown caisse = Champ<VNumericUpDown>(fiche, "vNumericUpDownCaisse");
                // The value is typed into the inner TextBox, then focus moves on as Tab would, so
                // the control validates the text; the site is saved with caisse 7.
                caisse.Focus();
                caisse.Controls.OfType<TextBox>().Single().Text = "7";
                f.SelectNextControl(caisse, true, true, true, true);
                AvComboBoxEnum methode = Champ<AvComboBoxEnum>(fiche, "avComboBoxEnumMethodStock");
                // The stock method list offers exactly three choices, and choosing one changes the
                // explanation text.
                Assert.Equal(3, methode.Items.Count);
                methode.SelectedItem = PrestaShopCatalogMethod.AllInCombi;
                Assert.StartsWith("Tous les modèles", Champ<Control>(fiche, "vExplainationsMethod").Text);
                Champ<VCheckBox>(fiche, "vCheckBoxHandleClassif").Checked = true;
                Champ<VRadioButton>(fiche, "vRadioButton2").Checked = true;
                Champ<VNumericUpDown>(fiche, "vNumericUpDownCat").ValueInt = 2;
                Champ<AvComboBoxEnum>(fiche, "comboBoxNiveau2").SelectedItem = PrestaShopNiveauDetail.Toujours;
                Champ<VCheckBox>(fiche, "vCheckBoxPhotoProduit").Checked = true;
                Champ<VCheckBox>(fiche, "vCheckBoxDoNotSyncStock").Checked = true;
                Champ<AvComboBoxMap>(fiche, "avComboBoxMapCurrency").SelectedItem = "1";
                Champ<AvComboBoxMap>(fiche, "avComboBoxMapSMR").SelectedItem = "2";
                // Une correspondance de règlements saisie dans la grille (la case s'ouvre au clic, au double clic, à F2 ; Tab passe à la
                // suivante) : une ligne vide s'ajoute pour la suivante.
                Champ<VTabControl>(fiche, "vTabControl1").SelectedTab = Champ<VTabPage>(fiche, "vTabPage4");
                BListView reglements = Champ<BListView>(fiche, "blistViewRegls");
                // Editing starts on the last row, the empty one. ValiderSaisie(true) moves to the
                // next cell and ValiderSaisie(false) ends the entry, which adds a new empty row.
                // Example: 1 row before gives derniere 0 and 2 rows after.
                int derniere = reglements.Items.Count - 1;
                reglements.EditCase(derniere, 0);
                Assert.True(reglements.CaseEditActivate);
                reglements.Controls.OfType<AvRControl>().Single().Controls.OfType<TextBox>().Single().Text = "carte bancaire";
                Assert.True(reglements.ValiderSaisie(true));
                reglements.Controls.OfType<AvRControl>().Single().Controls.OfType<TextBox>().Single().Text = "CB";
                Assert.True(reglements.ValiderSaisie(false));
                Assert.Equal(derniere + 2, reglements.Items.Count);
                BListView tva = Champ<BListView>(fiche, "blistViewTVA");
                // The matching tax-group row is found by the first value of its first cell; the
                // shop tax key is put into its second cell. It is saved as "8800050=key;" in
                // TaxesEquv.
                BListViewItem tva20 = tva.Items.Cast<BListViewItem>().First(i => Convert.ToString(((object[])i.data[0].donnee)[0]).StartsWith("TVA 20 (essai R1)"));
                string taxe20 = taxes.First(t => t.Value == "FR Taux standard (20%)").Key;
                tva20.data[1].donnee = new object[] { taxe20 };

                Assert.True(Valider(f));
                string no = Convert.ToString(Scalar("SELECT no_si_site FROM si_site WHERE libelle = 'essai-r1-presta'"));
                // The language defaults to fr. Store, vendor, card type and the typed caisse 7 are
                // saved, and the key is stored as auth_id.
                Assert.Equal("2|fr|8800012|8800004|8800020|7|" + Cle, Convert.ToString(Scalar(
                    "SELECT concat_ws('|', site_type, code_iso, no_magasin, no_vendeur, no_typecarte, caisse, auth_id) FROM si_site WHERE no_si_site = " + no)));
                PrestaShopXmlConfig cfg = SerializableXml<PrestaShopXmlConfig>.LoadFromXML(Convert.ToString(Scalar("SELECT params FROM si_site WHERE no_si_site = " + no)));
                // The saved URL is the shop's API address, not the address that was typed in.
                Assert.Equal(boutique.AdresseApi, cfg.URL);
                Assert.Equal(Cle, cfg.APIKey);
                Assert.Equal(PrestaShopCatalogMethod.Strict, cfg.CatalogMethod);
                Assert.Equal(2, (int)cfg.CategoryIndex);
                Assert.Equal(PrestaShopSyncOptions.ManageCategories | PrestaShopSyncOptions.ManagePhotos | PrestaShopSyncOptions.NoStockSync,
                    cfg.Options & (PrestaShopSyncOptions.ManageCategories | PrestaShopSyncOptions.ManagePhotos | PrestaShopSyncOptions.NoStockSync));
                // Index 1 of ParametrageNiveaux holds the level-2 choice.
                Assert.Equal(PrestaShopNiveauDetail.Toujours, cfg.ParametrageNiveaux[1]);
                // Language 1, currency 1 and stock reason 2 come from the map combos.
                Assert.Equal("1|1|2", cfg.LangID + "|" + cfg.ShopCurrencyID + "|" + cfg.StockMvtReason);
                Assert.Equal("R1PORT|R1EMB|R1DIV", cfg.CodeRFSFraisDePort + "|" + cfg.CodeRFSFraisEmballage + "|" + cfg.CodeRFSDivers);
                Assert.Contains("carte bancaire=CB;", cfg.PaymentsEquv);
                Assert.Contains("8800050=" + taxe20 + ";", cfg.TaxesEquv);

                // « Prochaine resync complète. » : les repères de synchronisation du site sont effacés. « Réinitialisation totale » (réservée
                // au profil 16384) : les correspondances autres que rayons, familles et sous-familles sont effacées.
                _Db.Sql(string.Format(CultureInfo.InvariantCulture, @"
INSERT INTO mega_mappage_map (no_mega_mappage_map, nom, mode) VALUES (8800110, 'PrestaShop-{0}', 1) ON CONFLICT (nom) DO NOTHING;
INSERT INTO mega_mappage_category (no_mega_mappage_category, no_mega_mappage_map, nom)
  SELECT c, m.no_mega_mappage_map, n FROM mega_mappage_map m, (VALUES (8800111, 'modele_syncinfo'), (8800112, 'marque'), (8800113, 'famille')) AS v(c, n)
  WHERE m.nom = 'PrestaShop-{0}' ON CONFLICT DO NOTHING;
INSERT INTO mega_mappage_item (no_mega_mappage_item, no_mega_mappage_category, no_interne, no_externe) VALUES (8800114, 8800111, 1, '2026-01-01 10:00') ON CONFLICT DO NOTHING;", no));
                f = Ouvrir(typeof(WebsitePrestaShop).FullName, Administrateur, "--magasin", Lyon.ToString(CultureInfo.InvariantCulture), "reference=" + no);
                fiche = (WebsitePrestaShop)((IBrowseRecordFormTemplateContainer)f).GetContain();
                // Item 8800114 counts as cleared whether no_externe is NULL or empty, because
                // Scalar turns DBNull into null and Convert.ToString gives "".
                Assert.True(Champ<VButton>(fiche, "vButtonReset").Enabled);
                Repondre("OK");
                Champ<VButton>(fiche, "vButtonResync").PerformClick();
                Attendre(() => Convert.ToString(Scalar("SELECT no_externe FROM mega_mappage_item WHERE no_mega_mappage_item = 8800114")) == "");
                Attendre(() => _Boites.Any(t => t.Contains("La prochaine synchronisation sera bien une synchronisation complète.")));
                Pomper(() => f.Enabled);
                Repondre("Yes");
                // After Yes, only the "famille" category stays under the site's mapping.
                // string_agg sorts the remaining names, so any other survivor would change the
                // text.
                Champ<VButton>(fiche, "vButtonReset").PerformClick();
                Attendre(() => Convert.ToString(Scalar(string.Format(
                    "SELECT string_agg(c.nom, ',' ORDER BY c.nom) FROM mega_mappage_category c JOIN mega_mappage_map m USING (no_mega_mappage_map) WHERE m.nom = 'PrestaShop-{0}'", no))) == "famille");
                f.Close();

                // Un autre profil que 16384 ne peut pas tout réinitialiser.
                f = Ouvrir(typeof(WebsitePrestaShop).FullName, Gerant, "reference=" + no);
                fiche = (WebsitePrestaShop)((IBrowseRecordFormTemplateContainer)f).GetContain();
                Assert.False(Champ<VButton>(fiche, "vButtonReset").Enabled);
                Assert.True(Champ<VButton>(fiche, "vButtonResync").Enabled);
            }
        }

        [Fact]
        public void LOngletInternetDuMagasinChoisitLeSiteParDefautEtEnregistreSesInformationsAvecLeMagasin()
        {
            Sites();
            // Stores SiteIps as the default site of profile 8800001 for store 8800002, under the
            // key 'nowebsitedefaut'.
            _Db.Sql("INSERT INTO params_magasin_profil (no_magasin, no_profil, params_key, params_value) VALUES (8800002, 8800001, 'nowebsitedefaut', '" + SiteIps + "')");
            Form f = Ouvrir("iCatalog.PluginsBaseSetup.Magasin", Gerant, "--magasin", Lyon.ToString(CultureInfo.InvariantCulture));
            Hote.FicheMagasin fiche = Assert.IsType<Hote.FicheMagasin>(f);
            // Single asserts that the store form contains exactly one Internet tab.
            Magasin onglet = Tous(f).OfType<Magasin>().Single();
            AvRechFile site = Champ<AvRechFile>(onglet, "avRechFileSite");

            // Le site par défaut du profil est choisi, avec ce que le magasin y publie.
            Assert.Equal(SiteIps.ToString(CultureInfo.InvariantCulture), site.Choix);
            Assert.True(Champ<VGroupBox>(onglet, "vGroupBoxSI").Enabled);
            Assert.Equal("boutique lyon", Champ<SchemaTextBox>(onglet, "schemaTextBoxLibelle").Text);
            Assert.True(Champ<VCheckBox>(onglet, "vCheckBox1").Checked);

            // Un autre site : ses informations sont saisies, avec une photo, puis enregistrées avec le magasin.
            site.Choix = SitePs.ToString(CultureInfo.InvariantCulture);
            // Changing the site and raising its validated handler reloads the fields. SitePs has
            // no row for this store yet, so the name comes back empty.
            Appeler(onglet, "avRechFileSite_AvValidated");
            Assert.Equal("", Champ<SchemaTextBox>(onglet, "schemaTextBoxLibelle").Text);
            Champ<VCheckBox>(onglet, "vCheckBox1").Checked = true;
            Champ<SchemaTextBox>(onglet, "schemaTextBoxLibelle").Text = "Boutique Presqu'île";
            Champ<VTextBox>(onglet, "vTextBoxDescription").Text = "Ouvert du lundi au samedi";
            Diaporama photos = Champ<Diaporama>(onglet, "diaporama");
            photos.AjouterPhotos(Photo());
            // The photo is saved before the store, which gives NoDiaporama a non-zero sequence
            // number to link.
            Attendre(() => photos.NoDiaporama != 0 && f.Enabled);
            fiche.Enregistrer();
            Attendre(() => Scalar("SELECT no_si_magasin FROM si_magasin WHERE no_si_site = " + SitePs + " AND no_magasin = " + Lyon) != null && f.Enabled);
            // The name is saved lowercase, and the new row points to the photo sequence. The
            // SiteIps row for the same store must stay unchanged.
            Assert.Equal("boutique presqu'île|Ouvert du lundi au samedi|1|" + photos.NoDiaporama, Convert.ToString(Scalar(
                "SELECT concat_ws('|', libelle, description, published, no_sequencephoto) FROM si_magasin WHERE no_si_site = " + SitePs + " AND no_magasin = " + Lyon)));
            // Exactly one active photo with data in that sequence.
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT count(*) FROM listesequencephoto l JOIN photo p USING (no_photo) WHERE l.quarantaine = 0 AND p.data <> '' AND l.no_sequencephoto = " + photos.NoDiaporama)));
            Assert.Equal("boutique lyon|1", Convert.ToString(Scalar("SELECT libelle || '|' || published FROM si_magasin WHERE no_si_site = " + SiteIps + " AND no_magasin = " + Lyon)));

            // Le magasin relu (après son enregistrement) garde le site choisi : il ne revient pas au site par défaut.
            norteRo.Metier.BaseSetup.MetierMagasin.LoadFromMagasin(new RepGestionBase.ContexteMetier(new ProgressTraitment(), _Db.Pool),
                Lyon.ToString(CultureInfo.InvariantCulture), onglet.PluginMetiers);
            Attendre(() => Champ<SchemaTextBox>(onglet, "schemaTextBoxLibelle").Text == "boutique presqu'île");
            Assert.Equal(SitePs.ToString(CultureInfo.InvariantCulture), site.Choix);
        }

        // ------------------------------------------------------------------------------------------------ droits

        [Fact]
        public void SansLeDroitDesSitesLaListeSeConsulteSansCreerModifierNiSupprimerEtSesFichesNeSOuvrentPasSeules()
        {
            Sites();
            // SansDroit is in no group that has the site rights. The list can still be opened, but
            // the create, edit and delete buttons are hidden.
            WebsitesList liste = (WebsitesList)Ouvrir(typeof(WebsitesList).FullName, SansDroit);
            Grille b = Champ<Grille>(liste, "browse");
            Attendre(() => Ligne(b, SiteIps) != null);
            Assert.False(Champ<Button>(liste, "vButtonCreate").Visible);
            Assert.False(Champ<Button>(liste, "vButtonModify").Visible);
            Assert.False(Champ<Button>(liste, "vButtonDelete").Visible);

            // Ouvertes seules, les fiches de la liste demandent aussi son droit (225).
            Assert.Throws<UnauthorizedAccessException>(() => Ouvrir(typeof(WebsiteModif).FullName, SansDroit, "reference=" + SiteIps));
            Assert.Throws<UnauthorizedAccessException>(() => Ouvrir(typeof(WebsitePrestaShop).FullName, SansDroit, "reference=" + SitePs));
            Assert.Empty(Application.OpenForms.OfType<TemplateRecord.RecordTemplate.RecordWindow>());
        }
    }
}
