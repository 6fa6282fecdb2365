namespace IOLicence
{
    /// <summary>Options (modules) qu'une licence peut ouvrir.</summary>
    public enum IOLicenceOptions
    {
        iCatalog,
        IPSIO,
        RepInternetEcommerce,
        Export_Prestashop,
        TREFERENCIER,
        piGestion_GrilleTarifaire,
        GestionUniteFabrication,
    }
}
