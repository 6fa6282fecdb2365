using System;
using System.Net;
using EmbeddedHttpServer;
using LoadResources;
using RepGestionBase;
using WebServiceCore.API;

namespace Ralrifen
{
    /// <summary>
    /// Le serveur HTTP embarqué de « ralrifen daemon », avec l'API web des modules (/core/api/Classe.Méthode).
    /// Il écoute sur les adresses de RALRIFEN_HTTP (par défaut http://127.0.0.1:8080) ; si RALRIFEN_UPNP donne
    /// l'adresse SSDP (ip:port) de la box internet, il y ouvre ses ports.
    /// </summary>
    public static partial class Hote
    {
        public const string HttpParDefaut = "http://127.0.0.1:8080";

        /// <summary>Démarre le serveur HTTP du serveur ; Dispose l'arrête.</summary>
        public static IDisposable DemarrerHttp(ReplicationDaemon daemon)
        {
            HttpServer http = new HttpServer("http", daemon.Logs.CreateLogOperation("http"));
            http.Configuration.BindAddressesList = Environment.GetEnvironmentVariable("RALRIFEN_HTTP") ?? HttpParDefaut;
            http.Configuration.TmpDirPath = daemon.Config.TmpPath;
            new HttpComponentAPIManager(http, daemon, daemon.Traitment);
            string box = Environment.GetEnvironmentVariable("RALRIFEN_UPNP");
            if (!string.IsNullOrEmpty(box))
            {
                int deuxPoints = box.LastIndexOf(':');
                UPNPBoxManager.SSDPEndPoint = new IPEndPoint(IPAddress.Parse(box.Substring(0, deuxPoints)), int.Parse(box.Substring(deuxPoints + 1)));
                http.SetUPNPAutoConfig(false, LoadPack.ProductName);
            }
            http.Start(false);
            daemon.Logs.Info(LoadPack.StringFormat("Serveur HTTP à l'écoute sur {0}", string.Join(" ", http.CurrentlyListenOn)));
            return new ArretHttp(http);
        }

        class ArretHttp : IDisposable
        {
            readonly HttpServer _Http;
            public ArretHttp(HttpServer http) { _Http = http; }
            public void Dispose() { _Http.Stop(); }
        }
    }
}
