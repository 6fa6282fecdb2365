/*
 * Adds the sale screens' error texts to the shared UEG_Error code catalogue when the class is
 * first used, so that Message can turn these codes into readable text.
 */
namespace logger
{
    /// <summary>
    /// Textes des codes d'erreur de la caisse (011 : bulles d'erreur de la fenêtre de vente, de ses dialogues et de ses utilitaires).
    /// Les contrôles d'un débit (MetierDebit.CErrorDebit) ont chacun leur code : 150994968 (vendeur), 150995067 à 150995092.
    /// </summary>
    public partial class UEG_Error
    {
        /// <summary>
        /// Runs after the catalogue's field initializer, so the dictionary already exists. Indexer
        /// assignment replaces any entry with the same number instead of throwing.
        /// </summary>
        static UEG_Error()
        {
            Catalogue[150994945] = "La valeur saisie est incorrecte";
            Catalogue[150994948] = "Aucun ticket enregistré n'est choisi";
            // Texts with {0} are formatted with the error's arguments: code 150994960 with
            // argument 7 reads "…la clé attendue est 7". If no argument is given, string.Format
            // fails and Message falls back to "Erreur n°150994960".
            Catalogue[150994960] = "La clé du code EAN 13 est fausse : la clé attendue est {0}";
            Catalogue[150994963] = "Le code {0} est inconnu";
            Catalogue[150994967] = "Les montants comptés ne correspondent pas : il reste {0}";
            // A text without a placeholder is shown only when the error has no arguments. If
            // arguments are given, Message shows them joined by spaces instead.
            Catalogue[150994968] = "Le débit n'a pas de vendeur";
            Catalogue[150994986] = "Ce code barre est inconnu : les articles inexistants sont refusés";
            Catalogue[150994989] = "Paramètre manquant : {0}";
            Catalogue[150995057] = "Un client doit être choisi pour cette vente";
            Catalogue[150995067] = "Un article vendu n'a pas de marque";
            Catalogue[150995068] = "Un article repris n'a pas de marque";
            Catalogue[150995069] = "Le client du débit n'a pas de nom";
            Catalogue[150995070] = "Toutes les lignes du débit ont une quantité nulle";
            Catalogue[150995071] = "Le débit a des règlements sans article";
            Catalogue[150995072] = "Un débit négatif remboursé en avoir doit avoir un client";
            Catalogue[150995073] = "Les règlements ne soldent pas le débit";
            Catalogue[150995074] = "Une recharge de carte prépayée n'a pas de carte";
            Catalogue[150995075] = "Ce règlement demande un client";
            Catalogue[150995081] = "La journée de ventes est clôturée : elle ne reçoit plus de ventes";
            Catalogue[150995082] = "Un règlement a un montant nul";
            Catalogue[150995083] = "La fiche du client est incomplète pour une facture (nom, adresse, code postal, ville)";
            Catalogue[150995085] = "Paiement par carte prépayée impossible : carte non vendue ou valeur insuffisante";
            Catalogue[150995086] = "Ce ticket n'existe pas";
            Catalogue[150995092] = "Le débit n'a aucun règlement";
            Catalogue[16777264] = "Le clavier visuel n'a pas pu être ouvert";
            Catalogue[16777378] = "Impossible de faire une facture pour une vente sans article";
            Catalogue[33554612] = "Le caissier automatique n'est pas paramétré (option de vente No_Caissier)";
        }
    }
}
