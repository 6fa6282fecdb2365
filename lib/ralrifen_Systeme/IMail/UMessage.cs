using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using LoadResources;
using RepGestionBase;
using RepGestionBase.Utilitaire.IMessage;
using ralrifen_Systeme.Utilitaire;

namespace RepGestionBase.Utilitaire.IMessage
{
    /// <summary>Une pièce jointe d'un message à un client (UMessage) : un fichier, son nom et son type.</summary>
    public class UMessageAttachment
    {
        public string DataFilename { get; private set; }
        public string Name { get; private set; }
        public string ContentType { get; private set; }
        /// <summary>Le fichier est temporaire : il est effacé une fois le message qui le porte envoyé.</summary>
        public bool DeleteAfterSend { get; private set; }

        /// <summary>La pièce jointe du fichier (il doit exister) ; DeleteAfterSend : le fichier s'efface après l'envoi.</summary>
        public static UMessageAttachment CreateFromFile(string DataFilename, string Name, string ContentType, bool DeleteAfterSend)
        {
            if (string.IsNullOrEmpty(DataFilename) || !File.Exists(DataFilename))
                throw new FileNotFoundException(LoadPack.StringFormat("La pièce jointe « {0} » est introuvable", Name), DataFilename);
            return new UMessageAttachment
            {
                DataFilename = DataFilename,
                Name = string.IsNullOrEmpty(Name) ? Path.GetFileName(DataFilename) : Name,
                ContentType = string.IsNullOrEmpty(ContentType) ? "application/octet-stream" : ContentType,
                DeleteAfterSend = DeleteAfterSend,
            };
        }
    }

    /// <summary>Les numéros de téléphone des SMS : forme internationale et mobiles.</summary>
    public static class UMessageSMS
    {
        static readonly Dictionary<string, string> _Indicatifs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "FR", "33" }, { "BE", "32" }, { "CH", "41" }, { "LU", "352" }, { "MC", "377" }, { "DE", "49" }, { "ES", "34" }, { "IT", "39" },
            { "GB", "44" }, { "UK", "44" }, { "NL", "31" }, { "PT", "351" }, { "AT", "43" }, { "IE", "353" }, { "US", "1" }, { "CA", "1" },
            { "RE", "262" }, { "GP", "590" }, { "MQ", "596" }, { "GF", "594" }, { "YT", "262" }, { "NC", "687" }, { "PF", "689" },
        };

        /// <summary>
        /// Le numéro au format international (+indicatif chiffres) : un numéro national (0…) prend l'indicatif du pays (code ISO à deux
        /// lettres, ou culture « fr-FR ») ; "" si le numéro est vide ou que le pays n'a pas d'indicatif connu.
        /// </summary>
        public static string IntPhoneNumber(string Telephone, string CodeISO)
        {
            if (string.IsNullOrWhiteSpace(Telephone)) return "";
            string t = Telephone.Trim();
            StringBuilder Chiffres = new StringBuilder();
            foreach (char c in t) if (char.IsDigit(c)) Chiffres.Append(c);
            string n = Chiffres.ToString();
            if (n == "") return "";
            if (t.StartsWith("+")) return "+" + n;
            if (n.StartsWith("00")) return "+" + n.Substring(2);
            string Pays = (CodeISO ?? "").Trim();
            int i = Pays.IndexOf('-');
            if (i >= 0) Pays = Pays.Substring(i + 1);
            string Indicatif;
            if (!_Indicatifs.TryGetValue(Pays, out Indicatif)) return "";
            return "+" + Indicatif + n.TrimStart('0');
        }

        /// <summary>Vrai si le numéro international peut recevoir un SMS (en France, un mobile : +336 ou +337).</summary>
        public static bool IsCompatible(string Numero)
        {
            if (string.IsNullOrEmpty(Numero) || !Numero.StartsWith("+")) return false;
            string n = Numero.Substring(1);
            if (n.Length < 8 || n.Length > 15 || !n.All(char.IsDigit)) return false;
            if (n.StartsWith("33")) return n.Length == 11 && (n[2] == '6' || n[2] == '7');
            return true;
        }
    }
}

namespace ralrifen_Systeme.IMail
{
    /// <summary>
    /// Un message à un client, par courriel et/ou par SMS : chaque destinataire est « mail://Nom &lt;adresse&gt; » (ou une adresse
    /// seule) ou « sms://+33… ». Send envoie le sujet et le corps HTML (BigBody) avec les pièces jointes aux destinataires courriel
    /// par le serveur de courrier (réglage RALRIFEN_SMTP), et le texte court (SmallBody) aux numéros par la passerelle SMS
    /// (réglage RALRIFEN_SMS). Les pièces jointes temporaires sont effacées après l'envoi.
    /// </summary>
    public class UMessage
    {
        readonly List<string> _Courriels = new List<string>();
        readonly List<string> _Numeros = new List<string>();
        readonly List<UMessageAttachment> _PiecesJointes = new List<UMessageAttachment>();

        public string Subject = "";
        /// <summary>Le corps du courriel (HTML).</summary>
        public string BigBody = "";
        /// <summary>Le texte du SMS.</summary>
        public string SmallBody = "";

        public void AddRecipient(string Destinataire)
        {
            if (string.IsNullOrWhiteSpace(Destinataire)) return;
            string d = Destinataire.Trim();
            if (d.StartsWith("sms://", StringComparison.OrdinalIgnoreCase)) _Numeros.Add(d.Substring(6).Trim());
            else if (d.StartsWith("mail://", StringComparison.OrdinalIgnoreCase)) _Courriels.Add(d.Substring(7).Trim());
            else _Courriels.Add(d);
        }

        /// <summary>Ajoute les destinataires d'une liste séparée par des virgules ou des points-virgules.</summary>
        public void AddRecipients(string Destinataires)
        {
            foreach (string d in (Destinataires ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                AddRecipient(d);
        }

        public void AddAttachment(UMessageAttachment PieceJointe)
        {
            if (PieceJointe != null) _PiecesJointes.Add(PieceJointe);
        }

        /// <summary>Envoie le message de la part de l'expéditeur (« Nom &lt;adresse&gt; » ou une adresse).</summary>
        public void Send(ContexteMetier ctx, string Expediteur)
        {
            try
            {
                if (_Courriels.Count > 0)
                {
                    using (MailMessage Message = new MailMessage())
                    {
                        Message.From = Adresse(Expediteur);
                        foreach (string c in _Courriels)
                            Message.To.Add(Adresse(c));
                        Message.Subject = Subject ?? "";
                        Message.SubjectEncoding = Encoding.UTF8;
                        Message.Body = BigBody ?? "";
                        Message.BodyEncoding = Encoding.UTF8;
                        Message.IsBodyHtml = true;
                        foreach (UMessageAttachment P in _PiecesJointes)
                            Message.Attachments.Add(new Attachment(P.DataFilename, P.ContentType) { Name = P.Name });
                        string Serveur = CronTache.ServeurSMTP();
                        using (SmtpClient Client = CronTache.CreerClient(Serveur))
                            Client.Send(Message);
                        ctx.Logs.Info(LoadPack.StringFormat("Courriel « {0} » envoyé par {1} à {2}", Message.Subject, Serveur, Message.To.ToString()));
                    }
                }
                if (_Numeros.Count > 0 && !string.IsNullOrWhiteSpace(SmallBody))
                {
                    SendSMS Passerelle = new SendSMS(ctx);
                    SendSMS.Travail Travail = Passerelle.CreateTravail(SmallBody.Trim());
                    foreach (string n in _Numeros) Travail.AddDestinataire(n);
                    Passerelle.Envoyer(Travail);
                    foreach (KeyValuePair<string, string> e in Travail.Erreurs)
                        ctx.Logs.Warning(LoadPack.StringFormat("SMS non envoyé au {0} : {1}", e.Key, e.Value));
                }
            }
            finally
            {
                foreach (UMessageAttachment P in _PiecesJointes.Where(p => p.DeleteAfterSend))
                    try { File.Delete(P.DataFilename); } catch (IOException) { }
            }
        }

        static MailAddress Adresse(string Texte)
        {
            string t = (Texte ?? "").Trim();
            int i = t.LastIndexOf('<');
            if (i >= 0 && t.EndsWith(">"))
                return new MailAddress(t.Substring(i + 1, t.Length - i - 2).Trim(), t.Substring(0, i).Trim(), Encoding.UTF8);
            return new MailAddress(t);
        }
    }
}
