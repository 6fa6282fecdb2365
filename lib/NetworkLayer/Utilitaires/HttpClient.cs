using System;
using System.Net;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Client HTTP (un WebClient) des services web : identifiants Basic envoyés en réponse au défi 401 du serveur
    /// (SetCredentials), redirections automatiques ou non (AllowAutoRedirect), requêtes préparées à la main (GetWebRequest),
    /// HEAD, et la dernière requête faite (LastQuery) pour les messages d'erreur.
    /// </summary>
    public class HttpClient : WebClient
    {
        /// <summary>Identifiants donnés au serveur désigné quand il les demande (défi 401).</summary>
        class Identifiants : ICredentials
        {
            readonly string _Hote;
            readonly NetworkCredential _Credential;

            public Identifiants(string hote, string utilisateur, string motDePasse)
            {
                _Hote = hote;
                _Credential = new NetworkCredential(utilisateur, motDePasse ?? "");
            }

            public NetworkCredential GetCredential(Uri uri, string authType)
            {
                if (_Hote != null && _Hote != "" && !string.Equals(uri.Host, _Hote, StringComparison.OrdinalIgnoreCase)) return null;
                return _Credential;
            }
        }

        Identifiants _Identifiants;

        /// <summary>Suivre les redirections (301, 302, 307) ; sinon la réponse de redirection est rendue telle quelle.</summary>
        public bool AllowAutoRedirect = true;

        /// <summary>La dernière requête faite : méthode et adresse.</summary>
        public string LastQuery { get; private set; }

        /// <summary>Identifiants (Basic) à donner à l'hôte quand il les demande ; utilisateur vide : aucun.</summary>
        public void SetCredentials(string host, string user, string password)
        {
            _Identifiants = string.IsNullOrEmpty(user) ? null : new Identifiants(host, user, password);
            Credentials = _Identifiants;
        }

        void Preparer(WebRequest request, string method)
        {
            if (_Identifiants != null) request.Credentials = _Identifiants;
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null) http.AllowAutoRedirect = AllowAutoRedirect;
            LastQuery = string.Format("{0} {1}", method ?? request.Method, request.RequestUri);
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            Preparer(request, null);
            return request;
        }

        /// <summary>Une requête HTTP vers l'adresse, avec les identifiants et le réglage des redirections ; method null : GET.</summary>
        public HttpWebRequest GetWebRequest(string url, string method = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (method != null) request.Method = method.ToUpperInvariant();
            Preparer(request, request.Method);
            return request;
        }

        /// <summary>Requête HEAD : la réponse (à fermer) ; WebException si le serveur répond par une erreur (404…).</summary>
        public IDisposable Head(string url)
        {
            return GetWebRequest(url, "HEAD").GetResponse();
        }

        /// <summary>
        /// L'adresse où aboutit url : les redirections sont suivies (10 au plus) ; une adresse http:// devient https:// quand
        /// le serveur y répond. Sans réponse du serveur, l'adresse est rendue telle quelle.
        /// </summary>
        public string TestsRedirections(string url)
        {
            string adresse = Suivre(url) ?? url;
            if (adresse.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                string securisee = Suivre("https://" + adresse.Substring("http://".Length));
                if (securisee != null && securisee.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) adresse = securisee;
            }
            return adresse;
        }

        /// <summary>L'adresse finale après les redirections, ou null si le serveur ne répond pas.</summary>
        string Suivre(string url)
        {
            bool auto = AllowAutoRedirect;
            AllowAutoRedirect = false;
            try
            {
                for (int n = 0; n < 10; n++)
                {
                    HttpWebResponse response = null;
                    try
                    {
                        HttpWebRequest request = GetWebRequest(url, "GET");
                        request.Timeout = 15000;
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        response = ex.Response as HttpWebResponse;
                        if (response == null) return null;
                    }
                    catch (UriFormatException)
                    {
                        return null;
                    }
                    using (response)
                    {
                        int code = (int)response.StatusCode;
                        string location = response.Headers["Location"];
                        if (code < 300 || code >= 400 || string.IsNullOrEmpty(location)) return url;
                        url = new Uri(new Uri(url), location).ToString();
                    }
                }
                return url;
            }
            finally
            {
                AllowAutoRedirect = auto;
            }
        }
    }
}
