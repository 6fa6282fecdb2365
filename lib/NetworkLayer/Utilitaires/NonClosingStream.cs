using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Enveloppe d'un flux dont la fermeture ne ferme pas le flux source : un lecteur ou un écrivain (StreamReader,
    /// XmlWriter, GZipStream…) peut être fermé sans perdre le flux que l'appelant relit ensuite.
    /// </summary>
    public class NonClosingStream : Stream
    {
        readonly Stream SourceStream;

        public NonClosingStream(Stream SourceStream)
        {
            this.SourceStream = SourceStream;
        }

        public override bool CanRead { get { return SourceStream.CanRead; } }
        public override bool CanSeek { get { return SourceStream.CanSeek; } }
        public override bool CanWrite { get { return SourceStream.CanWrite; } }
        public override void Flush() { SourceStream.Flush(); }
        public override long Length { get { return SourceStream.Length; } }
        public override long Position { get { return SourceStream.Position; } set { SourceStream.Position = value; } }
        public override int Read(byte[] buffer, int offset, int count) { return SourceStream.Read(buffer, offset, count); }
        public override long Seek(long offset, SeekOrigin origin) { return SourceStream.Seek(offset, origin); }
        public override void SetLength(long value) { SourceStream.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { SourceStream.Write(buffer, offset, count); }

        /// <summary>Vide le tampon du flux source sans le fermer.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && SourceStream.CanWrite) SourceStream.Flush();
            base.Dispose(disposing);
        }
    }
}
