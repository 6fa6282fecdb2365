using System;
using System.Data;
using IOLicence;
using TemplateObjet;

namespace PlugIns
{
    /// <summary>Un récepteur de messages SOAP : sa classe est un IPluggable qui reçoit un PluginSOAPEnvironment.</summary>
    public class PluginSOAP : PluginEntry
    {
        public PluginSOAP(string entryName, Type type) : base(entryName, type, null) { }

        /// <summary>Ce que reçoit le récepteur : le message, la connexion, les droits et la licence de l'appelant, et ce qu'il rend.</summary>
        public class PluginSOAPEnvironment
        {
            public readonly ProgressTraitment Traitment;
            public readonly IDbConnection SqlConnection;
            public readonly string SOAPMessage;
            public readonly Rights Rights;
            public readonly IOLicence.IOLicence Licence;
            /// <summary>L'environnement du serveur (RepGestionBase.RepEnvironment).</summary>
            public readonly object Context;
            /// <summary>Le message de retour, rempli par le récepteur.</summary>
            public string NoReturns = "";

            public PluginSOAPEnvironment(ProgressTraitment traitment, IDbConnection sqlConnection, string soapMessage, Rights rights, IOLicence.IOLicence licence, object context)
            {
                Traitment = traitment;
                SqlConnection = sqlConnection;
                SOAPMessage = soapMessage;
                Rights = rights;
                Licence = licence;
                Context = context;
            }
        }

        /// <summary>Passe le message au récepteur, après avoir vérifié les droits et la licence de l'environnement.</summary>
        public void Launch(PluginSOAPEnvironment env)
        {
            Verifier(env.Rights, env.Licence);
            RunPlug(env);
        }
    }
}
