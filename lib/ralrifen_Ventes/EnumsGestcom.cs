/*
 * Gives the payment types and payment behaviours of RepCommon a second set of names, grouped in
 * two nested static classes of constants. Code written against EnumsGestcom.EnumTypeReglement or
 * EnumsGestcom.EnumComportementReglement therefore gets real TypeReglement and
 * ComportementReglement values and compares equal to them. No lookup or conversion happens at run
 * time: each constant is bound to its RepCommon member when the code is compiled.
 */
using RepCommon;

namespace ralrifen_Ventes
{
    /// <summary>
    /// Les noms de l'ancienne bibliothèque de gestion commerciale (EnumsGestcom.EnumTypeReglement.Cheque…) que la caisse (011
    /// GestionVteBis/Vente/OVentesNF525.cs) compare aux règlements d'un débit : des constantes des énumérations RepCommon
    /// (TypeReglement, ComportementReglement), qui sont celles de MetierDebit.ModReg.
    /// </summary>
    public static class EnumsGestcom
    {
        /// <summary>
        /// Each constant here has the same name and value as the TypeReglement member it names.
        /// Because they are const, callers in other assemblies keep the numbers they were compiled
        /// with, so a renumbering in TypeReglement needs those callers rebuilt.
        /// </summary>
        public static class EnumTypeReglement
        {
            public const TypeReglement Autre = TypeReglement.Autre;
            public const TypeReglement Especes = TypeReglement.Especes;
            public const TypeReglement Cheque = TypeReglement.Cheque;
            public const TypeReglement CarteBancaire = TypeReglement.CarteBancaire;
            public const TypeReglement Virement = TypeReglement.Virement;
            public const TypeReglement Remise = TypeReglement.Remise;
            public const TypeReglement AvoirClients = TypeReglement.AvoirClients;
            public const TypeReglement BonDAdvance = TypeReglement.BonDAdvance;
            /// <summary>
            /// The accented identifier must be written exactly as it stands, both here and in any
            /// code that uses it, since C# treats é as part of the name.
            /// </summary>
            public const TypeReglement BonCadeau_Crédit = TypeReglement.BonCadeau_Crédit;
            public const TypeReglement AnonymatMag = TypeReglement.AnonymatMag;
            public const TypeReglement Change = TypeReglement.Change;
            public const TypeReglement EcartEuro = TypeReglement.EcartEuro;
            public const TypeReglement EcartDevise = TypeReglement.EcartDevise;
            public const TypeReglement CessationPaiement_Frais = TypeReglement.CessationPaiement_Frais;
            public const TypeReglement Decaissement = TypeReglement.Decaissement;
        }

        /// <summary>
        /// Same pattern for ComportementReglement. Cheque exists in both nested classes, but the
        /// two are different enum types, so EnumTypeReglement.Cheque and
        /// EnumComportementReglement.Cheque cannot be compared to each other without a cast.
        /// </summary>
        public static class EnumComportementReglement
        {
            public const ComportementReglement Aucun = ComportementReglement.Aucun;
            public const ComportementReglement Montant = ComportementReglement.Montant;
            public const ComportementReglement SaisieAuto = ComportementReglement.SaisieAuto;
            public const ComportementReglement Cheque = ComportementReglement.Cheque;
            public const ComportementReglement NumCarte = ComportementReglement.NumCarte;
            public const ComportementReglement Bon = ComportementReglement.Bon;
            public const ComportementReglement NonCumul = ComportementReglement.NonCumul;
            public const ComportementReglement SansClient = ComportementReglement.SansClient;
            public const ComportementReglement Carte = ComportementReglement.Carte;
            public const ComportementReglement CarteClient = ComportementReglement.CarteClient;
            /// <summary>
            /// Devise and Devise_Debit are two separate members; whoever picks one must check which
            /// one the payment mode actually carries.
            /// </summary>
            public const ComportementReglement Devise = ComportementReglement.Devise;
            public const ComportementReglement Devise_Debit = ComportementReglement.Devise_Debit;
            public const ComportementReglement TauxFlottant = ComportementReglement.TauxFlottant;
            public const ComportementReglement PourcentageRemise = ComportementReglement.PourcentageRemise;
            public const ComportementReglement DetaxeFlottant = ComportementReglement.DetaxeFlottant;
            public const ComportementReglement Echeance = ComportementReglement.Echeance;
            public const ComportementReglement EnvoiePar = ComportementReglement.EnvoiePar;
            public const ComportementReglement Libelle = ComportementReglement.Libelle;
            public const ComportementReglement EstLocalCodePostal = ComportementReglement.EstLocalCodePostal;
            public const ComportementReglement ChequeDif = ComportementReglement.ChequeDif;
            public const ComportementReglement ExceptionJustificatif = ComportementReglement.ExceptionJustificatif;
            public const ComportementReglement Avoir = ComportementReglement.Avoir;
            public const ComportementReglement Credit = ComportementReglement.Credit;
            public const ComportementReglement Arrhes = ComportementReglement.Arrhes;
            public const ComportementReglement Acompte = ComportementReglement.Acompte;
            public const ComportementReglement AcompteBilletterie = ComportementReglement.AcompteBilletterie;
            public const ComportementReglement FraisCaisse = ComportementReglement.FraisCaisse;
            public const ComportementReglement Recharge = ComportementReglement.Recharge;
            public const ComportementReglement FraisPort = ComportementReglement.FraisPort;
            public const ComportementReglement CreationBon = ComportementReglement.CreationBon;
            public const ComportementReglement BonAchat = ComportementReglement.BonAchat;
            public const ComportementReglement Adresse = ComportementReglement.Adresse;
            public const ComportementReglement Localisation = ComportementReglement.Localisation;
            public const ComportementReglement Fidelite = ComportementReglement.Fidelite;
            /// <summary>
            /// Only members listed here can be reached through this class. A member added to
            /// ComportementReglement later must be used directly from RepCommon, or have a line
            /// added here.
            /// </summary>
            public const ComportementReglement StandBy = ComportementReglement.StandBy;
        }
    }
}
