using System;
using System.ComponentModel;

namespace RepCommon
{
    /// <summary>
    /// Comportement d'un mode de règlement (reglement.flag, INTEGER) : des drapeaux, et deux champs de valeurs.
    /// ExceptionJustificatif (bits 19 à 26) dit ce que justifie le règlement (avoir, crédit, arrhes, acompte…) : on le compare après
    /// masque (flag &amp; ExceptionJustificatif = Avoir) ; Adresse (bits 28 à 30) dit ce que fait le code tapé en caisse (fin de
    /// transaction avec localisation du client, fidélité, mise en attente). Les requêtes de 011 écrivent ces valeurs en clair :
    /// 133693440 (le masque), 1048576 (Credit), 5767168 (BonAchat), 4096 (PourcentageRemise).
    /// </summary>
    [Flags]
    public enum ComportementReglement
    {
        Aucun = 0,
        /// <summary>Le montant est saisi dans la donnée du règlement.</summary>
        Montant = 0x1,
        /// <summary>Donnée du règlement saisie automatiquement.</summary>
        SaisieAuto = 0x2,
        /// <summary>Règlement par chèque (impression du chèque).</summary>
        Cheque = 0x4,
        /// <summary>Saisie d'un numéro de carte.</summary>
        NumCarte = 0x8,
        /// <summary>Règlement par un bon (code du bon).</summary>
        Bon = 0x10,
        /// <summary>Ne se cumule pas : le montant est pris tel quel, sans édition.</summary>
        NonCumul = 0x20,
        /// <summary>Vente sans client même si la saisie d'un client est imposée.</summary>
        SansClient = 0x40,
        /// <summary>Remise de la carte de fidélité.</summary>
        Carte = 0x80,
        /// <summary>Paiement par carte prépayée (code de la carte dans la donnée).</summary>
        CarteClient = 0x100,
        /// <summary>Règlement en devise (monnaie du règlement).</summary>
        Devise = 0x200,
        /// <summary>Devise au taux du débit.</summary>
        Devise_Debit = 0x400,
        /// <summary>Taux de change saisi.</summary>
        TauxFlottant = 0x800,
        /// <summary>Remise en pourcentage (les remises ne sont pas des encaissements).</summary>
        PourcentageRemise = 0x1000,
        /// <summary>Détaxe au taux saisi.</summary>
        DetaxeFlottant = 0x2000,
        /// <summary>Règlement à échéance (date de remise).</summary>
        Echeance = 0x4000,
        /// <summary>Montant envoyé par un appareil (TPE) : non modifiable.</summary>
        EnvoiePar = 0x8000,
        /// <summary>La donnée du règlement devient le libellé du débit.</summary>
        Libelle = 0x10000,
        /// <summary>Le règlement vaut localisation du client (pas de demande de code postal).</summary>
        EstLocalCodePostal = 0x20000,
        /// <summary>Chèque différé (date de remise en banque).</summary>
        ChequeDif = 0x40000,
        /// <summary>Mode accepté pour les commandes de vente à distance (sites internet).</summary>
        Internet = 0x08000000,
        /// <summary>La remise accordée sur une commande à distance, réglée comme une remise (PourcentageRemise).</summary>
        ESPECES_RENDU = PourcentageRemise,

        /// <summary>Masque de la justification du règlement (bits 19 à 26).</summary>
        ExceptionJustificatif = 0x07F80000,
        Avoir = 1 << 19,
        Credit = 2 << 19,
        Arrhes = 3 << 19,
        Acompte = 4 << 19,
        AcompteBilletterie = 5 << 19,
        FraisCaisse = 6 << 19,
        Recharge = 7 << 19,
        FraisPort = 8 << 19,
        CreationBon = 12 << 19,
        BonAchat = 11 << 19,

        /// <summary>Masque de l'action du code tapé en caisse (bits 28 à 30).</summary>
        Adresse = 0x70000000,
        /// <summary>Fin de transaction, avec demande du code postal du client si l'option Localisation le veut.</summary>
        Localisation = 0x10000000,
        /// <summary>Fidélité.</summary>
        Fidelite = 0x20000000,
        /// <summary>Mise en attente du débit.</summary>
        StandBy = 0x30000000,
    }

    /// <summary>Genre d'un mode de règlement (reglement.typereglement, INTEGER).</summary>
    public enum TypeReglement
    {
        [Description("Autre")]
        Autre = 0,
        [Description("Espèces")]
        Especes = 1,
        [Description("Chèque")]
        Cheque = 2,
        [Description("Carte bancaire")]
        CarteBancaire = 3,
        [Description("Virement")]
        Virement = 4,
        [Description("Remise")]
        Remise = 5,
        [Description("Avoir client")]
        AvoirClients = 6,
        /// <summary>Autre nom des avoirs clients (vente à distance).</summary>
        Avoir = AvoirClients,
        [Description("Bon d'avance")]
        BonDAdvance = 7,
        [Description("Bon cadeau / crédit")]
        BonCadeau_Crédit = 8,
        [Description("Carte prépayée")]
        AnonymatMag = 9,
        [Description("Change")]
        Change = 10,
        [Description("Écart euro")]
        EcartEuro = 11,
        [Description("Écart devise")]
        EcartDevise = 12,
        [Description("Frais de cessation de paiement")]
        CessationPaiement_Frais = 13,
        [Description("Décaissement")]
        Decaissement = 14,
    }

    /// <summary>
    /// Ce qui déclenche les avantages d'une carte de fidélité (typecarte.optionfidelite, INTEGER) : des bits lus par propriétés.
    /// </summary>
    public class TDeclancheur
    {
        public const int BitCadeau = 1, BitBonCadeau = 2, BitPassage = 4, BitArticle = 8;

        public readonly int Valeur;

        public TDeclancheur(int Valeur) { this.Valeur = Valeur; }

        public static explicit operator TDeclancheur(int Valeur) { return new TDeclancheur(Valeur); }

        /// <summary>Un article cadeau est offert quand le seuil de points est atteint.</summary>
        public bool Cadeau { get { return (Valeur & BitCadeau) != 0; } }
        /// <summary>Un bon cadeau est émis quand le seuil de points est atteint (sinon une remise immédiate).</summary>
        public bool BonCadeau { get { return (Valeur & BitBonCadeau) != 0; } }
        /// <summary>Les points comptent les passages.</summary>
        public bool Passage { get { return (Valeur & BitPassage) != 0; } }
        /// <summary>Les points comptent les articles.</summary>
        public bool Article { get { return (Valeur & BitArticle) != 0; } }
    }
}
