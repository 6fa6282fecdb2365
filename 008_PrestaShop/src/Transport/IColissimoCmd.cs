namespace sydaZo.TransportIntegration.WebserviceColissimo
{
    /// <summary>Une commande envoyée au service d'étiquettes Colissimo (corps JSON d'une requête).</summary>
    public interface IColissimoCmd
    {
    }
}
