using System.IO;
using System.Xml.Serialization;

namespace TemplateObjet
{
    /// <summary>Objet qui s'enregistre et se relit en XML (XmlSerializer).</summary>
    public partial class SerializableXml<T> where T : class
    {
        static XmlSerializer _Serializer;
        static XmlSerializer Serializer
        {
            get { return _Serializer ?? (_Serializer = new XmlSerializer(typeof(T))); }
        }

        /// <summary>Le XML de l'objet.</summary>
        public string ToXml()
        {
            using (StringWriter sw = new StringWriter())
            {
                Serializer.Serialize(sw, this);
                return sw.ToString();
            }
        }
    }
}
