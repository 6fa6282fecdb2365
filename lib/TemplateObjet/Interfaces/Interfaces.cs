namespace TemplateObjet.Interfaces
{
    /// <summary>Un attribut posé sur les valeurs d'une énumération, qui porte une donnée (lue par AttributeEnum&lt;T&gt;.Return).</summary>
    public interface IAttributeEnum
    {
        object Tag { get; }
    }

    /// <summary>
    /// La description d'un fichier de définition (analyse, graphique, rapport, brique, séquence de navigation) échangée
    /// avec le serveur et gardée dans la table definitions.
    /// </summary>
    public interface IRemoteFileDesc
    {
    }
}
