using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using IOLicence;
using LienSGBDM;
using LoadResources;
using logger;
using RepGestionBase;
using RepGestionSQL;
using RepMetier.MsgLog;

namespace AvControl
{
    /// <summary>Une action sans argument (ce que fait l'invite de droits quand elle accorde ou refuse).</summary>
    public delegate void TemplateDelegate();

    /// <summary>
    /// L'invite de droits des écrans. Une action demande des droits (QDroit : celui de l'utilisateur, et celui d'un superviseur qui
    /// peut l'accorder à sa place). Si l'utilisateur a tous les droits demandés, Ok s'exécute. Sinon une fenêtre demande l'identifiant
    /// et le mot de passe d'un superviseur, vérifiés dans la base (profil.login ou son numéro, profil.motdepasse), dont le profil doit
    /// avoir les droits de superviseur des droits qui manquent : accordé, Ok s'exécute ; refusé (Annuler), Ko s'exécute. Chaque accord
    /// est écrit au journal donné (UMsgLog, celui de la journée de vente), chaque refus au journal du contexte. Sans interface (aucune
    /// boucle de messages ni fenêtre montrée), il n'y a pas d'invite possible : un droit qui manque est refusé.
    /// </summary>
    public static class VBVerrouNext
    {
        public static void Autorisation(ContexteMetier Contexte, CSTRights Droit, CSTRights DroitSuperviseur, Form Fenetre, UMsgLog Journal, TemplateDelegate Ok, TemplateDelegate Ko = null)
        {
            Autorisation(Contexte, new List<QDroit> { new QDroit(Droit, DroitSuperviseur, "") }, Fenetre, Journal, Ok, Ko);
        }

        public static void Autorisation(ContexteMetier Contexte, List<QDroit> Droits, Form Fenetre, UMsgLog Journal, TemplateDelegate Ok, TemplateDelegate Ko)
        {
            List<QDroit> manquants = new List<QDroit>();
            Rights droits = Contexte.Rights ?? new Rights(false);
            foreach (QDroit q in Droits ?? new List<QDroit>())
                if (!droits.ContainsAll(q.Droit)) manquants.Add(q);

            if (manquants.Count == 0)
            {
                ReplicateurClient.Utilisateur utilisateur = SGBDM.Replicateur.CurrentUser;
                foreach (QDroit q in Droits ?? new List<QDroit>())
                    Tracer(Journal, utilisateur == null ? "" : utilisateur.Nom, utilisateur == null ? "" : utilisateur.No_Profil, q.Droit);
                if (Ok != null) Ok();
                return;
            }

            Superviseur accord = null;
            if (AvecInterface)
                using (FenetreVerrou fenetre = new FenetreVerrou(Contexte, manquants))
                    if (fenetre.ShowDialog(Fenetre) == DialogResult.OK) accord = fenetre.Accord;
            if (accord == null)
            {
                Contexte.Logs.Warning(LoadPack.StringFormat("Autorisation refusée : {0}", Decrire(manquants)));
                if (Ko != null) Ko();
                return;
            }
            foreach (QDroit q in manquants)
                Tracer(Journal, accord.Nom, accord.No_Profil, q.DroitSuperviseur);
            Contexte.Logs.Info(LoadPack.StringFormat("Autorisation accordée par le superviseur {0} (profil {1}) : {2}", accord.Nom, accord.No_Profil, Decrire(manquants)));
            if (Ok != null) Ok();
        }

        /// <summary>Vrai si l'application a une interface où montrer l'invite : sa boucle de messages tourne, ou une de ses fenêtres est montrée.</summary>
        static bool AvecInterface
        {
            get
            {
                if (Application.MessageLoop) return true;
                foreach (Form f in Application.OpenForms)
                    if (f.Visible && f.IsHandleCreated) return true;
                return false;
            }
        }

        /// <summary>Écrit l'accord au journal de l'action (qui, quel profil, quel droit).</summary>
        static void Tracer(UMsgLog Journal, string Nom, string No_Profil, CSTRights Droit)
        {
            if (Journal == null) return;
            UMsgLogCSTRights j = Journal as UMsgLogCSTRights;
            if (j != null)
            {
                j.Nom = Nom;
                j.No_Profil = No_Profil;
                j.CSTRights = Droit;
            }
            Journal.InsertLog();
        }

        internal static string Decrire(IEnumerable<QDroit> Droits)
        {
            List<string> textes = new List<string>();
            foreach (QDroit q in Droits)
                textes.Add(q.Motif != "" ? LoadPack.StringFormat("{0} ({1})", LoadPack.Translate(q.Motif), q.Droit) : q.Droit.ToString());
            return string.Join(", ", textes);
        }

        /// <summary>Le superviseur qui a accordé les droits.</summary>
        internal class Superviseur
        {
            public string No_Profil;
            public string Nom;
        }

        /// <summary>
        /// Vérifie les identifiants d'un superviseur : le profil (par son login, ou son numéro), actif, dont le mot de passe est celui
        /// enregistré (« sha256:sel:empreinte hexadécimale de sel+mot de passe »), et qui a le droit de superviseur de chaque droit
        /// qui manque. Rend le superviseur, ou null avec le motif du refus.
        /// </summary>
        internal static Superviseur Verifier(ContexteMetier Contexte, string Identifiant, string MotDePasse, List<QDroit> Manquants, out string Refus)
        {
            Refus = null;
            string login = (Identifiant ?? "").Trim();
            if (login == "")
            {
                Refus = LoadPack.Translate("Saisissez l'identifiant du superviseur");
                return null;
            }
            string noProfil = null, nom = null, enregistre = null;
            Contexte.SQLReader(Lecteur =>
            {
                using (IDbCommand cmd = Lecteur.CreateCommand("SELECT no_profil, nom, motdepasse FROM profil WHERE quarantaine = 0 AND (login = @login OR CAST(no_profil AS TEXT) = @login) ORDER BY (login = @login) DESC LIMIT 1"))
                {
                    IDbDataParameter p = cmd.CreateParameter();
                    p.ParameterName = "login";
                    p.DbType = DbType.String;
                    p.Value = login;
                    cmd.Parameters.Add(p);
                    using (IDataReader r = cmd.ExecuteReader())
                        if (r.Read())
                        {
                            noProfil = Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture);
                            nom = r.IsDBNull(1) ? "" : r.GetString(1);
                            enregistre = r.IsDBNull(2) ? "" : r.GetString(2);
                        }
                }
            });
            if (noProfil == null || !MotDePasseValide(enregistre, MotDePasse ?? ""))
            {
                Contexte.Logs.Warning(LoadPack.StringFormat("Identifiants de superviseur refusés pour « {0} »", login));
                Refus = LoadPack.Translate("Identifiant ou mot de passe incorrect");
                return null;
            }
            Rights droits = ReplicateurClient.LireDroits(Contexte.ProgressTraitment, Contexte.Pool, noProfil);
            foreach (QDroit q in Manquants)
                if (!droits.ContainsAll(q.DroitSuperviseur))
                {
                    Contexte.Logs.Warning(LoadPack.StringFormat("Le profil {0} n'a pas le droit {1} pour accorder {2}", noProfil, q.DroitSuperviseur, q.Droit));
                    Refus = LoadPack.StringFormat("{0} n'a pas le droit d'accorder : {1}", nom, Decrire(new[] { q }));
                    return null;
                }
            return new Superviseur { No_Profil = noProfil, Nom = nom };
        }

        /// <summary>Vrai si le mot de passe est celui de l'empreinte enregistrée ; une empreinte vide n'accepte rien.</summary>
        static bool MotDePasseValide(string Enregistre, string MotDePasse)
        {
            string[] parties = (Enregistre ?? "").Split(':');
            if (parties.Length != 3 || parties[0] != "sha256" || parties[2] == "") return false;
            byte[] empreinte;
            using (SHA256 sha = SHA256.Create())
                empreinte = sha.ComputeHash(Encoding.UTF8.GetBytes(parties[1] + MotDePasse));
            StringBuilder hexa = new StringBuilder();
            foreach (byte b in empreinte) hexa.Append(b.ToString("x2"));
            string attendu = parties[2].ToLowerInvariant();
            // Comparaison en temps constant.
            int difference = attendu.Length ^ hexa.Length;
            for (int i = 0; i < Math.Min(attendu.Length, hexa.Length); i++) difference |= attendu[i] ^ hexa[i];
            return difference == 0;
        }
    }
}
