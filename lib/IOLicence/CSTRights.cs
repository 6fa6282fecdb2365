namespace IOLicence
{
    /// <summary>Droits des utilisateurs.</summary>
    public enum CSTRights
    {
        None = 0,
    }
}
