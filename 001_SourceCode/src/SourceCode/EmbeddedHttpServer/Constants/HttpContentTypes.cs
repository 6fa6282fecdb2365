namespace EmbeddedHttpServer.Constants
{
	/// <summary>
	/// Types de contenu prédéfinis
	/// </summary>
	public static class HttpContentTypes
	{
		/// <summary>
		/// Each value already carries its charset, so it can be assigned to ContentType as it
		/// stands.
		/// </summary>
		public const string TextPlain = "text/plain;charset=utf8";
		public const string Xml = "text/xml;charset=utf8";
		public const string Html = "text/html;charset=utf8";
	}
}
