/*
 * Settings lists for the online site, each member labelled in French through a Description
 * attribute. One sets where published stock is taken from, and the other names the event a site
 * e-mail belongs to. All values are explicit and run consecutively from zero.
 */
using System.ComponentModel;

namespace sydaZo.Parametrage
{
    public enum StockMethod
    {
        [Description("Tout le stock disponible")]
        All=0,
        [Description("Celui des magasins publiés")]
        OnlyPublished=1,
        [Description("Celui du magasin Internet seulement")]
        OnlyInternetMag=2,
        [Description("Celui des magasins non publiés")]
        OnlyNotPublished=3,
        /// <summary>
        /// DoNotHandle (4) is not a stock source; its label says stock is not managed online at
        /// all.
        /// </summary>
        [Description("Ne pas gérer le stock sur Internet")]
        DoNotHandle=4
    }

    public enum TypeMailSiteInternet
    {
        [Description("Confirmation de commande")]
        ConfirmationCde=0,
        [Description("Annulation de la commande")]
        AnnulationCde=1,
        /// <summary>
        /// Despite its name, ConfirmationPaiement is labelled as a partial payment awaiting the
        /// balance; a full payment is EnPreparation (3).
        /// </summary>
        [Description("Paiement partiel (attente du solde)")]
        ConfirmationPaiement=2,
        [Description("Paiement complet (préparation)")]
        EnPreparation=3,
        [Description("Avertissement d'expédition")]
        Expedition=4,
        [Description("Avertissement d'expédition partielle")]
        ExpeditionPartielle=5,
        [Description("Modification de commande")]
        ModificationCde=6,
        [Description("Confirmation de réservation")]
        ConfirmationResa = 7,
        [Description("Annulation de réservation")]
        AnnulationResa = 8,
        [Description("Annulation partielle de réservation")]
        AnnulationResaPartielle = 9,
        [Description("Validation de réservation")]
        ValidationResa = 10,
    }
}
