/*
 * Lists the kinds of carrier stored as integers in si_transporteur.typetransporteur, each with a
 * display label. Connect, 0, is also the value InfosTransporteur keeps when no carrier row is
 * read.
 */
using System.ComponentModel;

namespace sydaZo.Parametrage
{
    /// <summary>Le genre d'un transporteur d'un site (si_transporteur.typetransporteur) ; Connect : retrait au magasin.</summary>
    public enum TypeTransporteur
    {
        [Description("Retrait en magasin")]
        Connect = 0,
        [Description("Colissimo")]
        Colissimo = 1,
        [Description("Chronopost")]
        ChronoPost = 2,
        [Description("Transporteur")]
        Transporteur = 3,
        [Description("Transporteur express")]
        ag2r = 4,
        [Description("La Poste - Colissimo")]
        LaPosteColissimo = 5,
    }
}
