/*
 * Holds one listening TCP socket of the server with its SSL flag and shared I/O statistics, and
 * can describe that socket as a listen directive or as text.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EmbeddedHttpServer.Core
{
	/// <summary>
	/// Represente un socket ouvert sur le serveur
	/// </summary>
	class HttpServerSlot
	{
		public readonly HttpServer Server;
		public readonly TcpListener TcpListener;
		public readonly bool IsSSL;
		public bool IsClosed;

		internal readonly IOStats _IOStats;

		public HttpServerSlot(HttpServer Server, TcpListener tcpListener, bool isSSL, IOStats statistics)
		{
			this.Server = Server;
			this.TcpListener = tcpListener;
			this.IsSSL = isSSL;
			this._IOStats = statistics;
		}

		public ListenAddressDirective GetListenAddressDirective()
		{
			var tcpListener = TcpListener;
			if (tcpListener != null)
			{
				var ip = tcpListener.LocalEndpoint as System.Net.IPEndPoint;
				// LocalEndpoint is typed as a general endpoint; only an IP endpoint yields an
				// address and a port.
				if (ip != null)
				{
					return new ListenAddressDirective(ip.Address, ip.Port, IsSSL);
				}
			}
			// Reached when the listener is null or its endpoint is not an IP endpoint.
			return default(ListenAddressDirective);
		}

		public override string ToString()
		{
			var b = new StringBuilder();
			b.Append(TcpListener.LocalEndpoint);
			if (IsSSL) b.Append(" ssl");
			return b.ToString();
		}
	}
}
