namespace TemplateObjet.ParamsControl
{
    /// <summary>Type d'un paramètre : dit comment l'éditer (la valeur garde le type de sa valeur par défaut).</summary>
    public enum ParamType
    {
        Boolean, BooleanType,
        String, StringType, Text, PasswordType, StringCombo,
        Integer, IntType, IntTextBox,
        Numeric, Coefficient,
        Date,
        Enum,
        Arrondi,
        WindowsPrintingCombo,
        // Choix d'une fiche de la base, par son numéro.
        Pays, Societe, Depot, Monnaie, Collection, Taxe, GrilleTaille, GT, Etiquette, ETIP, EtiquetteClient, SAISON, CarteFidelite, CarteDeFid,
    }
}
