/*
 * Reads the order movements named in a list of ids into in-memory transfer lines, then builds new
 * transfer movements from them along with the replication instructions that each store needs.
 * LectureBonMaj fills two dictionaries that the caller owns. CreateTransfert and
 * AjoutTailleTranfert keep one MetierMvt per uniqueness key in a shared cache, open its
 * transaction the first time the key is seen, and set its quantities and prices. They queue
 * per-store instructions through AddIns. ControlMetier rolls back and empties that whole cache on
 * the first validation error. The remaining static helpers compute keys, quantity splits and
 * numeric SQL text, and the factory methods load or create MetierMvt instances.
 */
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace norteRo.Metier.Mouvement
{
    /// <summary> Metier pour les mouvements </summary>
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        /// <summary>
        /// Fills dicCde with one LigneTra per order movement, grouped under a
        /// "critmod-emitter-receiver" key, and records in dicEnteteParMag which movement ids belong
        /// to each store. Both dictionaries are appended to and never cleared, so the same
        /// instances can collect several calls. When DateValidite is given, it replaces each
        /// movement's own value date as the transfer date.
        /// </summary>
        private static void LectureBonMaj(ContexteMetier ContexteMetier, Dictionary<string, Dictionary<long, LigneTra>> dicCde, Dictionary<long, HashSet<long>> dicEnteteParMag, DateTime? DateValidite, List<long> BonCdes)
        {
            var sb = new StringBuilder();
            // Columns 2 and 3 give the emitting and receiving stores. When typeent equals the hex
            // constant, no_magasin and no_magasinlien are swapped, so the store pair always reads
            // emitter then receiver whichever side the row was recorded on. Column 5 is the
            // quantity still open on the order: ordered minus already moved minus qt_a.
            sb.Append("SELECT l.no_critmod, mm.no_mvtmagasin, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasinlien ELSE  mm.no_magasin END, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasin ELSE  mm.no_magasinlien END, ");
            sb.Append("lt.ordre, d.qt_cde - d.qt_mvtcde - d.qt_a, d.pcf, d.paht, d.pvttc, d.manuel, d.tarification, d.no_mvtdet, mm.no_collection, mm.soustype, d.pvht, e.politiqueprixcession, e.politiqueprixboutique, a.no_libtaille, c.pm, mm.no_magasin, mm.coef_pa, mm.datevaleur ");
            sb.Append("FROM mvtmagasin AS mm ");
            sb.Append("LEFT JOIN mvtent AS e ON(mm.no_mvtent = e.no_mvtent) ");
            sb.Append("LEFT JOIN mvtlig AS l ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
            sb.Append("LEFT JOIN mvtdet AS d ON(d.no_mvtlig = l.no_mvtlig) ");
            sb.Append("LEFT JOIN article AS a ON(d.no_article = a.no_article) ");
            sb.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
            sb.Append("LEFT JOIN critmod AS c ON(l.no_critmod = c.no_critmod) ");
            // The ids go through StringSQL.GenerationIN into the IN list. Rows come back in
            // line-code order, so sizes are added to each line in that order.
            sb.AppendFormat("WHERE mm.no_mvtmagasin IN({0}) ORDER BY l.code_ligne", StringSQL.GenerationIN(BonCdes));
            // The delegate runs once per detail row, so one movement yields many rows, one per
            // size of each criterion line.
            ContexteMetier.SQLReader(sb.ToString(), delegate(SQLReaderResult SqlDataResult)
            {
                long No_CritMod = SqlDataResult.DataReader.GetInt64(0);
                long No_MvtMag = SqlDataResult.DataReader.GetInt64(1);
                long No_MagasinE = SqlDataResult.DataReader.GetInt64(2);
                long No_MagasinR = SqlDataResult.DataReader.GetInt64(3);
                int Ordre = SqlDataResult.DataReader.GetInt32(4);
                // Column 19 is the store the row is actually recorded on, not the swapped emitter
                // or receiver. It keys the per-store grouping below.
                long No_MagasinA = SqlDataResult.DataReader.GetInt64(19);
                Decimal Coef_Pa = SqlDataResult.DataReader.GetDecimal(20);

                #region en-tete par magasin
                if (dicEnteteParMag.ContainsKey(No_MagasinA) == false)
                {
                    dicEnteteParMag.Add(No_MagasinA, new HashSet<long>());
                }
                if (dicEnteteParMag[No_MagasinA].Contains(No_MvtMag) == false)
                {
                    dicEnteteParMag[No_MagasinA].Add(No_MvtMag);
                }
                #endregion
                TypeUniversalMvt TypeUniversalMvt = (TypeUniversalMvt)SqlDataResult.DataReader.GetInt32(13);
                // Lines with the same criterion and store pair share a key, so different order
                // movements for that pair are kept apart only by the inner dictionary keyed by
                // movement id. LectureBonMaj and CreateTransfert build this key in the same
                // format.
                string cleunicitecommande = string.Format("{0}-{1}-{2}", No_CritMod, No_MagasinE, No_MagasinR);
                if (dicCde.ContainsKey(cleunicitecommande) == false)
                {
                    dicCde.Add(cleunicitecommande, new Dictionary<long, LigneTra>());
                }
                LigneTra LigneTra = null;
                // Header fields are taken from the first row seen for a movement. Later rows for
                // that movement only add sizes.
                if (dicCde[cleunicitecommande].ContainsKey(No_MvtMag) == false)
                {
                    LigneTra = new LigneTra();
                    LigneTra.No_CritMod = No_CritMod.ToString();
                    LigneTra.TypeUniversalMvt = TypeUniversalMvt;
                    LigneTra.No_MagasinE = No_MagasinE.ToString();
                    LigneTra.No_MagasinR = No_MagasinR.ToString();
                    LigneTra.Coef_Pa = Coef_Pa;
                    LigneTra.No_Collection = SqlDataResult.DataReader.GetInt64(12).ToString();
                    LigneTra.No_MvtMagasin = No_MvtMag;
                    LigneTra.PolitiquePrixBoutique = SqlDataResult.DataReader.GetInt32(16);
                    LigneTra.PolitiquePrixCession = SqlDataResult.DataReader.GetInt32(15);
                    LigneTra.Pm = SqlDataResult.DataReader.GetBoolean(18);
                    // Example: with DateValidite null the date comes from mm.datevaleur. With a
                    // value given, every line gets that same date, which then feeds
                    // CalculCleUnicite.
                    LigneTra.DateTra = (DateValidite.HasValue == false) ? SqlDataResult.DataReader.GetDateTime(21) : DateValidite.Value;
                    dicCde[cleunicitecommande].Add(No_MvtMag, LigneTra);
                }
                else
                {
                    LigneTra = dicCde[cleunicitecommande][No_MvtMag];
                }
                // Each detail row becomes one size entry, keyed by its order number as a string.
                // AjoutTailleTranfert looks sizes up by the same ordre.ToString() key.
                LigneTra.CTailles Tailles = new LigneTra.CTailles(Ordre);
                Tailles.Qte = SqlDataResult.DataReader.GetInt32(5);
                Tailles.Pa_hcE = SqlDataResult.DataReader.GetDecimal(6);
                Tailles.PaE = SqlDataResult.DataReader.GetDecimal(7);
                Tailles.PvE = SqlDataResult.DataReader.GetDecimal(8);
                Tailles.PvHt = SqlDataResult.DataReader.GetDecimal(14);
                Tailles.Manuel = SqlDataResult.DataReader.GetInt32(9);
                Tailles.Tarification = SqlDataResult.DataReader.GetInt32(10);
                Tailles.No_LibTaille = SqlDataResult.DataReader.GetInt64(17);
                Tailles.No_MvtDet = SqlDataResult.DataReader.GetInt64(11);
                LigneTra.Tailles.Add(Ordre.ToString(), Tailles);
            });
        }

        /// <summary>
        /// Splits an incoming quantity qtetotal across one ordered size and returns, through the
        /// ref parameters, the quantity moved (mvt), the quantity taken from the order (mvtCde) and
        /// the A value. It consumes qtetotal and taillecde.Qte as it goes, so callers can pass the
        /// same qtetotal size after size. Sizes are compared by absolute value, so negative
        /// quantities are handled by magnitude.
        /// </summary>
        private static void CalculMiseAJour(bool reliquat, LigneTra.CTailles taillecde, int fin, ref int qtetotal, ref int mvt, ref int mvtCde, ref int A)
        {
            // When fin is zero or less and enough quantity remains, all of it is moved, including
            // any surplus. Example: qtetotal 7, Qte 5 gives mvt 7, mvtCde 5, and both inputs
            // become 0.
            if (fin <= 0 && Math.Abs(qtetotal) >= Math.Abs(taillecde.Qte))
            {
                mvt = qtetotal;
                mvtCde = taillecde.Qte;
                A = 0;
                qtetotal = 0;
                taillecde.Qte = 0;
            }
            else if (Math.Abs(qtetotal) >= Math.Abs(taillecde.Qte))
            {
                // The order quantity is consumed and the rest carries on. Example: qtetotal 7, Qte
                // 5, fin 2 gives mvt 5, mvtCde 5, qtetotal 2, Qte 0.
                qtetotal = qtetotal - taillecde.Qte;
                mvt = taillecde.Qte;
                mvtCde = taillecde.Qte;
                A = 0;
                taillecde.Qte = 0;
            }
            else
            {
                // The incoming quantity falls short of the order. Example: qtetotal 3, Qte 5 gives
                // mvt 3, mvtCde 3, and Qte becomes 2. A is then 2 when reliquat is false and 0
                // when it is true, and in both cases Qte is left at 2.
                if (Math.Abs(qtetotal) > 0)
                {
                    mvt = qtetotal;
                    mvtCde = qtetotal;
                    taillecde.Qte -= qtetotal;
                    qtetotal = 0;
                    if (reliquat == false)
                    {
                        A = taillecde.Qte;
                    }
                    else
                    {
                        A = 0;
                    }
                }
                else
                {
                    
                    // Nothing is left to move. Without reliquat, the whole open quantity goes to A
                    // and the order size is zeroed. With reliquat, the size keeps its quantity for
                    // later.
                    if (reliquat == false)
                    {
                        mvt = 0;
                        mvtCde = 0;
                        A = taillecde.Qte;
                        taillecde.Qte = 0;
                    }
                    else
                    {
                        mvt = 0;
                        mvtCde = 0;
                        A = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Counts, for each size order number, how many lines in DicCde contain that size. Example:
        /// two lines that both hold order 3, one of which also holds order 4, give {3: 2, 4: 1}. An
        /// empty dictionary gives an empty result.
        /// </summary>
        private static Dictionary<int, int> CleTaille(Dictionary<long, LigneTra> DicCde)
        {
            Dictionary<int, int> final = new Dictionary<int, int> { };
            foreach (KeyValuePair<long, LigneTra> a in DicCde)
            {
                foreach (LigneTra.CTailles taille in a.Value.Tailles.Values)
                {
                    if (final.ContainsKey(taille.Ordre) == false)
                    {
                        final.Add(taille.Ordre, 1);
                    }
                    else
                    {
                        final[taille.Ordre] += 1;
                    }
                }
            }
            return final;
        }

        /// <summary> Ajout d'une taille sur un transfert entre point de vente existant </summary>
        private static void AjoutTailleTranfert(ContexteMetier ContexteMetier, string No_MvtMagasin, LigneTra LigneTra, Dictionary<string, MetierMvt> DicMetierMvt, int ordre, int qte, Dictionary<string, Instructions> dicInsParmagasin, bool OptionsModificationEmetteur)
        {
            // A zero quantity neither loads a movement nor queues any instruction.
            if(qte == 0)
            {
                return;
            }
            string No_MagasinE = "";
            string No_MagasinR = "";
            No_MagasinE = LigneTra.No_MagasinE;
            No_MagasinR = LigneTra.No_MagasinR;
            // Lines that share emitter, receiver, collection, date and tag reuse one cached
            // MetierMvt. The movement is loaded, and its transaction opened, only the first time
            // the key is met.
            string cle = CalculCleUnicite(LigneTra);
            MetierMvt metiermvt = null;
            if (DicMetierMvt.ContainsKey(cle) == false)
            {
                // Loads only the given store movement and its mirrored counterpart, not every
                // store of the header.
                metiermvt = MetierMvt.LoadFromMetierMvtMagasinSeulement(ContexteMetier, No_MvtMagasin);
                DicMetierMvt.Add(cle, metiermvt);
                metiermvt.BeginTransation(ContexteMetier, true, true);
            }
            else
            {
                metiermvt = DicMetierMvt[cle];
            }
            metiermvt.LoadCritMod(ContexteMetier, LigneTra.No_CritMod);
            // Only the request-type transfer line is used. If the criterion has none, nothing is
            // changed and no instruction is queued.
            MetierMvt.MvtTransfert mvttransfert = metiermvt.GetTransfert(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), Convert.ToInt64(LigneTra.No_CritMod), MetierMvt.MvtTransfert.TypeLigneAffiche.Demande);
            if (mvttransfert != null)
            {
                MetierMvt.MvtPrixTra mvtprixtra = metiermvt.GetPrixTra(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), Convert.ToInt64(LigneTra.No_CritMod));
                // The line must already hold a size entry for ordre.
                LigneTra.CTailles tailles = LigneTra.Tailles[ordre.ToString()];
                MagicNumber magicEmet; 
                MagicNumber magicDest;
                // The local movement is set to a quantity of 1 for this size, which yields the
                // magic numbers of the emitter's and receiver's detail rows. The real qte is
                // carried by the replication instructions queued below.
                mvttransfert.SetQuantite(ContexteMetier, ordre, 1, true, out magicEmet, out magicDest);
                // Only for the sub-types listed here, and only when bit value 2 of Manuel is set
                // on the size, is the size's excl.-tax sale price copied to the boutique price.
                switch (metiermvt.GetMvtEntSousTypeConfiguration())
                {
                    case TypeUniversalMvt.CommandInterneVte:
                    case TypeUniversalMvt.PrepaTraVte:
                    case TypeUniversalMvt.EmissionVteTra:
                    case TypeUniversalMvt.EmissionVteCdeTra:
                    case TypeUniversalMvt.ReceptionAchTra:
                    case TypeUniversalMvt.ReceptionAchCdeTra:
                    case TypeUniversalMvt.Retrocession:
                        if ((tailles.Manuel & 2) == 2)
                            mvtprixtra.PvBoutiqueHT = tailles.PvHt;
                        break;
                }

                // Forces the header to be saved, runs the pre-save step, then blocks further
                // saving of this movement.
                metiermvt._ForceSauveEntete = true;
                metiermvt.OnAvantSauvegarde(ContexteMetier);
                metiermvt.BlockSauvegarde();
                // ajout dans replication
                AddIns(dicInsParmagasin, No_MagasinR, new InsUpdateMagic(
                    "mvtdet",
                    new Field[] { new Field("qt_cde", 0), new UField("qt_mvt", qte, "+", "") },
                    magicDest
                    )
                );
                // The receiver always gets qte. The emitter gets the same qte only when
                // OptionsModificationEmetteur is true, and otherwise gets an update of 0. Both
                // updates reset qt_cde to 0.
                if (OptionsModificationEmetteur == true)
                {
                    AddIns(dicInsParmagasin, No_MagasinE, new InsUpdateMagic(
                        "mvtdet",
                        new Field[] { new Field("qt_cde", 0), new UField("qt_mvt", qte, "+", "") },
                        magicEmet
                        )
                    );
                }
                else
                {
                    AddIns(dicInsParmagasin, No_MagasinE, new InsUpdateMagic(
                        "mvtdet",
                        new Field[] { new Field("qt_cde", 0), new UField("qt_mvt", 0, "+", "") },
                        magicEmet
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Gets or creates the instruction list for a store key, then appends the instruction. The
        /// order of Add calls is kept within each list.
        /// </summary>
        private static void AddIns(Dictionary<string, Instructions> dicInsParmagasin, string No_Magasin, Instruction Instruction)
        {
            if (dicInsParmagasin.ContainsKey(No_Magasin) == false)
            {
                dicInsParmagasin.Add(No_Magasin, new Instructions());
            }
            dicInsParmagasin[No_Magasin].Add(Instruction);
        }

        /// <summary> Création d'une transfert entre point de vente </summary>
        private static void CreateTransfert(ContexteMetier ContexteMetier, Dictionary<string, LigneTra> DicLignes, logger.ULog ulog, Dictionary<string, HashSet<long>> Diclienlien, decimal Coef_Pa, string Libelle, bool Preparation, Dictionary<string, Instructions> DicInsParmagasin, Dictionary<string, MetierMvt> DicMetierMvt)
        {
            // For each line, finds or creates a transfer movement, writes its header and link rows
            // once, then sets quantities and prices for the line's criterion. Cancellation is
            // checked before every line.
            foreach (LigneTra a in DicLignes.Values)
            {
                ContexteMetier.ProgressTraitment.CancelCheck();
                // Lines with no sizes are skipped before any movement is created for them.
                if (a.Tailles.Count == 0) continue;
                string No_MagasinE = "";
                string No_MagasinR = "";
                No_MagasinE = a.No_MagasinE;
                No_MagasinR = a.No_MagasinR;

                // Lines that share emitter, receiver, collection, date and tag are grouped into
                // one movement. Each further criterion is added to the cached one.
                string cle = CalculCleUnicite(a);
                MetierMvt metiermvt = null;
                if (DicMetierMvt.ContainsKey(cle) == false)
                {
                    MagicNumber magicItemsNew; MagicNumber magicItemsRec;
                    string cleunicite = "";

                    // The new movement type depends on the source type, Preparation and Coef_Pa.
                    // Example: CommandInterne with Coef_Pa -1 and Preparation false gives
                    // EmissionTra, while a type that falls to the default case with Coef_Pa -1
                    // gives EmissionVteTra, because only exactly 1 selects EmissionTra there.
                    switch (a.TypeUniversalMvt)
                    {
                        case TypeUniversalMvt.CommandInterne:
                        case TypeUniversalMvt.PrepaTra:
                            if ((Coef_Pa == 1) || (Coef_Pa == -1))
                            {
                                if (Preparation)
                                    metiermvt = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.PrepaTra);
                                else
                                    metiermvt = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionTra);
                            }
                            else
                            {
                                if (Preparation)
                                    metiermvt = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.PrepaTraVte);
                                else
                                    metiermvt = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionVteTra);
                            }
                            break;
                        case TypeUniversalMvt.CommandInterneVte:
                        case TypeUniversalMvt.PrepaTraVte:
                            if (Preparation)
                                metiermvt = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.PrepaTraVte);
                            else
                                metiermvt = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionVteTra);
                            break;
                        case TypeUniversalMvt.EmissionRet:
                        case TypeUniversalMvt.ReceptionRet:
                            metiermvt = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionRet);
                            break;
                        default:
                            if (Coef_Pa == 1)
                                metiermvt = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionTra);
                            else
                                metiermvt = MetierMvt.CreateMvt(ContexteMetier, TypeUniversalMvt.EmissionVteTra);
                            break;
                    }

                    #region En-tête
                    // Every store is cleared first, so only the emitter and receiver take part in
                    // the movement.
                    metiermvt.SetAllMagasins(false);
                    metiermvt.SetMagasins(Convert.ToInt64(No_MagasinE), true);
                    metiermvt.SetMagasins(Convert.ToInt64(No_MagasinR), true);
                    // A positive Coef_Pa argument overrides the coefficient read from the line.
                    // Zero or negative falls back to the line's own Coef_Pa.
                    if (Coef_Pa > 0)
                        metiermvt.SetMvtEntCoefPa(Coef_Pa);
                    else
                        metiermvt.SetMvtEntCoefPa(a.Coef_Pa);
                    metiermvt.SetMvtEntDateValeur(a.DateTra);
                    metiermvt.SetMvtEntNoCollection(Convert.ToInt64(a.No_Collection));
                    metiermvt.SetMvtEntLibelle(Libelle);
                    // A policy value of -1 leaves the movement's default policy unchanged.
                    if (a.PolitiquePrixCession != -1)
                    {
                        metiermvt.SetMvtEntPolitiquePrixCession((PolitiquePrixCession)a.PolitiquePrixCession, ContexteMetier);
                    }
                    if (a.PolitiquePrixBoutique != -1)
                    {
                        metiermvt.SetMvtEntPolitiquePrixBoutique((PolitiquePrixBoutique)a.PolitiquePrixBoutique);
                    }
                    // magicItemsRec may be null, so only the emitter's store movement is then
                    // tagged and linked.
                    metiermvt.AddEnteteTransfert(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), out magicItemsNew, out magicItemsRec);
                    metiermvt.SetMvtMagasinsTag(magicItemsNew, a.TagTra);
                    if (magicItemsRec != null)
                    {
                        metiermvt.SetMvtMagasinsTag(magicItemsRec, a.TagTra);
                    }
                    // Built in the same format as the dicCde key in LectureBonMaj, so that
                    // Diclienlien can be keyed the same way.
                    cleunicite = string.Format("{0}-{1}-{2}", a.No_CritMod, No_MagasinE, No_MagasinR);
                    #endregion
                    #region Lien
                    if (Diclienlien.ContainsKey(cleunicite))
                    {
                        // Link instructions are grouped under an "emitter-receiver" key, which
                        // differs from the single store-number keys that AddIns uses elsewhere in
                        // the same dictionary.
                        string cle2 = string.Format("{0}-{1}", No_MagasinE, No_MagasinR);
                        if(DicInsParmagasin.ContainsKey(cle2) == false)
                        {
                            DicInsParmagasin.Add(cle2, new Instructions());
                        }

                        // Each source movement id gets one link row to the new emitter movement,
                        // plus one to the receiver movement when there is one.
                        foreach (long mvtmagasin in Diclienlien[cleunicite])
                        {

                            DicInsParmagasin[cle2].Add(new InstInsertLienMagic("mvtmagasinlien", new Field[] {
                            new MagicField("no_mvtmagasinvers", "", magicItemsNew.Magic),
                            new Field("no_mvtmagasinref", mvtmagasin) }, false));
                            if (magicItemsRec != null)
                            {                                 
                                DicInsParmagasin[cle2].Add(new InstInsertLienMagic("mvtmagasinlien", new Field[] {
                                new MagicField("no_mvtmagasinvers", "", magicItemsRec.Magic),
                                new Field("no_mvtmagasinref", mvtmagasin) }, false));
                            }
                        }
                    }
                    #endregion

                    // On a validation error every cached movement has already been rolled back and
                    // the cache cleared. The loop then stops, so the remaining lines are not
                    // processed.
                    if (ControlMetier(metiermvt, ulog, DicMetierMvt, ContexteMetier))
                    {
                        break;
                    }
                    // The movement is cached only after it passes the check, and its transaction
                    // is opened right after. Both happen once per key.
                    DicMetierMvt.Add(cle, metiermvt);
                    metiermvt._ForceSauveEntete = true;
                    // The handler runs when the transaction context closes and sets the movement
                    // back to not validated.
                    metiermvt.BeginTransation(ContexteMetier, true, true).InterContexteTransaction.EvCloture += (sender, e) =>
                    {
                        // on remet a jour dans le cas d'une erreur sur la sauvegarde
                        metiermvt.SetValideMvt(ContexteMetier, false);
                    };
                 
                }
                else
                {
                    metiermvt = DicMetierMvt[cle];
                }

                // From here on, new and cached movements are handled alike for this line's
                // criterion.
                metiermvt.LoadCritMod(ContexteMetier, a.No_CritMod);
                MetierMvt.MvtTransfert mvttransfert2 = metiermvt.GetTransfert(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), Convert.ToInt64(a.No_CritMod), MetierMvt.MvtTransfert.TypeLigneAffiche.Demande);

                #region création de ligne demande
                if (mvttransfert2 != null)
                {
                    MetierMvt.MvtPrixTra mvtprixtra = metiermvt.GetPrixTra(Convert.ToInt64(No_MagasinE), Convert.ToInt64(No_MagasinR), Convert.ToInt64(a.No_CritMod));
                    // Only the first size is examined, because of the unconditional break. When
                    // bit value 2 of its Manuel is set, the whole movement is switched to manual
                    // sale price (Preparation) or manual cost price.
                    foreach (LigneTra.CTailles tailles in a.Tailles.Values)
                    {
                        if ((tailles.Manuel & 2) == 2)
                        {
                            if (Preparation == true)
                                metiermvt.SetPvManuel(true);
                            else
                            {
                                metiermvt.SetPcManuel(true);
                            }
                        }
                        break;
                    }


                    // Every non-zero size sets its quantity. A single price row is shared by all
                    // sizes of the criterion, so the excl.-tax sale price of the last non-zero
                    // size is the one that remains.
                    foreach (LigneTra.CTailles tailles in a.Tailles.Values)
                    {
                        if (tailles.Qte != 0)
                        {

                            mvttransfert2.SetQuantite(ContexteMetier, tailles.Ordre, tailles.Qte);
                            if (Preparation == false)
                            {
                                mvtprixtra.PVMagE = tailles.PvHt;
                            }
                            else
                            {
                                mvtprixtra.PvBoutiqueHT = tailles.PvHt;
                            }
                        }

                    }
                    // The movement is prepared for saving and then blocked, as in
                    // AjoutTailleTranfert.
                    metiermvt._ForceSauveEntete = true;
                    metiermvt.OnAvantSauvegarde(ContexteMetier);
                    metiermvt.BlockSauvegarde();
                }
                #endregion

            }
        }
        #region function accès métier métier
        /// <summary>
        /// Returns true after the first error code that ListCheckData reports. It logs that error
        /// as a warning, rolls back every cached movement and clears the cache. When ulog is null
        /// no check runs and the result is always false.
        /// </summary>
        private static bool ControlMetier(MetierMvt MetierMvt, logger.ULog ulog, Dictionary<string, MetierMvt> DicMetierMvt, ContexteMetier ContexteMetier)
        {
            if (ulog != null)
            {
                foreach (int code in MetierMvt.ListCheckData(ContexteMetier))
                {
                    ulog.Warning(MetierMvt.DescriptionError(code));
                    foreach (MetierMvt metiermouvement in DicMetierMvt.Values)
                    {
                        metiermouvement.RollBack();
                    }
                    DicMetierMvt.Clear();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Key for grouping lines into one movement: emitter, receiver, collection, transfer date
        /// in short-date format, and tag. Two dates on the same day give the same key.
        /// </summary>
        private static string CalculCleUnicite(LigneTra ligneTra)
        {
            return string.Format("{0}-{1}-{2}-{3:d}-{4}", ligneTra.No_MagasinE, ligneTra.No_MagasinR, ligneTra.No_Collection, ligneTra.DateTra, ligneTra.TagTra);
        }

        /// <summary>
        /// Same as CalculCleUnicite with the criterion number appended, so each criterion gets its
        /// own key.
        /// </summary>
        private static string CalculCleUniciteCritere(LigneTra ligneTra)
        {
            return string.Format("{0}-{1}-{2}-{3:d}-{4}-{5}", ligneTra.No_MagasinE, ligneTra.No_MagasinR, ligneTra.No_Collection, ligneTra.DateTra, ligneTra.TagTra, ligneTra.No_CritMod);
        }

        /// <summary>
        /// Describes the price-entry mode of a line as a string built from its policies, tariff or
        /// prices. Only the first size counts because of the final break. A Manuel value outside
        /// the listed cases, or a line with no sizes, gives an empty string.
        /// </summary>
        private static string CalculClePrix(LigneTra LigneTra)
        {
            string final = "";
            foreach (LigneTra.CTailles tailles in LigneTra.Tailles.Values)
            {
                switch ((MetierMvt.SaisiePrix)tailles.Manuel)
                {
                    case SaisiePrix.Auto:
                        final = string.Format("Auto{0}-{1}-{2}", LigneTra.PolitiquePrixBoutique, LigneTra.PolitiquePrixCession, tailles.Tarification);
                        break;
                    case SaisiePrix.FixePc:
                        final = string.Format("FixePc{0}-{1}", LigneTra.PolitiquePrixBoutique, tailles.PaR);
                        break;
                    case SaisiePrix.FixePv:
                        final = string.Format("FixePv{0}-{1}", LigneTra.PolitiquePrixCession, tailles.PvR);
                        break;
                    case SaisiePrix.FixePvDepot:
                        final = string.Format("FixePvDepot{0}-{1}", LigneTra.PolitiquePrixCession, tailles.PvR);
                        break;
                    case SaisiePrix.FixePc | SaisiePrix.FixePv:
                        final = string.Format("FixePcFixePv{0}-{1}", tailles.PaR, tailles.PvR);
                        break;
                    case SaisiePrix.FixePc | SaisiePrix.FixePvDepot:
                        final = string.Format("FixePcFixePvDepot{0}-{1}", tailles.PaR, tailles.PvR);
                        break;
                }
                break;
            }
            return final;
        }

        /// <summary>
        /// Turns a text id into SQL text. A parsable long comes back as its digits, so " 42" gives
        /// "42", while "abc" or null gives NULL. A comparison with NULL in SQL matches no row, so
        /// the load then finds nothing.
        /// </summary>
        private static string NumeroSQL(string valeur)
        {
            long numero;
            return long.TryParse(valeur, out numero) ? numero.ToString() : "NULL";
        }
        #endregion metier créations création d'une différence

        #region Creation MetierMvt
        /// <summary> Charge un MetierMvt complet à partir du numéro de son en-tête </summary>
        public static MetierMvt LoadFromMetierMvtEnt(ContexteMetier Contexte, string No_MvtEnt)
        {
            // Store data is loaded once before the movement and again after it, with different
            // second flags. The order of these three calls is kept in every loader below.
            MetierMvt metierMvt = new MetierMvt(Contexte.UserParams, TypeRealMvt.Aucune);
            metierMvt.LoadMagasins(Contexte, false, true);
            ChampWhere[] conddetail = new ChampWhere[1];
            conddetail[0] = new ChampWhere("mvtent", string.Format("mvtent.no_mvtent = {0}", NumeroSQL(No_MvtEnt)), "", "");
            metierMvt.Load(Contexte, conddetail);
            metierMvt.LoadMagasins(Contexte, false, false);
            return metierMvt;
        }

        /// <summary>
        /// Loads the whole header that contains the given store movement, with all of its store
        /// movements.
        /// </summary>
        public static MetierMvt LoadFromMetierMvtMagasin(ContexteMetier Contexte, string No_MvtMagasin)
        {
            MetierMvt metierMvt = new MetierMvt(Contexte.UserParams, TypeRealMvt.Aucune);
            metierMvt.LoadMagasins(Contexte, false, true);
            ChampWhere[] conddetail = new ChampWhere[1];
            conddetail[0] = new ChampWhere("mvtent", string.Format("mvtent.no_mvtent = (SELECT no_mvtent FROM mvtmagasin WHERE no_mvtmagasin = {0})", NumeroSQL(No_MvtMagasin)), "", "");
            metierMvt.Load(Contexte, conddetail);
            metierMvt.LoadMagasins(Contexte, false, false);
            return metierMvt;
        }

        /// <summary>
        /// Like LoadFromMetierMvtMagasin, but keeps only the given store movement and its mirror.
        /// The mirror is the row of the same header whose store and linked store are swapped and
        /// whose sens is negated. Example: row 10 at store 1 linked to 2 with sens 1 also brings
        /// the row at store 2 linked to 1 with sens -1.
        /// </summary>
        public static MetierMvt LoadFromMetierMvtMagasinSeulement(ContexteMetier Contexte, string No_MvtMagasin)
        {
            MetierMvt metierMvt = new MetierMvt(Contexte.UserParams, TypeRealMvt.Aucune);
            metierMvt.LoadMagasins(Contexte, false, true);
            string numero = NumeroSQL(No_MvtMagasin);
            ChampWhere[] conddetail = new ChampWhere[2];
            conddetail[0] = new ChampWhere("mvtent", string.Format("mvtent.no_mvtent = (SELECT no_mvtent FROM mvtmagasin WHERE no_mvtmagasin = {0})", numero), "", "");
            conddetail[1] = new ChampWhere("mvtmagasin", string.Format("mvtmagasin.no_mvtmagasin = {0} OR mvtmagasin.no_mvtmagasin IN(SELECT m2.no_mvtmagasin FROM mvtmagasin AS m LEFT JOIN mvtmagasin As m2 ON(m2.no_mvtent = m.no_mvtent AND m.no_magasin = m2.no_magasinlien AND m.no_magasinlien = m2.no_magasin AND m2.sens = -m.sens) WHERE m.no_mvtmagasin = {0})", numero), "", "");
            metierMvt.Load(Contexte, conddetail);
            metierMvt.LoadMagasins(Contexte, false, false);
            return metierMvt;
        }

        /// <summary>
        /// Returns null unless exactly one store movement carries the tag. That guards the scalar
        /// subquery that finds the header. A null tag is searched as an empty string.
        /// </summary>
        public static MetierMvt LoadFromMetierMvtTag(ContexteMetier Contexte, string Tag)
        {
            MetierMvt metierMvt = new MetierMvt(Contexte.UserParams, TypeRealMvt.Aucune);
            metierMvt.LoadMagasins(Contexte, false, true);
            // Doubling single quotes keeps the tag inside its SQL string literal.
            string tagSql = (Tag ?? "").Replace("'", "''");
            long cpt = 0;
            Contexte.SQLReader(string.Format("SELECT count(*) FROM mvtmagasin WHERE tag = '{0}'", tagSql), delegate(SQLReaderResult data)
            {
                cpt = data.DataReader.GetInt64(0);
            });
            if (cpt != 1) return null;
            ChampWhere[] conddetail = new ChampWhere[2];
            conddetail[0] = new ChampWhere("mvtent", string.Format("mvtent.no_mvtent = (SELECT no_mvtent FROM mvtmagasin WHERE tag = '{0}')", tagSql), "", "");
            conddetail[1] = new ChampWhere("mvtmagasin", string.Format("mvtmagasin.tag = '{0}' OR mvtmagasin.no_mvtmagasin IN(SELECT m2.no_mvtmagasin FROM mvtmagasin AS m LEFT JOIN mvtmagasin As m2 ON(m2.no_mvtent = m.no_mvtent AND m.no_magasin = m2.no_magasinlien AND m.no_magasinlien = m2.no_magasin AND m2.sens = -m.sens) WHERE m.tag = '{0}')", tagSql), "", "");
            metierMvt.Load(Contexte, conddetail);
            metierMvt.LoadMagasins(Contexte, false, false);
            return metierMvt;
        }

        /// <summary>
        /// Builds an empty movement whose header configuration is set from the real type, then
        /// loads stores with both flags true.
        /// </summary>
        public static MetierMvt CreateMvt(ContexteMetier Contexte, TypeRealMvt TypeRealMvt)
        {
            MetierMvt metierMvt = new MetierMvt(Contexte.UserParams, MetierMvt.TypeRealMvt.Aucune);
            metierMvt.SetMvtEntTypeEntConfiguration(TypeRealMvt);
            metierMvt.LoadMagasins(Contexte, true, true);
            return metierMvt;
        }

        /// <summary>
        /// Same as the previous overload, but the header sub-type is set from the universal type,
        /// using the context.
        /// </summary>
        public static MetierMvt CreateMvt(ContexteMetier Contexte, TypeUniversalMvt TypeUniversalMvt)
        {
            MetierMvt metierMvt = new MetierMvt(Contexte.UserParams, TypeRealMvt.Aucune);
            metierMvt.SetMvtEntSousType(TypeUniversalMvt, Contexte);
            metierMvt.LoadMagasins(Contexte, true, true);
            return metierMvt;
        }

        /// <summary>
        /// Also attaches the given order numbers to the new movement after stores are loaded.
        /// </summary>
        public static MetierMvt CreateMvt(ContexteMetier Contexte, TypeUniversalMvt TypeUniversalMvt, string[] NoBonsCde)
        {
            MetierMvt metierMvt = new MetierMvt(Contexte.UserParams, TypeRealMvt.Aucune);
            metierMvt.SetMvtEntSousType(TypeUniversalMvt, Contexte);
            metierMvt.LoadMagasins(Contexte, true, true);
            metierMvt.SetBonCde(Contexte, NoBonsCde);
            return metierMvt;
        }

        /// <summary>
        /// No user parameters and no store data are loaded, so callers must fill in whatever the
        /// movement needs.
        /// </summary>
        public static MetierMvt CreateMvt()
        {
            return new MetierMvt(null, TypeRealMvt.Aucune);
        }
        #endregion
    }
}
