using System.Xml.Serialization;
using TemplateObjet;
using TemplateObjet.Interfaces;

namespace RepCommon
{
    /// <summary>Les réglages d'une séquence de navigation (une liste et ses colonnes), gardés dans la table definitions.</summary>
    public class ParameBrowseSequence
    {
        /// <summary>L'identifiant de la définition.</summary>
        public string UID = "";
        /// <summary>L'identifiant de la liste que la séquence règle.</summary>
        public string GuidBrowse = "";
        /// <summary>Ancienne orthographe de GuidBrowse (définitions anciennes) : reprise quand GuidBrowse est vide.</summary>
        public string GuildBrowse = "";
        /// <summary>La révision de la définition (colonne definitions.revision).</summary>
        [XmlIgnore]
        public int Revision { get; set; }
    }

    /// <summary>Le fichier XML d'une séquence de navigation.</summary>
    public class ParameBrowseSequenceXml : SerializableXml<ParameBrowseSequenceXml>, IRemoteFileDesc
    {
        public ParameBrowseSequence ParameBrowseSequence = new ParameBrowseSequence();
    }
}
