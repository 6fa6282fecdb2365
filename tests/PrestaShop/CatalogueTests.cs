/*
 * Drives the catalogue side of the PrestaShop bridge against a stub shop, using fixed data
 * numbered 8100000 to 8199999. The constructor reloads Donnees, starts the daemon so module
 * parameters exist, and starts ServeurPrestaShop on a free port with a temporary folder; Dispose
 * stops the stub and deletes that folder. Configurer writes the site settings into si_site.params,
 * and Pont builds a fresh bridge from them. The remaining helpers read the stub's stored XML
 * resources and its request log, while Lignes queries the mapping tables where the bridge records
 * what it exported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using LoadResources;
using RepGestionBase;
using Stubs;
using sydaZo.PrestaShop;
using sydaZo.PrestaShop.Objects;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.PrestaShop
{
    /// <summary>
    /// Le pont PrestaShop (008, sydaZo.PrestaShop) côté catalogue, contre la boutique de remplacement (stubs/PrestaShop) démarrée par le
    /// test : vérification de la liaison et lecture des réglages pour l'écran du site, exportation du catalogue pour chaque méthode,
    /// dépublication, resynchronisation complète, envoi au module PrestashopPolarisLink. L'entrée « Synchronisation PrestaShop » qui les
    /// enchaîne est refusée faute de licence (Export_Prestashop) : les étapes sont appelées derrière ce contrôle, dans un contexte qui porte
    /// les paramètres du serveur comme celui de la tâche. Une marque avec logo, une chemise (bleue S et M, rouge M ; 3 photos) et un
    /// t-shirt (une seule référence) publiés sur le site 8105001 ; magasin de référence 8100001, stock des magasins publiés 8100001 et 8100002.
    /// Données : numéros 8100000 à 8199999.
    /// </summary>
    [Collection("db")]
    public class CatalogueTests : IDisposable
    {
        /// <summary>
        /// Site number and API key shared by the data, by the settings Configurer writes and by the
        /// key registered on the stub.
        /// </summary>
        const long Site = 8105001;
        const string Cle = "CLE8105001";

        /// <summary>
        /// First removes the site's mapping map and every row numbered 8100000 to 8199999 in each
        /// listed table, so each run starts from the same rows. The key column of each table is no_
        /// followed by the table name. Stock: bleu S has 5 in store 8100001 and 4 in 8100002, the
        /// other three articles exist only in 8100001, and both stores are published for the site.
        /// </summary>
        const string Donnees = @"
DELETE FROM mega_mappage_map WHERE nom = 'PrestaShop-8105001';
DO $$ DECLARE t TEXT; BEGIN
  FOREACH t IN ARRAY ARRAY['si_critmod','si_modele','si_marque','si_magasin','si_rayon','si_famille','si_sous_famille','si_theme','si_categorie1','si_niveau1',
    'listesequencephoto','sequencephoto','photo','thememodele','theme','critcode','code','article','critmod','modele','libtaille','grille_taille',
    'niveau1','categorie1','sous_famille','famille','rayon','marque','tauxtaxe','taxe','groupe_taxe','vendeur','magasin','si_site','reglement'] LOOP
    EXECUTE format('DELETE FROM %I WHERE no_%s BETWEEN 8100000 AND 8199999', t, t);
  END LOOP; END $$;

INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays) VALUES (8100001, 81, 'P1 Web', 'paris', 1949696), (8100002, 82, 'P1 Lyon', 'lyon', 1949696);
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, no_magasin) VALUES (8100011, 81, 'P1 internet', 8100001);
INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (8100021, 'P1 TVA 20');
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, libelle) VALUES (8100022, 8100021, 1949696, 1, 'TVA');
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date_debut, date_fin) VALUES (8100023, 8100022, 0.2, '2000-01-01', '9999-12-31');
INSERT INTO rayon (no_rayon, code_rfs, libelle) VALUES (8100031, 'P1R', 'Textile'), (8100032, 'P1S', 'Services');
INSERT INTO famille (no_famille, no_rayon, code_rfs, libelle) VALUES (8100041, 8100031, 'P1F', 'Hauts'), (8100042, 8100032, 'P1G', 'Frais');
INSERT INTO sous_famille (no_sous_famille, no_famille, code_rfs, libelle, no_groupe_taxe) VALUES
  (8100051, 8100041, 'P1CH', 'Chemises', 8100021), (8100052, 8100041, 'P1TS', 'T-shirts', 8100021),
  (8100053, 8100042, 'P1DIV', 'Divers web', 8100021), (8100054, 8100042, 'P1PORT', 'Port', 8100021), (8100055, 8100042, 'P1EMB', 'Emballage', 8100021);
INSERT INTO categorie1 (no_categorie1, libelle) VALUES (8100061, 'Homme');
INSERT INTO niveau1 (no_niveau1, libelle) VALUES (8100071, 'Bleu'), (8100072, 'Rouge');
INSERT INTO marque (no_marque, libelle) VALUES (8100081, 'Garnier & Fils');
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (8100091, 'P1 S-M-L');
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (8100092, 8100091, 'S', 1), (8100093, 8100091, 'M', 2), (8100094, 8100091, 'TU', 3);
INSERT INTO theme (no_theme, libelle) VALUES (8100101, 'Été 2026');
INSERT INTO photo (no_photo, md5, size, data) SELECT n, md5(j), length(j), encode(j, 'base64') FROM (SELECT n, decode('ffd8fffe0004' || lpad(to_hex(n % 65536), 4, '0') ||
  'ffe000104a46494600010100000100010000ffdb004300100b0c0e0c0a100e0d0e1211101318281a181616183123251d283a333d3c3933383740485c4e404457453738506d51575f626768673e4d71797064785c656763ffc0000b080001000101011100ffc40014000100000000000000000000000000000007ffc40014100100000000000000000000000000000000ffda0008010100003f00407fffd9', 'hex') AS j FROM generate_series(8100111, 8100114) AS n) AS p;
INSERT INTO sequencephoto (no_sequencephoto, libelle) VALUES (8100121, 'logo'), (8100122, 'chemise bleue'), (8100123, 'chemise rouge');
INSERT INTO listesequencephoto (no_listesequencephoto, no_sequencephoto, no_photo, index) VALUES
  (8100131, 8100121, 8100111, 0), (8100132, 8100122, 8100112, 0), (8100133, 8100122, 8100113, 1), (8100134, 8100123, 8100114, 0);
INSERT INTO modele (no_modele, code_modele, libelle, no_marque, no_sous_famille, no_groupe_taxe, no_grille_taille, no_categorie1, volume, poids) VALUES
  (8100141, 'P1CH01', 'Chemise Oxford', 8100081, 8100051, 8100021, 8100091, 8100061, '{300,200,50}', 250),
  (8100142, 'P1TS01', 'T-shirt uni', 8100081, 8100052, 8100021, 8100091, 8100061, '{250,180,20}', 150);
INSERT INTO critmod (no_critmod, no_modele, no_niveau1, libelle, no_sequencephoto) VALUES
  (8100151, 8100141, 8100071, 'bleu', 8100122), (8100152, 8100141, 8100072, 'rouge', 8100123), (8100153, 8100142, 8100071, 'blanc', NULL);
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pa, pva) VALUES
  (8100161, 8100151, 8100092, 8100001, 5, 20, 49.90), (8100162, 8100151, 8100093, 8100001, 3, 20, 49.90),
  (8100163, 8100152, 8100093, 8100001, 2, 20, 49.90), (8100164, 8100153, 8100094, 8100001, 10, 6, 19.90),
  (8100165, 8100151, 8100092, 8100002, 4, 20, 49.90);
INSERT INTO code (no_code, code, type) VALUES
  (8100171, '2081000000011', 0), (8100172, '3600000000011', 1), (8100173, '2081000000012', 0), (8100174, '3600000000012', 1),
  (8100175, '2081000000013', 0), (8100176, '3600000000013', 1), (8100177, '2081000000014', 0), (8100178, '3600000000014', 1);
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES
  (8100181, 8100171, 8100151, 8100092), (8100182, 8100172, 8100151, 8100092), (8100183, 8100173, 8100151, 8100093), (8100184, 8100174, 8100151, 8100093),
  (8100185, 8100175, 8100152, 8100093), (8100186, 8100176, 8100152, 8100093), (8100187, 8100177, 8100153, 8100094), (8100188, 8100178, 8100153, 8100094);
INSERT INTO thememodele (no_thememodele, no_theme, no_modele) VALUES (8100191, 8100101, 8100141);

INSERT INTO si_site (no_si_site, libelle, site_type, no_magasin, no_vendeur, caisse, no_typecarte, stock_method, params) VALUES
  (8105001, 'P1 boutique PrestaShop', 2, 8100001, 8100011, 9, 16384, 1, NULL);
INSERT INTO si_magasin (no_si_magasin, no_magasin, no_si_site, published) VALUES (8105041, 8100001, 8105001, 1), (8105042, 8100002, 8105001, 1);
INSERT INTO si_marque (no_si_marque, no_marque, no_si_site, libelle, description, summary, no_sequencephoto) VALUES
  (8105011, 8100081, 8105001, 'Garnier', 'La maison Garnier' || chr(10) || 'depuis 1920', 'Chemises de qualité', 8100121);
INSERT INTO si_modele (no_si_modele, no_modele, no_si_site, libelle, description) VALUES
  (8105021, 8100141, 8105001, 'Chemise Oxford homme', 'Coton oxford' || chr(10) || 'Coupe droite');
INSERT INTO si_critmod (no_si_critmod, no_critmod, no_si_site, published) VALUES (8105031, 8100151, 8105001, 1), (8105032, 8100152, 8105001, 1), (8105033, 8100153, 8105001, 1);";

        readonly DbFixture _Db;
        readonly ReplicationDaemon _Daemon;
        readonly ServeurPrestaShop _Boutique;
        /// <summary>
        /// A unique folder per test instance, deleted with all its contents in Dispose.
        /// </summary>
        readonly string _Dossier = Path.Combine(Path.GetTempPath(), "p1-prestashop-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit creates one instance per test, so the data, the daemon and the stub are rebuilt
        /// for every test.
        /// </summary>
        public CatalogueTests(DbFixture db)
        {
            _Db = db;
            _Db.Sql(Donnees);
            _Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
            _Boutique = new ServeurPrestaShop(Remplacant.PortLibre(), _Dossier);
            _Boutique.AjouterCle(Cle);
        }

        public void Dispose()
        {
            _Boutique.Dispose();
            Directory.Delete(_Dossier, true);
        }

        /// <summary>Un contexte avec les paramètres des modules du serveur, comme celui où la tâche fait ses étapes.</summary>
        ContexteMetier Ctx()
        {
            // UserParams come from the daemon's environment, so the bridge sees the module
            // parameters the scheduled task would see.
            return new ContexteMetier(new ProgressTraitment(), _Db.Pool) { UserParams = _Daemon.CreateEnvironment().UserParams };
        }

        List<string> Lignes(string sql)
        {
            List<string> r = new List<string>();
            // Each row becomes its columns joined by spaces, with - wherever GetString gives null.
            Ctx().SQLReader(sql, l => r.Add(string.Join(" ", Enumerable.Range(0, l.DataReader.FieldCount).Select(i => l.DataReader.GetString(i) ?? "-"))));
            return r;
        }

        /// <summary>
        /// Options shared by the tests; the unpublishing test adds AutoActive to them.
        /// </summary>
        const PrestaShopSyncOptions Options = PrestaShopSyncOptions.PAHT | PrestaShopSyncOptions.ManageCategories | PrestaShopSyncOptions.ManageTags
            | PrestaShopSyncOptions.ManagePhotos | PrestaShopSyncOptions.ManageDescriptions | PrestaShopSyncOptions.ManageLibelles;

        /// <summary>Les réglages du site (si_site.params), comme l'écran du site les enregistre.</summary>
        void Configurer(PrestaShopCatalogMethod methode, byte categorie = 0, PrestaShopSyncOptions options = Options)
        {
            // TaxesEquv maps tax group 8100021 to shop tax rule 1, which is why exported products
            // carry id_tax_rules_group 1. The three CodeRFS values are the service sub-families in
            // the data.
            PrestaShopXmlConfig c = new PrestaShopXmlConfig
            {
                URL = _Boutique.Adresse, APIKey = Cle, CatalogMethod = methode, LangID = 1, CategoryIndex = categorie, TaxesEquv = "8100021=1",
                CodeRFSDivers = "P1DIV", CodeRFSFraisDePort = "P1PORT", CodeRFSFraisEmballage = "P1EMB", Options = options,
            };
            // The settings XML is stored with its quotes doubled for the SQL literal.
            _Db.Sql(string.Format("UPDATE si_site SET params = '{0}' WHERE no_si_site = {1}", c.ToXml().Replace("'", "''"), Site));
        }

        PrestaShopWebService Pont()
        {
            ContexteMetier ctx = Ctx();
            // Builds a new context and reads the configuration from si_site on every call, so each
            // sync starts from stored state and not from an earlier bridge object.
            return new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, Site));
        }

        static string Champ(XElement e, string nom)
        {
            XElement c = e.Element(nom);
            // A multilingual field keeps its text in a language child, a plain field keeps it
            // directly, and a missing field gives null.
            return c == null ? null : (c.Element("language") ?? c).Value;
        }

        static string[] Associes(XElement e, string liste)
        {
            // Returns the id of each entry in the named association list; it throws if
            // associations or that list is absent.
            return e.Element("associations").Element(liste).Elements().Select(a => a.Element("id").Value).ToArray();
        }

        XElement Un(string ressource, string champ, string valeur)
        {
            // Assert.Single fails unless exactly one stored resource has that value, which also
            // catches duplicate exports.
            return Assert.Single(_Boutique.Lister(ressource), e => Champ(e, champ) == valeur);
        }

        /// <summary>Les écritures reçues par la boutique depuis la dernière fois.</summary>
        string[] Ecritures()
        {
            // Keeps only writes by dropping GET and HEAD, then clears the log so the next call
            // sees only later requests.
            string[] r = _Boutique.Requetes.Where(x => !x.StartsWith("GET") && !x.StartsWith("HEAD")).ToArray();
            _Boutique.OublierRequetes();
            return r;
        }

        [Fact]
        public void Connexion_et_decouverte_pour_l_ecran_du_site()
        {
            ContexteMetier ctx = Ctx();
            PrestaShopWebSiteConfiguration config = new PrestaShopWebSiteConfiguration(_Boutique.Adresse, Cle);
            PrestaShopWebService ws = new PrestaShopWebService(ctx, config, null, true);
            // After the check, config holds the API address instead of the shop address, and
            // RootCategoryID is filled from the stub.
            Assert.Equal(new Version("1.6.1.24"), ws.Version);
            Assert.Equal(_Boutique.AdresseApi, config.Config.URL);
            Assert.Equal("2", config.Config.RootCategoryID);

            // ce que l'écran du site (005 WebsitePrestaShop) lit pour ses listes, avec les objets du pont
            Configuration option = new Configuration(ws);
            // The PS_LANG_DEFAULT configuration value sets LangID, which is checked as 1 below.
            option.ForEach(() => config.Config.LangID = Convert.ToInt32(option.Value.Value), new[] { new FilterRange("name", "PS_LANG_DEFAULT") });
            List<string> langues = new List<string>(), taxes = new List<string>(), raisons = new List<string>(), devises = new List<string>(),
                etatsAImporter = new List<string>(), etatsImportes = new List<string>(), categories = new List<string>();
            Language langue = new Language(ws);
            langue.ForEach(() => langues.Add(langue.ID));
            TaxeRule taxe = new TaxeRule(ws);
            // Only active tax rules are listed, each as id=name.
            taxe.ForEach(() => { if (taxe.Active.Value) taxes.Add(taxe.ID + "=" + taxe.Name.Value); });
            StockMovementReason raison = new StockMovementReason(ws);
            raison.ForEach(() => raisons.Add(ws.GetCurrentLangOf(raison.Name)));
            Currency devise = new Currency(ws);
            devise.ForEach(() => devises.Add(devise.Name.Value + " (" + devise.Sign.Value + ")"));
            OrderState etat = new OrderState(ws);
            // Validated states go to the first list, and states with neither invoice nor delivery
            // go to the second.
            etat.ForEach(() =>
            {
                if (etat.Validated.Value) etatsAImporter.Add(etat.ID);
                if (!etat.Invoice.Value && !etat.Delivery.Value) etatsImportes.Add(etat.ID);
            });
            Category categorie = new Category(ws);
            categorie.ForEach(() => categories.Add(ws.GetCurrentLangOf(categorie.Name)));

            Assert.Equal(1, config.Config.LangID);
            Assert.Equal(new[] { "1", "2" }, langues);
            Assert.Equal("1=FR Taux standard (20%)", taxes[0]);
            Assert.Equal(4, taxes.Count);
            Assert.Equal("Augmentation", raisons[0]);
            Assert.Equal(new[] { "Euro (€)" }, devises);
            Assert.Equal(new[] { "2", "3", "4", "5", "7", "9", "11" }, etatsAImporter);
            Assert.Equal(new[] { "1", "6", "8", "10" }, etatsImportes);
            Assert.Equal(new[] { "Racine", "Accueil" }, categories);

            // une clé sans le droit d'écrire les produits est refusée avec son message ; une clé inconnue aussi
            _Boutique.AjouterCle("CLELECTURE", "products:get,head");
            LException refus = Assert.Throws<LException>(() => new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(_Boutique.Adresse, "CLELECTURE"), null, true));
            // The message names the missing write rights on products; an unknown key fails with
            // the HTTP 401 text instead.
            Assert.Equal("Droits d'accès API incorrects : le fichier \"products\" doit être disponible en lecture/ecriture (post + put + get) mais est actuellement fourni en lecture (get + head)", refus.Message);
            refus = Assert.Throws<LException>(() => new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(_Boutique.Adresse, "INCONNUE"), null, true));
            Assert.Contains("(401) Unauthorized", refus.Message);
        }

        [Fact]
        public void Export_du_catalogue_methode_naturelle()
        {
            Configurer(PrestaShopCatalogMethod.Natural);
            Pont().SyncProducts();

            XElement marque = Un("manufacturers", "name", "Garnier");
            Assert.Single(_Boutique.ImagesDe("manufacturers", (long)marque.Element("id")));
            XElement rayon = Un("categories", "name", "Textile"), famille = Un("categories", "name", "Hauts"), chemises = Un("categories", "name", "Chemises");
            // Textile hangs under root category 2, Hauts under Textile and Chemises under Hauts,
            // which gives Chemises a level_depth of 4.
            Assert.Equal(new[] { "2", Champ(rayon, "id"), Champ(famille, "id") }, new[] { Champ(rayon, "id_parent"), Champ(famille, "id_parent"), Champ(chemises, "id_parent") });
            Assert.Equal("4", Champ(chemises, "level_depth"));

            // la chemise : un produit à déclinaisons (coloris, taille), prix HT, prix d'achat, stock des magasins, photos, fournisseur Polaris
            XElement chemise = Un("products", "name", "Chemise Oxford homme");
            Assert.Equal(Champ(marque, "id"), Champ(chemise, "id_manufacturer"));
            Assert.Equal(Champ(chemises, "id"), Champ(chemise, "id_category_default"));
            Assert.Equal("1", Champ(chemise, "id_tax_rules_group"));
            Assert.Equal(new[] { Champ(Un("tags", "name", "Été 2026"), "id") }, Associes(chemise, "tags"));
            Assert.Equal(3, _Boutique.ImagesDe("products", (long)chemise.Element("id")).Length);
            string polaris = Champ(Un("suppliers", "name", "Polaris"), "id");
            // One line per combination: supplier reference (the type 0 code), EAN13 (the type 1
            // code), option values, price before tax, wholesale price, stock, and the reference
            // held for the supplier looked up by name. 49.90 with 20% tax gives 49.90/1.2 =
            // 41.5833. The bleu S stock of 9 is 5 + 4 from the two published stores.
            Assert.Equal(new[] {
                "2081000000011 3600000000011 Bleu,S 41.5833 20.0000 9 2081000000011", "2081000000012 3600000000012 Bleu,M 41.5833 20.0000 3 2081000000012",
                "2081000000013 3600000000013 Rouge,M 41.5833 20.0000 2 2081000000013" },
                Associes(chemise, "combinations").Select(id => _Boutique.Lire("combinations", long.Parse(id))).Select(d => string.Join(" ",
                    Champ(d, "supplier_reference"), Champ(d, "ean13"),
                    string.Join(",", Associes(d, "product_option_values").Select(v => Champ(_Boutique.Lire("product_option_values", long.Parse(v)), "name"))),
                    Champ(d, "price"), Champ(d, "wholesale_price"),
                    Champ(Un("stock_availables", "id_product_attribute", Champ(d, "id")), "quantity"),
                    Champ(_Boutique.Lister("product_suppliers").Single(s => Champ(s, "id_product_attribute") == Champ(d, "id") && Champ(s, "id_supplier") == polaris), "product_supplier_reference"))));

            // le t-shirt : une seule référence, un produit simple
            XElement tshirt = Un("products", "name", "T-shirt uni");
            // With a single reference the t-shirt is a simple product: 19.90/1.2 = 16.5833,
            // wholesale price 6, stock 10, and the type 1 code as its EAN.
            Assert.Equal(new[] { "16.5833", "6.0000", "10", "3600000000014" }, new[] { Champ(tshirt, "price"), Champ(tshirt, "wholesale_price"), Champ(tshirt, "quantity"), Champ(tshirt, "ean13") });
            Assert.Empty(Associes(tshirt, "combinations"));

            // The bridge records one mapping item per exported object: three articles for the
            // shirt's combinations, three product photos, one logo, one brand, one theme, and one
            // model of each kind.
            Assert.Equal(new[] { "article 3", "logo 1", "marque 1", "modele_MultiReferenceOnly 1", "modele_OneReferenceOnly 1", "photo_of_products 3", "theme 1" },
                Lignes(@"SELECT c.nom, COUNT(*) FROM mega_mappage_item i JOIN mega_mappage_category c USING (no_mega_mappage_category)
                    JOIN mega_mappage_map m USING (no_mega_mappage_map) WHERE m.nom = 'PrestaShop-8105001' AND c.nom IN ('article', 'logo', 'marque',
                    'modele_MultiReferenceOnly', 'modele_OneReferenceOnly', 'photo_of_products', 'theme') GROUP BY c.nom ORDER BY c.nom"));

            // un second passage n'envoie que ce qui a changé
            Ecritures();
            Pont().SyncProducts();
            Assert.Empty(Ecritures());
            // Raising the red M price and renaming the brand must send exactly two PUTs, and the
            // new price is 59.90/1.2 = 49.9167.
            _Db.Sql("UPDATE article SET pva = 59.90 WHERE no_article = 8100163; UPDATE si_marque SET libelle = 'Garnier Paris' WHERE no_si_marque = 8105011");
            Pont().SyncProducts();
            // The third combination is the red M, in the order checked earlier.
            string rouge = Associes(chemise, "combinations")[2];
            Assert.Equal(new[] { "PUT /api/manufacturers/" + Champ(marque, "id") + "/", "PUT /api/combinations/" + rouge + "/" }, Ecritures());
            Assert.Equal("49.9167", Champ(_Boutique.Lire("combinations", long.Parse(rouge)), "price"));
            Assert.Equal("Garnier Paris", Champ(_Boutique.Lire("manufacturers", (long)marque.Element("id")), "name"));
        }

        [Theory]
        [InlineData(PrestaShopCatalogMethod.Strict, 1, "Homme", "Chemise Oxford homme:3:0.0000 T-shirt uni:1:0.0000")]
        [InlineData(PrestaShopCatalogMethod.Unstrict, 0, "Chemises", "Chemise Oxford homme:0:41.5833 Chemise Oxford homme:0:41.5833 Chemise Oxford homme:0:41.5833 T-shirt uni:0:16.5833")]
        public void Export_du_catalogue_methodes_stricte_et_laxiste(PrestaShopCatalogMethod methode, byte indexCategorie, string categorie, string produits)
        {
            // Strict exports the shirt with 3 combinations at price 0 under categorie1 (index 1,
            // Homme). Unstrict exports each reference as a product of its own at full price under
            // the sous-famille (index 0, Chemises).
            Configurer(methode, indexCategorie);
            Pont().SyncProducts();

            XElement[] exportes = _Boutique.Lister("products");
            Assert.Equal(produits, string.Join(" ", exportes.Select(p => Champ(p, "name") + ":" + Associes(p, "combinations").Length + ":" + Champ(p, "price"))));
            // The shirt is the first exported product, so its default category is compared with
            // the expected one.
            Assert.Equal(Champ(Un("categories", "name", categorie), "id"), Champ(exportes[0], "id_category_default"));
            Ecritures();
            Pont().SyncProducts();
            // A second pass with nothing changed sends no write.
            Assert.Empty(Ecritures());
        }

        [Fact]
        public void Depublication_des_articles_retires()
        {
            // After two passes with AutoActive, the shirt is active and its first combination is
            // the default.
            Configurer(PrestaShopCatalogMethod.Natural, 0, Options | PrestaShopSyncOptions.AutoActive);
            Pont().SyncProducts();
            Pont().SyncProducts();
            XElement chemise = Un("products", "name", "Chemise Oxford homme");
            string[] declinaisons = Associes(chemise, "combinations");
            Assert.Equal("1", Champ(chemise, "active"));
            Assert.Equal(declinaisons[0], Champ(chemise, "id_default_combination"));

            // la chemise bleue n'est plus publiée : ses deux déclinaisons sont retirées, la rouge devient celle par défaut
            _Db.Sql("UPDATE si_critmod SET published = 0 WHERE no_critmod = 8100151");
            Ecritures();
            // Unpublishing bleu deletes its S and M combinations with two DELETE requests, moves
            // default_on to the red combination and leaves the product active; repeating the call
            // sends nothing.
            Pont().Depublication();
            chemise = _Boutique.Lire("products", (long)chemise.Element("id"));
            Assert.Equal(new[] { declinaisons[2] }, Associes(chemise, "combinations"));
            Assert.Equal(declinaisons[2], Champ(chemise, "id_default_combination"));
            Assert.Equal("1", Champ(_Boutique.Lire("combinations", long.Parse(declinaisons[2])), "default_on"));
            Assert.Equal("1", Champ(chemise, "active"));
            Assert.Equal(2, Ecritures().Count(e => e.StartsWith("DELETE /api/combinations/")));
            Pont().Depublication();
            Assert.Empty(Ecritures());

            // la rouge mise en quarantaine : plus de déclinaison, le produit est désactivé
            _Db.Sql("UPDATE critmod SET quarantaine = 1 WHERE no_critmod = 8100152");
            // Quarantine on the red critmod removes the last combination and deactivates the
            // shirt, while the t-shirt stays active.
            Pont().Depublication();
            chemise = _Boutique.Lire("products", (long)chemise.Element("id"));
            Assert.Empty(Associes(chemise, "combinations"));
            Assert.Equal("0", Champ(chemise, "active"));
            Assert.Equal("1", Champ(Un("products", "name", "T-shirt uni"), "active"));
        }

        [Fact]
        public void Resynchronisation_complete()
        {
            Configurer(PrestaShopCatalogMethod.Natural);
            Pont().SyncProducts();
            string marque = Champ(Un("manufacturers", "name", "Garnier"), "id");
            string[] declinaisons = Associes(Un("products", "name", "Chemise Oxford homme"), "combinations");

            // modifiés sur la boutique : la synchronisation des changements de l'ERP ne les voit pas, la resynchronisation complète les rétablit
            _Boutique.Modifier("manufacturers", long.Parse(marque), new XElement("manufacturer", new XElement("name", "Autre nom")));
            _Boutique.Modifier("combinations", long.Parse(declinaisons[2]), new XElement("combination", new XElement("price", "99.0000")));
            Ecritures();
            Pont().SyncProducts();
            Assert.Empty(Ecritures());
            Pont().PlanResyncAll();
            // PlanResyncAll empties no_externe on every _syncinfo mapping item, so the count of
            // non-empty ones is 0; the backslash keeps the underscore literal in LIKE. The next
            // sync then rewrites both drifted resources.
            Assert.Equal(new[] { "0" }, Lignes(@"SELECT COUNT(NULLIF(i.no_externe, '')) FROM mega_mappage_item i JOIN mega_mappage_category c USING (no_mega_mappage_category)
                JOIN mega_mappage_map m USING (no_mega_mappage_map) WHERE m.nom = 'PrestaShop-8105001' AND c.nom LIKE '%\_syncinfo'"));
            Pont().SyncProducts();
            Assert.Equal(new[] { "PUT /api/manufacturers/" + marque + "/", "PUT /api/combinations/" + declinaisons[2] + "/" }, Ecritures());
            Assert.Equal("Garnier", Champ(_Boutique.Lire("manufacturers", long.Parse(marque)), "name"));

            // les marques de la tâche quand ResyncAll est demandé : produits, dépublication, stocks, promotions
            _Boutique.Modifier("combinations", long.Parse(declinaisons[1]), new XElement("combination", new XElement("price", "1.0000")));
            PrestaShopWebService ws = Pont();
            // The three Mark calls leave empty no_externe items in the five syncinfo categories
            // below. The next sync then writes only the combination changed on the stub.
            ws.MarkSyncAllProducts();
            ws.MarkResyncAllStocks();
            ws.MarkSyncAllPromos();
            Assert.Equal(new[] { "article_syncinfo", "marque_syncinfo", "promos_syncinfo", "stocks_syncinfo", "unpublish_syncinfo" },
                Lignes(@"SELECT DISTINCT c.nom FROM mega_mappage_item i JOIN mega_mappage_category c USING (no_mega_mappage_category)
                    JOIN mega_mappage_map m USING (no_mega_mappage_map) WHERE m.nom = 'PrestaShop-8105001' AND i.no_externe = ''
                    AND c.nom IN ('article_syncinfo', 'marque_syncinfo', 'promos_syncinfo', 'stocks_syncinfo', 'unpublish_syncinfo') ORDER BY c.nom"));
            Pont().SyncProducts();
            Assert.Equal(new[] { "PUT /api/combinations/" + declinaisons[1] + "/" }, Ecritures());
        }

        [Fact]
        public void Envoi_au_module_PrestashopPolarisLink()
        {
            Configurer(PrestaShopCatalogMethod.Natural);
            ContexteMetier ctx = Ctx();
            // LinkApi sends photos and one import document to the module's controllers instead of
            // the REST resources.
            new sydaZo.PrestaShop.LinkApi.LinkApi(ctx, new PrestaShopWebSiteConfiguration(ctx, Site)).Sync(ctx);

            const string Module = "/index.php?fc=module&module=prestashoppolarislink&controller=";
            // Expected order: version check, photoInfo, one storePhoto per photo the stub kept
            // (with its etag), then a single enqueue.
            Assert.Equal(new[] { "GET " + Module + "api_version", "PUT " + Module + "photoInfo" }.Concat(_Boutique.PhotosLinkApi.Keys.Select(p =>
                "PUT " + Module + "storePhoto&id=" + p + "&etag=" + _Boutique.PhotosLinkApi[p])).Concat(new[] { "PUT " + Module + "enqueue" }), _Boutique.Requetes);
            // Each etag is the photo's md5 and size joined by a hyphen, and exactly photos 8100111
            // to 8100113 are sent.
            Assert.Equal(Lignes("SELECT no_photo || ' ' || md5 || '-' || size FROM photo WHERE no_photo IN (8100111, 8100112, 8100113) ORDER BY 1"),
                _Boutique.PhotosLinkApi.Select(p => p.Key + " " + p.Value));
            XElement import = _Boutique.ImportsLinkApi.Single().Root;
            Assert.Equal("Garnier", (string)import.Element("manufacturer").Element("name"));
            // Sizes per product, one entry per reference: S, M and M for the shirt, TU for the
            // t-shirt.
            Assert.Equal(new[] { "P1CH01:S,M,M", "P1TS01:TU" }, import.Elements("product").Select(p => (string)p.Element("reference") + ":"
                + string.Join(",", p.Element("articles").Elements("article").Select(a => (string)a.Element("size")))));
            Assert.Equal(new[] { "81", "82" }, import.Elements("warehouse").Select(w => (string)w.Attribute("code")));
            // Stock per EAN, with one store element per store code: bleu S has 5 in store 81 and 4
            // in store 82.
            Assert.Equal(new[] { "3600000000011 81=5 82=4", "3600000000012 81=3", "3600000000013 81=2", "3600000000014 81=10" }, import.Elements("stock").Select(s =>
                (string)s.Attribute("ean") + " " + string.Join(" ", s.Elements("store").Select(m => (string)m.Attribute("code") + "=" + m.Value))));

            // les points de reprise sont gardés : le second envoi ne porte que le stock changé, sans photo
            _Db.Sql("UPDATE article SET stock = 7 WHERE no_article = 8100164");
            _Boutique.OublierRequetes();
            ctx = Ctx();
            new sydaZo.PrestaShop.LinkApi.LinkApi(ctx, new PrestaShopWebSiteConfiguration(ctx, Site)).Sync(ctx);
            Assert.Equal(new[] { "GET " + Module + "api_version", "PUT " + Module + "enqueue" }, _Boutique.Requetes);
            // The last import holds only the t-shirt's changed stock, 7 in store 81.
            Assert.Equal("<stock ref=\"2081000000014\" ean=\"3600000000014\"><store code=\"81\">7</store></stock>",
                string.Concat(_Boutique.ImportsLinkApi.Last().Root.Elements().Select(e => e.ToString(SaveOptions.DisableFormatting))));

            // sans le module sur la boutique
            _Boutique.ModuleLinkApi = false;
            LException refus = Assert.Throws<LException>(() => new sydaZo.PrestaShop.LinkApi.LinkApi(ctx, new PrestaShopWebSiteConfiguration(ctx, Site)));
            Assert.Equal("Le module PrestashopPolarisLink n'a pas été trouvé sur votre distribution de Prestashop", refus.Message);
        }
    }
}
