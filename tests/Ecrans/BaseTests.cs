/*
 * Checks the libraries the screens rely on against the shared test database. The constructor seeds
 * one store, two profiles and four rights groups under fixed ids, and Dispose deletes them again.
 * Each test first opens a session through Connecter or Hote.PreparerEcran, because that session
 * lives in the static SGBDM state. It then checks the rights read from the profile's groups, the
 * rights prompt, the supervisor check, SGBDM.Action, and the creation of a window from
 * command-line arguments. FenetreEssai is the window built by that last test; it reads the open
 * session while it is being constructed and runs a store query once it is shown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using AvControl;
using AvForm;
using DesignProgress;
using IOLicence;
using LienSGBDM;
using Parametre;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using VegaControl;
using VegaControl.Templates;
using Xunit;

namespace Ralrifen.Tests.Ecrans
{
    /// <summary>
    /// Ce sur quoi les écrans reposent : les droits du profil lus dans la base, l'invite de droits (refus, accord d'un superviseur),
    /// le travail d'un écran (SGBDM.Action) et « ralrifen open » qui crée une fenêtre avec la session du poste.
    /// </summary>
    [Collection("db")]
    public class BaseTests : IDisposable
    {
        /// <summary>
        /// Seeded row ids kept in one block; 7199999, used as the unknown profile, lies outside it.
        /// GroupeCaisse is the active group, GroupeInactif is linked through an inactive
        /// membership, and Diffusion holds the rights string '*'.
        /// </summary>
        const long Magasin = 7100001, Caissier = 7100002, Superviseur = 7100003, GroupeCaisse = 7100004, GroupeChef = 7100005, GroupeInactif = 7100006, Diffusion = 7100007;

        /// <summary>
        /// Shared by every class in the "db" collection, so the seeded rows live in the same
        /// database that other tests use.
        /// </summary>
        readonly DbFixture _Db;

        public BaseTests(DbFixture db)
        {
            _Db = db;
            // Deletes the same rows as Dispose before inserting, so a run stopped before Dispose
            // does not make these inserts fail on duplicate keys. The store row uses ON CONFLICT
            // DO NOTHING instead. The caissier's password is empty, while the chef's is a salted
            // hash of "secret". GroupeCaisse mixes a space and a bare number ('178') into its
            // rights list, and the first test expects all three entries to be read.
            Sql("DELETE FROM groupe_profils_composition WHERE no_profil IN (" + Caissier + "," + Superviseur + ");" +
                "DELETE FROM groupe_profils WHERE no_groupe_profils IN (" + GroupeCaisse + "," + GroupeChef + "," + GroupeInactif + "," + Diffusion + ");" +
                "DELETE FROM profil WHERE no_profil IN (" + Caissier + "," + Superviseur + ");" +
                "INSERT INTO magasin (no_magasin, nom) VALUES (" + Magasin + ", 'w1 essai') ON CONFLICT DO NOTHING;" +
                "INSERT INTO profil (no_profil, nom, login, motdepasse) VALUES (" + Caissier + ", 'w1 caissier', 'w1caisse', ''), (" +
                    Superviseur + ", 'w1 chef', 'w1chef', '" + Empreinte("s3l", "secret") + "');" +
                "INSERT INTO groupe_profils (no_groupe_profils, groupname, rights) VALUES (" + GroupeCaisse + ", 'w1 caisse', 'Vendre; VenteElectronique;178')," +
                    "(" + GroupeChef + ", 'w1 chefs', 'Vendre;Vendre_AccesFinDeJournée;Vente_DebitEnAttenteTousDebits_Sortie')," +
                    "(" + GroupeInactif + ", 'w1 inactif', 'GestionDesVentesInSchedulerNF525'), (" + Diffusion + ", 'w1 news', '*');" +
                "INSERT INTO groupe_profils_composition (no_groupe_profils_composition, no_profil, no_groupe_profils, actif) VALUES " +
                    "(7100011, " + Caissier + ", " + GroupeCaisse + ", true), (7100012, " + Caissier + ", " + GroupeInactif + ", false), " +
                    "(7100013, " + Caissier + ", " + Diffusion + ", true), (7100014, " + Superviseur + ", " + GroupeChef + ", true);");
        }

        public void Dispose()
        {
            // Memberships are removed before the groups and profiles they point to, and the store
            // last.
            Sql("DELETE FROM groupe_profils_composition WHERE no_profil IN (" + Caissier + "," + Superviseur + ");" +
                "DELETE FROM groupe_profils WHERE no_groupe_profils IN (" + GroupeCaisse + "," + GroupeChef + "," + GroupeInactif + "," + Diffusion + ");" +
                "DELETE FROM profil WHERE no_profil IN (" + Caissier + "," + Superviseur + "); DELETE FROM magasin WHERE no_magasin = " + Magasin);
        }

        void Sql(string sql)
        {
            // Sends the whole semicolon-separated script in one call on a pooled connection.
            SQLDirectReader.QuickSql(new ProgressTraitment(), _Db.Pool, sql);
        }

        static string Empreinte(string sel, string motDePasse)
        {
            // Produces "sha256:" + salt + ":" + lowercase hex of SHA-256 over the UTF-8 bytes of
            // salt followed by password. For salt "s3l" and "secret", the bytes hashed are those
            // of "s3lsecret".
            using (SHA256 sha = SHA256.Create())
                return "sha256:" + sel + ":" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sel + motDePasse))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>La session des écrans pour un profil, comme « ralrifen open » l'ouvre.</summary>
        void Connecter(long profil)
        {
            // Connections come from the fixture pool and are handed back through Delock. The
            // profile and store ids are passed as strings.
            ParamsValues valeurs = new ParamsValues(new ParamsSet(), () => _Db.Pool.GetConnection(new ProgressTraitment()), _Db.Pool.Delock, profil.ToString(), Magasin.ToString(), "");
            // Replaces the static session, so SGBDM.Replicateur reflects this profile until the
            // next call.
            SGBDM.Connecter(_Db.Pool, valeurs, 2, null);
        }

        [Fact]
        public void LesDroitsDuProfilSontCeuxDeSesGroupesDeDroitsActifs()
        {
            Connecter(Caissier);
            Rights droits = SGBDM.Replicateur.CurrentRights;
            // The cast to 178 shows that a bare number in a rights string is taken as a right
            // code.
            Assert.True(droits.ContainsAll(CSTRights.Vendre, CSTRights.VenteElectronique, (CSTRights)178));
            Assert.False(droits.ContainsAll(CSTRights.GestionDesVentesInSchedulerNF525));   // groupe dont l'appartenance est inactive
            // Even though the caissier belongs to the '*' group, the test expects that group not
            // to grant this right.
            Assert.False(droits.ContainsAll(CSTRights.Vendre_AccesFinDeJournée));
            Assert.Equal("w1 caissier", SGBDM.Replicateur.CurrentUser.Nom);
            // An unknown profile makes the connection throw UEG_Exception, not ArgumentException
            // as PreparerEcran does further down.
            Assert.Throws<logger.UEG_Exception>(() => Connecter(7199999));                     // profil inconnu
        }

        [Fact]
        public void LInviteDeDroitsAccordeAvecLeDroitEtRefuseSansLui()
        {
            Connecter(Caissier);
            List<string> suite = new List<string>();
            ContexteFrontEnd c = new ContexteFrontEnd(new Traitment());
            // The caissier holds Vendre, so this call should run the success callback.
            VBVerrouNext.Autorisation(c, CSTRights.Vendre, CSTRights.Vendre_AccesFinDeJournée, null, null, () => suite.Add("ok"), () => suite.Add("ko"));
            // Sans le droit, et sans interface où un superviseur pourrait l'accorder : refusé.
            VBVerrouNext.Autorisation(c, new List<QDroit> { new QDroit(CSTRights.Vendre, CSTRights.Vendre, ""), new QDroit(CSTRights.Vendre_AccesFinDeJournée, CSTRights.Vendre_AccesFinDeJournée, "fin de journée") },
                null, null, () => suite.Add("ok"), () => suite.Add("ko"));
            // The order "ok" then "ko" shows that both callbacks ran before Autorisation returned.
            Assert.Equal(new[] { "ok", "ko" }, suite);
        }

        [Fact]
        public void UnSuperviseurNAccordeQueParSonMotDePasseEtSesDroits()
        {
            Connecter(Caissier);
            ContexteFrontEnd c = new ContexteFrontEnd(new Traitment());
            // The pair names MesDebits as the right asked for and TousDebits beside it. Only the
            // chef's group holds TousDebits, so accepting him below shows that holding this second
            // right is enough.
            List<QDroit> manquants = new List<QDroit> { new QDroit(CSTRights.Vente_DebitEnAttenteMesDebits_Sortie, CSTRights.Vente_DebitEnAttenteTousDebits_Sortie, "") };
            string refus;
            Assert.Null(VBVerrouNext.Verifier(c, "w1chef", "faux", manquants, out refus));
            Assert.Null(VBVerrouNext.Verifier(c, "w1caisse", "", manquants, out refus));              // pas de mot de passe : ne peut rien accorder
            VBVerrouNext.Superviseur s = VBVerrouNext.Verifier(c, "w1chef", "secret", manquants, out refus);
            Assert.Equal(Superviseur.ToString(), s.No_Profil);
            manquants.Add(new QDroit(CSTRights.GestionDesVentesInSchedulerNF525, CSTRights.GestionDesVentesInSchedulerNF525, ""));
            // The supervisor is named by profile number here rather than by login. The refusal
            // text must name him.
            Assert.Null(VBVerrouNext.Verifier(c, Superviseur.ToString(), "secret", manquants, out refus));  // ce droit-là, il ne l'a pas
            Assert.Contains("w1 chef", refus);
        }

        [Fact]
        public void ActionExecuteLeTravailPuisLaFinOuLErreur()
        {
            Connecter(Caissier);
            List<string> suite = new List<string>();
            // The work reads the seeded profile name, and then the end callback runs.
            SGBDM.Action(null, c => suite.Add(Convert.ToString(c.SQLReader("SELECT nom FROM profil WHERE no_profil = " + Caissier))), t => suite.Add("fin"));
            // The work throws, so the error handler receives the exception and returns true.
            SGBDM.Action(null, c => { throw new InvalidOperationException("x"); }, t => suite.Add("fin"), (t, e) => { suite.Add("erreur " + e.Message); return true; });
            // Only one "fin" is expected, so the end callback is skipped when the work throws.
            Assert.Equal(new[] { "w1 caissier", "fin", "erreur x" }, suite);
        }

        [Fact]
        public void OpenCreeLaFenetreAvecLaSessionDuPoste()
        {
            // After the window type come options, and then "Titre=Caisse 3", which reaches the
            // constructor parameter of the same name, as f.Text shows.
            Form f = Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { typeof(FenetreEssai).FullName, "--profil", Caissier.ToString(), "--magasin", Magasin.ToString(), "--caisse", "3", "Titre=Caisse 3" });
            using (f)
            {
                Assert.IsType<FenetreEssai>(f);
                Assert.Equal("Caisse 3", f.Text);
                Assert.Equal(3, SGBDM.Replicateur.CurrentToken.CodeCaisse);
                Assert.Equal(TokenKind.Keycode, SGBDM.Replicateur.CurrentUser.ProfilToken);   // le poste est une caisse
                Assert.Equal(Magasin.ToString(), SGBDM.Replicateur.CurrentToken.NoMagasin);
                Assert.Equal(Magasin.ToString(), CurrentUser.Params.No_Magasin);
                Assert.True(SGBDM.Replicateur.CurrentRights.ContainsAll(CSTRights.Vendre));
                // Opening the window also writes the caisse number into the profile row.
                Assert.Equal(3L, Convert.ToInt64(new ContexteFrontEnd(new Traitment()).SQL_SelectValue("SELECT caisse FROM profil WHERE no_profil = " + Caissier)));
            }
            // With an unknown profile, PreparerEcran throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Hote.PreparerEcran(_Db.Pool, new ProgressTraitment(), new[] { typeof(FenetreEssai).FullName, "--profil", "7199999" }));
        }
    }

    /// <summary>
    /// Une fenêtre d'essai des bibliothèques des écrans : elle montre la session du poste (profil, magasin, caisse, droits) et les
    /// contrôles de base ; « ralrifen open Ralrifen.Tests.Ecrans.FenetreEssai --profil N … » l'ouvre (depuis tests/bin).
    /// </summary>
    public class FenetreEssai : VForm
    {
        /// <summary>La durée (secondes) de la lecture du magasin.</summary>
        readonly double Attente;

        /// <summary>
        /// Both parameters can be set from the command line as Name=value. Attente only lengthens
        /// the store query below.
        /// </summary>
        public FenetreEssai(string Titre = "Essai des écrans", double Attente = 0)
        {
            this.Attente = Attente;
            Text = Titre;
            ClientSize = new Size(560, 360);
            // Reads the session while the window is being built, so a session must already be
            // open, as PreparerEcran ensures.
            ReplicateurClient r = SGBDM.Replicateur;
            VGroupBox session = new VGroupBox { Text = "Session", Bounds = new Rectangle(12, 12, 536, 110) };
            session.Controls.Add(new VLabel
            {
                Bounds = new Rectangle(10, 20, 516, 84),
                Text = string.Format("Profil {0} « {1} », magasin {2}, caisse {3}, NUR {4}\nVendre : {5}   Fin de journée : {6}\nParamètres : magasin {7}, décimales {8}",
                    r.CurrentUser.No_Profil, r.CurrentUser.Nom, r.CurrentToken.NoMagasin, r.CurrentToken.CodeCaisse, r.CurrentService.NUR,
                    r.CurrentRights.ContainsAll(CSTRights.Vendre) ? "oui" : "non", r.CurrentRights.ContainsAll(CSTRights.Vendre_AccesFinDeJournée) ? "oui" : "non",
                    CurrentUser.Params == null ? "" : CurrentUser.Params.No_Magasin, CurrentUser.Params == null ? 0 : CurrentUser.Params.Comportement.TailleDecimal),
            });
            session.ContextMenu = new VContextMenu(new MenuItem[] { new VMenuItem("Actualiser") { OwnerDraw = true, ImageFromIconPack = "Ok" }, new VMenuItem("-") { OwnerDraw = true },
                new VMenuItem("Fermer", (s, e) => Close()) { OwnerDraw = true, ImageFromIconPack = "Fermer" } }) { ColorBar = SystemColors.Highlight };
            VTextBox recherche = new VTextBox { Bounds = new Rectangle(12, 134, 250, 20), TextInterieur = "Code à rechercher…" };
            AvDate du = new AvDate { Bounds = new Rectangle(280, 134, 120, 22) };
            // DateMin ties the end-date control to the start-date control.
            AvDate au = new AvDate { Bounds = new Rectangle(420, 134, 120, 22), DateMin = du };
            VNumericUpDown nur = new VNumericUpDown { Bounds = new Rectangle(12, 166, 80, 20), ValueInt = r.CurrentService.NUR };
            AvComboBoxEnum jeton = new AvComboBoxEnum { Bounds = new Rectangle(110, 166, 150, 21), Enumeration = typeof(VButtonTemplateType).FullName };
            ToolStrip barre = new ToolStrip { Dock = DockStyle.None, Location = new Point(280, 164), AutoSize = true };
            barre.Items.Add(new VToolStripButton("Stock négatif") { PuceText = "-3" });
            VButtonTemplate autorisation = new VButtonTemplate { ButtonTemplate = VButtonTemplateType.MultiImageTexte, ImageFromIconPack = "Verrou", Text = "Fin de journée", Bounds = new Rectangle(12, 300, 160, 44) };
            // The window is passed as owner, so a supervisor prompt can appear over it. A refusal
            // shows a hot spot on the search box.
            autorisation.Click += (s, e) => VBVerrouNext.Autorisation(new ContexteFrontEnd(new Traitment()), CSTRights.VR_ACT_CAISSYS_CRT_GRAF, CSTRights.VR_ACT_CAISSYS_CRT_GRAF | CSTRights.VR_BROWSE_R, this, null,
                () => MessageBox.Show(this, "Accordé"), () => new VCtrlHotSpot(recherche, "Refusé", "La fin de journée n'a pas été autorisée", AvForm.HotSpot.VCtrlHotSpotMode.Manual));
            VButtonTemplate fermer = new VButtonTemplate { ButtonTemplate = VButtonTemplateType.Fermer, Text = "&Fermer", Bounds = new Rectangle(448, 300, 100, 44) };
            fermer.Click += (s, e) => Close();
            VLabel magasin = new VLabel { Bounds = new Rectangle(12, 200, 536, 20), Text = "Magasin : lecture…" };
            Controls.AddRange(new Control[] { session, recherche, du, au, nur, jeton, barre, magasin, autorisation, fermer });
            vToolTip.SetToolTip(recherche, "Un code article, client, règlement…");
            // Le travail d'un écran : hors de l'interface (assez long pour que la fenêtre d'avancement paraisse), puis sa fin dans la fenêtre.
            Shown += (s, e) =>
            {
                string nom = null;
                // pg_sleep in the FROM list delays the row by Attente seconds; c.RepNoMagasin
                // picks the session's store. Because this starts from Shown, the window is already
                // visible. nom is filled by the work and read by the end callback, which sets the
                // label.
                SGBDM.Action(this, c => nom = Convert.ToString(c.SQLReader("SELECT nom || ' (' || ville || ')' FROM magasin, pg_sleep(" + Attente + ") WHERE no_magasin = " + c.RepNoMagasin)),
                    t => magasin.Text = "Magasin : " + nom);
            };
        }
    }
}
