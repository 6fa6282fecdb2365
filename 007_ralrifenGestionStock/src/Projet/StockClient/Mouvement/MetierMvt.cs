/*
 * Reads and edits the stock movement held in _MvtEnt, with its store blocks ("mvtmagasin"), lines
 * ("mvtlig") and details ("mvtdet"), against the current model _ModeleEnCours. GetTransferts
 * builds the grid rows shown per store, and the row layout depends on the movement type and on the
 * multi-echelon setting. GetTransfert and GetTailles give single rows and the size columns.
 * SetValideMvt validates the movement by choosing an update routine for its type. Each routine
 * runs in a transaction: it marks new store blocks, recalculates prices and saves per-store
 * instruction batches before committing. The shared state (_NLigne, _Listaille, the lookup
 * dictionaries) is read and filled under MutexRead in several places.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using TemplateObjet;
using RepCommon;
using GestionBase;
using RepGestionBase;
using System.Data.SqlClient;
using RepGestionSQL;
namespace norteRo.Metier.Mouvement {
    /// <summary>
    /// Métier Fonction qui contient les valeurs génériques
    /// </summary>
    public partial class MetierMvt : RepMetier.CMetier, IOptionOArondi {

        #region Fonction de lecture d'un enregistrement

        #region Set Dispo

        /// <summary>
        /// Remet à zéro les quantités commandées
        /// </summary>
        public void SupresssionAll() {
            // Walks three levels down from the entity: each store block, each of its lines, then
            // each line's details. It sets qt_cde to 0 on every detail row and changes nothing
            // else; it saves nothing.
            RepMetier.TClassTables TableMvt = _MvtEnt.GetTables("mvtmagasin");
            foreach (RepMetier.TClassTable TableMvtMagasin in TableMvt) {
                RepMetier.TClassTables TableLig = (RepMetier.TClassTables)TableMvtMagasin.GetTables("mvtlig");
                foreach (RepMetier.TClassTable TableLigne in TableLig) {
                    RepMetier.TClassTables TableDet = (RepMetier.TClassTables)TableLigne.GetTables("mvtdet");
                    foreach (RepMetier.TClassTable TableDetail in TableDet) {
                        TableDetail["qt_cde"] = 0;
                    }
                }
            }
        }

        #endregion

        #region Transfert

        /// <summary>
        /// When _NLigne is 0, returns how many enum members are fully set in the flags that
        /// AutoTypeLigneAffiche produces from TypeLigne. For example, flags holding two single-bit
        /// members count 2, and a member whose value is 0 always matches because x &amp; 0 == 0.
        /// </summary>
        public int GetNbParMagasin(MvtTransfert.TypeLigneAffiche TypeLigne) {
            // Lecture si le nombre de ligne n'a pas eté déterminé 
            if (_NLigne == 0) {
                TypeLigne = AutoTypeLigneAffiche(TypeLigne);
                int result = 0;
                foreach (MvtTransfert.TypeLigneAffiche Value in Enum.GetValues(typeof(MvtTransfert.TypeLigneAffiche))) {
                    if ((TypeLigne & Value) == Value) {
                        result++;
                    }
                }
                return result;
            }
            // A non-zero _NLigne is the size of the sending store's block, which GetTransferts
            // records for stock emission and reception. GetTransferts resets it to 0 before
            // building, so for the other types this method counts flags instead.
            return _NLigne;
        }
        public List<MvtTransfert> GetTransferts(string NoMagasinEmetteur, MvtTransfert.TypeLigneAffiche TypeLigne) {
            // Convert.ToInt64 turns a null string into 0 and throws FormatException on text that
            // is not a number.
            return GetTransferts(System.Convert.ToInt64(NoMagasinEmetteur), TypeLigne);
        }
        #region Fonctions privées

        /// <summary>
        /// True only when the critmod row has a no_critmod and _DicCritModMagPosTailleQteCde holds
        /// ordered quantities for that critmod in this store. A null no_critmod gives false.
        /// </summary>
        bool IsCdeDansMagasin(RepMetier.TClassTable Critmod, long No_Magasin) {
            if (Critmod["no_critmod"] != null) {
                long No_CritMod = (long)Critmod["no_critmod"];

                if (_DicCritModMagPosTailleQteCde.ContainsKey(No_CritMod) && _DicCritModMagPosTailleQteCde[No_CritMod].ContainsKey(No_Magasin)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Comparateur magasinparorigine seulement sur cette commande
        /// </summary>
        public bool IsCdeDansMagasinUnique(RepMetier.TClassTable Critmod) {
            // True when exactly one store holds ordered quantities for this critmod, whichever
            // store that is.
            if (Critmod["no_critmod"] != null) {
                long No_CritMod = (long)Critmod["no_critmod"];

                if (_DicCritModMagPosTailleQteCde.ContainsKey(No_CritMod) && _DicCritModMagPosTailleQteCde[No_CritMod].Count == 1) {
                    return true;
                }
            }
            return false;
        }


        #endregion

        /// <summary>
        /// Retourne une liste de transfert base sur le magasin d'origine spécifié en paramètre
        /// </summary>
        public List<MvtTransfert> GetTransferts(long NoMagasinEmetteur, MvtTransfert.TypeLigneAffiche TypeLigne) {
            // The list keeps the flags adjusted by AutoTypeLigneAffiche. With no current model, or
            // a sending store outside _HashMagasin, the method stops here and returns the empty
            // list.
            ListMvtTransfert Result = new ListMvtTransfert(AutoTypeLigneAffiche(TypeLigne));
            if (_ModeleEnCours == null || !_HashMagasin.Contains(NoMagasinEmetteur)) {
                return Result;
            }
            RepMetier.TClassTable Critmod = null;
            // Only the first critmod row of the model is used for every row built below. If the
            // model has no critmod row, Critmod stays null.
            foreach (RepMetier.TClassTable _Critmod in (RepMetier.TClassTables)_ModeleEnCours.GetTables("critmod")) {
                Critmod = _Critmod;
                break;
            }
            RepMetier.TClassTables TabPostions = _MvtEnt.GetTables("mvtmagasin");
            List<long> _ListMagasin = new List<long>();
            // First pass: registers a transfer header for each target store and collects the
            // stores to display. Stock and internal types pair the sender with every other store.
            // Client types register each store alone with a null receiver and keep the sender in
            // the list. Any other type collects nothing.
            switch (GetMvtEntTypeEntConfiguration()) {
                // On lit tous les magasins du clients sauf celui d'origine
                case TypeRealMvt.CommandeInterne:
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    foreach (long NoMagasin in _HashMagasin) {
                        if (NoMagasinEmetteur != NoMagasin) {
                            RepGestionBase.Replication.MagicNumber magic, magicClient;
                            AddEnteteTransfert(NoMagasinEmetteur, NoMagasin, out magic, out magicClient);
                            _ListMagasin.Add(NoMagasin);
                        }
                    }
                    break;
                case TypeRealMvt.Devis:
                case TypeRealMvt.CommmandeClient:
                case TypeRealMvt.VenteClient:
                    foreach (long NoMagasin in _HashMagasin) {
                        RepGestionBase.Replication.MagicNumber magic, magicClient;
                        AddEnteteTransfert(NoMagasin,null , out magic, out magicClient);
                        _ListMagasin.Add(NoMagasin);
                    }
                    break;
            }
            // Tri de la liste
            _ListMagasin.Sort(new _SortSaisie(this));
            // In multi-echelon mode, where receipt of orders goes by transfer, the transfer-order
            // rows are added and the sender's sense becomes Aucun.
            bool Multi_echelon = IsRecCdeParTra();
            _NLigne = 0;

            switch (GetMvtEntTypeEntConfiguration()) {
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock: {
                    SensMvt SensLign = SensMvt.Debit;
                    if (Multi_echelon)
                        SensLign = SensMvt.Aucun;
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Cde, NoMagasinEmetteur, Critmod, (int)SensLign));
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QciM, NoMagasinEmetteur, Critmod, (int)SensLign));
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Liv, NoMagasinEmetteur, Critmod, (int)SensLign));
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Vte, NoMagasinEmetteur, Critmod, (int)SensLign));
                    // The sender's Stock and StockFin rows are created before the Demande rows so
                    // they can be passed to them. StockFin is added to Result only after the
                    // Demande block, which keeps it last but one in the sender's block.
                    MvtTransfert _MToStock = new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Stock, NoMagasinEmetteur, Critmod, (int)SensLign);
                    Result.Add(_MToStock);
                    MvtTransfert _MStockFin = new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.StockFin, NoMagasinEmetteur, Critmod, (int)SensLign);
                    if (Multi_echelon) {
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QtTotalCdeTra, NoMagasinEmetteur, Critmod, (int)SensLign));
                        // The sender gets per-store order rows only when it has its own ordered
                        // quantities for this critmod and is not the only store that has them.
                        bool QtCdeTra = IsCdeDansMagasin(Critmod, NoMagasinEmetteur) && !IsCdeDansMagasinUnique(Critmod);
                        if (QtCdeTra) {
                            Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QtCdeTra, NoMagasinEmetteur, Critmod, (int)SensLign));
                        }

                        // In multi-echelon mode the sender's Demande row names the sender as its
                        // source and is linked to the sender's Stock and StockFin rows.
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Demande, NoMagasinEmetteur, Critmod, (int)SensLign, NoMagasinEmetteur, true, _MToStock, _MStockFin));
                        if (QtCdeTra) {
                            Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QtCdeTraRes, NoMagasinEmetteur, Critmod, (int)SensLign));
                        }

                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QtTotalCdeTraRes, NoMagasinEmetteur, Critmod, (int)SensLign));

                    } else {

                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Demande, NoMagasinEmetteur, Critmod, (int)SensLign));
                    }
                    Result.Add(_MStockFin);
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QteStockFinAttente, NoMagasinEmetteur, Critmod, (int)SensLign));
                    // Records the sender block size for GetNbParMagasin. Without multi-echelon
                    // this is 8 rows. With it, the count is 10, or 12 when the QtCdeTra rows are
                    // added.
                    _NLigne = Result.Count;
                    // Each other store gets a block with sense 1 and the sender as source: 8 rows,
                    // or 10 when it has ordered quantities. Its Demande row is linked to the
                    // sender's Stock and StockFin rows, not to the store's own.
                    foreach (long NoMagasin in _ListMagasin) {
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Cde, NoMagasin, Critmod, 1));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QciM, NoMagasin, Critmod, 1));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Liv, NoMagasin, Critmod, 1));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Vte, NoMagasin, Critmod, 1));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Stock, NoMagasin, Critmod, 1, NoMagasinEmetteur));
                        bool QtCdeTra = IsCdeDansMagasin(Critmod, NoMagasin);
                        if (QtCdeTra) {
                            Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QtCdeTra, NoMagasin, Critmod, 1, NoMagasinEmetteur));
                        }
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Demande, NoMagasin, Critmod, 1, NoMagasinEmetteur, true, _MToStock, _MStockFin));
                        if (QtCdeTra) {
                            Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QtCdeTraRes, NoMagasin, Critmod, 1, NoMagasinEmetteur));
                        }
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.StockFin, NoMagasin, Critmod, 1, NoMagasinEmetteur));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QteStockFinAttente, NoMagasin, Critmod, 1, NoMagasinEmetteur));
                    }
                    break;
                }

                case TypeRealMvt.CommandeInterne: {
                    #region Commande interne
                    // Internal order: an 8-row sender block with sense 0, then an 8-row block for
                    // each other store. Each of those Demande rows is linked to the sender's Stock
                    // and StockFin rows. _NLigne stays 0 here.
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Cde, NoMagasinEmetteur, Critmod, 0));
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QciM, NoMagasinEmetteur, Critmod, 0));
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Liv, NoMagasinEmetteur, Critmod, 0));
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Vte, NoMagasinEmetteur, Critmod, 0));
                    MvtTransfert _MStock = new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Stock, NoMagasinEmetteur, Critmod, 0);
                    Result.Add(_MStock);
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Demande, NoMagasinEmetteur, Critmod, 0));
                    MvtTransfert _MStockFin = new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.StockFin, NoMagasinEmetteur, Critmod, 0);
                    Result.Add(_MStockFin);
                    Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QteStockFinAttente, NoMagasinEmetteur, Critmod, 0));
                    foreach (long NoMagasin in _ListMagasin) {
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Cde, NoMagasin, Critmod, 0));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QciM, NoMagasin, Critmod, 0));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Liv, NoMagasin, Critmod, 0));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Vte, NoMagasin, Critmod, 0));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Stock, NoMagasin, Critmod, 0, NoMagasinEmetteur));

                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Demande, NoMagasin, Critmod, 0, NoMagasinEmetteur, true, _MStock, _MStockFin));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.StockFin, NoMagasin, Critmod, 0, NoMagasinEmetteur));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QteStockFinAttente, NoMagasin, Critmod, 0, NoMagasinEmetteur));
                    }
                    break;
                    #endregion
                }
                case TypeRealMvt.Devis:
                case TypeRealMvt.CommmandeClient:
                    #region Devis et commande client
                    // Quote and customer order: every store, sender included, gets an 8-row block
                    // with sense 0. Its Demande row has no source store and is linked to that
                    // store's own Stock and StockFin rows.
                    foreach (long NoMagasin in _ListMagasin) {
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Cde, NoMagasin, Critmod, 0));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QciM, NoMagasin, Critmod, 0));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Liv, NoMagasin, Critmod, 0));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Vte, NoMagasin, Critmod, 0));
                        MvtTransfert _MStock = new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Stock, NoMagasin, Critmod, 0);
                        Result.Add(_MStock);
                        MvtTransfert _MStockFin = new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.StockFin, NoMagasin, Critmod, 0);
                        Result.Add(new MvtTransfert(this,MvtTransfert.TypeLigneAffiche.Demande,NoMagasin,Critmod,0,null,true,_MStock,_MStockFin));
                        Result.Add(_MStockFin);
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QteStockFinAttente, NoMagasin, Critmod, 0));
                    }
                    #endregion
                    break;
                case TypeRealMvt.VenteClient:
                    #region Vente client
                    // Customer sale: the same 8-row block per store as quotes, but with sense -1.
                    foreach (long NoMagasin in _ListMagasin) {
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Cde, NoMagasin, Critmod, -1));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QciM, NoMagasin, Critmod, -1));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Liv, NoMagasin, Critmod, -1));
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Vte, NoMagasin, Critmod, -1));

                        MvtTransfert _MStock = new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Stock, NoMagasin, Critmod, -1);
                        Result.Add(_MStock);
                        MvtTransfert _MStockFin = new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.StockFin, NoMagasin, Critmod, -1);
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.Demande, NoMagasin, Critmod, -1, null, true, _MStock, _MStockFin));
                        Result.Add(_MStockFin);
                        Result.Add(new MvtTransfert(this, MvtTransfert.TypeLigneAffiche.QteStockFinAttente, NoMagasin, Critmod, -1));
                    }
                    #endregion
                    break;
                // Other movement types return the empty list.
                default:
                    break;
            }
            return Result;
        }
        /// <summary>
        /// Retourne le mvttransfert suivant les spécifications
        /// </summary>
        public MvtTransfert GetTransfert(long NoMagasinEmetteur, long NoMagasinRecepteur, long No_CritMod, MvtTransfert.TypeLigneAffiche Type = MvtTransfert.TypeLigneAffiche.Demande) {
            // With no current model there is nothing to build a row from, so null is returned.
            if (_ModeleEnCours == null) {
                return null;
            }
            // Recherche de la bonne criteria
            RepMetier.TClassTable GrilleCriteria = null;
            // Looks for the critmod row whose number matches No_CritMod. When none matches,
            // GrilleCriteria stays null and the row is built without a criteria.
            foreach (RepMetier.TClassTable Critmod in (RepMetier.TClassTables)_ModeleEnCours.GetTables("critmod")) {
                if ((long)Critmod["no_critmod"] != No_CritMod) {
                    continue;
                }
                GrilleCriteria = Critmod;
                break;
            }
            RepMetier.TClassTables MvtMagasins = _MvtEnt.GetTables("mvtmagasin");
            // bon d'un seul magasin (réception, ajustement, vente…) demandé sans récepteur (CloneMvt : no_magasinlien NULL) : c'est le magasin émetteur
            TypeRealMvt FamilleBon = GetMvtEntTypeEntConfiguration();
            // A single-store movement asked for with no receiver (0) uses the sending store as
            // receiver, so store 12 with receiver 0 reads the block of store 12. This applies only
            // when _IsTransfert rejects the type and the type is not CommandeInterne.
            if (NoMagasinRecepteur == 0 && !_IsTransfert(FamilleBon) && FamilleBon != TypeRealMvt.CommandeInterne) NoMagasinRecepteur = NoMagasinEmetteur;
            // Recherche de l'entête de lecture
            RepGestionBase.Replication.MagicNumber MagicMag;
            RepGestionBase.Replication.MagicNumber MagicMagClient;
            // Finds or adds the header for the store pair and returns its magic numbers.
            // MagicMagClient is set when a receiver-side header exists.
            AddEnteteTransfert(NoMagasinEmetteur, NoMagasinRecepteur, out MagicMag, out MagicMagClient);
            if (MagicMagClient != null) {
                // With a receiver-side header, the returned row is for the receiver store, and its
                // sense comes from the type of the receiver's header. In both cases the sender is
                // passed as source.
                MvtTransfert Result = new MvtTransfert(this, Type, NoMagasinEmetteur, GrilleCriteria, (int)_RetourSens(GetMvtMagasinsTypeEnt(MagicMag)));
                return new MvtTransfert(this, Type, NoMagasinRecepteur, GrilleCriteria, (int)_RetourSens(GetMvtMagasinsTypeEnt(MagicMagClient)), NoMagasinEmetteur, true);
            }
            // Without a receiver-side header, the sense comes from the type of the sender's
            // header.
            return new MvtTransfert(this, Type, NoMagasinRecepteur, GrilleCriteria, (int)_RetourSens(GetMvtMagasinsTypeEnt(MagicMag)), NoMagasinEmetteur, true);


        }

        #endregion
        #region GetTaille

        /// <summary>
        /// Remplis les champs Ordre, LibTaile et Dispo
        /// </summary>
        public List<MvtTaille> GetTailles() {
            // Starts with NombreMaxTaille empty columns numbered 1..N, so the list always has N
            // entries, even without a model.
            List<MvtTaille> Result = new List<MvtTaille>();
            for (int i = 0; i < _ParamsValues.LocalComportement.NombreMaxTaille; i++) {
                Result.Add(new MvtTaille(this, i + 1, false));
            }
            lock (MutexRead) {
                if (_ModeleEnCours != null) {
                    // Availability is read from the first critmod row of the model only.
                    RepMetier.TClassTable Critere = (RepMetier.TClassTable)_ModeleEnCours.GetTables("critmod")[0];

                    bool DispoGeneral = false;
                    // t_dispo is read only when the ADispo setting is on; otherwise every column
                    // stays unavailable overall.
                    if (_ParamsValues.LocalComportement.ADispo) {
                        DispoGeneral = (bool)Critere["t_dispo"];
                    }
                    long No_CritMod = (long)Critere["no_critmod"];
                    for (int i = 0; i < _ParamsValues.LocalComportement.NombreMaxTaille; i++) {
                        Result[i]._ADispo = DispoGeneral;
                    }
                    RepMetier.TClassTables GrilleTaill = _ModeleEnCours.GetTable("grille_taille").GetTables("taille");
                    foreach (RepMetier.TClassTable taille in GrilleTaill) {
                        // The size order is 1-based. Order 3 fills index 2, and an order above
                        // NombreMaxTaille (for example 11 with a maximum of 10) is skipped.
                        int Ordre = (int)taille["ordre"] - 1;
                        if (Ordre < _ParamsValues.LocalComportement.NombreMaxTaille) {
                            Result[Ordre]._libtaille = taille;
                            // The availability key joins critmod and size label numbers, so
                            // critmod 42 with label 7 gives "42-7". A missing key leaves the
                            // column's per-size availability as the constructor set it.
                            string CleDispo = string.Format("{0}-{1}", No_CritMod, ((long)taille["no_libtaille"]));
                            if (_DicDispo.ContainsKey(CleDispo)) {
                                Result[Ordre]._DispoTaille = _DicDispo[CleDispo];
                            }
                        }
                    }

                }
            }
            return Result;
        }

        /// <summary>
        /// Retourne l'ordre de la taille 
        /// </summary>
        MvtTaille GetMvtTaille(int Ordre) {
            // Orders are 1-based. Anything outside 1..NombreMaxTaille returns null before the lock
            // is taken.
            if (Ordre <= 0 || Ordre > _ParamsValues.LocalComportement.NombreMaxTaille) {
                return null;
            }
            lock (MutexRead) {
                // Builds the size list on first use, then reuses it on later calls. Nothing here
                // rebuilds it.
                if (_Listaille == null) {
                    _Listaille = GetTailles();
                }
                return _Listaille[Ordre - 1];
            }
        }
        #endregion | Taille
        #region Trie | Colonne
        /// <summary>
        /// Méthode retournant le libellé de la colonne Commande du Rep Histo Mvt
        /// Renseigne le manager de colonne avec les valeurs souhaitéees
        /// </summary>
        public static string PSousType(TemplateObjet.ParamsControl.IParamsValues UserParams, IDonneeTransform IDonneeTransform, object[] Reader) {
            // Converts column 0 of the row to an int and reads the description of that
            // TypeUniversalMvt. It keeps the trimmed text before the first '=', so a description
            // of the form "A = B" gives "A". Any exception yields an empty string.
            try {
                return TemplateObjet.EnumDescription.ReturnDescription((TypeUniversalMvt)
                    Convert.ToInt32(Reader[0])).Split(new char[] { '=' })[0].Trim();
            } catch {
                return "";
            }
        }
        #endregion

        #endregion





        #region Passage de la Pendmvtmagasin à Mvtmagasin 


        /// <summary>
        /// Validation du Bon
        /// </summary>
        public void SetValideMvt(RepGestionBase.ContexteMetier ContexteMetier, bool conserverprix = false) {
            // Picks the validation routine from the movement type. Stock transfers update the
            // orders first in multi-echelon mode. Any other type is left untouched.
            switch (GetMvtEntTypeEntConfiguration()) {
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    if (IsRecCdeParTra()) {
                        MiseAJourDesCde(ContexteMetier);
                    }
                    _MiseAJourTransfert(ContexteMetier, conserverprix);
                    break;
                case TypeRealMvt.CommandeInterne:
                case TypeRealMvt.Devis:
                case TypeRealMvt.CommmandeClient:
                    _MiseAJourCommandeInterne(ContexteMetier, conserverprix);
                    break;
                case TypeRealMvt.VenteClient:
                    _MiseAJourVente(ContexteMetier, conserverprix);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Met à jour le transfert
        /// </summary>
        void _MiseAJourTransfert(RepGestionBase.ContexteMetier ContexteMetier, bool conserverprix) {
            // Declares two progress steps, pre-calculation and saving, and sizes step 0 on the
            // number of store blocks. It then opens the transaction in which the inner routine
            // saves and commits.
            lock (MutexRead) {
                RepMetier.TClassTables TableMvt = _MvtEnt.GetTables("mvtmagasin");
                ContexteMetier.ProgressTraitment.Stats.ClearSteps();
                ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Pré-calcul du bon"), LoadResources.LoadPack.Translate("Préparation de la validation du bon"), true));
                ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Enregistrement des données dans la base"), LoadResources.LoadPack.Translate("Enregistre les données des bons dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));
                ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, TableMvt.Count);
                BeginTransation(ContexteMetier,true, true);
                try {
                    __MiseAJourTransfert(ContexteMetier, conserverprix);

                } catch (CancelException) {
                    RollBack();
                } catch {
                    RollBack();
                    throw;
                }
            }
        }

        void __MiseAJourTransfert(RepGestionBase.ContexteMetier ContexteMetier, bool conserverprix) {
            // ModifierSFD becomes true once a direct emission has queued stock moves, and it is
            // passed to the price recalculation. DicOperation gathers one instruction set per
            // store number.
            bool ModifierSFD = false;
            Dictionary<long, RepGestionBase.Replication.Instructions> DicOperation = new Dictionary<long, RepGestionBase.Replication.Instructions>();

            RepMetier.TClassTables TableMvt = _MvtEnt.GetTables("mvtmagasin");
            List<RepMetier.TClassTable> _ListMvt = new List<RepMetier.TClassTable>();
            foreach (RepMetier.TClassTable TableMvtMagasin in TableMvt) {
                ContexteMetier.ProgressTraitment.CancelCheck();
                // Only blocks still marked for creation are validated. They are collected for the
                // price recalculation and dated with today's date.
                if ((OpMaj)TableMvtMagasin["maj"] == OpMaj.Creat) {
                    _ListMvt.Add(TableMvtMagasin);
                    TableMvtMagasin["datevalidation"] = DateTime.Now.Date;
                    // The family sits in the upper 16 bits of the sub-type, so a sub-type of
                    // 0x00030005 gives family 3.
                    switch ((TypeRealMvt)(((int)GetMvtMagasinsSousType(TableMvtMagasin.MagicNumber)) >> 16)) {
                        case TypeRealMvt.TmpReception:
                            break;
                        case TypeRealMvt.EmissionStock:
                            PolitiqueDeSaisie _PolitiqueDeSaisie = GetMvtEntPolitiqueDeSaisie();
                            // A direct-transfer emission whose block already has a number is
                            // switched to update and has its stock moves queued per store.
                            if (_PolitiqueDeSaisie == PolitiqueDeSaisie.TransfertDirectEmetteurControleRecepteur || _PolitiqueDeSaisie == PolitiqueDeSaisie.TransfertDirect) {
                                if (TableMvtMagasin["no_mvtmagasin"] != null) {


                                    TableMvtMagasin["maj"] = OpMaj.Ajou;
                                    _LectureMvtMagasinTraDirect(ContexteMetier, (long)TableMvtMagasin["no_mvtmagasin"], (long)TableMvtMagasin["no_magasin"], (long)TableMvtMagasin["no_magasinlien"], (TypeRealMvt)TableMvtMagasin["typeent"], DicOperation);
                                    ModifierSFD = true;
                                }
                            }
                            break;
                        case TypeRealMvt.ReceptionStock:
                            _PolitiqueDeSaisie = GetMvtEntPolitiqueDeSaisie();
                            // Reception controlled by the receiver is marked SansOpSauf. A direct
                            // reception with a number is switched to update. Under any other
                            // policy the block stays marked for creation.
                            if (_PolitiqueDeSaisie == PolitiqueDeSaisie.TransfertDirectEmetteurControleRecepteur) {
                                TableMvtMagasin["maj"] = OpMaj.SansOpSauf;
                            } else if (_PolitiqueDeSaisie == PolitiqueDeSaisie.TransfertDirect) {
                                if (TableMvtMagasin["no_mvtmagasin"] != null) {
                                    TableMvtMagasin["maj"] = OpMaj.Ajou;
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
            // Saving is blocked before prices are recalculated over the new blocks. Each store's
            // queued instructions are then saved in blocks with a size argument of 30, keyed by
            // the store number.
            BlockSauvegarde();
            _ReCalCulDesPrix(ContexteMetier, GetMvtEntNoMvtEnt(), DicOperation, _ListMvt, ModifierSFD, conserverprix);
            foreach (KeyValuePair<long, RepGestionBase.Replication.Instructions> Value in DicOperation) {
                ContexteMetier.ProgressTraitment.CancelCheck();

                SauvegardeParBlock(30, Value.Value, new string[] { Value.Key.ToString() });
            }
            try {
                // The commit ends the transaction opened by the caller. A cancellation here rolls
                // back without raising.
                Commit();
            } catch (CancelException) {
                RollBack();
            } catch {
                RollBack();
                throw;
            }


        }


        void _LectureMvtMagasinTraDirect(RepGestionBase.ContexteMetier ContexteMetier, long No_MvtMagasin, long No_Magasin, long No_MagasinLien, TypeRealMvt TypeRealMvt, Dictionary<long, RepGestionBase.Replication.Instructions> DicOperation) {
            // Reads every detail of the store block with its ordered quantity, size label and
            // critmod, the last two taken from the detail's article. The number is a long
            // formatted into the text, so only digits reach the query.
            string RequèteSQL = string.Format("SELECT d.no_mvtdet, d.qt_cde, a.no_libtaille, a.no_critmod FROM mvtdet AS d LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) LEFT JOIN article AS a On(a.no_article = d.no_article) WHERE l.no_mvtmagasin = {0}", No_MvtMagasin);
            SQLDirectReader ReaderTraitment = new SQLDirectReader(ContexteMetier.Pool, RequèteSQL);
            // Called with the query result. For each row it builds an update keyed by detail, size
            // label and critmod, and queues it with a stock delta. _TraitmentStep.CancelCheck lets
            // the user stop between rows.
            ReaderTraitment.DatasTraitment += delegate(SQLDirectReader _TraitmentStep, SQLReaderResult Resultat) { IDataReader reader = Resultat.DataReader; long _CurrentOp, OpMax;
                _CurrentOp = 0;
                OpMax = -1;

                while (reader.Read()) {
                    _TraitmentStep.CancelCheck();
                    // The casts need every column to be filled. A detail without an article leaves
                    // columns 2 and 3 as DBNull and the cast throws InvalidCastException.
                    long No_Critmod = (long)reader.GetValue(3);
                    long No_MvtDet = (long)reader.GetValue(0);
                    long No_Libtaille = (long)reader.GetValue(2);
                    int Qte = (int)reader.GetValue(1);
                    Dictionary<string, long> Dic = new Dictionary<string, long>();
                    Dic.Add("no_mvtdet", No_MvtDet);
                    Dic.Add("no_libtaille", (long)No_Libtaille);
                    Dic.Add("no_critmod", (long)No_Critmod);

                    switch (TypeRealMvt) {

                        // An emission takes the quantity from the sending store and adds it to the
                        // linked store. qt_cde 5 queues -5 for the sender and 5 for the receiver,
                        // reusing the same dictionary with qt_dispo changed.
                        case TypeRealMvt.EmissionStock:
                            CalculDictionnaire(DicOperation, No_Magasin, No_MagasinLien);
                            Dic.Add("qt_dispo", (int)-Qte);
                            DicOperation[No_Magasin].AddUpdate(typeof(RepMetier.TClassTable), Dic);
                            Dic["qt_dispo"] = Qte;
                            DicOperation[No_MagasinLien].AddUpdate(typeof(RepMetier.TClassTable), Dic);
                            break;
                        // A reception adds the quantity only to No_Magasin, although entries are
                        // made for both stores.
                        case TypeRealMvt.ReceptionStock:
                            CalculDictionnaire(DicOperation, No_Magasin, No_MagasinLien);
                            Dic.Add("qt_dispo", (int)Qte);
                            DicOperation[No_Magasin].AddUpdate(typeof(RepMetier.TClassTable), Dic);
                            break;
                        default:
                            break;
                    }

                }

                _CurrentOp = 100;
                OpMax = 100;
            };

            // Runs the query under the progress context, which gives cancellation checks their
            // effect.
            ReaderTraitment.Execute(ContexteMetier.ProgressTraitment);
        }

        /// <summary>
        /// Makes sure both stores have an instruction set. Existing sets are kept, so updates build
        /// up across details and store blocks. When the two numbers are equal, only one entry is
        /// made.
        /// </summary>
        void CalculDictionnaire(Dictionary<long, RepGestionBase.Replication.Instructions> DicOperation, long No_Magasin, long No_MagasinLien) {
            if (!DicOperation.ContainsKey(No_Magasin)) {

                DicOperation.Add(No_Magasin, new RepGestionBase.Replication.Instructions());
            }
            if (!DicOperation.ContainsKey(No_MagasinLien)) {

                DicOperation.Add(No_MagasinLien, new RepGestionBase.Replication.Instructions());
            }
        }


        /// <summary>
        /// Met à jour la commande interne
        /// </summary>
        void _MiseAJourCommandeInterne(RepGestionBase.ContexteMetier ContexteMetier, bool conserverprix) {
            // The transaction opens first. Every block marked for creation is then switched to
            // update and dated, with no family-based choice as in the transfer path.
            lock (MutexRead) {
                BeginTransation(ContexteMetier,true, true);
                try {
                    Dictionary<long, RepGestionBase.Replication.Instructions> DicOperation = new Dictionary<long, RepGestionBase.Replication.Instructions>();
                    RepMetier.TClassTables TableMvt = _MvtEnt.GetTables("mvtmagasin");
                    List<RepMetier.TClassTable> _ListMvt = new List<RepMetier.TClassTable>();
                    foreach (RepMetier.TClassTable TableMvtMagasin in TableMvt) {
                        if ((OpMaj)TableMvtMagasin["maj"] == OpMaj.Creat) {
                            _ListMvt.Add(TableMvtMagasin);
                            TableMvtMagasin["maj"] = OpMaj.Ajou;
                            TableMvtMagasin["datevalidation"] = DateTime.Now.Date;
                        }
                    }
                    ContexteMetier.ProgressTraitment.Stats.ClearSteps();
                    ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Pré-calcul du bon"), LoadResources.LoadPack.Translate("Préparation de la validation du bon"), true));
                    ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Enregistrement des données dans la base"), LoadResources.LoadPack.Translate("Enregistre les données des bons dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));
                    ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, TableMvt.Count);

                    BlockSauvegarde();
                    // Prices are recalculated with ModifierSFD false because no direct stock moves
                    // are queued on this path.
                    _ReCalCulDesPrix(ContexteMetier, GetMvtEntNoMvtEnt(), DicOperation, _ListMvt, false, conserverprix);
                    foreach (KeyValuePair<long, RepGestionBase.Replication.Instructions> Value in DicOperation) {
                        ContexteMetier.ProgressTraitment.CancelCheck();
                        // The store number's text is split on '-'. A non-negative number has no
                        // '-', so this passes a one-element key, as the transfer path does.
                        SauvegardeParBlock(30, Value.Value, Value.Key.ToString().Split(new char[] { '-' }));
                    }
                    try {
                        Commit();
                    } catch (CancelException) {
                        RollBack();
                    } catch {
                        RollBack();
                        throw;
                    }
                } catch (CancelException) {
                    RollBack();
                } catch {
                    RollBack();
                    throw;
                }
            }
        }






        #endregion
    }
}
