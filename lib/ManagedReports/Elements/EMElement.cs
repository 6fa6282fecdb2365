using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using LoadResources;
using RepGestionSQL;
using TemplateObjet;

namespace ManagedReports.Elements
{
    /// <summary>
    /// Un élément (une « brique ») d'une bibliothèque d'éditions : il donne une table de données, à partir de la base
    /// (EMSQLElement) ou d'un autre élément (EMOperationElement). Il est gardé en XML dans la table definitions.
    /// </summary>
    public abstract class EMElement
    {
        /// <summary>L'identifiant de l'élément (son uid dans definitions).</summary>
        [XmlAttribute]
        public string UID = "";
        public LocalizableString Title = new LocalizableString();
        /// <summary>Vrai pour un élément livré avec le programme (sa définition est protégée).</summary>
        [XmlAttribute]
        public bool Original;

        /// <summary>Le XML de l'élément, tel qu'il est gardé dans definitions.def.</summary>
        public string ExportToXml()
        {
            using (StringWriter sw = new StringWriter())
            {
                new XmlSerializer(GetType()).Serialize(sw, this);
                return sw.ToString();
            }
        }

        /// <summary>Relit un élément du type T de son XML ; lève l'erreur de lecture.</summary>
        protected static T Lire<T>(string Xml) where T : EMElement
        {
            if (string.IsNullOrWhiteSpace(Xml))
                throw new InvalidOperationException(LoadPack.StringFormat("Le XML de {0} est vide", typeof(T).Name));
            try
            {
                using (StringReader sr = new StringReader(Xml))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
            }
            catch (InvalidOperationException ex)
            {
                throw new InvalidOperationException(LoadPack.StringFormat("Le XML de {0} est illisible : {1}", typeof(T).Name, ex.InnerException != null ? ex.InnerException.Message : ex.Message), ex);
            }
        }

        /// <summary>La table de données de l'élément pour ces valeurs (les noms sont sans casse).</summary>
        internal abstract DataTable Executer(ProgressTraitment Traitment, ISqlConnectionsPool Pool, EMElementLibrary Library, IDictionary<string, string> Valeurs);

        public override string ToString()
        {
            return (Title == null ? "" : Title.Translate()) + " (" + UID + ")";
        }
    }
}
