/*
 * Runs the Jalrelix marketplace task of the replication daemon against a local Python server
 * script (stubs/Jalrelix), with a shell SMTP script that receives mail. Each test first deletes
 * anything in the 8600000–8699999 key range and then seeds fixed PostgreSQL rows. It writes the
 * marketplace's JSON state and CSV files into the script's folder and runs the task through the
 * fixture's licence-check path, with arguments built by Args. Results are read back from the
 * database and from the marketplace's admin_Etat endpoint, which Etat and Cle parse. The
 * constructor resets the task's static RefDate, and Dispose repeats the clean-up.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.Linq;
using galreTo;
using logger;
using PlugIns;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.Jalrelix
{
    /// <summary>
    /// La tâche « MarketPlace Jalrelix » (partie 006, galreTo) contre le remplaçant de la place de marché (stubs/Jalrelix) : connexion,
    /// magasins et société publiés une fois par jour, catalogue importé par le Référencier, fichier des commandes fournisseurs du mois,
    /// ou commandes fournisseurs importées, commandes de la place de marché enregistrées comme ventes (NF525) et acquittées, stock
    /// publié. Le module demande la licence spécifique « Jalrelix », qu'aucun serveur de licences n'accorde ici : l'entrée est refusée,
    /// et la tâche est lancée derrière cette vérification. Deux magasins de l'adhérent ADH86 (Lyon 861, Nice 862), un tee-shirt en S et M.
    /// Données : numéros 8600000 à 8699999.
    /// </summary>
    [Collection("db")]
    public class JalrelixTests : IDisposable
    {
        const string Entree = "MarketPlace Jalrelix";

        const string Nettoyage = @"
DELETE FROM grandticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (8600010, 8600011));
DELETE FROM detvte WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (8600010, 8600011));
DELETE FROM modreg WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (8600010, 8600011));
DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin IN (8600010, 8600011));
DELETE FROM entvte WHERE no_magasin IN (8600010, 8600011);
DELETE FROM detcde WHERE no_ligcde IN (SELECT no_ligcde FROM ligcde JOIN entcde USING(no_entcde) WHERE no_magasin IN (8600010, 8600011));
DELETE FROM ligcde WHERE no_entcde IN (SELECT no_entcde FROM entcde WHERE no_magasin IN (8600010, 8600011));
DELETE FROM entcde WHERE no_magasin IN (8600010, 8600011);
DELETE FROM critcode WHERE no_code IN (SELECT no_code FROM code WHERE code LIKE '37000000000%'); DELETE FROM code WHERE code LIKE '37000000000%';
DELETE FROM article WHERE no_magasin IN (8600010, 8600011);
DELETE FROM libtaille WHERE no_grille_taille IN (SELECT no_grille_taille FROM modele WHERE code_modele = 'POLO01');
DELETE FROM grille_taille WHERE no_grille_taille IN (SELECT no_grille_taille FROM modele WHERE code_modele = 'POLO01');
DELETE FROM critmod WHERE no_modele IN (SELECT no_modele FROM modele WHERE code_modele = 'POLO01'); DELETE FROM modele WHERE code_modele = 'POLO01';
DELETE FROM categorie1 WHERE no_categorie1 IN (SELECT no_categorie1 FROM ref_categorie1 WHERE no_param_referencier = 8600140);
DELETE FROM ref_categorie1 WHERE no_param_referencier = 8600140; DELETE FROM ref_marque WHERE no_param_referencier = 8600140;
DELETE FROM ref_sous_famille WHERE no_param_referencier = 8600140; DELETE FROM param_referencier WHERE no_param_referencier = 8600140;
DO $$ DECLARE t TEXT; BEGIN
  FOREACH t IN ARRAY ARRAY['article', 'critcode', 'code', 'critmod', 'modele', 'libtaille', 'grille_taille', 'marque', 'saison', 'sous_famille',
    'tauxtaxe', 'taxe', 'groupe_taxe', 'vendeur', 'reglement', 'collection', 'magasin', 'societe', 'monnaies'] LOOP
    EXECUTE format('DELETE FROM %I WHERE no_%s BETWEEN 8600000 AND 8699999', t, t);
  END LOOP; END $$;";

        /// <summary>
        /// Seeds one company with two stores: 8600010 (code 861) and 8600011 (code 862). The
        /// tee-shirt TEE01 comes in S (EAN ending 011) and M (EAN ending 028), with stock 5 per
        /// size in 861 and 3 per size in 862. Also seeded are one supplier order for 6 S in 861, a
        /// closed sales day yesterday on till 5 of 861, and the Référencier profile mapping brand
        /// JXM and sub-family TEE. Profil is spliced into a single-quoted SQL literal, which works
        /// because it contains no single quote.
        /// </summary>
        const string Donnees = @"
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (8600002, 'euro', '€');
INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, no_pays, tel1, mail1, siret) VALUES
  (8600003, 'q2 jalrelix sa', '5 place bellecour', '69002', 'lyon', 1949696, '0478000000', 'contact@q2jx.test', '12345678900011');
INSERT INTO magasin (no_magasin, code_magasin, nom, adresse1, code_postal, ville, tel1, mail1, no_pays, no_monnaies, no_societe) VALUES
  (8600010, 861, 'q2 lyon', '5 place bellecour', '69002', 'lyon', '0478000001', 'lyon@q2jx.test', 1949696, 8600002, 8600003),
  (8600011, 862, 'q2 nice', '1 promenade', '06000', 'nice', '0493000001', 'nice@q2jx.test', 1949696, 8600002, 8600003);
INSERT INTO collection (no_collection, libelle, date_debut) VALUES (8600004, 'q2 hiver', current_date - 60);
INSERT INTO saison (no_saison, libelle) VALUES (8600005, 'q2 hiver');
INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (8600020, 'TVA 20', 1);
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (8600021, 8600020, 1949696, 1);
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date) VALUES (8600022, 8600021, 0.2, '2000-01-01');
INSERT INTO sous_famille (no_sous_famille, code_rfs, libelle, no_groupe_taxe) VALUES (8600030, 'PORT', 'Frais de port', 8600020), (8600031, 'TEE', 'Tee-shirts', 8600020);
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_magasin) VALUES (8600040, 86, 'MARKETPLACE', 'Jalrelix', 8600010);
INSERT INTO reglement (no_reglement, type_reg, libelle, flag, no_monnaies) VALUES (8600050, 'jx', 'Place de marché Jalrelix', 0, 8600002);
INSERT INTO marque (no_marque, libelle) VALUES (8600060, 'q2 marque');
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (8600070, 'q2 S-M');
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (8600071, 8600070, 'S', 1), (8600072, 8600070, 'M', 2);
INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille, no_groupe_taxe, no_marque, no_sous_famille, tailleenvente, tailleenachat) VALUES
  (8600080, 'TEE01', 'Tee-shirt coton', 8600070, 8600020, 8600060, 8600031, 1, 1);
INSERT INTO critmod (no_critmod, no_modele, no_collection, no_saison, libelle) VALUES (8600081, 8600080, 8600004, 8600005, 'blanc');
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pa_hc, pva) VALUES
  (8600091, 8600081, 8600071, 8600010, 5, 6.5, 19.9), (8600092, 8600081, 8600072, 8600010, 5, 6.5, 19.9),
  (8600093, 8600081, 8600071, 8600011, 3, 6.5, 19.9), (8600094, 8600081, 8600072, 8600011, 3, 6.5, 19.9);
INSERT INTO code (no_code, code, type) VALUES (8600101, '3700000000011', 1), (8600102, '3700000000028', 1);
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (8600111, 8600101, 8600081, 8600071), (8600112, 8600102, 8600081, 8600072);
INSERT INTO entcde (no_entcde, no_magasin, no_collection, date_ent, libelle, maj) VALUES (8600120, 8600010, 8600004, current_date, 'q2 cde jx', 2);
INSERT INTO ligcde (no_ligcde, no_entcde, no_critmod) VALUES (8600121, 8600120, 8600081);
INSERT INTO detcde (no_detcde, no_ligcde, no_article, qt_cde) VALUES (8600122, 8600121, 8600091, 6);
INSERT INTO entvte (no_entvte, no_magasin, date_vte, caisse, libelle, cloture, findejournee) VALUES (8600130, 8600010, current_date - 1, 5, 'q2 hier', TRUE, TRUE);
INSERT INTO params_base (params_key, params_value) VALUES ('mailsysteme', 'robot@q2.test') ON CONFLICT (params_key) DO NOTHING;
INSERT INTO param_referencier (no_param_referencier, libelle, donneexml) VALUES (8600140, 'place de marché Jalrelix', '" + Profil + @"');
INSERT INTO ref_marque (no_ref_marque, code_marque, no_marque, no_param_referencier) VALUES (8600141, 'JXM', 8600060, 8600140);
INSERT INTO ref_sous_famille (no_ref_sous_famille, code_sous_famille, no_sous_famille, no_param_referencier) VALUES (8600142, 'TEE', 8600031, 8600140);";

        /// <summary>
        /// Le profil du Référencier des fichiers de la place de marché (catalogue et commandes fournisseurs, mêmes colonnes) : code barres,
        /// modèle, libellé, couleur, taille, marque, sous-famille, PA, PV, catégorie 1, quantité, n° de commande, date de livraison ;
        /// seule la catégorie 1 est importée (les autres ne sont pas en « ; »).
        /// </summary>
        const string Profil = "<OptionImp><Importation Type=\"Modele\"><Champ Nom=\"Ean\" Actif=\"true\" Colonne=\"1\" /><Champ Nom=\"Code_modele\" Actif=\"true\" Colonne=\"2\" />"
            + "<Champ Nom=\"LibModele\" Actif=\"true\" Colonne=\"3\" /><Champ Nom=\"Niveau1\" Actif=\"true\" Colonne=\"4\" /><Champ Nom=\"Taille\" Actif=\"true\" Colonne=\"5\" />"
            + "<Champ Nom=\"Marque\" Actif=\"true\" Colonne=\"6\" /><Champ Nom=\"Groupe3\" Actif=\"true\" Colonne=\"7\" /><Champ Nom=\"PA\" Actif=\"true\" Colonne=\"8\" />"
            + "<Champ Nom=\"PV\" Actif=\"true\" Colonne=\"9\" /><Champ Nom=\"Categorie1\" Actif=\"true\" Colonne=\"10\" /></Importation>"
            + "<Importation Type=\"Categorie1\"><Champ Nom=\"Categorie1\" Actif=\"true\" Colonne=\"10\" /></Importation>"
            + "<Importation Type=\"Categorie2\"><Option Nom=\"Longueur\" Valeur=\"LongueurFixe\" /></Importation>"
            + "<Importation Type=\"Categorie3\"><Option Nom=\"Longueur\" Valeur=\"LongueurFixe\" /></Importation>"
            + "<Importation Type=\"Categorie4\"><Option Nom=\"Longueur\" Valeur=\"LongueurFixe\" /></Importation>"
            + "<Importation Type=\"Commande\"><Champ Nom=\"Ean\" Actif=\"true\" Colonne=\"1\" /><Champ Nom=\"PA\" Actif=\"true\" Colonne=\"8\" /><Champ Nom=\"PV\" Actif=\"true\" Colonne=\"9\" />"
            + "<Champ Nom=\"Qte\" Actif=\"true\" Colonne=\"11\" /><Champ Nom=\"EnteteCde\" Actif=\"true\" Colonne=\"12\" /><Champ Nom=\"DateLivPre\" Actif=\"true\" Colonne=\"13\" /></Importation></OptionImp>";

        /// <summary>Ce test-ci : ses fichiers ont un contenu à lui (colonne 14, ignorée), et ses contrôles de fichiers sont retirés à la fin.</summary>
        readonly string _Essai = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Set one second before construction as a margin. Dispose formats it to whole seconds and
        /// removes file-control rows of non-zero type imported at or after it.
        /// </summary>
        readonly DateTime _Debut = DateTime.Now.AddSeconds(-1);

        readonly DbFixture _Db;
        readonly ReplicationDaemon _Daemon;

        public JalrelixTests(DbFixture db)
        {
            _Db = db;
            // The clean-up runs before the inserts because the inserts use fixed keys that would
            // collide with leftover rows. The daemon starts only after the data exist.
            _Db.Sql(Nettoyage + Donnees);
            _Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
            // magasins et société sont publiés une fois par jour par processus : chaque test part d'une tâche jamais lancée
            typeof(TacheJalrelix).GetField("RefDate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
        }

        public void Dispose()
        {
            // The same clean-up as at construction, plus this test's file-control rows.
            _Db.Sql(Nettoyage + "DELETE FROM filecontrol WHERE type <> 0 AND date_import >= '" + _Debut.ToString("yyyy-MM-dd HH:mm:ss") + "';");
        }

        /// <summary>L'entrée est refusée faute de la licence « Jalrelix » ; derrière cette vérification, la tâche est exécutée avec ces arguments.</summary>
        CronTache.CronTacheRunOutArgs DerriereLaLicence(string xml, out string journal)
        {
            RepEnvironment env = _Daemon.CreateEnvironment();
            Parametre.ParamsUtilisateur utilisateur = Parametre.CurrentUser.Params;
            // The previous parameters are restored in finally, even if the run throws, so later
            // code sees the original user.
            Parametre.CurrentUser.Params = new Parametre.ParamsUtilisateur(env.UserParams, null); // l'utilisateur des importations du Référencier
            try { return _Db.DerriereLaLicence(_Daemon, "ralrifen-Jalrelix", Entree, xml, out journal, env); }
            finally { Parametre.CurrentUser.Params = utilisateur; }
        }

        static string Args(Remplacant place, string dossier, bool importationCde)
        {
            // ImportationCde and ImportationRef are always opposite: false imports the catalogue
            // through the Référencier, true imports supplier orders. bool.ToString gives "True" or
            // "False", which is lowered for the XML. The store, till 5, seller, payment type jx,
            // shipping sub-family PORT and profile all match the Donnees keys. Path is where the
            // monthly supplier-order file is written.
            return "<CronArgsJalrelix><SynchroTotal>false</SynchroTotal><URL><Path>" + dossier + "</Path></URL><EmailAddress>centrale@jalrelix.test</EmailAddress>"
                + "<EmailSubject>Commandes fournisseurs du mois</EmailSubject><AdherentSync><URL>" + place.Adresse + "/</URL><UserName>adh86</UserName><Password>mdp86</Password>"
                + "<Code_Adherent>ADH86</Code_Adherent><Magasins><string>8600010</string><string>8600011</string></Magasins><No_Magasin>8600010</No_Magasin>"
                + "<Caisse>5</Caisse><No_Vendeur>8600040</No_Vendeur><No_Reglement>8600050</No_Reglement><No_Port>8600030</No_Port>"
                + "<No_Param_Referencier>8600140</No_Param_Referencier><ImportationCde>" + importationCde.ToString().ToLower() + "</ImportationCde>"
                + "<ImportationRef>" + (!importationCde).ToString().ToLower() + "</ImportationRef><ExportationCde>true</ExportationCde></AdherentSync></CronArgsJalrelix>";
        }

        /// <summary>L'état de la place de marché (admin_Etat du remplaçant), son JSON lu en XML (JsonReaderWriterFactory).</summary>
        static XElement Etat(Remplacant place)
        {
            // The JSON reader turns object keys into child elements, arrays into item elements,
            // and strings and numbers into element text, so values are read with
            // Element(...).Value. Max quotas lift the reader's size limits.
            using (WebClient wc = new WebClient())
            using (XmlDictionaryReader r = JsonReaderWriterFactory.CreateJsonReader(wc.DownloadData(place.Adresse + "/module/marketplacegarant/admin_Etat"), XmlDictionaryReaderQuotas.Max))
                return XElement.Load(r);
        }

        /// <summary>La valeur de la clé d'un objet JSON lu en XML (une clé qui n'est pas un nom XML est dans l'attribut « item »).</summary>
        static XElement Cle(XElement objet, string cle)
        {
            // First throws when the key is absent, which fails the test at that point.
            return objet.Elements().First(e => e.Name.LocalName == cle || (string)e.Attribute("item") == cle);
        }

        static string EtatPlace(string jour, string hier)
        {
            // Five orders, each testing one case. 9001 is dated today in 861: 2 × 19.90 = 39.80
            // against a total of 44.80, leaving 5.00 for shipping. 9002 is dated today in 862:
            // 39.80 against 30.00, leaving 9.80 as a discount. 9003 is dated yesterday, on the
            // closed sales day. 9004 uses an EAN absent from code. 9005 is already exported. The
            // account and adherent code match Args, and company 501 and store 601 (code 861) carry
            // outdated names.
            return @"{""comptes"": {""adh86"": ""mdp86""},
 ""societes"": [{""id"": ""501"", ""code_adherent"": ""ADH86"", ""nom"": ""ancien nom"", ""active"": ""1""}],
 ""magasins"": [{""id"": ""601"", ""code_externe"": ""861"", ""societe_id"": ""501"", ""nom"": ""vieux nom"", ""active"": ""1""}],
 ""commandes"": [
  {""id"": ""9001"", ""total"": ""44.80"", ""date"": """ + jour + @" 10:30:00"", ""statut"": ""ENVOYEE"", ""exportee"": ""0"", ""code_magasin"": ""861"",
   ""details"": [{""code_ean"": ""3700000000011"", ""qte"": 2, ""pvuttc"": ""19.90""}]},
  {""id"": ""9002"", ""total"": ""30.00"", ""date"": """ + jour + @" 11:00:00"", ""statut"": ""EN_ATTENTE_EXP"", ""exportee"": ""0"", ""code_magasin"": ""862"",
   ""details"": [{""code_ean"": ""3700000000028"", ""qte"": 2, ""pvuttc"": ""19.90""}]},
  {""id"": ""9003"", ""total"": ""19.90"", ""date"": """ + hier + @" 17:00:00"", ""statut"": ""RECUE"", ""exportee"": ""0"", ""code_magasin"": ""861"",
   ""details"": [{""code_ean"": ""3700000000011"", ""qte"": 1, ""pvuttc"": ""19.90""}]},
  {""id"": ""9004"", ""total"": ""10.00"", ""date"": """ + jour + @" 12:00:00"", ""statut"": ""ENVOYEE"", ""exportee"": ""0"", ""code_magasin"": ""861"",
   ""details"": [{""code_ean"": ""9999999999994"", ""qte"": 1, ""pvuttc"": ""10.00""}]},
  {""id"": ""9005"", ""total"": ""19.90"", ""date"": """ + jour + @" 09:00:00"", ""statut"": ""ENVOYEE"", ""exportee"": ""1"", ""code_magasin"": ""861"",
   ""details"": [{""code_ean"": ""3700000000011"", ""qte"": 1, ""pvuttc"": ""19.90""}]}]}";
        }

        /// <summary>
        /// Runs once in catalogue mode, checks every published and imported result, then runs again
        /// on the same day.
        /// </summary>
        [Fact]
        public void MarketPlace_refuseeSansLicence_publieMagasinsEtStock_importeCatalogueEtCommandesCommeVentesSignees()
        {
            // A unique temporary folder for the monthly file, deleted in finally.
            string dossier = Path.Combine(Path.GetTempPath(), "q2-jx-" + Guid.NewGuid().ToString("N"));
            // The SMTP script keeps received mail under courrier in its folder, where the test
            // reads it back below.
            using (Remplacant smtp = new Remplacant("/bin/sh", "stubs/SmtpServeur/SmtpServeur.sh", "{0}/courrier 127.0.0.1:{1}"))
            using (Remplacant place = new Remplacant("python3", "stubs/Jalrelix/Jalrelix.py", "{0} 127.0.0.1:{1}"))
            {
                File.WriteAllText(Path.Combine(place.Dossier, "marketplace.json"), EtatPlace(DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
                // Two catalogue rows for model POLO01 in sizes S and M, colour MARINE, PA 9.00 and
                // PV 29.90. Columns 10 to 13 are empty and column 14 holds this test's marker.
                File.WriteAllText(Path.Combine(place.Dossier, "referencier.csv"), "3700000000035;POLO01;Polo pique;MARINE;S;JXM;TEE;9.00;29.90;;;;;" + _Essai + "\n"
                    + "3700000000042;POLO01;Polo pique;MARINE;M;JXM;TEE;9.00;29.90;;;;;" + _Essai + "\n");
                string avant = Environment.GetEnvironmentVariable("RALRIFEN_SMTP");
                // Environment variables are process-wide, so the previous value is saved and
                // restored in finally.
                Environment.SetEnvironmentVariable("RALRIFEN_SMTP", "127.0.0.1:" + smtp.Port);
                try
                {
                    string journal;
                    CronTache.CronTacheRunOutArgs r = DerriereLaLicence(Args(place, dossier, false), out journal);
                    // Appending the journal to the message shows the task's log when the run
                    // fails.
                    Assert.False(r.IsError, r.Message + journal);
                    // Store 861 keeps its marketplace id 601 with name and mail taken from the
                    // database, while store 862 is created and gets id 1001 from the marketplace.
                    XElement etat = Etat(place);

                    // magasins (le connu modifié, l'autre créé) et société publiés
                    Assert.Equal(new[] { "601 861 q2 lyon lyon@q2jx.test", "1001 862 q2 nice nice@q2jx.test" },
                        etat.Element("magasins").Elements().Select(m => m.Element("id").Value + " " + m.Element("code_externe").Value + " " + m.Element("nom").Value + " " + m.Element("mail").Value));
                    XElement societe = etat.Element("societes").Elements().Single();
                    Assert.Equal("q2 jalrelix sa 12345678900011 lyon", societe.Element("nom").Value + " " + societe.Element("siret").Value + " " + societe.Element("ville").Value);

                    // le catalogue de la place de marché, importé par le Référencier : le modèle, sa couleur, ses tailles et leurs codes, dans les deux magasins
                    Assert.Contains("Le fichier jalrelix.csv est importé", journal);
                    // Both catalogue rows become one model with colour MARINE and two sizes, with
                    // one article per size in each store at 29.90. New size labels are stored in
                    // lower case. ORDER BY 3, 5 sorts by size, then by store.
                    Assert.Equal(new[] { "Polo pique MARINE m 3700000000042 8600010 29.9000", "Polo pique MARINE m 3700000000042 8600011 29.9000",
                        "Polo pique MARINE s 3700000000035 8600010 29.9000", "Polo pique MARINE s 3700000000035 8600011 29.9000" }, _Db.Lignes(
                        "SELECT m.libelle, n.libelle, lt.libelle, c.code, a.no_magasin, a.pva FROM article a JOIN critmod cm USING(no_critmod) JOIN modele m USING(no_modele) " +
                        "JOIN niveau1 n USING(no_niveau1) JOIN libtaille lt ON lt.no_libtaille = a.no_libtaille JOIN critcode cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille) " +
                        "JOIN code c ON c.no_code = cc.no_code WHERE m.code_modele = 'POLO01' AND m.no_marque = 8600060 AND m.no_sous_famille = 8600031 ORDER BY 3, 5"));

                    // le fichier des commandes fournisseurs du mois : déposé et envoyé
                    string[] csv = File.ReadAllLines(Path.Combine(dossier, string.Format("CDEFourn-ADH86-{0}-{1}-{2}.csv", DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day)));
                    // The file name uses the unpadded month and day from string.Format on
                    // integers. The seeded TEE01 order shows prices in hundredths: 6.50 becomes
                    // 650 and 19.90 becomes 1990.
                    Assert.Equal("\"3700000000011\";\"TEE01\";\"\";\"\";\"\";\"\";\"TEE\";\"Tee-shirts\";\"q2 hiver\";\"q2 hiver\";\"q2 marque\";\"S\";650;1990;\"\";\"\";\"\";\"\"",
                        csv.Single(l => l.Contains("TEE01")));
                    // Attendre polls until the lambda returns a non-null value; the first file in
                    // courrier/new is the sent message.
                    string message = Remplacant.Attendre(() => Directory.GetFiles(Path.Combine(smtp.Dossier, "courrier", "new")).Select(File.ReadAllText).FirstOrDefault());
                    Assert.Contains("Subject: Commandes fournisseurs du mois", message);

                    // les commandes du jour : une vente par commande sur la journée de la caisse 5 du magasin, signée ; port et remise
                    Assert.Equal(new[] { "8600010 5 MarketPlace : 9001 44.8000 True", "8600011 5 MarketPlace : 9002 30.0000 True" },
                        _Db.Lignes("SELECT e.no_magasin, e.caisse, l.tag, l.pvtttc, l.signature ~ '^[ON]\t' FROM ligvte l JOIN entvte e USING(no_entvte) " +
                            "WHERE e.no_magasin IN (8600010, 8600011) AND e.date_vte = current_date ORDER BY l.tag"));
                    // 9001 gets a PORT detail of 5.00 (44.80 − 39.80) next to its two tee-shirts
                    // at 39.80. 9002 gets none because its total is below the value of its goods.
                    Assert.Equal(new[] { "9001 PORT 1 5.0000", "9001 TEE01 2 39.8000", "9002 TEE01 2 39.8000" }, _Db.Lignes(
                        "SELECT right(l.tag, 4), COALESCE(m.code_modele, sf.code_rfs), d.qt_vte, d.pvt FROM detvte d JOIN ligvte l USING(no_ligvte) JOIN entvte e USING(no_entvte) " +
                        "LEFT JOIN critmod c ON c.no_critmod = d.no_critmod LEFT JOIN modele m ON m.no_modele = c.no_modele LEFT JOIN sous_famille sf ON sf.no_sous_famille = d.no_sous_famille " +
                        "WHERE e.no_magasin IN (8600010, 8600011) ORDER BY 1, 2"));
                    // Each order is paid with jx for its total. 9002 also gets re for 9.80 (39.80
                    // − 30.00), so its payments add up to 39.80.
                    Assert.Equal(new[] { "9001 jx 44.8000", "9002 jx 30.0000", "9002 re 9.8000" }, _Db.Lignes(
                        "SELECT right(l.tag, 4), g.type_reg, m.rg FROM modreg m JOIN reglement g USING(no_reglement) JOIN ligvte l USING(no_ligvte) JOIN entvte e USING(no_entvte) " +
                        "WHERE e.no_magasin IN (8600010, 8600011) ORDER BY 1, 2"));
                    // la commande d'une journée clôturée n'y est pas importée, ni une commande d'un article inconnu ; elles ne sont pas acquittées
                    Assert.Contains("Journée de vente du", journal);
                    // 8600130 is yesterday's closed day on till 5 of 8600010, where 9003 would
                    // otherwise have been recorded.
                    Assert.Equal(0L, Convert.ToInt64(_Db.Scalar("SELECT count(*) FROM ligvte WHERE no_entvte = 8600130")));
                    Assert.Contains("9999999999994 est inconnue", journal);
                    // 9001 and 9002 are marked exported, 9003 and 9004 stay at 0, and 9005 was
                    // already 1.
                    Assert.Equal(new[] { "9001 1", "9002 1", "9003 0", "9004 0", "9005 1" },
                        Etat(place).Element("commandes").Elements().Select(c => c.Element("id").Value + " " + c.Element("exportee").Value));
                    // One NF525 import entry per imported sale, that is 9001 and 9002.
                    Assert.Equal(2, journal.Split('\n').Count(l => l.Contains("NF525 140 Importation de données : Importation vente Jalrelix")));

                    // le stock publié, après les ventes
                    XElement stocks = Cle(Etat(place).Element("stocks"), "ADH86");
                    // Store 861 had 5 S and 5 M, and 9001 sold 2 S, giving 3 5. Store 862 had 3
                    // and 3, and 9002 sold 2 M, giving 3 1. The outer loop is stores and the inner
                    // loop is EANs, S before M.
                    Assert.Equal("3 5 3 1", string.Join(" ", new[] { "861", "862" }.SelectMany(m => new[] { "3700000000011", "3700000000028" }
                        .Select(ean => Cle(Cle(Cle(stocks, m), ean), "stock").Value))));
                    Assert.Contains("NF525 110 Exportation de données : Exportation du stock Jalrelix", journal);

                    // relancée le même jour : ni magasins ni fichier du mois de nouveau ; les commandes acquittées ne reviennent pas
                    _Db.Sql("UPDATE magasin SET nom = 'q2 lyon centre' WHERE no_magasin = 8600010");
                    r = DerriereLaLicence(Args(place, dossier, false), out journal);
                    Assert.False(r.IsError, r.Message + journal);
                    Assert.Equal("q2 lyon", Etat(place).Element("magasins").Elements().First().Element("nom").Value);
                    Assert.Equal(2L, Convert.ToInt64(_Db.Scalar("SELECT count(*) FROM ligvte l JOIN entvte e USING(no_entvte) WHERE e.no_magasin IN (8600010, 8600011)")));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("RALRIFEN_SMTP", avant);
                    // Removed even when an assertion fails, since each run uses a new folder name.
                    if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
                }
            }
        }

        [Fact]
        public void MarketPlace_importeLesCommandesFournisseurs_categoriesModelesPuisCommandeDuMagasin()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "q2-jx-" + Guid.NewGuid().ToString("N"));
            // This test needs no SMTP script: it checks no mail.
            using (Remplacant place = new Remplacant("python3", "stubs/Jalrelix/Jalrelix.py", "{0} 127.0.0.1:{1}"))
            {
                File.WriteAllText(Path.Combine(place.Dossier, "marketplace.json"), EtatPlace(DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd")));
                Directory.CreateDirectory(Path.Combine(place.Dossier, "commandesfourn"));
                // Three lines of order JX-C1. The first is the known TEE01 in S, matched by its
                // existing EAN; the other two are a new POLO01 in S and L. Column 10 holds
                // category ETE, column 11 the quantities 4, 3 and 2, column 12 the order reference
                // and column 13 the delivery date.
                File.WriteAllText(Path.Combine(place.Dossier, "commandesfourn", "cde-1.csv"),
                    "3700000000011;TEE01;Tee-shirt coton;;S;JXM;TEE;6.50;19.90;ETE;4;JX-C1;15/01/2027;" + _Essai + "\n"
                    + "3700000000035;POLO01;Polo pique;MARINE;S;JXM;TEE;9.00;29.90;ETE;3;JX-C1;15/01/2027;" + _Essai + "\n"
                    + "3700000000059;POLO01;Polo pique;MARINE;L;JXM;TEE;9.00;29.90;ETE;2;JX-C1;15/01/2027;" + _Essai + "\n");
                try
                {
                    string journal;
                    // With importationCde true, supplier orders are imported instead of the
                    // catalogue.
                    CronTache.CronTacheRunOutArgs r = DerriereLaLicence(Args(place, dossier, true), out journal);
                    Assert.False(r.IsError, r.Message + journal);

                    // la catégorie du fichier créée et reliée au profil, le modèle nouveau avec ses deux tailles, puis la commande
                    // ouverte aux fournisseurs dans le magasin de l'adhérent, sur la collection qui a commencé
                    Assert.Equal("ETE", _Db.Scalar("SELECT c.libelle FROM categorie1 c JOIN ref_categorie1 r USING(no_categorie1) WHERE r.code_categorie1 = 'ETE' AND r.no_param_referencier = 8600140"));
                    // POLO01 gets exactly the sizes found in the file, each with its EAN.
                    Assert.Equal(new[] { "l 3700000000059", "s 3700000000035" }, _Db.Lignes("SELECT lt.libelle, c.code FROM critcode cc JOIN code c USING(no_code) JOIN libtaille lt USING(no_libtaille) " +
                        "JOIN critmod cm ON cm.no_critmod = cc.no_critmod JOIN modele m USING(no_modele) WHERE m.code_modele = 'POLO01' ORDER BY 1"));
                    // One order header in store 8600010, with its tag lowered from JX-C1 and the
                    // collection 8600004, which began 60 days ago. Quantities and PA come from the
                    // file line by line. The seeded order 8600120 is excluded. ORDER BY 5, 6 sorts
                    // by model, then by size.
                    Assert.Equal(new[] { "jx-c1 1 8600004 2027-01-15 POLO01 l 2 9.0000", "jx-c1 1 8600004 2027-01-15 POLO01 s 3 9.0000", "jx-c1 1 8600004 2027-01-15 TEE01 S 4 6.5000" }, _Db.Lignes(
                        "SELECT e.tag, e.flag_type, e.no_collection, to_char(l.date_liv, 'YYYY-MM-DD'), m.code_modele, lt.libelle, d.qt_cde, d.pa FROM entcde e JOIN ligcde l USING(no_entcde) " +
                        "JOIN detcde d USING(no_ligcde) JOIN article a USING(no_article) JOIN critmod cm ON cm.no_critmod = a.no_critmod JOIN modele m USING(no_modele) " +
                        "JOIN libtaille lt ON lt.no_libtaille = a.no_libtaille WHERE e.no_magasin = 8600010 AND e.no_entcde <> 8600120 ORDER BY 5, 6"));
                    // sans fichier du mois dans ce mode
                    Assert.False(Directory.Exists(dossier));
                }
                finally
                {
                    // Deleted in case the task created the folder, so the assertion's failure
                    // leaves nothing behind.
                    if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
                }
            }
        }
    }
}
