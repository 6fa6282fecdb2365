/*
 * Contract of every security clause: Check decides access for an environment, and
 * BuildDocumentation writes HTML that describes it.
 */
using EmbeddedHttpServer.Core;
using IOLicence;

namespace WebServiceCore.SecurityPolicy.Model
{
    public abstract class PolicySecurity
    {
        public abstract bool Check(PHCAPISecurityEnvironment envSec);
        public abstract void BuildDocumentation(HttpResponse response);
    }
}
