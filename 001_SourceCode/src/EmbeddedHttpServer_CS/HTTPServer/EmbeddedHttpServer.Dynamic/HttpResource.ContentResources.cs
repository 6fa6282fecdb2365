/*
 * Serves resources whose bytes come from a caller-supplied stream factory, and provides a stream
 * for HTTP chunked transfer coding. HttpResourceFromStream calls its ObtainStreamHandler again on
 * each use. Depending on the content type, it sends that stream as it is, or sends a file derived
 * from it in the server's temp directory: resized images, compressed JavaScript, or CSS with
 * version substitution and optional compression. Each derived file is built once under a lock with
 * a second existence check, then reused; its name holds a Guid picked per instance, so files from
 * other instances are never reused.
 */
using System;
using System.IO;
using System.Text;
using LoadResources;

namespace EmbeddedHttpServer.Core
{
    /// <summary>
    /// Applies chunked coding over a base stream. In write mode each Write becomes one chunk and
    /// Close appends the zero-size last chunk. In read mode Read strips the framing and returns
    /// only chunk data. Length, Position and seeking always throw NotSupportedException.
    /// </summary>
    public class ChunkedTransfertStream: Stream
    {
        private Stream _BaseStream = null;
        /// <summary>
        /// CRLF that ends every chunk-size line and every chunk's data.
        /// </summary>
        private byte[] _ChunkTerm = new byte[] { 0x0D, 0x0A }; // 13,10
        /// <summary>
        /// Fixed by the constructor; decides whether Read or Write is allowed and whether Close
        /// writes the terminating chunk.
        /// </summary>
        private bool _WriteMode = true;
        private long _ChunkRemaining;   // lecture : octets restant dans le bloc courant
        /// <summary>
        /// _ChunkStarted tells Read that the previous chunk's data is still followed by a CRLF to
        /// consume; _LastChunkRead makes every Read after the zero-size chunk return 0.
        /// </summary>
        private bool _ChunkStarted, _LastChunkRead;

        /// <summary>
        /// The base stream passes to this object: Close closes it.
        /// </summary>
        public ChunkedTransfertStream(Stream baseStream, bool writeMode=true)
        {
            _BaseStream = baseStream;
            _WriteMode = writeMode;
        }

        public override bool CanRead
        {
            get { return !_WriteMode; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return _WriteMode; }
        }

        public override void Flush()
        {
            _BaseStream.Flush();
        }

        public override void Close()
        {
            // In write mode Close emits "0", CRLF, CRLF, which is the zero-size last chunk
            // followed by an empty trailer. It does this before closing the base stream, so the
            // receiver sees the body end.
            if (_WriteMode)
            {
                // write 0 lennth chunk
                byte[] bytes = new byte[] { 0x30 }; // '0'
                _BaseStream.Write(bytes, 0, bytes.Length);
                _BaseStream.Write(_ChunkTerm, 0, _ChunkTerm.Length);
                _BaseStream.Write(_ChunkTerm, 0, _ChunkTerm.Length);
            }

            _BaseStream.Close();

            base.Close();
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns at most count bytes and never crosses a chunk boundary in one call. When the
        /// current chunk is used up, it reads the next size line: for example, "1A;name=x" drops
        /// everything after ';' and parses "1A" as hex, giving 26. A size of 0 ends the body.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_WriteMode) throw new NotSupportedException();

            if (_ChunkRemaining == 0)
            {
                if (_LastChunkRead) return 0;
                if (_ChunkStarted) ReadChunkLine(); // fin de ligne après les données du bloc précédent
                _ChunkStarted = true;
                // A size line that isn't valid hex makes Convert throw instead of returning a
                // length.
                _ChunkRemaining = Convert.ToInt64(ReadChunkLine().Split(';')[0].Trim(), 16);
                if (_ChunkRemaining == 0)
                {
                    // Trailer lines are skipped up to the empty line, so the base stream is left
                    // just past the whole chunked body.
                    while (ReadChunkLine() != "") { } // en-têtes de fin
                    _LastChunkRead = true;
                    return 0;
                }
            }
            // The count is capped at the chunk's remaining bytes so the next CRLF and size line
            // are never handed out as data. A zero read while bytes are still expected means the
            // base stream ended mid-chunk.
            int n = _BaseStream.Read(buffer, offset, (int)Math.Min(count, _ChunkRemaining));
            if (n == 0) throw new IOException("flux de blocs interrompu");
            _ChunkRemaining -= n;
            return n;
        }

        /// <summary>
        /// Reads one byte at a time up to LF, dropping every CR, and casts each byte to char, so
        /// only single-byte text is reproduced. End of stream before LF throws IOException.
        /// </summary>
        private string ReadChunkLine()
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = _BaseStream.ReadByte()) != '\n')
            {
                if (b < 0) throw new IOException("flux de blocs interrompu");
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each call with count &gt; 0 produces one chunk whose size is count in uppercase hex: 300
        /// bytes give "12C", CRLF, the 300 bytes, CRLF. A zero count writes nothing, so an empty
        /// write can't emit a "0" chunk that would end the body early.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!_WriteMode) throw new NotSupportedException();

            if (count > 0)
            {
                byte[] cndbytes = Encoding.ASCII.GetBytes(count.ToString("X"));
                _BaseStream.Write(cndbytes, 0, cndbytes.Length);

                _BaseStream.Write(_ChunkTerm, 0, _ChunkTerm.Length);

                _BaseStream.Write(buffer, offset, count);

                _BaseStream.Write(_ChunkTerm, 0, _ChunkTerm.Length);
            }
        }
    }

    /// <summary>
    /// ressource obtenu depuis un stream
    /// </summary>
    public class HttpResourceFromStream : HttpResource
    {
        private String _ETag = null;
        /// <summary>
        /// Called whenever the content is needed; each caller disposes what it gets, so every call
        /// must return a new stream.
        /// </summary>
        private ObtainStreamHandler GetStream = null;
        protected DateTime _LastModified;
        /// <summary>
        /// Seconds; 60 unless SetAgeMax or cacheNeverExpire changes it.
        /// </summary>
        private int _InternalRessourceDefaultMaxAge = 60;
        /// <summary>
        /// Stays -1 until a response is sent through the stream path at the end of OnServeResponse.
        /// After that it is the length of the last stream sent, which may be a resized or
        /// compressed file rather than the source.
        /// </summary>
        private long _ContentLength = -1;
        /// <summary>
        /// One lock serialises the ETag computation and the building of every derived temp file of
        /// this instance, so builds of different variants wait on each other.
        /// </summary>
        private readonly object _CacheBuildingSyncObj = new object();
        /// <summary>
        /// 32 lowercase hex characters from a new Guid (16 bytes, two digits each), used in every
        /// temp file name of this instance.
        /// </summary>
        protected readonly string _DataResourceFilename = "";

        public override DateTime ResourceLastModifiedDate
        {
            get { return _LastModified; }
        }

        /// <summary>
        /// Computed on first read by passing a fresh stream to BuildSHA256 under the build lock,
        /// then returned from the field on later reads.
        /// </summary>
        public override string ETag
        {
            get
            {
                if (_ETag == null)
                {
                    lock (_CacheBuildingSyncObj)
                    {
                        using (var fsrc = GetStream())
                        {
                            this._ETag = logger.ULogSystem.BuildSHA256(fsrc, false);
                        }
                    }
                }
                return _ETag;
            }
        }

        public override int MaxAge
        {
            get { return _InternalRessourceDefaultMaxAge; }
        }

        public override long ContentLength
        {
            get { return _ContentLength; }
        }

        public delegate Stream ObtainStreamHandler();


        /// <summary>
        /// A null or empty contentType is replaced by the type guessed from the path's extension.
        /// The last-modified date is the write time of the calling assembly's file, not of the
        /// content. cacheNeverExpire sets max-age to 365 days, which is 31,536,000 seconds.
        /// </summary>
        public HttpResourceFromStream(string path, string contentType = null, ObtainStreamHandler obtainStream = null, bool cacheNeverExpire = false)
            : base(path)
        {
            // Passing a handler opens one stream at once, so a missing resource fails here with
            // FileNotFoundException.
            if (obtainStream != null) SetGetStreamHandler(obtainStream);

            this._ContentType = contentType;
            if (_ContentType == null || _ContentType == "")
            {
                _ContentType = GetContentTypeFromFileExtension(path);
            }

            StringBuilder name = new StringBuilder();
            foreach (byte wHex in Guid.NewGuid().ToByteArray())
            {
                name.Append(wHex.ToString("x2"));
            }
            _DataResourceFilename = name.ToString();

            _LastModified = SanitizeDateTime(File.GetLastWriteTime(System.Reflection.Assembly.GetCallingAssembly().Location));

            if (cacheNeverExpire)
            {
                SetAgeMax(365 * 24 * 60 * 60);
            }
        }

        /// <summary>
        /// Checks the factory by opening and disposing one stream. A null result throws
        /// FileNotFoundException, and the handler is already stored when that happens.
        /// </summary>
        public void SetGetStreamHandler(ObtainStreamHandler obtainStream)
        {
            this.GetStream = obtainStream;
            using (Stream rs = GetStream())
            {
                if (rs == null)
                    throw new FileNotFoundException();
            }
        }

        /// <summary>
        /// Value in seconds, returned by MaxAge.
        /// </summary>
        public void SetAgeMax(int maxAge)
        {
            this._InternalRessourceDefaultMaxAge = maxAge;
        }

        /// <summary>
        /// Chooses the source by content type. Images, JavaScript and CSS may be replaced by a
        /// derived temp file; text whose type contains "utf" is rewritten line by line straight
        /// into the response; anything else is streamed as obtained. Only the streamed paths set
        /// ContentLength, and a null source ends with 404.
        /// </summary>
        protected override void OnServeResponse(HttpResponse response)
        {
            Stream rs = null;


            // transcoding d'image
            if (ContentType.StartsWith("image/"))
            {
                int size = 0;

                // Only the listed sizes turn on resizing. Any other value, or a missing parameter,
                // falls to default and serves the original: ?size=300 gives size 0.
                switch (response.Request.QueryData["size"])
                {
                    case "1024":
                        size = Convert.ToInt32(response.Request.QueryData["size"]);
                        break;
                    case "512":
                        size = Convert.ToInt32(response.Request.QueryData["size"]);
                        break;
                    case "256":
                        size = Convert.ToInt32(response.Request.QueryData["size"]);
                        break;
                    case "128":
                        size = Convert.ToInt32(response.Request.QueryData["size"]);
                        break;
                    case "96":
                        size = Convert.ToInt32(response.Request.QueryData["size"]);
                        break;
                    case "64":
                        size = Convert.ToInt32(response.Request.QueryData["size"]);
                        break;
                    case "32":
                        size = Convert.ToInt32(response.Request.QueryData["size"]);
                        break;
                    case "16":
                        size = Convert.ToInt32(response.Request.QueryData["size"]);
                        break;
                    default:
                        size = 0; // pas de retaille
                        break;
                }

                if (size == 0)
                {
                    rs = GetStream();
                }
                else
                {
                    // Path is the temp directory, then embeddedhttpServerTmpFile-, the instance
                    // id, "-size" and the size, e.g. ending in "-size256", so there is one file
                    // per instance and size.
                    StringBuilder fileName = new StringBuilder();
                    fileName.Append(response.Request.HttpServer._Configuration.GetTmpPathDir().TrimEnd(Path.DirectorySeparatorChar));
                    fileName.Append(Path.DirectorySeparatorChar);
                    fileName.Append("embeddedhttpServerTmpFile-");
                    fileName.Append(_DataResourceFilename);
                    fileName.Append("-size");
                    fileName.Append(size);
                    string fileNameStr = fileName.ToString();

                    if (!File.Exists(fileNameStr))
                    {
                        // The existence check is repeated inside the lock so a thread that waited
                        // while another built the file doesn't rebuild it. The outer check skips
                        // the lock once the file exists.
                        lock (_CacheBuildingSyncObj)
                        {
                            if (!File.Exists(fileNameStr))
                            using (var inStream = GetStream())
                            {
                                using (var imgFromStream = System.Drawing.Image.FromStream(inStream))
                                {
                                    using (var tmpWS = File.Open(fileNameStr, FileMode.Create, FileAccess.Write, FileShare.None))
                                    {
                                        // The decoded image and the chosen size go to
                                        // LoadPack.RetailImg, and its result is saved with
                                        // LoadPack.HiResSaveImg into the temp file.
                                        using (var img = LoadPack.RetailImg(imgFromStream, size))
                                        {
                                            System.Drawing.Imaging.ImageFormat imgFormat;
                                            // Only PNG keeps its format. Any other image type is
                                            // saved as JPEG, and _ContentType is switched to
                                            // image/jpeg on this instance.
                                            switch (_ContentType)
                                            {
                                                case "image/png":
                                                    imgFormat = System.Drawing.Imaging.ImageFormat.Png;
                                                    break;
                                                case "image/jpeg":
                                                default:
                                                    imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
                                                    _ContentType = "image/jpeg";
                                                    break;
                                            }
                                            LoadPack.HiResSaveImg(img, tmpWS, imgFormat);
                                        }
                                    }
                                }
                            }
                        }
                    }


                    // Opened with FileShare.Read so concurrent requests can read the same cached
                    // file.
                    rs = File.Open(fileNameStr, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }

            // compression de fichiers javascript 
            else if (this.ContentType == "application/x-javascript")
            {

                // generation d'une instance de compresseur a chaque demande, et serialisation
                // des demandes de compressions de fichiers Javascript !!

                bool packFiles = true;

                // Compression is on unless the query has packed=0 exactly; any other value, or
                // none, compresses.
                if (response.Request.QueryData["packed"] == "0")
                    packFiles = false;


                if (packFiles)
                {
                    // The compressed copy is named like the image files but ends in "-packed", and
                    // is built once under the same double check.
                    StringBuilder fileName = new StringBuilder();
                    fileName.Append(response.Request.HttpServer._Configuration.GetTmpPathDir().TrimEnd(Path.DirectorySeparatorChar));
                    fileName.Append(Path.DirectorySeparatorChar);
                    fileName.Append("embeddedhttpServerTmpFile-");
                    fileName.Append(_DataResourceFilename);
                    fileName.Append("-packed");
                    string fileNameStr = fileName.ToString();

                    if (!File.Exists(fileNameStr))
                    {
                        lock (_CacheBuildingSyncObj)
                        {
                            if (!File.Exists(fileNameStr))
                            {
                                using (var tmpWS = File.Open(fileNameStr, FileMode.Create, FileAccess.Write, FileShare.None))
                                {
                                    using (var tmpWSW = new StreamWriter(tmpWS))
                                    {
                                        using (var st = GetStream())
                                        {
                                            using (var stR = new StreamReader(st))
                                            {
                                                Yahoo.Yui.Compressor.JavaScriptCompressor jsComp = new Yahoo.Yui.Compressor.JavaScriptCompressor();
                                                tmpWSW.Write(jsComp.Compress(stR.ReadToEnd()));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    rs = File.Open(fileNameStr, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                else
                {
                    rs = GetStream();
                }
            }

            else if (this.ContentType == "text/css")
            {
                // dpi is part of the cache name, giving a name ending in "-dpi96".
                int dpi = 96;

                // travail sur le fichier en cache.
                StringBuilder fileName = new StringBuilder();
                fileName.Append(response.Request.HttpServer._Configuration.GetTmpPathDir().TrimEnd(Path.DirectorySeparatorChar));
                fileName.Append(Path.DirectorySeparatorChar);
                fileName.Append("embeddedhttpServerTmpFile-");
                fileName.Append(_DataResourceFilename);
                fileName.Append("-dpi");
                fileName.Append(dpi);
                string fileNameStr = fileName.ToString();

                bool packFiles = true;

                // Same packed=0 switch as for JavaScript.
                if (response.Request.QueryData["packed"] == "0")
                    packFiles = false;



                // Uses two cache levels. The "-dpi96" file holds the CSS after [VERSION]
                // substitution, and "-dpi96-packed" holds its compressed form. The first level is
                // built whenever it is missing, because the packed file is made from it.
                if (!File.Exists(fileNameStr + (packFiles ? "-packed" : "")))
                {
                    if (!File.Exists(fileNameStr))
                    {
                        // phase de préparation du cache
                        lock (_CacheBuildingSyncObj)
                        {
                            if (!File.Exists(fileNameStr))
                            using (var tmpWS = File.Open(fileNameStr, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                using (var tmpWSW = new StreamWriter(tmpWS, Encoding.UTF8))
                                {
                                    using (var st = GetStream())
                                    {
                                        using (var stR = new StreamReader(st))
                                        {
                                            string cssData = stR.ReadToEnd();
                                            // Every literal [VERSION] in the CSS becomes the text
                                            // of LoadPack.ProductVersion before caching.
                                            cssData = cssData.Replace("[VERSION]", LoadPack.ProductVersion.ToString());

                                            // css media dpi v1.1
                                            if (dpi != 96)
                                            {
                                                // mise à l'échelle des valeurs exprimées en mm ou cm
                                                double ratio = (double)dpi / (double)96;
                                                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(
                                                    @"(?<v>[0-9.]+)([ ]*)(?<u>mm|cm)(?<s>[ ;]{1})",
                                                    System.Text.RegularExpressions.RegexOptions.Compiled);
                                                cssData = r.Replace(cssData, (match) =>
                                                {
                                                    try
                                                    {
                                                        double val;
                                                        if (double.TryParse(match.Groups["v"].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out val))
                                                        {
                                                            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}{1}{2}", (val * ratio), match.Groups["u"].Value, match.Groups["s"].Value);
                                                        }
                                                    }
                                                    catch { }
                                                    return match.Value;
                                                });
                                            }


                                            tmpWSW.WriteLine(cssData);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (packFiles && !File.Exists(fileNameStr + "-packed"))
                    {
                        lock (_CacheBuildingSyncObj)
                        {
                            if (!File.Exists(fileNameStr + "-packed"))
                            using (var tmpWS = File.Open(fileNameStr + "-packed", FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                using (var tmpWSW = new StreamWriter(tmpWS))
                                {
                                    // The compressor reads the substituted file written above, not
                                    // the source, so the placeholder is already replaced in the
                                    // packed copy.
                                    using (var iFS = File.Open(fileNameStr, FileMode.Open, FileAccess.Read, FileShare.Read))
                                    {
                                        using (var iStrR = new StreamReader(iFS))
                                        {
                                            Yahoo.Yui.Compressor.CssCompressor compr = new Yahoo.Yui.Compressor.CssCompressor();
                                            tmpWSW.Write(compr.Compress(iStrR.ReadToEnd()));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (packFiles)
                    rs = File.Open(fileNameStr + (packFiles ? "-packed" : ""), FileMode.Open, FileAccess.Read, FileShare.Read);
                else
                    rs = File.Open(fileNameStr, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            else if (ContentType.StartsWith("text/") && ContentType.Contains("utf"))
            {
                // convert UTF8 OD -> CR / LineFeed OD
                using (var iFS = GetStream())
                {
                    // ReadLine accepts CR, LF or CRLF endings and WriteLine writes
                    // Environment.NewLine, so every line ending sent is the platform's. Disposing
                    // the StreamWriter also closes response, the stream it wraps.
                    using (var iStrR = new StreamReader(iFS))
                    {
                        using (var outStreamW = new StreamWriter(response))
                        {
                            while (!iStrR.EndOfStream)
                                outStreamW.WriteLine(iStrR.ReadLine());
                            rs = null;
                        }
                    }
                }
                // Returns here so the 404 at the end isn't applied even though rs is null. This
                // path sets no ContentLength.
                return;
            }

            else
            {
                rs = GetStream();
            }

            // The source stream must report its Length, since the response header and
            // _ContentLength are both set from it before copying.
            if (rs != null)
            {
                try
                {
                    response.ContentLength = rs.Length;
                    _ContentLength = rs.Length;
                    response.WriteFromStream(rs);
                } finally
                {
                    // Disposed even when writing to the response fails.
                    rs.Dispose();
                }
            }
            else
            {
                // Reached only when GetStream returned null on a path that serves its stream
                // directly.
                response.ResponseCode = EmbeddedHttpServer.Constants.HttpResponseCode.NotFound;
            }
        }
    }
}
