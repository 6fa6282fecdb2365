using System;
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

        /// <summary>Relit un objet ; lève une exception si le XML est vide ou invalide.</summary>
        public static T LoadFromXMLWithError(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                throw new ArgumentException(LoadResources.LoadPack.StringFormat("Aucun XML à lire pour {0}", typeof(T).Name));
            using (StringReader sr = new StringReader(xml))
                return (T)Serializer.Deserialize(sr);
        }

        /// <summary>Relit un objet ; null si le XML est vide ou invalide.</summary>
        public static T LoadFromXML(string xml)
        {
            try { return LoadFromXMLWithError(xml); }
            catch (Exception) { return null; }
        }
    }
}
