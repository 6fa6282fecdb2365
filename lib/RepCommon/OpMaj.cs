namespace RepCommon
{
    /// <summary>
    /// État de mise à jour d'un bon, gardé dans les colonnes maj (mvtmagasin, entmvt, entcde, enttrabar, tracode, detvte…)
    /// et comparé en SQL par sa valeur. Les parties l'écrivent sous plusieurs noms : ce sont des alias des mêmes valeurs.
    /// <list type="bullet">
    /// <item>-1 : bon en cours d'écriture, ou en erreur (écriture interrompue). Les imports et le réappro créent l'entête à -1,
    /// écrivent ses lignes, puis le passent à 2 ; un bon resté à -1 n'a pas été écrit jusqu'au bout ("en erreur").</item>
    /// <item>0 : brouillon (saisi, pas validé : ne touche pas aux stocks).</item>
    /// <item>1 : en attente de validation (réception de transfert qui attend le contrôle du magasin récepteur).</item>
    /// <item>2 : validé (mis à jour dans les stocks ; facturable). Les requêtes écrivent « maj = 2 » pour un bon validé
    /// et « maj &lt; 1 » pour un bon en brouillon ou en erreur.</item>
    /// </list>
    /// </summary>
    public enum OpMaj
    {
        /// <summary>-1 : en cours d'écriture / en erreur.</summary>
        Interne = -1, Manuel = Interne, Insert = Interne, annuler = Interne,
        /// <summary>0 : brouillon.</summary>
        OpAucune = 0, aucune = OpAucune, Aucune = OpAucune, Creat = OpAucune, Read = OpAucune,
        /// <summary>1 : en attente de validation (contrôle du récepteur).</summary>
        EnAttente = 1, SansOpSauf = EnAttente, modifier = EnAttente, Delete = EnAttente,
        /// <summary>2 : validé.</summary>
        Valide = 2, Ajou = Valide, OpModification = Valide, Create = Valide, Update = Valide, NonModifie = Valide, Export = Valide,
    }
}
