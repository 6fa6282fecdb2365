/*
 * Exercises the stock module's business objects end to end against a live database: models and
 * their merges, report definitions, invoices, markdown plans and inventories. The constructor
 * replays the Donnees script before each test, which clears the 8000000–8999999 range and
 * reinserts one fixed data set. It then builds user parameters for profile Profil at store M1 and
 * a ContexteMetier that every test uses. Tests act through the Metier classes, send the operation
 * lists some of them return through SendToReplicateur, and check the results with raw SQL through
 * Scalar and Lignes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CustomReports;
using logger;
using norteRo;
using norteRo.Metier.BaseSetup;
using norteRo.Metier.Mouvement;
using norteRo.Sortied.CompteursGestion.Anonymes;
using norteRo.Utilitaire.Inventaires;
using RepCommon;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Ralrifen.Tests.Stock
{
    /// <summary>
    /// Les documents de la gestion de stock (007) : modèles et leurs fusions, définitions d'états, factures (NF525, impression),
    /// plans de soldes, inventaires. Données de test : numéros 8000000 à 8999999, dates de 2001.
    /// </summary>
    [Collection("db")]
    public class DocumentsTests : IDisposable
    {
        /// <summary>
        /// These are the keys of the data set in Donnees. France is the country row the script
        /// refers to; the script does not create it.
        /// </summary>
        const long France = 1949696, M1 = 8000101, M2 = 8000102, Soc1 = 8000201, Soc2 = 8000202, Euro = 8000301, Profil = 8000501,
            G1 = 8001001, S = 8001011, M = 8001012, L = 8001013, G2 = 8001002, T36 = 8001021, T38 = 8001022, T40 = 8001023,
            Rouge = 8001101, Bleu = 8001102, Femme = 8001201, Homme = 8001202, Plage = 8001301, Ville = 8001302,
            ModA = 8001401, ModB = 8001402, CmARouge = 8001501, CmABleu = 8001502, CmBRouge = 8001503,
            ArtAS = 8001601, ArtAM = 8001602, ArtBS = 8001603, ArtBL = 8001604, ArtAS2 = 8001605,
            Membre = 8002201, LvCarte = 8002501, LvSansCarte = 8002502, LvAnnulee = 8002503, LvCredit = 8002504, LvEspeces = 8002505,
            Emission = 8003101, Invent = 8004001, EntInvBar = 8004101, InventAncien = 8004002;

        /// <summary>
        /// Deletes dependent rows before their parents: tax, line, link and duplicate rows before
        /// invoices, prices before markdown stores, inventory details before headers. The DO block
        /// then clears the no_&lt;table&gt; column of each listed table within the test range
        /// before the inserts. The data set has two stores of two companies, one currency, two size
        /// grids, two models with three variants, five articles, a card member with five sale
        /// lines, and one inter-store movement.
        /// </summary>
        const string Donnees = @"
DELETE FROM tvafacture WHERE no_facture IN (SELECT no_facture FROM facture WHERE no_societee IN (8000201, 8000202) OR no_magasine IN (8000101, 8000102));
DELETE FROM ligvtefacture WHERE no_facture IN (SELECT no_facture FROM facture WHERE no_societee IN (8000201, 8000202) OR no_magasine IN (8000101, 8000102));
DELETE FROM mvtmagasinfacture WHERE no_facture IN (SELECT no_facture FROM facture WHERE no_societee IN (8000201, 8000202) OR no_magasine IN (8000101, 8000102));
DELETE FROM duplicata WHERE no_facture IN (SELECT no_facture FROM facture WHERE no_societee IN (8000201, 8000202) OR no_magasine IN (8000101, 8000102));
DELETE FROM facture WHERE no_societee IN (8000201, 8000202) OR no_magasine IN (8000101, 8000102);
DELETE FROM soldeprix WHERE no_soldemagasin IN (SELECT no_soldemagasin FROM soldemagasin WHERE no_magasin IN (8000101, 8000102));
DELETE FROM soldemagasin WHERE no_magasin IN (8000101, 8000102);
DELETE FROM soldeentete WHERE code = 'h6test';
DELETE FROM invnewarticle WHERE no_invmagasin IN (SELECT no_invmagasin FROM invmagasin WHERE no_magasin IN (8000101, 8000102));
DELETE FROM invmagasin WHERE no_magasin IN (8000101, 8000102);
DELETE FROM invnewcritmod WHERE no_invent IN (8004001, 8004002);
DELETE FROM invarticle WHERE no_invent = 8004002; DELETE FROM invcritmod WHERE no_invent = 8004002;
DELETE FROM invent WHERE no_invent IN (8004001, 8004002) OR libelle LIKE 'h6test%';
DELETE FROM invcode WHERE no_entinvbar = 8004101; DELETE FROM entinvbar WHERE no_entinvbar = 8004101;
DELETE FROM mappage WHERE vno_interne BETWEEN 8000000 AND 8999999;
DELETE FROM mvtmagasinlien WHERE no_mvtmagasinref BETWEEN 8000000 AND 8999999;
DELETE FROM thememodele WHERE no_modele BETWEEN 8000000 AND 8999999;
DELETE FROM definitions WHERE uid LIKE '8b000000-%';
DELETE FROM params_profil WHERE no_profil = 8000501;
DELETE FROM params_magasin_profil WHERE no_profil = 8000501;
DELETE FROM listesequencephoto WHERE no_sequencephoto IN (SELECT no_sequencephoto FROM critmod WHERE no_modele BETWEEN 8000000 AND 8999999) AND no_sequencephoto <> 8001901;
DELETE FROM sequencephoto WHERE no_sequencephoto IN (SELECT no_sequencephoto FROM critmod WHERE no_modele BETWEEN 8000000 AND 8999999) AND no_sequencephoto <> 8001901;
DO $$ DECLARE t TEXT; BEGIN
  FOREACH t IN ARRAY ARRAY['magasin','societe','monnaies','rev_entite','profil','grille_taille','libtaille','niveau1','categorie1','theme','modele','critmod',
    'article','dispotaille','code','critcode','groupe_taxe','taxe','tauxtaxe','adresses','familleclient','membre','carte','entvte','ligvte','detvte',
    'reglement','modreg','mvtent','mvtmagasin','mvtlig','mvtdet','sequencephoto','listesequencephoto','photo'] LOOP
    EXECUTE format('DELETE FROM %I WHERE no_%s BETWEEN 8000000 AND 8999999', t, t);
  END LOOP; END $$;
INSERT INTO monnaies VALUES (8000301, 'euro', 'E', 'EUR', 0);
INSERT INTO rev_entite (no_rev_entite, nom, raisonsociale, siret, adresse1, code_poste, ville, pays) VALUES
  (8000401, 'quai', 'h6 sa', '111', '2 quai', '13001', 'marseille', 'france'), (8000402, 'h6 sa', 'h6 sa', '111', '1 rue', '13001', 'marseille', 'france'),
  (8000403, 'prado', 'prado sarl', '222', '10 av', '13008', 'marseille', 'france'), (8000404, 'prado sarl', 'prado sarl', '222', '10 av', '13008', 'marseille', 'france');
INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, no_pays, no_rev_entite) VALUES
  (8000201, 'h6 sa', '1 rue', '13001', 'marseille', 1949696, 8000402), (8000202, 'prado sarl', '10 av', '13008', 'marseille', 1949696, 8000404);
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, code_postal, no_pays, no_monnaies, no_societe, no_rev_entite) VALUES
  (8000101, 81, 'quai', 'marseille', '13001', 1949696, 8000301, 8000201, 8000401), (8000102, 82, 'prado', 'marseille', '13008', 1949696, 8000301, 8000202, 8000403);
INSERT INTO profil (no_profil, nom, no_rev_user) VALUES (8000501, 'h6', 8000502);
INSERT INTO grille_taille VALUES (8001001, 'sml', 0), (8001002, '36-40', 0);
INSERT INTO libtaille VALUES (8001011, 8001001, 's', 1, 0), (8001012, 8001001, 'm', 2, 0), (8001013, 8001001, 'l', 3, 0),
  (8001021, 8001002, '36', 1, 0), (8001022, 8001002, '38', 2, 0), (8001023, 8001002, '40', 3, 0);
INSERT INTO niveau1 VALUES (8001101, 'rouge', 0), (8001102, 'bleu', 0);
INSERT INTO categorie1 VALUES (8001201, 'femme', 0), (8001202, 'homme', 0);
INSERT INTO theme VALUES (8001301, 'plage', 0), (8001302, 'ville', 0);
INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (8001701, 'normal', 1);
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (8001702, 8001701, 1949696, 1);
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date) VALUES (8001703, 8001702, 0.2, '2000-01-01');
INSERT INTO modele (no_modele, code_modele, libelle, no_categorie1, no_grille_taille, no_groupe_taxe, poids, encombrement) VALUES
  (8001401, 'h6a', 'robe', 8001201, 8001001, 8001701, 300, 1), (8001402, 'h6b', 'robe bis', 8001202, 8001001, 8001701, 300, 1);
INSERT INTO critmod (no_critmod, no_modele, no_niveau1, libelle) VALUES (8001501, 8001401, 8001101, 'rouge'), (8001502, 8001401, 8001102, 'bleu'), (8001503, 8001402, 8001101, 'rouge');
INSERT INTO thememodele VALUES (8001310, 8001301, 8001401, 0);
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pamp, pva, qvt, std, cde) VALUES
  (8001601, 8001501, 8001011, 8000101, 5, 10, 30, 3, 5, 1), (8001602, 8001501, 8001012, 8000101, 2, 10, 30, 0, 2, 0),
  (8001603, 8001503, 8001011, 8000101, 4, 20, 30, 1, 4, 2), (8001604, 8001503, 8001013, 8000101, 1, 20, 30, 0, 1, 0),
  (8001605, 8001501, 8001011, 8000102, 2, 10, 35, 0, 2, 0);
INSERT INTO dispotaille (no_dispotaille, no_critmod, no_libtaille, dispo) VALUES (8001611, 8001501, 8001011, 1), (8001612, 8001503, 8001011, 1), (8001613, 8001503, 8001013, 1);
INSERT INTO code VALUES (8001801, '8000000000017', 0, 0), (8001802, '8000000000024', 0, 0), (8001803, '8000000000031', 0, 0);
INSERT INTO critcode VALUES (8001811, 8001801, 8001501, 8001011, 0), (8001812, 8001802, 8001501, 8001012, 0), (8001813, 8001803, 8001502, 8001011, 0);
INSERT INTO photo (no_photo, md5) VALUES (8001921, 'a'), (8001922, 'b');
INSERT INTO sequencephoto VALUES (8001901, 'robe', 0);
INSERT INTO listesequencephoto VALUES (8001911, 8001901, 8001921, 0, 0), (8001912, 8001901, 8001922, 1, 0);
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays) VALUES (8002001, '5 rue paradis', '13006', 'marseille', 1949696);
INSERT INTO familleclient VALUES (8002101, 8002001, 0, 0);
INSERT INTO membre (no_membre, no_familleclient, chef, nom, prenom, mail) VALUES (8002201, 8002101, true, 'dupont', 'jean', 'jean@h6.fr');
INSERT INTO carte (no_carte, code, no_membre) VALUES (8002301, 'h6', 8002201);
INSERT INTO reglement (no_reglement, libelle, flag) VALUES (8002601, 'compte', 24576), (8002602, 'especes', 0);
INSERT INTO entvte VALUES (8002401, 8000101, '2001-03-14', 0);
INSERT INTO ligvte (no_ligvte, no_entvte, no_carte, annulation) VALUES (8002501, 8002401, 8002301, false), (8002502, 8002401, NULL, false),
  (8002503, 8002401, 8002301, true), (8002504, 8002401, 8002301, false), (8002505, 8002401, 8002301, false);
INSERT INTO detvte (no_detvte, no_ligvte, no_article, no_critmod, qt_vte, date_vte, maj, pvtht, pvtttc, taxe1, code_tva, tva) VALUES
  (8002701, 8002501, 8001601, 8001501, 1, '2001-03-14', 2, 25, 30, 1.2, 1, 5), (8002702, 8002501, 8001602, 8001501, 2, '2001-03-14', 2, 50, 60, 1.2, 1, 10),
  (8002703, 8002501, 8001604, 8001503, 1, '2001-03-14', 2, 10, 10.55, 1.055, 2, 0.55), (8002704, 8002502, 8001601, 8001501, 1, '2001-03-14', 2, 25, 30, 1.2, 1, 5),
  (8002705, 8002503, 8001601, 8001501, 1, '2001-03-14', 2, 25, 30, 1.2, 1, 5), (8002706, 8002504, 8001601, 8001501, 1, '2001-03-14', 2, 25, 30, 1.2, 1, 5),
  (8002707, 8002505, 8001602, 8001501, 1, '2001-03-14', 2, 25, 30, 1.2, 1, 5);
INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, rg) VALUES (8002801, 8002504, 8002601, 30), (8002802, 8002505, 8002602, 30);
-- les ventes validées ci-dessus ont passé par le stock (trigger detvte_stock) : les compteurs de départ des articles sont ceux voulus ici
UPDATE article AS a SET stock = v.stock, qvt = v.qvt FROM (VALUES (8001601, 5, 3), (8001602, 2, 0), (8001603, 4, 1), (8001604, 1, 0)) AS v(no, stock, qvt) WHERE a.no_article = v.no;
INSERT INTO mvtent (no_mvtent, libelle) VALUES (8003001, 'vente au prado');
INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, no_magasin, no_magasinlien, typeent, soustype, sens, maj, datevaleur) VALUES (8003101, 8003001, 8000101, 8000102, 64, 4198400, -1, 2, '2001-03-14');
INSERT INTO mvtlig (no_mvtlig, no_mvtmagasin, no_critmod) VALUES (8003201, 8003101, 8001501);
INSERT INTO mvtdet (no_mvtdet, no_mvtlig, no_article, qt_mvt, pvht) VALUES (8003301, 8003201, 8001601, 2, 20);
";

        readonly DbFixture _Db;
        readonly ContexteMetier _Ctx;
        readonly ParamsValues _Params;

        public DocumentsTests(DbFixture db)
        {
            _Db = db;
            // The script runs in every new instance, so each test starts from the same rows
            // whatever earlier tests changed.
            _Db.Sql(Donnees);
            PluginGestionStock plugin = new PluginGestionStock();
            ParamsSet set = new ParamsSet();
            plugin.SetParamsList(set);
            // The parameters come from the plugin's own parameter set. They are read through a
            // factory that takes a pooled connection and through Delock, which gives it back, for
            // profile Profil, store M1 and user 'h6'. ApplyParams then hands the values to the
            // plugin before the context is built on them.
            _Params = new ParamsValues(set, () => db.Pool.GetConnection(new ProgressTraitment()), db.Pool.Delock, Profil.ToString(), M1.ToString(), "h6");
            plugin.ApplyParams(_Params);
            _Ctx = new ContexteMetier(new ProgressTraitment(), db.Pool) { UserParams = _Params };
        }

        public void Dispose() { }

        object Scalar(string sql) { return _Ctx.SQLReader(sql); }

        /// <summary>
        /// Copies every row of a query into an object[] of its column values, in column order.
        /// </summary>
        List<object[]> Lignes(string sql)
        {
            List<object[]> l = new List<object[]>();
            _Ctx.SQLReader(sql, r => { object[] v = new object[r.DataReader.FieldCount]; r.DataReader.GetValues(v); l.Add(v); });
            return l;
        }

        // ---------------------------------------------------------------------------------------------------------- modèles

        [Fact]
        public void ModeleSeChargeAvecSesDeclinaisonsThemesEtTailles()
        {
            MetierModele m = MetierModele.LoadFromModele(_Ctx, ModA.ToString(), null);
            Assert.Equal("robe", m.GetModeleLibelle());
            Assert.Equal(new[] { "bleu", "rouge" }, m.GetCritMods().Select(c => c.Niveau1).OrderBy(x => x));
            Assert.Equal(new[] { Plage }, m.GetThemes().Select(t => t.NoTheme));
            List<MetierModele.Tailles> tailles = m.GetTailles(_Ctx);
            // Model A has articles in sizes s and m only, so of the first three sizes of the sml
            // grid only l is marked missing.
            Assert.Equal(new[] { true, true, false }, tailles.Take(3).Select(t => t.Existe));

            // Replaces the seeded plage theme with ville and checks it after a reload.
            m.DeleteThemes(m.GetThemes().Single());
            m.AddThemes(_Ctx, Ville);
            m.Sauvegarde(_Ctx, true);
            Assert.Equal(new[] { Ville }, MetierModele.LoadFromModele(_Ctx, ModA.ToString(), null).GetThemes().Select(t => t.NoTheme));

            // une photo pour toutes les déclinaisons : celle désignée garde la séquence, les autres en reçoivent une copie
            m = MetierModele.LoadFromModele(_Ctx, ModA.ToString(), null);
            MetierModele.CritMod rouge = m.GetCritMods().Single(c => c.Niveau1 == "rouge");
            // Sequence 8001901 belongs to red, and the variant given here is red, so red keeps it.
            m.AffecteUnePhotoATousLesCriteres(_Ctx, 8001901, rouge.MagicCritMod);
            m.Sauvegarde(_Ctx, true);
            Assert.Equal(8001901L, Convert.ToInt64(Scalar("SELECT no_sequencephoto FROM critmod WHERE no_critmod = " + CmARouge)));
            // The blue variant gets a new sequence copied from it, holding the same two photos.
            // Copies like this are removed by the script's critmod-based cleanup, which spares
            // only 8001901.
            long copie = Convert.ToInt64(Scalar("SELECT no_sequencephoto FROM critmod WHERE no_critmod = " + CmABleu));
            Assert.NotEqual(8001901L, copie);
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT count(*) FROM listesequencephoto WHERE no_sequencephoto = " + copie)));
        }

        [Fact]
        public void ChangementDeGrilleRenumeroteLesTaillesDuModeleEtDUnAutre()
        {
            MetierModele a = MetierModele.LoadFromModele(_Ctx, ModA.ToString(), null);
            // The current grid's sizes are loaded before asking for G2's. The save then moves
            // articles, barcodes and availabilities onto the new sizes: s goes to 36 and m to 38.
            // An empty ListCheckData means the change passes validation.
            a.GetTailles(_Ctx);
            a.GetTailles(_Ctx, G2);
            Assert.Empty(a.ListCheckData(_Ctx));
            a.Sauvegarde(_Ctx, true);
            Assert.Equal(G2, Convert.ToInt64(Scalar("SELECT no_grille_taille FROM modele WHERE no_modele = " + ModA)));
            Assert.Equal(T36, Convert.ToInt64(Scalar("SELECT no_libtaille FROM article WHERE no_article = " + ArtAS)));
            Assert.Equal(T38, Convert.ToInt64(Scalar("SELECT no_libtaille FROM critcode WHERE no_critcode = 8001812")));
            Assert.Equal(T36, Convert.ToInt64(Scalar("SELECT no_libtaille FROM dispotaille WHERE no_dispotaille = 8001611")));

            // depuis le modèle A, la même correspondance appliquée au modèle B (s → 36, l → 40), et sa grille changée
            a = MetierModele.LoadFromModele(_Ctx, ModA.ToString(), null);
            // This reload comes from the saved model A, now on G2, and builds the same mapping for
            // ModB. The returned operations are sent, and B's s and l articles land on 36 and 40.
            a.GetTailles(_Ctx);
            a.GetTailles(_Ctx, G2);
            _Ctx.SendToReplicateur(a.ModificationGrille(_Ctx, G2, ModB));
            Assert.Equal(G2, Convert.ToInt64(Scalar("SELECT no_grille_taille FROM modele WHERE no_modele = " + ModB)));
            Assert.Equal(new object[] { T36, T40 }, Lignes("SELECT no_libtaille FROM article WHERE no_critmod = " + CmBRouge + " ORDER BY no_article").Select(l => l[0]));
        }

        [Fact]
        public void FusionDeModelesAdditionneLesCompteursDansLArticleGarde()
        {
            _Db.Sql("INSERT INTO detvte (no_detvte, no_ligvte, no_article, no_critmod, qt_vte) VALUES (8002799, 8002502, 8001603, 8001503, 1)");
            // A sale row is added for ArtBS and must follow it to ArtAS. The stock and pamp of the
            // two s articles in M1 are read after that and before the merge.
            object[] a = Lignes("SELECT stock, pamp FROM article WHERE no_article = " + ArtAS).Single(), b = Lignes("SELECT stock, pamp FROM article WHERE no_article = " + ArtBS).Single();
            // This is the expected weighted cost. With the seeded counters, (5 × 10 + 4 × 20) / 9
            // = 130 / 9, rounded to four places.
            decimal pamp = Math.Round(((int)a[0] * (decimal)a[1] + (int)b[0] * (decimal)b[1]) / ((int)a[0] + (int)b[0]), 4);
            _Ctx.SendToReplicateur(new MetierModele.Fusion().FusionModele(_Ctx, ModA, ModB));

            // l'article s du modèle fusionné s'ajoute à l'article s gardé du même magasin (ventes, stock de départ, commandes, pamp pondéré)
            object[] s = Lignes("SELECT qvt, std, cde, pamp FROM article WHERE no_article = " + ArtAS).Single();
            // The counters add up from ArtAS and ArtBS: qvt 3 + 1, std 5 + 4, cde 1 + 2.
            Assert.Equal(new object[] { 4, 9, 3, pamp }, s);
            // ArtAS2 is in store M2, where model B has no article, so its counters stay as seeded.
            Assert.Equal(new object[] { 0, 2, 0 }, Lignes("SELECT qvt, std, cde FROM article WHERE no_article = " + ArtAS2).Single());
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM article WHERE no_article = " + ArtBS)));
            Assert.Equal(ArtAS, Convert.ToInt64(Scalar("SELECT no_article FROM detvte WHERE no_detvte = 8002799")));
            // l'article l n'avait pas de double : il passe à la déclinaison gardée
            Assert.Equal(CmARouge, Convert.ToInt64(Scalar("SELECT no_critmod FROM article WHERE no_article = " + ArtBL)));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM modele WHERE no_modele = " + ModB)));
            // mappage records each merged-away row and the row it became: article, variant and
            // model.
            Assert.Equal(new[] { "article:8001603>8001601", "critmod:8001503>8001501", "modele:8001402>8001401" },
                Lignes("SELECT nomtable || ':' || vno_interne || '>' || rno_interne FROM mappage WHERE vno_interne BETWEEN 8000000 AND 8999999 ORDER BY 1").Select(l => (string)l[0]));
        }

        [Fact]
        public void FusionDeNiveauxEtDeCategoriesEtControleDeGrille()
        {
            MetierModele.Fusion f = new MetierModele.Fusion();
            // Merges blue into red and homme into femme. The variant and model that used them now
            // point to the kept rows, the merged-away level disappears, and both merges are
            // recorded in mappage.
            _Ctx.SendToReplicateur(f.FusionNiveau(_Ctx, 1, Rouge, Bleu));
            _Ctx.SendToReplicateur(f.FusionCategorie(_Ctx, 1, Femme, Homme));
            Assert.Equal(Rouge, Convert.ToInt64(Scalar("SELECT no_niveau1 FROM critmod WHERE no_critmod = " + CmABleu)));
            Assert.Equal(Femme, Convert.ToInt64(Scalar("SELECT no_categorie1 FROM modele WHERE no_modele = " + ModB)));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM niveau1 WHERE no_niveau1 = " + Bleu)));
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT count(*) FROM mappage WHERE nomtable IN ('niveau1', 'categorie1') AND vno_interne IN (" + Bleu + ", " + Homme + ")")));

            // With ModB on another grid, merging its variant into ModA's throws UEG_Exception,
            // while merging a variant into itself returns no operations.
            _Db.Sql("UPDATE modele SET no_grille_taille = " + G2 + " WHERE no_modele = " + ModB);
            Assert.Throws<UEG_Exception>(() => f.FusionCritmod(_Ctx, CmARouge, CmBRouge));
            Assert.Empty(f.FusionCritmod(_Ctx, CmARouge, CmARouge));
        }

        // ---------------------------------------------------------------------------------------------------------- définitions

        [Fact]
        public void DefinitionsImporteesSeListentParCategorieSelecteurEtEmplacement()
        {
            // Imports every XML definition in the Modeles folder beside the test binaries. It also
            // imports one edition built in code, whose UID prefix falls under the script's cleanup
            // of definitions.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modeles");
            foreach (string f in Directory.GetFiles(dir, "*.xml"))
                MetierDefinitions.Import(_Ctx, File.ReadAllText(f));
            MetierDefinitions.Import(_Ctx, new ManagedReports.EMEdition { EditionUID = "8b000000-0000-0000-0000-000000000001", Title = new global::LoadResources.LocalizableString("h6 analyse"), Path = new global::LoadResources.LocalizableString("h6"), Selector = "facture" });

            string[] uids = MetierDefinitions.ListFiles(_Ctx).Select(d => d.UID).ToArray();
            Assert.Contains("4d1f0c62-5b7e-4e1a-9a37-7c0e1f2a3b04", uids);
            // « tout » compte aussi les calculs (CalculBrique)
            Assert.Contains(MetierDefinitions.ListFiles(_Ctx, null, MetierDefinitions.Category.All & ~MetierDefinitions.Category.Browse), d => d.UID == "4d1f0c62-5b7e-4e1a-9a37-7c0e1f2a3b04");
            Assert.Contains("8b000000-0000-0000-0000-000000000001", uids);
            MetierDefinitions.FileDescriptor[] calculs = MetierDefinitions.ListFiles(_Ctx, null, MetierDefinitions.Category.CalculBrique);
            Assert.Contains(calculs, d => d.UID == "4d1f0c62-5b7e-4e1a-9a37-7c0e1f2a3b04");
            Assert.All(calculs, d => Assert.Equal(MetierDefinitions.Category.CalculBrique, d.Category));
            // This asks for Rapport or Analyse definitions with selector facture. The imported
            // report keeps the Rapport category, and the edition built in code is not protected.
            MetierDefinitions.FileDescriptor[] facture = MetierDefinitions.ListFiles(_Ctx, null, MetierDefinitions.Category.Rapport | MetierDefinitions.Category.Analyse, false, null, new[] { "facture" });
            Assert.Contains(facture, d => d.UID == "4d1f0c62-5b7e-4e1a-9a37-7c0e1f2a3b01" && d.Category == MetierDefinitions.Category.Rapport);
            Assert.Contains(facture, d => d.UID == "8b000000-0000-0000-0000-000000000001" && !d.Protected);

            // The UID is given in braces and upper case yet finds the definition stored in lower
            // case. Its number then loads the same row.
            MetierDefinitions parUid = MetierDefinitions.LoadFromDefinitions(_Ctx, "{4D1F0C62-5B7E-4E1A-9A37-7C0E1F2A3B01}");
            MetierDefinitions parNo = MetierDefinitions.LoadFromDefinitions(_Ctx, parUid.GetDefinitionsNoDefinitions());
            Assert.Equal("facture", parNo.GetDefinitionsSelector());
            Assert.IsType<CustomReports.Description.CustomReportDesc>(parNo.GetDefinitionsObjectFromDef());

            // Links the report to the profile at location 'h6caisse'. Asking for that location
            // then lists only that report.
            _Db.Sql("DELETE FROM mini_report_profil WHERE no_profil = '8000501'; INSERT INTO mini_report_profil (no_mini_report_profil, no_definitions, no_profil, location) VALUES (8004901, " + parNo.GetDefinitionsNoDefinitions() + ", '8000501', 'h6caisse')");
            Assert.Equal(new[] { "4d1f0c62-5b7e-4e1a-9a37-7c0e1f2a3b01" }, MetierDefinitions.ListFiles(_Ctx, Profil.ToString(), MetierDefinitions.Category.All, false, "h6caisse").Select(d => d.UID));
        }

        [Fact]
        public void SequenceDeNavigationGardeLaPlusHauteRevision()
        {
            // The UIDs end in 100, 101 and 102, with revisions 0, 2 and 1, all under the same
            // browse name. The entry kept is 101, which has the highest revision, even though it
            // was not imported last.
            int[] revisions = { 0, 2, 1 };
            for (int i = 0; i < 3; i++)
            {
                ParameBrowseSequenceXml x = new ParameBrowseSequenceXml();
                x.ParameBrowseSequence.UID = "8b000000-0000-0000-0000-00000000010" + i;
                x.ParameBrowseSequence.GuildBrowse = "h6-liste";
                MetierDefinitions.Import(_Ctx, x.ToXml());
                MetierDefinitions d = MetierDefinitions.LoadFromDefinitions(_Ctx, x.ParameBrowseSequence.UID);
                d.SetDefinitionsRevision(revisions[i]);
                d.Sauvegarde(_Ctx, true);
            }
            // Loads the browse definitions that the type-level GetParameBrowseSequence then reads
            // by name.
            MetierDefinitions.LoadBrowseDefinition(_Ctx);
            ParameBrowseSequence s = MetierDefinitions.GetParameBrowseSequence("h6-liste");
            Assert.Equal(2, s.Revision);
            Assert.Equal("8b000000-0000-0000-0000-000000000101", s.UID);
        }

        // ---------------------------------------------------------------------------------------------------------- factures

        [Fact]
        public void FactureDUneVenteEstSigneeAvecSaTvaParTaux()
        {
            // Invoices the card sale line. The checks cover its member, the two tax coefficients
            // of its three detail rows, and the total 30 + 60 + 10.55 = 100.55.
            MetierFacture f = MetierFacture.CreateOrFacture(_Ctx, LvCarte.ToString(), true);
            Assert.Equal(MetierFacture.TypeFacture.VteDetail, f.GetFactureType());
            Assert.Equal(Membre, f.GetFactureNoMembre());
            Assert.Contains("DUPONT", ((string)Scalar("SELECT ac_nom FROM facture WHERE no_facture = " + f.GetFactureNoFacture())).ToUpper());
            Assert.Equal(new[] { 1.055m, 1.2m }, f.GetTVAFactures().Select(t => t.Taxe));
            Assert.Equal(100.55m, f.GetFacturePVTTC());
            // There is one entry per tax coefficient: 1.055 for one line and 1.2 for the other
            // two.
            Assert.Equal("550:t1055|2000:t9000", Scalar("SELECT montantpartaux FROM facture WHERE no_facture = " + f.GetFactureNoFacture()));
            // The signature column holds three tab-separated parts, and the last one is the
            // invoice's own signature.
            string[] signature = ((string)Scalar("SELECT signature FROM facture WHERE no_facture = " + f.GetFactureNoFacture())).Split('\t');
            Assert.Equal(3, signature.Length);
            Assert.Equal(signature[2], f.GetSignatureFacture());
            Assert.Equal(4, f.GetCodeCleFacture().Length);
            // The issuing company is the one that owns store M1.
            Assert.Equal(Soc1, f.GetFactureNoSocieteE());

            // A second request for the same line returns the existing invoice. A cancelled line
            // gets no invoice, and a line without a card needs an address that includes a city.
            Assert.Equal(f.GetFactureNoFacture(), MetierFacture.CreateOrFacture(_Ctx, LvCarte.ToString(), true).GetFactureNoFacture());
            Assert.Null(MetierFacture.CreateOrFacture(_Ctx, LvAnnulee.ToString(), true));
            Assert.Null(MetierFacture.CreateOrFacture(_Ctx, LvSansCarte.ToString(), "Paul", "", "", "", "", "13001", "France", "", true)); // sans ville
            MetierFacture adresse = MetierFacture.CreateOrFacture(_Ctx, LvSansCarte.ToString(), "Paul", "3 rue de Rome", "", "", "Marseille", "13001", "France", "", true);
            // The customer name is stored lowercased, and no member is linked.
            Assert.Equal("paul", adresse.GetFactureAcNom());
            Assert.Null(adresse.GetFactureNoMembre());
        }

        [Fact]
        public void FactureDUnTransfertEntreSocietes()
        {
            // Invoices the inter-store movement from M1 to M2. It is billed to M2's company by
            // M1's, and 2 × 20 excluding tax at 20 % gives 48.
            string no = MetierFacture.CreateOrReturnNoFactureTra(_Ctx, Emission.ToString());
            MetierFacture f = MetierFacture.LoadFromNoFacture(_Ctx, no);
            Assert.Equal(MetierFacture.TypeFacture.VteInterne, f.GetFactureType());
            Assert.Equal(Soc2, f.GetFactureNoSociete());
            Assert.Equal(Soc1, f.GetFactureNoSocieteE());
            Assert.Equal(48m, f.GetFacturePVTTC());
            Assert.Equal("2000:t4800", Scalar("SELECT montantpartaux FROM facture WHERE no_facture = " + no));
            // A second call returns the same number instead of creating another invoice.
            Assert.Equal(no, MetierFacture.CreateOrReturnNoFactureTra(_Ctx, Emission.ToString()));
            // The movement query over March lists the transfer.
            Assert.Contains(Lignes(MetierFacture.RetourSQlMvtBon(new DateTime(2001, 3, 1), new DateTime(2001, 3, 31), false, true, true)), l => Convert.ToInt64(l[0]) == Emission);
        }

        [Fact]
        public void FactureModifieeOuAnnuleeParUneNouvelleFactureSignee()
        {
            MetierFacture f1 = MetierFacture.CreateOrFacture(_Ctx, LvCarte.ToString(), true);
            string no1 = f1.GetFactureNoFacture().ToString();
            // Modifying creates a new invoice instead of changing the old one. The old invoice is
            // marked cancelled and points to its replacement.
            MetierFacture f2 = MetierFacture.ModifyFromNoFacture(_Ctx, no1);
            f2.SetFactureAcNom("Jean Dupont");
            f2.Sauvegarde(_Ctx, true);
            string no2 = f2.GetFactureNoFacture().ToString();
            Assert.NotEqual(no1, no2);
            Assert.Equal(new object[] { true, long.Parse(no2) }, Lignes("SELECT t_annulation, t_no_new_facture FROM facture WHERE no_facture = " + no1).Single());
            // la nouvelle facture reprend les lignes et leur TVA une seule fois, et prend sa place dans la chaîne de signatures
            object[] n = Lignes("SELECT montantpartaux, no_last_facture, nolien, t_nolien, t_annulation, split_part(signature, E'\\t', 2) FROM facture WHERE no_facture = " + no2).Single();
            Assert.Equal(new object[] { "550:t1055|2000:t9000", long.Parse(no1), 1, 1, false, f1.GetSignatureFacture() }, n);
            Assert.Equal(no2, MetierFacture.GetNoFactureFromLigVte(_Ctx, LvCarte.ToString(), true));

            // annulation : une facture sans ligne remplace la précédente ; la vente peut être refacturée
            MetierFacture f3 = MetierFacture.ModifyFromNoFacture(_Ctx, no2);
            f3.AnnulationFacture(_Ctx, true);
            // The cancelling invoice has no line, no link and a zero total. With no live invoice
            // left, the sale line can be invoiced again under a new number.
            Assert.Equal(new object[] { 0, 0, 0m }, Lignes("SELECT n_ligne, t_nolien, pvtttc FROM facture WHERE no_facture = " + f3.GetFactureNoFacture()).Single());
            Assert.True((bool)Scalar("SELECT t_annulation FROM facture WHERE no_facture = " + no2));
            Assert.Equal("", MetierFacture.GetNoFactureFromLigVte(_Ctx, LvCarte.ToString(), true));
            Assert.NotEqual(no2, MetierFacture.CreateOrFacture(_Ctx, LvCarte.ToString(), true).GetFactureNoFacture().ToString());
        }

        [Fact]
        public void VenteEnGrosAnnuleeDonneUnAvoirAutomatique()
        {
            // Adds a wholesale sale to the member in M1 on 14 March: 2 items at 30 including tax.
            _Db.Sql("INSERT INTO mvtent (no_mvtent, libelle, no_membre) VALUES (8003002, 'gros', " + Membre + ");" +
                "INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, no_magasin, typeent, soustype, sens, maj, datevaleur) VALUES (8003102, 8003002, " + M1 + ", 192, 12582913, -1, 2, '2001-03-14');" +
                "INSERT INTO mvtlig (no_mvtlig, no_mvtmagasin, no_critmod) VALUES (8003202, 8003102, " + CmARouge + ");" +
                "INSERT INTO mvtdet (no_mvtdet, no_mvtlig, no_article, qt_mvt, pvttc) VALUES (8003302, 8003202, " + ArtAS + ", 2, 30)");
            DateTime debut = new DateTime(2001, 3, 10), fin = new DateTime(2001, 3, 20);
            // The first run over 10–20 March invoices it for 2 × 30 = 60; a second run finds
            // nothing left to invoice.
            Assert.Single(MetierFacture.AutoCreateFactTra(_Ctx, debut, fin, MetierFacture.ModeFacturationTra.Societe, 30, true, false, false));
            Assert.Equal(60m, Convert.ToDecimal(Scalar("SELECT f.pvtttc FROM facture f JOIN mvtmagasinfacture m USING(no_facture) WHERE m.no_mvtmagasin = 8003102")));
            Assert.Empty(MetierFacture.AutoCreateFactTra(_Ctx, debut, fin, MetierFacture.ModeFacturationTra.Societe, 30, true, false, false));

            // la vente est annulée par un bon d'annulation (soustype ..FF) qui la référence : il est facturé en avoir
            _Db.Sql("UPDATE mvtmagasin SET annulation = true WHERE no_mvtmagasin = 8003102;" +
                "INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, no_magasin, typeent, soustype, sens, maj, datevaleur) VALUES (8003103, 8003002, " + M1 + ", 192, 12648447, 1, 2, '2001-03-15');" +
                "INSERT INTO mvtlig (no_mvtlig, no_mvtmagasin, no_critmod) VALUES (8003203, 8003103, " + CmARouge + ");" +
                "INSERT INTO mvtdet (no_mvtdet, no_mvtlig, no_article, qt_mvt, pvttc) VALUES (8003303, 8003203, " + ArtAS + ", 2, 30);" +
                "INSERT INTO mvtmagasinlien (no_mvtmagasinref, no_mvtmagasinvers) VALUES (8003102, 8003103) ON CONFLICT DO NOTHING");
            // Only the cancelling voucher is invoiced, as a credit note: sens -1, -60, and the
            // same member.
            Assert.Single(MetierFacture.AutoCreateFactTra(_Ctx, debut, fin, MetierFacture.ModeFacturationTra.Societe, 30, true, false, false));
            Assert.Equal(new object[] { -1, -60m, Membre }, Lignes("SELECT f.sens, f.pvtttc, f.no_membre FROM facture f JOIN mvtmagasinfacture m USING(no_facture) WHERE m.no_mvtmagasin = 8003103").Single());
        }

        [Fact]
        public void FacturationAutomatiqueDesDebits()
        {
            DateTime debut = new DateTime(2001, 3, 10), fin = new DateTime(2001, 3, 20);
            // With the restriction to credit, only the line paid with the 'compte' method,
            // LvCredit, is invoiced for M1.
            Assert.Single(MetierFacture.AutoCreateFactDebits(_Ctx, debut, fin, true, MetierFacture.ModeFacturationMembre.Magasin, 10));
            Assert.Equal(LvCredit, Convert.ToInt64(Scalar("SELECT l.no_ligvte FROM ligvtefacture l JOIN facture f USING(no_facture) WHERE f.no_magasine = " + M1)));
            // sans la restriction au crédit : les autres débits à carte du membre, sur une facture, pas la vente annulée
            Assert.Single(MetierFacture.AutoCreateFactDebits(_Ctx, debut, fin, false, MetierFacture.ModeFacturationMembre.Magasin, 10));
            // Together, the store's invoices now cover the card line, the credit line and the cash
            // line. The line without a card and the cancelled line stay out.
            Assert.Equal(new[] { LvCarte, LvCredit, LvEspeces }, Lignes("SELECT l.no_ligvte FROM ligvtefacture l JOIN facture f USING(no_facture) WHERE f.no_magasine = " + M1 + " ORDER BY 1").Select(l => Convert.ToInt64(l[0])));
            // A run that extends to tomorrow finds nothing more.
            Assert.Empty(MetierFacture.AutoCreateFactDebits(_Ctx, debut, DateTime.Now.AddDays(1), false, MetierFacture.ModeFacturationMembre.Magasin, 10));
        }

        [Fact]
        public void ImpressionEnPdfPuisDuplicataSigne()
        {
            string no = MetierFacture.CreateOrFacture(_Ctx, LvCarte.ToString(), true).GetFactureNoFacture().ToString();
            MetierFacture.TypeRecepteurFacture[] tous = (MetierFacture.TypeRecepteurFacture[])Enum.GetValues(typeof(MetierFacture.TypeRecepteurFacture));
            // The new invoice appears among the unprinted invoices for company Soc1.
            Assert.Equal(new[] { no }, MetierFacture.GetFacturesNotPrintedForType(_Ctx, tous, "", Soc1.ToString()).Select(i => i.NoFacture.ToString()));

            CustomReportFormater pdf = new CustomReportFormater();
            // Fetching the reports and rendering them into a PDF formatter marks the invoice as
            // printed. After that, ticket is 1 and there is no duplicate.
            foreach (CustomReport r in MetierFacture.GetFacturesReports(_Ctx, new[] { no }))
                r.RenderInto(_Ctx, pdf);
            string fichier = Path.Combine(Path.GetTempPath(), "h6-facture-" + no + ".pdf");
            pdf.SavePDF(fichier);
            // The saved file must start with the PDF header bytes.
            Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(fichier), 0, 4));
            File.Delete(fichier);
            Assert.Empty(MetierFacture.GetFacturesNotPrintedForType(_Ctx, tous, "", Soc1.ToString()));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT ticket FROM facture WHERE no_facture = " + no)));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM duplicata WHERE no_facture = " + no)));

            // réimpression : un duplicata, signé dans sa propre chaîne
            MetierFacture.GetFacturesReports(_Ctx, new[] { no });
            // A second fetch raises ticket to 2 and records a duplicate with ticket 1, print type
            // 1 and the profile's rev user 8000502. The duplicate's signature also has three
            // tab-separated parts.
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT ticket FROM facture WHERE no_facture = " + no)));
            object[] d = Lignes("SELECT ticket, type_impression, no_rev_user, signature FROM duplicata WHERE no_facture = " + no).Single();
            Assert.Equal(new object[] { 1, 1, 8000502L }, d.Take(3));
            Assert.Equal(3, ((string)d[3]).Split('\t').Length);
        }

        [Fact]
        public void FacturesNonImprimeesNeListentQueDesFactures()
        {
            MetierFacture.CreateOrFacture(_Ctx, LvCarte.ToString(), true);
            MetierFacture.TypeRecepteurFacture[] tous = (MetierFacture.TypeRecepteurFacture[])Enum.GetValues(typeof(MetierFacture.TypeRecepteurFacture));
            List<MetierFacture.InfosFacture> infos = MetierFacture.GetFacturesNotPrintedForType(_Ctx, tous, "", "");
            // No entry has invoice number 0. The member's entry is typed Client and carries his
            // mail, and asking only for company receivers of Soc1 returns nothing.
            Assert.DoesNotContain(infos, i => i.NoFacture == 0);
            MetierFacture.InfosFacture mien = infos.Single(i => i.NoEntity == Membre);
            Assert.Equal(MetierFacture.TypeRecepteurFacture.Client, mien.Type);
            Assert.Equal("jean@h6.fr", mien.MailCli);
            Assert.Empty(MetierFacture.GetFacturesNotPrintedForType(_Ctx, new[] { MetierFacture.TypeRecepteurFacture.Societe }, "", Soc1.ToString()));
        }

        // ---------------------------------------------------------------------------------------------------------- soldes

        [Fact]
        public void PlanDeSoldesCalculeLesPrixParDemarqueEtSeRelit()
        {
            MetierSolde s = MetierSolde.CreateSolde(_Ctx);
            s.SetSoldeEnteteLibelle("h6test");
            s.SetSoldeEnteteCode("h6test");
            s.SetEnteteSoldeDateDebut(new DateTime(2001, 1, 10));
            s.SetEnteteSoldeDateFin(new DateTime(2001, 2, 10));
            s.SetSoldeEnteteNDemarque(3);
            s.SetSoldeEntetePeriode(1, 10);
            s.SetSoldeEntetePeriode(2, 7);
            foreach (MetierSolde.SoldeMagasin mag in s.GetMagasins())
                mag.SelectMagasin = mag.InfoMagasin.SoldeMagasin["no_magasin"].Equals(M1) || mag.InfoMagasin.SoldeMagasin["no_magasin"].Equals(M2);
            MetierSolde.SoldeMagasin m1 = s.GetMagasins().Single(x => x.InfoMagasin.SoldeMagasin["no_magasin"].Equals(M1));
            // Periods of 10 and 7 days starting on 10 January put the markdowns on 10, 20 and 27
            // January.
            Assert.Equal(new[] { new DateTime(2001, 1, 10), new DateTime(2001, 1, 20), new DateTime(2001, 1, 27) }, new[] { m1.Date1, m1.Date2, m1.Date3 });
            s.LoadModele(_Ctx, ModA.ToString());
            // Sets 20 % on the first markdown for every price row of model A. ArtAS sells at 30,
            // so 30 × 0.8 = 24, which carries over to the later markdowns.
            foreach (MetierSolde.SoldePrix p in s.GetPrix(true)) p.P1 = 0.2m;
            Assert.Empty(s.ListCheckData(_Ctx));
            s.Sauvegarde(_Ctx, true);
            long no = s.GetSoldeEnteteNoSoldeEntete();

            // 20 % sur la 1re démarque, reporté sur les suivantes ; puis 19,90 imposé sur la 2e d'un article, reporté sur la 3e
            Assert.Equal(new object[] { 0.2m, 24m, 24m, 24m }, Lignes("SELECT p1, pvs1, pvs2, pvs3 FROM soldeprix WHERE no_article = " + ArtAS).Single());
            // ArtAS2 sells at 35 in M2, so it gets 35 × 0.8 = 28.
            Assert.Equal(28m, Convert.ToDecimal(Scalar("SELECT pvs1 FROM soldeprix WHERE no_article = " + ArtAS2)));
            s = MetierSolde.LoadFromSoldeEntete(_Ctx, no.ToString());
            Assert.Equal(new[] { 10, 7 }, s.GetPeriodes().Select(p => p.Valeur));
            s.LoadCritMod(_Ctx, CmARouge);
            // Fixes 19.90 on the second markdown of ArtAS. The third markdown follows it, the
            // first keeps 24, and no second price row is created.
            s.SetSoldePrixPVSX(ArtAS, 2, 19.90m, true);
            s.Sauvegarde(_Ctx, true);
            Assert.Equal(new object[] { 24m, 19.9m, 19.9m }, Lignes("SELECT pvs1, pvs2, pvs3 FROM soldeprix WHERE no_article = " + ArtAS).Single());
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT count(*) FROM soldeprix WHERE no_article = " + ArtAS)));

            // calcul massif sur les déclinaisons qui ne sont pas encore dans le plan : seule la bleue (sans article) reste, rien ne change
            Filters.UserFilterComponent modeleA = _Ctx.CreateFilter();
            modeleA.XMLFilter = "<Filtre><Critere Nom=\"Modele\" ExclureTout=\"true\"><Inclure>" + ModA + "</Inclure></Critere></Filtre>";
            s = MetierSolde.LoadFromSoldeEntete(_Ctx, no.ToString());
            s.Sauvegarde(_Ctx, s.GetCalCulQueryMassif(modeleA, true), new List<MetierSolde.InfoCalcul> { new MetierSolde.InfoCalcul(true, false, 0.5m) });
            Assert.Equal(24m, Convert.ToDecimal(Scalar("SELECT pvs1 FROM soldeprix WHERE no_article = " + ArtAS)));
            s = MetierSolde.LoadFromSoldeEntete(_Ctx, no.ToString());
            // With false, the variants already in the plan are recomputed: 30 × 0.5 = 15 on each
            // markdown of ArtAS.
            s.Sauvegarde(_Ctx, s.GetCalCulQueryMassif(modeleA, false), new List<MetierSolde.InfoCalcul> { new MetierSolde.InfoCalcul(true, false, 0.5m) });
            Assert.Equal(new object[] { 15m, 15m, 15m }, Lignes("SELECT pvs1, pvs2, pvs3 FROM soldeprix WHERE no_article = " + ArtAS).Single());

            // The plan is put in quarantine before MasseDelete, which then removes its store rows.
            _Db.Sql("UPDATE soldeentete SET quarantaine = 1 WHERE no_soldeentete = " + no);
            MetierSolde.MasseDelete(_Ctx, no);
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM soldemagasin WHERE no_soldeentete = " + no)));
        }

        // ---------------------------------------------------------------------------------------------------------- inventaires

        [Fact]
        public void InventaireSeSaisitParCodesBarres()
        {
            MetierInventaire inv = MetierInventaire.CreateInvent();
            inv.SetInventLibelle("h6test annuel");
            inv.SetInventDate(new DateTime(2001, 3, 1));
            inv.SetInventNoMonnaies(Euro);
            inv.SetInventFiltreXML("<Filtre><Critere Nom=\"Magasin\" ExclureTout=\"true\"><Inclure>" + M1 + "</Inclure></Critere></Filtre>");
            // Saves an inventory restricted to M1, dated 1 March, in euros.
            inv.Sauvegarde(_Ctx, true);
            string no = inv.GetInventNoInvent().ToString();

            // préparation sur le serveur (TLR), comme TacheCronPrepInv : stock théorique à la date de l'inventaire
            ReplicationDaemon daemon = Hote.DemarrerServeur(_Db.Pool, new ProgressTraitment());
            IDbConnection c = _Db.Pool.GetConnection(new ProgressTraitment());
            try
            {
                // The server context runs as profile Profil at M1 with the daemon's rights, and
                // the borrowed connection is given back in finally.
                ContexteReplicateur serveur = new ContexteReplicateur(new ProgressTraitment(), daemon.CreateEnvironment(Profil.ToString(), M1.ToString(), daemon.Rights), c);
                MetierInventaire.LoadInvent(serveur, no).PreparationInventaire(serveur, false, false);
            }
            finally { _Db.Pool.Delock(c); }
            Assert.Equal(InventaireStates.Prepared, MetierInventaire.LoadInvent(_Ctx, no).GetInventState());
            // l'article s : son stock + 4 vendus + 2 transférés après le 1er mars
            Assert.Equal(Convert.ToInt32(Scalar("SELECT stock FROM article WHERE no_article = " + ArtAS)) + 6, Convert.ToInt32(Scalar("SELECT ia.qsr FROM invnewarticle ia JOIN invmagasin im USING(no_invmagasin) WHERE im.no_invent = " + no + " AND ia.no_article = " + ArtAS)));
            // Per the filter, M1 is the only store in the inventory.
            Assert.Equal(new[] { M1 }, Lignes("SELECT no_magasin FROM invmagasin WHERE no_invent = " + no).Select(l => Convert.ToInt64(l[0])));

            // Takes blue out of the inventory, then records one scanner batch: red s ×3, red m ×2,
            // an unknown code ×1 and blue s ×4.
            _Db.Sql("DELETE FROM invnewcritmod WHERE no_invent = " + no + " AND no_critmod = " + CmABleu + ";" +
                "INSERT INTO entinvbar (no_entinvbar, libelle, no_magasin, no_invent) VALUES (" + EntInvBar + ", 'pda', " + M1 + ", " + no + ");" +
                "INSERT INTO invcode (no_invcode, no_entinvbar, code, qte_d) VALUES (8004111, " + EntInvBar + ", '8000000000017', 3), (8004112, " + EntInvBar + ", '8000000000024', 2)," +
                " (8004113, " + EntInvBar + ", '999', 1), (8004114, " + EntInvBar + ", '8000000000031', 4)");
            // The log output is swapped for a StringWriter so its messages can be read, and it is
            // restored even if the update throws.
            StringWriter journal = new StringWriter();
            TextWriter sortie = ULog.Sortie;
            ULog.Sortie = journal;
            try { MetierInventaire.MAJInvBar(_Ctx, EntInvBar.ToString(), false); }
            finally { ULog.Sortie = sortie; }
            // Only ArtAS and ArtAM get counted quantities. Blue's code lies outside the inventory,
            // and 999 matches no barcode.
            Assert.Equal(new object[] { ArtAS, 3, ArtAM, 2 }, Lignes("SELECT ia.no_article, ia.qsi FROM invnewarticle ia JOIN invmagasin im USING(no_invmagasin) WHERE im.no_invent = " + no + " AND ia.qsi <> 0 ORDER BY 1").SelectMany(l => l));
            Assert.Contains("codes barres inconnus dans l'inventaire : 999", journal.ToString());
            Assert.Contains("H6A bleu", journal.ToString()); // la déclinaison lue mais hors inventaire est nommée, pas prise pour un code inconnu
            // The scanned quantity is copied to qte_m, which marks the line as applied; a second
            // pass therefore adds nothing.
            Assert.Equal(3, Convert.ToInt32(Scalar("SELECT qte_m FROM invcode WHERE no_invcode = 8004111")));
            MetierInventaire.MAJInvBar(_Ctx, EntInvBar.ToString(), false); // déjà pris en compte : rien ne change
            Assert.Equal(3, Convert.ToInt32(Scalar("SELECT ia.qsi FROM invnewarticle ia JOIN invmagasin im USING(no_invmagasin) WHERE im.no_invent = " + no + " AND ia.no_article = " + ArtAS)));

            inv = MetierInventaire.LoadInvent(_Ctx, no);
            MetierInventaire.SaisiesDirectes grille = inv.LoadCritmod(_Ctx, CmARouge.ToString(), false);
            // The entry grid for red at M1 shows the 3 counted by scanning.
            Assert.Equal(3, grille.Entetes[M1.ToString()].Datas[1].QSI);
            // A value of 15 applied to ArtAM alone is stored as a decote of 0.15, and ArtAS keeps
            // 0.
            inv.SaisieDecode(_Ctx, "<Filtre><Critere Nom=\"Article\" ExclureTout=\"true\"><Inclure>" + ArtAM + "</Inclure></Critere></Filtre>", 15);
            Assert.Equal(new object[] { 0m, 0.15m }, Lignes("SELECT ia.decote FROM invnewarticle ia JOIN invmagasin im USING(no_invmagasin) WHERE im.no_invent = " + no + " AND ia.no_article IN (" + ArtAS + ", " + ArtAM + ") ORDER BY ia.no_article").Select(l => l[0]));

            _Db.Sql("UPDATE invent SET quarantaine = 1 WHERE no_invent = " + no);
            // The inventory is quarantined first, and MasseDelete then removes its store rows.
            MetierInventaire.MasseDelete(_Ctx, long.Parse(no));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM invmagasin WHERE no_invent = " + no)));
        }

        [Fact]
        public void ConversionDAncienInventaireReserveeALAdministrateurDuTLR()
        {
            // Builds an old-format inventory (newformat false) with invarticle rows for ArtAS and
            // ArtAS2 and one invcritmod row for red.
            _Db.Sql("INSERT INTO invent (no_invent, libelle, date, state, no_monnaies, newformat) VALUES (" + InventAncien + ", 'h6test ancien', '2001-01-01', 2, " + Euro + ", false);" +
                "INSERT INTO invarticle VALUES (8004201, " + InventAncien + ", " + ArtAS + ", 7, 7, 6, 10, 0.1), (8004202, " + InventAncien + ", " + ArtAS2 + ", 3, 3, 3, 12, 0);" +
                "INSERT INTO invcritmod VALUES (8004211, " + InventAncien + ", " + CmARouge + ")");
            Assert.False(MetierInventaire.LoadInvent(_Ctx, InventAncien.ToString()).ConversionInventaire(_Ctx)); // droits de l'utilisateur : aucun
            // The refused conversion leaves the old rows in place.
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT count(*) FROM invarticle WHERE no_invent = " + InventAncien)));

            _Ctx.Rights = new IOLicence.Rights(true);
            // With administrator rights the conversion succeeds. Each article moves to the new
            // tables under its own store (ArtAS in M1, ArtAS2 in M2) with qsr, qsi and decote, the
            // old rows are removed, and the inventory becomes new format in the Prepared state.
            Assert.True(MetierInventaire.LoadInvent(_Ctx, InventAncien.ToString()).ConversionInventaire(_Ctx));
            Assert.Equal(new object[] { M1, ArtAS, 7, 6, 0.1m, M2, ArtAS2, 3, 3, 0m },
                Lignes("SELECT im.no_magasin, ia.no_article, ia.qsr, ia.qsi, ia.decote FROM invnewarticle ia JOIN invmagasin im USING(no_invmagasin) WHERE im.no_invent = " + InventAncien + " ORDER BY 1").SelectMany(l => l));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM invarticle WHERE no_invent = " + InventAncien)));
            Assert.Equal(new object[] { true, (int)InventaireStates.Prepared }, Lignes("SELECT newformat, state FROM invent WHERE no_invent = " + InventAncien).Single());
        }
    }
}
