/*
 * Runs an embedded HTTP server that serves registered resources keyed by URL path and accepts TCP
 * connections on the listeners built from HttpConfig. Start builds a fixed pool of HttpVirtualSlot
 * objects sized by MaxConcurrentRequests, opens one listener per bind directive, and may add an
 * SSL listener on a port it searches for. Each accepted connection is checked against the ban list
 * and then handed to a free slot; when the pool is empty, the accept callback blocks until SetFree
 * returns a slot and signals the event. Stop closes the listeners, then polls the slots until they
 * are idle or the timeout expires, and kills any that remain. Start and Stop are serialized by one
 * lock, and every access to the free-slot queue and the slot array happens under a lock on that
 * queue.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using logger;
using System.Collections.Generic;
using System.Threading;
using EmbeddedHttpServer.Exceptions;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using EmbeddedHttpServer.Utils;
using EmbeddedHttpServer.Constants;
using System.Reflection;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using EmbeddedHttpServer.Core;

namespace EmbeddedHttpServer
{
    public class HttpServer
    {
        /// <summary>
        /// Start copies this into a local once, so replacing the configuration only takes effect at
        /// the next Start.
        /// </summary>
        internal HttpConfig _Configuration = new HttpConfig();
        /// <summary>
        /// Null is rejected with ArgumentNullException, so _Configuration is never null.
        /// </summary>
        public HttpConfig Configuration
        { get { return _Configuration; } set { if (value == null) throw new ArgumentNullException(); _Configuration = value; } }
        public string InternalName
        { get; private set; }

        /// <summary>
        /// Holds statistics per listen address; Start calls GetOrCreateForLAD once for each
        /// listener it opens.
        /// </summary>
        internal readonly IOStatsCollection _Statitics = new IOStatsCollection(false);
        internal bool _UseStatistics = true;

        /// <summary>
        /// Replaced by SetUPNPAutoConfig; Start starts it after all listeners are open, and Stop
        /// stops it.
        /// </summary>
        private UPNPBoxManager _UPNPBoxManager;
        /// <summary>
        /// Idle slots waiting for a connection. Start fills it, OnNewConnection dequeues from it
        /// and SetFree enqueues into it, each time under lock(_FreeEndPoints).
        /// </summary>
        private readonly Queue<HttpVirtualSlot> _FreeEndPoints = new Queue<HttpVirtualSlot>();
        /// <summary>
        /// Null while the server is stopped. Start assigns it only after every listener is open,
        /// and Stop sets it back to null; Start relies on a non-null value to detect that it must
        /// stop first.
        /// </summary>
        private HttpServerSlot[] _AccessPoints;
        /// <summary>
        /// Every slot in the pool, free or busy, with length MaxConcurrentRequests; Stop and BanIP
        /// scan all of it.
        /// </summary>
        private HttpVirtualSlot[] _EndPoints;
        /// <summary>
        /// Auto-reset and initially signaled: each Set releases one waiting accept callback. It is
        /// set after Start refills the queue and after each SetFree.
        /// </summary>
        private readonly AutoResetEvent _FreeEndChanges = new AutoResetEvent(true);

        /// <summary>
        /// Start calls Stop while holding this lock, which works because Monitor locks are
        /// reentrant on the same thread.
        /// </summary>
        private readonly object _StartStopSyncObject = new object();

        public virtual string ServerTag { get { return "HTTP Embedded Server/1.0"; } }

        /// <summary>
        /// liste des ip où le serveur http est actuellement à l'écoute
        /// </summary>
        public ListenAddressDirective[] CurrentlyListenOn
        {
            get
            {
                // Built from the listeners' actual local endpoints rather than from the configured
                // directives; when the server is stopped the result is an empty array.
                var ret = new List<ListenAddressDirective>();
                if (_AccessPoints != null)
                {
                    foreach (var l in _AccessPoints)
                    {
                        var t = l.TcpListener;
                        if (t != null)
                        {
                            var v = t.LocalEndpoint as System.Net.IPEndPoint;
                            if (v != null)
                            {
                                // Only listeners whose LocalEndpoint is an IPEndPoint appear; the
                                // SSL flag comes from the slot, not from the endpoint.
                                ret.Add(new ListenAddressDirective(v.Address, v.Port, l.IsSSL));
                            }
                        }
                    }
                }
                return ret.ToArray();
            }
        }

        public readonly HttpCacheManager CacheManager = new HttpCacheManager();

        /// <summary>
        /// Keyed by UrlPath, so registering a second resource with the same path replaces the
        /// first.
        /// </summary>
        internal readonly ConcurrentDictionary<string, HttpResource> _Resources = new ConcurrentDictionary<string, HttpResource>();

        public readonly logger.ULog Logs;
        /// <summary>
        /// Maps a banned address to the UTC time when its ban ends; OnNewConnection checks it and
        /// BanListPurge removes expired entries.
        /// </summary>
        private ConcurrentDictionary<IPAddress, DateTime> _BanList = new ConcurrentDictionary<IPAddress, DateTime>();

        #region session management
        /// <summary>
        /// retourne l'objet en charge de gérer les sessions HTTP
        /// </summary>
        public IVirtualSessionsManager SessionsManager { get { return _SessionsManager; } }
        /// <summary>
        /// Stays null until SetSessionManager is called.
        /// </summary>
        internal IVirtualSessionsManager _SessionsManager;

        /// <summary>
        /// défini le système de session à utiliser pour ce serveur
        /// </summary>
        /// <param name="sessionsManager"></param>
        public void SetSessionManager(IVirtualSessionsManager sessionsManager)
        {
            _SessionsManager = sessionsManager;
        }
        #endregion
        #region constructeur

        /// <summary>
        /// crée une nouvelle instance du serveur http
        /// </summary>
        /// <param name="internalName"></param>
        /// <param name="logs"></param>
        public HttpServer(string internalName, ULog logs = null)
        {
            this.InternalName = internalName;
            this.Logs = logs;            
            if (Logs == null)
            {
                // With no logger given, a child log operation of the application log is created
                // under the server's internal name.
                Logs = ULog.AppLog.CreateLogOperation(internalName);
            }
            //ressources par défaut
            AddResource(new HttpResourceFromManifest("/core/resources/jquery-2.js", "EmbeddedHttpServer.Resources.jquery-2.1.0.js"));
            // Added after any path it shares with an earlier call would be overwritten, since
            // AddResource keeps the last registration for a path.
            AddResource(new HttpResourceFromManifest("/core/resources/jquery-ui-1.js", "EmbeddedHttpServer.Resources.jquery-ui-1.10.4.custom.js"));

            // Every manifest resource whose name starts with the namespace plus a dot is served
            // under the given URL folder.
            AddResourcesFromManifest("/core/resources/ui-lightness/images", "EmbeddedHttpServer.Resources.ui_lightness.images");
            AddResourcesFromManifest("/core/resources/ui-lightness", "EmbeddedHttpServer.Resources.ui_lightness.css");
        }
        #endregion

        #region fichiers UPNP
        public void SetUPNPAutoConfig(bool isTLR, string serviceName)
        {
            // Any previous manager is stopped before being replaced. The new one is not started
            // here: Start starts it, so on a running server it stays idle until the next Start.
            var box = _UPNPBoxManager;
            if (box!=null)
            {
                box.Stop();
            }            
            _UPNPBoxManager = new UPNPBoxManager(this, isTLR, serviceName);
        }
        #endregion

        #region resources
        public void AddResource(HttpResource resource)
        {
          // Last writer wins: the update function discards the old value and stores the new
          // resource.
          _Resources.AddOrUpdate(resource.UrlPath, resource, (key, oldValue) => { return resource; });
        }

        public void AddResourcesFromManifest(string path, string nameSpace,  Assembly assembly = null, string contentType = null, bool cacheNeverExpire = false)
        {
            // Without an explicit assembly, the resources are looked up in the assembly of the
            // method that called this one.
            if (assembly == null) assembly = Assembly.GetCallingAssembly();
            // A namespace ending in .zip names one manifest resource that holds a zip archive, and
            // each entry in the archive becomes a resource under path.
            if (nameSpace.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                using (var st = assembly.GetManifestResourceStream(nameSpace))
                using (var zst = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(st))
                {
                    AddResourcesFromZip(path, zst);
                }
            }
            else
            {
                // The trailing dot keeps namespace A.B from matching resources of A.BC. The rest
                // of the name is used as is, so resource A.B.sub.x.css with namespace A.B becomes
                // file name sub.x.css under path; its dots are not turned into folders.
                string baseName = nameSpace + ".";
                foreach (var rname in assembly.GetManifestResourceNames())
                {
                    if (rname.StartsWith(baseName))
                    {
                        var resource = new HttpResourceFromManifest(Path.Combine(path, rname.Substring(baseName.Length)), rname, assembly, contentType, cacheNeverExpire);
                        AddResource(resource);
                    }
                }
            }
        }
        /// <summary>
        /// ajout toutes les ressources contenues dans un fichier .zip
        /// </summary>
        /// <param name="path"></param>
        /// <param name="zipStream"></param>
        public void AddResourcesFromZip(string path, ZipInputStream zipStream)
        {
            // Reads entries in order until GetNextEntry returns null; each CopyTo reads only the
            // current entry's data.
            ZipEntry entry;
            while ((entry = zipStream.GetNextEntry()) != null)
            {
                MemoryStream ms = new MemoryStream();
                zipStream.CopyTo(ms);
                // Each entry is buffered whole in memory, so the zip stream can be disposed once
                // this method returns.
                var buf = ms.ToArray();
                // The factory builds a new MemoryStream over the same buffer on every call, so the
                // resource can be served any number of times. The content type is chosen from the
                // entry's extension.
                AddResource(new HttpResourceFromStream(Path.Combine(path, entry.Name), 
                    HttpResource.GetContentTypeFromFileExtension(Path.GetExtension(entry.Name)), 
                    () => { return new MemoryStream(buf); }, false));
            }
        }
        /// <summary>
        /// ajout toutes les ressources d'un répertoire ou d'un fichier .zip
        /// </summary>
        /// <param name="path"></param>
        /// <param name="diskPath"></param>
        public void AddResourcesFromDisk(string path, string diskPath)
        {
            
            // A path ending in .zip is read as an archive file; any other path is treated as a
            // directory.
            if (diskPath.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                using (var diskStream = File.OpenRead(diskPath))
                using (var zipStream = new ZipInputStream(diskStream))
                {
                    AddResourcesFromZip(path, zipStream);
                }
            }
            else
            {
                //nom des fichiers
                foreach (var f in Directory.GetDirectories(diskPath))
                {
                    // Recurses into subfolders first, adding each folder name to the URL path; for
                    // example, file a.css in subfolder css of diskPath is registered at
                    // Path.Combine(path, "css", "a.css").
                    AddResourcesFromDisk(Path.Combine(path, Path.GetFileName(f)), f);
                }
                foreach (var f in Directory.GetFiles(diskPath))
                {
                    AddResource(new HttpResourceFromFile(Path.Combine(path, Path.GetFileName(f)), f, null));
                }
            }

        }
        #endregion
        #region virtuals

        /// <summary>
        /// évènement appelé avant le démarrage
        /// </summary>
        protected virtual void OnBeforeStart()
        {

        }

        /// <summary>
        /// événement appelé après le démarrage du serveur HTTP
        /// </summary>
        protected virtual void OnAfterStart()
        {

        }
        #endregion


        #region Start, Stop

        /// <summary>
        /// nettoie le répertoire temporaire
        /// </summary>
        private void CleanResourcesTmpDir()
        {
            // Only files matching the embeddedhttpServerTmpFile-* pattern in the configured or
            // system temp folder are removed. A failed delete throws out of Start after the slot
            // pool is built but before any listener opens.
            var files = Directory.GetFiles(_Configuration.GetTmpPathDir(), "embeddedhttpServerTmpFile-*");
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// démarre le serveur embarqué
        /// </summary>
        /// <param name="autoFindSSL"></param>
        public virtual void Start(bool autoFindSSL = true)
        {
            // Logged before taking the lock, so it appears even while another Start or Stop holds
            // it.
            Logs.Log(LogLevel.Debug, "démarrage du service {0}", InternalName);

            lock (_StartStopSyncObject)
            {
                //stop immédiatement le service s'il tourn
                if (_AccessPoints != null)
                {
                    // A restart waits for active slots as Stop(true) does, up to 30 seconds, and
                    // then kills those still busy.
                    Stop(true);
                }
                OnBeforeStart();
                var config = _Configuration;
                //on crée le nombre maximum de slots possibles
                _EndPoints = new HttpVirtualSlot[config.MaxConcurrentRequests];
                // hasIpv4 starts as true and is never cleared, so the SSL port search always tries
                // IPv4 Any. An IPv6 listener is only tried if a configured directive was IPv6.
                bool hasSsl = false;
                bool hasIpv4 = true;
                bool hasIpv6 = false;


                // A new pool replaces the old one each time; the queue is cleared and refilled
                // under its lock so that no accept callback sees a partial queue.
                lock (_FreeEndPoints)
                {
                    _FreeEndPoints.Clear();
                    for (int i = 0; i < _EndPoints.Length; i++)
                    {
                        var virtualSlot = new HttpVirtualSlot();
                        _EndPoints[i] = virtualSlot;
                        _FreeEndPoints.Enqueue(virtualSlot);
                    }
                }
                // Wakes an accept callback that may still be blocked waiting for a slot from the
                // previous pool.
                _FreeEndChanges.Set();
                CleanResourcesTmpDir();

                // Parsed lazily from BindAddressesList and cached inside HttpConfig until that
                // string is reassigned.
                var listen = config.BindAddresses;
                var accessPoints = new List<HttpServerSlot>();

                foreach (var bind in listen)
                {
                    Logs.Log(LogLevel.Debug, "démarrage de l'écoute sur {0}", bind.ToString());

                    try
                    {
                        // The address family is recorded before the listener is created, so a
                        // directive that fails to bind still counts for the SSL port search.
                        if (bind.Address.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            hasIpv6 = true;
                        }
                        else if (bind.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            hasIpv4 = true;
                        }

                        // BeginAcceptTcpClient starts the accept loop for this listener;
                        // OnNewConnection re-arms it after each connection.
                        if (bind.SSL)
                        {
                            System.Net.IPEndPoint localEndpoint = new System.Net.IPEndPoint(bind.Address, bind.Port);
                            var sslListener = new HttpServerSlot(this, new TcpListener(localEndpoint), true, _Statitics.GetOrCreateForLAD(bind));
                            sslListener.TcpListener.Start();
                            sslListener.TcpListener.BeginAcceptTcpClient(OnNewConnection, sslListener);
                            accessPoints.Add(sslListener);
                            //connecte le démarrage de l'écoute
                            hasSsl = true;
                        }
                        else
                        {
                            System.Net.IPEndPoint localEndpoint = new System.Net.IPEndPoint(bind.Address, bind.Port);
                            var l = new HttpServerSlot(this, new TcpListener(localEndpoint), false, _Statitics.GetOrCreateForLAD(bind));
                            l.TcpListener.Start();
                            l.TcpListener.BeginAcceptTcpClient(OnNewConnection, l);
                            accessPoints.Add(l);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A directive that fails is only logged, and the other directives go on,
                        // so Start can finish with some listeners or with none and without
                        // throwing.
                        Logs.Log(LogLevel.Error, "ne peut écouter sur {0}", ex, bind.ToString());
                    }
                }
                // Runs only when no configured directive opened an SSL listener and autoFindSSL is
                // set.
                if (!hasSsl & autoFindSSL)
                {
                    // The search starts at DefaultServicePort raised to at least 3000, plus 443,
                    // and covers 500 ports. For example, the default 80 gives ports 3443 to 3942,
                    // and 8080 gives 8523 to 9022.
                    int ssl_port = config.DefaultServicePort;
                    if (ssl_port < 3000)
                    {
                        ssl_port = 3000;
                    }
                    ssl_port += 443;
                    int end = ssl_port + 500;
                    for (; ssl_port < end; ssl_port++)
                    {
                        // Listeners for one port are collected apart so that they can be closed
                        // together if any family fails on that port.
                        var portListeners = new List<HttpServerSlot>();
                        try
                        {
                            var listsDirs = new List<ListenAddressDirective>();
                            if (hasIpv4)
                            {
                                listsDirs.Add(new ListenAddressDirective(System.Net.IPAddress.Any, ssl_port, true));
                            }
                            if (hasIpv6)
                            {
                                listsDirs.Add(new ListenAddressDirective(System.Net.IPAddress.IPv6Any, ssl_port, true));
                            }
                            foreach (var bind in listsDirs)
                            {
                                System.Net.IPEndPoint localEndpoint = new System.Net.IPEndPoint(bind.Address, bind.Port);
                                var sslListener = new HttpServerSlot(this, new TcpListener(localEndpoint), true, _Statitics.GetOrCreateForLAD(bind));
                                sslListener.TcpListener.Start();
                                sslListener.TcpListener.BeginAcceptTcpClient(OnNewConnection, sslListener);
                                portListeners.Add(sslListener);
                                //connecte le démarrage de l'écoute
                                this.Logs.Info("écoute automatique en SSL sur {0}", bind);
                            }

                            // The first port on which every required family binds is kept, and the
                            // search stops there.
                            accessPoints.AddRange(portListeners);
                            break; //quite la boucle
                        }
                        catch (Exception ex)
                        {
                            // Listeners already opened on the failed port are marked closed before
                            // Stop, so their pending accept callbacks exit quietly; then the next
                            // port is tried.
                            foreach (var l in portListeners)
                            {
                                l.IsClosed = true;
                                l.TcpListener.Stop();
                            }
                            // Failures are logged at Debug only, so the search can run through all
                            // 500 ports and end with no SSL listener and no error.
                            Logs.Log(LogLevel.Debug, "ne peut écouter en SSL sur le port {0}", ex, ssl_port);
                        }
                    }
                }

                // Published only after every listener has started, which is also what marks the
                // server as running for CurrentlyListenOn and Stop.
                _AccessPoints = accessPoints.ToArray();


                //démarre le service UPNP
                var box = _UPNPBoxManager;
                if (box!=null)
                {
                    box.Start();
                }



                // Called while the start/stop lock is still held, so an override that calls Stop
                // from another thread would block until Start returns.
                OnAfterStart();
            }
        }

        #region événements
        /// <summary>
        /// évènement appelé lorsqu'un site http doit être compatible avec un autre protocole
        /// </summary>
        public event CompatibilityEventHandler CompatibilityRequired;

        /// <summary>
        /// Passes the raw stream, the client and the bytes already read to a CompatibilityRequired
        /// handler, so the handler can take over a connection whose data the HTTP path does not
        /// handle.
        /// </summary>
        public class CompatibilityEventArgs
        {
            public readonly NetworkStream NetStream;
            public readonly TcpClient TcpLnk;
            public readonly byte[] BufferRead;

            internal CompatibilityEventArgs(NetworkStream netStream, TcpClient tcpClient, byte[] buffer)
            {
                NetStream = netStream;
                BufferRead = buffer;
                TcpLnk = tcpClient;
            }

        }

        public delegate void CompatibilityEventHandler(CompatibilityEventArgs args);


        /// <summary>
        /// appelé lorsque le l'api est compabtible avec un autre système
        /// </summary>
        /// <param name="originalStream"></param>
        /// <param name="tcpClient"></param>
        /// <param name="alreadyRead"></param>
        internal bool OnCompatibiltyRequired(NetworkStream originalStream, TcpClient tcpClient, byte[] alreadyRead)
        {
            // Handlers run synchronously on the caller's thread. The result reports only whether a
            // handler was subscribed, and an exception from a handler reaches the caller.
            if (CompatibilityRequired != null)
            {
                CompatibilityRequired(new CompatibilityEventArgs(originalStream, tcpClient, alreadyRead));
                return true;
            }
            else
            { 
                return false;
            }
        }
        #endregion

        /// <summary>
        /// construit une page d'exception vue par les clients
        /// </summary>
        /// <param name="response"></param>
        /// <param name="error"></param>
        public virtual void OnBuildExceptionPage(HttpResponse response, Exception error)
        {
            // Walks the InnerException chain. Because each exception is inserted at the front, the
            // list runs from innermost to outermost and faultedException ends as the innermost;
            // for example, A wrapping B wrapping C gives [C, B, A] with C as the fault.
            Exception faultedException = error;
            List<Exception> ex = new List<Exception>();
            while (error != null)
            {
                faultedException = error;
                ex.Insert(0, error);
                error = error.InnerException;
            }
            // The status code and content type can only change before headers go out. After that
            // the response keeps whatever type it already had, and that type decides the format
            // below.
            if (!response.HeaderSent)
            {
                // The status comes from the innermost exception: an HttpErrorException supplies
                // its own code, FileNotFoundException gives NotFound, and anything else gives
                // InternalServerError.
                var httpError = faultedException as HttpErrorException;
                if (httpError != null)
                {
                    response.ResponseCode = httpError.ErrorCode;
                }
                else if (faultedException is FileNotFoundException)
                {
                    response.ResponseCode = HttpResponseCode.NotFound;
                }
                else
                {
                    response.ResponseCode = HttpResponseCode.InternalServerError;
                }
                response.ContentType = "text/html; charset=utf-8";
            }
            var criticError = response.ContentType.StartsWith("text/html");

            // The marker is written in both the HTML and the plain-text formats.
            response.Write("<!-- ##!! ERROR !!## -->");

            if (criticError)
            {
                response.Write("<div class='fatal-error'>");
                foreach (var v in ex)
                {
                    response.Write("<div class='fe-encapsulated'>");
                    response.Write("<p class='fe-titre'>");
                    response.Write(WebUtility.HtmlEncode(v.Message));
                    response.Write("</p>");

                    // For any status other than 500, only the innermost message is printed,
                    // without stack traces.
                    if (response.ResponseCode != HttpResponseCode.InternalServerError)
                        break;

                    if (v.StackTrace != null)
                    {
                        response.Write("<ul class='fe-ss'><li>");
                        // The trace is HTML-encoded before the newlines become list-item
                        // boundaries, so the tags that are added are not encoded.
                        response.Write(WebUtility.HtmlEncode(v.StackTrace.Replace("\r", "")).Replace("\n", "</li><li>"));
                        response.Write("</li></ul>");
                    }
                }

                foreach (var v in ex)
                {
                    response.Write("</div>");
                }
                response.Write("</div>");
            }
            else
            {
                // The plain-text format writes every exception in the chain, each with its message
                // and a tab-indented stack trace; messages are not encoded here.
                foreach (var v in ex)
                {
                    response.Write("* ");
                    response.Write(v.Message);
                    response.Write("\r\n\t");
                    response.Write(v.StackTrace.Replace("\n", "\n\t"));
                    response.Write("\r\n");
                }
            }
        }

        /// <summary>
        /// provoque la construction d'une page spécifique généré par le serveur embarqué
        /// </summary>
        /// <param name="response"></param>
        /// <param name="errorCode"></param>
        public virtual void OnBuildGenericErrorPage(HttpResponse response, HttpResponseCode errorCode)
        {
            response.ResponseCode = errorCode;
            response.ContentType = "text/html; charset=utf-8";
            // The body is just the enum member's name, for example NotFound for
            // HttpResponseCode.NotFound.
            response.Write(errorCode.ToString());
        }

        /// <summary>
        /// évènement appelé avant d'effectuer une requête
        /// </summary>
        /// <param name="response"></param>
        public virtual void OnRequest(HttpResponse response)
        {

        }
        /// <summary>
        /// demande d'autorisation, doit retourner TRUE ou FALSE pour permettre la connexion
        /// </summary>
        /// <param name="response"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        internal bool RequestAuthorization(HttpResponse response, string user, string password)
        {
            // Funnels internal callers through the overridable hook.
            return this.OnRequestAuthorization(response, user, password);
        }

        protected virtual bool OnRequestAuthorization(HttpResponse response, string user, string password)
        {
            // The default refuses every credential; a subclass must override this to allow any
            // login.
            return false;
        }

        public void ResetStatistics()
        {
            _Statitics.Reset();
        }
        /// <summary>
        /// retourne les statistiques du serveur
        /// </summary>
        /// <returns></returns>
        public IOStatsCollection GetStatistics()
        {
            return _Statitics.Copy();
        }


        /// <summary>
        /// arrête le serveur
        /// </summary>
        /// <param name="waitForTermination"></param>
        /// <param name="timeout"></param>
        public virtual void Stop(bool waitForTermination, int timeout)
        {
            // Unlocked read used only to decide whether to log; the check that matters is repeated
            // inside the lock.
            if (_AccessPoints!=null)
            {
                Logs.Log(LogLevel.Debug, "demande d'arrêt du service {0}", this.InternalName);
            }

            lock (_StartStopSyncObject)
            {
                // Taking a local copy and nulling the field first makes a second Stop, or a Start
                // that follows, see the server as already stopped.
                var stopAccessPoints = _AccessPoints;
                if (stopAccessPoints != null)
                {
                    Logs.Log(LogLevel.Debug, "arrêt du service {0}", this.InternalName);

                    OnBeforeStopped();
                    _AccessPoints = null;

                    foreach (var l in stopAccessPoints)
                    {
                        // IsClosed is set before the listener stops, so the accept callback that
                        // the stop triggers does not log an error or re-arm itself.
                        l.IsClosed = true;
                        l.TcpListener.Stop();
                    }

                    //stoppe UPNP
                    var box = _UPNPBoxManager;
                    if (box!=null)
                    {
                        box.Stop();
                    }

                    // Without waiting, active slots are left running and only the listeners close.
                    if (waitForTermination)
                    {
                        DateTime startDate = DateTime.UtcNow;
                        bool terminated = false;
                        // Polls once a second: every busy slot is asked to stop if it is inactive,
                        // and the loop ends when all slots are free.
                        while (!terminated)
                        {
                            terminated = true;
                            lock (_FreeEndPoints)
                                foreach (var v in this._EndPoints)
                                {
                                    if (v._State != HttpVirtualSlotStates.free)
                                    {
                                        v.StopIfInactive();
                                        terminated = false;
                                    }
                                }
                            if (!terminated)
                            {
                                // The timeout is in seconds; for example, with 30 the slots still
                                // busy after about 30 seconds are killed and the wait ends.
                                if ((DateTime.UtcNow - startDate).TotalSeconds >= timeout)
                                {
                                    lock (_FreeEndPoints)
                                        foreach (var v in this._EndPoints)
                                        {
                                            if (v._State != HttpVirtualSlotStates.free)
                                            {
                                                v.Kill();
                                            }
                                        }
                                    break;
                                }
                                else
                                {
                                    System.Threading.Thread.Sleep(1000);
                                }
                            }
                        }
                    }

                    // Runs only if the server was running, matching the single OnBeforeStopped
                    // call.
                    OnAfterStopped();
                }
            }
        }

        /// <summary>
        /// événement appelé avant l'arrêt du service
        /// </summary>
        protected virtual void OnBeforeStopped()
        {

        }

        /// <summary>
        /// événement appelé après avoir arrêté le service
        /// </summary>
        protected virtual void OnAfterStopped()
        {

        }

        /// <summary>
        /// arrête le serveur web
        /// </summary>
        public void Stop()
        {
            // Waits up to 30 seconds for active requests before killing them.
            Stop(true, 30);
        }

        /// <summary>
        /// arrête le serveur web
        /// </summary>
        public void Stop(bool waitForTermination)
        {
            Stop(waitForTermination, 30);
        }
        #endregion

        #region virtualSlot events
        internal void SetFree(HttpVirtualSlot usedSlot)
        {
            // The slot is reset before it re-enters the queue, so a slot taken from the queue is
            // never still tied to its old client.
            usedSlot._State = HttpVirtualSlotStates.free;
            usedSlot._ClientSlot = null;
            lock (_FreeEndPoints)
                _FreeEndPoints.Enqueue(usedSlot);
            // Releases one accept callback blocked in OnNewConnection while the pool was empty.
            _FreeEndChanges.Set();
        }

        /// <summary>
        /// Accept callback for each listener; the listener slot arrives as the async state, and
        /// each call ends by re-arming the accept.
        /// </summary>
        private void OnNewConnection(IAsyncResult ar)
        {
            var ap = (HttpServerSlot)ar.AsyncState;
            // A closed listener ends its loop here without re-arming.
            if (!ap.IsClosed)
            {
                try
                {
                    TcpClient client = ap.TcpListener.EndAcceptTcpClient(ar);
                    //verifie si l'ip ne fait pas partie des IP bannies
                    var remote = client.Client.RemoteEndPoint as IPEndPoint;

                    {
                        //verifie que l'IP n'est pas bloquée
                        DateTime expireDate;
                        // A ban still in force closes the client at once. An expired ban triggers
                        // a purge of every expired entry, and the connection goes on.
                        if (ap.Server._BanList.TryGetValue(remote.Address, out expireDate))
                        {
                            if (expireDate > DateTime.UtcNow)
                            {
                                client.Close();
                                remote = null;
                            }
                            else
                            {
                                BanListPurge();
                            }
                        }
                    }
                    if (remote != null)
                    {
                        // Each connection gets its own log operation tagged with the remote
                        // endpoint.
                        ULog logOp = ap.Server.Logs.CreateLogOperation(null);
                        logOp.SetInformation(null, 0, null, null, remote);
                        HttpVirtualSlot free = null;
                        // Blocks this callback thread until a slot is free. Because the accept is
                        // re-armed only afterwards, this listener accepts nothing else meanwhile;
                        // with the default of 300 slots, the 301st concurrent connection waits
                        // here.
                        while (free == null)
                        {
                            lock (_FreeEndPoints)
                            {
                                if (_FreeEndPoints.Count > 0)
                                {
                                    free = _FreeEndPoints.Dequeue();
                                }
                            }
                            if (free == null)
                            {
                                //on attend qu'un socket soit libéré
                                _FreeEndChanges.WaitOne();
                            }
                        }
                        if (free != null)
                        {
                            // The slot records which listener accepted the client, and then the
                            // client session is started on it.
                            free._AccessPoint = ap;
                            //construit un nouveau socket librement
                            free._ClientSlot = new HttpClientSlot(free, logOp, client);
                            free._ClientSlot.Start();
                        }



                    }                    
                }
                catch (Exception err)
                {
                    // Errors from a listener that was closed on purpose, such as
                    // EndAcceptTcpClient failing during Stop, are not logged.
                    if (!ap.IsClosed)
                    {   //affiche un message d'erreur
                        Logs.Log(LogLevel.Error, "impossible d'accepter une nouvelle connexion", err);
                    }
                }

                try
                {
                    // Re-armed even after a failed accept, so one bad connection does not stop the
                    // listener.
                    ap.TcpListener.BeginAcceptTcpClient(OnNewConnection, ap);
                }
                catch (Exception ex)
                {
                    if (!ap.IsClosed)
                    {
                       Logs.Log(LogLevel.Error, "impossible d'écouter sur le support {0}", ex, ap.ToString());
                    }
                }
            }
        }
        #endregion

        #region BanList
        public void BanListPurge()
        {
            // ConcurrentDictionary allows entries to be removed while it is enumerated, so expired
            // bans are dropped in a single pass.
            foreach (var key in _BanList)
            {
                if (key.Value < DateTime.UtcNow)
                {
                    DateTime expire;
                    _BanList.TryRemove(key.Key, out expire);
                }
            }
        }

        public void BanIP(System.Net.IPAddress addr, TimeSpan time)
        {
            // A new or repeated ban ends at now plus time, replacing any earlier end time, whether
            // that was longer or shorter.
            _BanList.AddOrUpdate(addr, DateTime.UtcNow.Add(time), (k, o) => { return DateTime.UtcNow.Add(time); });
            // Busy slots whose client address matches are asked to stop if inactive; the ban
            // itself stops new connections in OnNewConnection.
            lock (_FreeEndPoints)
                foreach (var v in this._EndPoints)
                {
                    if (v._State != HttpVirtualSlotStates.free)
                    {
                        if (addr.Equals(v._ClientSlot._IPAddress))
                        {
                            v.StopIfInactive();
                        }
                    }
                }
        }

        public void UnbanIP(System.Net.IPAddress addr)
        {
            DateTime expire;
            // Removing an address that is not banned does nothing.
            _BanList.TryRemove(addr, out expire);
        }
        #endregion

        /// <summary>
        /// Caches of this host's IPv4 subnets and IPv6 addresses, built on first use by
        /// GetLinkType.
        /// </summary>
        private IPSubnet[] _OurSubnets = null;
        private IPAddress[] _IPs6 = null;

        public void RefreshSubnets()
        {
            // Clearing only the subnets is enough, because GetLinkType rebuilds both caches when
            // either one is null.
            this._OurSubnets = null;
        }

        public LinkType GetLinkType(System.Net.IPAddress remoteAddr)
        {
            // Loopback addresses count as Local before any interface is inspected.
            if (IPAddress.IsLoopback(remoteAddr))
            {
                return LinkType.Local;
            }

            var subNets = _OurSubnets;
            var ip6 = _IPs6;
            // Interfaces are scanned only when a cache is empty; each rebuild replaces both arrays
            // together.
            if (subNets == null || ip6 == null)
            {
                //detecte les sous-réseaux
                var ourSubs = new List<IPSubnet>();
                var ipSix = new List<IPAddress>();

                //trouve nos adresses
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var net in networkInterfaces)
                {
                    if (net != null)
                    {
                        var aIPs = net.GetIPProperties();
                        if (aIPs != null)
                        {
                            foreach (var ip in aIPs.UnicastAddresses)
                            {
                                if (ip != null)
                                {
                                    // An address whose details cannot be read is logged and
                                    // skipped, so one faulty interface does not block the rest.
                                    try
                                    {
                                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                        {
                                            ourSubs.Add(new IPSubnet(ip.Address, ip.IPv4Mask));
                                        }
                                        else if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                                        {
                                            ipSix.Add(ip.Address);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        this.Logs.Error(ex, "erreur lors de la détection des paramètres de la carte pour l'IP {0}", ip.Address);
                                    }
                                }
                            }
                        }
                    }
                }
                subNets = ourSubs.ToArray();
                ip6 = ipSix.ToArray();
                this._OurSubnets = subNets;
                this._IPs6 = ip6;
            }

            // An IPv6 address equal to one of this host's addresses is Host, a link-local one is
            // LAN, and any other is WAN; no prefix matching is done for IPv6.
            if (remoteAddr.AddressFamily == AddressFamily.InterNetworkV6)
            {
                foreach (var v in ip6)
                {
                    if (v.Equals(remoteAddr))
                    {
                        return LinkType.Host;
                    }
                }
                if (remoteAddr.IsIPv6LinkLocal)
                {
                    return LinkType.LAN;
                }
                else
                {
                    return LinkType.WAN;
                }
            }


            // An IPv4 address equal to a local interface address returns Host at once; otherwise
            // it is LAN if IsOnSubnet accepts it for any local subnet, and WAN if none does.
            LinkType ret = LinkType.WAN;
            foreach (var subNet in subNets)
            {
                if (subNet.Address.Equals(remoteAddr))
                {
                    return LinkType.Host;
                }
                if (subNet.IsOnSubnet(remoteAddr))
                {
                    ret = LinkType.LAN;
                }
            }
            return ret;
        }
    }
}
