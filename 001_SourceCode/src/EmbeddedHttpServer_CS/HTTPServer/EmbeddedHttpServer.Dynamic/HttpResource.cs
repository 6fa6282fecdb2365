using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace EmbeddedHttpServer.Core
{
    /// <summary>
    /// Ressource publiée par le serveur à un chemin d'URL : le serveur lui passe chaque requête de ce chemin.
    /// </summary>
    public abstract class HttpResource
    {
        /// <summary>Chemin d'URL de la ressource (séparateur /).</summary>
        public readonly string UrlPath;
        protected string _ContentType;

        protected HttpResource(string path)
        {
            UrlPath = path.Replace('\\', '/');
        }

        public virtual DateTime ResourceLastModifiedDate { get { return DateTime.MinValue; } }
        public virtual string ETag { get { return null; } }
        public virtual int MaxAge { get { return 0; } }
        public virtual long ContentLength { get { return -1; } }
        public virtual string ContentType { get { return _ContentType; } }

        protected abstract void OnServeResponse(HttpResponse response);

        /// <summary>Sert la requête : durée de cache, type, 304 si le client a la même version, sinon le contenu.</summary>
        internal void ServeResponse(HttpResponse response)
        {
            response.MaxAge = MaxAge;
            if (ContentType != null) response.ContentType = ContentType;
            if ((ETag != null || ResourceLastModifiedDate.Year > 2000) && response.AssureNotModified(ResourceLastModifiedDate, ETag))
                return;
            OnServeResponse(response);
        }

        /// <summary>Type MIME d'après l'extension d'un chemin (ou d'une extension « .xxx »).</summary>
        public static string GetContentTypeFromFileExtension(string pathOrExtension)
        {
            string ext = pathOrExtension.StartsWith(".") ? pathOrExtension : System.IO.Path.GetExtension(pathOrExtension);
            switch (ext.ToLowerInvariant())
            {
                case ".js": return "application/x-javascript";
                case ".json": return "application/json";
                case ".css": return "text/css";
                case ".htm":
                case ".html": return "text/html;charset=utf-8";
                case ".txt": return "text/plain;charset=utf-8";
                case ".xml": return "text/xml;charset=utf-8";
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".ico": return "image/x-icon";
                case ".pdf": return "application/pdf";
                case ".zip": return "application/zip";
                default: return "application/octet-stream";
            }
        }

        /// <summary>Date en UTC, à la seconde (la précision des en-têtes HTTP).</summary>
        public static DateTime SanitizeDateTime(DateTime date)
        {
            DateTime utc = date.Kind == DateTimeKind.Utc ? date : date.ToUniversalTime();
            return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }
    }

    /// <summary>Ressource intégrée à un assembly (ressource de manifeste).</summary>
    public class HttpResourceFromManifest : HttpResourceFromStream
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HttpResourceFromManifest(string urlPath, string manifestName)
            : this(urlPath, manifestName, Assembly.GetCallingAssembly(), null, false)
        {
        }

        public HttpResourceFromManifest(string urlPath, string manifestName, Assembly assembly, string contentType, bool cacheNeverExpire)
            : base(urlPath, contentType, () => assembly.GetManifestResourceStream(manifestName), cacheNeverExpire)
        {
            _LastModified = SanitizeDateTime(File.GetLastWriteTimeUtc(assembly.Location));
        }
    }

    /// <summary>Fichier du disque, relu à chaque requête.</summary>
    public class HttpResourceFromFile : HttpResourceFromStream
    {
        public HttpResourceFromFile(string urlPath, string diskFile, string contentType)
            : base(urlPath, contentType, () => File.Open(diskFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), false)
        {
            _LastModified = SanitizeDateTime(File.GetLastWriteTimeUtc(diskFile));
        }
    }

    /// <summary>Page construite à chaque requête par un gestionnaire (jamais mise en cache).</summary>
    public class HttpDynamicResource : HttpResource
    {
        readonly DynamicResourceEventHandler _Handler;

        public HttpDynamicResource(string urlPath, DynamicResourceEventHandler handler)
            : base(urlPath)
        {
            _Handler = handler;
        }

        protected override void OnServeResponse(HttpResponse response)
        {
            _Handler(response);
        }
    }
}
