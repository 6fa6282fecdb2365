using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using LoadResources;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.Interfaces;

namespace ManagedReports.Elements
{
    /// <summary>
    /// Une brique de calcul : la table d'un autre élément (Source), avec des colonnes calculées sur chaque ligne
    /// (expressions de System.Data.DataColumn.Expression, par exemple « qte * pvttc » ou « IIF(remise > 0, 'oui', 'non') »).
    /// </summary>
    public class EMOperationElement : EMElement, IRemoteFileDesc
    {
        /// <summary>Une colonne calculée.</summary>
        public class Colonne
        {
            [XmlAttribute]
            public string Nom = "";
            [XmlAttribute]
            public string Expression = "";
            /// <summary>Le type du résultat : Nombre (décimal), Entier, Texte, Date ou Booleen.</summary>
            [XmlAttribute]
            public string Type = "Nombre";

            internal Type TypeDonnee()
            {
                switch ((Type ?? "").ToLowerInvariant())
                {
                    case "entier": return typeof(long);
                    case "texte": return typeof(string);
                    case "date": return typeof(DateTime);
                    case "booleen": return typeof(bool);
                    default: return typeof(decimal);
                }
            }
        }

        /// <summary>L'UID de l'élément dont la table est calculée.</summary>
        [XmlAttribute]
        public string Source = "";
        public List<Colonne> Colonnes = new List<Colonne>();

        public static EMOperationElement FromXml(string Xml)
        {
            return Lire<EMOperationElement>(Xml);
        }

        internal override DataTable Executer(ProgressTraitment Traitment, ISqlConnectionsPool Pool, EMElementLibrary Library, IDictionary<string, string> Valeurs)
        {
            DataTable Table = Library.Executer(Traitment, Pool, Source, Valeurs).Copy();
            Table.TableName = UID;
            foreach (Colonne c in Colonnes)
            {
                try
                {
                    Table.Columns.Add(c.Nom, c.TypeDonnee(), c.Expression);
                }
                catch (Exception ex) when (ex is EvaluateException || ex is SyntaxErrorException || ex is DuplicateNameException)
                {
                    throw new InvalidOperationException(LoadPack.StringFormat("La colonne {0} de la brique {1} ne se calcule pas : {2}", c.Nom, this, ex.Message), ex);
                }
            }
            return Table;
        }
    }
}
