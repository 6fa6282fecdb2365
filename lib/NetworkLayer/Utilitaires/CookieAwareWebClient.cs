using System;
using System.Net;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// WebClient qui garde les cookies reçus (CookieContainer) (une session ouverte par une première requête sert aux suivantes)
    /// et dont le délai d'attente des requêtes se règle (TimeOut, en millisecondes).
    /// </summary>
    public class CookieAwareWebClient : WebClient
    {
        /// <summary>Les cookies de la session, renvoyés avec chaque requête.</summary>
        readonly CookieContainer _Cookies = new CookieContainer();

        /// <summary>Délai d'attente d'une requête en millisecondes (100 s par défaut, comme HttpWebRequest).</summary>
        public int TimeOut = 100000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null)
            {
                http.CookieContainer = _Cookies;
                http.ReadWriteTimeout = TimeOut;
            }
            request.Timeout = TimeOut;
            return request;
        }
    }
}
