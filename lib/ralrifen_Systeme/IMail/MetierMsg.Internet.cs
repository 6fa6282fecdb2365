using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using LoadResources;
using logger;
using RepGestionBase;
using TemplateObjet;
using ralrifen_Systeme.Utilitaire;

namespace ralrifen_Systeme.IMail
{
    /// <summary>Une pièce jointe d'un message du système : un fichier et le nom sous lequel il est joint.</summary>
    public class MetierMsgAttachement
    {
        public readonly string Fichier;
        public readonly string Nom;
        /// <summary>Le fichier est temporaire : il est effacé une fois le message envoyé.</summary>
        public readonly bool Temporaire;

        MetierMsgAttachement(string Fichier, string Nom, bool Temporaire)
        {
            this.Fichier = Fichier;
            this.Nom = Nom;
            this.Temporaire = Temporaire;
        }

        /// <summary>La pièce jointe du fichier (il doit exister), jointe sous ce nom ; Temporaire : le fichier s'efface après l'envoi.</summary>
        public static MetierMsgAttachement CreateFromFile(string Fichier, string Nom, bool Temporaire)
        {
            if (string.IsNullOrEmpty(Fichier) || !File.Exists(Fichier))
                throw new FileNotFoundException(LoadPack.StringFormat("La pièce jointe « {0} » est introuvable", Nom), Fichier);
            return new MetierMsgAttachement(Fichier, string.IsNullOrEmpty(Nom) ? Path.GetFileName(Fichier) : Nom, Temporaire);
        }
    }

    /// <summary>
    /// La messagerie interne : un message adressé à des profils (AddDestinataireNos), envoyé par courriel à l'adresse de chacun
    /// (profil.mail) par Send, ou par SystemSend à ces profils et aux abonnés d'un type d'information.
    /// </summary>
    public partial class MetierMsg
    {
        readonly List<string> _Profils = new List<string>();
        readonly List<MetierMsgAttachement> _PiecesJointes = new List<MetierMsgAttachement>();

        /// <summary>Adresse le message à ces profils (numéros de profil).</summary>
        public void AddDestinataireNos(params string[] NosProfils)
        {
            foreach (string No in NosProfils ?? new string[0])
                if (!string.IsNullOrWhiteSpace(No) && No != "%nil%" && !_Profils.Contains(No.Trim())) _Profils.Add(No.Trim());
        }

        /// <summary>Ajoute du texte (ou du HTML) au corps, sans fin de ligne.</summary>
        public void Append(string Texte)
        {
            _Corps.Append(Texte);
        }

        /// <summary>La formule d'appel, en tête du message.</summary>
        public void AppendSalutation(string Salutation)
        {
            _Corps.Append("<p>").Append(Salutation).Append("</p>\r\n");
        }

        /// <summary>La signature, en fin de message.</summary>
        public void AppendSignature(string Signature)
        {
            _Corps.Append("<p>-- <br />").Append(Signature).Append("</p>\r\n");
        }

        public void AddAttachment(MetierMsgAttachement PieceJointe)
        {
            if (PieceJointe != null) _PiecesJointes.Add(PieceJointe);
        }

        /// <summary>Envoie le message par courriel aux profils destinataires (sans destinataire, rien n'est envoyé).</summary>
        public void Send(ContexteMetier ctx)
        {
            Envoyer(ctx, AdressesProfils(ctx, _Profils), "");
        }

        /// <summary>Envoie le message aux profils destinataires, à ce profil et aux profils abonnés au type d'information.</summary>
        public void SystemSend(ContexteMetier ctx, TypeInfoSyst TypeInfoSyst, string NoProfil)
        {
            List<string> Profils = new List<string>(_Profils);
            if (!string.IsNullOrWhiteSpace(NoProfil) && NoProfil != "%nil%" && !Profils.Contains(NoProfil.Trim())) Profils.Add(NoProfil.Trim());
            foreach (string No in GetProfilsForSystemAlert(ctx, TypeInfoSyst, null))
                if (!Profils.Contains(No)) Profils.Add(No);
            Envoyer(ctx, AdressesProfils(ctx, Profils), TypeInfoSyst.ToString());
        }

        /// <summary>Les profils actifs abonnés à ce type d'information (ceux du magasin donné, ou sans magasin ; tous si NoMagasin est vide).</summary>
        public static string[] GetProfilsForSystemAlert(ContexteMetier ctx, TypeInfoSyst TypeInfoSyst, string NoMagasin)
        {
            List<string> Nos = new List<string>();
            string ParMagasin = string.IsNullOrWhiteSpace(NoMagasin) ? "" : " AND (p.no_magasin IS NULL OR p.no_magasin = " + NoSQL(NoMagasin) + ")";
            ctx.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT p.no_profil FROM abonnement_infosyst AS a JOIN profil AS p ON (p.no_profil = a.no_profil) WHERE a.typeinfosyst = {0} AND p.quarantaine = 0{1} ORDER BY p.no_profil",
                (int)TypeInfoSyst, ParMagasin), R => Nos.Add(Convert.ToString(R.DataReader.GetValue(0), CultureInfo.InvariantCulture)));
            return Nos.ToArray();
        }

        /// <summary>Les profils actifs de ce magasin.</summary>
        public static string[] GetProfilsForMagasin(ContexteMetier ctx, string NoMagasin)
        {
            List<string> Nos = new List<string>();
            ctx.SQLReader("SELECT no_profil FROM profil WHERE quarantaine = 0 AND no_magasin = " + NoSQL(NoMagasin) + " ORDER BY no_profil",
                R => Nos.Add(Convert.ToString(R.DataReader.GetValue(0), CultureInfo.InvariantCulture)));
            return Nos.ToArray();
        }

        static string NoSQL(string No)
        {
            long n;
            return long.TryParse(No, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n.ToString(CultureInfo.InvariantCulture) : "NULL";
        }

        static List<MailAddress> AdressesProfils(ContexteMetier ctx, IEnumerable<string> Profils)
        {
            List<MailAddress> Adresses = new List<MailAddress>();
            string Nos = string.Join(",", Profils.Select(NoSQL).Where(n => n != "NULL"));
            if (Nos == "") return Adresses;
            ctx.SQLReader("SELECT no_profil, mail FROM profil WHERE quarantaine = 0 AND mail <> '' AND no_profil IN (" + Nos + ") ORDER BY no_profil", R =>
            {
                string Adresse = R.DataReader.GetString(1).Trim();
                try { Adresses.Add(new MailAddress(Adresse)); }
                catch (FormatException) { ctx.Logs.Warning(LoadPack.StringFormat("L'adresse « {0} » du profil {1} n'est pas une adresse de courrier", Adresse, R.DataReader.GetValue(0))); }
            });
            return Adresses;
        }

        void AjouterPiecesJointes(MailMessage Message)
        {
            foreach (MetierMsgAttachement P in _PiecesJointes)
                Message.Attachments.Add(new Attachment(P.Fichier, "application/octet-stream") { Name = P.Nom });
        }

        void Envoyer(ContexteMetier ctx, List<MailAddress> Destinataires, string TypeInfo)
        {
            try
            {
                if (Destinataires.Count == 0)
                {
                    ctx.Logs.Info(LoadPack.StringFormat("Message « {0} » non envoyé : aucun destinataire n'a d'adresse de courrier", _Sujet));
                    return;
                }
                string Expediteur = Convert.ToString(ctx.SQLReader("SELECT params_value FROM params_base WHERE params_key = 'mailsysteme'"));
                if (Expediteur.Trim() == "")
                    throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le message « {0} » ne peut pas être envoyé : l'adresse d'expédition des messages du système (paramètre mailsysteme) n'est pas renseignée", _Sujet));
                using (MailMessage Message = new MailMessage())
                {
                    Message.From = new MailAddress(Expediteur.Trim(), _Produit, Encoding.UTF8);
                    foreach (MailAddress Destinataire in Destinataires)
                        Message.To.Add(Destinataire);
                    Message.Subject = _Sujet;
                    Message.SubjectEncoding = Encoding.UTF8;
                    Message.Body = "<html><body>\r\n" + _Corps + "</body></html>\r\n";
                    Message.BodyEncoding = Encoding.UTF8;
                    Message.IsBodyHtml = true;
                    if (TypeInfo != "") Message.Headers.Add("X-Ralrifen-InfoSyst", TypeInfo);
                    AjouterPiecesJointes(Message);
                    string Serveur = CronTache.ServeurSMTP();
                    using (SmtpClient Client = CronTache.CreerClient(Serveur))
                        Client.Send(Message);
                    ctx.Logs.Info(LoadPack.StringFormat("Message « {0} » envoyé par {1} à {2}", _Sujet, Serveur, Message.To.ToString()));
                }
            }
            finally
            {
                foreach (MetierMsgAttachement P in _PiecesJointes.Where(p => p.Temporaire))
                    try { File.Delete(P.Fichier); } catch (IOException) { }
            }
        }
    }
}
