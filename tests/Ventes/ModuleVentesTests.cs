/*
 * Integration tests that run the sales module against a real database through the shared
 * DbFixture. Each test instance first reloads a fixed data set, then builds user parameters for
 * one test profile and store. Tests then open a day, record debits and check both the module's
 * objects and the rows it stores. All tests share the helpers Ctx, Scalar, Lignes, Journee, Vente
 * and Erreurs, and Ctx builds a new context on the same pool and parameters for every call. Ticket
 * signatures are checked independently by rebuilding the signed string and verifying it with RSA
 * against the public key stored in the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using logger;
using norteRo;
using RepCommon;
using RepGestionBase;
using ralrifen_Ventes;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Ralrifen.Tests.Ventes
{
    /// <summary>
    /// Le module de ventes (ralrifen_Ventes) comme la caisse (011) l'appelle : journée, débits (lignes, règlements, client, bons,
    /// cartes prépayées), mise en attente, annulation, remise en banque en aveugle, fin de journée ; puis les règles : signature
    /// NF525 chaînée et vérifiable, équilibre du débit, journée close refusée, grands totaux. Données : numéros 7500000 à 7599999.
    /// </summary>
    [Collection("db")]
    public class ModuleVentesTests
    {
        /// <summary>
        /// These ids and codes match rows inserted by Donnees. The tee-shirt code resolves to an
        /// article priced 20 with 20% tax, and the book code to one priced 10 with 5.5% tax, each
        /// starting with stock 10. Membre owns both the discount card Carte and the 15 voucher Bon.
        /// CartePayee is a sold prepaid card holding 30. CarteCadeau has no article row; its
        /// critmod is the one the prepaid card parameters point to.
        /// </summary>
        const long Profil = 7500001, Magasin = 7500002, Vendeur = 7500003, Membre = 7500102, Carte = 7500105, Bon = 7500121, CartePayee = 7500111;
        const string TeeShirt = "7500000000016", Livre = "7500000000023", CarteCadeau = "7500000000030";

        /// <summary>
        /// Rows tied to sales are deleted through subqueries that join ligvte and entvte, so ligvte
        /// and entvte must be deleted last or those subqueries would find nothing. Shared reference
        /// rows use ON CONFLICT DO NOTHING and survive between tests. Rows that tests change
        /// (article stock, bon, carte counters, cpcarte values) are deleted and re-inserted
        /// plainly, so every test starts from stock 10, an unused voucher and a card worth 30.
        /// </summary>
        const string Donnees = @"
DELETE FROM grandticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7500002);
DELETE FROM grandtotal WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 7500002);
DELETE FROM grandtotalperiode WHERE no_magasin = 7500002;
DELETE FROM duplicataticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7500002);
DELETE FROM detvte WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7500002);
DELETE FROM modreg WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7500002);
DELETE FROM remisaveugle WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 7500002);
DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 7500002);
DELETE FROM entvte WHERE no_magasin = 7500002;
DELETE FROM bon WHERE no_magasin = 7500002 OR no_membre = 7500102;
DELETE FROM cpcarte WHERE no_cpparam = 7500110;
DELETE FROM article WHERE no_magasin = 7500002;
DELETE FROM critcode WHERE no_critmod BETWEEN 7500000 AND 7599999;
DELETE FROM code WHERE no_code BETWEEN 7500000 AND 7599999;
DELETE FROM carte WHERE no_carte BETWEEN 7500000 AND 7599999;
DELETE FROM cpparam WHERE no_cpparam = 7500110;
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (7500010, 'euro', '€') ON CONFLICT DO NOTHING;
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_monnaies) VALUES (7500002, 75, 'Magasin des tests', 'Nantes', 1949696, 7500010) ON CONFLICT DO NOTHING;
INSERT INTO profil (no_profil, nom, no_magasin, caisse) VALUES (7500001, 'caisse des tests', 7500002, 1) ON CONFLICT (no_profil) DO UPDATE SET no_magasin = 7500002, caisse = 1;
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_magasin) VALUES (7500003, 75, 'VENDEUR', 'Test', 7500002) ON CONFLICT DO NOTHING;
INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (7500020, 'TVA 20', 1), (7500021, 'TVA 5,5', 2) ON CONFLICT DO NOTHING;
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (7500022, 7500020, 1949696, 1), (7500023, 7500021, 1949696, 1) ON CONFLICT DO NOTHING;
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date) VALUES (7500024, 7500022, 0.2, '2000-01-01'), (7500025, 7500023, 0.055, '2000-01-01') ON CONFLICT DO NOTHING;
INSERT INTO sous_famille (no_sous_famille, code_rfs, libelle, no_groupe_taxe) VALUES (7500032, 'sft', 'Divers tests', 7500020) ON CONFLICT DO NOTHING;
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (7500040, 'U') ON CONFLICT DO NOTHING;
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (7500041, 7500040, 'U', 1) ON CONFLICT DO NOTHING;
INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille, no_groupe_taxe) VALUES
    (7500050, 'T75', 'Tee-shirt', 7500040, 7500020), (7500051, 'L75', 'Livre', 7500040, 7500021), (7500052, 'C75', 'Carte cadeau', 7500040, 7500020) ON CONFLICT DO NOTHING;
INSERT INTO critmod (no_critmod, no_modele) VALUES (7500060, 7500050), (7500061, 7500051), (7500062, 7500052) ON CONFLICT DO NOTHING;
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pva) VALUES (7500070, 7500060, 7500041, 7500002, 10, 20), (7500071, 7500061, 7500041, 7500002, 10, 10);
INSERT INTO code (no_code, code, type) VALUES (7500080, '7500000000016', 1), (7500081, '7500000000023', 1), (7500082, '7500000000030', 1), (7500120, '7500000000047', 2);
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (7500090, 7500080, 7500060, 7500041), (7500091, 7500081, 7500061, 7500041), (7500092, 7500082, 7500062, 7500041);
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville) VALUES (7500100, '1 rue des tests', '44000', 'Nantes') ON CONFLICT DO NOTHING;
INSERT INTO familleclient (no_familleclient, no_adresses) VALUES (7500101, 7500100) ON CONFLICT DO NOTHING;
INSERT INTO membre (no_membre, no_familleclient, chef, nom, prenom) VALUES (7500102, 7500101, TRUE, 'CLIENT', 'Test') ON CONFLICT DO NOTHING;
INSERT INTO typecarte (no_typecarte, libelle, actioncarte, p100) VALUES (7500103, 'Remise tests', 2, 10) ON CONFLICT DO NOTHING;
INSERT INTO carte (no_carte, code, no_membre, no_typecarte) VALUES (7500105, '7500000000054', 7500102, 7500103);
INSERT INTO bon (no_bon, no_code, type_bon, montant, date_emis, no_membre, no_monnaies, no_magasin) VALUES (7500121, 7500120, 0, 15, '2020-01-01', 7500102, 7500010, 7500002);
INSERT INTO cpparam (no_cpparam, libelle, prefixe, no_critmod, rechargeable) VALUES (7500110, 'Cadeau tests', '76', 7500062, TRUE);
INSERT INTO cpcarte (no_cpcarte, no_cpparam, code, valeur, vendue) VALUES (7500111, 7500110, '7600000000015', 30, TRUE);
";

        readonly DbFixture _Db;

        /// <summary>
        /// xUnit builds a new instance for each test, so this constructor reloads Donnees before
        /// every test. The "db" collection keeps these tests from running in parallel with others
        /// that share the same database.
        /// </summary>
        public ModuleVentesTests(DbFixture db)
        {
            _Db = db;
            _Db.Sql(Donnees);
            // Both plugins register their settings in one ParamsSet before ParamsValues is built
            // over it. Only after that can each plugin apply the resolved values.
            ParamsSet set = new ParamsSet();
            PluginGestionStock stock = new PluginGestionStock();
            stock.SetParamsList(set);
            piu_ChangePrices.ParamVente ventes = new piu_ChangePrices.ParamVente();
            ventes.SetParamsList(set);
            _Params = new ParamsValues(set, () => db.Pool.GetConnection(new ProgressTraitment()), db.Pool.Delock, Profil.ToString(), Magasin.ToString(), "w3");
            stock.ApplyParams(_Params);
            ventes.ApplyParams(_Params);
        }

        readonly ParamsValues _Params;

        /// <summary>
        /// A fresh context is built on every call, but all of them share the fixture's pool, the
        /// same _Params and full rights.
        /// </summary>
        ContexteMetier Ctx() { return new ContexteMetier(new ProgressTraitment(), _Db.Pool) { UserParams = _Params, Rights = new IOLicence.Rights(true) }; }

        object Scalar(string sql) { return Ctx().SQLReader(sql); }

        List<object[]> Lignes(string sql)
        {
            List<object[]> l = new List<object[]>();
            // Each row is copied into its own array, so the returned list keeps column order and
            // stays valid after the reader moves on.
            Ctx().SQLReader(sql, r => { object[] v = new object[r.DataReader.FieldCount]; r.DataReader.GetValues(v); l.Add(v); });
            return l;
        }

        MetierJourneeVente Journee()
        {
            // The day is saved only when AutoCreateVente has just created it. A second call within
            // the same test therefore gets the same stored day back.
            MetierJourneeVente j = MetierJourneeVente.AutoCreateVente(Ctx(), Profil, false, false);
            if (j.IsCreation()) j.Sauvegarde(Ctx(), true);
            return j;
        }

        /// <summary>Un ticket : deux tee-shirts et un livre, réglés 20 en carte et le reste en espèces.</summary>
        MetierDebit Vente(MetierJourneeVente j)
        {
            // The ticket totals 2 × 20 + 10 = 50. The "es" line has no amount and takes the
            // remaining 30, which the blind remittance test relies on.
            MetierDebit d = j.CreateDebit(Ctx(), Vendeur);
            d.AddDetail(Ctx(), TeeShirt, QueVeuxTu.TAction.Aucune, 2, null);
            d.AddDetail(Ctx(), Livre, QueVeuxTu.TAction.Aucune, 1, null);
            d.AddModReg("cb", 20m);
            d.AddModReg("es");
            d.Sauvegarde(Ctx(), true);
            return d;
        }

        static int[] Erreurs(MetierDebit d, ContexteMetier c)
        {
            List<int> l = new List<int>();
            // One entry is added per callback, in call order. A debit with lines but no payment
            // yields the single entry Aucun, as shown further down.
            d.CheckData(c, (s, e) => l.Add(e.Erreur));
            return l.ToArray();
        }

        // ------------------------------------------------------------------------------------------------------------ les jobs

        [Fact]
        public void OuvertureDeLaCaisseCreeLaJourneeDuJourPuisLaReprend()
        {
            // The first call has not been saved yet, so it reports creation. After Sauvegarde, a
            // second call must find the same no_entvte rather than create another day.
            MetierJourneeVente j = MetierJourneeVente.AutoCreateVente(Ctx(), Profil, false, false);
            Assert.True(j.IsCreation());
            Assert.Equal(DateTime.Today, j.GetEntVteDateVte());
            Assert.Equal((short)1, j.GetEntVteCaisse());
            j.Sauvegarde(Ctx(), true);
            MetierJourneeVente k = MetierJourneeVente.AutoCreateVente(Ctx(), Profil, false, false);
            Assert.False(k.IsCreation());
            Assert.Equal(j.GetEntVteNoEntVte(), k.GetEntVteNoEntVte());
            Assert.Equal(MetierJourneeVente.EtatVente.Ok, k.IsAutoriseSaisie(Ctx()));
            Assert.False(k.IsCloture || k.IsFinDeJournee);
        }

        [Fact]
        public void VenteAvecPlusieursArticlesEtReglementsEstEnregistreeEtSignee()
        {
            // The eco-tax is set on the tee-shirt model before the sale, so the detvte row carries
            // its taxed value.
            _Db.Sql("UPDATE modele SET ecotaxeht = 0.5 WHERE no_modele = 7500050");
            MetierJourneeVente j = Journee();
            MetierDebit d = j.CreateDebit(Ctx(), Vendeur);
            QueVeuxTu q = new QueVeuxTu { No_Magasin = Magasin };
            // The scanned code is interpreted into exactly one RetourArticle. Its critmod, size,
            // code and action feed the detailed AddDetail overload, while the book goes through
            // the code-based overload.
            q.Interpreter(Ctx(), TeeShirt);
            QueVeuxTu.RetourArticle a = (QueVeuxTu.RetourArticle)q.Informations.Single();
            d.AddDetail(Ctx(), a.No_CritMod, a.No_LibTaille, a.Code, a.Action, 2, null);
            d.AddDetail(Ctx(), Livre, QueVeuxTu.TAction.Aucune, 1, null);
            // A free sub-family line: 1 item at 5 under the 20% group. Total: 2 × 20 + 10 + 5 =
            // 55.
            d.AddDetail(Ctx(), 7500032L, 1, 5m);
            Assert.Equal(55m, d.GetTotalDetail());
            d.AddModReg("cb", 20m);
            d.AddModReg("es", 40m);
            // Payments of 20 + 40 = 60 against 55 leave 5 to hand back. The change is negative and
            // is stored as a third modreg row, "es:-5.00".
            Assert.Equal(-5m, d.GetRenduMonnaies());
            Assert.True(d.IsEquilibrer());
            d.Sauvegarde(Ctx(), true);

            long no = d.GetLigVteNoLigVte().Value;
            // Decimals are rounded to 2 places so the column's numeric scale cannot break
            // equality. The expected row has 3 lines, passage 1 and flag 0 for a finished sale.
            Assert.Equal(new object[] { 55m, 3, 1, 0L }, Lignes("SELECT pvtttc, n_ligne, passage, flag FROM ligvte WHERE no_ligvte = " + no).Single().Select(v => v is decimal ? (object)decimal.Round((decimal)v, 2) : v));
            // The expected pairs line up with the two tax groups: the 5.5% group carries the 10
            // book, and the 20% group carries 40 in tee-shirts plus the 5 sub-family line.
            Assert.Equal("550:1000|2000:4500", Scalar("SELECT montantpartaux FROM ligvte WHERE no_ligvte = " + no));
            Assert.Equal(new[] { "cb:20.00", "es:40.00", "es:-5.00" },
                Lignes("SELECT r.type_reg, m.rg FROM modreg m JOIN reglement r USING (no_reglement) WHERE no_ligvte = " + no + " ORDER BY no_modreg").Select(l => l[0] + ":" + ((decimal)l[1]).ToString("0.00", CultureInfo.InvariantCulture)));
            // Selling 2 tee-shirts takes stock from 10 to 8.
            Assert.Equal(8, Convert.ToInt32(Scalar("SELECT stock FROM article WHERE no_article = 7500070")));
            Assert.Equal(0.6m, decimal.Round(Convert.ToDecimal(Scalar("SELECT ecotaxettc FROM detvte WHERE no_ligvte = " + no + " AND no_article = 7500070")), 2));   // 0,50 HT + 20 %
            Assert.NotEqual("", d.GetLigVteSignature());
            Assert.Equal(55m, decimal.Round(Convert.ToDecimal(Scalar("SELECT gt FROM grandticket WHERE no_ligvte = " + no)), 2));
            // The ticket code and the ligvte number must convert into each other in both
            // directions.
            Assert.Equal(d.GetCodeTicket(), Signature.FormatNF525DocumentTicket(no));
            Assert.Equal(no, Signature.FormatTicketNF525Document(d.GetCodeTicket()));
        }

        [Fact]
        public void DebitMisEnAttentePuisReprisEtTermine()
        {
            MetierJourneeVente j = Journee();
            MetierDebit d = j.CreateDebit(Ctx(), Vendeur);
            d.AddDetail(Ctx(), Livre, QueVeuxTu.TAction.Aucune, 1, null);
            // Pausing writes the debit with flag 1 and no signature. Stock stays at 10, so a
            // paused debit does not move stock.
            d.Pause();
            long no = d.GetLigVteNoLigVte().Value;
            Assert.Equal(new object[] { 1L, true, 0 }, Lignes("SELECT l.flag, l.signature IS NULL, d.maj FROM ligvte l JOIN detvte d USING (no_ligvte) WHERE no_ligvte = " + no).Single());
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT stock FROM article WHERE no_article = 7500071")));

            // The paused debit is reloaded by its debit number, not by no_ligvte. RepriseDebit is
            // then called before payment so the day treats it as resumed.
            MetierDebit r = j.LoadNDebit(Ctx(), d.GetLigVteNDebit().Value);
            j.RepriseDebit(Ctx(), r);
            Assert.True(r.GetLigVteDebitEnAttente());
            r.AddModReg("es");
            r.Sauvegarde(Ctx(), true);
            // Once finished, the same row is flagged 0 and signed, and its detail maj changes from
            // 0 to 2. Stock only now drops to 9.
            Assert.Equal(new object[] { 0L, false, 2 }, Lignes("SELECT l.flag, l.signature IS NULL, d.maj FROM ligvte l JOIN detvte d USING (no_ligvte) WHERE no_ligvte = " + no).Single());
            Assert.Equal(9, Convert.ToInt32(Scalar("SELECT stock FROM article WHERE no_article = 7500071")));
        }

        [Fact]
        public void AnnulationDUnTicketEcritUnTicketDAnnulationSigne()
        {
            MetierJourneeVente j = Journee();
            MetierDebit d = Vente(j);
            long no = d.GetLigVteNoLigVte().Value;
            // Cancelling keeps the original row and marks it annulled. It writes a second row
            // pointing to it through no_ligvteann, with the opposite total (-50), passage -1 and
            // the reason as label. Stock returns to 10.
            MetierJourneeVente.AnnuleLigVte(Ctx(), no, false, false, "Erreur de saisie");
            Assert.True((bool)Scalar("SELECT annulation FROM ligvte WHERE no_ligvte = " + no));
            object[] a = Lignes("SELECT pvtttc, passage, libelle, signature IS NOT NULL FROM ligvte WHERE no_ligvteann = " + no).Single();
            Assert.Equal(new object[] { -50m, -1, "Erreur de saisie", true }, new[] { decimal.Round((decimal)a[0], 2), a[1], a[2], a[3] });
            Assert.Equal(10, Convert.ToInt32(Scalar("SELECT stock FROM article WHERE no_article = 7500070")));
            // A ticket that is already cancelled cannot be cancelled again.
            Assert.Throws<UEG_Exception>(() => MetierJourneeVente.AnnuleLigVte(Ctx(), no, false, false, "deux fois"));
        }

        [Fact]
        public void AnnulerEtModifierRemplaceLeTicket()
        {
            MetierJourneeVente j = Journee();
            long no = Vente(j).GetLigVteNoLigVte().Value;
            // The clone keeps the original's contents. The book is removed and cash is reduced to
            // 20, so the new ticket totals 20 card + 20 cash = 40.
            MetierDebit m = j.LoadCloneDebit(Ctx(), no, true, "Un livre de trop");
            Assert.True(m.IsClone);
            m.GetDetVtes().Single(l => l.Code == Livre).Remove();
            m.GetModRegs().Single(r => r.Type_Reg == "es").SetMontant(20m);
            m.Sauvegarde(Ctx(), true);
            long nouveau = m.GetLigVteNoLigVte().Value;
            // The replacement points back to the original through no_ligvtemodif. The original is
            // annulled, and its cancellation row carries the reason.
            Assert.Equal(no, Convert.ToInt64(Scalar("SELECT no_ligvtemodif FROM ligvte WHERE no_ligvte = " + nouveau)));
            Assert.True((bool)Scalar("SELECT annulation FROM ligvte WHERE no_ligvte = " + no));
            Assert.Equal("Un livre de trop", Scalar("SELECT libelle FROM ligvte WHERE no_ligvteann = " + no));
            Assert.Equal(40m, decimal.Round(Convert.ToDecimal(Scalar("SELECT pvtttc FROM ligvte WHERE no_ligvte = " + nouveau)), 2));
        }

        [Fact]
        public void ClientCarteDeRemiseBonEtCartesPrepayees()
        {
            MetierJourneeVente j = Journee();
            MetierDebit d = j.CreateDebit(Ctx(), Vendeur);
            // Three tee-shirts total 60. The member's card type gives 10%, so the discount is 6.
            d.AddDetail(Ctx(), TeeShirt, QueVeuxTu.TAction.Aucune, 3, null);
            d.AddCarte(Ctx(), d.LoadFromCarteClient(Ctx(), No_Membre: Membre).Single());
            decimal remise = 0m;
            Assert.True(d.IsFidActive(ref remise));
            Assert.Equal(6m, remise);
            Assert.Equal(new long[] { Bon }, d.LBons.Select(b => b.No_Bon));
            // The voucher pays its full 15 and the prepaid card its full 30. Cash then covers the
            // rest: 60 - 6 - 15 - 30 = 9.
            Assert.Equal(15m, d.AddBonModReg(Ctx(), Bon).Rg);
            QueVeuxTu q = new QueVeuxTu { No_Magasin = Magasin };
            q.Interpreter(Ctx(), "7600000000015");
            Assert.Equal(30m, d.AddRegCPCarte(Ctx(), (QueVeuxTu.RetourCarteInterne)q.Informations.Single()).Rg);
            d.AddModReg("es");
            Assert.Empty(Erreurs(d, Ctx()));
            d.Sauvegarde(Ctx(), true);
            // After saving, the voucher is marked returned once and the prepaid card is emptied
            // from 30 to 0. The discount card counts one visit and 3 articles.
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT n_retour FROM bon WHERE no_bon = " + Bon)));
            Assert.Equal(0m, Convert.ToDecimal(Scalar("SELECT valeur FROM cpcarte WHERE no_cpcarte = " + CartePayee)));
            Assert.Equal(new object[] { 1, 3 }, Lignes("SELECT n_passage, n_article FROM carte WHERE no_carte = " + Carte).Single());

            // vente d'une carte prépayée (l'article de son type) et remboursement d'un article par un avoir au client
            MetierDebit v = j.CreateDebit(Ctx(), Vendeur);
            // Selling the gift-card article at 50 creates a prepaid card. Its code uses the
            // cpparam prefix '76', which is what the check below filters on.
            MetierDebit.DetVte c = v.AddDetail(Ctx(), CarteCadeau, QueVeuxTu.TAction.Aucune, 1, 50m);
            Assert.Equal(1, c.IsCPCarte());
            // The Avoirs action turns the book line into a return with quantity -1.
            MetierDebit.DetVte retour = v.AddDetail(Ctx(), Livre, QueVeuxTu.TAction.Avoirs, 1, null);
            Assert.Equal(-1, retour.QT_Vte);
            v.AddCarte(Ctx(), v.LoadFromCarteClient(Ctx(), No_Carte: Carte).Single());
            v.RFDesactive();
            v.AddModReg("av", -10m);
            v.AddModReg("es");
            v.Sauvegarde(Ctx(), true);
            Assert.Equal(new object[] { 50m, true }, Lignes("SELECT valeur, vendue FROM cpcarte WHERE code LIKE '76%' AND no_ligvte = " + v.GetLigVteNoLigVte()).Single());
            Assert.Equal(10m, v.GetBonDebit(Ctx()).Single().GetBonMontant());
        }

        [Fact]
        public void RemiseEnBanqueEnAveugleEtFinDeJournee()
        {
            MetierJourneeVente j = Journee();
            Vente(j);
            MetierRBAvengle rb = j.CreateMetierRBAvengle(Ctx());
            // The blind remittance proposes one line per payment type used during the day,
            // including card.
            Assert.Contains(rb.GetRemiseAvengles(), r => r.Libelle.StartsWith("Carte bancaire"));
            foreach (MetierRBAvengle.RemiseAvengle r in rb.GetRemiseAvengles()) r.Montant = 0m;
            // With every amount at 0, the check fails, and each reported error is 1.
            Assert.False(rb.CheckData(Ctx(), (s, e) => Assert.Equal(1, e.Erreur)));
            Assert.Equal(2, rb.GetValeurCptReste());
            // A new remittance object is built so the zeroed one is not reused. Entering 20 card
            // and 30 cash, matching Vente's payments, passes the check and stores 50.
            rb = j.CreateMetierRBAvengle(Ctx());
            rb.GetRemiseAvengles().Single(r => r.Libelle.StartsWith("Carte bancaire")).Montant = 20m;
            rb.GetRemiseAvengles().Single(r => r.Libelle.StartsWith("Espèces")).Montant = 30m;
            Assert.True(rb.CheckData(Ctx(), (s, e) => { }));
            rb.Sauvegarde(Ctx(), true);
            Assert.Equal(50m, Convert.ToDecimal(Scalar("SELECT sum(montant) FROM remisaveugle WHERE no_entvte = " + j.GetEntVteNoEntVte())));

            // A return of 0 means the end of day went through. After it, the day refuses entry as
            // Cloturé, and its grand total holds the single 50 ticket.
            Assert.Equal(0, j.Cloture(Ctx()));
            Assert.True(j.IsFinDeJournee);
            Assert.Equal(MetierJourneeVente.EtatVente.Cloturé, j.IsAutoriseSaisie(Ctx()));
            Assert.Equal(new object[] { 50m, 1 }, Lignes("SELECT gt, nb_ticket FROM grandtotal WHERE no_entvte = " + j.GetEntVteNoEntVte()).Single().Select(v => v is decimal ? (object)decimal.Round((decimal)v, 2) : v));
        }

        [Fact]
        public void InterpreteDesCodesTapesEnCaisse()
        {
            ContexteMetier c = Ctx();
            QueVeuxTu q = new QueVeuxTu { No_Magasin = Magasin };
            // Each Interpreter call replaces Informations, which is why every result can be read
            // with Single.
            q.Interpreter(c, "es");
            Assert.IsType<QueVeuxTu.RetourReglement>(q.Informations.Single());
            // A payment code followed by an amount gives an automatic payment of that amount.
            q.Interpreter(c, "es12.50");
            Assert.Equal(12.5m, ((QueVeuxTu.RetourRegAuto)q.Informations.Single()).Montant);
            q.Interpreter(c, "x3");
            Assert.Equal(3, ((QueVeuxTu.RetourMultiplicateur)q.Informations.Single()).Facteur);
            q.Interpreter(c, "sft");
            Assert.Equal(7500032L, ((QueVeuxTu.RetourSousFamille)q.Informations.Single()).No_Sous_Famille);
            q.Interpreter(c, "7500000000047");
            Assert.Equal(Bon, ((QueVeuxTu.RetourBon)q.Informations.Single()).No_Bon);
            q.Interpreter(c, "7500000000054");
            Assert.Equal(Membre, ((QueVeuxTu.RetourClient)q.Informations.Single()).No_Membre);
            q.Interpreter(c, "v75");
            Assert.Equal(Vendeur, ((QueVeuxTu.RetourVendeur)q.Informations.Single()).No_Vendeur);
            // An unknown code yields no information but leaves the RechercheCode flag set in
            // Action.
            q.Interpreter(c, "7599999999999");
            Assert.Empty(q.Informations);
            Assert.NotEqual(QueVeuxTu.TAction.Aucune, q.Action & QueVeuxTu.TAction.RechercheCode);
        }

        // ------------------------------------------------------------------------------------------------------------ les règles

        [Fact]
        public void UnDebitQuiNeSEquilibrePasEstRefuse()
        {
            MetierJourneeVente j = Journee();
            MetierDebit d = j.CreateDebit(Ctx(), Vendeur);
            d.AddDetail(Ctx(), TeeShirt, QueVeuxTu.TAction.Aucune, 1, null);
            // One tee-shirt at 20 with no payment reports only Aucun.
            Assert.Equal(new[] { MetierDebit.CErrorDebit.Aucun }, Erreurs(d, Ctx()));
            d.AddModReg("cb", 5m);
            Assert.Equal(new[] { MetierDebit.CErrorDebit.TotalNonSolde }, Erreurs(d, Ctx()));
            // Saving an unbalanced debit throws and writes no ligvte row for the test store.
            Assert.Throws<UEG_Exception>(() => d.Sauvegarde(Ctx(), true));
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT count(*) FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = " + Magasin)));
            // With 5 + 30 = 35 in card against 20, the debit is still not settled. The card
            // surplus is not turned into change the way the cash surplus was in the earlier sale.
            d.AddModReg("cb", 30m);
            Assert.Equal(new[] { MetierDebit.CErrorDebit.TotalNonSolde }, Erreurs(d, Ctx()));
        }

        [Fact]
        public void UneJourneeTermineeOuClotureeRefuseLesVentes()
        {
            // A day one month back is created directly, without AutoCreateVente.
            MetierJourneeVente passe = MetierJourneeVente.CreateMetierJourneeVente(Ctx(), DateTime.Today.AddMonths(-1), Magasin, 1, false, true, true);
            MetierDebit d = passe.CreateDebit(Ctx(), Vendeur);
            d.AddDetail(Ctx(), Livre, QueVeuxTu.TAction.Aucune, 1, null);
            d.AddModReg("es");
            d.Sauvegarde(Ctx(), true);
            Assert.Equal(0, passe.Cloture(Ctx()));
            // After its end of day, the past day refuses new debits with code 6 in the error
            // title. A second Cloture returns that same 6.
            UEG_Exception e = Assert.Throws<UEG_Exception>(() => passe.CreateDebit(Ctx(), Vendeur));
            Assert.Equal("0x0010000A3", e.UError.HexaNoErr);
            Assert.Contains("MetierJourneeVente : 6", e.UError.Titre);
            Assert.Equal(6, passe.Cloture(Ctx()));

            // la fin de journée d'aujourd'hui clôt le mois passé : ses journées sont archivées, refusées avec l'erreur 7
            MetierJourneeVente j = Journee();
            Vente(j);
            // Closing today's day also closes last month's. Its entvte row is flagged cloture,
            // cancelling its ticket fails with 7, and reloading the ticket reports Archivé.
            Assert.Equal(0, j.Cloture(Ctx()));
            Assert.True((bool)Scalar("SELECT cloture FROM entvte WHERE no_entvte = " + passe.GetEntVteNoEntVte()));
            e = Assert.Throws<UEG_Exception>(() => MetierJourneeVente.AnnuleLigVte(Ctx(), d.GetLigVteNoLigVte().Value, false, false, "trop tard"));
            Assert.Contains("MetierJourneeVente : 7", e.UError.Titre);
            Assert.Equal(MetierJourneeVente.EtatVente.Archivé, MetierJourneeVente.LoadLigVte(Ctx(), d.GetLigVteNoLigVte().Value, false, false).IsAutoriseSaisie(Ctx()));
        }

        [Fact]
        public void GrandsTotauxParTicketJourneeEtPeriodeSontPerpetuelsEtSignes()
        {
            MetierJourneeVente passe = MetierJourneeVente.CreateMetierJourneeVente(Ctx(), DateTime.Today.AddMonths(-1), Magasin, 1, false, true, true);
            // The last perpetual total before this test's sales is read, or 0 when there is none.
            // The assertion below then only needs to count the three 50 tickets added here.
            decimal avant = Convert.ToDecimal(Scalar("SELECT COALESCE((SELECT gtp FROM grandticket WHERE no_grandticket & 16383 = 0 ORDER BY heurecloture DESC, no_grandticket DESC LIMIT 1), 0)"));
            Vente(passe);
            Assert.Equal(0, passe.Cloture(Ctx()));
            MetierJourneeVente j = Journee();
            Vente(j);
            Vente(j);
            Assert.Equal(0, j.Cloture(Ctx()));

            List<object[]> tickets = Lignes("SELECT g.gt, g.gtp, g.signature FROM grandticket g JOIN ligvte l USING (no_ligvte) JOIN entvte e USING (no_entvte) WHERE e.no_magasin = " + Magasin + " ORDER BY g.no_grandticket");
            Assert.Equal(3, tickets.Count);
            // Three tickets of 50 raise the perpetual total by 150.
            Assert.Equal(avant + 150m, (decimal)tickets.Last()[1]);
            Assert.All(tickets, t => Assert.Equal(50m, decimal.Round((decimal)t[0], 2)));
            // Per-day grand totals, ordered by date: the past day has one ticket (50) and today
            // has two (100).
            Assert.Equal(new[] { 50m, 100m }, Lignes("SELECT g.gt FROM grandtotal g JOIN entvte e USING (no_entvte) WHERE e.no_magasin = " + Magasin + " ORDER BY e.date_vte").Select(l => decimal.Round((decimal)l[0], 2)));
            object[] periode = Lignes("SELECT gt, nb_ticket, date_debut, montantpartaux, signature FROM grandtotalperiode WHERE no_magasin = " + Magasin).Single();
            Assert.Equal(50m, decimal.Round((decimal)periode[0], 2));
            // The period starts on the first day of last month. Its tax split matches one Vente:
            // 10 under 5.5% and 40 under 20%.
            Assert.Equal(new DateTime(DateTime.Today.AddMonths(-1).Year, DateTime.Today.AddMonths(-1).Month, 1), (DateTime)periode[2]);
            Assert.Equal("550:1000|2000:4000", periode[3]);
            Assert.NotNull(periode[4]);
        }

        [Fact]
        public void LesSignaturesDesTicketsSeChainentEtSeVerifientAvecLaCleDeLaBase()
        {
            MetierJourneeVente j = Journee();
            MetierDebit d1 = Vente(j), d2 = Vente(j);
            d2.CompteTicket(Ctx());
            // The value checked is the one from the second call; the first call's result is
            // discarded.
            Assert.Equal(1, d2.CompteTicket(Ctx()));

            // la clé privée est dans la base, avec sa clé publique
            string publique = (string)Scalar("SELECT cle_publique FROM nf525_cle WHERE nur = 0 AND cle_privee IS NOT NULL ORDER BY date_creation LIMIT 1");
            // Rows are ordered by no_ligvte, so t[0] is d1 and t[1] is d2.
            List<object[]> t = Lignes("SELECT montantpartaux, pvtttc, heure, no_ligvte, n_ligne, signature FROM ligvte WHERE no_ligvte IN (" + d1.GetLigVteNoLigVte() + "," + d2.GetLigVteNoLigVte() + ") ORDER BY no_ligvte");
            string[] s1 = ((string)t[0][5]).Split('\t'), s2 = ((string)t[1][5]).Split('\t');
            // Each stored signature has three tab-separated fields. The second ticket's middle
            // field equals the first ticket's signature, which chains them, and its first field is
            // "N".
            Assert.Equal(s1[2], s2[1]);
            Assert.Equal("N", s2[0]);
            foreach (object[] l in t)
            {
                string[] s = ((string)l[5]).Split('\t');
                // This rebuilds the signed string from the stored columns: tax split, formatted
                // total, time as yyyyMMddHHmmss, formatted ticket number, "V", line count, then
                // the first two signature fields.
                string donnees = string.Join(",", l[0], Signature.FormatNF525DocumentDecimal((decimal)l[1]), ((DateTime)l[2]).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                    Signature.FormatNF525DocumentTicket((long)l[3]), "V", l[4], s[0], s[1]);
                Assert.True(Verifie(publique, donnees, s[2]));
                // Changing only the "V" field to "A" must make verification fail.
                Assert.False(Verifie(publique, donnees.Replace("V,", "A,"), s[2]));
            }

            // un ticket signé dont les données ont changé ne s'enregistre plus ; son seul libellé, si
            MetierDebit relu = MetierDebit.LoadLigVte(Ctx(), d1.GetLigVteNoLigVte().Value, true, true);
            // Changing only the label of a signed ticket still saves.
            relu.SetLigVteLibelle("un message");
            relu.Sauvegarde(Ctx(), true);
            // Raising pvtttc directly in the database leaves the stored signature no longer
            // matching the data. The next save through the module then throws and the label stays
            // "un message".
            _Db.Sql("UPDATE ligvte SET pvtttc = pvtttc + 1 WHERE no_ligvte = " + d1.GetLigVteNoLigVte());
            relu = MetierDebit.LoadLigVte(Ctx(), d1.GetLigVteNoLigVte().Value, true, true);
            relu.SetLigVteLibelle("autre message");
            Assert.Throws<UEG_Exception>(() => relu.Sauvegarde(Ctx(), true));
            Assert.Equal("un message", Scalar("SELECT libelle FROM ligvte WHERE no_ligvte = " + d1.GetLigVteNoLigVte()));
        }

        static bool Verifie(string publique, string donnees, string signature)
        {
            // The signature is stored in the URL-safe Base64 alphabet, so '-' and '_' are mapped
            // back before decoding.
            string b = signature.Replace('-', '+').Replace('_', '/');
            // Padding is restored up to a multiple of 4. For example, length 342 gives 342 % 4 = 2
            // and adds "=="; a length that is already a multiple of 4 gives (4 - 0) % 4 = 0 and
            // adds nothing.
            byte[] octets = Convert.FromBase64String(b + new string('=', (4 - b.Length % 4) % 4));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // The public key is read from its XML form, and the data is checked with SHA-256
                // and PKCS#1 v1.5 padding over its UTF-8 bytes.
                rsa.FromXmlString(publique);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(donnees), octets, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
