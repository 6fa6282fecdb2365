/*
 * Serves one accepted TCP connection on its own thread. Run may wrap the socket in TLS, then
 * loops: ReadHeader reads a request header and Serve answers it, until keep-alive ends, the client
 * closes, or a stop is requested. The slot state moves through waiting, reading, queueing and
 * executing, and StopIfInactive relies on it to tell idle connections from busy ones. Bytes read
 * past a header stay in one HttpBuffer for the body and the next request. On the first read of a
 * plain connection, bytes that do not look like HTTP are handed with the socket to the server's
 * compatibility handler. The slot is returned to the server on every exit.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EmbeddedHttpServer.Constants;
using EmbeddedHttpServer.Utils;
using LoadResources;
using logger;

namespace EmbeddedHttpServer.Core
{
    /// <summary>
    /// Connexion d'un client au serveur : lit les requêtes sur le socket (tant que le client garde la connexion),
    /// les sert par les ressources du serveur, compte le trafic, puis rend son slot virtuel au serveur.
    /// Une connexion qui ne parle pas HTTP est passée à l'évènement CompatibilityRequired du serveur.
    /// </summary>
    public class HttpClientSlot
    {
        /// <summary>
        /// Matches an upper-case method, a target without spaces, then HTTP/ and a digit, e.g. "GET
        /// /index.html HTTP/1.1". It is used only to detect other protocols.
        /// </summary>
        static readonly Regex LigneDeRequete = new Regex(@"^[A-Z]+ \S+ HTTP/\d", RegexOptions.Compiled);

        readonly HttpVirtualSlot _Slot;
        readonly HttpServer _Server;
        readonly TcpClient _Client;
        internal readonly LinkType _LinkType;
        internal readonly IPAddress _IPAddress;
        /// <summary>
        /// Set from other threads by Stop and StopIfInactive and read by the loop in Run; volatile
        /// makes the loop see the change.
        /// </summary>
        volatile bool _StopRequested;

        /// <summary>Journal de la connexion (chaque requête y ouvre une opération).</summary>
        public readonly ULog Logs;

        public HttpClientSlot(HttpVirtualSlot slot, ULog logOperation, TcpClient client)
        {
            _Slot = slot;
            _Server = slot._AccessPoint.Server;
            _Client = client;
            Logs = logOperation;
            _IPAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
            // Computed once per connection from the client address; it selects the statistics
            // bucket that Count updates.
            _LinkType = _Server.GetLinkType(_IPAddress);
        }

        public void Start()
        {
            // Set before the thread starts, so StopIfInactive can close the connection at once if
            // it is called before any byte arrives.
            _Slot._State = HttpVirtualSlotStates.waiting;
            new Thread(Run) { IsBackground = true, Name = "http " + _IPAddress }.Start();
        }

        /// <summary>Ferme la connexion tout de suite.</summary>
        public void Stop()
        {
            _StopRequested = true;
            // Closing the socket makes a blocked Read in Run fail, which ends the loop through the
            // catch.
            _Client.Close();
        }

        /// <summary>Ferme la connexion si elle attend une requête, sinon après la requête en cours.</summary>
        public void StopIfInactive()
        {
            _StopRequested = true;
            // A connection that is reading or executing is not closed here; it sees _StopRequested
            // at the top of its next loop turn and leaves after the current response.
            if (_Slot._State == HttpVirtualSlotStates.waiting) _Client.Close();
        }

        /// <summary>Port d'une écoute SSL du serveur (0 s'il n'y en a pas).</summary>
        public int GuessBestSSLPort()
        {
            foreach (var lad in _Server.CurrentlyListenOn)
                if (lad.SSL) return lad.Port;
            return 0;
        }

        void Run()
        {
            // Becomes true when the compatibility handler takes the socket; the socket must then
            // stay open and is not closed in finally.
            bool rendue = false;
            try
            {
                // The keep-alive timeout is the socket receive timeout, so a client that stays
                // idle makes Read throw and the connection ends.
                _Client.ReceiveTimeout = _Server._Configuration.KeepAlivedTimeout;
                NetworkStream net = _Client.GetStream();
                // CountingStream sits below TLS, so the statistics count the encrypted bytes as
                // they cross the network.
                Stream stream = new CountingStream(net, this);
                if (_Slot._AccessPoint.IsSSL)
                {
                    var certificat = _Server._Configuration.SSLServerCertificate;
                    if (certificat == null) throw new LException("aucun certificat SSL n'est configuré");
                    var ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(certificat);
                    stream = ssl;
                }
                // One buffer serves the whole connection, so bytes of a following request that
                // arrive with a header are kept.
                var buffer = new HttpBuffer(_Server._Configuration.MaxRequestLength);
                bool premiere = true, keepAlive = true;
                while (keepAlive)
                {
                    _Slot._State = HttpVirtualSlotStates.waiting;
                    if (_StopRequested) break;
                    var request = new HttpRequest(_Slot);
                    // Protocol detection runs only for the first request on a non-TLS connection;
                    // after that, a non-HTTP line is a parse error.
                    byte[] autreProtocole = ReadHeader(stream, buffer, request, premiere && !_Slot._AccessPoint.IsSSL);
                    if (autreProtocole != null)
                    {
                        // The handler receives the raw NetworkStream, not the counting wrapper,
                        // together with the bytes already read.
                        rendue = _Server.OnCompatibiltyRequired(net, _Client, autreProtocole);
                        if (!rendue) Logs.Log(LogLevel.Debug, "connexion refusée : ce n'est pas du HTTP");
                        break;
                    }
                    // The request is incomplete only when the client closed the connection between
                    // requests, which ends the loop quietly.
                    if (!request._Complete) break;
                    premiere = false;
                    keepAlive = Serve(request, new NonClosingStream(stream), buffer);
                }
            }
            catch (Exception ex)
            {
                // Timeouts, closed sockets and parse errors all end here and are logged only at
                // Debug level.
                Logs.Log(LogLevel.Debug, "connexion terminée", ex);
            }
            finally
            {
                if (!rendue) _Client.Close();
                // Runs on every exit path, so the virtual slot can be given to another connection.
                _Server.SetFree(_Slot);
            }
        }

        /// <summary>
        /// Lit l'entête de la requête ligne par ligne ; le reste lu reste dans le tampon. Rend les octets lus
        /// si la connexion ne parle pas HTTP (et peut être passée à un autre protocole), sinon null.
        /// </summary>
        byte[] ReadHeader(Stream stream, HttpBuffer buffer, HttpRequest request, bool compatibilite)
        {
            bool premiereLigne = true;
            while (!request._Complete)
            {
                // Searches for the end of a line only among the unread bytes, from Offset through
                // Offset+Length.
                int fin = Array.IndexOf(buffer.Datas, (byte)'\n', buffer.Offset, buffer.Length);
                if (fin < 0)
                {
                    // Before a full line exists, any byte of the first line outside printable
                    // ASCII, CR or tab marks another protocol, for example a TLS handshake sent to
                    // a plain port.
                    if (compatibilite && premiereLigne && !EstDuTexte(buffer)) return Reste(buffer);
                    if (buffer.Offset > 0)
                    {
                        // Moves the unread bytes to the start, so the largest possible free space
                        // follows them for the next read.
                        Buffer.BlockCopy(buffer.Datas, buffer.Offset, buffer.Datas, 0, buffer.Length);
                        buffer.Offset = 0;
                    }
                    // A line that fills the whole buffer of MaxRequestLength bytes can never
                    // complete, so it is refused.
                    if (buffer.Length == buffer.Size) throw new LException("entête de requête trop longue");
                    int lus = stream.Read(buffer.Datas, buffer.Length, buffer.Size - buffer.Length);
                    if (lus == 0)
                    {
                        if (premiereLigne && buffer.Length == 0) return null; // fermée par le client entre deux requêtes
                        throw new IOException("requête interrompue");
                    }
                    // Once bytes arrive the state is no longer waiting, so from then on
                    // StopIfInactive leaves the socket open.
                    _Slot._State = HttpVirtualSlotStates.reading;
                    buffer.Length += lus;
                    continue;
                }
                // Decodes the line without its \n and drops a trailing \r, so both CRLF and bare
                // LF line endings work.
                string ligne = Encoding.UTF8.GetString(buffer.Datas, buffer.Offset, fin - buffer.Offset).TrimEnd('\r');
                // A complete first line that is not a request line is handed off together with all
                // unread bytes, including that line.
                if (premiereLigne && ligne.Length > 0 && compatibilite && !LigneDeRequete.IsMatch(ligne)) return Reste(buffer);
                // Consumes the line and its \n; e.g. Offset 0 and fin 15 remove 16 bytes and set
                // Offset to 16.
                buffer.Length -= fin + 1 - buffer.Offset;
                buffer.Offset = fin + 1;
                // Blank lines before the request line are skipped.
                if (premiereLigne && ligne.Length == 0) continue;
                if (!request.Parse(ligne)) throw new LException("requête HTTP invalide : {0}", ligne);
                premiereLigne = false;
            }
            return null;
        }

        static bool EstDuTexte(HttpBuffer buffer)
        {
            for (int i = buffer.Offset; i < buffer.Offset + buffer.Length; i++)
            {
                byte b = buffer.Datas[i];
                if ((b < 0x20 || b > 0x7E) && b != '\r' && b != '\t') return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the unread bytes out of the reusable buffer, so the compatibility handler gets
        /// its own array.
        /// </summary>
        static byte[] Reste(HttpBuffer buffer)
        {
            byte[] lus = new byte[buffer.Length];
            Buffer.BlockCopy(buffer.Datas, buffer.Offset, lus, 0, buffer.Length);
            return lus;
        }

        /// <summary>Sert une requête ; vrai si la connexion reste ouverte pour la suivante.</summary>
        bool Serve(HttpRequest request, Stream stream, HttpBuffer buffer)
        {
            _Slot._State = HttpVirtualSlotStates.queueing;
            // Receives the buffer, which may already hold the first bytes of the body.
            request.Finalize(_Client, stream, buffer);
            var response = new HttpResponse(_Slot, request, stream);
            _Slot._State = HttpVirtualSlotStates.executing;
            using (request.Logs.Do("{0}", request))
            {
                try
                {
                    if (Authorized(request, response))
                    {
                        // OnRequest runs first and may answer any request itself; the resource
                        // table is consulted only if no header was sent.
                        _Server.OnRequest(response);
                        HttpResource resource;
                        // The lookup key is the unescaped path without the query, e.g.
                        // "/a%20b.html?x=1" looks up "/a b.html"; an unknown path gets the 404
                        // page.
                        if (response.HeaderSent) { } // OnRequest a déjà répondu
                        else if (_Server._Resources.TryGetValue(Uri.UnescapeDataString(request.URI.AbsolutePath), out resource))
                            resource.ServeResponse(response);
                        else
                            _Server.OnBuildGenericErrorPage(response, HttpResponseCode.NotFound);
                    }
                    // Flushing inside the try means a failure while sending is still turned into
                    // an exception page.
                    if (response.IsBuffered) response.FlushBuffer(false);
                }
                catch (Exception ex)
                {
                    // HttpErrorException is logged at Debug level; any other exception is logged
                    // at Warning level.
                    request.Logs.Log(ex is Exceptions.HttpErrorException ? LogLevel.Debug : LogLevel.Warning, "erreur à la requête {0}", ex, request);
                    // Drops the buffered output of the failed request before the exception page is
                    // built.
                    response.DiscardBuffer();
                    _Server.OnBuildExceptionPage(response, ex);
                }
                // Closes the response on both paths, before any unread body is skipped.
                response.InternalClose();
            }
            // le corps que la ressource n'a pas lu est sauté, pour lire la requête suivante
            if (request.ContentStream != null) request.ContentStream.CopyTo(Stream.Null);
            // The response decides keep-alive; false ends the loop in Run.
            return response.KeepAlive;
        }

        /// <summary>Authentification Basic : les identifiants présentés sont soumis au serveur, 401 s'il les refuse.</summary>
        bool Authorized(HttpRequest request, HttpResponse response)
        {
            string auth = request.AuthorizationString;
            // A missing header or another scheme passes without any check; only Basic credentials
            // are sent to the server.
            if (auth == null || !auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return true;
            // Splits into at most two parts so a password may contain colons, e.g. "user:a:b"
            // gives user and "a:b"; without a colon the password is empty.
            string[] idMdp = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim())).Split(new[] { ':' }, 2);
            if (_Server.RequestAuthorization(response, idMdp[0], idMdp.Length > 1 ? idMdp[1] : "")) return true;
            response.Do401();
            return false;
        }

        /// <summary>
        /// Called by CountingStream on every read and write of the socket.
        /// </summary>
        void Count(long lus, long ecrits)
        {
            if (!_Server._UseStatistics) return;
            // Each transfer is added both to the access point's totals and to the totals of the
            // client's link type.
            foreach (IOStats stats in new[] { _Slot._AccessPoint._IOStats, _Server._Statitics[_LinkType] })
            {
                // Interlocked because many connection threads update the same counters.
                Interlocked.Add(ref stats._Readed, lus);
                Interlocked.Add(ref stats._Written, ecrits);
            }
        }

        /// <summary>Flux du socket qui compte les octets lus et écrits dans les statistiques du serveur.</summary>
        class CountingStream : NonClosingStream
        {
            readonly HttpClientSlot _Owner;

            public CountingStream(Stream net, HttpClientSlot owner) : base(net) { _Owner = owner; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = base.Read(buffer, offset, count);
                // Counts the bytes actually read, which is zero at end of stream.
                _Owner.Count(n, 0);
                return n;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
                // Counts the requested length after the base write returns, since Write reports no
                // number.
                _Owner.Count(0, count);
            }
        }
    }
}
