/*
 * Three Stream classes used around requests and responses. DummyStream accepts writes and discards
 * them. PreDataStream first returns the bytes still held in an HttpBuffer after the header and
 * then reads the network. CappedStream reports end of stream after a fixed number of bytes.
 * Stacking the last two gives a body stream that starts with the buffered bytes and stops exactly
 * at the body's end.
 */
using System;
using System.IO;

namespace EmbeddedHttpServer.Utils
{
    /// <summary>Flux qui jette tout ce qu'on y écrit (corps d'une réponse à HEAD).</summary>
    public class DummyStream : Stream
    {
        public override void Write(byte[] buffer, int offset, int count) { }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        /// <summary>
        /// Reports itself as write-only, so callers do not try Read, which throws.
        /// </summary>
        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    }

    /// <summary>Flux en lecture qui rend d'abord les octets déjà reçus (le reste du tampon de l'entête), puis ceux du réseau.</summary>
    public class PreDataStream : Stream
    {
        readonly Stream _Net;
        readonly HttpBuffer _AlreadyRead;

        public PreDataStream(Stream net, HttpBuffer alreadyRead)
        {
            _Net = net;
            _AlreadyRead = alreadyRead;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once the buffered bytes are used up, every read goes straight to the network stream.
            if (_AlreadyRead.Length == 0) return _Net.Read(buffer, offset, count);
            // Returns no more than the buffered bytes even if count is larger, e.g. 10 buffered
            // with count 4096 returns 10; the next call then reads the network.
            int n = Math.Min(count, _AlreadyRead.Length);
            Buffer.BlockCopy(_AlreadyRead.Datas, _AlreadyRead.Offset, buffer, offset, n);
            // Advances the HttpBuffer itself, so any other holder of it sees these bytes as
            // consumed.
            _AlreadyRead.Offset += n;
            _AlreadyRead.Length -= n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    }

    /// <summary>Flux en lecture limité à une longueur (le corps d'une requête) ; le fermer laisse le flux réseau ouvert.</summary>
    public class CappedStream : Stream
    {
        readonly Stream _Base;
        long _Remaining;

        /// <summary>
        /// length is the number of body bytes to allow; zero or a negative value makes every Read
        /// return 0.
        /// </summary>
        public CappedStream(Stream baseStream, long length)
        {
            _Base = baseStream;
            _Remaining = length;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // At the limit it returns 0 as end of stream, even if the base stream holds more, such
            // as the next request.
            if (_Remaining <= 0) return 0;
            // Asks for no more than the bytes remaining; the cast is safe because the result is
            // never above count, which is an int.
            int n = _Base.Read(buffer, offset, (int)Math.Min(count, _Remaining));
            // The base stream ending before the announced length is an error here, not a normal
            // end of stream.
            if (n == 0) throw new IOException("corps de requête interrompu");
            _Remaining -= n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    }
}
