using System;

namespace RepCommon
{
    /// <summary>
    /// Genre d'un bon d'entrée (mvtmagasin.typeent, entcde.flag_type), aux valeurs de MetierMvt.TypeRealMvt.
    /// </summary>
    public enum TTypeEnt
    {
        /// <summary>Commande fournisseur (0x10).</summary>
        enMvtCommande = 0x10,
        /// <summary>Préparation de transfert ou commande interne (0x20) : le magasin lié doit encore livrer ce qui reste.</summary>
        enMvtTransfert = 0x20,
    }

    /// <summary>
    /// Genre d'un bon de mouvement fournisseur (entmvt.flag_type, detmvt.flag_type) : les 12 bits bas du sous-type
    /// MetierMvt.TypeUniversalMvt du même genre (réceptions de saison &lt; 0x40, de réassort &lt; 0x80, ajustements et
    /// retours de 0x80 à 0xFF, changements de prix à partir de 0x100).
    /// </summary>
    public enum TypeMvt
    {
        /// <summary>Réception sur commande (LC).</summary>
        Reception = 0x02,
        /// <summary>Ajustement de stock sortant sur inventaire (AI).</summary>
        InventaireCorrectifSortant = 0x83,
        /// <summary>Retour fournisseur (RF).</summary>
        RetourFournisseur = 0x85,
        /// <summary>Réception directe de saison (LD).</summary>
        Recu = 0x01,
        /// <summary>Réception directe de réassort (RLD).</summary>
        RepLD = 0x40,
        /// <summary>Ajustement sur erreurs (AE), entrant ou sortant selon le signe des quantités.</summary>
        AEnt = 0x82,
        /// <summary>Bon de retour fournisseur (RF) : le nom que lui donne le Référencier.</summary>
        BonRetourFournisseur = RetourFournisseur,
        /// <summary>Changement de prix (CP) : ses quantités sont le stock revalorisé, elles ne le changent pas.</summary>
        ChangementDePrix = 0x100,
    }

    /// <summary>Ordre d'une taxe dans son groupe (taxe.ordre ; les requêtes lisent la taxe 1 avec « ordre = 1 » et la taxe 2 avec « ordre = 10 »).</summary>
    public enum TypeTaxe
    {
        /// <summary>1 : la taxe principale (TVA, taxe1).</summary>
        Nouvelle = 1,
        /// <summary>10 : la seconde taxe (fédérale), qui s'ajoute à la première (taxe2).</summary>
        Federale = 10,
    }

    /// <summary>Valeur de la colonne quarantaine, sous le nom que lui donnent les requêtes de taxes (mêmes valeurs que TypeQuarantaine).</summary>
    public enum TQuarantaine
    {
        Aucune = TypeQuarantaine.Actif,
    }

    /// <summary>Bits de mvtdet.manuel : prix saisis à la main, que le calcul automatique ne remplace pas.</summary>
    [Flags]
    public enum ManuelFlag
    {
        /// <summary>Prix de cession fixé à la main.</summary>
        Prixf = 0x1,
        /// <summary>Prix de vente fixé à la main.</summary>
        Pvf = 0x2,
    }

    /// <summary>Bits de ligvte.flag (les bits 0 et 1 sont le genre de la ligne, lu par les ventes).</summary>
    [Flags]
    public enum LigFlags
    {
        /// <summary>La facture de la ligne a été annulée : la facturation automatique ne la reprend pas.</summary>
        FactureIsCanceled = 0x4,
    }

    /// <summary>Bits de reglement.flag qui décrivent le mode de règlement (hors 0x1000 et du genre 0x7F80000 lus par les ventes).</summary>
    [Flags]
    public enum ModValFlags
    {
        /// <summary>Le règlement est un paiement à crédit (payé plus tard, sur compte).</summary>
        PaymentCrédit = 0x2000,
        /// <summary>Le genre du règlement est crédit (débit en compte client, facturé périodiquement).</summary>
        TypePaiementCrédit = 0x4000,
    }

    /// <summary>Genre d'un modèle (modele.flag &amp; 15).</summary>
    public enum TypeModeles
    {
        /// <summary>Modèle ordinaire.</summary>
        Normal = 0,
    }

    /// <summary>Genre d'une image de magasin (magasinphoto.type).</summary>
    public enum LogoMagasin
    {
        /// <summary>Le logo du magasin.</summary>
        Logo = 0,
    }

    /// <summary>Situation géographique d'un magasin (magasin.situationgeo).</summary>
    public enum MagasinSituationsGeo
    {
        NonDefinie = 0,
    }

    /// <summary>Taille d'un magasin (magasin.taille).</summary>
    public enum MagasinTailles
    {
        NonDefinie = 0,
    }

    /// <summary>Attributs d'un magasin (bits de magasin.attrs).</summary>
    [Flags]
    public enum MagasinAttributes
    {
        Aucun = 0,
    }

    /// <summary>Codes d'erreur des valeurs refusées par les objets métier.</summary>
    public static class ExceptionValues
    {
        /// <summary>Une valeur interdite pour ce champ (le même code que les autres erreurs de saisie).</summary>
        public const int ValeurProhibee = 0x010000A2;
    }

    /// <summary>Une transformation de l'affichage d'une colonne de liste (les procédures de ProcedureFormatage la reçoivent).</summary>
    public interface IDonneeTransform
    {
    }

    /// <summary>Un événement qui porte une donnée et la nature (Type) de cette donnée.</summary>
    public class EventArgData : EventArgs
    {
        public readonly int Type;
        public readonly object Data;

        public EventArgData(int Type, object Data)
        {
            this.Type = Type;
            this.Data = Data;
        }
    }

    public static class ExtensionsDate
    {
        /// <summary>Le premier jour du mois de la date (à 0 h).</summary>
        public static DateTime FirstDayOfMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind);
        }

        /// <summary>La date la plus proche avant la date donnée (strictement) qui tombe ce jour de la semaine (heure conservée).</summary>
        public static DateTime GetPrevDateForDay(this DateTime date, DayOfWeek jour)
        {
            int ecart = ((int)date.DayOfWeek - (int)jour + 7) % 7;
            return date.AddDays(-(ecart == 0 ? 7 : ecart));
        }
    }
}
