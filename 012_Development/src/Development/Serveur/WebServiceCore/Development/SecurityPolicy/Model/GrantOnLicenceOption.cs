/*
 * Grants access when the server licence, reached through envSec.Manager.Service.Licence, has the
 * option given at construction, and writes that option's description into the documentation.
 */
using TemplateObjet;
using IOLicence;
using System;

namespace WebServiceCore.SecurityPolicy.Model
{
    public class GrantOnLicenceOption : PolicySecurity
    {
        private IOLicenceOptions _OptionNeeded;

        public GrantOnLicenceOption(IOLicenceOptions option)
        {
            this._OptionNeeded = option;
        }

        public override bool Check(PHCAPISecurityEnvironment envSec)
        {    
            IOLicence.IOLicence licence = envSec.Manager.Service.Licence;
            // With no licence loaded, every option counts as missing and the clause denies access.
            if (licence == null) return false;
            return licence.HaveOption(_OptionNeeded);
        }

        public override void BuildDocumentation(EmbeddedHttpServer.Core.HttpResponse response)
        {
            response.Write("posséder l'option de licence ");
            response.Write("<span class='security-elt'>");
            response.Write(EnumDescription.ReturnDescription(this._OptionNeeded).ToLower());
            response.Write("</span>");
        }
    }
}
