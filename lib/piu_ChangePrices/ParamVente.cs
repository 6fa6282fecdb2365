using System;
using LoadResources;
using PlugIns;
using TemplateObjet.ParamsControl;

namespace piu_ChangePrices
{
    /// <summary>
    /// Les options de vente de la caisse. Le module déclare ses paramètres (par profil dans chaque magasin, sauf le choix de la taxe
    /// par défaut, pour le magasin) et, quand les valeurs d'un environnement lui sont appliquées, les range dans OptionVente, lue par
    /// la caisse (Ventes.OVentesNF525, la fin de journée) et le module de ventes (taxe des ventes en sous-famille). Un changement des
    /// claviers tactiles lève ChangementDeClavier.
    /// </summary>
    public class ParamVente : Plugin
    {
        /// <summary>Les options de vente en vigueur.</summary>
        public class OptionsVente
        {
            /// <summary>Numéro du groupe de taxe des ventes sans article (sous-famille) ; vide : la caisse ne s'ouvre pas.</summary>
            public string TaxeVenteDefaut = "";
            /// <summary>Le caissier est No_Caissier, sans saisie.</summary>
            public bool AutoCaissier;
            public string No_Caissier = "";
            /// <summary>Le dernier vendeur est proposé comme caissier.</summary>
            public bool AutoVendeur;
            /// <summary>« FT » validé seul quand le débit est soldé.</summary>
            public bool AutoFT;
            /// <summary>Le numéro de débit proposé est validé seul.</summary>
            public bool ValiderLeCodeDebit;
            /// <summary>Un code barre inconnu est refusé (sinon vendu sans article).</summary>
            public bool RefuserLesArticleInexistant;
            /// <summary>Un client est demandé pour toute vente.</summary>
            public bool ForceLaSaisieDUnClient;
            /// <summary>Code postal du client demandé en fin de transaction ; ForceSaisieLocalisation : sa saisie est obligatoire.</summary>
            public bool Localisation;
            public bool ForceSaisieLocalisation;
            /// <summary>Remises automatiques des articles en promotion.</summary>
            public bool Promotion;
            /// <summary>Taux de change et détaxe saisis dans le règlement.</summary>
            public bool TauxFlottant;
            public bool DetaxeFlottant;
            /// <summary>Remise en banque en aveugle (montants comptés, sans voir les montants attendus).</summary>
            public bool EnAveugle;
            // Fin de journée : ce qui est imprimé.
            public bool SortieZ = true;
            public bool SortieBanque;
            public bool Bons;
            public bool RemiseEs;
            public bool SortieBouillard;
            public bool Detailcaisse;
            public bool ClientBrouillard;
            public bool ZA4;
            public bool DetailVendeur;
            public bool DocComptable;
            public bool SortieFeuilleJournee;
            // Aide article (F7).
            public bool ListeDesMagasin;
            public bool LigneCommande;
            public bool LigneDateCommande;
            public bool LigneVente;
            // Claviers.
            /// <summary>Le clavier visuel du système est ouvert avec la caisse.</summary>
            public bool OpenClavier;
            /// <summary>Claviers tactiles du bas et de droite : numéros dans clavierstactile.</summary>
            public bool TactileBas;
            public string No_TactileBas = "";
            public bool TactileDroite;
            public string No_TactileDroite = "";
        }

        static OptionsVente _OptionVente = new OptionsVente();

        /// <summary>Les options de vente en vigueur (celles du dernier environnement appliqué).</summary>
        public static OptionsVente OptionVente
        {
            get { return _OptionVente; }
            set { _OptionVente = value ?? new OptionsVente(); }
        }

        /// <summary>Levé quand les claviers tactiles changent.</summary>
        public static event EventHandler ChangementDeClavier;

        protected override string GetName()
        {
            return "piu_ChangePrices";
        }

        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[0];
        }

        static readonly string[] _Booleens =
        {
            "AutoCaissier", "AutoVendeur", "AutoFT", "ValiderLeCodeDebit", "RefuserLesArticleInexistant", "ForceLaSaisieDUnClient",
            "Localisation", "ForceSaisieLocalisation", "Promotion", "TauxFlottant", "DetaxeFlottant", "EnAveugle",
            "SortieZ", "SortieBanque", "Bons", "RemiseEs", "SortieBouillard", "Detailcaisse", "ClientBrouillard", "ZA4", "DetailVendeur",
            "DocComptable", "SortieFeuilleJournee", "ListeDesMagasin", "LigneCommande", "LigneDateCommande", "LigneVente",
            "OpenClavier", "TactileBas", "TactileDroite",
        };

        static string _Libelle(string Nom)
        {
            switch (Nom)
            {
                case "AutoCaissier": return LoadPack.Translate("Caissier automatique");
                case "AutoVendeur": return LoadPack.Translate("Proposer le dernier vendeur comme caissier");
                case "AutoFT": return LoadPack.Translate("Fin de transaction automatique quand le débit est soldé");
                case "ValiderLeCodeDebit": return LoadPack.Translate("Valider le numéro de débit proposé");
                case "RefuserLesArticleInexistant": return LoadPack.Translate("Refuser les codes barres inconnus");
                case "ForceLaSaisieDUnClient": return LoadPack.Translate("Imposer la saisie d'un client");
                case "Localisation": return LoadPack.Translate("Demander le code postal du client");
                case "ForceSaisieLocalisation": return LoadPack.Translate("Imposer la saisie du code postal");
                case "Promotion": return LoadPack.Translate("Remises automatiques des promotions");
                case "TauxFlottant": return LoadPack.Translate("Saisir le taux des devises");
                case "DetaxeFlottant": return LoadPack.Translate("Saisir le taux de détaxe");
                case "EnAveugle": return LoadPack.Translate("Remise en banque en aveugle");
                case "SortieZ": return LoadPack.Translate("Imprimer le ticket Z en fin de journée");
                case "SortieBanque": return LoadPack.Translate("Ticket Z : remise en banque");
                case "Bons": return LoadPack.Translate("Ticket Z : bons");
                case "RemiseEs": return LoadPack.Translate("Ticket Z : remises");
                case "SortieBouillard": return LoadPack.Translate("Imprimer le brouillard de caisse");
                case "Detailcaisse": return LoadPack.Translate("Brouillard : détail par caisse");
                case "ClientBrouillard": return LoadPack.Translate("Brouillard : détail par client");
                case "ZA4": return LoadPack.Translate("Brouillard : écarts");
                case "DetailVendeur": return LoadPack.Translate("Brouillard : détail par vendeur");
                case "DocComptable": return LoadPack.Translate("Brouillard : document comptable");
                case "SortieFeuilleJournee": return LoadPack.Translate("Imprimer la feuille de journée");
                case "ListeDesMagasin": return LoadPack.Translate("Aide article : stocks des magasins");
                case "LigneCommande": return LoadPack.Translate("Aide article : commandes");
                case "LigneDateCommande": return LoadPack.Translate("Aide article : dates des commandes");
                case "LigneVente": return LoadPack.Translate("Aide article : ventes");
                case "OpenClavier": return LoadPack.Translate("Ouvrir le clavier visuel");
                case "TactileBas": return LoadPack.Translate("Clavier tactile en bas");
                case "TactileDroite": return LoadPack.Translate("Clavier tactile à droite");
                default: return Nom;
            }
        }

        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);
            Params.AddCategory(new ParamCategory("", "OptionsVente", LoadPack.Translate("Options de vente"), "paramVente"));
            Params.AddParam(new Param("OptionsVente", "TaxeVenteDefaut", LoadPack.Translate("Taxe des ventes sans article"), ParamType.Taxe, "", ParamLocation.onlyhim,
                LoadPack.Translate("Groupe de taxe des ventes en sous-famille ; la caisse ne s'ouvre pas sans lui")));
            Params.AddParam(new Param("OptionsVente", "No_Caissier", LoadPack.Translate("Caissier automatique (numéro du vendeur)"), ParamType.String, "", ParamLocation.userandhim,
                LoadPack.Translate("Le vendeur pris comme caissier quand le caissier est automatique")));
            Params.AddParam(new Param("OptionsVente", "No_TactileBas", LoadPack.Translate("Clavier tactile du bas"), ParamType.String, "", ParamLocation.userandhim,
                LoadPack.Translate("Numéro du clavier tactile (clavierstactile)")));
            Params.AddParam(new Param("OptionsVente", "No_TactileDroite", LoadPack.Translate("Clavier tactile de droite"), ParamType.String, "", ParamLocation.userandhim,
                LoadPack.Translate("Numéro du clavier tactile (clavierstactile)")));
            PreParamsComportement.TOptionVente Tiroir = new PreParamsComportement.TOptionVente();
            Params.AddParam(new Param("OptionsVente", "OpenTiroirFC", LoadPack.Translate("Ouvrir le tiroir à chaque ticket"), ParamType.Boolean, Tiroir.OpenTiroirFC,
                ParamLocation.userandhim, LoadPack.Translate("Le tiroir-caisse s'ouvre à l'enregistrement d'un ticket")));
            Params.AddParam(new Param("OptionsVente", "OpenTiroirFin", LoadPack.Translate("Ouvrir le tiroir en fin de journée"), ParamType.Boolean, Tiroir.OpenTiroirFin,
                ParamLocation.userandhim, LoadPack.Translate("Le tiroir-caisse s'ouvre à la remise en banque et à la fin de journée")));
            Params.AddParam(new Param("OptionsVente", "VerifeAlpha", LoadPack.Translate("Ne pas contrôler les codes inconnus"), ParamType.Boolean, false,
                ParamLocation.userandhim, LoadPack.Translate("Sans cette option, un code inconnu est contrôlé : clé EAN 13 d'un code numérique, refus d'une référence alphanumérique")));
            OptionsVente Defaut = new OptionsVente();
            foreach (string Nom in _Booleens)
                Params.AddParam(new Param("OptionsVente", Nom, _Libelle(Nom), ParamType.Boolean, (bool)typeof(OptionsVente).GetField(Nom).GetValue(Defaut),
                    ParamLocation.userandhim, _Libelle(Nom)));
        }

        public override void ApplyParams(IParamsValues ParamsValues)
        {
            base.ApplyParams(ParamsValues);
            OptionsVente Ancienne = _OptionVente;
            OptionsVente Options = new OptionsVente();
            Options.TaxeVenteDefaut = ParamsValues.GetString("TaxeVenteDefaut") ?? "";
            Options.No_Caissier = ParamsValues.GetString("No_Caissier") ?? "";
            Options.No_TactileBas = ParamsValues.GetString("No_TactileBas") ?? "";
            Options.No_TactileDroite = ParamsValues.GetString("No_TactileDroite") ?? "";
            foreach (string Nom in _Booleens)
                typeof(OptionsVente).GetField(Nom).SetValue(Options, ParamsValues.GetBool(Nom));
            _OptionVente = Options;
            if (ParamsValues.Comportement != null)
            {
                ParamsValues.Comportement.OptionVente.OpenTiroirFC = ParamsValues.GetBool("OpenTiroirFC");
                ParamsValues.Comportement.OptionVente.OpenTiroirFin = ParamsValues.GetBool("OpenTiroirFin");
                ParamsValues.Comportement.ParamCodeBarres.VerifeAlpha = ParamsValues.GetBool("VerifeAlpha");
            }

            if (Ancienne.TactileBas != Options.TactileBas || Ancienne.TactileDroite != Options.TactileDroite
                || Ancienne.No_TactileBas != Options.No_TactileBas || Ancienne.No_TactileDroite != Options.No_TactileDroite)
            {
                EventHandler Handler = ChangementDeClavier;
                if (Handler != null) Handler(this, EventArgs.Empty);
            }
        }
    }
}
