/*
 * Runs each stock-management scheduled task end to end against a shared test database and checks
 * the rows it leaves behind. The constructor wipes every row in the reserved 7000000–7099999
 * number range, inserts the shared reference data (stores, brands, suppliers, size grid, models)
 * and starts a server daemon; Dispose wipes the same range again. Each test adds its own rows,
 * starts any local HTTP process its task talks to through Remplacant, runs the task through
 * Lancer, and reads the results back with DbFixture.Lignes or Scalar. Tests that change a
 * process-wide environment variable put back the previous value in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IOLicence;
using logger;
using norteRo.StockMini;
using norteRo.Utilitaire;
using norteRo.Utilitaire.Inventaires;
using PlugIns;
using ralrifen_Systeme.Utilitaire;
using RepGestionBase;
using TemplateObjet;
using torbeZo;
using Xunit;
using static norteRo.Metier.Client.MetierMailing;

namespace Ralrifen.Tests.Stock
{
    /// <summary>
    /// Les tâches de la gestion de stock (007) lancées comme le programme les lance (entrée du module → ReplicationDaemon.Lancer,
    /// routines jointes au serveur), avec les remplaçants des services extérieurs démarrés par le test : réapprovisionnement,
    /// localisation de villes, préparation d'inventaire, SMS automatiques, défectueux, fichiers d'inventaire, cartes sur mobiles,
    /// facturation automatique. Trois magasins A, B, C ; une robe (marque M1 → F1, franco 100) en 38/39, un pull (M2 → F2, défectueux
    /// rendus au fournisseur), une veste (M3, deux fournisseurs). Données : numéros 7000000 à 7099999.
    /// </summary>
    [Collection("db")]
    public class CronsTests : IDisposable
    {
        /// <summary>
        /// A, B and C are store numbers; Robe, RobeBleue, Pull and Veste are declination (critmod)
        /// numbers, not articles: the tests insert their articles from 7000201 on and read them
        /// back with 7000200 subtracted, so article 7000203 prints as 3.
        /// </summary>
        const long A = 7000001, B = 7000002, C = 7000003, Robe = 7000140, RobeBleue = 7000141, Pull = 7000142, Veste = 7000143,
            F1 = 7000111, F2 = 7000112, F3 = 7000113, Invent = 7000501;
        /// <summary>
        /// Pasted into SQL IN (...) clauses, so it must stay a plain comma-separated list of
        /// numbers.
        /// </summary>
        const string Magasins = "7000001, 7000002, 7000003";

        const string Nettoyage = @"
DELETE FROM mvtdetdate WHERE no_mvtdet IN (SELECT d.no_mvtdet FROM mvtdet d JOIN mvtlig l USING(no_mvtlig) JOIN mvtmagasin m USING(no_mvtmagasin) WHERE m.no_magasin IN (" + Magasins + @"));
DELETE FROM mvtdet WHERE no_mvtlig IN (SELECT l.no_mvtlig FROM mvtlig l JOIN mvtmagasin m USING(no_mvtmagasin) WHERE m.no_magasin IN (" + Magasins + @"));
DELETE FROM mvtlig WHERE no_mvtmagasin IN (SELECT no_mvtmagasin FROM mvtmagasin WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM mvtmagasinlien WHERE no_mvtmagasinref IN (SELECT no_mvtmagasin FROM mvtmagasin WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM mvtent WHERE no_mvtent IN (SELECT no_mvtent FROM mvtmagasin WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM mvtmagasin WHERE no_magasin IN (" + Magasins + @");
DELETE FROM entcde WHERE no_magasin IN (" + Magasins + @"); DELETE FROM entmvt WHERE no_magasin IN (" + Magasins + @");
DELETE FROM facture WHERE no_societee = 7000161 OR no_magasine IN (" + Magasins + @");
DELETE FROM code WHERE no_code IN (SELECT no_code FROM bon WHERE no_membre BETWEEN 7000000 AND 7099999); DELETE FROM bon WHERE no_membre BETWEEN 7000000 AND 7099999;
DELETE FROM mailing WHERE no_mailing IN (SELECT no_mailing FROM mailingmembre WHERE no_membre BETWEEN 7000000 AND 7099999);
DELETE FROM mailingmembre WHERE no_membre BETWEEN 7000000 AND 7099999;
DELETE FROM invnewarticle WHERE no_invmagasin IN (SELECT no_invmagasin FROM invmagasin WHERE no_invent = 7000501);
DELETE FROM invmagasin WHERE no_invent = 7000501; DELETE FROM invnewcritmod WHERE no_invent = 7000501;
DELETE FROM params_base WHERE params_key LIKE 'fidelisa%' OR params_key IN ('autofactdebit', 'factdebitinterval', 'factdebitonlycredit');
DO $$ DECLARE t TEXT; BEGIN
  FOREACH t IN ARRAY ARRAY['article', 'critmod', 'modele', 'libtaille', 'grille_taille', 'marque', 'fournisseur', 'magasin', 'societe', 'monnaies',
    'rev_entite', 'collection', 'detvte', 'ligvte', 'entvte', 'carte', 'membre', 'familleclient', 'adresses', 'code_postal', 'invent', 'entinvbar',
    'invcode', 'code', 'critcode', 'entmvt', 'ligmvt', 'detmvt'] LOOP
    EXECUTE format('DELETE FROM %I WHERE no_%s BETWEEN 7000000 AND 7099999', t, t);
  END LOOP; END $$;
DELETE FROM lienfourmarque WHERE no_marque BETWEEN 7000000 AND 7099999; DELETE FROM prioreappro WHERE no_critmod BETWEEN 7000000 AND 7099999;";

        /// <summary>
        /// Shared reference data: store A has its own rev_entite while B and C have none; F1 has a
        /// franco of 100 and gdefectueux 0, F2 has franco 0 and gdefectueux 1; brand M3 is linked
        /// to both F1 and F2. Store codes 701–703 must match what Mag computes.
        /// </summary>
        const string Donnees = @"
INSERT INTO collection (no_collection, libelle) VALUES (7000150, 'h7 ete');
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (7000160, 'euro', 'E');
INSERT INTO rev_entite (no_rev_entite, nom, raisonsociale, siret, adresse1, code_poste, ville, pays) VALUES
  (7000951, 'h7 A', 'h7 sa', '777', '1 rue', '75001', 'paris', 'france'), (7000952, 'h7 sa', 'h7 sa', '777', '1 rue', '75001', 'paris', 'france');
INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, no_pays, no_rev_entite) VALUES (7000161, 'h7 sa', '1 rue', '75001', 'paris', 1949696, 7000952);
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_monnaies, no_societe, no_rev_entite) VALUES
  (7000001, 701, 'h7 A', 'paris', 1949696, 7000160, 7000161, 7000951), (7000002, 702, 'h7 B', 'lyon', 1949696, 7000160, 7000161, NULL),
  (7000003, 703, 'h7 C', 'nice', 1949696, 7000160, 7000161, NULL);
INSERT INTO marque (no_marque, libelle) VALUES (7000101, 'h7 M1'), (7000102, 'h7 M2'), (7000103, 'h7 M3');
INSERT INTO fournisseur (no_fournisseur, nom, franco, gdefectueux) VALUES (7000111, 'h7 f1', 100, 0), (7000112, 'h7 f2', 0, 1);
INSERT INTO lienfourmarque (no_marque, no_fournisseur) VALUES (7000101, 7000111), (7000102, 7000112), (7000103, 7000111), (7000103, 7000112);
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (7000120, 'h7 38-39');
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (7000121, 7000120, '38', 1), (7000122, 7000120, '39', 2);
INSERT INTO modele (no_modele, code_modele, libelle, no_marque, no_grille_taille, tailleenvente, tailleenachat) VALUES
  (7000130, 'H7ROBE', 'h7 robe', 7000101, 7000120, 1, 1), (7000131, 'H7PULL', 'h7 pull', 7000102, 7000120, 1, 1), (7000132, 'H7VESTE', 'h7 veste', 7000103, 7000120, 1, 1);
INSERT INTO critmod (no_critmod, no_modele, no_collection, libelle) VALUES
  (7000140, 7000130, 7000150, 'rouge'), (7000141, 7000130, 7000150, 'bleu'), (7000142, 7000131, 7000150, 'vert'), (7000143, 7000132, 7000150, 'noir');";

        /// <summary>
        /// Shared by every test in the "db" collection; xUnit runs tests of one collection one
        /// after another, which is what lets them all share the same number range.
        /// </summary>
        readonly DbFixture _Db;
        /// <summary>
        /// A daemon started once per test, whose plugin entries and environments Lancer uses.
        /// </summary>
        readonly ReplicationDaemon _Daemon;

        /// <summary>
        /// Nettoyage runs before Donnees so that rows left behind by an interrupted earlier run
        /// cannot make the inserts fail on duplicate keys.
        /// </summary>
        public CronsTests(DbFixture db)
        {
            _Db = db;
            _Db.Sql(Nettoyage + Donnees);
            _Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
        }

        /// <summary>
        /// Cleans up after each test, including rows the tasks created themselves, such as
        /// vouchers, invoices and mailings.
        /// </summary>
        public void Dispose()
        {
            _Db.Sql(Nettoyage);
        }

        /// <summary>Lance une entrée d'un module comme ralrifen run : droits et licence vérifiés, contexte du serveur.</summary>
        CronTache.CronTacheRunOutArgs Lancer(string entree, string xml, RepEnvironment env = null)
        {
            // Finds the plugin entry by its display name and runs it with the serialized
            // arguments; with no env given, a fresh daemon environment is used.
            return _Daemon.Lancer(_Daemon.Plugins.SearchEntry(entree), xml, env ?? _Daemon.CreateEnvironment(), DateTime.MinValue);
        }

        // ------------------------------------------------------------------------------------------------------ réapprovisionnement

        const string FiltreRobe = "<Filtre><Critere Nom=\"Critmod\" ExclureTout=\"true\"><Inclure>7000140</Inclure></Critere></Filtre>";

        /// <summary>
        /// Builds a store entry for the restocking arguments; Code_Magasin is derived from the
        /// number, so A (7000001) gives 7000001 - 7000000 + 700 = 701, which is the code_magasin
        /// inserted in Donnees.
        /// </summary>
        static Magasin Mag(long no, int prioR, int prioE, bool actifR, bool actifE)
        {
            return new Magasin { No_Magasin = no.ToString(), Code_Magasin = (no - 7000000 + 700).ToString(), PrioriteR = prioR, PrioriteE = prioE, ActifR = actifR, ActifE = actifE };
        }

        /// <summary>
        /// Always filters on the red dress declination only, so articles of other models never
        /// enter the computation.
        /// </summary>
        static ReapproArgs Args(ManageReappro.MethReappro methode, TypePrio prio, bool clotureAuto, params Magasin[] magasins)
        {
            ReapproArgs args = new ReapproArgs { MethodeReappro = methode, TypePriorite = (int)prio, ClotureAuto = clotureAuto, XMLFilter = FiltreRobe };
            foreach (Magasin m in magasins)
            {
                // A store is a possible receiver only if it is active as a receiver or has a
                // receive priority above zero.
                if (m.ActifR || m.PrioriteR > 0) args.PrioritesMagasin.MagasinsR[m.Code_Magasin] = m;
                // Under ForcedPrio only active or prioritised stores can send, but with any other
                // priority type every given store is added as a sender.
                if (m.ActifE || m.PrioriteE > 0 || prio != TypePrio.ForcedPrio) args.PrioritesMagasin.MagasinsE[m.Code_Magasin] = m;
            }
            return args;
        }

        /// <summary>Les bons de transfert des magasins A, B, C : « magasin(sens) article qt_cde/qt_mvt maj ».</summary>
        List<string> Transferts()
        {
            // Each row reads "store-offset direction article-offset qt_cde qt_mvt maj". In the
            // expected rows the receiving store has direction 1 and the sending stores have -1.
            // Ordering by the first four columns keeps the comparison with fixed arrays stable.
            return _Db.Lignes("SELECT m.no_magasin - 7000000, m.sens, d.no_article - 7000200, d.qt_cde, d.qt_mvt, m.maj FROM mvtmagasin m JOIN mvtlig l USING(no_mvtmagasin) JOIN mvtdet d USING(no_mvtlig) " +
                "WHERE m.no_magasin IN (" + Magasins + ") ORDER BY 1, 2, 3, 4");
        }

        List<string> Stocks(params long[] articles)
        {
            // Rows read "article-offset stock", ordered by article.
            return _Db.Lignes("SELECT no_article - 7000200, stock FROM article WHERE no_article IN (" + string.Join(", ", articles) + ") ORDER BY 1");
        }

        /// <summary>
        /// Runs once with automatic closing of the vouchers and once without, to check what closing
        /// changes.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LeReapproTransfereLesStocksDispoParPrioriteEtCommandeLeResteAuFournisseur(bool clotureAuto)
        {
            // A manque 3 en 38 et 2 en 39 ; B a 4 de trop en 38, C 1 ; personne n'a de 39.
            _Db.Sql("INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, qsm, pa, pa_hc, pva) VALUES " +
                "(7000201, 7000140, 7000121, 7000001, 0, 3, 20, 20, 50), (7000202, 7000140, 7000122, 7000001, 0, 2, 20, 20, 50), " +
                "(7000203, 7000140, 7000121, 7000002, 5, 1, 20, 20, 50), (7000204, 7000140, 7000122, 7000002, 0, 0, 20, 20, 50), " +
                "(7000205, 7000140, 7000121, 7000003, 2, 1, 20, 20, 50), (7000206, 7000140, 7000122, 7000003, 0, 0, 20, 20, 50)");
            // A receives with priority 1; B sends with priority 1 and C with priority 2. Both
            // transfers and supplier orders are allowed (Both).
            string xml = Args(ManageReappro.MethReappro.Both, TypePrio.ForcedPrio, clotureAuto, Mag(A, 1, 0, true, false), Mag(B, 0, 1, false, true), Mag(C, 0, 2, false, true)).ToXml();

            CronTache.CronTacheRunOutArgs r = Lancer("Réapprovisionnement par stocks d'alerte", xml);

            Assert.False(r.IsError, r.Message);
            // The task's report must list exactly two transfer vouchers followed by one order
            // voucher, nothing more.
            Assert.Matches(@"^\* le bon de transfert \d+-\d{6} a été généré dans la collection \.\n\* le bon de transfert \d+-\d{6} a été généré dans la collection \.\n" +
                @"\* le bon de commande \d+-\d{6} a été généré dans la collection \.$", r.Message.Trim());
            // With automatic closing the moved quantity equals the ordered quantity and maj is 2;
            // without it, qt_mvt and maj stay 0.
            int maj = clotureAuto ? 2 : 0, mvt = clotureAuto ? 1 : 0;
            // A receives 3 size-38 dresses, split into a receipt line of 2 from B and one of 1
            // from C; size 39 has no spare stock anywhere, so no transfer is made for it.
            Assert.Equal(new[] { "1 1 1 1 " + mvt + " " + maj, "1 1 1 2 " + 2 * mvt + " " + maj, "2 -1 3 2 " + 2 * mvt + " " + maj, "3 -1 5 1 " + mvt + " " + maj }, Transferts());
            // Closed: A goes 0→3, B 5→3, C 2→1. Open: the stocks are not touched yet.
            Assert.Equal(clotureAuto ? new[] { "1 3", "3 3", "5 1" } : new[] { "1 0", "3 5", "5 2" }, Stocks(7000201, 7000203, 7000205));
            // The 2 missing size-39 dresses are ordered from F1, the only supplier of brand M1, at
            // pa_hc 20 and pv 50 taken from the article; the order is closed (maj 2) in both
            // cases.
            Assert.Equal(new[] { "7000111 2 2 20.0000 50.0000" }, _Db.Lignes("SELECT e.no_fournisseur, e.maj, d.qt_cde, d.pa_hc, d.pv FROM entcde e JOIN ligcde l USING(no_entcde) JOIN detcde d USING(no_ligcde) " +
                "WHERE e.no_magasin = 7000001 AND d.no_article = 7000202"));
            // The ordered quantity is also recorded on the article's cde column.
            Assert.Equal(2, Convert.ToInt32(_Db.Scalar("SELECT cde FROM article WHERE no_article = 7000202")));

            // A second run on the same arguments finds nothing left to do, because after closing
            // every shortage has been covered by stock already moved or on order.
            if (clotureAuto) // ce qui manquait est transféré ou commandé : plus rien à faire
                Assert.Equal("Aucun article n'a besoin d'être réapprovisionné.", Lancer("Réapprovisionnement par stocks d'alerte", xml).Message);
        }

        /// <summary>
        /// Only ForcedPrio and SavedPrio are given different outcomes here; AutoPrio is expected to
        /// serve B first as ForcedPrio does.
        /// </summary>
        [Theory]
        [InlineData(TypePrio.ForcedPrio, "1 1 1 1 1 2", "2 1 3 2 2 2")]
        [InlineData(TypePrio.SavedPrio, "1 1 1 2 2 2", "2 1 3 1 1 2")]
        [InlineData(TypePrio.AutoPrio, "1 1 1 1 1 2", "2 1 3 2 2 2")]
        public void LesPrioritesForceesCalculeesOuEnregistreesDecidentQuiEstServiEnPremier(TypePrio prio, string receptionA, string receptionB)
        {
            // A et B manquent chacun de 2, C n'en a que 3 ; B vend plus que A ; la priorité enregistrée met A avant B, la forcée B avant A.
            _Db.Sql("INSERT INTO entmvt (no_entmvt, no_magasin, date_ent, maj) VALUES (7000311, 7000003, current_date - 10, 2);" +
                "INSERT INTO ligmvt (no_ligmvt, no_entmvt, no_critmod) VALUES (7000312, 7000311, 7000140);" +
                "INSERT INTO detmvt (no_detmvt, no_ligmvt, no_article, qt_liv) VALUES (7000313, 7000312, 7000205, 10);" +
                "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, qsm, pa, pa_hc, pva) VALUES " +
                "(7000201, 7000140, 7000121, 7000001, 0, 2, 20, 20, 50), (7000203, 7000140, 7000121, 7000002, 0, 2, 20, 20, 50), (7000205, 7000140, 7000121, 7000003, 3, 0, 20, 20, 50);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, no_article, no_critmod, qt_vte, date_vte, maj) VALUES (7000301, 0, 7000201, 7000140, 1, current_date - 5, 2), (7000302, 0, 7000203, 7000140, 5, current_date - 5, 2);" +
                "UPDATE article SET stock = 0 WHERE no_article IN (7000201, 7000203);" + // le stock d'après les ventes
                "INSERT INTO prioreappro (no_critmod, code_reappro) VALUES (7000140, '701.702.703')");
            // Transfers only; forced priorities put B (1) before A (2), while the saved
            // prioreappro row lists 701 before 702.
            string xml = Args(ManageReappro.MethReappro.Tra, prio, true, Mag(A, 2, 0, true, true), Mag(B, 1, 0, true, true), Mag(C, 0, 1, true, true)).ToXml();

            Assert.False(Lancer("Réapprovisionnement par stocks d'alerte", xml).IsError);

            List<string> t = Transferts();
            // The store served first gets both its missing pieces; the other gets the single piece
            // left out of C's 3.
            Assert.Equal(receptionA, t.Single(l => l.StartsWith("1 1 ")));
            Assert.Equal(receptionB, t.Single(l => l.StartsWith("2 1 ")));
            // C sends in two lines, 1 and 2, which together use up its whole stock of 3.
            Assert.Equal(new[] { "3 -1 5 1 1 2", "3 -1 5 2 2 2" }, t.Where(l => l.StartsWith("3 -1 ")));
            // C's stock ends at 3 - 1 - 2 = 0.
            Assert.Equal("5 0", Stocks(7000205).Single());
        }

        /// <summary>
        /// Cases: with franco checking, 4 × 20 = 80 stays under F1's 100 and nothing is ordered; 5
        /// × 20 = 100 reaches it and 5 are ordered; without the check, 4 are ordered at once.
        /// </summary>
        [Theory]
        [InlineData(true, 4, null)]
        [InlineData(true, 5, 5)]
        [InlineData(false, 4, 4)]
        public void LaCommandeVaAuFournisseurPrioritaireDeLaMarqueSiElleAtteintSonFranco(bool franco, int manque, int? commande)
        {
            // La robe vient de F1 (priorité 1, franco 100 €) ou de F3 (sans priorité, sans franco, premier par son nom) ; 20 € la pièce.
            _Db.Sql("INSERT INTO fournisseur (no_fournisseur, nom, franco) VALUES (7000113, 'h7 a-f3', 0); INSERT INTO lienfourmarque VALUES (7000101, 7000113);" +
                "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, qsm, pa, pa_hc, pva) VALUES (7000202, 7000140, 7000122, 7000001, 0, " + manque + ", 20, 20, 50)");
            // Orders only, for store A.
            ReapproArgs args = Args(ManageReappro.MethReappro.Cde, TypePrio.ForcedPrio, true, Mag(A, 1, 0, true, false));
            args.Franco = franco;
            // Giving F1 priority 1 is what makes it win over F3, even though F3's name sorts
            // first.
            args.PrioritesFournisseur.Fournisseurs.Add(new Fournisseur { No_Fournisseur = F1.ToString(), Priorite = 1, Actif = true });

            CronTache.CronTacheRunOutArgs r = Lancer("Réapprovisionnement par stocks d'alerte", args.ToXml());

            // Orders for A must all go to F1, and none to F3, whatever the franco outcome.
            Assert.Equal(commande == null ? new string[0] : new[] { F1 + " " + commande }, _Db.Lignes("SELECT e.no_fournisseur, d.qt_cde FROM entcde e JOIN ligcde l USING(no_entcde) JOIN detcde d USING(no_ligcde) WHERE e.no_magasin = 7000001"));
            // When the franco is not reached the task reports that no article could be restocked,
            // without making an error of it.
            Assert.Matches(commande == null ? "^Aucun article n'a pu être réapprovisionné\\.$" : @"^\* le bon de commande \d+-\d{6} a été généré", r.Message.Trim());
        }

        [Fact]
        public void EnLissageLeStockMiniForceRemplaceLesMinisNuls()
        {
            // Ni A ni B n'ont de stock mini ; le mini forcé (2) vaut pour les deux : A le reçoit de B, qui en garde 3.
            _Db.Sql("INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, qsm, pa, pa_hc, pva) VALUES " +
                "(7000201, 7000140, 7000121, 7000001, 0, 0, 20, 20, 50), (7000203, 7000140, 7000121, 7000002, 5, 0, 20, 20, 50)");
            // A is the receiver and B the sender, and both have qsm 0.
            ReapproArgs args = Args(ManageReappro.MethReappro.Tra, TypePrio.ForcedPrio, true, Mag(A, 1, 0, true, false), Mag(B, 0, 1, false, true));
            args.LissageStockMini = true;
            // ForceStockMiniWhen0 makes ForcedStockMini (2) replace the zero minimum of both
            // stores; in smoothing mode B keeps its own minimum of 2 and passes on the rest of
            // what A needs.
            args.ForceStockMiniWhen0 = true;
            args.ForcedStockMini = 2;

            Assert.False(Lancer("Réapprovisionnement par stocks d'alerte", args.ToXml()).IsError);

            // A goes 0→2 and B 5→3.
            Assert.Equal(new[] { "1 2", "3 3" }, Stocks(7000201, 7000203));
        }

        /// <summary>
        /// Calls ManageReappro directly instead of going through the plugin, so both the base query
        /// and the events can be checked.
        /// </summary>
        [Fact]
        public void LeReapproALaMainSurLesVentesEtSaRequeteDeBase()
        {
            // A a vendu 3 robes en 38 depuis une semaine (et une il y a un mois) ; il lui en reste 1.
            _Db.Sql("INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, qsm, pa, pa_hc, pva) VALUES (7000201, 7000140, 7000121, 7000001, 1, 2, 20, 20, 50);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, no_article, no_critmod, qt_vte, date_vte, maj) VALUES (7000301, 0, 7000201, 7000140, 3, current_date - 1, 2), (7000302, 0, 7000201, 7000140, 1, current_date - 30, 2);" +
                "UPDATE article SET stock = 1 WHERE no_article = 7000201");
            RepEnvironment env = _Daemon.CreateEnvironment();
            ReapproArgs args = Args(ManageReappro.MethReappro.Cde, TypePrio.ForcedPrio, true, Mag(A, 1, 0, true, false));
            string requete = " WHERE a.no_article = 7000201";
            // Wrapping the base query as a subquery and adding a WHERE on the article reads the
            // computed minimum (a_mini) for one article: without sales it is the stored qsm of 2.
            Assert.Equal(2, Convert.ToInt32(_Db.Scalar("SELECT a_mini FROM (" + ManageReappro.GetBaseQuery(env.UserParams, args) + requete + ") AS q")));
            args.Vente = true;
            args.DateVte = DateTime.Today.AddDays(-7);
            // With sales counted since seven days ago the minimum becomes 4; the sale from thirty
            // days ago falls outside that window.
            Assert.Equal(4, Convert.ToInt32(_Db.Scalar("SELECT a_mini FROM (" + ManageReappro.GetBaseQuery(env.UserParams, args) + requete + ") AS q")));

            // The arguments are set on the instance before ComputeReappro runs, which reads them.
            ManageReappro reappro = new ManageReappro(env) { Arguments = args };
            List<string> commandes = new List<string>();
            // Collects the code of each order created, to count the orders.
            reappro.CreateCde += (source, e) => commandes.Add(e.CodeCommande);
            reappro.ComputeReappro(new ProgressTraitment(), _Db.Pool);

            Assert.True(reappro.ReapproNeeded && reappro.Commandes && !reappro.Transferts);
            Assert.Single(commandes);
            // Ordered quantity = minimum 4 - stock 1 = 3.
            Assert.Equal(3, Convert.ToInt32(_Db.Scalar("SELECT d.qt_cde FROM entcde e JOIN ligcde l USING(no_entcde) JOIN detcde d USING(no_ligcde) WHERE e.no_magasin = 7000001")));
        }

        // ------------------------------------------------------------------------------------------------------ autres tâches

        [Fact]
        public void LaLocalisationDonneLesCoordonneesDes2500PremieresVillesSansCoordonnees()
        {
            // Inserts 2500 Lyon rows with no coordinates, plus Bordeaux (no coordinates), a
            // postcode the geocoding service cannot resolve, and Paris, which already has
            // coordinates.
            _Db.Sql("INSERT INTO code_postal (no_code_postal, code_poste, ville, no_pays) SELECT 7010000 + i, '69001', 'Lyon', 1949696 FROM generate_series(1, 2500) AS i;" +
                "INSERT INTO code_postal (no_code_postal, code_poste, ville, no_pays, lat, lng) VALUES (7000401, '33000', 'Bordeaux', 1949696, NULL, NULL), " +
                "(7000402, '99999', 'Nulle-Part', 1949696, NULL, NULL), (7000403, '75001', 'Paris', 1949696, 1.5, 2.5)");
            // The variable is process-wide, so its previous value is kept and put back afterwards.
            string ancien = Environment.GetEnvironmentVariable("RALRIFEN_GEOCODAGE");
            // Starts a local geocoding process on a free port; its Adresse and Dossier (where it
            // writes requetes.log) are used below.
            using (Remplacant geo = new Remplacant("python3", "stubs/Geocodage/Geocodage.py", "{0} 127.0.0.1:{1}"))
            {
                Environment.SetEnvironmentVariable("RALRIFEN_GEOCODAGE", geo.Adresse + "/maps/api/geocode/json");
                try
                {
                    Assert.False(Lancer("Localisation de villes", "").IsError);
                    // The first run sends exactly 2500 requests, one per log line, which caps how
                    // many cities it locates in one pass; the second run handles what is left.
                    Assert.Equal(2500, File.ReadAllLines(Path.Combine(geo.Dossier, "requetes.log")).Length);
                    Assert.False(Lancer("Localisation de villes", "").IsError);
                }
                finally { Environment.SetEnvironmentVariable("RALRIFEN_GEOCODAGE", ancien); }
            }
            // Missing values show as "-": the unknown postcode keeps null coordinates, and Paris
            // keeps the coordinates it already had.
            Assert.Equal(new[] { "7000401 44.8378 -0.5792", "7000402 - -", "7000403 1.5 2.5" }, _Db.Lignes("SELECT no_code_postal, lat, lng FROM code_postal WHERE no_code_postal BETWEEN 7000400 AND 7000499 ORDER BY 1"));
            // All 2500 Lyon rows now have the same coordinates.
            Assert.Equal(new[] { "2500 45.767 4.8345" }, _Db.Lignes("SELECT count(*), min(lat), max(lng) FROM code_postal WHERE no_code_postal BETWEEN 7010000 AND 7019999"));
        }

        /// <summary>
        /// Only store A's red dresses are inside the inventory filter; the blue dress (7000207) and
        /// store B's article (7000203) are outside it.
        /// </summary>
        void Inventaire()
        {
            // Inventaire du magasin A pour la robe rouge, il y a 3 jours ; depuis, A a vendu 2 robes rouges en 38.
            _Db.Sql("INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pamp, pva) VALUES (7000201, 7000140, 7000121, 7000001, 5, 20, 50), " +
                "(7000202, 7000140, 7000122, 7000001, 1, 20, 50), (7000207, 7000141, 7000121, 7000001, 4, 20, 50), (7000203, 7000140, 7000121, 7000002, 9, 20, 50);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, no_article, no_critmod, qt_vte, date_vte, maj) VALUES (7000301, 0, 7000201, 7000140, 2, current_date - 1, 2), (7000302, 0, 7000201, 7000140, 1, current_date - 10, 2);" +
                "UPDATE article SET stock = 5 WHERE no_article = 7000201;" +
                "INSERT INTO invent (no_invent, libelle, date, filtre, state, no_monnaies) VALUES (7000501, 'h7 inventaire', current_date - 3, " +
                "'<Filtre><Critere Nom=\"Magasin\" ExclureTout=\"true\"><Inclure>7000001</Inclure></Critere><Critere Nom=\"Critmod\" ExclureTout=\"true\"><Inclure>7000140</Inclure></Critere></Filtre>', 0, 7000160)");
        }

        /// <summary>
        /// Expected: stock on the inventory date = current stock + quantities sold since then.
        /// </summary>
        [Fact]
        public void LaPreparationDInventaireCalculeLeStockTheoriqueALaDate()
        {
            Inventaire();
            CronTache.CronTacheRunOutArgs r = Lancer("Préparation d'inventaire", new PrepInvArgs { No_Invent = Invent.ToString() }.ToXml());

            Assert.Equal("L'inventaire « h7 inventaire » est préparé.", r.Message);
            // For article 7000201, 5 in stock + 2 sold after the inventory date = 7 in both qsr
            // and qsb; the sale from ten days ago is before that date and is ignored. Counted
            // quantity qsi starts at 0.
            Assert.Equal(new[] { "7000001 7000201 7 7 0", "7000001 7000202 1 1 0" }, _Db.Lignes("SELECT im.no_magasin, ia.no_article, ia.qsr, ia.qsb, ia.qsi FROM invnewarticle ia JOIN invmagasin im USING(no_invmagasin) WHERE im.no_invent = 7000501 ORDER BY 2"));
            Assert.Equal(new[] { "7000140" }, _Db.Lignes("SELECT no_critmod FROM invnewcritmod WHERE no_invent = 7000501"));
            // A prepared inventory has state 2.
            Assert.Equal(2, Convert.ToInt32(_Db.Scalar("SELECT state FROM invent WHERE no_invent = 7000501")));
            // An unknown inventory number is reported in the message, not by throwing.
            Assert.Equal("L'inventaire 7009999 n'existe pas", Lancer("Préparation d'inventaire", new PrepInvArgs { No_Invent = "7009999" }.ToXml()).Message);
            // Préparé de nouveau sur une sélection vide (déclinaison inexistante) : ce que la préparation précédente avait pris est retiré.
            _Db.Sql("UPDATE invent SET filtre = replace(filtre, '<Inclure>7000140</Inclure>', '<Inclure>7009999</Inclure>') WHERE no_invent = 7000501");
            // Preparation on a filter that selects nothing still runs, and must clear the
            // declinations kept from the earlier preparation.
            Lancer("Préparation d'inventaire", new PrepInvArgs { No_Invent = Invent.ToString() }.ToXml());
            Assert.Empty(_Db.Lignes("SELECT no_critmod FROM invnewcritmod WHERE no_invent = 7000501"));
        }

        /// <summary>
        /// The inventory must be prepared first, so that invnewarticle rows exist for the counts to
        /// be added to.
        /// </summary>
        [Fact]
        public void LeFichierDeCodesBarresDInventaireSAjouteAuxComptagesSaufCodesInconnusDoublesOuHorsInventaire()
        {
            Inventaire();
            Lancer("Préparation d'inventaire", new PrepInvArgs { No_Invent = Invent.ToString() }.ToXml());
            // H7-38 and H7-39 map to the two inventoried sizes; H7B-38 maps to the blue dress,
            // which is outside the inventory; H7-DBL exists as two separate codes; INCONNU has no
            // code row at all.
            _Db.Sql("INSERT INTO code (no_code, code, type) VALUES (7000701, 'H7-38', 0), (7000702, 'H7-39', 0), (7000703, 'H7B-38', 0), (7000704, 'H7-DBL', 0), (7000705, 'H7-DBL', 0);" +
                "INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (7000711, 7000701, 7000140, 7000121), (7000712, 7000702, 7000140, 7000122), " +
                "(7000713, 7000703, 7000141, 7000121), (7000714, 7000704, 7000140, 7000122), (7000715, 7000705, 7000140, 7000122);" +
                "INSERT INTO entinvbar (no_entinvbar, libelle, no_magasin, no_invent) VALUES (7000601, 'h7 pda', 7000001, 7000501);" +
                "INSERT INTO invcode (no_invcode, no_entinvbar, code, qte_d) VALUES (7000611, 7000601, 'H7-38', 3), (7000612, 7000601, 'H7-39', 2), " +
                "(7000613, 7000601, 'H7B-38', 1), (7000614, 7000601, 'INCONNU', 1), (7000615, 7000601, 'H7-DBL', 5)");

            // Assigned inside the lambda so the run's result can be checked outside the log
            // capture.
            CronTache.CronTacheRunOutArgs r = null;
            // Only the first run's log is checked; the second run's log is thrown away.
            string journal = Journal.Capturer(() => r = Lancer("MAJINVBAR", ""));
            Journal.Capturer(() => Lancer("MAJINVBAR", "")); // déjà reporté : rien ne change

            Assert.False(r.IsError, r.Message);
            // Only the two valid codes add to the counts: 3 for size 38 and 2 for size 39, and the
            // second run adds nothing more.
            Assert.Equal(new[] { "7000201 3", "7000202 2" }, _Db.Lignes("SELECT ia.no_article, ia.qsi FROM invnewarticle ia JOIN invmagasin im USING(no_invmagasin) WHERE im.no_invent = 7000501 ORDER BY 1"));
            Assert.Contains("Liste des codes barres inconnus dans l'inventaire : INCONNU", journal);
            Assert.Contains("Liste des codes barres en doublons ou de type \"double\" : H7-DBL", journal);
            Assert.Contains("Les modèles suivants ne font pas partir de l'inventaire", journal);
            // qte_m records the quantity actually carried over to the inventory, so rejected lines
            // keep 0.
            Assert.Equal(new[] { "H7-38 3", "H7-39 2", "H7B-38 0", "INCONNU 0", "H7-DBL 0" }, _Db.Lignes("SELECT code, qte_m FROM invcode WHERE no_entinvbar = 7000601 ORDER BY no_invcode"));
        }

        /// <summary>
        /// Selects the members of stores A and B (Add = true) and then removes member 7000802 (Add
        /// = false); each selected member gets a 10 voucher in currency 7000160.
        /// </summary>
        SMSAutoOptions OptionsSMS()
        {
            SMSAutoOptions o = new SMSAutoOptions { GenererMailing = true };
            o.MailingParams.Message = "Les soldes commencent : 10 euros offerts !";
            o.MailingParams.Bons = new BonsMailing { GenerationBon = true, NoMonnaies = 7000160, Montant = 10 };
            o.MailingParams.Filters.Add(new MailingFilter { Add = true, XMLFilter = "<Filtre><Critere Nom=\"Magasin\" ExclureTout=\"true\"><Inclure>7000001</Inclure><Inclure>7000002</Inclure></Critere></Filtre>" });
            o.MailingParams.Filters.Add(new MailingFilter { Add = false, XMLFilter = "<Filtre><Critere Nom=\"Membre\" ExclureTout=\"true\"><Inclure>7000802</Inclure></Critere></Filtre>" });
            return o;
        }

        [Fact]
        public void LesClientsChoisisRecoiventLeSmsEtUnBonEtLeMailingEstEnregistre()
        {
            // Anne (A) et Paul (B) sont dans les magasins choisis, Paul est retiré ; Léa n'a pas de téléphone, Jean est supprimé, Marc est à C.
            _Db.Sql("INSERT INTO membre (no_membre, nom, prenom, tel, no_magasin, quarantaine) VALUES (7000801, 'martin', 'anne', '06 01 02 03 04', 7000001, 0), " +
                "(7000802, 'durand', 'paul', '0605060708', 7000002, 0), (7000803, 'petit', 'lea', '', 7000001, 0), (7000804, 'roux', 'jean', '0699999999', 7000001, 1), " +
                "(7000805, 'leroy', 'marc', '0611111111', 7000003, 0)");
            string ancien = Environment.GetEnvironmentVariable("RALRIFEN_SMS");
            CronTache.CronTacheRunOutArgs r;
            string[] sms;
            // Starts a local SMS gateway process that records the messages it is sent and returns
            // them on a GET to /sms.
            using (Remplacant passerelle = new Remplacant("mono", "stubs/PasserelleSMS/bin/Debug/net48/PasserelleSMS.exe", "{1} {0}"))
            {
                Environment.SetEnvironmentVariable("RALRIFEN_SMS", passerelle.Adresse + "/sms");
                try { r = Lancer("SMS et Mailing automatique", OptionsSMS().ToXml()); }
                finally { Environment.SetEnvironmentVariable("RALRIFEN_SMS", ancien); }
                // Read back before the gateway is disposed, since the recorded messages live in
                // that process.
                using (WebClient web = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                    sms = web.DownloadString(passerelle.Adresse + "/sms").Trim().Split('\n');
            }

            Assert.False(r.IsError, r.Message);
            // Only member 7000801 is counted as chosen: 7000802 is removed by the filter, 7000803
            // has no phone, 7000804 is in quarantine and 7000805 belongs to store C.
            Assert.Equal("1 SMS envoyé(s) sur 1 client(s) choisi(s), 1 bon(s) de 10 généré(s).", r.Message);
            // The first two tab-separated fields of the recorded line are skipped; the number
            // arrives with its spaces removed.
            Assert.Equal("0601020304\tLes soldes commencent : 10 euros offerts !", string.Join("\t", sms.Single().Split('\t').Skip(2)));
            // One voucher for the chosen member at store A: amount 10, type_bon 2, valid for 30
            // days, with a code of type 2.
            Assert.Equal(new[] { "7000801 7000001 7000160 10.0000 2 " + DateTime.Today.AddDays(30).ToString("yyyy-MM-dd") + " 2" },
                _Db.Lignes("SELECT b.no_membre, b.no_magasin, b.no_monnaies, b.montant, b.type_bon, to_char(b.date_validite, 'YYYY-MM-DD'), c.type FROM bon b JOIN code c USING(no_code) WHERE b.no_membre BETWEEN 7000800 AND 7000899"));
            // The mailing (type 1) keeps the message and one member line, marked as sent and
            // linked to the voucher created for that member.
            Assert.Equal(new[] { "1 Les soldes commencent : 10 euros offerts ! 7000801 True True" }, _Db.Lignes("SELECT m.type, m.message, mm.no_membre, mm.envoye, mm.no_bon = b.no_bon FROM mailing m " +
                "JOIN mailingmembre mm USING(no_mailing) JOIN bon b ON (b.no_membre = mm.no_membre) WHERE mm.no_membre BETWEEN 7000800 AND 7000899"));
        }

        /// <summary>
        /// Options with no voucher currency and no member filter at all.
        /// </summary>
        [Fact]
        public void DesOptionsSMSIncompletesSontRefuseesSansRienEnvoyer()
        {
            SMSAutoOptions o = OptionsSMS();
            o.MailingParams.Bons.NoMonnaies = null;
            o.MailingParams.Filters.Clear();
            CronTache.CronTacheRunOutArgs r = Lancer("SMS et Mailing automatique", o.ToXml());

            Assert.True(r.IsError);
            // Both problems are reported in the same message, joined by " ; ".
            Assert.Contains("La monnaie du bon n'est pas définie ; Aucun client n'est sélectionné", r.Message);
            // Scalar returns count(*) as a long, hence 0L; no voucher may be created when the
            // options are refused.
            Assert.Equal(0L, _Db.Scalar("SELECT count(*) FROM bon WHERE no_membre BETWEEN 7000800 AND 7000899"));
        }

        /// <summary>
        /// Dress returns from F1 (gdefectueux 0) become stock adjustments; pull returns from F2
        /// (gdefectueux 1) become a return to the supplier.
        /// </summary>
        [Fact]
        public void LesDefectueuxRepris_DeviennentDesAjustementsOuDesRetoursFournisseurParMagasin()
        {
            // Robe (F1 : ajustement) reprise défectueuse 1 + 2 à A, 1 à B ; pull (F2 : retour) 1 à A ; veste (deux fournisseurs) 1 à A ;
            // ne comptent pas : une reprise non défectueuse, une déjà traitée, une non validée, une vente.
            _Db.Sql("INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pa, pa_hc, pamp, pva) VALUES (7000201, 7000140, 7000121, 7000001, 5, 20, 18, 19, 50), " +
                "(7000203, 7000140, 7000122, 7000002, 4, 20, 18, 19, 50), (7000208, 7000142, 7000121, 7000001, 2, 30, 28, 29, 70), (7000209, 7000143, 7000121, 7000001, 2, 30, 28, 29, 70);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, no_article, no_critmod, qt_vte, date_vte, maj, defectueux, gdefectueux, taxe1) VALUES " +
                "(7000321, 0, 7000201, 7000140, -1, current_date, 2, true, false, 1.2), (7000322, 0, 7000201, 7000140, -2, current_date, 2, true, false, 1.2), " +
                "(7000323, 0, 7000203, 7000140, -1, current_date, 2, true, false, 1.2), (7000324, 0, 7000208, 7000142, -1, current_date, 2, true, false, 1.2), " +
                "(7000325, 0, 7000201, 7000140, -1, current_date, 2, false, false, 1.2), (7000326, 0, 7000201, 7000140, -1, current_date, 2, true, true, 1.2), " +
                "(7000327, 0, 7000201, 7000140, -1, current_date, 0, true, false, 1.2), (7000328, 0, 7000201, 7000140, 1, current_date, 2, true, false, 1.2), " +
                "(7000329, 0, 7000209, 7000143, -1, current_date, 2, true, false, 1.2);" +
                "UPDATE article SET stock = CASE no_article WHEN 7000201 THEN 5 WHEN 7000203 THEN 4 ELSE 2 END WHERE no_article IN (7000201, 7000203, 7000208, 7000209)");

            // Runs with empty arguments.
            CronTache.CronTacheRunOutArgs r = Lancer("Gestion des défectueux", "");

            Assert.False(r.IsError, r.Message);
            // Three vouchers are created: adjustments at A and at B, and the return to F2 at A.
            Assert.Equal(3, r.Message.Split(new[] { "Création du bon " }, StringSplitOptions.None).Length - 1);
            // The return to F2 carries flag_type 133 and the supplier; adjustments carry 131 and
            // no supplier. Defective quantities are added up per article, so 1 + 2 gives -3.
            // pa_hc, pa and pv are copied from the article's pa_hc, pamp and pva (18, 19, 50 for
            // the dress). The jacket, whose brand has two suppliers, gets no voucher.
            Assert.Equal(new[] { "1 7000112 133 2 8 -1 28.0000 29.0000 70.0000", "1 - 131 2 1 -3 18.0000 19.0000 50.0000", "2 - 131 2 3 -1 18.0000 19.0000 50.0000" },
                _Db.Lignes("SELECT e.no_magasin - 7000000, e.no_fournisseur, e.flag_type, e.maj, d.no_article - 7000200, d.qt_liv, d.pa_hc, d.pa, d.pv FROM entmvt e JOIN ligmvt l USING(no_entmvt) " +
                "JOIN detmvt d USING(no_ligmvt) WHERE e.no_magasin IN (" + Magasins + ") ORDER BY 1, 2"));
            // Only the lines that were processed are now flagged (21–24), together with 26, which
            // already was; 25 (not defective), 27 (maj 0), 28 (positive quantity) and the jacket's
            // 29 stay unflagged.
            Assert.Equal(new[] { "21", "22", "23", "24", "26" }, _Db.Lignes("SELECT no_detvte - 7000300 FROM detvte WHERE no_detvte BETWEEN 7000321 AND 7000329 AND gdefectueux ORDER BY 1"));
            // Stocks drop by the processed quantities: 5-3=2, 4-1=3, 2-1=1; the jacket stays at 2.
            Assert.Equal(new[] { "1 2", "3 3", "8 1", "9 2" }, Stocks(7000201, 7000203, 7000208, 7000209));
            // A second run finds nothing left to process.
            Assert.Contains("Aucun défectueux à traiter", Lancer("Gestion des défectueux", "").Message);
        }

        /// <summary>
        /// Card H7C1 was used at A two days ago and card H7C2 at B forty days ago, so only the
        /// first counts as recent.
        /// </summary>
        [Fact]
        public void LesCartesSontEnvoyeesAuFournisseurMobileQuiRendSesPoints()
        {
            // La carte d'Anne a servi à A il y a 2 jours, celle de Paul à B il y a 40 jours.
            _Db.Sql("INSERT INTO membre (no_membre, nom, prenom, mail) VALUES (7000801, 'martin', 'anne', 'anne@h7.test'), (7000802, 'durand', 'paul', 'paul@h7.test');" +
                "INSERT INTO carte (no_carte, code, no_membre, points) VALUES (7000811, 'H7C1', 7000801, 10), (7000812, 'H7C2', 7000802, 20);" +
                "INSERT INTO entvte (no_entvte, no_magasin, date_vte) VALUES (7000821, 7000001, current_date - 2), (7000822, 7000002, current_date - 40);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, no_carte) VALUES (7000831, 7000821, 7000811), (7000832, 7000822, 7000812)");
            // Both stores A and B are selected, so the card used forty days ago is left out of a
            // normal run only because of its date.
            CronArgsFidelisa args = new CronArgsFidelisa();
            args.Magasins.AddRange(new[] { A.ToString(), B.ToString() });
            using (Remplacant fidelisa = new Remplacant("python3", "stubs/Fidelisa/Fidelisa.py", "{0} 127.0.0.1:{1}"))
            {
                // The host and provider keys are read from params_base, and Nettoyage removes them
                // again through its 'fidelisa%' pattern.
                _Db.Sql("INSERT INTO params_base (params_key, params_value) VALUES ('fidelisahost', '" + fidelisa.Adresse + "'), ('fidelisaprovider', 'h7'), ('fidelisaproviderkey', 'k7')");
                // A normal run sends only the recently used card and has no new points balance to
                // bring back.
                Assert.Equal("1 carte(s) envoyée(s), 0 solde(s) de points mis à jour.", Lancer("Gestion des cartes sur mobiles", args.ToXml()).Message);
                using (WebClient web = new WebClient())
                {
                    web.Headers["X-Provider"] = "h7";
                    web.Headers["X-Provider-Key"] = "k7";
                    // Changes H7C1's points on the service's side, with the same provider headers
                    // the task uses, so the next run has a balance to bring back.
                    web.UploadString(fidelisa.Adresse + "/cartes/H7C1?points=35", "PUT", "");
                }
                // Full sends every card of the selected stores, whatever its last use.
                args.Full = true;
                Assert.Equal("2 carte(s) envoyée(s), 1 solde(s) de points mis à jour.", Lancer("Gestion des cartes sur mobiles", args.ToXml()).Message);
                // The service stores the received cards in a file named after the provider.
                Assert.Contains("\"H7C2\"", File.ReadAllText(Path.Combine(fidelisa.Dossier, "h7.json")));
            }
            // The points changed on the service side (35) are written back to H7C1; H7C2 keeps 20.
            Assert.Equal(new[] { "H7C1 35", "H7C2 20" }, _Db.Lignes("SELECT code, points FROM carte WHERE no_carte IN (7000811, 7000812) ORDER BY 1"));
        }

        /// <summary>
        /// The invoicing is started by the server at startup, not by a plugin entry, so this test
        /// starts a daemon of its own.
        /// </summary>
        [Fact]
        public void LeServeurFactureAuDemarrageLesDebitsDeLaDernierePeriodeEchue()
        {
            // Une vente à Marc hier (période échue) et une aujourd'hui (période en cours) ; facturation journalière de tous les débits.
            _Db.Sql("INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays) VALUES (7000901, '3 rue h7', '75002', 'paris', 1949696);" +
                "INSERT INTO familleclient (no_familleclient, no_adresses, flag) VALUES (7000902, 7000901, 0);" +
                "INSERT INTO membre (no_membre, no_familleclient, chef, nom, prenom, mail) VALUES (7000903, 7000902, true, 'leroy', 'marc', 'marc@h7.test');" +
                "INSERT INTO carte (no_carte, code, no_membre) VALUES (7000904, 'H7F', 7000903);" +
                "INSERT INTO entvte (no_entvte, no_magasin, date_vte) VALUES (7000905, 7000001, current_date - 1), (7000915, 7000001, current_date);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, no_carte) VALUES (7000906, 7000905, 7000904), (7000916, 7000915, 7000904);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, no_article, no_critmod, qt_vte, date_vte, maj, pvtht, pvtttc, taxe1, code_tva, tva) VALUES " +
                "(7000907, 7000906, 7000201, 7000140, 1, current_date - 1, 2, 50, 60, 1.2, 1, 10), (7000917, 7000916, 7000201, 7000140, 1, current_date, 2, 50, 60, 1.2, 1, 10);" +
                "INSERT INTO params_base (params_key, params_value) VALUES ('autofactdebit', 'true'), ('factdebitinterval', 'Journaliere'), ('factdebitonlycredit', 'false')");

            // Each call starts a fresh daemon with the stock routines joined, and runs one pass:
            // the event is already set and the wait is zero. The log of that pass is returned.
            Func<string> battement = () => Journal.Capturer(() =>
            {
                ReplicationDaemon daemon = Hote.DemarrerServeur(_Db.Pool, new ProgressTraitment());
                Hote.JoindreRoutinesStock(daemon, new ProgressTraitment());
                daemon.Executer(new ManualResetEvent(true), TimeSpan.Zero);
            });
            string journal = battement();
            // The second pass must not invoice yesterday's sale a second time.
            battement(); // la vente d'hier est déjà facturée

            // Only one invoice may exist for the company.
            List<string> factures = _Db.Lignes("SELECT annee, codefacture, no_membre, no_societee, pvtht, pvtttc, ac_nom, signature <> '' FROM facture WHERE no_societee = 7000161");
            // The invoice is for member 7000903, totals 50 / 60, and has a non-empty signature;
            // ac_nom shows the surname in upper case followed by the capitalised first name. The
            // invoice code is read from the row itself.
            Assert.Equal(new[] { DateTime.Today.Year + " " + factures.Single().Split(' ')[1] + " 7000903 7000161 50.0000 60.0000 LEROY Marc True" }, factures);
            // Only yesterday's sale line is invoiced; today's belongs to the period still running.
            Assert.Equal(new[] { "7000906" }, _Db.Lignes("SELECT lf.no_ligvte FROM ligvtefacture lf JOIN facture f USING(no_facture) WHERE f.no_societee = 7000161"));
            long code = long.Parse(factures.Single().Split(' ')[1]);
            Assert.Matches(@"Création de \d+ factures de ventes au détail : '\d{4}-\d{4}-\d{6}'", journal);
            // The log shows the code as year-low-high: the low 14 bits of codefacture as four
            // digits and the remaining high bits as six digits.
            Assert.Contains(string.Format("'{0}-{1:0000}-{2:000000}'", DateTime.Today.Year, code & 0x3FFF, code >> 14), journal);
        }

        /// <summary>
        /// Reads each entry's required right from the table below; null means the entry asks for no
        /// right.
        /// </summary>
        [Fact]
        public void LesEntreesDemandentLeursDroitsEtAucuneLicence()
        {
            Dictionary<string, CSTRights?> droits = new Dictionary<string, CSTRights?>
            {
                { "Réapprovisionnement par stocks d'alerte", null },
                { "Localisation de villes", CSTRights.UrMembreNonMenuMembreNonAdmin },
                { "Préparation d'inventaire", CSTRights.Parameter037UrReappro005InvImpressionPrepInv },
                { "SMS et Mailing automatique", CSTRights.Parameter037UrMailing001SMSauto },
                { "Gestion des défectueux", CSTRights.Parameter037UrReappro006CronDefect },
                { "MAJINVBAR", CSTRights.Parameter037UrReappro005InvImport },
                { "Gestion des cartes sur mobiles", CSTRights.OpeCommerciale },
            };
            // An environment whose rights object grants nothing.
            RepEnvironment sansDroits = _Daemon.CreateEnvironment("", "", new Rights(false));
            foreach (KeyValuePair<string, CSTRights?> d in droits)
            {
                PluginEntry entree = _Daemon.Plugins.SearchEntry(d.Key);
                // An entry that needs no right must pass the check even with empty rights.
                if (d.Value == null)
                    entree.Verifier(new Rights(false), null);
                else
                {
                    // Running the entry in an environment without rights is refused before the
                    // task does any work.
                    Assert.Throws<UnauthorizedAccessException>(() => Lancer(d.Key, "", sansDroits));
                    // Granting only the listed right is enough; the check passes with a null
                    // licence.
                    entree.Verifier(new Rights(d.Value.Value), null); // pas de licence : aucune n'est demandée
                }
            }
        }
    }
}
