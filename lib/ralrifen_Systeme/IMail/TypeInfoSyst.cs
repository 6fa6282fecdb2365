using System.ComponentModel;

namespace ralrifen_Systeme.IMail
{
    /// <summary>
    /// Les types d'information que le système envoie (MetierMsg.SystemSend) : chaque profil s'abonne aux types qu'il veut recevoir
    /// (table abonnement_infosyst, colonne typeinfosyst = la valeur du type).
    /// </summary>
    public enum TypeInfoSyst
    {
        /// <summary>Nouvelles alertes de stock déclenchées (ScanStockIdealAlerts).</summary>
        [Description("Alertes de stock")]
        AlerteStock = 1,
        /// <summary>Commandes internet à préparer (réglées ou affectées à un préparateur).</summary>
        [Description("Commandes internet")]
        IPSCde = 2,
        /// <summary>Réservations internet à traiter en magasin.</summary>
        [Description("Réservations internet")]
        IPSResa = 3,
    }
}
