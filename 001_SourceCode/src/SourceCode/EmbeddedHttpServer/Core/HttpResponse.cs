using EmbeddedHttpServer.Constants;
using EmbeddedHttpServer.Exceptions;
using LoadResources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TemplateObjet;

namespace EmbeddedHttpServer.Core
{
	public class HttpResponse : Stream
	{

		#region Status -> Headers

		/// <summary>
		/// 128 KiB read buffer for range copies; a full copy uses 32 KiB.
		/// </summary>
		private const int __COPY_BUFFER_SIZE = 65536 * 2;

		/// <summary>
		/// Détermine si les en-têtes ont déjà été envoyés.
		/// Oui -> vous ne pouvez plus modifier le code de réponse
		/// </summary>
		public bool HeaderSent { get { return _HeaderSent; } }

		private bool _HeaderSent;

		private HttpResponseCode _ResponseCode = HttpResponseCode.OK;

		/// <summary>
		/// Modifie ou obtient le code de réponse
		/// S'il s'agit d'une erreur, vous devez ensuite remplir le reste de la présentation de la page
		/// </summary>
		public HttpResponseCode ResponseCode
		{
			get { return _ResponseCode; }
			set
			{
				// Header values are read only when the header block is built, so changes after
				// that point would be lost; throwing makes the mistake visible.
				if (_HeaderSent) throw new HttpHeaderAlreadySentException();
				_ResponseCode = value;
			}
		}

		private string _ContentType = "text/html;charset=utf-8";

		/// <summary>
		/// Modifie ou obtient le type mime du contenu à envoyer.
		/// Vous devez donc changer le type mime du contenu pour images et autres fichiers
		/// </summary>
		public string ContentType
		{
			get { return _ContentType; }
			set
			{
				if (_HeaderSent) throw new HttpHeaderAlreadySentException();
				_ContentType = value;
			}
		}

		/// <summary>
		/// -1 means the length is unknown, and the headers then use chunked transfer instead of
		/// Content-Length.
		/// </summary>
		private long _ContentLength = -1;

		/// <summary>
		/// Modifie ou obtient la longueur du contenu modifié
		/// </summary>
		public long ContentLength
		{
			get { return _ContentLength; }
			set
			{
				if (_HeaderSent) throw new HttpHeaderAlreadySentException();
				_ContentLength = value;
			}
		}

		/// <summary>
		/// Modifie ou obtient le temps de vie du client.
		/// Si jamais il vaut 0, sil ne réaccède pas en GET à la page, il perd celle-ci, sinon,
		/// il peut ne pas redemander la page et l'afficher de nouveau.
		/// </summary>
		public int MaxAge
		{
			get { return _MaxAge; }
			set
			{
				if (_HeaderSent) throw new HttpHeaderAlreadySentException();
				_MaxAge = value;
			}
		}

		/// <summary>
		/// Modifie ou obtient le temps minimal que le client doit attendre avant de redemander la page
		/// </summary>
		public int RetryAfter
		{
			get { return _RetryAfter; }
			set
			{
				if (_HeaderSent) throw new HttpHeaderAlreadySentException();
				_RetryAfter = value;
			}
		}

		/// <summary>
		/// Modifie ou obtient l'Etag de l'objet
		/// </summary>
		public string ETag
		{
			get { return _ETag; }
			set
			{
				if (_HeaderSent) throw new HttpHeaderAlreadySentException();
				_ETag = value;
			}
		}

		/// <summary>
		/// Modifie ou obtient le berne du contenu à envoyer
		/// </summary>
		public Range ContentRange
		{
			get { return _ContentRange; }
			// This setter has no HeaderSent check; the value is read only while headers are built,
			// and only for PartialContent.
			set { _ContentRange = value; }
		}

		/// <summary>
		/// A date in year 2000 or earlier counts as unset: Last-Modified is sent only for later
		/// years.
		/// </summary>
		private DateTime _LastModified = new DateTime(2000, 01, 01);

		/// <summary>
		/// Modifie ou obtient la date de la dernière modification du contenu
		/// </summary>
		public DateTime LastModified
		{
			get { return _LastModified; }
			set
			{
				if (_HeaderSent) throw new HttpHeaderAlreadySentException();
				_LastModified = value;
			}
		}

		/// <summary>
		/// Modifie ou obtient la redirection vers une autre page ou objet si l'ResourceResponseCode correspond bien
		/// </summary>
		public string Location
		{
			get { return _Location; }
			set
			{
				if (_HeaderSent) throw new HttpHeaderAlreadySentException();
				_Location = value;
			}
		}

		public HttpRequest Request
		{
			get { return _OriginalRequest; }
		}

		/// <summary>
		/// Construit l'URL actuelle en changeant le protocole en https !
		/// </summary>
		/// <returns></returns>
		public string GetSSLRedirectURL()
		{
			string url;

			url = _OriginalRequest.URI.Host;

			int sslPort = _VirtualSlot._ClientSlot.GuessBestSSLPort();
			if (sslPort == 0) return null;

			string protocole = Uri.UriSchemeHttps;

			return new Uri(protocole + "://" + url + ":" + sslPort.ToString() + _OriginalRequest.URI.PathAndQuery).ToString();
		}

		/// <summary>
		/// Lance le processus si la requête n'est pas un canal sécurisé
		/// </summary>
		public void DoSSLRedirect()
		{
			string url = GetSSLRedirectURL();

			// With no SSL port, the request is refused with 403 instead of being redirected.
			if (url == null)
			{
				ResponseCode = HttpResponseCode.Forbidden;
				ContentType = "text/html; charset=utf-8";
				Write("Port SSL non défini : impossible de continuer sur un canal non sécurisé !");
				return;
			}
			ResponseCode = HttpResponseCode.PermanentRedirect;
			Location = url;

			Request.HttpServer.OnBuildGenericErrorPage(this, HttpResponseCode.PermanentRedirect);
		}

		/// <summary>
		/// Envoi une authentification requise
		/// </summary>
		public void Do401(string body = "Une connexion est requise pour accéder à cette fonction.", string realm = null)
		{
			if (realm == null) realm = "vos identifiants sont requis";

			ContentType = "text/html; charset=utf8";
			ResponseCode = HttpResponseCode.Unauthorized;
			// Quotes in the realm are backslash-escaped so they cannot end the quoted string
			// early.
			AddMiscHeader(string.Format(
					"WWW-Authenticate: Basic realm=\"{0}\"",
					realm.Replace("\"", "\\\"")
				));

			LWrite(body);
		}

		/// <summary>
		/// Envoi une erreur 404 ou un autre code d'erreur
		/// </summary>
		public void DoHttpError(HttpResponseCode errorCode = HttpResponseCode.NotFound)
		{
			ContentType = "text/html; charset=utf8";
			ResponseCode = errorCode;

			LWrite(errorCode.ToString());
		}

		/// <summary>
		/// Modifie le nom du fichier lors du téléchargement
		/// </summary>
		/// <param name="filename"></param>
		public void SetContentDisposition(String filename)
		{
			var ver = Request.VersionPolaris;
			// A null version, or 5.16 and later, gets a quoted filename with escaped quotes; older
			// versions get it unquoted.
			if (ver == null || ver.Major > 5 || (ver.Major == 5 && ver.Minor >= 16))
			{
				filename = filename.Replace("\"", "\\\"");
				AddMiscHeader("content-disposition: filename=\"" + filename + "\"");
			}
			else
				AddMiscHeader("content-disposition: filename=" + filename ?? "");
		}

		/// <summary>
		/// Construit la page en mode debug
		/// </summary>
		public void BuildExceptionPage(Exception ex)
		{
			_OriginalRequest._VirtualSlot._AccessPoint.Server.OnBuildExceptionPage(this, ex);
		}

		#region Additional Misc header

		List<string> _HeadersMisc;

		/// <summary>
		/// Ajoute un en-tête miscellaneous quelconque
		/// </summary>
		/// <param name="header"></param>
		public void AddMiscHeader(string header)
		{
			if (_HeadersMisc == null) _HeadersMisc = new List<string>();
			_HeadersMisc.Add(header);
		}

		#endregion

		#region Cookie

		List<HttpCookie> _Cookies;

		/// <summary>
		/// Ajoute un cookie à la réponse
		/// </summary>
		public void SetCookie(string name, string value, bool isSecure = true, int maxAge = 0, string path = "/")
		{
			if (_Cookies == null) _Cookies = new List<HttpCookie>();
			// On the local loop the Secure flag is dropped, whatever the caller asked.
			if (
					isSecure &&
					_OriginalRequest.LinkType == LinkType.Local
				) isSecure = false;
			_Cookies.Add(new HttpCookie(name, value, isSecure, maxAge, path));
		}

		#endregion

		int _MaxAge;
		int _RetryAfter;
		string _ETag;
		Range _ContentRange;

		#endregion

		#region Metadata checking

		/// <summary>
		/// Lors de la soumission des headers indique au client qu'il peut utiliser sons cache si celui-ci est valide
		/// </summary>
		public bool AssureNotModified(DateTime lastModifiedDate, string eTag)
		{
			// The date is sanitized before comparing. If-Modified-Since counts only after year
			// 2000. When both it and If-None-Match apply, both must match for a 304.
			lastModifiedDate = HttpResource.SanitizeDateTime(lastModifiedDate);

			bool testsDate = _OriginalRequest.IfModifiedSince.Year > 2000;
			bool testsETag = !string.IsNullOrEmpty(_OriginalRequest.IfNoneMatch) && eTag != null;

			if (testsDate && testsETag)
			{
				if (lastModifiedDate == _OriginalRequest.IfModifiedSince &&
						eTag == _OriginalRequest.IfNoneMatch)
				{
					ResponseCode = HttpResponseCode.NotModified;
					return true;
				}
			}
			else if (testsDate && lastModifiedDate == _OriginalRequest.IfModifiedSince)
			{
				ResponseCode = HttpResponseCode.NotModified;
				return true;
			}
			else if (testsETag && eTag == _OriginalRequest.IfNoneMatch)
			{
				ResponseCode = HttpResponseCode.NotModified;
				return true;
			}

			// These are stored only on a miss; after a 304 the previous LastModified and ETag
			// stay.
			_LastModified = lastModifiedDate;
			_ETag = eTag;
			return false;
		}

		/// <summary>
		/// Lors de la soumission des headers indique au client qu'il peut utiliser sons cache si le fichier n'a pas changé
		/// </summary>
		public bool AssureNotModifiedOnResourceFromFilename(string filename)
		{
			long length;
			// The file is opened only to read its length; a missing file throws here.
			using (var fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
				length = fs.Length;

			DateTime dt = HttpResource.SanitizeDateTime(File.GetLastWriteTimeUtc(filename));

			// Ticks 630000000000000000 and length 1234 give the ETag "630000000000000000.1234", so
			// a change to the date or the size changes the tag.
			string etag = dt.Ticks.ToString() + "." + length.ToString();

			return AssureNotModified(dt, etag);
		}

		#endregion

		#region Write

		/// <summary>
		/// Ecrit des données texte (UTF-8)
		/// </summary>
		/// <param name="str"></param>
		public void Write(string str)
		{
			byte[] data = Encoding.UTF8.GetBytes(str);
			Write(data, 0, data.Length);
		}


		public void WriteLine(string str)
		{
			byte[] data = Encoding.UTF8.GetBytes(str + "\n");
			Write(data, 0, data.Length);
		}

		/// <summary>
		/// Ecrit des données texte (UTF-8)
		/// </summary>
		/// <param name="str"></param>
		public void Write(string str, params object[] args)
		{
			byte[] data = Encoding.UTF8.GetBytes(string.Format(str, args));
			Write(data, 0, data.Length);
		}

		/// <summary>
		/// Ecrit des données texte (UTF-8)
		/// </summary>
		/// <param name="str"></param>
		public void LWrite(string str)
		{
			byte[] data = Encoding.UTF8.GetBytes(str);
			Write(data, 0, data.Length);
		}

		/// <summary>
		/// Ecrit des données texte (UTF-8)
		/// </summary>
		/// <param name="str"></param>
		public void LWrite(string str, params object[] args)
		{
			byte[] data = Encoding.UTF8.GetBytes(string.Format(str, args));
			Write(data, 0, data.Length);
		}

		#endregion

		#region Stream impl!mentation - lock

		private HttpRequest _OriginalRequest;
		private HttpVirtualSlot _VirtualSlot;
		private Stream _BaseStream;
		private string _Location;
		private bool _KeepAlive;

		/// <summary>
		/// Modifie ou obtient le maintien de la connexion après la réponse
		/// </summary>
		public bool KeepAlive
		{
			get
			{
				return _KeepAlive;
			}
			set
			{
				if (_HeaderSent) throw new HttpHeaderAlreadySentException();
				// The request decides: keep-alive can be turned off, but never turned on if the
				// client did not ask for it.
				if (_OriginalRequest.KeepAlive) _KeepAlive = value;
			}
		}

		internal HttpResponse(HttpVirtualSlot virtualSlotUsed, HttpRequest originalRequest, Stream networkStream)
		{
			_VirtualSlot = virtualSlotUsed;
			_BaseStream = networkStream;
			_OriginalRequest = originalRequest;
			_KeepAlive = originalRequest.KeepAlive;
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override long Length
		{
			get { return _Length; }
		}

		public override long Position
		{
			get
			{
				return _Length;
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Counts the bytes passed through Write after headers, not including buffered data; Length
		/// and Position both report it.
		/// </summary>
		private int _Length;

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotImplementedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotImplementedException();
		}

		public override void SetLength(long value)
		{
			throw new NotImplementedException();
		}

		public override void Flush()
		{
			_BaseStream.Flush();
		}

		public void PreventZip()
		{
			_OriginalRequest._DisableZip();
		}

		/// <summary>
		/// Runs at most once. targetStream keeps the raw network stream, so the header bytes are
		/// written before the chunking and compression layers added below.
		/// </summary>
		public void PostResponseHeaders()
		{
			if (_HeaderSent) return;
			var targetStream = _BaseStream;
			_HeaderSent = true;

			#region Génération du header

			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("HTTP/1.1 {0} {1}\r\n", (int)_ResponseCode, _ResponseCode);
			sb.Append("Server: ");
			sb.Append(_VirtualSlot._AccessPoint.Server.ServerTag);
			sb.Append("\r\n");
			sb.Append("Date: ");
			sb.Append(DateTime.UtcNow.ToString("r"));
			sb.Append("\r\n");

			sb.Append("Cache-control: max-age=");
			sb.Append(_MaxAge);
			sb.Append("\r\n");

			if (_RetryAfter > 0)
			{
				sb.Append("Retry-After: ");
				sb.Append(_RetryAfter);
				sb.Append("\r\n");
			}

			if (_ETag != null)
			{
				sb.Append("ETag: ");
				sb.Append(_ETag);
				sb.Append("\r\n");
			}

			if (_Location != null)
			{
				sb.Append("Location: ");
				sb.Append(_Location);
				sb.Append("\r\n");
			}

			if (_HeadersMisc != null)
				foreach (var misc in _HeadersMisc)
				{
					sb.Append(misc);
					sb.Append("\r\n");
				}

			// A 304 carries no body, so no content headers are sent.
			if (_ResponseCode != HttpResponseCode.NotModified)
			{
				if (_LastModified.Year > 2000)
				{
					sb.Append("Last-Modified: ");
					sb.Append(_LastModified.ToString("r"));
					sb.Append("\r\n");
				}

				sb.Append("Content-Type: ");
				sb.Append(_ContentType);
				sb.Append("\r\n");

				HttpCompressionMethod _CompressionMethod = HttpCompressionMethod.none;

				// Compression applies only to text, JavaScript and JSON with a non-zero length.
				// gzip is chosen over deflate, and the length becomes unknown (-1) because the
				// compressed size is not known in advance.
				if (_ContentLength != 0)
				{
					HttpCompressionMethod am = _OriginalRequest.AcceptEncoding;
					if (am != HttpCompressionMethod.none)
					{
						if (_ContentType.StartsWith("text/")
								|| _ContentType.StartsWith("application/x-javascript")
								|| _ContentType.StartsWith("application/json"))
						{
							if ((am & HttpCompressionMethod.gzip) == HttpCompressionMethod.gzip)
							{
								_CompressionMethod = HttpCompressionMethod.gzip;
								_ContentLength = -1;
							}
							else if ((am & HttpCompressionMethod.deflate) == HttpCompressionMethod.deflate)
							{
								_CompressionMethod = HttpCompressionMethod.deflate;
								_ContentLength = -1;
							}
						}

					}
				}

				if (_ContentLength < 0)
				{
					sb.Append("Transfer-Encoding: chunked\r\n");
					// The buffer groups small writes before they reach the chunked stream.
					_BaseStream = new BufferedStream( new ChunkedTransfertStream(_BaseStream, true), 32768); 
				}
				else
				{
					sb.AppendFormat("Content-Length: {0}\r\n", _ContentLength);
				}

				if (_ResponseCode == HttpResponseCode.PartialContent)
				{
					if (_ContentRange != null)
						sb.AppendFormat("Content-Range: bytes {0}-{1}/{2}\r\n", _ContentRange.Begin, _ContentRange.End, _ContentRange.DocumentLength);
				}

				// The compressor wraps the buffered chunked stream, so body data is compressed
				// first, then buffered and chunked.
				switch (_CompressionMethod)
				{
					case HttpCompressionMethod.gzip:
						_BaseStream = new System.IO.Compression.GZipStream(_BaseStream, System.IO.Compression.CompressionMode.Compress);
						sb.Append("Content-Encoding: gzip\r\n");
						break;
					case HttpCompressionMethod.deflate:
						_BaseStream = new System.IO.Compression.DeflateStream(_BaseStream, System.IO.Compression.CompressionMode.Compress);
						sb.Append("Content-Encoding: deflate\r\n");
						break;
				}
			}

			#region Cookies

			if (_Cookies != null)
				foreach (var i in _Cookies) i.RenderCookie(sb);

			#endregion

			// Connection: close is sent only when the connection is not kept alive.
			if (!_KeepAlive) sb.Append("Connection: close\r\n");

			sb.Append("\r\n");

			#endregion

			// Header text is encoded as ASCII: any non-ASCII character in a header value is sent
			// as '?'.
			byte[] bytes = Encoding.ASCII.GetBytes(sb.ToString());

			HttpVirtualSlotStates previousState = _VirtualSlot._State;
			_VirtualSlot._State = HttpVirtualSlotStates.writing;
			try
			{
				targetStream.Write(bytes, 0, bytes.Length);
			}
			finally
			{
				_VirtualSlot._State = previousState;
			}

			// HEAD: the body is discarded into a dummy stream, and the network stream is closed
			// right after the headers.
			if (_OriginalRequest.Method == "HEAD")
			{
				_BaseStream = new EmbeddedHttpServer.Utils.DummyStream();
				targetStream.Close();
			}
		}

		/// <summary>
		/// Handler code may close or dispose the response; the connection is ended only through
		/// InternalClose.
		/// </summary>
		public override void Close()
		{
			// nope !
		}

		internal void InternalClose()
		{
			if (!_HeaderSent)
			{
				// If nothing was written and the length is unknown, send Content-Length: 0 instead
				// of an empty chunked body.
				if (_ContentLength == -1 && _Length == 0) _ContentLength = 0;
				PostResponseHeaders();
			}

			// Closing the outermost stream closes every wrapper down to the network, which flushes
			// any compression and buffering layers.
			_BaseStream.Close();
			base.Close();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// While buffering, data goes only to the temp stream: headers are not sent and _Length
			// is not counted.
			if (_BufferStream != null)
			{
				_BufferStream.Write(buffer, offset, count);
				return;
			}

			HttpVirtualSlotStates previousState = _VirtualSlot._State;
			_VirtualSlot._State = HttpVirtualSlotStates.writing;
			try
			{
				if (!_HeaderSent) PostResponseHeaders();
				_BaseStream.Write(buffer, offset, count);
				_Length += count;
			}
			finally
			{
				_VirtualSlot._State = previousState;
			}
		}

		#endregion

		#region Response caching

		TmpStream _BufferStream;

		/// <summary>
		/// Détermine si on bufferise les données de la réponse
		/// </summary>
		public bool IsBuffered { get { return _BufferStream != null; } }

		/// <summary>
		/// Bufférise la réponse utile
		/// </summary>
		public void BufferedResponse(int maxSizeInMb = 1)
		{
			if (_BufferStream == null)
				_BufferStream = TmpStream.CreateWithMb(maxSizeInMb);
		}

		/// <summary>
		/// Jette le buffer
		/// </summary>
		public void DiscardBuffer()
		{
			if (_BufferStream != null)
			{
				_BufferStream.Dispose();
				_BufferStream = null;
			}
		}

		/// <summary>
		/// Vide le buffer dans la réponse et reset le buffer à 0
		/// </summary>
		public void FlushBuffer(bool reopenBuffer = true)
		{
			if (_BufferStream != null)
			{
				// The buffer is detached before copying so the writes inside WriteFromStream go to
				// the network and not back into it. A new buffer gets the same size limit.
				long maxSize = _BufferStream.MaxSizeBeforeDisk;
				TmpStream buffer = _BufferStream;
				_BufferStream = null;
				try
				{
					buffer.Seek(0, SeekOrigin.Begin);
					WriteFromStream(buffer);
				}
				finally
				{
					buffer.Dispose();
				}
				if (reopenBuffer) _BufferStream = TmpStream.CreateWith(maxSize);
			}
		}

		#endregion

		#region Pour récupérer depuis le moteur web

		/// <summary>
		/// Ecrit un stream en tant que fichier
		/// </summary>
		/// <param name="stream"></param>
		/// <param name="contentType"></param>
		/// <param name="cacheDate"></param>
		public void WriteFromStream(Stream stream, string contentType, DateTime cacheDate)
		{
			ContentType = contentType;
			LastModified = cacheDate;
			WriteFromStream(stream);
		}

		/// <summary>
		/// Ecrit un stream en tant que résultat (pour les fichiers statique)
		/// </summary>
		public void WriteFromStream(Stream stream)
		{
			Range[] ranges = null;

			using (_OriginalRequest.Logs.Do("téléchargement des données"))
			{
				if (!_HeaderSent)
				{
					// Lecture de la longueur de contenu
					if (_ContentLength < 0 && stream.CanSeek)
					{
						try
						{
							_ContentLength = stream.Length;
						}
						catch (NotSupportedException)
						{
						}
					}

					// Check de la longueur

					if (_ContentLength > 0 && _OriginalRequest._RangeRequest != null)
					{
						try
						{
							ranges = Range.ParseFromString(_OriginalRequest._RangeRequest, _ContentLength);
						}
						catch
						{
							ranges = null;
						}
						if (ranges != null && ranges.Length > 0)
						{
							_ResponseCode = HttpResponseCode.PartialContent;
							long contentLength = _ContentLength;
							_ContentLength = 0;
							foreach (var i in ranges)
							{
								// One bad range rejects the whole request with 416 and copies
								// nothing. With length 1000, "bytes=900-1000" has End 1000 >= 1000
								// and fails.
								if (i.Length <= 0 || i.Begin < 0 || i.End >= contentLength)
								{
									_ResponseCode = HttpResponseCode.PartialContentError;
									return;
								}
								else
									_ContentLength += i.Length;
							}

							byte[] partBoundary = null;
							if (ranges.Length == 1)
							{
								_ContentRange = ranges[0];
							}
							else
							{
								// Several ranges: a multipart body with a boundary built from the
								// tick count, sent chunked because its length is computed only as
								// it is written.
								string boundary = "PC_BOUND_" + DateTime.UtcNow.Ticks.ToString();
								partBoundary = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\nContent-Type: " + _ContentType + "\r\n");
								_ContentType = "multipart/byteranges; boundary=" + boundary; _ContentLength = -1; // avec les séparateurs, la longueur n'est connue qu'à la fin : envoi par morceaux
							}

							byte[] tmpBuffer = new byte[__COPY_BUFFER_SIZE];
							foreach (var range in ranges)
							{
								using (_OriginalRequest.Logs.Do("téléchargement des données de {0} à {1}/{2}", range.Begin, range.End, range.DocumentLength))
								{
									stream.Seek(range.Begin, SeekOrigin.Begin);
									long length = range.Length;
									long readData = 0;
									if (ranges.Length > 1)
									{
										Write(partBoundary, 0, partBoundary.Length);
										Write("Content-Range: bytes {0}-{1}/{2}\r\n\r\n", range.Begin, range.End, range.DocumentLength);
									}
									while (readData < length)
									{
										_OriginalRequest.Logs.DoStep("{0:p0}", (double)readData / (double)length);
										// Reads at most what is left of the range; a read of 0
										// before the range is done raises IOException instead of
										// looping forever.
										int _length = stream.Read(tmpBuffer, 0, length - readData > tmpBuffer.Length ? tmpBuffer.Length : (int)(length - readData));
										if (_length == 0) throw new IOException("Problème dans la lecture des données");
										readData += _length;
										Write(tmpBuffer, 0, _length);
									}
								}
							}
							// The boundary is read back from the content type, after its '='.
							if (partBoundary != null) Write("\r\n--{0}--\r\n", _ContentType.Substring(_ContentType.IndexOf('=') + 1));
						}
					}
				}

				// Full copy when no ranges apply, including when headers were already sent.
				if (ranges == null || ranges.Length == 0)
				{
					// Full copy
					byte[] tmpBuffer = new byte[32768];
					int length;
					long position = 0;
					long contentLength = _ContentLength;
					do
					{
						if (contentLength > 0)
							_OriginalRequest.Logs.DoStep("{0:p0} - {1} / {2}",
									(double)position / (double)contentLength,
									LoadPack.FormatSize(false, position),
									LoadPack.FormatSize(false, contentLength));
						else _OriginalRequest.Logs.DoStep("@{0}", position);
						length = stream.Read(tmpBuffer, 0, tmpBuffer.Length);
						if (length > 0)
						{
							Write(tmpBuffer, 0, length);
							position += length;
						}
					} while (length > 0);
				}
			}
		}

		public class Range
		{
			public Range(long begin, long end, long totalLength)
			{
				Begin = begin;
				End = end;
				DocumentLength = totalLength;
			}

			public long Begin, End, DocumentLength;

			/// <summary>
			/// Inclusive bounds: 0-499 gives 500 bytes.
			/// </summary>
			public long Length { get { return End - Begin + 1; } }

			/// <summary>
			/// Forms accepted, with length 1000: "-200" gives 800-999, "500-" gives 500-999, "0-99"
			/// gives 0-99. Parts that cannot be parsed are skipped, and null or empty input gives
			/// an empty array.
			/// </summary>
			public static Range[] ParseFromString(string strToParse, long contentLength)
			{
				if (strToParse == null || strToParse == "") return new Range[0];
				List<Range> ranges = new List<Range>();
				foreach (string i in strToParse.Split(','))
				{
					Range newRange = null;
					var tmp = i.Trim();
					if (tmp.StartsWith("bytes=", System.StringComparison.InvariantCultureIgnoreCase))
						tmp = tmp.Substring(6);
					if (tmp.StartsWith("-"))
					{
						long bytesCount;
						if (long.TryParse(tmp.Substring(1), out bytesCount))
							newRange = new Range(contentLength - bytesCount, contentLength - 1, contentLength);
					}
					else if (tmp.EndsWith("-"))
					{
						long position;
						if (long.TryParse(tmp.Substring(0, tmp.Length - 1), out position))
							newRange = new Range(position, contentLength - 1, contentLength);
					}
					else
					{
						string[] tmpParts = tmp.Split('-');
						long begin, end;
						if (tmpParts.Length == 2 && long.TryParse(tmpParts[0], out begin) && long.TryParse(tmpParts[1], out end))
							newRange = new Range(begin, end, contentLength);
					}
					if (newRange != null) ranges.Add(newRange);
				}
				return ranges.ToArray();
			}
		}

		#endregion

	}

}
