/*
 * Runs the web-shop order code against a real database and against helper processes that the tests
 * start themselves: a mail server, a mailbox, a label web service and an order-control web
 * service. The constructor loads the fixed data from `Donnees`, starts the replication server and
 * builds the context that every helper uses. It also points `RALRIFEN_SMTP` at the captured
 * mailbox. Helpers build orders the way the site does (`Nouvelle`, `Payee`), then save and reload
 * them through `Charger` so that each assertion reads stored state. `Courriels` reads back the
 * mails sent along the way, and `Dispose` undoes the environment change and returns the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using InfosReaders;
using norteRo.Metier.BaseSetup;
using PlugIns;
using RepGestionBase;
using sydaZo.GestionCdes;
using sydaZo.GestionCdes.FIAnet;
using sydaZo.GestionFP;
using sydaZo.Importation;
using sydaZo.Importation.Requests;
using sydaZo.Parametrage;
using sydaZo.Parametrage.PaymentsConfig;
using sydaZo.TransportIntegration;
using sydaZo.TransportIntegration.WebserviceColissimo;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.iCatalog
{
    /// <summary>
    /// Les commandes des sites internet (partie 008 : sydaZo.GestionCdes, GestionFP, Importation, TransportIntegration, FIAnet) telles
    /// que les appellent l'import SOAP, l'écran du site et le serveur (Hote.JoindreRoutinesCommandes), contre les remplaçants démarrés
    /// par les tests (courrier stubs/SmtpServeur, boîte POP3 stubs/SourceSOAP, étiquettes stubs/Colissimo, contrôle stubs/FIAnet) :
    /// vie d'une commande (paiements enregistrés en caisse), annulations et réservations caduques, colis expédiés (ventes, courriel avec
    /// facture et bon de livraison), documents PDF, import SOAP, étiquette Colissimo, contrôle FIAnet, grilles de frais de port,
    /// paramètres du site. Les contrôles de licence restent : l'import, Colissimo et la soumission FIAnet sont refusés ici, et les tests
    /// font ensuite ce qui suit le contrôle. Site 9400300 (magasin web 9400002), une robe en M et L, une cliente 9400102.
    /// Données : numéros 9400000 à 9499999.
    /// </summary>
    [Collection("db")]
    public class CommandesTests : IDisposable
    {
        /// <summary>
        /// Fixed record numbers from `Donnees`: the site, the customer, the dress variant, its two
        /// size labels and the carrier; `M` and `L` are size-label numbers, not quantities.
        /// </summary>
        const string Site = "9400300", Membre = "9400102", Critmod = "9400060", M = "9400041", L = "9400042", Transporteur = "9400400";
        /// <summary>
        /// Payment type number handed to `AddReglement`, computed as 203 shifted left by 14 bits,
        /// which gives 3325952.
        /// </summary>
        static readonly string CB = (203L << 14).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Runs once per test, from the constructor. The deletes go from child tables up to parent
        /// tables so that no row is removed while another still points at it. Most inserts use ON
        /// CONFLICT DO NOTHING, so rows left by an earlier run are kept as they are. The site, its
        /// web variant, the credit note and the shipping grid are deleted and inserted again, so
        /// their flags, params, visit count, return count and grid type start fresh in every test.
        /// Any new row must stay inside the 9400000-9499999 range that the deletes cover.
        /// </summary>
        const string Donnees = @"
DELETE FROM si_colisdet WHERE no_si_colis IN (SELECT no_si_colis FROM si_colis WHERE no_si_entcdecli IN (SELECT no_si_entcdecli FROM si_entcdecli WHERE no_si_site = 9400300));
DELETE FROM si_colis WHERE no_si_entcdecli IN (SELECT no_si_entcdecli FROM si_entcdecli WHERE no_si_site = 9400300);
DELETE FROM si_modreg WHERE no_si_entcdecli IN (SELECT no_si_entcdecli FROM si_entcdecli WHERE no_si_site = 9400300);
DELETE FROM si_detcdecli WHERE no_si_ligcdecli IN (SELECT no_si_ligcdecli FROM si_ligcdecli WHERE no_si_entcdecli IN (SELECT no_si_entcdecli FROM si_entcdecli WHERE no_si_site = 9400300));
DELETE FROM si_ligcdecli WHERE no_si_entcdecli IN (SELECT no_si_entcdecli FROM si_entcdecli WHERE no_si_site = 9400300);
DELETE FROM si_entcdecli WHERE no_si_site = 9400300;
DELETE FROM si_det_fports WHERE no_si_grille_fports IN (SELECT no_si_grille_fports FROM si_grille_fports WHERE no_si_transporteur = 9400400);
DELETE FROM si_grille_fports WHERE no_si_transporteur = 9400400;
DELETE FROM si_userrating WHERE no_modele = 9400050;
DELETE FROM ligvtefacture WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 9400002);
DELETE FROM tvafacture WHERE no_facture IN (SELECT no_facture FROM facture WHERE no_magasine = 9400002);
DELETE FROM duplicata WHERE no_facture IN (SELECT no_facture FROM facture WHERE no_magasine = 9400002);
DELETE FROM facture WHERE no_magasine = 9400002;
DELETE FROM grandticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 9400002);
DELETE FROM detvte WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 9400002);
DELETE FROM modreg WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 9400002);
DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 9400002);
DELETE FROM entvte WHERE no_magasin = 9400002;
DELETE FROM carte WHERE no_membre IN (SELECT no_membre FROM membre WHERE mail LIKE '%@client94.exemple') OR no_membre = 9400102;
DELETE FROM adresses WHERE no_membre IN (SELECT no_membre FROM membre WHERE mail LIKE '%@client94.exemple');
DELETE FROM familleclient WHERE no_familleclient IN (SELECT no_familleclient FROM membre WHERE mail LIKE '%@client94.exemple');
DELETE FROM membre WHERE mail LIKE '%@client94.exemple';
INSERT INTO params_base (params_key, params_value) VALUES ('mailsysteme', 'ralrifen@ralrifen.exemple') ON CONFLICT DO NOTHING;
INSERT INTO monnaies (no_monnaies, libelle, symbole, codeiso) VALUES (9400010, 'euro', '€', 'EUR') ON CONFLICT DO NOTHING;
INSERT INTO pays (no_pays, pays, codeiso) VALUES (9400200, 'suisse', 'CH') ON CONFLICT DO NOTHING;
INSERT INTO rev_entite (no_rev_entite, nom, raisonsociale, siret, tva_intra, code_naf, adresse1, code_poste, ville, pays) VALUES
    (9400008, 'Boutique web', 'Ralrifen Mode SAS', '12345678900018', 'FR12123456789', '4771Z', '2 quai de la Fosse', '44000', 'Nantes', 'france') ON CONFLICT DO NOTHING;
INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, no_pays, no_rev_entite) VALUES
    (9400009, 'Ralrifen Mode SAS', '2 quai de la Fosse', '44000', 'Nantes', 1949696, 9400008) ON CONFLICT DO NOTHING;
INSERT INTO magasin (no_magasin, code_magasin, nom, adresse1, code_postal, ville, tel1, mail1, no_pays, no_monnaies, no_societe, no_rev_entite) VALUES
    (9400002, 94, 'Boutique web', '2 quai de la Fosse', '44000', 'Nantes', '0240000000', 'web@ralrifen.exemple', 1949696, 9400010, 9400009, 9400008),
    (9400003, 95, 'Magasin Graslin', '3 place Graslin', '44000', 'Nantes', '0240000001', 'graslin@ralrifen.exemple', 1949696, 9400010, 9400009, 9400008) ON CONFLICT DO NOTHING;
INSERT INTO profil (no_profil, nom, mail, no_magasin, caisse, no_rev_user) VALUES (9400001, 'préparateur web', 'prepa@ralrifen.exemple', 9400002, 9, 9400007),
    (9400006, 'vendeuse graslin', 'graslin@ralrifen.exemple', 9400003, 1, 9400007) ON CONFLICT DO NOTHING;
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_magasin) VALUES (9400004, 94, 'WEB', 'Vendeur', 9400002) ON CONFLICT DO NOTHING;
INSERT INTO typecarte (no_typecarte, libelle, actioncarte) VALUES (9400005, 'Carte web', 0) ON CONFLICT DO NOTHING;
INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (9400020, 'TVA 20 web', 1) ON CONFLICT DO NOTHING;
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (9400022, 9400020, 1949696, 1) ON CONFLICT DO NOTHING;
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date) VALUES (9400024, 9400022, 0.2, '2000-01-01') ON CONFLICT DO NOTHING;
INSERT INTO sous_famille (no_sous_famille, code_rfs, libelle, no_groupe_taxe) VALUES (9400032, 'fdp', 'Frais de port', 9400020), (9400033, 'rob', 'Robes', 9400020) ON CONFLICT DO NOTHING;
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (9400040, 'M-L') ON CONFLICT DO NOTHING;
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (9400041, 9400040, 'M', 1), (9400042, 9400040, 'L', 2) ON CONFLICT DO NOTHING;
INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille, no_groupe_taxe, no_sous_famille, poids, encombrement, no_pays, codedouane) VALUES
    (9400050, 'robe94', 'Robe d''été', 9400040, 9400020, 9400033, 400, 2, 1949696, '620442') ON CONFLICT DO NOTHING;
INSERT INTO critmod (no_critmod, no_modele, libelle) VALUES (9400060, 9400050, 'Robe d''été bleue') ON CONFLICT DO NOTHING;
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pva) VALUES (9400070, 9400060, 9400041, 9400002, 10, 49.9), (9400071, 9400060, 9400042, 9400002, 10, 49.9) ON CONFLICT DO NOTHING;
INSERT INTO code (no_code, code, type) VALUES (9400080, '9400000000016', 0), (9400081, '9400000000023', 0) ON CONFLICT DO NOTHING;
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (9400090, 9400080, 9400060, 9400041), (9400091, 9400081, 9400060, 9400042) ON CONFLICT DO NOTHING;
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays, tel1, no_membre, libelle) VALUES
    (9400100, '1 rue du Calvaire', '44000', 'Nantes', 1949696, '0612345678', 9400102, 'maison'),
    (9400106, '12 rue du Rhône', '1204', 'Genève', 9400200, '+41221234567', 9400102, 'suisse') ON CONFLICT DO NOTHING;
INSERT INTO familleclient (no_familleclient, no_adresses) VALUES (9400101, 9400100) ON CONFLICT DO NOTHING;
INSERT INTO membre (no_membre, no_familleclient, chef, ident, nom, prenom, mail, tel, tel2) VALUES
    (9400102, 9400101, TRUE, 'mme', 'durand', 'camille', 'camille.durand@client.exemple', '0240123456', '0612345678') ON CONFLICT DO NOTHING;
DELETE FROM si_site WHERE no_si_site = 9400300;
INSERT INTO si_site (no_si_site, libelle, site_type, title, contact_mail, no_magasin, no_vendeur, caisse, no_profil, no_typecarte, flags, params) VALUES
    (9400300, 'web', 1, 'Boutique Ralrifen', 'boutique@ralrifen.exemple', 9400002, 9400004, 9, 9400001, 9400005, 7,
     '<ConfigSite><FIAnet_Production>false</FIAnet_Production><FIAnet_Id>1</FIAnet_Id><FIAnet_Login>ralrifen</FIAnet_Login><FIAnet_Password>fianet</FIAnet_Password></ConfigSite>');
DELETE FROM si_critmod WHERE no_si_critmod = 9400061;
INSERT INTO si_critmod (no_si_critmod, no_critmod, no_si_site, libelle) VALUES (9400061, 9400060, 9400300, 'Robe d''été bleue (web)');
INSERT INTO params_magasin_profil (no_magasin, no_profil, params_key, params_value) VALUES (9400002, 9400001, 'paramscolissimocontractno', '123456'),
    (9400002, 9400001, 'paramscolissimocontractpassword', 'secret') ON CONFLICT DO NOTHING;
INSERT INTO si_transporteur (no_si_transporteur, no_si_site, nom, no_sous_famille, typetransporteur, webserviceparams) VALUES
    (9400400, 9400300, 'Colissimo', 9400032, 1, '<TransportIntegrationParams><Type>WebserviceColissimo</Type><ParamsColissimo><TypeProduit>DOS</TypeProduit><Assurance>false</Assurance><PoidsEmballage>100</PoidsEmballage><PoidsAutomatique>true</PoidsAutomatique></ParamsColissimo></TransportIntegrationParams>')
    ON CONFLICT DO NOTHING;
DELETE FROM bon WHERE no_bon = 9400121;
INSERT INTO code (no_code, code, type) VALUES (9400120, '9400000000047', 2) ON CONFLICT DO NOTHING;
INSERT INTO bon (no_bon, no_code, type_bon, montant, date_emis, no_membre, no_monnaies, no_magasin) VALUES (9400121, 9400120, 0, 20, '2020-01-01', 9400102, 9400010, 9400002);
INSERT INTO si_grille_fports (no_si_grille_fports, no_pays, no_si_transporteur, typepalier) VALUES (9400410, 1949696, 9400400, 0);
INSERT INTO si_det_fports (no_si_det_fports, no_si_grille_fports, valeurpalier, montantfrais) VALUES (9400411, 9400410, 1, 6.90), (9400412, 9400410, 3, 4.90);
";

        /// <summary>
        /// Shared database fixture; it supplies the connection pool and receives the connection
        /// back in `Dispose`.
        /// </summary>
        readonly DbFixture _Db;
        /// <summary>
        /// Replication server started for each test; it supplies environments, rights, the licence,
        /// plug-ins and the scheduled routines.
        /// </summary>
        readonly ReplicationDaemon _Daemon;
        readonly IDbConnection _Connexion;
        /// <summary>
        /// Context passed to all order, parcel and site calls; its pool, progress object and user
        /// parameters are reused in every helper.
        /// </summary>
        readonly ContexteReplicateur _Ctx;
        /// <summary>
        /// Mail server process whose received messages `Courriels` reads from its folder.
        /// </summary>
        readonly Remplacant _Smtp;
        /// <summary>
        /// Previous value of `RALRIFEN_SMTP`, restored in `Dispose` so later tests see the same
        /// environment.
        /// </summary>
        readonly string _SmtpAvant;

        /// <summary>
        /// The order of steps matters: the data must exist before the server starts, and the
        /// context needs the server's environment before the model definitions are imported through
        /// it.
        /// </summary>
        public CommandesTests(DbFixture db)
        {
            _Db = db;
            // One connection is held for the whole test; `Sql`, `Lignes`, the context and the SOAP
            // environments all use it.
            _Connexion = db.Pool.GetConnection(new ProgressTraitment());
            Sql(Donnees);
            _Daemon = Hote.DemarrerServeur(db.Pool, new ProgressTraitment());
            // Environment for profile 9400001 in store 9400002, the web preparer and web store
            // that the site row names.
            _Ctx = new ContexteReplicateur(new ProgressTraitment(), _Daemon.CreateEnvironment("9400001", "9400002", _Daemon.Rights), _Connexion);
            // `OrderBy` keeps the file order and puts every file whose name contains ".rapport."
            // last, so report definitions load after the other definitions.
            foreach (string f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modeles"), "*.xml").OrderBy(f => f.Contains(".rapport.") ? 1 : 0))
                MetierDefinitions.Import(_Ctx, File.ReadAllText(f));
            // The third argument is a format string; judging by how `Dossier` and `Port` are used
            // later, `Remplacant` fills in the process's working folder and port, and mail lands
            // under "courrier".
            _Smtp = new Remplacant("/bin/sh", "stubs/SmtpServeur/SmtpServeur.sh", "{0}/courrier 127.0.0.1:{1}");
            _SmtpAvant = Environment.GetEnvironmentVariable("RALRIFEN_SMTP");
            // The address is set before any order is saved, because saving and confirming send
            // mail.
            Environment.SetEnvironmentVariable("RALRIFEN_SMTP", "127.0.0.1:" + _Smtp.Port);
        }

        /// <summary>
        /// Runs after each test, even when the test failed.
        /// </summary>
        public void Dispose()
        {
            // Setting the saved value back; if the variable was unset before, null removes it
            // again.
            Environment.SetEnvironmentVariable("RALRIFEN_SMTP", _SmtpAvant);
            _Smtp.Dispose();
            // Returns the held connection to the pool.
            _Db.Pool.Delock(_Connexion);
        }

        /// <summary>
        /// Runs one or more SQL statements without reading a result; errors from the database
        /// propagate to the test.
        /// </summary>
        void Sql(string sql)
        {
            using (IDbCommand c = _Connexion.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); }
        }

        /// <summary>
        /// Reads every row into its own object array, in the order the query returns them; an empty
        /// result gives an empty list.
        /// </summary>
        List<object[]> Lignes(string sql)
        {
            List<object[]> lignes = new List<object[]>();
            using (IDbCommand c = _Connexion.CreateCommand())
            {
                c.CommandText = sql;
                using (IDataReader r = c.ExecuteReader())
                    while (r.Read()) { object[] v = new object[r.FieldCount]; r.GetValues(v); lignes.Add(v); }
            }
            return lignes;
        }

        /// <summary>
        /// First column of the first row, or null when the query returns no rows; counts come back
        /// as long (2L), which is why assertions compare against long literals.
        /// </summary>
        object Valeur(string sql) { return Lignes(sql).Select(l => l[0]).FirstOrDefault(); }

        /// <summary>
        /// Loads the order again from the database by its number, dropping any state held only in
        /// memory.
        /// </summary>
        CommandeClient Charger(string no) { return CommandeClient.CreateFromNoCdeClient(_Ctx, no); }

        /// <summary>Une commande du site, saisie comme l'écran ou l'import la saisissent, avec ses frais de port calculés, enregistrée.</summary>
        CommandeClient Nouvelle(int qte, string noAdresseLivraison = "9400100", string reservationMagasin = null, bool confirmationDemandee = false)
        {
            // Site configuration is read from the database on each call, so changes to `si_site`
            // made earlier in a test are taken into account.
            ConfigSiteInternet site = ConfigSiteInternet.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, Site);
            // The order is created with the site's preparer profile and the context's user
            // parameters, dated now.
            CommandeClient cde = new CommandeClient(site, site.No_Profil_Preparateur, _Ctx.UserParams) { DateCde = DateTime.Now };
            cde.SetClient(InfosClient.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, Membre));
            cde.SetAdresseFacturation(InfosAdresse.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, "9400100"));
            // Address 9400100 is the French home address and 9400106 the Swiss one; delivery
            // country chooses the shipping grid.
            cde.SetAdresseLivraison(InfosAdresse.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, noAdresseLivraison));
            cde.Transporteur = InfosTransporteur.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, Transporteur);
            // Every order built here holds only size M; tests add L later through `AjouterRobe`.
            AjouterRobe(cde, M, qte);
            // Shipping is computed from the order's lines and stored before saving. For example,
            // with the France grid (quantity tiers 1 at 6.90 and 3 at 4.90), 2 dresses cost 6.90
            // and 3 cost 4.90.
            cde.TotalFraisDePortTTC = cde.CalculFraisDePort(_Ctx.ProgressTraitment, _Ctx.Pool);
            if (reservationMagasin != null)
                cde.ConvertToReservation(_Ctx, reservationMagasin, 2, confirmationDemandee);   // comme SOAPRequestUseResa, avant l'enregistrement
            cde.Sauvegarde(_Ctx);
            // Returns the reloaded order rather than `cde`, so the caller sees the stored number,
            // state and totals.
            return Charger(cde.NoCde);
        }

        void AjouterRobe(CommandeClient cde, string taille, int qte)
        {
            // Adds `qte` of the site's dress in the given size at 49.90 with a normal price of
            // 59.90; the remaining arguments of the detail are passed unchanged.
            cde.AddQte(InfosProduit.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, Site, Critmod), InfosTaille.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, taille), qte,
                new DetailLigneCommandeClient.DetailCommandeClientArgs(49.90m, 59.90m, 1.2m, 1m, DateTime.MinValue));
        }

        /// <summary>
        /// Builds an order and pays all of `ResteAPayer` by card in one payment, with an
        /// authorization id made from the order number, then saves and reloads it. With 1 dress in
        /// France this pays 49.90 + 6.90 = 56.80.
        /// </summary>
        CommandeClient Payee(int qte, string noAdresseLivraison = "9400100")
        {
            CommandeClient cde = Nouvelle(qte, noAdresseLivraison);
            cde.AddReglement(_Ctx, CB, cde.ResteAPayer, "AUTH-" + cde.NoCde);
            cde.Sauvegarde(_Ctx);
            return Charger(cde.NoCde);
        }

        /// <summary>Les courriels reçus par le serveur de courrier de remplacement : sujet décodé, destinataires, texte brut.</summary>
        List<Tuple<string, string, string>> Courriels()
        {
            // Mail arrives as one file per message in the "new" subfolder; if nothing was sent the
            // folder may not exist yet, and an empty list is returned.
            string dossier = Path.Combine(_Smtp.Dossier, "courrier", "new");
            if (!Directory.Exists(dossier)) return new List<Tuple<string, string, string>>();
            // Messages are ordered by the time their files were last written, which is the order
            // assertions such as the expected "partial then full" shipping mails depend on.
            return Directory.GetFiles(dossier).OrderBy(File.GetLastWriteTimeUtc).Select(f =>
            {
                string brut = File.ReadAllText(f);
                // Captures the Subject header together with any folded continuation lines, which
                // start with a space or tab.
                string sujet = Regex.Match(brut, @"^Subject: (.*(\r?\n[ \t].*)*)", RegexOptions.Multiline).Groups[1].Value;
                // Unfolding removes the line break and the leading blanks, so adjacent encoded
                // words join with no space between them.
                sujet = Regex.Replace(sujet, @"\r?\n[ \t]+", "");
                // Decodes UTF-8 encoded words: the B form is base64. In the Q form, underscores
                // become spaces and each =HH becomes one byte before the bytes are decoded as
                // UTF-8.
                sujet = Regex.Replace(sujet, @"=\?utf-8\?([QB])\?(.*?)\?=", m => m.Groups[1].Value == "B"
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[2].Value))
                    : Encoding.UTF8.GetString(Regex.Replace(m.Groups[2].Value.Replace("_", " "), "=([0-9A-F]{2})", h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString()).Select(c => (byte)c).ToArray()),
                    RegexOptions.IgnoreCase);
                // Only the first line of the To header is captured; the tests check recipients
                // with `Contains` against it.
                string a = Regex.Match(brut, @"^To: (.*)$", RegexOptions.Multiline).Groups[1].Value;
                // Each result holds the trimmed subject, the To value and the whole raw message,
                // which the parcel test searches for PDF parts.
                return Tuple.Create(sujet.Trim(), a, brut);
            }).ToList();
        }

        // ------------------------------------------------------------------------------------------------------------------- travaux

        [Fact]
        public void CycleDeVieDUneCommandePayeeEnDeuxFois()
        {
            // Quantity 2 in France falls in the 1-item tier, hence 6.90 shipping.
            CommandeClient cde = Nouvelle(2);
            string no = cde.NoCde;
            Assert.Equal(CdeClientState.SAISIE, cde.Etat);
            Assert.Equal(6.90m, cde.TotalFraisDePortTTC);
            // The formatted order code is "0", then two digits, then four digits, then a six-digit
            // sequence, 13 characters in all.
            Assert.Matches(@"^0\d{2}\d{4}\d{6}$", cde.CodeCdeFormated);
            cde.Confirme(_Ctx);
            cde.Sauvegarde(_Ctx);
            cde = Charger(no);
            // Adding one L to a confirmed order brings the quantity to 3, so shipping is computed
            // again and drops to the 3-item tier, 4.90; the total becomes 3 × 49.90 + 4.90 =
            // 154.60.
            AjouterRobe(cde, L, 1);
            cde.TotalFraisDePortTTC = cde.CalculFraisDePort(_Ctx.ProgressTraitment, _Ctx.Pool);
            cde.Sauvegarde(_Ctx);
            cde = Charger(no);
            Assert.Equal(CdeClientState.CONFIRMEE, cde.Etat);
            Assert.Equal(3, cde.QteCde);
            Assert.Equal(4.90m, cde.TotalFraisDePortTTC);
            Assert.Equal(3 * 49.90m + 4.90m, cde.TotalGeneralTTC);
            // Assigns the order to the Graslin store profile; the mail checked at the end of the
            // test goes to that profile's address.
            cde.AffecteCommandeWithMsg(InfosProfil.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, "9400006"));
            cde.Sauvegarde(_Ctx);
            cde = Charger(no);
            Assert.Equal("9400006", cde.ProfilAffecte.NoProfil);
            // Part payment of 50 out of 154.60 leaves the order partly paid; the next payment
            // covers the remaining 104.60.
            cde.AddReglement(_Ctx, CB, 50m, "AUTH-1");
            cde.Sauvegarde(_Ctx);
            cde = Charger(no);
            Assert.Equal(CdeClientState.PARTIELLEPAYEE, cde.Etat);
            cde.AddReglement(_Ctx, CB, cde.ResteAPayer, "AUTH-2");
            cde.Sauvegarde(_Ctx);
            cde.Sauvegarde(_Ctx);   // un second enregistrement du même objet ne réenregistre pas les règlements en caisse
            cde = Charger(no);
            Assert.Equal(CdeClientState.PAYEE, cde.Etat);
            Assert.Equal(0m, cde.ResteAPayer);
            // Each size becomes its own detail row under the single dress line, so there are 2
            // details for 3 items.
            Assert.Equal(2L, Valeur("SELECT COUNT(*) FROM si_ligcdecli l JOIN si_detcdecli d USING (no_si_ligcdecli) WHERE l.no_si_entcdecli = " + no));   // une ligne (la robe), deux tailles
            Assert.Equal(2L, Valeur("SELECT COUNT(*) FROM si_detcdecli d JOIN si_ligcdecli l USING (no_si_ligcdecli) WHERE l.no_si_entcdecli = " + no + " AND d.no_article IN (9400070, 9400071)"));
            // The first stored payment keeps its amount of 50 and is flagged as taken into account
            // (1).
            Assert.Equal(new object[] { 50m, 1 }, Lignes("SELECT rg, prisencompte FROM si_modreg WHERE no_si_entcdecli = " + no + " ORDER BY no_si_modreg").First());
            Assert.Equal(2L, Valeur("SELECT COUNT(*) FROM si_modreg WHERE prisencompte = 1 AND no_si_entcdecli = " + no));
            // Chaque paiement est une vente de la journée du magasin du site : le règlement, et l'acompte porté au compte du client.
            List<object[]> ventes = Lignes("SELECT l.pvtttc, (SELECT string_agg(r.type_reg || ' ' || m.rg, ', ' ORDER BY r.type_reg) FROM modreg m JOIN reglement r USING (no_reglement) WHERE m.no_ligvte = l.no_ligvte) "
                + "FROM ligvte l WHERE l.tag = 'ips:vte#" + no + ";pay' ORDER BY l.no_ligvte");
            Assert.Equal(2, ventes.Count);
            // In the first sale, the card amount of 50 is balanced by an "ep" movement of -50 on
            // the same line.
            Assert.Equal("cb 50.0000, ep -50.0000", ventes[0][1]);
            // The customer's cards are deleted by the data script, so exactly one card of the
            // site's card type here means the payments created it.
            Assert.Equal(1L, Valeur("SELECT COUNT(*) FROM carte WHERE no_membre = 9400102 AND no_typecarte = 9400005"));
            List<string> sujets = Courriels().Select(c => c.Item1).ToList();
            Assert.Contains("Confirmation de commande", sujets);
            Assert.Contains("Modification de commande", sujets);
            Assert.Contains("Paiement partiel (attente du solde)", sujets);
            Assert.Contains("Paiement complet (préparation)", sujets);
            // Mail about the assigned order goes to the assigned store profile's address, and its
            // subject starts with the formatted order code.
            Assert.Contains(Courriels(), c => c.Item1.StartsWith("La commande client n°" + cde.CodeCdeFormated) && c.Item2.Contains("graslin@ralrifen.exemple"));
        }

        /// <summary>
        /// Covers cancelling a confirmed order, then a store reservation that is confirmed and
        /// validated.
        /// </summary>
        [Fact]
        public void AnnulationEtReservationValidee()
        {
            CommandeClient cde = Nouvelle(1);
            cde.Confirme(_Ctx);
            cde.Sauvegarde(_Ctx);
            cde = Charger(cde.NoCde);
            cde.Annulation(_Ctx);
            cde.Sauvegarde(_Ctx);
            Assert.Equal(CdeClientState.ANNULEE, Charger(cde.NoCde).Etat);
            // Cancelling keeps the detail rows and records the cancelled quantity instead; here
            // that is the single ordered dress.
            Assert.Equal(1, Convert.ToInt32(Valeur("SELECT SUM(d.qte_annul) FROM si_detcdecli d JOIN si_ligcdecli l USING (no_si_ligcdecli) WHERE l.no_si_entcdecli = " + cde.NoCde)));
            Assert.Contains("Annulation de la commande", Courriels().Select(c => c.Item1));
            // Confirmation and cancellation alone must not produce a change mail.
            Assert.DoesNotContain("Modification de commande", Courriels().Select(c => c.Item1));

            // A reservation for the Graslin store with confirmation requested;
            // `ConvertToReservation` runs before the first save, inside `Nouvelle`.
            CommandeClient resa = Nouvelle(1, "9400100", "9400003", true);
            Assert.Equal(TypeCdeClient.Etabli, resa.CdeClient);
            Assert.Equal("9400003", resa.No_Magasin);
            // The order is converted with 2 as its third argument, and the assertion expects a
            // cancel date later than two days from now.
            Assert.True(resa.Date_Annulation > DateTime.Now.AddDays(2));
            Assert.Equal(sydaZo.GestionCdes.Enums.FlagsCdeCli.ConfirmationDemandee, resa.Flags);
            resa.Confirme(_Ctx);
            // Validating clears the confirmation-requested flag back to the normal flag while the
            // order stays confirmed.
            resa.ValideReservation(_Ctx);
            resa.Sauvegarde(_Ctx);
            resa = Charger(resa.NoCde);
            Assert.Equal(CdeClientState.CONFIRMEE, resa.Etat);
            Assert.Equal(sydaZo.GestionCdes.Enums.FlagsCdeCli.Normale, resa.Flags);
            Assert.Contains("Confirmation de réservation", Courriels().Select(c => c.Item1));
            Assert.Contains("Validation de réservation", Courriels().Select(c => c.Item1));
        }

        /// <summary>
        /// Two reservations are made; only the one whose cancel date is moved into the past must be
        /// cancelled by the server routines.
        /// </summary>
        [Fact]
        public void LeServeurAnnuleLesReservationsCaduques()
        {
            CommandeClient perimee = Nouvelle(1, "9400100", "9400003"), ouverte = Nouvelle(1, "9400100", "9400003");
            Assert.Equal(TypeCdeClient.Etabli, perimee.CdeClient);
            // Puts the cancel date one day in the past directly in the table, with no mail or
            // state change.
            Sql("UPDATE si_entcdecli SET date_annulation = now() - interval '1 day' WHERE no_si_entcdecli = " + perimee.NoCde);
            // Registers the order routines on the server; without this the run below has nothing
            // to cancel reservations.
            Hote.JoindreRoutinesCommandes(_Daemon, new ProgressTraitment());
            // The event is created already signalled and the wait is zero; the assertions right
            // after rely on the routines having run within this call.
            _Daemon.Executer(new ManualResetEvent(true), TimeSpan.Zero);
            Assert.Equal(CdeClientState.ANNULEE, Charger(perimee.NoCde).Etat);
            Assert.Equal(CdeClientState.SAISIE, Charger(ouverte.NoCde).Etat);
            Assert.Contains("Annulation de réservation", Courriels().Select(c => c.Item1));
        }

        /// <summary>
        /// Three M dresses are paid in one go, then shipped as one parcel of 1 and a second parcel
        /// of the remaining 2.
        /// </summary>
        [Fact]
        public void ColisPreparesEtExpedies()
        {
            CommandeClient cde = Payee(3);
            string no = cde.NoCde;
            // Un colis préparé puis annulé ne laisse rien.
            Colis annule = cde.CreationColisAvecQteRestante(true);
            Assert.Equal(3, annule.ColisQte);
            cde.CancelColis(new List<Colis> { annule });
            // After the parcel is cancelled, all 3 are still to ship.
            Assert.Equal(3, cde.QteRestante);
            // Un colis d'un article, expédié.
            cde.SetProfilDeTravail(cde.ProfilAffecte);
            Colis premier = new Colis(cde) { Transporteur = cde.Transporteur, ProfilExpediteur = cde.ProfilAffecte, AdresseExpedition = cde.AdresseLivraison };
            // Puts one M of the dress in the parcel; the other 2 remain to ship.
            premier.ChangeQty(Critmod, M, 1);
            cde.AddColis(premier);
            // Confirming the shipment marks the parcel as sent and debited, which the reload below
            // checks.
            cde.ConfirmationEnvoiColis(_Ctx.ProgressTraitment, _Ctx.UserParams, _Ctx.Pool, premier);
            cde.Sauvegarde(_Ctx);
            cde = Charger(no);
            Assert.Equal(CdeClientState.PARTIELLELIVREE, cde.Etat);
            Colis envoye = cde.GetColis().Single();
            Assert.True(envoye.IsSent && envoye.HaveDebit);
            // The shipping mail is sent explicitly for each parcel; confirming a parcel does not
            // send it here.
            envoye.SendMailEnvoi(_Ctx);
            // Le reste, en un colis.
            Colis reste = cde.CreationColisAvecQteRestante(true);
            cde.ConfirmationEnvoiColis(_Ctx.ProgressTraitment, _Ctx.UserParams, _Ctx.Pool, reste);
            cde.Sauvegarde(_Ctx);
            cde = Charger(no);
            Assert.Equal(CdeClientState.LIVREE, cde.Etat);
            Assert.Equal(0, cde.QteRestante);
            Assert.Equal(2, cde.GetColis().Count());
            cde.GetColis().Single(c => c.NoColis != envoye.NoColis).SendMailEnvoi(_Ctx);

            List<object[]> ventes = Lignes("SELECT l.libelle, l.pvtttc, l.tag FROM si_colis c JOIN ligvte l ON (l.no_ligvte = c.no_ligvte) WHERE c.no_si_entcdecli = " + no + " ORDER BY c.no_si_colis");
            Assert.Equal(2, ventes.Count);
            Assert.Equal("Expédition cde. internet n°" + cde.CodeCdeFormated, ventes[0][0]);
            // The first parcel carries all the shipping: 49.90 + 4.90 = 54.80; the second holds
            // only 2 × 49.90 = 99.80.
            Assert.Equal(49.90m + 4.90m, ventes[0][1]);          // le premier colis porte les frais de port
            Assert.Equal(2 * 49.90m, ventes[1][1]);
            Assert.StartsWith("ips:vte#" + no + ";colis#", (string)ventes[0][2]);
            // The shipped quantities add up to the ordered 3 across both parcels.
            Assert.Equal(3L, Valeur("SELECT SUM(qte_liv) FROM si_colisdet d JOIN si_colis c USING (no_si_colis) WHERE c.no_si_entcdecli = " + no));
            List<Tuple<string, string, string>> envois = Courriels().Where(c => c.Item1.StartsWith("Avertissement d'expédition")).ToList();
            // The first parcel's mail is the partial-shipment subject and the second's the full
            // one, in the order they were sent.
            Assert.Equal(new[] { "Avertissement d'expédition partielle", "Avertissement d'expédition" }, envois.Select(c => c.Item1));
            Assert.All(envois, c => Assert.Equal(2, Regex.Matches(c.Item3, "Content-Type: application/pdf", RegexOptions.IgnoreCase).Count));   // facture et bon de livraison
        }

        /// <summary>
        /// A paid and fully shipped one-dress order yields four one-page documents that render to
        /// PDF, and exactly one invoice.
        /// </summary>
        [Fact]
        public void DocumentsDeCommandeEnPDF()
        {
            CommandeClient cde = Payee(1);
            Colis colis = cde.CreationColisAvecQteRestante(true);
            cde.ConfirmationEnvoiColis(_Ctx.ProgressTraitment, _Ctx.UserParams, _Ctx.Pool, colis);
            cde.Sauvegarde(_Ctx);
            cde = Charger(cde.NoCde);
            // Unique temporary folder, removed in the `finally` block even when an assertion
            // fails.
            string dossier = Path.Combine(Path.GetTempPath(), "p4-documents-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            try
            {
                var documents = new Dictionary<string, VReport.Formaters.IPrintableFormater>
                {
                    { "boncde", cde.GetBonCommande(_Ctx) }, { "prepa", cde.GetBonPrepa(_Ctx) },
                    { "factures", cde.GetFactures(_Ctx) }, { "bl", cde.GetColis().Single().GetBonLivraison(_Ctx, null) },
                };
                foreach (var d in documents)
                {
                    string f = Path.Combine(dossier, d.Key + ".pdf");
                    // Each document is expected to fit on one page for a single-line order.
                    Assert.Equal(1, d.Value.PageCount);
                    new VReport.Renderer.PDF(d.Value).Render(_Ctx.ProgressTraitment, _Ctx.UserParams, f, false);
                    // Checks only the PDF header of each written file.
                    Assert.StartsWith("%PDF", File.ReadAllText(f).Substring(0, 4));
                }
                string[] factures = CommandeClient.GetExistingFactureNo(_Ctx, cde.NoCde);
                Assert.Single(factures);
                // The invoice total is the dress plus the 1-item France shipping: 49.90 + 6.90 =
                // 56.80.
                Assert.Equal(49.90m + 6.90m, Valeur("SELECT pvtttc FROM facture WHERE no_facture = " + factures[0]));
                cde.GetFactures(_Ctx);   // les factures existantes ne sont pas refaites
                // Asking again for the invoices must leave one invoice number, not two.
                Assert.Single(CommandeClient.GetExistingFactureNo(_Ctx, cde.NoCde));
            }
            finally
            {
                Directory.Delete(dossier, true);
            }
        }

        [Fact]
        public void ImportationSOAPDesEvenementsDuSite()
        {
            // Une boîte à mot de passe qui n'offre pas TLS (STLS) : la tâche s'arrête avant d'envoyer les identifiants.
            using (Remplacant boite = new Remplacant("python3", "stubs/SourceSOAP/SourceSOAP.py", "{0} 127.0.0.1:{1} q1 secret"))
            {
                ImportSOAPInternetSite tache = new ImportSOAPInternetSite();
                tache.Configurer("<ImportSOAPInternetSiteCronArgs><ServerURL><Host>127.0.0.1</Host><Port>" + boite.Port + "</Port><User>q1</User><Password>secret</Password></ServerURL></ImportSOAPInternetSiteCronArgs>");
                Assert.Contains("a refusé : -ERR", tache.Executer(_Ctx).Message);
            }
            // The mailbox process here is started without user and password arguments, unlike the
            // one above.
            using (Remplacant boite = new Remplacant("python3", "stubs/SourceSOAP/SourceSOAP.py", "{0} 127.0.0.1:{1}"))
            {
                string client = "louis.martin@client94.exemple";
                // One message with five requests: a new member, their address, an order for 2 L
                // dresses, a rating and a visit. Amounts are in hundredths: 750 shipping, 4990 a
                // dress, and a card payment of 10730 = 2 × 49.90 + 7.50, which pays the order in
                // full.
                var msg = new SOAPMsg
                {
                    Requests = new SOAPRequest[]
                    {
                        new SOAPRequestMembre { IdSite = Site, Ident = "M", Nom = "Martin", Prenom = "Louis", Mail = client, OldMail = client, Tel = "0240998877",
                            Cellulaire = "0699887766", MotDePasse = "md5:5f4dcc3b5aa765d61d8327deb882cf99", SQLDateNaissance = "1985-04-12", Newsletter = true },
                        new SOAPRequestAddress { IdSite = Site, EmailMembre = client, Libelle = "Maison", OldLibelle = "Maison", Adresse1 = "8 rue Kervégan",
                            CodePostal = "44000", Ville = "Nantes", NoPays = "1949696", Tel = "0699887766", TypeAdresse = 1 },
                        new SOAPRequestCreateCde { IdSite = Site, EmailClient = client, LibelleAdresseLivraison = "Maison", LibelleAdresseFacturation = "Maison",
                            IdTransporteur = Transporteur, FraisDePortx100 = 750, SQLDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            Details = new[] { new SOAPRequestCdeDetail { NoCritmod = Critmod, NoLibTaille = L, Qty = 2, PVUTTCx100 = 4990, PVUTTCNormalx100 = 5990 } },
                            CCs = new[] { new SOAPRequestUseCC { TypeReg = "cb", Montantx100 = 10730, TypePayment = 0, AuthorizationId = "PAY-" + Guid.NewGuid().ToString("N") } } },
                        new SOAPRequestUserRating { IdSite = Site, IdModele = "9400050", IdMembre = Membre, Libelle = "Très jolie", Texte = "Tissu agréable.", Note = 4 },
                        new SOAPRequestVisit { IdSite = Site, IdCritmod = Critmod, IdSICritmod = "9400061" },
                    }
                };
                // The message is dropped as file "001.xml" in the mailbox folder, where the import
                // task reads it.
                File.WriteAllText(Path.Combine(boite.Dossier, "001.xml"), msg.ToXml());

                // « Importation des commandes Internet » : son module demande l'option iCatalog de la licence, refusée ici.
                PluginEntry entree = _Daemon.Plugins.SearchEntry("Importation des commandes Internet");
                string args = "<ImportSOAPInternetSiteCronArgs><ServerURL><Host>127.0.0.1</Host><Port>" + boite.Port + "</Port></ServerURL></ImportSOAPInternetSiteCronArgs>";
                Assert.Throws<UnauthorizedAccessException>(() => _Daemon.Lancer(entree, args, _Daemon.CreateEnvironment(), DateTime.MinValue));
                // La tâche elle-même relève la boîte, mais le récepteur « soap-internet » refuse aussi : le message reste dans la boîte.
                ImportSOAPInternetSite tache = new ImportSOAPInternetSite();
                tache.Configurer(args);
                // The task runs against the mailbox but reports an error mentioning the licence;
                // the message file is left in place.
                var resultat = tache.Executer(_Ctx);
                Assert.True(resultat.IsError);
                Assert.Contains("licence", resultat.Message);
                Assert.True(File.Exists(Path.Combine(boite.Dossier, "001.xml")));

                // Derrière ce contrôle : le récepteur traite chaque requête du message et rend le texte de retour.
                var env = new PluginSOAP.PluginSOAPEnvironment(_Ctx.ProgressTraitment, _Connexion, File.ReadAllText(Path.Combine(boite.Dossier, "001.xml")),
                    _Ctx.Rights, _Daemon.Licence, _Ctx.RepEnvironment);
                // `NoReturns` is matched as a whole against a single NewCdeCli element, so the
                // other four requests add nothing to the returned text.
                new SOAPInternetSite().RunPlug(PluginManager.DefaultManager.SearchSOAPByEntryName("soap-internet"), env);
                string no = Regex.Match(env.NoReturns, "^<NewCdeCli>([0-9]+)</NewCdeCli>$").Groups[1].Value;
                CommandeClient cde = Charger(no);
                Assert.Equal(client, cde.Client.Email);
                // The expected address is in lower case, so the import stores the street in lower
                // case.
                Assert.Equal("8 rue kervégan", cde.AdresseLivraison.Adresse1);
                Assert.Equal(CdeClientState.PAYEE, cde.Etat);
                Assert.Equal(107.30m, cde.TotalReglement);
                // Checks the member's title, the sex value, the surname and first name in lower
                // case, the birth year, the lowest bit of `flag`, and the family's store, which is
                // the site's web store.
                Assert.Equal(new object[] { "m", 1, "martin", "louis", 1985, 1, "9400002" },
                    Lignes("SELECT m.ident, m.sexe, m.nom, m.prenom, m.aa1, m.flag & 1, f.no_magasin::text FROM membre m JOIN familleclient f USING (no_familleclient) WHERE m.mail = '" + client + "'").Single());
                Assert.Equal(1L, Valeur("SELECT COUNT(*) FROM si_userrating WHERE no_modele = 9400050 AND rate = 4 AND published = 1"));
                // The visit count starts at zero because the data script inserts the site's
                // variant again for every test.
                Assert.Equal(1, Valeur("SELECT nb_visits FROM si_critmod WHERE no_si_critmod = 9400061"));

                // A second message confirms the imported order and then asks for its sale; order
                // of the two requests is the order they are handled in.
                env = new PluginSOAP.PluginSOAPEnvironment(_Ctx.ProgressTraitment, _Connexion,
                    new SOAPMsg { Requests = new SOAPRequest[] { new SOAPRequestConfirmCde { IdCde = no }, new SOAPRequestDoVte { IdCde = no } } }.ToXml(),
                    _Ctx.Rights, _Daemon.Licence, _Ctx.RepEnvironment);
                // The plug-in entry may be null here; the environment alone carries what the run
                // needs.
                new SOAPInternetSite().RunPlug(null, env);
                cde = Charger(no);
                // Confirming and making the sale ships the whole order as one debited parcel.
                Assert.Equal(CdeClientState.LIVREE, cde.Etat);
                Assert.True(cde.GetColis().Single().HaveDebit);

                // A cut-off message with no licence; the run is expected to throw a plain
                // `Exception`.
                var vide = new PluginSOAP.PluginSOAPEnvironment(_Ctx.ProgressTraitment, _Connexion, "<SOAPMsg><Requests><SOAPRequest", _Ctx.Rights, null, _Ctx.RepEnvironment);
                Assert.Throws<Exception>(() => new SOAPInternetSite().RunPlug(null, vide));
            }
        }

        [Fact]
        public void EtiquetteColissimoEtCN23()
        {
            // The label service process is started with a contract id and password that match the
            // ones the data script stores for profile 9400001.
            using (Remplacant colissimo = new Remplacant("python3", "stubs/Colissimo/Colissimo.py", "{0} 127.0.0.1:{1} 123456:secret"))
            {
                // The service address is read from this variable, set to the process's own URL
                // with the REST path appended.
                Environment.SetEnvironmentVariable("RALRIFEN_COLISSIMO", colissimo.Adresse + "/sls-ws/SlsServiceWSRest");
                // The order ships to the Swiss address, which puts the parcel outside the EU so a
                // CN23 customs form is produced.
                CommandeClient cde = Payee(1, "9400106");
                cde.CreationColisAvecQteRestante(true);
                cde.Sauvegarde(_Ctx);
                Colis colis = Charger(cde.NoCde).GetColis().Single();
                // Le spécifique « colissimo » de la licence manque : pas d'étiquette par le colis.
                Assert.False(colis.SupportGenerationEtiquetteTransport(_Ctx));
                Assert.Null(colis.ObtenirFichierEtiquetteTransport(_Ctx));
                IPSColissimoService service = new IPSColissimoService(_Ctx.UserParams);
                // The service's own test call succeeds against the running process, even though
                // the parcel refused to make a label.
                Assert.True(service.Test(_Ctx, new ParametresColissimoTransporteur { TypeProduit = Produits.DOS }));

                // Derrière ce contrôle, ce que fait la génération : étiquette, CN23 (hors UE), numéro du colis enregistré.
                ReponseEtiquette reponse = service.CreerEtiquette(_Ctx, cde.Client, colis);
                // A parcel number is "6C" followed by 11 digits.
                Assert.Matches("^6C[0-9]{11}$", reponse.NoColis);
                // The files are written to the temporary folder under the name that
                // `ObtenirEtiquettes` looks for, as the CN23 name assertion below shows.
                string nom = Path.Combine(Path.GetTempPath(), "etq-pdf-polaris-colis-" + colis.NoColis);
                File.WriteAllBytes(nom + ".pdf", reponse.PDF);
                File.WriteAllBytes(nom + "-cn23.pdf", reponse.CN23);
                // The parcel number must be stored on the parcel and saved before the labels can
                // be found and before the reload shows it.
                colis.IdColis = reponse.NoColis;
                colis.Sauvegarde(_Ctx);
                List<FichierEtiquette> fichiers = new List<FichierEtiquette>();
                colis.ObtenirEtiquettes(_Ctx, fichiers);
                Assert.Equal(nom + "-cn23.pdf", fichiers.Single().NomCN23);
                Assert.Equal(reponse.NoColis, Charger(cde.NoCde).GetColis().Single().IdColis);
                // The service process keeps each request as a JSON file named after the parcel
                // number; the checks read the customs code and country from it.
                string requete = File.ReadAllText(Path.Combine(colissimo.Dossier, reponse.NoColis + ".json"));
                // The customs code is the one stored on the dress's model.
                Assert.Contains("\"hsCode\": \"620442\"", requete);
                Assert.Contains("\"countryCode\": \"CH\"", requete);
                Assert.Contains("\"weight\": 0.5", requete);   // 400 g d'article + 100 g d'emballage
                colis.DestructionEtiquetteTransport(_Ctx);
                // Destroying the label leaves the parcel without one.
                Assert.False(colis.PossedeUneEtiquetteTransport());

                // The wrong password goes into the database, then a new environment is created so
                // its user parameters read it.
                Sql("UPDATE params_magasin_profil SET params_value = 'faux' WHERE no_profil = 9400001 AND params_key = 'paramscolissimocontractpassword'");
                RepEnvironment autre = _Daemon.CreateEnvironment("9400001", "9400002", _Daemon.Rights);
                // The service error is wrapped, so the message is checked on the inner exception.
                Exception refus = Assert.ThrowsAny<Exception>(() => new IPSColissimoService(autre.UserParams).CreerEtiquette(_Ctx, cde.Client, colis));
                Assert.Contains("Identifiant ou mot de passe incorrect", refus.InnerException.Message);
                // The data script inserts this parameter with ON CONFLICT DO NOTHING and does not
                // reset it, so the correct password is written back here.
                Sql("UPDATE params_magasin_profil SET params_value = 'secret' WHERE no_profil = 9400001 AND params_key = 'paramscolissimocontractpassword'");
            }
        }

        [Fact]
        public void ControleFIAnetDesCommandes()
        {
            // The control service process is started with the site id, login and password from the
            // site's params in `Donnees`.
            using (Remplacant fianet = new Remplacant("python3", "stubs/FIAnet/FIAnet.py", "{0} 127.0.0.1:{1} 1:ralrifen:fianet"))
            {
                // Control requests go to this address instead of the default one.
                Environment.SetEnvironmentVariable("RALRIFEN_FIANET", fianet.Adresse);
                CommandeClient cde = Payee(1);
                // A paid order starts in the Demande control state.
                Assert.Equal(FIAnet_SAC.CtrlState.Demande, cde.FIANetSACEval);
                // The site list is built once here and reused by the next calls; it is built again
                // only after the site params change.
                ConfigSiteInternet[] sites = ConfigSiteInternet.CreateFromNos(_Ctx.ProgressTraitment, _Ctx.Pool, Site);
                // La soumission demande l'option « services » de la licence : refusée, la commande reste à soumettre.
                Assert.False(FIAnet_SAC.Process(_Ctx.ProgressTraitment, _Ctx.RepEnvironment, sites));
                Assert.Equal(FIAnet_SAC.CtrlState.Demande, Charger(cde.NoCde).FIANetSACEval);
                // Soumise par ailleurs (le site), elle est interrogée : en cours, puis évaluée.
                string xml = "<stack><control><utilisateur><email>camille.durand@client.exemple</email></utilisateur><adresse type=\"facturation\"><pays>FRANCE</pays></adresse>"
                    + "<infocommande><refid>" + cde.CodeCdeFormated + "</refid><montant>" + cde.TotalGeneralTTC.ToString("F2", CultureInfo.InvariantCulture) + "</montant></infocommande></control></stack>";
                // Submits the request directly to the pre-production path of the service; the
                // answer says the control is in progress.
                using (WebClient wc = new WebClient())
                    Assert.Contains("encours", wc.DownloadString(fianet.Adresse + "/pprod/engine/stacking.cgi?siteid=1&controlcallback=" + Uri.EscapeDataString(xml)));
                // Puts the order's control column to 2 directly; after this, `Process` reads the
                // state back as Encours.
                Sql("UPDATE si_entcdecli SET fianet_sac = 2 WHERE no_si_entcdecli = " + cde.NoCde);
                // The first call leaves the order in Encours; the second call finds an evaluation
                // and stores Excellent with its text.
                FIAnet_SAC.Process(_Ctx.ProgressTraitment, _Ctx.RepEnvironment, sites);
                Assert.Equal(FIAnet_SAC.CtrlState.Encours, Charger(cde.NoCde).FIANetSACEval);
                FIAnet_SAC.Process(_Ctx.ProgressTraitment, _Ctx.RepEnvironment, sites);
                cde = Charger(cde.NoCde);
                Assert.Equal(FIAnet_SAC.CtrlState.Excellent, cde.FIANetSACEval);
                Assert.Equal("montant faible, client identifié", cde.FIANetSACInfo);
                // En production, le contrôle passe par /fscreener/engine/.
                Sql("UPDATE si_entcdecli SET fianet_sac = 2 WHERE no_si_entcdecli = " + cde.NoCde + "; UPDATE si_site SET params = replace(params, '<FIAnet_Production>false', '<FIAnet_Production>true') WHERE no_si_site = " + Site);
                FIAnet_SAC.Process(_Ctx.ProgressTraitment, _Ctx.RepEnvironment, ConfigSiteInternet.CreateFromNos(_Ctx.ProgressTraitment, _Ctx.Pool, Site));
                Assert.Equal(FIAnet_SAC.CtrlState.Excellent, Charger(cde.NoCde).FIANetSACEval);
            }
        }

        [Fact]
        public void GrillesEtFraisDePort()
        {
            // A grid for the carrier and Switzerland. Value tiers: from 0 the cost is 25, from 150
            // it is 15, from 300 it is free.
            FraisDePort grille = FraisDePort.CreateNew(Transporteur, "9400200");
            grille.MethodeGestionPanier = TypePalier.Valeur;
            grille.ConfigurationPalier(0, 25m);
            grille.ConfigurationPalier(150, 15m);
            grille.ConfigurationPalier(300, 0m);
            // The grid is saved through the replicator and then loaded again, so the tier list
            // checked is the stored one.
            _Ctx.SendToReplicateur(grille.GetInstructionSave());
            grille = FraisDePort.LoadFromBase(_Ctx.ProgressTraitment, _Ctx.Pool, Transporteur, "9400200");
            Assert.Equal(new[] { 0, 150, 300 }, grille.Select(p => p.MontantPalier));
            // Drops the free tier, moves the 150 tier down to 100, and lowers the cost from 0 to
            // 20.
            grille.DropPalier(300);
            grille.ChangePalier(150, 100);
            grille.ConfigurationPalier(0, 20m);
            _Ctx.SendToReplicateur(grille.GetInstructionSave());
            grille = FraisDePort.LoadFromBase(_Ctx.ProgressTraitment, _Ctx.Pool, Transporteur, "9400200");
            // Stored costs come back with four decimals, as the invariant-culture strings
            // "20.0000" and "15.0000" show.
            Assert.Equal(new[] { "0:20.0000", "100:15.0000" }, grille.Select(p => p.MontantPalier + ":" + p.Valeur.ToString(CultureInfo.InvariantCulture)));
            // Loading by carrier alone returns both grids: France from the data script and
            // Switzerland from this test.
            Assert.Equal(2, FraisDePort.LoadFromBase(_Ctx.ProgressTraitment, _Ctx.Pool, Transporteur).Length);

            // Les frais d'une commande : par valeur (Suisse), par quantité (France), par encombrement.
            CommandeClient suisse = Nouvelle(1, "9400106"), suisse3 = Nouvelle(3, "9400106");
            Assert.Equal(20m, suisse.CalculFraisDePort(_Ctx.ProgressTraitment, _Ctx.Pool));
            Assert.Equal(15m, suisse3.CalculFraisDePort(_Ctx.ProgressTraitment, _Ctx.Pool));
            // The France grid counts items: 2 dresses give 6.90 and 3 give 4.90.
            Assert.Equal(6.90m, Nouvelle(2).TotalFraisDePortTTC);
            Assert.Equal(4.90m, Nouvelle(3).TotalFraisDePortTTC);
            Sql("UPDATE si_grille_fports SET typepalier = 2 WHERE no_si_grille_fports = 9400410");   // encombrement 2 par robe
            // With the grid switched to encombrement, 2 dresses of encombrement 2 count as 4,
            // which reaches the 3 tier and gives 4.90.
            Assert.Equal(4.90m, Nouvelle(2).CalculFraisDePort(_Ctx.ProgressTraitment, _Ctx.Pool));
        }

        [Fact]
        public void ParametresDuSiteEtModelesDeCourriels()
        {
            // Covers the site's mail templates, payment settings and params, saved in one update
            // and read back.
            ConfigSiteInternet site = ConfigSiteInternet.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, Site);
            ParametrageMails mails = site.ParametreMails;
            // For every mail type, the default template's subject is the type's enum description,
            // and its texts hold the site-name and order-number placeholders.
            foreach (TypeMailSiteInternet t in Enum.GetValues(typeof(TypeMailSiteInternet)))
            {
                ParametrageMails.MailTemplate m = mails.GetTemplate(t);
                Assert.Equal(TemplateObjet.EnumDescription.ReturnDescription(t), m.Sujet);
                Assert.Contains("%SITE_NAME%", m.Template);
                Assert.Contains("%CDE_NO%", m.TemplateSMS);
            }
            // The template is cloned so that `SetTemplate` receives the old value and a separate
            // new value.
            ParametrageMails.MailTemplate avant = mails.GetTemplate(TypeMailSiteInternet.ConfirmationCde), apres = avant.Clone();
            apres.Sujet = "Merci pour la commande %CDE_NO%";
            apres.BCC = "copie@ralrifen.exemple";
            mails.SetTemplate(TypeMailSiteInternet.ConfirmationCde, avant, apres);
            IPSPaymentConfig paiements = new IPSPaymentConfig();
            paiements.CHQ.Use = true;
            paiements.CHQ.Ordre = "Ralrifen Mode";
            paiements.SIPS.Use = true;
            paiements.SIPS.Publisher = SIPSSuppliers.Sherlocks;
            site.IPSConfig.GoogleAnalytics = "UA-0000000-1";
            // The three XML columns are written in one update of the site row, keyed by the site
            // number.
            _Ctx.SendToReplicateur(new RepGestionBase.Replication.InstructionUpdate("si_site", new[] {
                new RepGestionBase.Replication.Field("mails_template", mails.ToXml()), new RepGestionBase.Replication.Field("payment_config", paiements.ToXml()),
                new RepGestionBase.Replication.Field("params", site.IPSConfig.ToXml()) }, Site));

            site = ConfigSiteInternet.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, Site);
            Assert.Equal("Merci pour la commande %CDE_NO%", site.ParametreMails.GetTemplate(TypeMailSiteInternet.ConfirmationCde).Sujet);
            Assert.Equal("UA-0000000-1", site.IPSConfig.GoogleAnalytics);
            // The FIAnet id from the data script survives because the params written back were
            // loaded from the same row.
            Assert.Equal("1", site.IPSConfig.FIAnet_Id);
            IPSPaymentConfig relu = SerializableXml<IPSPaymentConfig>.LoadFromXMLWithError((string)Valeur("SELECT payment_config FROM si_site WHERE no_si_site = " + Site));
            // PayPal was never turned on, so it reads back as not in use.
            Assert.True(relu.CHQ.Use && relu.SIPS.Use && !relu.PAYPAL.Use);
            Assert.Equal(SIPSSuppliers.Sherlocks, relu.SIPS.Publisher);
            // The site row's type places it in the IPS list and not in the PrestaShop list.
            Assert.Contains(ConfigSiteInternet.All(_Ctx.ProgressTraitment, _Ctx.Pool, ConfigSiteInternet.SiteTypes.IPS), s => s.NoSite == Site);
            Assert.DoesNotContain(ConfigSiteInternet.All(_Ctx.ProgressTraitment, _Ctx.Pool, ConfigSiteInternet.SiteTypes.PrestaShop), s => s.NoSite == Site);

            // Le modèle changé sert : sujet complété, copie cachée à l'adresse du modèle.
            CommandeClient cde = Nouvelle(1);
            cde.Confirme(_Ctx);
            cde.Sauvegarde(_Ctx);
            // The confirmation subject has `%CDE_NO%` replaced by the formatted order code and is
            // sent to the customer.
            Assert.Contains(Courriels(), c => c.Item1 == "Merci pour la commande " + Charger(cde.NoCde).CodeCdeFormated && c.Item2.Contains("camille.durand@client.exemple"));
            // The blind-copy address set on the template shows up in the To value of at least one
            // captured mail.
            Assert.Contains(Courriels(), c => c.Item2.Contains("copie@ralrifen.exemple"));
        }

        // ------------------------------------------------------------------------------------------------------------------- règles

        [Fact]
        public void UneCommandeLivreeNeSAnnulePasEtLesEtatsNeReculentPas()
        {
            // A fully shipped order refuses to be cancelled, stays delivered when confirmed again,
            // and has nothing left to put in a parcel.
            CommandeClient cde = Payee(1);
            Colis colis = cde.CreationColisAvecQteRestante(true);
            cde.ConfirmationEnvoiColis(_Ctx.ProgressTraitment, _Ctx.UserParams, _Ctx.Pool, colis);
            cde.Sauvegarde(_Ctx);
            cde = Charger(cde.NoCde);
            Assert.Equal(CdeClientState.LIVREE, cde.Etat);
            // Cancelling a delivered order throws a plain `Exception`.
            Assert.Throws<Exception>(() => cde.Annulation(_Ctx));
            cde.Confirme(_Ctx);
            Assert.Equal(CdeClientState.LIVREE, cde.Etat);
            // The parcel already holds all ordered dresses, so adding one more M is refused with
            // `ArgumentException`.
            Assert.Throws<ArgumentException>(() => cde.GetColis().Single().ChangeQty(Critmod, M, 1));   // plus rien à livrer
        }

        [Fact]
        public void UnAvoirPaieUnePartieDeLaCommande()
        {
            // Two dresses with 1-item shipping make 2 × 49.90 + 6.90 = 106.70; credit note 9400121
            // pays 20, and the card pays the remaining 86.70.
            CommandeClient cde = Nouvelle(2);
            cde.AddReglementBon(_Ctx, 9400121);
            cde.AddReglement(_Ctx, CB, cde.ResteAPayer, "AUTH-BON");
            cde.Sauvegarde(_Ctx);
            cde = Charger(cde.NoCde);
            Assert.Equal(CdeClientState.PAYEE, cde.Etat);
            // The credit-note payment stores its amount and the credit note's number on the order.
            Assert.Equal(new object[] { 20m, "9400121" }, Lignes("SELECT rg, no_bon::text FROM si_modreg WHERE no_bon IS NOT NULL AND no_si_entcdecli = " + cde.NoCde).Single());
            // The payment sale holds the credit note and the card, with "ep" balancing their sum:
            // 20 + 86.70 = 106.70.
            Assert.Equal("av 20.0000, cb 86.7000, ep -106.7000",
                Valeur("SELECT string_agg(r.type_reg || ' ' || m.rg, ', ' ORDER BY r.type_reg) FROM modreg m JOIN reglement r USING (no_reglement) JOIN ligvte l USING (no_ligvte) WHERE l.tag = 'ips:vte#" + cde.NoCde + ";pay'"));
            // The return count starts at zero because the data script inserts the credit note
            // again for every test.
            Assert.Equal(1, Valeur("SELECT n_retour FROM bon WHERE no_bon = 9400121"));   // le bon est repris
            // The same credit note on another order is refused with an `LException`.
            Assert.Throws<global::LoadResources.LException>(() => Nouvelle(1).AddReglementBon(_Ctx, 9400121));   // et ne resert pas
        }

        [Fact]
        public void LeNumeroDeCommandeSuitLeTypeEtLAnnee()
        {
            // Two orders saved one after the other.
            string a = Nouvelle(1).CodeCdeFormated, b = Nouvelle(1).CodeCdeFormated;
            string annee = DateTime.Now.ToString("yy");
            Assert.StartsWith("0" + annee, a);
            // The last six digits of the code are a sequence that goes up by one from one order to
            // the next.
            Assert.Equal(long.Parse(a.Substring(7)) + 1, long.Parse(b.Substring(7)));
            // 16393 is (1 << 14) | 9. With code "0" the expected result is the low 14 bits, 9,
            // then a dash, then the upper part, 1, padded to six digits.
            Assert.Equal("9-000001", CommandeClient.FormatNoCde(((1L << 14) | 9).ToString(), "0", 0, DateTime.Now, TypeCdeClient.Standard));
            // When a code other than "0" is given, the expected result is that code unchanged.
            Assert.Equal("4711", CommandeClient.FormatNoCde("16393", "4711", 0, DateTime.Now, TypeCdeClient.Standard));
        }
    }
}
