using System;

namespace EmbeddedHttpServer.Constants
{
	/// <summary>
	/// Méthode de compression disponible
	/// </summary>
	[Flags]
	public enum HttpCompressionMethod
	{
		/// <summary>
		/// Flag values: a request may accept both methods at once, so test each bit with a mask.
		/// </summary>
		none = 0,

		/// <summary>
		/// Méthode de compression ZLib
		/// </summary>
		deflate = 1,

		gzip = 2
	}
}
