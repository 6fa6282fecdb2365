using System.Collections.Generic;
using System.Xml.Serialization;
using LoadResources;
using TemplateObjet;
using TemplateObjet.Interfaces;

namespace CustomReports.Description
{
    /// <summary>
    /// La description d'un rapport imprimable, gardée en XML dans la table definitions : ses sources de données (des briques de la
    /// bibliothèque des éditions, chacune sous un nom) et ses blocs, mis en page de haut en bas sur des pages A4, un document par
    /// numéro imprimé. SelectorName est le genre de fiche qu'il imprime : le numéro de chaque document est donné aux briques sous
    /// ce nom ({facture} dans leur requête pour SelectorName="facture").
    /// </summary>
    public class CustomReportDesc : SerializableXml<CustomReportDesc>, IRemoteFileDesc
    {
        [XmlAttribute]
        public string Id = "";
        public LocalizableString Title = new LocalizableString();
        public LocalizableString Path = new LocalizableString();
        [XmlAttribute]
        public string SelectorName = "";
        /// <summary>Page A4 en largeur (sinon en hauteur).</summary>
        [XmlAttribute]
        public bool Paysage;
        [XmlArrayItem("Source")]
        public List<CustomReportSource> Sources = new List<CustomReportSource>();
        [XmlArrayItem("Texte", typeof(BlocTexte))]
        [XmlArrayItem("Tableau", typeof(BlocTableau))]
        [XmlArrayItem("Espace", typeof(BlocEspace))]
        public List<Bloc> Blocs = new List<Bloc>();
    }

    /// <summary>Une source de données du rapport : la table d'une brique (Element = son UID), lue sous le nom Nom.</summary>
    public class CustomReportSource
    {
        [XmlAttribute]
        public string Nom = "";
        [XmlAttribute]
        public string Element = "";
    }

    public enum Alignement
    {
        Gauche,
        Centre,
        Droite,
    }

    /// <summary>Un bloc de la mise en page.</summary>
    public abstract class Bloc
    {
    }

    /// <summary>
    /// Un texte (traduit), sur une ou plusieurs lignes, coupé à la largeur de la page. {source.colonne} y est remplacé par la valeur
    /// de la colonne dans la première ligne de la source ({source.colonne:N2} avec un format .NET), {nom} par la valeur de ce nom.
    /// </summary>
    public class BlocTexte : Bloc
    {
        [XmlAttribute]
        public float Taille = 10;
        [XmlAttribute]
        public bool Gras;
        [XmlAttribute]
        public Alignement Alignement;
        [XmlText]
        public string Texte = "";
    }

    /// <summary>Un espace vertical, en millimètres.</summary>
    public class BlocEspace : Bloc
    {
        [XmlAttribute]
        public float Hauteur = 5;
    }

    /// <summary>Un tableau : une ligne par ligne de la source, l'en-tête répété en haut de chaque page.</summary>
    public class BlocTableau : Bloc
    {
        [XmlAttribute]
        public string Source = "";
        [XmlAttribute]
        public float Taille = 9;
        [XmlElement("Colonne")]
        public List<ColonneTableau> Colonnes = new List<ColonneTableau>();
    }

    /// <summary>Une colonne d'un tableau : son titre (traduit), la colonne de la source, sa largeur en millimètres (0 : une part du reste).</summary>
    public class ColonneTableau
    {
        [XmlAttribute]
        public string Titre = "";
        [XmlAttribute]
        public string Champ = "";
        [XmlAttribute]
        public float Largeur;
        /// <summary>Le format .NET de la valeur (N2, d…), vide : son format ordinaire.</summary>
        [XmlAttribute]
        public string Format = "";
        [XmlAttribute]
        public Alignement Alignement;
    }
}
