using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using global::Ventes;
using global::Ventes.GestionVente;
using LienSGBDM;
using Listes;
using logger;
using ralrifen_Ventes;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using VegaControl;
using Xunit;
using static Ralrifen.Tests.Ventes.Interface;

namespace Ralrifen.Tests.Ventes
{
    /// <summary>
    /// Le jeu de données de la caisse : la boutique de Lyon (magasin 7900002, caisses 3 et 4), ses vendeurs, ses articles
    /// (jean, chemise, album, foulard, carte cadeau), des sous-familles, deux clients (Durand : deux cartes de remise, un avoir de 20 € ;
    /// Martin : une carte à points, une carte prépayée rechargeable), des cartes prépayées (à vendre, vendue avec mot de passe,
    /// verrouillée), les profils (caissière sans droit d'annulation, responsable avec tous les droits et un mot de passe de
    /// superviseur, une caissière de la caisse 4). Numéros 7900000 à 7999999. Remis en état (ventes du magasin effacées, cartes et bons
    /// remis) avant chaque test.
    /// </summary>
    public static class JeuCaisse
    {
        public const long Magasin = 7900002, Caissiere = 7900001, Responsable = 7900009, CaissiereJour = 7900011;
        public const long Julie = 7900003, Luc = 7900005, Durand = 7900102, Martin = 7900112;
        public const long CarteDurand10 = 7900105, CarteDurand15 = 7900106, CarteMartin = 7900115;
        public const string Jean = "7900000000013", Chemise = "7900000000020", Album = "7900000000037", Foulard = "7900000000044",
            CarteCadeauArticle = "7900000000129", AvoirDurand = "7900000000075", CodeCarteMartin = "7900000000136",
            CarteAVendre = "7900000000082", CarteMotDePasse = "7900000000099", CarteMartinPrepayee = "7900000000105", CarteVerrouillee = "7900000000112";
        /// <summary>Nom des clients créés par les tests (effacés à la remise en état).</summary>
        public const string NomCree = "TCAISSE";

        /// <summary>
        /// Deletes run from children to parents. grandticket, duplicataticket, detvte and modreg go
        /// before ligvte, and ligvte before entvte. facture goes before ligvtefacture because its
        /// subquery finds the invoices through ligvtefacture. The si_ rows go from si_modreg up to
        /// si_entcde_adr_liv. Bon 7900121 and cpcarte 7900131 to 7900134 are kept, because
        /// Referentiel resets them with ON CONFLICT DO UPDATE.
        /// </summary>
        const string Nettoyage = @"
DELETE FROM grandticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002);
DELETE FROM grandtotal WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 7900002);
DELETE FROM duplicataticket WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002);
DELETE FROM facture WHERE no_facture IN (SELECT f.no_facture FROM ligvtefacture f JOIN ligvte l USING (no_ligvte) JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002);
DELETE FROM ligvtefacture WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002);
DELETE FROM detvte WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002);
DELETE FROM modreg WHERE no_ligvte IN (SELECT l.no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002);
DELETE FROM bon WHERE no_magasin = 7900002 AND no_bon <> 7900121;
DELETE FROM cpcarte WHERE no_magasin = 7900002 AND no_cpcarte NOT BETWEEN 7900131 AND 7900134;
DELETE FROM remisaveugle WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 7900002);
DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 7900002);
DELETE FROM entvte WHERE no_magasin = 7900002;
DELETE FROM carte WHERE no_membre IN (SELECT no_membre FROM membre WHERE nom = 'TCAISSE');
DELETE FROM membre WHERE nom = 'TCAISSE';
DELETE FROM si_modreg WHERE no_si_modreg BETWEEN 7900200 AND 7900299;
DELETE FROM si_detcdecli WHERE no_si_detcdecli BETWEEN 7900200 AND 7900299;
DELETE FROM si_ligcdecli WHERE no_si_ligcdecli BETWEEN 7900200 AND 7900299;
DELETE FROM si_entcdecli WHERE no_si_entcdecli BETWEEN 7900200 AND 7900299;
DELETE FROM si_entcde_adr_liv WHERE no_si_entcde_adr_liv BETWEEN 7900200 AND 7900299;
";

        /// <summary>
        /// ON CONFLICT DO NOTHING is used for rows the tests never change. DO UPDATE resets the
        /// columns the tests do change: stock, price, points, the returned voucher, prepaid card
        /// value and state, mail, and quarantaine. The supervisor password is stored as
        /// "sha256:k9:" followed by the hex SHA-256 of "k9" || "1234", which is the pair
        /// Superviseur("chef79", "1234") types. The order totals 59 + 2 × 19 = 97. Of its 30 and 10
        /// prepaid, only the 30 row has prisencompte 0.
        /// </summary>
        const string Referentiel = @"
INSERT INTO monnaies (no_monnaies, libelle, symbole) VALUES (7900010, 'euro', '€') ON CONFLICT DO NOTHING;
INSERT INTO pays (no_pays, pays) VALUES (1949696, 'france') ON CONFLICT DO NOTHING;
INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, no_pays, siret) VALUES (7900015, 'Boutiques Rhône SAS', '3 rue de la République', '69002', 'Lyon', 1949696, '12345678900011') ON CONFLICT DO NOTHING;
INSERT INTO magasin (no_magasin, code_magasin, nom, adresse1, code_postal, ville, no_pays, no_monnaies, t_symbole, no_societe) VALUES
    (7900002, 79, 'Boutique Lyon', '3 rue de la République', '69002', 'Lyon', 1949696, 7900010, '€', 7900015)
    ON CONFLICT (no_magasin) DO UPDATE SET no_societe = 7900015, quarantaine = 0;
INSERT INTO params_magasin (no_magasin, params_key, params_value) VALUES (7900002, 'taxeventedefaut', '7900020')
    ON CONFLICT (no_magasin, params_key) DO UPDATE SET params_value = EXCLUDED.params_value, quarantaine = 0;
INSERT INTO profil (no_profil, nom, no_magasin, caisse) VALUES (7900001, 'Caissière Lyon', 7900002, 3), (7900011, 'Caissière Lyon 4', 7900002, 4)
    ON CONFLICT (no_profil) DO UPDATE SET no_magasin = EXCLUDED.no_magasin, caisse = EXCLUDED.caisse, quarantaine = 0;
INSERT INTO profil (no_profil, nom, no_magasin, caisse, login, motdepasse) VALUES
    (7900009, 'Responsable Lyon', 7900002, 3, 'chef79', 'sha256:k9:' || encode(sha256(('k9' || '1234')::bytea), 'hex'))
    ON CONFLICT (no_profil) DO UPDATE SET no_magasin = 7900002, caisse = 3, login = EXCLUDED.login, motdepasse = EXCLUDED.motdepasse, quarantaine = 0;
INSERT INTO groupe_profils (no_groupe_profils, groupname, rights) VALUES
    (7900040, 'Caisse Lyon', 'Vendre;Vente_DebitEnAttenteMesDebits_Sortie;65'),
    (7900041, 'Responsables Lyon', 'Vendre;Vendre_AccesFinDeJournée;VenteElectronique;VenteElectroniqueSaisie;Vente_DebitEnAttenteMesDebits_Ajout;Vente_DebitEnAttenteMesDebits_Sortie;Vente_DebitEnAttenteTousDebits_Ajout;Vente_DebitEnAttenteTousDebits_Sortie;CSTRights_Gestion_Insert_NF525_Tiroir;CSTRights_Gestion_Update_NF525_Facture;VR_ACT_CAISSYS_CRT_GRAF;65')
    ON CONFLICT (no_groupe_profils) DO UPDATE SET rights = EXCLUDED.rights;
INSERT INTO groupe_profils_composition (no_groupe_profils_composition, no_profil, no_groupe_profils, actif) VALUES
    (7900042, 7900001, 7900040, TRUE), (7900043, 7900009, 7900041, TRUE), (7900044, 7900011, 7900040, TRUE) ON CONFLICT DO NOTHING;
INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, no_magasin) VALUES
    (7900003, 791, 'BERNARD', 'Julie', 7900002), (7900005, 792, 'PETIT', 'Luc', 7900002) ON CONFLICT DO NOTHING;
INSERT INTO groupe_taxe (no_groupe_taxe, libelle, code_tva) VALUES (7900020, 'TVA 20', 1), (7900021, 'TVA 5,5', 2) ON CONFLICT DO NOTHING;
INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre) VALUES (7900022, 7900020, 1949696, 1), (7900023, 7900021, 1949696, 1) ON CONFLICT DO NOTHING;
INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date) VALUES (7900024, 7900022, 0.2, '2000-01-01'), (7900025, 7900023, 0.055, '2000-01-01') ON CONFLICT DO NOTHING;
INSERT INTO rayon (no_rayon, code_rfs, libelle) VALUES (7900030, 'HOM', 'Homme'), (7900033, 'LIV', 'Livres') ON CONFLICT DO NOTHING;
INSERT INTO famille (no_famille, no_rayon, code_rfs, libelle) VALUES (7900031, 7900030, 'BAS', 'Bas'), (7900034, 7900033, 'BDE', 'Bandes dessinées') ON CONFLICT DO NOTHING;
INSERT INTO sous_famille (no_sous_famille, no_famille, code_rfs, libelle, no_groupe_taxe) VALUES
    (7900032, 7900031, 'JEA', 'Jeans', 7900020), (7900038, 7900031, 'CHE', 'Chemises', 7900020), (7900035, 7900034, 'ALB', 'Albums', 7900021),
    (7900039, 7900031, 'ACC', 'Accessoires', 7900020) ON CONFLICT DO NOTHING;
INSERT INTO marque (no_marque, libelle) VALUES (7900045, 'Rhône Denim'), (7900046, 'Éditions Croix-Rousse') ON CONFLICT DO NOTHING;
INSERT INTO grille_taille (no_grille_taille, libelle) VALUES (7900047, 'U') ON CONFLICT DO NOTHING;
INSERT INTO libtaille (no_libtaille, no_grille_taille, libelle, ordre) VALUES (7900048, 7900047, 'U', 1) ON CONFLICT DO NOTHING;
INSERT INTO modele (no_modele, code_modele, libelle, no_grille_taille, no_groupe_taxe, no_sous_famille, no_marque) VALUES
    (7900050, 'J79', 'Jean brut', 7900047, 7900020, 7900032, 7900045), (7900051, 'C79', 'Chemise lin', 7900047, 7900020, 7900038, 7900045),
    (7900052, 'A79', 'Album BD', 7900047, 7900021, 7900035, 7900046), (7900053, 'F79', 'Foulard soie', 7900047, 7900020, 7900039, 7900045),
    (7900054, 'K79', 'Carte cadeau', 7900047, 7900020, 7900039, 7900045) ON CONFLICT DO NOTHING;
INSERT INTO critmod (no_critmod, no_modele) VALUES (7900060, 7900050), (7900061, 7900051), (7900062, 7900052), (7900063, 7900053), (7900064, 7900054) ON CONFLICT DO NOTHING;
INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pva) VALUES
    (7900070, 7900060, 7900048, 7900002, 30, 59), (7900071, 7900061, 7900048, 7900002, 20, 35), (7900072, 7900062, 7900048, 7900002, 50, 12),
    (7900073, 7900063, 7900048, 7900002, 10, 19), (7900074, 7900064, 7900048, 7900002, 0, 25)
    ON CONFLICT (no_article) DO UPDATE SET stock = EXCLUDED.stock, pva = EXCLUDED.pva, quarantaine = 0;
INSERT INTO code (no_code, code, type) VALUES (7900080, '7900000000013', 1), (7900081, '7900000000020', 1), (7900082, '7900000000037', 1),
    (7900083, '7900000000044', 1), (7900084, '7900000000129', 1), (7900120, '7900000000075', 2) ON CONFLICT DO NOTHING;
INSERT INTO critcode (no_critcode, no_code, no_critmod, no_libtaille) VALUES (7900090, 7900080, 7900060, 7900048), (7900091, 7900081, 7900061, 7900048),
    (7900092, 7900082, 7900062, 7900048), (7900093, 7900083, 7900063, 7900048), (7900094, 7900084, 7900064, 7900048) ON CONFLICT DO NOTHING;
INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays) VALUES (7900100, '8 place Bellecour', '69002', 'Lyon', 1949696), (7900110, '5 quai Saint-Vincent', '69001', 'Lyon', 1949696) ON CONFLICT DO NOTHING;
INSERT INTO familleclient (no_familleclient, no_adresses, no_magasin) VALUES (7900101, 7900100, 7900002), (7900111, 7900110, 7900002) ON CONFLICT DO NOTHING;
INSERT INTO membre (no_membre, no_familleclient, chef, nom, prenom, mail, no_magasin) VALUES
    (7900102, 7900101, TRUE, 'DURAND', 'Sophie', 'sophie.durand@exemple.fr', 7900002), (7900112, 7900111, TRUE, 'MARTIN', 'Hugo', '', 7900002)
    ON CONFLICT (no_membre) DO UPDATE SET nom = EXCLUDED.nom, prenom = EXCLUDED.prenom, mail = EXCLUDED.mail, mailticket = FALSE, quarantaine = 0;
INSERT INTO typecarte (no_typecarte, libelle, actioncarte, p100) VALUES (7900103, 'Fidélité 10 %', 2, 10), (7900104, 'Privilège 15 %', 2, 15) ON CONFLICT DO NOTHING;
INSERT INTO typecarte (no_typecarte, libelle, actioncarte, optionfidelite, point_par_euro, min_point, montant_cadeau) VALUES (7900107, 'Fidélité à points', 0, 0, 1, 100, 10) ON CONFLICT DO NOTHING;
INSERT INTO carte (no_carte, code, no_membre, no_typecarte, date_emit, points) VALUES
    (7900105, '7900000000051', 7900102, 7900103, CURRENT_DATE - 300, 0), (7900106, '7900000000068', 7900102, 7900104, CURRENT_DATE - 30, 0),
    (7900115, '7900000000136', 7900112, 7900107, CURRENT_DATE - 10, 150)
    ON CONFLICT (no_carte) DO UPDATE SET points = EXCLUDED.points, n_passage = 0, n_article = 0, vente = 0, total_passage = 0, total_article = 0, total_vente = 0, quarantaine = 0;
INSERT INTO bon (no_bon, no_code, type_bon, montant, date_emis, date_validite, no_membre, no_monnaies, no_magasin) VALUES
    (7900121, 7900120, 0, 20, CURRENT_DATE - 20, CURRENT_DATE + 345, 7900102, 7900010, 7900002)
    ON CONFLICT (no_bon) DO UPDATE SET n_retour = 0, date_retour = NULL, no_ligvteretour = NULL, quarantaine = 0;
INSERT INTO cpparam (no_cpparam, libelle, prefixe, no_critmod, rechargeable, duree_validite, donnerutilisateur) VALUES (7900130, 'Carte cadeau', '790', 7900064, TRUE, 12, TRUE) ON CONFLICT DO NOTHING;
INSERT INTO cpcarte (no_cpcarte, no_cpparam, code, valeur, date_depart, date_validite, vendue, verrou, pw, no_magasin, no_membre) VALUES
    (7900131, 7900130, '7900000000082', 50, NULL, NULL, FALSE, FALSE, '', 7900002, NULL),
    (7900132, 7900130, '7900000000099', 50, CURRENT_DATE - 60, CURRENT_DATE + 300, TRUE, FALSE, '4321', 7900002, NULL),
    (7900133, 7900130, '7900000000105', 10, CURRENT_DATE - 60, CURRENT_DATE + 300, TRUE, FALSE, '', 7900002, 7900112),
    (7900134, 7900130, '7900000000112', 30, CURRENT_DATE - 60, CURRENT_DATE + 300, TRUE, TRUE, '', 7900002, NULL)
    ON CONFLICT (no_cpcarte) DO UPDATE SET valeur = EXCLUDED.valeur, date_depart = EXCLUDED.date_depart, date_validite = EXCLUDED.date_validite,
        vendue = EXCLUDED.vendue, verrou = EXCLUDED.verrou, pw = EXCLUDED.pw, no_membre = EXCLUDED.no_membre, nom = '', message = '', no_ligvte = NULL, quarantaine = 0;
-- La commande client de Martin prise au magasin (un jean, deux foulards dont un déjà livré), 30 € prépayés (10 € de plus déjà pris en compte).
INSERT INTO si_entcde_adr_liv (no_si_entcde_adr_liv, no_adresses) VALUES (7900208, 7900110);
INSERT INTO si_entcdecli (no_si_entcdecli, no_magasin, no_membre, no_adresses, no_si_entcde_adr_liv, date_cde, etat, typecommande, totalttc) VALUES
    (7900201, 7900002, 7900112, 7900110, 7900208, CURRENT_DATE - 5, 20, 2, 97);
INSERT INTO si_ligcdecli (no_si_ligcdecli, no_si_entcdecli, no_critmod, codeligne) VALUES (7900202, 7900201, 7900060, 16384), (7900203, 7900201, 7900063, 16384);
INSERT INTO si_detcdecli (no_si_detcdecli, no_si_ligcdecli, no_article, qte_cde, qte_exp, pvuttc, pvuttc_normal) VALUES
    (7900204, 7900202, 7900070, 1, 0, 59, 59), (7900205, 7900203, 7900073, 2, 1, 19, 19);
INSERT INTO si_modreg (no_si_modreg, no_si_entcdecli, no_reglement, rg, date_reg, prisencompte) VALUES
    (7900206, 7900201, 203 << 14, 30, CURRENT_DATE - 5, 0), (7900207, 7900201, 203 << 14, 10, CURRENT_DATE - 5, 1);
";

        /// <summary>Remet le jeu en état : plus de ventes au magasin, référentiel, clients, cartes et bons comme au départ.</summary>
        public static void Creer(DbFixture db)
        {
            // Nettoyage must run first. Referentiel inserts the si_ order rows without ON
            // CONFLICT, so any row left from an earlier test would make the insert fail on its
            // key.
            db.Sql(Nettoyage);
            db.Sql(Referentiel);
        }
    }

    /// <summary>
    /// Répond aux fenêtres de dialogue (boîtes de message, invite de droits) pendant qu'elles attendent : toutes les 50 ms, la
    /// première réponse prévue qui reconnaît une fenêtre ouverte s'y applique (puis est retirée). Une boîte de message sans réponse
    /// prévue est fermée au bout d'une seconde par son premier bouton (et notée dans Inattendues). Les textes des boîtes de message
    /// vues sont gardés dans Messages.
    /// </summary>
    public sealed class Repondeur : IDisposable
    {
        /// <summary>
        /// This is a Windows Forms timer, so it ticks on the UI thread and only while a message
        /// loop runs: inside Pomper, or inside a modal dialog's own loop. Responses must be queued
        /// before the call that opens the dialog, because that call does not return until the
        /// dialog closes.
        /// </summary>
        readonly Timer _Minuterie = new Timer { Interval = 50 };
        readonly List<Func<Form, bool>> _Reponses = new List<Func<Form, bool>>();
        readonly Dictionary<Form, DateTime> _Vues = new Dictionary<Form, DateTime>();
        public readonly List<string> Messages = new List<string>();
        public readonly List<string> Inattendues = new List<string>();

        public Repondeur()
        {
            _Minuterie.Tick += (s, e) => Examiner();
            _Minuterie.Start();
        }

        /// <summary>
        /// Message boxes are recognised by type name only.
        /// </summary>
        public static bool EstMessage(Form f) { return f.GetType().Name == "MessageBoxForm"; }

        /// <summary>
        /// The message text is read from a private field. If that field is absent, the window title
        /// is used instead.
        /// </summary>
        public static string Texte(Form f)
        {
            FieldInfo champ = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return champ == null ? f.Text : Convert.ToString(champ.GetValue(f));
        }

        static void Cliquer(Form f, params string[] Boutons)
        {
            // The controls are copied first, because a click may close the form and change
            // Controls.
            foreach (Control c in f.Controls.Cast<Control>().ToList())
            {
                Button b = c as Button;
                // Mnemonic markers "&" are removed before comparing labels.
                if (b != null && Boutons.Any(t => b.Text.Replace("&", "") == t))
                {
                    b.PerformClick();
                    return;
                }
            }
            f.Close();
        }

        /// <summary>La prochaine boîte de message (dont le texte contient Contient, si donné) est répondue par ce bouton (« Yes », « No », « OK »).</summary>
        public void Message(string Bouton, string Contient = null)
        {
            _Reponses.Add(f =>
            {
                if (!EstMessage(f) || (Contient != null && !Texte(f).Contains(Contient))) return false;
                // French labels are accepted alongside Yes and No.
                Cliquer(f, Bouton, Bouton == "Yes" ? "Oui" : Bouton == "No" ? "Non" : Bouton);
                return true;
            });
        }

        /// <summary>La prochaine invite de droits reçoit l'identifiant et le mot de passe d'un superviseur (null : elle est annulée).</summary>
        public void Superviseur(string Identifiant, string MotDePasse)
        {
            _Reponses.Add(f =>
            {
                // A null identifier cancels the prompt and does not type anything.
                if (f.GetType().Name != "FenetreVerrou") return false;
                if (Identifiant == null)
                {
                    ((IButtonControl)f.CancelButton).PerformClick();
                    return true;
                }
                ((TextBox)Champ(f, "_Identifiant")).Text = Identifiant;
                ((TextBox)Champ(f, "_MotDePasse")).Text = MotDePasse;
                ((IButtonControl)f.AcceptButton).PerformClick();
                return true;
            });
        }

        /// <summary>Une réponse quelconque : Reponse reçoit chaque fenêtre ouverte et rend vrai quand elle a répondu (faux : plus tard).</summary>
        public void Reponse(Func<Form, bool> Reponse)
        {
            _Reponses.Add(Reponse);
        }

        /// <summary>Une réponse quelconque : Faire est appelée sur la première fenêtre ouverte de ce type.</summary>
        public void Fenetre<T>(Action<T> Faire) where T : Form
        {
            _Reponses.Add(f =>
            {
                T t = f as T;
                // A window of type T is only answered once it is visible.
                if (t == null || !t.Visible) return false;
                Faire(t);
                return true;
            });
        }

        static object Champ(object o, string nom)
        {
            // If the field is missing, GetField gives null and the call throws at this point.
            return o.GetType().GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        bool _Dans;

        /// <summary>
        /// Examiner can run again while it is still running: a response that clicks a button may
        /// open a modal dialog, and that dialog's message loop keeps ticking the timer. This flag
        /// makes the nested tick return at once, so one response is never applied twice and the
        /// response list is never changed while it is being scanned.
        /// </summary>
        void Examiner()
        {
            if (_Dans) return;
            _Dans = true;
            try
            {
                // The open windows are copied because responses open and close windows.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f.IsDisposed) continue;
                    // The first time a box is seen starts its one-second delay, and its text is
                    // kept.
                    if (EstMessage(f) && !_Vues.ContainsKey(f))
                    {
                        _Vues[f] = DateTime.Now;
                        Messages.Add(Texte(f));
                    }
                    // Responses are tried in the order they were added. A response acts inside its
                    // own predicate and returns true only when it has answered. Only the first
                    // matching response is applied and removed, and the tick ends there because
                    // the open windows may have changed.
                    Func<Form, bool> reponse = _Reponses.FirstOrDefault(r => r(f));
                    if (reponse != null)
                    {
                        _Reponses.Remove(reponse);
                        return;
                    }
                    DateTime vue;
                    // A message box that no response has claimed for more than one second is
                    // closed. Its date is then set to DateTime.MaxValue, so Now minus that date is
                    // negative and the box is never counted or clicked a second time.
                    if (EstMessage(f) && _Vues.TryGetValue(f, out vue) && (DateTime.Now - vue).TotalSeconds > 1)
                    {
                        Inattendues.Add(Texte(f));
                        _Vues[f] = DateTime.MaxValue;
                        // Buttons are tried in this order: OK, then No, then Cancel. If none of
                        // them is present, the form is closed.
                        Cliquer(f, "OK", "No", "Cancel");
                        return;
                    }
                }
            }
            finally
            {
                _Dans = false;
            }
        }

        /// <summary>
        /// After Dispose, no more windows are answered.
        /// </summary>
        public void Dispose()
        {
            _Minuterie.Stop();
            _Minuterie.Dispose();
        }
    }

    /// <summary>
    /// La caisse par le code de 011, ouverte comme « ralrifen open Ventes.AutoVenteNF525 --profil N --magasin N --caisse N » :
    /// l'ouverture sur la journée du jour, la vente (codes tapés dans la recherche, détail et règlements modifiés dans leurs listes,
    /// « FT », contrôles, droits, enregistrement signé et chaîné, impressions sur les appareils de remplacement), l'attente et la
    /// reprise, l'annulation de la saisie, le client et sa fidélité, les cartes prépayées. Les touches et les boutons sont joués
    /// par ce qu'ils appellent (ActionKey, les gestionnaires des zones de saisie et des listes, les liens du panneau d'information).
    /// </summary>
    [Collection("db")]
    public class CaisseTests : IDisposable
    {
        /// <summary>
        /// Each test gets a new instance, so the constructor resets the fixture before every test.
        /// The "db" collection runs these tests one at a time on the shared database.
        /// </summary>
        readonly DbFixture _Db;
        readonly Poste _Poste;

        public CaisseTests(DbFixture db)
        {
            _Db = db;
            _Poste = new Poste("t1");
            JeuCaisse.Creer(db);
        }

        public void Dispose()
        {
            _Poste.Dispose();
        }

        // ------------------------------------------------------------------------------------------------ les jobs

        [Fact]
        public void LaCaisseSOuvreSurLaJourneeDuJourApresSaFicheEtRefuseUneJourneeTermineeOuCloturee()
        {
            // This makes sure register 4 has no day, so the opening shows the day form first.
            _Db.Sql("DELETE FROM entvte WHERE no_magasin = 7900002 AND caisse = 4");
            // Un jour nouveau : la fiche de la journée s'ouvre d'abord ; validée, la journée est écrite et la vente s'ouvre dessus.
            Form lanceur = Ouvrir(JeuCaisse.CaissiereJour, 4);
            TemplateRecord.RecordTemplate.RecordWindow fiche = Fenetre<TemplateRecord.RecordTemplate.RecordWindow>();
            Assert.NotNull(fiche);
            ModifVenteNF525 journee = (ModifVenteNF525)((IBrowseRecordFormTemplateContainer)fiche).GetContain();
            Assert.Null(Scalar("SELECT no_entvte FROM entvte WHERE no_magasin = 7900002 AND caisse = 4"));
            Champ<VTextBox>(journee, "vTextObjectif").Text = "300";
            Champ<Button>(fiche, "_Valider").PerformClick();
            StandardVentesNF525 v = Fenetre<StandardVentesNF525>();
            Assert.NotNull(v);
            // Lignes returns the boxed database types, so the expected values must have the same
            // types: decimal 300m, long 7900011L. A double or int would fail Assert.Equal on
            // object arrays.
            Assert.Equal(new object[] { 300m, DateTime.Today, false, 7900011L },
                Lignes("SELECT objectif, date_vte, findejournee, no_profil FROM entvte WHERE no_magasin = 7900002 AND caisse = 4").Single());
            Assert.Contains("caisse 4", v.Text);
            Assert.True(Pomper(() => v.Phase == PhaseDeVente.EnAttente), "L354");
            // The shown number packs the debit number above 14 bits and the register number below:
            // (1 << 14) | 4 = 16388, that is, debit 1 of register 4.
            Assert.Equal((1L << 14) | 4, v.ValeurNDebit);
            // Fermer la vente ferme le programme.
            // (Une fenêtre désactivée par un travail en cours ne se ferme pas : comme l'utilisateur, on attend la fin du travail.)
            Calme(v);
            v.Close();
            // Closing the sale window also closes the launcher.
            Assert.True(Pomper(() => lanceur.IsDisposed || !lanceur.Visible), "Le programme ne se ferme pas avec la vente");

            // La journée terminée est refusée avec son message ; clôturée aussi ; la vente ne s'ouvre pas.
            _Db.Sql("UPDATE entvte SET findejournee = TRUE WHERE no_magasin = 7900002 AND caisse = 4");
            lanceur = Ouvrir(JeuCaisse.CaissiereJour, 4);
            // The refusal message is not answered by a queued response. The Repondeur closes it
            // after a second and keeps its text in Messages.
            Assert.True(Pomper(() => lanceur.IsDisposed || !lanceur.Visible), "L363");
            Assert.Contains("La journée est terminée. il n'est plus possible de la modifier", _Poste.Repondeur.Messages);
            // cloture is set on top of findejournee, and both messages are expected.
            _Db.Sql("UPDATE entvte SET cloture = TRUE WHERE no_magasin = 7900002 AND caisse = 4");
            lanceur = Ouvrir(JeuCaisse.CaissiereJour, 4);
            Assert.True(Pomper(() => lanceur.IsDisposed || !lanceur.Visible), "L367");
            Assert.Contains("La journée est clôturée. il n'est plus possible de la modifier", _Poste.Repondeur.Messages);
            Assert.Contains("Les ventes clôturées ne peuvent être modifiées", _Poste.Repondeur.Messages);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is StandardVentesNF525 && f.Visible && !f.IsDisposed);
            Assert.Null(Scalar("SELECT no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002 AND e.caisse = 4"));
        }

        [Fact]
        public void UneVenteSaisieEstControleeSigneeChaineeEtImprimee()
        {
            StandardVentesNF525 v = Caisse();
            NouveauDebit(v);
            // Des articles par leur code barre, une sous-famille (prix et quantité saisis dans le détail), une remise sur la ligne.
            Taper(v, JeuCaisse.Jean);
            Taper(v, JeuCaisse.Chemise);
            Taper(v, "alb");
            Assert.Equal(3, v.ListDetvte.Items.Count);
            Modifier(v, v.ListDetvte, 2, v.ListDetvte.Qte, "2");
            // The UI uses a decimal comma, so values are typed as "12,50". On a line of 2 × 12,50
            // a 10 discount gives 22,50.
            Modifier(v, v.ListDetvte, 2, v.ListDetvte.PVU, "12,50");
            Modifier(v, v.ListDetvte, 2, v.ListDetvte.RemSolde, "10");
            MetierDebit.DetVte album = Debit(v).GetDetVtes()[2];
            Assert.Equal(new object[] { 2, 12.50m, 22.50m }, new object[] { album.QT_Vte, album.PV, album.PVT });
            // Le multiplicateur et la remise tapés s'appliquent à la ligne choisie ; un prix modifié à la baisse sur un article est refusé.
            v.ListDetvte.Selected = 1;
            Taper(v, "x2");
            Taper(v, "20%");
            MetierDebit.DetVte chemise = Debit(v).GetDetVtes()[1];
            Assert.Equal(new object[] { 2, 56m }, new object[] { chemise.QT_Vte, chemise.PVT });
            // A lowered price on a barcoded article is refused, so the line keeps 59.
            Modifier(v, v.ListDetvte, 0, v.ListDetvte.PVU, "40");
            Assert.Equal(59m, Debit(v).GetDetVtes()[0].PV);
            // Le vendeur du débit change par son code ; celui d'une ligne dans sa case (Alt+V).
            Taper(v, "v792");
            Assert.Equal(JeuCaisse.Luc, Debit(v).GetVendeur().No_Vendeur);
            v.ListDetvte.Selected = 0;
            Touche(v, Keys.V | Keys.Alt);
            Assert.True(v.ListDetvte.CaseEditActivate);
            v.ListDetvte.ControlSaisies[v.ListDetvte.Vendeur.TypeSaisie].Controls.OfType<TextBox>().First().Text = "791";
            v.ListDetvte.ValiderSaisie(false);
            Calme(v);
            Assert.Equal(JeuCaisse.Julie, Debit(v).GetDetVtes()[0].GetVendeur().No_Vendeur);
            // L'avoir de la cliente : repris en règlement ; la cliente a deux cartes : la caisse demande laquelle.
            Taper(v, JeuCaisse.AvoirDurand);
            AmbiguiteCarteNF525 ambiguite = Fenetre<AmbiguiteCarteNF525>();
            Assert.NotNull(ambiguite);
            ListeCarte cartes = Champ<ListeCarte>(ambiguite, "bClassWrite");
            Assert.True(Pomper(() => cartes.Items.Count == 2), "Cartes de Durand");
            cartes.Selected = 1;
            Champ<Button>(ambiguite, "vSelect").PerformClick();
            Calme(v);
            Assert.Equal(JeuCaisse.CarteDurand15, Debit(v).MetierCarteClient.GetCarteClientNoCarte());
            // Total 59 + 56 + 22,50 = 137,50 ; remise de la carte 15 % : 20,63 ; avoir 20.
            Assert.Equal(137.50m, Debit(v).GetTotalDetail());
            Assert.Equal(new[] { "av", "rf" }, Debit(v).GetModRegs().Select(m => m.Type_Reg).ToArray());
            Assert.Equal(20.63m, Debit(v).GetModRegs()[1].Rg);

            // « FT » avant que les règlements soldent le débit : refusé, l'erreur sur la recherche.
            Taper(v, "FT");
            // A refused FT writes nothing, and the error goes to the log.
            Assert.Contains("Les règlements ne soldent pas le débit", _Poste.Journal);
            Assert.Null(Debit(v).GetLigVteNoLigVte());
            // Deux règlements : 50 € en carte, le reste en espèces (100 € donnés : le rendu).
            Taper(v, "cb50");
            Taper(v, "es");
            // Remaining in cash: 137,50 − 20 (voucher) − 20,63 (card discount) − 50 (card payment)
            // = 46,87. Setting 100 handed over gives a change of 46,87 − 100 = −53,13.
            Assert.Equal(46.87m, Debit(v).GetModRegs()[3].Rg);
            Modifier(v, v.ListReglement, 3, v.ListReglement.Montant, "100");
            Assert.Equal(-53.13m, Debit(v).GetRenduMonnaies());

            // The chain's last signature is read before FT. The new ticket's signature field holds
            // three tab-separated parts: "O" when the chain was empty or "N" otherwise, the
            // previous signature, and its own signature, which becomes the chain's last.
            string precedente = DerniereSignature();
            MetierDebit debit = Debit(v);
            Taper(v, "FT");
            Assert.True(Pomper(() => debit.GetLigVteNoLigVte() != null && v.Phase == PhaseDeVente.EnAttente), "Le débit n'est pas enregistré");
            Calme(v);
            long no = debit.GetLigVteNoLigVte().Value;
            // Enregistré : le ticket (total payé après la remise de carte), ses lignes, ses règlements (rendu compris), signé à la suite du précédent.
            object[] ticket = Lignes("SELECT pvtttc, flag, no_carte, no_vendeur, signature FROM ligvte WHERE no_ligvte = " + no).Single();
            // pvtttc is the total after the card discount, 137,50 − 20,63 = 116,87. The voucher is
            // a payment and does not lower it.
            Assert.Equal(116.87m, ticket[0]);
            Assert.Equal(0L, ticket[1]);
            Assert.Equal(JeuCaisse.CarteDurand15, ticket[2]);
            Assert.Equal(JeuCaisse.Luc, ticket[3]);
            string[] signature = ((string)ticket[4]).Split('\t');
            Assert.Equal(precedente == "" ? "O" : "N", signature[0]);
            Assert.Equal(precedente, signature[1]);
            Assert.Equal(signature[2], DerniereSignature());
            Assert.Equal(new object[] { 1, 2, 2 }, Lignes("SELECT qt_vte FROM detvte WHERE no_ligvte = " + no + " ORDER BY ordre").Select(l => l[0]).ToArray());
            // The change is written as its own negative "es" row after the cash given. Amounts are
            // read back as numeric text with four decimals.
            Assert.Equal(new[] { "av 20.0000", "rf 20.6300", "cb 50.0000", "es 100.0000", "es -53.1300" },
                Lignes("SELECT r.type_reg || ' ' || m.rg FROM modreg m JOIN reglement r USING (no_reglement) WHERE m.no_ligvte = " + no + " ORDER BY m.ordre, m.no_modreg")
                    .Select(l => (string)l[0]).ToArray());
            // The used voucher is marked returned once, and the jean stock goes from 30 to 29.
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT n_retour FROM bon WHERE no_bon = 7900121")));
            Assert.Equal(29L, Convert.ToInt64(Scalar("SELECT stock FROM article WHERE no_article = 7900070")));
            // Imprimé : le ticket, le tiroir ouvert (espèces), le rendu sur l'afficheur.
            string texte = File.ReadAllText(Fichiers("ticket").Single());
            Assert.Contains(Signature.FormatNF525DocumentTicket(no), texte);
            Assert.Contains("Avoir client", texte);
            Assert.Single(Fichiers("tiroir"));
            Assert.Contains("Rendu monnaie", File.ReadAllText(Path.Combine(_Poste.Peripheriques, "afficheur", "affichage.txt")));
            // Un nouveau débit vide attend, avec le rendu du précédent.
            Assert.Null(Debit(v));
            // One sale has been recorded on register 3, so the next debit is 2: (2 << 14) | 3 =
            // 32771.
            Assert.Equal((2L << 14) | 3, v.ValeurNDebit);
            Assert.Equal(0, v.ListDetvte.Items.Count);
            Assert.Contains("53,13", Champ<VLabel>(v, "vLabelTotal").Text);
            Assert.Empty(_Poste.Repondeur.Inattendues);
        }

        [Fact]
        public void UnDebitMisEnAttenteSeRetrouveSeRepriseEtSEnregistre()
        {
            StandardVentesNF525 v = Caisse(JeuCaisse.Caissiere);
            NouveauDebit(v, JeuCaisse.Luc);
            Taper(v, JeuCaisse.Chemise);
            Taper(v, JeuCaisse.Foulard);
            MetierDebit attente = Debit(v);
            // F9 (droit de mise en attente de la caissière) : écrit sans être validé ni signé ; un nouveau débit attend.
            Touche(v, Keys.F9);
            // F9 returns as soon as the debit is written. The new empty debit is waited for here.
            Assert.True(Pomper(() => attente.GetLigVteNoLigVte() != null && Debit(v) == null && v.Phase == PhaseDeVente.EnAttente), "L479");
            long no = attente.GetLigVteNoLigVte().Value;
            // A debit on hold is written with flag 1 and no signature, and stays out of quarantine
            // so the waiting list shows it. Its total is 35 + 19 = 54.
            Assert.Equal(new object[] { 1L, null, 0, 54m }, Lignes("SELECT flag, signature, quarantaine, pvtttc FROM ligvte WHERE no_ligvte = " + no).Single());
            Assert.Equal((2L << 14) | 3, v.ValeurNDebit);
            Assert.Empty(Fichiers("ticket"));
            // Son numéro tapé le montre, sans le reprendre.
            v.ValeurNDebit = (1L << 14) | 3;
            // Typing an existing debit number shows it while the phase stays EnAttente.
            Appeler(Controleur(v), "ControlNDebit_PressTabKey", v.ControlNDebit, new VTextBox.EventArgTab());
            Assert.True(Pomper(() => Debit(v) != null && Debit(v).GetLigVteNoLigVte() == no), "L487");
            Assert.Equal(PhaseDeVente.EnAttente, v.Phase);
            Assert.Equal(2, v.ListDetvte.Items.Count);
            // F3 : la liste des débits en attente ; le débit choisi est repris (il quitte la liste tant qu'il est en cours).
            Controleur(v).RechercherDebit();
            ListeDebitAttenteNF525 liste = Fenetre<ListeDebitAttenteNF525>();
            Assert.NotNull(liste);
            global::Browse.Browse lignes = Champ<global::Browse.Browse>(liste, "vListe");
            Assert.True(Pomper(() => lignes.Items.Count > 0), "L495");
            lignes.SelectReference = no.ToString(CultureInfo.InvariantCulture);
            // The low bit of the first column is the flag of a debit on hold.
            Assert.Equal(1L, Convert.ToInt64(lignes.Items[lignes.Selected].Donnee(0)) & 1);
            Appeler(liste, "Choisir");
            Assert.True(Pomper(() => v.Phase == PhaseDeVente.Vente && Debit(v) != null && Debit(v).GetLigVteNoLigVte() == no), "L499");
            Calme(v);
            // While a debit is resumed, quarantaine is 1, which keeps it off the waiting list.
            // After an abandon it stays 1, so the debit does not come back to the list.
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT quarantaine FROM ligvte WHERE no_ligvte = " + no)));
            // Il se finit comme une vente : le même débit, validé et signé ; 60 € tapés en espèces, le rendu montré après FT.
            MetierDebit repris = Debit(v);
            Taper(v, "es60");
            Taper(v, "FT");
            Assert.True(Pomper(() => repris.IsSigne() && v.Phase == PhaseDeVente.EnAttente), "L506");
            Calme(v);
            // 60 given on a 54 debit gives a change of 6,00.
            Assert.Matches("rendu :\\s+6,00", Champ<VLabel>(v, "vLabelTotal").Text);
            Assert.Matches("Rendu monnaie[\\s|]+6[,.]00", File.ReadAllText(Path.Combine(_Poste.Peripheriques, "afficheur", "affichage.txt")));
            // The same row is finalised: flag back to 0, signed, out of quarantine. The count of 1
            // shows that no second ticket was written.
            Assert.Equal(new object[] { 0L, false, 0 }, Lignes("SELECT flag, signature IS NULL, quarantaine FROM ligvte WHERE no_ligvte = " + no).Single());
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002")));
            Assert.Matches("Rendu +6,00", File.ReadAllText(Fichiers("ticket").Single()));
        }

        [Fact]
        public void LAnnulationDeLaSaisieDemandeSonDroitEtSeJournalise()
        {
            StandardVentesNF525 v = Caisse(JeuCaisse.Caissiere);
            NouveauDebit(v);
            Taper(v, JeuCaisse.Jean);
            // F11, confirmé ; la caissière n'a pas le droit : sans superviseur, la vente continue.
            _Poste.Repondeur.Message("Yes", "annuler la saisie");
            _Poste.Repondeur.Superviseur(null, null);
            Touche(v, Keys.F11);
            Assert.NotNull(Debit(v));
            Assert.Equal(PhaseDeVente.Vente, v.Phase);
            // A refused cancellation writes nothing to the NF525 log.
            Assert.DoesNotContain("NF525 090", _Poste.Journal);
            // Avec le responsable : la saisie est abandonnée (rien n'est écrit), l'abandon est journalisé (NF525), un nouveau débit attend.
            _Poste.Repondeur.Message("Yes", "annuler la saisie");
            _Poste.Repondeur.Superviseur("chef79", "1234");
            Touche(v, Keys.F11);
            Assert.True(Pomper(() => Debit(v) == null && v.Phase == PhaseDeVente.EnAttente), "L529");
            Assert.Contains("Autorisation accordée par le superviseur Responsable Lyon", _Poste.Journal);
            Assert.Contains("NF525 090 Fonction éditeur LoginProblem : Débit 1 du", _Poste.Journal);
            Assert.Contains("1 x " + JeuCaisse.Jean + " = 59.00", _Poste.Journal);
            Assert.Null(Scalar("SELECT no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002"));
            // Nothing was recorded, so the next debit number is still 1.
            Assert.Equal((1L << 14) | 3, v.ValeurNDebit);

            // Un débit en attente repris puis abandonné ne revient pas dans la liste des débits en attente.
            NouveauDebit(v);
            Taper(v, JeuCaisse.Album);
            MetierDebit attente = Debit(v);
            Touche(v, Keys.F9);
            Assert.True(Pomper(() => attente.GetLigVteNoLigVte() != null && Debit(v) == null), "L541");
            long no = attente.GetLigVteNoLigVte().Value;
            Controleur(v).RechercherDebit();
            ListeDebitAttenteNF525 liste = Fenetre<ListeDebitAttenteNF525>();
            global::Browse.Browse lignes = Champ<global::Browse.Browse>(liste, "vListe");
            Assert.True(Pomper(() => lignes.Items.Count > 0), "L546");
            lignes.SelectReference = no.ToString(CultureInfo.InvariantCulture);
            Appeler(liste, "Choisir");
            Assert.True(Pomper(() => v.Phase == PhaseDeVente.Vente && Debit(v) != null && Debit(v).GetLigVteNoLigVte() == no), "L549");
            Calme(v);
            _Poste.Repondeur.Message("Yes", "annuler la saisie");
            _Poste.Repondeur.Superviseur("chef79", "1234");
            Touche(v, Keys.F11);
            Assert.True(Pomper(() => Debit(v) == null && v.Phase == PhaseDeVente.EnAttente), "L554");
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT quarantaine FROM ligvte WHERE no_ligvte = " + no)));
            Controleur(v).RechercherDebit();
            liste = Fenetre<ListeDebitAttenteNF525>();
            lignes = Champ<global::Browse.Browse>(liste, "vListe");
            // The expected outcome is an empty list, so there is no condition to wait for. The UI
            // is pumped, bounded by the second argument, so the list can load before it is
            // checked.
            Pomper(() => false, 1);
            // The reference value sits one past the visible columns, at index Columns.Count.
            Assert.DoesNotContain(lignes.Items.Cast<BListViewItem>(), i => Convert.ToString(i.Donnee(lignes.Columns.Count)) == no.ToString(CultureInfo.InvariantCulture));
            liste.Close();
            Assert.Empty(_Poste.Repondeur.Inattendues);
        }

        [Fact]
        public void LeClientEtSaFideliteSeChoisissentEtSeModifientDansLaVente()
        {
            StandardVentesNF525 v = Caisse();
            NouveauDebit(v);
            Taper(v, JeuCaisse.Album);
            // F3 : un nouveau client, créé par sa fiche puis pris dans le débit.
            Touche(v, Keys.F3);
            TemplateRecord.RecordTemplate.RecordWindow fiche = Fenetre<TemplateRecord.RecordTemplate.RecordWindow>();
            Clients.ClientsModif client = (Clients.ClientsModif)((IBrowseRecordFormTemplateContainer)fiche).GetContain();
            Dictionary<string, VTextBox> champs = Champ<Dictionary<string, VTextBox>>(client, "_Champs");
            // NomCree marks the created member, so Nettoyage deletes it and its cards before the
            // next test.
            champs["nom"].Text = JeuCaisse.NomCree;
            champs["prenom"].Text = "Alice";
            champs["adresse1"].Text = "12 rue Mercière";
            champs["code_postal"].Text = "69002";
            champs["ville"].Text = "Lyon";
            Champ<Button>(fiche, "_Valider").PerformClick();
            Assert.True(Pomper(() => Debit(v).IsMembre() && Debit(v).MetierCarteClient.GetMembreNom() == JeuCaisse.NomCree), "L582");
            Calme(v);
            long cree = Debit(v).MetierCarteClient.GetCarteClientNoMembre().Value;
            Assert.Equal(new object[] { "Alice", "12 rue Mercière", "69002" },
                Lignes("SELECT m.prenom, a.adresse1, a.code_postal FROM membre m JOIN familleclient f USING (no_familleclient) JOIN adresses a USING (no_adresses) WHERE m.no_membre = " + cree).Single());
            Assert.Contains(JeuCaisse.NomCree + " Alice", v.InfoHtml);
            // F4 : sa fiche, modifiée.
            Touche(v, Keys.F4);
            fiche = Fenetre<TemplateRecord.RecordTemplate.RecordWindow>();
            client = (Clients.ClientsModif)((IBrowseRecordFormTemplateContainer)fiche).GetContain();
            champs = Champ<Dictionary<string, VTextBox>>(client, "_Champs");
            Assert.True(Pomper(() => champs["nom"].Text == JeuCaisse.NomCree), "L593");
            champs["tel"].Text = "0472000000";
            Champ<Button>(fiche, "_Valider").PerformClick();
            Assert.True(Pomper(() => "0472000000".Equals(Scalar("SELECT tel FROM membre WHERE no_membre = " + cree))));
            Calme(v);

            // F6 : l'aide aux clients ; Durand a deux cartes : la caisse demande laquelle ; sa remise de fidélité s'applique.
            Touche(v, Keys.F6);
            AideClientNF525 aide = Fenetre<AideClientNF525>();
            Champ<VTextBox>(aide, "vTextFiltre").Text = "DURAND";
            global::Browse.Browse membres = Champ<global::Browse.Browse>(aide, "vListe");
            // (D'autres jeux de la base peuvent avoir leur Durand : on prend la nôtre.)
            string durand = JeuCaisse.Durand.ToString(CultureInfo.InvariantCulture);
            // The filter may still be applying. The wait ends only when this fixture's member is
            // listed and every row shown matches the filter.
            Assert.True(Pomper(() => Enumerable.Range(0, membres.Items.Count).Any(i => Convert.ToString(membres.GetChampDeReference(i), CultureInfo.InvariantCulture) == durand)
                && membres.Items.Cast<BListViewItem>().All(i => Convert.ToString(i.Donnee(0)).ToUpperInvariant() == "DURAND")), "L626");
            membres.SelectReference = durand;
            Appeler(aide, "Choisir");
            AmbiguiteCarteNF525 ambiguite = Fenetre<AmbiguiteCarteNF525>();
            Assert.NotNull(ambiguite);
            ListeCarte cartesDurand = Champ<ListeCarte>(ambiguite, "bClassWrite");
            Assert.True(Pomper(() => cartesDurand.Items.Count == 2), "Cartes de Durand");
            cartesDurand.Selected = 0;
            Champ<Button>(ambiguite, "vSelect").PerformClick();
            Assert.True(Pomper(() => Debit(v).MetierCarteClient.GetCarteClientNoCarte() == JeuCaisse.CarteDurand10), "L611");
            Calme(v);
            // The 10 % card on the 12 album gives 1,20.
            Assert.Equal(1.20m, Debit(v).GetModRegs().Single(m => m.Type_Reg == "rf").Rg);
            // La fidélité désactivée puis réactivée par les liens du panneau d'information.
            Assert.Contains("rfdesactive:", v.InfoHtml);
            Lien(v, "rfdesactive:");
            Assert.DoesNotContain(Debit(v).GetModRegs(), m => m.Type_Reg == "rf");
            Assert.Contains("rfactive:", v.InfoHtml);
            Lien(v, "rfactive:");
            Assert.Single(Debit(v).GetModRegs(), m => m.Type_Reg == "rf");

            // La carte de Martin lue : une carte à points (150) ; le cadeau de 100 points, choisi dans le panneau, remet 10 €.
            Taper(v, JeuCaisse.CodeCarteMartin);
            Assert.Equal(JeuCaisse.CarteMartin, Debit(v).MetierCarteClient.GetCarteClientNoCarte());
            System.Text.RegularExpressions.Match cadeau = System.Text.RegularExpressions.Regex.Match(v.InfoHtml, "href=\"(codecadeaux:[^\"]+)\"");
            Assert.True(cadeau.Success, "Pas de cadeau proposé");
            Lien(v, cadeau.Groups[1].Value);
            // The points card has 150 points, and 100 of them buy a 10 gift, which is entered as
            // an "re" discount tagged "#cadeau".
            MetierDebit.ModReg remise = Debit(v).GetModRegs().Single(m => m.Type_Reg == "re");
            Assert.Equal(new object[] { 10m, "#cadeau" }, new object[] { remise.Rg, remise.Donnee });
            // Son adresse électronique changée depuis le panneau (lien du ticket par courriel) : sa fiche, modifiée.
            Lien(v, "MailActive:");
            fiche = Fenetre<TemplateRecord.RecordTemplate.RecordWindow>();
            client = (Clients.ClientsModif)((IBrowseRecordFormTemplateContainer)fiche).GetContain();
            champs = Champ<Dictionary<string, VTextBox>>(client, "_Champs");
            Assert.True(Pomper(() => champs["nom"].Text == "MARTIN"));
            champs["mail"].Text = "hugo.martin@exemple.fr";
            Champ<CheckBox>(client, "vMailTicket").Checked = true;
            Champ<Button>(fiche, "_Valider").PerformClick();
            Assert.True(Pomper(() => Debit(v).IsPostEMail), "L639");
            Calme(v);
            Assert.Equal(new object[] { "hugo.martin@exemple.fr", true }, Lignes("SELECT mail, mailticket FROM membre WHERE no_membre = 7900112").Single());
            // Enregistrée : la vente au client, ses points (150 + 2 gagnés - 100 du cadeau).
            Taper(v, "es");
            Taper(v, "FT");
            Assert.True(Pomper(() => Debit(v) == null && v.Phase == PhaseDeVente.EnAttente), "L645");
            // 12 − 10 gift = 2 paid. With one point per euro, the points become 150 + 2 − 100 =
            // 52.
            Assert.Equal(new object[] { 7900115L, 7900112L, 2m }, Lignes("SELECT no_carte, no_membre, pvtttc FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002").Single());
            Assert.Equal(52, Convert.ToInt32(Scalar("SELECT points FROM carte WHERE no_carte = 7900115")));
            Assert.Empty(_Poste.Repondeur.Inattendues);
        }

        [Fact]
        public void LesCartesPrepayeesSeVendentPaientSousConditionsEtSeRechargent()
        {
            StandardVentesNF525 v = Caisse();
            NouveauDebit(v);
            // Vendre : la carte préparée est lue ; ses informations sont demandées (bénéficiaire, mot de passe) ; la ligne vaut sa valeur.
            Taper(v, JeuCaisse.CarteAVendre);
            GestionVteBis.Cartepaiement.AddInfoCarteNF525 info = Fenetre<GestionVteBis.Cartepaiement.AddInfoCarteNF525>();
            Assert.NotNull(info);
            Champ<VTextBox>(info, "vTextNom").Text = "Marc Dubois";
            Champ<VTextBox>(info, "vTextPass").Text = "9999";
            Champ<Button>(info, "vOk").PerformClick();
            Assert.True(Pomper(() => v.ListDetvte.Items.Count == 1), "L663");
            Calme(v);
            Assert.Equal(50m, Debit(v).GetTotalDetail());
            // Payer avec une carte : refusée verrouillée, hors de son magasin, périmée, pas encore active ; sinon par son mot de passe.
            _Poste.Repondeur.Message("OK", "ne peut plus être utilisée");
            Taper(v, JeuCaisse.CarteVerrouillee);
            _Db.Sql("UPDATE cpparam SET magasins = '7700002' WHERE no_cpparam = 7900130");
            _Poste.Repondeur.Message("OK", "pas valable dans ce magasin");
            Taper(v, JeuCaisse.CarteMotDePasse);
            _Db.Sql("UPDATE cpparam SET magasins = '' WHERE no_cpparam = 7900130; UPDATE cpcarte SET date_validite = CURRENT_DATE - 1 WHERE no_cpcarte = 7900132");
            _Poste.Repondeur.Message("OK", "n'est plus active depuis");
            Taper(v, JeuCaisse.CarteMotDePasse);
            _Db.Sql("UPDATE cpcarte SET date_validite = CURRENT_DATE + 300, date_depart = CURRENT_DATE + 2 WHERE no_cpcarte = 7900132");
            _Poste.Repondeur.Message("OK", "ne sera active qu'à partir du");
            Taper(v, JeuCaisse.CarteMotDePasse);
            _Db.Sql("UPDATE cpcarte SET date_depart = CURRENT_DATE - 60 WHERE no_cpcarte = 7900132");
            // Exactly the four refusals were seen, so no other message box may appear before this
            // point.
            Assert.Equal(4, _Poste.Repondeur.Messages.Count);
            Assert.Empty(Debit(v).GetModRegs());
            Taper(v, JeuCaisse.CarteMotDePasse);
            GestionVteBis.Cartepaiement.EntrePass pass = Fenetre<GestionVteBis.Cartepaiement.EntrePass>();
            Champ<VTextBox>(pass, "vTextBoxPass").Text = "1111";
            Champ<Button>(pass, "vOk").PerformClick();
            // A wrong password leaves two tries out of three.
            Assert.Contains("Mot de passe incorrect (2 essai(s) restant(s))", _Poste.Journal);
            Champ<VTextBox>(pass, "vTextBoxPass").Text = "4321";
            Champ<Button>(pass, "vOk").PerformClick();
            Assert.True(Pomper(() => Debit(v).GetModRegs().Count == 1), "L688");
            Calme(v);
            Assert.Equal(new object[] { "cp", 50m }, new object[] { Debit(v).GetModRegs()[0].Type_Reg, Debit(v).GetModRegs()[0].Rg });
            _Poste.Repondeur.Message("Yes", "ticket de carte prépayée");
            Taper(v, "FT");
            Assert.True(Pomper(() => Debit(v) == null && v.Phase == PhaseDeVente.EnAttente), "L692");
            long vente = Convert.ToInt64(Scalar("SELECT no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002"));
            // duree_validite is 12, so the sold card is valid until today plus twelve months.
            Assert.Equal(new object[] { 50m, true, "Marc Dubois", "9999", vente, DateTime.Today.AddMonths(12) },
                Lignes("SELECT valeur, vendue, nom, pw, no_ligvte, date_validite FROM cpcarte WHERE no_cpcarte = 7900131").Single());
            // The card that paid the whole 50 is left at 0.
            Assert.Equal(0m, Scalar("SELECT valeur FROM cpcarte WHERE no_cpcarte = 7900132"));
            // Imprimés : le ticket de la vente et celui de la carte vendue (demandé).
            Assert.Single(Fichiers("ticket"), f => f.Contains("-ticket-"));
            Assert.Contains("Marc Dubois", File.ReadAllText(Fichiers("ticket").Single(f => f.Contains("carte-" + JeuCaisse.CarteAVendre))));

            // Recharger : la carte prépayée de Martin, proposée dans le panneau quand sa carte client est lue ; le montant saisi.
            NouveauDebit(v);
            Taper(v, JeuCaisse.CodeCarteMartin);
            Assert.Contains("rpp:" + JeuCaisse.CarteMartinPrepayee, v.InfoHtml);
            Lien(v, "rpp:" + JeuCaisse.CarteMartinPrepayee);
            Assert.True(v.ListReglement.CaseEditActivate);
            v.ListReglement.ControlSaisies[v.ListReglement.Montant.TypeSaisie].Controls.OfType<TextBox>().First().Text = "20";
            v.ListReglement.ValiderSaisie(true);
            Calme(v);
            // A recharge is a negative "rc" payment. The card goes from 10 + 20 = 30.
            Assert.Equal(new object[] { "rc", -20m }, new object[] { Debit(v).GetModRegs()[0].Type_Reg, Debit(v).GetModRegs()[0].Rg });
            Taper(v, "es");
            Taper(v, "FT");
            Assert.True(Pomper(() => Debit(v) == null && v.Phase == PhaseDeVente.EnAttente), "L710");
            Assert.Equal(30m, Scalar("SELECT valeur FROM cpcarte WHERE no_cpcarte = 7900133"));
            Assert.Empty(_Poste.Repondeur.Inattendues);
        }

        [Fact]
        public void LesCommandesClientsSeReprennentDansLaVenteAvecLeurPrepaiement()
        {
            StandardVentesNF525 v = Caisse();
            NouveauDebit(v);
            // Ctrl+F5 : les commandes ouvertes du magasin ; celle de Martin est cochée (Espace) et prise.
            int vues = -1;
            _Poste.Repondeur.Reponse(f =>
            {
                BrowseRefCdeClient l = f.Controls.OfType<BrowseRefCdeClient>().FirstOrDefault();
                if (l == null || l.Items.Count == 0) return false;
                vues = l.Items.Count;
                l.SelectReference = "7900201";
                // Space checks the selected order. Without it, "Prendre" takes nothing.
                Appeler(l, "OnKeyDown", new KeyEventArgs(Keys.Space));
                ((IButtonControl)f.Controls.Cast<Control>().Single(c => c.Text.Replace("&", "") == "Prendre")).PerformClick();
                return true;
            });
            Touche(v, Keys.F5 | Keys.Control);
            // Of the order, 1 jean is still to deliver and 1 of the 2 scarves (one was already
            // sent), so two lines are expected.
            Assert.True(Pomper(() => Debit(v).GetDetVtes().Count == 2 && Debit(v).GetModRegs().Any(m => m.Type_Reg == "pta")), "Commande non reprise");
            Calme(v);
            Assert.Equal(1, vues);
            // Les lignes restantes (le jean, un foulard ; ajoutées en parallèle, dans un ordre quelconque), le client de la commande, et son prépaiement en règlement (30 € sur 78 €).
            Assert.Equal(new[] { JeuCaisse.Jean + " 1 59", JeuCaisse.Foulard + " 1 19" },
                Debit(v).GetDetVtes().Select(d => d.Code + " " + d.QT_Vte + " " + d.PVT.ToString("0", CultureInfo.InvariantCulture)).OrderBy(t => t).ToArray());
            Assert.Equal(JeuCaisse.Martin, Debit(v).MetierCarteClient.GetCarteClientNoMembre());
            Assert.Equal(new[] { 7900201L }, Debit(v).GetCdeClis());
            // Only the 30 not yet taken into account is offered, on 59 + 19 = 78. The cash
            // remainder is 78 − 30 = 48.
            Assert.Equal(30m, Debit(v).GetModRegs().Single(m => m.Type_Reg == "pta").Rg);
            // Le reste en espèces, « FT » : la commande est livrée, son prépaiement pris en compte.
            Taper(v, "es");
            Taper(v, "FT");
            Assert.True(Pomper(() => Debit(v) == null && v.Phase == PhaseDeVente.EnAttente), "Vente non enregistrée");
            long no = Convert.ToInt64(Scalar("SELECT no_ligvte FROM ligvte l JOIN entvte e USING (no_entvte) WHERE e.no_magasin = 7900002"));
            Assert.Equal(new[] { "pta 30.0000", "es 48.0000" },
                Lignes("SELECT r.type_reg || ' ' || m.rg FROM modreg m JOIN reglement r USING (no_reglement) WHERE m.no_ligvte = " + no + " ORDER BY m.ordre")
                    .Select(l => (string)l[0]).ToArray());
            Assert.Equal(new object[] { 1, 1 }, Lignes("SELECT prisencompte FROM si_modreg WHERE no_si_entcdecli = 7900201 ORDER BY no_si_modreg").Select(l => l[0]).ToArray());
            Assert.Equal(new object[] { 1, 2 }, Lignes("SELECT qte_exp FROM si_detcdecli WHERE no_si_detcdecli IN (7900204, 7900205) ORDER BY no_si_detcdecli").Select(l => l[0]).ToArray());
            Assert.Equal(50, Convert.ToInt32(Scalar("SELECT etat FROM si_entcdecli WHERE no_si_entcdecli = 7900201")));
            // Livrée, elle n'est plus proposée.
            NouveauDebit(v);
            int encore = -1;
            _Poste.Repondeur.Reponse(f =>
            {
                BrowseRefCdeClient l = f.Controls.OfType<BrowseRefCdeClient>().FirstOrDefault();
                // The window is answered only once it is visible, then pumped so the list can
                // finish loading before it is counted.
                if (l == null || !f.Visible) return false;
                Pomper(() => false, 1);
                encore = l.Items.Count;
                f.Close();
                return true;
            });
            Touche(v, Keys.F5 | Keys.Control);
            Assert.Equal(0, encore);
            Assert.Empty(Debit(v).GetDetVtes());
            Assert.Empty(_Poste.Repondeur.Inattendues);
        }

        // ------------------------------------------------------------------------------------------------ outils

        /// <summary>
        /// Fait tourner l'interface jusqu'à ce que la fenêtre soit active (ou n'attende que la fenêtre qu'elle a ouverte) et le reste une
        /// demi-seconde (fin des lectures en fond).
        /// </summary>
        static void Calme(Form f)
        {
            DateTime depuis = DateTime.Now;
            Pomper(() =>
            {
                // Only windows whose Owner is this form count. A dialog opened without an owner
                // leaves the form "busy" until it closes.
                bool attendUneFenetre = Application.OpenForms.Cast<Form>().Any(o => o != f && o.Owner == f && o.Visible && o.Enabled && !o.IsDisposed);
                // The 500 ms quiet period restarts whenever the form is disabled without owning a
                // visible, enabled window, or whenever a FenetreProgression is visible. A form
                // disabled only by a dialog it owns (for example AmbiguiteCarteNF525) counts as
                // calm. Taper and Touche therefore return while that dialog is still waiting, and
                // the test then drives it.
                if ((!f.Enabled && !attendUneFenetre) || Application.OpenForms.Cast<Form>().Any(o => o.Visible && o.GetType().Name == "FenetreProgression")) depuis = DateTime.Now;
                return (DateTime.Now - depuis).TotalMilliseconds > 500;
            });
        }

        object Scalar(string sql) { return Ctx().SQLReader(sql); }

        List<object[]> Lignes(string sql)
        {
            List<object[]> l = new List<object[]>();
            Ctx().SQLReader(sql, r =>
            {
                object[] v = new object[r.DataReader.FieldCount];
                r.DataReader.GetValues(v);
                // DBNull becomes null, so expected arrays can use null.
                l.Add(v.Select(x => x is DBNull ? null : x).ToArray());
            });
            return l;
        }

        /// <summary>
        /// Each query uses a new context taken from the pool.
        /// </summary>
        ContexteMetier Ctx() { return new ContexteMetier(new ProgressTraitment(), _Db.Pool); }

        /// <summary>La caisse ouverte comme « ralrifen open Ventes.AutoVenteNF525 » pour ce profil, à la caisse 3 de Lyon.</summary>
        Form Ouvrir(long profil, short caisse = 3)
        {
            Form f = Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { typeof(AutoVenteNF525).FullName, "--profil", profil.ToString(CultureInfo.InvariantCulture),
                "--magasin", JeuCaisse.Magasin.ToString(CultureInfo.InvariantCulture), "--caisse", caisse.ToString(CultureInfo.InvariantCulture) });
            f.Show();
            return f;
        }

        /// <summary>La fenêtre de vente ouverte (sur une journée existante), prête à la saisie d'un numéro de débit.</summary>
        StandardVentesNF525 Caisse(long profil = JeuCaisse.Responsable)
        {
            // The day is written first, so the day form does not open.
            JourneeDuJour();
            Ouvrir(profil);
            StandardVentesNF525 v = Fenetre<StandardVentesNF525>();
            Assert.NotNull(v);
            Pomper(() => v.Phase == PhaseDeVente.EnAttente);
            Calme(v);
            return v;
        }

        static OVentesNF525 Controleur(StandardVentesNF525 v) { return Champ<OVentesNF525>(v, "_OVentes"); }

        static MetierDebit Debit(StandardVentesNF525 v) { return Champ<MetierDebit>(Controleur(v), "_MetierDebit"); }

        /// <summary>Un nouveau débit : Tab sur le numéro proposé, puis le caissier choisi (son numéro de vendeur) et validé.</summary>
        static void NouveauDebit(StandardVentesNF525 v, long caissier = JeuCaisse.Julie)
        {
            // The debit is started through the Tab handler, then the cashier is entered and
            // validated.
            Appeler(Controleur(v), "ControlNDebit_PressTabKey", v.ControlNDebit, new VTextBox.EventArgTab());
            Assert.True(Pomper(() => v.Phase == PhaseDeVente.CodeCassier), "L815");
            v.ValeurCaissier = caissier.ToString(CultureInfo.InvariantCulture);
            Appeler(v.ControlCaissier, "OnValidated", EventArgs.Empty);
            Assert.True(Pomper(() => v.Phase == PhaseDeVente.Vente && Debit(v) != null), "L818");
            Calme(v);
        }

        /// <summary>Un code tapé dans la recherche puis Entrée (comme une douchette).</summary>
        static void Taper(StandardVentesNF525 v, string code)
        {
            v.ValeurRecherche = code;
            // The Tab handler is what a scanner's Enter reaches.
            Appeler(Controleur(v), "ControlRecherche_PressTabKey", v.ControlRecherche, new VTextBox.EventArgTab());
            Calme(v);
        }

        /// <summary>Une case d'une liste de la vente modifiée : ouverte, texte tapé, validée par Tab.</summary>
        static void Modifier(StandardVentesNF525 v, BListView liste, int ligne, BColumnHeader colonne, string texte)
        {
            liste.EditCase(ligne, colonne.PosIndex);
            AvRControl editeur = liste.ControlSaisies[colonne.TypeSaisie];
            Assert.True(liste.CaseEditActivate, "La case " + colonne.Text + " ne s'ouvre pas");
            TextBox zone = editeur.Controls.OfType<TextBox>().FirstOrDefault();
            // An editor without a TextBox is validated as it stands.
            if (zone != null) zone.Text = texte;
            liste.ValiderSaisie(true);
            // Any case still open after validation is closed, so the next step starts with no
            // editor active.
            liste.AnnuleSaisie();
            Calme(v);
        }

        static void Touche(StandardVentesNF525 v, Keys k)
        {
            // ActionKey returns false for a key that is not handled, and the test fails then.
            Assert.True(Controleur(v).ActionKey(k), "Touche " + k + " refusée");
            Calme(v);
        }

        static void Lien(StandardVentesNF525 v, string href)
        {
            // The private link handler receives the href directly.
            Appeler(v, "vInformation_LienClique", v, new LienEventArgs(href));
            Calme(v);
        }

        string DerniereSignature()
        {
            // The last signature of the ligvte chain is the one with the highest nombre. An empty
            // chain gives "", which is the case the "O" flag is checked against.
            return Convert.ToString(Scalar("SELECT derniere_signature FROM nf525_chaine WHERE chaine LIKE 'ligvte:%' ORDER BY nombre DESC LIMIT 1") ?? "");
        }

        /// <summary>La journée du jour de la caisse, écrite si elle ne l'est pas (la fiche de la journée ne s'ouvre alors pas).</summary>
        void JourneeDuJour(short caisse = 3)
        {
            if (Scalar(string.Format(CultureInfo.InvariantCulture, "SELECT no_entvte FROM entvte WHERE no_magasin = {0} AND caisse = {1} AND date_vte = CURRENT_DATE", JeuCaisse.Magasin, caisse)) == null)
                MetierJourneeVente.CreateMetierJourneeVente(Ctx(), DateTime.Today, JeuCaisse.Magasin, caisse, false, false, true);
        }

        string[] Fichiers(string appareil)
        {
            string d = Path.Combine(_Poste.Peripheriques, appareil);
            // A device folder is only present once something has been printed to it. Until then,
            // no files.
            return Directory.Exists(d) ? Directory.GetFiles(d).OrderBy(x => x).ToArray() : new string[0];
        }
    }
}
