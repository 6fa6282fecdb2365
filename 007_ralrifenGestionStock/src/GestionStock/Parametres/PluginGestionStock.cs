using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PlugIns;
using TemplateObjet.ParamsControl;
using IOLicence;
using TemplateObjet;
using RepCommon;
using static norteRo.Metier.Mouvement.MetierMvt;
using norteRo.StockMini;
using norteRo.Utilitaire.Inventaires;
using norteRo.Utilitaire;
using LoadResources;
using logger;
using RepGestionBase.Utilitaire;
using norteRo.GeoLocalisation;
using static norteRo.Metier.Mouvement.MetierFacture;

namespace norteRo
{
    /// <summary>
    /// Registers the stock-management parameters, copies their saved values into the behaviour
    /// settings and lists the plugin's scheduled tasks.
    /// </summary>
    public class PluginGestionStock : Plugin
    {
        #region Fonctions initiales

        protected override string GetName()
        {
            // A fixed name, the same as the namespace.
            return "norteRo";
        }

        /// <summary>
        /// Declares this plugin's parameter tree after the base plugin's own. ParamCategory takes
        /// its parent key first, with "" for a top-level category. Param takes its category key
        /// first, then its own key. These keys are what ApplyParams reads back, so renaming one
        /// here means the matching Get call reads a different key.
        /// </summary>
        public override void SetParamsList(ParamsSet Params)
        {
            // Runs before anything below, so the base plugin's categories and parameters are
            // registered first.
            base.SetParamsList(Params);

            // Valeur général
            Params.AddCategory(new ParamCategory("", "OptionsGenerales", LoadPack.Translate("Options générales"), "paramSaisie"));
            // The label asks for one substitute character per digit 0 to 9, which is why the
            // default has ten characters. ApplyParams accepts 1 to 10 characters and replaces
            // anything else.
            Params.AddParam(new Param("OptionsGenerales", "MotPACode", LoadPack.Translate("Mot d'achat codé (10caractères)"), ParamType.String, "ABCDEFGHIJ", ParamLocation.userandhim,
                LoadPack.Translate("Indiquez ici 10 caractères de substitution pour 0 à 9")));

            //parametres de recherche
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsRecherche", LoadPack.Translate("Options de recherche"), "paramSaisie"));

            //alertes de stocks
            Params.AddCategory(new ParamCategory("OptionsGenerales", "AlertesStock", LoadPack.Translate("Alertes de stock"), ""));
            // Counted in hours, with a default of 3.
            Params.AddParam(new Param("AlertesStock", "IntervalleVerifAlertesStock", LoadPack.Translate("Fréquence de vérification des alertes de stocks (heures)"), ParamType.Integer, 3, ParamLocation.userandhim,
                LoadPack.Translate("Indiquez ici une fréquence en heures")));

            //categorisation d'article
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsGeneralesClassif", LoadPack.Translate("Champs de catégorisation"), ""));

            // FX holds the allowed values handed to the cession-policy Enum parameters. It is
            // filled twice: first with six values for the transfer and retrocession policies, then
            // with a fresh list of three for the per-store policy. ToArray copies the list at each
            // call, so reassigning FX later leaves the arrays already passed unchanged.
            List<PolitiquePrixCession> FX;

            Params.AddCategory(new ParamCategory("OptionsGeneralesClassif", "OptionsGeneralesCat1", LoadPack.Translate("Catégorie n°1"), ""));
            Params.AddCategory(new ParamCategory("OptionsGeneralesClassif", "OptionsGeneralesCat2", LoadPack.Translate("Catégorie n°2"), ""));
            Params.AddCategory(new ParamCategory("OptionsGeneralesClassif", "OptionsGeneralesCat3", LoadPack.Translate("Catégorie n°3"), ""));
            Params.AddCategory(new ParamCategory("OptionsGeneralesClassif", "OptionsGeneralesCat4", LoadPack.Translate("Catégorie n°4"), ""));

            Params.AddParam(new Param("OptionsGeneralesCat1", "ParamsClassUseCat1", LoadPack.Translate("Utiliser cette catégorie"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser cette catégorie")));
            Params.AddParam(new Param("OptionsGeneralesCat2", "ParamsClassUseCat2", LoadPack.Translate("Utiliser cette catégorie"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser cette catégorie")));
            Params.AddParam(new Param("OptionsGeneralesCat3", "ParamsClassUseCat3", LoadPack.Translate("Utiliser cette catégorie"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser cette catégorie")));
            Params.AddParam(new Param("OptionsGeneralesCat4", "ParamsClassUseCat4", LoadPack.Translate("Utiliser cette catégorie"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser cette catégorie")));
            Params.AddParam(new Param("OptionsGeneralesCat1", "ParamsClassNameCat1", LoadPack.Translate("Titre de la catégorie"), ParamType.String, LoadPack.Translate("Catégorie n°1"),
                 ParamLocation.userandhim, LoadPack.Translate("Définit une appellation pour la catégorie n°1")));
            Params.AddParam(new Param("OptionsGeneralesCat2", "ParamsClassNameCat2", LoadPack.Translate("Titre de la catégorie"), ParamType.String, LoadPack.Translate("Catégorie n°2"),
                 ParamLocation.userandhim, LoadPack.Translate("Définit une appellation pour la catégorie n°2")));
            Params.AddParam(new Param("OptionsGeneralesCat3", "ParamsClassNameCat3", LoadPack.Translate("Titre de la catégorie"), ParamType.String, LoadPack.Translate("Catégorie n°3"),
                 ParamLocation.userandhim, LoadPack.Translate("Définit une appellation pour la catégorie n°3")));
            Params.AddParam(new Param("OptionsGeneralesCat4", "ParamsClassNameCat4", LoadPack.Translate("Titre de la catégorie"), ParamType.String, LoadPack.Translate("Catégorie n°4"),
                 ParamLocation.userandhim, LoadPack.Translate("Définit une appellation pour la catégorie n°4")));

            //tarification article
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsGeneralesTarification", LoadPack.Translate("Tarifications"), ""));

            // Builds six tarifications, A to F. The letter is 'a' plus the index. For example, i =
            // 2 gives 'c', the category "OptionsGeneralesPVC" and the keys "ParamsClassUsePVC",
            // "ParamsClassTaxePVC" and "ParamsClassNamePVC". ApplyParams reads these exact keys
            // letter by letter, so the format strings and the bound of 6 must stay in step with
            // it.
            for (int i = 0; i < 6; i++)
            {
                char tarification = (char)(((int)'a') + i);
                string nomCategorie = string.Format("OptionsGeneralesPV{0}", tarification.ToString().ToUpper());
                Params.AddCategory(new ParamCategory("OptionsGeneralesTarification", nomCategorie, LoadPack.StringFormat("Tarification {0}", tarification.ToString().ToUpper()), ""));

                // Si on est premier paramètre, on initialise l'utilisation de cette tarification à Pv Ttc boutique
                var valeurUtilisationTarification = PreParamsComportement.TypeUtilisation.DoNotUse;
                var valeurTaxeTarification = PreParamsComportement.TypeTaxeTarification.normal;
                var valeurdefaut = LoadPack.StringFormat("Tarification {0}", tarification.ToString().ToUpper());
                // For the first tarification, the default name is the boutique PVTTC label instead
                // of "Tarification A".
                if (i == 0)
                {
                    valeurUtilisationTarification = PreParamsComportement.TypeUtilisation.UseOnlyBoutique;
                    valeurdefaut = LoadPack.Translate("PVTTC en boutique");
                }

                // Only B to F get a Use and a Taxe parameter. Tarification A gets just its name,
                // and ApplyParams gives UTarificationA and TaxeTarificationA fixed values instead
                // of reading keys.
                if (tarification != 'a')
                {
                    Params.AddParam(new Param(nomCategorie, string.Format("ParamsClassUsePV{0}", tarification.ToString().ToUpper()), LoadPack.Translate("Utiliser pour cette tarification"), ParamType.Enum,
                        valeurUtilisationTarification,
                        ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser cette tarification")));
                    Params.AddParam(new Param(nomCategorie, string.Format("ParamsClassTaxePV{0}", tarification.ToString().ToUpper()), LoadPack.Translate("Type de taxe"), ParamType.Enum,
                        valeurTaxeTarification,
                        ParamLocation.userandhim, LoadPack.Translate("Type de taxe utilisé pour cette tarification")));
                }

                Params.AddParam(new Param(nomCategorie, string.Format("ParamsClassNamePV{0}", tarification.ToString().ToUpper()), LoadPack.Translate("Nom de la tarification"), ParamType.String, valeurdefaut,
                        ParamLocation.userandhim, LoadPack.Translate("Définit une appellation pour cette tarification")));
            }

            // Saisie auto taxe, grille et étiquette
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsGeneralesETT", LoadPack.Translate("Saisie automatique des étiquettes, grille de tailles et TVA"), ""));
            Params.AddCategory(new ParamCategory("OptionsGeneralesETT", "OptionsEtiquette", LoadPack.Translate("Etiquettes"), ""));
            // The etiquette, taxe and grille blocks use the same 500, 1000 and 1500 order values,
            // so the three groups stay parallel. Keep them matched when adding an entry.
            Params.AddParam(new Param("OptionsEtiquette", "ParamForceEtiquette", 500, LoadPack.Translate("Forcer le type d'étiquette"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Forcer le type d'étiquette lors de la création d'un modèle")));
            Params.AddParam(new Param("OptionsEtiquette", "ParamEtiquetteDefault", 1000, LoadPack.Translate("Type d'étiquette par défaut"),
                ParamType.Etiquette, "16384", ParamLocation.userandhim, LoadPack.Translate("Type de d'étiquette par défaut")));
            Params.AddParam(new Param("OptionsEtiquette", "ParamVisibleEtiquette", 1500, LoadPack.Translate("Afficher la saisie du type d'étiquette"), ParamType.Boolean, true, ParamLocation.userandhim,
                LoadPack.Translate("Afficher la saisie du type d'étiquette lors de la création d'un modèle")));

            // Ties the default label type to ParamForceEtiquette being true. The taxe and grille
            // blocks below repeat the same pairing between their default and their Force flag.
            Params.AddDependency(new ParamDependency("ParamEtiquetteDefault", "ParamForceEtiquette", true));

            Params.AddCategory(new ParamCategory("OptionsGeneralesETT", "OptionsTaxe", LoadPack.Translate("TVA"), ""));
            Params.AddParam(new Param("OptionsTaxe", "ParamForceTaxe", 500, LoadPack.Translate("Forcer le type de la taxe"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Force le  type de la taxe  lors de la création d'un modèle")));
            Params.AddParam(new Param("OptionsTaxe", "ParamTaxeDefault", 1000, LoadPack.Translate("Type de la taxe par défaut"),
                ParamType.Taxe, "16384", ParamLocation.userandhim, LoadPack.Translate("Type de la taxe par défaut")));
            Params.AddParam(new Param("OptionsTaxe", "ParamVisibleTaxe", 1500, LoadPack.Translate("Afficher la saisie de la taxe"), ParamType.Boolean, true, ParamLocation.userandhim,
                LoadPack.Translate("Afficher la saisie de la taxe lors de la création d'un modèle")));

            Params.AddDependency(new ParamDependency("ParamTaxeDefault", "ParamForceTaxe", true));

            Params.AddCategory(new ParamCategory("OptionsGeneralesETT", "OptionsGrilleTaille", LoadPack.Translate("Grille de tailles"), ""));
            Params.AddParam(new Param("OptionsGrilleTaille", "ParamForceGrilleTaille", 500, LoadPack.Translate("Forcer la grille de tailles"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Forcer la grille de tailles lors de la création d'un modèle")));
            Params.AddParam(new Param("OptionsGrilleTaille", "ParamGrilleTailleDefault", 1000, LoadPack.Translate("Grille de tailles par défaut"),
                ParamType.GrilleTaille, "16384", ParamLocation.userandhim,
                LoadPack.Translate("Grilles de taille par défaut")));
            Params.AddParam(new Param("OptionsGrilleTaille", "ParamVisibleGrilleTaille", 1500, LoadPack.Translate("Afficher la saisie de la grille de tailles"), ParamType.Boolean, true, ParamLocation.userandhim,
                LoadPack.Translate("Afficher la saisie de la grille de tailles lors de la création d'un modèle")));

            Params.AddDependency(new ParamDependency("ParamGrilleTailleDefault", "ParamForceGrilleTaille", true));

            //Gestion article
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsGencod", LoadPack.Translate("Gestion des articles"), ""));
            Params.AddParam(new Param("OptionsGencod", "ParamGenerationGencod", 500, LoadPack.Translate("Générer un gencod(si vous changez ce paramètre vous devez redémarrer vos réplicateurs)"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Générer un gencod à chaque création d'article")));
            Params.AddParam(new Param("OptionsGencod", "ParamMaskGencod", 600, LoadPack.Translate("Format du gencod"), ParamType.String, "20<id>______<key>", ParamLocation.userandhim, LoadPack.Translate("Format du gencod")));

            // The mask is tied to ParamGenerationGencod being true, in the same way the script
            // parameters below are tied to ParamGenerationScriptGencod. ApplyParams still reads
            // MaskGencod whatever the flag.
            Params.AddDependency(new ParamDependency("ParamMaskGencod", "ParamGenerationGencod", true));

            Params.AddParam(new Param("OptionsGencod", "ParamGenerationAllArticle", 700, LoadPack.Translate("Générer les articles dans tous les magasins"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Générer les articles dans tous les magasins lors de leur création.\nAttention, cette option alourdit la base")));
            Params.AddParam(new Param("OptionsGencod", "ParamGenerationAllPrix", 700, LoadPack.Translate("Générer les prix dans tous les magasins"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Générer les prix dans tous les magasins lors de leur création.\nAttention, cette option alourdit la base")));
            Params.AddParam(new Param("OptionsGencod", "ParamCreationPrixCatalogue", 700, LoadPack.Translate("Créer les prix d'achats au prix catalogue"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Créer les prix d'achats au prix catalogue lors de leur création automatique.\nAttention, cette option alourdit la base")));
            Params.AddParam(new Param("OptionsGencod", "ParamGenerationScriptGencod", 1000, LoadPack.Translate("Générer un gencod par Script(si vous changez ce paramètre vous devez redémarrer vos réplicateurs)"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Générer un gencod à chaque création d’article selon les paramètres")));
            Params.AddParam(new Param("OptionsGencod", "ParamGenerationScriptGencodParams", 1100, LoadPack.Translate("Paramètres Script"), ParamType.Text, "", ParamLocation.userandhim,
                LoadPack.Translate("Générer un gencod à chaque création d'article selon les paramètres")));

            Params.AddDependency(new ParamDependency("ParamGenerationScriptGencodParams", "ParamGenerationScriptGencod", true));

            // Calcul du coef d'achat
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsCoefPA", LoadPack.Translate("Élément pour calculer le coefficient sur prix d'achats "), ""));

            // The field categories are numbered 1 to 4, but their keys run from Valeur2 to
            // Valeur5. For example, "Champ de saisie 1" uses ParamUtiliserValeur2. Keep this
            // offset when adding or reading fields. By default, fields 1 and 3 start enabled, and
            // fields 3 and 4 start as negative values.
            Params.AddCategory(new ParamCategory("OptionsCoefPA", "OptionsCoefPA1", LoadPack.Translate("Champ de saisie 1"), ""));
            Params.AddParam(new Param("OptionsCoefPA1", "ParamUtiliserValeur2", 600, LoadPack.Translate("Utiliser ce champ"), ParamType.Boolean, true, ParamLocation.userandhim,
                LoadPack.Translate("utiliser ce champ dans l'aide au calcul du coefficient sur prix d'achats")));
            Params.AddParam(new Param("OptionsCoefPA1", "ParamNomValeur2", 625, LoadPack.Translate("Nom du champ"), ParamType.String, "Frais de port", ParamLocation.userandhim,
                LoadPack.Translate("Nom du champ dans la fenêtre de saisie des éléments du calcul du coefficient sur prix d'achats")));
            Params.AddParam(new Param("OptionsCoefPA1", "ParamNegatifValeur2", 650, LoadPack.Translate("Valeur négative"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Inverse automatiquement la valeur saisie ")));

            Params.AddDependency(new ParamDependency("ParamNomValeur2", "ParamUtiliserValeur2", true));
            Params.AddDependency(new ParamDependency("ParamNegatifValeur2", "ParamUtiliserValeur2", true));

            Params.AddCategory(new ParamCategory("OptionsCoefPA", "OptionsCoefPA2", LoadPack.Translate("Champ de saisie 2"), ""));
            Params.AddParam(new Param("OptionsCoefPA2", "ParamUtiliserValeur3", 700, LoadPack.Translate("Utiliser ce champ"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("utiliser ce champ dans l'aide au calcul du coefficient sur prix d'achats")));
            Params.AddParam(new Param("OptionsCoefPA2", "ParamNomValeur3", 725, LoadPack.Translate("Nom du champ"), ParamType.String, "Frais d'octroi de mer", ParamLocation.userandhim,
                LoadPack.Translate("Nom du champ dans la fenêtre de saisie des éléments du calcul du coefficient sur prix d'achats")));
            Params.AddParam(new Param("OptionsCoefPA2", "ParamNegatifValeur3", 750, LoadPack.Translate("Valeur négative"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Inverse automatiquement la valeur saisie ")));

            Params.AddDependency(new ParamDependency("ParamNomValeur3", "ParamUtiliserValeur3", true));
            Params.AddDependency(new ParamDependency("ParamNegatifValeur3", "ParamUtiliserValeur3", true));

            Params.AddCategory(new ParamCategory("OptionsCoefPA", "OptionsCoefPA3", LoadPack.Translate("Champ de saisie 3"), ""));
            Params.AddParam(new Param("OptionsCoefPA3", "ParamUtiliserValeur4", 800, LoadPack.Translate("Utiliser ce champ"), ParamType.Boolean, true, ParamLocation.userandhim,
                LoadPack.Translate("utiliser ce champ dans l'aide au calcul du coefficient sur prix d'achats")));
            Params.AddParam(new Param("OptionsCoefPA3", "ParamNomValeur4", 825, LoadPack.Translate("Nom du champ"), ParamType.String, "Remise", ParamLocation.userandhim,
                LoadPack.Translate("Nom du champ dans la fenêtre de saisie des éléments du calcul du coefficient sur prix d'achats")));
            Params.AddParam(new Param("OptionsCoefPA3", "ParamNegatifValeur4", 850, LoadPack.Translate("Valeur négative"), ParamType.Boolean, true, ParamLocation.userandhim,
                LoadPack.Translate("Inverse automatiquement la valeur saisie ")));

            Params.AddDependency(new ParamDependency("ParamNomValeur4", "ParamUtiliserValeur4", true));
            Params.AddDependency(new ParamDependency("ParamNegatifValeur4", "ParamUtiliserValeur4", true));

            Params.AddCategory(new ParamCategory("OptionsCoefPA", "OptionsCoefPA4", LoadPack.Translate("Champ de saisie 4"), ""));
            Params.AddParam(new Param("OptionsCoefPA4", "ParamUtiliserValeur5", 900, LoadPack.Translate("Utiliser ce champ"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("utiliser ce champ dans l'aide au calcul du coefficient sur prix d'achats")));
            Params.AddParam(new Param("OptionsCoefPA4", "ParamNomValeur5", 925, LoadPack.Translate("Nom du champ"), ParamType.String, "Escompte", ParamLocation.userandhim,
                LoadPack.Translate("Nom du champ dans la fenêtre de saisie des éléments du calcul du coefficient sur prix d'achats")));
            Params.AddParam(new Param("OptionsCoefPA4", "ParamNegatifValeur5", 950, LoadPack.Translate("Valeur négative"), ParamType.Boolean, true, ParamLocation.userandhim,
                LoadPack.Translate("Inverse automatiquement la valeur saisie ")));

            Params.AddDependency(new ParamDependency("ParamNomValeur5", "ParamUtiliserValeur5", true));
            Params.AddDependency(new ParamDependency("ParamNegatifValeur5", "ParamUtiliserValeur5", true));

            //declinaison
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsGeneralesDeclin", LoadPack.Translate("Champs de déclinaison"), ""));

            Params.AddCategory(new ParamCategory("OptionsGeneralesDeclin", "OptionsGeneralesCrit1", LoadPack.Translate("Déclinaison/Niveau n°1"), ""));
            Params.AddCategory(new ParamCategory("OptionsGeneralesDeclin", "OptionsGeneralesCrit2", LoadPack.Translate("Déclinaison/Niveau n°2"), ""));
            Params.AddCategory(new ParamCategory("OptionsGeneralesDeclin", "OptionsGeneralesCrit3", LoadPack.Translate("Déclinaison/Niveau n°3"), ""));
            Params.AddCategory(new ParamCategory("OptionsGeneralesDeclin", "OptionsGeneralesCrit4", LoadPack.Translate("Déclinaison/Niveau n°4"), ""));
            Params.AddParam(new Param("OptionsGeneralesCrit1", "ParamsClassUseNiv1", LoadPack.Translate("Utiliser cette déclinaison"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser cette déclinaison")));
            Params.AddParam(new Param("OptionsGeneralesCrit2", "ParamsClassUseNiv2", LoadPack.Translate("Utiliser cette déclinaison"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser cette déclinaison")));
            Params.AddParam(new Param("OptionsGeneralesCrit3", "ParamsClassUseNiv3", LoadPack.Translate("Utiliser cette déclinaison"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser cette déclinaison")));
            Params.AddParam(new Param("OptionsGeneralesCrit4", "ParamsClassUseNiv4", LoadPack.Translate("Utiliser cette déclinaison"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser cette déclinaison")));
            Params.AddParam(new Param("OptionsGeneralesCrit1", "ParamsClassNameNiv1", LoadPack.Translate("Titre de la déclinaison"), ParamType.String, LoadPack.Translate("Matière"), ParamLocation.userandhim,
                LoadPack.Translate("Définit une appellation pour la déclinaison n°1")));
            Params.AddParam(new Param("OptionsGeneralesCrit2", "ParamsClassNameNiv2", LoadPack.Translate("Titre de la déclinaison"), ParamType.String, LoadPack.Translate("Couleur"), ParamLocation.userandhim,
                 LoadPack.Translate("Définit une appellation pour la déclinaison n°2")));
            Params.AddParam(new Param("OptionsGeneralesCrit3", "ParamsClassNameNiv3", LoadPack.Translate("Titre de la déclinaison"), ParamType.String, LoadPack.Translate("Divers"), ParamLocation.userandhim,
                 LoadPack.Translate("Définit une appellation pour la déclinaison n°3")));
            Params.AddParam(new Param("OptionsGeneralesCrit4", "ParamsClassNameNiv4", LoadPack.Translate("Titre de la déclinaison"), ParamType.String, LoadPack.Translate("Divers bis"), ParamLocation.userandhim,
                 LoadPack.Translate("Définit une appellation pour la déclinaison n°4")));

            //saisie article
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsGeneralesSaisies", 1, LoadPack.Translate("Options de saisie par défaut"), ""));
            // The default is a decimal literal to match ParamType.Numeric. ApplyParams reads it
            // back with GetDecimal.
            Params.AddParam(new Param("OptionsGeneralesSaisies", "MultFourDefaut", LoadPack.Translate("Multiplicateur usuel d'un fournisseur"), ParamType.Numeric, 2.00M, ParamLocation.onlyhim,
                LoadPack.Translate("Indiquez ici le multiplicateur usuel des fournisseurs")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "CollectionDefaut", 0, LoadPack.Translate("Collection en cours"), ParamType.Collection,
                "16384", ParamLocation.onlyhim, LoadPack.Translate("Indiquez ici la collection en cours")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "AutoCollection", 5, LoadPack.Translate("La collection est définie automatiquement pour les saisies par code barres"), ParamType.Boolean, true, ParamLocation.onlyhim,
                LoadPack.Translate("Pour les saisies codes barre, la collection par défaut est renseignée automatiquement en fonction de la date début des collections et pas du paramètre \"Collection en cours\"")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "PaysDefaut", LoadPack.Translate("Pays"), ParamType.Pays, "16384", ParamLocation.onlyhim, LoadPack.Translate("Indiquez ici le pays par défaut utilisé dans les saisies")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "SocieteDefaut", LoadPack.Translate("Société"), ParamType.Societe, "16384", ParamLocation.onlyhim, LoadPack.Translate("Indiquez ici la société par défaut utilisée dans les saisies")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "DepotDefaut", LoadPack.Translate("Dépôt"), ParamType.Depot, "16384", ParamLocation.onlyhim, LoadPack.Translate("Indiquez ici le dépôt par défaut utilisé dans les saisies")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "MonnaieDefaut", LoadPack.Translate("Monnaie"), ParamType.Monnaie, "16384", ParamLocation.onlyhim,
                LoadPack.Translate("Indiquez ici la monnaie par défaut utilisée dans les saisies")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "EtqClientDefaut", LoadPack.Translate("Etiquette client par défaut"), ParamType.EtiquetteClient, "", ParamLocation.onlyhim,
                LoadPack.Translate("Indiquez ici l'étiquette à proposer par défaut lors d'une sortie d'étiquette client")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "RFSUse", LoadPack.Translate("Utiliser les RFS"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser les RFS")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "LibCritereUse", LoadPack.Translate("Utiliser le libellé critère"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser le libellé critère")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "LibModeleUse", LoadPack.Translate("Utiliser le libellé modèle"), ParamType.Enum, PreParamsComportement.TypeUtilisation.Use,
                ParamLocation.userandhim, LoadPack.Translate("Précise au logiciel que vous souhaitez utiliser le libellé modèle")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "EvenementClient1", LoadPack.Translate("Evènement client 1"), ParamType.String, LoadPack.Translate("Evènement 1"),
                 ParamLocation.userandhim, LoadPack.Translate("Définit un intitulé pour le premier évènement client")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "EvenementClient2", LoadPack.Translate("Evènement client 2"), ParamType.String, LoadPack.Translate("Evènement 2"),
                 ParamLocation.userandhim, LoadPack.Translate("Définit un intitulé pour le deuxième évènement client")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "MarqFournAssocies", LoadPack.Translate("Création fournisseur et marque associés"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Crée automatiquement le fournisseur et sa marque associée et vice-versa")));
            Params.AddParam(new Param("OptionsGeneralesSaisies", "ParamTailleDecimal", LoadPack.Translate("Nombre de chiffres après la virgule"), ParamType.Integer, 2, ParamLocation.userandhim,
                        LoadPack.Translate("Nombre de chiffres après la virgule")));
            // A single comma-separated string of filter names, copied unchanged into
            // PrincipauxFiltre by ApplyParams. Unlike most neighbouring entries, it uses
            // ParamLocation.forall.
            Params.AddParam(new Param("OptionsGeneralesSaisies", "ParamsPrincipauxFiltre", LoadPack.Translate("Principaux filtres"), ParamType.String, "Magasin, Caisse, Categorie1, collection, Fournisseur, MagasinCli, MagasinC, MagasinD, Rayon, Famille, RFS, TypeMvt, TypeTra, TypeCde, marque, CodesPostauxClient, Date.Mouvement",
                        ParamLocation.forall,
                        LoadPack.Translate("Liste des filtres par défaut de l'application")));

            Params.AddParam(new Param("OptionsGeneralesSaisies", "ParamCodeFournisseur", LoadPack.Translate("Seulement le code fournisseur"), ParamType.Boolean, false,
                ParamLocation.forall,
                LoadPack.Translate("Seulement le code fournisseur")));

            // This entry is filed under the "Client" category rather than OptionsGeneralesSaisies.
            // It is read into TypeMembre.
            Params.AddParam(new Param("Client", "ParamsTypeMembre", LoadPack.Translate("Nom et prénom"), ParamType.Enum, Formats.TypeMembre.NomPrenom,
                ParamLocation.onlyhim, LoadPack.Translate("Ordre de l'affichage de nom et de prénom dans la recherche d'un client")));

            //saisie fonction
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsSolde", 1, LoadPack.Translate("Options de solde"), ""));
            // Both solde dates default to DateTime's default value. ApplyParams keeps only the
            // date part of what is stored.
            Params.AddParam(new Param("OptionsSolde", "ParamDateSoleDebut", LoadPack.Translate("Date de début des soldes pour le magasin"), ParamType.Date, new DateTime(), ParamLocation.onlyhim,
                LoadPack.Translate("Date de début des soldes pour le magasin")));
            Params.AddParam(new Param("OptionsSolde", "ParamDateSoleFin", LoadPack.Translate("Date de fin des soldes pour le magasin"), ParamType.Date, new DateTime(), ParamLocation.onlyhim,
                LoadPack.Translate("Date de fin des soldes pour le magasin")));

            //saisie document article
            Params.AddCategory(new ParamCategory("OptionsGeneralesSaisies", "TypeParDefaut", 1, LoadPack.Translate("Type Par Défaut (Utiliser les options avancées dans les saisies de mouvements pour paramétrer toutes les options"), ""));
            // Each gettypedefautdefaut key has an istypedefaut twin with the same numeric suffix
            // and label. Add or remove them in pairs.
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut1", LoadPack.Translate("Réceptions fournisseurs"), ParamType.Integer, 0, ParamLocation.forall, LoadPack.Translate("Réceptions fournisseurs")));
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut2", LoadPack.Translate("Ajustements de stocks"), ParamType.Integer, 0, ParamLocation.forall, LoadPack.Translate("Ajustements de stocks")));
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut4", LoadPack.Translate("Changements de tarifications"), ParamType.Integer, 0, ParamLocation.forall, LoadPack.Translate("Changements de tarifications")));
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut8", LoadPack.Translate("Demandes d'étiquettes"), ParamType.Integer, 0, ParamLocation.forall, LoadPack.Translate("Demandes d'étiquettes")));
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut16", LoadPack.Translate("Commandes fournisseurs"), ParamType.Integer, 0, ParamLocation.forall, LoadPack.Translate("Commandes fournisseurs")));
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut32", LoadPack.Translate("Commandes internes d'un magasin vers un autre"), ParamType.Integer, 0, ParamLocation.forall,
                LoadPack.Translate("Commandes internes d'un magasin vers un autre")));
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut64", LoadPack.Translate("Émissions de stocks d'un magasin vers un autre"), ParamType.Integer, 0, ParamLocation.forall,
                LoadPack.Translate("Émissions de stocks d'un magasin vers un autre")));
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut160", LoadPack.Translate("Devis clients"), ParamType.Integer, 0, ParamLocation.forall,
                LoadPack.Translate("Devis clients")));
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut176", LoadPack.Translate("Commandes clients"), ParamType.Integer, 0, ParamLocation.forall, LoadPack.Translate("Commandes clients")));
            Params.AddParam(new Param("TypeParDefaut", "gettypedefautdefaut192", LoadPack.Translate("Rétrocession et ventes en gros"), ParamType.Integer, 0, ParamLocation.forall, LoadPack.Translate("Rétrocession et ventes en gros")));

            Params.AddParam(new Param("TypeParDefaut", "istypedefaut1", LoadPack.Translate("Réceptions fournisseurs"), ParamType.Boolean, false, ParamLocation.forall, LoadPack.Translate("Réceptions fournisseurs")));
            Params.AddParam(new Param("TypeParDefaut", "istypedefaut2", LoadPack.Translate("Ajustements de stocks"), ParamType.Boolean, false, ParamLocation.forall, LoadPack.Translate("Ajustements de stocks")));
            Params.AddParam(new Param("TypeParDefaut", "istypedefaut4", LoadPack.Translate("Changements de tarifications"), ParamType.Boolean, false, ParamLocation.forall, LoadPack.Translate("Changements de tarifications")));
            Params.AddParam(new Param("TypeParDefaut", "istypedefaut8", LoadPack.Translate("Demandes d'étiquettes"), ParamType.Boolean, false, ParamLocation.forall, LoadPack.Translate("Demandes d'étiquettes")));
            Params.AddParam(new Param("TypeParDefaut", "istypedefaut16", LoadPack.Translate("Commandes fournisseurs"), ParamType.Boolean, false, ParamLocation.forall, LoadPack.Translate("Commandes fournisseurs")));
            Params.AddParam(new Param("TypeParDefaut", "istypedefaut32", LoadPack.Translate("Commandes internes d'un magasin vers un autre"), ParamType.Boolean, false, ParamLocation.forall,
                LoadPack.Translate("Commandes internes d'un magasin vers un autre")));
            Params.AddParam(new Param("TypeParDefaut", "istypedefaut64", LoadPack.Translate("Émissions de stocks d'un magasin vers un autre"), ParamType.Boolean, false, ParamLocation.forall,
                LoadPack.Translate("Émissions de stocks d'un magasin vers un autre")));
            Params.AddParam(new Param("TypeParDefaut", "istypedefaut160", LoadPack.Translate("Devis clients"), ParamType.Boolean, false, ParamLocation.forall,
                LoadPack.Translate("Devis clients")));
            Params.AddParam(new Param("TypeParDefaut", "istypedefaut176", LoadPack.Translate("Commandes clients"), ParamType.Boolean, false, ParamLocation.forall, LoadPack.Translate("Commandes clients")));
            Params.AddParam(new Param("TypeParDefaut", "istypedefaut192", LoadPack.Translate("Rétrocession et ventes en gros"), ParamType.Boolean, false, ParamLocation.forall, LoadPack.Translate("Rétrocession et ventes en gros")));

            //mise en forme des saisies
            Params.AddCategory(new ParamCategory("OptionsGenerales", "Arrondi", 0, LoadPack.Translate("Options sur l'arrondi"), ""));
            Params.AddCategory(new ParamCategory("Arrondi", "GroupeArrondi", 0, LoadPack.Translate("Type d'arrondi à appliquer en fonction de la valeur de vente"), ""));
            // The default is a fresh Arrondi object. ApplyParams casts the stored value straight
            // back to TypeParametre.Arrondi, so it must keep that type or the cast throws.
            Params.AddParam(new Param("GroupeArrondi", "ParamsArrondi", LoadPack.Translate("Gestion des arrondis"), ParamType.Arrondi, new TypeParametre.Arrondi(), ParamLocation.userandhim,
                LoadPack.Translate("Gestion des arrondis pour les réceptions, commandes et autres...")));

            //mouvements de stock
            Params.AddCategory(new ParamCategory("OptionsGenerales", "OptionsMvt", LoadPack.Translate("Gestion des mouvements de stock"), ""));

            //transferts
            Params.AddCategory(new ParamCategory("OptionsMvt", "OptionsTransferts", LoadPack.Translate("Gestion des transferts"), ""));
            // This entry sits directly in OptionsMvt, not in the transfer sub-category declared
            // just above it.
            Params.AddParam(new Param("OptionsMvt", "OptionsCommandeUnique", LoadPack.Translate("Les commandes ne doivent comporter qu'une seule fois le même critère ou modèle"), ParamType.Boolean, false, ParamLocation.forall,
                LoadPack.Translate("Les commandes ne doivent comporter qu'une seule fois le même critère ou modèle")));
            Params.AddParam(new Param("OptionsTransferts", "OptionsPolitiqueDeSaisie", LoadPack.Translate("Méthode de travail sur la saisie"), ParamType.Enum, PolitiqueDeTransfert.TransfertDirect,
                ParamLocation.userandhim, LoadPack.Translate("Méthode de travail par défaut utilisée pour exécution des transfert")));
            Params.AddParam(new Param("OptionsTransferts", "OptionsPolitiquePrixBoutique", LoadPack.Translate("Méthode du calcul du prix de vente boutique"), ParamType.Enum, PolitiquePrixBoutique.PvDepot,
                ParamLocation.userandhim, LoadPack.Translate("Méthode du calcul du prix de vente boutique")));
            // The full set of six policies, manual and automatic, shared by
            // OptionsPolitiquePrixCession and OptionsPolitiquePrixCessionVte. Their default, Pamp,
            // is one of the listed values.
            FX = new List<PolitiquePrixCession>();
            FX.Add(PolitiquePrixCession.ManuelPa);
            FX.Add(PolitiquePrixCession.ManuelPamp);
            FX.Add(PolitiquePrixCession.ManuelPcf);
            FX.Add(PolitiquePrixCession.Pa);
            FX.Add(PolitiquePrixCession.Pamp);
            FX.Add(PolitiquePrixCession.Pcf);
            Params.AddParam(new Param("OptionsTransferts", "OptionsPolitiquePrixCession", LoadPack.Translate("Méthode du calcul du prix de cession"), ParamType.Enum, PolitiquePrixCession.Pamp,
                ParamLocation.userandhim, LoadPack.Translate("Méthode du calcul de prix de cession ou de transfert"), FX.ToArray()));

            //vente interne
            Params.AddCategory(new ParamCategory("OptionsMvt", "OptionsVte", LoadPack.Translate("Gestion des ventes internes"), ""));
            Params.AddParam(new Param("OptionsVte", "OptionsPolitiquePrixCessionVte", LoadPack.Translate("Méthode du calcul du prix de cession des rétrocessions"), ParamType.Enum, PolitiquePrixCession.Pamp,
                ParamLocation.userandhim, LoadPack.Translate("Méthode du calcul de prix de cession des rétrocessions"), FX.ToArray()));

            // Options sur les saisies
            Params.AddParam(new Param("OptionsMvt", "OptionsParametreTraAvancee", LoadPack.Translate("Options Avancées"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Toujours demander les options avancées lors d'un transfert")));
            Params.AddParam(new Param("OptionsMvt", "OptionsModificationEmetteur", LoadPack.Translate("Autoriser la modification du bon émetteur"), ParamType.Boolean, true,
                ParamLocation.userandhim, LoadPack.Translate("Autoriser la modification du bon émetteur en cas de surplus de quantité lors du contrôle de stock")));
            Params.AddParam(new Param("OptionsMvt", "OptionsSaisieNegatif", LoadPack.Translate("Autoriser des stocks négatifs au moment de la saisie"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Autoriser des stocks négatifs au moment de la saisie")));
            Params.AddParam(new Param("OptionsMvt", "OptionsOneFournisseur", LoadPack.Translate("Autoriser qu'un seul fournisseur en réception sur commande par transfert"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Autoriser qu'un seul fournisseur en réception sur commande par transfert")));
            Params.AddParam(new Param("OptionsMvt", "OptionsRRTParDepot", LoadPack.Translate("Les transferts par code barre passent par le dépôt"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Les transferts par code barres entre deux magasins de sociétés différentes passent par le dépôt du magasin émetteur")));

            //gestion du coefficient sur les transferts
            Params.AddCategory(new ParamCategory("OptionsMvt", "OptionsCoef", LoadPack.Translate("Gestion des coefficients"), ""));
            // Per the dependencies below, OptionsCoefAll governs the two general coefficients and
            // OptionsCoefLocal the two per-store ones. The per-store entries are onlyhim, while
            // the general ones are userandhim. All four coefficients default to 1M.
            Params.AddParam(new Param("OptionsCoef", "OptionsCoefAll", 895, LoadPack.Translate("Toujours utiliser les coefficients par défaut"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Toujours utiliser les coefficients par défaut pour rétrocession de marchandise par transfert")));
            Params.AddParam(new Param("OptionsCoef", "OptionsCoefDepotGeneral", 900, LoadPack.Translate("Coefficient de transfert du dépôt vers un autre magasin pour tous les magasins"), ParamType.Coefficient,
                1M, ParamLocation.userandhim, LoadPack.Translate("Définit le coefficient par défaut lors d'un transfert du dépôt vers un autre magasin en règle générale")));
            Params.AddParam(new Param("OptionsCoef", "OptionsCoefMagasinGeneral", 905, LoadPack.Translate("Coefficient de transfert entre magasins pour tous les magasins"), ParamType.Coefficient,
                1M, ParamLocation.userandhim, LoadPack.Translate("Définit le coefficient par défaut lors d'un transfert entre magasins en règle générale")));
            Params.AddParam(new Param("OptionsCoef", "OptionsCoefLocal", 910, LoadPack.Translate("Utiliser des coefficients particuliers pour ce magasin"), ParamType.Boolean,
                false, ParamLocation.onlyhim, LoadPack.Translate("Utiliser des coefficients particuliers pour ce magasin")));
            Params.AddParam(new Param("OptionsCoef", "OptionsCoefDepot", 915, LoadPack.Translate("Coefficient de transfert du dépôt pour ce magasin"), ParamType.Coefficient, 1M,
                ParamLocation.onlyhim, LoadPack.Translate("Définit le coefficient par défaut lors d'un transfert du dépôt vers ce magasin")));
            Params.AddParam(new Param("OptionsCoef", "OptionsCoefMagasin", 920, LoadPack.Translate("Coefficient de transfert entre magasins pour ce magasin"), ParamType.Coefficient, 1M,
                ParamLocation.onlyhim, LoadPack.Translate("Définit le coefficient par défaut lors d'un transfert entre magasins pour ce magasin")));

            Params.AddParam(new Param("OptionsCoef", "OptionsPolitiquePrixCessionVteLocal", 922, LoadPack.Translate("Calculer le prix de cession différemment pour ce magasin"), ParamType.Boolean,
                false, ParamLocation.onlyhim, LoadPack.Translate("Calculer le prix de cession différemment pour ce magasin")));
            // The per-store choice offers only Pa, Pamp and Pcf, leaving out the manual policies.
            // Its default, Pamp, is among them.
            FX = new List<PolitiquePrixCession>();
            FX.Add(PolitiquePrixCession.Pa);
            FX.Add(PolitiquePrixCession.Pamp);
            FX.Add(PolitiquePrixCession.Pcf);
            Params.AddParam(new Param("OptionsCoef", "OptionsPolitiquePrixCessionVteMagasin", 925, LoadPack.Translate("Méthode du calcul du prix de cession des rétrocessions pour le magasin"), ParamType.Enum,
                PolitiquePrixCession.Pamp, ParamLocation.onlyhim, LoadPack.Translate("Méthode du calcul de prix de cession des rétrocessions"), FX.ToArray()));

            // In each pair, the first key is tied to the boolean second key being true. The
            // per-store cession policy follows OptionsPolitiquePrixCessionVteLocal in the same
            // way.
            Params.AddDependency(new ParamDependency("OptionsCoefDepot", "OptionsCoefLocal", true));
            Params.AddDependency(new ParamDependency("OptionsCoefMagasin", "OptionsCoefLocal", true));
            Params.AddDependency(new ParamDependency("OptionsCoefDepotGeneral", "OptionsCoefAll", true));
            Params.AddDependency(new ParamDependency("OptionsCoefMagasinGeneral", "OptionsCoefAll", true));
            Params.AddDependency(new ParamDependency("OptionsPolitiquePrixCessionVteMagasin", "OptionsPolitiquePrixCessionVteLocal", true));

            //monnaie
            Params.AddCategory(new ParamCategory("", "OptionsGenMonnaies", LoadPack.Translate("Gestion monétaire"), "paramMonnaies"));
            Params.AddParam(new Param("OptionsGenMonnaies", "ParamsMultiMonnaiesActif", LoadPack.Translate("Gestion multi-monnaies"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Si cette option est cochée, le système autorise d’allouer une monnaie différente par magasins.\nVous ne devez pas activer cette option si tous vos magasins utilisent la même monnaie")));
            Params.AddParam(new Param("OptionsGenMonnaies", "MonnaiesSynchrone", LoadPack.Translate("Monnaies synchrones en réception"), ParamType.Boolean, true,
                ParamLocation.userandhim, LoadPack.Translate("Permet de saisir les prix ventes dans deux monnaies différentes sur le dépôt")));

            //désignation
            Params.AddParam(new Param("OptionsListes", "TypeModele", LoadPack.Translate("Type d'affichage des modèles"), ParamType.Enum, RepCommon.Formats.TypeModele.ModeleCoupe,
                ParamLocation.forall, LoadPack.Translate("Type d'affichage des modèles dans les listes adaptées")));
            Params.AddParam(new Param("OptionsListes", "TypeMagasin", LoadPack.Translate("Type d'affichage des magasins"), ParamType.Enum, Formats.TypeMagasin.Libelle,
                ParamLocation.forall, LoadPack.Translate("Type d'affichage des magasins dans les listes")));
            Params.AddParam(new Param("OptionsListes", "TypeCritere", LoadPack.Translate("Type d'affichage des critéres (niveau1, niveau2 ...)"), ParamType.Enum, RepCommon.Formats.TypeCritere.Intitule1,
                ParamLocation.forall, LoadPack.Translate("Type d'affichage des critéres (niveau1, niveau2 ...) dans les listes")));
            Params.AddParam(new Param("OptionsListes", "TypeVendeur", LoadPack.Translate("Type d'affichage des vendeurs"), ParamType.Enum, RepCommon.Formats.TypeVendeur.intitule,
                ParamLocation.forall, LoadPack.Translate("Type d'affichage des vendeurs dans les listes")));
            Params.AddParam(new Param("OptionsListes", "ParamsPhoneDefaut", LoadPack.Translate("Type d'affichage des numéros de téléphone"), ParamType.Enum, RepCommon.Formats.TypePhone.Default,
                ParamLocation.onlyhim, LoadPack.Translate("Définit le type d'affichage des numéros de téléphone et fax")));
            Params.AddParam(new Param("OptionsListes", "TypeJdS", LoadPack.Translate("Format d'affichage des jours de la semaine"), ParamType.Enum, RepCommon.Formats.TypeJourSemaine.Jours,
                ParamLocation.forall, LoadPack.Translate("Format d'affichage des jours de la semaine")));
            Params.AddParam(new Param("OptionsListes", "ADispo", LoadPack.Translate("Gestion de la disponibilité"), ParamType.Boolean, true,
                 ParamLocation.userandhim, LoadPack.Translate("Gestion de la disponibilité")));

            //valeurs admin généraux
            //gestion bon
            Params.AddCategory(new ParamCategory("Magasins", "GestionBon", LoadPack.Translate("Gestion des bons"), ""));

            //chèques cadeau
            Params.AddCategory(new ParamCategory("GestionBon", "ParamsChequecadeau", 0, LoadPack.Translate("Gestion des chèques cadeaux"), ""));
            // The five bon types below share one layout: validity in days (default 30), print
            // support (default Ticket), start text, end text and title. Keys are the category name
            // plus a suffix. Only the chèques cadeaux add NonSecable, and only the bons de remise
            // add ParamsSeuilRb.
            Params.AddParam(new Param("ParamsChequecadeau", "ParamsChequecadeauJour", LoadPack.Translate("Nombre de jours de validité"), ParamType.Integer, 30, ParamLocation.onlyhim,
                LoadPack.Translate("Nombre de jours de validité")));
            Params.AddParam(new Param("ParamsChequecadeau", "ParamsChequecadeauSupport", LoadPack.Translate("Support d'impression"), ParamType.Enum, TypeParametre.OptionsBon.TSupport.Ticket, ParamLocation.onlyhim,
                LoadPack.Translate("Support d'impression du bon")));
            Params.AddParam(new Param("ParamsChequecadeau", "ParamsChequecadeauTextdebut", LoadPack.Translate("Message du début du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant au début du ticket")));
            Params.AddParam(new Param("ParamsChequecadeau", "ParamsChequecadeauTextFin", LoadPack.Translate("Message de la fin du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant à la fin du ticket")));
            Params.AddParam(new Param("ParamsChequecadeau", "ParamsChequecadeauTitre", LoadPack.Translate("Titre du bon"), ParamType.String, "", ParamLocation.onlyhim,
                LoadPack.Translate("Nom du bon")));
            Params.AddParam(new Param("ParamsChequecadeau", "ParamsChequecadeauNonSecable", LoadPack.Translate("Les chèques cadeaux ne sont pas sécables"), ParamType.Boolean, false, ParamLocation.onlyhim,
                LoadPack.Translate("Les chèques cadeaux ne sont pas sécables")));

            //arrhes
            Params.AddCategory(new ParamCategory("GestionBon", "ParamsArrhes", 0, LoadPack.Translate("Gestion des arrhes"), ""));
            Params.AddParam(new Param("ParamsArrhes", "ParamsArrhesJour", LoadPack.Translate("Nombre de jours de validité"), ParamType.Integer, 30, ParamLocation.onlyhim,
                LoadPack.Translate("Nombre de jours de validité")));
            Params.AddParam(new Param("ParamsArrhes", "ParamsArrhesSupport", LoadPack.Translate("Support d'impression"), ParamType.Enum, TypeParametre.OptionsBon.TSupport.Ticket, ParamLocation.onlyhim,
                LoadPack.Translate("Support d'impression du bon")));
            Params.AddParam(new Param("ParamsArrhes", "ParamsArrhesTextdebut", LoadPack.Translate("Message du début du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant au début du ticket")));
            Params.AddParam(new Param("ParamsArrhes", "ParamsArrhesTextFin", LoadPack.Translate("Message de la fin du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant à la fin du ticket")));
            Params.AddParam(new Param("ParamsArrhes", "ParamsArrhesTitre", LoadPack.Translate("Titre du bon"), ParamType.String, "", ParamLocation.onlyhim,
                LoadPack.Translate("Nom du bon")));

            //acomptes
            Params.AddCategory(new ParamCategory("GestionBon", "ParamsAcomptes", 0, LoadPack.Translate("Gestion des acomptes"), ""));
            Params.AddParam(new Param("ParamsAcomptes", "ParamsAcomptesJour", LoadPack.Translate("Nombre de jours de validité"), ParamType.Integer, 30, ParamLocation.onlyhim,
                LoadPack.Translate("Nombre de jours de validité")));
            Params.AddParam(new Param("ParamsAcomptes", "ParamsAcomptesSupport", LoadPack.Translate("Support d'impression"), ParamType.Enum, TypeParametre.OptionsBon.TSupport.Ticket, ParamLocation.onlyhim,
                LoadPack.Translate("Support d'impression du bon")));
            Params.AddParam(new Param("ParamsAcomptes", "ParamsAcomptesTextdebut", LoadPack.Translate("Message du début du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant au début du ticket")));
            Params.AddParam(new Param("ParamsAcomptes", "ParamsAcomptesTextFin", LoadPack.Translate("Message de la fin du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant à la fin du ticket")));
            Params.AddParam(new Param("ParamsAcomptes", "ParamsAcomptesTitre", LoadPack.Translate("Titre du bon"), ParamType.String, "", ParamLocation.onlyhim,
                LoadPack.Translate("Nom du bon")));

            //bons de remise
            Params.AddCategory(new ParamCategory("GestionBon", "ParamsBonscadeaux", 0, LoadPack.Translate("Gestion des bons de remise"), ""));
            Params.AddParam(new Param("ParamsBonscadeaux", "ParamsBonscadeauxJour", LoadPack.Translate("Nombre de jours de validité"), ParamType.Integer, 30, ParamLocation.onlyhim,
                LoadPack.Translate("Nombre de jours de validité")));
            Params.AddParam(new Param("ParamsBonscadeaux", "ParamsBonscadeauxSupport", LoadPack.Translate("Support d'impression"), ParamType.Enum, TypeParametre.OptionsBon.TSupport.Ticket, ParamLocation.onlyhim,
                LoadPack.Translate("Support d'impression du bon")));
            Params.AddParam(new Param("ParamsBonscadeaux", "ParamsBonscadeauxTextdebut", LoadPack.Translate("Message du début du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant au début du ticket")));
            Params.AddParam(new Param("ParamsBonscadeaux", "ParamsBonscadeauxTextFin", LoadPack.Translate("Message de la fin du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant à la fin du ticket")));
            Params.AddParam(new Param("ParamsBonscadeaux", "ParamsBonscadeauxTitre", LoadPack.Translate("Titre du bon"), ParamType.String, "", ParamLocation.onlyhim,
                LoadPack.Translate("Nom du bon")));
            // A decimal literal, as ParamType.Numeric expects.
            Params.AddParam(new Param("ParamsBonscadeaux", "ParamsSeuilRb", LoadPack.Translate("Montant minimum de la vente lors du retour des bons de remise"), ParamType.Numeric, 0M, ParamLocation.onlyhim,
                LoadPack.Translate("Montant minimum de la vente lors du retour des bons de remise (la somme de tous les détails de vente)")));

            //avoirs
            Params.AddCategory(new ParamCategory("GestionBon", "ParamsAvoirs", 0, LoadPack.Translate("Gestion des avoirs"), ""));
            Params.AddParam(new Param("ParamsAvoirs", "ParamsAvoirsJour", LoadPack.Translate("Nombre de jours de validité"), ParamType.Integer, 30, ParamLocation.onlyhim,
                LoadPack.Translate("Nombre de jours de validité")));
            Params.AddParam(new Param("ParamsAvoirs", "ParamsAvoirsSupport", LoadPack.Translate("Support d'impression"), ParamType.Enum, TypeParametre.OptionsBon.TSupport.Ticket, ParamLocation.onlyhim,
                LoadPack.Translate("Support d'impression du bon")));
            Params.AddParam(new Param("ParamsAvoirs", "ParamsAvoirsTextdebut", LoadPack.Translate("Message du début du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant au début du ticket")));
            Params.AddParam(new Param("ParamsAvoirs", "ParamsAvoirsTextFin", LoadPack.Translate("Message de la fin du ticket"), ParamType.Text, "", ParamLocation.onlyhim,
                LoadPack.Translate("Texte figurant à la fin du ticket")));
            Params.AddParam(new Param("ParamsAvoirs", "ParamsAvoirsTitre", LoadPack.Translate("Titre du bon"), ParamType.String, "", ParamLocation.onlyhim,
                LoadPack.Translate("Nom du bon")));

            //facturation automatique des clients après l'envoie des doc caisse
            Params.AddCategory(new ParamCategory("OptionsGenerales", "Facturation", LoadPack.Translate("Facturation"), ""));
            Params.AddParam(new Param("Facturation", "NumFormatFacture", LoadPack.Translate("Numéro du format d'impression des ventes au détail"), ParamType.String, "1", ParamLocation.forall,
                LoadPack.Translate("Entrer le numéro de référence du format d'impression des factures pour ce profil")));

            // The three invoicing groups, FacturationCli, FacturationTra and FacturationTraMembre,
            // repeat the same settings. Each has a note, a mode, an interval (default Mensuelle),
            // a day of the month (default 31), a day of the week (default Sunday) and a payment
            // delay (default 7 days). Their keys differ only by prefix. FactDebitOnlyCredit exists
            // only in the client group, and AutoFactTraNoCoef only in the transfer group.
            // FactCliMode uses ModeFacturationMembre, while the other two groups use
            // ModeFacturationTra.
            Params.AddCategory(new ParamCategory("Facturation", "FacturationCli", LoadPack.Translate("Facturation ventes au détail"), ""));
            Params.AddParam(new Param("FacturationCli", "AutoFactDebit", LoadPack.Translate("Facturer automatiquement les débits"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Créer les factures automatiquement pour les débits")));
            Params.AddParam(new Param("FacturationCli", "FactDebitNote", LoadPack.Translate("Note pour les factures générées automatiquement"), ParamType.Text, "", ParamLocation.userandhim,
                LoadPack.Translate("Note pour les factures de débits générées automatiquement.")));
            Params.AddParam(new Param("FacturationCli", "FactDebitInterval", LoadPack.Translate("Période de facturation automatique"), ParamType.Enum, IntervaleFacturation.Mensuelle, ParamLocation.userandhim,
                LoadPack.Translate("Facturer les débits automatiquement à chaque période échue")));
            Params.AddParam(new Param("FacturationCli", "FactDebitMonthStart", LoadPack.Translate("Jour du mois quand terminer les périodes de facturation mensuelles"), ParamType.Integer, 31, ParamLocation.userandhim,
                LoadPack.Translate("Jour du mois quand terminer les périodes de facturation mensuelles")));
            Params.AddParam(new Param("FacturationCli", "FactDebitWeekStart", LoadPack.Translate("Jour de la semaine quand terminer les périodes de facturation hebdomadaires"), ParamType.Enum, DayOfWeek.Sunday, ParamLocation.userandhim,
                LoadPack.Translate("Jour de la semaine quand terminer les périodes de facturation hebdomadaires")));
            Params.AddParam(new Param("FacturationCli", "FactCliMode", LoadPack.Translate("Mode de facturation"), ParamType.Enum, ModeFacturationMembre.Societe, ParamLocation.userandhim,
                LoadPack.Translate("Facturer")));
            Params.AddParam(new Param("FacturationCli", "FactDebitOnlyCredit", LoadPack.Translate("Facturer uniquement les débits non reglés"), ParamType.Boolean, true, ParamLocation.userandhim,
                LoadPack.Translate("Facturer uniquement les débits non reglés")));
            Params.AddParam(new Param("FacturationCli", "FactDebitDelay", LoadPack.Translate("Nombre de jours accordés pour le paiement"), ParamType.Integer, 7, ParamLocation.userandhim,
                LoadPack.Translate("Nombre de jours accordés pour le paiement après la fin de la période")));

            Params.AddCategory(new ParamCategory("Facturation", "FacturationTra", LoadPack.Translate("Facturation ventes internes et transferts de marchandises"), ""));
            Params.AddParam(new Param("FacturationTra", "AutoFactTra", LoadPack.Translate("Facturer automatiquement les ventes internes"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Créer les factures automatiquement pour les ventes internes")));
            Params.AddParam(new Param("FacturationTra", "AutoFactTraNoCoef", LoadPack.Translate("Facturer automatiquement les transferts de marchandises"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Créer les factures automatiquement pour les transferts sans coefficient.")));
            Params.AddParam(new Param("FacturationTra", "FactTraNote", LoadPack.Translate("Note pour les factures générées automatiquement"), ParamType.Text, "", ParamLocation.userandhim,
                LoadPack.Translate("Note pour les factures de transferts générées automatiquement.")));
            Params.AddParam(new Param("FacturationTra", "FactTraMode", LoadPack.Translate("Mode de facturation"), ParamType.Enum, ModeFacturationTra.Societe, ParamLocation.userandhim,
                LoadPack.Translate("Facturer")));
            Params.AddParam(new Param("FacturationTra", "FactTraInterval", LoadPack.Translate("Période de facturation automatique"), ParamType.Enum, IntervaleFacturation.Mensuelle, ParamLocation.userandhim,
                LoadPack.Translate("Facturer les ventes internes automatiquement à chaque période échue")));
            Params.AddParam(new Param("FacturationTra", "FactTraMonthStart", LoadPack.Translate("Jour du mois quand terminer les périodes de facturation mensuelles"), ParamType.Integer, 31, ParamLocation.userandhim,
                LoadPack.Translate("Jour du mois quand terminer les périodes de facturation mensuelles")));
            Params.AddParam(new Param("FacturationTra", "FactTraWeekStart", LoadPack.Translate("Jour de la semaine quand terminer les périodes de facturation hebdomadaires"), ParamType.Enum, DayOfWeek.Sunday, ParamLocation.userandhim,
                LoadPack.Translate("Jour de la semaine quand terminer les périodes de facturation hebdomadaires")));
            Params.AddParam(new Param("FacturationTra", "FactTraDelay", LoadPack.Translate("Nombre de jours accordés pour le paiement"), ParamType.Integer, 7, ParamLocation.userandhim,
                LoadPack.Translate("Nombre de jours accordés pour le paiement après la fin de la période")));

            Params.AddCategory(new ParamCategory("Facturation", "FacturationTraMembre", LoadPack.Translate("Facturation ventes en gros"), ""));
            Params.AddParam(new Param("FacturationTraMembre", "AutoFactTraMembre", LoadPack.Translate("Facturer automatiquement les ventes en gros"), ParamType.Boolean, false, ParamLocation.userandhim,
                LoadPack.Translate("Créer les factures automatiquement pour les ventes en gros")));
            Params.AddParam(new Param("FacturationTraMembre", "FactTraMembreNote", LoadPack.Translate("Note pour les factures générées automatiquement"), ParamType.Text, "", ParamLocation.userandhim,
                LoadPack.Translate("Note pour les factures de ventes en gros générées automatiquement.")));
            Params.AddParam(new Param("FacturationTraMembre", "FactTraMembreMode", LoadPack.Translate("Mode de facturation"), ParamType.Enum, ModeFacturationTra.Societe, ParamLocation.userandhim,
                LoadPack.Translate("Facturer")));
            Params.AddParam(new Param("FacturationTraMembre", "FactTraMembreInterval", LoadPack.Translate("Période de facturation automatique"), ParamType.Enum, IntervaleFacturation.Mensuelle, ParamLocation.userandhim,
                LoadPack.Translate("Facturer les ventes internes automatiquement à chaque période échue")));
            Params.AddParam(new Param("FacturationTraMembre", "FactTraMembreMonthStart", LoadPack.Translate("Jour du mois quand terminer les périodes de facturation mensuelles"), ParamType.Integer, 31, ParamLocation.userandhim,
                LoadPack.Translate("Jour du mois quand terminer les périodes de facturation mensuelles")));
            Params.AddParam(new Param("FacturationTraMembre", "FactTraMembreWeekStart", LoadPack.Translate("Jour de la semaine quand terminer les périodes de facturation hebdomadaires"), ParamType.Enum, DayOfWeek.Sunday, ParamLocation.userandhim,
                LoadPack.Translate("Jour de la semaine quand terminer les périodes de facturation hebdomadaires")));
            Params.AddParam(new Param("FacturationTraMembre", "FactTraMembreDelay", LoadPack.Translate("Nombre de jours accordés pour le paiement"), ParamType.Integer, 7, ParamLocation.userandhim,
                LoadPack.Translate("Nombre de jours accordés pour le paiement après la fin de la période")));

            //clients
            Params.AddCategory(new ParamCategory("", "Client", LoadPack.Translate("Fichier client"), "clients"));
            Params.AddParam(new Param("Client", "ParamsCarteDefaut", LoadPack.Translate("Type de carte client à créer par défaut"), ParamType.CarteFidelite, "16384",
                ParamLocation.onlyhim, LoadPack.Translate("Définit le type de carte de fidélité crée en même temps que chaque client")));

            //param Network
            Params.AddCategory(new ParamCategory("System", "Network", LoadPack.Translate("Options réseau"), ""));
            Params.AddParam(new Param("Network", "ParamsRemoteMaintenance", LoadPack.Translate("Autoriser les accès de maintenance à distance"), ParamType.Boolean, true,
                ParamLocation.userandhim, LoadPack.Translate("Permettre à Northwind Support d'intervenir discrètement sur votre système en s'y connectant à distance")));

            //cartes sur mobile
            Params.AddCategory(new ParamCategory("OptionsServices", "OptionsFidelisa", LoadPack.Translate("Cartes de fidélités sur mobiles"), ""));
            // The order values here run from 10 to 65. FidelisaMail is the only onlyhim entry in
            // the group.
            Params.AddParam(new Param("OptionsFidelisa", "FidelisaProvider", 10, LoadPack.Translate("Provider"), ParamType.String, "", ParamLocation.userandhim, LoadPack.Translate("Provider")));
            Params.AddParam(new Param("OptionsFidelisa", "FidelisaProviderKey", 20, LoadPack.Translate("ProviderKey"), ParamType.String, "", ParamLocation.userandhim, LoadPack.Translate("ProviderKey")));
            Params.AddParam(new Param("OptionsFidelisa", "FidelisaHost", 30, LoadPack.Translate("Host"), ParamType.String, "", ParamLocation.userandhim, LoadPack.Translate("Host")));
            Params.AddParam(new Param("OptionsFidelisa", "FidelisaMail", 40, LoadPack.Translate("E-mail"), ParamType.String, "", ParamLocation.onlyhim, LoadPack.Translate("E-mail")));
            Params.AddParam(new Param("OptionsFidelisa", "FidelisaCodeCadeauxActif", 45, LoadPack.Translate("Gestion cadeau plus"), ParamType.Boolean, false, ParamLocation.userandhim, LoadPack.Translate("Gestion cadeau plus")));
            Params.AddParam(new Param("OptionsFidelisa", "FidelisaCodeCadeaux", 50, LoadPack.Translate("Code barres cadeau"), ParamType.String, "", ParamLocation.userandhim, LoadPack.Translate("Code barres cadeau")));
            Params.AddParam(new Param("OptionsFidelisa", "FidelisaCodeCadeauxlibelle", 55, LoadPack.Translate("Libelle du cadeau"), ParamType.String, "", ParamLocation.userandhim, LoadPack.Translate("Libelle du cadeau")));
            Params.AddParam(new Param("OptionsFidelisa", "FidelisaCodeNomCarte", 60, LoadPack.Translate("Nom de la carte"), ParamType.String, "", ParamLocation.userandhim, LoadPack.Translate("Nom de la carte")));
            Params.AddParam(new Param("OptionsFidelisa", "FidelisaPeremption", 65, LoadPack.Translate("Péremption extérieur"), ParamType.Boolean, true, ParamLocation.userandhim, LoadPack.Translate("Polaris pousse toujours les points, même si la carte est périmée pour lui")));
        }

        /// <summary>
        /// Copies the saved values onto ParamsValues.Comportement after the base plugin has applied
        /// its own. Each key must match one registered in SetParamsList and be read with the getter
        /// that fits its ParamType. Boolean uses GetBool, Integer and Enum use GetInt32, String,
        /// Text and the picker types use GetString, Numeric uses GetDecimal and Date uses
        /// GetDateTime. Enum parameters therefore arrive as their integer values.
        /// </summary>
        public override void ApplyParams(IParamsValues ParamsValues)
        {
            // Runs first, so the base plugin applies its values before this plugin writes to
            // Comportement.
            base.ApplyParams(ParamsValues);

            // In this method the local name Params is the behaviour object, not the ParamsSet used
            // in SetParamsList. Every assignment below writes to ParamsValues.Comportement.
            PreParamsComportement Params = ParamsValues.Comportement;

            Params.TypeMagasin = ParamsValues.GetInt32("TypeMagasin");
            Params.TypeVendeur = ParamsValues.GetInt32("TypeVendeur");
            Params.TypePhone = ParamsValues.GetInt32("ParamsPhoneDefaut");
            Params.TypeMembre = ParamsValues.GetInt32("ParamsTypeMembre");
            Params.TypeModele = ParamsValues.GetInt32("TypeModele");
            Params.AffJourSemaine = ParamsValues.GetInt32("TypeJdS");
            Params.ADispo = ParamsValues.GetBool("ADispo");

            Params.UCategorie1 = ParamsValues.GetInt32("ParamsClassUseCat1");
            Params.UCategorie2 = ParamsValues.GetInt32("ParamsClassUseCat2");
            Params.UCategorie3 = ParamsValues.GetInt32("ParamsClassUseCat3");
            Params.UCategorie4 = ParamsValues.GetInt32("ParamsClassUseCat4");
            Params.Categorie1 = ParamsValues.GetString("ParamsClassNameCat1");
            Params.Categorie2 = ParamsValues.GetString("ParamsClassNameCat2");
            Params.Categorie3 = ParamsValues.GetString("ParamsClassNameCat3");
            Params.Categorie4 = ParamsValues.GetString("ParamsClassNameCat4");

            //declinaison
            Params.UNiveau1 = ParamsValues.GetInt32("ParamsClassUseNiv1");
            Params.UNiveau2 = ParamsValues.GetInt32("ParamsClassUseNiv2");
            Params.UNiveau3 = ParamsValues.GetInt32("ParamsClassUseNiv3");
            Params.UNiveau4 = ParamsValues.GetInt32("ParamsClassUseNiv4");
            Params.Niveau1 = ParamsValues.GetString("ParamsClassNameNiv1");
            Params.Niveau2 = ParamsValues.GetString("ParamsClassNameNiv2");
            Params.Niveau3 = ParamsValues.GetString("ParamsClassNameNiv3");
            Params.Niveau4 = ParamsValues.GetString("ParamsClassNameNiv4");

            // The loop in SetParamsList registers no ParamsClassUsePVA key, so A cannot be read
            // the way B to F are.
            Params.UTarificationA = 1;//toujours utilisé pour l'instant
            Params.UTarificationB = ParamsValues.GetInt32("ParamsClassUsePVB");
            Params.UTarificationC = ParamsValues.GetInt32("ParamsClassUsePVC");
            Params.UTarificationD = ParamsValues.GetInt32("ParamsClassUsePVD");
            Params.UTarificationE = ParamsValues.GetInt32("ParamsClassUsePVE");
            Params.UTarificationF = ParamsValues.GetInt32("ParamsClassUsePVF");

            // There is no ParamsClassTaxePVA key either. A always takes the normal tax type, cast
            // to int to match the integer form in which B to F are read.
            Params.TaxeTarificationA = (int)PreParamsComportement.TypeTaxeTarification.normal;
            Params.TaxeTarificationB = ParamsValues.GetInt32("ParamsClassTaxePVB");
            Params.TaxeTarificationC = ParamsValues.GetInt32("ParamsClassTaxePVC");
            Params.TaxeTarificationD = ParamsValues.GetInt32("ParamsClassTaxePVD");
            Params.TaxeTarificationE = ParamsValues.GetInt32("ParamsClassTaxePVE");
            Params.TaxeTarificationF = ParamsValues.GetInt32("ParamsClassTaxePVF");

            // ParamsClassNamePVA is the only key for tarification A that SetParamsList registers.
            Params.TarificationA = ParamsValues.GetString("ParamsClassNamePVA");
            Params.TarificationB = ParamsValues.GetString("ParamsClassNamePVB");
            Params.TarificationC = ParamsValues.GetString("ParamsClassNamePVC");
            Params.TarificationD = ParamsValues.GetString("ParamsClassNamePVD");
            Params.TarificationE = ParamsValues.GetString("ParamsClassNamePVE");
            Params.TarificationF = ParamsValues.GetString("ParamsClassNamePVF");

            Params.PaysDefaut = ParamsValues.GetString("PaysDefaut");
            Params.MonnaieDefaut = ParamsValues.GetString("MonnaieDefaut");
            Params.CollectionDefaut = ParamsValues.GetString("CollectionDefaut");
            Params.MultFourDefaut = ParamsValues.GetDecimal("MultFourDefaut");
            Params.SocieteDefaut = ParamsValues.GetString("SocieteDefaut");
            Params.DepotDefaut = ParamsValues.GetString("DepotDefaut");

            Params.CreaFourMarqAssocie = ParamsValues.GetBool("MarqFournAssocies");

            Params.EvtClient1 = ParamsValues.GetString("EvenementClient1");
            Params.EvtClient2 = ParamsValues.GetString("EvenementClient2");

            // Throws if the stored value is not a TypeParametre.Arrondi.
            Params.Arrondi = (TypeParametre.Arrondi)ParamsValues.GetValue("ParamsArrondi");

            Params.USous_Famille = ParamsValues.GetInt32("RFSUse");
            Params.ULibCritere = ParamsValues.GetInt32("LibCritereUse");
            Params.ULibModeles = ParamsValues.GetInt32("LibModeleUse");

            Params.CodeFournisseur = ParamsValues.GetBool("ParamCodeFournisseur");
            Params.MotAchatCode = ParamsValues.GetString("MotPACode");

            // Any value of 1 to 10 characters is kept as typed. An empty value, or one longer than
            // 10, becomes ten question marks, so MotAchatCode is never empty after this point. The
            // check runs right after the read, so later users of Params only see the replaced
            // value.
            if (Params.MotAchatCode.Length < 1 || Params.MotAchatCode.Length > 10)
            {
                Params.MotAchatCode = "??????????";
            }

            Params.ForceEtiquette = ParamsValues.GetBool("ParamForceEtiquette");
            Params.ForceTaxe = ParamsValues.GetBool("ParamForceTaxe");
            Params.ForceGrilleTaille = ParamsValues.GetBool("ParamForceGrilleTaille");
            Params.EtiquetteDefault = ParamsValues.GetString("ParamEtiquetteDefault");
            Params.TaxeDefault = ParamsValues.GetString("ParamTaxeDefault");
            Params.GrilleTailleDefault = ParamsValues.GetString("ParamGrilleTailleDefault");
            Params.VisibleEtiquette = ParamsValues.GetBool("ParamVisibleEtiquette");
            Params.VisibleTaxe = ParamsValues.GetBool("ParamVisibleTaxe");
            // The key ParamVisibleGrilleTaille fills VisibleGrille, whose name differs from the
            // key.
            Params.VisibleGrille = ParamsValues.GetBool("ParamVisibleGrilleTaille");
            Params.GenerationGencod = ParamsValues.GetBool("ParamGenerationGencod");
            Params.GenerationAllArticle = ParamsValues.GetBool("ParamGenerationAllArticle");
            Params.GenerationAllPrix = ParamsValues.GetBool("ParamGenerationAllPrix");
            Params.CreationPrixCatalogue = ParamsValues.GetBool("ParamCreationPrixCatalogue");
            Params.MaskGencod = ParamsValues.GetString("ParamMaskGencod");

            //options articles
            Params.PolitiquePrixBoutique = ParamsValues.GetInt32("OptionsPolitiquePrixBoutique");

            // These integers come from Enum parameters. The two cession policies are limited to
            // the values listed in FX.
            Params.PolitiqueDeSaisie = ParamsValues.GetInt32("OptionsPolitiqueDeSaisie");
            Params.PolitiquePrixCession = ParamsValues.GetInt32("OptionsPolitiquePrixCession");
            Params.PolitiquePrixCessionVte = ParamsValues.GetInt32("OptionsPolitiquePrixCessionVte");
            Params.ParametreTraAvancee = ParamsValues.GetBool("OptionsParametreTraAvancee");
            Params.ModificationEmetteur = ParamsValues.GetBool("OptionsModificationEmetteur");
            Params.OptionsSaisieNegatif = ParamsValues.GetBool("OptionsSaisieNegatif");
            Params.OptionsOneFournisseur = ParamsValues.GetBool("OptionsOneFournisseur");
            Params.OptionsRRTParDepot = ParamsValues.GetBool("OptionsRRTParDepot");
            Params.NumFormatFacture = ParamsValues.GetString("NumFormatFacture");
            Params.GenerationScriptGencod = ParamsValues.GetBool("ParamGenerationScriptGencod");

            // .Date drops any time of day, so only the day is kept for the solde start and end.
            Params.DateDebutSolde = ParamsValues.GetDateTime("ParamDateSoleDebut").Date;
            Params.DateFinSolde = ParamsValues.GetDateTime("ParamDateSoleFin").Date;

            Params.TypeCritere = ParamsValues.GetInt32("TypeCritere");
            Params.MonnaiesSynchrone = ParamsValues.GetBool("MonnaiesSynchrone");

            // The stored parameter holds only the inner content of ScriptGencods. The XML
            // declaration and the ScriptGencodParams root with its xsi and xsd namespaces are
            // rebuilt around it here. The text is concatenated without escaping, so it must
            // already be well-formed XML that fits inside ScriptGencods. An empty parameter gives
            // an empty ScriptGencods element. When GenerationScriptGencod is false this block is
            // skipped, and GenerationScriptGencodParams keeps whatever value it already held.
            if (Params.GenerationScriptGencod)
            {
                //recuperation des paramètres de RetourScript
                TypeParametre.ScriptGencodParams ScriptGencodParams = SerializableXml<TypeParametre.ScriptGencodParams>.LoadFromXML("<?xml version=\"1.0\" encoding=\"utf-16\" ?>\n" +
                    "<ScriptGencodParams xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\n" +
                    "<ScriptGencods>" + ParamsValues.GetString("ParamGenerationScriptGencodParams") + "</ScriptGencods></ScriptGencodParams>");

                // A null result from LoadFromXML is replaced by an empty ScriptGencodParams and
                // logged as a warning. Once script generation is enabled,
                // GenerationScriptGencodParams is never left null.
                if (!(ScriptGencodParams == null))
                {
                    Params.GenerationScriptGencodParams = ScriptGencodParams;
                }
                else
                {
                    Params.GenerationScriptGencodParams = new TypeParametre.ScriptGencodParams();
                    ULog.ThreadLog.Warning("Problème de lecture sur GenerationScriptGencodParams");
                }
            }
            Params.TailleDecimal = ParamsValues.GetInt32("ParamTailleDecimal");

            // Always set to true, not read from any parameter.
            Params.RbRemise = true;

            // A fixed value, not read from any parameter.
            Params.DateDActivation = new DateTime(2000, 1, 1);

            Params.PlanAchatTempReel = ParamsValues.GetBool("ParamsPlanAchatTempReel");
            Params.PrincipauxFiltre = ParamsValues.GetString("ParamsPrincipauxFiltre");
        }

        #endregion

        #region Plugin

        /// <summary>
        /// Returns five scheduled tasks and one update treatment, MAJINVBAR. Each cron task gets a
        /// translated label, its task type, a string that is a type name for every task except city
        /// localisation (which passes an empty string), and its rights array. The defect task also
        /// passes a translated "Système" label. The reorder task passes an empty rights array.
        /// </summary>
        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[] {
                new PluginCronTache(LoadPack.Translate("Réapprovisionnement par stocks d'alerte"), typeof(TacheCronReappro), "StockIdeal.Reappro,StockIdeal", new CSTRights[] { }),
                new PluginCronTache(LoadPack.Translate("Localisation de villes"), typeof(TacheCronCoordonnees), "", new CSTRights[] { CSTRights.UrMembreNonMenuMembreNonAdmin }),
                new PluginCronTache(LoadPack.Translate("Préparation d'inventaire"), typeof(TacheCronPrepInv), "Inventaires.InvPreparationCtrl", new CSTRights[] { CSTRights.Parameter037UrReappro005InvImpressionPrepInv }),
                new PluginCronTache(LoadPack.Translate("SMS et Mailing automatique"), typeof(TacheCronSMSAuto), "Mailing.AutoSMS", new CSTRights[] { CSTRights.Parameter037UrMailing001SMSauto }),
                new PluginCronTache(LoadPack.Translate("Gestion des défectueux"), typeof(TacheCronGDefectueux), "CronDesigner.CronTabConfControls.ArgsGDefectueux, CronDesigner", LoadPack.Translate("Système"), new CSTRights[] { CSTRights.Parameter037UrReappro006CronDefect }),
                new PluginMAJTraitment("MAJINVBAR", typeof(MAJInvBar), new CSTRights[] { CSTRights.Parameter037UrReappro005InvImport }),
            };
        }

        #endregion
    }
}
