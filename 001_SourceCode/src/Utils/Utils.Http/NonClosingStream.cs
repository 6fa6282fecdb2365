using System.IO;

namespace EmbeddedHttpServer.Core
{
	/// <summary>
	/// Forwards every call to the source stream except Close, so wrappers over it can be closed or
	/// disposed without closing the source. The caller still owns the source and must close it.
	/// </summary>
	public class NonClosingStream : Stream
	{
		System.IO.Stream SourceStream;

		/// <summary>
		/// Crée le stream
		/// </summary>
		/// <param name="SourceStream"></param>
		public NonClosingStream(System.IO.Stream SourceStream)
			: base()
		{
			this.SourceStream = SourceStream;
		}

		/// <summary>
		/// Peut lire ?
		/// </summary>
		public override bool CanRead
		{
			get { return SourceStream.CanRead; }
		}

		/// <summary>
		/// Peut déplacer le curseur
		/// </summary>
		public override bool CanSeek
		{
			get { return SourceStream.CanSeek; }
		}

		/// <summary>
		/// Peut écrire ?
		/// </summary>
		public override bool CanWrite
		{
			get { return SourceStream.CanWrite; }
		}

		/// <summary>
		/// Flush le stream
		/// </summary>
		public override void Flush()
		{
			SourceStream.Flush();
		}

		/// <summary>
		/// Longueur du stream
		/// </summary>
		public override long Length
		{
			get { return SourceStream.Length; }
		}

		/// <summary>
		/// Position du pointeur
		/// </summary>
		public override long Position
		{
			get
			{
				return SourceStream.Position;
			}
			set
			{
				SourceStream.Position = value;
			}
		}

		/// <summary>
		/// Lit dans le stream
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		/// <returns></returns>
		public override int Read(byte[] buffer, int offset, int count)
		{
			return SourceStream.Read(buffer, offset, count);
		}

		/// <summary>
		/// Seek la stream
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			return SourceStream.Seek(offset, origin);
		}

		/// <summary>
		/// Définit la longueur du stream
		/// </summary>
		public override void SetLength(long value)
		{
			SourceStream.SetLength(value);
		}

		/// <summary>
		/// Ecrit un buffer dans le stream source
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="offset"></param>
		/// <param name="count"></param>
		public override void Write(byte[] buffer, int offset, int count)
		{
			SourceStream.Write(buffer, offset, count);
		}

		/// <summary>
		/// Ne ferme pas le stream source
		/// </summary>
		public override void Close()
		{
		}
	}
}
