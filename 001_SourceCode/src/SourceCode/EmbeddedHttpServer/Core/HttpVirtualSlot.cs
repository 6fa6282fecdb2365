using EmbeddedHttpServer.Constants;

namespace EmbeddedHttpServer.Core
{
	/// <summary>
	/// Classe pour manipuler un socket virtuel en cours d'écoute / réponse
	/// Cette classe doit rester contenue dans la méthode de réponse (c'est à dire pas sauvegardée dans un objet tierce)
	/// </summary>
	public class HttpVirtualSlot
	{
		/// <summary>
		/// Status UT4R1 : ici, car l'accès à l'objet HttpClientSlot est interdit en dehors de la classe HttpServer en cours d'exécution
		/// </summary>
		internal HttpVirtualSlotStates _State;
		internal HttpServerSlot _AccessPoint;
		internal HttpClientSlot _ClientSlot;

		/// <summary>
		/// Permet de voir si le socket virtuel est officiellement en train de recevoir des données
		/// </summary>
		public HttpVirtualSlotStates State { get {return _State;}}

		/// <summary>
		/// Constructeur Dummy
		/// </summary>
		public HttpVirtualSlot()
		{
		}

		/// <summary>
		/// Ferme la connexion si la connexion n'est pas active pour libérer des ressources internes
		/// </summary>
		public void StopIfInactive()
		{
			// Read once into a local so that Kill clearing the field between the null check and
			// the call cannot cause a null reference.
			var cs=_ClientSlot;
			if (cs != null)
				cs.StopIfInactive();
		}

		/// <summary>
		/// Ferme la connexion pour libérer des ressources internes
		/// </summary>
		public void Kill()
		{
			HttpClientSlot cs=_ClientSlot;
			if (cs != null)
				cs.Stop();
			// After Kill, StopIfInactive and later calls to Kill do nothing, because the client
			// slot is gone.
			_ClientSlot = null;
		}
	}
}
