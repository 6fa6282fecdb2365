namespace sydaZo.GARLEVEX
{
    /// <summary>
    /// Le protocole de synchronisation GARLEVEX (version 2) entre le serveur et les sites iCatalog : les options d'un message
    /// poussé (champ « opt » de l'action push, un masque de bits). Le texte XML du message est compressé (GZip) si msg_Compress,
    /// puis chiffré (AES-128-CBC, clé : les 16 premiers octets de l'AuthID du site, IV : ceux de la clé d'export publiée par le
    /// site) si msg_Crypte — sur http:// seulement —, puis écrit en Base64.
    /// </summary>
    public static class ipsProtocoleSynchroGarlevex
    {
        public const int msg_Compress = 1;
        public const int msg_Crypte = 2;
    }
}
