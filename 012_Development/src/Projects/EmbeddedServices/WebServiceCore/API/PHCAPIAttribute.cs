using System;
using WebServiceCore.SecurityPolicy.Model;
using WebServiceCore.SecurityPolicy.Parser;
using EmbeddedHttpServer.Core;

namespace WebServiceCore.API
{
    /// <summary>
    /// Carries the parsed security policy and the buffering flag for one API method.
    /// </summary>
    public class PHCAPIAttribute : Attribute
    {
        internal PolicySecurity _SecurityPolicy;
        internal bool _Buffered;

        /// <summary>
        /// Définit les paramètres d'interface pour la description d'une API
        /// </summary>
        /// <param name="securityPolicy">politique de sécurité assigné à cette API</param>
        /// <param name="buffered">v. de verité pour indiquer que la réponse de l'api doit être mise en cache</param>
        public PHCAPIAttribute(string securityPolicy = null, bool buffered = false)
        {

            try
            {
                // Attribute constructors run when reflection reads the attribute, so a policy
                // string that fails to parse surfaces then, wrapped with the parser's exception as
                // the inner exception.
                _SecurityPolicy = (new Parser()).Parse(securityPolicy);
                _Buffered = buffered;
            }
            catch (Exception e)
            {

                throw new System.Exception("Erreur à la lecture la politique de sécurité pour l'API décrite", e);
            }
        }

        public PolicySecurity ParseSecurityPolicy(string policy)
        {
            if (policy == null || policy.Equals(""))
            {
                return null;
            }

            return null;
        }


        /// <summary>
        /// Construit la documentation pour la méthode API
        /// </summary>
        public void BuildDocumentation(HttpResponse response)
        {
            // A null policy means the API is open to everyone, and the page says so.
            if (_SecurityPolicy == null)
            {
                response.Write("<p style='padding-left:1em;'>aucune, cette API est disponible pour tous</p>");
            }
            else
            {
                // The policy writes its own description, so it must sit between these two writes
                // to stay inside the indented paragraph.
                response.Write("<p style='padding-left:1em;'>");
                _SecurityPolicy.BuildDocumentation(response);
                response.Write("</p>");
            }
        }

    }

    /// <summary>
    /// Class describing the documentation for an API Class
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class PHCAPIDocAttribute : Attribute
    {
        public string HelpTxt;
        public string Remarks;

        public PHCAPIDocAttribute(string help, string remarks = null)
        {
            HelpTxt = help;
            Remarks = remarks;
        }
    }
}
