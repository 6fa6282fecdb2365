/*
 * XML-serializable transport settings holding a service type and a block of Colissimo parameters;
 * reading and writing XML comes from the SerializableXml base.
 */
using System;
using TemplateObjet;
using sydaZo.TransportIntegration.WebserviceColissimo;

namespace sydaZo.TransportIntegration
{
    public class TransportIntegrationParams : SerializableXml<TransportIntegrationParams>
    {
        public TransportServiceType Type;

        #region Paramètres Colissimo
        public ParametresColissimoTransporteur ParamsColissimo;

        #endregion
    }
}
