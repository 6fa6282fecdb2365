using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;

namespace Ralrifen.Tests.Http
{
    /// <summary>Un serveur HTTP embarqué sur 127.0.0.1 (port libre, dossier temporaire à lui) ; le mot de passe « secret » est accepté en Basic.</summary>
    public class ServeurDeTest : HttpServer, IDisposable
    {
        /// <summary>
        /// Unique for each instance; created in the constructor and deleted in Dispose.
        /// </summary>
        public readonly string Dossier = Path.Combine(Path.GetTempPath(), "t5-" + Guid.NewGuid().ToString("N"));

        public ServeurDeTest() : base("test")
        {
            Directory.CreateDirectory(Dossier);
            Configuration.BindAddressesList = "http://127.0.0.1:" + Remplacant.PortLibre();
            Configuration.TmpDirPath = Dossier;
        }

        /// <summary>
        /// Taken from the first address being listened on, so it is only available after Start.
        /// </summary>
        public int Port { get { return CurrentlyListenOn[0].Port; } }

        protected override bool OnRequestAuthorization(HttpResponse response, string user, string password)
        {
            return password == "secret";
        }

        /// <summary>GET (ou la méthode donnée par « HEAD /x ») avec des lignes d'en-tête en plus.</summary>
        public Reponse Get(string chemin, params string[] entetes)
        {
            // Text that does not start with "/" is used as a full "METHOD /path" line. Each extra
            // header gets its CRLF, and a blank line ends the header block.
            string ligne = chemin.StartsWith("/") ? "GET " + chemin : chemin;
            return Envoyer(ligne + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" + string.Concat(Array.ConvertAll(entetes, e => e + "\r\n")) + "\r\n")[0];
        }

        /// <summary>Envoie des octets bruts sur une connexion et lit les réponses jusqu'à sa fermeture.</summary>
        public List<Reponse> Envoyer(string brut)
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                // A server that never closes makes the read throw after 10 seconds instead of
                // hanging.
                client.ReceiveTimeout = 10000;
                var flux = client.GetStream();
                byte[] octets = Encoding.UTF8.GetBytes(brut);
                flux.Write(octets, 0, octets.Length);
                var lu = new MemoryStream();
                // CopyTo returns only when the server closes the connection.
                flux.CopyTo(lu);
                return Reponse.Lire(lu.ToArray());
            }
        }

        public void Dispose()
        {
            Stop(false);
            Directory.Delete(Dossier, true);
        }
    }

    public class Reponse
    {
        public int Code;
        public string Entete;
        public byte[] Corps;
        public string Texte { get { return Encoding.UTF8.GetString(Corps); } }

        /// <summary>La valeur d'un en-tête, null s'il manque.</summary>
        public string this[string nom]
        {
            get
            {
                // Case-insensitive match on "Name: ". The status line is among the lines but does
                // not take that form.
                foreach (string l in Entete.Split(new[] { "\r\n" }, StringSplitOptions.None))
                    if (l.StartsWith(nom + ": ", StringComparison.OrdinalIgnoreCase)) return l.Substring(nom.Length + 2);
                return null;
            }
        }

        /// <summary>Découpe les réponses successives (corps par Content-Length ou en blocs ; 304 et HEAD n'en ont pas).</summary>
        public static List<Reponse> Lire(byte[] b)
        {
            var ret = new List<Reponse>();
            int i = 0;
            while (i < b.Length)
            {
                int fin = IndexOf(b, "\r\n\r\n", i);
                var r = new Reponse { Entete = Encoding.ASCII.GetString(b, i, fin - i) };
                // In "HTTP/1.1 200 OK", characters 9 to 11 hold the status code.
                r.Code = int.Parse(r.Entete.Substring(9, 3));
                i = fin + 4;
                var corps = new MemoryStream();
                if (r["Transfer-Encoding"] == "chunked")
                    for (int n; i < b.Length && (n = Convert.ToInt32(Encoding.ASCII.GetString(b, i, IndexOf(b, "\r\n", i) - i), 16)) >= 0; )
                    {
                        i = IndexOf(b, "\r\n", i) + 2;
                        corps.Write(b, i, n);
                        i += n + 2;
                        if (n == 0) break;
                    }
                else if (r["Content-Length"] != null && r.Code != 304)
                {
                    // Clamped to what arrived: a HEAD reply carries Content-Length but no body, so
                    // n becomes 0.
                    int n = Math.Min(int.Parse(r["Content-Length"]), b.Length - i);
                    corps.Write(b, i, n);
                    i += n;
                }
                r.Corps = corps.ToArray();
                ret.Add(r);
            }
            return ret;
        }

        /// <summary>
        /// Returns b.Length when the pattern is absent, so callers read up to the end instead of
        /// getting -1.
        /// </summary>
        static int IndexOf(byte[] b, string motif, int depuis)
        {
            byte[] m = Encoding.ASCII.GetBytes(motif);
            for (int i = depuis; i <= b.Length - m.Length; i++)
            {
                int j = 0;
                while (j < m.Length && b[i + j] == m[j]) j++;
                if (j == m.Length) return i;
            }
            return b.Length;
        }
    }
}
