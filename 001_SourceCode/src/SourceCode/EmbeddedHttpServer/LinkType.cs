using System.ComponentModel;
using System.Linq;

namespace EmbeddedHttpServer
{
	/// <summary>
	/// Defines the usage of this link (local access or remote)
	/// </summary>
	public enum LinkType
	{
		/// <summary>
		/// Requests sent to the local machine
		/// </summary>
		[Description("Boucle locale")]
		Local,

		/// <summary>
		/// Requests sent to the host machine
		/// </summary>
		[Description("Machine")]
		Host,

		/// <summary>
		/// Requests coming from a private network
		/// </summary>
		[Description("Lien local")]
		LAN,

		/// <summary>
		/// Requests coming from the Internet
		/// </summary>
		[Description("Lien distant")]
		WAN
	}
}
