/*
 * Keeps generated response bodies in memory, keyed by name and optionally by language, so each is
 * produced once. Hit returns the cached bytes or runs the supplied builder into a memory buffer,
 * stores a copy and adds its length to CacheSize. SendToResponse writes Hit's result with its
 * length. Invalidate drops an entry without lowering CacheSize. HttpBuffer is a fixed-size byte
 * array with offset and length counters.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using EmbeddedHttpServer.Core;

namespace EmbeddedHttpServer.Utils
{
    public class HttpBuffer
    {
        public readonly byte[] Datas;
        public readonly int Size;
        public int Offset;
        public int Length;

        public HttpBuffer(int Size)
        {
            this.Datas = new byte[Size];
            this.Size = Size;
        }
    }

    public class HttpCacheManager
    {
        /// <summary>
        /// Sum of the lengths of entries added by this instance; Invalidate never decreases it.
        /// </summary>
        private int _CacheSize = 0;
        public int CacheSize
        {
            get { return _CacheSize; }
        }

        private ConcurrentDictionary<string, byte[]> _CacheData = new ConcurrentDictionary<string, byte[]>();

        public HttpCacheManager()
        {

        }


        public delegate void RetrieveDataHandler(RetrieveDataEventArgs renderArgs);

        /// <summary>
        /// Passed to the builder: the requested culture, possibly null, and the stream the body
        /// must be written to.
        /// </summary>
        public class RetrieveDataEventArgs
        {
            public readonly CultureInfo Culture;
            public readonly Stream OutStream;

            internal RetrieveDataEventArgs(CultureInfo culture, Stream outStream)
            {
                this.Culture = culture;
                this.OutStream = outStream;
            }
        }

        public void SendToResponse(HttpResponse response, string fileName, RetrieveDataHandler cacheBuilder, CultureInfo culture = null)
        {
            byte[] data = Hit(fileName, cacheBuilder, culture);

            // Nothing is written, and no length set, when Hit returns null.
            if (data != null)
            {
                response.ContentLength = data.Length;
                response.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Missing keys are ignored. A language-specific entry must be removed by its full key,
        /// e.g. "menu-fr".
        /// </summary>
        public void Invalidate(string filename)
        {
            byte[] data = null;
            _CacheData.TryRemove(filename, out data);
        }

        /// <summary>
        /// The key is fileName, or fileName-&lt;two-letter language&gt; when a culture is given:
        /// "menu" with fr-FR gives "menu-fr". A miss runs the builder outside any lock, so
        /// concurrent misses can each build; only the first TryAdd stores and counts its bytes, and
        /// the others return their own copy.
        /// </summary>
        public byte[] Hit(string fileName, RetrieveDataHandler cacheBuilder, CultureInfo culture = null)
        {
            byte[] data = null;
            string key = fileName;

            if (culture != null)
                key = key + "-" + culture.TwoLetterISOLanguageName;

            if (!_CacheData.TryGetValue(key, out data))
            {
                using (var mem = new MemoryStream())
                {
                    RetrieveDataEventArgs args = new RetrieveDataEventArgs(culture, new NonClosingStream(mem));
                    cacheBuilder(args);
                    // mem is copied only after the builder returns, so the builder must have
                    // written all its data by then.
                    args.OutStream.Flush();

                    mem.Flush();
                    data = new byte[mem.Length];
                    mem.Position = 0;
                    mem.Read(data, 0, data.Length);
                }

                if (_CacheData.TryAdd(key, data))
                {
                    // _CacheSize is a plain int, so the addition is done under a lock.
                    lock (_CacheData)
                    {
                        _CacheSize += data.Length;
                    }
                }
            }

            return data;
        }
    }
}
