/*
 * Builds one incoming HTTP request from header lines fed one at a time, then prepares its body and
 * session once the header is complete. Parse runs a small state machine held in _Step. The first
 * line gives the method and target, later lines build up in _HeaderLine and are flushed through
 * _ParseHeader, and an empty line ends the header. Finalize must come after that, with the socket
 * and any bytes already buffered. It wraps the body stream, fills QueryData and attaches a session
 * found by its id.
 */
using EmbeddedHttpServer.Constants;
using EmbeddedHttpServer.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Linq;

namespace EmbeddedHttpServer.Core
{
	public class HttpRequest
	{
		private char[] _HeaderSeparator = new char[] { ':' };
		private string _UserAgent = "unknown";
		private string _ContentType = "";
		private DateTime _IfModifiedSince = new DateTime(2000, 1, 1);
		private int _RequestLength = 0;
		private long _ContentLength = 0;
		private Stream _ContentStream = null;

		public readonly logger.ULog Logs;

		/// <summary>
		/// Taille de la requête sur le réseau.
		/// </summary>
		public int RequestLength
		{ get { return _RequestLength; } }

		/// <summary>
		/// Taille du corps de la requête.
		/// </summary>
		public long ContentLength
		{ get { return _ContentLength; } }

		public Stream ContentStream
		{ get { return _ContentStream; } }

		private Uri _URI = null;

		public Uri URI
		{ get { return _URI; } }


		public string UserAgent
		{ get { return _UserAgent; } }

		public string ContentType
		{ get { return _ContentType; } }

		private string _RootURI;

		public String RootURI
		{
			get
			{
				if (_RootURI == null)
				{
					_RootURI = _URI.ToString();
					int n = _RootURI.IndexOf('/', 8);
					if (n > 0)
						_RootURI = _RootURI.Substring(0, n + 1);
				}

				return _RootURI;
			}
		}

		public DateTime IfModifiedSince
		{ get { return _IfModifiedSince; } }

		private string _IfNoneMatch = null;
		public string IfNoneMatch
		{ get { return _IfNoneMatch; } }


		internal VirtualSession _Session = null;
		public VirtualSession Session
		{ get { return _Session; } }

		private Version _VersionPolaris;
		public Version VersionPolaris
		{ get { return _VersionPolaris; } }


		/// <summary>
		/// _Step is 1 before the request line, 2 while header fields are being read, and 0 once the
		/// empty line has ended the header.
		/// </summary>
		internal bool _Complete
		{ get { return _Step == 0; } }

		/// <summary>
		/// Retourne es valeurs de la query string de l'url.
		/// </summary>
		public HttpValues QueryData
		{ get { return _QueryData; } }

		/// <summary>
		/// Retourne les cookies de la requête.
		/// </summary>
		public HttpValues Cookies
		{ get { return _Cookies; } }

		private HttpValues _QueryData = new HttpValues();
		private HttpValues _Cookies = new HttpValues();

		// Partial Content GET
		internal string _RangeRequest = null;
		public string RangeRequest
		{ get { return _RangeRequest; } }

		// HTTP Authentication
		internal string _AuthorizationString = null;
		public string AuthorizationString
		{ get { return _AuthorizationString; } }

		private List<HttpHeader> _UnknownHeaders = null;
		public HttpHeader[] UnknownHeaders
		{
			get
			{
				if (_UnknownHeaders == null)
					return null;
				return _UnknownHeaders.ToArray();
			}
		}

		private bool _Chunked = false;

		internal IPEndPoint _RemoteEndPoint = null;

		public bool IsSSL
		{ get { return _VirtualSlot._AccessPoint.IsSSL; } }

		public IPEndPoint RemoteEndpoint
		{ get { return _RemoteEndPoint; } }

		public LinkType LinkType
		{ get { return _VirtualSlot._ClientSlot._LinkType; } }

		private bool _KeepAlive;
		public bool KeepAlive
		{ get { return _KeepAlive; } }

		private string _Method = "";
		public string Method
		{ get { return _Method; } }

		private HttpCompressionMethod _AcceptEncoding;
		public HttpCompressionMethod AcceptEncoding
		{ get { return _AcceptEncoding; } }

		public HttpServer HttpServer
		{
			get
			{
				if (_VirtualSlot != null)
					return _VirtualSlot._AccessPoint.Server;
				return null;
			}
		}


		internal readonly HttpVirtualSlot _VirtualSlot;

		private string _RequestId;
		public override string ToString()
		{
			// Built once the URI is known, then cached. Sizes go in steps of 1000, so a
			// RequestLength of 800 shows as 800o, 1500 as 1.50ko and 2500000 as 2.50mo. Before any
			// URI exists it returns a question mark and caches nothing.
			if (_RequestId == null && _URI != null)
			{
				string s = _URI.ToString();
				if (s.Length > 1000)
					s = s.Substring(0, 1000) + "…";

				var un = "o";
				double l = _RequestLength;
				if (l > 1000)
				{
					l /= 1000;
					un = "ko";
				}
				if (l > 1000)
				{
					l /= 1000;
					un = "mo";
				}
				if (un == "o")
					_RequestId = string.Format("{0} {1} ({2}o.)", _Method, s, (int)l);
				else
					_RequestId = string.Format("{0} {1} ({2:F2}{3}.)", _Method, s, l, un);
			}
			if (_RequestId != null)
				return _RequestId;
			return "?";
		}


		internal HttpRequest(HttpVirtualSlot virtualSlot)
		{
			Logs = virtualSlot._ClientSlot.Logs.CreateLogOperation();

			this._VirtualSlot = virtualSlot;
		}


		private int _Step = 1;

		private StringBuilder _HeaderLine = new StringBuilder();
		private string _UriLine;

		internal void _DisableKeepAlive()
		{
			_KeepAlive = false;
		}

		internal void _DisableZip()
		{
			_AcceptEncoding = HttpCompressionMethod.none;
		}

		/// <summary>
		/// Call only after Parse has completed the header. The body stream depends on the
		/// Content-Length and Transfer-Encoding values, and QueryData needs _URI.
		/// </summary>
		internal void Finalize(TcpClient client, Stream netStream,HttpBuffer receivedBuffer)
		{
			_RemoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;

			if (_UserAgent != null)
			{
				// A version is read from after the 7-letter prefix and one separator character; if
				// it cannot be parsed, VersionPolaris stays null.
				if (_UserAgent.StartsWith("polaris", StringComparison.InvariantCultureIgnoreCase))
				{
					Version ver = null;
					if (Version.TryParse(_UserAgent.Substring(8), out ver))
						_VersionPolaris = ver;
				}
				else if (_UserAgent == "" || _UserAgent == "unknow" || _UserAgent == "unknown")
				{
					// Since _UserAgent starts as "unknown", a request with no User-Agent header
					// also gets this version.
					_VersionPolaris = new Version(5, 15, 0, 0);
				}
			}


			Stream pds;

			// Bytes already pulled off the socket while the header was read sit in receivedBuffer.
			// When there are any, the body is read through a stream built from both that buffer
			// and the network stream.
			if (receivedBuffer.Length > 0)
			{
				pds = new EmbeddedHttpServer.Utils.PreDataStream(netStream, receivedBuffer);
			}
			else
			{
				pds = netStream;
			}

			// Chunked transfer wins over Content-Length. Otherwise the body is capped by
			// ContentLength, which stays 0 when no such header was sent.
			if (_Chunked)
			{
				_ContentStream = new ChunkedTransfertStream(pds, false);
			}
			else
			{
				_ContentStream = new EmbeddedHttpServer.Utils.CappedStream(pds, _ContentLength);
			}

			//attente  et constition du query data si besoin
			if (_QueryData.GetFromRequest(this))
			{
				// GetFromRequest returns true only after reading a form-encoded body, so
				// ContentStream becomes null for later handlers.
				_ContentStream.Close();	// car utilisé.
				_ContentStream = null;
			}
			// Route
			var sessionsManager = HttpServer._SessionsManager;
			if (sessionsManager != null)
			{
				// A sessionId query or form value takes precedence over the SESSION_ID cookie.
				// Empty ids, and ids the manager returns nothing for, leave Session null.
				var session_id = QueryData["sessionId"];
				if (session_id == null)
					session_id = Cookies["SESSION_ID"];

				if (session_id != null && session_id != "")
				{
					_Session = sessionsManager._Fetch(session_id);
					if (_Session != null)
					{
						_Session._LastUsed = DateTime.UtcNow;
						_Session.SetLogInformation(Logs);
					}
				}
			}
		}


		private CultureInfo _Culture = CultureInfo.CurrentCulture;


		/// <summary>
		/// Reçoit et parse l'entête.
		/// </summary>
		public bool Parse(String lineToParse)
		{
			_RequestLength += lineToParse.Length;
			if (lineToParse.Length == 0)
			{
				if (!this._ParseHeader())
					return false;

				if (_URI == null)
					_URI = new Uri("http://default" + _UriLine);

				_Step = 0;
			}
			else if (_Step == 2)
			{
				// A line starting with a tab or space continues the previous field, so it is
				// appended without flushing. Trimming removes that whitespace, so folded parts are
				// joined with no space between them.
				if (lineToParse[0] != '\t' && lineToParse[0] != ' ')
					if (!this._ParseHeader())
						return false;

				_HeaderLine.Append(lineToParse.Trim());
			}
			else
			{
				// The request line needs at least a method and a target, or Parse returns false.
				// The method is uppercased, and an absolute http or https target sets _URI
				// directly. A relative target waits for the Host header.
				var parts = lineToParse.Split(' ');
				if (parts.Length > 1)
				{
					this._Method = parts[0].ToUpper();
					if (parts[1].StartsWith("http://", StringComparison.InvariantCulture) || parts[1].StartsWith("https://", StringComparison.InvariantCulture))
						this._URI = new Uri(parts[1]);
					else
						this._UriLine = parts[1];

					this._Step = 2;
				}
				else
					return false;
			}

			return true;
		}

		private bool _ParseHeader()
		{
			if (_HeaderLine.Length == 0)
				return true;

			// Splits on the first colon only, so a value such as host:8080 keeps its port. The key
			// is lowercased, and a field without a colon gets an empty value.
			var parts = _HeaderLine.ToString().Split(_HeaderSeparator, 2);
			_HeaderLine = new StringBuilder();
			var key = parts[0].Trim().ToLower();
			var value = "";
			if (parts.Length > 1)
				value = parts[1].Trim();

			switch (key)
			{
				case "host":
					if (_UriLine == null)
						break;
					var sb = new StringBuilder();
					if (IsSSL)
						sb.Append("https://");
					else
						sb.Append("http://");
					sb.Append(value.Trim().ToLower());
					sb.Append(_UriLine);
					_URI = new Uri(sb.ToString());
					break;
				case "connection":
					// Only the exact lowercase keep-alive enables it. Any other value, including
					// Keep-Alive, disables it.
					if (value == "keep-alive")
						_KeepAlive = true;
					else
						_KeepAlive = false;
					break;
				case "user-agent":
					_UserAgent = value;
					break;
				case "content-type":
					_ContentType = value.Trim().ToLower();// application/x-www-form-urlencoded
					break;
				case "content-length":
					// Malformed values throw here instead of making Parse return false.
					// If-Modified-Since must follow the RFC 1123 "r" pattern.
					_ContentLength = Convert.ToInt64(value);
					break;
				case "if-modified-since":
					this._IfModifiedSince = DateTime.ParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
					break;
				case "if-none-match":
					_IfNoneMatch = value.Trim();
					break;

				case "cookie":
					var vals = value.Split(';');
					foreach (var val in vals)
					{
						var v = val.Trim();
						if (v != "")
							_Cookies.GetFromCookieString(v);
					}
					break;

				// Compression
				case "accept-encoding":
					// Tokens are compared exactly after trimming, so an entry such as gzip;q=1.0
					// adds nothing. Matched methods are combined with bitwise OR.
					vals = value.Split(',');
					foreach (string val in vals)
					{
						switch (val.Trim())
						{
							case "gzip":
								this._AcceptEncoding |= HttpCompressionMethod.gzip;
								break;

							case "deflate":
								this._AcceptEncoding |= HttpCompressionMethod.deflate;
								break;
						}
					}
					break;

				case "bytes":
				case "range":
					_RangeRequest = value.Trim();
					break;
				case "transfer-encoding":
					if (value.Trim().ToLower() == "chunked")
						_Chunked = true;
					break;

				//https://fr.wikipedia.org/wiki/Digest_access_authentication
				case "authorization":
					_AuthorizationString = value.Trim();
					break;

				case "accept":
					break;
				case "accept-charset":
					break;
				case "accept-language":
					break;
				case "cache-control":
					break;

				case "referer":
					break;

				default:
					// Any other field is kept under its lowercased name in arrival order,
					// duplicates included.
					if (_UnknownHeaders == null)
						_UnknownHeaders = new List<HttpHeader>();
					_UnknownHeaders.Add(new HttpHeader(key, value));
					break;
			}
			return true;
		}

		public class HttpHeader
		{
			public readonly string Name;
			public readonly string Value;

			internal HttpHeader(string name, string value)
			{
				Name = name;
				Value = value;
			}
		}
	}
}
