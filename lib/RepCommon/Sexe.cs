namespace RepCommon
{
    /// <summary>Sexe d'un membre (membre.sexe) : 0 non précisé, 1 homme, 2 femme (les valeurs de torbeZo.MetierCarteClient.SexeMembre).</summary>
    public enum Sexe
    {
        nc = 0, Inconnu = nc,
        M = 1, Homme = M,
        F = 2, Femme = F,
    }
}
