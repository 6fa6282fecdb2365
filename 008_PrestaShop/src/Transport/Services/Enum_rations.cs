/*
 * Transport integration choices: none at 0, or the Colissimo web service at 1.
 */
using System.ComponentModel;

namespace sydaZo.TransportIntegration
{
    public enum TransportServiceType
    {
        [Description("Aucune intégration")]
        Aucun=0,
        [Description("Webservice Colissimo")]
        WebserviceColissimo
    }
}
