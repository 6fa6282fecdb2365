using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Mail;
using System.Text;
using LoadResources;
using logger;
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionBase;

namespace ralrifen_Systeme.Utilitaire
{
    public abstract partial class CronTache
    {
        /// <summary>Le serveur de courrier quand RALRIFEN_SMTP n'est pas donné : celui de cette machine.</summary>
        const string ServeurSMTPParDefaut = "127.0.0.1:25";

        /// <summary>Le serveur de courrier du réglage RALRIFEN_SMTP (« hôte:port »).</summary>
        public static string ServeurSMTP()
        {
            string Serveur = Environment.GetEnvironmentVariable("RALRIFEN_SMTP");
            return string.IsNullOrWhiteSpace(Serveur) ? ServeurSMTPParDefaut : Serveur.Trim();
        }

        /// <summary>Le client SMTP du serveur « hôte:port » (port 25 par défaut).</summary>
        public static SmtpClient CreerClient(string Serveur)
        {
            int Port = 25;
            string Hote = Serveur;
            int i = Serveur.LastIndexOf(':');
            if (i > 0 && int.TryParse(Serveur.Substring(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out Port))
                Hote = Serveur.Substring(0, i);
            else
                Port = 25;
            return new SmtpClient(Hote, Port) { DeliveryMethod = SmtpDeliveryMethod.Network, EnableSsl = false, Timeout = 30000 };
        }

        /// <summary>
        /// Livre les fichiers produits par la tâche :
        /// - à l'adresse URL : par FTP quand elle a un hôte (ftp://utilisateur:motdepasse@hôte:port/dossier, au travers du
        ///   mandataire du serveur s'il en a un : NetworkLayer.Utilitaires.FtpClient), sinon copiés dans le dossier URL.Path quand il est donné ;
        /// - par courriel à EmailAddress (adresses séparées par « ; » ou « , ») quand elle est donnée : le sujet, le corps
        ///   (HTML si Html) et les fichiers en pièces jointes. L'expéditeur est Expediteur, sinon l'adresse du profil de la tâche
        ///   (profil.mail de NoProfil), sinon l'adresse des messages du système (paramètre de base « mailsysteme ») ; le serveur
        ///   de courrier est le réglage RALRIFEN_SMTP du démarrage (« hôte:port », par défaut 127.0.0.1:25).
        /// Fichiers[i] est le fichier local, livré sous le nom Noms[i]. SupprimerFichiers : les fichiers locaux sont supprimés une fois
        /// livrés. Une erreur de livraison remonte à la tâche (qui est alors en erreur).
        /// </summary>
        protected void SendFiles(ContexteReplicateur ctx, VNWURL URL, string EmailAddress, string NoProfil, string Expediteur, string Sujet, string Corps,
            string[] Fichiers, string[] Noms, bool Html, bool SupprimerFichiers)
        {
            Fichiers = Fichiers ?? new string[0];
            Noms = Noms ?? new string[0];
            if (Noms.Length != Fichiers.Length)
                throw new ArgumentException(LoadPack.Translate("Chaque fichier à envoyer doit avoir son nom"));
            bool Livre = false;

            if (URL != null && !string.IsNullOrEmpty(URL.Host))
            {
                FtpClient Ftp = new FtpClient(ctx.Daemon.Config.Proxy);
                Ftp.URL = URL;
                Ftp.Login(ctx.ProgressTraitment);
                try
                {
                    for (int i = 0; i < Fichiers.Length; i++)
                    {
                        Ftp.Upload(ctx.ProgressTraitment, Fichiers[i], Noms[i]);
                        ctx.Logs.Info(LoadPack.StringFormat("Fichier {0} envoyé à {1}", Noms[i], URL.ToSecureString()));
                    }
                }
                finally
                {
                    Ftp.Close();
                }
                Livre = true;
            }
            else if (URL != null && !string.IsNullOrEmpty(URL.Path))
            {
                Directory.CreateDirectory(URL.Path);
                for (int i = 0; i < Fichiers.Length; i++)
                {
                    string Destination = Path.Combine(URL.Path, Noms[i]);
                    File.Copy(Fichiers[i], Destination, true);
                    ctx.Logs.Info(LoadPack.StringFormat("Fichier {0} déposé dans {1}", Noms[i], URL.Path));
                }
                Livre = true;
            }

            if (!string.IsNullOrWhiteSpace(EmailAddress))
            {
                _EnvoiCourriel(ctx, EmailAddress, NoProfil, Expediteur, Sujet, Corps, Fichiers, Noms, Html);
                Livre = true;
            }

            if (!Livre)
                ctx.Logs.Warning(LoadPack.StringFormat("Aucune destination (adresse ou courriel) n'est donnée : {0} fichier(s) non envoyé(s)", Fichiers.Length));
            else if (SupprimerFichiers)
                foreach (string Fichier in Fichiers)
                    File.Delete(Fichier);
        }

        void _EnvoiCourriel(ContexteReplicateur ctx, string EmailAddress, string NoProfil, string Expediteur, string Sujet, string Corps,
            string[] Fichiers, string[] Noms, bool Html)
        {
            string De = (Expediteur ?? "").Trim();
            if (De == "" && !string.IsNullOrEmpty(NoProfil))
                De = Convert.ToString(ctx.SQLReader(string.Format("SELECT mail FROM profil WHERE no_profil = '{0}' AND quarantaine = 0", StringSQL.AddSlash(NoProfil)))).Trim();
            if (De == "")
                De = Convert.ToString(ctx.SQLReader("SELECT params_value FROM params_base WHERE params_key = 'mailsysteme'")).Trim();
            if (De == "")
                throw new UEG_Exception((int)ErrorType.UserBAD, LoadPack.StringFormat("Le message « {0} » ne peut pas être envoyé : l'adresse d'expédition des messages du système (paramètre mailsysteme) n'est pas renseignée", Sujet));

            using (MailMessage Message = new MailMessage())
            {
                Message.From = new MailAddress(De, LoadPack.ProductName, Encoding.UTF8);
                foreach (string Adresse in EmailAddress.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (Adresse.Trim() != "") Message.To.Add(new MailAddress(Adresse.Trim()));
                Message.Subject = Sujet ?? "";
                Message.SubjectEncoding = Encoding.UTF8;
                Message.Body = Html ? "<html><body>\r\n" + Corps + "</body></html>\r\n" : Corps ?? "";
                Message.BodyEncoding = Encoding.UTF8;
                Message.IsBodyHtml = Html;
                List<Stream> Flux = new List<Stream>();
                try
                {
                    for (int i = 0; i < Fichiers.Length; i++)
                    {
                        Stream F = File.OpenRead(Fichiers[i]);
                        Flux.Add(F);
                        Message.Attachments.Add(new Attachment(F, Noms[i]));
                    }
                    string Serveur = ServeurSMTP();
                    using (SmtpClient Client = CreerClient(Serveur))
                        Client.Send(Message);
                    ctx.Logs.Info(LoadPack.StringFormat("Message « {0} » envoyé par {1} à {2} avec {3} fichier(s)", Message.Subject, Serveur, Message.To.ToString(), Fichiers.Length));
                }
                finally
                {
                    foreach (Stream F in Flux) F.Dispose();
                }
            }
        }
    }
}
