using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LoadResources;
using logger;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Le cœur de l'objet métier des bons de stock : l'entête (mvtent), ses bons par magasin (mvtmagasin), leurs lignes par
    /// déclinaison (mvtlig) et leurs détails par taille (mvtdet). Un bon a une famille (TypeRealMvt) et un sous-type
    /// (TypeUniversalMvt) ; un transfert est une paire de bons magasin, l'émission (typeent 0x40, sens -1) dans le magasin
    /// émetteur et la réception (typeent 0x80, sens +1) dans le magasin récepteur, de même sous-type aux 16 bits bas près.
    /// La saisie se fait modèle par modèle (LoadCritMod) dans la grille des tailles (MvtTransfert).
    /// </summary>
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        #region État du bon

        /// <summary>Les magasins de la base (nom, monnaie, dépôt, options de coefficient), par numéro.</summary>
        private Dictionary<long, InfoMagasin> _DicNomMagasins = new Dictionary<long, InfoMagasin>();
        /// <summary>Les magasins cochés dans le bon.</summary>
        private readonly HashSet<long> _HashMagasin = new HashSet<long>();
        /// <summary>Les magasins d'où l'utilisateur peut émettre / où il peut recevoir.</summary>
        private HashSet<long> _HashMagEmis = new HashSet<long>();
        private HashSet<long> _HashMagRecept = new HashSet<long>();
        /// <summary>Les magasins proposés (émetteurs et récepteurs possibles).</summary>
        private readonly List<long> _Magasins = new List<long>();
        /// <summary>Les commandes fournisseur liées au bon (mvtcde) par numéro de commande.</summary>
        private readonly Dictionary<long, TClassTable> _DicCde = new Dictionary<long, TClassTable>();
        /// <summary>Les lignes (mvtlig) du modèle en cours par bon magasin et déclinaison (_CleLigne).</summary>
        private readonly Dictionary<string, TClassTable> _DicMvtLig = new Dictionary<string, TClassTable>();
        /// <summary>Les détails (mvtdet) par déclinaison, taille et couple de magasins (_CleDetail), puis par magasin du bon.</summary>
        private readonly Dictionary<string, Dictionary<long, TClassTable>> _DicMvtDet = new Dictionary<string, Dictionary<long, TClassTable>>();
        /// <summary>La disponibilité par taille (dispotaille) du modèle en cours, par "no_critmod-no_libtaille".</summary>
        private readonly Dictionary<string, TClassTable> _DicDispo = new Dictionary<string, TClassTable>();
        /// <summary>Les articles du modèle en cours : magasin → déclinaison (numéro magique) → ordre de taille.</summary>
        private Dictionary<long, Dictionary<long, Dictionary<int, TClassTable>>> _DicMagasinPosTailleArticle = new Dictionary<long, Dictionary<long, Dictionary<int, TClassTable>>>();
        /// <summary>Réception sur commande : quantités restant à recevoir des commandes liées, par déclinaison et taille (et par magasin).</summary>
        private readonly Dictionary<long, Dictionary<int, int>> _DicCritModPosTailleQteCde = new Dictionary<long, Dictionary<int, int>>();
        private readonly Dictionary<long, Dictionary<long, Dictionary<int, int>>> _DicCritModMagPosTailleQteCde = new Dictionary<long, Dictionary<long, Dictionary<int, int>>>();
        /// <summary>Date de valeur du bon.</summary>
        private DateTime _DateValeur = DateTime.Now.Date;
        /// <summary>Faux : la saisie ne peut pas rendre négatif le stock du magasin émetteur (SetNegatif).</summary>
        private bool _Negatif = true;
        /// <summary>Les parités des monnaies sont à relire (date de valeur changée).</summary>
        private bool _ReloadMonnaies = true;
        /// <summary>Un seul fournisseur pour les commandes liées au bon.</summary>
        private bool _OneFournisseurEnCde;
        /// <summary>Les liens (mvtmagasinlien) à écrire à la prochaine sauvegarde, et leurs clés déjà posées.</summary>
        private readonly Instructions _LiensEnAttente = new Instructions();
        /// <summary>
        /// These keys are cleared only by NewClass, so AddLien queues a given pair at most once per
        /// bon, even after it has been written.
        /// </summary>
        private readonly HashSet<string> _LiensPoses = new HashSet<string>();

        #endregion

        #region Constructeur, tables, contrôles

        public MetierMvt(IParamsValues ParamsValues, TypeRealMvt TypeRealMvt)
            : base(false)
        {
            // _ParamsValues and the family are set before NewMetier, because a new header reads
            // the default collection from the parameters.
            _ParamsValues = ParamsValues;
            _TypeRealMvtConfiguration = TypeRealMvt;
            _SousType = TypeUniversalMvt.Aucun;
            NewMetier();

            EvApresLoad += (sender, e) => _ApresLecture();
            EvAvantSauvegarde += (sender, e) =>
            {
                // Marking a column as changed puts a header already in the base into the save even
                // when only its children changed.
                if (_ForceSauveEntete && !_MvtEnt.IsCreation)
                {
                    _MvtEnt.SetModifDonnee("libelle");
                }
            };
            // This runs before the block save because it relies on IsCreation of the details, and
            // that only tells the new lines apart before they are written.
            EvAvantSauvegardeBlock += (sender, e) => _CompteursAnnulation();
            EvApresSauvegardeAvantCommit += (sender, e) =>
            {
                // Links are written after the bons are saved and before the commit. A MagicField
                // that points to a new bon only has its number by then. The queue is copied and
                // emptied before the write, so a later save does not send it again.
                if (_LiensEnAttente.Count > 0)
                {
                    Instructions Liens = new Instructions();
                    Liens.AddRange(_LiensEnAttente);
                    _LiensEnAttente.Clear();
                    SauvegardeParBlock(0, Liens);
                }
            };
        }

        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            // All per-bon state is reset here so nothing carries over from the previous bon.
            _MvtEnt = new TClassTable(Parent, new Ref_MvtEnt(_CollectionParDefaut()), ContexteCMetier);
            _ModeleEnCours = null;
            _Articles = null;
            _Listaille = null;
            _NLigne = 0;
            _IsSaisie = false;
            _SaisiePrix = null;
            _TarifcationEncours = null;
            _DateValeur = DateTime.Now.Date;
            _DicMvtMagasin.Clear();
            _DicMagasinExist.Clear();
            _DicCde.Clear();
            _DicMvtLig.Clear();
            _DicMvtDet.Clear();
            _DicDispo.Clear();
            _DicMagasinPosTailleArticle = new Dictionary<long, Dictionary<long, Dictionary<int, TClassTable>>>();
            _LiensEnAttente.Clear();
            _LiensPoses.Clear();
            return new TClassTable[] { _MvtEnt };
        }

        long _CollectionParDefaut()
        {
            if (_ParamsValues == null)
            {
                return 0;
            }
            long No_Collection;
            // A missing or unreadable default collection gives 0.
            long.TryParse(Convert.ToString(_ParamsValues.LocalComportement.CollectionDefaut, CultureInfo.InvariantCulture), out No_Collection);
            return No_Collection;
        }

        /// <summary>Après la lecture d'un bon : les dictionnaires de ses bons magasin, ses commandes liées, sa date et son type.</summary>
        void _ApresLecture()
        {
            _DicMvtMagasin.Clear();
            _DicMagasinExist.Clear();
            _DicCde.Clear();
            // Deleted and quarantined bons are registered too, so SetMagasinCheck and
            // _EnteteMagasin can restore them.
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                CalculDicMagasinEnt(MvtMagasin);
                if (MvtMagasin["datevaleur"] != null)
                {
                    // Each bon overwrites the date, so the last bon read that has one gives the
                    // date of the bon.
                    _DateValeur = ((DateTime)MvtMagasin["datevaleur"]).Date;
                }
            }
            foreach (TClassTable MvtCde in _Actifs(_MvtEnt.GetTables("mvtcde")))
            {
                // Only the first mvtcde of each supplier order is kept.
                if (MvtCde["no_entcde"] != null && !_DicCde.ContainsKey((long)MvtCde["no_entcde"]))
                {
                    _DicCde.Add((long)MvtCde["no_entcde"], MvtCde);
                }
            }
            // The family is inferred from the bons only when the object was built without one.
            if (_TypeRealMvtConfiguration == TypeRealMvt.Aucune)
            {
                _TypeRealMvtConfiguration = GetMvtEntTypeEntConfiguration();
            }
            _ReloadMonnaies = true;
        }

        [ErreurAttribut("1 : Un transfert ou une commande interne doit être entre deux magasins différents\n" +
                        "2 : Le coefficient sur le prix d'achat doit être positif\n" +
                        "3 : La tarification ne peut être de type aucune")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            foreach (TClassTable MvtMagasin in _Actifs(_MvtEnt.GetTables("mvtmagasin")))
            {
                switch ((TypeRealMvt)(int)MvtMagasin["typeent"])
                {
                    case TypeRealMvt.CommandeInterne:
                    case TypeRealMvt.EmissionStock:
                    case TypeRealMvt.ReceptionStock:
                        // A missing link, or a link to the bon's own magasin, is reported once,
                        // however many bons have it.
                        if (MvtMagasin["no_magasinlien"] == null || (long)MvtMagasin["no_magasinlien"] == (long)MvtMagasin["no_magasin"])
                        {
                            if (!Erreurs.Contains(1)) Erreurs.Add(1);
                        }
                        break;
                }
            }
            // A null coefficient passes, since it reads as 1 (GetMvtEntCoefPa).
            if (_MvtEnt["coef_pa"] != null && (decimal)_MvtEnt["coef_pa"] <= 0)
            {
                Erreurs.Add(2);
            }
            // Error 3 only concerns the sale and purchase-between-magasins sous-types listed, when
            // the cession price follows a tarification.
            if (GetMvtEntPolitiquePrixCession() == PolitiquePrixCession.Tarification && GetMvtEntTarification() == Tarification.Aucune)
            {
                switch (GetMvtEntSousTypeConfiguration())
                {
                    case TypeUniversalMvt.CommandInterneVte:
                    case TypeUniversalMvt.PrepaTraVte:
                    case TypeUniversalMvt.EmissionVteTra:
                    case TypeUniversalMvt.EmissionVteCdeTra:
                    case TypeUniversalMvt.ReceptionAchTra:
                    case TypeUniversalMvt.ReceptionAchCdeTra:
                    case TypeUniversalMvt.Devis:
                    case TypeUniversalMvt.CdeClient:
                    case TypeUniversalMvt.VteEnGros:
                        Erreurs.Add(3);
                        break;
                }
            }
            return Erreurs;
        }

        /// <summary>La règle d'arrondi des prix (paramètre ParamsArrondi du profil).</summary>
        public TemplateObjet.ParamsControl.TypeParametre.Arrondi GetArrondi()
        {
            if (_ParamsValues != null && _ParamsValues.LocalComportement.Arrondi != null)
            {
                return _ParamsValues.LocalComportement.Arrondi;
            }
            return TemplateObjet.ParamsControl.TypeParametre.Arrondi.Empty();
        }

        #endregion

        #region Tables de référence

        /// <summary>Détail par taille d'une ligne de bon.</summary>
        private class Ref_MvtDet : RepMetier.TRefTable
        {
            public Ref_MvtDet(RepCommon.TypeRW TypeRW)
                : base("mvtdet")
            {
                this.TypeRW = TypeRW;
                this.EvConstruction += delegate (object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                    // New details start with zero quantities, no price fixed by hand and no
                    // tarification, so the quantity subtractions used at validation never meet a
                    // null.
                    e.Parent.SetLecture("qt_cde", 0);
                    e.Parent.SetLecture("qt_mvt", 0);
                    e.Parent.SetLecture("qt_mvtcde", 0);
                    e.Parent.SetLecture("qt_a", 0);
                    e.Parent.SetLecture("manuel", 0);
                    e.Parent.SetLecture("tarification", (int)Tarification.Aucune);
                };
            }
        }

        /// <summary>Le modèle en cours de saisie, en lecture : ses déclinaisons, leurs articles par magasin et taille, leur disponibilité, sa grille de tailles.</summary>
        private class Ref_Modele : RepMetier.TRefTable
        {
            public Ref_Modele()
                : base("modele", RepCommon.TypeRW.Read)
            {
                this.EvConstruction += delegate (object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new Ref_CritMod());
                    new TClassTable(e.Parent, new Ref_GrilleTaille());
                };
            }
        }

        private class Ref_CritMod : RepMetier.TRefTable
        {
            public Ref_CritMod()
                : base("critmod", RepCommon.TypeRW.Read)
            {
                this.EvConstruction += delegate (object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new Ref_Article());
                    new TClassTables(e.Parent, new Ref_DispoTaille());
                };
            }
        }

        private class Ref_Article : RepMetier.TRefTable
        {
            public Ref_Article()
                : base("article", RepCommon.TypeRW.Read)
            {
                this.EvConstruction += delegate (object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                    new TClassTable(e.Parent, new Ref_LibTaille("libtaille"));
                };
            }
        }

        private class Ref_LibTaille : RepMetier.TRefTable
        {
            public Ref_LibTaille(string Alias)
                : base("libtaille", Alias, RepCommon.TypeRW.Read)
            {
            }
        }

        private class Ref_DispoTaille : RepMetier.TRefTable
        {
            public Ref_DispoTaille()
                : base("dispotaille", RepCommon.TypeRW.Read)
            {
            }
        }

        private class Ref_GrilleTaille : RepMetier.TRefTable
        {
            public Ref_GrilleTaille()
                : base("grille_taille", RepCommon.TypeRW.Read)
            {
                this.EvConstruction += delegate (object sender, RepMetier.TRefTable.EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new Ref_LibTaille("taille"));
                };
            }
        }

        #endregion

        #region Types

        /// <summary>Famille d'un sous-type : ses bits 16 et plus, ou 12 et plus pour les sous-types sous 0x100000 (réceptions, ajustements, tarifs, étiquettes, commandes fournisseur).</summary>
        static TypeRealMvt _Famille(TypeUniversalMvt TypeUniversalMvt)
        {
            int Valeur = (int)TypeUniversalMvt;
            // Example: 0x400005 >> 16 gives 0x40, and 0x3005, being under 0x100000, gives 0x3005
            // >> 12 = 3.
            return (TypeRealMvt)(Valeur >= 0x100000 ? Valeur >> 16 : Valeur >> 12);
        }

        /// <summary>Le sous-type par défaut d'une famille : le premier sous-type par défaut (GetTypeDefaut), sinon le premier de la famille.</summary>
        static TypeUniversalMvt _SousTypeParDefaut(TypeRealMvt TypeRealMvt)
        {
            if (TypeRealMvt == TypeRealMvt.Aucune)
            {
                return TypeUniversalMvt.Aucun;
            }
            List<TypeUniversalMvt> Defauts = GetTypeDefaut(TypeRealMvt);
            // For ReceptionStock the defaults list is not used and the scan below picks the
            // sous-type.
            if (TypeRealMvt != TypeRealMvt.ReceptionStock && Defauts.Count > 0)
            {
                return Defauts[0];
            }
            TypeUniversalMvt Premier = TypeUniversalMvt.Aucun;
            foreach (TypeUniversalMvt Type in Enum.GetValues(typeof(TypeUniversalMvt)))
            {
                if (Type != TypeUniversalMvt.Aucun && _Famille(Type) == TypeRealMvt)
                {
                    if (Premier == TypeUniversalMvt.Aucun)
                    {
                        Premier = Type;
                    }
                    // Enum.GetValues returns values in ascending order. The first sous-type of the
                    // family with bit 8 (0x100) clear is returned, and if every one has it set,
                    // the first of the family.
                    if ((((int)Type >> 8) & 0x1) != 0x1)
                    {
                        return Type;
                    }
                }
            }
            return Premier;
        }

        /// <summary>Le sous-type d'un bon magasin : pour une émission ou une réception, celui du bon avec la famille du bon magasin.</summary>
        static TypeUniversalMvt _SousTypeMagasin(TypeUniversalMvt TypeUniversalMvt, TypeRealMvt TypeEnt)
        {
            if (TypeEnt == TypeRealMvt.EmissionStock || TypeEnt == TypeRealMvt.ReceptionStock)
            {
                // The low 16 bits are kept and the bon magasin's own family goes into bits 16 and
                // up, so both bons of a transfer differ only in their family. Example: 0x400005
                // written on a reception bon becomes (0x0005 | 0x80 << 16) = 0x800005, and stays
                // 0x400005 on the emission. Other families keep the bon's sous-type as given.
                return (TypeUniversalMvt)(((int)TypeUniversalMvt & 0xFFFF) | ((int)TypeEnt << 16));
            }
            return TypeUniversalMvt;
        }

        static bool _IsTransfert(TypeRealMvt TypeRealMvt)
        {
            return TypeRealMvt == TypeRealMvt.EmissionStock || TypeRealMvt == TypeRealMvt.ReceptionStock;
        }

        /// <summary>Le sens des mouvements de stock d'une famille : sortie (-1), entrée (+1) ou aucun.</summary>
        static SensMvt _RetourSens(TypeRealMvt TypeRealMvt)
        {
            switch (TypeRealMvt)
            {
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.VenteClient:
                    return SensMvt.Debit;
                case TypeRealMvt.ReceptionStock:
                case TypeRealMvt.ReceptionFournisseur:
                case TypeRealMvt.AjustementStock:
                    return SensMvt.Credit;
                default:
                    return SensMvt.Aucun;
            }
        }

        #endregion

        #region Entête

        public TypeRealMvt GetMvtEntTypeEntConfiguration()
        {
            if (_TypeRealMvtConfiguration != TypeRealMvt.Aucune)
            {
                return _TypeRealMvtConfiguration;
            }
            TypeRealMvt Premier = TypeRealMvt.Aucune;
            bool Emission = false, Reception = false;
            foreach (TClassTable MvtMagasin in _Actifs(_MvtEnt.GetTables("mvtmagasin")))
            {
                if (MvtMagasin["typeent"] == null) continue;
                TypeRealMvt TypeEnt = (TypeRealMvt)(int)MvtMagasin["typeent"];
                Emission |= TypeEnt == TypeRealMvt.EmissionStock;
                Reception |= TypeEnt == TypeRealMvt.ReceptionStock;
                if (Premier == TypeRealMvt.Aucune) Premier = TypeEnt;
            }
            // An emission wins over a reception, so a transfer reports EmissionStock. Otherwise
            // the first active bon's family is used, or Aucune when there is none.
            if (Emission) return TypeRealMvt.EmissionStock;
            if (Reception) return TypeRealMvt.ReceptionStock;
            return Premier;
        }

        public void SetMvtEntTypeEntConfiguration(TypeRealMvt TypeRealMvt)
        {
            _TypeRealMvtConfiguration = TypeRealMvt;
            _SousType = TypeUniversalMvt.Aucun;
            _AppliqueDefauts();
        }

        public TypeUniversalMvt GetMvtEntSousTypeConfiguration()
        {
            if (_SousType != TypeUniversalMvt.Aucun)
            {
                return _SousType;
            }
            TypeRealMvt Famille = GetMvtEntTypeEntConfiguration();
            foreach (TClassTable MvtMagasin in _Actifs(_MvtEnt.GetTables("mvtmagasin")))
            {
                // Only a bon of the header's own family gives the sous-type, so on a transfer the
                // emission's value is read.
                if (MvtMagasin["soustype"] != null && MvtMagasin["typeent"] != null && (TypeRealMvt)(int)MvtMagasin["typeent"] == Famille)
                {
                    return (TypeUniversalMvt)(int)MvtMagasin["soustype"];
                }
            }
            return _SousTypeParDefaut(Famille);
        }

        public void SetMvtEntSousType(TypeUniversalMvt TypeUniversalMvt, ContexteMetier ContexteMetier)
        {
            _SousType = TypeUniversalMvt;
            _TypeRealMvtConfiguration = _Famille(TypeUniversalMvt);
            // All bons, deleted ones included, get the new sous-type with their own family. Every
            // bon must have typeent set, since a null cannot be cast to int.
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtEnt.GetTables("mvtmagasin"))
            {
                MvtMagasin["soustype"] = (int)_SousTypeMagasin(TypeUniversalMvt, (TypeRealMvt)(int)MvtMagasin["typeent"]);
            }
            _AppliqueDefauts();
        }

        /// <summary>Les politiques du bon par défaut (paramètres du profil), là où l'entête n'en a pas encore.</summary>
        void _AppliqueDefauts()
        {
            if (_ParamsValues == null)
            {
                return;
            }
            if (_MvtEnt["politiquedesaisie"] == null)
            {
                _MvtEnt["politiquedesaisie"] = (int)GetPolitiqueDeSaisieDefaut();
            }
            if (_MvtEnt["politiqueprixcession"] == null)
            {
                _MvtEnt["politiqueprixcession"] = (int)GetPolitiquePrixCessionDefaut();
            }
            if (_MvtEnt["politiqueprixboutique"] == null)
            {
                _MvtEnt["politiqueprixboutique"] = (int)GetPolitiquePrixBoutiqueDefaut();
            }
        }

        public long GetMvtEntNoMvtEnt()
        {
            return _MvtEnt["no_mvtent"] == null ? 0 : (long)_MvtEnt["no_mvtent"];
        }

        public long GetMvtEntNoCollection()
        {
            return _MvtEnt["no_collection"] == null ? 0 : Convert.ToInt64(_MvtEnt["no_collection"]);
        }

        public decimal GetMvtEntCoefPa()
        {
            return _MvtEnt["coef_pa"] == null ? decimal.One : (decimal)_MvtEnt["coef_pa"];
        }

        public DateTime GetMvtEntDateValeur()
        {
            return _DateValeur;
        }

        public PolitiqueDeSaisie GetMvtEntPolitiqueDeSaisie()
        {
            if (_MvtEnt["politiquedesaisie"] == null)
            {
                // On a bon already in the base, a null policy reads as Aucune or Pamp rather than
                // the profile default.
                return IsCreation() ? GetPolitiqueDeSaisieDefaut() : PolitiqueDeSaisie.Aucune;
            }
            return (PolitiqueDeSaisie)(int)_MvtEnt["politiquedesaisie"];
        }

        public PolitiquePrixCession GetMvtEntPolitiquePrixCession()
        {
            if (_MvtEnt["politiqueprixcession"] == null)
            {
                return IsCreation() && _ParamsValues != null ? GetPolitiquePrixCessionDefaut() : PolitiquePrixCession.Pamp;
            }
            return (PolitiquePrixCession)(int)_MvtEnt["politiqueprixcession"];
        }

        public PolitiquePrixBoutique GetMvtEntPolitiquePrixBoutique()
        {
            if (_MvtEnt["politiqueprixboutique"] == null)
            {
                return IsCreation() && _ParamsValues != null ? GetPolitiquePrixBoutiqueDefaut() : PolitiquePrixBoutique.Aucune;
            }
            return (PolitiquePrixBoutique)(int)_MvtEnt["politiqueprixboutique"];
        }

        public RepCommon.Tarification GetMvtEntTarification()
        {
            return _MvtEnt["tarification"] == null ? RepCommon.Tarification.Aucune : (RepCommon.Tarification)(int)_MvtEnt["tarification"];
        }

        /// <summary>L'entête n'est pas encore dans la base.</summary>
        public bool IsCreationMvtEnt()
        {
            return _MvtEnt.IsCreation;
        }

        /// <summary>Un bon magasin au moins est validé ou en attente de validation.</summary>
        public bool IsMaj()
        {
            foreach (TClassTable MvtMagasin in _Actifs(_MvtEnt.GetTables("mvtmagasin")))
            {
                // Only states above Creat count as validated or waiting for validation.
                if (MvtMagasin["maj"] != null && Convert.ToInt32(MvtMagasin["maj"]) > (int)OpMaj.Creat)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Bons magasin

        TClassTables _MvtMagasins
        {
            get { return _MvtEnt.GetTables("mvtmagasin"); }
        }

        /// <summary>Les lignes d'une table qui ne sont ni supprimées ni en quarantaine (une copie : la table peut changer pendant le parcours).</summary>
        static List<TClassTable> _Actifs(TClassTables Tables)
        {
            List<TClassTable> Result = new List<TClassTable>();
            foreach (TClassTable Ligne in Tables)
            {
                // A null quarantine counts as not quarantined.
                if (!Ligne.A_Supprimer && (Ligne["quarantaine"] == null || Convert.ToInt32(Ligne["quarantaine"]) == 0))
                {
                    Result.Add(Ligne);
                }
            }
            return Result;
        }

        TClassTable _MvtMagasin(MagicNumber MagicMagasin)
        {
            return ((TClassTable)_MvtMagasins)[MagicMagasin];
        }

        public TypeUniversalMvt GetMvtMagasinsSousType(MagicNumber MagicMagasin)
        {
            return (TypeUniversalMvt)(int)_MvtMagasin(MagicMagasin)["soustype"];
        }

        public TypeRealMvt GetMvtMagasinsTypeEnt(MagicNumber MagicMagasin)
        {
            return (TypeRealMvt)(int)_MvtMagasin(MagicMagasin)["typeent"];
        }

        /// <summary>Les numéros des bons magasin de cette famille (Aucune : tous ; Transfert : les réceptions de transfert) qui sont dans la base.</summary>
        public List<long> GetMvtMagasinsNoMvtMagasins(TypeRealMvt TypeRealMvt)
        {
            // Transfers are counted once, through their reception bon.
            if (TypeRealMvt == TypeRealMvt.Transfert)
            {
                TypeRealMvt = TypeRealMvt.ReceptionStock;
            }
            List<long> Result = new List<long>();
            foreach (TClassTable MvtMagasin in _Actifs(_MvtMagasins))
            {
                // Bons not yet in the base have no number and are left out.
                if (MvtMagasin["no_mvtmagasin"] == null) continue;
                if (TypeRealMvt == TypeRealMvt.Aucune || (TypeRealMvt)(int)MvtMagasin["typeent"] == TypeRealMvt)
                {
                    Result.Add((long)MvtMagasin["no_mvtmagasin"]);
                }
            }
            return Result;
        }

        /// <summary>Les numéros des bons magasin comme champs magiques (leur numéro, ou celui qu'ils auront à la sauvegarde).</summary>
        public List<Field> GetMvtMagasinsMagicField()
        {
            List<Field> Result = new List<Field>();
            foreach (TClassTable MvtMagasin in _Actifs(_MvtMagasins))
            {
                // An unsaved bon gets an empty value, and its magic number carries its identity
                // until the save.
                Result.Add(new MagicField("no_mvtmagasinref", Convert.ToString(MvtMagasin["no_mvtmagasin"], CultureInfo.InvariantCulture) ?? "", MvtMagasin.MagicNumber.Magic));
            }
            return Result;
        }

        /// <summary>Lie les bons magasin de ce bon (no_mvtmagasinvers) aux bons donnés (no_mvtmagasinref) : écrit à la prochaine sauvegarde.</summary>
        public void AddLien(List<Field> No_MvtMagasinsLien)
        {
            if (No_MvtMagasinsLien == null) return;
            foreach (TClassTable MvtMagasin in _Actifs(_MvtMagasins))
            {
                foreach (Field Lien in No_MvtMagasinsLien)
                {
                    MagicField MagicLien = Lien as MagicField;
                    // A magic reference is prefixed with "m" so that a magic id never matches a
                    // plain bon number. Example: bon magic 12 linked to magic 7 gives "12-m7", and
                    // linked to saved bon 7 gives "12-7". Every active bon is linked to every
                    // given reference.
                    string Cle = string.Format("{0}-{1}", MvtMagasin.MagicNumber.Magic, MagicLien != null ? "m" + MagicLien.MagicID : Lien.Value);
                    if (_LiensPoses.Contains(Cle)) continue;
                    _LiensPoses.Add(Cle);
                    Field Ref = MagicLien != null ? new MagicField("no_mvtmagasinref", MagicLien.Value, MagicLien.MagicID) : new Field("no_mvtmagasinref", Lien.Value);
                    _LiensEnAttente.Add(new InstInsertLienMagic("mvtmagasinlien", new Field[] {
                        new MagicField("no_mvtmagasinvers", Convert.ToString(MvtMagasin["no_mvtmagasin"], CultureInfo.InvariantCulture) ?? "", MvtMagasin.MagicNumber.Magic),
                        Ref }, false));
                }
            }
        }

        /// <summary>
        /// Le ou les bons magasin d'un couple de magasins, créés au besoin. Transfert : l'émission dans No_Magasin et la réception
        /// dans No_MagasinLien ; commande interne : un bon dans le magasin émetteur No_Magasin ; autres familles : un bon dans
        /// No_MagasinLien s'il est donné, sinon dans No_Magasin.
        /// </summary>
        public void AddEnteteTransfert(long No_Magasin, long? No_MagasinLien, out MagicNumber MagicMagasin, out MagicNumber MagicMagasinLien)
        {
            TypeRealMvt Famille = GetMvtEntTypeEntConfiguration();
            TypeUniversalMvt SousType = GetMvtEntSousTypeConfiguration();
            MagicMagasinLien = null;
            switch (Famille)
            {
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    MagicMagasin = _EnteteMagasin(No_Magasin, SensMvt.Debit, No_MagasinLien, TypeRealMvt.EmissionStock, SousType);
                    // A link of 0 counts as no link: only the emission is created and
                    // MagicMagasinLien stays null.
                    if (No_MagasinLien.HasValue && No_MagasinLien.Value != 0)
                    {
                        MagicMagasinLien = _EnteteMagasin(No_MagasinLien.Value, SensMvt.Credit, No_Magasin, TypeRealMvt.ReceptionStock, SousType);
                    }
                    break;
                case TypeRealMvt.CommandeInterne:
                    MagicMagasin = _EnteteMagasin(No_Magasin, SensMvt.Aucun, No_MagasinLien, TypeRealMvt.CommandeInterne, SousType);
                    break;
                default:
                    // Outside transfers and internal orders, a single bon is made in the linked
                    // magasin when one is given, with no link of its own.
                    long Magasin = No_MagasinLien.HasValue && No_MagasinLien.Value != 0 ? No_MagasinLien.Value : No_Magasin;
                    MagicMagasin = _EnteteMagasin(Magasin, _RetourSens(Famille), null, Famille, SousType);
                    break;
            }
        }

        MagicNumber _EnteteMagasin(long No_Magasin, SensMvt Sens, long? No_MagasinLien, TypeRealMvt TypeEnt, TypeUniversalMvt SousType)
        {
            string Cle = _CleMag(No_Magasin, (int)Sens, No_MagasinLien);
            MagicNumber Magic;
            if (_DicMvtMagasin.TryGetValue(Cle, out Magic))
            {
                TClassTable Existant = _MvtMagasin(Magic);
                if (Existant != null)
                {
                    // A key that points to a deleted bon restores that bon instead of adding a
                    // second one for the same magasin, sens and link. A key whose bon has left the
                    // table is dropped and a new bon is created.
                    if (Existant.A_Supprimer)
                    {
                        Existant.Restore();
                    }
                    return Magic;
                }
                _DicMvtMagasin.Remove(Cle);
            }
            TClassTable MvtMagasin = _MvtMagasins.AddNewClassTable();
            MvtMagasin["no_magasin"] = No_Magasin;
            MvtMagasin["no_magasinlien"] = No_MagasinLien;
            MvtMagasin["typeent"] = (int)TypeEnt;
            MvtMagasin["soustype"] = (int)_SousTypeMagasin(SousType, TypeEnt);
            MvtMagasin["sens"] = (int)Sens;
            MvtMagasin["datevaleur"] = _DateValeur;
            MvtMagasin["no_collection"] = _MvtEnt["no_collection"];
            // coef_pa is set last because _CoefMagasin reads typeent and no_magasinlien from this
            // row.
            MvtMagasin["coef_pa"] = _CoefMagasin(MvtMagasin);
            CalculDicMagasinEnt(MvtMagasin);
            return MvtMagasin.MagicNumber;
        }

        /// <summary>Range un bon magasin dans les dictionnaires du bon (par couple de magasins et par magasin) et coche ses magasins.</summary>
        public void CalculDicMagasinEnt(TClassTable MvtMagasin)
        {
            string Cle = _CleMag((long)MvtMagasin["no_magasin"], Convert.ToInt32(MvtMagasin["sens"]), MvtMagasin["no_magasinlien"]);
            _DicMvtMagasin[Cle] = MvtMagasin.MagicNumber;
            _AddExist(MvtMagasin);
            _HashMagasin.Add((long)MvtMagasin["no_magasin"]);
            if (MvtMagasin["no_magasinlien"] != null)
            {
                _HashMagasin.Add((long)MvtMagasin["no_magasinlien"]);
            }
        }

        void _AddExist(TClassTable MvtMagasin)
        {
            long No_Magasin = (long)MvtMagasin["no_magasin"];
            List<TClassTable> Liste;
            if (!_DicMagasinExist.TryGetValue(No_Magasin, out Liste))
            {
                _DicMagasinExist.Add(No_Magasin, Liste = new List<TClassTable>());
            }
            if (!Liste.Contains(MvtMagasin))
            {
                Liste.Add(MvtMagasin);
            }
        }

        void _RemouveExist(TClassTable MvtMagasin)
        {
            List<TClassTable> Liste;
            if (MvtMagasin["no_magasin"] != null && _DicMagasinExist.TryGetValue((long)MvtMagasin["no_magasin"], out Liste))
            {
                Liste.Remove(MvtMagasin);
            }
        }

        /// <summary>
        /// Coche ou décoche un magasin dans le bon. Décoché, ses bons magasin sont retirés (les nouveaux) ou mis en quarantaine
        /// (ceux de la base) ; recoché, ceux-ci sont rétablis.
        /// </summary>
        public void SetMagasinCheck(InfoMagasin InfoMagasin, bool Actif)
        {
            lock (MutexRead)
            {
                InfoMagasin.ActifPlan = Actif;
                if (Actif)
                {
                    _HashMagasin.Add(InfoMagasin.No_Magasin);
                }
                else
                {
                    _HashMagasin.Remove(InfoMagasin.No_Magasin);
                }
                // The loop runs over a copy because deleting a new bon removes it from the
                // collection being walked.
                foreach (TClassTable MvtMagasin in _MvtMagasins.ToList())
                {
                    bool Concerne = (long)MvtMagasin["no_magasin"] == InfoMagasin.No_Magasin ||
                        (MvtMagasin["no_magasinlien"] != null && (long)MvtMagasin["no_magasinlien"] == InfoMagasin.No_Magasin);
                    if (!Concerne) continue;
                    if (Actif)
                    {
                        // A bon is restored only when both of its magasins are checked again.
                        // Example: for a transfer A→B, unchecking B deletes it, and checking B
                        // again restores it only if A is still checked.
                        bool AutresCoches = _HashMagasin.Contains((long)MvtMagasin["no_magasin"]) &&
                            (MvtMagasin["no_magasinlien"] == null || _HashMagasin.Contains((long)MvtMagasin["no_magasinlien"]));
                        if (MvtMagasin.A_Supprimer && AutresCoches)
                        {
                            MvtMagasin.Restore();
                        }
                    }
                    else if (MvtMagasin.IsCreation)
                    {
                        // A new bon leaves no trace: its key, its magasin entry, and the cached
                        // lines and details that hang under it are dropped. Otherwise _Detail and
                        // _EnteteMagasin would go on finding rows of a bon that no longer exists.
                        _DicMvtMagasin.Remove(_CleMag((long)MvtMagasin["no_magasin"], Convert.ToInt32(MvtMagasin["sens"]), MvtMagasin["no_magasinlien"]));
                        _RemouveExist(MvtMagasin);
                        foreach (string Cle in _DicMvtLig.Where(kv => kv.Value.Parent == MvtMagasin).Select(kv => kv.Key).ToList())
                        {
                            _DicMvtLig.Remove(Cle);
                        }
                        foreach (Dictionary<long, TClassTable> Details in _DicMvtDet.Values)
                        {
                            // A detail's parent is its mvtlig, and the mvtlig's parent is the bon
                            // magasin.
                            foreach (long Cle in Details.Where(kv => kv.Value.Parent != null && kv.Value.Parent.Parent == MvtMagasin).Select(kv => kv.Key).ToList())
                            {
                                Details.Remove(Cle);
                            }
                        }
                        _MvtMagasins.Delete(MvtMagasin.MagicNumber);
                    }
                    else
                    {
                        // A bon already in the base is only marked deleted and stays in
                        // _DicMvtMagasin, so that a recheck or _EnteteMagasin can restore it.
                        MvtMagasin.Delete();
                    }
                }
            }
        }

        /// <summary>Le coefficient sur le prix d'achat d'un bon magasin (celui de l'entête, ou celui du magasin émetteur en coefficient automatique).</summary>
        public decimal GetMvtMagasinCoefPa(TClassTable MvtMagasin)
        {
            if (MvtMagasin["coef_pa"] == null)
            {
                return GetMvtEntCoefPa();
            }
            return (decimal)MvtMagasin["coef_pa"];
        }

        decimal _CoefMagasin(TClassTable MvtMagasin)
        {
            decimal Coef = GetMvtEntCoefPa();
            if (_MvtEnt["autocoef"] == null || !(bool)_MvtEnt["autocoef"])
            {
                return Coef;
            }
            long No_Magasin = (long)MvtMagasin["no_magasin"];
            object No_Lien = MvtMagasin["no_magasinlien"];
            long Emetteur = No_Magasin;
            long? Recepteur = No_Lien == null ? (long?)null : (long)No_Lien;
            // On a reception the emitter is the linked magasin. Example: a reception in 5 from 3
            // takes its coefficient from the options of magasin 3, with 5 as the receiver.
            if ((TypeRealMvt)(int)MvtMagasin["typeent"] == TypeRealMvt.ReceptionStock && Recepteur.HasValue)
            {
                Emetteur = Recepteur.Value;
                Recepteur = No_Magasin;
            }
            InfoMagasin Info;
            if (!_DicNomMagasins.TryGetValue(Emetteur, out Info) || !Info.OptionsCoefLocal)
            {
                return Coef;
            }
            // The depot coefficient applies when the receiver's IsDepot holds for the emitter and
            // its currencies. Otherwise the magasin coefficient applies. An unknown emitter, or
            // one without local options, keeps the header coefficient.
            if (Recepteur.HasValue && _DicNomMagasins.ContainsKey(Recepteur.Value) && _DicNomMagasins[Recepteur.Value].IsDepot(Emetteur, Info.No_Monnaies))
            {
                return Info.OptionsCoefDepot;
            }
            return Info.OptionsCoefMagasin;
        }

        /// <summary>Recalcule le coefficient de chaque bon magasin (après un changement de coefficient ou de coefficient automatique).</summary>
        void SetCoefMvtMagasin()
        {
            foreach (TClassTable MvtMagasin in (TClassTable)_MvtMagasins)
            {
                MvtMagasin["coef_pa"] = _CoefMagasin(MvtMagasin);
            }
        }

        /// <summary>La politique du prix de cession d'un bon magasin : pour une vente à un autre magasin, celle du magasin émetteur s'il en a une.</summary>
        PolitiquePrixCession GetMvtMvtMagasinPolitiquePrixCession(TClassTable MvtMagasin)
        {
            switch ((TypeUniversalMvt)(int)MvtMagasin["soustype"])
            {
                case TypeUniversalMvt.CommandInterneVte:
                case TypeUniversalMvt.PrepaTraVte:
                case TypeUniversalMvt.EmissionVteTra:
                case TypeUniversalMvt.EmissionVteCdeTra:
                case TypeUniversalMvt.ReceptionAchTra:
                case TypeUniversalMvt.ReceptionAchCdeTra:
                case TypeUniversalMvt.Retrocession:
                    long Emetteur = (long)MvtMagasin["no_magasin"];
                    if ((TypeRealMvt)(int)MvtMagasin["typeent"] == TypeRealMvt.ReceptionStock && MvtMagasin["no_magasinlien"] != null)
                    {
                        Emetteur = (long)MvtMagasin["no_magasinlien"];
                    }
                    InfoMagasin Info;
                    if (_DicNomMagasins.TryGetValue(Emetteur, out Info) && Info.OptionsPolitiquePrixCessionVteLocal)
                    {
                        return Info.OptionsPolitiquePrixCessionVteMagasin;
                    }
                    break;
            }
            return GetMvtEntPolitiquePrixCession();
        }

        #endregion

        #region Lignes et détails

        /// <summary>La clé d'une ligne (mvtlig) : le bon magasin et la déclinaison.</summary>
        string _CleLigne(TClassTable MvtMagasin, MagicNumber MagicCritmod)
        {
            return string.Format("{0}-{1}", MvtMagasin.MagicNumber.Magic, MagicCritmod.Magic);
        }

        /// <summary>
        /// Les détails (mvtdet) d'une déclinaison et d'une taille pour le couple émetteur-récepteur du bon magasin donné,
        /// par magasin du bon ; No_Magasin : la clé du bon magasin donné dans ce dictionnaire.
        /// </summary>
        Dictionary<long, TClassTable> _CleDetail(long No_Magasin, object No_MagasinLien, MagicNumber MagicCritmod, int Ordre, int Sens, out long No_MagasinCle)
        {
            long Lien = No_MagasinLien == null ? 0 : Convert.ToInt64(No_MagasinLien);
            long Emetteur = No_Magasin, Recepteur = Lien;
            // For an entering bon that has a link, emitter and receiver are swapped so that both
            // halves of a transfer share one key. Example: the emission in magasin 3 toward 5
            // (sens -1) and the reception in 5 from 3 (sens +1) both give "<critmod>-<ordre>-3-5".
            // The inner dictionary then holds the emission detail under 3 and the reception detail
            // under 5. Without a link the receiver part of the key is 0.
            if (Sens > 0 && Lien != 0)
            {
                Emetteur = Lien;
                Recepteur = No_Magasin;
            }
            string Cle = string.Format("{0}-{1}-{2}-{3}", MagicCritmod.Magic, Ordre, Emetteur, Recepteur);
            Dictionary<long, TClassTable> Details;
            if (!_DicMvtDet.TryGetValue(Cle, out Details))
            {
                _DicMvtDet.Add(Cle, Details = new Dictionary<long, TClassTable>());
            }
            No_MagasinCle = No_Magasin;
            return Details;
        }

        /// <summary>Le détail d'un bon magasin pour une déclinaison et une taille ; créé (avec sa ligne, ses prix) si Creer.</summary>
        TClassTable _Detail(TClassTable MvtMagasin, TClassTable Critmod, int Ordre, bool Creer)
        {
            long Cle;
            Dictionary<long, TClassTable> Details = _CleDetail((long)MvtMagasin["no_magasin"], MvtMagasin["no_magasinlien"], Critmod.MagicNumber, Ordre, Convert.ToInt32(MvtMagasin["sens"]), out Cle);
            TClassTable Detail;
            // With Creer false this returns null when the detail is missing and never creates
            // anything.
            if (Details.TryGetValue(Cle, out Detail) || !Creer)
            {
                return Detail;
            }
            string CleLigne = _CleLigne(MvtMagasin, Critmod.MagicNumber);
            TClassTable Ligne;
            if (!_DicMvtLig.TryGetValue(CleLigne, out Ligne))
            {
                // The line is made once per bon and declension. The cache holds only the model
                // being entered.
                Ligne = MvtMagasin.GetTables("mvtlig").AddNewClassTable();
                Ligne["no_critmod"] = (long)Critmod["no_critmod"];
                _DicMvtLig.Add(CleLigne, Ligne);
            }
            Detail = Ligne.GetTables("mvtdet").AddNewClassTable();
            Detail["ordre"] = Ordre;
            // no_libtaille stays unset when neither the grid nor any article knows the size.
            long? No_LibTaille = _NoLibTaille(Critmod, Ordre);
            if (No_LibTaille.HasValue)
            {
                Detail["no_libtaille"] = No_LibTaille.Value;
            }
            Detail["manuel"] = (int)GetSaisiePrixEnCours();
            Detail["tarification"] = (int)GetMvtEntTarificationEnCours();
            SetPrix(Detail, Critmod.MagicNumber);
            Details.Add(Cle, Detail);
            return Detail;
        }

        /// <summary>Le numéro de la taille d'ordre donné dans la grille du modèle en cours.</summary>
        long? _NoLibTaille(TClassTable Critmod, int Ordre)
        {
            MvtTaille Taille = GetMvtTaille(Ordre);
            // A grid size of 0 counts as unknown, and the size is then taken from any magasin's
            // article of the same declension and order.
            if (Taille != null && Taille.NolibTaille != 0)
            {
                return Taille.NolibTaille;
            }
            foreach (Dictionary<long, Dictionary<int, TClassTable>> ParCritmod in _DicMagasinPosTailleArticle.Values)
            {
                Dictionary<int, TClassTable> ParOrdre;
                TClassTable Article;
                if (ParCritmod.TryGetValue(Critmod.MagicNumber.Magic, out ParOrdre) && ParOrdre.TryGetValue(Ordre, out Article) && Article["no_libtaille"] != null)
                {
                    return (long)Article["no_libtaille"];
                }
            }
            return null;
        }

        TClassTable _ArticleExistant(long No_Magasin, MagicNumber MagicCritmod, int Ordre)
        {
            Dictionary<long, Dictionary<int, TClassTable>> ParCritmod;
            Dictionary<int, TClassTable> ParOrdre;
            TClassTable Article;
            if (_DicMagasinPosTailleArticle.TryGetValue(No_Magasin, out ParCritmod) &&
                ParCritmod.TryGetValue(MagicCritmod.Magic, out ParOrdre) &&
                ParOrdre.TryGetValue(Ordre, out Article))
            {
                return Article;
            }
            return null;
        }

        /// <summary>
        /// L'article d'un magasin pour une déclinaison du modèle en cours et une taille. Un magasin qui n'a pas encore l'article
        /// le reçoit (écrit avant le bon, à la sauvegarde) avec les prix du même article de son dépôt ou d'un autre magasin.
        /// </summary>
        TClassTable GetArticle(long No_Magasin, MagicNumber MagicCritmod, int Ordre)
        {
            TClassTable Article = _ArticleExistant(No_Magasin, MagicCritmod, Ordre);
            if (Article != null || _ModeleEnCours == null || _Articles == null)
            {
                return Article;
            }
            TClassTable Critmod = ((TClassTable)_ModeleEnCours.GetTables("critmod"))[MagicCritmod];
            long? No_LibTaille = Critmod == null ? null : _NoLibTaille(Critmod, Ordre);
            // Without a known size no article is created, and null is returned.
            if (!No_LibTaille.HasValue)
            {
                return null;
            }
            TClassTable Modele = null;
            InfoMagasin Info;
            // The prices come first from the magasin's depot, then from the first article already
            // in the base in another magasin.
            if (_DicNomMagasins.TryGetValue(No_Magasin, out Info) && Info.No_MagasinDepot.HasValue)
            {
                Modele = _ArticleExistant(Info.No_MagasinDepot.Value, MagicCritmod, Ordre);
            }
            if (Modele == null)
            {
                foreach (long Autre in _DicMagasinPosTailleArticle.Keys)
                {
                    Modele = _ArticleExistant(Autre, MagicCritmod, Ordre);
                    if (Modele != null && !Modele.IsCreation) break;
                }
            }
            Article = _Articles.AddNewClassTable();
            Article["no_critmod"] = (long)Critmod["no_critmod"];
            Article["no_libtaille"] = No_LibTaille.Value;
            Article["no_magasin"] = No_Magasin;
            if (Modele != null)
            {
                // Only prices are copied, and only those that are set. The new article's counters
                // come from its own defaults.
                foreach (string Prix in new[] { "pamp", "pa", "pa_hc", "paht", "pva", "pvb", "pvc", "pvd", "pve", "pvf" })
                {
                    if (Modele[Prix] != null) Article[Prix] = Modele[Prix];
                }
            }
            // Registering the new article makes the next call for the same magasin, declension and
            // size return it instead of making another.
            AddDicArticle(_DicMagasinPosTailleArticle, No_Magasin, MagicCritmod, Ordre, Article);
            return Article;
        }

        #endregion

        #region Validation : mise à jour des stocks et des prix

        /// <summary>
        /// Après la validation des bons magasin donnés (déjà passés à leur nouvel état maj) : les quantités bougées et ce qui en
        /// découle, en instructions par magasin. Les lignes sont lues dans la base (le bon y est déjà).
        /// - émission et réception validées : qt_mvt = qt_mvtcde = qt_cde (le stock suit qt_mvt) ; à la réception, avant,
        ///   le PAMP du magasin récepteur au prix de cession (ModifierAchats) et, sauf ConserverPrix, ses prix d'achat et de vente ;
        /// - réception en attente du contrôle du récepteur : la quantité part en transit chez l'émetteur (qtraem) ;
        /// - commande interne validée : la quantité commandée au magasin qui demande (qcip ; son article est créé s'il n'en a pas).
        /// </summary>
        void _ReCalCulDesPrix(ContexteMetier ContexteMetier, long No_MvtEnt, Dictionary<long, Instructions> DicOperation, List<TClassTable> ListMvtMagasins, bool ModifierAchats, bool ConserverPrix)
        {
            foreach (TClassTable MvtMagasin in ListMvtMagasins)
            {
                // The cancel check happens between bons, so a cancel never stops in the middle of
                // one bon's instructions.
                ContexteMetier.ProgressTraitment.CancelCheck();
                if (MvtMagasin["no_mvtmagasin"] == null)
                {
                    // Bons without a number are not in the base, and their lines cannot be read.
                    continue;
                }
                long No_MvtMagasin = (long)MvtMagasin["no_mvtmagasin"];
                long No_Magasin = (long)MvtMagasin["no_magasin"];
                long? No_Lien = MvtMagasin["no_magasinlien"] == null ? (long?)null : (long)MvtMagasin["no_magasinlien"];
                TypeRealMvt TypeEnt = (TypeRealMvt)(int)MvtMagasin["typeent"];
                OpMaj Maj = (OpMaj)Convert.ToInt32(MvtMagasin["maj"]);

                List<LigneValidee> Lignes = _LectureLignes(ContexteMetier, No_MvtMagasin);
                switch (TypeEnt)
                {
                    case TypeRealMvt.EmissionStock:
                        if (Maj == OpMaj.Ajou)
                        {
                            _MouvementLignes(DicOperation, No_Magasin, Lignes);
                        }
                        break;

                    case TypeRealMvt.ReceptionStock:
                        if (Maj == OpMaj.SansOpSauf && No_Lien.HasValue)
                        {
                            foreach (LigneValidee Ligne in Lignes)
                            {
                                // This is what is still to arrive from the emitter. Example:
                                // qt_cde 10, qt_mvtcde 4 and qt_a 1 put 5 into the emitter's
                                // qtraem.
                                int Reste = Ligne.Qt_Cde - Ligne.Qt_MvtCde - Ligne.Qt_A;
                                if (Reste != 0)
                                {
                                    _AddIns(DicOperation, No_Lien.Value, _MajArticle(No_Lien.Value, Ligne, new UField("qtraem", Reste, "+")));
                                }
                            }
                        }
                        else if (Maj == OpMaj.Ajou)
                        {
                            // PAMP and prices are queued ahead of the quantity move for the same
                            // magasin. _MajPampReception works on Qt_Cde - Qt_Mvt as read, before
                            // the move is applied.
                            if (ModifierAchats)
                            {
                                _MajPampReception(DicOperation, No_Magasin, Lignes);
                            }
                            if (!ConserverPrix && No_Lien.HasValue)
                            {
                                _MajPrixReception(DicOperation, No_Magasin, No_Lien.Value, Lignes);
                            }
                            _MouvementLignes(DicOperation, No_Magasin, Lignes);
                        }
                        break;

                    case TypeRealMvt.CommandeInterne:
                        if (Maj == OpMaj.Ajou && No_Lien.HasValue)
                        {
                            foreach (LigneValidee Ligne in Lignes)
                            {
                                if (Ligne.Qt_Cde != 0)
                                {
                                    // The article is created first so the qcip update has a row to
                                    // hit in a magasin that never held it.
                                    _AddIns(DicOperation, No_Lien.Value, new InstArticleSansPrix(Ligne.No_Critmod.ToString(CultureInfo.InvariantCulture), No_Lien.Value.ToString(CultureInfo.InvariantCulture), Ligne.No_LibTaille.ToString(CultureInfo.InvariantCulture)));
                                    _AddIns(DicOperation, No_Lien.Value, _MajArticle(No_Lien.Value, Ligne, new UField("qcip", Ligne.Qt_Cde, "+")));
                                }
                            }
                        }
                        break;
                }
            }
        }

        class LigneValidee
        {
            public long No_MvtDet;
            public int Qt_Cde, Qt_Mvt, Qt_MvtCde, Qt_A, Manuel;
            public decimal PaHt, PvTtc;
            public long No_Critmod, No_LibTaille;
            public bool Pm;
        }

        static List<LigneValidee> _LectureLignes(ContexteMetier ContexteMetier, long No_MvtMagasin)
        {
            List<LigneValidee> Lignes = new List<LigneValidee>();
            // Missing prices read as 0, a detail without an article gives no_libtaille 0, and pm
            // defaults to false. Quantities are not coalesced; new details start at zero through
            // Ref_MvtDet. Rows come in line code and size order, which decides the last price kept
            // in _MajPampReception.
            ContexteMetier.SQLReader(string.Format("SELECT d.no_mvtdet, d.qt_cde, d.qt_mvt, d.qt_mvtcde, d.qt_a, d.manuel, COALESCE(d.paht, 0), COALESCE(d.pvttc, 0), " +
                "l.no_critmod, COALESCE(a.no_libtaille, 0), COALESCE(c.pm, FALSE) " +
                "FROM mvtdet AS d JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) LEFT JOIN article AS a ON(a.no_article = d.no_article) " +
                "LEFT JOIN critmod AS c ON(c.no_critmod = l.no_critmod) WHERE l.no_mvtmagasin = {0} ORDER BY l.code_ligne, d.ordre", No_MvtMagasin),
                delegate (SQLReaderResult Data)
                {
                    Lignes.Add(new LigneValidee
                    {
                        No_MvtDet = Data.DataReader.GetInt64(0),
                        Qt_Cde = Data.DataReader.GetInt32(1),
                        Qt_Mvt = Data.DataReader.GetInt32(2),
                        Qt_MvtCde = Data.DataReader.GetInt32(3),
                        Qt_A = Data.DataReader.GetInt32(4),
                        Manuel = Data.DataReader.GetInt32(5),
                        PaHt = Data.DataReader.GetDecimal(6),
                        PvTtc = Data.DataReader.GetDecimal(7),
                        No_Critmod = Data.DataReader.GetInt64(8),
                        No_LibTaille = Data.DataReader.GetInt64(9),
                        Pm = Data.DataReader.GetBoolean(10),
                    });
                });
            return Lignes;
        }

        static void _AddIns(Dictionary<long, Instructions> DicOperation, long No_Magasin, Instruction Instruction)
        {
            Instructions Liste;
            if (!DicOperation.TryGetValue(No_Magasin, out Liste))
            {
                DicOperation.Add(No_Magasin, Liste = new Instructions());
            }
            Liste.Add(Instruction);
        }

        static InsUpdateConditionMagic _MajArticle(long No_Magasin, LigneValidee Ligne, params Field[] Champs)
        {
            InsUpdateConditionMagic Maj = new InsUpdateConditionMagic("article", Champs, "no_magasin = {0} AND no_libtaille = {1} AND no_critmod = {2}",
                new Field("no_magasin", No_Magasin), new Field("no_libtaille", Ligne.No_LibTaille), new Field("no_critmod", Ligne.No_Critmod));
            Maj.Erreur = false;
            Maj.MAJUpdate = false;
            return Maj;
        }

        /// <summary>Les quantités du bon magasin sont bougées : qt_mvt et qt_mvtcde prennent qt_cde.</summary>
        static void _MouvementLignes(Dictionary<long, Instructions> DicOperation, long No_Magasin, List<LigneValidee> Lignes)
        {
            foreach (LigneValidee Ligne in Lignes)
            {
                // Lines already moved produce no instruction, so running this twice on the same
                // bon adds nothing.
                if (Ligne.Qt_Mvt != Ligne.Qt_Cde || Ligne.Qt_MvtCde != Ligne.Qt_Cde)
                {
                    _AddIns(DicOperation, No_Magasin, new InsUpdateMagic("mvtdet", new Field[] { new Field("qt_mvt", Ligne.Qt_Cde), new Field("qt_mvtcde", Ligne.Qt_Cde) }, Ligne.No_MvtDet.ToString(CultureInfo.InvariantCulture)));
                }
            }
        }

        /// <summary>Le PAMP du magasin récepteur avec les quantités reçues au prix de cession : par taille, ou par déclinaison quand elle n'a qu'un prix.</summary>
        static void _MajPampReception(Dictionary<long, Instructions> DicOperation, long No_Magasin, List<LigneValidee> Lignes)
        {
            Dictionary<long, int> QteParCritmod = new Dictionary<long, int>();
            Dictionary<long, decimal> PrixParCritmod = new Dictionary<long, decimal>();
            foreach (LigneValidee Ligne in Lignes)
            {
                // Only the part not yet moved counts. Example: qt_cde 10 and qt_mvt 4 put 6 units
                // into the average.
                int Qte = Ligne.Qt_Cde - Ligne.Qt_Mvt;
                if (Qte == 0) continue;
                if (Ligne.Pm)
                {
                    _AddIns(DicOperation, No_Magasin, new InstMajPAMP(Ligne.No_Critmod.ToString(CultureInfo.InvariantCulture), No_Magasin.ToString(CultureInfo.InvariantCulture),
                        Ligne.No_LibTaille.ToString(CultureInfo.InvariantCulture), Ligne.PaHt, Qte));
                }
                else
                {
                    int Total;
                    QteParCritmod.TryGetValue(Ligne.No_Critmod, out Total);
                    QteParCritmod[Ligne.No_Critmod] = Total + Qte;
                    // Without a price per size, quantities add up per declension and the price
                    // kept is that of the last line read. Example: sizes of 2 and 3 at 15.00 give
                    // one PAMP update of 5 at 15.00. Only positive totals are sent, while per-size
                    // lines send their quantity whatever its sign.
                    PrixParCritmod[Ligne.No_Critmod] = Ligne.PaHt;
                }
            }
            foreach (KeyValuePair<long, int> Critmod in QteParCritmod)
            {
                if (Critmod.Value > 0)
                {
                    _AddIns(DicOperation, No_Magasin, new InstMajPAMP(Critmod.Key.ToString(CultureInfo.InvariantCulture), No_Magasin.ToString(CultureInfo.InvariantCulture), PrixParCritmod[Critmod.Key], Critmod.Value));
                }
            }
        }

        /// <summary>
        /// L'échelle de prix du magasin récepteur : son dernier prix d'achat devient le prix de cession, et son prix de vente le prix
        /// de vente du bon quand il a été fixé (saisi, ou pris au dépôt).
        /// </summary>
        void _MajPrixReception(Dictionary<long, Instructions> DicOperation, long No_Magasin, long No_MagasinEmetteur, List<LigneValidee> Lignes)
        {
            // The depot test is made once for the pair of magasins, not per line.
            bool Depot = _DicNomMagasins.ContainsKey(No_Magasin) && _DicNomMagasins.ContainsKey(No_MagasinEmetteur) &&
                _DicNomMagasins[No_Magasin].IsDepot(No_MagasinEmetteur, _DicNomMagasins[No_MagasinEmetteur].No_Monnaies);
            foreach (LigneValidee Ligne in Lignes)
            {
                List<Field> Champs = new List<Field>();
                Champs.Add(new Field("pa", Ligne.PaHt));
                // manuel is a bit set. A sale price fixed by hand always goes to pva, and one
                // taken from the depot goes there only when the receiver is a depot of the
                // emitter. pa always takes the cession price.
                if ((Ligne.Manuel & (int)SaisiePrix.FixePv) == (int)SaisiePrix.FixePv || ((Ligne.Manuel & (int)SaisiePrix.FixePvDepot) == (int)SaisiePrix.FixePvDepot && Depot))
                {
                    Champs.Add(new Field("pva", Ligne.PvTtc));
                }
                _AddIns(DicOperation, No_Magasin, _MajArticle(No_Magasin, Ligne, Champs.ToArray()));
            }
        }

        /// <summary>Vente à un autre magasin (ou en gros) : la ligne sort du stock du magasin vendeur et compte dans ses ventes.</summary>
        void AddOperationMajVente(long No_Magasin, int Qte, Dictionary<long, Instructions> DicOperation, string No_MvtDet, object No_Article)
        {
            if (Qte == 0)
            {
                return;
            }
            // Both quantities grow by the sold quantity. Without an article number the article is
            // found through the detail, which must already be in the base.
            _AddIns(DicOperation, No_Magasin, new InsUpdateMagic("mvtdet", new Field[] { new UField("qt_mvt", Qte, "+"), new UField("qt_mvtcde", Qte, "+") }, No_MvtDet));
            InsUpdateConditionMagic Vente = No_Article != null
                ? new InsUpdateConditionMagic("article", new Field[] { new UField("qvt", Qte, "+") }, "no_article = {0}", new Field("no_article", Convert.ToInt64(No_Article)))
                : new InsUpdateConditionMagic("article", new Field[] { new UField("qvt", Qte, "+") }, "no_article = (SELECT no_article FROM mvtdet WHERE no_mvtdet = {0})", new Field("no_mvtdet", Convert.ToInt64(No_MvtDet)));
            Vente.Erreur = false;
            _AddIns(DicOperation, No_Magasin, Vente);
        }

        /// <summary>
        /// Un bon d'annulation (SetCloneMvt, CloneType.Annule : sous-type …FFFF) s'écrit validé, aux quantités opposées à celles du bon
        /// annulé : le stock suit ses lignes, CloneMvt solde le PAMP ; le reste de ce que la validation du bon annulé avait bougé se défait
        /// à l'écriture de ses lignes nouvelles, comme SetValideMvt l'avait fait, avec leurs quantités :
        /// - émission d'un transfert (_LectureMvtMagasinTraDirect) : la disponibilité (qt_dispo) de l'émetteur et du récepteur ;
        /// - vente en gros ou rétrocession (AddOperationMajVente) : les ventes (qvt) du magasin vendeur.
        /// </summary>
        void _CompteursAnnulation()
        {
            Dictionary<long, Instructions> DicOperation = new Dictionary<long, Instructions>();
            foreach (TClassTable MvtMagasin in _Actifs(_MvtMagasins))
            {
                TypeRealMvt TypeEnt = (TypeRealMvt)Convert.ToInt32(MvtMagasin["typeent"]);
                // Only validated cancellation bons (low 16 bits 0xFFFF) of an emission or a
                // customer sale are handled. All other bons move their counters elsewhere.
                if ((Convert.ToInt32(MvtMagasin["soustype"]) & 0xFFFF) != 0xFFFF || Convert.ToInt32(MvtMagasin["maj"]) != (int)OpMaj.Valide ||
                    (TypeEnt != TypeRealMvt.EmissionStock && TypeEnt != TypeRealMvt.VenteClient))
                {
                    continue;
                }
                long No_Magasin = (long)MvtMagasin["no_magasin"];
                foreach (TClassTable MvtLig in _Actifs(MvtMagasin.GetTables("mvtlig")))
                {
                    foreach (TClassTable MvtDet in _Actifs(MvtLig.GetTables("mvtdet")))
                    {
                        int Qte = Convert.ToInt32(MvtDet["qt_cde"]);
                        // Only details not yet in the base are counted, so a later save of the
                        // same bon does not count them twice. Zero quantities and details without
                        // an article add nothing.
                        if (!MvtDet.IsCreation || Qte == 0 || MvtDet["no_article"] == null)
                        {
                            continue;
                        }
                        Field Article = new Field("no_article", (long)MvtDet["no_article"]);
                        if (TypeEnt == TypeRealMvt.VenteClient)
                        {
                            _AddIns(DicOperation, No_Magasin, _MajCompteur("qvt", Qte, "no_article = {0}", Article));
                        }
                        else if (MvtMagasin["no_magasinlien"] != null)
                        {
                            long No_Recepteur = (long)MvtMagasin["no_magasinlien"];
                            // qt_cde already carries the opposite sign of the cancelled bon.
                            // Example: qt_cde -3 gives the emitter qt_dispo +3 and the receiver
                            // -3. The receiver's article is found by the same critmod and
                            // libtaille, because no_article belongs to the emitter's article.
                            _AddIns(DicOperation, No_Magasin, _MajCompteur("qt_dispo", -Qte, "no_article = {0}", Article));
                            _AddIns(DicOperation, No_Recepteur, _MajCompteur("qt_dispo", Qte, "no_magasin = {1} AND (no_critmod, no_libtaille) = (SELECT no_critmod, no_libtaille FROM article WHERE no_article = {0})",
                                Article, new Field("no_magasin", No_Recepteur)));
                        }
                    }
                }
            }
            foreach (KeyValuePair<long, Instructions> Operation in DicOperation)
            {
                // Instructions are saved per magasin, with the magasin number passed along with
                // each block.
                SauvegardeParBlock(30, Operation.Value, new string[] { Operation.Key.ToString(CultureInfo.InvariantCulture) }, null, null, false);
            }
        }

        static InsUpdateConditionMagic _MajCompteur(string Compteur, int Qte, string Condition, params Field[] Champs)
        {
            InsUpdateConditionMagic Maj = new InsUpdateConditionMagic("article", new Field[] { new UField(Compteur, Qte, "+") }, Condition, Champs);
            Maj.Erreur = false;
            Maj.MAJUpdate = false;
            return Maj;
        }

        #endregion

        #region Suppression

        /// <summary>Supprime de la base un bon mis en quarantaine : ses détails, lignes, liens, bons magasin, commandes et réceptions liées, puis l'entête.</summary>
        public static void MasseDelete(ContexteMetier ContexteMetier, long No_MvtEnt)
        {
            if (!IsDeleteMasseSQL(ContexteMetier, "mvtent", No_MvtEnt))
            {
                return;
            }
            string MvtMagasins = string.Format("SELECT no_mvtmagasin FROM mvtmagasin WHERE no_mvtent = {0}", No_MvtEnt);
            string MvtLigs = string.Format("SELECT no_mvtlig FROM mvtlig WHERE no_mvtmagasin IN({0})", MvtMagasins);
            // Children are deleted before their parents. Each select reaches its rows through the
            // parent rows still present, so removing mvtmagasin earlier would empty MvtLigs and
            // leave the lines and details in place. Links are matched in both directions, whether
            // this bon is the reference or the target.
            DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_mvtdetdate FROM mvtdetdate WHERE no_mvtdet IN(SELECT no_mvtdet FROM mvtdet WHERE no_mvtlig IN({0}))", MvtLigs), "mvtdetdate");
            DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_mvtdet FROM mvtdet WHERE no_mvtlig IN({0})", MvtLigs), "mvtdet");
            DeleteMasseSQL(ContexteMetier, MvtLigs, "mvtlig");
            DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_mvtmagasinref, no_mvtmagasinvers FROM mvtmagasinlien WHERE no_mvtmagasinref IN({0}) OR no_mvtmagasinvers IN({0})", MvtMagasins),
                "mvtmagasinlien", "no_mvtmagasinref = {0} AND no_mvtmagasinvers = {1}", "no_mvtmagasinref", "no_mvtmagasinvers");
            DeleteMasseSQL(ContexteMetier, MvtMagasins, "mvtmagasin");
            DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_mvtcde FROM mvtcde WHERE no_mvtent = {0}", No_MvtEnt), "mvtcde");
            DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_mvtrec FROM mvtrec WHERE no_mvtent = {0}", No_MvtEnt), "mvtrec");
            DeleteMasseSQL(ContexteMetier, "mvtent", No_MvtEnt);
        }

        #endregion

        #region Types imbriqués

        /// <summary>Un bon de transfert à créer ou à mettre à jour : une déclinaison d'un couple de magasins, ses quantités par taille.</summary>
        public partial class LigneTra
        {
            public string No_MagasinE;
            public string No_MagasinR;
            public string No_CritMod;
            public string No_Collection;
            public string TagTra = "";
            public DateTime DateTra = DateTime.Now.Date;
            public decimal Coef_Pa = 1;
            public TypeUniversalMvt TypeUniversalMvt = TypeUniversalMvt.Aucun;
            /// <summary>Le bon magasin d'où vient la ligne (mise à jour de transferts ou de commandes).</summary>
            public long No_MvtMagasin;
            /// <summary>Politiques du bon d'origine ; -1 : celle par défaut.</summary>
            public int PolitiquePrixCession = -1;
            public int PolitiquePrixBoutique = -1;
            /// <summary>La déclinaison a un prix par taille.</summary>
            public bool Pm;
            /// <summary>La ligne du bon lié (une vente qui suit un avoir) : reçoit les bons magasin de ce bon-ci comme liens.</summary>
            public LigneTra LienLigneTra;
            /// <summary>Les bons magasin auxquels lier les bons créés (mvtmagasinlien).</summary>
            public List<Field> No_MvtMagasinsLien = new List<Field>();
            /// <summary>Les tailles, par ordre de taille en texte.</summary>
            public Dictionary<string, CTailles> Tailles = new Dictionary<string, CTailles>();

            /// <summary>Une copie de la ligne avec les mêmes tailles à zéro.</summary>
            public LigneTra CloneZero()
            {
                // MemberwiseClone is shallow. The link to the other line is dropped, and the list
                // and the sizes are rebuilt so the copy does not share them.
                LigneTra Copie = (LigneTra)MemberwiseClone();
                Copie.LienLigneTra = null;
                Copie.No_MvtMagasinsLien = new List<Field>(No_MvtMagasinsLien);
                Copie.Tailles = new Dictionary<string, CTailles>();
                foreach (KeyValuePair<string, CTailles> Taille in Tailles)
                {
                    Copie.Tailles.Add(Taille.Key, Taille.Value.CloneZero());
                }
                return Copie;
            }

            /// <summary>Une taille d'une ligne de transfert : quantité, détail d'origine et prix (E : émission, R : réception).</summary>
            public partial class CTailles
            {
                public int Ordre;
                public int Qte;
                public long No_LibTaille;
                public long No_MvtDet;
                public decimal Pa_hcE;
                public decimal PaE;
                public decimal PvE;
                public decimal PvHt;
                public decimal PaR;
                public decimal PvR;
                public int Manuel;
                public int Tarification = (int)RepCommon.Tarification.Aucune;

                public CTailles(int Ordre)
                {
                    this.Ordre = Ordre;
                }

                /// <summary>La même taille (mêmes prix) pour un autre ordre de taille, une autre taille et une autre quantité, sans détail d'origine.</summary>
                public CTailles Metamorphose(int Ordre, long No_LibTaille, int Qte)
                {
                    CTailles Copie = CloneZero();
                    Copie.Ordre = Ordre;
                    Copie.No_LibTaille = No_LibTaille;
                    Copie.Qte = Qte;
                    return Copie;
                }
            }
        }

        /// <summary>Une quantité à transférer lue (code barres) ou restant due (bon) pour une déclinaison, un couple de magasins et une taille.</summary>
        public class InfoTra
        {
            public readonly long No_Critmod;
            public readonly long No_MagasinE;
            public readonly long No_MagasinR;
            public readonly int Ordre;
            /// <summary>Quantité demandée (lue) et quantité déjà mise à jour.</summary>
            public readonly int Qte_d;
            public readonly int Qte_m;
            public readonly long No_Tracode;
            public readonly long No_LibTaille;
            public readonly long No_MvtLig;
            /// <summary>Le magasin du bon d'où vient la quantité.</summary>
            public readonly long No_MagasinRep;
            public readonly decimal Coef_Pa;
            public readonly long No_Collection;
            public readonly DateTime? DateValeur;
            /// <summary>Le bon magasin d'où vient la quantité, pour lier les bons créés.</summary>
            public readonly List<Field> No_MvtMagasinsLien = new List<Field>();
            /// <summary>1 : la quantité a été rapprochée d'une ligne de bon.</summary>
            public int flag;

            public InfoTra(long No_Critmod, long No_MagasinE, long No_MagasinR, int Ordre, int Qte_d, int Qte_m, long No_Tracode, long No_LibTaille, long No_MvtLig, long No_MagasinRep, decimal Coef_Pa)
                : this(No_Critmod, No_MagasinE, No_MagasinR, Ordre, Qte_d, Qte_m, No_Tracode, No_LibTaille, No_MvtLig, No_MagasinRep, Coef_Pa, 0, null, null)
            {
            }

            public InfoTra(long No_Critmod, long No_MagasinE, long No_MagasinR, int Ordre, int Qte_d, int Qte_m, long No_Tracode, long No_LibTaille, long No_MvtLig, long No_MagasinRep, decimal Coef_Pa,
                long No_Collection, DateTime? DateValeur, long? No_MvtMagasinLien)
            {
                this.No_Critmod = No_Critmod;
                this.No_MagasinE = No_MagasinE;
                this.No_MagasinR = No_MagasinR;
                this.Ordre = Ordre;
                this.Qte_d = Qte_d;
                this.Qte_m = Qte_m;
                this.No_Tracode = No_Tracode;
                this.No_LibTaille = No_LibTaille;
                this.No_MvtLig = No_MvtLig;
                this.No_MagasinRep = No_MagasinRep;
                this.Coef_Pa = Coef_Pa;
                this.No_Collection = No_Collection;
                this.DateValeur = DateValeur;
                if (No_MvtMagasinLien.HasValue)
                {
                    this.No_MvtMagasinsLien.Add(new Field("no_mvtmagasinref", No_MvtMagasinLien.Value));
                }
            }

            /// <summary>La quantité qui reste à mettre à jour.</summary>
            public int Qte()
            {
                // Example: 5 read with 2 already done leaves 3.
                return Qte_d - Qte_m;
            }
        }

        /// <summary>Un code barres lu et sa quantité.</summary>
        public class CodeQte
        {
            public string Code;
            public int Qte;

            public CodeQte(string Code, int Qte)
            {
                this.Code = Code;
                this.Qte = Qte;
            }
        }

        /// <summary>Ce que le journal dit d'un bon magasin : sa collection et son code.</summary>
        public class EnteteInfo
        {
            public readonly string LibelleCollection;
            public readonly long Code_Ent;
            public readonly long No_MvtMagasin;

            public EnteteInfo(string LibelleCollection, long Code_Ent, long No_MvtMagasin)
            {
                // A null collection label becomes an empty string.
                this.LibelleCollection = LibelleCollection ?? "";
                this.Code_Ent = Code_Ent;
                this.No_MvtMagasin = No_MvtMagasin;
            }
        }

        /// <summary>Les mouvements exportés : transferts ou commandes.</summary>
        public enum TypeMvtG
        {
            Transfert,
            Commande,
        }

        /// <summary>
        /// Les prix d'une déclinaison (ou d'une de ses tailles) pour un magasin d'un bon : le prix de cession de l'émetteur
        /// (PVMagE : prix de vente HT de l'émission, prix d'achat HT de la réception) et le prix de vente HT boutique.
        /// </summary>
        public class MvtPrixTra : IMetierData
        {
            readonly MetierMvt _MetierMvt;
            readonly long _No_Magasin;
            readonly long? _No_MagasinEmetteur;
            readonly int _Sens;
            readonly TClassTable _CritMod;
            readonly MvtTaille _Taille;

            internal MvtPrixTra(MetierMvt MetierMvt, long No_Magasin, long? No_MagasinEmetteur, int Sens, TClassTable CritMod, MvtTaille Taille)
            {
                _MetierMvt = MetierMvt;
                _No_Magasin = No_Magasin;
                _No_MagasinEmetteur = No_MagasinEmetteur;
                _Sens = Sens;
                _CritMod = CritMod;
                _Taille = Taille;
            }

            public long No_Magasin { get { return _No_Magasin; } }

            /// <summary>Les détails concernés : (détail, c'est le côté émetteur).</summary>
            List<KeyValuePair<TClassTable, bool>> _Details()
            {
                List<KeyValuePair<TClassTable, bool>> Result = new List<KeyValuePair<TClassTable, bool>>();
                foreach (TClassTable MvtMagasin in _Actifs(_MetierMvt._MvtMagasins))
                {
                    long Magasin = (long)MvtMagasin["no_magasin"];
                    long? Lien = MvtMagasin["no_magasinlien"] == null ? (long?)null : (long)MvtMagasin["no_magasinlien"];
                    TypeRealMvt TypeEnt = (TypeRealMvt)(int)MvtMagasin["typeent"];
                    bool Emetteur;
                    // With an emitter given, outside internal orders, the emitter side is the
                    // emission from the emitter to this magasin, and the receiver side is the
                    // reception here from the emitter. For an internal order it is the bon in the
                    // emitter linked to this magasin. With no emitter, every bon of this magasin
                    // counts, as emitter side when its sens is 0 or less.
                    if (_No_MagasinEmetteur.HasValue && TypeEnt != TypeRealMvt.CommandeInterne)
                    {
                        if (TypeEnt == TypeRealMvt.EmissionStock && Magasin == _No_MagasinEmetteur.Value && Lien == _No_Magasin) Emetteur = true;
                        else if (TypeEnt == TypeRealMvt.ReceptionStock && Magasin == _No_Magasin && Lien == _No_MagasinEmetteur.Value) Emetteur = false;
                        else continue;
                    }
                    else if (_No_MagasinEmetteur.HasValue)
                    {
                        if (Magasin != _No_MagasinEmetteur.Value || Lien != _No_Magasin) continue;
                        Emetteur = true;
                    }
                    else
                    {
                        if (Magasin != _No_Magasin) continue;
                        Emetteur = _Sens <= 0;
                    }
                    // Sizes run from 1 to NombreMaxTaille, or only the given size. Details are
                    // never created here.
                    for (int Ordre = 1; Ordre <= _MetierMvt._ParamsValues.LocalComportement.NombreMaxTaille; Ordre++)
                    {
                        if (_Taille != null && _Taille.Ordre != Ordre) continue;
                        TClassTable Detail = _MetierMvt._Detail(MvtMagasin, _CritMod, Ordre, false);
                        if (Detail != null) Result.Add(new KeyValuePair<TClassTable, bool>(Detail, Emetteur));
                    }
                }
                return Result;
            }

            static decimal _Valeur(object Valeur)
            {
                return Valeur == null ? 0M : (decimal)Valeur;
            }

            /// <summary>Le prix de cession HT de l'émetteur (manuel quand il est fixé).</summary>
            public decimal PVMagE
            {
                get
                {
                    foreach (KeyValuePair<TClassTable, bool> Detail in _Details())
                    {
                        // The emitter side holds the cession price as its sale price (pvht), and
                        // the receiver side as its purchase price (paht). Only the first detail
                        // found is read.
                        return _Valeur(Detail.Key[Detail.Value ? "pvht" : "paht"]);
                    }
                    return 0M;
                }
                set
                {
                    foreach (KeyValuePair<TClassTable, bool> Detail in _Details())
                    {
                        Detail.Key[Detail.Value ? "pvht" : "paht"] = value;
                        // Every detail of both sides gets the same price, so emission and
                        // reception stay equal. FixePc marks it as entered by hand.
                        Detail.Key["manuel"] = Convert.ToInt32(Detail.Key["manuel"]) | (int)SaisiePrix.FixePc;
                    }
                }
            }

            /// <summary>Le prix de vente HT en boutique (manuel quand il est fixé).</summary>
            public decimal PvBoutiqueHT
            {
                get
                {
                    foreach (KeyValuePair<TClassTable, bool> Detail in _Details())
                    {
                        // The emission side of a transfer carries no boutique price and is
                        // skipped. The emitter side of an internal order is kept.
                        if (Detail.Value && (TypeRealMvt)(int)Detail.Key.Parent.Parent["typeent"] == TypeRealMvt.EmissionStock) continue;
                        return _Valeur(Detail.Key["pvht"]);
                    }
                    return 0M;
                }
                set
                {
                    foreach (KeyValuePair<TClassTable, bool> Detail in _Details())
                    {
                        if (Detail.Value && (TypeRealMvt)(int)Detail.Key.Parent.Parent["typeent"] == TypeRealMvt.EmissionStock) continue;
                        Detail.Key["pvht"] = value;
                        // FixePv is the flag _MajPrixReception tests before it copies the sale
                        // price into the receiver's pva.
                        Detail.Key["manuel"] = Convert.ToInt32(Detail.Key["manuel"]) | (int)SaisiePrix.FixePv;
                    }
                }
            }
        }

        #endregion
    }
}
