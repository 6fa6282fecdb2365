using System.IO;
using System.IO.Compression;
using System.Text;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Écrivain de texte (UTF-8 sans BOM) dont la fermeture vide ce qu'il a écrit sans fermer le flux qu'on lui donne,
    /// que l'appelant relit ensuite. Seul un flux de compression (GZip, Deflate) est fermé, car c'est ce qui écrit sa fin :
    /// l'appelant qui veut garder la destination ouverte place un NonClosingStream sous lui.
    /// </summary>
    public class NonClosableStreamWriter : StreamWriter
    {
        readonly Stream _Flux;

        public NonClosableStreamWriter(Stream stream) : base(stream, new UTF8Encoding(false))
        {
            _Flux = stream;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Flush();
                if (_Flux is GZipStream || _Flux is DeflateStream) _Flux.Dispose();
            }
            base.Dispose(false);
        }
    }
}
