namespace EmbeddedHttpServer.Constants
{
	/// <summary>
	/// HttpResponse sets writing only while bytes go out, then restores whichever state came
	/// before.
	/// </summary>
	public enum HttpVirtualSlotStates
	{
		/// <summary>
		/// Libre et en attente de connexion
		/// </summary>
		free,

		/// <summary>
		/// En attente de requete
		/// </summary>
		waiting,

		/// <summary>
		/// Lecture de la requete
		/// </summary>
		reading,

		/// <summary>
		/// En attente d'être traité
		/// </summary>
		queueing,

		/// <summary>
		/// Execution de la requete
		/// </summary>
		executing,

		/// <summary>
		/// Ecriture de la réponse
		/// </summary>
		writing
	}
}
