namespace RepCommon.Utilitaires
{
    /// <summary>Les sessions connectées au serveur auxquelles une notification (ReplicationDaemon.OptionalBroadCast) s'adresse.</summary>
    public enum SessionType
    {
        /// <summary>Les postes connectés au serveur (écrans).</summary>
        TCPDaemon = 0,
        /// <summary>Les serveurs de réplication reliés à celui-ci.</summary>
        ReplicateurServeur = 1,
    }
}

namespace RepCommon.Tools
{
    /// <summary>
    /// Les options d'un type de carte client enregistrées en XML (typecarte.paramobject) : l'option de la carte (OptionCarte),
    /// dont le type dit l'action (TRemise : carte de remise).
    /// </summary>
    [System.Xml.Serialization.XmlInclude(typeof(TRemise))]
    public class SerialiseurOption : TemplateObjet.SerializableXml<SerialiseurOption>
    {
        public object OptionCarte;
    }

    /// <summary>Option d'une carte de remise : le pourcentage de remise par défaut, et s'il est imposé (non modifiable en caisse).</summary>
    public class TRemise
    {
        public decimal PourcentageDefaut;
        public bool ForcerPourcentageDefaut;
    }
}
