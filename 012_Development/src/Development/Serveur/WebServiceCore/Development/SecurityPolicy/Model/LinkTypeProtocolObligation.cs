/*
 * Grants access only when the incoming request used the link type given at construction, and
 * documents that link type by its lower-cased description.
 */
using System;

namespace WebServiceCore.SecurityPolicy.Model
{
    public class GrantOnLinkType : PolicySecurity
    {
        private EmbeddedHttpServer.LinkType _LinkOk;

        public GrantOnLinkType(EmbeddedHttpServer.LinkType link)
        {
            _LinkOk = link;
        }

        public override bool Check(PHCAPISecurityEnvironment envSec)
        {
            // The request is reached through the response the environment carries, because the
            // environment holds no request field of its own.
            return (envSec.Response.Request.LinkType == _LinkOk);
        }

        public override void BuildDocumentation(EmbeddedHttpServer.Core.HttpResponse response)
        {
            response.Write("passer par un lien de type ");
            response.Write("<span class='security-elt'>");
            response.Write(TemplateObjet.EnumDescription.ReturnDescription(_LinkOk).ToLower());
            response.Write("</span>");
        }
    }
}
