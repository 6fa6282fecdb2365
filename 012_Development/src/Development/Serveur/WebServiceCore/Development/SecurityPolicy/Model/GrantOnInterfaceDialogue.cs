/*
 * Requires only that the user holds CSTRights.CNX: both Check and BuildDocumentation are delegated
 * to a PolicyOR, built once in the constructor, that wraps a single GrantOnRight.
 */
namespace WebServiceCore.SecurityPolicy.Model
{
    public class GrantOnInterfaceDialogue : PolicySecurity
    {
        private PolicySecurity _InternalSecurity;

        public GrantOnInterfaceDialogue()
        {
            _InternalSecurity = new PolicyOR(new GrantOnRight(IOLicence.CSTRights.CNX));
        }

        public override bool Check(PHCAPISecurityEnvironment envSec)
        {
            return _InternalSecurity.Check(envSec);
        }

        public override void BuildDocumentation(EmbeddedHttpServer.Core.HttpResponse response)
        {
            _InternalSecurity.BuildDocumentation(response);
        }


    }    
}
