/*
 * Provider choices for the CMCIC and SIPS payment setups, each member carrying a display label
 * through a Description attribute, with explicit values counting from zero.
 */
using System.ComponentModel;

namespace sydaZo.Parametrage.PaymentsConfig
{
    public enum CMCICSuppliers
    {
        [Description("Crédit Mutuel")]
        CM = 0,
        [Description("CIC")]
        CIC = 1,
        [Description("OBC")]
        OBC = 2,
    }

    public enum SIPSSuppliers
    {
        [Description("Mercanet")]
        MercaNET = 0,
        [Description("Sherlocks")]
        Sherlocks = 1,
        [Description("Cyberplus")]
        CyberPlus = 2,
        [Description("SogenActif")]
        Sogen = 3
    }
}
