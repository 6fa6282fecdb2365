namespace EmbeddedHttpServer.Core
{

	/// <summary>
	/// Types de pages dynamiques pour recevoir des informations
	/// </summary>
	/// <param name="response"></param>
	public delegate void DynamicResourceEventHandler(
			HttpResponse response);
}
