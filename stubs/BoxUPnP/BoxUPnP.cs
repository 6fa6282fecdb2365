// Stand-in for the internet box: a UPnP Internet Gateway Device (the router of the shop's line) on which
// EmbeddedHttpServer.UPNPBoxManager opens the server's ports. It listens on 127.0.0.1 only: SSDP search
// (UDP) answered with the address of its description, the description (HTTP), and the WANIPConnection
// service's AddPortMapping / DeletePortMapping (SOAP), whose port mappings it keeps in Mappings.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    /// <summary>Box internet de remplacement (passerelle UPnP) sur 127.0.0.1.</summary>
    public class BoxUPnP : IDisposable
    {
        const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";

        /// <summary>Les redirections ouvertes : port externe → « client:port interne description ».</summary>
        public readonly ConcurrentDictionary<int, string> Mappings = new ConcurrentDictionary<int, string>();
        public readonly IPEndPoint SSDPEndPoint;
        readonly UdpClient _Ssdp;
        readonly HttpListener _Http = new HttpListener();
        readonly string _Location;

        public BoxUPnP(int ssdpPort, int httpPort)
        {
            _Ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ssdpPort));
            SSDPEndPoint = (IPEndPoint)_Ssdp.Client.LocalEndPoint;
            _Location = "http://127.0.0.1:" + httpPort + "/";
            _Http.Prefixes.Add(_Location);
            _Http.Start();
            new Thread(RepondreSSDP) { IsBackground = true }.Start();
            new Thread(ServirHttp) { IsBackground = true }.Start();
        }

        void RepondreSSDP()
        {
            while (true)
            {
                IPEndPoint de = null;
                string recherche;
                try { recherche = Encoding.ASCII.GetString(_Ssdp.Receive(ref de)); }
                catch (Exception) { return; }
                // Any M-SEARCH gets this answer, whatever its ST, and right away; a UPnP device
                // answers only searches whose ST matches it (ssdp:all, upnp:rootdevice or one of
                // its types).
                if (!recherche.StartsWith("M-SEARCH")) continue;
                byte[] reponse = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\nUSN: uuid:box-stand-in\r\nLOCATION: " + _Location + "rootDesc.xml\r\n\r\n");
                _Ssdp.Send(reponse, reponse.Length, de);
            }
        }

        void ServirHttp()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _Http.GetContext(); }
                catch (Exception) { return; }
                string corps;
                if (c.Request.Url.AbsolutePath == "/rootDesc.xml")
                    corps = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType>" +
                        "<deviceList><device><deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><deviceList><device><deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>" +
                        "<serviceList><service><serviceType>" + Service + "</serviceType><controlURL>/ctl/IPConn</controlURL></service></serviceList></device></deviceList></device></deviceList></device></root>";
                else
                    corps = Soap(c.Request.Headers["SOAPAction"] ?? "", new StreamReader(c.Request.InputStream).ReadToEnd());
                if (corps == null) c.Response.StatusCode = 500;
                byte[] octets = Encoding.UTF8.GetBytes(corps ?? "");
                c.Response.ContentType = "text/xml; charset=\"utf-8\"";
                c.Response.OutputStream.Write(octets, 0, octets.Length);
                c.Response.Close();
            }
        }

        string Soap(string action, string requete)
        {
            Func<string, string> arg = nom => Regex.Match(requete, "<" + nom + ">([^<]*)</" + nom + ">").Groups[1].Value;
            int port;
            // Only TCP is mapped, and a refused action gets an empty 500 body, while a UPnP
            // gateway also maps UDP and puts a SOAP Fault with a UPnPError code in its 500. A port
            // already mapped for another client is overwritten here, where a gateway refuses it as
            // a conflict.
            if (!int.TryParse(arg("NewExternalPort"), out port) || arg("NewProtocol") != "TCP") return null;
            string nomAction = action.Trim('"').Substring(action.Trim('"').IndexOf('#') + 1);
            if (nomAction == "AddPortMapping")
                Mappings[port] = arg("NewInternalClient") + ":" + arg("NewInternalPort") + " " + arg("NewPortMappingDescription");
            else if (nomAction != "DeletePortMapping" || !Mappings.TryRemove(port, out _))
                return null;
            Console.WriteLine("box : {0} {1} -> {2}", nomAction, port, string.Join(", ", Mappings));
            return "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:" + nomAction + "Response xmlns:u=\"" + Service + "\"/></s:Body></s:Envelope>";
        }

        public void Dispose()
        {
            _Ssdp.Close();
            _Http.Close();
        }

        /// <summary>BoxUPnP [portSSDP] [portHTTP] : tourne jusqu'à Entrée.</summary>
        public static void Main(string[] args)
        {
            using (var box = new BoxUPnP(args.Length > 0 ? int.Parse(args[0]) : 1900, args.Length > 1 ? int.Parse(args[1]) : 5000))
            {
                Console.WriteLine("box UPnP de remplacement : SSDP sur {0}, description sur {1}rootDesc.xml", box.SSDPEndPoint, box._Location);
                Console.ReadLine();
            }
        }
    }
}
