// Stand-in for the SMS gateway (the operator's HTTP service) that ralrifen_Systeme.Utilitaire.SendSMS sends text messages
// through; the start's setting RALRIFEN_SMS gives its address (default http://127.0.0.1:7460/sms). It listens on 127.0.0.1
// only and keeps every message it takes, in memory and as one file per message in its folder, and answers from them:
//   POST /sms   (application/x-www-form-urlencoded: to=<number>&text=<text>) -> 200 "OK <id>", or 400 "ERR <reason>"
//   GET  /sms[?to=<number>]  -> one line per kept message: "<id>\t<date>\t<number>\t<text>" (line breaks of the text as \n)
//   GET  /sms/<id>           -> that message as it was kept, or 404 "ERR message inconnu"
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace Stubs
{
    /// <summary>Passerelle SMS de remplacement sur 127.0.0.1 : elle garde les SMS reçus dans son dossier.</summary>
    public class PasserelleSMS : IDisposable
    {
        /// <summary>Un SMS pris par la passerelle.</summary>
        public class SMS
        {
            public int Id;
            public DateTime Date;
            public string To = "";
            public string Text = "";
        }

        readonly HttpListener _Http = new HttpListener();
        readonly string _Dossier;
        readonly List<SMS> _Messages = new List<SMS>();
        int _Dernier;

        /// <summary>L'adresse à donner dans RALRIFEN_SMS.</summary>
        public readonly string Adresse;

        /// <param name="port">Le port d'écoute sur 127.0.0.1.</param>
        /// <param name="dossier">Le dossier où chaque SMS est gardé (fichier &lt;id&gt;.sms) ; les SMS qui y sont déjà sont repris.</param>
        public PasserelleSMS(int port, string dossier)
        {
            _Dossier = dossier;
            Directory.CreateDirectory(dossier);
            foreach (string fichier in Directory.GetFiles(dossier, "*.sms"))
            {
                SMS sms = Relire(fichier);
                if (sms == null) continue;
                _Messages.Add(sms);
                _Dernier = Math.Max(_Dernier, sms.Id);
            }
            _Messages.Sort((a, b) => a.Id.CompareTo(b.Id));
            Adresse = "http://127.0.0.1:" + port + "/sms";
            _Http.Prefixes.Add("http://127.0.0.1:" + port + "/sms/");
            _Http.Start();
            new Thread(Servir) { IsBackground = true }.Start();
        }

        /// <summary>Les SMS gardés, du plus ancien au plus récent.</summary>
        public SMS[] Messages
        {
            get { lock (_Messages) return _Messages.ToArray(); }
        }

        void Servir()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _Http.GetContext(); }
                catch (Exception) { return; }
                int statut;
                string reponse;
                try
                {
                    reponse = Traiter(c.Request, out statut);
                }
                catch (Exception ex)
                {
                    statut = 500;
                    reponse = "ERR " + ex.Message;
                }
                byte[] octets = Encoding.UTF8.GetBytes(reponse + "\n");
                c.Response.StatusCode = statut;
                c.Response.ContentType = "text/plain; charset=utf-8";
                c.Response.OutputStream.Write(octets, 0, octets.Length);
                c.Response.Close();
            }
        }

        string Traiter(HttpListenerRequest requete, out int statut)
        {
            statut = 200;
            string chemin = requete.Url.AbsolutePath.TrimEnd('/');
            if (requete.HttpMethod == "POST" && chemin == "/sms")
            {
                string corps;
                using (StreamReader sr = new StreamReader(requete.InputStream, Encoding.UTF8))
                    corps = sr.ReadToEnd();
                var champs = HttpUtility.ParseQueryString(corps, Encoding.UTF8);
                string to = (champs["to"] ?? "").Trim(), text = champs["text"] ?? "";
                string chiffres = to.StartsWith("+") ? to.Substring(1) : to;
                if (chiffres.Length < 6 || chiffres.Length > 15 || !chiffres.All(char.IsDigit))
                {
                    statut = 400;
                    return "ERR numéro invalide : " + to;
                }
                if (text.Trim() == "")
                {
                    statut = 400;
                    return "ERR texte vide";
                }
                SMS sms;
                lock (_Messages)
                {
                    sms = new SMS { Id = ++_Dernier, Date = DateTime.Now, To = to, Text = text };
                    File.WriteAllText(Path.Combine(_Dossier, sms.Id.ToString("000000", CultureInfo.InvariantCulture) + ".sms"),
                        "To: " + sms.To + "\nDate: " + sms.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\n\n" + sms.Text, new UTF8Encoding(false));
                    _Messages.Add(sms);
                }
                Console.WriteLine("passerelle SMS : message {0} pour {1}", sms.Id, sms.To);
                return "OK " + sms.Id.ToString(CultureInfo.InvariantCulture);
            }
            if (requete.HttpMethod == "GET" && chemin == "/sms")
            {
                string to = requete.QueryString["to"];
                StringBuilder sb = new StringBuilder();
                foreach (SMS sms in Messages)
                    if (to == null || sms.To == to.Trim())
                        sb.Append(sms.Id).Append('\t').Append(sms.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\t')
                          .Append(sms.To).Append('\t').Append(sms.Text.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n")).Append('\n');
                return sb.ToString().TrimEnd('\n');
            }
            int id;
            if (requete.HttpMethod == "GET" && chemin.StartsWith("/sms/") && int.TryParse(chemin.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            {
                SMS sms = Messages.FirstOrDefault(m => m.Id == id);
                if (sms != null)
                    return "To: " + sms.To + "\nDate: " + sms.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\n\n" + sms.Text;
                statut = 404;
                return "ERR message inconnu";
            }
            statut = 404;
            return "ERR demande inconnue : " + requete.HttpMethod + " " + chemin;
        }

        static SMS Relire(string fichier)
        {
            int id;
            if (!int.TryParse(Path.GetFileNameWithoutExtension(fichier), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return null;
            string contenu = File.ReadAllText(fichier, Encoding.UTF8);
            int fin = contenu.IndexOf("\n\n", StringComparison.Ordinal);
            if (fin < 0) return null;
            SMS sms = new SMS { Id = id, Text = contenu.Substring(fin + 2) };
            foreach (string ligne in contenu.Substring(0, fin).Split('\n'))
            {
                if (ligne.StartsWith("To: ")) sms.To = ligne.Substring(4);
                else if (ligne.StartsWith("Date: ")) DateTime.TryParseExact(ligne.Substring(6), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out sms.Date);
            }
            return sms;
        }

        public void Dispose()
        {
            _Http.Close();
        }

        /// <summary>PasserelleSMS [port] [dossier] : tourne jusqu'à la fin de l'entrée standard (sans entrée standard, jusqu'à son arrêt).</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 7460;
            string dossier = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "ralrifen-sms");
            using (var passerelle = new PasserelleSMS(port, dossier))
            {
                Console.WriteLine("passerelle SMS de remplacement sur {0}, messages gardés dans {1} ({2} déjà)", passerelle.Adresse, dossier, passerelle.Messages.Length);
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
