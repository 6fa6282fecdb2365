/*
 * Options for the Colissimo web service integration: label print formats and the shipping products
 * offered, each with a French display label. No member sets a value, so each is numbered from zero
 * in declaration order.
 */
using System.ComponentModel;

namespace sydaZo.TransportIntegration.WebserviceColissimo
{
    public enum FormatsEtq
    {
        [Description("Impression thermique ZPL, 10x15cm, 203dpi (Zebra 203dpi)")]
        ZPL_10x15_203dpi,
        [Description("Impression thermique ZPL, 10x15cm, 300dpi (Zebra 300dpi)")]
        ZPL_10x15_300dpi,
        [Description("Impression thermique DPL, 10x15cm, 203dpi (Datamax 203dpi)")]
        DPL_10x15_203dpi,
        [Description("Impression thermique DPL, 10x15cm, 300dpi (Datamax 300dpi)")]
        DPL_10x15_300dpi,
        /// <summary>
        /// The PDF formats are 4 (10x15) and 5 (A4).
        /// </summary>
        [Description("Impression PDF 10x15cm")]
        PDF_10x15_300dpi,
        [Description("Impression PDF en A4")]
        PDF_A4_300dpi,
    }

    public enum Produits
    {
        [Description("Colissimo Domicile sans signature")]
        DOM,
        [Description("Colissimo Domicile avec signature")]
        DOS,
        [Description("Colissimo Expert International")]
        COLI
    }
}
