/*
 * Turns a space-, tab-, comma- or semicolon-separated list of URLs into listen endpoints of
 * address, port and SSL flag, resolving host names through DNS into one endpoint per address.
 * Equality and hashing use all three fields, and ToString writes an endpoint back as a URL,
 * putting IPv6 addresses in brackets.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace EmbeddedHttpServer
{
    /// <summary>Une adresse d'écoute du serveur : IP, port, et SSL ou non.</summary>
    public struct ListenAddressDirective
    {
        public readonly IPAddress Address;
        public readonly int Port;
        public readonly bool SSL;

        public ListenAddressDirective(IPAddress address, int port, bool ssl)
        {
            Address = address;
            Port = port;
            SSL = ssl;
        }

        /// <summary>
        /// Lit une liste d'URL séparées par des espaces (« http://localhost https://192.168.1.2:8443 ») :
        /// https donne une écoute SSL ; sans port, http prend le port par défaut et https 443 ;
        /// un nom d'hôte donne une écoute par adresse, « * » toutes les adresses IPv4.
        /// </summary>
        public static ListenAddressDirective[] ResolveBinds(string list, int defaultPort)
        {
            var ret = new List<ListenAddressDirective>();
            foreach (string url in (list ?? "").Split(new[] { ' ', '\t', ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var uri = new Uri(url.Replace("://*", "://0.0.0.0"));
                bool ssl = uri.Scheme == Uri.UriSchemeHttps;
                int port = !uri.IsDefaultPort || HasExplicitPort(url) ? uri.Port : ssl ? 443 : defaultPort;
                IPAddress ip;
                // Uri.Host keeps the brackets of an IPv6 literal, which TryParse would reject.
                if (IPAddress.TryParse(uri.Host.Trim('[', ']'), out ip))
                    ret.Add(new ListenAddressDirective(ip, port, ssl));
                else
                    foreach (var adr in Dns.GetHostAddresses(uri.Host))
                        ret.Add(new ListenAddressDirective(adr, port, ssl));
            }
            return ret.ToArray();
        }

        private static bool HasExplicitPort(string url)
        {
            int start = url.IndexOf("://", StringComparison.Ordinal);
            start = start < 0 ? 0 : start + 3;
            int end = url.IndexOfAny(new[] { '/', '?', '#' }, start);
            string authority = end < 0 ? url.Substring(start) : url.Substring(start, end - start);
            int at = authority.LastIndexOf('@');
            if (at >= 0) authority = authority.Substring(at + 1);
            int colon = authority.LastIndexOf(':');
            return colon > authority.LastIndexOf(']') && colon < authority.Length - 1;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is ListenAddressDirective)) return false;
            var o = (ListenAddressDirective)obj;
            return Port == o.Port && SSL == o.SSL && Equals(Address, o.Address);
        }

        public override int GetHashCode()
        {
            // Port is shifted left one bit, so the SSL flag alone sets bit 0.
            return (Address == null ? 0 : Address.GetHashCode()) ^ (Port << 1) ^ (SSL ? 1 : 0);
        }

        public override string ToString()
        {
            string host = Address == null ? "?" : Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + Address + "]" : Address.ToString();
            return (SSL ? "https://" : "http://") + host + ":" + Port;
        }
    }
}
