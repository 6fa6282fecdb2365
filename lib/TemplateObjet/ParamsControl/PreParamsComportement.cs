using System;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Réglages tirés des paramètres par les modules (Plugin.ApplyParams), lus par tous les modules.
    /// Chaque champ garde le type que lui donne ApplyParams (GetInt32, GetString, GetBool…) ; les numéros de fiches
    /// (pays, monnaie, collection…) sont gardés en texte, comme leur paramètre.
    /// </summary>
    public partial class PreParamsComportement
    {
        /// <summary>Utilisation d'une catégorie, d'un niveau de déclinaison ou d'une tarification (valeur gardée en entier : 1 = utilisée).</summary>
        public enum TypeUtilisation
        {
            DoNotUse = 0,
            Use = 1,
            /// <summary>Utilisée en boutique seulement.</summary>
            UseOnlyBoutique = 2,
        }

        /// <summary>Comment une tarification porte la taxe (valeur gardée en entier).</summary>
        public enum TypeTaxeTarification
        {
            normal = 0,
        }

        /// <summary>Nombre de décimales des prix.</summary>
        public int TailleDecimal = 2;
        /// <summary>Nombre maximal de tailles d'une grille de tailles (ordre de 1 à NombreMaxTaille).</summary>
        public int NombreMaxTaille = 30;

        // Formats d'affichage (RepCommon.Formats.*).
        public int TypeMagasin;
        public int TypeVendeur;
        public int TypePhone;
        public int TypeMembre;
        public int TypeModele;
        public int TypeCritere;
        /// <summary>Affichage des jours de la semaine (RepCommon.Formats.TypeJourSemaine).</summary>
        public int AffJourSemaine;
        /// <summary>Gestion de la disponibilité des tailles.</summary>
        public bool ADispo;

        // Catégories de classement (TypeUtilisation en entier) et leurs titres.
        public int UCategorie1, UCategorie2, UCategorie3, UCategorie4;
        public string Categorie1 = "", Categorie2 = "", Categorie3 = "", Categorie4 = "";
        // Niveaux de déclinaison.
        public int UNiveau1, UNiveau2, UNiveau3, UNiveau4;
        public string Niveau1 = "", Niveau2 = "", Niveau3 = "", Niveau4 = "";
        public int USous_Famille;
        public int ULibCritere;
        public int ULibModeles;

        // Tarifications A à F : utilisation (TypeUtilisation), taxe (TypeTaxeTarification) et nom.
        public int UTarificationA = (int)TypeUtilisation.Use, UTarificationB, UTarificationC, UTarificationD, UTarificationE, UTarificationF;
        public int TaxeTarificationA, TaxeTarificationB, TaxeTarificationC, TaxeTarificationD, TaxeTarificationE, TaxeTarificationF;
        public string TarificationA = "", TarificationB = "", TarificationC = "", TarificationD = "", TarificationE = "", TarificationF = "";

        // Fiches par défaut (numéros).
        public string PaysDefaut = "";
        public string MonnaieDefaut = "";
        public string CollectionDefaut = "";
        public string SocieteDefaut = "";
        public string DepotDefaut = "";
        /// <summary>Coefficient fournisseur par défaut.</summary>
        public decimal MultFourDefaut;
        public bool CreaFourMarqAssocie;

        /// <summary>Intitulés des deux dates d'événement des clients.</summary>
        public string EvtClient1 = "", EvtClient2 = "";

        /// <summary>Règle d'arrondi des prix.</summary>
        public TypeParametre.Arrondi Arrondi = TypeParametre.Arrondi.Empty();

        /// <summary>Gérer les codes fournisseurs.</summary>
        public bool CodeFournisseur;
        /// <summary>Mot d'achat codé : les 10 caractères qui remplacent les chiffres 0 à 9.</summary>
        public string MotAchatCode = "??????????";

        // Saisie des modèles : étiquette, taxe, grille de tailles imposées ou proposées.
        public bool ForceEtiquette, ForceTaxe, ForceGrilleTaille;
        public string EtiquetteDefault = "", TaxeDefault = "", GrilleTailleDefault = "";
        public bool VisibleEtiquette = true, VisibleTaxe = true, VisibleGrille = true;

        // Gencods.
        public bool GenerationGencod, GenerationAllArticle, GenerationAllPrix, CreationPrixCatalogue;
        public string MaskGencod = "";
        public bool GenerationScriptGencod;
        public TypeParametre.ScriptGencodParams GenerationScriptGencodParams = new TypeParametre.ScriptGencodParams();

        // Bons de mouvement (valeurs des énumérations de MetierMvt).
        public int PolitiquePrixBoutique;
        public int PolitiqueDeSaisie;
        public int PolitiquePrixCession;
        public int PolitiquePrixCessionVte;
        public bool ParametreTraAvancee;
        public bool ModificationEmetteur;
        public bool OptionsSaisieNegatif;
        public bool OptionsOneFournisseur;
        /// <summary>Les transferts par code barre passent par le dépôt.</summary>
        public bool OptionsRRTParDepot;

        /// <summary>Période des soldes.</summary>
        public DateTime DateDebutSolde, DateFinSolde;
        public bool MonnaiesSynchrone;

        /// <summary>Les remises des règlements sont comptées dans les ventes (listes des ventes NF525).</summary>
        public bool RbRemise;
        /// <summary>Date de mise en service des règles de remise des règlements.</summary>
        public DateTime DateDActivation = new DateTime(2000, 1, 1);

        public bool PlanAchatTempReel;
        public string PrincipauxFiltre = "";

        /// <summary>Numéro du format d'impression des factures de ventes au détail.</summary>
        public string NumFormatFacture = "1";
    }
}
