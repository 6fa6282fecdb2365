// Stand-in for the server of an iCatalog (IPS) web shop, the other end of the GARLEVEX protocol (version 2) that the ERP's
// sydaZo.GARLEVEX speaks (ipsPushToServer / ipsSite push the ERP's data to it, ipsPopFromServer pulls the web events from it).
// A site row points at it through its own configuration: si_site.main_domain_name = "127.0.0.1:<port>" (the client adds
// http:// and "core/io/"), si_site.auth_id = the AuthID given here. It listens on 127.0.0.1 only, keeps what it is pushed
// (in memory and in <folder>/site.xml) and queues the web events it is given until the ERP pops and confirms them.
//
// Protocol (every answer is text: a status line, then its argument):
//   POST /core/io/  (form fields action, v=2, sdv, token, …)
//     token = lower-case hex MD5(UTF-8(key + data + action + LicenceID + AuthID)), data = the "data" field for push, "" otherwise,
//     key = the export key this server published. A token made with another key (a new client starts with "") gets
//     "NEW CHALLENGE\n<key>" (the client takes the key, whose first 16 bytes are also its AES IV, and sends again); a token that
//     no key explains (wrong AuthID or licence) gets "KO\nBAD TOKEN".
//     action=revisionsList          -> "OK\n" + one line "<ipsName>:<tag>" per kind of data held (tag "<ticks>-<id>" or 0)
//     action=prepareFullPush method=0 (total) | 1 (data only, the "config" entries kept)
//                                   -> "OK\n": the revisions go back to 0 and what is held is marked stale
//     action=push opt=<bits> data=<message>
//                                   message = Base64(AES-128-CBC(GZip(XML))) (AES if opt&2: key = first 16 bytes of the AuthID,
//                                   IV = first 16 of the export key; GZip if opt&1);
//                                   XML = <revisions><revision id="tag"><ipsName [trash="1"]><field>value|(DBNULL)</field>…</ipsName>…
//                                   -> "OK\n" (rows kept / trashed, the kind's revision set to the last tag other than 0), or
//                                   "KOK\n(kind:id,id)…" when rows refer to rows it does not hold (nothing is kept: the client sends
//                                   the missing rows by id, then the same message again)
//     action=finishFullPush         -> "OK\n": what stayed stale since prepareFullPush is dropped
//     action=check name=<ipsName> data=<ids, one per line> -> "OK\n" + the ids held
//   GET /core/io/?action=pop&protocol=2&pushMode=0&sdv&token&rid   (key: the import key; "NEW CHALLENGE\n<key>" as above)
//     waits up to the long-poll delay for events: "OK\n<count>\n<tag>\n<SOAPMsg XML>" with every event not yet confirmed,
//     or "OK\n0\n" if none came
//   GET /core/io/?action=confirm&tag=<tag>&sdv&token -> "CONFIRMED\n": the events up to that tag are done
// Control (to give it web events and look at what it holds):
//   POST /controle/evenements   body: a SOAPMsg XML (<SOAPMsg><Requests><SOAPRequest xsi:type="…">…) -> "OK <count> <tag>"
//                               (each request is queued; an empty IdCde / NoMembre / NoAdresse / IdUserRating gets a site id,
//                               the same for the details of an order; the ids given are listed after the tag). The site's ids
//                               become the ERP's numbers: they are made like the ERP's own, (n << 14) | node, with node 16383,
//                               which no ERP base uses. An order without SQLDateTime gets the time it was given.
//   GET  /controle/evenements   -> one line per queued event: "<tag>\t<type>\t<confirmed 0|1>"
//   GET  /controle/donnees[?nom=<ipsName>] -> "<ipsName>\t<id>\tfield=value\t…" per row held (without nom: "<ipsName>\t<rows>\t<tag>")
//   POST /controle/oublier?nom=<ipsName>&id=<id>  -> forgets a row (the next push that refers to it gets a KOK)
//   GET  /controle/journal      -> one line per protocol request received ("push critmod 3", "prepareFullPush 0"…)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace Stubs
{
    /// <summary>Serveur de site iCatalog de remplacement (protocole GARLEVEX) sur 127.0.0.1.</summary>
    public class SiteICatalog : IDisposable
    {
        const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>Une rangée gardée : ses champs dans l'ordre reçu.</summary>
        class Rangee
        {
            public List<KeyValuePair<string, string>> Champs = new List<KeyValuePair<string, string>>();
            public bool Perimee;
        }

        /// <summary>Un événement du site en attente d'être pris (pop) puis confirmé par l'ERP.</summary>
        class Evenement
        {
            public long Tag;
            public string Type = "";
            public string Xml = "";
            public bool Confirme;
        }

        // Les références vérifiées à la réception : type, champ -> type de la rangée désignée. Celles où l'ERP envoie toujours la rangée
        // désignée quand il envoie celle qui la désigne (le site peut donc la réclamer) ; pas la hiérarchie du catalogue (tailles → grilles,
        // modèles → marques et sous-familles…), que l'ERP envoie sans s'assurer de ses liens.
        static readonly string[][] References =
        {
            new[] { "critmod", "no_modele", "modele" },
            new[] { "article", "no_critmod", "critmod" },
            new[] { "artmag", "no_critmod", "critmod" },
            new[] { "promosdetail", "no_promos", "promos" },
            new[] { "adresse", "no_client", "client" },
            new[] { "carte_fidelite", "no_client", "client" },
            new[] { "orderhead", "no_client", "client" },
            new[] { "orderdetail", "no_ext_orderhead", "orderhead" },
            new[] { "reglement", "no_ext_orderhead", "orderhead" },
            new[] { "colis", "no_ext_orderhead", "orderhead" },
            new[] { "colisdetail", "no_colis", "colis" },
            new[] { "detailgrilleports", "no_grilleports", "grilleports" },
            new[] { "userrating", "no_modele", "modele" },
            new[] { "userrating", "no_client", "client" },
        };

        readonly HttpListener _Http = new HttpListener();
        readonly string _Dossier;
        readonly object _Sync = new object();
        readonly Dictionary<string, Dictionary<string, Rangee>> _Donnees = new Dictionary<string, Dictionary<string, Rangee>>();
        readonly Dictionary<string, string> _Revisions = new Dictionary<string, string>();
        readonly List<Evenement> _Evenements = new List<Evenement>();
        readonly List<string> _Journal = new List<string>();
        readonly List<string> _ClesExport = new List<string>(), _ClesImport = new List<string>();
        long _DernierTag, _DernierId;

        /// <summary>Le numéro de licence de la base ERP et l'identifiant du site (si_site.auth_id) : ils signent chaque jeton.</summary>
        public readonly string LicenceID, AuthID;
        /// <summary>L'attente (ms) d'une écoute (pop) sans événement avant de répondre « OK\n0 ».</summary>
        public int AttentePop = 20000;
        /// <summary>Ce que l'ERP met dans si_site.main_domain_name pour ce site.</summary>
        public readonly string Domaine;

        public SiteICatalog(int port, string dossier, string licenceID, string authID)
        {
            if (authID == null || Encoding.UTF8.GetByteCount(authID) < 16)
                throw new ArgumentException("l'AuthID d'un site a au moins 16 caractères");
            _Dossier = dossier;
            LicenceID = licenceID ?? "";
            AuthID = authID;
            Directory.CreateDirectory(dossier);
            Relire();
            _ClesExport.Add(NouvelleCle());
            _ClesImport.Add(NouvelleCle());
            Domaine = "127.0.0.1:" + port;
            _Http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _Http.Start();
            new Thread(Ecouter) { IsBackground = true }.Start();
        }

        static string NouvelleCle()
        {
            return Guid.NewGuid().ToString("N");
        }

        void Ecouter()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _Http.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Servir(c));
            }
        }

        void Servir(HttpListenerContext c)
        {
            int statut = 200;
            string reponse;
            try
            {
                reponse = Traiter(c.Request, ref statut);
            }
            catch (Exception ex)
            {
                statut = 500;
                reponse = "KO\n" + ex.Message;
            }
            try
            {
                byte[] octets = Encoding.UTF8.GetBytes(reponse);
                c.Response.StatusCode = statut;
                c.Response.ContentType = "text/plain; charset=utf-8";
                c.Response.ContentLength64 = octets.Length;
                c.Response.OutputStream.Write(octets, 0, octets.Length);
                c.Response.Close();
            }
            catch (Exception) { }
        }

        string Traiter(HttpListenerRequest requete, ref int statut)
        {
            string chemin = requete.Url.AbsolutePath.TrimEnd('/');
            string corps = "";
            if (requete.HasEntityBody)
                using (StreamReader sr = new StreamReader(requete.InputStream, Encoding.UTF8))
                    corps = sr.ReadToEnd();
            if (chemin.EndsWith("/core/io"))
            {
                var champs = requete.HttpMethod == "POST" ? HttpUtility.ParseQueryString(corps, Encoding.UTF8) : requete.QueryString;
                return Protocole(champs["action"] ?? "", champs);
            }
            if (chemin == "/controle/evenements" && requete.HttpMethod == "POST") return AjouterEvenements(corps);
            if (chemin == "/controle/evenements") return ListerEvenements();
            if (chemin == "/controle/donnees") return ListerDonnees(requete.QueryString["nom"]);
            if (chemin == "/controle/oublier" && requete.HttpMethod == "POST") return Oublier(requete.QueryString["nom"], requete.QueryString["id"]);
            if (chemin == "/controle/journal") lock (_Sync) return string.Join("\n", _Journal);
            statut = 404;
            return "KO\ndemande inconnue : " + requete.HttpMethod + " " + chemin;
        }

        // ------------------------------------------------------------------------------------------------------ protocole

        string Jeton(string cle, string donnees, string action)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(new UTF8Encoding(false).GetBytes(cle + donnees + action + LicenceID + AuthID));
                return string.Concat(h.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>null si le jeton est fait avec la clé courante ; sinon la réponse (nouveau défi, ou refus).</summary>
        string VerifierJeton(List<string> cles, string jeton, string donnees, string action)
        {
            jeton = (jeton ?? "").ToLowerInvariant();
            if (jeton == Jeton(cles[cles.Count - 1], donnees, action)) return null;
            if (jeton == Jeton("", donnees, action) || cles.Any(k => jeton == Jeton(k, donnees, action)))
                return "NEW CHALLENGE\n" + cles[cles.Count - 1];
            return "KO\nBAD TOKEN";
        }

        string Protocole(string action, System.Collections.Specialized.NameValueCollection champs)
        {
            if (action == "") return "KO\naucune action";
            bool import = action == "pop" || action == "confirm";
            string donnees = action == "push" ? champs["data"] ?? "" : "";
            string refus;
            lock (_Sync) refus = VerifierJeton(import ? _ClesImport : _ClesExport, champs["token"], donnees, action);
            if (refus != null)
            {
                Noter(action + " : " + refus.Replace('\n', ' '));
                return refus;
            }
            switch (action)
            {
                case "revisionsList":
                    lock (_Sync)
                    {
                        Noter("revisionsList");
                        StringBuilder sb = new StringBuilder("OK\n");
                        foreach (var r in _Revisions.OrderBy(r => r.Key, StringComparer.Ordinal)) sb.Append(r.Key).Append(':').Append(r.Value).Append('\n');
                        return sb.ToString();
                    }
                case "prepareFullPush":
                    lock (_Sync)
                    {
                        string methode = champs["method"] ?? "0";
                        Noter("prepareFullPush " + methode);
                        foreach (var type in _Donnees)
                            if (methode == "0" || type.Key != "config")
                                foreach (Rangee r in type.Value.Values) r.Perimee = true;
                        foreach (string type in _Revisions.Keys.ToList())
                            if (methode == "0" || type != "config") _Revisions[type] = "0";
                        Enregistrer();
                        return "OK\n";
                    }
                case "finishFullPush":
                    lock (_Sync)
                    {
                        int supprimees = 0;
                        foreach (var type in _Donnees.Values)
                            foreach (string id in type.Where(r => r.Value.Perimee).Select(r => r.Key).ToList())
                            {
                                type.Remove(id);
                                supprimees++;
                            }
                        Noter("finishFullPush " + supprimees);
                        Enregistrer();
                        return "OK\n";
                    }
                case "push":
                    return Pousser(champs["opt"], donnees);
                case "check":
                    lock (_Sync)
                    {
                        string nom = champs["name"] ?? "";
                        Noter("check " + nom);
                        Dictionary<string, Rangee> rangees;
                        _Donnees.TryGetValue(nom, out rangees);
                        var tenus = (champs["data"] ?? "").Split('\n').Select(i => i.Trim()).Where(i => i != "" && rangees != null && rangees.ContainsKey(i));
                        return "OK\n" + string.Join("\n", tenus);
                    }
                case "pop":
                    return Ecoute();
                case "confirm":
                    lock (_Sync)
                    {
                        long tag;
                        long.TryParse(champs["tag"], NumberStyles.Integer, CultureInfo.InvariantCulture, out tag);
                        foreach (Evenement e in _Evenements) if (e.Tag <= tag) e.Confirme = true;
                        Noter("confirm " + tag);
                        Enregistrer();
                        return "CONFIRMED\n";
                    }
            }
            return "KO\naction inconnue : " + action;
        }

        string Pousser(string opt, string donnees)
        {
            int options;
            int.TryParse(opt ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out options);
            string xml;
            lock (_Sync)
            {
                try
                {
                    xml = Decoder(donnees, options, _ClesExport[_ClesExport.Count - 1]);
                }
                catch (Exception ex)
                {
                    Noter("push : BAD DECODE " + ex.Message);
                    return "KO\nBAD DECODE";
                }
            }
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            var recues = new List<Tuple<string, string, bool, Rangee>>();
            var revisions = new Dictionary<string, string>();
            foreach (XmlElement revision in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                string tag = revision.GetAttribute("id");
                foreach (XmlElement e in revision.ChildNodes.OfType<XmlElement>())
                {
                    Rangee r = new Rangee();
                    foreach (XmlElement champ in e.ChildNodes.OfType<XmlElement>())
                        r.Champs.Add(new KeyValuePair<string, string>(champ.Name, champ.InnerText == "(DBNULL)" ? null : champ.InnerText));
                    if (r.Champs.Count == 0) continue;
                    recues.Add(Tuple.Create(e.Name, Cle(e.Name, r), e.GetAttribute("trash") == "1", r));
                    if (tag != "" && tag != "0") revisions[e.Name] = tag;
                }
            }
            lock (_Sync)
            {
                // Les rangées désignées que le site ne tient pas (ni dans ce message) : il les demande (KOK) et ne garde rien.
                var manquants = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
                foreach (var recue in recues.Where(r => !r.Item3))
                    foreach (string[] reference in References.Where(x => x[0] == recue.Item1))
                    {
                        string valeur = recue.Item4.Champs.Where(c => c.Key == reference[1]).Select(c => c.Value).FirstOrDefault();
                        if (string.IsNullOrEmpty(valeur) || Tient(reference[2], valeur) || recues.Any(x => x.Item1 == reference[2] && x.Item2 == valeur && !x.Item3))
                            continue;
                        if (!manquants.ContainsKey(reference[2])) manquants[reference[2]] = new SortedSet<string>(StringComparer.Ordinal);
                        manquants[reference[2]].Add(valeur);
                    }
                if (manquants.Count > 0)
                {
                    string demande = string.Concat(manquants.Select(m => "(" + m.Key + ":" + string.Join(",", m.Value) + ")"));
                    Noter("push " + Resume(recues) + " : KOK " + demande);
                    return "KOK\n" + demande;
                }
                foreach (var recue in recues)
                {
                    Dictionary<string, Rangee> rangees;
                    if (!_Donnees.TryGetValue(recue.Item1, out rangees)) _Donnees[recue.Item1] = rangees = new Dictionary<string, Rangee>();
                    if (recue.Item3) rangees.Remove(recue.Item2);
                    else rangees[recue.Item2] = recue.Item4;
                }
                foreach (var r in revisions) _Revisions[r.Key] = r.Value;
                Noter("push " + Resume(recues));
                Enregistrer();
            }
            return "OK\n";
        }

        static string Resume(List<Tuple<string, string, bool, Rangee>> recues)
        {
            return string.Join(", ", recues.GroupBy(r => r.Item1).Select(g => g.Key + " " + g.Count(r => !r.Item3) + (g.Any(r => r.Item3) ? " (-" + g.Count(r => r.Item3) + ")" : "")));
        }

        /// <summary>La clé d'une rangée : son premier champ (les deux premiers pour un article : déclinaison et taille).</summary>
        static string Cle(string type, Rangee r)
        {
            if (type == "config") return r.Champs[0].Value ?? "";
            int n = type == "article" ? 2 : 1;
            return string.Join("-", r.Champs.Take(n).Select(c => c.Value ?? ""));
        }

        bool Tient(string type, string id)
        {
            Dictionary<string, Rangee> rangees;
            if (!_Donnees.TryGetValue(type, out rangees)) return false;
            if (type != "article") return rangees.ContainsKey(id);
            return rangees.Keys.Any(k => k.StartsWith(id + "-", StringComparison.Ordinal));
        }

        /// <summary>Base64 → AES (opt &amp; 2) → GZip (opt &amp; 1) → texte UTF-8.</summary>
        string Decoder(string donnees, int options, string cleExport)
        {
            byte[] octets = Convert.FromBase64String(donnees);
            if ((options & 2) != 0)
            {
                using (Rijndael aes = Rijndael.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = new UTF8Encoding(false).GetBytes(AuthID).Take(16).ToArray();
                    aes.IV = new UTF8Encoding(false).GetBytes(cleExport).Take(16).ToArray();
                    using (ICryptoTransform t = aes.CreateDecryptor())
                        octets = t.TransformFinalBlock(octets, 0, octets.Length);
                }
            }
            if ((options & 1) != 0)
            {
                using (MemoryStream sortie = new MemoryStream())
                {
                    using (GZipStream gz = new GZipStream(new MemoryStream(octets), CompressionMode.Decompress)) gz.CopyTo(sortie);
                    octets = sortie.ToArray();
                }
            }
            return new UTF8Encoding(false).GetString(octets);
        }

        /// <summary>L'écoute (pop) : les événements non confirmés, attendus jusqu'à AttentePop.</summary>
        string Ecoute()
        {
            DateTime limite = DateTime.UtcNow.AddMilliseconds(AttentePop);
            lock (_Sync)
            {
                Noter("pop");
                while (!_Evenements.Any(e => !e.Confirme))
                {
                    int reste = (int)(limite - DateTime.UtcNow).TotalMilliseconds;
                    if (reste <= 0) return "OK\n0\n";
                    Monitor.Wait(_Sync, reste);
                }
                List<Evenement> attente = _Evenements.Where(e => !e.Confirme).ToList();
                StringBuilder sb = new StringBuilder();
                sb.Append("OK\n").Append(attente.Count).Append('\n').Append(attente[attente.Count - 1].Tag).Append('\n');
                sb.Append("<SOAPMsg xmlns:xsi=\"").Append(XsiNs)
                  .Append("\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\n  <Requests>\n");
                foreach (Evenement e in attente) sb.Append("    ").Append(e.Xml).Append('\n');
                sb.Append("  </Requests>\n</SOAPMsg>");
                return sb.ToString();
            }
        }

        // ------------------------------------------------------------------------------------------------------ contrôle

        /// <summary>Les requêtes d'un SOAPMsg mises en attente ; les numéros vides reçoivent un numéro du site.</summary>
        string AjouterEvenements(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement requetes = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Requests");
            if (requetes == null) return "KO\npas de <Requests>";
            lock (_Sync)
            {
                List<string> donnes = new List<string>();
                int n = 0;
                foreach (XmlElement requete in requetes.ChildNodes.OfType<XmlElement>())
                {
                    string type = requete.GetAttribute("type", XsiNs);
                    string champ = type == "SOAPRequestCreateCde" ? "IdCde" : type == "SOAPRequestMembre" ? "NoMembre"
                        : type == "SOAPRequestAddress" ? "NoAdresse" : type == "SOAPRequestUserRating" ? "IdUserRating" : null;
                    XmlElement numero = champ == null ? null : requete.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.LocalName == champ);
                    if (numero != null && numero.InnerText.Trim() == "")
                    {
                        numero.InnerText = ((++_DernierId << 14) | 16383).ToString(CultureInfo.InvariantCulture);
                        donnes.Add(champ + "=" + numero.InnerText);
                        if (champ == "IdCde")
                            foreach (XmlElement enfant in requete.GetElementsByTagName("IdCde").OfType<XmlElement>())
                                if (enfant.InnerText.Trim() == "") enfant.InnerText = numero.InnerText;
                    }
                    // Une commande porte la date où le site l'a prise.
                    if (type == "SOAPRequestCreateCde")
                    {
                        XmlElement date = requete.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.LocalName == "SQLDateTime");
                        if (date == null) date = (XmlElement)requete.AppendChild(doc.CreateElement("SQLDateTime", requete.NamespaceURI));
                        if (date.InnerText.Trim() == "") date.InnerText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    _Evenements.Add(new Evenement { Tag = ++_DernierTag, Type = type, Xml = requete.OuterXml });
                    n++;
                }
                Noter("événements " + n);
                Enregistrer();
                Monitor.PulseAll(_Sync);
                return "OK " + n + " " + _DernierTag + (donnes.Count > 0 ? " " + string.Join(" ", donnes) : "");
            }
        }

        string ListerEvenements()
        {
            lock (_Sync)
                return string.Join("\n", _Evenements.Select(e => e.Tag + "\t" + e.Type + "\t" + (e.Confirme ? 1 : 0)));
        }

        string ListerDonnees(string nom)
        {
            lock (_Sync)
            {
                StringBuilder sb = new StringBuilder();
                if (string.IsNullOrEmpty(nom))
                {
                    foreach (string type in _Donnees.Keys.Union(_Revisions.Keys).OrderBy(k => k, StringComparer.Ordinal))
                    {
                        string rev;
                        _Revisions.TryGetValue(type, out rev);
                        sb.Append(type).Append('\t').Append(_Donnees.ContainsKey(type) ? _Donnees[type].Count : 0).Append('\t').Append(rev ?? "0").Append('\n');
                    }
                }
                else if (_Donnees.ContainsKey(nom))
                {
                    foreach (var r in _Donnees[nom].OrderBy(r => r.Key, StringComparer.Ordinal))
                        sb.Append(nom).Append('\t').Append(r.Key).Append('\t')
                          .Append(string.Join("\t", r.Value.Champs.Select(c => c.Key + "=" + (c.Value == null ? "(DBNULL)" : c.Value.Replace("\t", " ").Replace("\n", "\\n")))))
                          .Append('\n');
                }
                return sb.ToString().TrimEnd('\n');
            }
        }

        string Oublier(string nom, string id)
        {
            lock (_Sync)
            {
                bool fait = nom != null && id != null && _Donnees.ContainsKey(nom) && _Donnees[nom].Remove(id);
                Enregistrer();
                return fait ? "OK" : "KO\nrangée inconnue";
            }
        }

        void Noter(string ligne)
        {
            lock (_Sync) _Journal.Add(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + ligne);
            Console.WriteLine("site iCatalog : {0}", ligne);
        }

        // ------------------------------------------------------------------------------------------------------ dossier

        string Fichier { get { return Path.Combine(_Dossier, "site.xml"); } }

        /// <summary>Écrit ce que le site tient (rangées, révisions, événements) dans son dossier.</summary>
        void Enregistrer()
        {
            XmlWriterSettings reglages = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            string temp = Fichier + ".tmp";
            using (XmlWriter w = XmlWriter.Create(temp, reglages))
            {
                w.WriteStartElement("site");
                w.WriteAttributeString("dernierTag", _DernierTag.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("dernierId", _DernierId.ToString(CultureInfo.InvariantCulture));
                foreach (var type in _Donnees)
                {
                    w.WriteStartElement("donnees");
                    w.WriteAttributeString("nom", type.Key);
                    string rev;
                    if (_Revisions.TryGetValue(type.Key, out rev)) w.WriteAttributeString("revision", rev);
                    foreach (var r in type.Value)
                    {
                        w.WriteStartElement("rangee");
                        w.WriteAttributeString("id", r.Key);
                        if (r.Value.Perimee) w.WriteAttributeString("perimee", "1");
                        foreach (var c in r.Value.Champs)
                        {
                            w.WriteStartElement("champ");
                            w.WriteAttributeString("nom", c.Key);
                            if (c.Value == null) w.WriteAttributeString("nul", "1");
                            else w.WriteString(c.Value);
                            w.WriteEndElement();
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                foreach (var rev in _Revisions.Where(r => !_Donnees.ContainsKey(r.Key)))
                {
                    w.WriteStartElement("donnees");
                    w.WriteAttributeString("nom", rev.Key);
                    w.WriteAttributeString("revision", rev.Value);
                    w.WriteEndElement();
                }
                foreach (Evenement e in _Evenements)
                {
                    w.WriteStartElement("evenement");
                    w.WriteAttributeString("tag", e.Tag.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("type", e.Type);
                    if (e.Confirme) w.WriteAttributeString("confirme", "1");
                    w.WriteString(e.Xml);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            File.Copy(temp, Fichier, true);
            File.Delete(temp);
        }

        void Relire()
        {
            if (!File.Exists(Fichier)) return;
            XmlDocument doc = new XmlDocument();
            doc.Load(Fichier);
            long.TryParse(doc.DocumentElement.GetAttribute("dernierTag"), out _DernierTag);
            long.TryParse(doc.DocumentElement.GetAttribute("dernierId"), out _DernierId);
            foreach (XmlElement d in doc.DocumentElement.GetElementsByTagName("donnees"))
            {
                string nom = d.GetAttribute("nom");
                if (d.HasAttribute("revision")) _Revisions[nom] = d.GetAttribute("revision");
                var rangees = new Dictionary<string, Rangee>();
                foreach (XmlElement r in d.GetElementsByTagName("rangee"))
                {
                    Rangee rangee = new Rangee { Perimee = r.GetAttribute("perimee") == "1" };
                    foreach (XmlElement c in r.GetElementsByTagName("champ"))
                        rangee.Champs.Add(new KeyValuePair<string, string>(c.GetAttribute("nom"), c.GetAttribute("nul") == "1" ? null : c.InnerText));
                    rangees[r.GetAttribute("id")] = rangee;
                }
                if (rangees.Count > 0) _Donnees[nom] = rangees;
            }
            foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("evenement"))
                _Evenements.Add(new Evenement { Tag = long.Parse(e.GetAttribute("tag"), CultureInfo.InvariantCulture), Type = e.GetAttribute("type"), Confirme = e.GetAttribute("confirme") == "1", Xml = e.InnerText });
        }

        public void Dispose()
        {
            _Http.Close();
        }

        /// <summary>
        /// SiteICatalog port dossier licenceID authID [attente_pop_secondes] : tourne jusqu'à la fin de l'entrée standard
        /// (sans entrée standard, jusqu'à son arrêt).
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage : SiteICatalog port dossier licenceID authID [attente_pop_secondes]");
                Environment.Exit(2);
            }
            using (var site = new SiteICatalog(int.Parse(args[0], CultureInfo.InvariantCulture), args[1], args[2], args[3]))
            {
                if (args.Length > 4) site.AttentePop = int.Parse(args[4], CultureInfo.InvariantCulture) * 1000;
                Console.WriteLine("site iCatalog de remplacement : si_site.main_domain_name = {0}, auth_id = {1}, licence {2} ; données dans {3}", site.Domaine, site.AuthID, site.LicenceID, args[1]);
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
