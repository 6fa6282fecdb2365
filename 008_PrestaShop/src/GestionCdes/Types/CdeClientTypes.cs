using System.ComponentModel;

namespace sydaZo.GestionCdes
{
    /// <summary>
    /// État d'une commande client (si_entcdecli.etat). Les états ne font qu'avancer (CommandeClient.ChangeEtatCde), sauf le retour
    /// en livraison partielle et la validation d'une commande en préparation ou en cours de saisie en magasin : saisie (0, l'état
    /// d'une commande neuve), confirmation, validation, paiement, préparation, livraison. 40 est l'annulation : les commandes
    /// annulées ne réservent plus de stock (etat &lt;&gt; 40) et les réservations encore ouvertes ont un état &lt; 40.
    /// </summary>
    public enum CdeClientState
    {
        [Description("Saisie")]
        SAISIE = 0,
        [Description("Confirmée")]
        CONFIRMEE = 5,
        [Description("Validée")]
        VALIDEE = 10,
        [Description("Partiellement payée")]
        PARTIELLEPAYEE = 15,
        [Description("Payée")]
        PAYEE = 20,
        [Description("En préparation")]
        ENPREPARATION = 25,
        [Description("En cours de saisie en magasin")]
        ENSAISIE = 27,
        [Description("Partiellement livrée")]
        PARTIELLELIVREE = 30,
        [Description("Annulée")]
        ANNULEE = 40,
        [Description("Livrée")]
        LIVREE = 50,
        [Description("Perdue")]
        PERDUE = 60,
    }

    /// <summary>
    /// Type d'une commande client (si_entcdecli.typecommande) : le premier chiffre de son code imprimable.
    /// Standard : commande internet ; Etabli : réservation en magasin ; Commande / GroupeDeCommande : commandes prises en caisse.
    /// </summary>
    public enum TypeCdeClient
    {
        [Description("Commande internet")]
        Standard = 0,
        [Description("Réservation en magasin")]
        Etabli = 1,
        [Description("Commande client")]
        Commande = 2,
        [Description("Rétrocession")]
        Retrocession = 3,
        [Description("Groupe de commandes")]
        GroupeDeCommande = 4,
    }
}
