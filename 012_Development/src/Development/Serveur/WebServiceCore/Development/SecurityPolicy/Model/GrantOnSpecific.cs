/*
 * Grants access when the licence contains every specific named by the given text, as checked by
 * ContainsAllSpecifics, and documents that text upper-cased between guillemets.
 */
using System;

namespace WebServiceCore.SecurityPolicy.Model
{
    public class GrantOnLicenceSpecific : PolicySecurity
    {
        private string _SpecificNeeded;

        public GrantOnLicenceSpecific(string specific)
        {
            this._SpecificNeeded = specific;
        }

        public override bool Check(PHCAPISecurityEnvironment envSec)
        {
            IOLicence.IOLicence licence = envSec.Manager.Service.Licence;
            if (licence == null) return false;
            return licence.ContainsAllSpecifics(_SpecificNeeded);
        }

        public override void BuildDocumentation(EmbeddedHttpServer.Core.HttpResponse response)
        {
            response.Write("posséder le spécifique «");
            response.Write("<span class='security-elt'>");
            // When Parser builds this clause, the text is whatever follows the first colon,
            // possibly empty, so ToUpper gets a non-null string.
            response.Write(this._SpecificNeeded.ToUpper());
            response.Write("</span>»");
        }
    }
}
