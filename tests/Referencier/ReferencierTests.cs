/*
 * Integration tests for the supplier module's scheduled tasks: file imports (catalogue, prices,
 * receipts, orders, receipts against orders, sales), the SLSRPT EDI sales export, photo resizing
 * and photo import from a folder. Each test runs against the shared database fixture, and the
 * constructor and Dispose bracket it with the Nettoyage script, so every test starts from the same
 * seeded rows. Input files are written under a per-instance temporary folder by Fichiers, task
 * arguments are built as XML strings by Importation and Importations_, and each task is launched
 * through DerriereLaLicence, which returns its result and its log. Most tests first import the
 * catalogue, because every later file refers to its barcodes and models.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using logger;
using PlugIns;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.Referencier
{
    /// <summary>
    /// Le Référencier (partie 009, mellaNia) : importations de fichiers d'un fournisseur (catalogue, prix, réceptions, commandes,
    /// réceptions sur commande, ventes), exportation EDI des ventes (SLSRPT), retaillage des photos, photos par dossier. Le module
    /// demande l'option de licence TREFERENCIER, qu'aucun serveur de licences n'accorde ici : chaque entrée est refusée, puis sa tâche
    /// est lancée derrière cette vérification dans un contexte du serveur. Deux magasins (911 Paris, 912 Lyon), un fournisseur et sa
    /// marque, une sous-famille à 20 % ; le paramétrage 9100201 lit des fichiers « ; ». Données : numéros 9100000 à 9199999.
    /// </summary>
    [Collection("db")]
    public class ReferencierTests : IDisposable
    {
        /// <summary>
        /// Entry names passed to DerriereLaLicence to choose which task of the module is run.
        /// </summary>
        const string Importations = "Importations", ExportationEDI = "Exportation EDI", Retaillage = "Retaillage des photos", Photos = "Importation de photos";

        /// <summary>
        /// Subquery selecting the critmod rows of models whose code starts with Q1; it scopes both
        /// the cleanup and many assertions to this test's catalogue.
        /// </summary>
        const string Critmods = "(SELECT c.no_critmod FROM critmod c JOIN modele m USING (no_modele) WHERE m.code_modele LIKE 'Q1%')";
        /// <summary>
        /// Deletes run from child tables to parents, so sales details, payments and lines go before
        /// their headers, and articles before models. The codes and size grids are first copied
        /// into temporary tables because their link rows (critcode, modele) are deleted before the
        /// codes and grids themselves. Grid 9100120 is left out of that copy and is never deleted
        /// here. filecontrol rows of types 1 to 10 are cleared so files seen by an earlier run are
        /// not reported as already imported. The DO block deletes each listed table's
        /// no_&lt;table&gt; keys in the test range; lienfourmarque is filtered on no_marque
        /// instead.
        /// </summary>
        const string Nettoyage = @"
DELETE FROM grandticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (9100001, 9100002));
DELETE FROM grandtotal WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin IN (9100001, 9100002));
DELETE FROM detvte WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (9100001, 9100002));
DELETE FROM modreg WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (9100001, 9100002));
DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin IN (9100001, 9100002));
DELETE FROM entvte WHERE no_magasin IN (9100001, 9100002);
DELETE FROM entmvt WHERE no_magasin IN (9100001, 9100002); DELETE FROM entcde WHERE no_magasin IN (9100001, 9100002);
DELETE FROM article WHERE no_magasin IN (9100001, 9100002);
DELETE FROM dispotaille WHERE no_critmod IN " + Critmods + @";
DELETE FROM listesequencephoto WHERE no_sequencephoto IN (SELECT no_sequencephoto FROM critmod WHERE no_critmod IN " + Critmods + @");
CREATE TEMP TABLE q1_codes AS SELECT no_code FROM critcode WHERE no_critmod IN " + Critmods + @";
DELETE FROM critcode WHERE no_critmod IN " + Critmods + @"; DELETE FROM code WHERE no_code IN (SELECT no_code FROM q1_codes); DROP TABLE q1_codes;
CREATE TEMP TABLE q1_grilles AS SELECT no_grille_taille FROM modele WHERE code_modele LIKE 'Q1%' AND no_grille_taille <> 9100120;
DELETE FROM critmod WHERE no_critmod IN " + Critmods + @"; DELETE FROM modele WHERE code_modele LIKE 'Q1%';
DELETE FROM libtaille WHERE no_grille_taille IN (SELECT no_grille_taille FROM q1_grilles); DELETE FROM grille_taille WHERE no_grille_taille IN (SELECT no_grille_taille FROM q1_grilles);
DROP TABLE q1_grilles;
DELETE FROM filecontrol WHERE type BETWEEN 1 AND 10;
DO $$ DECLARE t TEXT; BEGIN
  FOREACH t IN ARRAY ARRAY['ref_magasin', 'ref_marque', 'ref_sous_famille', 'ref_collection', 'param_referencier', 'vendeur', 'lienfourmarque', 'marque',
    'fournisseur', 'sous_famille', 'tauxtaxe', 'taxe', 'groupe_taxe', 'collection', 'saison', 'magasin', 'monnaies'] LOOP
    IF t = 'lienfourmarque' THEN DELETE FROM lienfourmarque WHERE no_marque BETWEEN 9100000 AND 9199999;
    ELSE EXECUTE format('DELETE FROM %I WHERE no_%s BETWEEN 9100000 AND 9199999', t, t); END IF;
  END LOOP; END $$;";

        /// <summary>
        /// Seed rows, all keyed in the 9100000 to 9199999 range that Nettoyage removes. The ref_*
        /// rows map the supplier's codes in the files (MAG01, MAG02, MARQ1, MARQ2, RFS-ROBE) to the
        /// local store, brand and sub-family under parameter set 9100201.
        /// </summary>
        const string Donnees = @"
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (9100160, 'euro', 'E');
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_monnaies) VALUES
  (9100001, 911, 'q1 paris', 'paris', 1949696, 9100160), (9100002, 912, 'q1 lyon', 'lyon', 1949696, 9100160);
INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (9100170, 'q1 tva 20');
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, libelle) VALUES (9100171, 9100170, 1949696, 1, 'tva');
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date) VALUES (9100172, 9100171, 0.2, '2014-01-01');
INSERT INTO sous_famille (no_sous_famille, code_rfs, libelle, no_groupe_taxe) VALUES (9100180, 'Q1ROBE', 'q1 robes', 9100170);
INSERT INTO fournisseur (no_fournisseur, nom) VALUES (9100111, 'q1 fournisseur');
INSERT INTO marque (no_marque, libelle) VALUES (9100101, 'q1 marque'), (9100102, 'q1 marque 2');
INSERT INTO lienfourmarque (no_marque, no_fournisseur) VALUES (9100101, 9100111), (9100102, 9100111);
INSERT INTO collection (no_collection, libelle) VALUES (9100150, 'q1 ete');
INSERT INTO saison (no_saison, libelle) VALUES (9100155, 'q1 2024');
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, no_magasin) VALUES (9100190, 91, 'q1 vendeur', 9100001);
INSERT INTO ref_magasin (no_ref_magasin, code_magasin, no_magasin, no_param_referencier) VALUES (9100211, 'MAG01', 9100001, 9100201), (9100212, 'MAG02', 9100002, 9100201);
INSERT INTO ref_marque (no_ref_marque, code_marque, no_marque, no_param_referencier) VALUES (9100213, 'MARQ1', 9100101, 9100201), (9100215, 'MARQ2', 9100102, 9100201);
INSERT INTO ref_sous_famille (no_ref_sous_famille, code_sous_famille, no_sous_famille, no_param_referencier) VALUES (9100214, 'RFS-ROBE', 9100180, 9100201);";

        /// <summary>Le paramétrage du fournisseur : les colonnes de chaque genre de fichier (séparés par « ; »).</summary>
        const string Profil = @"<OptionImp>
  <Importation Type=""Modele"">
    <Champ Nom=""Ean"" Actif=""true"" Colonne=""1"" /><Champ Nom=""Code_modele"" Actif=""true"" Colonne=""2"" /><Champ Nom=""LibModele"" Actif=""true"" Colonne=""3"" />
    <Champ Nom=""Niveau1"" Actif=""true"" Colonne=""4"" /><Champ Nom=""Taille"" Actif=""true"" Colonne=""5"" /><Champ Nom=""Marque"" Actif=""true"" Colonne=""6"" />
    <Champ Nom=""Groupe3"" Actif=""true"" Colonne=""7"" /><Champ Nom=""PA"" Actif=""true"" Colonne=""8"" /><Champ Nom=""PV"" Actif=""true"" Colonne=""9"" />
    <Champ Nom=""Photo"" Actif=""true"" Colonne=""10"" /><Option Nom=""DebutGencod"" Valeur=""200"" />
  </Importation>
  <Importation Type=""ChangementPrix"">
    <Champ Nom=""Ean"" Actif=""true"" Colonne=""1"" /><Champ Nom=""PV"" Actif=""true"" Colonne=""2"" /><Champ Nom=""Magasin"" Actif=""true"" Colonne=""3"" />
  </Importation>
  <Importation Type=""Reception"">
    <Champ Nom=""Ean"" Actif=""true"" Colonne=""1"" /><Champ Nom=""Qte"" Actif=""true"" Colonne=""2"" /><Champ Nom=""PA"" Actif=""true"" Colonne=""3"" />
    <Champ Nom=""PV"" Actif=""true"" Colonne=""4"" /><Champ Nom=""Magasin"" Actif=""true"" Colonne=""5"" /><Champ Nom=""DateLiv"" Actif=""true"" Colonne=""6"" />
    <Champ Nom=""EnteteMvt"" Actif=""true"" Colonne=""7"" />
  </Importation>
  <Importation Type=""RecCde"">
    <Champ Nom=""Ean"" Actif=""true"" Colonne=""1"" /><Champ Nom=""Qte"" Actif=""true"" Colonne=""2"" /><Champ Nom=""Magasin"" Actif=""true"" Colonne=""3"" />
    <Champ Nom=""EnteteCde"" Actif=""true"" Colonne=""4"" /><Champ Nom=""DateLiv"" Actif=""true"" Colonne=""5"" />
  </Importation>
  <Importation Type=""Commande"">
    <Champ Nom=""Ean"" Actif=""true"" Colonne=""1"" /><Champ Nom=""Qte"" Actif=""true"" Colonne=""2"" /><Champ Nom=""PA"" Actif=""true"" Colonne=""3"" />
    <Champ Nom=""PV"" Actif=""true"" Colonne=""4"" /><Champ Nom=""Magasin"" Actif=""true"" Colonne=""5"" /><Champ Nom=""EnteteCde"" Actif=""true"" Colonne=""6"" />
    <Champ Nom=""DateLivPre"" Actif=""true"" Colonne=""7"" /><Champ Nom=""AnnuleEntCde"" Actif=""true"" Colonne=""8"" />
    <Option Nom=""ModifCde"" Valeur=""True"" /><Option Nom=""AnnuleEntCde"" Valeur=""a"" />
  </Importation>
  <Importation Type=""Vente"">
    <Champ Nom=""EntVte"" Actif=""true"" Colonne=""1"" /><Champ Nom=""DebVte"" Actif=""true"" Colonne=""1"" /><Champ Nom=""DetVte"" Actif=""true"" Colonne=""1"" />
    <Champ Nom=""RegVte"" Actif=""true"" Colonne=""1"" /><Champ Nom=""Magasin"" Actif=""true"" Colonne=""2"" /><Champ Nom=""DateVte"" Actif=""true"" Colonne=""3"" />
    <Champ Nom=""Caisse"" Actif=""true"" Colonne=""4"" /><Champ Nom=""Code_debit"" Actif=""true"" Colonne=""2"" /><Champ Nom=""LibelleVente"" Actif=""true"" Colonne=""3"" />
    <Champ Nom=""Ean"" Actif=""true"" Colonne=""2"" /><Champ Nom=""Qte"" Actif=""true"" Colonne=""3"" /><Champ Nom=""PVU"" Actif=""true"" Colonne=""4"" />
    <Champ Nom=""PVT"" Actif=""true"" Colonne=""5"" /><Champ Nom=""Rg"" Actif=""true"" Colonne=""2"" /><Champ Nom=""MontantRg"" Actif=""true"" Colonne=""3"" />
  </Importation>
</OptionImp>";

        /// <summary>
        /// Shared database fixture; xUnit's Collection("db") keeps tests that use it from running
        /// in parallel.
        /// </summary>
        readonly DbFixture _Db;
        /// <summary>
        /// Server started for this test instance; it supplies the user parameters and the context
        /// in which the tasks run.
        /// </summary>
        readonly ReplicationDaemon _Daemon;
        /// <summary>
        /// A fresh folder name per instance, so parallel or leftover runs never share input files.
        /// </summary>
        readonly string _Dossier = Path.Combine(Path.GetTempPath(), "q1-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The current user's parameters before the test, put back in Dispose because the
        /// constructor replaces this global setting.
        /// </summary>
        readonly Parametre.ParamsUtilisateur _ParamsAvant;

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup and Dispose run around every
        /// test.
        /// </summary>
        public ReferencierTests(DbFixture db)
        {
            _Db = db;
            // Cleaning before inserting removes rows left by a run that stopped before its
            // Dispose.
            _Db.Sql(Nettoyage + Donnees);
            // The profile XML is embedded in a SQL literal, so its apostrophes are doubled.
            _Db.Sql("INSERT INTO param_referencier (no_param_referencier, libelle, no_fournisseur, donneexml) VALUES (9100201, 'q1', 9100111, '" + Profil.Replace("'", "''") + "')");
            _Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
            _ParamsAvant = Parametre.CurrentUser.Params;
            // Tasks read the current user's parameters, so they are taken from the server's
            // environment for the test's duration.
            Parametre.CurrentUser.Params = new Parametre.ParamsUtilisateur(_Daemon.CreateEnvironment().UserParams, null);
            Directory.CreateDirectory(_Dossier);
        }

        public void Dispose()
        {
            // Restored first, so the global setting comes back even if the SQL cleanup below
            // throws.
            Parametre.CurrentUser.Params = _ParamsAvant;
            _Db.Sql(Nettoyage);
            Directory.Delete(_Dossier, true);
        }

        /// <summary>Un dossier de fichiers à importer (créé sous le dossier du test), avec ses fichiers (nom → lignes).</summary>
        string Fichiers(string nom, params string[] nomsEtLignes)
        {
            // Arguments come in pairs, file name then its lines; an odd last element is ignored by
            // the loop bound i + 1 < Length.
            string dossier = Path.Combine(_Dossier, nom);
            Directory.CreateDirectory(dossier);
            // "|" in the text stands for a line break and a final newline is added, so "a|b" is
            // written as "a\nb\n".
            for (int i = 0; i + 1 < nomsEtLignes.Length; i += 2)
                File.WriteAllText(Path.Combine(dossier, nomsEtLignes[i]), nomsEtLignes[i + 1].Replace("|", "\n") + "\n");
            return dossier;
        }

        /// <summary>Une importation des arguments de la tâche « Importations » (genre, dossier, valeurs par défaut de l'essai).</summary>
        static string Importation(string type, string dossier, string autres = "")
        {
            // An empty Host makes Path a local folder here; the FTP test instead fills Host, Port
            // and credentials and gives a path relative to the server. The collection, brand,
            // season, both stores, sub-family and salesperson are the defaults the task applies to
            // each file; autres appends extra elements inside the Importation element.
            return "<Importation><Type>" + type + "</Type><No_Param_Referencier>9100201</No_Param_Referencier><URL><Host></Host><Path>" + dossier + "</Path></URL>"
                + "<No_Collection>9100150</No_Collection><No_Marque>9100101</No_Marque><No_Saison>9100155</No_Saison>"
                + "<Magasins><string>9100001</string><string>9100002</string></Magasins><No_Sous_Famille>9100180</No_Sous_Famille><No_Vendeur>9100190</No_Vendeur>"
                + autres + "</Importation>";
        }

        /// <summary>
        /// Wraps one or more Importation fragments so several imports run in a single task
        /// execution.
        /// </summary>
        static string Importations_(params string[] importations)
        {
            return "<CronArgsImportation><Importations>" + string.Concat(importations) + "</Importations></CronArgsImportation>";
        }

        /// <summary>L'entrée est refusée faute de l'option TREFERENCIER ; derrière cette vérification, sa tâche est exécutée.</summary>
        CronTache.CronTacheRunOutArgs DerriereLaLicence(string entree, string xml, out string journal)
        {
            // The whole licence check and task run are delegated to the fixture with this module's
            // name; journal receives the task's log.
            return _Db.DerriereLaLicence(_Daemon, "ralrifen-Referencier", entree, xml, out journal);
        }

        /// <summary>Le catalogue : une robe en 38 et 40 (photo sur un serveur HTTP) et une jupe en S et M aux codes barres calculés.</summary>
        void Catalogue(string urlPhoto)
        {
            // Robe lines use "." as decimal separator and jupe lines ",", so both forms must
            // parse. The _auto_ codes get computed EAN-13 codes from DebutGencod 200: 200000000001
            // has weighted sum 2 + 1×3 = 5, check digit 10 − 5 = 5, giving 2000000000015; _auto_2
            // gives 2 + 2×3 = 8, check 2, so 2000000000022. Only the first robe line carries a
            // photo URL.
            string dossier = Fichiers("catalogue", "catalogue.csv",
                "3091000000018;Q1ROBE;Robe lin;BLEU;38;MARQ1;RFS-ROBE;12.50;39.90;" + urlPhoto + "|3091000000025;Q1ROBE;Robe lin;BLEU;40;MARQ1;RFS-ROBE;12.50;39.90;" +
                "|_auto_1;Q1JUPE;Jupe coton;NOIR;S;MARQ2;RFS-ROBE;8,00;25,00;|_auto_2;Q1JUPE;Jupe coton;NOIR;M;MARQ2;RFS-ROBE;8,00;25,00;");
            string journal;
            CronTache.CronTacheRunOutArgs r = DerriereLaLicence(Importations, Importations_(Importation("Modele", dossier)), out journal);
            // The log is the failure message, so a broken import shows its reasons.
            Assert.False(r.IsError, journal);
        }

        [Fact]
        public void LesImportationsDeChaqueGenreEcriventCatalogueDocumentsEtVentes()
        {
            // The photo server lives only through the catalogue import, so the picture must be
            // fetched during that run.
            using (ServeurPhotos http = new ServeurPhotos(1600, 1200))
            {
                Catalogue(http.Url + "Q1ROBE-01.jpg");
            }
            // catalogue : modèles et déclinaisons dans leur sous-famille (taxe 20 %), codes et articles dans les deux magasins, grilles créées
            Assert.Equal(new[] { "Q1JUPE Jupe coton NOIR 9100102 9100180 9100170", "Q1ROBE Robe lin BLEU 9100101 9100180 9100170" },
                _Db.Lignes("SELECT m.code_modele, m.libelle, n.libelle, m.no_marque, m.no_sous_famille, m.no_groupe_taxe FROM modele m JOIN critmod c USING (no_modele) JOIN niveau1 n USING (no_niveau1) WHERE m.code_modele LIKE 'Q1%' ORDER BY 1"));
            // The jupe sizes come out lower-case (s, m) in libtaille, and the ordering puts the
            // computed 200… codes first.
            Assert.Equal(new[] { "2000000000015 s", "2000000000022 m", "3091000000018 38", "3091000000025 40" },
                _Db.Lignes("SELECT c.code, t.libelle FROM code c JOIN critcode cc USING (no_code) JOIN libtaille t USING (no_libtaille) WHERE cc.no_critmod IN " + Critmods + " ORDER BY 1").ToArray());
            // Four codes times two stores gives eight articles: one per size per store.
            Assert.Equal(8L, _Db.Scalar("SELECT count(*) FROM article WHERE no_magasin IN (9100001, 9100002)"));
            // DISTINCT yields one row, so both stores got the same purchase and sale prices;
            // numeric columns come back with four decimals (12.50 becomes 12.5000).
            Assert.Equal(new[] { "12.5000 39.9000" }, _Db.Lignes("SELECT DISTINCT pa, pva FROM article a JOIN critcode cc USING (no_critmod, no_libtaille) JOIN code c USING (no_code) WHERE c.code = '3091000000018'"));
            // la photo, retaillée à la taille des photos importées (1024), est la première de la séquence de la robe
            string[] photo = _Db.Lignes("SELECT p.size, length(p.data), l.index FROM critmod c JOIN listesequencephoto l USING (no_sequencephoto) JOIN photo p USING (no_photo) WHERE c.no_critmod IN " + Critmods)[0].Split(' ');
            // Photo data is stored as base64 text; it is decoded and loaded to read the stored
            // width, 1024 from a 1600-wide source.
            using (Image img = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)_Db.Scalar("SELECT p.data FROM critmod c JOIN listesequencephoto l USING (no_sequencephoto) JOIN photo p USING (no_photo) WHERE c.no_critmod IN " + Critmods)))))
                Assert.Equal(1024, img.Width);
            Assert.Equal("0", photo[2]);

            // Files for every other import kind, with barcodes from the catalogue and store codes
            // MAG01 and MAG02; dates are dd/MM/yyyy.
            string prix = Fichiers("prix", "prix.csv", "3091000000018;44.90;MAG01|3091000000025;44.90;MAG01");
            string rec = Fichiers("rec", "bl123.csv", "3091000000018;3;12.50;39.90;MAG01;05/01/2024;BL123|2000000000015;4;8;25;MAG02;05/01/2024;BL123");
            // Order CDE1 has both robes at Paris, CDE2 the jupe S at Lyon; the next two files
            // change CDE1's robe 38 to 8 and cancel CDE2 with the "a" marker configured by
            // AnnuleEntCde.
            string cde = Fichiers("cde", "cde1.csv", "3091000000018;5;12.50;39.90;MAG01;CDE1;15/02/2024;|3091000000025;5;12.50;39.90;MAG01;CDE1;15/02/2024;|2000000000015;6;8;25;MAG02;CDE2;15/02/2024;");
            string modif = Fichiers("modif", "cde1-modif.csv", "3091000000018;8;12.50;39.90;MAG01;CDE1;15/02/2024;");
            string annul = Fichiers("annul", "cde2-annul.csv", "2000000000015;0;8;25;MAG02;CDE2;15/02/2024;a");
            string reccde = Fichiers("reccde", "livraison.csv", "3091000000018;3;MAG01;CDE1;20/02/2024|3091000000025;1;MAG01;CDE1;20/02/2024");
            // Sales use record types e (store, date, till), d (ticket), l (line) and r (payment).
            // Ticket 1 totals 79.80 + 39.90 = 119.70, paid 100.00 + 19.70; ticket 2 is 25.00 paid
            // by card.
            string ventes = Fichiers("ventes", "ventes.csv", "e;MAG01;" + Hier("dd/MM/yyyy") + ";1|d;1;Vente importee 1|l;3091000000018;2;39.90;79.80|l;3091000000025;1;39.90;39.90|r;es;100.00|r;cb;19.70"
                + "|d;2;Vente importee 2|l;2000000000022;1;25.00;25.00|r;cb;25.00");
            string journal;
            // The orders are listed before their modification, cancellation and delivery, and the
            // receipts before the sales that lower stock, which the later assertions rely on.
            CronTache.CronTacheRunOutArgs r = DerriereLaLicence(Importations, Importations_(Importation("ChangementPrix", prix), Importation("Reception", rec),
                Importation("Commande", cde), Importation("Commande", modif), Importation("Commande", annul), Importation("RecCde", reccde), Importation("Vente", ventes)), out journal);
            Assert.False(r.IsError, journal);
            // Seven Importation entries, each with one file, so seven files imported and none
            // rejected.
            Assert.Contains("7 fichier(s) importé(s), 0 rejeté(s)", r.Message);

            // changement de prix : un bon en brouillon (flag 0x100) avec le nouveau prix, sans toucher au stock
            Assert.Equal(new[] { "9100001 256 0 44.9000", "9100001 256 0 44.9000" },
                _Db.Lignes("SELECT e.no_magasin, e.flag_type, e.maj, d.pv FROM entmvt e JOIN ligmvt USING (no_entmvt) JOIN detmvt d USING (no_ligmvt) WHERE e.no_magasin IN (9100001, 9100002) AND e.flag_type = 256"));
            // réceptions : un bon par magasin (même entmulti), validé, étiqueté ; le stock suit
            Assert.Equal(new[] { "9100001 1 2 bl123 3", "9100002 1 2 bl123 4" },
                _Db.Lignes("SELECT e.no_magasin, e.flag_type, e.maj, e.tag, d.qt_liv FROM entmvt e JOIN ligmvt USING (no_entmvt) JOIN detmvt d USING (no_ligmvt) WHERE e.no_magasin IN (9100001, 9100002) AND e.flag_type = 1 ORDER BY 1"));
            // The Paris and Lyon receipts from one file share a single entmulti.
            Assert.Equal(1L, _Db.Scalar("SELECT count(DISTINCT entmulti) FROM entmvt WHERE no_magasin IN (9100001, 9100002) AND flag_type = 1"));
            // commandes : créées, la ligne de la robe 38 portée à 8, la commande de Lyon annulée ; réception sur commande : livré 3 et 1
            Assert.Equal(new[] { "cde1 2 True 3091000000018 8 3 0", "cde1 2 True 3091000000025 5 1 0", "cde2 2 True 2000000000015 6 0 6" },
                _Db.Lignes("SELECT e.tag, e.maj, e.action, c.code, d.qt_cde, d.qt_liv, d.qt_ann FROM entcde e JOIN ligcde USING (no_entcde) JOIN detcde d USING (no_ligcde) JOIN article a USING (no_article) " +
                       "JOIN critcode cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille) JOIN code c USING (no_code) WHERE e.no_magasin IN (9100001, 9100002) ORDER BY 1, 4"));
            // Robe 38: received 3 plus 3 against order, minus 2 sold gives stock 4, and 8 ordered
            // minus 3 delivered leaves 5. Robe 40: 1 delivered minus 1 sold gives 0, and 5 minus 1
            // leaves 4 on order.
            Assert.Equal(new[] { "3091000000018 4 5", "3091000000025 0 4" },
                _Db.Lignes("SELECT c.code, a.stock, a.cde FROM article a JOIN critcode cc USING (no_critmod, no_libtaille) JOIN code c USING (no_code) WHERE a.no_magasin = 9100001 AND c.code LIKE '309%' ORDER BY 1"));
            // ventes : la journée, deux tickets signés NF525 (chaînés : chacun porte la signature précédente), leurs lignes et règlements
            Assert.Equal(new[] { Hier("yyyy-MM-dd") + "-911-1-16384 Vente importee 1 119.7000 True 3 2", Hier("yyyy-MM-dd") + "-911-1-32768 Vente importee 2 25.0000 True 1 1" },
                _Db.Lignes("SELECT l.tag, l.libelle, l.pvtttc, split_part(l.signature, chr(9), 3) <> '', (SELECT sum(qt_vte) FROM detvte d WHERE d.no_ligvte = l.no_ligvte), " +
                       "(SELECT count(*) FROM modreg m WHERE m.no_ligvte = l.no_ligvte) FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 9100001 ORDER BY l.n_debit"));
        }

        [Fact]
        public void UnFichierAvecUneLigneFausseEstRejeteEtUnFichierDejaImporteEstReconnu()
        {
            // No photo URL, so the catalogue import needs no HTTP server.
            Catalogue("");
            string rec = Fichiers("rec", "bl1.csv", "3091000000018;1;12.50;39.90;MAG01;06/01/2024;BL1", "bl2.csv", "3091000000025;2;12.50;39.90;MAG01;06/01/2024;BL2|9999999999994;1;12.50;39.90;MAG01;06/01/2024;BL2");
            string journal;
            CronTache.CronTacheRunOutArgs r = DerriereLaLicence(Importations, Importations_(Importation("Reception", rec)), out journal);
            // One rejected file is enough to mark the run as an error even though another file was
            // imported.
            Assert.True(r.IsError);
            Assert.Contains("1 fichier(s) importé(s), 1 rejeté(s), 0 déjà importé(s)", r.Message);
            Assert.Contains("Ligne 2 : Le code ou le modèle (9999999999994) n'existe pas dans la base", journal);
            Assert.Contains("Le fichier bl2.csv est rejeté : 1 erreur(s)", journal);
            // rien du fichier rejeté n'est écrit, pas même sa première ligne
            Assert.Equal(new[] { "bl1 1" }, _Db.Lignes("SELECT e.tag, d.qt_liv FROM entmvt e JOIN ligmvt USING (no_entmvt) JOIN detmvt d USING (no_ligmvt) WHERE e.no_magasin = 9100001"));

            // Same folder again: bl1 is recognised through filecontrol and skipped, bl2 fails
            // again since nothing of it was recorded.
            r = DerriereLaLicence(Importations, Importations_(Importation("Reception", rec)), out journal);
            Assert.Contains("0 fichier(s) importé(s), 1 rejeté(s), 1 déjà importé(s)", r.Message);
            Assert.Contains("Le fichier bl1.csv a déjà été importé, il est ignoré", journal);
            // Still one receipt header at Paris, so the skipped file wrote nothing twice.
            Assert.Equal(1L, _Db.Scalar("SELECT count(*) FROM entmvt WHERE no_magasin = 9100001"));

            // des ventes d'un magasin inconnu : le fichier est ignoré, avec la raison
            string ventes = Fichiers("ventes", "ventes.csv", "e;MAG99;" + Hier("dd/MM/yyyy") + ";1|d;1;v1|l;3091000000018;1;39.90;39.90|r;es;39.90");
            DerriereLaLicence(Importations, Importations_(Importation("Vente", ventes)), out journal);
            Assert.Contains("Le code magasin (MAG99) n'est pas défini, le fichier est ignoré", journal);
        }

        [Fact]
        public void LesFichiersSontPrisSurLeServeurFTPEtLesArchivesDecompressees()
        {
            Catalogue("");
            // A stub FTP server run by a shell script; the test reads back its root folder and
            // port through Dossier and Port.
            using (Remplacant ftp = new Remplacant("/bin/sh", "stubs/ServeurFTP/ServeurFTP.sh", "{0} {1} q1 secret"))
            {
                string depot = Path.Combine(ftp.Dossier, "depot");
                Directory.CreateDirectory(depot);
                // The receipt is delivered only inside a zip, so the import must unpack it before
                // parsing bl5.csv.
                using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(depot, "bl5.zip"))))
                {
                    zip.PutNextEntry(new ZipEntry("bl5.csv"));
                    byte[] lignes = Encoding.UTF8.GetBytes("3091000000018;5;12.50;39.90;MAG01;07/01/2024;BL5\n");
                    zip.Write(lignes, 0, lignes.Length);
                }
                string journal;
                // Only the URL changes from the local case: Host, Port and credentials are filled
                // in and Path names the folder on the server.
                CronTache.CronTacheRunOutArgs r = DerriereLaLicence(Importations, Importations_(Importation("Reception", "depot").Replace("<Host></Host>",
                    "<Host>127.0.0.1</Host><Port>" + ftp.Port + "</Port><User>q1</User><Password>secret</Password>")), out journal);
                Assert.False(r.IsError, journal);
                Assert.Equal(new[] { "bl5 5" }, _Db.Lignes("SELECT e.tag, d.qt_liv FROM entmvt e JOIN ligmvt USING (no_entmvt) JOIN detmvt d USING (no_ligmvt) WHERE e.no_magasin = 9100001"));
                Assert.True(File.Exists(Path.Combine(depot, "bl5.zip")));    // le fichier reste sur le serveur : filecontrol le reconnaîtra
            }
        }

        /// <summary>Les ventes d'hier, importées : robe 38 × 2, robe 40 et jupe S à Paris, jupe M à Lyon.</summary>
        void Ventes()
        {
            // Paris sells robe 38 × 2 (79.80), robe 40 (39.90) and jupe S (25.00), totalling
            // 144.70 paid in cash; Lyon sells one jupe M for 25.00.
            Catalogue("");
            string ventes = Fichiers("ventes", "ventes.csv", "e;MAG01;" + Hier("dd/MM/yyyy") + ";1|d;1;v1|l;3091000000018;2;39.90;79.80|l;3091000000025;1;39.90;39.90|l;2000000000015;1;25.00;25.00|r;es;144.70"
                + "|e;MAG02;" + Hier("dd/MM/yyyy") + ";1|d;1;v2|l;2000000000022;1;25.00;25.00|r;cb;25.00");
            string journal;
            Assert.False(DerriereLaLicence(Importations, Importations_(Importation("Vente", ventes)), out journal).IsError, journal);
        }

        /// <summary>
        /// Invariant culture keeps the separators and digits independent of the machine's locale.
        /// </summary>
        static string Hier(string format) { return DateTime.Today.AddDays(-1).ToString(format, System.Globalization.CultureInfo.InvariantCulture); }

        static List<string> Segments(string fichier)
        {
            // EDIFACT segments end with an apostrophe, here followed by CRLF; splitting on that
            // pair yields one string per segment without terminators.
            return File.ReadAllText(fichier).Split(new[] { "'\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Format slots: {0} takes extra options, {1} the XJouDebut value and {2} the output
        /// folder. Store 912 has no CodeVte_FG or Code_X47, unlike 911.
        /// </summary>
        const string ArgsEDI = @"<CronArgsExportEDI><IdentificationDeLEmetteur>3012345000003</IdentificationDeLEmetteur><IdentificationDuDestinataire>3098765000009</IdentificationDuDestinataire>
  <XJouDebut>{1}</XJouDebut><No_Fournisseur>9100111</No_Fournisseur>{0}
  <Magasins><MagasinEDI><No_Magasin>9100001</No_Magasin><IdentificationDuMagasin>3012345000911</IdentificationDuMagasin><CodeVte_FG>FG911</CodeVte_FG><Code_X47>X911</Code_X47></MagasinEDI>
    <MagasinEDI><No_Magasin>9100002</No_Magasin><IdentificationDuMagasin>3012345000912</IdentificationDuMagasin></MagasinEDI></Magasins>
  <Marques><MarqueEDI><No_Marque>9100101</No_Marque><IdentificationDuFournisseur>3098765000016</IdentificationDuFournisseur></MarqueEDI>
    <MarqueEDI><No_Marque>9100102</No_Marque><IdentificationDuFournisseur>3098765000023</IdentificationDuFournisseur></MarqueEDI></Marques>
  <URL><Host></Host><Path>{2}</Path></URL></CronArgsExportEDI>";

        [Fact]
        public void LExportationEDIEnvoieLeSLSRPTDesVentesDeLaPeriodeParMarque()
        {
            Ventes();
            string sortie = Path.Combine(_Dossier, "edi");
            string journal;
            // No extra options, 2 as XJouDebut, output written to the edi folder under the test
            // folder.
            CronTache.CronTacheRunOutArgs r = DerriereLaLicence(ExportationEDI, string.Format(ArgsEDI, "", 2, sortie), out journal);
            Assert.False(r.IsError, journal);
            List<string> s = Segments(Directory.GetFiles(sortie, "SLSRPT_*.edi").Single());
            // UNA declares the service characters: component separator ":", element "+", decimal
            // ".", release "?" and a space.
            Assert.Equal("UNA:+.? ", s[0]);
            Assert.StartsWith("UNB+UNOC:3+3012345000003:14+3098765000009:14+", s[1]);
            Assert.StartsWith("UNG+SLSRPT+3012345000003:14+3098765000009:14+", s[2]);
            Assert.EndsWith("+UN+D:96A:EAN004", s[2]);
            // un message par marque, chacun avec son lieu et sa date (le magasin, la date de vente) avant ses lignes
            List<int> messages = Enumerable.Range(0, s.Count).Where(i => s[i].StartsWith("UNH+")).ToList();
            Assert.True(messages.Count == 2, string.Join("\n", s));
            // The first message's leading segments in order, up to the first product line for robe
            // 38 at store 911 dated yesterday.
            string[] debut = { "BGM+73E::9+", "DTM+137:", "DTM+90:", "DTM+91:", "NAD+SU+", "NAD+SE+", "NAD+BY+3012345000003::9", "CUX+2:EUR:10", "LOC+162+3012345000911::9",
                "DTM+356:" + Hier("yyyyMMdd") + ":102", "LIN+1++3091000000018:EN" };
            // messages[0] is the UNH, so the expected segments sit at offsets 1 to 11 after it.
            for (int i = 0; i < debut.Length; i++) Assert.StartsWith(debut[i], s[messages[0] + 1 + i]);
            Assert.Contains("NAD+SU+3098765000016::9", s);
            // Offset 12 is the first segment after the LIN. 39.90 with 20 % tax gives 39.90 / 1.2
            // = 33.25 before tax; quantity 2 matches the two robes sold, and the X47 party uses
            // the store's Code_X47 X911.
            Assert.Equal(new[] { "RFF+PQ:FG911", "PRI+AAA:33.25:RTP", "PRI+NTP:39.9:RTP", "PRI+AAB:39.9:RTP", "PRI+GRP:33.25:RTP", "QTY+153:2:PCE", "NAD+X47+X911::ZZZ" },
                s.Skip(messages[0] + 12).Take(7).ToArray());
            // le message de la marque de la jupe commence par son lieu, bien que le magasin et la date soient ceux de la ligne précédente
            int jupe = s.IndexOf("NAD+SU+3098765000023::9");
            Assert.True(jupe > messages[1]);
            // Even when continuing at the same store and date, the new message repeats LOC and DTM
            // before its line; 25.00 / 1.2 = 20.8333 before tax.
            Assert.Equal(new[] { "LOC+162+3012345000911::9", "DTM+356:" + Hier("yyyyMMdd") + ":102", "LIN+3++2000000000015:EN", "RFF+PQ:FG911", "PRI+AAA:20.8333:RTP" }, s.Skip(jupe + 4).Take(5).ToArray());
            // The Lyon line is preceded two segments earlier by the 912 location.
            Assert.Equal("LOC+162+3012345000912::9", s[s.IndexOf("LIN+4++2000000000022:EN") - 2]);
            // les nombres de segments (UNT), de messages (UNE) et de groupes (UNZ)
            int unt = s.FindIndex(x => x.StartsWith("UNT+"));
            // UNT's count covers the segments from UNH to UNT inclusive.
            Assert.Equal((unt - messages[0] + 1).ToString(), s[unt].Split('+')[1]);
            // Two messages in the group, one per brand.
            Assert.Equal("UNE+2", s[s.Count - 2].Substring(0, 5));
            Assert.Equal("UNZ+1", s[s.Count - 1].Substring(0, 5));
        }

        [Fact]
        public void LaVarianteDalsaDexDonneUnLieuParLigneEtLeNumeroDeTicket()
        {
            Ventes();
            string sortie = Path.Combine(_Dossier, "edi-dd");
            string journal;
            // DalsaDex changes the export's layout; the other arguments are as in the standard
            // test.
            CronTache.CronTacheRunOutArgs r = DerriereLaLicence(ExportationEDI, string.Format(ArgsEDI, "<DalsaDex>true</DalsaDex>", 2, sortie), out journal);
            Assert.False(r.IsError, journal);
            List<string> s = Segments(Directory.GetFiles(sortie, "SLSRPT_*.edi").Single());
            Assert.Contains(s, x => x.StartsWith("BGM+73E::9+") && x.EndsWith("+9"));
            Assert.Contains("CTA+PD+00606", s);
            // Four sold lines (three at Paris, one at Lyon), each now with its own location.
            Assert.Equal(4, s.Count(x => x == "LOC+162+3012345000911::9" || x == "LOC+162+3012345000912::9"));
            // The Paris ticket's no_ligvte is expected as the PQ reference, in place of the store
            // code FG911 of the standard variant.
            string ticket = Convert.ToString(_Db.Scalar("SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 9100001"));
            Assert.Contains("RFF+PQ:" + ticket, s);
            // 39.9 matches the robe 40 line's amount; the PRI+GRP price segment is absent in this
            // variant.
            Assert.Contains("MOA+203:39.9", s);
            Assert.DoesNotContain(s, x => x.StartsWith("PRI+GRP"));
            Assert.Contains("NAD+X47+1236::ZZZ", s);
        }

        [Fact]
        public void LeRetaillageReduitLesPhotosTropGrandes()
        {
            using (ServeurPhotos http = new ServeurPhotos(1600, 1200))
                Catalogue(http.Url + "Q1ROBE-01.jpg");
            string journal;
            // Photos wider than 500 are to be reduced; the imported photo is 1024 wide, so exactly
            // one is processed.
            CronTache.CronTacheRunOutArgs r = DerriereLaLicence(Retaillage, "<CronArgsPhotoReTaille><TailleMax>500</TailleMax></CronArgsPhotoReTaille>", out journal);
            Assert.False(r.IsError, journal);
            Assert.True(journal.Contains("Nombre de photos traitées : 1"), journal);
            using (Image img = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)_Db.Scalar("SELECT p.data FROM critmod c JOIN listesequencephoto l USING (no_sequencephoto) JOIN photo p USING (no_photo) WHERE c.no_critmod IN " + Critmods)))))
                Assert.Equal(500, img.Width);
            // A second run finds nothing above 500 and processes none.
            DerriereLaLicence(Retaillage, "<CronArgsPhotoReTaille><TailleMax>500</TailleMax></CronArgsPhotoReTaille>", out journal);
            Assert.Contains("Nombre de photos traitées : 0", journal);
        }

        [Fact]
        public void LesPhotosDUnDossierVontAuxDeclinaisonsDeLeurCodeBarresOuDeLeurModele()
        {
            Catalogue("");
            string dossier = Path.Combine(_Dossier, "photos");
            Directory.CreateDirectory(dossier);
            // Files named by barcode attach to that barcode's model, files named by model code
            // with a suffix attach to the model; the suffix sets the order, so Q1JUPE-1 (400 wide)
            // must land at index 0 before Q1JUPE-2.
            EcrireImage(Path.Combine(dossier, "3091000000018.jpg"), 300, 200, ImageFormat.Jpeg);
            EcrireImage(Path.Combine(dossier, "Q1JUPE-2.jpg"), 300, 200, ImageFormat.Png);
            EcrireImage(Path.Combine(dossier, "Q1JUPE-1.jpg"), 400, 200, ImageFormat.Png);
            // INCONNU matches neither a barcode nor a model code, which makes the run an error
            // while the other three are still imported.
            EcrireImage(Path.Combine(dossier, "INCONNU.jpg"), 100, 100, ImageFormat.Png);
            string xml = "<CronArgsPhotoParDossier><URL><Host></Host><Path>" + dossier + "</Path></URL></CronArgsPhotoParDossier>";
            string journal;
            CronTache.CronTacheRunOutArgs r = DerriereLaLicence(Photos, xml, out journal);
            Assert.True(r.IsError);     // une photo ne va à aucun modèle
            Assert.Contains("Aucun modèle ni code barres pour la photo INCONNU.jpg", journal);
            Assert.Equal("Nombre de photos importées : 3", r.Message);
            Assert.Equal(new[] { "Q1JUPE 0", "Q1JUPE 1", "Q1ROBE 0" },
                _Db.Lignes("SELECT m.code_modele, l.index FROM modele m JOIN critmod c USING (no_modele) JOIN listesequencephoto l USING (no_sequencephoto) WHERE m.code_modele LIKE 'Q1%' ORDER BY 1, 2"));
            // Width 400 identifies Q1JUPE-1 as the first photo of the jupe.
            using (Image img = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)_Db.Scalar("SELECT p.data FROM critmod c JOIN modele m USING (no_modele) JOIN listesequencephoto l USING (no_sequencephoto) JOIN photo p USING (no_photo) WHERE m.code_modele = 'Q1JUPE' AND l.index = 0")))))
                Assert.Equal(400, img.Width);
            // les mêmes photos ne sont pas réécrites
            r = DerriereLaLicence(Photos, xml, out journal);
            Assert.Equal("Nombre de photos importées : 0", r.Message);
        }

        /// <summary>
        /// The red component comes from the width, so images of different sizes also differ in
        /// content: 300 gives 44, 400 gives 144, 100 gives 100.
        /// </summary>
        static void EcrireImage(string fichier, int largeur, int hauteur, ImageFormat format)
        {
            using (Bitmap b = new Bitmap(largeur, hauteur))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.FromArgb(largeur % 256, 80, 160));
                b.Save(fichier, format);
            }
        }

        /// <summary>Un hôte de photos (HTTP) sur un port libre de 127.0.0.1 : toute demande reçoit une image PNG de la taille donnée.</summary>
        sealed class ServeurPhotos : IDisposable
        {
            readonly HttpListener _Listener = new HttpListener();
            readonly byte[] _Image;
            public readonly string Url;

            public ServeurPhotos(int largeur, int hauteur)
            {
                using (Bitmap b = new Bitmap(largeur, hauteur))
                using (MemoryStream ms = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.DarkRed);
                    b.Save(ms, ImageFormat.Png);
                    _Image = ms.ToArray();
                }
                // The port comes from Remplacant.PortLibre; a trailing slash is needed for an
                // HttpListener prefix.
                Url = "http://127.0.0.1:" + Remplacant.PortLibre() + "/";
                _Listener.Prefixes.Add(Url);
                _Listener.Start();
                // Background thread, so it never keeps the test process alive; once Dispose stops
                // the listener, GetContext throws and the catch ends the loop.
                new Thread(() =>
                {
                    while (_Listener.IsListening)
                    {
                        try
                        {
                            HttpListenerContext c = _Listener.GetContext();
                            c.Response.ContentType = "image/png";
                            // The length is set before writing so the response is sent with a
                            // Content-Length header.
                            c.Response.ContentLength64 = _Image.Length;
                            c.Response.OutputStream.Write(_Image, 0, _Image.Length);
                            c.Response.Close();
                        }
                        catch (Exception) { return; }
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                // Stop makes the pending GetContext fail, which ends the serving thread, and Close
                // releases the listener.
                _Listener.Stop();
                _Listener.Close();
            }
        }
    }
}
