using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AvTextBox;
using global::Ventes;
using global::Ventes.GestionVente;
using global::Ventes.Statistiques;
using LienSGBDM;
using Listes;
using logger;
using norteRo;
using RepCommon;
using ralrifen_Ventes;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using TemplateRecord;
using VegaControl;
using Xunit;
using static Ralrifen.Tests.Ventes.Interface;

namespace Ralrifen.Tests.Ventes
{
    /// <summary>
    /// Le jeu de la fin de journée et des utilitaires de la caisse : la boutique de la Part-Dieu (magasin 7800002, caisses
    /// 1 à 4), sa société (factures), ses vendeurs, trois articles (la veste a deux photos), un client avec son adresse, un clavier
    /// tactile, les profils (responsable : droits de fin de journée, du tiroir, de modification des factures ; vendeur : vendre
    /// seulement ; chef de caisse : superviseur « chef78 » / 1234), les options de vente du magasin (remise en aveugle, code postal,
    /// sorties de fin de journée), les modèles de la facture et du bon de réception client. Numéros 7800000 à 7899999. Les ventes
    /// du magasin sont effacées avant chaque test.
    /// </summary>
    public static class JeuFinJournee
    {
        /// <summary>
        /// These ids are repeated as literals in the SQL of this class, 7800002 above all. Changing
        /// a constant means changing the SQL too.
        /// </summary>
        public const long Magasin = 7800002, Responsable = 7800001, Vendeur = 7800004, Chef = 7800007, Julie = 7800003, Marc = 7800005,
            Moreau = 7800102, SequenceVeste = 7800312, France = 1949696;
        public const string Veste = "7800000000016", Echarpe = "7800000000023", Guide = "7800000000030";

        const string Ventes = "SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7800002";
        const string Factures = "SELECT no_facture FROM facture WHERE no_societee = 7800200 OR no_magasine = 7800002";

        /// <summary>
        /// The deletes run children first: rows hanging off ligvte, facture and entvte go before
        /// their parents, and ligvte goes before entvte. The Ventes subquery finds lines through
        /// entvte, so deleting entvte earlier would make it match nothing and leave the dependent
        /// rows behind. params_magasin is emptied so that an option changed by one test
        /// (forcesaisielocalisation, enaveugle) never reaches the next one.
        /// groupe_profils_composition is emptied because Referentiel inserts it without ON
        /// CONFLICT.
        /// </summary>
        static readonly string Nettoyage =
            "DELETE FROM grandticket WHERE no_ligvte IN (" + Ventes + ");" +
            "DELETE FROM grandtotal WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 7800002);" +
            "DELETE FROM grandtotalperiode WHERE no_magasin = 7800002;" +
            "DELETE FROM duplicataticket WHERE no_ligvte IN (" + Ventes + ");" +
            "DELETE FROM duplicata WHERE no_facture IN (" + Factures + ");" +
            "DELETE FROM tvafacture WHERE no_facture IN (" + Factures + ");" +
            "DELETE FROM ligvtefacture WHERE no_facture IN (" + Factures + ") OR no_ligvte IN (" + Ventes + ");" +
            "DELETE FROM facture WHERE no_facture IN (" + Factures + ");" +
            "DELETE FROM detvte WHERE no_ligvte IN (" + Ventes + ");" +
            "DELETE FROM modreg WHERE no_ligvte IN (" + Ventes + ");" +
            "DELETE FROM remisaveugle WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 7800002);" +
            "DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 7800002);" +
            "DELETE FROM entvte WHERE no_magasin = 7800002;" +
            "DELETE FROM params_magasin WHERE no_magasin = 7800002;" +
            "DELETE FROM groupe_profils_composition WHERE no_groupe_profils_composition BETWEEN 7800000 AND 7899999;";

        /// <summary>
        /// Reference rows use ON CONFLICT DO NOTHING. Rows a test may alter (magasin, profils,
        /// rights, articles, clavier) use DO UPDATE and reset quarantaine to 0, so every test
        /// starts with stock 30/50/80 and prices 120, 35 and 12,5. The totals asserted below derive
        /// from these prices: jacket + scarf = 155, two guides = 25, jacket + two guides = 145. The
        /// chef profile has no magasin, which the sales-list test relies on. Its motdepasse is
        /// computed in SQL from the password 1234 that the supervisor prompts type.
        /// </summary>
        const string Referentiel = @"
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (7800010, 'euro', '€') ON CONFLICT DO NOTHING;
INSERT INTO pays (no_pays, pays) VALUES (1949696, 'france') ON CONFLICT DO NOTHING;
INSERT INTO rev_entite (no_rev_entite, nom, raisonsociale, siret, tva_intra, adresse1, code_poste, ville, pays) VALUES
    (7800400, 'Boutique Part-Dieu', 'Rhône Mode SAS', '55210055400013', 'FR40552100554', '17 rue du Docteur Bouchut', '69003', 'Lyon', 'france'),
    (7800401, 'Rhône Mode SAS', 'Rhône Mode SAS', '55210055400013', 'FR40552100554', '17 rue du Docteur Bouchut', '69003', 'Lyon', 'france') ON CONFLICT DO NOTHING;
INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, no_pays, siret, no_rev_entite) VALUES
    (7800200, 'Rhône Mode SAS', '17 rue du Docteur Bouchut', '69003', 'Lyon', 1949696, '55210055400013', 7800401) ON CONFLICT DO NOTHING;
INSERT INTO magasin (no_magasin, code_magasin, nom, adresse1, code_postal, ville, no_pays, no_monnaies, t_symbole, no_societe, no_rev_entite) VALUES
    (7800002, 781, 'Boutique Part-Dieu', '17 rue du Docteur Bouchut', '69003', 'Lyon', 1949696, 7800010, '€', 7800200, 7800400)
    ON CONFLICT (no_magasin) DO UPDATE SET code_magasin = 781, nom = EXCLUDED.nom, adresse1 = EXCLUDED.adresse1, code_postal = EXCLUDED.code_postal, ville = 'Lyon',
        no_monnaies = 7800010, t_symbole = '€', no_societe = 7800200, no_rev_entite = 7800400, quarantaine = 0;
INSERT INTO profil (no_profil, nom, no_magasin, caisse, no_rev_user) VALUES (7800001, 'Responsable Part-Dieu', 7800002, 1, 7800502), (7800004, 'Vendeur Part-Dieu', 7800002, 2, 7800502)
    ON CONFLICT (no_profil) DO UPDATE SET no_magasin = EXCLUDED.no_magasin, caisse = EXCLUDED.caisse, no_rev_user = 7800502, quarantaine = 0;
INSERT INTO profil (no_profil, nom, login, motdepasse) VALUES (7800007, 'Chef de caisse', 'chef78', 'sha256:t2:' || encode(sha256(('t2' || '1234')::bytea), 'hex'))
    ON CONFLICT (no_profil) DO UPDATE SET login = EXCLUDED.login, motdepasse = EXCLUDED.motdepasse, no_magasin = NULL, quarantaine = 0;
INSERT INTO groupe_profils (no_groupe_profils, groupname, rights) VALUES
    (7800040, 'Responsables Part-Dieu', '65;Vendre;Vendre_AccesFinDeJournée;VenteElectronique;VenteElectroniqueSaisie;Vente_DebitEnAttenteMesDebits_Ajout;Vente_DebitEnAttenteMesDebits_Sortie;VR_ACT_CAISSYS_CRT_GRAF;CSTRights_Gestion_Insert_NF525_Tiroir_custom;CSTRights_Gestion_Update_NF525_Facture'),
    (7800041, 'Vendeurs Part-Dieu', '65;Vendre;Vente_DebitEnAttenteMesDebits_Ajout;Vente_DebitEnAttenteMesDebits_Sortie'),
    (7800042, 'Chefs de caisse', 'VR_ACT_CAISSYS_CRT_GRAF;VR_BROWSE_R;CSTRights_Gestion_Insert_NF525_Tiroir;CSTRights_Gestion_Insert_NF525_Tiroir_custom;Vendre;Vendre_AccesFinDeJournée')
    ON CONFLICT (no_groupe_profils) DO UPDATE SET rights = EXCLUDED.rights;
INSERT INTO groupe_profils_composition (no_groupe_profils_composition, no_profil, no_groupe_profils, actif) VALUES
    (7800043, 7800001, 7800040, TRUE), (7800044, 7800004, 7800041, TRUE), (7800045, 7800007, 7800042, TRUE);
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_magasin) VALUES
    (7800003, 781, 'BERNARD', 'Julie', 7800002), (7800005, 782, 'PETIT', 'Marc', 7800002) ON CONFLICT DO NOTHING;
INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (7800020, 'TVA 20', 1), (7800021, 'TVA 5,5', 2) ON CONFLICT DO NOTHING;
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (7800022, 7800020, 1949696, 1), (7800023, 7800021, 1949696, 1) ON CONFLICT DO NOTHING;
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date) VALUES (7800024, 7800022, 0.2, '2000-01-01'), (7800025, 7800023, 0.055, '2000-01-01') ON CONFLICT DO NOTHING;
INSERT INTO rayon (no_rayon, code_rfs, libelle) VALUES (7800030, 'VET', 'Vêtements'), (7800033, 'LIB', 'Librairie')
    ON CONFLICT (no_rayon) DO UPDATE SET code_rfs = EXCLUDED.code_rfs, libelle = EXCLUDED.libelle;
INSERT INTO famille (no_famille, no_rayon, code_rfs, libelle) VALUES (7800031, 7800030, 'MAN', 'Manteaux'), (7800034, 7800033, 'GUI', 'Guides')
    ON CONFLICT (no_famille) DO UPDATE SET no_rayon = EXCLUDED.no_rayon, code_rfs = EXCLUDED.code_rfs, libelle = EXCLUDED.libelle;
INSERT INTO sous_famille (no_sous_famille, no_famille, code_rfs, libelle, no_groupe_taxe) VALUES
    (7800032, 7800031, 'VES', 'Vestes', 7800020), (7800038, 7800031, 'ECH', 'Écharpes', 7800020), (7800035, 7800034, 'VIL', 'Villes', 7800021)
    ON CONFLICT (no_sous_famille) DO UPDATE SET no_famille = EXCLUDED.no_famille, code_rfs = EXCLUDED.code_rfs, libelle = EXCLUDED.libelle, no_groupe_taxe = EXCLUDED.no_groupe_taxe;
INSERT INTO marque (no_marque, libelle) VALUES (7800045, 'Atelier Rhône') ON CONFLICT DO NOTHING;
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (7800047, 'U') ON CONFLICT DO NOTHING;
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (7800048, 7800047, 'U', 1) ON CONFLICT DO NOTHING;
INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille, no_groupe_taxe, no_sous_famille, no_marque) VALUES
    (7800050, 'V78', 'Veste en laine', 7800047, 7800020, 7800032, 7800045), (7800051, 'E78', 'Écharpe rayée', 7800047, 7800020, 7800038, 7800045),
    (7800052, 'L78', 'Guide de Lyon', 7800047, 7800021, 7800035, 7800045) ON CONFLICT DO NOTHING;
INSERT INTO photo (no_photo, no_ressource) VALUES (7800310, 't2-photo-veste-1'), (7800311, 't2-photo-veste-2') ON CONFLICT DO NOTHING;
INSERT INTO sequencephoto (no_sequencephoto, libelle) VALUES (7800312, 'Veste en laine') ON CONFLICT DO NOTHING;
INSERT INTO listesequencephoto (no_listesequencephoto, no_sequencephoto, no_photo, index) VALUES (7800313, 7800312, 7800310, 0), (7800314, 7800312, 7800311, 1) ON CONFLICT DO NOTHING;
INSERT INTO critmod (no_critmod, no_modele, no_sequencephoto) VALUES (7800060, 7800050, 7800312), (7800061, 7800051, NULL), (7800062, 7800052, NULL) ON CONFLICT DO NOTHING;
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pva) VALUES
    (7800070, 7800060, 7800048, 7800002, 30, 120), (7800071, 7800061, 7800048, 7800002, 50, 35), (7800072, 7800062, 7800048, 7800002, 80, 12.5)
    ON CONFLICT (no_article) DO UPDATE SET stock = EXCLUDED.stock, pva = EXCLUDED.pva, quarantaine = 0;
INSERT INTO code (no_code, code, type) VALUES (7800080, '7800000000016', 1), (7800081, '7800000000023', 1), (7800082, '7800000000030', 1) ON CONFLICT DO NOTHING;
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (7800090, 7800080, 7800060, 7800048), (7800091, 7800081, 7800061, 7800048),
    (7800092, 7800082, 7800062, 7800048) ON CONFLICT DO NOTHING;
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays) VALUES (7800100, '8 quai Saint-Vincent', '69001', 'Lyon', 1949696) ON CONFLICT DO NOTHING;
INSERT INTO familleclient (no_familleclient, no_adresses) VALUES (7800101, 7800100) ON CONFLICT DO NOTHING;
INSERT INTO membre (no_membre, no_familleclient, chef, nom, prenom, no_magasin) VALUES (7800102, 7800101, TRUE, 'MOREAU', 'Luc', 7800002) ON CONFLICT DO NOTHING;
INSERT INTO typecarte (no_typecarte, libelle) VALUES (7800104, 'Client Part-Dieu') ON CONFLICT DO NOTHING;
INSERT INTO carte (no_carte, code, no_membre, no_typecarte) VALUES (7800103, '7800000000108', 7800102, 7800104) ON CONFLICT DO NOTHING;
INSERT INTO clavierstactile (no_clavierstactile, libelle, donnees) VALUES (7800300, 'Caisse Part-Dieu',
    '<ClavierTactile taille=""56""><Touche libelle=""Veste"" code=""7800000000016"" ligne=""0"" colonne=""0"" couleur=""#cfe2ff""/><Touche libelle=""Écharpe"" code=""7800000000023"" ligne=""0"" colonne=""1""/><Touche libelle=""Guide"" code=""7800000000030"" ligne=""0"" colonne=""2""/><Touche libelle=""Espèces"" code=""ES"" ligne=""0"" colonne=""4"" couleur=""#d4edda""/><Touche libelle=""CB"" code=""CB"" ligne=""0"" colonne=""5"" couleur=""#d4edda""/><Touche libelle=""FT"" code=""FT"" ligne=""0"" colonne=""6"" largeur=""2"" couleur=""#f8d7da""/></ClavierTactile>')
    ON CONFLICT (no_clavierstactile) DO UPDATE SET donnees = EXCLUDED.donnees;
";

        /// <summary>Les options de vente du magasin au départ de chaque test (ParamVente, par magasin).</summary>
        public static readonly Dictionary<string, string> OptionsDeDepart = new Dictionary<string, string>
        {
            { "taxeventedefaut", "7800020" }, { "enaveugle", "true" }, { "localisation", "true" }, { "forcesaisielocalisation", "false" },
            { "sortiez", "true" }, { "sortiebanque", "true" }, { "sortiebouillard", "true" }, { "detailcaisse", "true" }, { "za4", "true" },
            { "detailvendeur", "true" }, { "doccomptable", "true" }, { "sortiefeuillejournee", "true" }, { "opentiroirfin", "true" },
            { "opentiroirfc", "false" }, { "tactilebas", "true" }, { "no_tactilebas", "7800300" },
        };

        static readonly object _Verrou = new object();
        static string _Photos;

        /// <summary>Donne ces options de vente au magasin (elles sont lues à l'ouverture de l'écran).</summary>
        public static void Options(DbFixture db, IDictionary<string, string> options)
        {
            // Each key is upserted, so a test can change one option and keep the rest as
            // OptionsDeDepart set them. quarantaine = 0 revives a row that was set aside.
            foreach (KeyValuePair<string, string> o in options)
                db.Sql(string.Format("INSERT INTO params_magasin (no_magasin, params_key, params_value) VALUES (7800002, '{0}', '{1}') " +
                    "ON CONFLICT (no_magasin, params_key) DO UPDATE SET params_value = EXCLUDED.params_value, quarantaine = 0", o.Key, o.Value));
        }

        /// <summary>Un contexte métier sur la base, avec les paramètres du responsable au magasin.</summary>
        public static ContexteMetier Ctx(DbFixture db)
        {
            ParamsSet set = new ParamsSet();
            PluginGestionStock stock = new PluginGestionStock();
            stock.SetParamsList(set);
            piu_ChangePrices.ParamVente ventes = new piu_ChangePrices.ParamVente();
            ventes.SetParamsList(set);
            ParamsValues p = new ParamsValues(set, () => db.Pool.GetConnection(new ProgressTraitment()), db.Pool.Delock,
                Responsable.ToString(CultureInfo.InvariantCulture), Magasin.ToString(CultureInfo.InvariantCulture), "t2");
            // A new context is built on each call; callers take a fresh one for each business
            // call.
            return new ContexteMetier(new ProgressTraitment(), db.Pool) { UserParams = p, Rights = new IOLicence.Rights(true) };
        }

        /// <summary>Remet le jeu en état (plus de ventes ni de factures au magasin) ; les photos, une fois par base (les modèles d'impression sont ceux que le programme livre).</summary>
        public static void Creer(DbFixture db)
        {
            // Nettoyage empties params_magasin, which Options refills, so the order must stay
            // clean, then reference data, then options.
            db.Sql(Nettoyage);
            db.Sql(Referentiel);
            Options(db, OptionsDeDepart);
            lock (_Verrou)
            {
                // _Photos is static and keyed by database URL, so the images are written once per
                // database across all test instances. The lock keeps two callers from writing them
                // at the same time.
                if (_Photos == db.Url) return;
                Photo(db, "t2-photo-veste-1", Color.SteelBlue);
                Photo(db, "t2-photo-veste-2", Color.Sienna);
                _Photos = db.Url;
            }
        }

        /// <summary>Une photo de la veste (une image PNG) dans les ressources de la base.</summary>
        static void Photo(DbFixture db, string id, Color couleur)
        {
            byte[] png;
            // A plain 160×120 image of one colour. The two photos use different colours so their
            // bytes differ.
            using (Bitmap b = new Bitmap(160, 120))
            using (Graphics g = Graphics.FromImage(b))
            using (MemoryStream m = new MemoryStream())
            {
                g.Clear(couleur);
                b.Save(m, ImageFormat.Png);
                png = m.ToArray();
            }
            IDbConnection c = db.Pool.GetConnection(new ProgressTraitment());
            try
            {
                using (IDbCommand cmd = c.CreateCommand())
                {
                    // DELETE then INSERT makes the write repeatable. The whole PNG goes in one
                    // chunk at position 0, with png.Length as size in both tables.
                    cmd.CommandText = string.Format("DELETE FROM ressource_data WHERE no_ressource = '{0}'; DELETE FROM ressource WHERE no_ressource = '{0}';" +
                        "INSERT INTO ressource (no_ressource, name, size, mimetype, complete) VALUES ('{0}', '{0}.png', {1}, 'image/png', TRUE);" +
                        "INSERT INTO ressource_data (no_ressource, position, size, data) VALUES ('{0}', 0, {1}, @data)", id, png.Length);
                    IDbDataParameter p = cmd.CreateParameter();
                    p.ParameterName = "data";
                    p.DbType = DbType.Binary;
                    p.Value = png;
                    cmd.Parameters.Add(p);
                    cmd.ExecuteNonQuery();
                }
            }
            finally { db.Pool.Delock(c); }
        }
    }

    /// <summary>
    /// Les utilitaires de la caisse et la fin de journée, par le code de 011, la caisse ouverte comme « ralrifen open
    /// Ventes.AutoVenteNF525 --profil N --magasin N --caisse N » : F8 (réimpression avec et sans prix, facture créée, modifiée, annulée,
    /// facturette, bon de réception client, tiroir avec son droit), Ctrl+F8, le code postal du client en fin de transaction (imposé ou
    /// non), la remise en banque en aveugle (Ctrl+F12 : montants comptés, écarts refusés), la fin de journée (F12 : remise en banque,
    /// clôture NF525, ticket Z, brouillard, feuille de journée, tiroir), les claviers tactiles, l'afficheur client et les photos ;
    /// puis les corrections des bibliothèques (grille relue avec join_collapse_limit, taille de chaque fiche, arguments de
    /// « ralrifen open », liste des ventes sans magasin). Les touches et les boutons sont joués par ce qu'ils appellent.
    /// </summary>
    [Collection("db")]
    public class FinJourneeTests : IDisposable
    {
        readonly DbFixture _Db;
        readonly Poste _Poste;

        /// <summary>
        /// xUnit builds one instance per test, so Creer runs before every test and each test starts
        /// with no sales or invoices at the store.
        /// </summary>
        public FinJourneeTests(DbFixture db)
        {
            _Db = db;
            _Poste = new Poste("t2");
            JeuFinJournee.Creer(db);
        }

        public void Dispose()
        {
            _Poste.Dispose();
        }

        // ------------------------------------------------------------------------------------------------ les jobs

        [Fact]
        public void F8ReimprimeLeTicketAvecEtSansPrixEtOuvreLeTiroirAvecSonDroit()
        {
            StandardVentesNF525 v = Caisse();
            long ticket = Vente(1, Veste, Echarpe);
            // F8 : l'utilitaire propose le dernier débit de la journée (enregistré sans impression) ; « réimpression » : le ticket,
            // puis un duplicata numéroté ; sans les prix, un ticket cadeau. Chaque impression est comptée et signée.
            UtilitaireCaisseNF525 u = Utilitaire(v, ticket);
            Action(u, ActionF8.Ticket);
            // The first print closes the window; later prints are awaited by file count only.
            Assert.True(Pomper(() => Fichiers("ticket").Length == 1 && u.IsDisposed));
            Assert.DoesNotContain("DUPLICATA", File.ReadAllText(Fichiers("ticket")[0]));
            Assert.Contains("120,00 €", File.ReadAllText(Fichiers("ticket")[0]));
            u = Utilitaire(v, ticket);
            Action(u, ActionF8.Ticket);
            Assert.True(Pomper(() => Fichiers("ticket").Length == 2));
            Assert.Contains("DUPLICATA N° 1", File.ReadAllText(Fichiers("ticket")[1]));
            u = Utilitaire(v, ticket);
            Action(u, ActionF8.SansPVTicket);
            Assert.True(Pomper(() => Fichiers("ticket").Length == 3));
            // Fichiers sorts by name, so index 2 is the third file in name order.
            string sansPrix = File.ReadAllText(Fichiers("ticket")[2]);
            Assert.Contains("TICKET CADEAU", sansPrix);
            Assert.DoesNotContain("120,00", sansPrix);
            // There is one signed row per print: 0 the ticket, 1 the duplicate, 2 the gift ticket
            // without prices.
            Assert.Equal(new object[] { "0:false", "1:false", "2:true" }, Lignes("SELECT ticket || ':' || sansprix FROM duplicataticket WHERE signature IS NOT NULL AND no_ligvte = " + ticket + " ORDER BY ticket").Select(l => l[0]));

            // Le tiroir : avec le droit du profil (NF525 « tiroir »), il s'ouvre.
            u = Utilitaire(v, ticket);
            Action(u, ActionF8.Tiroir);
            Assert.True(Pomper(() => Fichiers("tiroir").Length == 1));
            Assert.Empty(_Poste.Repondeur.Inattendues);
        }

        [Fact]
        public void F8CreeModifieEtAnnuleLaFactureDUneVenteEtImprimeFacturetteEtBonDeReception()
        {
            StandardVentesNF525 v = Caisse();
            long ticket = Vente(1, Veste, Echarpe);
            // Facture au nom du client choisi : son adresse est reprise ; la facture est créée, signée, imprimée (PDF).
            UtilitaireCaisseNF525 u = Utilitaire(v, ticket);
            Selection(u, ActionF8.Facture);
            Champ<AvRechFile>(u, "avRechMembre").ChoixNo = JeuFinJournee.Moreau;
            Assert.True(Pomper(() => Champ<VTextBox>(u, "vTextBoxVille").Text == "Lyon" && Champ<AvRechFile>(u, "avRechFilePays").ChoixNo == JeuFinJournee.France));
            Valider(u);
            Assert.True(Pomper(() => Pdf("Utilitaire_de_caisse").Length == 1));
            object[] facture = Lignes("SELECT f.no_facture, f.ac_nom, f.ac_code_poste, f.pvtttc, f.no_membre, f.signature IS NOT NULL FROM facture f JOIN ligvtefacture l USING (no_facture) WHERE l.no_ligvte = " + ticket).Single();
            // Skip(1) drops the invoice number. The name is stored lowercase, the postcode is the
            // client's address rather than the shop's, and 155 = 120 + 35.
            Assert.Equal(new object[] { "moreau luc", "69001", 155m, JeuFinJournee.Moreau, true }, facture.Skip(1));

            // Modifier (droit de modification des factures) : l'ancienne est annulée, la nouvelle porte l'adresse changée.
            u = Utilitaire(v, ticket);
            Selection(u, ActionF8.Facture);
            Button modifier = Champ<Button>(u, "vButtonTemplateModifyFact");
            Assert.True(Pomper(() => modifier.Visible));
            Assert.Equal(JeuFinJournee.France, Champ<AvRechFile>(u, "avRechFilePays").ChoixNo);      // le pays de la facture, repris de son texte
            modifier.PerformClick();
            Champ<VTextBox>(u, "vTextBoxAddr2").Text = "Bâtiment B";
            Valider(u);
            Assert.True(Pomper(() => Pdf("Utilitaire_de_caisse").Length == 2));
            // Modifying cancels the old invoice; the new one points back to it through
            // no_last_facture.
            Assert.Equal(true, _Db.Scalar("SELECT t_annulation FROM facture WHERE no_facture = " + facture[0]));
            Assert.Equal("Bâtiment B", _Db.Scalar("SELECT ac_adresse2 FROM facture WHERE no_last_facture = " + facture[0]));

            // Annuler la facture : la facture en cours est annulée (remplacée par une facture vide), et imprimée.
            u = Utilitaire(v, ticket);
            Selection(u, ActionF8.Facture);
            Button annuler = Champ<Button>(u, "vButtonCancelFact");
            Assert.True(Pomper(() => annuler.Visible));
            annuler.PerformClick();
            Assert.True(Pomper(() => Pdf("Utilitaire_de_caisse").Length == 3));
            // The chain runs original → modified invoice → the empty replacement made by the
            // cancel (total 0, itself not cancelled).
            Assert.Equal(new object[] { 0m, false }, Lignes("SELECT n.pvtttc, n.t_annulation FROM facture n JOIN facture m ON (n.no_last_facture = m.no_facture) WHERE m.no_last_facture = " + facture[0]).Single());
            // The window stays open after the cancel; vAnnule closes it.
            Calme(u);
            Champ<Button>(u, "vAnnule").PerformClick();
            Assert.True(Pomper(() => u.IsDisposed));

            // La facture d'une vente au client (sa carte) : il est repris, son adresse choisie par « … » garde son nom.
            long client = Vente(1, JeuFinJournee.Moreau, new[] { Guide }, ("es", null));
            u = Utilitaire(v, client);
            Selection(u, ActionF8.Facture);
            // 7800100 is the client's adresses row. Choosing it fills the city and keeps the name
            // taken from the card.
            Champ<AvRecherche>(u, "avRechercheAddrCli").ChoixNo = 7800100;
            Assert.True(Pomper(() => Champ<VTextBox>(u, "vTextBoxVille").Text == "Lyon"));
            Assert.Equal("MOREAU Luc", Champ<VTextBox>(u, "vTextBoxNomClient").Text);
            Valider(u);
            Assert.True(Pomper(() => Pdf("Utilitaire_de_caisse").Length == 4));
            // The name is stored lowercase as for the first invoice, and the member is kept.
            Assert.Equal(new object[] { "moreau luc", JeuFinJournee.Moreau }, Lignes("SELECT f.ac_nom, f.no_membre FROM facture f JOIN ligvtefacture l USING (no_facture) WHERE l.no_ligvte = " + client).Single());

            // La facturette (slip 18 : le choix ne faisait rien) : une facture au nom saisi, imprimée sur l'imprimante des facturettes.
            long autre = Vente(1, Guide);
            u = Utilitaire(v, autre);
            Selection(u, ActionF8.Facturette);
            Champ<VTextBox>(u, "vTextBoxNomClient").Text = "Dupuis Anne";
            Champ<VTextBox>(u, "vTextBoxCodePostal").Text = "69007";
            Champ<VTextBox>(u, "vTextBoxVille").Text = "Lyon";
            Champ<AvRechFile>(u, "avRechFilePays").ChoixNo = JeuFinJournee.France;
            _Poste.Repondeur.Message("OK", "facturette");
            Valider(u);
            Assert.True(Pomper(() => Fichiers("facturette").Length == 1));
            Assert.Contains("dupuis anne", File.ReadAllText(Fichiers("facturette")[0]));
            Assert.Equal("dupuis anne", _Db.Scalar("SELECT f.ac_nom FROM facture f JOIN ligvtefacture l USING (no_facture) WHERE l.no_ligvte = " + autre));

            // Le bon de réception client (son rapport, un PDF).
            u = Utilitaire(v, autre);
            Action(u, ActionF8.BonReception);
            Assert.True(Pomper(() => Pdf("Utilitaire_de_caisse").Length == 5));
            Assert.Empty(_Poste.Repondeur.Inattendues);
        }

        [Fact]
        public void CtrlF8MontreLesInformationsNF525DeLaJournee()
        {
            StandardVentesNF525 v = Caisse();
            long ticket = Vente(1, Veste);
            Touche(v, Keys.F8 | Keys.Control, false);
            UtilitairesNF525 u = Fenetre<UtilitairesNF525>();
            Assert.NotNull(u);
            ListView infos = Champ<ListView>(u, "vInfos");
            // The list may fill after the window opens, so the test waits for all 8 rows before
            // reading them.
            Assert.True(Pomper(() => infos.Items.Count == 8));
            Assert.Equal("1", infos.Items[0].SubItems[1].Text);
            Assert.Equal(Signature.FormatNF525DocumentTicket(ticket), infos.Items[6].SubItems[1].Text);
        }

        [Fact]
        public void LeCodePostalDuClientEstDemandeEnFinDeTransactionEtRedemandeQuandIlEstImpose()
        {
            StandardVentesNF525 v = Caisse();
            // Sans obligation : la fenêtre se ferme sans code postal, le ticket est enregistré sans lui.
            NouveauDebit(v);
            Taper(v, JeuFinJournee.Guide);
            Taper(v, "es");
            Taper(v, "FT");
            SaisieCodePostal cp = Fenetre<SaisieCodePostal>();
            Assert.NotNull(cp);
            Champ<Button>(cp, "vButtonTemplateOK").PerformClick();
            Assert.True(Pomper(() => cp.IsDisposed && v.Phase == PhaseDeVente.EnAttente));
            // pvtttc 12,5 picks the guide's ticket. Without a postcode the column holds an empty
            // string, not null.
            Assert.Equal("", _Db.Scalar("SELECT code_postal FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7800002 AND l.pvtttc = 12.5"));

            // Imposé : le code vide est refusé (bulle sur la zone), la fenêtre reste ; le code saisi est écrit sur le ticket.
            v.Close();
            JeuFinJournee.Options(_Db, new Dictionary<string, string> { { "forcesaisielocalisation", "true" } });
            v = Caisse();
            NouveauDebit(v);
            Taper(v, JeuFinJournee.Veste);
            Taper(v, "cb");
            Taper(v, "FT");
            cp = Fenetre<SaisieCodePostal>();
            Assert.NotNull(cp);
            Champ<Button>(cp, "vButtonTemplateOK").PerformClick();
            // The condition never holds, so this only pumps messages up to the limit; a late close
            // would then show.
            Pomper(() => false, 1);
            Assert.False(cp.IsDisposed);
            Assert.NotNull(Champ<AvForm.VCtrlHotSpot>(cp, "controle"));
            Champ<Button>(cp, "vButtonTemplateCancel").PerformClick();
            Pomper(() => false, 1);
            Assert.False(cp.IsDisposed);
            cp.CP = "69003";
            Champ<Button>(cp, "vButtonTemplateOK").PerformClick();
            Assert.True(Pomper(() => cp.IsDisposed && v.Phase == PhaseDeVente.EnAttente));
            // pvtttc 120 and a signature select the saved jacket ticket.
            Assert.Equal("69003", _Db.Scalar("SELECT code_postal FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7800002 AND l.pvtttc = 120 AND l.signature IS NOT NULL"));
            Assert.Empty(_Poste.Repondeur.Inattendues);
        }

        [Fact]
        public void LaRemiseEnBanqueEnAveugleParCtrlF12EnregistreLesMontantsComptesEtRefuseLesEcarts()
        {
            StandardVentesNF525 v = Caisse();
            // The jacket (120) is paid 100 by card and the remaining 20 in cash; the scarf (35) is
            // paid in cash. The expected counts are cash 20 + 35 = 55 and card 100.
            Vente(1, null, new[] { Veste }, ("cb", 100m), ("es", null));
            Vente(1, null, new[] { Echarpe }, ("es", null));
            // Ctrl+F12 : la remise en banque seule ; en aveugle, ni montant attendu montré ni montant proposé.
            Touche(v, Keys.F12 | Keys.Control, false);
            RBAvengleNF525 remise = Fiche<RBAvengleNF525>();
            BListView liste = Champ<BListView>(remise, "browse1");
            Assert.True(Pomper(() => liste.Items.Count == 2));
            Assert.Equal(new[] { "Règlements", "Montants" }, liste.Columns.Cast<BColumnHeader>().Select(c => c.Text));
            // In blind mode the counted amounts start at 0 and nothing expected is proposed.
            Assert.Equal(new[] { 0m, 0m }, Remises(liste).Select(r => r.Montant));
            Assert.Equal(new[] { "Espèces (euro)", "Carte bancaire (euro)" }, liste.Items.Cast<BListViewItem>().Select(i => liste.TexteCase(i, (BColumnHeader)liste.Columns[0], false)));

            // Un écart : refusé (bulle : les essais qui restent), rien n'est écrit, la fiche reste.
            Compter(liste, 0, "50");
            Compter(liste, 1, "100");
            ValiderFiche(remise);
            Assert.False(remise.Fenetre.IsDisposed);
            Assert.Null(_Db.Scalar("SELECT no_remisaveugle FROM remisaveugle r JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7800002"));
            Assert.Contains("Les montants comptés ne correspondent pas : il reste 2", _Poste.Journal);
            // Le compte juste : les montants comptés sont écrits par mode de règlement, avec l'attendu ; le journal part sur la bande.
            Compter(liste, 0, "55");
            ValiderFiche(remise);
            Assert.True(Pomper(() => remise.Fenetre.IsDisposed));
            // montant and attendu agree, at 55 and 100. essais holds 2 after one refused and one
            // accepted validation.
            Assert.Equal(new object[] { "es:55.0000:55.0000:2", "cb:100.0000:100.0000:2" }, Lignes("SELECT g.type_reg || ':' || r.montant || ':' || r.attendu || ':' || r.essais FROM remisaveugle r " +
                "JOIN reglement g USING (no_reglement) JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7800002 ORDER BY g.ordre").Select(l => l[0]));
            Assert.Contains("écart 0,00", File.ReadAllText(Fichiers("bande").Last()));
            // Remise seule : la journée n'est pas terminée.
            Assert.Equal(false, _Db.Scalar("SELECT findejournee FROM entvte WHERE no_magasin = 7800002 AND caisse = 1"));
            Assert.False(v.IsDisposed);
        }

        [Fact]
        public void LaFinDeJourneeRemetEnBanqueClotureEtImprimeLeZLeBrouillardEtLaFeuille()
        {
            // Blind mode off: F12 opens RemiseBanqueNF525, which shows and proposes the expected
            // amounts.
            JeuFinJournee.Options(_Db, new Dictionary<string, string> { { "enaveugle", "false" } });
            StandardVentesNF525 v = Caisse();
            Vente(1, null, new[] { Veste }, ("cb", null));
            // Cash gets the two guides, 25; card gets the jacket, 120. The rows list cash before
            // card.
            Vente(1, null, new[] { Guide, Guide }, ("es", null));
            // Un débit en attente : perdu à la fin de journée.
            MetierJourneeVente j = MetierJourneeVente.AutoCreateVente(JeuFinJournee.Ctx(_Db), JeuFinJournee.Responsable, false, false);
            MetierDebit attente = j.CreateDebit(JeuFinJournee.Ctx(_Db), JeuFinJournee.Marc);
            attente.AddDetail(JeuFinJournee.Ctx(_Db), JeuFinJournee.Echarpe, QueVeuxTu.TAction.Aucune, 1, null);
            attente.Pause();

            // F12 : la confirmation, le droit (le responsable l'a), puis la remise en banque (non aveugle : l'attendu montré et proposé).
            _Poste.Repondeur.Message("OK", "fin de journée");
            Touche(v, Keys.F12, false);
            RemiseBanqueNF525 remise = Fiche<RemiseBanqueNF525>();
            BListView liste = Champ<BListView>(remise, "vListe");
            Assert.True(Pomper(() => liste.Items.Count == 2));
            Assert.Equal(new[] { 25m, 120m }, Remises(liste).Select(r => r.Montant));
            Assert.Equal(new[] { 25m, 120m }, Remises(liste).Select(r => r.Attendu));
            ValiderFiche(remise);

            // La clôture : la journée terminée, son grand total signé et chaîné, le débit en attente abandonné ; le ticket Z, le
            // brouillard et la feuille de journée, le tiroir ; la fenêtre de vente est fermée.
            Assert.True(Pomper(() => v.IsDisposed, 30));
            Assert.Equal(true, _Db.Scalar("SELECT findejournee FROM entvte WHERE no_magasin = 7800002 AND caisse = 1"));
            object[] gt = Lignes("SELECT g.gt, g.montantpartaux, g.signature FROM grandtotal g JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7800002 AND e.caisse = 1").Single();
            Assert.Equal(145m, gt[0]);
            // Each pair is a rate and its taxed amount, both times 100. 5.5 % gives 550 on the two
            // guides: 25,00 gives 2500. 20 % gives 2000 on the jacket: 120,00 gives 12000.
            Assert.Equal("550:2500|2000:12000", gt[1]);
            // The signature holds three tab-separated fields.
            Assert.Equal(3, ((string)gt[2]).Split('\t').Length);
            // The paused debit's line is set aside (quarantaine 1), not deleted.
            Assert.Equal(1, Convert.ToInt32(_Db.Scalar("SELECT quarantaine FROM ligvte WHERE no_ligvte = " + attente.GetLigVteNoLigVte())));
            string z = File.ReadAllText(Fichiers("ticket").Single(f => f.Contains("-z-")));
            Assert.Contains("TICKET Z", z);
            Assert.Matches("C\\.A\\. TTC +145,00 €", z);
            Assert.Contains("Remise en banque", z);
            Assert.Matches("Grand total " + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-\\d+", z);
            Assert.Single(Pdf("Brouillard_de_caisse"));
            Assert.Single(Pdf("Feuille_de_journ"));
            Assert.Single(Fichiers("tiroir"));
            Assert.Contains("VR_ACT_CAISSYS_CRT_GRAF", _Poste.Journal);
            // La journée terminée ne s'ouvre plus à la vente.
            Assert.Throws<UEG_Exception>(() => j.CreateDebit(JeuFinJournee.Ctx(_Db), JeuFinJournee.Julie));
        }

        [Fact]
        public void LesClaviersTactilesLAfficheurClientEtLesPhotosDuProduit()
        {
            StandardVentesNF525 v = Caisse();
            // Le clavier du bas est construit depuis clavierstactile (ses touches, leurs couleurs).
            Button[] touches = v.TactileBas.Controls.OfType<Button>().ToArray();
            Assert.Equal(new[] { "Veste", "Écharpe", "Guide", "Espèces", "CB", "FT" }, touches.Select(b => b.Text));
            // Colours are compared through ToArgb because Color equality also compares how the
            // colour was named.
            Assert.Equal(ColorTranslator.FromHtml("#cfe2ff").ToArgb(), touches[0].BackColor.ToArgb());
            Assert.False(v.SplitContainerBas.Panel2Collapsed);
            // Une touche saisit son code dans la vente.
            NouveauDebit(v);
            touches[0].PerformClick();
            Calme(v);
            touches[1].PerformClick();
            Calme(v);
            Assert.Equal(new[] { JeuFinJournee.Veste, JeuFinJournee.Echarpe }, Debit(v).GetDetVtes().Select(d => d.Code));
            // L'afficheur client : les lignes et le total, sur deux lignes de 20 caractères.
            string afficheur = Path.Combine(_Poste.Peripheriques, "afficheur", "affichage.txt");
            // Each display line is 20 characters between bars: 12 spaces + "155,00 €" (8
            // characters) = 20, and 155 = 120 + 35.
            Assert.True(Pomper(() => File.Exists(afficheur) && File.ReadAllText(afficheur).Contains("|            155,00 €|")));
            string texte = File.ReadAllText(afficheur);
            Assert.Contains("|Veste en laine U    |", texte);
            Assert.Contains("| 1 x 120,00 = 120,00|", texte);
            Assert.Contains("|Total du debit      |", texte);
            // Les photos de la ligne choisie (la veste : deux photos en diaporama) ; une ligne sans photo n'en montre pas.
            v.ListDetvte.Selected = 0;
            Assert.True(Pomper(() => v.Diaporama.NoDiaporama == JeuFinJournee.SequenceVeste && v.Diaporama.NombrePhotos == 2));
            Assert.NotNull(v.Diaporama.Image);
            v.ListDetvte.Selected = 1;
            // The scarf's critmod has no sequence, so NoDiaporama is 0 and no image shows.
            Assert.True(Pomper(() => v.Diaporama.NoDiaporama == 0 && v.Diaporama.Image == null));
            // Le ticket fini, l'afficheur revient à l'accueil.
            touches[4].PerformClick();
            Calme(v);
            touches[5].PerformClick();
            SaisieCodePostal cp = Fenetre<SaisieCodePostal>();
            cp.CP = "69003";
            Champ<Button>(cp, "vButtonTemplateOK").PerformClick();
            // Once the ticket is done the display shows the welcome text; its lines end with "\n".
            Assert.True(Pomper(() => v.Phase == PhaseDeVente.EnAttente && File.ReadAllText(afficheur).EndsWith("|Bienvenue           |\n|                    |\n")));
        }

        // ------------------------------------------------------------------------------------------------ les règles

        [Fact]
        public void SansSonDroitLeVendeurDoitFaireAutoriserLaFinDeJourneeEtLeTiroirParUnSuperviseur()
        {
            // The seller profile is bound to caisse 2, and Vente(2, …) opens the day with that
            // profile.
            StandardVentesNF525 v = Caisse(JeuFinJournee.Vendeur, 2);
            long ticket = Vente(2, Guide);
            // Le tiroir : refusé sans superviseur (invite annulée), ouvert avec un superviseur qui a le droit.
            _Poste.Repondeur.Superviseur(null, null);
            UtilitaireCaisseNF525 u = Utilitaire(v, ticket);
            Action(u, ActionF8.Tiroir);
            Pomper(() => false, 2);
            Assert.Empty(Fichiers("tiroir"));
            Calme(u);
            Champ<Button>(u, "vAnnule").PerformClick();
            Assert.True(Pomper(() => u.IsDisposed));
            _Poste.Repondeur.Superviseur("chef78", "1234");
            u = Utilitaire(v, ticket);
            Action(u, ActionF8.Tiroir);
            Assert.True(Pomper(() => Fichiers("tiroir").Length == 1));
            // La fin de journée : refusée sans superviseur, rien n'est ouvert ni clos.
            _Poste.Repondeur.Message("OK", "fin de journée");
            _Poste.Repondeur.Superviseur(null, null);
            Touche(v, Keys.F12, false);
            Pomper(() => false, 2);
            // No visible record window means the cash-in form never opened.
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is RecordTemplate.RecordWindow && f.Visible);
            Assert.Equal(false, _Db.Scalar("SELECT findejournee FROM entvte WHERE no_magasin = 7800002 AND caisse = 2"));
            // Autorisée par le chef de caisse : la remise en banque s'ouvre.
            _Poste.Repondeur.Message("OK", "fin de journée");
            _Poste.Repondeur.Superviseur("chef78", "1234");
            Touche(v, Keys.F12, false);
            // Blind mode is on by default, so the blind form opens.
            Assert.NotNull(Fiche<RBAvengleNF525>());
        }

        [Fact]
        public void LaGrilleDesRayonsSeRelitAvecSaLimiteDeJointures()
        {
            StandardVentesNF525 v = Caisse();
            Vente(1, Veste, Guide);
            ParameCaisse p = new ParameCaisse { No_Magasin = JeuFinJournee.Magasin.ToString(CultureInfo.InvariantCulture), DateDeb = DateTime.Today, DateFin = DateTime.Today, CaisseDeb = 1, CaisseFin = 1 };
            AnalyseRFS a = new AnalyseRFS(p);
            a.Show();
            global::Browse.Browse rayons = Champ<global::Browse.Browse>(a, "browseR");
            // The rayon grid raises join_collapse_limit to 9 for its query.
            Assert.Equal(9, rayons.Join_collapse_limit);
            // Lue deux fois de suite sur les connexions du pool : la limite est remise à zéro après la lecture, sans erreur.
            for (int i = 0; i < 2; i++)
            {
                // The grid is read twice so the second read reuses a pooled connection.
                rayons.GeneListeNonThread();
                // Only leaf rows count: LIB 12,5 and VET 120 come from the jacket + guide sale.
                Assert.Equal(new[] { "LIB - Librairie:12.5", "VET - Vêtements:120" },
                    rayons.Items.Cast<BListViewItem>().Where(x => !x.Noeud).Select(x => rayons.TexteCase(x, (BColumnHeader)rayons.Columns[0], false) + ":" +
                        decimal.Round(x.data[1].Decimal, 2).ToString("0.##", CultureInfo.InvariantCulture)).OrderBy(x => x));
            }
            // 8 is the PostgreSQL default, so the raised limit did not stay on the pooled
            // connection.
            Assert.Equal("8", Convert.ToString(JeuFinJournee.Ctx(_Db).SQLReader("SHOW join_collapse_limit")));
        }

        [Fact]
        public void ChaqueFicheGardeSaTailleEtSOuvreDansLEcran()
        {
            StandardVentesNF525 v = Caisse();
            MetierJourneeVente j = MetierJourneeVente.AutoCreateVente(JeuFinJournee.Ctx(_Db), JeuFinJournee.Responsable, false, false);
            // La fiche de la journée, agrandie et fermée, garde sa taille ; la remise en banque garde la sienne.
            ModifVenteNF525 journee = new ModifVenteNF525();
            Form f1 = journee.CreateRecordWindow(v);
            journee.LoadData(j.GetEntVteNoEntVte());
            Assert.True(Pomper(() => f1.Visible));
            // This size differs from the defaults. The cash-in form must not take it, and the day
            // form must get it back.
            Size taille = new Size(611, 333);
            f1.Size = taille;
            f1.Close();
            RemiseBanqueNF525 remise = new RemiseBanqueNF525(j);
            Form f2 = remise.CreateRecordWindow(v);
            remise.LoadData(j.GetEntVteNoEntVte());
            Assert.True(Pomper(() => f2.Visible));
            Assert.NotEqual(taille, f2.Size);
            Rectangle ecran = Screen.FromControl(f2).WorkingArea;
            // The bounds must lie inside the working area of the form's screen.
            Assert.True(Pomper(() => ecran.Contains(f2.Bounds)), "La fiche sort de l'écran : " + f2.Bounds);
            f2.Close();
            journee = new ModifVenteNF525();
            Form f3 = journee.CreateRecordWindow(v);
            journee.LoadData(j.GetEntVteNoEntVte());
            Assert.True(Pomper(() => f3.Visible));
            Assert.Equal(taille, f3.Size);
            f3.Close();
        }

        [Fact]
        public void RalrifenOpenDonneSesArgumentsAuConstructeurQuiLesPrend()
        {
            // Les analyses ont un constructeur sans paramètre (le concepteur) et un avec leur sélection (ParameCaisse).
            Form a = Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { typeof(AnalyseRFS).FullName, "--profil", JeuFinJournee.Responsable.ToString(CultureInfo.InvariantCulture),
                "No_Magasin=7800002", "DateDeb=2026-12-01", "DateFin=2026-12-09", "CaisseDeb=2", "CaisseFin=3" });
            ParameCaisse p = Champ<BlockDePassage>(a, "blockDePassage1").ParameCaisse;
            Assert.Equal(new object[] { "7800002", new DateTime(2026, 12, 1), new DateTime(2026, 12, 9), 2, 3 }, new object[] { p.No_Magasin, p.DateDeb, p.DateFin, p.CaisseDeb, p.CaisseFin });
            a.Dispose();
            Form h = Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { typeof(AnalyseCaTrancheHoraire).FullName, "--profil", JeuFinJournee.Responsable.ToString(CultureInfo.InvariantCulture), "CaisseDeb=4", "CaisseFin=4" });
            Assert.Equal(4, Champ<BlockDePassage>(h, "blockDePassage1").ParameCaisse.CaisseDeb);
            h.Dispose();
            // Sans argument, le constructeur du concepteur ; un argument que nul constructeur ne prend est refusé.
            Assert.IsType<AnalyseRFS>(Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { typeof(AnalyseRFS).FullName, "--profil", JeuFinJournee.Responsable.ToString(CultureInfo.InvariantCulture) }));
            // A name that matches no ParameCaisse property raises ArgumentException.
            Assert.Throws<ArgumentException>(() => Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { typeof(AnalyseRFS).FullName, "--profil",
                JeuFinJournee.Responsable.ToString(CultureInfo.InvariantCulture), "Inconnu=1" }));
        }

        [Fact]
        public void LaListeDesVentesSOuvrePourUnProfilSansMagasin()
        {
            Vente(1, Veste);
            // The chef profile has no magasin (NULL in Referentiel).
            Form l = Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { typeof(ListeVentesNF525).FullName, "--profil", JeuFinJournee.Chef.ToString(CultureInfo.InvariantCulture) });
            l.Show();
            global::Browse.Browse jours = Champ<global::Browse.Browse>(l, "browse1");
            // Column 1 shows the store name.
            Assert.True(Pomper(() => l.Enabled && jours.Items.Cast<BListViewItem>().Any(i => !i.Noeud && jours.TexteCase(i, (BColumnHeader)jours.Columns[1], false).Contains("Part-Dieu"))));
            Assert.Empty(_Poste.Repondeur.Inattendues);
            Assert.Empty(_Poste.Repondeur.Messages);
        }

        // ------------------------------------------------------------------------------------------------ outils

        const string Veste = JeuFinJournee.Veste, Echarpe = JeuFinJournee.Echarpe, Guide = JeuFinJournee.Guide;

        /// <summary>Un ticket du jour à la caisse donnée, fait par le module de ventes : un article par code, réglé en espèces.</summary>
        long Vente(short caisse, params string[] codes)
        {
            // Cash with a null amount pays the whole remainder.
            return Vente(caisse, null, codes, ("es", null));
        }

        /// <summary>Un ticket du jour à la caisse donnée : le client (sa carte) s'il est donné, ses articles et ses règlements (montant null : le reste).</summary>
        long Vente(short caisse, long? membre, string[] codes, params (string, decimal?)[] reglements)
        {
            ContexteMetier c = JeuFinJournee.Ctx(_Db);
            JourneeDuJour(caisse);
            // Caisse 2 is opened with the seller profile and any other caisse with the manager;
            // the seller on the debit is always the same.
            MetierJourneeVente j = MetierJourneeVente.AutoCreateVente(c, caisse == 2 ? JeuFinJournee.Vendeur : JeuFinJournee.Responsable, false, false);
            MetierDebit d = j.CreateDebit(c, JeuFinJournee.Julie);
            if (membre != null) d.AddCarte(c, null, membre, null);
            foreach (string code in codes) d.AddDetail(c, code, QueVeuxTu.TAction.Aucune, 1, null);
            foreach ((string, decimal?) r in reglements) d.AddModReg(r.Item1, r.Item2);
            d.Sauvegarde(c, true);
            // Sauvegarde must have given the line a number; .Value throws if it is null.
            return d.GetLigVteNoLigVte().Value;
        }

        void JourneeDuJour(short caisse)
        {
            // Today's day for that till is created only when missing, so Caisse and Vente can be
            // called in any order and more than once.
            if (_Db.Scalar(string.Format(CultureInfo.InvariantCulture, "SELECT no_entvte FROM entvte WHERE no_magasin = 7800002 AND caisse = {0} AND date_vte = CURRENT_DATE", caisse)) == null)
                MetierJourneeVente.CreateMetierJourneeVente(JeuFinJournee.Ctx(_Db), DateTime.Today, JeuFinJournee.Magasin, caisse, false, false, true);
        }

        /// <summary>La caisse ouverte pour ce profil à cette caisse (« ralrifen open Ventes.AutoVenteNF525 »), prête à la saisie d'un débit.</summary>
        StandardVentesNF525 Caisse(long profil = JeuFinJournee.Responsable, short caisse = 1)
        {
            JourneeDuJour(caisse);
            Form f = Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { typeof(AutoVenteNF525).FullName, "--profil", profil.ToString(CultureInfo.InvariantCulture),
                "--magasin", JeuFinJournee.Magasin.ToString(CultureInfo.InvariantCulture), "--caisse", caisse.ToString(CultureInfo.InvariantCulture) });
            f.Show();
            StandardVentesNF525 v = Fenetre<StandardVentesNF525>();
            Assert.NotNull(v);
            // Ready means waiting for a new debit; Calme lets start-up work finish.
            Assert.True(Pomper(() => v.Phase == PhaseDeVente.EnAttente));
            Calme(v);
            return v;
        }

        /// <summary>
        /// Champ reads private fields by name, so renaming _OVentes or _MetierDebit breaks these
        /// helpers.
        /// </summary>
        static OVentesNF525 Controleur(StandardVentesNF525 v) { return Champ<OVentesNF525>(v, "_OVentes"); }

        static MetierDebit Debit(StandardVentesNF525 v) { return Champ<MetierDebit>(Controleur(v), "_MetierDebit"); }

        /// <summary>Un nouveau débit : Tab sur le numéro proposé, puis le caissier (son numéro de vendeur) validé.</summary>
        static void NouveauDebit(StandardVentesNF525 v)
        {
            // The handler is called directly, as a Tab on the debit number would call it.
            Appeler(Controleur(v), "ControlNDebit_PressTabKey", v.ControlNDebit, new VTextBox.EventArgTab());
            Assert.True(Pomper(() => v.Phase == PhaseDeVente.CodeCassier));
            v.ValeurCaissier = JeuFinJournee.Julie.ToString(CultureInfo.InvariantCulture);
            Appeler(v.ControlCaissier, "OnValidated", EventArgs.Empty);
            Assert.True(Pomper(() => v.Phase == PhaseDeVente.Vente && Debit(v) != null));
            Calme(v);
        }

        /// <summary>Un code tapé dans la recherche puis Entrée.</summary>
        static void Taper(StandardVentesNF525 v, string code)
        {
            v.ValeurRecherche = code;
            Appeler(Controleur(v), "ControlRecherche_PressTabKey", v.ControlRecherche, new VTextBox.EventArgTab());
            Calme(v);
        }

        /// <summary>Une touche de la vente ; Calme : attendre la fin de son travail (pas quand elle ouvre une fenêtre sur la vente).</summary>
        static void Touche(StandardVentesNF525 v, Keys k, bool calme = true)
        {
            Assert.True(Controleur(v).ActionKey(k), "Touche " + k + " refusée");
            if (calme) Calme(v);
        }

        /// <summary>F8 : l'utilitaire de caisse, sur le débit du ticket donné (chargé avec sa facture).</summary>
        static UtilitaireCaisseNF525 Utilitaire(StandardVentesNF525 v, long ticket)
        {
            Touche(v, Keys.F8, false);
            UtilitaireCaisseNF525 u = Fenetre<UtilitaireCaisseNF525>();
            Assert.NotNull(u);
            // F8 proposes the day's last debit. The test waits until the loaded debit is the given
            // ticket, and otherwise reports which one was loaded.
            Assert.True(Pomper(() => u.Enabled && Champ<MetierDebit>(u, "_MetierDebit") != null && Champ<MetierDebit>(u, "_MetierDebit").GetLigVteNoLigVte() == ticket),
                "F8 : le débit du ticket " + ticket + " n'est pas chargé (" + (Champ<MetierDebit>(u, "_MetierDebit") == null ? "aucun" : Convert.ToString(Champ<MetierDebit>(u, "_MetierDebit").GetLigVteNoLigVte())) + ")");
            Calme(u);
            return u;
        }

        static void Selection(UtilitaireCaisseNF525 u, ActionF8 action)
        {
            Champ<AvListEnum>(u, "avAction").SelectedItem = action;
            // Reading the value back checks that the list accepted it.
            Assert.Equal(action, (ActionF8)Champ<AvListEnum>(u, "avAction").SelectedItem);
            Calme(u);
        }

        static void Valider(UtilitaireCaisseNF525 u)
        {
            Champ<Button>(u, "vOk").PerformClick();
            Calme(u);
        }

        static void Action(UtilitaireCaisseNF525 u, ActionF8 action)
        {
            Selection(u, action);
            Valider(u);
        }

        /// <summary>La fiche ouverte de ce type (dans sa fenêtre de fiche).</summary>
        static T Fiche<T>() where T : RecordTemplate
        {
            T fiche = null;
            // Only visible, enabled, live record windows are searched. After the wait fiche may
            // still be null, and the assert reports it.
            Pomper(() => (fiche = Application.OpenForms.OfType<RecordTemplate.RecordWindow>().Where(f => f.Visible && f.Enabled && !f.IsDisposed)
                .Select(f => f.GetContain()).OfType<T>().FirstOrDefault()) != null);
            Assert.NotNull(fiche);
            Calme(fiche.Fenetre);
            return fiche;
        }

        static void ValiderFiche(RecordTemplate fiche)
        {
            Champ<Button>(fiche.Fenetre, "_Valider").PerformClick();
            Calme(fiche.Fenetre);
        }

        static IEnumerable<MetierRBAvengle.RemiseAvengle> Remises(BListView liste)
        {
            // The row's RemiseAvengle sits in data one past the last column.
            return liste.Items.Cast<BListViewItem>().Select(i => (MetierRBAvengle.RemiseAvengle)i.data[liste.Columns.Count].donnee);
        }

        /// <summary>Le montant compté d'une ligne, saisi dans sa case (colonne des montants) et validé.</summary>
        static void Compter(BListView liste, int ligne, string montant)
        {
            // Exactly one column must be editable; Single throws otherwise.
            BColumnHeader colonne = liste.Columns.Cast<BColumnHeader>().Single(c => c.ColonneEdit);
            liste.EditCase(ligne, colonne.PosIndex);
            Assert.True(liste.CaseEditActivate);
            ((AvRControlMonetaire)liste.ControlSaisies[colonne.TypeSaisie]).AvNumerique.Text = montant;
            // The entry is validated and then the editor is closed. The assert reads the parsed
            // amount back from the row.
            liste.ValiderSaisie(false);
            liste.AnnuleSaisie();
            Assert.Equal(decimal.Parse(montant, CultureInfo.InvariantCulture), Remises(liste).ElementAt(ligne).Montant);
        }

        /// <summary>Fait tourner l'interface jusqu'à ce que la fenêtre soit active depuis une demi-seconde (fin des travaux en fond).</summary>
        static void Calme(Form f)
        {
            // The timer starts here; Pomper ends once 500 ms pass with no reset.
            DateTime depuis = DateTime.Now;
            Pomper(() =>
            {
                // && binds tighter than ||. The quiet timer restarts while the window is alive and
                // disabled, or while any progress window is visible. A disposed window counts as
                // quiet unless a progress window shows.
                if (!f.IsDisposed && !f.Enabled || Application.OpenForms.Cast<Form>().Any(o => o.Visible && o.GetType().Name == "FenetreProgression")) depuis = DateTime.Now;
                return (DateTime.Now - depuis).TotalMilliseconds > 500;
            });
        }

        List<object[]> Lignes(string sql)
        {
            List<object[]> l = new List<object[]>();
            new ContexteMetier(new ProgressTraitment(), _Db.Pool).SQLReader(sql, r =>
            {
                object[] v = new object[r.DataReader.FieldCount];
                r.DataReader.GetValues(v);
                // DBNull becomes null so rows compare with a plain null in assertions.
                l.Add(v.Select(x => x is DBNull ? null : x).ToArray());
            });
            return l;
        }

        string[] Fichiers(string appareil)
        {
            string d = Path.Combine(_Poste.Peripheriques, appareil);
            // A device with no output yet gives an empty array. The names are sorted so the order
            // is stable.
            return Directory.Exists(d) ? Directory.GetFiles(d).OrderBy(x => x).ToArray() : new string[0];
        }

        string[] Pdf(string debut)
        {
            // Files are matched by name prefix.
            return Directory.Exists(_Poste.Impressions) ? Directory.GetFiles(_Poste.Impressions, debut + "*.pdf").OrderBy(x => x).ToArray() : new string[0];
        }
    }
}
