/*
 * Builds lists of MetierDiff rows that compare scanned transfer quantities with the quantities
 * stored on order and movement lines, and clones a whole movement entry inside one database
 * transaction. The list-based GetMetierDiffs handles each matching barcode-transfer entry in turn.
 * It adds up the entry's quantities per critmod, store pair and size, spreads them over the stored
 * bons, and reports order remainders, reception surpluses, unknown barcodes and lines that fit no
 * bon. The MajCde overload makes the same comparison from one SQL pass over movement detail rows,
 * then runs a second pass for scanned lines that matched nothing. Both overloads are static and
 * share only the ContexteMetier they receive, while SetCloneMvt works on the instance's loaded
 * _MvtEnt and holds MutexRead for its whole run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Windows.Forms;
using RepGestionBase;
using TemplateObjet;
using System.Threading;
using System.Data.Common;
using logger;
using RepCommon;
using RepMetier;
using RepGestionSQL;
using ralrifen_Systeme;

namespace norteRo.Metier.Mouvement
{
    public partial class MetierMvt : CMetier, IOptionOArondi
    {
        /// <summary>
        /// Header row of the movement entry; SetCloneMvt reads its no_mvtent value and its child
        /// mvtmagasin tables, so it must be loaded before that call.
        /// </summary>
        private TClassTable _MvtEnt;
        private TClassTable _ModeleEnCours;
        private TArticles _Articles;
        /// <summary>
        /// Readonly, so it can only be assigned in a field initializer or a constructor of this
        /// class.
        /// </summary>
        private readonly TemplateObjet.ParamsControl.IParamsValues _ParamsValues;
        private TypeUniversalMvt _SousType;
        private bool _ForceSauveEntete;
        private object _TarifcationEncours;
        private object _SaisiePrix;
        private TypeRealMvt _TypeRealMvtConfiguration;
        private bool _IsSaisie;
        private Dictionary<long, BaseSetup.MetierMonnaiesParites> _DicMonnaies;
        private int _NLigne;
        private List<MvtTaille> _Listaille;
        /// <summary>
        /// Nullable, so having no reception store is distinct from every store number.
        /// </summary>
        private long? _no_magasinreception;
        private decimal _no_coefpaception;

        /// <summary>
        /// Returns discrepancy rows for the given enttrabar numbers; numbers the first query does
        /// not return, including those whose soustype is neither accepted value, add no rows.
        /// </summary>
        public static List<MetierDiff> GetMetierDiffs(ContexteMetier ContexteMetier, List<string> No_EntTraBars)
        {
            // All logging for the comparison goes under the Ctrl-Diff log scope, which is disposed
            // when the method returns.
            using (ContexteMetier.UseLog("Ctrl-Diff", true, true, false, false))
            {
                // l is handed to ControlEntTraBar for each entry.
                ULog l = ContexteMetier.Logs;
                List<MetierDiff> ListDiff = new List<MetierDiff>();
                List<long> listent = new List<long>();
                StringBuilder Sql = new StringBuilder();

                Sql.Append("SELECT no_enttrabar ");
                Sql.Append("FROM enttrabar ");
                // Only entries with one of the two soustype values written here are compared; the
                // others are skipped without any diff row.
                Sql.AppendFormat("WHERE no_enttrabar IN({0}) AND (soustype = {1} OR soustype = {2})", StringSQL.GenerationIN(No_EntTraBars), 15728641, 15728642);

                // The delegate runs once per result row and only collects entry numbers; each
                // entry is then processed on its own.
                ContexteMetier.SQLReader(Sql.ToString(), delegate(SQLReaderResult SqlDataResult)
                {
                    listent.Add(SqlDataResult.DataReader.GetInt64(0));
                });

                // When no entry qualifies, the loop is skipped and an empty list is returned.
                if (listent.Count > 0)
                {
                    // Every dictionary below is rebuilt per entry, so nothing from one entry
                    // reaches the comparison of the next, while ListDiff accumulates the rows for
                    // all entries.
                    foreach (long no_ent in listent)
                    {
                        Dictionary<string, Dictionary<int, List<InfoTra>>> dicTra = new Dictionary<string, Dictionary<int, List<InfoTra>>>();
                        Dictionary<string, int> dicbarNoarticle = new Dictionary<string, int>();
                        int CmpTotal = 0;
                        int CmdTotal = 0;
                        // Fills dicTra with scanned quantities grouped by a critmod-store-store
                        // string and then by an int key, fills dicbarNoarticle with the barcodes
                        // later reported as unknown, and updates the two counters passed by
                        // reference.
                        CalculInfoTra(ContexteMetier, dicTra, dicbarNoarticle, ref CmpTotal, ref CmdTotal, no_ent.ToString());


                        //Construction d'un dictionnaire pour clé unique dans le dictionnaire
                        Dictionary<string, LigneTra> dicInfoTra = new Dictionary<string, LigneTra>();
                        // Flattens dicTra into one LigneTra per critmod, emitting store and
                        // receiving store, summing the quantities of every InfoTra that shares a
                        // size key.
                        foreach (KeyValuePair<string, Dictionary<int, List<InfoTra>>> items in dicTra)
                        {
                            foreach (KeyValuePair<int, List<InfoTra>> items2 in items.Value)
                            {
                                int key = items2.Key;
                                string keystring = key.ToString();
                                foreach (InfoTra items3 in items2.Value)
                                {
                                    // The key is rebuilt from the InfoTra fields, so it must keep
                                    // the same critmod-emitter-receiver order as the dicBonMvt
                                    // keys used further down; critmod 42 sent from store 3 to
                                    // store 7 gives 42-3-7.
                                    string keytra = string.Format("{0}-{1}-{2}", items3.No_Critmod, items3.No_MagasinE, items3.No_MagasinR);
                                    if (!dicInfoTra.ContainsKey(keytra))
                                    {
                                        LigneTra lig = new LigneTra();
                                        lig.No_MagasinE = items3.No_MagasinE.ToString();
                                        lig.No_MagasinR = items3.No_MagasinR.ToString();
                                        lig.No_CritMod = items3.No_Critmod.ToString();
                                        dicInfoTra.Add(keytra, lig);
                                    }

                                    // Size entries are keyed by the inner dictionary's int key as
                                    // text, while the CTailles keeps items3.Ordre; the matching
                                    // loop looks sizes up by Ordre.ToString(), so the two must
                                    // agree for a size to be found.
                                    if (!dicInfoTra[keytra].Tailles.ContainsKey(keystring))
                                    {
                                        LigneTra.CTailles tal = new LigneTra.CTailles(items3.Ordre);
                                        tal.Qte = 0;
                                        tal.No_LibTaille = items3.No_LibTaille;
                                        dicInfoTra[keytra].Tailles.Add(keystring, tal);
                                    }

                                    // Quantities accumulate, so two InfoTra of 4 and 2 for the
                                    // same key and size give a Qte of 6.
                                    dicInfoTra[keytra].Tailles[keystring].Qte += items3.Qte();
                                }
                            }
                        }



                        //Comptage du nombre de ligne dans la tra
                        List<long> CritModA = new List<long>();
                        // Both counters start at -2 and are passed by reference to
                        // ControlEntTraBar; their values are not read again in this method.
                        int NbLigneA200001 = -2;
                        int NbLigneA200002 = -2;


                        // ControlEntTraBar fills CritModA, which is then passed to LectureBonMaj,
                        // so this call must come first; it also receives ListDiff and may add rows
                        // of its own.
                        ControlEntTraBar(ContexteMetier, no_ent.ToString(), l, CritModA, ref NbLigneA200001, ref NbLigneA200002, ListDiff);

                        //Envoi de la requête de récupération des données de mouvement
                        Dictionary<string, Dictionary<long, LigneTra>> dicBonMvt = new Dictionary<string, Dictionary<long, LigneTra>>();
                        Dictionary<long, HashSet<long>> lockmvt = new Dictionary<long, HashSet<long>>();

                        // Fills dicBonMvt, keyed in the same critmod-emitter-receiver form and
                        // then by a long, for the critmods in CritModA, with the current time
                        // passed as the reference date.
                        LectureBonMaj(ContexteMetier, dicBonMvt, lockmvt, DateTime.Now, CritModA);

                        // Collects scanned quantities that no bon absorbs; they are reported at
                        // the end with their store codes.
                        Dictionary<string, RefErreur> dicRefErreur = new Dictionary<string, RefErreur>();

                        // For each aggregated scanned line, a matching key spreads its sizes over
                        // the stored bons, and a missing key records every size as belonging to no
                        // bon.
                        foreach (LigneTra val in dicInfoTra.Values)
                        {                          
                            string key = string.Format("{0}-{1}-{2}", val.No_CritMod, val.No_MagasinE, val.No_MagasinR);
                            // dicBonMvt keys have the same critmod-emitter-receiver form, so this
                            // test tells whether any stored bon covers the scanned line.
                            if (dicBonMvt.ContainsKey(key))
                            {
                                //Création de la clé taille
                                Dictionary<int, int> DicTaille = CleTaille(dicBonMvt[key]);
                                // DicTaille comes from CleTaille on this bon set and is
                                // decremented for each bon that holds a size, so the value passed
                                // to CalculMiseAJour counts the later bons still to come for that
                                // size: starting from 2, the first bon passes 1 and the second
                                // passes 0.
                                foreach (KeyValuePair<long, LigneTra> dicValuesTra in dicBonMvt[key])
                                {
                                    foreach (LigneTra.CTailles tal in val.Tailles.Values)
                                    {                                        
                                        // Only bons that carry this size take part in distributing
                                        // tal.Qte.
                                        if (dicValuesTra.Value.Tailles.ContainsKey(tal.Ordre.ToString()))
                                        {
                                            DicTaille[tal.Ordre]--;
                                            int mvt = 0, mvtcde = 0, reliquat = 0;
                                            // tal.Qte is passed by reference, so each bon consumes
                                            // part of the scanned quantity and the next bon sees
                                            // only what remains; mvt, mvtcde and reliquat are
                                            // reset to 0 before every call and hold this bon's
                                            // result.
                                            CalculMiseAJour(false, dicValuesTra.Value.Tailles[tal.Ordre.ToString()], DicTaille[tal.Ordre], ref tal.Qte, ref mvt, ref mvtcde, ref reliquat);
                                            // Zeroing the bon's size marks it as handled, so the
                                            // remainder loop further down skips it and does not
                                            // report it a second time.
                                            dicValuesTra.Value.Tailles[tal.Ordre.ToString()].Qte = 0;


                                            // Labels are read only when there is something to
                                            // report: a positive remainder, or more moved than
                                            // ordered.
                                            if (reliquat > 0 || mvt > mvtcde)
                                            {
                                                StringBuilder sql = new StringBuilder();
                                                sql.Append("SELECT distinct m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, lt.ordre, co.libelle, mm.code_ent ");
                                                sql.Append("FROM critcode AS cc ");
                                                sql.Append("LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) ");
                                                sql.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                                                sql.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                                                sql.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                                                sql.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                                                sql.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                                                sql.Append("LEFT JOIN libtaille AS lt ON(cc.no_libtaille = lt.no_libtaille) ");
                                                // The movement store row is joined by the bon's
                                                // no_mvtmagasin to supply the collection label and
                                                // code_ent shown in the diff.
                                                sql.AppendFormat("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = {0}) ", dicValuesTra.Value.No_MvtMagasin);
                                                sql.Append("LEFT JOIN collection AS co ON(co.no_collection = mm.no_collection) ");
                                                sql.AppendFormat("WHERE cc.no_critmod = {0} AND cc.no_libtaille = {1} ", val.No_CritMod, tal.No_LibTaille);

                                                // Each returned row can add up to two diffs, one for
                                                // the remainder and one for the surplus; mvt 8 with
                                                // mvtcde 5 reports a surplus of 3.
                                                ContexteMetier.SQLReader(sql.ToString(), delegate(SQLReaderResult ItemSqlRead)
                                                {
                                                    // Remainder row, whose quantity is what
                                                    // CalculMiseAJour left as reliquat for this bon and
                                                    // size.
                                                    if (reliquat > 0)                                                    
                                                        ListDiff.Add(new MetierDiff(new object[]{
                                                        ItemSqlRead.DataReader.GetString(0),//CodeModele
                                                        ItemSqlRead.DataReader.GetString(1),//Niveau1
                                                        ItemSqlRead.DataReader.GetString(2),//Niveau2
                                                        ItemSqlRead.DataReader.GetString(3),//Niveau3
                                                        ItemSqlRead.DataReader.GetString(4)},//Niveau4
                                                        new object[]{ItemSqlRead.DataReader.GetInt32(6),//Ordre
                                                        ItemSqlRead.DataReader.GetString(5)},//LibTaille
                                                        LoadResources.LoadPack.Translate("Reliquat de commande"),
                                                        RepGestionBase.Utilitaire.Typeligne.VariationQte_Article,
                                                        reliquat,
                                                        ItemSqlRead.DataReader.GetString(7),
                                                        ItemSqlRead.DataReader.GetInt64(8)));


                                                    // Surplus row, whose quantity is mvt minus mvtcde.
                                                    if (mvt > mvtcde)                                                    
                                                        ListDiff.Add(new MetierDiff(new object[]{
                                                        ItemSqlRead.DataReader.GetString(0),//CodeModele
                                                        ItemSqlRead.DataReader.GetString(1),//Niveau1
                                                        ItemSqlRead.DataReader.GetString(2),//Niveau2
                                                        ItemSqlRead.DataReader.GetString(3),//Niveau3
                                                        ItemSqlRead.DataReader.GetString(4)},//Niveau4
                                                        new object[]{ItemSqlRead.DataReader.GetInt32(6),//Ordre
                                                        ItemSqlRead.DataReader.GetString(5)},//LibTaille
                                                        LoadResources.LoadPack.Translate("En surplus de réception"),
                                                        RepGestionBase.Utilitaire.Typeligne.VariationQte_Article,
                                                        mvt - mvtcde,
                                                        ItemSqlRead.DataReader.GetString(7),
                                                        ItemSqlRead.DataReader.GetInt64(8)));                                                    
                                                });
                                            }
                                        }
                                        else
                                        {
                                            // When this bon lacks the size, the scanned quantity
                                            // is recorded as having no bon only if DicTaille has
                                            // no entry for that size order.
                                            if (!DicTaille.ContainsKey(tal.Ordre))
                                            {
                                                RefErreur.Add(dicRefErreur, new RefErreur(val.No_CritMod, tal.No_LibTaille, val.No_MagasinR, val.No_MagasinE, tal.Qte));
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                //les articles sont nouveau
                                foreach (LigneTra.CTailles tal in val.Tailles.Values)
                                {
                                    // Every size of a scanned line whose critmod and store pair
                                    // match no stored bon is recorded as belonging to no bon.
                                    RefErreur.Add(dicRefErreur, new RefErreur(val.No_CritMod, tal.No_LibTaille, val.No_MagasinR, val.No_MagasinE, tal.Qte));
                                }
                            }
                        }

                        //Articles inconnue de gestion 
                        foreach (KeyValuePair<string, int> item in dicbarNoarticle)
                        {
                            // Each barcode left in dicbarNoarticle becomes an unreferenced row
                            // with empty level labels, size order 0, and the int stored for that
                            // barcode as its quantity.
                            ListDiff.Add(new MetierDiff(new object[]{item.Key,
                                                                                              "",
                                                                                              "",
                                                                                              "",
                                                                                              ""},
                                new object[]{0,""} ,
                                LoadResources.LoadPack.Translate("Code barres inconnue"),
                                RepGestionBase.Utilitaire.Typeligne.SansReference,
                                item.Value));
                        }


                        //Reliquat de commande
                        foreach (Dictionary<long, LigneTra> item in dicBonMvt.Values)
                        {
                            // Any quantity still on a bon size after the distribution, meaning
                            // every size not zeroed above, is reported as an order remainder.
                            foreach (LigneTra itm in item.Values)
                            {
                                foreach (LigneTra.CTailles taille in itm.Tailles.Values)
                                {
                                    // Sizes with nothing left, including those consumed in the
                                    // matching pass, produce no row.
                                    if (taille.Qte == 0)
                                        continue;

                                    // Same label lookup as in the matching pass, by critmod and
                                    // no_libtaille, with the bon's no_mvtmagasin giving the
                                    // collection and code_ent.
                                    StringBuilder sql = new StringBuilder();
                                    sql.Append("SELECT distinct m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, lt.ordre, co.libelle, mm.code_ent  ");
                                    sql.Append("FROM critcode AS cc ");
                                    sql.Append("LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) ");
                                    sql.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                                    sql.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                                    sql.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                                    sql.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                                    sql.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                                    sql.Append("LEFT JOIN libtaille AS lt ON(cc.no_libtaille = lt.no_libtaille) ");
                                    sql.AppendFormat("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = {0}) ", itm.No_MvtMagasin);
                                    sql.Append("LEFT JOIN collection AS co ON(co.no_collection = mm.no_collection) ");
                                    sql.AppendFormat("WHERE cc.no_critmod = {0} AND cc.no_libtaille = {1} ", itm.No_CritMod, taille.No_LibTaille);

                                    ContexteMetier.SQLReader(sql.ToString(), delegate(SQLReaderResult ItemSqlRead)
                                    {
                                        ListDiff.Add(new MetierDiff(new object[]{
                                                    ItemSqlRead.DataReader.GetString(0),//CodeModele
                                                    ItemSqlRead.DataReader.GetString(1),//Niveau1
                                                    ItemSqlRead.DataReader.GetString(2),//Niveau2
                                                    ItemSqlRead.DataReader.GetString(3),//Niveau3
                                                    ItemSqlRead.DataReader.GetString(4)},//Niveau4
                                                    new object[]{ItemSqlRead.DataReader.GetInt32(6),//Ordre
                                                    ItemSqlRead.DataReader.GetString(5)},//LibTaille
                                                    LoadResources.LoadPack.Translate("Reliquat de commande"),
                                                    RepGestionBase.Utilitaire.Typeligne.VariationQte_Article,
                                                    taille.Qte,
                                                    ItemSqlRead.DataReader.GetString(7),
                                                    ItemSqlRead.DataReader.GetInt64(8)));
                                    });
                                }
                            }
                        }

                        //Affichage des erreurs après le trie ......
                        if (dicRefErreur.Count > 0)
                        {
                            // Each line with no bon gets its model and level labels plus the
                            // emitting and receiving store codes, read through two joins on
                            // magasin.
                            foreach (RefErreur item in dicRefErreur.Values)
                            {
                                StringBuilder sql = new StringBuilder();
                                sql.Append("SELECT distinct m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, me.code_magasin, mr.code_magasin, lt.ordre ");
                                sql.Append("FROM critcode AS cc ");
                                sql.Append("LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) ");
                                sql.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                                sql.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                                sql.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                                sql.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                                sql.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                                sql.Append("LEFT JOIN libtaille AS lt ON(cc.no_libtaille = lt.no_libtaille) ");
                                sql.AppendFormat("LEFT JOIN magasin AS me ON(me.no_magasin = {0}) ", item.No_MagasinE);
                                sql.AppendFormat("LEFT JOIN magasin AS mr ON(mr.no_magasin = {0}) ", item.No_MagasinR);
                                sql.AppendFormat("WHERE cc.no_critmod = {0} AND cc.no_libtaille = {1} ", item.No_Critmod, item.No_LibTaille);

                                ContexteMetier.SQLReader(sql.ToString(), delegate(SQLReaderResult ItemSqlRead)
                                {
                                    // Here the size order is column 8, the two store codes in
                                    // columns 6 and 7 are formatted into the message, and the
                                    // quantity is the one kept in the RefErreur.
                                    ListDiff.Add(new MetierDiff(new object[]{
                                                ItemSqlRead.DataReader.GetString(0),//CodeModele
                                                ItemSqlRead.DataReader.GetString(1),//Niveau1
                                                ItemSqlRead.DataReader.GetString(2),//Niveau2
                                                ItemSqlRead.DataReader.GetString(3),//Niveau3
                                                ItemSqlRead.DataReader.GetString(4)},//Niveau4
                                                new object[]{ItemSqlRead.DataReader.GetInt32(8),//Ordre
                                                ItemSqlRead.DataReader.GetString(5)},//LibTaille
                                                LoadResources.LoadPack.StringFormat("Appartenant à aucun bon : Mag {0} -> Mag {1}", 
                                                                                                             ItemSqlRead.DataReader.GetInt32(6),
                                                                                                             ItemSqlRead.DataReader.GetInt32(7)),
                                                RepGestionBase.Utilitaire.Typeligne.SansReference,
                                                item.Qte
                                                ));
                                });
                            }
                        }
                    }
                }
                // Rows from every processed entry are returned together, in the order they were
                // added.
                return ListDiff;
            }
        }


        /// <summary>
        /// Compares the quantities gathered by MajCde with the stored movement detail rows of its
        /// mvtmagasin entries, and returns one diff row per remainder or surplus found.
        /// </summary>
        public static List<MetierDiff> GetMetierDiffs(ContexteMetier ContexteMetier, MajCde MajCde)
        {
            List<MetierDiff> ListDiff = new List<MetierDiff>();

            Dictionary<string, Dictionary<int, List<InfoTra>>> dicTra = new Dictionary<string, Dictionary<int, List<InfoTra>>>();
            // dicTra is keyed by critmod-emitter-receiver and then by size order, and its InfoTra
            // items carry their no_mvtlig and scanned quantity Qte_d.
            MajCde.CalculInfoTra(ContexteMetier, dicTra);

            //Requete pour connaître les reliquat de commande et changement de lieu => envoi directement dans la grille de visu
            StringBuilder Sqlrtc = new StringBuilder();
            // For rows whose typeent equals the value tested in the CASE expressions, no_magasin
            // and no_magasinlien are swapped, so the key built below orders the two stores the
            // same way for both kinds of rows.
            Sqlrtc.Append("SELECT l.no_critmod, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasinlien ELSE  mm.no_magasin END, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasin ELSE  mm.no_magasinlien END, d.qt_cde, d.qt_mvt, d.qt_a, lt.no_libtaille, mm.code_ent, d.no_article, m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre, lt.libelle, d.qt_mvtcde, co.libelle, l.no_mvtlig ");
            Sqlrtc.Append("FROM mvtdet AS d ");
            Sqlrtc.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
            Sqlrtc.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
            Sqlrtc.Append("LEFT JOIN collection AS co ON(mm.no_collection = co.no_collection) ");
            Sqlrtc.Append("LEFT JOIN article AS a ON(d.no_article = a.no_article) ");
            Sqlrtc.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) ");
            Sqlrtc.Append("LEFT JOIN critmod AS c ON(c.no_critmod = l.no_critmod) ");
            Sqlrtc.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
            for (int n = 1; n <= 4; n++)
            {
                Sqlrtc.AppendFormat("LEFT JOIN niveau{0} AS n{0} ON(n{0}.no_niveau{0} = c.no_niveau{0}) ", n);
            }
            // Only detail rows of the mvtmagasin entries returned by MajCde.GetMvtMagasins are
            // read.
            Sqlrtc.AppendFormat("WHERE mm.no_mvtmagasin IN({0})", StringSQL.GenerationIN(MajCde.GetMvtMagasins()));

            // Runs once per detail row and decides, for that row alone, whether to report a
            // remainder or a surplus.
            ContexteMetier.SQLReader(Sqlrtc.ToString(), delegate(SQLReaderResult ItemSqlRead)
                {
                    long No_CritMod = ItemSqlRead.DataReader.GetInt64(0);
                    long No_MagasinE = ItemSqlRead.DataReader.GetInt64(1);
                    long No_MagasinR = ItemSqlRead.DataReader.GetInt64(2);

                    object[] Key1 = new object[] {
                                 ItemSqlRead.DataReader.GetString(9), //CodeModele
                                 ItemSqlRead.DataReader.GetString(10),//Niveau1
                                 ItemSqlRead.DataReader.GetString(11),//Niveau2
                                 ItemSqlRead.DataReader.GetString(12),//Niveau3
                                 ItemSqlRead.DataReader.GetString(13)};//Niveau4

                    int Ordre = ItemSqlRead.DataReader.GetInt32(14);
                    object[] Key2 = new object[] {Ordre, 
                                              ItemSqlRead.DataReader.GetString(15)};//LibTaille


                    int qt_cde = ItemSqlRead.DataReader.GetInt32(3);
                    int qt_co_d = ItemSqlRead.DataReader.GetInt32(16);
                    int qt_mvt = ItemSqlRead.DataReader.GetInt32(5);

                    // Qte is column 3 (qt_cde) minus column 16 (qt_mvtcde) minus column 5 (qt_a);
                    // with 10, 3 and 2 it is 5.
                    int Qte = qt_cde - qt_co_d - qt_mvt;
                    long No_Article = ItemSqlRead.DataReader.GetInt64(8);
                    long Code_Ent = ItemSqlRead.DataReader.GetInt64(7);
                    string collection = ItemSqlRead.DataReader.GetString(17);
                    long no_mvtlig = ItemSqlRead.DataReader.GetInt64(18);

                    // Same critmod-emitter-receiver format as the dicTra keys, for example 42-3-7.
                    string key = string.Format("{0}-{1}-{2}", No_CritMod, No_MagasinE, No_MagasinR);
                    if (dicTra.ContainsKey(key))
                    {
                        // The size order read from column 14 is the second-level key of dicTra.
                        if (dicTra[key].ContainsKey(Ordre))
                        {
                            bool flag = false;
                            // Only the InfoTra with the same no_mvtlig is compared, and the first
                            // match ends the search.
                            foreach (InfoTra tra in dicTra[key][Ordre])
                            {
                                if (tra.No_MvtLig == no_mvtlig)
                                {
                                    // With Qte 5, a Qte_d of 3 reports a remainder of 2 and a
                                    // Qte_d of 7 reports a surplus of 2; equal values add no row.
                                    if (tra.Qte_d < Qte)
                                    {
                                        ListDiff.Add(new MetierDiff(Key1, Key2,
                                        LoadResources.LoadPack.Translate("Reliquat de commande"),
                                        RepGestionBase.Utilitaire.Typeligne.VariationQte_Article,
                                        Qte - tra.Qte_d,
                                        collection,
                                        Code_Ent));
                                    }
                                    else if (tra.Qte_d > Qte)
                                    {
                                        ListDiff.Add(new MetierDiff(Key1, Key2,
                                        LoadResources.LoadPack.Translate("En surplus de réception"),
                                        RepGestionBase.Utilitaire.Typeligne.VariationQte_Article,
                                        tra.Qte_d - Qte,
                                        collection,
                                        Code_Ent));
                                    }

                                    // A flag of 1 marks the InfoTra as matched, so the surplus
                                    // pass after this query skips it.
                                    tra.flag = 1;
                                    flag = true;
                                    break;
                                }
                            }

                            // A size present in dicTra but with no InfoTra for this movement line
                            // reports the whole Qte as a remainder, unless Qte is zero.
                            if (!flag && Qte != 0)
                            {
                                ListDiff.Add(new MetierDiff(Key1, Key2,
                                LoadResources.LoadPack.Translate("Reliquat de commande"),
                                RepGestionBase.Utilitaire.Typeligne.VariationQte_Article,
                                Qte,
                                collection,
                                Code_Ent));
                            }
                        }
                        else
                        {
                            // There is no scanned quantity for this size order, so any non-zero
                            // Qte is a remainder.
                            if (Qte != 0)
                            {
                                ListDiff.Add(new MetierDiff(Key1, Key2,
                                LoadResources.LoadPack.Translate("Reliquat de commande"),
                                RepGestionBase.Utilitaire.Typeligne.VariationQte_Article,
                                Qte,
                                collection,
                                Code_Ent));
                            }
                        }
                    }
                    else 
                    {
                        // The critmod and store pair do not appear in dicTra, so the whole
                        // non-zero Qte is a remainder.
                        if (Qte != 0)
                        {
                            ListDiff.Add(new MetierDiff(Key1, Key2,
                            LoadResources.LoadPack.Translate("Reliquat de commande"),
                            RepGestionBase.Utilitaire.Typeligne.VariationQte_Article,
                            Qte,
                            collection,
                            Code_Ent));
                        }
                    }
                });                                       
            
            //Affichage des signalisations en surplus de réception directement dans la grille de visu       
            foreach (Dictionary<int, List<InfoTra>> item in dicTra.Values)
            {
                foreach (List<InfoTra> items in item.Values)
                {
                    foreach (InfoTra itm in items)
                    {
                        // Scanned quantities that matched no detail row in the pass above and are
                        // not zero are reported as surplus for their whole Qte_d.
                        if (itm.flag != 1 && itm.Qte_d != 0)
                        {
                            Sqlrtc = new StringBuilder();
                            Sqlrtc.Append("SELECT distinct l.no_critmod, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasinlien ELSE  mm.no_magasin END, CASE WHEN mm.typeent = x'80'::int THEN mm.no_magasin ELSE  mm.no_magasinlien END, d.qt_cde, d.qt_mvt, d.qt_a, lt.no_libtaille, mm.code_ent, d.no_article, m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre, lt.libelle, d.qt_mvtcde, co.libelle, l.no_mvtlig ");
                            Sqlrtc.Append("FROM mvtdet AS d ");
                            Sqlrtc.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                            Sqlrtc.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                            Sqlrtc.Append("LEFT JOIN collection AS co ON(mm.no_collection = co.no_collection) ");
                            // The size label comes from the InfoTra's own no_libtaille rather than
                            // from the article, so the row shows the scanned size.
                            Sqlrtc.AppendFormat("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = {0}) ", itm.No_LibTaille);
                            Sqlrtc.Append("LEFT JOIN critmod AS c ON(c.no_critmod = l.no_critmod) ");
                            Sqlrtc.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                            for (int n = 1; n <= 4; n++)
                            {
                                Sqlrtc.AppendFormat("LEFT JOIN niveau{0} AS n{0} ON(n{0}.no_niveau{0} = c.no_niveau{0}) ", n);
                            }
                            // LIMIT 1 keeps one row per movement line, so each unmatched InfoTra
                            // adds at most one diff.
                            Sqlrtc.AppendFormat("WHERE l.no_mvtlig IN({0}) LIMIT 1", itm.No_MvtLig);

                            ContexteMetier.SQLReader(Sqlrtc.ToString(), delegate(SQLReaderResult ItemSqlRead)
                            {
                                long No_CritMod = ItemSqlRead.DataReader.GetInt64(0);
                                long No_MagasinE = ItemSqlRead.DataReader.GetInt64(1);
                                long No_MagasinR = ItemSqlRead.DataReader.GetInt64(2);

                                object[] Key1 = new object[] {
                                             ItemSqlRead.DataReader.GetString(9), //CodeModele
                                             ItemSqlRead.DataReader.GetString(10),//Niveau1
                                             ItemSqlRead.DataReader.GetString(11),//Niveau2
                                             ItemSqlRead.DataReader.GetString(12),//Niveau3
                                             ItemSqlRead.DataReader.GetString(13)};//Niveau4

                                int Ordre = ItemSqlRead.DataReader.GetInt32(14);
                                object[] Key2 = new object[] {Ordre,
                                                          ItemSqlRead.DataReader.GetString(15)};//LibTaille

                                int qt_cde = ItemSqlRead.DataReader.GetInt32(3);
                                int qt_co_d = ItemSqlRead.DataReader.GetInt32(16);
                                int qt_mvt = ItemSqlRead.DataReader.GetInt32(5);

                                int Qte = qt_cde - qt_co_d - qt_mvt;
                                long No_Article = ItemSqlRead.DataReader.GetInt64(8);
                                long Code_Ent = ItemSqlRead.DataReader.GetInt64(7);

                                string collection = ItemSqlRead.DataReader.GetString(17);
                                long no_mvtlig = ItemSqlRead.DataReader.GetInt64(18);

                                // Only the labels, collection and code_ent of the fetched row are
                                // used; the reported quantity is the InfoTra's Qte_d.
                                ListDiff.Add(new MetierDiff(Key1, Key2,
                                LoadResources.LoadPack.Translate("En surplus de réception"),
                                RepGestionBase.Utilitaire.Typeligne.VariationQte_Article,
                                itm.Qte_d,
                                collection,
                                Code_Ent));
                            });                            
                        }
                    }
                }
            }
            return ListDiff;
        }


        /// <summary>
        /// Clones the movement entry held in _MvtEnt according to CloneType, inside one transaction
        /// and while holding MutexRead; No_Collection, No_Magasin, No_MagasinLien, TypeUniversalMvt
        /// and Coef_Pa reach CloneMvt only in the CollectionMagasin and Brouillon cases.
        /// </summary>
        public void SetCloneMvt(ContexteMetier ContexteMetier, CloneType CloneType, long No_Collection = 0, long No_Magasin = 0, long No_MagasinLien = 0, TypeUniversalMvt TypeUniversalMvt = TypeUniversalMvt.Aucun, decimal Coef_Pa = -1)
        {
            //Mise en pose d'un mutex global 
            Monitor.Enter(MutexRead);
            // The lock is taken before this try, so the finally block runs only once the lock is
            // held.
            try
            {
                //Initialisation des barres de progression
                ContexteMetier.ProgressTraitment.Stats.ClearSteps();
                // Two progress steps are declared up front, one for pre-computation and one for
                // writing; the second one states that nothing is really saved before the end,
                // which matches the single commit below.
                ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Pré-calcul du bon"), LoadResources.LoadPack.Translate("Préparation de l'anullation du bon"), true));
                ContexteMetier.ProgressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Enregistrement des données dans la base"), LoadResources.LoadPack.Translate("Enregistre les données des bons dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));

                // The list keeps the first-seen order of the critmods, while the set rejects
                // repeats.
                List<long> listcritmod = new List<long>();
                HashSet<long> hashcritmod = new HashSet<long>();

                // Reads the critmods of every line under every mvtmagasin of this entry, ordered
                // by code_ligne, so the list follows line order.
                SQLDirectReader Reader = new SQLDirectReader(ContexteMetier.Pool, string.Format("SELECT distinct l.no_critmod, l.code_ligne FROM mvtlig AS l LEFT JOIN mvtmagasin AS m ON(m.no_mvtmagasin = l.no_mvtmagasin) WHERE m.no_mvtent = {0} ORDER BY l.code_ligne", (long)_MvtEnt["no_mvtent"]));
                Reader.DatasTraitment += delegate(SQLDirectReader drd, SQLReaderResult Result)
                {
                    while (Result.DataReader.Read())
                    {
                        // Checked on every row so that a cancellation requested through the
                        // progress context can stop a long read.
                        drd.CancelCheck();
                        long no_critmod = Result.DataReader.GetInt64(0);
                        // A critmod used on several lines is added only once, at the position of
                        // its first line.
                        if (!hashcritmod.Contains(no_critmod))
                        {
                            hashcritmod.Add(no_critmod);
                            listcritmod.Add(no_critmod);
                        }
                    }
                };
                // Execute drives the DatasTraitment handler above with the progress context, and
                // listcritmod is complete only after it returns.
                Reader.Execute(ContexteMetier.ProgressTraitment);

                // Tables collected here are handed to the clone methods; in two of the cases the
                // source entry's mvtmagasin tables are added first.
                List<TClassTable> TableToInsert = new List<TClassTable>();

                // All writes of the chosen case go into this transaction, so they are committed or
                // rolled back together.
                BeginTransation(ContexteMetier, true, true);
                try
                {
                    switch (CloneType)
                    {
                        // Annule runs CloneAnnule and then CloneMvt on the same TableToInsert
                        // list.
                        case MetierMvt.CloneType.Annule:
                            CloneAnnule(ContexteMetier, TableToInsert, listcritmod, CloneType);
                            CloneMvt(ContexteMetier, TableToInsert, listcritmod, CloneType);
                            break;

                        // CollectionMagasin first clones the entry with the new collection,
                        // stores, type and coefficient, then cancels the source entry with the
                        // same two steps as Annule, all in one transaction.
                        case MetierMvt.CloneType.CollectionMagasin:
                            TableToInsert.AddRange(_MvtEnt.GetTables("mvtmagasin"));
                            CloneMvt(ContexteMetier, TableToInsert, listcritmod, CloneType, No_Collection, No_Magasin, No_MagasinLien, TypeUniversalMvt, Coef_Pa);
                            // Clearing drops the tables of the first clone, so the cancellation
                            // pass starts from an empty list.
                            TableToInsert.Clear();
                            CloneAnnule(ContexteMetier, TableToInsert, listcritmod, MetierMvt.CloneType.Annule);
                            CloneMvt(ContexteMetier, TableToInsert, listcritmod, MetierMvt.CloneType.Annule);
                            break;

                        // Brouillon only clones, without cancelling the source entry.
                        case MetierMvt.CloneType.Brouillon:
                            TableToInsert.AddRange(_MvtEnt.GetTables("mvtmagasin"));
                            CloneMvt(ContexteMetier, TableToInsert, listcritmod, CloneType, No_Collection, No_Magasin, No_MagasinLien, TypeUniversalMvt, Coef_Pa);
                            break;
                    }

                    // A CloneType with no case above still commits, but nothing has been cloned.
                    Commit();
                }
                catch (CancelException)
                {
                    // A cancellation undoes every write and returns normally, without rethrowing.
                    RollBack();
                }
                catch
                {
                    // Any other failure undoes every write and is rethrown to the caller.
                    RollBack();
                    throw;
                }

            }
            finally
            {
                try
                {
                    // Releasing the lock is attempted even after a failure; any exception from
                    // Exit is discarded, so an exception already in flight is the one that reaches
                    // the caller.
                    Monitor.Exit(MutexRead);
                }
                catch
                {
                }
            }
        }
    }

}
