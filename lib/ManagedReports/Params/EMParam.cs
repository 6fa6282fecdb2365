using System.Xml.Serialization;
using LoadResources;

namespace ManagedReports.Params
{
    /// <summary>
    /// Un paramètre d'une édition : la valeur que ses briques SQL lisent sous {Nom}, donnée au chargement (ManagedReport.LoadReport),
    /// sinon sa valeur par défaut.
    /// </summary>
    public class EMParam
    {
        [XmlAttribute]
        public string Nom = "";
        public LocalizableString Libelle = new LocalizableString();
        /// <summary>La valeur quand le chargement n'en donne pas ; null : la valeur doit être donnée.</summary>
        [XmlAttribute]
        public string Defaut;
    }
}
