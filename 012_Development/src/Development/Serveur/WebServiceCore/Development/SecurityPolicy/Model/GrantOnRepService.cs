/*
 * A security clause whose documentation states that the caller must be connected to the server in
 * replication mode.
 */
using EmbeddedHttpServer.Core;

namespace WebServiceCore.SecurityPolicy.Model
{
    public class GrantOnRepService : PolicySecurity
    {
        public GrantOnRepService()
        {
        }

        public override bool Check(PHCAPISecurityEnvironment envSec)
        {
            return false;
        }

        public override void BuildDocumentation(HttpResponse response)
        {
            response.Write("être connecté au serveur en mode réplication");
        }
    }
}
