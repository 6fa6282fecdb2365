/*
 * Maps each TCP port the server listens on to this machine on the UPnP Internet gateway, and
 * removes those mappings again on shutdown. Start runs Configure on a background thread. Discover
 * sends an SSDP M-SEARCH and reads the location line of the first reply. ReadDescription downloads
 * that XML and keeps the service type and control URL of a WAN IP or PPP connection service.
 * Configure then sends one AddPortMapping SOAP call per port. Each accepted port is recorded in
 * _MappedPorts, and Stop waits for the thread before sending DeletePortMapping for each recorded
 * port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using LoadResources;
using logger;

namespace EmbeddedHttpServer
{
    /// <summary>
    /// Ouvre sur la box internet (passerelle UPnP IGD) les ports TCP où le serveur écoute, vers cette machine,
    /// quand le serveur démarre, et les referme quand il s'arrête.
    /// </summary>
    public class UPNPBoxManager
    {
        /// <summary>Où chercher la box par SSDP : l'adresse multicast UPnP, sauf si un réglage la pointe ailleurs.</summary>
        public static IPEndPoint SSDPEndPoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        const string GatewayType = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";
        /// <summary>
        /// Used as the SSDP receive timeout in Discover, and tripled to 9 seconds as the longest
        /// wait for the background thread in Stop.
        /// </summary>
        const int TimeoutMs = 3000;

        readonly HttpServer _Server;
        readonly string _Description;
        /// <summary>
        /// Written by the background thread and emptied by Stop, so both lock it.
        /// </summary>
        readonly List<int> _MappedPorts = new List<int>();
        /// <summary>
        /// Filled by ReadDescription and needed by every Soap call, so no call can be made before
        /// discovery has succeeded.
        /// </summary>
        string _ControlURL, _ServiceType;
        Thread _Thread;

        public UPNPBoxManager(HttpServer server, bool isTLR, string serviceName)
        {
            _Server = server;
            // The label the gateway shows for each mapping, e.g. "Shop" with isTLR gives "Shop
            // (TLR)"; Configure escapes it for XML before use.
            _Description = serviceName + (isTLR ? " (TLR)" : "");
        }

        /// <summary>Cherche la box et ouvre les ports, en tâche de fond.</summary>
        public void Start()
        {
            _Thread = new Thread(() =>
            {
                // Any failure (no reply, no WAN service, refused mapping) is only logged, and the
                // server keeps running without the mappings; ports mapped before the failure stay
                // recorded for Stop.
                try { Configure(); }
                catch (Exception ex) { _Server.Logs.Log(LogLevel.Warning, "UPnP : la box n'a pas pu être configurée", ex); }
            }) { IsBackground = true, Name = "upnp" };
            _Thread.Start();
        }

        /// <summary>Referme sur la box les ports ouverts.</summary>
        public void Stop()
        {
            var thread = _Thread;
            // Waits for Configure so that mappings still being added are recorded before they are
            // removed.
            if (thread != null) thread.Join(TimeoutMs * 3);
            lock (_MappedPorts)
            {
                foreach (int port in _MappedPorts)
                {
                    try
                    {
                        // Each removal runs in its own try, so one refused port does not prevent
                        // the others from being removed.
                        Soap("DeletePortMapping", string.Format("<NewRemoteHost></NewRemoteHost><NewExternalPort>{0}</NewExternalPort><NewProtocol>TCP</NewProtocol>", port));
                        _Server.Logs.Info("UPnP : port {0} refermé sur la box", port);
                    }
                    catch (Exception ex) { _Server.Logs.Log(LogLevel.Warning, "UPnP : le port {0} n'a pas pu être refermé", ex, port); }
                }
                // Cleared even for ports whose removal failed, so a second Stop sends nothing.
                _MappedPorts.Clear();
            }
        }

        void Configure()
        {
            Uri location = Discover();
            ReadDescription(location);
            // Uses the local address on the route toward the gateway, not just any address of the
            // machine.
            string client = LocalAddressToward(location.Host);
            // Distinct gives one mapping per port when the same port is bound on several
            // addresses; the external port and the internal port are the same.
            foreach (int port in _Server.CurrentlyListenOn.Select(l => l.Port).Distinct())
            {
                // A lease duration of 0 asks for a mapping without expiry, so it lasts until
                // DeletePortMapping removes it.
                Soap("AddPortMapping", string.Format(
                    "<NewRemoteHost></NewRemoteHost><NewExternalPort>{0}</NewExternalPort><NewProtocol>TCP</NewProtocol>" +
                    "<NewInternalPort>{0}</NewInternalPort><NewInternalClient>{1}</NewInternalClient><NewEnabled>1</NewEnabled>" +
                    "<NewPortMappingDescription>{2}</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration>",
                    port, client, SecurityElement.Escape(_Description)));
                // Recorded only after UploadString has returned, because an error reply from the
                // gateway throws first.
                lock (_MappedPorts) _MappedPorts.Add(port);
                _Server.Logs.Info("UPnP : port {0} ouvert sur la box vers {1}", port, client);
            }
        }

        /// <summary>Recherche SSDP (M-SEARCH) : l'adresse de la description de la box.</summary>
        Uri Discover()
        {
            using (var udp = new UdpClient(SSDPEndPoint.AddressFamily))
            {
                udp.Client.ReceiveTimeout = TimeoutMs;
                // MX: 2 lets devices delay their reply by up to 2 seconds, which is within the
                // 3-second receive timeout.
                byte[] search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: " + SSDPEndPoint + "\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + GatewayType + "\r\n\r\n");
                udp.Send(search, search.Length, SSDPEndPoint);
                IPEndPoint from = null;
                // Only the first datagram is read. If it has no location line the method throws,
                // and a receive timeout throws a SocketException. Substring(9) drops the 9
                // characters of "location:" whatever their case, and Trim removes the following
                // space and the \r left over from splitting on \n.
                foreach (string line in Encoding.ASCII.GetString(udp.Receive(ref from)).Split('\n'))
                    if (line.StartsWith("location:", StringComparison.OrdinalIgnoreCase))
                        return new Uri(line.Substring(9).Trim());
            }
            throw new LException("la box n'a pas donné l'adresse de sa description");
        }

        /// <summary>Lit la description de la box : l'adresse de contrôle de son service de connexion WAN.</summary>
        void ReadDescription(Uri location)
        {
            var doc = new XmlDocument();
            using (var web = new WebClient()) doc.LoadXml(web.DownloadString(location));
            foreach (XmlElement service in doc.GetElementsByTagName("service"))
            {
                string type = service["serviceType"] == null ? "" : service["serviceType"].InnerText.Trim();
                // The first service, in document order, that has a matching type and a controlURL
                // is used; all later services are ignored.
                if ((type.Contains(":WANIPConnection:") || type.Contains(":WANPPPConnection:")) && service["controlURL"] != null)
                {
                    _ServiceType = type;
                    // A relative controlURL is resolved against the description's location (same
                    // scheme, host and port); an absolute controlURL is kept as it is.
                    _ControlURL = new Uri(location, service["controlURL"].InnerText.Trim()).ToString();
                    return;
                }
            }
            throw new LException("la box n'a pas de service de connexion WAN");
        }

        void Soap(string action, string arguments)
        {
            // Arguments are inserted as raw XML inside an element namespaced by the service type,
            // so any text in them must already be escaped, as Configure does for the description.
            string body = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body><u:" + action + " xmlns:u=\"" + _ServiceType + "\">" + arguments + "</u:" + action + "></s:Body></s:Envelope>";
            using (var web = new WebClient())
            {
                web.Headers.Add("Content-Type", "text/xml; charset=\"utf-8\"");
                web.Headers.Add("SOAPAction", "\"" + _ServiceType + "#" + action + "\"");
                web.Encoding = Encoding.UTF8;
                web.UploadString(_ControlURL, body);
            }
        }

        /// <summary>Notre adresse sur le réseau de la box (celle que la box doit joindre).</summary>
        static string LocalAddressToward(string host)
        {
            IPAddress box = Dns.GetHostAddresses(host)[0];
            using (var socket = new Socket(box.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                // Connecting a UDP socket sends nothing; it only makes the system pick the route
                // and the local address, which LocalEndPoint then reports.
                socket.Connect(box, 1900);
                return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
            }
        }
    }
}
