/*
 * Holds the connection state and signing keys for one synchronised web site, and sends commands to
 * it as signed HTTP POST requests. SendToSite gets a pooled cookie-aware client from GetWebClient,
 * adds the protocol fields and an MD5 token from AddExportSignature and ComputeSignature, then
 * splits the reply into a status line and a payload. A "NEW CHALLENGE" reply swaps the export key
 * through ChangeExportKey before retrying. The static helpers copy a site's per-site table rows
 * onto another site through replication jobs, and build a zip of redirect rules from the old
 * site's URLs to PrestaShop ids.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;

using ICSharpCode.SharpZipLib.Zip;

using RepGestionBase;
using Replication = RepGestionBase.Replication;
using IOLicence;
using RepGestionSQL;
using RepCommon;
using NetworkLayer.Utilitaires;
using sydaZo.PrestaShop;

namespace sydaZo.GARLEVEX
{
    /// <summary>
    /// Per-site state shared by the push and pull code: keys, store lists, cached pusher queries,
    /// push status and the reused web client.
    /// </summary>
    public class ipsSite
    {
        public int SyncStep = 0;
        public long NoProfil;
        public sydaZo.Parametrage.StockMethod StockMethod;
        public int StockDiffere = 0;

        public bool ReloadRevisions = true;

        public string SiteName = "";
        public string InternalName = "";
        public string URL = "";
        public string NoSiSite = "";
        public string NoMagasin = "";
        public string NoPays = "";
        public string NoMagasins = "";
        public string NoMagasinsStockImm = "";
        public string NoMagasinsStockDiff = "";
        public string NoMagasinsPV = "";
        public string NoMonnaie = "";

        public string SignExportKey = "";
        public string SignImportKey = "";
        public string AuthID = "";

        /// <summary>
        /// Used to broadcast progress notices and to read the licence ID that goes into every
        /// signature.
        /// </summary>
        RepGestionBase.ReplicationDaemon Daemon;

        public logger.ULog P2S_Log;
        public ipsPopFromServer POP;

        /// <summary>
        /// Time the current web client was built; GetWebClient rebuilds the client once this is
        /// more than two hours old.
        /// </summary>
        public DateTime WebClientLastReset = DateTime.Now;

        public ipsSite(RepGestionBase.ReplicationDaemon Daemon)
        {
            this.Daemon = Daemon;
        }

        /// <summary>
        /// Optional cipher whose IV follows the export key: ChangeExportKey overwrites the IV on
        /// each key change.
        /// </summary>
        public System.Security.Cryptography.SymmetricAlgorithm AESProvider = null;
        /// <summary>
        /// Encodes Source with the StreamWriter default encoding (UTF-8 without a byte order mark)
        /// and returns its first Len bytes.
        /// </summary>
        internal byte[] ExtractBytes(string Source, int Len)
        {
            using (MemoryStream temp = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(temp))
                {
                    writer.Write(Source);
                }
                // Source must encode to at least Len bytes, or Array.Copy throws; for a 16-byte IV
                // a 16-character ASCII key is just enough.
                byte[] result = new byte[Len];
                Array.Copy(temp.ToArray(), result, Len);
                return result;
            }
        }
        /// <summary>
        /// Called when the site publishes a new challenge, so every later token is signed with the
        /// new key.
        /// </summary>
        internal void ChangeExportKey(string NewKey)
        {
            if (AESProvider != null)
            {
                // The IV is taken from the first 16 bytes of the key, which is the AES block size.
                AESProvider.IV = ExtractBytes(NewKey, 16);
            }
            SignExportKey = NewKey;
        }
        /// <summary>
        /// The import key is only stored here; unlike the export key it does not touch AESProvider.
        /// </summary>
        internal void ChangeImportKey(string NewKey)
        {
            SignImportKey = NewKey;
        }




        /// <summary>
        /// Starts one day in the past so that nothing is held back when the object is first built.
        /// </summary>
        public DateTime DontSendBefore = DateTime.Now.AddDays(-1.0);

        private DateTime _LastInformTADate = DateTime.Now.AddDays(-1.0);

        public Dictionary<string, ipsSiteStatus> StatusByPusherId = new Dictionary<string, ipsSiteStatus>();
        /// <summary>
        /// Same status objects grouped by table name, so one table can map to several pushers.
        /// </summary>
        internal Dictionary<string, List<ipsSiteStatus>> _StatusByTableName = new Dictionary<string, List<ipsSiteStatus>>();
        /// <summary>
        /// One array per pusher ID holding a query for each IPSIOQueryType, filled on first use.
        /// </summary>
        private Dictionary<string, string[]> QueriesCacheByPusherId = new Dictionary<string, string[]>();

        /// <summary>
        /// Renvoie la requête du pusher pour le type demandé, les requêtes étant mises en cache par pusher.
        /// </summary>
        internal string GetPusherQuery(ipsPushers.ipsPusher Pusher, IPSIOQueryType Query)
        {
            // On a cache miss every query type is computed at once. Entries are never removed
            // here, so a pusher's queries are built once for the life of this site object.
            if (!QueriesCacheByPusherId.ContainsKey(Pusher.ID))
            {
                // The array is indexed by each enum member's integer value, so this relies on
                // IPSIOQueryType values running from 0 to Length-1 with no gaps.
                IPSIOQueryType[] queryTypes = (IPSIOQueryType[])Enum.GetValues(typeof(IPSIOQueryType));
                string[] queries = new string[queryTypes.Length];
                foreach (IPSIOQueryType queryType in queryTypes)
                {
                    queries[(int)queryType] = Pusher.ComputeGetDataQuery(this, queryType);
                }
                QueriesCacheByPusherId[Pusher.ID] = queries;
            }
            return QueriesCacheByPusherId[Pusher.ID][(int)Query];
        }

        /// <summary>
        /// Informe TA à propos du push en cours.
        /// Uniquement si l'inform n'a pas déjà été faites il n'y a pas si longtemps.
        /// </summary>
        internal void InformTA(TemplateObjet.ProgressTraitment InformTraitment, ipsPushers.ipsPusher Pusher, int SizeInBytes)
        {
            // Sends an IPSNOTICE broadcast naming the site, the pusher and the payload size, then
            // records when it was sent.
            if ((DateTime.Now - _LastInformTADate).Seconds >= 0)
            {
                Daemon.OptionalBroadCast(InformTraitment, "IPSNOTICE", String.Format("({0}) START_PUSH {1} ({2})", SiteName, Pusher.HumanName, SizeInBytes), RepCommon.Utilitaires.SessionType.ReplicateurServeur, null);

                _LastInformTADate = DateTime.Now;
            }
        }






        /// <summary>
        /// Envoi une commande aux pages web configurées.
        /// </summary>
        internal string SendToSite(TemplateObjet.ProgressTraitment SendTraitment, string Cmd, NameValueCollection Args, out string ErrStr)
        {
            // Checks for cancellation before any network work, so a cancelled treatment never
            // opens a request.
            SendTraitment.CancelCheck();

            // Reuses the shared client unless it is missing or more than two hours old.
            WebClient WC = GetWebClient(SendTraitment);

            // A null Args is allowed. A caller's collection is changed in place, since the
            // protocol fields and token are appended to it.
            if (Args == null)
            {
                Args = new NameValueCollection();
            }


            // Fixed fields sent with every command: the action name, protocol version 2 and this
            // product's version.
            Args.Add("action", Cmd);
            Args.Add("v", "2"); // Version du protocole de communication utilisé
            Args.Add("sdv", LoadResources.LoadPack.ProductVersion.ToString());


            // The token must be added last because it is computed from the action and, for a push,
            // the data already in Args.
            AddExportSignature(Args);

            // Send the data to the WebServer
            string strResult; 
            
            try
            {
                // The reply is decoded as UTF-8 whatever the server declares.
                strResult = Encoding.UTF8.GetString(WC.UploadValues(URL, "POST", Args));
            }
            catch
            {
                // Any transport failure drops the shared client, so the next call builds a fresh
                // one through GetWebClient, and the exception still reaches the caller.
                WebClient = null;
                throw;
            }

            string arg = "";
            string result = "";
            // The reply's first line is the status and the rest is its argument. For "KO\nbad
            // token" the result is "KO" and ErrStr is "bad token". A reply with no newline leaves
            // both empty, so its text is discarded.
            int FirstLF = strResult.IndexOf('\n', 0);
            if (FirstLF >= 0)
            {
                result = strResult.Substring(0, FirstLF);
                if (strResult.Length > FirstLF + 1)
                {
                    arg = strResult.Substring(FirstLF + 1, strResult.Length - (FirstLF + 1));
                }
                else
                {
                    arg = "";
                }
            }



            switch (result)
            {
                // The site asks for revisions to be reloaded: the flag is raised for the next pass
                // and RetryException tells the caller to try again.
                case "RELOAD":
                    ReloadRevisions = true;
                    throw new ipsPushToServer.RetryException(LoadResources.LoadPack.Translate("Le site a demandé une mise au point des révisions !"));
                // The argument is the new export key, installed before the retry so that the
                // repeated request is signed with it.
                case "NEW CHALLENGE":
                    ChangeExportKey(arg);
                    throw new ipsPushToServer.RetryException(LoadResources.LoadPack.Translate("Le site a publié un nouveau challenge !"));
            }



            // Any other status, including "" for a reply with no newline, is returned as it is,
            // with the rest of the reply as ErrStr.
            ErrStr = arg;
            return result;

        }


        /// <summary>
        /// utilisé à la place de WebClient.Cancel() pour réparer un bug de base de .NET
        /// </summary>
        public WebClient Cleanup()
        {
            // Builds a new client instead of reusing the old one, and records its build time so
            // GetWebClient can age it out.
            CookieAwareWebClient WC = new CookieAwareWebClient();
            // Timeout set to 600 * 1000, that is 600000.
            WC.TimeOut = 600 * 1000;
            try
            {
                // A failure to set the cache policy is ignored, so the client is still built
                // without it.
                WC.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
            }
            catch { }
            WC.Encoding = Encoding.UTF8;
            WebClientLastReset = DateTime.Now;
            WebClient = WC;
            return WC;
        }




        public NetworkLayer.Utilitaires.CookieAwareWebClient WebClient; // Objet d'acces par requêtes web

        /// <summary>
        /// Returns the shared client, rebuilding it when there is none yet or when it is more than
        /// 7200 seconds (2 * 60 * 60) old.
        /// </summary>
        internal WebClient GetWebClient(TemplateObjet.ProgressTraitment PushTraitment)
        {
            CookieAwareWebClient WC = WebClient;
            TimeSpan Age = DateTime.Now - WebClientLastReset;
            if (WC == null || Age.TotalSeconds > 2 * 60 * 60)
            {
                this.Cleanup();
                WC = WebClient;
            }
            return WC;

        }


        /// <summary>
        /// Adds the "token" field. Only "push" commands sign their "data" field; every other action
        /// signs an empty payload.
        /// </summary>
        private void AddExportSignature(NameValueCollection Args)
        {
            string signature;
            // Reads the "action" already added by SendToSite, so this must run after the protocol
            // fields are in place.
            if(Args["action"] == "push")
            {
                signature = ComputeSignature(SignExportKey, Args["action"], Args["data"]);
            } else
            {
                signature = ComputeSignature(SignExportKey, Args["action"], "");
            }
            Args.Add("token", signature);
        }


        /// <summary>
        /// Returns an MD5 digest of Key, then DataToSign, then Action, then the licence ID, then
        /// AuthID, in that order. The receiving side must concatenate the same values in the same
        /// order for tokens to match.
        /// </summary>
        internal string ComputeSignature(string Key, string Action, string DataToSign)
        {
            // The CryptoStream hashes whatever passes through it and sends the bytes to a stream
            // whose output is not used; only the digest matters.
            using (System.Security.Cryptography.MD5 mW3CHash = System.Security.Cryptography.MD5.Create())
            using (System.Security.Cryptography.CryptoStream mStream = new System.Security.Cryptography.CryptoStream(new NetworkLayer.Utilitaires.DummyStream(), mW3CHash, System.Security.Cryptography.CryptoStreamMode.Write))
            {
                using (StreamWriter writer = new StreamWriter(mStream))
                {
                    // The StreamWriter encodes each value as UTF-8 without a byte order mark; a
                    // null DataToSign writes nothing.
                    writer.Write(Key);
                    writer.Write(DataToSign);
                    writer.Write(Action);
                    writer.Write(Daemon.Environment.LicenceID);
                    writer.Write(AuthID);
                }
                // The hash is read only after the writer is disposed, because closing it flushes
                // the CryptoStream's final block and completes the MD5 computation.
                return Md5Hash.FormatHash(mW3CHash.Hash, false);
            }

        }


        /// <summary>
        /// Nettoie une chaine pour la mettre sous forme d'url valide
        /// </summary>
        /// <param name="originalName">La chaine d'origine à nettoyer</param>
        /// <param name="maxSize">Longueur maximale, 0 pour aucune limite</param>
        public static string Sanitize(string originalName, int maxSize = 100)
        {
            // A null name gives an empty string rather than an exception.
            if (originalName == null)
                return "";

            // These special characters do not need to be encoded: $-_.+!*'(),
            originalName = originalName.Replace("#", "");
            originalName = originalName.Replace("=", "");
            originalName = originalName.Replace("+", "");
            originalName = originalName.Replace("&", "");
            originalName = originalName.Replace(":", "");
            originalName = originalName.Replace("%", "");
            originalName = originalName.Replace(":", "");
            originalName = originalName.Replace(" ", "");




            // The cut is applied after the characters are removed. For example "Robe #12 bleue"
            // becomes "Robe12bleue", and with maxSize 4 it becomes "Robe". A maxSize of 0 or less
            // leaves the length unchanged.
            if (maxSize > 0 && originalName.Length > maxSize)
            {
                originalName = originalName.Substring(0, maxSize);
            }


            return originalName;
        }

        /// <summary>
        /// Duplique un site : toutes les infos sur le site seront copiées depuis une autre site existant
        /// </summary>
        public static void CopySite(ContexteMetier ctx, long fromId, long toId)
        {
            // For each per-site table, copies the source site's row values onto the target site,
            // but only for rows that the target lacks or that have empty fields on the target.
            using (ctx.Logs.Do("duplication site"))
            {
                // Each entry is "table|columns": the part before the bar names table si_X with key
                // no_X, and the part after is the list of columns to copy. For critmod, both dates
                // are replaced by a fixed literal.
                foreach (var line in new string[] {
                    "marque|no_sequencephoto, libelle, description, smart_url, description2, summary",
                    "magasin|no_sequencephoto, published, libelle, description",
                    "categorie1|no_sequencephoto, libelle, description, smart_url, summary",
                    "categorie2|no_sequencephoto, libelle, description, smart_url, summary",
                    "categorie3|no_sequencephoto, libelle, description, smart_url, summary",
                    "categorie4|no_sequencephoto, libelle, description, smart_url, summary",
                    "niveau1|libelle, description",
                    "niveau2|libelle, description",
                    "niveau3|libelle, description",
                    "niveau4|libelle, description",
                    "rayon|no_sequencephoto, libelle, description, smart_url, summary, ordre",
                    "famille|no_sequencephoto, libelle, description, smart_url, summary, ordre",
                    "sous_famille|no_sequencephoto, libelle, description, smart_url, summary, ordre",
                    "theme|no_sequencephoto, libelle, description, smart_url, summary",
                    "modele|libelle,description,home_rating,summary",
                    "critmod|published,libelle,description,flags,summary,'2001-01-01' AS date_first_publish, '2001-01-01' AS new_until"
                    })
                {
                    // duplication de toutes les tables liées au site :
                    string[] parts = line.Split('|');

                    // On lit toutes les possibilités dans une map et on fait les comparaison nous même
                    Dictionary<long, Dictionary<string, string>> donnees = new Dictionary<long, Dictionary<string, string>>();
                    // Logs the table being copied, then reads every source row into donnees keyed
                    // by its no_X value.
                    ctx.Logs.DoStep("«{0}»", parts[0]);
                    // no_si_X is read as NULL from the source so that the target's own no_si_X can
                    // be merged in later. DBNull values become null and dates become SQL date
                    // strings so that both sides compare as text.
                    ctx.SQLReader(String.Format("SELECT no_{0}, NULL AS no_si_{0}, {1} FROM si_{0} WHERE no_si_site = {2}", parts[0], parts[1], fromId),
                        delegate (SQLReaderResult result)
                        {
                            Dictionary<string, string> row = new Dictionary<string, string>();
                            for (int i = 0; i < result.DataReader.FieldCount; ++i)
                            {
                                object val = result.DataReader.GetValue(i);
                                string rep;
                                if (val is DBNull)
                                {
                                    rep = null;
                                }
                                else if (val is DateTime)
                                {
                                    rep = StringSQL.FormatSQLDateTime((DateTime)val);
                                }
                                else
                                {
                                    rep = Convert.ToString(val);
                                }
                                row.Add(result.DataReader.GetName(i), rep);
                            }
                            donnees.Add(result.DataReader.GetInt64(0), row);
                        });


                    // Reads the same columns from the target site, this time with its real
                    // no_si_X, to compare them with the source rows.
                    ctx.SQLReader(String.Format("SELECT no_{0}, no_si_{0}, {1} FROM si_{0} WHERE no_si_site = {2}", parts[0], parts[1], toId),
                        delegate (SQLReaderResult result)
                        {
                            // Target rows with no source counterpart are ignored; source rows with
                            // no target counterpart stay in donnees and are sent in full.
                            if (donnees.ContainsKey(result.DataReader.GetInt64(0)))
                            {
                                bool remove = false;
                                for (int i = 0; i < result.DataReader.FieldCount; ++i)
                                {
                                    string k = result.DataReader.GetName(i);
                                    object v = result.DataReader.GetValue(i);
                                    string dv = v is DBNull ? null : (v is DateTime ? StringSQL.FormatSQLDateTime((DateTime)v) : Convert.ToString(v));

                                    // Each differing column that is non-empty on the target takes
                                    // the target's value, so existing target data wins. A
                                    // differing column that is null or empty on the target marks
                                    // the row to be kept.
                                    if (dv != donnees[result.DataReader.GetInt64(0)][k])
                                    {
                                        if (dv != null && dv != "")
                                            donnees[result.DataReader.GetInt64(0)][k] = dv;
                                        else
                                            remove = true;
                                    }
                                }
                                // When no target column was null or empty, the target row is
                                // already complete and is dropped. Otherwise it is sent with
                                // target values overriding source values, so only its empty fields
                                // get source data.
                                if (!remove)
                                {
                                    donnees.Remove(result.DataReader.GetInt64(0));
                                }
                            }
                        });



                    // Rows are sent as insert-or-update instructions in batches; a batch is
                    // flushed once it holds 101 instructions.
                    Replication.RepJob job = new Replication.RepJob();
                    foreach (var del in donnees)
                    {
                        Replication.Fields fields = new Replication.Fields();
                        // Rows always carry the target site ID, replacing the fromId of the
                        // source.
                        fields.Add(new RepGestionBase.Replication.Field("no_si_site", toId));

                        foreach (var tv in del.Value)
                        {
                            // Null columns are left out, so they do not overwrite anything on the
                            // target.
                            if (tv.Value != null)
                                fields.Add(new RepGestionBase.Replication.Field(tv.Key, tv.Value));
                        }
                        job.Instructions.Add(new RepGestionBase.Replication.InstInsToUpdate("si_" + parts[0], fields));

                        if (job.Instructions.Count > 100)
                        {
                            ctx.SendToReplicateur(job);
                            job = new Replication.RepJob();
                        }
                    }

                    // Sends the last partial batch; an empty batch is not sent.
                    if (job.Instructions.Count > 0)
                    {
                        ctx.SendToReplicateur(job);
                    }

                }
            }
        }


        /// <summary>
        /// Converti les URLs du site 1 vers 2
        /// </summary>
        public static string ConvertURL2PrestaShop(ContexteMetier ctx, long ipsId, long prestaShopId)
        {
            // Reads the old site's domain name; if no row matches ipsId it stays null and the
            // method throws.
            String ipsURL = null;
            ctx.SQLReader(String.Format("SELECT main_domain_name FROM si_site WHERE no_si_site = {0}", ipsId), (SQLReaderResult result) =>
            {
                ipsURL = result.DataReader.GetString(0);
            });
            if (ipsURL == null)
            {
                throw new Exception("site IPS non trouvé ou invalide");
            }

            // The PrestaShop client provides the new shop's base URL and the exporters that map
            // old IDs to PrestaShop IDs.
            PrestaShopWebService pswebservice = new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, prestaShopId), null, false);

            // Three temporary files collect the list of old URLs, the Apache rules and the nginx
            // rules; they are always deleted in the finally block.
            string tempListURL = System.IO.Path.GetTempFileName();
            string tempApacheURL = System.IO.Path.GetTempFileName();
            string tempNginxURL = System.IO.Path.GetTempFileName();
            try
            {
                using (StreamWriter fichierListeURL = new StreamWriter(tempListURL))
                using (StreamWriter fichierRedirApache = new StreamWriter(tempApacheURL))
                using (StreamWriter fichierRedirNginx = new StreamWriter(tempNginxURL))
                {
                    // The configured URL points at the web service. A trailing "/api/" is removed
                    // so that "base/api/" becomes "base", the first line of the URL list.
                    string psUrl = pswebservice.Configuration.Config.URL;
                    if (psUrl.EndsWith("/api/"))
                        psUrl = psUrl.Substring(0, psUrl.Length - "/api/".Length);
                    fichierListeURL.WriteLine(psUrl);

                    // The Apache file starts with the directives needed before any RewriteRule
                    // lines.
                    fichierRedirApache.WriteLine("RewriteEngine on");
                    fichierRedirApache.WriteLine("RewriteBase /");
                    fichierRedirApache.WriteLine();


                    // One row per published, non-quarantined colour/model entry of the old site.
                    // Each row has the no_critmod ID, the model ID, the article IDs that have a
                    // real size label (neither '' nor '.'), and the model code.
                    ctx.SQLReader(String.Format(@"SELECT critmod.no_critmod, critmod.no_modele, 
                                                            (SELECT ARRAY_ACCUM(no_article) FROM article LEFT JOIN libtaille ON (libtaille.no_libtaille = article.no_libtaille) WHERE no_critmod = critmod.no_critmod AND article.quarantaine = 0 AND libtaille.libelle <> '' AND libtaille.libelle <> '.'),
                                                            modele.code_modele
                                                            FROM si_critmod 
                                                            LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod) 
                                                            LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) 
                                                        WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId),
                        (SQLReaderResult result) =>
                        {
                            long oldProduitId = result.DataReader.GetInt64(0);
                            long oldModeleId = result.DataReader.GetInt64(1);
                            // The old product URL is listed even when no redirect can be built,
                            // for example "/produit/ABC12,id-57".
                            fichierListeURL.WriteLine("/produit/" + Sanitize(result.DataReader.GetString(3)) + ",id-" + oldProduitId);
                            // The article ID array is cast with "as", so a value of any other type
                            // is passed as null.
                            String newModeleId = pswebservice.findNoProductForNoModele(oldModeleId, result.DataReader.GetValue(2) as long[]);
                            // Null, empty and "0" all mean no PrestaShop product was found, and no
                            // rule is written. Otherwise ",id-57" redirects permanently to
                            // "/{id}-.html".
                            if (newModeleId != null && newModeleId != "" && newModeleId != "0")
                            {
                                fichierRedirApache.WriteLine("RewriteRule ^(.*),id-" + oldProduitId + "$ /" + newModeleId + "-.html [L,R=301]");
                                fichierRedirNginx.WriteLine("rewrite ^/(.*),id-" + oldProduitId + "$ /" + newModeleId + "-.html permanent;");
                            }
                        });
                    // Brands of published models; brands without a smart_url on this site are
                    // skipped. The others redirect from "/{smart_url}" (with an optional trailing
                    // slash) to "/{id}_".
                    ctx.SQLReader(String.Format(@"SELECT DISTINCT modele.no_marque, si_marque.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                            LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) LEFT JOIN si_marque ON (si_marque.no_marque = modele.no_marque AND si_marque.no_si_site = {0})
                                                            WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId),
                        (SQLReaderResult result) =>
                        {
                            long oldMarqueId = result.DataReader.GetInt64(0);
                            // The LEFT JOIN gives NULL when the brand has no si_marque row for
                            // this site, and NULL is treated as an empty rewrite.
                            string reecriture = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);
                            if (reecriture != "")
                            {
                                String newMarqueId = pswebservice.MarqueExporter.FindPrestaShopIDFor(oldMarqueId);
                                if (newMarqueId != null && newMarqueId != "" && newMarqueId != "0")
                                {
                                    fichierListeURL.WriteLine("/" + reecriture);
                                    fichierRedirApache.WriteLine("RewriteRule ^" + reecriture + "/?$ /" + newMarqueId + "_ [L,R=301]");
                                    fichierRedirNginx.WriteLine("rewrite ^/" + reecriture + "/?$ /" + newMarqueId + "_ permanent;");
                                }
                            }
                        });

                    // Category redirects are only produced when the PrestaShop configuration
                    // manages categories.
                    if ((pswebservice.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ManageCategories) > 0)
                    {
                        // CategoryIndex 1 to 4 selects one si_categorieN table, whose number is
                        // put into the query through {1}. Any other value falls back to the
                        // sous-famille, famille and rayon hierarchy.
                        if (pswebservice.Configuration.Config.CategoryIndex > 0 && (int)pswebservice.Configuration.Config.CategoryIndex < 5)
                        {
                            ctx.SQLReader(String.Format(@"SELECT DISTINCT si_categorie{1}.no_categorie{1}, si_categorie{1}.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                        LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) LEFT JOIN si_categorie{1} ON (si_categorie{1}.no_categorie{1} = modele.no_categorie{1} AND si_categorie{1}.no_si_site = {0})
                                                        WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId, pswebservice.Configuration.Config.CategoryIndex),
                                (SQLReaderResult result) =>
                                {
                                    long oldCategorieId = result.DataReader.IsDBNull(0) ? 0 : result.DataReader.GetInt64(0);
                                    string reecriture = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);
                                    if (reecriture != "")
                                    {
                                        String newCategorieId = pswebservice.CategorieNoExporter.FindPrestaShopIDFor(oldCategorieId);
                                        if (newCategorieId != null && newCategorieId != "" && newCategorieId != "0")
                                        {
                                            fichierListeURL.WriteLine("/" + reecriture);
                                            fichierRedirApache.WriteLine("RewriteRule ^" + reecriture + "/?$ /" + newCategorieId + "- [L,R=301]");
                                            fichierRedirNginx.WriteLine("rewrite ^/" + reecriture + "/?$ /" + newCategorieId + "- permanent;");
                                        }
                                    }
                                });
                        }
                        else
                        {
                            // Sub-families of published models, mapped through the RFS exporter;
                            // the extra CategoryIndex argument is not used in this query.
                            ctx.SQLReader(String.Format(@"SELECT DISTINCT si_sous_famille.no_sous_famille, si_sous_famille.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                        LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) 
                                                        LEFT JOIN si_sous_famille ON (si_sous_famille.no_sous_famille = modele.no_sous_famille AND si_sous_famille.no_si_site = {0})
                                                        WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId, pswebservice.Configuration.Config.CategoryIndex),
                                (SQLReaderResult result) =>
                                {
                                    long oldCategorieId = result.DataReader.IsDBNull(0) ? 0 : result.DataReader.GetInt64(0);
                                    string reecriture = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);
                                    if (reecriture != "")
                                    {
                                        String newCategorieId = pswebservice.CategorieRFSExporter.FindPrestaShopIDFor(oldCategorieId);
                                        if (newCategorieId != null && newCategorieId != "" && newCategorieId != "0")
                                        {
                                            fichierListeURL.WriteLine("/" + reecriture);
                                            fichierRedirApache.WriteLine("RewriteRule ^" + reecriture + "/?$ /" + newCategorieId + "- [L,R=301]");
                                            fichierRedirNginx.WriteLine("rewrite ^/" + reecriture + "/?$ /" + newCategorieId + "- permanent;");
                                        }
                                    }
                                });
                            // Families are reached through each model's sub-family and mapped with
                            // the family exporter.
                            ctx.SQLReader(String.Format(@"SELECT DISTINCT si_famille.no_famille, si_famille.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                        LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) 
                                                        LEFT JOIN sous_famille ON (sous_famille.no_sous_famille = modele.no_sous_famille)
                                                        LEFT JOIN si_famille ON (si_famille.no_famille = sous_famille.no_famille AND si_famille.no_si_site = {0})
                                                        WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId, pswebservice.Configuration.Config.CategoryIndex),
                                (SQLReaderResult result) =>
                                {
                                    long oldCategorieId = result.DataReader.IsDBNull(0) ? 0 : result.DataReader.GetInt64(0);
                                    string reecriture = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);
                                    if (reecriture != "")
                                    {
                                        String newCategorieId = pswebservice.CategorieFamilleExporter.FindPrestaShopIDFor(oldCategorieId);
                                        if (newCategorieId != null && newCategorieId != "" && newCategorieId != "0")
                                        {
                                            fichierListeURL.WriteLine("/" + reecriture);
                                            fichierRedirApache.WriteLine("RewriteRule ^" + reecriture + "/?$ /" + newCategorieId + "- [L,R=301]");
                                            fichierRedirNginx.WriteLine("rewrite ^/" + reecriture + "/?$ /" + newCategorieId + "- permanent;");
                                        }
                                    }
                                });
                            // Rayons are reached through sous-famille and then famille, and mapped
                            // with the rayon exporter. All three levels write the same "/{id}-"
                            // rule shape.
                            ctx.SQLReader(String.Format(@"SELECT DISTINCT si_rayon.no_rayon, si_rayon.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                        LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) 
                                                        LEFT JOIN sous_famille ON (sous_famille.no_sous_famille = modele.no_sous_famille)
                                                        LEFT JOIN famille ON (famille.no_famille = sous_famille.no_famille)
                                                        LEFT JOIN si_rayon ON (si_rayon.no_rayon = famille.no_rayon AND si_rayon.no_si_site = {0})
                                                        WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId, pswebservice.Configuration.Config.CategoryIndex),
                                (SQLReaderResult result) =>
                                {
                                    long oldCategorieId = result.DataReader.IsDBNull(0) ? 0 : result.DataReader.GetInt64(0);
                                    string reecriture = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);
                                    if (reecriture != "")
                                    {
                                        String newCategorieId = pswebservice.CategorieRayonExporter.FindPrestaShopIDFor(oldCategorieId);
                                        if (newCategorieId != null && newCategorieId != "" && newCategorieId != "0")
                                        {
                                            fichierListeURL.WriteLine("/" + reecriture);
                                            fichierRedirApache.WriteLine("RewriteRule ^" + reecriture + "/?$ /" + newCategorieId + "- [L,R=301]");
                                            fichierRedirNginx.WriteLine("rewrite ^/" + reecriture + "/?$ /" + newCategorieId + "- permanent;");
                                        }
                                    }
                                });
                        }
                    }
                }
                // The writers are closed by now, so their contents are on disk before being
                // packed.
                string outputPath = System.IO.Path.GetTempFileName();
                try
                {
                    // Writes three zip entries, each copied from one temporary file: check.list,
                    // redirections.htaccess and redirections.nginx.
                    using (ZipOutputStream zOut = new ZipOutputStream(System.IO.File.OpenWrite(outputPath)))
                    {
                        zOut.PutNextEntry(new ZipEntry("check.list"));
                        using (var fstr = System.IO.File.OpenRead(tempListURL)) fstr.CopyTo(zOut);

                        zOut.PutNextEntry(new ZipEntry("redirections.htaccess"));
                        using (var fstr = System.IO.File.OpenRead(tempApacheURL)) fstr.CopyTo(zOut);

                        zOut.PutNextEntry(new ZipEntry("redirections.nginx"));
                        using (var fstr = System.IO.File.OpenRead(tempNginxURL)) fstr.CopyTo(zOut);
                    }
                }
                catch
                {
                    // A failed zip is deleted before the exception is passed on, so no partial
                    // archive is left behind.
                    System.IO.File.Delete(outputPath);
                    throw;
                }
                // The caller receives the path of the temporary zip and becomes responsible for
                // deleting it.
                return outputPath;
            }
            finally
            {
                // The three temporary files are deleted whether the method succeeds or throws.
                System.IO.File.Delete(tempListURL);
                System.IO.File.Delete(tempApacheURL);
                System.IO.File.Delete(tempNginxURL);
            }
        }

    }
}
