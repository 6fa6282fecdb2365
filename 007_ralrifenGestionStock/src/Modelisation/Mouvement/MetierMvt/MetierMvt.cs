/*
 * These are nested types of MetierMvt for preparing stock transfers between an emitting and a
 * receiving store, one size order at a time. MajCde keeps one cached MetierMvt per movement header
 * and one Commande per movement line. LoadMetier selects the current Commande, and the getters
 * return defaults until it has run. MagasinCde shows the current line as two rows: a read-only row
 * of remaining requested quantities and an editable row that writes into the Commande.
 * MiseTransfert then groups every cached line's quantities with CalculInfoTra and passes them to
 * the static MetierMvt.MiseTransfert.
 */
using LoadResources;
using logger;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using TemplateObjet;
using TemplateObjet.API;
using System;
using System.Collections.Generic;
using System.Text;

namespace norteRo.Metier.Mouvement
{

    public partial class MetierMvt : CMetier, IOptionOArondi
    {

        #region -- LigneTra ------------------------------------------------------------------------
        public partial class LigneTra
        {
            public partial class CTailles
            {
                /// <summary>
                /// Returns a copy made by AutoObject.StaticClone, with the quantity and the
                /// detail-row number reset to 0, so the copy carries no quantity and no link to an
                /// existing detail row.
                /// </summary>
                public CTailles CloneZero()
                {
                    CTailles OCTaille = (CTailles)AutoObject.StaticClone(this);

                    OCTaille.Qte = 0;
                    OCTaille.No_MvtDet = 0;

                    return OCTaille;
                }
            }
        }
        #endregion

        /// <summary>
        /// Error entry for one critmod, size, receiving store and emitting store. Only Qte is
        /// writable, so Add can merge entries that share a key.
        /// </summary>
        public class RefErreur
        {
            public readonly string No_Critmod = "";
            public readonly long No_LibTaille;
            public readonly string No_MagasinR = "";
            public readonly string No_MagasinE = "";
            public int Qte;

            /// <summary>
            /// The receiving store comes before the emitting store in the parameter list, so
            /// callers must keep this order.
            /// </summary>
            public RefErreur(string No_Critmod, long No_LibTaille, string No_MagasinR, string No_MagasinE, int Qte)
            {
                this.No_MagasinR = No_MagasinR;
                this.No_MagasinE = No_MagasinE;
                this.No_Critmod = No_Critmod;
                this.No_LibTaille = No_LibTaille;
                this.Qte = Qte;
            }

            /// <summary>
            /// Merges by composite key. For an existing key, the new Qte is added to the entry
            /// already stored and the passed instance is dropped. For example, two entries for the
            /// same key with Qte 2 and 3 become one stored entry with Qte 5. The instance inserted
            /// first is kept by reference, so its Qte changes in place.
            /// </summary>
            public static void Add(Dictionary<string, RefErreur> DicErreur, RefErreur RefErreur)
            {
                string S = RefErreur.GetCle();
                if (DicErreur.ContainsKey(S))
                {
                    DicErreur[S].Qte += RefErreur.Qte;
                }
                else
                {
                    DicErreur.Add(S, RefErreur);
                }
            }

            /// <summary>
            /// The key is critmod, size, receiver and emitter joined by '-'. For example, "12", 5,
            /// "3", "7" gives "12-5-3-7".
            /// </summary>
            private string GetCle()
            {
                return string.Format("{0}-{1}-{2}-{3}", No_Critmod, No_LibTaille, No_MagasinR, No_MagasinE);
            }
        }

        /// <summary>
        /// Per-store data: display name parts, currency, planning flag, depot link and coefficient
        /// or price-policy options.
        /// </summary>
        public class InfoMagasin : IMetierData
        {
            public object[] Nom;
            public long No_Monnaies;
            public bool ActifPlan = false;
            public long No_Magasin;
            public int Code_Magasin;
            public string Symbole = "";
            public long? No_MagasinDepot = null;
            /// <summary>
            /// True only when a depot number is set, the argument is non-null, the currencies match
            /// and Nullable&lt;long&gt;.Equals accepts the argument. That last test passes only for
            /// a boxed long equal to the depot number, so a boxed int 5 does not match depot 5.
            /// </summary>
            public bool IsDepot(object No_Magasin, long No_Monnaies)
            {
                return (No_MagasinDepot.HasValue && No_Magasin != null && this.No_Monnaies == No_Monnaies && No_MagasinDepot.Equals(No_Magasin));
            }
            public bool OptionsCoefLocal;
            /// <summary>
            /// Both coefficients default to 1, so a store with no loaded options applies a neutral
            /// factor.
            /// </summary>
            public decimal OptionsCoefDepot = 1;
            public decimal OptionsCoefMagasin = 1;
            public bool OptionsPolitiquePrixCessionVteLocal;
            public PolitiquePrixCession OptionsPolitiquePrixCessionVteMagasin = PolitiquePrixCession.Pcf;
        }

        /// <summary>
        /// Row wrapper over an InfoMagasin. Reads come straight from the InfoMagasin, and the
        /// selection setter goes through the owning MetierMvt.
        /// </summary>
        public class MvtMagasin : IMetierData
        {
            public object[] NomMagasin
            {
                get
                {
                    return _InfoMagasin.Nom;
                }
            }

            public bool SelectMagain
            {
                get
                {
                    return _InfoMagasin.ActifPlan;
                }
                // The setter does not write ActifPlan itself. The getter shows whatever
                // SetMagasinCheck leaves in that field.
                set
                {
                    _MetierMvt.SetMagasinCheck(_InfoMagasin, value);
                }
            }

            public InfoMagasin InfoMagasin => _InfoMagasin;
            private InfoMagasin _InfoMagasin;
            private MetierMvt _MetierMvt;
            internal MvtMagasin(InfoMagasin InfoMagasin, MetierMvt MetierMvt)
            {
                _InfoMagasin = InfoMagasin;
                _MetierMvt = MetierMvt;
            }
        }

        #region -- MajCde --------------------------------------------------------------------------
        /// <summary>
        /// Controller for transfer-order entry. It owns the line caches, the current line, the
        /// change events and the path to posting the transfer.
        /// </summary>
        public class MajCde : CMetier
        {
            #region -- Events ----------------------------------------------------------------------
            public event EventHandler EvChangedModele;
            public event EventHandler EvSauveVirtual;
            #endregion

            #region -- Attributs -------------------------------------------------------------------
            /// <summary>
            /// Replaced by the constructor argument. GetMvtMagasins hands out this same list
            /// reference, and it is also passed on to MiseTransfert.
            /// </summary>
            private List<long> _MvtMagasins = new List<long>();
            /// <summary>
            /// Cache of movement headers keyed by No_MvtEnt. Each header is loaded once by
            /// LoadMetier, and Clear does not empty it.
            /// </summary>
            private Dictionary<long, MetierMvt> _DicMetierMvt = new Dictionary<long, MetierMvt>();

            /// <summary>
            /// One Commande per movement line number. Every entry, not only the current one, goes
            /// into the transfer built by CalculInfoTra.
            /// </summary>
            public Dictionary<long, Commande> _dicLigne = new Dictionary<long, Commande>();

            /// <summary>
            /// The current line. It is null before the first LoadMetier and after Clear, and the
            /// getters then return their fallback values.
            /// </summary>
            private Commande _Commande;
            #endregion

            #region -- Constructeur ----------------------------------------------------------------
            public MajCde(List<long> MvtMagasins)
            {
                _MvtMagasins = MvtMagasins;
            }
            #endregion

            /// <summary>
            /// No data checks are defined for this controller, so the list is always empty.
            /// </summary>
            public override List<int> ListCheckData(ContexteMetier ContexteMetier)
            {
                return new List<int>();
            }
            /// <summary>
            /// Declares one table, bound to a movement-header reference built with 0.
            /// </summary>
            protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
            {
                TClassTable OClass = new TClassTable(Parent, new Ref_MvtEnt(0), ContexteCMetier);

                return new TClassTable[] { OClass };
            }

            #region -- Methode(s) ------------------------------------------------------------------
            public List<long> GetMvtMagasins()
            {
                return _MvtMagasins;
            }
            public override bool IsCreation()
            {
                return false;
            }
            /// <summary>
            /// Returns 1 when no line is loaded. Unlike GetTailles and GetModeleUnite, it reads
            /// _Commande without taking MutexRead.
            /// </summary>
            public int GetModeleTailleEnAchat()
            {
                if (_Commande != null)
                {
                    return _Commande.MetierMvt.GetModeleTailleEnAchat();
                }
                return 1;
            }

            public int GetModeleTailleEnVente()
            {
                if (_Commande != null)
                {
                    return _Commande.MetierMvt.GetModeleTailleEnVente();
                }
                return 1;
            }

            /// <summary>
            /// Returns the current line's own size list, or a new empty list when no line is
            /// loaded.
            /// </summary>
            public List<MvtTaille> GetTailles()
            {
                List<MvtTaille> OMvtTailles = new List<MvtTaille>();
                lock (MutexRead)
                {
                    if (_Commande != null)
                    {
                        return _Commande.MetierMvt.GetTailles();
                    }
                }

                return OMvtTailles;
            }

            /// <summary>
            /// Returns SystemeMetrique.U when no line is loaded.
            /// </summary>
            public SystemeMetrique GetModeleUnite()
            {
                lock (MutexRead)
                {
                    if (_Commande != null)
                    {
                        return _Commande.MetierMvt.GetModeleUnite();
                    }
                }
                return SystemeMetrique.U;
            }

            #region -- LoadMetier ------------------------------------------------------------------
            /// <summary>
            /// Selects a line in three steps under MutexRead. The header is loaded into the cache
            /// on first use, the critmod is loaded into that header on every call, and a Commande
            /// is created once per line number with the header's purchase-price coefficient. For a
            /// line number already cached, the store and critmod arguments are not used to rebuild
            /// its Commande.
            /// </summary>
            public void LoadMetier(ContexteMetier ContexteMetier, long No_CritMod, long No_MvtEnt, long No_MagasinE, long No_MagasinR, long No_Mvtlig, long No_MagasinRep, bool ActifLecture = true)
            {
                lock (MutexRead)
                {
                    List<MagasinCde> OMagasins = new List<MagasinCde>();


                    // Gestion du cache des mouvements.
                    if (!_DicMetierMvt.ContainsKey(No_MvtEnt))
                    {
                        _DicMetierMvt.Add(No_MvtEnt, LoadFromMetierMvtEnt(ContexteMetier, No_MvtEnt.ToString()));
                    }

                    // Runs even when the header came from the cache, so the header always holds
                    // the critmod of the most recent call.
                    _DicMetierMvt[No_MvtEnt].LoadCritMod(ContexteMetier, No_CritMod);


                    if (!_dicLigne.ContainsKey(No_Mvtlig))
                    {
                        _dicLigne.Add(No_Mvtlig, new Commande(_DicMetierMvt[No_MvtEnt], No_MagasinE, No_MagasinR, No_CritMod, No_Mvtlig, No_MagasinRep, _DicMetierMvt[No_MvtEnt].GetMvtEntCoefPa()));
                    }

                    _Commande = _dicLigne[No_Mvtlig];
                }
                // Raised after the lock is released, and only when ActifLecture is true, so
                // passing false changes the line without notifying listeners.
                if (ActifLecture && EvChangedModele != null)
                {
                    EvChangedModele(this, EventArgs.Empty);
                }
            }

            #endregion

            /// <summary>
            /// Drops only the current line. Both caches and their quantities stay in place for
            /// MiseTransfert.
            /// </summary>
            public void Clear()
            {
                lock (MutexRead)
                {
                    _Commande = null;
                }
            }
            /// <summary>
            /// Returns exactly two rows in a fixed order: index 0 is Demande and index 1 is Saisie.
            /// SetQuantiteTotal depends on this order. With no current line the list is empty.
            /// </summary>
            public List<MagasinCde> GetMagasinCdes()
            {
                List<MagasinCde> OMagasins = new List<MagasinCde>();
                lock (MutexRead)
                {
                    if (_Commande == null) return OMagasins;

                    OMagasins.Add(new MagasinCde(this, _Commande, MagasinCde.TypeLigne.Demande));
                    OMagasins.Add(new MagasinCde(this, _Commande, MagasinCde.TypeLigne.Saisie));
                    return OMagasins;
                }
            }
            /// <summary>
            /// When no line is cached and a ULog is given, the message goes to that log and the
            /// method returns at once. Without a ULog, the message is written through
            /// ContexteMetier and execution goes on to MiseTransfert with an empty grouping.
            /// </summary>
            public ULogInfo MiseTransfert(ContexteMetier ContexteMetier, DateTime Date, long No_Collection, string Libelle, decimal Coef, bool Reliquat, bool Preparation, List<long> NoMvtEnts, ULog ULog = null)
            {
                if (_dicLigne.Count == 0)
                {
                    if (ULog == null)
                    {
                        using (ContexteMetier.UseLog("Transfert", true, true, false, false))
                        {
                            ContexteMetier.Logs.Info(LoadPack.Translate("Aucune quantité a mettre à jour"));
                        }
                    }
                    else
                    {
                        ULog.Info(LoadPack.Translate("Aucune quantité a mettre à jour"));
                        return SUlogInfo.GetUlogInfo(ULog);
                    }
                }

                // Outer key is "critmod-emitter-receiver", inner key is the size order, and each
                // list holds one InfoTra per cached line.
                Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra = new Dictionary<string, Dictionary<int, List<InfoTra>>>();
                CalculInfoTra(ContexteMetier, DicTra);
                return MetierMvt.MiseTransfert(ContexteMetier, _MvtMagasins, Date, No_Collection, Libelle, Coef, Reliquat, Preparation, DicTra, NoMvtEnts, ULog);
            }

            /// <summary>
            /// For each cached line, reads its critmod's size grid as a map from order to size id.
            /// It then turns every stored order found in that grid into an InfoTra. Orders missing
            /// from the grid are skipped, and stored zeros are included. Lines that share critmod
            /// and stores share an outer key, so one order can collect several InfoTra.
            /// </summary>
            internal void CalculInfoTra(ContexteMetier ContexteMetier, Dictionary<string, Dictionary<int, List<InfoTra>>> DicTra)
            {
                foreach (Commande OCommande in _dicLigne.Values)
                {
                    StringBuilder Sbl = new StringBuilder();
                    // Example: critmod 12, emitter 3 and receiver 7 give the key "12-3-7".
                    string ZoneTmp = string.Format("{0}-{1}-{2}", OCommande.No_CritMod, OCommande.No_MagasinE, OCommande.No_MagasinR);
                    if (!DicTra.ContainsKey(ZoneTmp))
                    {
                        DicTra.Add(ZoneTmp, new Dictionary<int, List<InfoTra>>());
                    }

                    // Size order to libtaille id for this line's critmod. Add throws if the query
                    // returns the same order twice.
                    Dictionary<int, long> dictaille = new Dictionary<int, long>();

                    Sbl.Append("SELECT lt.ordre, lt.no_libtaille ");
                    Sbl.Append("FROM libtaille AS lt ");
                    Sbl.Append("LEFT JOIN modele AS m ON(lt.no_grille_taille = m.no_grille_taille) ");
                    Sbl.Append("LEFT JOIN critmod AS c ON(c.no_modele = m.no_modele) ");
                    Sbl.AppendFormat("WHERE no_critmod =  {0}", OCommande.No_CritMod);
                    // Column 0 (ordre) is read as Int32 and column 1 (no_libtaille) as Int64,
                    // matching the two selected columns.
                    ContexteMetier.SQLReader(Sbl.ToString(), SqlDataResult => dictaille.Add(SqlDataResult.DataReader.GetInt32(0), SqlDataResult.DataReader.GetInt64(1)));

                    foreach (KeyValuePair<int, int> By in OCommande.OrdreQte)
                    {
                        if (dictaille.ContainsKey(By.Key))
                        {
                            InfoTra OInfoTra = new InfoTra(OCommande.No_CritMod, OCommande.No_MagasinE, OCommande.No_MagasinR, By.Key
                                                            , By.Value, 0, 0, dictaille[By.Key], OCommande.No_MvtLig
                                                            , OCommande.No_MagasinRep, OCommande.Coef_PA);

                            if (!DicTra[ZoneTmp].ContainsKey(OInfoTra.Ordre))
                            {
                                DicTra[ZoneTmp].Add(OInfoTra.Ordre, new List<InfoTra>());
                            }

                            DicTra[ZoneTmp][OInfoTra.Ordre].Add(OInfoTra);
                        }
                    }
                }
            }
            /// <summary>
            /// Raises EvSauveVirtual when a handler is attached and does nothing otherwise.
            /// </summary>
            public void OnEvSauveVirtual()
            {
                if (EvSauveVirtual != null)
                {
                    EvSauveVirtual(this, EventArgs.Empty);

                }
            }
            /// <summary>
            /// Copies each remaining requested quantity into the editable row for orders 1 to
            /// NombreMaxTaille. Zero requests are skipped, so existing entries for them are kept.
            /// For example, a request of 4 on order 2 overwrites an entry of 1, while a request of
            /// 0 on order 3 leaves that order as it was. It needs a current line, because the loop
            /// bound reads _Commande.
            /// </summary>
            public void SetQuantiteTotal()
            {
                List<MagasinCde> OMagasins = GetMagasinCdes();
                for (int i = 0; i < _Commande.MetierMvt._ParamsValues.LocalComportement.NombreMaxTaille; i++)
                {
                    OMagasins[1].SetQuantiteNotZero(i + 1, OMagasins[0].GetQuantite(i + 1));
                }
            }
            #endregion

            #region -- MagasinCde ------------------------------------------------------------------
            /// <summary>
            /// One display row over the current Commande. Its type decides where quantities are
            /// read from and whether they can be written.
            /// </summary>
            public class MagasinCde : IMetierData
            {
                #region -- Enumération -----------------------------------------------------------
                public enum TypeLigne
                {
                    /// <summary>
                    /// Quantités demandées CR => DE
                    /// </summary>
                    Demande,
                    /// <summary>
                    /// Saisie des quantités a retiré sur le magasin[X]
                    /// </summary>
                    Saisie
                }
                #endregion

                #region -- Attributs -------------------------------------------------------------
                private TypeLigne _Type;
                private MajCde _MetierMajCde;
                private Commande _Commande;
                /// <summary>
                /// Set only for Demande rows, so only Demande reads go through it.
                /// </summary>
                private MvtTransfert _MvtTransfert;
                #endregion

                #region -- Propriétés ------------------------------------------------------------
                /// <summary>
                /// False for Demande and true for Saisie, as fixed by the constructor.
                /// </summary>
                public readonly bool Modifiable;
                #endregion

                #region -- Propriétés (virtuel) --------------------------------------------------
                public string Libelle
                {
                    get
                    {
                        switch (_Type)
                        {
                            case TypeLigne.Demande:
                                return LoadResources.LoadPack.Translate("Quantités Demandées");
                            case TypeLigne.Saisie:
                                return LoadResources.LoadPack.Translate("Saisissez ici  =>");
                            default:
                                return "";
                        }
                    }
                }
                public TypeLigne TypeDeLigne
                {
                    get { return _Type; }
                }

                /// <summary>
                /// Orders start at 1. Demande reads the remaining quantity from the transfer, and
                /// Saisie reads the Commande map, which gives 0 for an order never set.
                /// </summary>
                public int GetQuantite(int Ordre)
                {
                    switch (_Type)
                    {
                        case TypeLigne.Demande:
                            return _MvtTransfert.GetQuantite(Ordre);
                        case TypeLigne.Saisie:
                            return _Commande.GetQuantite(Ordre);
                        default:
                            return 0;
                    }
                }

                /// <summary>
                /// Sums orders 1 to NombreMaxTaille. For example, with NombreMaxTaille 3 and
                /// quantities 2, 0 and 5, the total is 7.
                /// </summary>
                public int GetQuantiteTotal()
                {
                    int Qte = 0;
                    for (int i = 0; i < _Commande.MetierMvt._ParamsValues.LocalComportement.NombreMaxTaille; i++)
                    {
                        int QteTmp = GetQuantite(i + 1);
                        Qte += QteTmp;
                    }
                    return Qte;
                }
                /// <summary>
                /// Returns two elements: the raw quantity, then AfficheQte's display of that
                /// quantity converted from the sale size model to the purchase size model with the
                /// model's unit.
                /// </summary>
                public object[] GetQuantiteMetrique(int Ordre)
                {
                    int Qte = GetQuantite(Ordre);
                    return new object[] { Qte, ConvertionMetrique.AfficheQte(_Commande.MetierMvt.GetModeleUnite(), ConvertionMetrique.Convert(Qte, _Commande.MetierMvt.GetModeleTailleEnVente(), _Commande.MetierMvt.GetModeleTailleEnAchat()), _Commande.MetierMvt.GetModeleTailleEnAchat()) };
                }
                public object[] GetQuantiteMetriqueTotal()
                {
                    int Qte = GetQuantiteTotal();
                    return new object[] { Qte, ConvertionMetrique.AfficheQte(_Commande.MetierMvt.GetModeleUnite(), ConvertionMetrique.Convert(Qte, _Commande.MetierMvt.GetModeleTailleEnVente(), _Commande.MetierMvt.GetModeleTailleEnAchat()), _Commande.MetierMvt.GetModeleTailleEnAchat()) };
                }
                /// <summary>
                /// On a non-modifiable row the value is echoed back and nothing is stored.
                /// </summary>
                public int SetQuantite(int Ordre, int Qte)
                {
                    if (Modifiable)
                    {
                        return _Commande.SetQuantite(Ordre, Qte);
                    }
                    return Qte;
                }
                /// <summary>
                /// A zero is ignored and returns 0, so an existing entry for that order keeps its
                /// value.
                /// </summary>
                public int SetQuantiteNotZero(int Ordre, int Qte)
                {
                    if (Qte == 0) { return 0; }

                    if (Modifiable)
                    {
                        return _Commande.SetQuantite(Ordre, Qte);
                    }
                    return Qte;
                }
                /// <summary>
                /// Converts element 0 to int, stores it and writes the result back into the same
                /// array, which is returned. The other elements are left as they are.
                /// </summary>
                public object[] SetQuantite(int Ordre, object[] Qte)
                {
                    Qte[0] = SetQuantite(Ordre, Convert.ToInt32(Qte[0]));
                    return Qte;
                }
                #endregion

                /// <summary>
                /// A Demande row fetches the transfer for the line's emitter, receiver and critmod
                /// using the remaining-quantity view. A Saisie row needs no transfer.
                /// </summary>
                internal MagasinCde(MajCde MetierMajCde, Commande Commande, TypeLigne Type)
                {
                    _Commande = Commande;
                    _MetierMajCde = MetierMajCde;

                    _Type = Type;
                    switch (Type)
                    {
                        case TypeLigne.Demande:
                            _MvtTransfert = _Commande.MetierMvt.GetTransfert(_Commande.No_MagasinE, _Commande.No_MagasinR, _Commande.No_CritMod, MvtTransfert.TypeLigneAffiche.QteReste);
                            Modifiable = false;
                            break;
                        case TypeLigne.Saisie:
                            Modifiable = true;
                            break;
                    }

                }
            }
            #endregion

            #region -- Commande --------------------------------------------------------------------
            /// <summary>
            /// Quantities entered for one movement line, keyed by size order, together with the
            /// identifiers that CalculInfoTra copies into each InfoTra.
            /// </summary>
            public class Commande
            {
                public readonly MetierMvt MetierMvt;
                public readonly long No_MagasinE;
                public readonly long No_MagasinR;
                public readonly long No_CritMod;
                public readonly long No_MvtLig;
                public readonly long No_MagasinRep;
                /// <summary>
                /// OrdreQte returns this same dictionary, so changes made through it change the
                /// line's quantities.
                /// </summary>
                private Dictionary<int, int> _OrdreQte = new Dictionary<int, int>();
                public Dictionary<int, int> OrdreQte
                {
                    get { return _OrdreQte; }
                }

                /// <summary>
                /// Coefficient de pa du magasin courant.
                /// </summary>
                public readonly decimal Coef_PA = 1;

                public Commande(MetierMvt MetierMvt, long No_MagasinE, long No_MagasinR, long No_CritMod, long No_MvtLig, long No_MagasinRep, decimal Coef_PA)
                {
                    this.MetierMvt = MetierMvt;
                    this.No_MagasinE = No_MagasinE;
                    this.No_MagasinR = No_MagasinR;
                    this.No_CritMod = No_CritMod;
                    this.No_MvtLig = No_MvtLig;
                    this.No_MagasinRep = No_MagasinRep;
                    this.Coef_PA = Coef_PA;
                }

                /// <summary>
                /// Returns 0 for an order that was never set.
                /// </summary>
                public int GetQuantite(int Ordre)
                {
                    if (_OrdreQte.ContainsKey(Ordre))
                    {
                        return _OrdreQte[Ordre];
                    }
                    return 0;
                }
                /// <summary>
                /// Stores any value, zero included. A key once added stays present and is still
                /// read by CalculInfoTra.
                /// </summary>
                public int SetQuantite(int Ordre, int Qte)
                {
                    if (!_OrdreQte.ContainsKey(Ordre))
                    {
                        _OrdreQte.Add(Ordre, 0);
                    }
                    _OrdreQte[Ordre] = Qte;
                    return Qte;
                }
                /// <summary>
                /// Like SetQuantite, except a zero returns 0 without adding or overwriting an
                /// entry.
                /// </summary>
                public int SetQuantiteNotZero(int Ordre, int Qte)
                {
                    if (Qte == 0) { return 0; }

                    if (!_OrdreQte.ContainsKey(Ordre))
                    {
                        _OrdreQte.Add(Ordre, 0);
                    }
                    _OrdreQte[Ordre] = Qte;
                    return Qte;
                }
            }
            #endregion
        }
        #endregion

        #region -- MvtTransfert --------------------------------------------------------------------
        public partial class MvtTransfert : IMetierData
        {
            private TypeLigneAffiche _Type;
            private MetierMvt _MetierMvt;

            public readonly long _No_Magasin;

            private object _No_MagasinLien;

            MagicNumber _MagicLigEmis;
            MagicNumber _MagicLigRecep;

            private TClassTable _CritMod;
            public readonly bool Modifiable;

            private int _Sens;
            private MvtTransfert _StockFinEmetteur;
            private MvtTransfert _StockDebutEmetteur;


            public MetierMvt Metier
            {
                get { return _MetierMvt; }
            }
            public object[] NomMagasin
            {
                // Looks up _No_Magasin in the owner's store-name dictionary, and throws if that
                // store is absent.
                get { return _MetierMvt._DicNomMagasins[_No_Magasin].Nom; }
            }
            /// <summary>
            /// The label depends on the row type. For a Demande row it also depends on Modifiable,
            /// showing a total label when read-only and an entry prompt otherwise.
            /// </summary>
            public string Libelle
            {
                get
                {
                    switch (_Type)
                    {
                        case TypeLigneAffiche.Stock:
                            return LoadPack.Translate("Stocks en cours");
                        case TypeLigneAffiche.Demande:
                            if (!Modifiable)
                            {
                                return LoadPack.Translate("Totales demandées =>");
                            }
                            return LoadPack.Translate("Saisissez ici  =>");
                        case TypeLigneAffiche.StockFin:
                            return LoadPack.Translate("Stocks après modification");
                        case TypeLigneAffiche.QteStockFinAttente:
                            return LoadPack.Translate("Stock tous mouvements");
                        case TypeLigneAffiche.QteReste:
                            return LoadPack.Translate("Reliquats");
                        case TypeLigneAffiche.Cde:
                            return LoadPack.Translate("Commandes fournisseur, commande interne + et transit +");
                        case TypeLigneAffiche.QciM:
                            return LoadPack.Translate("Commandes interne -");
                        case TypeLigneAffiche.Liv:
                            return LoadPack.Translate("Réceptions");
                        case TypeLigneAffiche.Vte:
                            return LoadPack.Translate("Ventes");
                        case TypeLigneAffiche.QtTotalCdeTra:
                            return LoadPack.Translate("Quantité totale en réception sur commande");
                        case TypeLigneAffiche.QtTotalCdeTraRes:
                            return LoadPack.Translate("Quantité totale restante sur la réception sur commande");
                        case TypeLigneAffiche.QtCdeTra:
                            return LoadPack.Translate("Quantité en réception sur commande");
                        case TypeLigneAffiche.QtCdeTraRes:
                            return LoadPack.Translate("Quantité restante sur la réception sur commande");
                        default:
                            return "";
                    }
                }
            }
            public TypeLigneAffiche TypeDeLigne
            {
                get { return _Type; }
            }

            /// <summary>
            /// Returns NombreMaxTaille values, where list index 0 holds order 1.
            /// </summary>
            public List<int> GetQuantites()
            {
                List<int> OQte = new List<int>();
                for (int i = 0; i < _MetierMvt._ParamsValues.LocalComportement.NombreMaxTaille; i++)
                {
                    OQte.Add(GetQuantite(i + 1));
                }
                return OQte;
            }
            /// <summary>
            /// Delegates to the three-argument overload with this row's own type. The ref flag
            /// starts as true, and its outgoing value is discarded.
            /// </summary>
            public int GetQuantite(int Ordre)
            {
                bool _ = true;
                return GetQuantite(Ordre, _Type, ref _);
            }
        }
        #endregion
    }
}
