using EmbeddedHttpServer.Core;
using System;

namespace EmbeddedHttpServer.Utils
{
	/// <summary>
	/// Cette interface correspond un objet qui permet la gestion des sessions virtuelles dans le serveur HTTP
	/// </summary>
	public interface IVirtualSessionsManager
	{
		/// <summary>
		/// Fonction à implementer pour pouvoir faire une fonction qui rends le cookie à partir d'une session virtuelle si elle existe encore, NULL sinon
		/// </summary>
		/// <param name="sessionId"></param>
		/// <returns></returns>
		VirtualSession _Fetch(String sessionId);

		/// <summary>
		/// Enregistre la session virtuelle avec un cookie associé dans la liste pour la durée de vie de la session.
		/// </summary>
		/// <param name="session"></param>
		/// <param name="response"></param>
		void RegisterSession(VirtualSession session, HttpResponse response = null);
	}
}
