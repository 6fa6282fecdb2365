using System.ComponentModel;

namespace TemplateObjet
{
    /// <summary>
    /// Genre d'un bon (bon.type_bon, INTEGER) : 0 avoir, 1 bon d'achat, 2 bon cadeau ou de remise (montant, ou pourcentage dans
    /// bon.p100), 3 bon d'acompte, 4 bon d'arrhes.
    /// </summary>
    public enum TType_Bon
    {
        [Description("Avoir")]
        Avoir = 0,
        [Description("Bon d'achat")]
        BonAchat = 1,
        [Description("Bon cadeau")]
        Cadeau = 2,
        /// <summary>Bon de remise : un bon cadeau (même valeur).</summary>
        Remise = Cadeau,
        [Description("Bon d'acompte")]
        Acompte = 3,
        [Description("Bon d'arrhes")]
        Arrhes = 4,
    }
}
