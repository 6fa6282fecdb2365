using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using logger;
using norteRo.Metier.BaseSetup;
using norteRo.Metier.Mouvement;
using PlugIns;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using Stubs;
using sydaZo;
using sydaZo.PluginMetier.PluginTable;
using sydaZo.PrestaShop;
using sydaZo.PrestaShop.Cron;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.PrestaShop
{
    /// <summary>
    /// Les synchronisations du pont PrestaShop (008, sydaZo.PrestaShop) contre la boutique de remplacement (stubs/PrestaShop) démarrée par le
    /// test : stocks et prix, promotions, clients dans les deux sens, commandes importées en ventes ; les champs « site » des fiches (PMSi*) et
    /// les paramètres « internet ». L'entrée « Synchronisation PrestaShop » qui enchaîne les synchronisations est refusée faute de licence
    /// (RepInternetEcommerce pour le module, Export_Prestashop pour la tâche) : les étapes sont appelées derrière ce contrôle.
    /// Un tee-shirt (rouge S et M, bleu S) et un mug ; magasin web 8200001 (magasin de référence du site 8200140) et boutique 8200002,
    /// tous deux publiés pour le stock. Le catalogue est déjà dans la boutique (fournisseur Polaris, références = EAN).
    /// Données : numéros 8200000 à 8299999.
    /// </summary>
    [Collection("db")]
    public class SynchronisationTests : IDisposable
    {
        const long Site = 8200140, Web = 8200001;
        const string Cle = "CLE8200140";

        const string Nettoyage = @"
DELETE FROM mega_mappage_map WHERE nom = 'PrestaShop-8200140';
DELETE FROM grandticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 8200001);
DELETE FROM detvte WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 8200001);
DELETE FROM modreg WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 8200001);
DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 8200001);
DELETE FROM entvte WHERE no_magasin = 8200001;
DELETE FROM carte WHERE no_typecarte = 8200110;
DELETE FROM adresses WHERE no_membre IN (SELECT no_membre FROM membre WHERE mail LIKE '%@exemple-p2.fr');
DELETE FROM familleclient WHERE no_familleclient IN (SELECT no_familleclient FROM membre WHERE mail LIKE '%@exemple-p2.fr' AND no_membre NOT BETWEEN 8200000 AND 8299999);
DELETE FROM adresses WHERE no_adresses NOT BETWEEN 8200000 AND 8299999 AND no_adresses NOT IN (SELECT no_adresses FROM familleclient WHERE no_adresses IS NOT NULL)
  AND adresse1 LIKE '%tilleuls%';
DELETE FROM membre WHERE mail LIKE '%@exemple-p2.fr';
DELETE FROM si_critmod WHERE no_critmod BETWEEN 8200000 AND 8299999; DELETE FROM si_modele WHERE no_modele BETWEEN 8200000 AND 8299999;
DELETE FROM si_magasin WHERE no_magasin BETWEEN 8200000 AND 8299999; DELETE FROM si_categorie1 WHERE no_categorie1 BETWEEN 8200000 AND 8299999;
DO $$ DECLARE t TEXT; BEGIN
  FOREACH t IN ARRAY ARRAY['si_critmod','si_modele','si_magasin','si_categorie1','si_site','soldeprix','soldemagasin','soldeentete','critcode','code',
    'article','critmod','modele','categorie1','libtaille','grille_taille','marque','sous_famille','tauxtaxe','taxe','groupe_taxe','reglement','typecarte',
    'carte','membre','familleclient','adresses','vendeur','magasin','societe','monnaies'] LOOP
    EXECUTE format('DELETE FROM %I WHERE no_%s BETWEEN 8200000 AND 8299999', t, t);
  END LOOP; END $$;";

        const string Donnees = @"
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (8200010, 'euro', '€');
INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, no_pays) VALUES (8200005, 'p2 sarl', '1 rue', '75001', 'paris', 1949696);
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_monnaies, no_societe) VALUES
  (8200001, 821, 'p2 web', 'paris', 1949696, 8200010, 8200005), (8200002, 822, 'p2 boutique', 'lyon', 1949696, 8200010, 8200005);
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_magasin) VALUES (8200003, 82, 'WEB', 'Site', 8200001);
INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (8200020, 'p2 TVA 20', 1);
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (8200022, 8200020, 1949696, 1);
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date) VALUES (8200024, 8200022, 0.2, '2000-01-01');
INSERT INTO sous_famille (no_sous_famille, code_rfs, libelle, no_groupe_taxe) VALUES
  (8200030, 'P2DIV', 'divers web', 8200020), (8200031, 'P2PORT', 'frais de port', 8200020), (8200032, 'P2EMB', 'emballage', 8200020);
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (8200040, 'p2 S-M');
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (8200041, 8200040, 'S', 1), (8200042, 8200040, 'M', 2);
INSERT INTO marque (no_marque, libelle) VALUES (8200045, 'p2 marque');
INSERT INTO categorie1 (no_categorie1, libelle) VALUES (8200170, 'p2 hauts');
INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille, no_groupe_taxe, no_marque, no_sous_famille, no_categorie1, tailleenvente, tailleenachat) VALUES
  (8200050, 'P2TEE', 'p2 tee-shirt', 8200040, 8200020, 8200045, 8200030, 8200170, 1, 1), (8200051, 'P2MUG', 'p2 mug', 8200040, 8200020, 8200045, 8200030, 16384, 1, 1);
INSERT INTO critmod (no_critmod, no_modele, libelle) VALUES (8200060, 8200050, 'rouge'), (8200061, 8200050, 'bleu'), (8200062, 8200051, 'blanc');
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pa, pva) VALUES
  (8200070, 8200060, 8200041, 8200001, 5, 10, 30), (8200071, 8200060, 8200042, 8200001, 3, 10, 30), (8200072, 8200061, 8200041, 8200001, 1, 11, 36),
  (8200073, 8200060, 8200041, 8200002, 2, 10, 30), (8200074, 8200061, 8200041, 8200002, 4, 11, 36), (8200075, 8200062, 8200041, 8200001, 7, 4, 12);
INSERT INTO code (no_code, code, type) VALUES (8200080, 'P2EAN0001', 0), (8200081, 'P2EAN0002', 0), (8200082, 'P2EAN0003', 0), (8200086, 'P2EAN0004', 0),
  (8200083, '3820000000010', 1), (8200084, '3820000000027', 1), (8200085, '3820000000034', 1), (8200087, '3820000000041', 1);
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (8200090, 8200080, 8200060, 8200041), (8200091, 8200081, 8200060, 8200042),
  (8200092, 8200082, 8200061, 8200041), (8200093, 8200083, 8200060, 8200041), (8200094, 8200084, 8200060, 8200042), (8200095, 8200085, 8200061, 8200041),
  (8200096, 8200086, 8200062, 8200041), (8200097, 8200087, 8200062, 8200041);
INSERT INTO reglement (no_reglement, type_reg, libelle, flag) VALUES (8200100, 'rg', 'Règlement site', 0), (8200101, 'rb', 'Bon de réduction site', 0), (8200102, 'pp', 'Paypal', 0);
INSERT INTO typecarte (no_typecarte, libelle, actioncarte, p100, duree_validite) VALUES (8200110, 'p2 carte web', 2, 5, 12);
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays) VALUES (8200120, '3 rue des lilas', '75011', 'paris', 1949696);
INSERT INTO familleclient (no_familleclient, no_adresses, no_magasin) VALUES (8200121, 8200120, 8200002);
INSERT INTO membre (no_membre, no_familleclient, chef, ident, nom, prenom, mail, sexe) VALUES
  (8200122, 8200121, TRUE, 'mme', 'martin', 'claire', 'claire.martin@exemple-p2.fr', 2), (8200123, 8200121, FALSE, 'm', 'martin', 'paul', '', 1);
INSERT INTO soldeentete (no_soldeentete, libelle, code, internet, promotion) VALUES (8200130, 'p2 soldes', '', TRUE, FALSE);
INSERT INTO soldemagasin (no_soldemagasin, no_soldeentete, no_magasin, date1, date2, date_fin) VALUES (8200131, 8200130, 8200001, CURRENT_DATE, CURRENT_DATE + 7, CURRENT_DATE + 14);
INSERT INTO soldeprix (no_soldeprix, no_soldemagasin, no_article, p1, p2) VALUES (8200132, 8200131, 8200070, 0.2, 0.3), (8200133, 8200131, 8200072, 0.1, 0.15);
INSERT INTO si_site (no_si_site, libelle, no_magasin, no_vendeur, caisse, no_typecarte, stock_method) VALUES (8200140, 'p2 boutique en ligne', 8200001, 8200003, 99, 8200110, 1);
INSERT INTO si_magasin (no_si_magasin, no_si_site, no_magasin, published) VALUES (8200160, 8200140, 8200001, 1), (8200161, 8200140, 8200002, 1);
INSERT INTO si_critmod (no_si_critmod, no_si_site, no_critmod, published, libelle) VALUES
  (8200150, 8200140, 8200060, 1, 'tee-shirt rouge'), (8200151, 8200140, 8200061, 1, 'tee-shirt bleu'), (8200152, 8200140, 8200062, 1, 'mug blanc');";

        readonly DbFixture _Db;
        readonly ReplicationDaemon _Daemon;
        readonly string _Dossier = Path.Combine(Path.GetTempPath(), "p2-prestashop-" + Guid.NewGuid().ToString("N"));
        ServeurPrestaShop _Boutique;

        public SynchronisationTests(DbFixture db)
        {
            _Db = db;
            _Db.Sql(Nettoyage + Donnees);
            _Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
        }

        public void Dispose()
        {
            if (_Boutique != null) _Boutique.Dispose();
            if (Directory.Exists(_Dossier)) Directory.Delete(_Dossier, true);
            _Db.Sql(Nettoyage);
        }

        /// <summary>Démarre la boutique (version donnée) et règle le site sur elle, comme l'écran du site enregistre si_site.params.</summary>
        void Boutique(string version = "1.6.1.24")
        {
            _Boutique = new ServeurPrestaShop(Remplacant.PortLibre(), _Dossier, version);
            _Boutique.AjouterCle(Cle);
            PrestaShopXmlConfig c = new PrestaShopXmlConfig
            {
                URL = _Boutique.Adresse, APIKey = Cle, CatalogMethod = PrestaShopCatalogMethod.Natural, LangID = 1,
                CodeRFSDivers = "P2DIV", CodeRFSFraisDePort = "P2PORT", CodeRFSFraisEmballage = "P2EMB",
                PaymentsEquv = "ps_checkpayment=ch;bankwire=ft;paypal=pp", ImportOrderState = "2", ImportedOrderState = "3", StockMvtReason = "1",
                Options = PrestaShopSyncOptions.PAHT | PrestaShopSyncOptions.ManageLibelles | PrestaShopSyncOptions.SyncPromos,
            };
            _Db.Sql(string.Format("UPDATE si_site SET params = '{0}' WHERE no_si_site = {1}", c.ToXml().Replace("'", "''"), Site));
        }

        /// <summary>Exécute l'action avec le pont, sur un contexte du serveur (comme la tâche planifiée).</summary>
        void Pont(Action<PrestaShopWebService> action)
        {
            IDbConnection c = _Db.Pool.GetConnection(new ProgressTraitment());
            try
            {
                ContexteReplicateur ctx = new ContexteReplicateur(new ProgressTraitment(), _Daemon.CreateEnvironment(), c);
                action(new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, Site)));
            }
            finally { _Db.Pool.Delock(c); }
        }

        static XElement E(string n, params object[] c) { return new XElement(n, c); }
        static string D(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
        static string N(decimal d) { return d.ToString("0.000000", CultureInfo.InvariantCulture); }

        /// <summary>Ce que l'exportation du catalogue laisse dans la boutique : le tee-shirt (produit 1) et ses 3 déclinaisons, le mug (produit 2, simple).</summary>
        void Catalogue()
        {
            string polaris = null;
            Pont(ws => polaris = ws.Configuration.PrestaShopSupplierID);          // le pont crée ses fournisseurs Polaris
            long tee = _Boutique.Ajouter("products", E("product", E("id_supplier", polaris), E("price", "0"), E("wholesale_price", "10"), E("active", 1), E("reference", "P2TEE")));
            foreach (string[] d in new[] { new[] { "P2EAN0001", "3820000000010", "10" }, new[] { "P2EAN0002", "3820000000027", "10" }, new[] { "P2EAN0003", "3820000000034", "11" } })
            {
                long c = _Boutique.Ajouter("combinations", E("combination", E("id_product", tee), E("supplier_reference", d[0]), E("ean13", d[1]), E("price", "20"), E("wholesale_price", d[2])));
                _Boutique.Ajouter("product_suppliers", E("product_supplier", E("id_product", tee), E("id_product_attribute", c), E("id_supplier", polaris), E("product_supplier_reference", d[0])));
            }
            long mug = _Boutique.Ajouter("products", E("product", E("id_supplier", polaris), E("price", "8"), E("wholesale_price", "4"), E("active", 1),
                E("reference", "P2MUG"), E("supplier_reference", "P2EAN0004"), E("ean13", "3820000000041")));
            _Boutique.Ajouter("product_suppliers", E("product_supplier", E("id_product", mug), E("id_product_attribute", 0), E("id_supplier", polaris), E("product_supplier_reference", "P2EAN0004")));
        }

        /// <summary>Une commande passée sur la boutique, avec ses lignes (produit, déclinaison, quantité, référence fournisseur, EAN13, prix HT) et son historique.</summary>
        long Commande(DateTime quand, long client, string paiement, decimal paye, decimal port, decimal emballage, decimal remises, int etat, params object[][] lignes)
        {
            long id = _Boutique.Ajouter("orders", E("order", E("id_customer", client), E("id_shop", 1), E("current_state", etat), E("valid", etat == 6 ? 0 : 1),
                E("payment", paiement), E("total_paid", N(paye)), E("total_shipping", N(port)), E("total_wrapping", N(emballage)), E("total_discounts", N(remises)),
                E("carrier_tax_rate", "20.000"), E("date_add", D(quand)), E("date_upd", D(quand))));
            XElement rows = E("order_rows");
            foreach (object[] l in lignes)
            {
                decimal pu = Convert.ToDecimal(l[5]), q = Convert.ToInt32(l[2]);
                long detail = _Boutique.Ajouter("order_details", E("order_detail", E("id_order", id), E("product_id", l[0]), E("product_attribute_id", l[1]), E("product_quantity", l[2]),
                    E("product_supplier_reference", l[3]), E("product_ean13", l[4]), E("product_price", N(pu)), E("total_price_tax_incl", N(pu * 1.2m * q)),
                    E("tax_rate", "20.000"), E("associations", E("taxes", E("tax", E("id", 1))))));
                rows.Add(E("order_row", E("id", detail), E("product_id", l[0]), E("product_attribute_id", l[1]), E("product_quantity", l[2]), E("product_price", N(pu))));
            }
            _Boutique.Modifier("orders", id, E("order", E("associations", rows)));
            _Boutique.Ajouter("order_histories", E("order_history", E("id_order", id), E("id_order_state", etat), E("date_add", D(quand))));
            return id;
        }

        static string Valeur(XElement x, string champ) { return ((string)x.Element(champ) ?? "").Trim(); }

        /// <summary>Quantité en boutique de chaque produit/déclinaison (« produit/déclinaison=quantité »).</summary>
        string Stocks()
        {
            return string.Join(" ", _Boutique.Lister("stock_availables").Where(s => Valeur(s, "id_product_attribute") != "0" || Valeur(s, "id_product") == "2")
                .Select(s => Valeur(s, "id_product") + "/" + Valeur(s, "id_product_attribute") + "=" + Valeur(s, "quantity")));
        }

        // ------------------------------------------------------------------------------------------------ tâche planifiée

        [Fact]
        public void LaSynchronisationPlanifieeEstRefuseeFauteDeLicence()
        {
            Boutique();
            PluginEntry entree = _Daemon.Plugins.SearchEntry("Synchronisation PrestaShop");
            Assert.IsType<PluginCronTache>(entree);
            UnauthorizedAccessException refus = Assert.Throws<UnauthorizedAccessException>(() =>
                _Daemon.Lancer(entree, "<PrestaShopCronArgs><No_Site>8200140</No_Site></PrestaShopCronArgs>", _Daemon.CreateEnvironment(), DateTime.MinValue));
            Assert.Contains("sydaZoPrestaShop demande une licence", refus.Message);

            // Derrière le contrôle du module, la tâche elle-même exige l'option Export_Prestashop : elle s'arrête avant toute étape.
            PrestaShopCron tache = new PrestaShopCron();
            tache.Configurer("<PrestaShopCronArgs><No_Site>8200140</No_Site></PrestaShopCronArgs>");
            IDbConnection c = _Db.Pool.GetConnection(new ProgressTraitment());
            try
            {
                ralrifen_Systeme.Utilitaire.CronTache.CronTacheRunOutArgs sortie = tache.Executer(new ContexteReplicateur(new ProgressTraitment(), _Daemon.CreateEnvironment(), c));
                Assert.True(sortie.IsError);
                Assert.Contains("Vous ne disposez pas de l'option de pont PrestaShop", sortie.Message);
            }
            finally { _Db.Pool.Delock(c); }
            Assert.DoesNotContain(_Boutique.Lister("suppliers"), s => Valeur(s, "name") == "Polaris");
        }

        // ------------------------------------------------------------------------------------------------ stocks et prix

        [Fact]
        public void LesStocksEtLesPrixSontEnvoyesMoinsLesCommandesEnCours()
        {
            Boutique();
            Catalogue();
            Commande(DateTime.Now.AddHours(-3), 0, "paypal", 36, 0, 0, 0, 5, new object[] { 1, 2, 1, "P2EAN0002", "3820000000027", 25m });
            Pont(ws => ws.SyncStocks());

            // stock des magasins publiés (web + boutique) moins la commande livrée mais pas importée ; prix HT du magasin de référence
            Assert.Equal("1/1=7 1/2=2 1/3=5 2/0=7", Stocks());
            Assert.Equal(new[] { "25.0000", "25.0000", "30.0000" }, _Boutique.Lister("combinations").Select(x => Valeur(x, "price")));
            Assert.Equal("10.0000", Valeur(_Boutique.Lire("products", 2), "price"));

            // une commande valide plus récente réserve ses articles ; l'annulée non ; rien d'autre n'est réécrit
            Commande(DateTime.Now.AddMinutes(-10), 0, "paypal", 72, 0, 0, 0, 2, new object[] { 1, 1, 2, "P2EAN0001", "3820000000010", 25m });
            Commande(DateTime.Now.AddMinutes(-5), 0, "paypal", 36, 0, 0, 0, 6, new object[] { 1, 3, 1, "P2EAN0003", "3820000000034", 25m });
            string log = Journal.Capturer(() => Pont(ws => { ws.MarkResyncAllStocks(); ws.SyncStocks(); }));
            Assert.Equal("1/1=5 1/2=2 1/3=5 2/0=7", Stocks());
            Assert.Single(log.Split('\n'), l => l.Contains("Mise à jour de"));
        }

        [Fact]
        public void SurPrestaShop14LeStockPasseParDesMouvements()
        {
            Boutique("1.4.11.0");
            Catalogue();
            Pont(ws => ws.SyncStocks());
            Assert.Equal(new[] { "2  7", "1 1 7", "1 2 3", "1 3 5" }, _Boutique.Lister("stock_movements")
                .Select(m => Valeur(m, "id_product") + " " + Valeur(m, "id_product_attribute") + " " + Valeur(m, "quantity")));
        }

        // ------------------------------------------------------------------------------------------------ promotions

        [Fact]
        public void LesPromotionsRemplacentLesPrixSpecifiques()
        {
            Boutique();
            Catalogue();
            Pont(ws => ws.SyncPromos());
            Pont(ws => { ws.MarkSyncAllPromos(); ws.SyncPromos(); });     // la seconde fois, les prix spécifiques sont remplacés, pas doublés

            DateTime j = DateTime.Today;
            Assert.Equal(new[]
            {
                string.Format("1 1 percentage 0.2000 {0:yyyy-MM-dd} 08:00:00 {1:yyyy-MM-dd} 00:00:00 0", j, j.AddDays(7)),
                string.Format("1 1 percentage 0.3000 {0:yyyy-MM-dd} 00:00:00 {1:yyyy-MM-dd} 23:59:59 0", j.AddDays(7), j.AddDays(14)),
                string.Format("1 3 percentage 0.1000 {0:yyyy-MM-dd} 08:00:00 {1:yyyy-MM-dd} 00:00:00 0", j, j.AddDays(7)),
                string.Format("1 3 percentage 0.1500 {0:yyyy-MM-dd} 00:00:00 {1:yyyy-MM-dd} 23:59:59 0", j.AddDays(7), j.AddDays(14)),
            }, _Boutique.Lister("specific_prices").Select(p => string.Join(" ", new[] { "id_product", "id_product_attribute", "reduction_type", "reduction", "from", "to", "id_specific_price_rule" }
                .Select(f => Valeur(p, f)))).OrderBy(s => s));
        }

        // ------------------------------------------------------------------------------------------------ clients

        [Fact]
        public void LesClientsSontSynchronisesDansLesDeuxSens()
        {
            Boutique();
            string maintenant = D(DateTime.Now.AddMinutes(-5));
            long sophie = _Boutique.Ajouter("customers", E("customer", E("active", 1), E("newsletter", 1), E("id_gender", 2), E("lastname", "Durand"), E("firstname", "Sophie"),
                E("email", "Sophie.Durand@Exemple-P2.fr"), E("date_upd", maintenant)));
            long claire = _Boutique.Ajouter("customers", E("customer", E("active", 1), E("newsletter", 0), E("id_gender", 2), E("lastname", "Martin"), E("firstname", "Claire"),
                E("email", "claire.martin@exemple-p2.fr"), E("date_upd", maintenant)));
            long adresse = _Boutique.Ajouter("addresses", E("address", E("id_customer", sophie), E("id_country", 8), E("alias", "Maison"), E("lastname", "Durand"),
                E("firstname", "Sophie"), E("address1", "12 Avenue des Tilleuls"), E("postcode", "69003"), E("city", "Lyon")));   // les seuls champs requis
            _Db.Sql("INSERT INTO membre (no_membre, no_familleclient, chef, ident, nom, prenom, mail, sexe) VALUES (8200124, 8200121, FALSE, 'm', 'leroy', 'jean', 'jean.leroy@exemple-p2.fr', 1);" +
                "INSERT INTO carte (no_carte, code, no_membre, no_typecarte, date_emit, date_validite) VALUES (8200125, 'P2JEAN', 8200124, 8200110, CURRENT_DATE, CURRENT_DATE + 365)");
            Commande(DateTime.Now.AddHours(-3), 0, "paypal", 24, 0, 0, 0, 5, new object[] { 9, 0, 1, "", "", 20m });     // d'où part le pointeur des ventes
            Pont(ws => { ws.SyncClients(); ws.ImportSales(); });

            // PrestaShop → ERP : Sophie devient un client (avec son adresse) du magasin du site ; Claire, reconnue par son courriel, est mise à jour
            Assert.Equal(new[] { "mme durand sophie 2 8200001 12 avenue des tilleuls 69003 lyon 1949696", "mme martin claire 2 8200002 - - - -" },
                _Db.Lignes("SELECT m.ident, m.nom, m.prenom, m.sexe, f.no_magasin, a.adresse1, a.code_postal, a.ville, a.no_pays FROM membre m JOIN familleclient f USING (no_familleclient) " +
                    "LEFT JOIN adresses a ON (a.no_membre = m.no_membre) WHERE m.mail IN ('sophie.durand@exemple-p2.fr', 'claire.martin@exemple-p2.fr') ORDER BY m.nom"));
            // ERP → PrestaShop : Jean (qui a un courriel) devient un client ; Paul (sans courriel) non
            XElement jean = _Boutique.Lister("customers").Single(c => Valeur(c, "email") == "jean.leroy@exemple-p2.fr");
            Assert.Equal("LEROY Jean 1900-01-01", Valeur(jean, "lastname") + " " + Valeur(jean, "firstname") + " " + Valeur(jean, "birthday"));
            Assert.Equal(3, _Boutique.Lister("customers").Count(c => Valeur(c, "email").EndsWith("@exemple-p2.fr")));

            // une adresse déjà liée, changée dans l'ERP, est renvoyée à PrestaShop (après le passage qui relit une fois, aux mêmes valeurs,
            // l'adresse que le pont a renvoyée : la boutique l'a datée)
            Pont(ws => ws.SyncClients());
            _Db.Sql("UPDATE adresses SET adresse1 = '14 avenue des tilleuls' WHERE no_membre IN (SELECT no_membre FROM membre WHERE mail = 'sophie.durand@exemple-p2.fr')");
            Pont(ws => ws.SyncClients());
            Assert.Equal("14 avenue des tilleuls LYON", Valeur(_Boutique.Lire("addresses", adresse), "address1") + " " + Valeur(_Boutique.Lire("addresses", adresse), "city"));

            // la commande que Jean, exporté, passe ensuite sur la boutique (son compte n'y est pas retouché) est une vente signée au montant de la
            // boutique, à lui et avec sa carte (5 %) : la boutique a daté son compte à l'exportation, le pas des clients l'a relu et lié
            Commande(DateTime.Now, long.Parse(Valeur(jean, "id")), "paypal", 24, 0, 0, 0, 2, new object[] { 9, 0, 1, "", "", 20m });
            Pont(ws => { ws.SyncClients(); ws.ImportSales(); });
            Assert.Equal(new[] { "24.0000 leroy 8200125 signé" }, _Db.Lignes("SELECT l.pvtttc, m.nom, l.no_carte, CASE WHEN l.signature <> '' THEN 'signé' ELSE '-' END " +
                "FROM ligvte l JOIN entvte e USING (no_entvte) LEFT JOIN membre m ON (m.no_membre = l.no_membre) WHERE e.no_magasin = 8200001"));
        }

        // ------------------------------------------------------------------------------------------------ commandes → ventes

        [Fact]
        public void LesCommandesSontImporteesEnVentesSigneesUneSeuleFois()
        {
            Boutique();
            Catalogue();
            Commande(DateTime.Now.AddHours(-3), 0, "paypal", 36, 0, 0, 0, 5, new object[] { 1, 2, 1, "P2EAN0002", "3820000000027", 25m });
            Pont(ws => ws.ImportSales());            // première fois : le pointeur part de la dernière commande, les anciennes ne sont pas reprises
            Assert.Empty(_Db.Lignes("SELECT no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 8200001"));

            long client = _Boutique.Ajouter("customers", E("customer", E("active", 1), E("newsletter", 0), E("id_gender", 2), E("lastname", "Durand"), E("firstname", "Sophie"),
                E("email", "sophie.durand@exemple-p2.fr"), E("date_upd", D(DateTime.Now.AddMinutes(-40)))));
            DateTime h = DateTime.Now.AddMinutes(-30);
            long a = Commande(h, client, "paypal", 64.90m, 4.90m, 0, 0, 2, new object[] { 1, 1, 2, "P2EAN0001", "3820000000010", 25m });   // EAN, port, carte du site (5 %) : montants de la boutique
            long b = Commande(h.AddMinutes(1), 0, "bankwire", 9, 0, 2, 5, 2, new object[] { 2, 0, 1, "ZZZ", "3820000000041", 10m });       // GENCODE, emballage, bon
            long c = Commande(h.AddMinutes(2), 0, "ps_checkpayment", 20, 0, 0, 0, 2, new object[] { 9, 0, 1, "", "", 20m });             // inconnu, sous-payé
            Commande(h.AddMinutes(3), 0, "paypal", 36, 0, 0, 0, 6, new object[] { 1, 3, 1, "P2EAN0003", "3820000000034", 25m });           // annulée
            Pont(ws => ws.ImportSales());

            string sousRequete = "SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 8200001 AND e.caisse = 99 AND e.date_vte >= CURRENT_DATE - 1";
            Assert.Equal(new[]
            {
                string.Format("Commande PrestaShop 8140.500 n°{0} prestashop:8140.500/{0} 4 64.9000 durand signé", a),
                string.Format("Commande PrestaShop 8140.500 n°{0} prestashop:8140.500/{0} 4 14.0000 - signé", b),
                string.Format("Commande PrestaShop 8140.500 n°{0} prestashop:8140.500/{0} 4 20.0000 - signé", c),
            }, _Db.Lignes("SELECT l.libelle, l.tag, l.flag, l.pvtttc, COALESCE(m.nom, '-'), CASE WHEN l.signature <> '' THEN 'signé' ELSE '-' END FROM ligvte l LEFT JOIN membre m USING (no_membre) " +
                "WHERE l.no_ligvte IN (" + sousRequete + ") ORDER BY l.no_ligvte"));
            Assert.Equal(new[]
            {
                "P2EAN0001 2 60.0000 1.200000 8200030", "P2PORT 1 4.9000 1.200000 8200031",
                "3820000000041 1 12.0000 1.200000 8200030", "P2EMB 1 2.0000 1.200000 8200032",
                "P2DIV 1 24.0000 1.200000 8200030",
            }, _Db.Lignes("SELECT code, qt_vte, pvt, taxe1, no_sous_famille FROM detvte WHERE no_ligvte IN (" + sousRequete + ") ORDER BY no_ligvte, no_detvte"));
            Assert.Equal(new[] { "pp 64.9000", "ft 9.0000", "rb 5.0000", "ch 20.0000", "re 4.0000" },
                _Db.Lignes("SELECT r.type_reg, m.rg FROM modreg m JOIN reglement r USING (no_reglement) WHERE m.no_ligvte IN (" + sousRequete + ") ORDER BY m.no_ligvte, m.no_modreg"));
            Assert.Equal(new[] { "8200110 " + DateTime.Today.AddMonths(12).ToString("yyyy-MM-dd") }, _Db.Lignes("SELECT no_typecarte, to_char(date_validite, 'YYYY-MM-DD') FROM carte " +
                "WHERE no_membre IN (SELECT no_membre FROM membre WHERE mail = 'sophie.durand@exemple-p2.fr')"));
            Assert.Equal(new[] { "3", "3", "3", "6" }, new[] { a, b, c, c + 1 }.Select(o => Valeur(_Boutique.Lire("orders", o), "current_state")));

            // reprises : une commande déjà importée n'est pas importée deux fois, ni par son état, ni (remise en « paiement accepté ») par son libellé
            _Boutique.Modifier("orders", a, E("order", E("current_state", 2)));
            _Db.Sql("UPDATE mega_mappage_item SET no_externe = '" + D(h.AddHours(-1)) + "' WHERE no_interne = 7 AND no_mega_mappage_category IN (SELECT c.no_mega_mappage_category " +
                "FROM mega_mappage_category c JOIN mega_mappage_map m USING (no_mega_mappage_map) WHERE m.nom = 'PrestaShop-8200140' AND c.nom = 'globalVar')");
            Pont(ws => ws.ImportSales());
            Assert.Equal(3, _Db.Lignes(sousRequete).Count);
        }

        // ------------------------------------------------------------------------------------------------ champs « site » des fiches

        [Fact]
        public void LesChampsDuSiteSontEnregistresAvecLaFiche()
        {
            IDbConnection cx = _Db.Pool.GetConnection(new ProgressTraitment());
            try
            {
                ContexteReplicateur ctx = new ContexteReplicateur(new ProgressTraitment(), _Daemon.CreateEnvironment(), cx);
                PMSiModele pm = new PMSiModele(); PMSiCritMod pc = new PMSiCritMod(); PMSiCategorie pcat = new PMSiCategorie(1);
                MetierModele modele = MetierModele.LoadFromModele(ctx, "8200050", new List<PluginMetier> { pm, pc, pcat });
                pc.SetData(modele.GetCritMod(8200060L).MagicCritMod);
                MagicNumber existant = pc.AddSiCritMod(Site);
                Assert.Equal("tee-shirt rouge", pc.GetSiCritModLibelle(existant));
                pc.SetSiCritModSummary(existant, "Coton bio");
                MagicNumber nouveau = pc.AddSiCritMod(8200141);
                pc.SetSiCritModLibelle(nouveau, "Tee-Shirt Rouge");
                pc.SetSiCritModPublished(nouveau, true);
                pm.SetSiModeleLibelle(pm.AddSiModele(8200141), "Tee-shirt");
                pcat.SetSiCategorieLibelle(pcat.AddSiCategorie(8200141), "Hauts & T-shirts d'Été");
                modele.Sauvegarde(ctx, true);

                PMSiMagasin pmag = new PMSiMagasin();
                MetierMagasin magasin = MetierMagasin.LoadFromMagasin(ctx, "8200002", new List<PluginMetier> { pmag });
                pmag.SetSiMagasinPublished(pmag.AddSiMagasin(Site), false);
                pmag.SetSiMagasinLibelle(pmag.AddSiMagasin(8200141), "Boutique de Lyon");
                magasin.Sauvegarde(ctx, true);

                // relus avec leur fiche
                PMSiCritMod relu = new PMSiCritMod();
                MetierModele modele2 = MetierModele.LoadFromModele(ctx, "8200050", new List<PluginMetier> { relu });
                relu.SetData(modele2.GetCritMod(8200060L).MagicCritMod);
                Assert.True(relu.GetSiCritModPublished(relu.AddSiCritMod(8200141)));
                Assert.Equal("coton bio", relu.GetSiCritModSummary(relu.AddSiCritMod(Site)));
            }
            finally { _Db.Pool.Delock(cx); }

            Assert.Equal(new[] { "8200140 tee-shirt rouge coton bio 1 -", "8200141 tee-shirt rouge - 1 " + DateTime.Today.ToString("yyyy-MM-dd") },
                _Db.Lignes("SELECT no_si_site, libelle, COALESCE(NULLIF(summary, ''), '-'), published, COALESCE(to_char(date_first_publish, 'YYYY-MM-DD'), '-') FROM si_critmod WHERE no_critmod = 8200060 ORDER BY 1"));
            Assert.Equal(new[] { "8200141 Tee-shirt" }, _Db.Lignes("SELECT no_si_site, libelle FROM si_modele WHERE no_modele = 8200050"));
            Assert.Equal(new[] { "8200141 hauts-t-shirts-d-ete" }, _Db.Lignes("SELECT no_si_site, smart_url FROM si_categorie1 WHERE no_categorie1 = 8200170"));
            Assert.Equal(new[] { "8200140 0 -", "8200141 0 boutique de lyon" }, _Db.Lignes("SELECT no_si_site, published, COALESCE(NULLIF(libelle, ''), '-') FROM si_magasin WHERE no_magasin = 8200002 ORDER BY 1"));
        }

        // ------------------------------------------------------------------------------------------------ paramètres « internet »

        [Fact]
        public void LesParametresInternetSontDeclares()
        {
            TemplateObjet.ParamsControl.Param facture = _Daemon.ParamsSet.GetParam("CustomReport_INTERNET_FACTURE");
            Assert.Equal("custom-reports-internet {97785c92-dc29-4efd-9629-88cfcd21d6b03}", facture.Category + " " + facture.DefaultValue);
            Assert.Equal(new[] { "OptionsSitesInternet", "VAD", "OptionsColissimo", "OptionsColissimo" },
                new[] { "ParamsSitesAlertProfil", "AutoGenerateFacture", "ParamsColissimoContractNo", "ParamsColissimoCN23Printer" }.Select(n => _Daemon.ParamsSet.GetParam(n).Category));
            Assert.True(_Daemon.CreateEnvironment().UserParams.GetBool("AutoGenerateFacture"));
        }
    }
}
