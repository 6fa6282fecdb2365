using System.Xml;
using System.Xml.Serialization;
using LoadResources;
using TemplateObjet;
using TemplateObjet.Interfaces;

namespace CustomReports.Charts
{
    /// <summary>
    /// La description d'un graphique, gardée en XML dans la table definitions : son identifiant, son titre, son chemin dans l'arbre des
    /// éditions ; le reste de sa définition (séries, axes…) est gardé tel quel d'une lecture à l'écriture suivante.
    /// </summary>
    public class CustomChartDesc : SerializableXml<CustomChartDesc>, IRemoteFileDesc
    {
        [XmlAttribute]
        public string Id = "";
        public LocalizableString Title = new LocalizableString();
        public LocalizableString Path = new LocalizableString();
        [XmlAnyAttribute]
        public XmlAttribute[] AutresAttributs;
        [XmlAnyElement]
        public XmlElement[] AutresElements;
    }
}
