using System;
using System.IO;

namespace NetworkLayer.Utilitaires
{
    /// <summary>Flux qui jette tout ce qu'on y écrit (par exemple sous un CryptoStream qui ne sert qu'à calculer une empreinte).</summary>
    public class DummyStream : Stream
    {
        long _Longueur;

        public override void Write(byte[] buffer, int offset, int count) { _Longueur += count; }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        /// <summary>Le nombre d'octets écrits (et jetés).</summary>
        public override long Length { get { return _Longueur; } }
        public override long Position { get { return _Longueur; } set { throw new NotSupportedException(); } }
    }
}
