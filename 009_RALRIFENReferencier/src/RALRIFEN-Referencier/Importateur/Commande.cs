/*
 * Imports a supplier order file and writes it to the database as purchase orders (headers, lines
 * and size details) through the replicator. Init resets the shared dictionaries and looks up the
 * supplier, then Import runs once per file line: it resolves the store, the barcode or model, the
 * prices and the quantity, and merges the result into _DicLignes. Fin stops the run if any error
 * was counted, otherwise it calls Enregistrement when the extractor is graphical. Enregistrement
 * turns _DicLignes into TEntCde/TLigCde/TDetCde objects, optionally matching existing orders by
 * tag so they are modified rather than created. It then writes headers per collection/date/tag
 * group, reads back their numbers, writes the lines batch by batch and finally marks each header
 * with maj = 2.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TemplateObjet;
using GestionBase;
using GestionBase.ClassWrite;
using LoadResources;
using RepGestionSQL;
using RepGestionBase.Replication;
using mellaNia.Common;
using mellaNia.Utilitaire;
using TemplateObjet.ParamsControl;
using static TemplateObjet.ParamsControl.TypeParametre;
using RepGestionBase;
using RepCommon;
using System.Drawing;

namespace mellaNia.Importateur
{
    /// <summary>
    /// Order-file importer built on Extracteur. It keeps per-run state in _DicLignes and _Taxes
    /// between the Import calls and Enregistrement, so Init must run before the first Import.
    /// </summary>
    public class ICommande : Extracteur
    {
        /// <summary>
        /// Data for one barcode of an order line. The plain price fields are the working values,
        /// which may be converted to the store currency. The *file fields keep the file's own
        /// values, only scaled by 100 when needed, and feed the second-currency prices.
        /// </summary>
        private class structureTaille
        {
            public string No_Article = "";
            public string No_LibTaille = "";
            public string Gencod = "";
            public decimal PCF;
            public decimal Pa_Reel;
            public decimal Pv;
            public decimal PARevient;
            public int Qte;
            public decimal PCFfile;
            public decimal Pvfile;
            public decimal Pa_Reelfile;
        }

        /// <summary>
        /// One order line group: one model criterion for a given store, collection, delivery date,
        /// order date and tag. Its sizes are merged from every file row that produces the same key.
        /// </summary>
        private class LigneCde
        {
            public bool Pm = false;
            public string No_CritMod = "";
            public bool AnnuleEnt = false;
            public bool AnnuleLig = false;
            public DateTime DateCde = DateTime.MinValue;
            public DateTime DatePrev = DateTime.MinValue;
            public string No_Magasin = "";
            public string No_Collection = "";
            public string No_Groupe_Taxe = "";
            public Dictionary<string, structureTaille> Tailles = new Dictionary<string, structureTaille>(); //clef = code gencod
            public string Magasin = "";
            public string Collection = "";
            public string Tag = "";
            public string TagPolaris = "";
            public string TagLigCde = "";
        }

        /// <summary>
        /// Filled in Init from param_referencier and copied onto every new order header.
        /// </summary>
        private string _No_Fournisseur = "";
        /// <summary>
        /// Keyed by the string built in Import from store, collection, criterion, both dates and
        /// the tags, so rows sharing that key merge into one group.
        /// </summary>
        private Dictionary<string, LigneCde> _DicLignes;
        private Dictionary<string, LTaxes> _Taxes;
        private TypeCde _TypeCde = TypeCde.Cde;
        private string _No_Magasin = "";
        /// <summary>
        /// Default order date when the file has no order date column; also the date used to load
        /// tax groups in Enregistrement.
        /// </summary>
        private DateTime _DateBon = DateTime.MinValue;
        /// <summary>
        /// Multiplier applied to the catalogue price to get the purchase price when the file has no
        /// real-cost column. For example, a PCF of 10 with a coefficient of 2 gives a PA of 20.
        /// </summary>
        private decimal _Coef_Pa = 1;
        /// <summary>
        /// Default expected delivery date when the file has no delivery date column; only its date
        /// part is used.
        /// </summary>
        private DateTime _DateRec = DateTime.MinValue;
        private string _No_Marque = "";

        /// <summary>
        /// Stores the order-level defaults used when the matching file columns are inactive. Builds
        /// the RModele that Import uses for model searches.
        /// </summary>
        public ICommande(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, string No_Magasin, DateTime DateBon, decimal Coef_Pa, DateTime DateRec, TypeCde TypeCde, bool ForcerMonnaies, string No_Monnaies)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, ForcerMonnaies, No_Monnaies)
        {
            _No_Magasin = No_Magasin;
            _DateBon = DateBon;
            _Coef_Pa = Coef_Pa;
            _DateRec = DateRec;
            _No_Marque = No_Marque;
            _TypeCde = TypeCde;
            // Built with the brand number; only used in Import to produce the WHERE clause of the
            // model search.
            _RModele = new RModele(this, No_Marque);
        }

        public override TImp TypeImport
        {
            get { return TImp.Commande; }
        }

        RModele _RModele;

        /// <summary>
        /// Handles one file line. It resolves the store, reads the barcode or model from the
        /// database and computes the group key. Prices and quantity are stored only for the first
        /// occurrence of a barcode in a group; later occurrences add to the quantity. A line whose
        /// store or code cannot be resolved is skipped after reporting, so it never reaches
        /// _DicLignes.
        /// </summary>
        protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
        {
            // Rounding rule, used only to round the sale price after a forced currency conversion.
            Arrondi arrondi = (Arrondi)_InfoImportation[OptionImportion.TypeArrondi].Donnee;
            LigneCde lignecde = new LigneCde();

            string codeerr = "";
            string codeerrcol = null;
            // Barcode read from the line. It is passed by ref to the model search, which may
            // change it, and it becomes the size key inside the group.
            string gencod = Gencod(Ligne, true);

            //Controle Magasin
            InfoChamp infchamp = _InfoImportation[ChampDImportation.Magasin];
            if (infchamp.Actif)
            {
                if (((TBool)_InfoImportation[OptionImportion.MagasinPolaris].TBool)==TBool.False)
                {
                    // _CalculNo resolves the store code, truncated to the size of the code_magasin
                    // column. When it returns an empty number, pending instructions in
                    // _Instructions are sent and cleared before the line is dropped.
                    lignecde.No_Magasin = _CalculNo(Source, ALaBonneTaille(infchamp.Champ, this.IExtracteur.InfoTables.ReturnObject("ref_magasin").Champs.ReturnObject("code_magasin")), _ErrMagasin, _RMagasin, ref _OpenMagasin, ref lignecde.Magasin, "ref_magasin", "code_magasin", LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref codeerr, null);
                    if (lignecde.No_Magasin == "")
                    {
                        _IExtracteur.SendToReplicateur(Source, _Instructions);
                        _Instructions.Clear();
                        return;
                    }
                }
                else
                {
                    // Alternative store lookup through NoMagasin. An empty result drops the line
                    // without flushing instructions.
                    lignecde.No_Magasin = NoMagasin(Source, ALaBonneTaille(infchamp.Champ, this.IExtracteur.InfoTables.ReturnObject("ref_magasin").Champs.ReturnObject("code_magasin")));
                    if (lignecde.No_Magasin == "")
                        return;
                }
            }
            else
            {
                lignecde.No_Magasin = _No_Magasin;
            }

            //Tag
            infchamp = _InfoImportation[ChampDImportation.EnteteCde];
            if (infchamp.Actif)
            {
                // Tag is lowercased and cut to the width of entcde.tag. With TagCle set, it is
                // replaced by the result of Ean13.CalculEan on that value.
                lignecde.Tag = ALaBonneTaille(infchamp.Champ.ToLower(), this.IExtracteur.InfoTables.ReturnObject("entcde").Champs.ReturnObject("tag"));
                if (_InfoImportation[OptionImportion.TagCle].TBool == TBool.True)
                {
                    lignecde.Tag = TemplateObjet.API.Ean13.CalculEan(lignecde.Tag);
                }
            }

            //Enteteidpolaris
            infchamp = _InfoImportation[ChampDImportation.EnteteCdePolaris];
            if (infchamp.Actif)
            {
                lignecde.TagPolaris = infchamp.Champ.ToLower();
            }

            //LigcdePolaris
            infchamp = _InfoImportation[ChampDImportation.LigCdePolaris];
            if (infchamp.Actif)
            {
                lignecde.TagLigCde = infchamp.Champ.ToLower();
            }

            //Annulation d'entête
            infchamp = _InfoImportation[ChampDImportation.AnnuleEntCde];
            if (infchamp.Actif)
            {
                // The cancel flags are true only when the lowercased field equals the configured
                // marker value.
                lignecde.AnnuleEnt = ((string)_InfoImportation[OptionImportion.AnnuleEntCde].Donnee == infchamp.Champ.ToLower());
            }

            //Annulationde ligne
            infchamp = _InfoImportation[ChampDImportation.AnnuleLigCde];
            if (infchamp.Actif)
            {
                lignecde.AnnuleLig = ((string)_InfoImportation[OptionImportion.AnnuleLigCde].Donnee == infchamp.Champ.ToLower());
            }

            string req = "";
            // Both queries return the same seven columns in the order readGencode_DatasTraitment
            // expects: critmod, libtaille, article, tax group, pa_hc, pva, pm. The model search
            // goes through article in the store. The barcode search goes through the code table
            // and left-joins article, so a known size with no article in this store still returns
            // a row with a null article.
            if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
            {
                req = string.Format("SELECT a.no_critmod, a.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm FROM article AS a LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1) LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2) LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3) LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4) WHERE a.no_magasin = '{0}' AND {1}", lignecde.No_Magasin, _RModele.RetourWhere(Source, Cpt, Ligne, ref gencod, false));
            }
            else
            {
                // Single quotes in the barcode are doubled so it stays inside the SQL literal.
                req = string.Format("SELECT cc.no_critmod, cc.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm FROM code AS c LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = '{0}') LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) WHERE c.code = '{1}' AND {2}", lignecde.No_Magasin, gencod.Replace("'", "''"), RepCommon.ConditionCode.RetourWhereArticle("c"));
            }

            SQLDirectReader readGencod = new SQLDirectReader(this.IExtracteur.SqlConnection, req);
            readGencod.DatasTraitment += readGencode_DatasTraitment;
            readGencod.Execute(Source);

            // ContextReturnData is reset to null by the reader handler and only set when a row is
            // read, so null means neither the code nor the model exists.
            if ((readGencod.ContextReturnData == null))
            {
                MessageErr(LoadPack.StringFormat("Le code ou le modèle ({0}) n'existe pas dans la base", gencod.Split('-')[0]));
                return;
            }

            // Columns 0, 3 and 6 of the last row read: criterion, tax group and the pm flag. The
            // pm flag is false when no article row exists.
            lignecde.No_CritMod = (string)(((object[])readGencod.ContextReturnDatas)[0]);
            lignecde.No_Groupe_Taxe = (string)(((object[])readGencod.ContextReturnDatas)[3]);
            lignecde.Pm = (bool)(((object[])readGencod.ContextReturnDatas)[6]);

            //Controle collection si tag collection correspond sinon
            infchamp = _InfoImportation[ChampDImportation.Collection];
            if (infchamp.Actif)
            {
                // Uses its own error code variable, separate from the store's, so a collection
                // error does not reuse the store error state.
                lignecde.No_Collection = _CalculNo(Source, ALaBonneTaille(infchamp.Champ, this.IExtracteur.InfoTables.ReturnObject("ref_collection").Champs.ReturnObject("code_collection")), _ErrCollection, _RCollection, ref _OpenCollection, ref lignecde.Collection, "ref_collection", "code_collection", LoadPack.Translate("Le code collection ({0}) n'est pas défini"), ref codeerrcol, null);

            }
            else
            {
                lignecde.No_Collection = _No_Collection;
            }

            //ldate livraison prévu
            infchamp = _InfoImportation[ChampDImportation.DateLivPre];
            // A date that fails to parse is reported and leaves DatePrev at DateTime.MinValue
            // instead of stopping the line.
            if (infchamp.Actif)
            {
                try
                {
                    lignecde.DatePrev = DeFormatDate(infchamp.Champ, OptionImportion.TypeDate);
                }
                catch
                {
                    MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", infchamp.Champ));
                }
            }
            else
            {
                // Only the date part of the reception date is kept, so rows without the column
                // share the same key value.
                lignecde.DatePrev = this._DateRec.Date;
            }

            //date de commande
            infchamp = _InfoImportation[ChampDImportation.DateCde];
            if (infchamp.Actif)
            {
                try
                {
                    lignecde.DateCde = DeFormatDate(infchamp.Champ, OptionImportion.TypeDate);
                }
                catch
                {
                    MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", infchamp.Champ));
                }
            }
            else
            {
                lignecde.DateCde = this._DateBon;
            }

            // Group key. Rows with identical store, collection, criterion, short-format delivery
            // and order dates, header tag (the EnteteCdePolaris field when active, else Tag) and
            // line tag end up in one LigneCde. The short date format follows the current culture.
            string sleligncde = string.Format("'{0}-{1}-{2}-{3:d}-{4:d}-{5}-{6}", lignecde.No_Magasin, lignecde.No_Collection, lignecde.No_CritMod, lignecde.DatePrev, lignecde.DateCde, _InfoImportation[ChampDImportation.EnteteCdePolaris].Actif ? lignecde.TagPolaris : lignecde.Tag, lignecde.TagLigCde);

            // The first row of a key decides the group's dates, flags and pm value. For later rows
            // the freshly built lignecde is replaced by the stored one, and their own flags are
            // dropped.
            if (!_DicLignes.ContainsKey(sleligncde))
            {
                _DicLignes.Add(sleligncde, lignecde);
            }
            else
            {
                lignecde = _DicLignes[sleligncde];
            }


            // A barcode seen for the first time in this group gets a full price structure. A
            // repeated barcode only adds its quantity and is reported as an error.
            if (!lignecde.Tailles.ContainsKey(gencod))
            {
                structureTaille st = new structureTaille();
                st.No_Article = (string)(((object[])readGencod.ContextReturnDatas)[2]);
                st.No_LibTaille = (string)(((object[])readGencod.ContextReturnDatas)[1]);


                //prix achat catalogue                
                InfoChamp ic = _InfoImportation[ChampDImportation.PA];
                // Catalogue price comes from the file column when active. Otherwise it comes from
                // the article's pa_hc when an article exists and that price is non-zero. With no
                // article it is reported. An existing article whose pa_hc is 0 leaves PCF at 0
                // without a message.
                if (ic.Actif)
                {
                    st.PCF = ic.ChampNumeric;
                    st.PCFfile = st.PCF;
                    st.Pa_Reel = st.PCF;
                    st.Pa_Reelfile = st.PCF;
                }
                else if (st.No_Article != "")
                {
                    // Index 4 is the article's pa_hc, set to 0 by the reader when no article row
                    // exists.
                    if ((decimal)(((object[])readGencod.ContextReturnDatas)[4]) != 0)
                    {
                        st.PCF = (decimal)(((object[])readGencod.ContextReturnDatas)[4]);
                        st.Pa_Reel = (decimal)(((object[])readGencod.ContextReturnDatas)[4]);
                    }
                }
                else
                {
                    this.MessageErr(LoadPack.StringFormat("Il n'a pas de prix d'achat catalogue dans le magasin {0} pour le gencod({0})", gencod, lignecde.No_Magasin));
                }

                //prix de revient                
                ic = _InfoImportation[ChampDImportation.PA_Reel];
                // A real-cost column overrides the Pa_Reel value just copied from the catalogue
                // price.
                if (ic.Actif)
                {
                    st.Pa_Reel = ic.ChampNumeric;
                    st.Pa_Reelfile = st.Pa_Reel;
                }
                else if (st.No_Article != "")
                {
                    if ((decimal)(((object[])readGencod.ContextReturnDatas)[4]) != 0)
                    {
                        st.Pa_Reel = (decimal)(((object[])readGencod.ContextReturnDatas)[4]);
                    }
                }
                else
                {
                    this.MessageErr(LoadPack.StringFormat("Il n'a pas de prix d'achat catalogue dans le magasin {0} pour le gencod({0})", gencod, lignecde.No_Magasin));
                }

                //Prix de Vente
                ic = _InfoImportation[ChampDImportation.PV];
                if (ic.Actif)
                {
                    st.Pv = ic.ChampNumeric;
                    st.Pvfile = st.Pv;
                }
                else if (st.No_Article != "")
                {
                    if ((decimal)(((object[])readGencod.ContextReturnDatas)[5]) != 0)
                    {
                        st.Pv = (decimal)(((object[])readGencod.ContextReturnDatas)[5]);
                    }
                }
                else
                {
                    this.MessageErr(LoadPack.StringFormat("Il n'a pas de prix de vente dans le magasin {0} pour le gencod({0})", gencod, lignecde.No_Magasin));
                }


                // Forcer l'integration des prix pour etre en mult par 100
                if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
                {
                    if (_InfoImportation[ChampDImportation.PA].Actif)
                    {
                        st.PCF = (st.PCF / 100);
                        st.PCFfile = (st.PCFfile / 100);
                        st.Pa_Reel = (st.Pa_Reel / 100);
                        st.Pa_Reelfile = (st.Pa_Reelfile / 100);
                    }
                    else if (_InfoImportation[ChampDImportation.PA_Reel].Actif)
                    {
                        st.Pa_Reel = (st.Pa_Reel / 100);
                        st.Pa_Reelfile = (st.Pa_Reelfile / 100);
                    }

                    if (_InfoImportation[ChampDImportation.PV].Actif)
                    {
                        st.Pv = (st.Pv / 100);
                        st.Pvfile = (st.Pvfile / 100);
                    }
                }

                //si on force, on chope les monnaies de la devise magasin
                if (_ForcerMonnaies)
                {
                    LMonnaies mnaies = RetourMonnaiesMagasin(lignecde.No_Magasin, Source);
                    if (_InfoImportation[ChampDImportation.PA].Actif)
                    {
                        st.PCF = mnaies.ToConvert(st.PCF, this._Monnaies, _UserParams.LocalComportement.TailleDecimal);
                        st.Pa_Reel = mnaies.ToConvert(st.Pa_Reel, this._Monnaies, _UserParams.LocalComportement.TailleDecimal);
                    }
                    else if (_InfoImportation[ChampDImportation.PA_Reel].Actif)
                    {
                        st.Pa_Reel = mnaies.ToConvert(st.Pa_Reel, this._Monnaies, _UserParams.LocalComportement.TailleDecimal);
                    }

                    if (_InfoImportation[ChampDImportation.PV].Actif)
                    {
                        // The converted sale price is also passed through the import's rounding
                        // rule.
                        st.Pv = arrondi.Round(mnaies.ToConvert(st.Pv, this._Monnaies, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
                    }
                }


                ic = _InfoImportation[ChampDImportation.Qte];
                // Quantity stays 0 when the column is inactive or empty on this row.
                if (ic.Actif && ic.Champ != "")
                {
                    st.Qte = ic.ChampInt;

                }

                // The barcode is registered only after all prices are set, so a barcode present in
                // Tailles always has its prices.
                lignecde.Tailles.Add(gencod, st);
            }
            else
            {
                // The first row's prices stay in force; only the quantity is summed.
                this.MessageErr(LoadPack.StringFormat("Seconde entrée pour le gencod ({0})", gencod));

                InfoChamp ic = _InfoImportation[ChampDImportation.Qte];
                if (ic.Actif && ic.Champ != "")
                {
                    lignecde.Tailles[gencod].Qte += ic.ChampInt;
                }
            }
        }

        /// <summary>
        /// Reads every row of the barcode or model query and keeps only the last one in
        /// ContextReturnData as an object array. It starts from null so Import can detect an empty
        /// result.
        /// </summary>
        private void readGencode_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            Reader.ContextReturnData = null;

            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();

                string cr = SqlDataResult.DataReader.GetString(0);
                string tc = SqlDataResult.DataReader.GetString(1);
                string gt = SqlDataResult.DataReader.GetString(3);
                decimal ENPF = 0;
                decimal ppv = 0;
                bool pm = false;
                string np = "";

                // A null article column means the size has no article in this store. The article
                // number stays empty and the prices and pm stay at 0 and false, which is what
                // Import relies on to choose between file prices and errors.
                if (!SqlDataResult.DataReader.IsDBNull(2))
                {
                    np = SqlDataResult.DataReader.GetString(2);
                    ENPF = SqlDataResult.DataReader.GetDecimal(4);
                    pm = SqlDataResult.DataReader.GetBoolean(6);
                    if (!SqlDataResult.DataReader.IsDBNull(5))
                    {
                        ppv = SqlDataResult.DataReader.GetDecimal(5);
                    }
                }

                // Array order: critmod, libtaille, article, tax group, pa_hc, pva, pm. This
                // differs from the query column order, so indices 1 and 2 are read by Import as
                // libtaille and article.
                Reader.ContextReturnData = new object[] { cr, tc, np, gt, ENPF, ppv, pm };
            }
        }

        /// <summary>
        /// Sets up the single progress step and resets the per-run dictionaries, so a second run on
        /// the same instance does not reuse earlier groups or taxes.
        /// </summary>
        protected override void Init(ProgressTraitment Source)
        {
            Source.Stats.ClearSteps();
            Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des commandes"), LoadPack.Translate("Traitement du fichier"), false));
            Source.Stats.Invalidate();
            this.IExtracteur.Message(LoadPack.Translate(("Traitement des commandes")));

            _DicLignes = new Dictionary<string, LigneCde>();
            _Taxes = new Dictionary<string, LTaxes>(); //clef No_Magasin-No_Groupe_Taxe
            // Supplier number of the import parameter set; every header created in Enregistrement
            // uses it.
            _No_Fournisseur = this.IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_fournisseur FROM param_referencier WHERE no_param_referencier = '{0}'", _No_Param_Referencier));
        }

        /// <summary>
        /// Any error counted during Import blocks the whole write and sets _ToBeContinue to false.
        /// </summary>
        protected override void Fin(ProgressTraitment Source)
        {
            if (this.CptError != 0)
            {
                this._ToBeContinue = false;
                return;
            }


            if (_IExtracteur.Graphique)
            {
                Enregistrement(Source);
            }
        }

        /// <summary>
        /// Builds and writes the orders from _DicLignes. Headers are keyed per store. They are
        /// grouped across stores by collection, order date and tag, so one TEntCdes holds all
        /// stores of the same order and the headers share an entmulti number. Lines are grouped the
        /// same way for batch writing. Details are merged per size within each line. With ModifCde
        /// set, existing headers, lines and details are looked up so their numbers and quantities
        /// are reused.
        /// </summary>
        public override void Enregistrement(ProgressTraitment Source)
        {
            ContexteMetier CM = this.IExtracteur.CreateContexteMetier(Source);
            int nb = 0;
            InfoChamp infmag = this._InfoImportation[ChampDImportation.Magasin];
            InfoChamp infcol = this._InfoImportation[ChampDImportation.Collection];

            // Header per store-collection-date-tag key; finds the header for later groups of the
            // same order.
            Dictionary<string, TEntCde> dicEntCdes = new Dictionary<string, TEntCde>();
            // Headers grouped by collection-date-tag regardless of store; each list is written as
            // one multi-store order.
            Dictionary<string, List<TEntCde>> dicEntCdesetSynthese = new Dictionary<string, List<TEntCde>>();
            // Lines belonging to each header, used to set their No_EntCde once header numbers are
            // known.
            Dictionary<TEntCde, List<TLigCde>> dicLigCdes = new Dictionary<TEntCde, List<TLigCde>>();
            // For each collection-date-tag key, line lists grouped by criterion, dates, collection
            // and tag; each inner list becomes one write batch.
            Dictionary<string, Dictionary<string, List<TLigCde>>> dicSynthese = new Dictionary<string, Dictionary<string, List<TLigCde>>>();
            // Tag used for each header, so the collection-date-tag key can be rebuilt in the write
            // phase.
            Dictionary<TEntCde, string> dicTagSynthese = new Dictionary<TEntCde, string>();

            InfoTable infotable = this.IExtracteur.InfoTables.ReturnObject("entcde");
            DescriptionChamp desclib = infotable.Champs.ReturnObject("libelle");
            DescriptionChamp desctag = infotable.Champs.ReturnObject("tag");
            InfoChamp infidentcdepolaris = this._InfoImportation[ChampDImportation.EnteteCdePolaris];
            InfoChamp infpaR = this._InfoImportation[ChampDImportation.PA_Reel];

            // Each LigneCde produces exactly one TLigCde and, per distinct size, one TDetCde.
            foreach (LigneCde lignecde in _DicLignes.Values)
            {
                if (lignecde.Tailles.Count != 0)
                {
                    //Check mag
                    if (!_AModifier(lignecde.No_Magasin) && infmag.Actif)
                    {
                        //si on passe avec le magasin en contexte metier qui est le nomrmal
                        //mais si on a aussi le magasin dans le fichier on regarde si il existe
                        //si il existe, il existera aussi sur les type collection et options
                        //sinon, on ignore le fichier
                        lignecde.No_Magasin = NoMagasin(Source, lignecde.Magasin);
                        if (!_AModifier(lignecde.No_Magasin))
                        {
                            MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini, le fichier est ignoré", lignecde.Magasin.ToUpper()));
                            return;
                        }
                    }

                    //Check collection
                    if (!_AModifier(lignecde.No_Collection) && infcol.Actif)
                    {
                        //si on passe avec la collection en contexte metier qui est le nomrmal
                        //mais si on a aussi la collection dans le fichier on regarde si elle existe
                        //si elle existe, elle existera sur les type collection du RRefManque
                        //sinon, on ignore le fichier
                        lignecde.No_Collection = this.IExtracteur.DonneeMoiLeNoDe(Source, string.Format(_RCollection, lignecde.Collection.Replace("'", "''"), this._No_Param_Referencier));
                        // A collection that still does not resolve aborts the whole method with
                        // return, so no header from this run reaches the write phase below.
                        if (!_AModifier(lignecde.No_Collection))
                        {
                            MessageErr(LoadPack.StringFormat("Le code collection ({0}) n'est pas défini, le fichier est ignoré", lignecde.Collection.ToUpper()));
                            return;
                        }
                    }

                    //Taxes
                    string sdictoken = string.Format("{0}-{1}", lignecde.No_Magasin, lignecde.No_Groupe_Taxe);
                    // Taxes are cached per store and tax group and loaded once, at the date part
                    // of _DateBon. The same key later selects the taxes applied to each detail.
                    if (!_Taxes.ContainsKey(sdictoken))
                    {
                        LGroupe_Taxe taxe = null;

                        SQLDirectReader readGpTaxe = new SQLDirectReader(this.IExtracteur.SqlConnection);
                        readGpTaxe.RawTraitement += delegate(SQLDirectReader Reader)
                                                    {
                                                        taxe = LGroupe_Taxe.CreateOnGroupe_Taxe(lignecde.No_Groupe_Taxe, this._DateBon.Date, lignecde.No_Magasin, Reader);
                                                    };

                        readGpTaxe.Execute(Source);

                        _Taxes.Add(sdictoken, taxe.Taxes);
                    }

                    // Header key. Unlike the Import key it leaves out criterion, delivery date and
                    // line tag, so several line groups share one header.
                    string sDic = string.Format("{0}-{1}-{2:d}-{3}", lignecde.No_Magasin, lignecde.No_Collection, lignecde.DateCde, infidentcdepolaris.Actif ? lignecde.TagPolaris : lignecde.Tag);
                    TEntCde entcde = null;

                    Dictionary<string, List<TLigCde>> dicLigcde; //cle No_critmod-PrNet

                    if (!dicEntCdes.ContainsKey(sDic))
                    {
                        entcde = new TEntCde();
                        // When the real cost comes from the file the coefficient is 1, since PA is
                        // then taken directly from Pa_Reel.
                        if (!infpaR.Actif)
                        {
                            entcde.Coef_Pa = _Coef_Pa;
                        }
                        else
                        {
                            entcde.Coef_Pa = 1;
                        }
                        entcde.Date_Ent = lignecde.DateCde;
                        entcde.Flag_Type = this._TypeCde;
                        entcde.No_Collection = lignecde.No_Collection;
                        entcde.No_Fournisseur = _No_Fournisseur;
                        entcde.No_Magasin = lignecde.No_Magasin;
                        entcde.Libelle = ALaBonneTaille(LoadPack.StringFormat("Importation du fichier {0}", new System.IO.FileInfo(this._FileName).Name), desclib);
                        // MAJ starts at -1 and is set to 2 by the last batch of the write phase,
                        // after the header's lines have been sent.
                        entcde.MAJ = -1;
                        entcde.Tag = this.ALaBonneTaille(lignecde.Tag, desctag);

                        //cas de modif du bon si il existe dans la table identcdePolaris
                        if (((TBool)_InfoImportation[OptionImportion.ModifCde].Donnee) == TBool.True)
                        {
                            //check dans entcde la table si le tag correspond
                            string reqEntCde = "";
                            if (infidentcdepolaris.Actif)
                            {
                                // With the EnteteCdePolaris field active, the header is found by
                                // code_ent, using the value packed by _ForamtTag. Otherwise it is
                                // found by the plain tag, and only when the tag is not empty.
                                reqEntCde = string.Format("SELECT no_entcde, no_fournisseur, no_magasin, code_ent, entmulti, no_collection, libelle FROM entcde WHERE code_ent = '{0}'", _ForamtTag(CM, lignecde.TagPolaris, (string)(_InfoImportation[OptionImportion.FormatCodeEnteteCde].Donnee)).Replace("'", "''"));
                            }
                            else if (entcde.Tag != "")
                            {
                                reqEntCde = string.Format("SELECT no_entcde, no_fournisseur, no_magasin, code_ent, entmulti, no_collection, libelle  FROM entcde WHERE tag = '{0}'", entcde.Tag.Replace("'", "''"));
                            }

                            if (reqEntCde != "")
                            {
                                List<string> enttag = new List<string>();

                                SQLDirectReader readEntCde = new SQLDirectReader(_IExtracteur.SqlConnection, reqEntCde);
                                // Copies the existing header's number, code, entmulti, collection
                                // and non-empty label onto the new header. A different supplier or
                                // store stops reading at that row with an error. More than one
                                // match, or none while cancelling quantities (Qte_Ann), is
                                // reported as an error.
                                readEntCde.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    int cpt = 0;
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Reader.CancelCheck();
                                        cpt++;
                                        //controle au cas ou le tag choisit correspondrait a differentes commandes
                                        //fournisseur donc exclusif et magasin donc exclusif!!!

                                        if (entcde.No_Fournisseur != SqlDataResult.DataReader.GetString(1))
                                        {
                                            MessageErr(LoadPack.StringFormat("Le fournisseur n'est pas le même que la commande du tag {0}", entcde.Tag.ToUpper()));
                                            return;
                                        }
                                        if (entcde.No_Magasin != SqlDataResult.DataReader.GetString(2))
                                        {
                                            MessageErr(LoadPack.StringFormat("Le magasin n'est pas le même que la commande du tag {0}", entcde.Tag.ToUpper()));
                                            return;
                                        }

                                        entcde.SetNoInterne(SqlDataResult.DataReader.GetString(0));
                                        entcde.Code_Ent = SqlDataResult.DataReader.GetString(3);
                                        entcde.Entmulti = SqlDataResult.DataReader.GetString(4);
                                        entcde.No_Collection = SqlDataResult.DataReader.GetString(5);
                                        if (SqlDataResult.DataReader.GetString(6) != "")
                                        {
                                            entcde.Libelle = SqlDataResult.DataReader.GetString(6);
                                        }

                                        enttag.Add(SqlDataResult.DataReader.GetString(0));
                                    }

                                    if (cpt > 1)
                                    {
                                        MessageErr(LoadPack.StringFormat("Il y a plus d'une entête de commande pour le  tag {0}", entcde.Tag.ToUpper()));
                                        return;
                                    }
                                    else if (cpt == 0 && (TBool)_InfoImportation[OptionImportion.Qte_Ann].Donnee == TBool.True)
                                    {
                                        MessageErr(LoadPack.StringFormat("Impossible de trouver la commande pour le  tag {0} pour l'annulation", entcde.Tag.ToUpper()));
                                        return;
                                    }
                                };

                                readEntCde.Execute(Source);

                                // Every matched header number is loaded into an ActionCde, which
                                // gets SetAction(true) and is saved before the new data is built.
                                if (enttag.Count > 0)
                                {
                                    norteRo.Metier.ActionCde acde = new norteRo.Metier.ActionCde();
                                    acde.Load(_IExtracteur.CreateContexteMetier(Source), enttag);
                                    acde.SetAction(true);
                                    acde.Sauvegarde(_IExtracteur.CreateContexteMetier(Source), false);
                                }
                            }
                        }

                        // Registered on first sight only, so each header appears once in the
                        // synthesis list and once in the tag map.
                        dicEntCdes.Add(sDic, entcde);
                        dicTagSynthese.Add(entcde, infidentcdepolaris.Actif ? lignecde.TagPolaris : lignecde.Tag);

                        // Key without the store, grouping the same order across stores for the
                        // multi-store write.
                        sDic = string.Format("{0}-{1:d}-{2}", lignecde.No_Collection, lignecde.DateCde, infidentcdepolaris.Actif ? lignecde.TagPolaris : lignecde.Tag);

                        if (!dicEntCdesetSynthese.ContainsKey(sDic))
                        {
                            List<TEntCde> ldictoken = new List<TEntCde>();
                            ldictoken.Add(entcde);
                            dicEntCdesetSynthese.Add(sDic, ldictoken);
                        }
                        else
                        {
                            dicEntCdesetSynthese[sDic].Add(entcde);
                        }
                    }
                    else
                    {
                        entcde = dicEntCdes[sDic];
                    }

                    // Counts line groups; used as the total of the writing progress step.
                    nb++;


                    TLigCde ligcde = new TLigCde();
                    ligcde.No_Critmod = lignecde.No_CritMod;
                    ligcde.Date_Liv = lignecde.DatePrev;

                    if (!dicLigCdes.ContainsKey(entcde))
                    {
                        List<TLigCde> ldictok = new List<TLigCde>();
                        ldictok.Add(ligcde);
                        dicLigCdes.Add(entcde, ldictok);
                    }
                    else
                    {
                        dicLigCdes[entcde].Add(ligcde);
                    }

                    //gestion de modif de lignecde si existe dans table identcdePolaris
                    if (((TBool)_InfoImportation[OptionImportion.ModifCde].Donnee) == TBool.True && entcde.ReadOk())
                    {
                        //check dans entcde la table si le tag correspond
                        InfoChamp ics = _InfoImportation[ChampDImportation.LigCdePolaris];
                        string reqLigCde = "";
                        if (ics.Actif)
                        {
                            //cas poplaris
                            if (((TBool)_InfoImportation[OptionImportion.NumTagLigne].Donnee) == TBool.True)
                            {
                                // With NumTagLigne, the line tag is compared to code_ligne shifted
                                // right by 14, the counter part of the value packed by _ForamtTag.
                                // For example, 81923 >> 14 = 5.
                                reqLigCde = string.Format("SELECT no_ligcde, code_ligne, no_critmod, ligmulti FROM ligcde WHERE no_entcde = {0} AND (code_ligne >> 14) = {1}", entcde.No_Interne, lignecde.TagLigCde);
                            }
                            else
                            {
                                reqLigCde = string.Format("SELECT no_ligcde, code_ligne, no_critmod, ligmulti FROM ligcde WHERE no_entcde = {0} AND code_ligne = {1}", entcde.No_Interne, _ForamtTag(CM, lignecde.TagLigCde, (string)(_InfoImportation[OptionImportion.FormatCodeEnteteCde].Donnee)));
                            }
                        }
                        else
                        {
                            // Without a line tag, the existing line is found by criterion. With
                            // CritModCde it must also have the same delivery date.
                            reqLigCde = string.Format("SELECT no_ligcde, code_ligne, no_critmod, ligmulti FROM ligcde WHERE no_entcde = {0} AND no_critmod = {1}", entcde.No_Interne, lignecde.No_CritMod);
                            //critmod + date de liv
                            if (((TBool)_InfoImportation[OptionImportion.CritModCde].Donnee) == TBool.True)
                            {
                                reqLigCde += string.Format(" AND date_liv = '{0}'", RepCommon.StringSQL.FormatSQLDate(lignecde.DatePrev));
                            }
                        }

                        if (reqLigCde != "")
                        {
                            SQLDirectReader readLigCde = new SQLDirectReader(_IExtracteur.SqlConnection, reqLigCde);
                            // A row with a different criterion stops reading; it is only reported
                            // in line-tag mode. A matching row gives the line its number, code and
                            // ligmulti. More than one row is an error, and so is none while
                            // cancelling quantities.
                            readLigCde.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                {
                                    int cpt = 0;
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        Reader.CancelCheck();
                                        cpt++;
                                        //controle au cas ou le tag choisit correspondrait a differentes commandes
                                        //fournisseur donc exclusif et magasin donc exclusif!!!

                                        if (ligcde.No_Critmod != SqlDataResult.DataReader.GetString(2))
                                        {
                                            if (ics.Actif)
                                            {
                                                MessageErr(LoadPack.StringFormat("Le critmod n'est pas le même que la ligne commande du tag {0}", lignecde.TagLigCde.ToUpper()));
                                            }
                                            return;
                                        }

                                        ligcde.SetNoInterne(SqlDataResult.DataReader.GetString(0));
                                        ligcde.Code_Ligne = SqlDataResult.DataReader.GetString(1);
                                        ligcde.Ligmulti = SqlDataResult.DataReader.GetString(3);
                                    }


                                    if (cpt > 1)
                                    {
                                        if (ics.Actif)
                                        {
                                            MessageErr(LoadPack.StringFormat("Il y a plus d'une ligne de commande pour le  tag {0}", lignecde.TagLigCde.ToUpper()));
                                        }
                                        else
                                        {
                                            MessageErr(LoadPack.StringFormat("Il y a plus d'une ligne de commande pour le critère {0}", lignecde.No_CritMod));
                                        }
                                        return;
                                    }
                                    else if (cpt == 0 && (TBool)_InfoImportation[OptionImportion.Qte_Ann].Donnee == TBool.True)
                                    {
                                        MessageErr(LoadPack.StringFormat("Il y a plus d'une ligne de commande pour l'annulation pour le critère {0}", lignecde.No_CritMod));
                                        return;
                                    }
                                };

                            readLigCde.Execute(Source);
                        }
                    }

                    //le dic d'entête synthese
                    sDic = string.Format("{0}-{1:d}-{2}", entcde.No_Collection, lignecde.DateCde, infidentcdepolaris.Actif ? lignecde.TagPolaris : lignecde.Tag);
                    if (!dicSynthese.ContainsKey(sDic))
                    {
                        dicLigcde = new Dictionary<string, List<TLigCde>>();
                        dicSynthese.Add(sDic, dicLigcde);
                    }
                    else
                    {
                        dicLigcde = dicSynthese[sDic];
                    }

                    //le dic des lignes synthèses
                    sDic = string.Format("{0}-{1:d}-{2:d}-{3}-{4}", lignecde.No_CritMod, lignecde.DateCde, lignecde.DatePrev, lignecde.No_Collection, infidentcdepolaris.Actif ? lignecde.TagPolaris : lignecde.Tag);
                    if (!dicLigcde.ContainsKey(sDic))
                    {
                        List<TLigCde> lsTLgcde = new List<TLigCde>();
                        lsTLgcde.Add(ligcde);
                        dicLigcde.Add(sDic, lsTLgcde);
                    }
                    else
                    {
                        dicLigcde[sDic].Add(ligcde);
                    }


                    //le dic de synthese de detail qui permet seulement d'avoir le no_libtaille             
                    sDic = string.Format("{0}-{1}", lignecde.No_Magasin, lignecde.No_Groupe_Taxe);
                    // Details are merged by size number, so several barcodes resolving to the same
                    // size become one detail with summed quantity.
                    Dictionary<string, TDetCde> dicDetail = new Dictionary<string, TDetCde>();

                    //details
                    foreach (structureTaille stTaille in lignecde.Tailles.Values)
                    {
                        //le detail synthese
                        string sldic = string.Format("{0}", stTaille.No_LibTaille);
                        if (dicDetail.ContainsKey(sldic))
                        {
                            // Later barcodes of the same size add to the quantity. When an
                            // existing detail was loaded below, that quantity already holds the
                            // database value.
                            dicDetail[sldic].Qt_Cde += stTaille.Qte;
                        }
                        else
                        {
                            TDetCde det = new TDetCde();
                            dicDetail.Add(sldic, det);


                            // A size with no article in the store gets a new RArticle with the
                            // computed prices instead of an article number.
                            if (stTaille.No_Article != "")
                            {
                                //cas normal
                                det.No_Article = stTaille.No_Article;
                                det.Qt_Cde += stTaille.Qte;
                            }
                            else
                            {
                                //c u'un article en plus
                                RArticle article = new RArticle();
                                article.No_Critmod = lignecde.No_CritMod;
                                article.No_LibTaille = stTaille.No_LibTaille;
                                article.No_Magasin = lignecde.No_Magasin;
                                if (infpaR.Actif)
                                {
                                    article.PA = stTaille.Pa_Reel;
                                }
                                else
                                {
                                    // Example: PCF 12.50 with a coefficient of 2 gives PA 25.
                                    article.PA = stTaille.PCF * _Coef_Pa;
                                }
                                article.PA_HC = stTaille.PCF;
                                article.PVA = stTaille.Pv;
                                det.SetArticle(article);
                                det.Qt_Cde += stTaille.Qte;
                            }

                            det.No_LibTaille = stTaille.No_LibTaille;
                            if (infpaR.Actif)
                            {
                                det.PA = stTaille.Pa_Reel;
                            }
                            else
                            {
                                det.PA = stTaille.PCF * _Coef_Pa;
                            }
                            det.PA_HC = stTaille.PCF;
                            det.PV = stTaille.Pv;

                            // Second-currency prices use the file-currency values kept in the
                            // *file fields. The TPaMonnaies links the detail's article to
                            // _Monnaies; for a new article, det.No_Article is still empty here.
                            if (_ForcerMonnaies)
                            {
                                if (infpaR.Actif)
                                {
                                    det.PA2 = stTaille.Pa_Reelfile;
                                }
                                else
                                {
                                    det.PA2 = stTaille.PCFfile * _Coef_Pa;
                                }
                                det.PA_HC2 = stTaille.PCFfile;
                                det.PV2 = stTaille.Pvfile;

                                TPaMonnaies pamon = new TPaMonnaies();
                                pamon.No_Article = det.No_Article;
                                pamon.No_Monnaies = this._Monnaies.No_Interne;
                                pamon.Pa_HC = det.PA_HC2;
                                pamon.PaModif = det.PA_HC2;
                                pamon.PA = det.PA2;
                                det.PaMonnaies = pamon;
                            }

                            det.SetTaxes(_Taxes[sDic]);

                            //si modifcde pris en compte de la détail et que la detcde existe déjà on va chercher le no
                            int cpte = 0;

                            //main le supérieur est interdit car le changt de dévise change la paR
                            //il faut imperativement qu'il y ait article pour récup le change in table
                            if (((TBool)_InfoImportation[OptionImportion.ModifCde].Donnee) == TBool.True && ligcde.ReadOk() && stTaille.No_Article != "")
                            {
                                //gestion de detcde si elle existe déjà
                                det.No_LigCde = ligcde.No_Interne;
                                string reqlgCde = string.Format("SELECT d.no_detcde, d.qt_cde, d.pa, d.pa_hc2, d.qt_liv, d.qt_ann, a.no_libtaille FROM detcde AS d LEFT JOIN article AS a ON(a.no_article = d.no_article) WHERE d.no_ligcde = {0} AND a.no_article = {1}", ligcde.No_Interne, stTaille.No_Article);

                                SQLDirectReader readDetCde = new SQLDirectReader(_IExtracteur.SqlConnection, reqlgCde);
                                // sauvQte is read before det.Qt_Cde is overwritten, because
                                // dicDetail[sldic2] is normally det itself and holds the file
                                // quantity. Rows whose size is not in dicDetail are counted but
                                // change nothing.
                                readDetCde.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                                    {
                                        while (SqlDataResult.DataReader.Read())
                                        {
                                            Reader.CancelCheck();
                                            cpte++;

                                            //controle au cas ou le tag choisit correspondrait a differentes commandes
                                            // donc exclusif pour no_libtaille a cause de la synthese
                                            string sldic2 = SqlDataResult.DataReader.GetString(6);
                                            int sauvQte = 0;
                                            if (dicDetail.ContainsKey(sldic2))
                                            {
                                                sauvQte = dicDetail[sldic2].Qt_Cde;

                                                //ajout des nouvelles données
                                                det.SetNoInterne(SqlDataResult.DataReader.GetString(0));
                                                det.QteModif = SqlDataResult.DataReader.GetInt32(1);
                                                det.PaModif = SqlDataResult.DataReader.GetDecimal(2);
                                                det.Qt_Cde = SqlDataResult.DataReader.GetInt32(1);
                                                det.Qt_Liv = SqlDataResult.DataReader.GetInt32(4);
                                                det.Qt_Ann = SqlDataResult.DataReader.GetInt32(5);

                                                //gestion de la qte suivant le cas
                                                if (((TBool)_InfoImportation[OptionImportion.Qte_Ann].Donnee) == TBool.True)
                                                {
                                                    det.Qt_Ann += sauvQte;
                                                    if (det.Qt_Cde - det.Qt_Liv - det.Qt_Ann < 0)
                                                    {
                                                        det.Qt_Ann = det.Qt_Cde - det.Qt_Liv;

                                                        if (det.Qt_Ann < 0)
                                                        {
                                                            det.Qt_Ann = 0;
                                                        }
                                                    }
                                                }
                                                else if (lignecde.AnnuleEnt)
                                                {
                                                    det.Qt_Ann = det.Qt_Cde - det.Qt_Liv;
                                                }
                                                else if (lignecde.AnnuleLig)
                                                {
                                                    det.Qt_Ann = sauvQte;
                                                    if (det.Qt_Cde - det.Qt_Liv - det.Qt_Ann < 0)
                                                    {
                                                        det.Qt_Ann = det.Qt_Cde - det.Qt_Liv;
                                                    }
                                                }
                                                else if (det.Qt_Cde <= sauvQte)
                                                {
                                                    det.Qt_Cde = sauvQte;
                                                }
                                                else if (sauvQte - det.Qt_Liv >= 0)
                                                {
                                                    det.Qt_Ann = det.Qt_Cde - sauvQte - det.Qt_Liv;
                                                }
                                                else
                                                {
                                                    det.Qt_Ann = 0;
                                                }


                                                if (_ForcerMonnaies)
                                                {
                                                    // The modified second-currency price starts from the
                                                    // stored pa_hc2.
                                                    det.PaMonnaies.PaModif = SqlDataResult.DataReader.GetDecimal(3);
                                                }
                                            }
                                        }

                                        if (cpte > 1)
                                        {
                                            MessageErr(LoadPack.StringFormat("Il y a plus d'une detcde de commande pour l'article {0}", stTaille.No_Article));
                                            return;
                                        }
                                    };

                                readDetCde.Execute(Source);
                            }

                            //pour une annulation d'entête et ligne la detiacde ne doit pas exister pour etre encodée
                            // pour une annulation et que la qte est négative alors que la detcde existe pas on la cree pas
                            if (!lignecde.AnnuleEnt && !lignecde.AnnuleLig && ((TBool)_InfoImportation[OptionImportion.Qte_Ann].Donnee) != TBool.True || cpte != 0)
                            {
                                ligcde.DetCdes.Add(det);
                            }
                        }
                    }
                }
            }


            // Second progress step over nb line groups, advanced once per line written.
            Source.Stats.ClearSteps();
            Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des commandes"), LoadPack.Translate("Ecriture dans la base"), true));
            Source.Stats.ChangeToStep(0, nb);
            Source.Stats.Invalidate();

            // Each list is one order across stores, written as a single TEntCdes so its headers
            // are created together.
            foreach (List<TEntCde> lEntcde in dicEntCdesetSynthese.Values)
            {
                TEntCdes entcdes = new TEntCdes();
                foreach (TEntCde entcde in lEntcde)
                {
                    //si il y a monnaies différentes on force multi devise
                    if (_ForcerMonnaies)
                    {
                        entcde.No_Double_Monnaie = _Monnaies.No_Interne;
                        LMonnaies mnaies = RetourMonnaiesMagasin(entcde.No_Magasin, Source);

                        entcde.Multi = true;
                        entcde.Parite = mnaies.ToConvert(1, this._Monnaies, _UserParams.LocalComportement.TailleDecimal);
                    }

                    entcdes.Add(entcde); //creation entcde
                }
                Instructions Ins = entcdes.InstructionWrite();
                // Headers are written first. The returned number identifies one of them, which is
                // enough to find all headers sharing its entmulti.
                string newnointerne = _IExtracteur.SendToReplicateur(Source, Ins).ReturnNo_Interne("entcde"); //pour avoir le nintid dans erplpset


                //le multidevise
                //on mets a jous le n°multi
                Dictionary<string, string> tableno = new Dictionary<string, string>();
                string multi = "";
                // Reads back every header sharing the written header's entmulti. It maps store to
                // header number, keeps the entmulti value and reports each order number with its
                // collection. Dictionary.Add throws if two rows share a store.
                SQLDirectReader readMulti = new SQLDirectReader(_IExtracteur.SqlConnection, string.Format("SELECT DISTINCT e.no_magasin, e.no_entcde, e.entmulti, e.code_ent, co.libelle FROM entcde AS e LEFT JOIN collection AS co USING(no_collection) WHERE e.entmulti IN(SELECT entmulti FROM entcde WHERE no_entcde = '{0}')", newnointerne));
                readMulti.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        multi = SqlDataResult.DataReader.GetString(2);
                        tableno.Add(SqlDataResult.DataReader.GetString(0), SqlDataResult.DataReader.GetString(1));

                        IExtracteur.Message(LoadPack.StringFormat("Création ou modification du bon de commande N° {0} de la collection {1}", RepCommon.ProcedureFormatage.PCode(_UserParams, null, SqlDataResult.DataReader.GetInt64(3)), SqlDataResult.DataReader.GetString(4)));
                    }
                };
                readMulti.Execute(Source);

                // Gives each header its database number and entmulti, and points its lines at that
                // number before the line batches are built.
                foreach (TEntCde entcde in lEntcde)
                {
                    string nointerno = tableno[entcde.No_Magasin];
                    entcde.SetNoInterne(nointerno);
                    entcde.Entmulti = multi;

                    foreach (TLigCde ligcde in dicLigCdes[entcde])
                    {
                        ligcde.No_EntCde = nointerno;
                    }
                }


                entcdes.ForceNew();



                // Rebuilds the collection-date-tag key from the first header. It must match the
                // key used to fill dicSynthese in the build loop.
                string dictoken = string.Format("{0}-{1:d}-{2}", entcdes[0].No_Collection, entcdes[0].Date_Ent, dicTagSynthese[lEntcde[0]]);
                Dictionary<string, List<TLigCde>> dleligcdes = dicSynthese[dictoken];
                // Each inner list is sent as its own batch. Lines are attached to their header
                // through RetClassWrite(No_EntCde), and headers are emptied after each send so the
                // next batch only carries new lines.
                foreach (List<TLigCde> ligcdes in dleligcdes.Values)
                {
                    foreach (TLigCde ligcde in ligcdes)
                    {
                        //correspond dans tentcde au no_entcde et on l'ajoute
                        entcdes.RetClassWrite(ligcde.No_EntCde).LigCdes.Add(ligcde);
                        Source.Stats.CurrentNbMade++; //faux mais inutile de tenir compte
                    }

                    Ins = entcdes.InstructionWrite();
                    _IExtracteur.SendToReplicateur(Source, Ins);

                    foreach (TEntCde entcde in entcdes)
                    {
                        entcde.LigCdes.Clear();
                    }
                    entcdes.ForceNew();
                }


                // Final batch sets maj = 2 on every header of the order and adds the control-file
                // instruction.
                Ins = new Instructions();
                foreach (TEntCde entcde in entcdes)
                {
                    InstUpdateNoInterne instm = new InstUpdateNoInterne("entcde", new Field[] { new Field("maj", 2) }, entcde.No_Interne);
                    Ins.Add(instm);
                }

                Ins.Add(AddControlFile());
                _IExtracteur.SendToReplicateur(Source, Ins);
            }
        }

        /// <summary>
        /// Packs a tag into a numeric code. With no format, it returns the text itself, or "0" when
        /// empty. Otherwise it applies the regex to the lowercased text and, on the first match,
        /// returns (cpt &lt;&lt; 14) + nur. nur comes from the named group, or from
        /// ContexteMetier.NUR when that group is blank. No match gives "0", and an empty or
        /// non-numeric cpt makes Convert.ToInt64 throw.
        /// </summary>
        private string _ForamtTag(ContexteMetier ContexteMetier, string Chaine, string Format)
        {
            if (Format == null || Format == "") return (Chaine == "" ? "0" : Chaine);

            string retour = "0";

            System.Text.RegularExpressions.Regex FastCheckpram = new System.Text.RegularExpressions.Regex(Format);
            foreach (System.Text.RegularExpressions.Match match in FastCheckpram.Matches(Chaine.ToLower()))
            {
                System.Text.RegularExpressions.GroupCollection Groups = match.Groups;

                string cpt = Groups["cpt"].Value.Trim();
                string nur = ContexteMetier.NUR.ToString();
                if (Groups["nur"].Value != null && Groups["nur"].Value.Trim() != "")
                {
                    nur = Groups["nur"].Value.Trim();
                }

                // Counter in the high bits, nur in the low 14 bits. Example: cpt 5 and nur 3 give
                // 5 × 16384 + 3 = 81923.
                Int64 no = ((Convert.ToInt64(cpt) << 14) + Convert.ToInt64(nur));
                return no.ToString();
            }

            return retour;
        }
    }
}
