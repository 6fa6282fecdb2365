namespace IOLicence
{
    /// <summary>Façon dont l'utilisateur d'un poste s'est identifié.</summary>
    public enum TokenKind
    {
        /// <summary>Par son profil (son identifiant, ou le profil donné à « ralrifen open »).</summary>
        Login = 0,
        /// <summary>Par le code de clé d'une caisse : le poste est cette caisse de ce magasin.</summary>
        Keycode = 1,
    }
}
