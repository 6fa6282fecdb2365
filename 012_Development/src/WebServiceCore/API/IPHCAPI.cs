namespace WebServiceCore.API
{
    /// <summary>
    /// Marque une classe dont les méthodes publiques [PHCAPI] sont publiées par HttpComponentAPIManager
    /// à l'adresse /core/api/{Classe}.{Méthode}.
    /// </summary>
    public interface IPHCAPI
    {
    }
}
