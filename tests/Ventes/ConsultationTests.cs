/*
 * Builds a shared sales data set in the test database, then drives the till consultation screens
 * against it with xUnit tests. JeuConsultation first empties its reserved number range and inserts
 * the reference rows by SQL. It then records tickets through the sales business objects, and
 * rewrites sale hours and store entry counts with plain SQL before it closes each past day.
 * ConsultationTests calls Creer from its constructor, so every test sees the same tickets, rebuilt
 * at most once per database URL and calendar day. Tests that change a ticket make their own with
 * NouveauTicket; the ligvte numbers of the shared tickets are read back from static fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using norteRo;
using ralrifen_Ventes;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;
using static Ralrifen.Tests.Ventes.Interface;

namespace Ralrifen.Tests.Ventes
{
    /// <summary>
    /// Le jeu de données des consultations de la caisse (011) : deux magasins (Nantes : caisses 1 et 2 ; Rennes), des rayons, familles,
    /// sous-familles et marques, des tickets signés par le module de ventes (aujourd'hui, hier, il y a une semaine, il y a 52 semaines —
    /// hier un an avant, le même jour de la semaine), un ticket annulé, un ticket annulé et modifié, un débit en attente, des clients
    /// avec carte, bon et avoir, des passages comptés, un article en stock négatif. Numéros 7700000 à 7799999.
    /// Le module ne vend qu'« à l'instant » : les tickets des jours passés sont faits à l'heure courante et marqués « vente
    /// extérieure » ; l'historique les remet ensuite en ventes du magasin à des heures de la journée (typevente, detvte.heure :
    /// des colonnes hors de la signature NF525 ; ligvte.heure, signée, n'est pas touchée).
    /// Créé une fois par base (Creer est rejoué si la base n'a pas le jeu du jour).
    /// </summary>
    public static class JeuConsultation
    {
        /// <summary>
        /// Store numbers sit inside the reserved range, and they must match the literals repeated
        /// in the Nettoyage and Referentiel scripts, which delete and insert by these values.
        /// </summary>
        public const long Nantes = 7700002, Rennes = 7700012, Monnaie = 7700010;
        /// <summary>
        /// Responsable, Vendeuse and CaisseRennes are profil rows; Marie and Paul are vendeur rows.
        /// The profil rows in Referentiel put Responsable on Nantes caisse 1, Vendeuse on Nantes
        /// caisse 2 and CaisseRennes on Rennes caisse 1.
        /// </summary>
        public const long Responsable = 7700001, Vendeuse = 7700004, CaisseRennes = 7700006, Marie = 7700003, Paul = 7700005;
        /// <summary>
        /// Dupont is the member row; CarteDupont and BonDupont are the card and the voucher that
        /// Referentiel attaches to that member.
        /// </summary>
        public const long Dupont = 7700102, CarteDupont = 7700105, BonDupont = 7700121;
        /// <summary>
        /// Bar codes as stored in the code table. The article rows give them unit prices of 25, 49,
        /// 8 and 12 in this order at both stores.
        /// </summary>
        public const string TeeShirt = "7700000000019", Pull = "7700000000026", Roman = "7700000000033", Bougie = "7700000000040";

        /// <summary>
        /// Deletes every row the data set can leave behind, for both stores and the reserved range.
        /// Rows that point at sale lines or headers go before ligvte and entvte themselves. It must
        /// run before Referentiel, whose inserts into article, code, critcode, carte, bon and
        /// groupe_profils_composition have no ON CONFLICT clause and would fail on rows still
        /// present from an earlier build.
        /// </summary>
        const string Nettoyage = @"
DELETE FROM grandticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (7700002, 7700012));
DELETE FROM grandtotal WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin IN (7700002, 7700012));
DELETE FROM grandtotalperiode WHERE no_magasin IN (7700002, 7700012);
DELETE FROM duplicataticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (7700002, 7700012));
DELETE FROM detvte WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (7700002, 7700012));
DELETE FROM modreg WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin IN (7700002, 7700012));
DELETE FROM remisaveugle WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin IN (7700002, 7700012));
DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin IN (7700002, 7700012));
DELETE FROM entvte WHERE no_magasin IN (7700002, 7700012);
DELETE FROM compterpassage WHERE no_magasin IN (7700002, 7700012);
DELETE FROM bon WHERE no_magasin IN (7700002, 7700012) OR no_membre = 7700102;
DELETE FROM article WHERE no_magasin IN (7700002, 7700012);
DELETE FROM critcode WHERE no_critcode BETWEEN 7700000 AND 7799999;
DELETE FROM code WHERE no_code BETWEEN 7700000 AND 7799999;
DELETE FROM carte WHERE no_carte BETWEEN 7700000 AND 7799999;
DELETE FROM groupe_profils_composition WHERE no_groupe_profils_composition BETWEEN 7700000 AND 7799999;
";

        /// <summary>
        /// Most inserts use ON CONFLICT DO NOTHING, so rows kept from a previous build stay as they
        /// are. params_magasin, profil and groupe_profils update on conflict instead, so store,
        /// till, quarantine and rights are reset every time. Nantes stocks a single Bougie, the
        /// Rennes profile joins the Vendeurs group, and only the Responsables group holds the
        /// analysis and NF525 scheduler rights. The card is issued 400 days and the voucher 20 days
        /// before the current date.
        /// </summary>
        const string Referentiel = @"
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (7700010, 'euro', '€') ON CONFLICT DO NOTHING;
INSERT INTO rev_entite (no_rev_entite, nom, raisonsociale, siret, adresse1, code_poste, ville, pays) VALUES
    (7700951, 'Boutiques Loire SARL', 'Boutiques Loire SARL', '44210044400012', '2 quai de la Fosse', '44000', 'Nantes', 'france') ON CONFLICT DO NOTHING;
INSERT INTO societe (no_societe, nom, ville, no_pays, no_rev_entite) VALUES (7700950, 'Boutiques Loire SARL', 'Nantes', 1949696, 7700951) ON CONFLICT DO NOTHING;
INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_monnaies, t_symbole, no_societe) VALUES
    (7700002, 77, 'Boutique Nantes', 'Nantes', 1949696, 7700010, '€', 7700950), (7700012, 78, 'Boutique Rennes', 'Rennes', 1949696, 7700010, '€', 7700950) ON CONFLICT DO NOTHING;
INSERT INTO params_magasin (no_magasin, params_key, params_value) VALUES (7700002, 'taxeventedefaut', '7700020'), (7700012, 'taxeventedefaut', '7700020')
    ON CONFLICT (no_magasin, params_key) DO UPDATE SET params_value = EXCLUDED.params_value, quarantaine = 0;
INSERT INTO profil (no_profil, nom, no_magasin, caisse) VALUES (7700001, 'Responsable Nantes', 7700002, 1), (7700004, 'Vendeuse Nantes', 7700002, 2), (7700006, 'Caisse Rennes', 7700012, 1)
    ON CONFLICT (no_profil) DO UPDATE SET no_magasin = EXCLUDED.no_magasin, caisse = EXCLUDED.caisse, quarantaine = 0;
INSERT INTO groupe_profils (no_groupe_profils, groupname, rights) VALUES
    (7700040, 'Responsables de magasin', '65;178;180;362;363;RepAnaVenteListMagasinentier;RepAnaVenteListalltype;GestionDesVentesInSchedulerNF525;Vendre;VenteElectronique;VenteElectroniqueSaisie'),
    (7700041, 'Vendeurs', '65;Vendre') ON CONFLICT (no_groupe_profils) DO UPDATE SET rights = EXCLUDED.rights;
INSERT INTO groupe_profils_composition (no_groupe_profils_composition, no_profil, no_groupe_profils, actif) VALUES
    (7700042, 7700001, 7700040, TRUE), (7700043, 7700004, 7700041, TRUE), (7700044, 7700006, 7700041, TRUE);
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_magasin) VALUES
    (7700003, 771, 'LEROUX', 'Marie', 7700002), (7700005, 772, 'MARTIN', 'Paul', 7700002), (7700007, 781, 'GUEGAN', 'Anne', 7700012) ON CONFLICT DO NOTHING;
INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (7700020, 'TVA 20', 1), (7700021, 'TVA 5,5', 2) ON CONFLICT DO NOTHING;
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (7700022, 7700020, 1949696, 1), (7700023, 7700021, 1949696, 1) ON CONFLICT DO NOTHING;
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date) VALUES (7700024, 7700022, 0.2, '2000-01-01'), (7700025, 7700023, 0.055, '2000-01-01') ON CONFLICT DO NOTHING;
INSERT INTO rayon (no_rayon, code_rfs, libelle) VALUES (7700030, 'VET', 'Vêtements'), (7700033, 'LIB', 'Librairie'), (7700036, 'MAI', 'Maison') ON CONFLICT DO NOTHING;
INSERT INTO famille (no_famille, no_rayon, code_rfs, libelle) VALUES (7700031, 7700030, 'HAU', 'Hauts'), (7700034, 7700033, 'ROM', 'Romans'), (7700037, 7700036, 'DEC', 'Décoration') ON CONFLICT DO NOTHING;
INSERT INTO sous_famille (no_sous_famille, no_famille, code_rfs, libelle, no_groupe_taxe) VALUES
    (7700032, 7700031, 'TEE', 'Tee-shirts', 7700020), (7700038, 7700031, 'PUL', 'Pulls', 7700020), (7700035, 7700034, 'POC', 'Poches', 7700021), (7700039, 7700037, 'BOU', 'Bougies', 7700020) ON CONFLICT DO NOTHING;
INSERT INTO marque (no_marque, libelle) VALUES (7700045, 'Atelier Loire'), (7700046, 'Éditions du Quai'), (7700049, 'Maison Lumière') ON CONFLICT DO NOTHING;
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (7700047, 'U') ON CONFLICT DO NOTHING;
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (7700048, 7700047, 'U', 1) ON CONFLICT DO NOTHING;
INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille, no_groupe_taxe, no_sous_famille, no_marque) VALUES
    (7700050, 'T77', 'Tee-shirt marin', 7700047, 7700020, 7700032, 7700045), (7700051, 'P77', 'Pull col roulé', 7700047, 7700020, 7700038, 7700045),
    (7700052, 'R77', 'Roman de poche', 7700047, 7700021, 7700035, 7700046), (7700053, 'B77', 'Bougie parfumée', 7700047, 7700020, 7700039, 7700049) ON CONFLICT DO NOTHING;
INSERT INTO critmod (no_critmod, no_modele) VALUES (7700060, 7700050), (7700061, 7700051), (7700062, 7700052), (7700063, 7700053) ON CONFLICT DO NOTHING;
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pva) VALUES
    (7700070, 7700060, 7700048, 7700002, 40, 25), (7700071, 7700061, 7700048, 7700002, 20, 49), (7700072, 7700062, 7700048, 7700002, 60, 8), (7700073, 7700063, 7700048, 7700002, 1, 12),
    (7700074, 7700060, 7700048, 7700012, 40, 25), (7700075, 7700061, 7700048, 7700012, 20, 49), (7700076, 7700062, 7700048, 7700012, 60, 8), (7700077, 7700063, 7700048, 7700012, 10, 12);
INSERT INTO code (no_code, code, type) VALUES (7700080, '7700000000019', 1), (7700081, '7700000000026', 1), (7700082, '7700000000033', 1), (7700083, '7700000000040', 1), (7700120, '7700000000057', 2);
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (7700090, 7700080, 7700060, 7700048), (7700091, 7700081, 7700061, 7700048), (7700092, 7700082, 7700062, 7700048), (7700093, 7700083, 7700063, 7700048);
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville) VALUES (7700100, '12 quai de la Fosse', '44000', 'Nantes') ON CONFLICT DO NOTHING;
INSERT INTO familleclient (no_familleclient, no_adresses) VALUES (7700101, 7700100) ON CONFLICT DO NOTHING;
INSERT INTO membre (no_membre, no_familleclient, chef, nom, prenom, no_magasin) VALUES (7700102, 7700101, TRUE, 'DUPONT', 'Claire', 7700002) ON CONFLICT DO NOTHING;
INSERT INTO typecarte (no_typecarte, libelle, actioncarte, p100) VALUES (7700103, 'Fidélité 5 %', 2, 5) ON CONFLICT DO NOTHING;
INSERT INTO carte (no_carte, code, no_membre, no_typecarte, date_emit) VALUES (7700105, '7700000000064', 7700102, 7700103, CURRENT_DATE - 400);
INSERT INTO bon (no_bon, no_code, type_bon, montant, date_emis, no_membre, no_monnaies, no_magasin) VALUES (7700121, 7700120, 0, 15, CURRENT_DATE - 20, 7700102, 7700010, 7700002);
";

        /// <summary>
        /// Les journées du jeu : aujourd'hui (ouverte), hier, il y a 7 jours et hier un an avant (364 jours plus tôt : le même jour
        /// de la semaine ; closes), à Nantes caisse 1.
        /// </summary>
        public static DateTime Aujourdhui { get { return DateTime.Today; } }
        /// <summary>
        /// The dates follow DateTime.Today, so the data set moves with the calendar, and Creer's
        /// cache key includes the day for that reason.
        /// </summary>
        public static DateTime Hier { get { return DateTime.Today.AddDays(-1); } }
        public static DateTime SemainePassee { get { return DateTime.Today.AddDays(-7); } }
        /// <summary>
        /// 364 days is exactly 52 weeks, so AnneePassee falls on the same weekday as Hier: a
        /// Tuesday yesterday gives a Tuesday a year before. The hourly comparison test relies on
        /// this.
        /// </summary>
        public static DateTime AnneePassee { get { return Hier.AddDays(-364); } }

        /// <summary>Les tickets remarquables du jour (numéros de ligvte).</summary>
        public static long TicketAnnule, TicketModifie, TicketRemplacant, DebitEnAttente, TicketClient;

        /// <summary>
        /// Serialises Creer between test classes, and guards _Fait and _NoPassage, which are shared
        /// by all callers.
        /// </summary>
        static readonly object _Verrou = new object();
        /// <summary>
        /// Next compterpassage key. Creer resets it to 7700200 and each row written by Passages
        /// takes one key, so a build uses 3 × 11 + 9 = 42 keys, from 7700200 to 7700241.
        /// </summary>
        static long _NoPassage;
        /// <summary>
        /// Key of the last build, as url|yyyyMMdd; it is null until the first build in the process.
        /// </summary>
        static string _Fait;

        /// <summary>
        /// Both plugins register their parameter definitions in one ParamsSet. The values are then
        /// loaded for the given profile and store through connections from the fixture's pool, and
        /// each plugin reads its values back from the loaded set.
        /// </summary>
        public static ParamsValues Params(DbFixture db, long profil, long magasin)
        {
            ParamsSet set = new ParamsSet();
            PluginGestionStock stock = new PluginGestionStock();
            stock.SetParamsList(set);
            piu_ChangePrices.ParamVente ventes = new piu_ChangePrices.ParamVente();
            ventes.SetParamsList(set);
            // Profile and store numbers are written as invariant strings, so the French culture
            // that the tests set does not change their text.
            ParamsValues p = new ParamsValues(set, () => db.Pool.GetConnection(new ProgressTraitment()), db.Pool.Delock,
                profil.ToString(CultureInfo.InvariantCulture), magasin.ToString(CultureInfo.InvariantCulture), "w4");
            // ApplyParams runs only once ParamsValues exists over the full set, which already
            // holds the definitions of both plugins.
            stock.ApplyParams(p);
            ventes.ApplyParams(p);
            return p;
        }

        /// <summary>
        /// Each call returns a new context with freshly loaded parameters and a licence object
        /// built with true. Callers pass another profile and store to act as that till, as Vente
        /// does for caisse 2 and Rennes.
        /// </summary>
        public static ContexteMetier Ctx(DbFixture db, long profil = Responsable, long magasin = Nantes)
        {
            return new ContexteMetier(new ProgressTraitment(), db.Pool) { UserParams = Params(db, profil, magasin), Rights = new IOLicence.Rights(true) };
        }

        /// <summary>Crée le jeu dans la base du fixture, une fois par base et par jour.</summary>
        public static void Creer(DbFixture db)
        {
            lock (_Verrou)
            {
                // Rebuilds when either the database URL or the date changes, so a run that goes
                // past midnight gets a new open day for Aujourdhui.
                string cle = db.Url + "|" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // A caller that waited on the lock finds the key set by the build that held it and
                // returns without touching the database.
                if (_Fait == cle) return;
                db.Sql(Nettoyage);
                // Keys restart here because Nettoyage has just removed every compterpassage row of
                // the two stores.
                _NoPassage = 7700200;
                db.Sql(Referentiel);

                // Responsable context at Nantes, used below to create and save today's caisse 1
                // day.
                ContexteMetier c = Ctx(db);
                // Un an avant, le même jour de la semaine ; une semaine avant ; hier : des journées closes.
                Journee(db, AnneePassee, 300m, new[] { 10, 11, 15, 17 }, j =>
                {
                    // Year-before day, hours 10, 11, 15 and 17: two TeeShirt for 50 at 10 h, one
                    // Pull for 49 at 11 h, three Roman for 24 at 15 h, then Pull and TeeShirt for
                    // 74 at 17 h, 197 in all.
                    Vente(db, j, Marie, new[] { TeeShirt, TeeShirt }, "cb");
                    Vente(db, j, Paul, new[] { Pull }, "es");
                    Vente(db, j, Marie, new[] { Roman, Roman, Roman }, "es");
                    Vente(db, j, Marie, new[] { Pull, TeeShirt }, "cb");
                });
                // One week before, hours 10, 12 and 16: Marie sells two Pull for 98, Paul one
                // Roman for 8 and a TeeShirt with a Roman for 33. This gives the family totals 123
                // and 16 and the vendor totals 98 and 41 that the RFS test expects.
                Journee(db, SemainePassee, 400m, new[] { 10, 12, 16 }, j =>
                {
                    Vente(db, j, Marie, new[] { Pull, Pull }, "cb");
                    Vente(db, j, Paul, new[] { Roman }, "es");
                    Vente(db, j, Paul, new[] { TeeShirt, Roman }, "cb");
                });
                // Yesterday, hours 11, 14 and 18: three TeeShirt for 75, two Roman for 16 and one
                // Pull for 49 paid by ch, 140 in all.
                Journee(db, Hier, 400m, new[] { 11, 14, 18 }, j =>
                {
                    Vente(db, j, Marie, new[] { TeeShirt, TeeShirt, TeeShirt }, "cb");
                    Vente(db, j, Paul, new[] { Roman, Roman }, "es");
                    Vente(db, j, Marie, new[] { Pull }, "ch");
                });

                // Aujourd'hui, caisse 1 : la journée ouverte.
                MetierJourneeVente jour = MetierJourneeVente.AutoCreateVente(c, Responsable, false, false);
                // Objective of 500 for today's caisse 1. With the 250 set for Rennes below, it
                // makes the 750 shown on the date node of the tree.
                jour.SetEntVteObjectif(500m);
                // The day is saved before any debit is created on it.
                jour.Sauvegarde(c, true);
                // 2 × 25 + 8 = 58. The card takes 30 and a cash line is added without an amount.
                Vente(db, jour, Marie, new[] { TeeShirt, TeeShirt, Roman }, "cb", 30m);
                Vente(db, jour, Paul, new[] { Bougie, Bougie, Bougie }, "es");
                // The ticket is saved first and then cancelled with a reason. The list test finds
                // the cancellation ticket this writes through its no_ligvteann.
                TicketAnnule = Vente(db, jour, Marie, new[] { Roman }, "es").GetLigVteNoLigVte().Value;
                MetierJourneeVente.AnnuleLigVte(Ctx(db), TicketAnnule, false, false, "Erreur de caisse : article scanné deux fois");
                // A 74 ticket, TeeShirt 25 plus Pull 49. Its clone drops the Pull line and cuts
                // the card payment to 25, the TeeShirt price.
                TicketModifie = Vente(db, jour, Paul, new[] { TeeShirt, Pull }, "cb").GetLigVteNoLigVte().Value;
                MetierDebit m = jour.LoadCloneDebit(Ctx(db), TicketModifie, true, "Le pull est resté en rayon");
                m.GetDetVtes().Single(l => l.Code == Pull).Remove();
                m.GetModRegs().Single(r => r.Type_Reg == "cb").SetMontant(25m);
                m.Sauvegarde(Ctx(db), true);
                // Saving the clone creates the replacement ticket, and its number becomes
                // TicketRemplacant.
                TicketRemplacant = m.GetLigVteNoLigVte().Value;

                // La cliente Dupont : un achat avec sa carte, puis un retour en avoir.
                MetierDebit d = jour.CreateDebit(Ctx(db), Marie);
                // Pull 49 plus Bougie 12 makes 61 before the card. The card type gives 5 %, so
                // 57.95 is paid by card, as the ticket list shows.
                d.AddDetail(Ctx(db), Pull, QueVeuxTu.TAction.Aucune, 1, null);
                d.AddDetail(Ctx(db), Bougie, QueVeuxTu.TAction.Aucune, 1, null);
                // The card is looked up by member number. Single requires exactly one card for
                // that member.
                d.AddCarte(Ctx(db), d.LoadFromCarteClient(Ctx(db), No_Membre: Dupont).Single());
                d.AddModReg("cb");
                d.Sauvegarde(Ctx(db), true);
                TicketClient = d.GetLigVteNoLigVte().Value;
                // A return of one TeeShirt as a credit note on the same card. The av payment of
                // -25 is the TeeShirt price, and it is the total that OComptes later reports.
                MetierDebit retour = jour.CreateDebit(Ctx(db), Marie);
                retour.AddDetail(Ctx(db), TeeShirt, QueVeuxTu.TAction.Avoirs, 1, null);
                retour.AddCarte(Ctx(db), retour.LoadFromCarteClient(Ctx(db), No_Membre: Dupont).Single());
                retour.RFDesactive();
                retour.AddModReg("av", -25m);
                retour.Sauvegarde(Ctx(db), true);

                // Un débit en attente.
                MetierDebit attente = jour.CreateDebit(Ctx(db), Paul);
                attente.AddDetail(Ctx(db), Pull, QueVeuxTu.TAction.Aucune, 1, null);
                // Pause leaves the debit pending instead of saving it; its ligvte number is read
                // afterwards for DebitEnAttente.
                attente.Pause();
                DebitEnAttente = attente.GetLigVteNoLigVte().Value;

                // Aujourd'hui, caisse 2 de Nantes et caisse 1 de Rennes.
                ContexteMetier c2 = Ctx(db, Vendeuse, Nantes);
                MetierJourneeVente caisse2 = MetierJourneeVente.AutoCreateVente(c2, Vendeuse, false, false);
                // Saved only when AutoCreateVente has just created the day. No objective is set,
                // so caisse 2 adds nothing to the tree's date node.
                if (caisse2.IsCreation()) caisse2.Sauvegarde(c2, true);
                // Two Roman for 16 on caisse 2, the only sale the rights test expects the Vendeuse
                // to see.
                Vente(db, caisse2, Paul, new[] { Roman, Roman }, "es", null, Vendeuse, Nantes);
                ContexteMetier c3 = Ctx(db, CaisseRennes, Rennes);
                MetierJourneeVente rennes = MetierJourneeVente.AutoCreateVente(c3, CaisseRennes, false, false);
                rennes.SetEntVteObjectif(250m);
                rennes.Sauvegarde(c3, true);
                // 7700007 is the Rennes vendor row inserted by Referentiel.
                Vente(db, rennes, 7700007, new[] { Pull, TeeShirt }, "cb", null, CaisseRennes, Rennes);
                Vente(db, rennes, 7700007, new[] { Roman }, "es", null, CaisseRennes, Rennes);

                // Today's entries are counted for Nantes only, and the day stays open. The hours
                // give 4+5+6 before noon and 8+10+11+8+9+10 after, 71 in all.
                Passages(db, Aujourdhui, new[] { 9, 10, 11, 12, 14, 15, 16, 17, 18 });
                // The key is stored last. An exception anywhere above leaves _Fait unchanged, so
                // the next caller starts again from Nettoyage.
                _Fait = cle;
            }
        }

        /// <summary>Une journée passée : ses ventes, son objectif, puis l'historique (heures, ventes du magasin), ses passages, sa clôture.</summary>
        static void Journee(DbFixture db, DateTime date, decimal objectif, int[] heures, Action<MetierJourneeVente> ventes)
        {
            // Past days are created through CreateMetierJourneeVente with an explicit date, store
            // and caisse 1.
            ContexteMetier c = Ctx(db);
            MetierJourneeVente j = MetierJourneeVente.CreateMetierJourneeVente(c, date, Nantes, 1, false, true, false);
            j.SetEntVteObjectif(objectif);
            j.Sauvegarde(c, true);
            // The caller's sales run after the day is saved, so each debit is created on an
            // existing entvte.
            ventes(j);
            // The day's number bounds both UPDATEs below. The first clears bit 0 of typevente on
            // each ticket of the day. The second ranks the tickets by no_ligvte and sets
            // detvte.heure to the sale date plus the hour at position (rang - 1) mod n of the list
            // and 7 × rang minutes. With hours 11, 14 and 18, the tickets land at 11:07, 14:14 and
            // 18:21; a fourth would wrap to 11:28.
            long no = j.GetEntVteNoEntVte();
            // Les tickets de la journée, dans l'ordre, aux heures données (l'un après l'autre).
            db.Sql(string.Format(CultureInfo.InvariantCulture,
                "UPDATE ligvte SET typevente = typevente & ~1 WHERE no_entvte = {0};" +
                "UPDATE detvte AS d SET heure = d.date_vte + make_interval(hours => (ARRAY[{1}])[1 + (t.rang - 1) % {2}], mins => 7 * t.rang::int) " +
                "FROM (SELECT no_ligvte, row_number() OVER (ORDER BY no_ligvte) AS rang FROM ligvte WHERE no_entvte = {0}) AS t WHERE d.no_ligvte = t.no_ligvte;",
                no, string.Join(",", heures), heures.Length));
            // Hours 9 to 19, eleven values, give 4+5+6 + 8+9+10+11+8+9+10+11 = 91 entries, the
            // total that the hourly test reads for yesterday.
            Passages(db, date, Enumerable.Range(9, 11).ToArray());
            // Closing comes after the hours and entries are written. A non-zero return stops Creer
            // with the date and the code in the message.
            int erreur = j.Cloture(Ctx(db));
            if (erreur != 0) throw new InvalidOperationException("Clôture de la journée du " + date.ToShortDateString() + " : erreur " + erreur);
        }

        /// <summary>Les entrées comptées au magasin de Nantes ce jour-là, à chaque heure donnée (plus nombreuses l'après-midi).</summary>
        static void Passages(DbFixture db, DateTime date, int[] heures)
        {
            // One VALUES tuple is built per hour, and all of them go in a single INSERT. Rows are
            // always for Nantes, stamped at half past the hour with sens 1.
            List<string> lignes = new List<string>();
            // The count is 4 + h % 3 before noon and 8 + h % 4 from noon, so 10 h gives 5, 12 h
            // gives 8 and 14 h gives 10.
            foreach (int h in heures)
                lignes.Add(string.Format(CultureInfo.InvariantCulture, "({0}, {1}, '{2:yyyy-MM-dd}', '{2:yyyy-MM-dd} {3:00}:30:00', {4}, 1)",
                    _NoPassage++, Nantes, date, h, h < 12 ? 4 + h % 3 : 8 + h % 4));
            db.Sql("INSERT INTO compterpassage (no_compterpassage, no_magasin, date, heure, passage, sens) VALUES " + string.Join(", ", lignes));
        }

        /// <summary>Un ticket : un article par code donné, réglé dans le type donné (avec un premier montant en carte si cb est donné).</summary>
        static MetierDebit Vente(DbFixture db, MetierJourneeVente j, long vendeur, string[] codes, string reglement, decimal? premier = null,
            long profil = Responsable, long magasin = Nantes)
        {
            // Context for the given profile and store, so a sale on caisse 2 or at Rennes is
            // recorded under that till's session.
            ContexteMetier c = Ctx(db, profil, magasin);
            MetierDebit d = j.CreateDebit(c, vendeur);
            // Repeated codes become one line with a quantity. {TeeShirt, TeeShirt, Roman} gives
            // TeeShirt × 2 and Roman × 1, in the order each code first appears.
            foreach (IGrouping<string, string> code in codes.GroupBy(x => x))
                d.AddDetail(c, code.Key, QueVeuxTu.TAction.Aucune, code.Count(), null);
            // When premier is given, reglement is not used: the card line gets that amount and a
            // cash line follows without one.
            if (premier != null)
            {
                d.AddModReg("cb", premier);
                d.AddModReg("es");
            }
            else d.AddModReg(reglement);
            // The debit is saved before it is returned, so its ligvte number exists for the
            // caller.
            d.Sauvegarde(c, true);
            return d;
        }
    }
}


namespace Ralrifen.Tests.Ventes
{
    using System.IO;
    using System.Text.RegularExpressions;
    using RepGestionSQL;
    using System.Reflection;
    using System.Windows.Forms;
    using global::Ventes;
    using global::Ventes.GestionVente;
    using global::Ventes.Statistiques;
    using LienSGBDM;
    using Listes;
    using RepCommon;
    using VegaControl;

    /// <summary>
    /// Les consultations de la caisse, par le code de 011 : la liste des journées et de leurs tickets (arbre, objectif,
    /// passages, état ; codes NF525, chaîne des annulations ; voir, réimprimer, annuler avec motif, annuler et modifier, message,
    /// recherche par code NF525), les grands totaux, le C.A. par heure et par rayon/famille/sous-famille/vendeur/marque, la
    /// pastille des stocks négatifs, le panneau d'information d'un ticket, les comptes et bons d'un client ; puis les règles
    /// (droits, une seule fois les passages d'un magasin, duplicata, pages HTML bien formées). Sur le jeu JeuConsultation.
    /// </summary>
    [Collection("db")]
    public class ConsultationTests : IDisposable
    {
        /// <summary>
        /// Shared fixture of the db collection; xUnit runs the tests of one collection one after
        /// another.
        /// </summary>
        readonly DbFixture _Db;
        /// <summary>
        /// Folder unique to each test instance through a GUID. The printing setting points to it,
        /// and the print test reads the ticket files written under its ticket subfolder.
        /// </summary>
        readonly string _Peripheriques = Path.Combine(Path.GetTempPath(), "w4-peripheriques-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Cultures in force before the test, restored by Dispose.
        /// </summary>
        readonly CultureInfo _Culture = CultureInfo.CurrentCulture, _CultureDefaut = CultureInfo.DefaultThreadCurrentCulture;

        public ConsultationTests(DbFixture db)
        {
            _Db = db;
            // Les écrans comme en magasin : montants et dates à la française, sur ce fil et sur ceux des lectures.
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
            // After the first build of the day Creer returns at once, so only the first test pays
            // for it.
            JeuConsultation.Creer(db);
            // Sends direct printing into the temporary folder through the ImpressionDirect
            // setting; Dispose clears it again.
            Environment.SetEnvironmentVariable(ImpressionDirect.ParamIDirect.Reglage, _Peripheriques);
        }

        public void Dispose()
        {
            // The open forms are copied to a list before disposing, because disposing changes
            // Application.OpenForms while it is being enumerated.
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                if (!f.IsDisposed) f.Dispose();
            Environment.SetEnvironmentVariable(ImpressionDirect.ParamIDirect.Reglage, null);
            CultureInfo.CurrentCulture = _Culture;
            CultureInfo.DefaultThreadCurrentCulture = _CultureDefaut;
            // The folder exists only if something was printed; it is removed with its contents.
            if (Directory.Exists(_Peripheriques)) Directory.Delete(_Peripheriques, true);
        }

        // ------------------------------------------------------------------------------------------------ outils

        /// <summary>Ouvre un écran comme « ralrifen open », pour un profil (sa session : magasin, caisse, droits), et le montre.</summary>
        Form Ouvrir(string type, long profil = JeuConsultation.Responsable)
        {
            // Same argument shape as the command line, screen type then --profil and a number, so
            // the screen opens with that profile's store, till and rights.
            Form f = Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { type, "--profil", profil.ToString(CultureInfo.InvariantCulture) });
            f.Show();
            Pomper(() => true);
            return f;
        }

        /// <summary>
        /// Each query runs in a new Responsable context at Nantes. The result comes back as object,
        /// and callers convert it themselves.
        /// </summary>
        object Scalar(string sql) { return JeuConsultation.Ctx(_Db).SQLReader(sql); }

        /// <summary>
        /// The ticket's NF525 code formatted as the screens show it, so comparisons use the same
        /// text.
        /// </summary>
        static string Code(long no) { return Signature.FormatNF525DocumentTicket(no); }

        /// <summary>La liste des journées ouverte, la journée du jour de Nantes caisse 1 choisie.</summary>
        ListeVentesNF525 Liste(long profil = JeuConsultation.Responsable, short caisse = 1)
        {
            // The cast throws if the opened screen is not the NF525 list.
            ListeVentesNF525 l = (ListeVentesNF525)Ouvrir(typeof(ListeVentesNF525).FullName, profil);
            global::Browse.Browse jours = Champ<global::Browse.Browse>(l, "browse1");
            // Today's entvte for Nantes at the given till. Convert.ToInt64 throws when that day
            // does not exist.
            long jour = Convert.ToInt64(Scalar(string.Format(CultureInfo.InvariantCulture,
                "SELECT no_entvte FROM entvte WHERE no_magasin = {0} AND caisse = {1} AND date_vte = CURRENT_DATE", JeuConsultation.Nantes, caisse)));
            jours.SelectReference = jour.ToString(CultureInfo.InvariantCulture);
            // Waits until the ticket grid of the chosen day has rows before the screen is handed
            // to the test.
            Pomper(() => Champ<global::Browse.Browse>(l, "browse2").Items.Count > 0);
            return l;
        }

        static BListViewItem Ligne(global::Browse.Browse b, long reference)
        {
            // A ticket is matched on the data cell at index Columns.Count, one past the last
            // column, which holds the row reference. Tree nodes are skipped, and null is returned
            // when nothing matches.
            return b.Items.Cast<BListViewItem>().FirstOrDefault(i => !i.Noeud && Convert.ToString(i.Donnee(b.Columns.Count)) == reference.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Une vente du jour à Nantes caisse 1, faite pour le test (les autres tickets du jeu restent tels quels).</summary>
        long NouveauTicket(params string[] codes)
        {
            ContexteMetier c = JeuConsultation.Ctx(_Db);
            // Called for the Responsable profile, whose till is caisse 1, so the ticket appears in
            // the day that Liste selects. Unlike Vente, each code gives its own line of quantity
            // one, paid in cash without an amount.
            MetierJourneeVente j = MetierJourneeVente.AutoCreateVente(c, JeuConsultation.Responsable, false, false);
            MetierDebit d = j.CreateDebit(c, JeuConsultation.Marie);
            foreach (string code in codes) d.AddDetail(c, code, QueVeuxTu.TAction.Aucune, 1, null);
            d.AddModReg("es");
            d.Sauvegarde(c, true);
            return d.GetLigVteNoLigVte().Value;
        }

        /// <summary>Choisit le ticket dans la liste (relue), puis clique sur le bouton.</summary>
        static void Cliquer(ListeVentesNF525 l, long ticket, string bouton)
        {
            // Waits until the list is enabled before touching its grid.
            Pomper(() => l.Enabled);
            global::Browse.Browse tickets = Champ<global::Browse.Browse>(l, "browse2");
            // Reloads the ticket grid synchronously, so a ticket made after Liste opened can be
            // selected.
            tickets.GeneListeNonThread();
            tickets.SelectReference = ticket.ToString(CultureInfo.InvariantCulture);
            // The click runs the button's handler, and the test then looks up the window it opened
            // with Fenetre.
            Champ<Button>(l, bouton).PerformClick();
        }

        /// <summary>Donne le motif dans la fenêtre qui le demande et la valide.</summary>
        static void Motif(string texte)
        {
            // Fails at once when no reason window is open, instead of failing later on a null
            // field.
            ActionMessageTicket m = Fenetre<ActionMessageTicket>();
            Assert.NotNull(m);
            Champ<VTextBox>(m, "vTextBoxMotif").Text = texte;
            Champ<Button>(m, "vOk").PerformClick();
        }

        // ------------------------------------------------------------------------------------------------ les jobs

        [Fact]
        public void LesJourneesMontrentObjectifCaPassagesEtEtatEtSeRangentEnArbre()
        {
            ListeVentesNF525 l = Liste();
            global::Browse.Browse jours = Champ<global::Browse.Browse>(l, "browse1");
            BListViewItem aujourdhui = jours.SelectedItem;
            // Expected realised amount: sales net of remise for today's Nantes caisse 1. Tickets
            // with bit 0 of flag set are left out, along with quarantined lines and details.
            decimal ca = Convert.ToDecimal(Scalar("SELECT SUM(d.pvt - d.remise) FROM detvte d JOIN ligvte l USING (no_ligvte) JOIN entvte e USING (no_entvte) " +
                "WHERE e.no_magasin = 7700002 AND e.caisse = 1 AND e.date_vte = CURRENT_DATE AND l.flag & 1 = 0 AND l.quarantaine = 0 AND d.quarantaine = 0"));
            // Each column is read through the index of its header, so the test does not depend on
            // column order.
            Assert.Equal(500m, aujourdhui.data[Champ<BColumnHeader>(l, "cObjectif").Index].Decimal);
            Assert.Equal(ca, aujourdhui.data[Champ<BColumnHeader>(l, "cRealise").Index].Decimal);
            // 71 is the sum of today's Nantes entries written by Passages in Creer.
            Assert.Equal(71m, aujourdhui.data[Champ<BColumnHeader>(l, "cPassage").Index].Decimal);
            Assert.Equal("En cours", jours.TexteCase(aujourdhui, Champ<BColumnHeader>(l, "browseColumnHeader4"), false));
            // Yesterday's row is the one whose first data cell is exactly the date Hier.
            BListViewItem hier = jours.Items.Cast<BListViewItem>().First(i => i.data[0].donnee is DateTime && (DateTime)i.data[0].donnee == JeuConsultation.Hier);
            Assert.Equal("Terminée", jours.TexteCase(hier, Champ<BColumnHeader>(l, "browseColumnHeader4"), false).Trim());

            // En arbre : date, puis magasin, puis les caisses ; le nœud de la date porte l'objectif des journées du jour.
            Champ<CheckBox>(l, "vTree").Checked = true;
            // Switching to tree mode rebuilds the grid; the test waits until node rows appear.
            Pomper(() => jours.Items.Cast<BListViewItem>().Any(i => i.Noeud));
            BListViewItem date = jours.Items.Cast<BListViewItem>().First(i => i.Noeud);
            Assert.Equal(1, date.NiveauAbs);
            // 750 = 500 for Nantes caisse 1 plus 250 for Rennes. Caisse 2 has no objective.
            Assert.Equal(750m, date.data[Champ<BColumnHeader>(l, "cObjectif").Index].Decimal);
        }

        /// <summary>
        /// Reads today's ticket grid and the follow-up grid for the shared tickets built by Creer.
        /// </summary>
        [Fact]
        public void LesTicketsDuJourPortentLeurCodeNF525LeursReglementsEtLaChaineDesAnnulations()
        {
            ListeVentesNF525 l = Liste();
            global::Browse.Browse tickets = Champ<global::Browse.Browse>(l, "browse2");
            BListViewItem client = Ligne(tickets, JeuConsultation.TicketClient);
            Assert.Equal(Code(JeuConsultation.TicketClient), tickets.TexteCase(client, Champ<BColumnHeader>(l, "bNVente"), false));
            // 57.95 is 61 less the 5 % card discount, written in the French format set by the
            // constructor.
            Assert.StartsWith("CB : 57,95", tickets.TexteCase(client, Champ<BColumnHeader>(l, "bRg1"), false));
            Assert.Equal("DUPONT", tickets.TexteCase(client, Champ<BColumnHeader>(l, "bNom"), false));
            // The cancellation ticket points back to the cancelled one through no_ligvteann. Its
            // row shows the cancelled ticket's code and the reason given in Creer.
            long annulation = Convert.ToInt64(Scalar("SELECT no_ligvte FROM ligvte WHERE no_ligvteann = " + JeuConsultation.TicketAnnule));
            Assert.Equal(Code(JeuConsultation.TicketAnnule), tickets.TexteCase(Ligne(tickets, annulation), Champ<BColumnHeader>(l, "bNVteA"), false));
            Assert.Equal("Erreur de caisse : article scanné deux fois", tickets.TexteCase(Ligne(tickets, annulation), Champ<BColumnHeader>(l, "bNote"), false));

            // Le suivi : le ticket modifié, son annulation et son remplaçant sous le code du ticket d'origine.
            global::Browse.Browse suivi = Champ<global::Browse.Browse>(l, "browse3");
            // The follow-up grid is filled synchronously before it is read.
            suivi.GeneListeNonThread();
            // The node whose label contains the modified ticket's code heads the chain; its
            // children run up to the next node.
            int i = suivi.Items.Cast<BListViewItem>().ToList().FindIndex(x => x.Noeud && Convert.ToString(x.data[0].donnee).Contains(Code(JeuConsultation.TicketModifie)));
            Assert.True(i >= 0);
            // Only the two tickets of interest are kept from those children, and they must come in
            // the order modified, then replacement.
            Assert.Equal(new[] { JeuConsultation.TicketModifie, JeuConsultation.TicketRemplacant }.Select(n => n.ToString(CultureInfo.InvariantCulture)),
                suivi.Items.Cast<BListViewItem>().Skip(i + 1).TakeWhile(x => !x.Noeud).Select(x => Convert.ToString(x.Donnee(suivi.Columns.Count)))
                    .Where(r => r == JeuConsultation.TicketModifie.ToString(CultureInfo.InvariantCulture) || r == JeuConsultation.TicketRemplacant.ToString(CultureInfo.InvariantCulture)));
            // The expected debit code is 1-000 followed by n_debit shifted right by 14 bits,
            // zero-padded to three digits, computed in SQL from the modified ticket's row.
            Assert.Equal("1-000" + Scalar("SELECT lpad((n_debit >> 14)::text, 3, '0') FROM ligvte WHERE no_ligvte = " + JeuConsultation.TicketModifie),
                suivi.TexteCase(suivi.Items[i + 1], Champ<BColumnHeader>(l, "bSMCodeDebit"), false));
        }

        /// <summary>
        /// Opens the shared client ticket read-only from the list.
        /// </summary>
        [Fact]
        public void VoirUnTicketMontreSesLignesEtLePanneauDuClientAvecSesLiens()
        {
            ListeVentesNF525 l = Liste();
            Cliquer(l, JeuConsultation.TicketClient, "vVoir");
            StandardVentesNF525 caisse = Fenetre<StandardVentesNF525>();
            Assert.NotNull(caisse);
            // Waits until both lines are loaded and the info panel has content; Pomper's result is
            // asserted so a timeout fails the test.
            Assert.True(Pomper(() => caisse.ListDetvte.Liste != null && caisse.ListDetvte.Liste.Count == 2 && caisse.InfoHtml != ""));
            // Lines come back in the order Creer added them, Pull then Bougie.
            Assert.Equal(new[] { JeuConsultation.Pull, JeuConsultation.Bougie }, caisse.ListDetvte.Liste.Select(d => d.Code));
            string html = caisse.InfoHtml;
            Assert.Contains("1-000008", html);
            Assert.Contains("DUPONT Claire", html);
            // The card code from Referentiel, shown with spaces after the first and the seventh
            // digit.
            Assert.Contains("7 700000 000064", html);
            Assert.Contains("Avoirs", html);
            BienFormee(html);
        }

        /// <summary>Chaque tableau, ligne, case et lien du panneau est fermé.</summary>
        static void BienFormee(string html)
        {
            // Counts opening tags followed by a space or > against closing tags. This catches a
            // missing close, but not wrong nesting.
            foreach (string balise in new[] { "table", "tr", "td", "th", "a" })
                Assert.True(Regex.Matches(html, "<" + balise + "[ >]").Count == Regex.Matches(html, "</" + balise + ">").Count, "<" + balise + "> mal fermé");
        }

        /// <summary>
        /// Uses its own ticket, so the duplicate count starts from zero.
        /// </summary>
        [Fact]
        public void UnTicketSeReimprimeEnDuplicataNumerote()
        {
            long no = NouveauTicket(JeuConsultation.Roman);
            ListeVentesNF525 l = Liste();
            string dossier = Path.Combine(_Peripheriques, "ticket");
            Cliquer(l, no, "vImprimer");
            // The first print writes a single file into the ticket subfolder.
            Assert.True(Pomper(() => Directory.Exists(dossier) && Directory.GetFiles(dossier).Length == 1));
            Cliquer(l, no, "vImprimer");
            Assert.True(Pomper(() => Directory.GetFiles(dossier).Length == 2));
            // Files are read in name order, so the first one is the original print.
            string[] textes = Directory.GetFiles(dossier).OrderBy(f => f).Select(File.ReadAllText).ToArray();
            Assert.DoesNotContain("DUPLICATA", textes[0]);
            Assert.Contains("DUPLICATA N° 1", textes[1]);
            Assert.Contains("NF525 " + Code(no), textes[1]);
            // Two signed duplicataticket rows, one for each print, the first included.
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM duplicataticket WHERE signature IS NOT NULL AND no_ligvte = " + no)));
        }

        [Fact]
        public void AnnulerUnTicketDemandeUnMotifEtEcritUnTicketDAnnulationSigne()
        {
            // Two Roman at 8 make 16, hence the -16 total expected on the cancellation ticket.
            long no = NouveauTicket(JeuConsultation.Roman, JeuConsultation.Roman);
            ListeVentesNF525 l = Liste();
            Cliquer(l, no, "vAnnuler");
            ActionMessageTicket m = Fenetre<ActionMessageTicket>();
            Assert.False(Champ<Button>(m, "vOk").Enabled);                       // le motif est obligatoire
            Motif("Client parti sans payer");
            // The cancellation is written after OK; the test waits for the row that points back to
            // the ticket.
            Assert.True(Pomper(() => Scalar("SELECT no_ligvte FROM ligvte WHERE no_ligvteann = " + no) != null));
            // Both sides are object arrays, so the boxed database value is compared with true.
            Assert.Equal(new object[] { true }, new[] { Scalar("SELECT annulation FROM ligvte WHERE no_ligvte = " + no) });
            Assert.Equal("Client parti sans payer", Scalar("SELECT libelle FROM ligvte WHERE signature IS NOT NULL AND pvtttc = -16 AND no_ligvteann = " + no));
        }

        /// <summary>
        /// Works on the shared client ticket, because nothing is cancelled until the copy is saved,
        /// as the last assertion checks.
        /// </summary>
        [Fact]
        public void AnnulerEtModifierOuvreLaCaisseSurUneCopieDuTicketAvecLesLiensDuClient()
        {
            long no = JeuConsultation.TicketClient;
            ListeVentesNF525 l = Liste();
            Cliquer(l, no, "vAnnuleModif");
            Motif("Mauvais article");
            StandardVentesNF525 caisse = Fenetre<StandardVentesNF525>();
            Assert.NotNull(caisse);
            Assert.True(Pomper(() => caisse.ListDetvte.Liste != null && caisse.ListDetvte.Liste.Count == 2 && caisse.InfoHtml.Contains("Bons")));
            Assert.Equal(new[] { JeuConsultation.Pull, JeuConsultation.Bougie }, caisse.ListDetvte.Liste.Select(d => d.Code));
            // 61 = 49 + 12: the copy keeps both lines and pays their full price.
            Assert.Equal(61m, caisse.ListReglement.Liste.Sum(r => r.Rg));
            // La copie est un débit en cours : le panneau propose les bons de la cliente, par des liens.
            Assert.Matches("<a [^>]*href=\"[^\"]+\"[^>]*>", caisse.InfoHtml);
            BienFormee(caisse.InfoHtml);
            // Rien n'est encore annulé : le ticket d'origine l'est à l'enregistrement de sa copie.
            Assert.False((bool)Scalar("SELECT annulation FROM ligvte WHERE no_ligvte = " + no));
        }

        /// <summary>
        /// Changes only the free message of a new ticket and checks that the stored signature stays
        /// the same.
        /// </summary>
        [Fact]
        public void LeMessageDUnTicketSeChangeSansToucherASaSignature()
        {
            long no = NouveauTicket(JeuConsultation.Bougie);
            // The signature is read before the change to be compared afterwards.
            string signature = (string)Scalar("SELECT signature FROM ligvte WHERE no_ligvte = " + no);
            ListeVentesNF525 l = Liste();
            Cliquer(l, no, "vLibelle");
            ModificationMessageTicket m = Fenetre<ModificationMessageTicket>();
            Assert.NotNull(m);
            Champ<VTextBox>(m, "vTextBoxMessage").Text = "Cadeau pour Noël";
            Champ<Button>(m, "vOk").PerformClick();
            // The update runs after OK; the test waits until the new text is in ligvte.libelle.
            Assert.True(Pomper(() => "Cadeau pour Noël".Equals(Scalar("SELECT libelle FROM ligvte WHERE no_ligvte = " + no))));
            Assert.Equal(signature, Scalar("SELECT signature FROM ligvte WHERE no_ligvte = " + no));
        }

        /// <summary>
        /// A ticket typed by its NF525 code in the search box opens in the till screen.
        /// </summary>
        [Fact]
        public void UnTicketSeRetrouveParSonCodeNF525()
        {
            ListeVentesNF525 l = Liste();
            VTextBox code = Champ<VTextBox>(l, "vTextCodeTicket");
            code.Text = Code(JeuConsultation.TicketClient);
            // Validation returns true and opens the till screen on the ticket found.
            Assert.True(code.OnValidating());
            StandardVentesNF525 caisse = Fenetre<StandardVentesNF525>();
            Assert.NotNull(caisse);
            Assert.True(Pomper(() => caisse.InfoHtml.Contains("1-000008")));
        }

        /// <summary>
        /// Tab 0 lists grand totals per ticket, tab 1 per day and tab 2 per month. Day and month
        /// keys end in -1, and every past day was created on caisse 1.
        /// </summary>
        [Fact]
        public void LesGrandsTotauxParTicketJourEtMoisDuPoste()
        {
            Form g = Ouvrir(typeof(GrandX).FullName);
            global::Browse.Browse tickets = Champ<global::Browse.Browse>(g, "bGT");
            Assert.Contains(tickets.Items.Cast<BListViewItem>(), i => tickets.TexteCase(i, Champ<BColumnHeader>(g, "bGTCodeTicket"), false) == Code(JeuConsultation.TicketClient));
            TabControl onglets = Champ<TabControl>(g, "vTabControl1");
            onglets.SelectedIndex = 1;
            global::Browse.Browse jours = Champ<global::Browse.Browse>(g, "bGJ");
            Pomper(() => jours.Items.Count > 0);
            Assert.Contains(jours.Items.Cast<BListViewItem>(), i => Convert.ToString(i.data[0].donnee) == JeuConsultation.Hier.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-1");
            onglets.SelectedIndex = 2;
            global::Browse.Browse mois = Champ<global::Browse.Browse>(g, "bGM");
            Pomper(() => mois.Items.Count > 0);
            Assert.Contains(mois.Items.Cast<BListViewItem>(), i => Convert.ToString(i.data[0].donnee) == JeuConsultation.AnneePassee.ToString("yyyyMM", CultureInfo.InvariantCulture) + "-1");
        }

        [Fact]
        public void LeCaParHeureSeCompareAuMemeJourDeLaSemaineUnAnAvant()
        {
            // The list screen is opened first under the Responsable profile; the analysis form is
            // then built directly from a ParameCaisse.
            Ouvrir(typeof(ListeVentesNF525).FullName);
            ParameCaisse p = new ParameCaisse { No_Magasin = JeuConsultation.Nantes.ToString(CultureInfo.InvariantCulture), DateDeb = JeuConsultation.Hier, DateFin = JeuConsultation.Hier, CaisseDeb = 1, CaisseFin = 1 };
            AnalyseCaTrancheHoraire a = new AnalyseCaTrancheHoraire(p);
            a.Show();
            GraphStat.Statistique graphe = Champ<GraphStat.Statistique>(a, "statistique1");
            // Waits for the six series; the assertions below read them by position.
            Assert.True(Pomper(() => graphe.Stat.Count == 6));
            // From Creer: series 0 is yesterday's sales, 3 the same weekday a year before, 1 the
            // clients and 2 the store entries.
            var series = graphe.Stat.Series.Select(s => s.Value).ToList();
            // Hier : 75 € à 11 h, 16 € à 14 h, 49 € à 18 h ; un an avant, le même jour de la semaine : 50 € à 10 h…
            Assert.Equal(75m, series[0].Valeur("11 h"));
            Assert.Equal(49m, series[0].Valeur("18 h"));
            Assert.Equal(140m, series[0].Total());
            // 50 at 10 h is the first year-before ticket, two TeeShirt; 197 is that day's total.
            Assert.Equal(50m, series[3].Valeur("10 h"));
            Assert.Equal(197m, series[3].Total());
            Assert.Equal(3m, series[1].Total());                                    // 3 clients
            Assert.Equal(91m, series[2].Total());                                   // 91 entrées

            // Indices de passage : débits / entrées par heure.
            Champ<TabControl>(a, "vTabControl1").SelectedIndex = 1;
            GraphStat.Statistique indices = Champ<GraphStat.Statistique>(a, "statistique2");
            // The passage index tab has ten series. The first one totals 3, the number of tickets
            // yesterday.
            Assert.True(Pomper(() => indices.Stat.Count == 10));
            Assert.Equal(3m, indices.Stat.Series[0].Value.Total());
        }

        /// <summary>
        /// The period is the single day one week before, at Nantes caisse 1, read from the family,
        /// sub-family, vendor and brand grids.
        /// </summary>
        [Fact]
        public void LeCaParRayonFamilleSousFamilleVendeurEtMarque()
        {
            Ouvrir(typeof(ListeVentesNF525).FullName);
            ParameCaisse p = new ParameCaisse { No_Magasin = JeuConsultation.Nantes.ToString(CultureInfo.InvariantCulture), DateDeb = JeuConsultation.SemainePassee, DateFin = JeuConsultation.SemainePassee, CaisseDeb = 1, CaisseFin = 1 };
            AnalyseRFS a = new AnalyseRFS(p);
            a.Show();
            // Il y a une semaine : 2 pulls (98 €) et un tee-shirt (25 €) d'Atelier Loire, 2 romans (16 €) des Éditions du Quai.
            Assert.Equal(new[] { "HAU - Hauts:123", "ROM - Romans:16" }, Lignes(a, "browseF"));
            // Sub-families are compared without regard to order. Labels are expected with a
            // capital after each space or hyphen, as the grid shows them.
            Assert.Equal(new[] { "PUL - Pulls:98", "POC - Poches:16", "TEE - Tee-Shirts:25" }.OrderBy(x => x), Lignes(a, "browseSF").OrderBy(x => x));
            // Vendors show code, first name and surname. 98 is Marie's two Pull, and 41 is Paul's
            // 8 plus 33.
            Assert.Equal(new[] { "771 Marie LEROUX:98", "772 Paul MARTIN:41" }, Lignes(a, "browseV"));
            Assert.Equal(new[] { "Atelier Loire:123", "Éditions Du Quai:16" }, Lignes(a, "browseM"));
        }

        /// <summary>
        /// Returns one line per non-node row: first column text, a colon, then the second data cell
        /// rounded to two decimals. For example, 98.00 gives PUL - Pulls:98 and 57.95 stays 57.95.
        /// </summary>
        static string[] Lignes(Form f, string grille)
        {
            global::Browse.Browse b = Champ<global::Browse.Browse>(f, grille);
            // Fills the grid synchronously before it is read.
            b.GeneListeNonThread();
            return b.Items.Cast<BListViewItem>().Where(i => !i.Noeud)
                .Select(i => b.TexteCase(i, (BColumnHeader)b.Columns[0], false) + ":" + decimal.Round(i.data[1].Decimal, 2).ToString("0.##", CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void LaPastilleDesStocksNegatifsCompteLesArticlesDuMagasin()
        {
            Form l = Ouvrir(typeof(ListeVentesNF525).FullName);
            // Counts negative stock at Nantes straight from the database; the test only requires
            // at least one such article.
            int negatifs = Convert.ToInt32(Scalar("SELECT COUNT(*) FROM article WHERE stock < 0 AND no_magasin = 7700002"));
            Assert.True(negatifs > 0);
            VToolStripButton pastille = new VToolStripButton();
            // CountNegatif fills the badge of a standalone button, so no toolbar is needed.
            INegatifPlugin.CountNegatif(l, pastille);
            Assert.True(Pomper(() => pastille.PuceText != null && pastille.PuceText != ""));
            // The badge text is a minus sign followed by the count.
            Assert.Equal("-" + negatifs, pastille.PuceText);
        }

        [Fact]
        public void LesComptesEtLesBonsDUnClientAvecLeursTotaux()
        {
            OComptes comptes = null;
            OBons bons = null;
            // The SELECT 1 query is only there to supply an open reader to RawTraitement, where
            // both objects are built.
            SQLDirectReader lecteur = new SQLDirectReader(_Db.Pool, "SELECT 1");
            lecteur.RawTraitement += r =>
            {
                comptes = OComptes.CreateToMembre(JeuConsultation.Dupont.ToString(CultureInfo.InvariantCulture), DateTime.Today, r);
                bons = OBons.CreateToMembre(JeuConsultation.Dupont.ToString(CultureInfo.InvariantCulture), DateTime.Today, JeuConsultation.Monnaie.ToString(CultureInfo.InvariantCulture), r);
            };
            // The objects exist only after Execute has run the callback.
            lecteur.Execute(new ProgressTraitment());
            Assert.Equal(1, comptes.NBAvoir);
            // -25 is the credit note from the return in Creer.
            Assert.Equal(-25m, comptes.TotalAvoir);
            Assert.Equal(0, comptes.NBCredit + comptes.NBAcompte + comptes.NBArrhes + comptes.NBChequeDif);
            // The 15 voucher from Referentiel and a 25 one, compared in ascending order.
            Assert.Equal(new[] { 15m, 25m }, bons.Select(b => b.Montant).OrderBy(m => m));
            Assert.Equal("7700000000057", bons.Single(b => b.Montant == 15m).Code);
            // The voucher list refuses removal by throwing Exception.
            Assert.Throws<Exception>(() => bons.RemoveAt(0));
        }

        // ------------------------------------------------------------------------------------------------ les règles

        [Fact]
        public void SansLesDroitsDAnalyseLeVendeurNeVoitQueSonMagasinEtSaCaisse()
        {
            // Vendeuse holds only rights 65 and Vendre, with no analysis rights.
            Ouvrir(typeof(ListeVentesNF525).FullName, JeuConsultation.Vendeuse);
            // Asks for every store and caisses 0 to 99.
            ParameCaisse p = new ParameCaisse { No_Magasin = "", DateDeb = JeuConsultation.Aujourdhui, DateFin = JeuConsultation.Aujourdhui, CaisseDeb = 0, CaisseFin = 99 };
            AnalyseRFS a = new AnalyseRFS(p);
            // The grid still restricts the query to caisse 2, the profile's own till.
            Assert.Contains("e.caisse % 100 = 2", Champ<global::Browse.Browse>(a, "browseSF").SqlAddWhere);
            a.Show();
            Assert.Equal(new[] { "ROM - Romans:16" }, Lignes(a, "browseF"));   // la caisse 2 de Nantes seulement
        }

        [Fact]
        public void LeMessageDemandeSonDroitPropreEtLesPassagesNeComptentQuUneFoisParMagasin()
        {
            // The list for the Vendeuse's own day, Nantes caisse 2.
            ListeVentesNF525 l = Liste(JeuConsultation.Vendeuse, 2);
            global::Browse.Browse tickets = Champ<global::Browse.Browse>(l, "browse2");
            // Selecting the first ticket enables the buttons according to rights.
            tickets.Selected = 0;
            Assert.True(Champ<Button>(l, "vAnnuler").Enabled);                    // droit 65
            Assert.False(Champ<Button>(l, "vLibelle").Enabled);                   // sans GestionDesVentesInSchedulerNF525
            global::Browse.Browse jours = Champ<global::Browse.Browse>(l, "browse1");
            Assert.Equal(0m, jours.SelectedItem.data[Champ<BColumnHeader>(l, "cPassage").Index].Decimal);   // caisse 2 : comptés sur la caisse 1
        }

        /// <summary>
        /// Checks parsing and formatting helpers used in till input, with no database access.
        /// </summary>
        [Fact]
        public void SaisiesDeCaisseJoursDeLaSemaineEtPastilleSansMagasin()
        {
            // Slash-separated and six-digit forms give the same date.
            Assert.Equal(new DateTime(2026, 3, 5), FormatDate.GetDate("05/03/2026"));
            Assert.Equal(new DateTime(2026, 3, 5), FormatDate.GetDate("050326"));
            // An impossible day of the month throws FormatException instead of rolling over.
            Assert.Throws<FormatException>(() => FormatDate.GetDate("31/02/2026"));
            // Spaces are removed anywhere in the string, inner ones included.
            Assert.Equal("BA1234", TemplateObjet.API.FormatString.SuppressionEspace(" BA12 34 "));
            Assert.Equal("Claire", TemplateObjet.API.FormatString.UcFirst("claire"));
            // Jour(0) is Sunday's name in the current culture, French here, compared in lower
            // case.
            Assert.Equal(CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(DayOfWeek.Sunday), StringSQL.Jour(0).ToLower(CultureInfo.CurrentCulture));
            // Jour wraps every seven days, so 8 gives the same name as 1.
            Assert.Equal(StringSQL.Jour(1), StringSQL.Jour(8));
        }
    }
}
