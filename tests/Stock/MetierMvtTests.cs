/*
 * Integration tests that drive the stock-voucher API end to end against a shared test database,
 * then check the result by reading the article counters and the voucher tables with plain SQL. The
 * constructor first runs the cleanup script and then reseeds a fixed set of rows in a reserved id
 * range. Next it builds a business context whose user parameters fix the entry, transfer-price and
 * shop-price policies that the vouchers inherit. Each test creates, saves, validates, transfers,
 * cancels or clones vouchers through the static and instance methods of the voucher class. Dispose
 * runs the same cleanup script. The helpers return their columns in a fixed order, and the tests
 * index into those positions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using logger;
using norteRo.Metier.Mouvement;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;
using Xunit;
using Mvt = norteRo.Metier.Mouvement.MetierMvt;
using Ligne = norteRo.Metier.Mouvement.MetierMvt.MvtTransfert.TypeLigneAffiche;

namespace Ralrifen.Tests.Stock
{
    /// <summary>
    /// Les bons de stock (MetierMvt, 007) sur la base de test : saisie dans la grille des tailles, validation, transferts depuis les
    /// commandes internes, les réceptions en attente et les codes barres, contrôles, reliquats, annulation et copies, commandes liées.
    /// Un dépôt (D) et deux boutiques (N, S) d'une société, une franchise (F) d'une autre ; un modèle en S/M/L, une déclinaison
    /// à prix unique (Rouge) et une à prix par taille (Bleu) ; 10 pièces par taille au dépôt, 2 à N, rien à S (et pas d'article S/L).
    /// </summary>
    [Collection("db")]
    public class MetierMvtTests : IDisposable
    {
        /// <summary>
        /// These ids must match the literal ids in the seed and cleanup SQL. Magasins must list
        /// exactly D, N, S and F, because it is pasted into every IN clause that scopes deletes and
        /// assertions to this fixture's stores.
        /// </summary>
        const long D = 4701, N = 4702, S = 4703, F = 4704, Collection = 4711, Rouge = 4741, Bleu = 4742, Fournisseur = 4751, Cde = 4761, Cde2 = 4762;
        const string Magasins = "4701, 4702, 4703, 4704";

        /// <summary>
        /// Shared database fixture, used for raw SQL outside the business context (seeding,
        /// cleanup, direct updates).
        /// </summary>
        readonly DbFixture _Db;
        /// <summary>
        /// Business context through which every voucher call and every read helper goes; its user
        /// parameters hold the policies set in the constructor.
        /// </summary>
        readonly ContexteMetier _Ctx;

        public MetierMvtTests(DbFixture db)
        {
            // The cleanup script runs before the inserts, so rows left by an interrupted earlier
            // run cannot clash with the fixed primary keys. Article numbers follow 47000 +
            // variant*100 + store*10 + size: Rouge at N in size M is 47000+100+20+2 = 47122. Stock
            // is 10 at D, 2 at N, 0 elsewhere, and S has no size L. Prices depend on the variant:
            // pamp is 11 for Rouge and 12 for Bleu, pva 31/32, pvb 26/27. The two orders hold
            // 10+10 of Rouge S/M and 4 of Rouge L.
            _Db = db;
            _Db.Sql(Nettoyage + @"
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (4791, 'euro', 'E');
INSERT INTO societe (no_societe, nom, no_pays) VALUES (4792, 't4 sa', 1949696), (4793, 't4 franchise', 1949696);
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_monnaies, no_societe, code_depot) VALUES
  (4701, 471, 't4 depot', 'lyon', 1949696, 4791, 4792, NULL), (4702, 472, 't4 nord', 'lille', 1949696, 4791, 4792, 4701),
  (4703, 473, 't4 sud', 'nice', 1949696, 4791, 4792, 4701), (4704, 474, 't4 franchise', 'metz', 1949696, 4791, 4793, 4701);
INSERT INTO collection (no_collection, libelle) VALUES (4711, 't4 ete');
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (4721, 't4 smll');
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (4722, 4721, 's', 1), (4723, 4721, 'm', 2), (4724, 4721, 'l', 3);
INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille, tailleenvente, tailleenachat) VALUES (4731, 't4tee', 't4 tee', 4721, 1, 1);
INSERT INTO critmod (no_critmod, no_modele, no_collection, libelle, pm) VALUES (4741, 4731, 4711, 'rouge', FALSE), (4742, 4731, 4711, 'bleu', TRUE);
INSERT INTO fournisseur (no_fournisseur, nom, code) VALUES (4751, 't4 fournisseur', 't4');
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pamp, pa, pa_hc, pva, pvb)
SELECT 47000 + c.i * 100 + m.j * 10 + t.k, c.no, t.no, m.no, CASE m.no WHEN 4701 THEN 10 WHEN 4702 THEN 2 ELSE 0 END, 10 + c.i, 11 + c.i, 9 + c.i, 30 + c.i, 25 + c.i
FROM (VALUES (1, 4741), (2, 4742)) AS c(i, no), (VALUES (1, 4701), (2, 4702), (3, 4703), (4, 4704)) AS m(j, no), (VALUES (1, 4722), (2, 4723), (3, 4724)) AS t(k, no)
WHERE NOT (m.no = 4703 AND t.no = 4724);
INSERT INTO code (no_code, code, type) VALUES (4771, 't4rs', 0), (4772, 't4rm', 0), (4773, 't4rl', 0), (4774, 't4bs', 0);
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (4781, 4771, 4741, 4722), (4782, 4772, 4741, 4723), (4783, 4773, 4741, 4724), (4784, 4774, 4742, 4722);
INSERT INTO entcde (no_entcde, no_fournisseur, no_magasin, no_collection, date_ent, libelle, maj) VALUES (4761, 4751, 4701, 4711, current_date, 't4 cde', 2), (4762, 4751, 4701, 4711, current_date, 't4 cde 2', 2);
INSERT INTO ligcde (no_ligcde, no_entcde, no_critmod) VALUES (4763, 4761, 4741), (4764, 4762, 4741);
INSERT INTO detcde (no_detcde, no_ligcde, no_article, qt_cde, pa, pa_hc, pv) VALUES (4765, 4763, 47111, 10, 10, 9, 30), (4766, 4763, 47112, 10, 10, 9, 30), (4767, 4764, 47113, 4, 10, 9, 30);");
            // The connection factory and the unlock callback both come from the fixture's pool, so
            // voucher code and test SQL share the same database.
            ParamsValues valeurs = new ParamsValues(new ParamsSet(), () => db.Pool.GetConnection(new ProgressTraitment()), db.Pool.Delock, "1", D.ToString(), "t4");
            // The seeded grid has three sizes, so every quantity list in these tests has three
            // entries.
            valeurs.LocalComportement.NombreMaxTaille = 3;
            // These four settings are the defaults for every voucher created here, unless a test
            // overrides them on the voucher or directly in mvtent. The default collection is the
            // one the first theory expects to find on each saved row.
            valeurs.LocalComportement.PolitiqueDeSaisie = (int)Mvt.PolitiqueDeSaisie.TransfertDirect;
            valeurs.LocalComportement.PolitiquePrixCession = (int)Mvt.PolitiquePrixCession.Pamp;
            valeurs.LocalComportement.PolitiquePrixBoutique = (int)Mvt.PolitiquePrixBoutique.PvDepot;
            valeurs.LocalComportement.CollectionDefaut = Collection.ToString();
            _Ctx = new ContexteMetier(new ProgressTraitment(), db.Pool) { UserParams = valeurs };
        }

        /// <summary>
        /// Rows are deleted from children to parents so foreign keys hold: details before lines,
        /// lines before voucher rows, voucher rows before their header. tralienbar and enttrabar
        /// are found through tracode, so they are removed before the tracode rows. Order, code and
        /// critcode rows are matched by the reserved 4700–4799 range instead of by store.
        /// </summary>
        const string Nettoyage = @"
DELETE FROM mvtdetdate WHERE no_mvtdet IN (SELECT d.no_mvtdet FROM mvtdet d JOIN mvtlig l USING(no_mvtlig) JOIN mvtmagasin m USING(no_mvtmagasin) WHERE m.no_magasin IN (" + Magasins + @"));
DELETE FROM mvtdet WHERE no_mvtlig IN (SELECT l.no_mvtlig FROM mvtlig l JOIN mvtmagasin m USING(no_mvtmagasin) WHERE m.no_magasin IN (" + Magasins + @"));
DELETE FROM mvtlig WHERE no_mvtmagasin IN (SELECT no_mvtmagasin FROM mvtmagasin WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM mvtmagasinlien WHERE no_mvtmagasinref IN (SELECT no_mvtmagasin FROM mvtmagasin WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM mvtcde WHERE no_entcde IN (4761, 4762); DELETE FROM mvtrec WHERE no_magasin IN (" + Magasins + @");
DELETE FROM mvtent WHERE no_mvtent IN (SELECT no_mvtent FROM mvtmagasin WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM mvtmagasin WHERE no_magasin IN (" + Magasins + @");
DELETE FROM tralienbar WHERE no_enttrabar IN (SELECT no_enttrabar FROM tracode WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM enttrabar WHERE no_enttrabar IN (SELECT no_enttrabar FROM tracode WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM tracode WHERE no_magasin IN (" + Magasins + @");
DELETE FROM detmvt WHERE no_ligmvt IN (SELECT no_ligmvt FROM ligmvt JOIN entmvt USING(no_entmvt) WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM ligmvt WHERE no_entmvt IN (SELECT no_entmvt FROM entmvt WHERE no_magasin IN (" + Magasins + @"));
DELETE FROM entmvt WHERE no_magasin IN (" + Magasins + @");
DELETE FROM detcde WHERE no_detcde BETWEEN 4700 AND 4799; DELETE FROM ligcde WHERE no_ligcde BETWEEN 4700 AND 4799; DELETE FROM entcde WHERE no_entcde BETWEEN 4700 AND 4799;
DELETE FROM critcode WHERE no_critcode BETWEEN 4700 AND 4799; DELETE FROM code WHERE no_code BETWEEN 4700 AND 4799;
DELETE FROM article WHERE no_critmod IN (4741, 4742); DELETE FROM critmod WHERE no_critmod IN (4741, 4742); DELETE FROM modele WHERE no_modele = 4731;
DELETE FROM libtaille WHERE no_grille_taille = 4721; DELETE FROM grille_taille WHERE no_grille_taille = 4721;
DELETE FROM fournisseur WHERE no_fournisseur = 4751; DELETE FROM collection WHERE no_collection = 4711;
DELETE FROM magasin WHERE no_magasin IN (" + Magasins + @"); DELETE FROM societe WHERE no_societe IN (4792, 4793); DELETE FROM monnaies WHERE no_monnaies = 4791;";

        /// <summary>
        /// Runs after each test, because xUnit creates a new instance per test. Each test therefore
        /// starts from the seeded state only.
        /// </summary>
        public void Dispose()
        {
            // The same script the constructor runs, so cleanup stays identical whether a run ends
            // normally or not.
            _Db.Sql(Nettoyage);
        }

        /// <summary>
        /// Returns whatever the context's SQLReader returns for a single-value query. Int converts
        /// it to int for count, maj and sum checks.
        /// </summary>
        object Scalar(string sql) { return _Ctx.SQLReader(sql); }
        int Int(string sql) { return Convert.ToInt32(Scalar(sql)); }

        /// <summary>stock / qt_dispo / qtraem / qcip d'un article (magasin, déclinaison, ordre de taille).</summary>
        int[] Article(long magasin, long critmod, int ordre)
        {
            // Stays null if the article row does not exist. This is how the S/L article, absent
            // from the seed, can only be read after a voucher creates it.
            int[] r = null;
            // Columns come back as [stock, qt_dispo, qtraem, qcip]; tests read index 0 for stock
            // and index 3 for qcip.
            _Ctx.SQLReader(string.Format("SELECT a.stock, a.qt_dispo, a.qtraem, a.qcip FROM article a JOIN libtaille lt USING(no_libtaille) WHERE a.no_magasin = {0} AND a.no_critmod = {1} AND lt.ordre = {2}", magasin, critmod, ordre),
                l => r = new[] { l.DataReader.GetInt32(0), l.DataReader.GetInt32(1), l.DataReader.GetInt32(2), l.DataReader.GetInt32(3) });
            return r;
        }

        decimal Pamp(long magasin, long critmod, int ordre)
        {
            // PAMP of one article, read as decimal so tests can compare it against exact decimal
            // arithmetic.
            return Convert.ToDecimal(Scalar(string.Format("SELECT a.pamp FROM article a JOIN libtaille lt USING(no_libtaille) WHERE a.no_magasin = {0} AND a.no_critmod = {1} AND lt.ordre = {2}", magasin, critmod, ordre)));
        }

        /// <summary>Les quantités d'un bon magasin par taille : qt_cde/qt_mvt/qt_mvtcde/qt_a.</summary>
        List<int[]> Details(long noMvtMagasin)
        {
            // Each element is [ordre, qt_cde, qt_mvt, qt_mvtcde, qt_a], sorted by variant and then
            // size order. The tests expect rows only for sizes with a quantity, so entering 1, 2,
            // 0 gives two rows.
            List<int[]> r = new List<int[]>();
            _Ctx.SQLReader("SELECT d.ordre, d.qt_cde, d.qt_mvt, d.qt_mvtcde, d.qt_a FROM mvtdet d JOIN mvtlig l USING(no_mvtlig) WHERE l.no_mvtmagasin = " + noMvtMagasin + " ORDER BY l.no_critmod, d.ordre",
                l => r.Add(new[] { l.DataReader.GetInt32(0), l.DataReader.GetInt32(1), l.DataReader.GetInt32(2), l.DataReader.GetInt32(3), l.DataReader.GetInt32(4) }));
            return r;
        }

        /// <summary>Un bon saisi dans la grille : le couple E → R (un seul magasin si E == R), une déclinaison, ses quantités par taille.</summary>
        Mvt Bon(Mvt.TypeUniversalMvt type, long e, long r, long critmod, params int[] qtes)
        {
            // Builds and saves a draft voucher without validating it, so the tests control when
            // stock moves.
            Mvt mvt = Mvt.CreateMvt(_Ctx, type);
            // Clears every store first, so only e and r end up selected; when e equals r the same
            // store is simply selected twice.
            mvt.SetAllMagasins(false);
            mvt.SetMagasins(e, true);
            mvt.SetMagasins(r, true);
            mvt.SetMvtEntLibelle("t4 " + type);
            // The variant is loaded before GetTransfert, as in every test, so the grid row for (e,
            // r, critmod) exists when quantities are set.
            mvt.LoadCritMod(_Ctx, critmod);
            mvt.GetTransfert(e, r, critmod).SetQuantites(_Ctx, qtes.ToList());
            // Saving persists the header, store rows and details; the first theory checks that maj
            // is still 0 afterwards.
            mvt.Sauvegarde(_Ctx, true);
            return mvt;
        }

        /// <summary>
        /// Single throws unless the voucher has exactly one row of that kind, so these helpers suit
        /// one sender-to-one receiver transfers only.
        /// </summary>
        long Reception(Mvt mvt) { return mvt.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.ReceptionStock).Single(); }
        long Emission(Mvt mvt) { return mvt.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.EmissionStock).Single(); }

        /// <summary>
        /// Each expected string lists the saved store rows as typeent:hex subtype:direction, sorted
        /// by typeent. Transfer types produce two rows and the other types produce one.
        /// </summary>
        [Theory]
        [InlineData(Mvt.TypeUniversalMvt.LD, N, N, "1:1001:1")]
        [InlineData(Mvt.TypeUniversalMvt.AE, S, S, "2:2082:1")]
        [InlineData(Mvt.TypeUniversalMvt.CP, D, D, "4:4100:0")]
        [InlineData(Mvt.TypeUniversalMvt.ET, N, N, "8:8103:0")]
        [InlineData(Mvt.TypeUniversalMvt.SCD, D, D, "16:10000:0")]
        [InlineData(Mvt.TypeUniversalMvt.CommandInterne, D, N, "32:200000:0")]
        [InlineData(Mvt.TypeUniversalMvt.EmissionTra, D, N, "64:400000:-1 128:800000:1")]
        [InlineData(Mvt.TypeUniversalMvt.ReceptionTra, N, S, "64:400000:-1 128:800000:1")]
        [InlineData(Mvt.TypeUniversalMvt.Devis, N, N, "160:a01000:0")]
        [InlineData(Mvt.TypeUniversalMvt.CdeClient, N, N, "176:b01000:0")]
        [InlineData(Mvt.TypeUniversalMvt.VteEnGros, D, D, "192:c00001:-1")]
        public void ChaqueSorteDeBonSeSaisitDansLaGrilleSEnregistreEtSeRelit(Mvt.TypeUniversalMvt type, long e, long r, string bons)
        {
            // Quantities 1, 2, 0 on Rouge for every voucher type, so the detail checks below are
            // the same across all cases.
            Mvt mvt = Bon(type, e, r, Rouge, 1, 2, 0);

            List<string> lus = new List<string>();
            // Besides the type triple, each row must still be a draft (maj 0) and carry the
            // default collection set in the constructor.
            _Ctx.SQLReader("SELECT typeent, to_hex(soustype), sens, maj, no_collection FROM mvtmagasin WHERE no_mvtent = " + mvt.GetMvtEntNoMvtEnt() + " ORDER BY typeent",
                l => { lus.Add(l.DataReader.GetInt32(0) + ":" + l.DataReader.GetString(1) + ":" + l.DataReader.GetInt32(2)); Assert.Equal(0, l.DataReader.GetInt32(3)); Assert.Equal(Collection, l.DataReader.GetInt64(4)); });
            Assert.Equal(bons, string.Join(" ", lus));
            foreach (long no in mvt.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.Aucune))
            {
                // After a save alone, the entered quantities are in qt_cde and qt_mvt is still 0
                // on every store row; size L has no detail row.
                Assert.Equal(new[] { "1:1:0", "2:2:0" }, Details(no).Select(d => d[0] + ":" + d[1] + ":" + d[2]));
            }
            // chaque détail pointe l'article de son magasin, avec un prix d'achat
            Assert.Equal(0, Int("SELECT count(*) FROM mvtdet d JOIN mvtlig l USING(no_mvtlig) JOIN mvtmagasin m USING(no_mvtmagasin) JOIN article a USING(no_article) " +
                "WHERE m.no_mvtent = " + mvt.GetMvtEntNoMvtEnt() + " AND (a.no_magasin <> m.no_magasin OR d.paht IS NULL)"));

            // Reloading by header must give back the configured type. A ReceptionStock voucher
            // reads back as EmissionStock; every other type comes back unchanged.
            Mvt relu = Mvt.LoadFromMetierMvtEnt(_Ctx, mvt.GetMvtEntNoMvtEnt().ToString());
            Assert.Equal(mvt.GetMvtEntTypeEntConfiguration() == Mvt.TypeRealMvt.ReceptionStock ? Mvt.TypeRealMvt.EmissionStock : mvt.GetMvtEntTypeEntConfiguration(), relu.GetMvtEntTypeEntConfiguration());
            relu.LoadCritMod(_Ctx, Rouge);
            // The grid rebuilt from the database shows 1, 2, 0 again, including the size that has
            // no detail row.
            Assert.Equal(new List<int> { 1, 2, 0 }, relu.GetTransfert(e, r, Rouge).GetQuantites());
            // Loading through one of the store rows reaches the same header as loading by the
            // header id.
            Mvt parMagasin = Mvt.LoadFromMetierMvtMagasin(_Ctx, mvt.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.Aucune)[0].ToString());
            Assert.Equal(mvt.GetMvtEntNoMvtEnt(), parMagasin.GetMvtEntNoMvtEnt());
        }

        [Fact]
        public void UnTransfertValideSortLeStockDeLEmetteurLEntreChezLeRecepteurAvecSonPampEtUneSeuleFoisSaDisponibilite()
        {
            // D sends 2 S and 3 M of Rouge to N.
            Mvt mvt = Bon(Mvt.TypeUniversalMvt.EmissionTra, D, N, Rouge, 2, 3, 0);
            Mvt.MvtPrixTra prix = mvt.GetPrixTra(D, N, Rouge);
            // With the Pamp policy, the transfer price is Rouge's PAMP at the depot, 10 + 1 = 11.
            Assert.Equal(11m, prix.PVMagE); // PAMP du dépôt x coefficient 1

            mvt.SetValideMvt(_Ctx);

            // min(maj) = 2 means every store row of the voucher was validated in one call.
            Assert.Equal(2, Int("SELECT min(maj) FROM mvtmagasin WHERE no_mvtent = " + mvt.GetMvtEntNoMvtEnt()));
            // The sender's stock and availability both fall by the quantity sent: 10 − 2 = 8 and
            // −2.
            Assert.Equal(new[] { 8, -2, 0, 0 }, Article(D, Rouge, 1));
            Assert.Equal(new[] { 7, -3, 0, 0 }, Article(D, Rouge, 2));
            // The receiver gains the same quantities in stock (2 + 2 = 4) and in availability,
            // counted once only.
            Assert.Equal(new[] { 4, 2, 0, 0 }, Article(N, Rouge, 1));
            Assert.Equal(new[] { 5, 3, 0, 0 }, Article(N, Rouge, 2));
            // After validation, every reception detail has qt_mvt equal to qt_cde.
            Assert.All(Details(Reception(mvt)), d => Assert.Equal(d[1], d[2]));
            // 47121 is Rouge, N, size S; its pva of 30 + 1 = 31 matches the depot's seeded pva.
            Assert.Equal(31m, Convert.ToDecimal(Scalar("SELECT pva FROM article WHERE no_article = 47121"))); // prix de vente du dépôt
        }

        [Fact]
        public void UneReceptionEnAttenteDuControleRecepteurEstRecueParMiseTransfert()
        {
            Mvt mvt = Mvt.CreateMvt(_Ctx, Mvt.TypeUniversalMvt.EmissionTra);
            // Under this policy, validation completes only the sending side; the receiving row
            // waits for a separate control step.
            mvt.SetMvtEntPolitiqueDeSaisie(Mvt.PolitiqueDeSaisie.TransfertDirectEmetteurControleRecepteur);
            mvt.SetAllMagasins(false); mvt.SetMagasins(D, true); mvt.SetMagasins(N, true);
            mvt.LoadCritMod(_Ctx, Rouge);
            mvt.GetTransfert(D, N, Rouge).SetQuantites(_Ctx, new List<int> { 2, 3, 0 });
            mvt.Sauvegarde(_Ctx, true);
            mvt.SetValideMvt(_Ctx);
            // Sorted by typeent, one row is validated (2) and the other is left at 1. The
            // assertion after MiseTransfert shows that the reception is the row that then reaches
            // 2.
            Assert.Equal("2 1", Scalar("SELECT string_agg(maj::text, ' ' ORDER BY typeent) FROM mvtmagasin WHERE no_mvtent = " + mvt.GetMvtEntNoMvtEnt()));
            // The quantity sent is counted in qtraem until the receiver confirms it.
            Assert.Equal(new[] { 8, -2, 2, 0 }, Article(D, Rouge, 1)); // parti, en transit
            Assert.Equal(new[] { 2, 2, 0, 0 }, Article(N, Rouge, 1));  // pas encore reçu (qt_dispo annoncée)

            // The pending reception is confirmed by passing its id to MiseTransfert with today's
            // date and the default collection.
            ULogInfo info = Mvt.MiseTransfert(_Ctx, new List<long> { Reception(mvt) }, DateTime.Today, Collection, "t4 contrôle", -1, false, new List<long>());

            Assert.Equal(0, info.NbWarnings);
            Assert.Equal(2, Int("SELECT maj FROM mvtmagasin WHERE no_mvtmagasin = " + Reception(mvt)));
            // Confirmation clears qtraem at D and adds 2 to N's stock. N's qt_dispo stays 2
            // because it was already counted when the voucher was validated.
            Assert.Equal(new[] { 8, -2, 0, 0 }, Article(D, Rouge, 1));
            Assert.Equal(new[] { 4, 2, 0, 0 }, Article(N, Rouge, 1));
            // One mvtdetdate row is written per size with a quantity, here S and M.
            Assert.Equal(2, Int("SELECT count(*) FROM mvtdetdate d JOIN mvtdet USING(no_mvtdet) JOIN mvtlig l USING(no_mvtlig) WHERE l.no_mvtmagasin = " + Reception(mvt)));
        }

        [Fact]
        public void LesCommandesInternesDeviennentDesTransfertsLieesEtRenduesAuxCompteurs()
        {
            // Internal order from S to D for 1, 12 and 2. S has no L article in the seed, so
            // saving the order creates one to carry its qcip.
            Mvt ci = Bon(Mvt.TypeUniversalMvt.CommandInterne, D, S, Rouge, 1, 12, 2);
            ci.SetValideMvt(_Ctx);
            long noCi = ci.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.Aucune).Single();
            Assert.Equal(new[] { 1, 12, 2 }, new[] { Article(S, Rouge, 1)[3], Article(S, Rouge, 2)[3], Article(S, Rouge, 3)[3] }); // qcip (article S/L créé)

            // MiseTransfert turns the validated internal order into transfers using coefficient 1.
            Mvt.MiseTransfert(_Ctx, new List<long> { noCi }, DateTime.Today, Collection, "t4 transferts", 1m, false, new List<long>());

            // The totals now show all 15 ordered (1 + 12 + 2) as transferred, with nothing left
            // over, and the order itself is at maj 2.
            Assert.Equal("2:15:15:0", Scalar("SELECT maj || ':' || t_qt_cde || ':' || t_qt_mvtcde || ':' || t_qt_a FROM mvtmagasin WHERE no_mvtmagasin = " + noCi));
            // The order is linked to the two validated transfer rows that were created from it.
            Assert.Equal(2, Int("SELECT count(*) FROM mvtmagasinlien l JOIN mvtmagasin m ON m.no_mvtmagasin = l.no_mvtmagasinvers WHERE l.no_mvtmagasinref = " + noCi + " AND m.maj = 2 AND m.typeent IN (64, 128)"));
            // D's M stock goes to 10 − 12 = −2; the shortfall is not capped. S receives 12 M and 2
            // L.
            Assert.Equal(new[] { -2, 12, 2 }, new[] { Article(D, Rouge, 2)[0], Article(S, Rouge, 2)[0], Article(S, Rouge, 3)[0] });
            // Once the order is turned into transfers, its quantities leave qcip.
            Assert.Equal(new[] { 0, 0, 0 }, new[] { Article(S, Rouge, 1)[3], Article(S, Rouge, 2)[3], Article(S, Rouge, 3)[3] });
        }

        [Fact]
        public void LeJournalDeMiseTransfertDonneLesStocksNegatifsLaissesParLesTransfertsQuIlCree()
        {
            // Asks for 12 S when D holds 10, so the transfer created from it must leave D at −2.
            Mvt ci = Bon(Mvt.TypeUniversalMvt.CommandInterne, D, N, Rouge, 12, 1, 0); // 12 S demandés, 10 au dépôt
            ci.SetValideMvt(_Ctx);
            StringWriter journal = new StringWriter();
            // ULog.Sortie is static, so it is swapped for a StringWriter only for this call. The
            // finally block restores it so that other tests writing to the log are not affected.
            TextWriter sortie = ULog.Sortie;
            ULog.Sortie = journal;
            ULogInfo info;
            try { info = Mvt.MiseTransfert(_Ctx, ci.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.Aucune), DateTime.Today, Collection, "t4 negatif", 1m, false, new List<long>(), new ULog("t4 negatif")); }
            finally { ULog.Sortie = sortie; }

            Assert.Equal(-2, Article(D, Rouge, 1)[0]);
            // Only size S goes negative; M drops from 10 to 9, so there is a single warning.
            Assert.Equal(1, info.NbWarnings); // la seule ligne qui reste négative
            Assert.Contains("Modèles avec un stock négatif après le(s) mouvement(s)", journal.ToString());
            // A log line names the model code and the size label in upper case, followed by the
            // store.
            Assert.Contains("T4TEE S ,Magasin", journal.ToString());
            Assert.Contains("stock : -2", journal.ToString());
        }

        [Fact]
        public void LeControleDUneCommandeInterneParCodesBarresDonneLesEcartsPuisMetAJourLaCommande()
        {
            // Internal order D→N for 2 S and 3 M of Rouge, validated before scanning.
            Mvt ci = Bon(Mvt.TypeUniversalMvt.CommandInterne, D, N, Rouge, 2, 3, 0);
            ci.SetValideMvt(_Ctx);
            long noCi = ci.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.Aucune).Single();
            // Creates the scan header for an internal-order check; its first scan is t4rs ×3.
            // ReturnNo_Interne gives the new enttrabar id, which the next scans refer to.
            string no = _Ctx.SendToReplicateur(new Instructions { Mvt.EntTraBar("t4 controle", Collection.ToString(), DateTime.Today, 1m, Mvt.TypeUniversalMvt.ControleTraCI, "t4rs", 3, D.ToString(), N.ToString()) }).ReturnNo_Interne("enttrabar");
            // Per the seeded critcode rows, t4rm and t4rl are Rouge M and L, and t4bs is Bleu S;
            // t4zz matches no code.
            _Ctx.SendToReplicateur(new Instructions { Mvt.TraCode("t4rm", 1, D.ToString(), N.ToString(), no), Mvt.TraCode("t4rl", 1, D.ToString(), N.ToString(), no), Mvt.TraCode("t4bs", 1, D.ToString(), N.ToString(), no), Mvt.TraCode("t4zz", 4, D.ToString(), N.ToString(), no) });
            // The scan session is tied to the order by a direct insert, which is how
            // GetMetierDiffs finds the expected quantities.
            _Db.Sql(string.Format("INSERT INTO tralienbar (no_enttrabar, no_mvtmagasin) VALUES ({0}, {1})", no, noCi));

            List<Mvt.MetierDiff> diffs = Mvt.GetMetierDiffs(_Ctx, new List<string> { no });

            // S scanned 3 against 2 ordered gives a surplus of 1. M scanned 1 against 3 ordered
            // leaves 2 outstanding. t4zz is unknown, with quantity 4. Rouge L and Bleu S are not
            // on the order.
            Assert.Equal(new[] { "En surplus de réception s 1", "Reliquat de commande m 2", "Code barres inconnue  4", "Appartenant à aucun bon : Mag 471 -> Mag 472 l 1", "Appartenant à aucun bon : Mag 471 -> Mag 472 s 1" },
                diffs.Select(d => d.Erreur + " " + d.Taille[1] + " " + d.Qte));
            // For a known code the first ModCrit entry is the model code; for an unknown code it
            // is the scanned code itself.
            Assert.Equal(new[] { "t4tee", "t4zz", "t4tee" }, new[] { diffs[0].ModCrit[0], diffs[2].ModCrit[0], diffs[4].ModCrit[0] });

            // Applies the scans to the order; each of the four differences adds one warning.
            ULogInfo info = Mvt.MiseTransfertBarre(_Ctx, no, true, new List<long>());

            Assert.Equal(4, info.NbWarnings); // inconnu, reliquat, surplus, hors bon
            // Order details [ordre, qt_cde, qt_mvt, qt_mvtcde, qt_a]. Size S: 2 ordered, 3 moved,
            // 2 of them against the order. Size M: 3 ordered, 1 moved, 1 against it.
            Assert.Equal(new[] { "1:2:3:2:0", "2:3:1:1:0" }, Details(noCi).Select(d => string.Join(":", d)));
            Assert.Equal(new[] { 2, 0 }, new[] { Article(N, Rouge, 2)[3], Article(N, Rouge, 1)[3] }); // qcip : le reliquat M
            // N's stock rises by what was scanned: S 2 + 3 = 5, M 2 + 1 = 3, L 2 + 1 = 3. The
            // unknown code and Bleu S do not reach Rouge.
            Assert.Equal(new[] { 5, 3, 3 }, new[] { Article(N, Rouge, 1)[0], Article(N, Rouge, 2)[0], Article(N, Rouge, 3)[0] });
        }

        [Fact]
        public void UnReliquatSAnnuleOuRepartChezLEmetteurEnAvoir()
        {
            Mvt ci = Bon(Mvt.TypeUniversalMvt.CommandInterne, D, N, Rouge, 2, 3, 0);
            ci.SetValideMvt(_Ctx);
            long noCi = ci.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.Aucune).Single();
            // Cancelling what is still outstanding on a validated order adds one warning per size
            // that has a quantity.
            ULogInfo info = Mvt.AnnulationReliquat(_Ctx, noCi);
            Assert.Equal(2, info.NbWarnings); // les deux quantités annulées au journal
            // qt_a now equals qt_cde on each size, and nothing was moved.
            Assert.Equal(new[] { "1:2:0:0:2", "2:3:0:0:3" }, Details(noCi).Select(d => string.Join(":", d)));
            Assert.Equal(new[] { 0, 0 }, new[] { Article(N, Rouge, 1)[3], Article(N, Rouge, 2)[3] });

            // A transfer whose reception is left pending, so AvoirSurReliquat has something
            // outstanding to send back.
            Mvt tra = Mvt.CreateMvt(_Ctx, Mvt.TypeUniversalMvt.EmissionTra);
            tra.SetMvtEntPolitiqueDeSaisie(Mvt.PolitiqueDeSaisie.TransfertDirectEmetteurControleRecepteur);
            tra.SetAllMagasins(false); tra.SetMagasins(D, true); tra.SetMagasins(N, true);
            tra.LoadCritMod(_Ctx, Rouge);
            tra.GetTransfert(D, N, Rouge).SetQuantites(_Ctx, new List<int> { 2, 3, 0 });
            tra.Sauvegarde(_Ctx, true);
            tra.SetValideMvt(_Ctx);
            Mvt.AvoirSurReliquat(_Ctx, Reception(tra));
            // The credit adds two validated store rows linked to the pending reception.
            Assert.Equal(2, Int("SELECT count(*) FROM mvtmagasinlien l JOIN mvtmagasin m ON m.no_mvtmagasin = l.no_mvtmagasinvers WHERE l.no_mvtmagasinref = " + Reception(tra) + " AND m.soustype IN (x'402000'::int, x'802000'::int) AND m.maj = 2"));
            // Stock returns to where it was before the transfer: D back to 10, and N still holds
            // only its seeded 2.
            Assert.Equal(new[] { 10, 10, 2, 2 }, new[] { Article(D, Rouge, 1)[0], Article(D, Rouge, 2)[0], Article(N, Rouge, 1)[0], Article(N, Rouge, 2)[0] });
        }

        [Fact]
        public void UneSaisieParCodesBarresCreeEtValideLeTransfertEtSignaleLeCodeInconnu()
        {
            // Header of a scan session that creates a transfer. Its first code is typed in upper
            // case, yet the final assertion finds that row under the lower-case code.
            string no = _Ctx.SendToReplicateur(new Instructions { Mvt.EntTraBar("t4 saisie", Collection.ToString(), DateTime.Today, 1m, Mvt.TypeUniversalMvt.EmissionTra, "T4RS", 2, D.ToString(), N.ToString()) }).ReturnNo_Interne("enttrabar");
            _Ctx.SendToReplicateur(new Instructions { Mvt.TraCode("t4rm", 3, D.ToString(), N.ToString(), no), Mvt.TraCode("t4bs", 1, D.ToString(), N.ToString(), no), Mvt.TraCode("t4inconnu", 4, D.ToString(), N.ToString(), no) });

            // With false, the scans create and validate a transfer D→N instead of checking an
            // existing voucher.
            ULogInfo info = Mvt.MiseTransfertBarre(_Ctx, no, false, new List<long>());

            Assert.Equal(1, info.NbWarnings); // le code inconnu
            // Sizes from the scans: Rouge S 2 leaves D (10 − 2), Rouge M 3 reaches N (2 + 3), Bleu
            // S 1 reaches N (2 + 1).
            Assert.Equal(new[] { 8, -2, 0, 0 }, Article(D, Rouge, 1));
            Assert.Equal(new[] { 5, 3, 0, 0 }, Article(N, Rouge, 2));
            Assert.Equal(new[] { 3, 1, 0, 0 }, Article(N, Bleu, 1));
            Assert.Equal("2:1", Scalar("SELECT maj || ':' || quarantaine FROM enttrabar WHERE no_enttrabar = " + no));
            // Each known code ends with qte_m equal to its scanned quantity and maj 2. The unknown
            // code stays at 0:0.
            Assert.Equal("t4inconnu:0:0 t4rm:3:2 t4rs:2:2 t4bs:1:2", string.Join(" ", new[] { "t4inconnu", "t4rm", "t4rs", "t4bs" }.Select(c => c + ":" + Scalar("SELECT qte_m || ':' || maj FROM tracode WHERE code = '" + c + "'"))));
        }

        [Fact]
        public void UneListeDeCodesLusSurLeTransfertDUnTagCreeLesTransfertsDuPrestataire()
        {
            // Draft transfer D→S for 1 S and 1 M, left unvalidated so it can serve as the base for
            // the provider's transfer.
            Mvt mvt = Bon(Mvt.TypeUniversalMvt.EmissionTra, D, S, Rouge, 1, 1, 0);
            // Sets a tag on the reception row so the voucher can be loaded by tag.
            _Db.Sql("UPDATE mvtmagasin SET tag = 't4-0042' WHERE no_mvtmagasin = " + Reception(mvt));
            Mvt parTag = Mvt.LoadFromMetierMvtTag(_Ctx, "t4-0042");
            // Through the tag, the Transfert view lists only the tagged reception row.
            List<long> transfert = parTag.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.Transfert);
            Assert.Equal(new[] { Reception(mvt) }, transfert);

            ULog journal = null;
            // 't4rs ' with a trailing space and 't4rs' both count as size S, giving 2. t4rl adds
            // an L that S never had. t4absent matches no code. The log is null going in and is
            // created by the call.
            Mvt.MiseTransfertBarre(_Ctx, new List<Mvt.CodeQte> { new Mvt.CodeQte("t4rs ", 1), new Mvt.CodeQte("t4rs", 1), new Mvt.CodeQte("t4rl", 1), new Mvt.CodeQte("t4absent", 5) },
                transfert[0], ref journal, DateTime.Today, true, Mvt.TypeUniversalMvt.TSMS, "t4 prestataire", 1m, null);

            // Three warnings in all: the absent code plus the two sizes still outstanding on the
            // original transfer.
            Assert.Equal(1, journal.NbWarnings - 2); // le code absent (+ les deux reliquats du transfert d'origine)
            Assert.Equal(2, Int("SELECT qt_mvt FROM mvtdet d JOIN mvtlig l USING(no_mvtlig) JOIN mvtmagasin m USING(no_mvtmagasin) WHERE m.soustype = x'800002'::int AND m.no_magasin = 4703 AND d.ordre = 1"));
            // S receives 0 + 2 in size S and 1 in the new L article.
            Assert.Equal(new[] { 2, 2, 0, 0 }, Article(S, Rouge, 1));
            Assert.Equal(new[] { 1, 1, 0, 0 }, Article(S, Rouge, 3)); // article S/L créé par le transfert
            // The base transfer keeps t_qt_mvtcde at 0, so the scans did not draw on it.
            Assert.Equal(0, Int("SELECT t_qt_mvtcde FROM mvtmagasin WHERE no_mvtmagasin = " + Reception(mvt))); // le transfert d'origine reste en brouillon
        }

        [Fact]
        public void AnnulerUnBonValideRemetLesStocksLeCopierEnBrouillonNeBougeRienLeDeplacerLeRefaitAilleurs()
        {
            Mvt annule = Bon(Mvt.TypeUniversalMvt.EmissionTra, D, N, Rouge, 2, 3, 0);
            annule.SetValideMvt(_Ctx);
            // The voucher is reloaded from the database before cloning; the Annule clone reverses
            // a validated voucher.
            Mvt.LoadFromMetierMvtEnt(_Ctx, annule.GetMvtEntNoMvtEnt().ToString()).SetCloneMvt(_Ctx, Mvt.CloneType.Annule);
            Assert.Equal(new[] { 10, 10 }, new[] { Article(D, Rouge, 1)[0], Article(D, Rouge, 2)[0] });
            Assert.Equal(new[] { 2, 2 }, new[] { Article(N, Rouge, 1)[0], Article(N, Rouge, 2)[0] });
            Assert.Equal(2, Int("SELECT count(*) FROM mvtmagasin WHERE no_mvtent = " + annule.GetMvtEntNoMvtEnt() + " AND annulation"));
            // The cancelling rows carry negated totals, −(2 + 3) on each of the two rows, so the
            // sum is −10.
            Assert.Equal(-10, Int("SELECT sum(t_qt_cde) FROM mvtmagasin WHERE soustype IN (x'40ffff'::int, x'80ffff'::int) AND no_magasin IN (" + Magasins + ")"));
            Assert.Equal(2, Int("SELECT count(*) FROM mvtmagasinlien l JOIN mvtmagasin m ON m.no_mvtmagasin = l.no_mvtmagasinvers WHERE m.soustype IN (x'40ffff'::int, x'80ffff'::int) AND m.no_magasin IN (" + Magasins + ")"));

            Mvt brouillon = Bon(Mvt.TypeUniversalMvt.EmissionTra, D, N, Bleu, 1, 0, 0);
            // Cloning a draft as Brouillon gives a second draft. Two store rows per voucher makes
            // four maj 0 rows on Bleu, and no stock moves.
            Mvt.LoadFromMetierMvtEnt(_Ctx, brouillon.GetMvtEntNoMvtEnt().ToString()).SetCloneMvt(_Ctx, Mvt.CloneType.Brouillon);
            Assert.Equal(4, Int("SELECT count(*) FROM mvtmagasin m JOIN mvtlig l USING(no_mvtmagasin) WHERE l.no_critmod = 4742 AND m.maj = 0"));
            Assert.Equal(10, Article(D, Bleu, 1)[0]);

            Mvt deplace = Bon(Mvt.TypeUniversalMvt.EmissionTra, D, N, Rouge, 1, 0, 0);
            deplace.SetValideMvt(_Ctx);
            // The move clone undoes the validated D→N voucher and redoes it for D→S in the given
            // collection. D stays at 9, N returns to 2, and S receives 1.
            Mvt.LoadFromMetierMvtEnt(_Ctx, deplace.GetMvtEntNoMvtEnt().ToString()).SetCloneMvt(_Ctx, Mvt.CloneType.CollectionMagasin, Collection, D, S);
            Assert.Equal(new[] { 9, 2, 1 }, new[] { Article(D, Rouge, 1)[0], Article(N, Rouge, 1)[0], Article(S, Rouge, 1)[0] });
        }

        [Fact]
        public void AnnulerUneVenteEnGrosEnReprendLesLignesEnSensInverse()
        {
            // le clone relit le bon par GetTransfert(magasin, 0) (no_magasinlien NULL) : il doit retrouver les lignes du magasin
            Mvt bon = Bon(Mvt.TypeUniversalMvt.VteEnGros, D, D, Rouge, 0, 3, 0);
            // A wholesale sale within D of 3 M takes D's stock from 10 to 7.
            bon.SetValideMvt(_Ctx);
            Assert.Equal(7, Article(D, Rouge, 2)[0]);
            Mvt.LoadFromMetierMvtEnt(_Ctx, bon.GetMvtEntNoMvtEnt().ToString()).SetCloneMvt(_Ctx, Mvt.CloneType.Annule);
            // The cancelling voucher is the target of the link whose source is one of the
            // original's store rows.
            long annulation = Convert.ToInt64(Scalar("SELECT l.no_mvtmagasinvers FROM mvtmagasinlien l JOIN mvtmagasin m ON m.no_mvtmagasin = l.no_mvtmagasinref WHERE m.no_mvtent = " + bon.GetMvtEntNoMvtEnt()));
            // The only detail, size M, carries −3 in both qt_cde and qt_mvt, and D returns to 10.
            Assert.Equal(new[] { "2:-3:-3" }, Details(annulation).Select(d => d[0] + ":" + d[1] + ":" + d[2]));
            Assert.Equal(10, Article(D, Rouge, 2)[0]);
        }

        /// <summary>stock:qt_dispo:qvt:pamp des articles des deux déclinaisons au dépôt et à N.</summary>
        string Compteurs()
        {
            // Rows are sorted by article number and PAMP is formatted with the invariant culture,
            // so two snapshots compare equal only when every counter and PAMP is identical.
            List<string> r = new List<string>();
            _Ctx.SQLReader("SELECT no_article, stock, qt_dispo, qvt, pamp FROM article WHERE no_critmod IN (4741, 4742) AND no_magasin IN (4701, 4702) ORDER BY 1",
                l => r.Add(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}={1}:{2}:{3}:{4}", l.DataReader.GetInt64(0), l.DataReader.GetInt32(1), l.DataReader.GetInt32(2), l.DataReader.GetInt32(3), l.DataReader.GetDecimal(4))));
            return string.Join(" ", r);
        }

        [Theory]
        [InlineData(Mvt.TypeUniversalMvt.EmissionTra)]
        [InlineData(Mvt.TypeUniversalMvt.EmissionVteTra)]
        [InlineData(Mvt.TypeUniversalMvt.VteEnGros)]
        public void AnnulerUnBonValideRendLeStockLaDisponibiliteLesVentesEtLePampDAvantSaValidation(Mvt.TypeUniversalMvt type)
        {
            // N's Rouge PAMP is set to 5 (and Bleu S to 6) so that receptions change it in a way
            // the test can see.
            _Db.Sql("UPDATE article SET pamp = 5 WHERE no_critmod = 4741 AND no_magasin = 4702; UPDATE article SET pamp = 6 WHERE no_article = 47221"); // à N : Rouge à 5, Bleu S à 6
            string avant = Compteurs();
            // A wholesale sale runs within N itself; the other two types send D→N.
            long e = type == Mvt.TypeUniversalMvt.VteEnGros ? N : D;
            Mvt bon = Mvt.CreateMvt(_Ctx, type);
            bon.SetAllMagasins(false); bon.SetMagasins(e, true); bon.SetMagasins(N, true);
            // With a coefficient of 1.5 on the transfer price, the PAMP received at N differs from
            // the plain transfer case.
            if (type == Mvt.TypeUniversalMvt.EmissionVteTra) bon.SetMvtEntCoefPa(1.5m);
            // Each variant is loaded, filled and saved in turn on the same voucher, so both end up
            // on one header before validation.
            foreach (long critmod in new[] { Rouge, Bleu })
            {
                bon.LoadCritMod(_Ctx, critmod);
                bon.GetTransfert(e, N, critmod).SetQuantites(_Ctx, new List<int> { 2, 2, 0 });
                bon.Sauvegarde(_Ctx, true);
            }
            bon.SetValideMvt(_Ctx);
            Assert.NotEqual(avant, Compteurs());
            // Rouge has one price, so the PAMP covers all sizes: N holds 6 at 5 and receives 4 at
            // 11, so (30 + 44) / 10 = 7.4. With a coefficient of 1.5 the price is 16.5, so (30 +
            // 66) / 10 = 9.6.
            if (type != Mvt.TypeUniversalMvt.VteEnGros) Assert.Equal(type == Mvt.TypeUniversalMvt.EmissionTra ? 7.4m : 9.6m, Pamp(N, Rouge, 1)); // (6 x 5 + 4 reçus au prix de cession) / 10

            Mvt.LoadFromMetierMvtEnt(_Ctx, bon.GetMvtEntNoMvtEnt().ToString()).SetCloneMvt(_Ctx, Mvt.CloneType.Annule);

            // Cancelling must bring back every counter and PAMP exactly as captured before
            // validation.
            Assert.Equal(avant, Compteurs());
        }

        [Fact]
        public void UneVenteSurCommandesFournisseurReceptionneLesCommandesAuDepotUneFoisParReception()
        {
            // Starts from the first order, then adds and removes the second to check that the
            // order list follows both operations before it is added back for good.
            Mvt mvt = Mvt.CreateMvt(_Ctx, Mvt.TypeUniversalMvt.EmissionVteCdeTra, new[] { Cde.ToString() });
            mvt.AddBonCde(_Ctx, new[] { Cde2.ToString() });
            mvt.RemoveBonCde(_Ctx, new[] { Cde2.ToString() });
            Assert.Equal(new List<long> { Cde }, mvt.GetNoCdes());
            mvt.AddBonCde(_Ctx, new[] { Cde2.ToString() });
            mvt.SetOneFournisseurEnCde(true);
            mvt.SetMagasinReception(D);
            mvt.SetMvtCdeCoefPa(1.5m);
            mvt.SetAllMagasins(false); mvt.SetMagasins(D, true); mvt.SetMagasins(N, true);
            mvt.LoadCritMod(_Ctx, Rouge);
            // The ordered-quantity line sums both orders per size: 10 S and 10 M from the first, 4
            // L from the second.
            Assert.Equal(new List<int> { 10, 10, 4 }, mvt.GetTransfert(D, N, Rouge, Ligne.QtTotalCdeTra).GetQuantites());
            mvt.GetTransfert(D, N, Rouge).SetQuantites(_Ctx, new List<int> { 2, 3, 1 });
            mvt.Sauvegarde(_Ctx, true);
            mvt.SetValideMvt(_Ctx);

            // One validated depot reception per supplier order, each matching one of the two
            // orders.
            Assert.Equal(2, Int("SELECT count(*) FROM entmvt WHERE no_magasin = 4701 AND maj = 2 AND no_fournisseur = 4751"));
            Assert.Equal(2, Int("SELECT count(*) FROM mvtrec WHERE no_mvtent = " + mvt.GetMvtEntNoMvtEnt()));
            // Each reception detail points to its order detail. The price 13.5 equals the order's
            // pa_hc of 9 times the coefficient of 1.5.
            Assert.Equal("2:4765:13.5000 3:4766:13.5000 1:4767:13.5000", string.Join(" ", new[] { 47111, 47112, 47113 }.Select(a => Scalar("SELECT qt_liv || ':' || no_detcde || ':' || pa FROM detmvt WHERE no_article = " + a))));
            Assert.Equal(new[] { 10, 10, 10 }, new[] { Article(D, Rouge, 1)[0], Article(D, Rouge, 2)[0], Article(D, Rouge, 3)[0] }); // reçu puis réexpédié
            // N gains exactly what was sent: 2 + 2, 2 + 3, 2 + 1.
            Assert.Equal(new[] { 4, 5, 3 }, new[] { Article(N, Rouge, 1)[0], Article(N, Rouge, 2)[0], Article(N, Rouge, 3)[0] });
        }

        // ---- règles ----

        [Fact]
        public void LesPolitiquesDeLaCommandeInterneSontReprisesParSesTransferts()
        {
            Mvt ci = Bon(Mvt.TypeUniversalMvt.CommandInterne, D, N, Rouge, 1, 0, 0);
            // The policies are changed directly in mvtent after saving, to check that
            // MiseTransfert reads them from the order header and not from the context.
            _Db.Sql("UPDATE mvtent SET politiqueprixcession = 3, politiqueprixboutique = 0 WHERE no_mvtent = " + ci.GetMvtEntNoMvtEnt()); // cession au dernier PA, prix boutique sans le dépôt
            ci.SetValideMvt(_Ctx);
            Mvt.MiseTransfert(_Ctx, ci.GetMvtMagasinsNoMvtMagasins(Mvt.TypeRealMvt.Aucune), DateTime.Today, Collection, "t4", 1m, false, new List<long>());
            // The header of the transfer built at D must carry the same two policies.
            Assert.Equal("3:0", Scalar("SELECT e.politiqueprixcession || ':' || e.politiqueprixboutique FROM mvtent e JOIN mvtmagasin m USING(no_mvtent) WHERE m.typeent = 64 AND m.no_magasin = 4701"));
        }

        [Fact]
        public void LAvoirRendTousLesReliquatsDUneMemeTailleSurPlusieursBons()
        {
            List<long> receptions = new List<long>();
            // Two separate transfers of 2 and 3 size S, each with its reception left pending.
            foreach (int qte in new[] { 2, 3 })
            {
                Mvt tra = Mvt.CreateMvt(_Ctx, Mvt.TypeUniversalMvt.EmissionTra);
                tra.SetMvtEntPolitiqueDeSaisie(Mvt.PolitiqueDeSaisie.TransfertDirectEmetteurControleRecepteur);
                tra.SetAllMagasins(false); tra.SetMagasins(D, true); tra.SetMagasins(N, true);
                tra.LoadCritMod(_Ctx, Rouge);
                tra.GetTransfert(D, N, Rouge).SetQuantites(_Ctx, new List<int> { qte, 0, 0 });
                tra.Sauvegarde(_Ctx, true);
                tra.SetValideMvt(_Ctx);
                receptions.Add(Reception(tra));
            }
            // One call over both receptions sends back all outstanding quantities in the same
            // size.
            Mvt.AvoirSurReliquat(_Ctx, receptions);
            // The credit's rows at N total 2 + 3 = 5.
            Assert.Equal(5, Int("SELECT sum(t_qt_cde) FROM mvtmagasin WHERE soustype = x'402000'::int AND no_magasin = 4702"));
            // D is back to 10 − 2 − 3 + 5.
            Assert.Equal(new[] { 10, 2 }, new[] { Article(D, Rouge, 1)[0], Article(N, Rouge, 1)[0] }); // les 5 reçus à N lui sont repris par l'avoir
        }

        [Fact]
        public void LeControleDUneReceptionCalculeLePampSurLeStockAvantLaReception()
        {
            Mvt tra = Mvt.CreateMvt(_Ctx, Mvt.TypeUniversalMvt.EmissionTra);
            tra.SetMvtEntPolitiqueDeSaisie(Mvt.PolitiqueDeSaisie.TransfertDirectEmetteurControleRecepteur);
            tra.SetAllMagasins(false); tra.SetMagasins(D, true); tra.SetMagasins(N, true);
            tra.LoadCritMod(_Ctx, Rouge);
            tra.GetTransfert(D, N, Rouge).SetQuantites(_Ctx, new List<int> { 2, 3, 0 });
            // Enables a manual transfer price; the 20 set next on the grid's price row replaces
            // the PAMP-based price.
            tra.SetPcManuel(true);
            tra.GetPrixTra(D, N, Rouge).PVMagE = 20m;
            tra.Sauvegarde(_Ctx, true);
            tra.SetValideMvt(_Ctx);
            // Confirms the pending reception, which is when N's PAMP is computed.
            Mvt.MiseTransfert(_Ctx, new List<long> { Reception(tra) }, DateTime.Today, Collection, "t4", -1, false, new List<long>());
            // Rouge n'a qu'un prix : PAMP de la déclinaison = (6 en stock à 11 + 5 reçus à 20) / 11
            Assert.Equal(Math.Round((6 * 11m + 5 * 20m) / 11, 4), Pamp(N, Rouge, 1));
            // The article's last purchase price becomes the manual transfer price.
            Assert.Equal(20m, Convert.ToDecimal(Scalar("SELECT pa FROM article WHERE no_article = 47121")));
        }

        [Fact]
        public void SansSaisieNegativeLaQuantiteEstBorneeAuStockRestantDeLEmetteur()
        {
            Mvt mvt = Mvt.CreateMvt(_Ctx, Mvt.TypeUniversalMvt.EmissionTra);
            // Disables negative entry, so each receiver's quantity is capped by what D still has
            // after the other rows.
            mvt.SetNegatif(false);
            mvt.SetAllMagasins(false); mvt.SetMagasins(D, true); mvt.SetMagasins(N, true); mvt.SetMagasins(S, true);
            mvt.LoadCritMod(_Ctx, Rouge);
            // Grid rows for D as sender: stock, demand and end-of-stock lines for each store.
            List<Mvt.MvtTransfert> grille = mvt.GetTransferts(D, Ligne.Stock | Ligne.Demande | Ligne.StockFin);
            // N asks for 15 M when D holds 10, so M is capped to 10.
            grille.Single(l => l.Modifiable && l._No_Magasin == N).SetQuantites(_Ctx, new List<int> { 7, 15, 0 });
            // S asks for 7 S but only 10 − 7 = 3 remain after N; M is 0 because N already took all
            // 10.
            grille.Single(l => l.Modifiable && l._No_Magasin == S).SetQuantites(_Ctx, new List<int> { 7, 1, 0 });
            Assert.Equal(new List<int> { 7, 10, 0 }, grille.Single(l => l.Modifiable && l._No_Magasin == N).GetQuantites());
            Assert.Equal(new List<int> { 3, 0, 0 }, grille.Single(l => l.Modifiable && l._No_Magasin == S).GetQuantites());
            // D's end-of-stock line shows what remains: 0 S, 0 M, 10 L.
            Assert.Equal(new List<int> { 0, 0, 10 }, grille.Single(l => l.TypeDeLigne == Ligne.StockFin && l._No_Magasin == D).GetQuantites());
            // The read-only demand line sums the capped quantities, 7 + 3 and 10 + 0.
            Assert.Equal(new List<int> { 10, 10, 0 }, grille.Single(l => l.TypeDeLigne == Ligne.Demande && !l.Modifiable).GetQuantites());
        }

        [Fact]
        public void LaTarificationSAppliqueAuxLignesEtNeSeFixePasSansLicence()
        {
            // A quote at N on Bleu, whose price depends on the size.
            Mvt devis = Mvt.CreateMvt(_Ctx, Mvt.TypeUniversalMvt.Devis);
            devis.SetPcManuel(true); // sans modèle chargé : sans effet (politique Tarification)
            devis.SetAllMagasins(false); devis.SetMagasins(N, true);
            devis.LoadCritMod(_Ctx, Bleu);
            devis.GetTransfert(N, N, Bleu).SetQuantites(_Ctx, new List<int> { 1, 2, 0 });
            // A quote starts with the Tarification transfer-price policy, even though the
            // context's default is Pamp.
            Assert.Equal(Mvt.PolitiquePrixCession.Tarification, devis.GetMvtEntPolitiquePrixCession());
            devis.SetMvtEntTarificationEnCours(Tarification.B);
            devis.Sauvegarde(_Ctx, true);
            // Each line saves the chosen price list and its price; Bleu's pvb is 25 + 2 = 27.
            Assert.Equal("1:27.0000 1:27.0000", Scalar("SELECT string_agg(d.tarification || ':' || d.pvttc, ' ') FROM mvtdet d JOIN mvtlig l USING(no_mvtlig) JOIN mvtmagasin m USING(no_mvtmagasin) WHERE m.no_mvtent = " + devis.GetMvtEntNoMvtEnt()));
            // Once a price list is in use, resetting it to none throws.
            Assert.Throws<UEG_Exception>(() => devis.SetMvtEntTarificationEnCours(Tarification.Aucune));

            Mvt vente = Mvt.CreateMvt(_Ctx, Mvt.TypeUniversalMvt.EmissionVteTra);
            vente.SetMvtEntPolitiquePrixCession(Mvt.PolitiquePrixCession.Tarification, _Ctx); // option de la licence, absente ici
            // The setter leaves the policy at Aucune, and the list of available policies leaves
            // Tarification out.
            Assert.Equal(Mvt.PolitiquePrixCession.Aucune, vente.GetMvtEntPolitiquePrixCession());
            Assert.DoesNotContain(Mvt.PolitiquePrixCession.Tarification, vente.GetPolitiquePrixCession(_Ctx));
        }
    }
}
