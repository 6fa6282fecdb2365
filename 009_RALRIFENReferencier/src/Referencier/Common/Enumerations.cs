namespace mellaNia.Common
{
    /// <summary>Booléen des options d'importation (gardé en clair dans le paramétrage).</summary>
    public enum TBool
    {
        False = 0,
        True = 1,
    }

    /// <summary>Genre d'importation : chaque importateur (Extracteur) a le sien et lit le paramétrage de ce genre. La valeur est aussi
    /// le genre (filecontrol.type) des fichiers déjà importés.</summary>
    public enum TImp
    {
        /// <summary>Catalogue : modèles, déclinaisons, codes, articles (IModele).</summary>
        Modele = 1,
        /// <summary>Changements de prix (IPrix).</summary>
        ChangementPrix = 2,
        /// <summary>Réceptions, retours fournisseur, ajustements (IReception).</summary>
        Reception = 3,
        /// <summary>Réceptions sur commande (IRecCde).</summary>
        RecCde = 4,
        /// <summary>Commandes fournisseurs (ICommande).</summary>
        Commande = 5,
        /// <summary>Ventes (IVente).</summary>
        Vente = 6,
        /// <summary>Catégories 1 à 4 (ICategorie1..4).</summary>
        Categorie1 = 7,
        Categorie2 = 8,
        Categorie3 = 9,
        Categorie4 = 10,
    }

    /// <summary>Découpage des lignes d'un fichier (option Longueur) et des listes dans un champ (option SeparateurPhoto).</summary>
    public enum TSeparateur
    {
        /// <summary>Champs séparés par « ; ».</summary>
        PointVirgule = 0,
        /// <summary>Champs séparés par « , ».</summary>
        Virgule = 1,
        /// <summary>Champs séparés par une tabulation.</summary>
        Tabulation = 2,
        /// <summary>Champs séparés par « | ».</summary>
        Pipe = 3,
        /// <summary>Champs à longueur fixe : chaque champ a sa position (Debut) et sa longueur dans la ligne.</summary>
        LongueurFixe = 4,
    }

    /// <summary>Genre des bons que crée l'importation des réceptions (option MvtRpBon).</summary>
    public enum TBonMvt
    {
        /// <summary>Réception directe (de saison, ou de réassort avec l'option MvtRp).</summary>
        LD = 0,
        /// <summary>Réception de réassort.</summary>
        RP = 1,
        /// <summary>Retour fournisseur (quantités sorties du stock).</summary>
        RF = 2,
        /// <summary>Ajustement sur erreurs (quantités signées).</summary>
        AE = 3,
    }

    /// <summary>Les champs qu'un fichier peut donner (colonnes du paramétrage d'un genre d'importation).</summary>
    public enum ChampDImportation
    {
        // codes des articles
        Ean, EanBis, Code_modele, LibModele, LibCrit, TagCritMod,
        // référentiel
        Marque, Collection, Saison, Categorie1, Categorie2, Categorie3, Categorie4,
        Groupe0, Groupe1, Groupe2, Groupe3, Magasin,
        Niveau1, Niveau2, Niveau3, Niveau4, Taille, Code_Grille, NomGrille,
        // prix et quantités
        PA, PA_Reel, PAMP, PV, PVU, PVT, Qte, StockAlert, ecotaxe,
        // disponibilité et logistique
        TypeDispo, StockFounisseur, DateDispo, TypeDispoPack, DateDispoPack, DateMEP, VracTaille, Vrac,
        Indice, Poids, Largeur, Hauteur, Longueur, Photo,
        // bons et commandes
        EnteteMvt, EnteteCde, EnteteCdePolaris, LigCdePolaris, AnnuleEntCde, AnnuleLigCde, DateLiv, DateLivPre, DateCde,
        // ventes : genres d'enregistrement, entête, débit, détail, règlement
        EntVte, DebVte, DetVte, RegVte,
        DateVte, Caisse, CaisseDebit, Caisier, CodeClient, NomClient, PrenomClient, LibelleVente, TagVente, Code_debit,
        Vendeur, Heure, MontantRg, DeviseRg, Devise, DateRg, Rg, TypeRg,
    }

    /// <summary>Les options d'un genre d'importation.</summary>
    public enum OptionImportion
    {
        // fichier
        Longueur, TypeDate, TypeDePrix, TypeArrondi, DoubleLigne,
        // correspondances (mappages)
        RFSPolaris, AutoRFS, SepRFS, MagasinPolaris, CodeNiv1, CodeNiv2, CodeNiv3, CodeNiv4, CodeTaille,
        // recherche des modèles existants
        RechercheModele, RechTaille, CrontroleMarque, CrontroleCat1, CrontroleCat2, CrontroleCat3, CrontroleCat4, CrontroleRFS,
        CrontroleNiv1, CrontroleNiv2, CrontroleNiv3, CrontroleNiv4, CrontroleTaille,
        // codes
        CodePolaris, CodeBizarre, CodeDoublon, DebutGencod,
        // modèles
        CreerGrille, ForceModele, SaisieManuel, PASurTTC, P100Pa, CheminPhotos, SeparateurPhoto, PhotoJalrelix,
        // prix
        PrixSup, ForceLeBonDeChangementDePrix,
        // réceptions et commandes
        MvtRpBon, MvtRp, TagCle, ModifCde, Qte_Ann, AnnuleEntCde, AnnuleLigCde, FormatCodeEnteteCde, NumTagLigne, CritModCde,
        // ventes
        TypeEntVte, TypeDebVte, TypeDetVte, TypeRegVte, DebFormat,
    }
}
