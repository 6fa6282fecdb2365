/*
 * Attributes that attach help text to API methods and to their parameters; the method form also
 * holds remarks and a return-value description, both null when left out.
 */
using System;

namespace WebServiceCore.API
{
    /// <summary>
    /// Describe the API Method
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class PHCAPIMethodDocAttribute : Attribute
    {
        public string HelpTxt;
        public string Remarks;
        public string ReturnValue;

        public PHCAPIMethodDocAttribute(string help, string remarks = null,string returnValue = null)
        {
            HelpTxt = help;
            Remarks = remarks;
            this.ReturnValue = returnValue;
        }
    }

    /// <summary>
    /// Allowed only on parameters and holds just one help text.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Parameter)]
    public class PHCAPIParamDocAttribute : Attribute
    {
        public string HelpTxt;

        public PHCAPIParamDocAttribute(string help)
        {
            HelpTxt = help;
        }
    }
}
