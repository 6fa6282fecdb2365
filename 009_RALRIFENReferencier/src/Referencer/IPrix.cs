/*
 * Imports a price-change file by matching each line against the articles of one or more stores,
 * comparing the prices it carries with those in the database, and keeping only the sizes whose
 * prices differ, or every size when forcing is on. Import runs once per line and builds up rows in
 * _DicLignes, calling AddTaille to make one price record per article; Init must have created
 * _DicLignes and _Taxes before that. Fin calls Enregistrement only when no error was counted and
 * the run is graphical. Enregistrement turns the stored rows into price-change movements: a header
 * per store and collection, a line per model criterion and a detail per size, sent to the
 * replicator one collection at a time. Currency forcing (_ForcerMonnaies) is shared state that
 * AddTaille can switch off and that Enregistrement reads later.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using TemplateObjet;
using TemplateObjet.ParamsControl;

using mellaNia.Common;
using mellaNia.Utilitaire;

using GestionBase;
using GestionBase.ClassWrite;

using RepGestionBase;
using RepGestionSQL;
using RepCommon;
using RepGestionBase.Replication;

using LoadResources;

namespace mellaNia.Importateur
{
    public class IPrix : Utilitaire.Extracteur
    {
        /// <summary>
        /// One pending movement line: a model criterion in a given store and collection, with the
        /// per-article prices to write under it; stored in _DicLignes under a
        /// store-collection-criterion key.
        /// </summary>
        private class LigneRec
        {
            /// <summary>
            /// Copied from the critmod pm column; in Enregistrement it decides whether PAMP is
            /// updated per size (true) or once for the whole criterion in the store (false).
            /// </summary>
            public bool Pm;
            public string No_CritMod = "";
            public string No_Magasin = "";
            public string No_Collection = "";
            public string No_Groupe_Taxe = "";
            /// <summary>
            /// Keyed by article number; rows with no article in the store all use the empty string
            /// as key, so only the first such size of a LigneRec is kept.
            /// </summary>
            public Dictionary<string, structureTaille> Tailles = new Dictionary<string, structureTaille>();
            public string Magasin = "";
            public string Collection = "";
            public DateTime DateActif = DateTime.Now;
        }

        /// <summary>
        /// Prices for one article size. The plain fields hold the values to write, possibly
        /// converted by currency forcing; the fields ending in "file" keep the prices as read from
        /// the file, before conversion, and feed the second-currency columns.
        /// </summary>
        private class structureTaille
        {
            public decimal PCF;
            public decimal PA_Reel;
            public decimal Pv;
            public decimal PARevient;
            /// <summary>
            /// Stock read from the article row, copied into Qt_Liv of the movement detail.
            /// </summary>
            public int Qte;
            public decimal Pamp;
            public decimal PCFfile;
            public decimal PA_Reelfile;
            public decimal Pvfile;

            public string No_Article = "";
            public string No_LibTaille = "";
        }

        /// <summary>
        /// Pending lines keyed "'store-collection-critmod"; built up across all Import calls and
        /// read by Enregistrement. Created by Init.
        /// </summary>
        private Dictionary<string, LigneRec> _DicLignes;
        /// <summary>
        /// Tax lists cached by "store-taxgroup" so each group is read once per store; filled on
        /// demand in Enregistrement.
        /// </summary>
        private Dictionary<string, LTaxes> _Taxes;
        /// <summary>
        /// Date of the generated movement headers, and the date at which tax rates are read.
        /// </summary>
        private DateTime _DateBon;
        /// <summary>
        /// Stores to price; set by the constructor, but replaced by the single store of the line
        /// when the store column is active, and it stays that way for later lines.
        /// </summary>
        List<string> _ListMagasin;
        private string _No_Marque = "";
        /// <summary>
        /// Builds the WHERE clause used when articles are searched by model instead of by barcode.
        /// </summary>
        private RModele _RModele;

        /// <summary>
        /// Keeps the store list, brand and voucher date; the other parameters go to the base
        /// importer.
        /// </summary>
        public IPrix(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, List<string> ListMagasin, DateTime DateBon, bool ForcerMonnaies, string No_Monnaies) : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, ForcerMonnaies, No_Monnaies)
        {
            _ListMagasin = ListMagasin;
            _No_Marque = No_Marque;
            _DateBon = DateBon;
            _RModele = new RModele(this, No_Marque);
        }

        public override TImp TypeImport
        {
            get { return TImp.ChangementPrix; }
        }

        /// <summary>
        /// Processes one file line: resolves its store or stores and its collection, reads the
        /// matching articles of each store, and merges them into _DicLignes through AddTaille.
        /// Errors are reported through MessageErr and the rest of the line is dropped.
        /// </summary>
        protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
        {
            string CleMagasin = "";
            string CleCollection = null;


            // Barcode read from the line; in model mode RetourWhere receives it by ref and may
            // change it, and the part before its first dash is shown in the not-found message.
            string Code = Gencod(Ligne, true);

            InfoTable fMagasin = IExtracteur.InfoTables.ReturnObject("ref_magasin");
            InfoTable fCollection = IExtracteur.InfoTables.ReturnObject("ref_collection");

            DescriptionChamp CodeMagasin = fMagasin.Champs.ReturnObject("code_magasin");
            DescriptionChamp CodeCollection = fCollection.Champs.ReturnObject("code_collection");

            InfoChamp ChampMagasin = _InfoImportation[ChampDImportation.Magasin];
            if (ChampMagasin.Actif)
            {
                // A line with its own store column prices only that store, replacing the
                // constructor's list for this line and for every later one.
                _ListMagasin = new List<string>();
                string No_Magasin = "";

                string RMagasin = ChampMagasin.Champ;

                // Without the MagasinPolaris option the code is resolved through _CalculNo, which
                // may also queue instructions; with it, NoMagasin looks the store up directly.
                if (_InfoImportation[OptionImportion.MagasinPolaris].TBool == TBool.False)
                {
                    No_Magasin = _CalculNo(Source, ALaBonneTaille(ChampMagasin.Champ, CodeMagasin), _ErrMagasin, _RMagasin, ref _OpenMagasin, ref RMagasin, "ref_magasin",
                        "code_magasin", LoadPack.Translate("Le code magasin ({0}) n'est pas défini"),
                        ref CleMagasin);
                    if (No_Magasin == "")
                    {
                        // An unknown store ends the line, but the instructions pending in
                        // _Instructions are sent and cleared first so they are not carried over to
                        // the next line.
                        IExtracteur.SendToReplicateur(Source, _Instructions);
                        _Instructions.Clear();
                        return;
                    }
                    _ListMagasin.Add(No_Magasin);
                }
                else
                {
                    No_Magasin = NoMagasin(Source, ALaBonneTaille(ChampMagasin.Champ, CodeMagasin));

                    if (No_Magasin == "") return;
                    _ListMagasin.Add(No_Magasin);
                }
            }

            string No_collection = "";
            string RCollection = "";

            InfoChamp fCollecion = _InfoImportation[ChampDImportation.Collection];
            if (fCollecion.Actif)
            {
                // RCollection is passed by ref; the value it ends with is kept on each LigneRec as
                // the collection code used to resolve the collection again in Enregistrement.
                No_collection = _CalculNo(Source, ALaBonneTaille(fCollecion.Champ, CodeCollection), _ErrCollection, _RCollection,
                    ref _OpenCollection, ref RCollection, "ref_collection", "code_collection", LoadPack.Translate("Le code collection ({0}) n'est pas défini"), ref CleCollection);
            }
            else
            {
                // With no collection column, every line uses the collection given to the base
                // constructor.
                No_collection = _No_Collection;
            }

            foreach (string NoMagasin in _ListMagasin)
            {
                // Called here only for its side effect on the store's currency data; the returned
                // value is not used.
                RetourMonnaiesMagasin(NoMagasin, Source);
                string requete = "";
                // Model mode selects all articles of the store that match the model criteria from
                // _RModele; barcode mode looks the code up in code/critcode and LEFT JOINs the
                // store's article, so a barcode with no article in that store still returns a row
                // with a null article.
                if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
                {
                    requete = string.Format(@"SELECT a.no_critmod, a.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm, a.stock, a.pa FROM article AS a "
                        + "LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod) "
                        + "LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) "
                        + "LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) "
                        + "LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1) "
                        + "LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2) "
                        + "LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3) "
                        + "LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4) "
                        + "WHERE a.no_magasin = '{0}' AND {1}", NoMagasin, _RModele.RetourWhere(Source, Cpt, Ligne, ref Code, false));
                }
                else
                {
                    // Quotes in the barcode are doubled before it goes into the SQL literal;
                    // ConditionCode adds its own filter on alias c.
                    requete = string.Format(@"SELECT cc.no_critmod, cc.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm, a.stock, a.pa 
FROM code AS c 
LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) 
LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = '{0}') 
LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) 
LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele)
WHERE c.code = '{1}' AND {2}", NoMagasin, Code.Replace("'", "''"), ConditionCode.RetourWhereArticle("c"));
                }

                SQLDirectReader Requete = new SQLDirectReader(IExtracteur.SqlConnection, requete);
                    Requete.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                    {
                        // ContextReturnData starts null and is set after each row read, so it
                        // stays null only when the query returns no row; the caller uses this to
                        // detect an unknown code.
                        Reader.ContextReturnData = null;
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            LigneRec ligneRec = new LigneRec();
                            ligneRec.No_Magasin = NoMagasin;
                            ligneRec.No_Collection = No_collection;
                            ligneRec.Collection = RCollection;

                            string No_CritMod = SqlDataResult.DataReader.GetString(0);
                            string No_LibTaille = SqlDataResult.DataReader.GetString(1);
                            string No_Article = "";
                            string No_Groupe_Taxe = SqlDataResult.DataReader.GetString(3);
                            bool PM = SqlDataResult.DataReader.GetBoolean(6);

                            decimal PCF = 0, PA = 0, PV = 0;
                            int Qte = 0;

                            // Column 2 is null when no article exists for this size in the store;
                            // prices and stock then stay at zero and No_Article stays empty.
                            if (!SqlDataResult.DataReader.IsDBNull(2))
                            {
                                No_Article = SqlDataResult.DataReader.GetString(2);
                                PV = SqlDataResult.DataReader.GetDecimal(4);
                                PCF = SqlDataResult.DataReader.GetDecimal(8);
                                if (!SqlDataResult.DataReader.IsDBNull(5))
                                {
                                    PA = SqlDataResult.DataReader.GetDecimal(5);
                                }
                                Qte = SqlDataResult.DataReader.GetInt32(7);
                            }

                            ligneRec.No_CritMod = No_CritMod;
                            ligneRec.No_Groupe_Taxe = No_Groupe_Taxe;
                            ligneRec.Pm = PM;
                            // The key groups rows of the same store, collection and criterion, so
                            // several sizes and several file lines for one model merge into one
                            // LigneRec; the first LigneRec stored under a key is kept and later
                            // ones are discarded.
                            CleMagasin = String.Format("'{0}-{1}-{2}", ligneRec.No_Magasin, ligneRec.No_Collection, ligneRec.No_CritMod);


                            if (!_DicLignes.ContainsKey(CleMagasin))
                            {
                                _DicLignes.Add(CleMagasin, ligneRec);
                            }
                            else
                            {
                                ligneRec = _DicLignes[CleMagasin];
                            }

                            // Every size row goes to AddTaille, which decides whether the size is
                            // kept.
                            AddTaille(Reader, ligneRec, No_Article, No_LibTaille, PV, PCF, PA, Qte);
                            Reader.ContextReturnData = new object[] { No_CritMod, No_LibTaille, No_Article, No_Groupe_Taxe, PCF, PA, PM, Qte };
                        }
                    };

                    Requete.Execute(Source);

                    // No row for this store: the error is reported and the method returns, so any
                    // remaining stores in _ListMagasin are not processed for this line.
                    if (Requete.ContextReturnData == null)
                    {
                        MessageErr(LoadPack.StringFormat("Le code ou le modèle ({0}) n'existe pas dans la base", Code.Split('-')[0]));
                        return;
                    }

            }
        }

        /// <summary>
        /// Builds the price record for one article of a LigneRec. Each active file price is
        /// compared with the matching parameter, and Controle counts the differences; the record is
        /// stored only when something changed or ForceLeBonDeChangementDePrix is set. A second call
        /// for an article already present is reported unless CrontroleTaille is on.
        /// </summary>
        private void AddTaille(ProgressTraitment Source, LigneRec ligneRec, string No_Article, string No_LibTaille, decimal PCF, decimal PA, decimal PV, int Qte)
        {
            if (!ligneRec.Tailles.ContainsKey(No_Article))
            {
                int Controle = 0;
                structureTaille objePrix = new structureTaille();
                objePrix.No_Article = No_Article;
                objePrix.No_LibTaille = No_LibTaille;

                InfoChamp fPCF = _InfoImportation[ChampDImportation.PA];
                InfoChamp fPA = _InfoImportation[ChampDImportation.PA_Reel];

                if (fPCF.Actif)
                {
                    // GetPrix scales the file value, and a difference from the PCF argument counts
                    // as a change. When no real purchase price column is active, the catalogue
                    // price also becomes the real one.
                    objePrix.PCF = GetPrix(fPCF.ChampNumeric);
                    if (PCF != objePrix.PCF) Controle++;
                    objePrix.PCFfile = objePrix.PCF;
                    if (!fPA.Actif)
                    {
                        objePrix.PA_Reel = objePrix.PCF;
                        objePrix.PA_Reelfile = objePrix.PCF;
                    }
                }
                else
                {
                    // With no file catalogue price, the existing article's value is kept when
                    // non-zero. This also clears the shared _ForcerMonnaies, so no currency
                    // conversion happens for any later size or in Enregistrement.
                    if (objePrix.No_Article != "")
                    {
                        if (PCF != 0)
                        {
                            objePrix.PCF = PCF;
                            objePrix.PA_Reel = PCF;
                        }
                        _ForcerMonnaies = false;
                    }
                    else
                    {
                        // A size with no article has no stored price to fall back on, so an error
                        // is reported.
                        MessageErr(LoadPack.StringFormat("Il n'a pas de prix d'achat catalogue dans le magasin {0} pour l'article({0})", No_Article, ligneRec.No_Magasin));
                    }
                }

                // Same rule for the real purchase price: the file value wins when its column is
                // active; otherwise the existing value is kept when non-zero and currency forcing
                // is cleared.
                if (fPA.Actif)
                {
                    objePrix.PA_Reel = GetPrix(fPA.ChampNumeric);
                    objePrix.PA_Reelfile = objePrix.PA_Reel;
                    if (PA != objePrix.PA_Reel) Controle++;
                }
                else
                {
                    if (objePrix.No_Article != "")
                    {
                        if (PA != 0)
                        {
                            objePrix.PA_Reel = PA;
                        }
                        _ForcerMonnaies = false;
                    }
                    else
                    {
                        MessageErr(LoadPack.StringFormat("Il n'a pas de prix d'achat réel dans le magasin {0} pour l'article({0})", No_Article, ligneRec.No_Magasin));
                    }
                    
                }

                // Any active PAMP column counts as a change, even when the value equals the stored
                // one.
                InfoChamp fPamp = _InfoImportation[ChampDImportation.PAMP];
                if (fPamp.Actif)
                {
                    objePrix.Pamp = GetPrix(fPamp.ChampNumeric);
                    Controle++;
                }

                InfoChamp fPV = _InfoImportation[ChampDImportation.PV];
                if (fPV.Actif)
                {
                    // With PrixSup, the file price replaces the current one only when it is
                    // higher, compared after the same divide-by-100 scaling as GetPrix. Example:
                    // TypeDePrix on, file 1999, stored 25: 19.99 is not higher, so 25 is kept and
                    // adds nothing to Controle.
                    if (_InfoImportation[OptionImportion.PrixSup].TBool == TBool.False
                        || ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True ? fPV.ChampNumeric / 100 : fPV.ChampNumeric) > PV)
                    {
                        objePrix.Pv = GetPrix(fPV.ChampNumeric);
                        objePrix.Pvfile = GetPrix(fPV.ChampNumeric);
                    }
                    else
                    {
                        objePrix.Pv = PV;
                        objePrix.Pvfile = PV;
                    }
                    if (objePrix.Pv != PV) Controle++;
                }
                else
                {
                    if(objePrix.No_Article != "")
                        if (PV != 0)
                    {
                        objePrix.Pv = PV;
                    }
                }

                // Converts the prices with the store's currency object against _Monnaies, using
                // the user's decimal count; the "file" fields keep their values from before
                // conversion. The selling price is also rounded with the TypeArrondi option.
                if (_ForcerMonnaies)
                {
                    LMonnaies fMonnaieMagasin = RetourMonnaiesMagasin(ligneRec.No_Magasin, Source);
                    if (fPCF.Actif)
                    {
                        // Both purchase prices are converted whenever the catalogue price came
                        // from the file, whatever the source of PA_Reel.
                        objePrix.PCF = fMonnaieMagasin.ToConvert(objePrix.PCF, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
                        objePrix.PA_Reel = fMonnaieMagasin.ToConvert(objePrix.PA_Reel, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
                    }
                    else if (fPA.Actif)
                    {
                        objePrix.PA_Reel = fMonnaieMagasin.ToConvert(objePrix.PA_Reel, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
                    }

                    if (fPV.Actif)
                    {
                        TypeParametre.Arrondi arrondi = (TypeParametre.Arrondi)_InfoImportation[OptionImportion.TypeArrondi].Donnee;
                        objePrix.Pv = arrondi.Round(fMonnaieMagasin.ToConvert(objePrix.Pv, _Monnaies, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
                    }

                    if (fPamp.Actif)
                    {
                        objePrix.Pamp = fMonnaieMagasin.ToConvert(objePrix.Pamp, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
                    }
                }

                objePrix.Qte = Qte;

                // Unchanged sizes are dropped here; a LigneRec left with no sizes is skipped by
                // Enregistrement.
                if (Controle > 0 || _InfoImportation[OptionImportion.ForceLeBonDeChangementDePrix].TBool == TBool.True) ligneRec.Tailles.Add(No_Article, objePrix);
            }
            else
            {
                if(_InfoImportation[OptionImportion.CrontroleTaille].TBool == TBool.False)
                    MessageErr(LoadPack.StringFormat("Seconde entrée pour l'article ({0})", No_Article));
            }
        }




        /// <summary>
        /// Scales a file price. When TypeDePrix is on the file holds hundredths, so 1250 becomes
        /// 12.50; otherwise the value is returned unchanged.
        /// </summary>
        private decimal GetPrix(decimal p)
        {
            if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
            {
                return p / 100;
            }

            return p;
        }



        /// <summary>
        /// Resets progress to a single file-processing step and creates the line and tax caches
        /// that Import and Enregistrement use.
        /// </summary>
        protected override void Init(ProgressTraitment Source)
        {
            Source.Stats.ClearSteps();
            Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des changements de prix"), LoadPack.Translate("Traitement du fichier"), false));
            Source.Stats.Invalidate();

            IExtracteur.Message(LoadPack.Translate("Traitement des changements de prix"));

            _DicLignes = new Dictionary<string, LigneRec>();
            _Taxes = new Dictionary<string, LTaxes>();
        }

        /// <summary>
        /// Any counted error stops the run (_ToBeContinue false) with nothing written; otherwise
        /// writing happens here only in graphical mode.
        /// </summary>
        protected override void Fin(ProgressTraitment Source)
        {
            if (CptError != 0)
            {
                _ToBeContinue = false;
                return;
            }

            if (IExtracteur.Graphique) Enregistrement(Source);
        }

        /// <summary>
        /// Builds and writes the price-change movements from _DicLignes. The first pass makes one
        /// header per store and collection, one line per LigneRec and one detail per kept size, and
        /// caches taxes. The second pass writes the headers of each collection, reads back their
        /// internal numbers, writes the lines one criterion group at a time, then marks the headers
        /// as recorded and adds the control file.
        /// </summary>
        public override void Enregistrement(TemplateObjet.ProgressTraitment Source)
        {
            int i = 0;
            InfoChamp fMagasin = _InfoImportation[ChampDImportation.Magasin];
            InfoChamp fCollection = _InfoImportation[ChampDImportation.Collection];

            Dictionary<string, TEntMvt> Entetes = new Dictionary<string, TEntMvt>();
            Dictionary<string, List<TEntMvt>> Collections = new Dictionary<string, List<TEntMvt>>();
            Dictionary<TEntMvt, List<TLigMvt>> Lignes = new Dictionary<TEntMvt, List<TLigMvt>>();
            Dictionary<string, Dictionary<string, List<TLigMvt>>> assCollection_Critmod = new Dictionary<string, Dictionary<string, List<TLigMvt>>>();

            DescriptionChamp ChampLibelle = IExtracteur.InfoTables.ReturnObject("entmvt").Champs.ReturnObject("libelle");

            string CleMagasin = "";

            foreach (LigneRec ligneRec in _DicLignes.Values)
            {
                // Lines with no kept size had no price change and produce nothing.
                if (ligneRec.Tailles.Count == 0) continue;

                // A store or collection number that _AModifier rejects is resolved again from its
                // code; if that fails, the whole write stops before anything is sent.
                if (!_AModifier(ligneRec.No_Magasin) && fMagasin.Actif)
                {
                    ligneRec.No_Magasin = NoMagasin(Source, ligneRec.Magasin.Replace("'", "''"));

                    if (!_AModifier(ligneRec.No_Magasin))
                    {
                        MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini, le fichier est ignoré", ligneRec.Magasin.ToUpper()));
                        return;
                    }
                }
                if (!_AModifier(ligneRec.No_Collection) && fCollection.Actif)
                {
                    ligneRec.No_Collection = IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RCollection, ligneRec.Collection.Replace("'", "''"), _No_Param_Referencier));

                    if (!_AModifier(ligneRec.No_Collection))
                    {
                        MessageErr(LoadPack.StringFormat("Le code collection ({0}) n'est pas défini, le fichier est ignoré", ligneRec.Collection.ToUpper()));
                        return;
                    }
                }

                // Tax key; it is rebuilt before the size loop for SetTaxes.
                CleMagasin = String.Format("{0}-{1}", ligneRec.No_Magasin, ligneRec.No_Groupe_Taxe);
                TEntMvt objentMvt;
                if (!_Taxes.ContainsKey(CleMagasin))
                {
                    // Execute passes group, date and store, which readTaxes_RawTraitement reads
                    // back from ContextDatas in that order; the date is the voucher date without
                    // its time.
                    SQLDirectReader sqlDirecReader = new SQLDirectReader(IExtracteur.SqlConnection);
                    sqlDirecReader.RawTraitement += readTaxes_RawTraitement;
                    sqlDirecReader.Execute(Source, ligneRec.No_Groupe_Taxe, _DateBon.Date, ligneRec.No_Magasin);
                    LGroupe_Taxe GroupTaxe = (LGroupe_Taxe)sqlDirecReader.ContextReturnData;

                    _Taxes.Add(CleMagasin, GroupTaxe.Taxes);
                }

                // One header per store and collection; Collections groups the headers of one
                // collection so they are written together as one multi-store set.
                CleMagasin = String.Format("{0}-{1}", ligneRec.No_Magasin, ligneRec.No_Collection);
                objentMvt = null;
                if (!Entetes.ContainsKey(CleMagasin))
                {
                    objentMvt = new TEntMvt();
                    objentMvt.Date_Ent = _DateBon;
                    objentMvt.Flag_Type = TypeMvt.ChangementDePrix;
                    objentMvt.No_Collection = ligneRec.No_Collection;
                    objentMvt.No_Fournisseur = "%nil%";
                    objentMvt.No_Magasin = ligneRec.No_Magasin;
                    objentMvt.Libelle = ALaBonneTaille(LoadPack.StringFormat("Importation du fichier {0}", new FileInfo(_FileName).Name), ChampLibelle);

                    // With currency forcing the header records the file currency and, as Parite,
                    // one unit converted by the store's currency object against _Monnaies.
                    if (_ForcerMonnaies)
                    {
                        objentMvt.No_Double_Monnaie = _Monnaies.No_Interne;
                        LMonnaies MonnaiesMagasin = RetourMonnaiesMagasin(objentMvt.No_Magasin, Source);
                        objentMvt.Multi = true;
                        objentMvt.Parite = MonnaiesMagasin.ToConvert(1, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
                    }
                    // Headers are created with MAJ -1 and set to EC only after all their lines
                    // have been written.
                    objentMvt.MAJ = -1;
                    Entetes.Add(CleMagasin, objentMvt);

                    if (!Collections.ContainsKey(ligneRec.No_Collection))
                    {
                        List<TEntMvt> ObjentMvts = new List<TEntMvt>();
                        ObjentMvts.Add(objentMvt);
                        Collections.Add(ligneRec.No_Collection, ObjentMvts);
                    }
                    else
                    {
                        Collections[ligneRec.No_Collection].Add(objentMvt);
                    }
                }
                else
                {
                    objentMvt = Entetes[CleMagasin];
                }

                // Counts movement lines; the total becomes the length of the write progress step.
                i++;
                TLigMvt objligMvt = new TLigMvt();
                SCritMod critMod = new SCritMod();
                critMod.Pm = ligneRec.Pm;
                critMod.SetNo_Critmod(ligneRec.No_CritMod);
                critMod.ForceNew();

                objligMvt.SetCritMod(critMod);

                if (!Lignes.ContainsKey(objentMvt))
                {
                    List<TLigMvt> ligMvts = new List<TLigMvt>();
                    ligMvts.Add(objligMvt);
                    Lignes.Add(objentMvt, ligMvts);
                }
                else
                {
                    Lignes[objentMvt].Add(objligMvt);
                }

                // assCollection_Critmod maps a collection to "critmod-collection" keys and then to
                // lines; the same criterion priced in several stores gives several lines under one
                // key, all written in the same batch.
                CleMagasin = ligneRec.No_Collection;
                Dictionary<string, List<TLigMvt>> cCollection_Critmod = null;

                if (!assCollection_Critmod.ContainsKey(CleMagasin))
                {
                    cCollection_Critmod = new Dictionary<string, List<TLigMvt>>();
                    assCollection_Critmod.Add(CleMagasin, cCollection_Critmod);
                }
                else
                {
                    cCollection_Critmod = assCollection_Critmod[CleMagasin];
                }

                CleMagasin = String.Format("{0}-{1}", ligneRec.No_CritMod, ligneRec.No_Collection);
                if (!cCollection_Critmod.ContainsKey(CleMagasin))
                {
                    List<TLigMvt> liglMvts = new List<TLigMvt>();
                    liglMvts.Add(objligMvt);
                    cCollection_Critmod.Add(CleMagasin, liglMvts);
                }
                else
                {
                    cCollection_Critmod[CleMagasin].Add(objligMvt);
                }

                InfoChamp fPamp = _InfoImportation[ChampDImportation.PAMP];
                decimal Pamp = 0;
                // Reset to the tax key used by SetTaxes below.
                CleMagasin = String.Format("{0}-{1}", ligneRec.No_Magasin, ligneRec.No_Groupe_Taxe);

                foreach (structureTaille objPrix in ligneRec.Tailles.Values)
                {
                    Pamp = objPrix.Pamp;

                    TDetMvt objdetMvt = new TDetMvt();

                    // Existing article: the detail points to it and, for a Pm criterion, its PAMP
                    // is updated by internal number.
                    if (objPrix.No_Article != "")
                    {
                        objdetMvt.No_Article = objPrix.No_Article;

                        if (fPamp.Actif && ligneRec.Pm)
                        {
                            objdetMvt.AddInstructionsToRender(new InstUpdateNoInterne("article",
                                new Field[] { new Field("pamp", objPrix.Pamp) },
                                objdetMvt.No_Article));
                        }
                    }
                    else
                    {
                        // No article in the store: a new article is described with the prices to
                        // apply, and for a Pm criterion its PAMP is set by criterion, store and
                        // size.
                        RArticle Objarticle = new RArticle();
                        Objarticle.No_Critmod = ligneRec.No_CritMod;
                        Objarticle.No_LibTaille = objPrix.No_LibTaille;
                        Objarticle.No_Magasin = ligneRec.No_Magasin;
                        Objarticle.PA = objPrix.PA_Reel;
                        Objarticle.PA_HC = objPrix.PCF;
                        Objarticle.PVA = objPrix.Pv;
                        objdetMvt.SetArticle(Objarticle);

                        if (fPamp.Actif && ligneRec.Pm)
                        {
                            Objarticle.AddInstructionsToRender(new InstructionUpdateWithCondition("article",
                                new Field[] { new Field("pamp", Pamp) },
                                "no_critmod = '{0}' AND no_magasin = '{1}' AND no_libtaille = '{2}'",
                                    new Field("no_critmod", objligMvt.No_Critmod),
                                    new Field("no_magasin", objentMvt.No_Magasin),
                                    new Field("no_libtaille", objPrix.No_LibTaille)));
                        }
                    }

                    objdetMvt.No_LibTaille = objPrix.No_LibTaille;
                    objdetMvt.PA = objPrix.PA_Reel;
                    objdetMvt.PA_HC = objPrix.PCF;
                    objdetMvt.PV = objPrix.Pv;

                    // Second-currency columns take the prices as read from the file, and a
                    // TPaMonnaies record carries them in the file currency.
                    if (_ForcerMonnaies)
                    {

                        objdetMvt.PA2 = objPrix.PA_Reelfile;
                        objdetMvt.PA_HC2 = objPrix.PCFfile;
                        objdetMvt.PV2 = objPrix.Pvfile;

                        TPaMonnaies objpaMonnaies = new TPaMonnaies();
                        objpaMonnaies.No_Article = objdetMvt.No_Article;
                        objpaMonnaies.No_Monnaies = _Monnaies.No_Interne;
                        objpaMonnaies.Pa_HC = objdetMvt.PA_HC2;
                        objpaMonnaies.PaModif = objdetMvt.PA_HC2;
                        objpaMonnaies.PA = objdetMvt.PA2;
                        objdetMvt.PaMonnaies = objpaMonnaies;
                    }

                    objdetMvt.Qt_Liv = objPrix.Qte;
                    objdetMvt.SetTaxes(_Taxes[CleMagasin]);

                    objligMvt.DetMvts.Add(objdetMvt);
                }

                // For a non-Pm criterion, PAMP is set once for all its articles in the store,
                // using the Pamp of the last size enumerated; sizes holding 10 then 12 write 12.
                if (fPamp.Actif && !ligneRec.Pm)
                {
                    objligMvt.AddInstructionsToRender(new InstructionUpdateWithCondition("article",
                                new Field[] { new Field("pamp", Pamp) },
                                "no_critmod = '{0}' AND no_magasin = '{1}'",
                                    new Field("no_critmod", objligMvt.No_Critmod),
                                    new Field("no_magasin", objentMvt.No_Magasin)));
                }
            }

            Source.Stats.ClearSteps();
            Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des réceptions"), LoadPack.Translate("Ecriture dans la base"), true));
            Source.Stats.ChangeToStep(0, i);

            Source.Stats.Invalidate();

            // Each collection's headers are written as one set; the replicator returns one header
            // number, and the query below finds every header that shares its entmulti.
            foreach (List<TEntMvt> entMvts in Collections.Values)
            {
                TEntMvts objEntMvts = new TEntMvts();
                foreach (TEntMvt ObjEntMVt in entMvts)
                {
                    objEntMvts.Add(ObjEntMVt);
                }

                Instructions Instructions = objEntMvts.InstructionWrite();

                string No_Entmvt = IExtracteur.SendToReplicateur(Source, Instructions).ReturnNo_Interne("entmvt");

                SQLDirectReader readNoEntMvt = new SQLDirectReader(IExtracteur.SqlConnection, string.Format("SELECT DISTINCT e.no_magasin, e.no_entmvt, e.entmulti, e.code_ent, co.libelle FROM entmvt AS e LEFT JOIN collection AS co USING(no_collection) WHERE e.entmulti IN(SELECT entmulti FROM entmvt WHERE no_entmvt = '{0}')", No_Entmvt));
                readNoEntMvt.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readent_DatasTraitment);
                readNoEntMvt.Execute(Source);

                // readent_DatasTraitment returns [store to header number, entmulti]; each header
                // and its lines then get the number for their store.
                Dictionary<string, string> Nos_SubEntMvt = (Dictionary<string, string>)((object[])readNoEntMvt.ContextReturnDatas)[0];
                string No_entMulti = (string)((object[])readNoEntMvt.ContextReturnDatas)[1];

                foreach (TEntMvt ObjectEntMvt in entMvts)
                {
                    string No_SubEntMvt = Nos_SubEntMvt[ObjectEntMvt.No_Magasin];
                    ObjectEntMvt.SetNoInterne(No_SubEntMvt);
                    ObjectEntMvt.Entmulti = No_entMulti;

                    foreach (TLigMvt objLigMvt in Lignes[ObjectEntMvt])
                    {
                        objLigMvt.No_Entmvt = No_SubEntMvt;
                    }
                }

                objEntMvts.ForceNew();
                // All headers in this set share one collection, so the first one gives the
                // criterion groups to write.
                foreach (List<TLigMvt> ligMvts in assCollection_Critmod[objEntMvts[0].No_Collection].Values)
                {
                    foreach (TLigMvt ObjLigMvt in ligMvts)
                    {
                        // RetClassWrite finds the header by number; lines are attached, written,
                        // then detached so that the next group writes only its own lines.
                        objEntMvts.RetClassWrite(ObjLigMvt.No_Entmvt).LigMvts.Add(ObjLigMvt);
                        Source.Stats.CurrentNbMade++;
                    }
                    Instructions = objEntMvts.InstructionWrite();
                    IExtracteur.SendToReplicateur(Source, Instructions);

                    foreach (TEntMvt TEntMvt in objEntMvts)
                    {
                        TEntMvt.LigMvts.Clear();
                    }

                    objEntMvts.ForceNew();
                }

                // Last step for the set: every header is set to maj EC, and the control-file
                // instruction is sent with them.
                Instructions = new Instructions();
                foreach (TEntMvt ObjentMvt in objEntMvts)
                {
                    InstUpdateNoInterne instR = new InstUpdateNoInterne("entmvt",
                        new Field[] { new Field("maj", (int)EModeEnregistrement.EC) }, ObjentMvt.No_Interne);
                    Instructions.Add(instR);
                }

                Instructions.Add(AddControlFile());
                IExtracteur.SendToReplicateur(Source, Instructions);
            }
        }

        /// <summary>
        /// Runs inside the tax query: builds the tax group from the three values given to Execute
        /// and returns it through ContextReturnData.
        /// </summary>
        private void readTaxes_RawTraitement(SQLDirectReader Reader)
        {
            Reader.ContextReturnData = LGroupe_Taxe.CreateOnGroupe_Taxe((string)((object[])Reader.ContextDatas)[0], (DateTime)((object[])Reader.ContextDatas)[1], (string)((object[])Reader.ContextDatas)[2], Reader);
        }

        /// <summary>
        /// Reads every header that shares the entmulti: maps store (column 0) to header number
        /// (column 1), keeps entmulti (column 2), and logs each created voucher with its formatted
        /// code and collection label. A store that appears twice makes Add throw.
        /// </summary>
        private void readent_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            Dictionary<string, string> Nos_SubEntMvt = new Dictionary<string, string>();
            string No_EntMulti = "";
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                No_EntMulti = SqlDataResult.DataReader.GetString(2);
                Nos_SubEntMvt.Add(SqlDataResult.DataReader.GetString(0), SqlDataResult.DataReader.GetString(1));

                IExtracteur.Message(LoadPack.StringFormat("Création du bon de changements de prix N° {0} de la collection  {1}",
                    ProcedureFormatage.PCode(_UserParams, null, SqlDataResult.DataReader.GetInt64(3)),
                    SqlDataResult.DataReader.GetString(4)));
            }
            Reader.ContextReturnData = new object[] { Nos_SubEntMvt, No_EntMulti };
        }
    }
}
