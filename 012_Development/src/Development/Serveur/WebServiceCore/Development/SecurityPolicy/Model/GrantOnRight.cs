/*
 * Grants access when the user's rights contain the right given at construction, and documents that
 * right by its lower-cased enum description inside a security-elt span.
 */
using EmbeddedHttpServer.Core;
using IOLicence;
using System;
using TemplateObjet;

namespace WebServiceCore.SecurityPolicy.Model
{
    public class GrantOnRight : PolicySecurity
    {
        private CSTRights _RightNeed;

        public GrantOnRight(CSTRights rightNeed)
        {
            _RightNeed = rightNeed;
        }

        public override bool Check(PHCAPISecurityEnvironment envSec)
        {
            return envSec.UserRights.ContainsAll(_RightNeed);
        }

        public override void BuildDocumentation(HttpResponse response)
        {
            // CSTRights.CNX is documented as "être identifié" (being identified) instead of by its
            // description, which is the wording GrantOnInterfaceDialogue shows.
            if(_RightNeed == CSTRights.CNX)
            {
                response.Write("être identifié");
                return;
            }

            response.Write("Posséder le droit «<span class='security-elt'>");
            response.Write(EnumDescription.ReturnDescription(_RightNeed).ToLower());
            response.Write("</span>»");
        }
    }
}
