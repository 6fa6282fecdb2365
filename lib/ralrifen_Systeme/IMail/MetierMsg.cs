using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Mail;
using System.Text;
using LoadResources;
using logger;
using RepGestionBase;
using TemplateObjet;

namespace ralrifen_Systeme.IMail
{
    /// <summary>
    /// Un message du système : un sujet et un corps (HTML, une ligne par AppendLine) que SystemSend envoie par courriel aux profils
    /// abonnés à ce type d'information. Les abonnements sont dans la table abonnement_infosyst (no_profil, typeinfosyst), l'adresse
    /// de chaque profil dans profil.mail, l'adresse d'expédition dans le paramètre de la base « mailsysteme » (params_base) ; le nom
    /// affiché de l'expéditeur est le produit donné au message. Le serveur de courrier (SMTP) est le réglage RALRIFEN_SMTP du
    /// démarrage (« hôte:port », par défaut 127.0.0.1:25).
    /// </summary>
    public partial class MetierMsg
    {
        /// <summary>Le serveur de courrier quand RALRIFEN_SMTP n'est pas donné : celui de cette machine.</summary>
        const string ServeurSMTPParDefaut = "127.0.0.1:25";

        readonly string _Produit;
        readonly string _Sujet;
        readonly StringBuilder _Corps = new StringBuilder();

        /// <param name="Produit">Le nom de l'expéditeur (le produit, le site…).</param>
        /// <param name="Sujet">Le sujet du message.</param>
        public MetierMsg(string Produit, string Sujet)
        {
            _Produit = Produit ?? "";
            _Sujet = Sujet ?? "";
        }

        /// <summary>Ajoute une ligne au corps du message (texte ou HTML).</summary>
        public void AppendLine(string Ligne)
        {
            _Corps.Append(Ligne).Append("<br />\r\n");
        }

        /// <summary>
        /// Envoie le message aux profils abonnés au type d'information (sans abonné, rien n'est envoyé). Une adresse de profil
        /// illisible est écrite au journal et laissée de côté ; une erreur du serveur de courrier remonte à l'appelant.
        /// </summary>
        public void SystemSend(ContexteMetier ctx, TypeInfoSyst TypeInfoSyst)
        {
            List<MailAddress> Destinataires = new List<MailAddress>();
            ctx.SQLReader(string.Format(CultureInfo.InvariantCulture,
                "SELECT p.no_profil, p.mail FROM abonnement_infosyst AS a JOIN profil AS p ON (p.no_profil = a.no_profil) " +
                "WHERE a.typeinfosyst = {0} AND p.quarantaine = 0 AND p.mail <> '' ORDER BY p.no_profil", (int)TypeInfoSyst),
                Resultat =>
                {
                    string Adresse = Resultat.DataReader.GetString(1).Trim();
                    try
                    {
                        Destinataires.Add(new MailAddress(Adresse));
                    }
                    catch (FormatException)
                    {
                        ctx.Logs.Warning(LoadPack.StringFormat("L'adresse « {0} » du profil {1} n'est pas une adresse de courrier", Adresse, Resultat.DataReader.GetString(0)));
                    }
                });

            string Liste = EnumDescription.ReturnDescription(TypeInfoSyst);
            if (Destinataires.Count == 0)
            {
                ctx.Logs.Info(LoadPack.StringFormat("Message « {0} » non envoyé : aucun profil n'est abonné à la liste « {1} »", _Sujet, Liste));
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
                Message.Headers.Add("X-Ralrifen-InfoSyst", TypeInfoSyst.ToString());
                AjouterPiecesJointes(Message);

                string Serveur = ServeurSMTP();
                using (SmtpClient Client = CreerClient(Serveur))
                    Client.Send(Message);
                ctx.Logs.Info(LoadPack.StringFormat("Message « {0} » (liste « {1} ») envoyé par {2} à {3}", _Sujet, Liste, Serveur, Message.To.ToString()));
            }
        }

        /// <summary>Le serveur de courrier du réglage RALRIFEN_SMTP (« hôte:port »).</summary>
        internal static string ServeurSMTP()
        {
            string Serveur = Environment.GetEnvironmentVariable("RALRIFEN_SMTP");
            return string.IsNullOrWhiteSpace(Serveur) ? ServeurSMTPParDefaut : Serveur.Trim();
        }

        internal static SmtpClient CreerClient(string Serveur)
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
    }
}
