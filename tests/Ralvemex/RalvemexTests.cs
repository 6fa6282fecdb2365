/*
 * Tests the Ralvemex SED exchanges against a shared database fixture: the export task that writes
 * fixed-width DA, DR and DO files and mails them, and the update task that reads DX shipment files
 * from an FTP stub. Each test instance wipes the 8300000–8399999 range and reinserts the fixture
 * rows in its constructor, starts a replication daemon, and wipes the rows again in Dispose. Each
 * test first creates and validates a warehouse-to-Brussels transfer through Transfert, then runs a
 * task through DerriereLaLicence with XML arguments. The external mail and FTP servers are stub
 * processes started through Remplacant. The checks cover the written files, the tags stamped on
 * documents, the params_base counters and the task journal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using logger;
using norteRo.Metier.Mouvement;
using PlugIns;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Ralrifen.Tests.Ralvemex
{
    /// <summary>
    /// Les échanges « SED » avec l'entrepôt Ralvemex (partie 003, evleNex) : l'exportation des articles (DA), commandes fournisseurs
    /// (DR), transferts et commandes internet (DO), et la mise à jour des transferts par les fichiers d'expédition DX. Le module demande
    /// la licence spécifique « Ralvemex », qu'aucun serveur de licences n'accorde ici : les entrées sont refusées, et les tâches sont
    /// ensuite lancées derrière cette vérification, avec les remplaçants du serveur FTP et du serveur de courrier.
    /// Un entrepôt (831, Lille) et une boutique à Bruxelles (832) ; une robe ROBE01 bleue en 38 (deux EAN exportables et un EAN d'un
    /// autre préfixe) et 40. Données : numéros 8300000 à 8399999.
    /// </summary>
    [Collection("db")]
    public class RalvemexTests : IDisposable
    {
        /// <summary>
        /// The two cron entry names that DerriereLaLicence runs; they also appear in the journal
        /// lines the tests read.
        /// </summary>
        const string Exportation = "PL-P8-02122-0232 exportation SED", MiseAJour = "PL-P8-02122-0232 mise à jour de transfert";

        /// <summary>
        /// Deletes child rows before their parents: movement details, lines, links and headers of
        /// the two test shops come before mvtmagasin, and order details before lines and headers.
        /// It also clears the ralvemexcpt counters, so the export files restart at 000001, and
        /// every filecontrol row of type 0, which the DX test counts. The DO block relies on each
        /// listed table having a key named no_ plus the table name, and deletes in list order, so
        /// article goes before critmod and modele.
        /// </summary>
        const string Nettoyage = @"
DELETE FROM mvtdet WHERE no_mvtlig IN (SELECT l.no_mvtlig FROM mvtlig l JOIN mvtmagasin m USING(no_mvtmagasin) WHERE m.no_magasin IN (8300010, 8300011));
DELETE FROM mvtlig WHERE no_mvtmagasin IN (SELECT no_mvtmagasin FROM mvtmagasin WHERE no_magasin IN (8300010, 8300011));
DELETE FROM mvtmagasinlien WHERE no_mvtmagasinref IN (SELECT no_mvtmagasin FROM mvtmagasin WHERE no_magasin IN (8300010, 8300011));
DELETE FROM mvtent WHERE no_mvtent IN (SELECT no_mvtent FROM mvtmagasin WHERE no_magasin IN (8300010, 8300011));
DELETE FROM mvtmagasin WHERE no_magasin IN (8300010, 8300011);
DELETE FROM detcde WHERE no_detcde BETWEEN 8300000 AND 8399999; DELETE FROM ligcde WHERE no_ligcde BETWEEN 8300000 AND 8399999; DELETE FROM entcde WHERE no_entcde BETWEEN 8300000 AND 8399999;
DELETE FROM si_detcdecli WHERE no_si_detcdecli BETWEEN 8300000 AND 8399999; DELETE FROM si_ligcdecli WHERE no_si_ligcdecli BETWEEN 8300000 AND 8399999;
DELETE FROM si_entcdecli WHERE no_si_entcdecli BETWEEN 8300000 AND 8399999;
DELETE FROM params_base WHERE params_key LIKE 'ralvemexcpt%'; DELETE FROM filecontrol WHERE type = 0;
DO $$ DECLARE t TEXT; BEGIN
  FOREACH t IN ARRAY ARRAY['article', 'critcode', 'code', 'critmod', 'modele', 'libtaille', 'grille_taille', 'niveau2', 'categorie3', 'categorie4',
    'collection', 'carte', 'membre', 'familleclient', 'adresses', 'magasin', 'societe', 'monnaies', 'pays'] LOOP
    EXECUTE format('DELETE FROM %I WHERE no_%s BETWEEN 8300000 AND 8399999', t, t);
  END LOOP; END $$;";

        /// <summary>
        /// Size 38 has three EANs (3663665000017, 3663665000024, 4006381333931) and size 40 has one
        /// (8800000000123). Order 8300100 (maj 2, untagged, due in 7 days) is the one DR must
        /// export. Its 38 detail gives 10 − 2 delivered − 1 cancelled = 7 still to deliver. Order
        /// 8300101 is already tagged and 8300103 has maj 0, so both must be left out. The web order
        /// 8300220 uses site 8300200, carrier 77 and relay R-4521. mailsysteme is inserted only
        /// when no row already exists.
        /// </summary>
        const string Donnees = @"
INSERT INTO pays (no_pays, pays, codeiso) VALUES (8300001, 'belgique', 'fr-BE');
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (8300002, 'euro', 'E');
INSERT INTO societe (no_societe, nom, no_pays) VALUES (8300003, 'q2 sa', 1949696);
INSERT INTO magasin (no_magasin, code_magasin, nom, adresse1, adresse2, code_postal, ville, tel1, mail1, no_pays, no_monnaies, no_societe) VALUES
  (8300010, 831, 'q2 entrepot', '1 quai', '', '59000', 'lille', '0320000000', 'entrepot@q2.test', 1949696, 8300002, 8300003),
  (8300011, 832, 'q2 bruxelles', '12 rue neuve', 'galerie', '1000', 'bruxelles', '+3220000000', 'bxl@q2.test', 8300001, 8300002, 8300003);
INSERT INTO collection (no_collection, libelle) VALUES (8300020, 'q2 ete');
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (8300030, 'q2 38-40');
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (8300031, 8300030, '38', 1), (8300032, 8300030, '40', 2);
INSERT INTO niveau2 (no_niveau2, libelle) VALUES (8300040, 'BLEU');
INSERT INTO categorie3 (no_categorie3, libelle) VALUES (8300041, '3990 prix public');
INSERT INTO categorie4 (no_categorie4, libelle) VALUES (8300042, '30x20X10');
INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille, no_categorie3, no_categorie4, tailleenvente, tailleenachat) VALUES
  (8300050, 'ROBE01', 'Robe lin', 8300030, 8300041, 8300042, 1, 1);
INSERT INTO critmod (no_critmod, no_modele, no_collection, no_niveau2, libelle) VALUES (8300060, 8300050, 8300020, 8300040, 'bleu');
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pamp, pa, pa_hc, pva) VALUES
  (8300071, 8300060, 8300031, 8300010, 10, 12.5, 12.5, 12.5, 39.9), (8300072, 8300060, 8300032, 8300010, 10, 12.5, 12.5, 12.5, 39.9),
  (8300073, 8300060, 8300031, 8300011, 0, 12.5, 12.5, 12.5, 39.9), (8300074, 8300060, 8300032, 8300011, 0, 12.5, 12.5, 12.5, 39.9);
INSERT INTO code (no_code, code, type) VALUES (8300081, '3663665000017', 1), (8300082, '3663665000024', 1), (8300083, '4006381333931', 1), (8300084, '8800000000123', 1),
  (8300085, '0990000000017', 2);
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES
  (8300091, 8300081, 8300060, 8300031), (8300092, 8300082, 8300060, 8300031), (8300093, 8300083, 8300060, 8300031), (8300094, 8300084, 8300060, 8300032);
INSERT INTO entcde (no_entcde, no_magasin, no_collection, date_ent, libelle, maj, flag_type, tag) VALUES
  (8300100, 8300010, 8300020, current_date, 'q2 cde', 2, 0, ''), (8300101, 8300010, 8300020, current_date - 3, 'q2 cde 2', 2, 1, 'c8300101'),
  (8300103, 8300010, 8300020, current_date, 'q2 brouillon', 0, 0, '');
INSERT INTO ligcde (no_ligcde, no_entcde, no_critmod, date_liv, code_ligne) VALUES
  (8300110, 8300100, 8300060, current_date + 7, 16384), (8300111, 8300101, 8300060, current_date + 2, 16384), (8300113, 8300103, 8300060, current_date, 16384);
INSERT INTO detcde (no_detcde, no_ligcde, no_article, qt_cde, qt_liv, qt_ann) VALUES
  (8300120, 8300110, 8300071, 10, 2, 1), (8300121, 8300110, 8300072, 4, 0, 0), (8300122, 8300111, 8300072, 6, 0, 0), (8300124, 8300113, 8300071, 1, 0, 0);
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays, tel1) VALUES (8300210, '3 rue nationale', '59800', 'lille', 1949696, '0321111111');
INSERT INTO familleclient (no_familleclient, no_adresses) VALUES (8300211, 8300210);
INSERT INTO membre (no_membre, no_familleclient, chef, nom, prenom, mail) VALUES (8300212, 8300211, TRUE, 'dupont', 'jEAN', 'jean.dupont@q2.test');
INSERT INTO carte (no_carte, code, no_membre) VALUES (8300213, '0990000000017', 8300212);
INSERT INTO si_entcdecli (no_si_entcdecli, no_si_site, no_adresses, no_membre, no_si_transporteur, date_cde, etat, typecommande, refrelais, tag) VALUES
  (8300220, 8300200, 8300210, 8300212, 77, current_date, 1, 0, 'R-4521', '');
INSERT INTO si_ligcdecli (no_si_ligcdecli, no_si_entcdecli, no_critmod, codeligne) VALUES (8300221, 8300220, 8300060, 16384);
INSERT INTO si_detcdecli (no_si_detcdecli, no_si_ligcdecli, no_article, qte_cde, qte_annul) VALUES (8300222, 8300221, 8300072, 2, 0);
INSERT INTO params_base (params_key, params_value) VALUES ('mailsysteme', 'robot@q2.test') ON CONFLICT (params_key) DO NOTHING;";

        /// <summary>
        /// Shared across the "db" collection; the rows it holds are rebuilt for each test instance.
        /// </summary>
        readonly DbFixture _Db;
        /// <summary>
        /// Supplies the environments used by Transfert and the licence helper.
        /// </summary>
        readonly ReplicationDaemon _Daemon;

        public RalvemexTests(DbFixture db)
        {
            _Db = db;
            // Cleanup runs before the inserts, so rows left behind by an interrupted run cannot
            // collide on keys.
            _Db.Sql(Nettoyage + Donnees);
            _Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
        }

        public void Dispose()
        {
            // Removes only the test rows; the exported files and stub folders are removed by the
            // tests and Remplacant.
            _Db.Sql(Nettoyage);
        }

        /// <summary>L'entrée est refusée faute de la licence « Ralvemex » ; derrière cette vérification, sa tâche est exécutée.</summary>
        CronTache.CronTacheRunOutArgs DerriereLaLicence(string entree, string xml, out string journal)
        {
            // Forwards to the fixture with this instance's daemon; the task log comes back in
            // journal, which the assertions append to their failure messages.
            return _Db.DerriereLaLicence(_Daemon, "piu-Ralvemex", entree, xml, out journal);
        }

        /// <summary>Le transfert entrepôt → Bruxelles de 3 × 38 et 2 × 40, validé ; rend le numéro de son bon de réception.</summary>
        long Transfert()
        {
            // A fresh environment; the entry policy is set on its user params before the context
            // is built from it.
            RepEnvironment env = _Daemon.CreateEnvironment();
            ((ParamsValues)env.UserParams).LocalComportement.PolitiqueDeSaisie = (int)MetierMvt.PolitiqueDeSaisie.TransfertDirect;
            // The pooled connection is handed back in finally, even if saving or validation
            // throws.
            IDbConnection c = _Db.Pool.GetConnection(new ProgressTraitment());
            try
            {
                ContexteReplicateur ctx = new ContexteReplicateur(new ProgressTraitment(), env, c);
                MetierMvt mvt = MetierMvt.CreateMvt(ctx, MetierMvt.TypeUniversalMvt.EmissionTra);
                // Only the two test shops are selected, so the movement spans exactly the
                // warehouse and Brussels.
                mvt.SetAllMagasins(false);
                mvt.SetMagasins(8300010, true);
                mvt.SetMagasins(8300011, true);
                mvt.SetMvtEntLibelle("q2 reassort bruxelles");
                mvt.LoadCritMod(ctx, 8300060);
                // The quantities follow the grid order, 38 then 40, giving the 3 and 2 that the DO
                // test later expects on the OPL lines.
                mvt.GetTransfert(8300010, 8300011, 8300060).SetQuantites(ctx, new List<int> { 3, 2 });
                mvt.Sauvegarde(ctx, true);
                // Validation runs after the save and produces the receipt-side movement that is
                // read next. Single throws unless exactly one exists.
                mvt.SetValideMvt(ctx);
                return mvt.GetMvtMagasinsNoMvtMagasins(MetierMvt.TypeRealMvt.ReceptionStock).Single();
            }
            finally { _Db.Pool.Delock(c); }
        }

        /// <summary>
        /// The web flag flips which exports run. With false, articles, supplier orders and
        /// transfers are on, internet orders are off, and a recipient address is set. With true,
        /// only internet orders run and the address is empty. ToLower turns "True" into the "true"
        /// the XML expects. The carrier mapping BPOST24 ↔ 77 matches the web order's carrier.
        /// </summary>
        static string ArgsExportation(string dossier, bool web)
        {
            return "<CronArgsRalvemex><ExportArticle>" + (!web).ToString().ToLower() + "</ExportArticle><ExportCde>" + (!web).ToString().ToLower() + "</ExportCde>"
                + "<ExportTranfert>" + (!web).ToString().ToLower() + "</ExportTranfert><ExportCdeClient>" + web.ToString().ToLower() + "</ExportCdeClient>"
                + "<URL><Path>" + dossier + "</Path></URL><CodeSociete>SOC01</CodeSociete><No_Magasin>8300010</No_Magasin><No_Si_Site>8300200</No_Si_Site>"
                + "<NJour>5</NJour><CodeTransPorts><CodeTransPort><Code>BPOST24</Code><No_Transporteur>77</No_Transporteur></CodeTransPort></CodeTransPorts>"
                + "<EmailAddress>" + (web ? "" : "entrepot@ralvemex.test") + "</EmailAddress><EmailSubject>Fichiers SED</EmailSubject><CodeTransport>ZIEGLER</CodeTransport></CronArgsRalvemex>";
        }

        /// <summary>Un champ d'une ligne à largeur fixe (positions 1 à n comme dans la description des fichiers).</summary>
        static string Champ(string ligne, int debut, int fin) { return ligne.Substring(debut - 1, fin - debut + 1); }

        [Fact]
        public void ExportationSED_refuseeSansLicence_produitLesFichiersDADRDO_lesEnvoieEtEtiquetteLesDocuments()
        {
            // The transfer must exist before the export so that DO has a document to write.
            long reception = Transfert();
            // A unique temporary folder, deleted in finally whether the test passes or fails.
            string dossier = Path.Combine(Path.GetTempPath(), "q2-sed-" + Guid.NewGuid().ToString("N"));
            using (Remplacant smtp = new Remplacant("/bin/sh", "stubs/SmtpServeur/SmtpServeur.sh", "{0} 127.0.0.1:{1}"))
            {
                string avant = Environment.GetEnvironmentVariable("RALRIFEN_SMTP");
                // The previous value is saved first and restored in finally, so the stub address
                // does not leak into other tests.
                Environment.SetEnvironmentVariable("RALRIFEN_SMTP", "127.0.0.1:" + smtp.Port);
                try
                {
                    string journal;
                    CronTache.CronTacheRunOutArgs r = DerriereLaLicence(Exportation, ArgsExportation(dossier, false), out journal);
                    Assert.False(r.IsError, r.Message + journal);
                    // The export journal must carry exactly three "NF525 110" lines.
                    Assert.Equal(3, journal.Split('\n').Count(l => l.Contains("NF525 110 Exportation de données")));

                    // DA : l'en-tête, une paire RAE/RAB par taille (le plus grand EAN exportable de la taille), la fin avec le nombre de lignes
                    string[] da = File.ReadAllLines(Path.Combine(dossier, "DA000001.Txt"));
                    // Six lines: the header, two RAE/RAB pairs and the footer. The footer count
                    // F000000006 includes itself.
                    Assert.Equal(6, da.Length);
                    Assert.Equal("DDA000001            ", da[0].Substring(0, 21));
                    Assert.Equal(new[] { 514, 91, 514, 91 }, da.Skip(1).Take(4).Select(l => l.Length));
                    // (les tailles viennent dans l'ordre où la base rend les articles)
                    string rae38 = da.Single(l => l.StartsWith("RAEMSOC013663665000024"));
                    Assert.Equal("RAEMSOC013663665000024   ROBE01 BLEU 38", rae38.Substring(0, 39));
                    Assert.Equal("Robe lin", Champ(rae38, 61, 130).Trim());
                    // Champ is 1-based inclusive, so 341–408 is 68 characters: 8 + 5 + 10 + 5 × 9.
                    // The 30, 20, 10 and 3990 values line up with the fixture's categorie4 label
                    // "30x20X10" and categorie3 label "3990 prix public".
                    Assert.Equal("1000010A" + "00000" + "0000000000" + "000000030" + "000000020" + "000000010" + "000000000" + "000003990", Champ(rae38, 341, 408));
                    Assert.Contains(da, l => l.StartsWith("RABMSOC018800000000123   8800000000123"));
                    // 4006381333931 is left out as the other prefix, and 3663665000017 because
                    // only one code per size is exported.
                    Assert.DoesNotContain(da, l => l.Contains("4006381333931") || l.Contains("3663665000017"));
                    Assert.StartsWith("F000000006", da[5]);

                    // DR : la commande validée non étiquetée, avec le reste à livrer ; ni l'étiquetée de l'avant-veille, ni le brouillon
                    string[] dr = File.ReadAllLines(Path.Combine(dossier, "DR000001.Txt"));
                    // The file header, the RPE order header, one line per size and the footer.
                    Assert.Equal(5, dr.Length);
                    Assert.Equal("RPESOC01RCPC8300100", dr[1].Substring(0, 19));
                    // Positions 59–66 carry the line's delivery date, today + 7 as inserted.
                    Assert.Equal(DateTime.Today.AddDays(7).ToString("yyyyMMdd"), Champ(dr[1], 59, 66));
                    // Zero-based Substring. The line id is "C" plus the ligcde number, and
                    // STD000000007 is the 10 − 2 − 1 still to deliver.
                    Assert.Equal("C8300110            3663665000024   STD000000007", dr[2].Substring(31, 48));
                    Assert.Equal("8800000000123   STD000000004", dr[3].Substring(51, 28));
                    // The "c" + number tag is what keeps this order out of later runs, as with
                    // 8300101.
                    Assert.Equal("c8300100", _Db.Scalar("SELECT tag FROM entcde WHERE no_entcde = 8300100"));

                    // DO : le transfert vers Bruxelles (code 832, pays BE, transporteur ZIEGLER), une OPL et une OLC par taille
                    string[] dO = File.ReadAllLines(Path.Combine(dossier, "DO000001.Txt"));
                    // The expected document id is computed from the receipt number returned by
                    // Transfert.
                    string id = "T" + (reception + 1000);
                    // The header, OPE, the line carrying the movement label, an OPL and OLC pair
                    // per size, and the footer.
                    Assert.Equal(8, dO.Length);
                    // The id is padded to 20 characters, followed by 13 spaces and the destination
                    // shop code 832.
                    Assert.Equal("OPESOC01" + id.PadRight(20) + new string(' ', 13) + "832", dO[1].Substring(0, 44));
                    Assert.Equal("BE", Champ(dO[1], 274, 275));
                    Assert.Equal("ZIEGLER", Champ(dO[1], 356, 368).Trim());
                    Assert.Equal("q2 reassort bruxelles", Champ(dO[2], 32, 101).Trim());
                    // Only the OPL lines, read at positions 36–75: the EAN padded to 16, 15
                    // blanks, then the quantity 3 or 2.
                    Assert.Equal(new[] { "3663665000024   " + new string(' ', 15) + "000000003", "8800000000123   " + new string(' ', 15) + "000000002" },
                        dO.Where(l => l.StartsWith("OPL")).Select(l => Champ(l, 36, 75)));
                    // The movement is tagged with the lowercased document id, the same form the DX
                    // test writes by hand.
                    Assert.Equal(id.ToLower(), _Db.Scalar("SELECT tag FROM mvtmagasin WHERE no_mvtmagasin = " + reception));
                    // Each counter is at 1 after one run, matching the 000001 file names.
                    Assert.Equal(new[] { "ralvemexcptarticle 1", "ralvemexcptcde 1", "ralvemexcpttra 1" },
                        _Db.Lignes("SELECT params_key, params_value FROM params_base WHERE params_key LIKE 'ralvemexcpt%' ORDER BY 1"));

                    // le message au destinataire, les trois fichiers joints
                    string message = Remplacant.Attendre(() => Directory.GetFiles(Path.Combine(smtp.Dossier, "new")).Select(File.ReadAllText).FirstOrDefault());
                    Assert.Contains("Subject: Fichiers SED", message);
                    Assert.Contains("To: entrepot@ralvemex.test", message);
                    foreach (string f in new[] { "DA000001.Txt", "DR000001.Txt", "DO000001.Txt" })
                        Assert.Contains("filename=" + f, message);

                    // les commandes internet du site : client en France (pays du schéma, « fr-FR »), carte 099…, service du transporteur et point relais ; compteur des DO suivant
                    r = DerriereLaLicence(Exportation, ArgsExportation(dossier, true), out journal);
                    Assert.False(r.IsError, r.Message + journal);
                    string[] web = File.ReadAllLines(Path.Combine(dossier, "DO000002.Txt"));
                    // The order id is "CC" plus its number, and the card code comes from carte.
                    // The name "Jean DUPONT" is built from prenom "jEAN" and nom "dupont".
                    Assert.Equal("OPESOC01CC8300220" + new string(' ', 24) + "0990000000017Jean DUPONT", web[1].Substring(0, 65));
                    Assert.Equal("FR", Champ(web[1], 274, 275));
                    // The carrier 77 is mapped back to BPOST24 through the arguments, followed by
                    // the relay reference R-4521.
                    Assert.Equal("BPOST24      R-4521       ", Champ(web[1], 356, 381));
                    Assert.Equal("cc8300220", _Db.Scalar("SELECT tag FROM si_entcdecli WHERE no_si_entcdecli = 8300220"));
                }
                finally
                {
                    // Restoring null removes the variable when it was not set before.
                    Environment.SetEnvironmentVariable("RALRIFEN_SMTP", avant);
                    if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
                }
            }
        }

        /// <summary>Écrit un fichier DX : l'en-tête EOE du transfert, une ligne EOL par code, la fin F (son nombre de lignes, faussé si demandé).</summary>
        static void FichierDX(string fichier, string tag, bool fauxCompte, params string[] codesQtes)
        {
            // Header: EOE, company SOC01, the tag padded to 20, 26 spaces and today's date.
            List<string> l = new List<string> { "EOESOC01" + tag.PadRight(20) + new string(' ', 26) + DateTime.Today.ToString("yyyyMMdd") };
            for (int i = 0; i < codesQtes.Length; i++)
            {
                string[] cq = codesQtes[i].Split(':');
                // "3663665000024:2" as the first code gives sequence 0000001, the code padded to
                // 16 and quantity 000000002. An entry without a colon throws
                // IndexOutOfRangeException.
                l.Add("EOLSOC01" + tag.PadRight(20) + (i + 1).ToString().PadLeft(7, '0') + cq[0].PadRight(16) + cq[1].PadLeft(9, '0'));
            }
            // The count includes the footer itself. With two codes, l.Count is 3 and the footer
            // reads F000000004; with fauxCompte and one code it reads 4 instead of 3.
            l.Add("F" + (l.Count + (fauxCompte ? 2 : 1)).ToString().PadLeft(9, '0') + DateTime.Now.ToString("yyyyMMddHHmmss"));
            File.WriteAllText(fichier, string.Join("\r\n", l) + "\r\n", Encoding.ASCII);
        }

        [Fact]
        public void MiseAJourDeTransfert_refuseeSansLicence_litLesFichiersDXDuFTP_zipsCompris_uneSeuleFois()
        {
            long reception = Transfert();
            string tag = "T" + (reception + 1000);
            // Stamps the tag the export would have set, lowercased, so the DX files written with
            // "T…" match this transfer.
            _Db.Sql("UPDATE mvtmagasin SET tag = '" + tag.ToLower() + "' WHERE no_mvtmagasin = " + reception);
            using (Remplacant ftp = new Remplacant("/bin/sh", "stubs/ServeurFTP/ServeurFTP.sh", "{0} {1} ralvemex secret"))
            {
                string depot = Path.Combine(ftp.Dossier, "expeditions");
                Directory.CreateDirectory(depot);
                // The valid file: 2 of size 38 and 1 of size 40, applied to the transfer.
                FichierDX(Path.Combine(depot, "DX000001.txt"), tag, false, "3663665000024:2", "8800000000123:1");
                // A lowercase name with a footer count one too high; it must be rejected and named
                // in the error message.
                FichierDX(Path.Combine(depot, "dx000002.txt"), tag, true, "3663665000024:1");
                // Written at the stub root, outside the scanned folder, so it reaches the task
                // only through the zip. Its tag T999 matches no movement.
                string zip = Path.Combine(ftp.Dossier, "DX000003.txt");
                FichierDX(zip, "T999", false, "3663665000024:1");
                using (ZipOutputStream z = new ZipOutputStream(File.Create(Path.Combine(depot, "DX000003.zip"))))
                {
                    z.PutNextEntry(new ZipEntry("DX000003.txt"));
                    byte[] contenu = File.ReadAllBytes(zip);
                    z.Write(contenu, 0, contenu.Length);
                }
                // A file beside the DX files; the three "NF525 140" import lines expected below
                // match the three DX files.
                File.WriteAllText(Path.Combine(depot, "AUTRE.txt"), "pas un fichier d'expédition");
                string args = "<CronArgsRalvemexImport><URL><Scheme>ftp</Scheme><User>ralvemex</User><Password>secret</Password><Host>127.0.0.1</Host><Port>"
                    + ftp.Port + "</Port><Path>expeditions</Path></URL></CronArgsRalvemexImport>";

                string journal;
                CronTache.CronTacheRunOutArgs r = DerriereLaLicence(MiseAJour, args, out journal);

                // le fichier au mauvais nombre de lignes est signalé, nommé ; celui d'un tag inconnu aussi ; le bon est appliqué
                Assert.True(r.IsError);
                Assert.Contains("dx000002.txt", r.Message);
                Assert.Contains("Erreur sur le nombre de ligne du fichier", r.Message);
                Assert.Contains("Le Tag : t999 n'existe pas", journal);
                Assert.Equal(3, journal.Split('\n').Count(l => l.Contains("NF525 140 Importation de données")));
                // les quantités expédiées : un bon de transfert du prestataire de l'entrepôt vers Bruxelles (38 : 2, 40 : 1)
                Assert.Equal(new[] { "8300071 2", "8300072 1" }, _Db.Lignes("SELECT d.no_article, d.qt_mvt FROM mvtdet d JOIN mvtlig l USING(no_mvtlig) JOIN mvtmagasin m USING(no_mvtmagasin) "
                    + "WHERE m.no_magasin = 8300010 AND m.no_magasinlien = 8300011 AND m.soustype = " + (int)MetierMvt.TypeUniversalMvt.TSMS + " ORDER BY 1"));
                // Only the applied file is recorded in filecontrol.
                Assert.Equal(1L, Convert.ToInt64(_Db.Scalar("SELECT count(*) FROM filecontrol WHERE type = 0")));

                // relancée : le fichier déjà traité est reconnu (contenu et taille), rien n'est appliqué deux fois
                r = DerriereLaLicence(MiseAJour, args, out journal);
                // The journal names the file in upper case, and the TSMS count below stays at 1.
                Assert.Contains("Le fichier \"DX000001.TXT\" a déjà été traité", journal);
                Assert.Equal(1L, Convert.ToInt64(_Db.Scalar("SELECT count(*) FROM mvtmagasin WHERE no_magasin = 8300010 AND soustype = " + (int)MetierMvt.TypeUniversalMvt.TSMS)));
            }
        }
    }
}
