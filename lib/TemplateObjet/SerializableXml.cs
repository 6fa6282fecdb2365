/*
 * Converts objects to and from XML text with one XmlSerializer for each T, created on first use.
 * ToXml writes through it. LoadFromXML and the one-argument LoadFromXMLWithError both go through
 * the private overload, which turns blank text or a failed read into an InvalidOperationException.
 * LoadFromXML drops that error and returns null; LoadFromXMLWithError throws it.
 */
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
            // Static fields of a generic class are separate for each T, so each closed type keeps
            // its own serializer.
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

        /// <summary>L'objet relu du XML ; null si le XML est vide ou illisible.</summary>
        public static T LoadFromXML(string Xml)
        {
            Exception Erreur;
            return LoadFromXMLWithError(Xml, out Erreur);
        }

        /// <summary>L'objet relu du XML ; lève l'erreur de lecture (XML vide ou illisible).</summary>
        public static T LoadFromXMLWithError(string Xml)
        {
            Exception Erreur;
            T Resultat = LoadFromXMLWithError(Xml, out Erreur);
            if (Erreur != null) throw Erreur;
            return Resultat;
        }

        static T LoadFromXMLWithError(string Xml, out Exception Erreur)
        {
            Erreur = null;
            // Blank or whitespace-only text is refused before the serializer is called.
            if (string.IsNullOrWhiteSpace(Xml))
            {
                Erreur = new InvalidOperationException(LoadResources.LoadPack.StringFormat("Le XML de {0} est vide", typeof(T).Name));
                return null;
            }
            try
            {
                using (StringReader sr = new StringReader(Xml))
                    return (T)Serializer.Deserialize(sr);
            }
            catch (Exception ex)
            {
                // When the serializer wraps the parse error, the inner exception's message is
                // shown; the caught exception is kept as the inner exception.
                Erreur = new InvalidOperationException(LoadResources.LoadPack.StringFormat("Le XML de {0} est illisible : {1}", typeof(T).Name, ex.InnerException != null ? ex.InnerException.Message : ex.Message), ex);
                return null;
            }
        }
    }
}
