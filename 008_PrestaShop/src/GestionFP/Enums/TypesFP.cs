/*
 * Bases a threshold can be measured on, each labelled for display: quantity, value or bulk.
 */
using System.ComponentModel;

namespace sydaZo.GestionFP
{
    public enum TypePalier
    {
        [Description("Quantité commandée")]
        Qte = 0,
        [Description("Valeur des marchandises")]
        Valeur = 1,
        [Description("Encombrement des produits")]
        Encombrement = 2
    }
}
