/*
 * Grants access when the current user's rights, read through envSec.UserRights, contain
 * CSTRights.XWEBADMIN, and documents this as being a system administrator.
 */
using EmbeddedHttpServer.Core;
using IOLicence;

namespace WebServiceCore.SecurityPolicy.Model
{
    public class GrantOnAdmin : PolicySecurity
    {
        public GrantOnAdmin()
        {
        }

        public override bool Check(PHCAPISecurityEnvironment envSec)
        {
            return envSec.UserRights.ContainsAll(CSTRights.XWEBADMIN);
        }

        public override void BuildDocumentation(HttpResponse response)
        {
            response.Write("être un administrateur du système");
        }
    }
}
