using System.Collections.Generic;
using System.Xml.Serialization;
using LoadResources;
using ManagedReports.Constantes;
using ManagedReports.Params;
using TemplateObjet;
using TemplateObjet.Interfaces;

namespace ManagedReports
{
    /// <summary>
    /// Une édition (une « analyse ») : la brique qui donne son résultat, ses paramètres, son titre et son chemin dans l'arbre des
    /// éditions, le sélecteur (le genre de fiche d'où elle se lance). Elle est gardée en XML dans la table definitions.
    /// </summary>
    public class EMEdition : SerializableXml<EMEdition>, IRemoteFileDesc
    {
        [XmlAttribute]
        public string EditionUID = "";
        public LocalizableString Title = new LocalizableString();
        public LocalizableString Path = new LocalizableString();
        [XmlAttribute]
        public string Selector = "";
        [XmlAttribute]
        public EMEditionOptions EMOptions;
        /// <summary>L'UID de la brique (EMSQLElement ou EMOperationElement) dont la table est le résultat de l'édition.</summary>
        [XmlAttribute]
        public string Element = "";
        public List<EMParam> Params = new List<EMParam>();

        /// <summary>Le numéro de la définition d'où l'édition a été chargée (definitions.no_definitions).</summary>
        [XmlIgnore]
        public string No_Interne;
    }
}
