namespace RepMetier
{
    /// <summary>Marque les données d'un objet métier qu'on expose à l'affichage (MetierData et les classes de données des métiers).</summary>
    public interface IMetierData
    {
    }
}
