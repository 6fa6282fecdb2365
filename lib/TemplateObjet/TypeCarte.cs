using System.ComponentModel;

namespace TemplateObjet
{
    /// <summary>Action d'un type de carte client (typecarte.actioncarte, INTEGER) ; dans TemplateObjet, où 011 (HTMLAlerte, HTMLCarte) la voit.</summary>
    public enum TypeCarte
    {
        [Description("Fidélité à points")]
        Fidelite = 0,
        [Description("Affiliée")]
        Affiliee = 1,
        [Description("Remise")]
        Remise = 2,
        [Description("Porteuse")]
        Porteuse = 3,
    }
}
