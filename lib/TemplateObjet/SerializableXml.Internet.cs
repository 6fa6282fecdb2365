using System;
using System.IO;

namespace TemplateObjet
{
    public partial class SerializableXml<T>
    {
        /// <summary>L'objet relu du XML que donne le lecteur (jusqu'à sa fin) ; null si le XML est vide ou illisible.</summary>
        public static T LoadFromXML(TextReader Reader)
        {
            return Reader == null ? null : LoadFromXML(Reader.ReadToEnd());
        }
    }
}
