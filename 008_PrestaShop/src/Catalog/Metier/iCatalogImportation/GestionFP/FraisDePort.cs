/*
 * Holds a shipping-cost grid for one carrier and country, made of tiers that each map a threshold
 * to a charge. Grids are read from the database in two passes: the grid headers, then the
 * non-quarantined tiers of those grids. Tiers are kept in a dictionary keyed by threshold and in a
 * list sorted by threshold. Edits only change memory; GetInstructionSave turns them into insert,
 * update or quarantine instructions. CalculFrais measures an order according to the grid's
 * TypePalier and looks up the matching tier charge.
 */
using System;
using System.Collections.Generic;
using LoadResources;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepCommon;
using TemplateObjet;
using sydaZo.GestionCdes;

namespace sydaZo.GestionFP
{
	public class FraisDePort: IEnumerable<FraisDePort.Palier>
	{
        /// <summary>
        /// Selects which quantity of an order is compared with the tier thresholds in CalculFrais.
        /// </summary>
        private TypePalier _MethodeGestionPanier;
        public TypePalier MethodeGestionPanier
        {
            get
            {
                return _MethodeGestionPanier;
            }
            set
            {
                _MethodeGestionPanier = value;
            }
        }

        private string _NoTransporteur = "";
        public string NoTransporteur
        {
            get
            {
                return _NoTransporteur;
            }
        }

        /// <summary>
        /// An empty grid number means the grid has not been stored yet, so GetInstructionSave emits
        /// an insert instead of an update.
        /// </summary>
        private string _No_Grille = "";
        private string _NoPays = "";
        public string NoPays
        {
            get
            {
                return _NoPays;
            }
        }

        /// <summary>
        /// Tiers keyed by threshold, so a grid holds at most one tier per threshold; the sorted
        /// list holds the same objects and is also the lock for both collections.
        /// </summary>
        private Dictionary<int, Palier> _Paliers = new Dictionary<int, Palier>();
        private List<Palier> _PaliersTries = new List<Palier>();

        private FraisDePort()
        {
        }

        /// <summary>
        /// The new grid has no grid number and no tiers, so saving it inserts a header row.
        /// </summary>
        public static FraisDePort CreateNew(string NoTransporteur, string NoPays)
        {
            return new FraisDePort()
            {
                _NoTransporteur = NoTransporteur,
                _NoPays = NoPays
            };
        }

        public static FraisDePort[] LoadFromBase(ProgressTraitment LoadTraitment, ISqlConnectionsPool SqlPool, string NoTransporteur)
        {
            return _LoadFromBaseWithCondition(LoadTraitment, SqlPool, String.Format("no_si_transporteur = '{0}'", NoTransporteur));
        }

        /// <summary>
        /// Returns the first grid matching the carrier and country, or null when none is found.
        /// </summary>
        public static FraisDePort LoadFromBase(ProgressTraitment LoadTraitment, ISqlConnectionsPool SqlPool, string NoTransporteur, string NoPays)
        {
            FraisDePort[] matching = _LoadFromBaseWithCondition(LoadTraitment, SqlPool, String.Format("no_si_transporteur = '{0}' AND no_pays = '{1}'", NoTransporteur, NoPays));
            if (matching.Length > 0)
                return matching[0];
            return null;
        }

        /// <summary>
        /// The first query fills the dictionary keyed by grid number, and the second query attaches
        /// tiers only to grids found by the first. Each grid's tiers are sorted before return,
        /// because GetPalier depends on ascending order.
        /// </summary>
        private static FraisDePort[] _LoadFromBaseWithCondition(ProgressTraitment LoadTraitment, ISqlConnectionsPool SqlPool, string WhereCondition)
        {
            Dictionary<string, FraisDePort> _lesFrais = new Dictionary<string, FraisDePort>();
            SQLDirectReader readFromBase = new SQLDirectReader(SqlPool, "SELECT no_si_grille_fports, no_pays, no_si_transporteur, typepalier FROM si_grille_fports WHERE " + WhereCondition);
            readFromBase.ContextReturnData = _lesFrais;
            readFromBase.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readFromBase_DatasTraitment);
            readFromBase.Execute(LoadTraitment);

            // Skips the tier query when no header matched, which also avoids building an empty IN
            // list.
            if(_lesFrais.Count > 0)
            {
                SQLDirectReader readGrilleFromBase = new SQLDirectReader(SqlPool, String.Format("SELECT no_si_grille_fports, no_si_det_fports, valeurpalier, montantfrais FROM si_det_fports WHERE quarantaine = 0 AND no_si_grille_fports IN ({0})", StringSQL.GenerationIN(_lesFrais.Keys)));
                readGrilleFromBase.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readGrilleFromBase_DatasTraitment);
                readGrilleFromBase.ContextReturnData = _lesFrais;
                readGrilleFromBase.Execute(LoadTraitment);
            }

            FraisDePort[] valReturn = new FraisDePort[_lesFrais.Count];
            int i = 0;
            foreach (FraisDePort frais in _lesFrais.Values)
            {
                frais._OrderPaliers();
                valReturn[i++] = frais;
            }

            return valReturn;
        }

        /// <summary>
        /// Tier rows for grid numbers not loaded by the header pass are ignored. A row whose
        /// threshold is already present in its grid is dropped by _AddPalier.
        /// </summary>
        private static void readGrilleFromBase_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            Dictionary<string, FraisDePort> _lesFrais = (Dictionary<string, FraisDePort>)Reader.ContextReturnData;
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                string idGrille = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_si_grille_fports"));
                if (_lesFrais.ContainsKey(idGrille))
                {
                    FraisDePort frais = _lesFrais[idGrille];
                    Palier pal = new Palier();
                    pal.NoPalier = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_si_det_fports"));
                    pal.MontantPalier = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("valeurpalier"));
                    // The original threshold and charge are kept so that GetInstructionSave can
                    // update only the tiers that changed.
                    pal.MontantPalierOriginal = pal.MontantPalier;
                    pal.Valeur = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("montantfrais"));
                    pal.ValeurOriginal = pal.Valeur;
                    frais._AddPalier(pal);
                }
            }
        }

        private static void readFromBase_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            Dictionary<string, FraisDePort> _lesFrais = (Dictionary<string, FraisDePort>)Reader.ContextReturnData;
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                FraisDePort frais = new FraisDePort();
                frais._No_Grille = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_si_grille_fports"));

                frais._MethodeGestionPanier = (TypePalier)SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("typepalier"));
                frais._NoPays = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_pays"));
                frais._NoTransporteur = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_si_transporteur"));

                // When the same grid number appears twice, the first row read is kept.
                if (!_lesFrais.ContainsKey(frais._No_Grille))
                {
                    _lesFrais.Add(frais._No_Grille, frais);
                }
            }
        }

        /// <summary>
        /// Takes the other grid's method and tiers. Stored tiers are first marked as zombies, so a
        /// threshold that reappears in Other is revived and saved as an update. A threshold that
        /// does not reappear is quarantined at save.
        /// </summary>
        public void ReplaceWithGrid(FraisDePort Other)
        {
            lock (_PaliersTries)
            {
                lock (Other._PaliersTries)
                {
                    this._MethodeGestionPanier = Other._MethodeGestionPanier;

                    // The tiers are copied first because DropPalier can remove items from
                    // _PaliersTries, and a List throws if it changes during enumeration.
                    List<Palier> paliersASuppr = new List<Palier>();
                    foreach (Palier pal in this._PaliersTries)
                    {
                        paliersASuppr.Add(pal);
                    }

                    foreach (Palier pal in paliersASuppr)
                    {
                        DropPalier(pal.MontantPalier);
                    }

                    foreach (Palier pal in Other._PaliersTries)
                    {
                        ConfigurationPalier(pal.MontantPalier, pal.Valeur);
                    }
                }
            }
        }

        /// <summary>
        /// Must run after any change to thresholds; GetPalier's walk assumes ascending order.
        /// </summary>
        private void _OrderPaliers()
        {
            lock (_PaliersTries)
            {
                _PaliersTries.Sort(Palier.CompareParMontant);
            }
        }

        /// <summary>
        /// A tier whose threshold already exists is silently ignored. Callers run inside the same
        /// lock, which works because Monitor locks are reentrant.
        /// </summary>
        private void _AddPalier(Palier palier)
        {
            lock (_PaliersTries)
            {
                if (!_Paliers.ContainsKey(palier.MontantPalier))
                {
                    _Paliers.Add(palier.MontantPalier, palier);
                    _PaliersTries.Add(palier);
                }
            }
        }

        /// <summary>
        /// A stored tier (non-empty NoPalier) is only marked Zombie so that saving can quarantine
        /// its row. A tier never stored is removed at once. An unknown threshold does nothing.
        /// </summary>
        public void DropPalier(int MontantPalier)
        {
            lock (_PaliersTries)
            {
                if (_Paliers.ContainsKey(MontantPalier))
                {
                    Palier pal = _Paliers[MontantPalier];

                    if (pal.NoPalier != "")
                    {
                        pal.Zombie = true;
                    }
                    else
                    {
                        _Paliers.Remove(MontantPalier);
                        _PaliersTries.Remove(pal);
                    }
                }
            }
        }

        /// <summary>
        /// Zombie tiers count as absent, even though they remain in both collections.
        /// </summary>
        public bool IsPalierExists(int MontantPalier)
        {
            lock (_PaliersTries)
            {
                if (_Paliers.ContainsKey(MontantPalier) && !_Paliers[MontantPalier].Zombie)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the source tier is absent or zombie, or when the target threshold
        /// holds a live tier. A zombie at the target leaves the dictionary but stays in the sorted
        /// list, so its quarantine is still saved. Example: tiers 10 and 20 (zombie);
        /// ChangePalier(10, 20) moves the first tier to 20 and keeps the zombie for quarantine.
        /// </summary>
        public void ChangePalier(int MontantPalier, int NewMontantPalier)
        {
            if (!IsPalierExists(MontantPalier))
                return;

            lock (_PaliersTries)
            {
                Palier pal = _Paliers[MontantPalier];

                if (NewMontantPalier != MontantPalier && _Paliers.ContainsKey(NewMontantPalier))
                {
                    if (!_Paliers[NewMontantPalier].Zombie)
                        return;
                    _Paliers.Remove(NewMontantPalier);
                }

                // The tier is taken out under its old key and re-added under the new one, because
                // the dictionary key is the threshold.
                _Paliers.Remove(MontantPalier);
                _PaliersTries.Remove(pal);

                pal.Zombie = false;
                pal.MontantPalier = NewMontantPalier;

                _AddPalier(pal);
                _OrderPaliers();
            }
        }

        /// <summary>
        /// Creates the tier when the threshold is unknown, otherwise overwrites its charge. A
        /// zombie at that threshold is revived rather than duplicated.
        /// </summary>
        public void ConfigurationPalier(int MontantPalier, decimal Valeur)
        {
            lock (_PaliersTries)
            {
                Palier pal = null;
                if (_Paliers.ContainsKey(MontantPalier))
                {
                    pal = _Paliers[MontantPalier];
                }
                else
                {
                    pal = new Palier();
                    pal.MontantPalier = MontantPalier;
                    _AddPalier(pal);
                }

                pal.Zombie = false;
                pal.Valeur = Valeur;

                _OrderPaliers();
            }
        }

        /// <summary>
        /// Tier instructions are nested in the header instruction's Instructions list. New live
        /// tiers are inserted, stored zombies are quarantined, and stored tiers are updated only
        /// when their threshold or charge differs from the loaded values. Unchanged stored tiers
        /// produce nothing.
        /// </summary>
        public Instruction GetInstructionSave()
        {
            Instruction store;
            if (this._No_Grille == "")
            {
                store = new InstructionInsert("si_grille_fports", new Field("no_pays", this._NoPays), new Field("no_si_transporteur", this._NoTransporteur), new Field("typepalier", Convert.ToInt32(this._MethodeGestionPanier)));
            }
            else
            {
                store = new InstructionUpdate("si_grille_fports", new Field[] { new Field("no_pays", this._NoPays), new Field("no_si_transporteur", this._NoTransporteur), new Field("typepalier", Convert.ToInt32(this._MethodeGestionPanier)) }, _No_Grille);
            }

            lock (_PaliersTries)
            {
                foreach (Palier pal in _PaliersTries)
                {
                    if (pal.NoPalier == "")
                    {
                        if (!pal.Zombie)
                        {
                            store.Instructions.Add(new InstructionInsert("si_det_fports", new Field("no_si_grille_fports", _No_Grille), new Field("valeurpalier", pal.MontantPalier), new Field("montantfrais", pal.Valeur)));
                        }
                    }
                    else
                    {
                        if (pal.Zombie)
                        {
                            store.Instructions.Add(new InstructionQuarantaine("si_det_fports", pal.NoPalier, TypeQuarantaine.Supprimer));
                        }
                        else
                        {
                            if (pal.ValeurOriginal != pal.Valeur || (pal.MontantPalier != pal.MontantPalierOriginal))
                            {
                                store.Instructions.Add(new InstructionUpdate("si_det_fports", new Field[] { new Field("no_si_grille_fports", _No_Grille), new Field("valeurpalier", pal.MontantPalier), new Field("montantfrais", pal.Valeur) }, pal.NoPalier));
                            }
                        }
                    }
                }
            }

            return store;
        }

        /// <summary>
        /// One tier. NoPalier is empty until the tier comes from the database, and Zombie marks a
        /// stored tier pending deletion.
        /// </summary>
        public class Palier
        {
            public int MontantPalier;
            /// <summary>
            /// Set only when loading. A new tier keeps zero here, but it is inserted whatever these
            /// values are.
            /// </summary>
            internal int MontantPalierOriginal;
            internal decimal ValeurOriginal;
            public decimal Valeur;
            public string NoPalier = "";
            public bool Zombie;

            /// <summary>
            /// Orders tiers by ascending threshold, which is the order GetPalier relies on.
            /// </summary>
            public static int CompareParMontant(Palier x, Palier y)
            {
                if (x.MontantPalier < y.MontantPalier)
                {
                    return -1;
                }
                else if (x.MontantPalier > y.MontantPalier)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Returns the charge of the highest live tier whose threshold is at most Nombre, or 0 when
        /// Nombre is below every threshold or no live tier exists. Example: tiers 0→5, 50→3, 100→0.
        /// Nombre 75 passes tiers 0 and 50, stops at 100 and returns 3. Nombre 100 returns 0, from
        /// the 100 tier.
        /// </summary>
        public decimal GetPalier(int Nombre)
        {
            lock (_PaliersTries)
            {
                Palier paliermoins1 = null;
                foreach (Palier pal in _PaliersTries)
                {
                    if (!pal.Zombie)
                    {
                        // Because tiers are sorted, the first threshold above Nombre ends the
                        // search. The tier before it, if any, applies.
                        if (Nombre < pal.MontantPalier)
                        {
                            if (paliermoins1 == null)
                                return 0;
                            else
                                return paliermoins1.Valeur;
                        }
                        else
                        {
                            paliermoins1 = pal;
                        }
                    }
                }

                // Reached when Nombre is at or above every live threshold, or there are no live
                // tiers.
                if (paliermoins1 == null)
                    return 0;
                return paliermoins1.Valeur;
            }
        }

        public decimal CalculFrais(CommandeClient Cde)
        {
            switch (_MethodeGestionPanier)
            {
                case TypePalier.Valeur:
                    // The order's tax-inclusive total is converted to an int before the lookup, so
                    // thresholds are compared against whole amounts.
                    return GetPalier(Convert.ToInt32(Cde.TotalTTC));

                // Bulk is the sum of remaining quantity times each product's bulk, over every
                // detail of every line. Example: 2 units of bulk 3 plus 1 unit of bulk 5 gives 11.
                case TypePalier.Encombrement:
                    int encombrement = 0;
                    foreach (LigneCommandeClient ligne in Cde)
                    {
                        foreach (DetailLigneCommandeClient det in ligne)
                        {
                            encombrement += det.Qte_restante * det.LigneCdeClient.Produit.Encombrement;
                        }
                    }
                    return GetPalier(encombrement);

                // Counts only remaining quantities, not the quantities originally ordered.
                case TypePalier.Qte:
                    int nb = 0;
                    foreach (LigneCommandeClient ligne in Cde)
                    {
                        foreach (DetailLigneCommandeClient det in ligne)
                        {
                            nb += det.Qte_restante;
                        }
                    }
                    return GetPalier(nb);

                default:
                    throw new NotSupportedException(LoadPack.Translate("La méthode de calcul des paliers choisie est inconnue de la méthode CalculFrais(CommandeClient)"));
            }
        }

        /// <summary>
        /// Enumerates the sorted list directly, zombie tiers included, and outside the lock.
        /// </summary>
        public IEnumerator<Palier> GetEnumerator()
        {
            return _PaliersTries.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _PaliersTries.GetEnumerator();
        }
    }
}
