/*
 * Tests the embedded HTTP server through ServeurDeTest, which listens on a free loopback port and
 * is driven with raw HTTP/1.1 text over TcpClient. Replies are split by Reponse.Lire. Each test
 * starts its server with Demarrer, registering resources first, and disposes it at the end of a
 * using block, which stops it and deletes its folder. The tests cover disk, zip and built-in
 * resources, conditional and range requests, compression, dynamic pages with form and chunked
 * bodies, errors, Basic authentication, pipelined keep-alive, non-HTTP first bytes, sessions, IP
 * bans, link types, statistics, UPnP mappings and the render cache.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EmbeddedHttpServer;
using EmbeddedHttpServer.Constants;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Exceptions;
using EmbeddedHttpServer.Utils;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Ralrifen.Tests.Http
{
    public class HttpServeurTests
    {
        /// <summary>
        /// The publier callback runs before Start, so resources and the session manager are in
        /// place before the first connection arrives.
        /// </summary>
        static ServeurDeTest Demarrer(Action<ServeurDeTest> publier)
        {
            var s = new ServeurDeTest();
            publier(s);
            s.Start(false);
            return s;
        }

        [Fact]
        public void Ressources_statiques_du_disque_d_un_zip_et_du_manifeste()
        {
            // A unique temporary site, deleted in the finally block even when an assertion fails.
            string site = Path.Combine(Path.GetTempPath(), "t5-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "sous"));
            File.WriteAllText(Path.Combine(site, "index.html"), "Bonjour é\n");
            // Extra spaces and a comment, so the test can check that the CSS comes back as
            // "body{color:#f00}".
            File.WriteAllText(Path.Combine(site, "style.css"), "body {  color : red ;  }\n/* note */\n");
            // Written without a newline; the assertions show that text is served with a trailing
            // "\n".
            File.WriteAllText(Path.Combine(site, "sous", "a.txt"), "dans le dossier");
            using (var image = new Bitmap(200, 100)) image.Save(Path.Combine(site, "image.png"), ImageFormat.Png);
            var zip = new MemoryStream();
            // IsStreamOwner is false so that disposing the zip writer leaves the MemoryStream
            // open. It is rewound before the server reads it.
            using (var z = new ZipOutputStream(zip) { IsStreamOwner = false })
            {
                z.PutNextEntry(new ZipEntry("dossier/"));
                z.PutNextEntry(new ZipEntry("dossier/z.txt"));
                // The six bytes of "du zip".
                z.Write(Encoding.UTF8.GetBytes("du zip"), 0, 6);
            }
            zip.Position = 0;
            try
            {
                using (var s = Demarrer(x => { x.AddResourcesFromDisk("/disque", site); x.AddResourcesFromZip("/zip", new ZipInputStream(zip)); }))
                {
                    var html = s.Get("/disque/index.html");
                    Assert.Equal(200, html.Code);
                    Assert.Equal("text/html;charset=utf-8", html["Content-Type"]);
                    Assert.Equal("Bonjour é\n", html.Texte);
                    Assert.Equal("dans le dossier\n", s.Get("/disque/sous/a.txt").Texte);
                    Assert.Equal("du zip\n", s.Get("/zip/dossier/z.txt").Texte);
                    Assert.Equal("body{color:#f00}", s.Get("/disque/style.css").Texte.Trim());

                    // A built-in resource. Its default packed form must be over 50000 bytes and
                    // under half the size returned with packed=0.
                    var js = s.Get("/core/resources/jquery-2.js");
                    Assert.Equal("application/x-javascript", js["Content-Type"]);
                    int brut = s.Get("/core/resources/jquery-2.js?packed=0").Corps.Length;
                    Assert.True(js.Corps.Length > 50000 && js.Corps.Length < brut / 2, js.Corps.Length + " / " + brut);
                    Assert.Equal(200, s.Get("/core/resources/ui-lightness/images/ui-icons_222222_256x240.png").Code);

                    // Get takes a full "METHOD /path" when the text does not start with "/".
                    // Content-Length gives the file size, but no body is sent.
                    var tete = s.Get("HEAD /disque/image.png");
                    Assert.Equal(200, tete.Code);
                    Assert.Equal("image/png", tete["Content-Type"]);
                    Assert.Equal(new FileInfo(Path.Combine(site, "image.png")).Length.ToString(), tete["Content-Length"]);
                    Assert.Empty(tete.Corps);
                    // A size of 32 scales the 200×100 image so that its longer side is 32.
                    using (var petite = Image.FromStream(new MemoryStream(s.Get("/disque/image.png?size=32").Corps)))
                        Assert.Equal(32, Math.Max(petite.Width, petite.Height));
                }
            }
            finally { Directory.Delete(site, true); }
        }

        [Fact]
        public void Cache_plages_et_compression()
        {
            // 300000 bytes, each equal to its index mod 256. The factory returns a new stream for
            // each request.
            byte[] donnees = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            using (var s = Demarrer(x => x.AddResource(new HttpResourceFromStream("/d.bin", null, () => new MemoryStream(donnees))))) 
            {
                var r = s.Get("/d.bin");
                Assert.Equal(donnees, r.Corps);
                // A matching ETag or Last-Modified gives 304, while a different ETag gives the
                // full 200.
                Assert.Equal(304, s.Get("/d.bin", "If-None-Match: " + r["ETag"]).Code);
                Assert.Equal(304, s.Get("/d.bin", "If-Modified-Since: " + r["Last-Modified"]).Code);
                Assert.Equal(200, s.Get("/d.bin", "If-None-Match: autre").Code);

                // Ranges are inclusive: 10-19 is 10 bytes, and Content-Range adds the total
                // length.
                var plage = s.Get("/d.bin", "Range: bytes=10-19");
                Assert.Equal(206, plage.Code);
                Assert.Equal("bytes 10-19/300000", plage["Content-Range"]);
                Assert.Equal(donnees.Skip(10).Take(10).ToArray(), plage.Corps);
                Assert.Equal(donnees.Take(200000).ToArray(), s.Get("/d.bin", "Range: bytes=0-199999").Corps);
                // Two ranges produce multipart/byteranges. The boundary starts after the 31
                // characters of "multipart/byteranges; boundary=".
                var parties = s.Get("/d.bin", "Range: bytes=0-1,10-11");
                Assert.StartsWith("multipart/byteranges; boundary=", parties["Content-Type"]);
                string limite = parties["Content-Type"].Substring(31);
                // Bytes 10 and 11 are 0x0A and 0x0B, which appear as "\n\v" before the closing
                // boundary.
                Assert.EndsWith("\r\nContent-Range: bytes 10-11/300000\r\n\r\n\n\v\r\n--" + limite + "--\r\n", parties.Texte);
                // A start past the end, or past the data length, is answered with 416.
                Assert.Equal(416, s.Get("/d.bin", "Range: bytes=4000-3000").Code);
                Assert.Equal(416, s.Get("/d.bin", "Range: bytes=400000-400100").Code);
            }
            // A 3000-character body, compressed according to Accept-Encoding. Each encoding is
            // checked by decompressing it.
            using (var s = Demarrer(x => x.AddResource(new HttpDynamicResource("/t", rep => rep.Write(new string('a', 3000))))))
            {
                var gz = s.Get("/t", "Accept-Encoding: gzip");
                Assert.Equal("gzip", gz["Content-Encoding"]);
                Assert.Equal(new string('a', 3000), new StreamReader(new GZipStream(new MemoryStream(gz.Corps), CompressionMode.Decompress)).ReadToEnd());
                var df = s.Get("/t", "Accept-Encoding: deflate");
                Assert.Equal("deflate", df["Content-Encoding"]);
                Assert.Equal(new string('a', 3000), new StreamReader(new DeflateStream(new MemoryStream(df.Corps), CompressionMode.Decompress)).ReadToEnd());
            }
        }

        [Fact]
        public void Pages_dynamiques_corps_erreurs_et_authentification()
        {
            using (var s = Demarrer(x =>
            {
                x.AddResource(new HttpDynamicResource("/lire", r =>
                {
                    // Echoes the a and b parameters and whatever body remains readable.
                    string corps = r.Request.ContentStream == null ? "" : new StreamReader(r.Request.ContentStream).ReadToEnd();
                    r.ContentType = "text/plain";
                    r.Write("a={0} b={1} corps={2}", r.Request.QueryData["a"], r.Request.QueryData["b"], corps);
                }));
                x.AddResource(new HttpDynamicResource("/boum", r => { throw new InvalidOperationException("boum"); }));
                x.AddResource(new HttpDynamicResource("/interdit", r => { throw new HttpErrorException(HttpResponseCode.Forbidden); }));
            }))
            {
                // "b=2&a=%33" is 9 bytes. It is decoded into QueryData, where a=3 from the body
                // wins over a=1 from the query, and nothing is left for the content stream.
                var post = s.Envoyer("POST /lire?a=1 HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 9\r\n\r\nb=2&a=%33")[0];
                Assert.Equal("a=3 b=2 corps=", post.Texte);
                // The chunks are 5 bytes "bonjo" and 3 bytes "ur!", and the ";x=y" extension is
                // ignored. The reassembled body is "bonjour!".
                var blocs = s.Envoyer("POST /lire HTTP/1.1\r\nContent-Type: text/plain\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nbonjo\r\n3;x=y\r\nur!\r\n0\r\n\r\n")[0];
                Assert.Equal("a= b= corps=bonjour!", blocs.Texte);
                Assert.Equal("a=4 b= corps=", s.Envoyer("GET http://localhost/lire?a=4 HTTP/1.1\r\nHost: localhost\r\n\r\n")[0].Texte);   // URI absolue, puis Host

                Assert.Equal(404, s.Get("/rien").Code);
                // An unhandled exception becomes a 500 page that shows its message.
                // HttpErrorException sets the status it carries.
                var erreur = s.Get("/boum");
                Assert.Equal(500, erreur.Code);
                Assert.Contains("<p class='fe-titre'>boum</p>", erreur.Texte);
                Assert.Equal(403, s.Get("/interdit").Code);

                // The earlier requests had no Authorization header and got 200. A wrong password
                // gives 401 with the realm challenge, and "secret" is accepted by ServeurDeTest.
                var refus = s.Get("/lire", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:faux")));
                Assert.Equal(401, refus.Code);
                Assert.Equal("Basic realm=\"vos identifiants sont requis\"", refus["WWW-Authenticate"]);
                Assert.Equal(200, s.Get("/lire", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret"))).Code);
            }
        }

        [Fact]
        public void Connexion_maintenue_requetes_enchainees_et_autre_protocole()
        {
            byte[] recu = null;
            using (var s = Demarrer(x => x.AddResource(new HttpDynamicResource("/n", r => r.Write(r.Request.QueryData["n"])))))
            {
                // The handler receives the bytes already read and closes the link, which ends the
                // client's read.
                s.CompatibilityRequired += a => { recu = a.BufferRead; a.TcpLnk.Close(); };
                // Three requests in one write. The last has no keep-alive, so the server closes
                // after it, and that close ends Envoyer's read loop.
                var reponses = s.Envoyer("GET /n?n=1 HTTP/1.1\r\nConnection: keep-alive\r\n\r\nGET /n?n=2 HTTP/1.1\r\nConnection: keep-alive\r\n\r\nGET /n?n=3 HTTP/1.1\r\n\r\n");
                Assert.Equal(new[] { "1", "2", "3" }, reponses.Select(r => r.Texte));
                Assert.Null(reponses[0]["Connection"]);
                Assert.Equal("close", reponses[2]["Connection"]);

                using (var client = new TcpClient("127.0.0.1", s.Port))
                {
                    // Four bytes that do not start an HTTP request, so the server hands the
                    // connection to CompatibilityRequired.
                    client.GetStream().Write(new byte[] { 0x16, 0x03, 0x01, 0x00 }, 0, 4);
                    client.ReceiveTimeout = 10000;
                    // Read returning 0 means the peer closed the connection.
                    Assert.Equal(0, client.GetStream().Read(new byte[10], 0, 10));
                }
                Assert.Equal(new byte[] { 0x16, 0x03, 0x01, 0x00 }, recu);
            }
        }

        [Fact]
        public void Sessions_par_cookie_ou_parametre()
        {
            var sessions = new VirtualSessionsManager();
            using (var s = Demarrer(x =>
            {
                x.SetSessionManager(sessions);
                // Registers a new session on the response and writes its ID. The assertion below
                // shows that this sets a SESSION_ID cookie with Path=/.
                x.AddResource(new HttpDynamicResource("/ouvrir", r => { var v = new VirtualSession(); sessions.RegisterSession(v, r); r.Write(v.ID); }));
                x.AddResource(new HttpDynamicResource("/qui", r => r.Write(r.Request.Session == null ? "personne" : r.Request.Session.ID)));
            }))
            {
                var ouverte = s.Get("/ouvrir");
                string id = ouverte.Texte;
                Assert.Equal("SESSION_ID=" + id + "; Path=/", ouverte["Set-Cookie"]);
                // The session is found from the cookie even among other cookies, or from the
                // sessionId parameter.
                Assert.Equal(id, s.Get("/qui", "Cookie: autre=1; SESSION_ID=" + id).Texte);
                Assert.Equal(id, s.Get("/qui?sessionId=" + id).Texte);
                sessions.DestroySession(id);
                // After DestroySession, the same ID resolves to no session.
                Assert.Equal("personne", s.Get("/qui?sessionId=" + id).Texte);
            }
        }

        [Fact]
        public void Bannissement_et_type_de_lien()
        {
            using (var s = Demarrer(x => x.AddResource(new HttpDynamicResource("/lien", r => r.Write(r.Request.LinkType.ToString())))))
            {
                Assert.Equal("Local", s.Get("/lien").Texte);
                using (var ouverte = new TcpClient("127.0.0.1", s.Port))
                {
                    var flux = ouverte.GetStream();
                    // 46 is the byte length of this request: 20 + 24 + 2.
                    flux.Write(Encoding.ASCII.GetBytes("GET /lien HTTP/1.1\r\nConnection: keep-alive\r\n\r\n"), 0, 46);
                    ouverte.ReceiveTimeout = 10000;
                    string lu = "";
                    // Reads until the end of the chunked reply, keeping the connection open.
                    while (!lu.EndsWith("0\r\n\r\n")) { var b = new byte[1000]; lu += Encoding.ASCII.GetString(b, 0, flux.Read(b, 0, 1000)); }
                    // Banning the address also closes the connection that is already open, so the
                    // next read returns 0.
                    s.BanIP(IPAddress.Loopback, TimeSpan.FromMinutes(1));
                    Assert.Equal(0, flux.Read(new byte[1000], 0, 1000));
                }
                using (var banni = new TcpClient("127.0.0.1", s.Port))
                {
                    banni.ReceiveTimeout = 10000;
                    // A new connection from the banned address is closed straight away.
                    Assert.Equal(0, banni.GetStream().Read(new byte[1], 0, 1));
                }
                s.UnbanIP(IPAddress.Loopback);
                Assert.Equal("Local", s.Get("/lien").Texte);

                // An address in the documentation range is WAN, and an IPv6 link-local address is
                // LAN.
                Assert.Equal(LinkType.WAN, s.GetLinkType(IPAddress.Parse("203.0.113.7")));
                Assert.Equal(LinkType.LAN, s.GetLinkType(IPAddress.Parse("fe80::1234")));
                // The first non-loopback IPv4 address that has a mask. The server classes its own
                // address as Host.
                var carte = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address) && u.IPv4Mask != null);
                if (carte != null)
                {
                    Assert.Equal(LinkType.Host, s.GetLinkType(carte.Address));
                    byte[] voisin = carte.Address.GetAddressBytes();
                    // Flips the lowest bit of the last octet. LAN is asserted only when that bit
                    // lies in the host part of the mask; for example, .10 under /24 becomes .11.
                    voisin[3] ^= 1;
                    if ((voisin[3] & ~carte.IPv4Mask.GetAddressBytes()[3]) != 0)
                        Assert.Equal(LinkType.LAN, s.GetLinkType(new IPAddress(voisin)));
                }
            }
        }

        [Fact]
        public void Statistiques_par_liaison_et_par_type_de_lien()
        {
            using (var s = Demarrer(x => x.AddResource(new HttpDynamicResource("/x", r => r.Write(new string('x', 1000))))))
            {
                var avant = s.GetStatistics();
                s.Get("/x");
                var apres = s.GetStatistics();
                // Subtracting two snapshots isolates this one request. More than 1000 bytes are
                // written for the body, the request is read in, and nothing comes from WAN.
                var ecart = apres - avant;
                Assert.True(ecart[LinkType.Local].Written > 1000 && ecart[LinkType.Local].Readed > 20, ecart[LinkType.Local].ToString());
                Assert.Equal(0, ecart[LinkType.WAN].Readed);
                var liaison = apres.ListenAddresses.Single(l => l.Port == s.Port);
                // All traffic goes over loopback to this single binding, so the per-binding and
                // Local counters agree.
                Assert.Equal(apres[LinkType.Local].Written, apres[liaison].Written);
                s.ResetStatistics();
                Assert.Equal(0, s.GetStatistics()[liaison].Written);
            }
        }

        [Fact]
        public void UPnP_ouvre_les_ports_sur_la_box_et_les_referme()
        {
            // SSDPEndPoint is static, so it is restored in the finally block to keep other code
            // off the stub.
            var ancienne = UPNPBoxManager.SSDPEndPoint;
            using (var box = new Stubs.BoxUPnP(0, Remplacant.PortLibre()))
            using (var s = new ServeurDeTest())
            {
                UPNPBoxManager.SSDPEndPoint = box.SSDPEndPoint;
                try
                {
                    s.SetUPNPAutoConfig(false, "ralrifen test");
                    s.Start(false);
                    // Mappings are made in the background, so this polls for up to 100 × 100 ms.
                    for (int i = 0; i < 100 && box.Mappings.IsEmpty; i++) Thread.Sleep(100);
                    Assert.Equal("127.0.0.1:" + s.Port + " ralrifen test", box.Mappings[s.Port]);
                    s.Stop(false);
                    // Stop removes the port mapping from the box.
                    Assert.True(box.Mappings.IsEmpty);
                }
                finally { UPNPBoxManager.SSDPEndPoint = ancienne; }
            }
        }

        [Fact]
        public void Cache_de_rendu_construit_une_fois()
        {
            int constructions = 0;
            using (var s = Demarrer(x => x.AddResource(new HttpDynamicResource("/rendu", r =>
                x.CacheManager.SendToResponse(r, "page", a => { constructions++; var b = Encoding.UTF8.GetBytes("rendu " + constructions); a.OutStream.Write(b, 0, b.Length); })))))
            {
                Assert.Equal("rendu 1", s.Get("/rendu").Texte);
                var deuxieme = s.Get("/rendu");
                Assert.Equal("rendu 1", deuxieme.Texte);
                // "rendu 1" is 7 bytes, which is both the served length and the cache size.
                Assert.Equal("7", deuxieme["Content-Length"]);
                Assert.Equal(7, s.CacheManager.CacheSize);
                // Invalidate drops the entry, so the next request builds "rendu 2".
                s.CacheManager.Invalidate("page");
                Assert.Equal("rendu 2", s.Get("/rendu").Texte);
            }
        }
    }
}
