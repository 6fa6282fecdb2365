/*
 * Manages stock inventories stored as one or more invent header rows, each with invmagasin rows
 * per store, invnewarticle rows with per-article quantities and invnewcritmod rows with the models
 * covered. PreparationInventaire computes theoretical stock per article and store from article
 * stock plus history rows dated after the inventory date. ConversionInventaire moves legacy
 * invarticle rows into the newer tables. SaisieDecode writes a discount rate onto filtered lines,
 * MAJInvBar merges a scanned barcode file into counted quantities, and LoadCritmod builds a
 * per-store size grid for direct entry. Header 0 of _Inventaires backs every Get/Set accessor, and
 * _DicMagasin maps store numbers to their invmagasin rows. Write paths open a transaction with
 * BeginTransation, queue Instructions, flush them with SauvegardeParBlock and end with Commit,
 * rolling back on failure and returning quietly on CancelException.
 */
using logger;
using Npgsql;
using norteRo.Sortied.CompteursGestion.Anonymes;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TemplateObjet;
namespace norteRo.Utilitaire.Inventaires
{
    /// <summary>
    /// Business object for inventories; the constructor is private, so instances come from
    /// LoadInvent, CreateInvent or MAJInvBar, and header 0 of _Inventaires is the inventory that
    /// the accessors read and write.
    /// </summary>
    public class MetierInventaire : CMetier
    {
        /// <summary>
        /// Root table collection created in NewClass; index 0 is the main header, and
        /// PreparationInventaire appends more headers through AddInvent when it splits one
        /// inventory per store.
        /// </summary>
        private TClassTables _Inventaires;
        /// <summary>
        /// Filled only by LoadCompatibleInventaire from the invent row whose number is
        /// GetInventNoInvent().
        /// </summary>
        public Inventaire CompatibleInventaire = new Inventaire();
        /// <summary>
        /// Store number to invmagasin row; rebuilt after each Load by the constructor's EvApresLoad
        /// handler and extended by AddInvMagasin, so a store appears once whatever header its row
        /// hangs under.
        /// </summary>
        private Dictionary<long, TClassTable> _DicMagasin = new Dictionary<long, TClassTable>();

        /// <summary>
        /// Rewrites a legacy inventory into invnewarticle/invnewcritmod rows and deletes the
        /// invarticle/invcritmod rows; returns true only after a successful commit, and false when
        /// the guard skips it or a CancelException rolls it back.
        /// </summary>
        public bool ConversionInventaire(ContexteMetier ContexteMetier)
        {
            // Si le format est deja nouveau ou qu'il n'y a pas su no_invent (no EDI) ou que ce n'est pas le TLR alors on sort.
            if (this.GetInventNewFormat() || this._Inventaires[0]["no_invent"] == null || !ContexteMetier.IsTLR || !ContexteMetier.IsAdmin)
            {
                return false;
            }
            // Two progress steps are registered, the conversion and the save; step 0 starts with a
            // zero total and gets its real total from the count query below.
            ProgressTraitment progressTraitment = ContexteMetier.ProgressTraitment;
            progressTraitment.Stats.ClearSteps();
            progressTraitment.Stats.ChangeToStep(0, 0L);
            progressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Inventaire"), LoadResources.LoadPack.Translate("Conversion de inventaire"), true));
            progressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Enregistrement des données dans la base"), LoadResources.LoadPack.Translate("Enregistre les données de l'inventaire dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));
            progressTraitment.Stats.ChangeToStep(0, 0L);
            // Store number to currency number; AddInvent needs the currency of each store met in
            // the legacy rows, and Add throws if the query returns one store twice.
            Dictionary<long, long> monnaiesmagasin = new Dictionary<long, long>();
            string text = "SELECT no_magasin, no_monnaies FROM magasin";
            ContexteMetier.SQLReader(text, delegate (SQLReaderResult data)
            {
                monnaiesmagasin.Add(data.DataReader.GetInt64(0), data.DataReader.GetInt64(1));
            });
            // The number of legacy rows becomes the total of step 0, which is the divisor of the
            // percent computed per row below.
            text = string.Format("SELECT count(*) FROM invarticle where no_invent = {0}", this.GetInventNoInvent());
            ContexteMetier.SQLReader(text, delegate (SQLReaderResult data)
            {
                progressTraitment.Stats.ChangeToStep(0, data.DataReader.GetInt64(0));
            });
            // Shared queue of instructions; rows are appended per legacy row and the queue is
            // flushed and cleared whenever it reaches 100 entries.
            Instructions listeIArticle = new Instructions();
            // Stores already given a header and invmagasin row during this run, so that setup
            // happens once per store.
            HashSet<long> magasins = new HashSet<long>();
            // Model numbers already queued for invnewcritmod; the same set later drives the
            // invcritmod deletes.
            HashSet<long> critmods = new HashSet<long>();
            // Legacy row ids seen, deleted in batches after the new rows are saved.
            HashSet<long> invarticles = new HashSet<long>();

            // Last percent queued on the header; an update is queued only when the integer percent
            // changes, so a long run queues at most about a hundred of them.
            long oldp100 = 0L;
            // Column order is read by ordinal in the row callback: id, qsr, qsb, qsi, pamp,
            // decote, store, model, article; pamp is qualified because article also has a pamp
            // column.
            text = string.Format("SELECT no_invarticle, " +
                                         "qsr, " +
                                         "qsb, " +
                                         "qsi, " +
                                         "invarticle.pamp, " +
                                         "decote, " +
                                         "no_magasin, " +
                                         "no_critmod, " +
                                         "no_article " +
                                     "FROM invarticle " +
                                     "LEFT JOIN article USING (no_article) where no_invent =  {0}"
                                        , GetInventNoInvent());
            // First queued instruction: resets percentprepa to 0 and sets state
            // LocalHandheldComputer on header 0 before any article row is queued.
            InsUpdateMagic ium = new InsUpdateMagic("invent",
                new Field[] { new Field("percentprepa", 0), new Field("state", (int)InventaireStates.LocalHandheldComputer) },
                    this._Inventaires[0].GetMagicField("no_invent"));
            listeIArticle.Add(ium);
            // Everything saved from here is committed or rolled back as one unit by the Commit and
            // RollBack calls below.
            this.BeginTransation(ContexteMetier, true, true);
            try
            {
                ContexteMetier.SQLReader(text, delegate (SQLReaderResult data)
                {
                    progressTraitment.Stats.CurrentNbMade += 1L;
                    // Percent is (done + 10) * 100 / total; with 500 rows, row 1 gives 11 * 100 /
                    // 500 = 2 and row 40 gives 10, and at the end it passes 100 (500 of 500 gives
                    // 102) until the final update sets 100.
                    long percent = (progressTraitment.Stats.CurrentNbMade + 10L) * 100L / progressTraitment.Stats.CurrentNbToDo;
                    if (percent != oldp100)
                    {
                        oldp100 = percent;
                        ium = new InsUpdateMagic("invent",
                            new Field[] { new Field("percentprepa", percent) }, this._Inventaires[0].GetMagicField("no_invent"));
                        listeIArticle.Add(ium);
                    }
                    long no_invarticle = data.DataReader.GetInt64(0);
                    int qsr = data.DataReader.GetInt32(1);
                    int qsb = data.DataReader.GetInt32(2);
                    int qsi = data.DataReader.GetInt32(3);
                    decimal pamp = data.DataReader.GetDecimal(4);
                    decimal decote = data.DataReader.GetDecimal(5);
                    long no_magasin = data.DataReader.GetInt64(6);
                    long no_critmod = data.DataReader.GetInt64(7);
                    long no_article = data.DataReader.GetInt64(8);
                    // First row of a new store: AddInvent(0, ...) refreshes header 0 with the
                    // store's currency and AddInvMagasin creates or restores the store's
                    // invmagasin row; monnaiesmagasin throws KeyNotFoundException if the legacy
                    // row names a store absent from magasin.
                    if (!magasins.Contains(no_magasin))
                    {
                        AddInvent(0, monnaiesmagasin[no_magasin]);
                        AddInvMagasin(no_magasin, 0);
                        magasins.Add(no_magasin);
                        BlockSauvegarde();
                    }
                    // A legacy row with all three quantities zero yields no invnewarticle row, but
                    // its id and model are still recorded below for deletion and model
                    // registration.
                    if (qsr != 0 || qsb != 0 || qsi != 0)
                    {
                        // Each quantity outside ±10,000,000 is zeroed on its own; qsr 20,000,000
                        // with qsb 5 gives qsr 0 and qsb 5.
                        if (qsr > 10000000 || qsr < -10000000)
                        {
                            qsr = 0;
                        }
                        if (qsb > 10000000 || qsb < -10000000)
                        {
                            qsb = 0;
                        }
                        if (qsi > 10000000 || qsi < -10000000)
                        {
                            qsi = 0;
                        }
                        // The new row is tied to the store's invmagasin through its magic field,
                        // so it can be saved in the same run that creates that row; qtransit
                        // starts at 0.
                        Fields values = new Fields();
                        values.Add(new Field("no_article", no_article));
                        values.Add(new Field("qsr", qsr));
                        values.Add(this._DicMagasin[no_magasin].GetMagicField("no_invmagasin"));
                        values.Add(new Field("qsb", qsb));
                        values.Add(new Field("pamp", pamp));
                        values.Add(new Field("qtransit", 0));
                        values.Add(new Field("qsi", qsi));
                        values.Add(new Field("decote", decote));
                        InstInsertToUpdateMagic item = new InstInsertToUpdateMagic("invnewarticle", values);
                        listeIArticle.Add(item);
                    }
                    if (!invarticles.Contains(no_invarticle))
                    {
                        invarticles.Add(no_invarticle);
                    }
                    // Each model is queued once for invnewcritmod under header 0's inventory
                    // number.
                    if (!critmods.Contains(no_critmod))
                    {
                        critmods.Add(no_critmod);

                        InstInsertToUpdateMagic item2 = new InstInsertToUpdateMagic("invnewcritmod", new Field[]{  new Field("no_critmod", no_critmod),
                                                                                                                    this._Inventaires[0].GetMagicField("no_invent")});
                        listeIArticle.Add(item2);
                    }
                    // Flush at 100 queued instructions, passing the current row's store number;
                    // the queue is then cleared so later rows start a new batch.
                    if (listeIArticle.Count >= 100)
                    {
                        base.SauvegardeParBlock(1000, listeIArticle, new string[]
                        {
                            no_magasin.ToString()
                        }, null, null, false);
                        listeIArticle.Clear();
                    }
                });
                // Final header update after all rows: 100 percent, state Prepared and newformat
                // true, so GetInventNewFormat stops later conversions.
                ium = new InsUpdateMagic("invent", new Field[]
                {
                    new Field("percentprepa", 100),
                    new Field("state", (int)InventaireStates.Prepared),
                    new Field("newformat", true)
                }, this._Inventaires[0].GetMagicField("no_invent"));
                listeIArticle.Add(ium);
                base.SauvegardeParBlock(1000, listeIArticle, new string[0], null, null, false);
                listeIArticle.Clear();
                // Ids are grouped 2000 per InstructionDeleteMasse; 4500 ids give batches of 2000,
                // 2000 and 500.
                List<string> articles = new List<string>();
                foreach (long noinvarticle in invarticles)
                {
                    articles.Add(noinvarticle.ToString());
                    if (articles.Count >= 2000)
                    {
                        listeIArticle.Add(new InstructionDeleteMasse("invarticle", articles));
                        articles = new List<string>();
                    }
                }
                if (articles.Count > 0)
                {
                    listeIArticle.Add(new InstructionDeleteMasse("invarticle", articles));
                }
                articles = new List<string>();
                // The deletes are saved with block size 1, Critical priority and job type
                // base_gestion, unlike the article rows above.
                base.SauvegardeParBlock(1, listeIArticle, null, new RepPriorities?(RepPriorities.Critical), new JobTypes?(JobTypes.base_gestion), true);
                listeIArticle.Clear();
                foreach (long nocritmod in critmods)
                {
                    articles.Add(nocritmod.ToString());
                    if (articles.Count >= 2000)
                    {
                        // The condition pairs the model list with header 0's inventory number, so
                        // the same models in other inventories keep their invcritmod rows.
                        listeIArticle.Add(new InstructionDeleteMasse("invcritmod", articles, "no_critmod IN({0}) and no_invent = {1}", new Field[]
                        {
                            this._Inventaires[0].GetMagicField("no_invent")
                        }));
                        articles = new List<string>();
                    }
                }
                if (articles.Count > 0)
                {
                    listeIArticle.Add(new InstructionDeleteMasse("invcritmod", articles, "no_critmod IN({0}) and no_invent = {1}", new Field[]
                    {
                        this._Inventaires[0].GetMagicField("no_invent")
                    }));
                }
                articles = new List<string>();
                articles.Add(this.GetInventNoInvent().ToString());
                // After the batched deletes, any invcritmod and invarticle row still carrying this
                // inventory number is removed by condition.
                listeIArticle.Add(new InstructionDeleteWithCondition("invcritmod", "no_invent = {0} ", new Field[]
                {
                    this._Inventaires[0].GetMagicField("no_invent")
                }));
                listeIArticle.Add(new InstructionDeleteWithCondition("invarticle", "no_invent = {0} ", new Field[]
                {
                    this._Inventaires[0].GetMagicField("no_invent")
                }));
                base.SauvegardeParBlock(1, listeIArticle, null, new RepPriorities?(RepPriorities.Critical), new JobTypes?(JobTypes.base_gestion), true);
                listeIArticle.Clear();
                try
                {
                    // Commit is the only path that returns true; a CancelException here rolls back
                    // and falls through to return false, any other error rolls back and is
                    // rethrown.
                    base.Commit();
                    return true;
                }
                catch (CancelException)
                {
                    base.RollBack();
                }
                catch
                {
                    base.RollBack();
                    throw;
                }
            }
            catch (CancelException)
            {
                base.RollBack();
            }
            catch
            {
                base.RollBack();
                throw;
            }
            // Reached only after a CancelException was rolled back.
            return false;
        }

        /// <summary>
        /// Sets the decote column of every invnewarticle row of this inventory that matches
        /// xmlfilter; decote arrives as a percentage and is clamped to the 0..1 range before use.
        /// </summary>
        public void SaisieDecode(ContexteMetier ContexteMetier, string xmlfilter, decimal decote)
        {
            #region Requete
            // Joins to article, critmod and modele make those tables available to the filter
            // condition appended below; the result is the article, invmagasin and store of each
            // matching line.
            string sql = string.Format(@"SELECT ia.no_article, 
                                                     ia.no_invmagasin, 
                                                     im.no_magasin
                                                     FROM invnewarticle AS ia 
                                                     LEFT JOIN invmagasin AS im USING(no_invmagasin)
                                                     LEFT JOIN article AS art ON (art.no_article = ia.no_article) 
                                                     LEFT JOIN critmod AS c ON (c.no_critmod = art.no_critmod) 
                                                     LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) 
                                                     WHERE im.no_invent = '{0}'"
                                                    , GetInventNoInvent());
            // The filter is fed the base query and yields an SQL condition, which is appended with
            // AND only when it is not empty.
            Filters.FilterComponent filter = ContexteMetier.CreateFilter();
            filter.XMLFilter = xmlfilter;
            filter.FilterQuery(sql);

            if (filter.SQLFilter != "")
                sql += " AND " + filter.SQLFilter;
            #endregion

            #region Preparation affichage progression
            ProgressTraitment progressTraitment = ContexteMetier.ProgressTraitment;

            progressTraitment.Stats.ClearSteps();
            progressTraitment.Stats.ChangeToStep(0, 0);

            // Three progress steps: finding the lines, queuing the updates, saving them.
            progressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Identification des articles concernés"), LoadResources.LoadPack.Translate("Le programme passe en revue les articles pouvant convenir à vos critères de recherche"), false));
            progressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Mise à jour des décôtes"), LoadResources.LoadPack.Translate("Les décôtes de tous les articles trouvés sont mises à jour"), true));
            progressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Enregistrement des données dans la base"), LoadResources.LoadPack.Translate("Enregistre les données de décote dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));
            progressTraitment.Stats.ChangeToStep(0, 0);
            #endregion

            // 15 becomes 0.15, 150 is clamped to 1 and -5 to 0.
            decote /= 100.0m;
            if (decote < decimal.Zero) decote = decimal.Zero;
            if (decote > decimal.One) decote = decimal.One;
            progressTraitment.Stats.ChangeToStep(0, 3);
            DecoteInfos decoteInfos = new DecoteInfos();

            #region Lecture de requete
            // Values are read as strings and grouped by store, then by invmagasin, into lists of
            // article numbers; NbTotal counts rows and becomes the total of step 1.
            ContexteMetier.SQLReader(sql, delegate (SQLReaderResult SqlDataResult)
            {
                string no_invmagasin = SqlDataResult.DataReader.GetString(1);
                string no_magasin = SqlDataResult.DataReader.GetString(2);

                if (!decoteInfos.NoInvArticleByMags.ContainsKey(no_magasin))
                    decoteInfos.NoInvArticleByMags.Add(no_magasin, new Dictionary<string, List<string>>());
                if (!decoteInfos.NoInvArticleByMags[no_magasin].ContainsKey(no_invmagasin))
                    decoteInfos.NoInvArticleByMags[no_magasin].Add(no_invmagasin, new List<string>());

                decoteInfos.NoInvArticleByMags[no_magasin][no_invmagasin].Add(SqlDataResult.DataReader.GetString(0));
                decoteInfos.NbTotal++;
            });
            progressTraitment.Stats.ChangeToStep(1, decoteInfos.NbTotal);
            #endregion

            // One instruction list per store, so each store's updates are saved with its own store
            // number.
            Dictionary<string, Instructions> instructionssaisie = new Dictionary<string, Instructions>();
            this.BeginTransation(ContexteMetier, true, true);
            try
            {
                foreach (KeyValuePair<string, Dictionary<string, List<string>>> magasin in decoteInfos.NoInvArticleByMags)
                {
                    if (!instructionssaisie.ContainsKey(magasin.Key))
                        instructionssaisie.Add(magasin.Key, new Instructions());

                    foreach (KeyValuePair<string, List<string>> invinfos in magasin.Value)
                    {
                        foreach (string noarticle in invinfos.Value)
                        {
                            // The condition uses both article and invmagasin, so only this
                            // inventory's line for that store changes and the same article under
                            // another invmagasin keeps its value.
                            instructionssaisie[magasin.Key].Add(new InsUpdateConditionMagic("invnewarticle",
                                                                                            new Field[] { new Field("decote", decote) },
                                                                                            "no_article = {0} and no_invmagasin = {1}",
                                                                                            new Field[] { new Field("no_article", noarticle),
                                                                                                          new Field("no_invmagasin", invinfos.Key) }));
                            progressTraitment.Stats.CurrentNbMade++;
                        }
                    }
                }
                foreach (KeyValuePair<string, Instructions> insts in instructionssaisie)
                {
                    // Each store's list is saved in blocks of 1000 with that store's number.
                    base.SauvegardeParBlock(1000, insts.Value, new string[] { insts.Key }, null, null, false);
                }
                
                #region Commit
                // A CancelException on commit is rolled back without error; the method returns
                // void, so the caller does not learn whether the update was applied.
                try
                {
                    base.Commit();
                }
                catch (CancelException)
                {
                    base.RollBack();
                }
                catch
                {
                    base.RollBack();
                    throw;
                }
                #endregion
            }
            catch (CancelException)
            {
                base.RollBack();
            }
            catch
            {
                base.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Applies the scanned codes of one entinvbar file to the qsi counts of the file's store in
        /// this inventory, logs unknown, duplicate and out-of-inventory codes, and returns the
        /// collected log; most errors are logged, not thrown.
        /// </summary>
        private TemplateObjet.API.ULogInfo _MAJInvBar(ContexteMetier ContexteMetier, string NoEntInvBar, bool ForceMaj, bool Nur = false)
        {
            // The log scope "MAJ-INV" is disposed when the method leaves, including when the final
            // CancelException is thrown.
            using (var log = ContexteMetier.UseLog("MAJ-INV"))
            {
                ProgressTraitment progressTraitment = ContexteMetier.ProgressTraitment;

                progressTraitment.Stats.ClearSteps();
                progressTraitment.Stats.ChangeToStep(0, 0);

                progressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Inventaire"), LoadResources.LoadPack.Translate("Calcule des inventaires"), true));
                progressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Enregistrement des données dans la base"), LoadResources.LoadPack.Translate("Enregistre les données des inventaires dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));
                progressTraitment.Stats.ChangeToStep(0, 0);

                // All info, warning and error messages go to this log, which is turned into the
                // return value at the end.
                ULog ulog = ContexteMetier.Logs;
                ulog.Info(LoadResources.LoadPack.Translate("Mise à jour du fichier inventaire"));
                // On ne prend que les inventaires du magasin courant.
                string no_magasin = ContexteMetier.RepNoMagasin;

                // Set when a CancelException is caught, so the finally block rethrows a new
                // CancelException after the error has been logged; any other exception is only
                // logged.
                bool releaseThread = false;
                try
                {
                    string LibelleFichier = "";
                    string noInvMagasin = "";
                    string magasin = "";
                    string LibelleInvent = "";
                    // Reads the file header: its label, store, formatted store name, inventory
                    // label, the invmagasin of that store in that inventory, and newformat; the
                    // store number from the file replaces the current context store.
                    ContexteMetier.SQLReader(string.Format("SELECT e.libelle, m.no_magasin, m.code_magasin, i.libelle, im.no_invmagasin, i.newformat, m.nom, m.ville, m.t_nomsociete FROM entinvbar AS e LEFT JOIN magasin AS m ON (m.no_magasin = e.no_magasin) LEFT JOIN invent AS i ON (i.no_invent = e.no_invent) LEFT JOIN invmagasin AS im ON (im.no_invent = e.no_invent AND im.no_magasin = m.no_magasin) WHERE e.no_entinvbar = '{0}'", NoEntInvBar), delegate (SQLReaderResult data)
                    {
                        LibelleFichier = data.DataReader.GetString(0);
                        no_magasin = data.DataReader.GetString(1);
                        magasin = ProcedureFormatage.PMagasin(ContexteMetier.UserParams, null, new object[]
                {
                    data.DataReader.GetInt32(2),
                    data.DataReader.GetString(6),
                    data.DataReader.GetString(7),
                    data.DataReader.GetString(8)
                });
                        LibelleInvent = data.DataReader.GetString(3);
                        noInvMagasin = data.DataReader.GetString(4);
                        // The format and invmagasin checks only run when newformat is not null;
                        // both are warnings, so processing continues.
                        if (!data.DataReader.IsDBNull(5))
                        {
                            if (!data.DataReader.GetBoolean(5))
                            {
                                ulog.Warning(LoadResources.LoadPack.StringFormat("L'inventaire n'a pas le bon format", new object[0]));
                            }
                            if (noInvMagasin == null)
                            {
                                ulog.Warning(LoadResources.LoadPack.Translate("L'inventaire disponible sur ce poste ou le magasin ne correspond pas!"));
                            }
                        }
                    });
                    // The formatted store name stays empty when no file row matched NoEntInvBar.
                    if (magasin == "")
                    {
                        ulog.Warning(LoadResources.LoadPack.Translate("Le fichier d'inventaire spécifié est introuvable !"));
                    }
                    // Without an inventory label nothing is merged; only a warning naming the file
                    // and store is written.
                    if (LibelleInvent == null)
                    {
                        ulog.Warning(LoadResources.LoadPack.StringFormat("Aucun inventaire n'a été sélectionné. La mise à jour du fichier «{0}» pour le magasin {1} n'est donc pas possible !", new object[]
                    {
                    LibelleFichier,
                    magasin
                }));
                    }
                    else
                    {
                        ulog.Info(LoadResources.LoadPack.StringFormat("Fichier «{0}», concernant le magasin {1} et l'inventaire «{2}»...", new object[]
                    {
                    LibelleFichier,
                    magasin,
                    LibelleInvent
                }));
                        // Counts eligible codes for the progress total; with Nur false the
                        // formatted boolean makes the OR always true, with Nur true only codes
                        // whose no_invcode & 16383 equals ContexteMetier.NUR count (no_invcode
                        // 49157 gives 5).
                        ContexteMetier.SQLReader(string.Format("SELECT count(*) FROM invcode AS ic WHERE no_entinvbar = '{0}' and ic.quarantaine = 0 and ({1} or (ic.no_invcode & 16383) = {2})", NoEntInvBar, !Nur, ContexteMetier.NUR), delegate (SQLReaderResult data)
                        {
                            progressTraitment.Stats.ChangeToStep(0, data.DataReader.GetInt64(0));
                        });
                        // Models scanned but absent from invnewcritmod for this inventory,
                        // reported after the commit.
                        HashSet<long> critmods = new HashSet<long>();
                        // Codes that matched more than one code row; they are never applied.
                        List<string> codesd = new List<string>();
                        // Codes that matched no known code; they are never applied.
                        List<string> codesi = new List<string>();

                        // Code rows of type 2 or less, or type 10, match the scanned code exactly,
                        // and type 2 also matches the scan minus its last character ("12345" finds
                        // "1234"); count(no_code) per group shows how many code rows matched.
                        string sql = string.Format(@"SELECT no_invcode, count(no_code) , cc.no_critmod, inc.no_critmod, ic.code, a.no_article, cc.no_libtaille, ic.qte_d, ic.qte_m
                                        FROM invcode AS ic
                                        LEFT JOIN code AS co ON((co.type <= 2 or co.type = 10) AND ic.code = co.code OR (co.type = 2  AND substring(ic.code from 1 for length(ic.code) - 1)  = co.code))
                                        LEFT JOIN critcode AS cc USING(no_code)
                                        LEFT JOIN invnewcritmod AS inc ON(inc.no_critmod = cc.no_critmod AND inc.no_invent = {1})
                                        LEFT JOIN article AS a ON(cc.no_critmod = a.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = {2})

                                        WHERE no_entinvbar = '{0}' and ic.quarantaine = 0 and ({3} or (ic.no_invcode & 16383) = {4})"
                                        , NoEntInvBar, GetInventNoInvent(), no_magasin, !Nur, ContexteMetier.NUR);

                    // Without ForceMaj, codes whose maj column equals OpMaj.Update are excluded;
                    // with ForceMaj every eligible code is read.
                    if (!ForceMaj)
                    {
                        sql += " AND maj <> '" + Convert.ToInt32(OpMaj.Update) + "'";
                    }

                    sql += " GROUP BY no_invcode, cc.no_critmod, inc.no_critmod, ic.code, a.no_article, cc.no_libtaille";

                    Instructions imaginvent = new Instructions();
                    base.BeginTransation(ContexteMetier, true, true);
                    try
                    {
                        ContexteMetier.SQLReader(sql, delegate (SQLReaderResult data)
                        {
                            string code = data.DataReader.GetString(4).Trim();
                            // No model found means the code is unknown; it advances progress and
                            // is listed once.
                            if (data.DataReader.IsDBNull(2))
                            {
                                progressTraitment.Stats.CurrentNbMade += 1L;
                                if (!codesi.Contains(code))
                                {
                                    codesi.Add(code);
                                }
                            }
                            else
                            {
                                // More than one matching code row makes the code ambiguous; it is
                                // listed once and, unlike the other cases, does not advance
                                // progress.
                                if (data.DataReader.GetInt64(1) > 1L)
                                {
                                    if (!codesd.Contains(code))
                                    {
                                        codesd.Add(code);
                                    }
                                }
                                else
                                {
                                    progressTraitment.Stats.CurrentNbMade += 1L;
                                    long no_critmodview = data.DataReader.GetInt64(2);
                                    // The model exists but is not part of this inventory, so its
                                    // model number is kept for the report and no quantity is
                                    // applied.
                                    if (data.DataReader.IsDBNull(3))
                                    {
                                        if (!critmods.Contains(no_critmodview))
                                        {
                                            critmods.Add(no_critmodview);
                                        }
                                    }
                                    else
                                    {
                                        // The article number is null when no article exists yet
                                        // for this model, size and store.
                                        string articleNumber = data.DataReader.GetString(5);


                                        // On peut pas utiliser le InsUpdateMagic sinon le IsMasterUpdate before troque les deux insert et update donc probleme des qsb et qsr Redevient à zero sur 1 MAJ.
                                        InstArticleSansPrix InvArticleEmptyMagic = new InstArticleSansPrix(no_critmodview.ToString(), no_magasin, data.DataReader.GetString(6));

                                        // The same magic field is placed on the article insert and
                                        // on the invnewarticle row, which keeps both tied to one
                                        // article number; a null number becomes "".
                                        MagicField noArticleMagic = new MagicField("no_article", articleNumber == null ? "" : articleNumber);
                                        InvArticleEmptyMagic.Fields.Add(noArticleMagic);
                                        // The article insert is queued only when the article is
                                        // missing, before the invnewarticle row that refers to it.
                                        if (articleNumber == null)
                                        {
                                            imaginvent.Add(InvArticleEmptyMagic);
                                        }



                                        Fields fields;
                                        fields = new Fields();
                                        fields.Add(noArticleMagic);
                                        fields.Add(new Field("no_invmagasin", noInvMagasin));

                                        // ForceMaj applies the whole recorded quantity; otherwise
                                        // only the part not merged yet, qte_d 7 with qte_m 4 adds
                                        // 3.
                                        int qte = 0;
                                        int record_qty = data.DataReader.GetInt32(7);
                                        int item_qty = data.DataReader.GetInt32(8);
                                        if (ForceMaj)
                                        {
                                            qte = record_qty;
                                        }
                                        else
                                        {
                                            qte = (record_qty - item_qty);
                                        }
                                        // A zero difference queues nothing, so running the merge
                                        // again without ForceMaj changes nothing.
                                        if (qte != 0)
                                        {
                                            // qsi is incremented, not replaced, so counts from
                                            // several files or runs add up on the same line.
                                            fields.Add(new UField("qsi", qte, "+", ""));
                                            InstInsertToUpdateMagic itemArticle = new InstInsertToUpdateMagic("invnewarticle", fields);
                                            itemArticle.ForceUpdateMaster = false;
                                            imaginvent.Add(itemArticle);

                                            // qte_m of the scanned row is raised by the applied
                                            // quantity, or set to it under ForceMaj, so the next
                                            // normal run sees a difference of zero; the row is
                                            // addressed by its no_invcode.
                                            InsUpdateMagic instVInvcode = new InsUpdateMagic("invcode", new Field[]
                                            {
                                                ForceMaj ? new Field("qte_m", qte) : new UField("qte_m", qte, "+", "")

                                            }, data.DataReader.GetString(0));
                                            imaginvent.Add(instVInvcode);
                                        }
                                    }
                                }
                            }
                        });

                        // All queued instructions are saved in blocks of 1000 under the file's
                        // store number before the commit.
                        SauvegardeParBlock(1000, imaginvent, new string[]
                    {
                        no_magasin
                    }, null, null, false);

                        try
                        {
                            base.Commit();
                        }
                        catch (CancelException)
                        {
                            base.RollBack();
                        }
                        catch
                        {
                            base.RollBack();
                            throw;
                        }
                    }
                    catch (CancelException)
                    {
                        base.RollBack();
                    }
                    catch
                    {
                        base.RollBack();
                        throw;
                    }
                    // Reports run after the commit, so they appear even though the listed codes
                    // were not applied; lists are sorted before being joined by
                    // StringSQL.GenerationIN.
                    if (codesi.Count > 0)
                    {
                        List<string> listCodesi = new List<string>(codesi);
                        listCodesi.Sort();
                        ulog.Warning(LoadResources.LoadPack.StringFormat("Liste des codes barres inconnus dans l'inventaire : {0}", new object[]
                    {
                    StringSQL.GenerationIN(listCodesi)
                    }));
                    }
                    if (codesd.Count > 0)
                    {
                        List<string> listCodesd = new List<string>(codesd);
                        listCodesd.Sort();
                        ulog.Warning(LoadResources.LoadPack.StringFormat("Liste des codes barres en doublons ou de type \"double\" : {0}", new object[]
                    {
                    StringSQL.GenerationIN(listCodesd)
                    }));
                    }
                    // Resolves the recorded model numbers to model code and non-empty level
                    // labels, ordered by code and levels, each written as one warning line.
                    if (critmods.Count > 0)
                    {
                        ulog.Info(LoadResources.LoadPack.Translate("Les modèles suivants ne font pas partir de l'inventaire : "));
                        ContexteMetier.SQLReader(string.Format(@"SELECT mod.code_modele, n1.libelle AS niv1, n2.libelle AS niv2, n3.libelle AS niv3, n4.libelle AS niv4
                                                FROM critmod AS cm   
                                                LEFT JOIN modele AS mod ON (mod.no_modele = cm.no_modele) 
                                                LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = cm.no_niveau1)
                                                LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = cm.no_niveau2)
                                                LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = cm.no_niveau3)
                                                LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = cm.no_niveau4)
                                                WHERE cm.no_critmod IN({0}) 
                                                ORDER BY  mod.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle", StringSQL.GenerationIN(critmods)), delegate (SQLReaderResult data)
                        {
                        ulog.Warning(LoadResources.LoadPack.StringFormat("{0} {1}", new object[]
                        {
                            data.DataReader.GetString(data.DataReader.GetOrdinal("code_modele")).ToUpper(),
                            TemplateObjet.API.FormatString.SansChaineVide(new string[]
                            {
                                data.DataReader.GetString(data.DataReader.GetOrdinal("niv1")),
                                data.DataReader.GetString(data.DataReader.GetOrdinal("niv2")),
                                data.DataReader.GetString(data.DataReader.GetOrdinal("niv3")),
                                data.DataReader.GetString(data.DataReader.GetOrdinal("niv4"))
                            })
                        }));
                    });
                    }
                    ulog.Info(LoadResources.LoadPack.Translate("Mise à jour terminée"));
                    }
                }
                catch (Exception exception)
                {
                    // Logs the exception and each inner exception, with newlines turned into <br/>
                    // and the source and stack trace in italics.
                    Exception inner = exception;
                    while (inner != null)
                    {
                        ulog.Error(inner.Message.Replace("\n", "<br/>") + "<br/><br/><i>" + inner.Source.Replace("\n", "<br/>") + inner.StackTrace.Replace("\n", "<br/>") + "</i>");
                        inner = inner.InnerException;
                    }
                    if (exception is CancelException)
                    {
                        releaseThread = true;
                    }
                }
                finally
                {
                    if (releaseThread)
                    {
                        throw new CancelException(false);
                    }
                }
                // Reached after success and after any non-cancel error, which was logged and
                // swallowed.
                return TemplateObjet.API.SUlogInfo.GetUlogInfo(ulog);
            }
        }

        /// <summary>
        /// Builds, without queuing, an instruction that adds QteOrdi to qsr of the invnewarticle
        /// row for this invmagasin and article, setting ForceUpdateMaster false as the scan merge
        /// does.
        /// </summary>
        public static InstInsertToUpdateMagic InvArticleAddQSRQty(int QteOrdi, string No_InvMagasin, string No_Article)
        {
            Fields fields = new Fields();
            fields.Add(new UField("qsr", QteOrdi, "+", ""));
            fields.Add(new Field("no_invmagasin", No_InvMagasin));
            fields.Add(new Field("no_article", No_Article));

            InstInsertToUpdateMagic itemArticle = new InstInsertToUpdateMagic("invnewarticle", fields);
            itemArticle.ForceUpdateMaster = false;

            return itemArticle;
        }

        /// <summary>
        /// Fills CompatibleInventaire from header 0's invent row and its adjustment movement; a
        /// missing entmulti becomes an empty string.
        /// </summary>
        public void LoadCompatibleInventaire(ContexteMetier ContexteMetier)
        {
            ContexteMetier.SQLReader(string.Format("SELECT i.no_invent, i.libelle, i.date, i.filtre, i.state, i.no_monnaies, e.entmulti, i.priv FROM invent AS i LEFT JOIN entmvt AS e ON (e.no_entmvt = i.no_entmvt) WHERE i.no_invent = '{0}'", this.GetInventNoInvent()), delegate (SQLReaderResult SqlDataResult)
            {
                this.CompatibleInventaire.NoInvent = SqlDataResult.DataReader.GetString(0);
                this.CompatibleInventaire.Name = SqlDataResult.DataReader.GetString(1);
                this.CompatibleInventaire.Date = StringSQL.FromSQLDateTime(SqlDataResult.DataReader.GetString(2));
                this.CompatibleInventaire.XMLFilter = SqlDataResult.DataReader.GetString(3);
                this.CompatibleInventaire.State = (InventaireStates)SqlDataResult.DataReader.GetInt32(4);
                this.CompatibleInventaire.NoMonnaies = SqlDataResult.DataReader.GetString(5);
                this.CompatibleInventaire.Ajust_NoEntMulti = SqlDataResult.DataReader.GetString(6);

                if (this.CompatibleInventaire.Ajust_NoEntMulti == null)
                {
                    this.CompatibleInventaire.Ajust_NoEntMulti = "";
                }
            });
        }
        /// <summary>
        /// Private; instances come from the static factories, and after each Load the handler
        /// rebuilds _DicMagasin from the invmagasin rows of all loaded headers, where Add throws if
        /// two rows share a store.
        /// </summary>
        private MetierInventaire()
        {
            base.JobTypes = JobTypes.base_gestion;
            base.EvApresLoad += delegate(object sender, ContexteMetierForLoadEventArgs e)
            {
                this._DicMagasin.Clear();
                foreach (TClassTable current in this._Inventaires)
                {
                    foreach (TClassTable current2 in current.GetTables("invmagasin"))
                    {
                        this._DicMagasin.Add((long)current2["no_magasin"], current2);
                    }
                }
            };
        }
        /// <summary>
        /// No data checks are defined; the list is empty.
        /// </summary>
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            return new List<int>();
        }
        /// <summary>
        /// Creates the single root collection of invent rows, which Ref_Invent gives an invmagasin
        /// child collection.
        /// </summary>
        protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
        {
            this._Inventaires = new TClassTables(Parent, new MetierInventaire.Ref_Invent(), ContexteCMetier);
            return new TClassTable[]{ this._Inventaires };
        }
        /// <summary>
        /// Builds the direct-entry grid for one model: a header per store from the inventory
        /// filter, a cell per size with article prices, stock and barcode, counted quantities, and,
        /// when LoadAjust is set and the inventory has an adjustment movement, adjustment
        /// quantities and tax factors.
        /// </summary>
        public MetierInventaire.SaisiesDirectes LoadCritmod(ContexteMetier ContexteMetier, string NoCritmod, bool LoadAjust)
        {
            // A non-numeric NoCritmod throws FormatException before any query runs; the parsed
            // number is used in every query.
            long noCritmod = long.Parse(NoCritmod, CultureInfo.InvariantCulture);
            MetierInventaire.SaisiesDirectes saisiesDirectes = new MetierInventaire.SaisiesDirectes();
            StringBuilder stringBuilder = new StringBuilder();
            StringBuilder stringBuilder2 = new StringBuilder();
            // Store columns for alias mag, shared by the grid query (starting at ordinal 10) and
            // the store-list query (starting at ordinal 1).
            string text = ProcedureFormatage.ChampSqlMagasin(new string[]{ "mag" });
            // Store-list query run as UID 99, so stores with no row in the grid still get a
            // header.
            stringBuilder2.AppendLine("SELECT mag.no_magasin, ");
            stringBuilder2.AppendLine(text);
            stringBuilder2.AppendLine("FROM magasin AS mag ");
            Filters.UserFilterComponent userFilterComponent = ContexteMetier.CreateFilter();
            userFilterComponent.FilterQuery(stringBuilder2.ToString());
            userFilterComponent.XMLFilter = this.GetInventFiltreXML();
            if (userFilterComponent.SQLFilter != "")
            {
                stringBuilder2.AppendLine("WHERE ");
                stringBuilder2.AppendLine(userFilterComponent.SQLFilter);
            }
            // One row per size and store: magasin joins every row, the full join adds article data
            // when the store has that article, and missing values fall back to 0 through COALESCE.
            stringBuilder.AppendLine("SELECT a.no_article, mag.no_magasin, lt.ordre, lt.libelle, MIN(c.code) AS code, ");
            stringBuilder.AppendLine("lt.no_libtaille, COALESCE(a.pa, 0), COALESCE(a.pa_hc, 0), COALESCE(a.pva, 0), COALESCE(a.stock, 0), ");
            stringBuilder.AppendLine(text);
            stringBuilder.AppendLine("FROM critcode AS cc ");
            stringBuilder.AppendLine("LEFT JOIN code AS c USING(no_code) ");
            stringBuilder.AppendLine("LEFT JOIN libtaille AS lt USING (no_libtaille) ");
            stringBuilder.AppendLine("LEFT JOIN magasin AS mag ON (true) ");
            stringBuilder.AppendLine("FULL JOIN article AS a ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille and a.no_magasin = mag.no_magasin) ");
            // Sizes with an empty label are excluded; HAVING below also drops sizes whose barcode
            // minimum is null.
            stringBuilder.AppendLine(string.Format(CultureInfo.InvariantCulture, "WHERE cc.no_critmod = '{0}' AND lt.libelle <> ''", noCritmod));
            userFilterComponent.FilterQuery(stringBuilder.ToString());
            userFilterComponent.XMLFilter = this.GetInventFiltreXML();
            if (userFilterComponent.SQLFilter != "")
            {
                stringBuilder.AppendLine(" AND ");
                stringBuilder.AppendLine(userFilterComponent.SQLFilter);
            }
            stringBuilder.AppendLine("GROUP BY a.no_article, mag.no_magasin, lt.ordre, lt.libelle, lt.no_libtaille, COALESCE(a.pa, 0), COALESCE(a.pa_hc, 0), COALESCE(a.pva, 0), COALESCE(a.stock, 0), ");
            stringBuilder.AppendLine(text);
            stringBuilder.AppendLine("HAVING MIN(c.code) IS NOT NULL");
            // Rows arrive by store code, then by size order, which fixes the order of NoMagasins
            // and LibTailles.
            stringBuilder.AppendLine("ORDER BY mag.code_magasin,  lt.ordre");
            // The UID of each query selects its case in the handler below.
            List<SQLQuery> querys = new List<SQLQuery>();
            querys.Add(new SQLQuery(0, stringBuilder.ToString()));
            querys.Add(new SQLQuery(99, stringBuilder2.ToString()));
            // Counted lines of this inventory for the model, joined to article to get the store
            // and filter on the model.
            querys.Add(new SQLQuery(1, string.Format("SELECT a.no_magasin, ia.no_article, ia.qsi, ia.qsr, ia.qsb, ia.no_invmagasin FROM invnewarticle AS ia LEFT JOIN invmagasin AS im USING(no_invmagasin) LEFT JOIN article AS a ON (a.no_article = ia.no_article) WHERE im.no_invent = '{1}' AND a.no_critmod = '{0}'", noCritmod, this.GetInventNoInvent())));
            if (LoadAjust)
            {
                if (this.GetInventNoEntMvt().HasValue)
                {
                    // Quantities delivered on adjustment movement lines for this model whose
                    // entmulti equals the inventory's no_entmvt.
                    querys.Add(new SQLQuery(2, string.Format("SELECT e.no_magasin, d.no_article, d.qt_liv FROM detmvt AS d LEFT JOIN ligmvt AS l ON (l.no_ligmvt = d.no_ligmvt) LEFT JOIN entmvt AS e ON (e.no_entmvt = l.no_entmvt) WHERE l.no_critmod = '{0}' AND e.entmulti = '{1}'", noCritmod, this.GetInventNoEntMvt())));
                    // For each store, the latest rate not after the inventory date for the model's
                    // tax group, for tax order 1 and order 10, or 0 when none exists.
                    querys.Add(new SQLQuery(3, string.Format("SELECT mag.no_magasin, COALESCE(tt1.taux,0), COALESCE(tt2.taux,0) FROM magasin AS mag LEFT JOIN critmod AS c ON(c.no_critmod = '{0}') LEFT JOIN modele AS m ON(c.no_modele = m.no_modele) LEFT JOIN taxe AS t1 ON(m.no_groupe_taxe = t1.no_groupe_taxe AND t1.no_pays = mag.no_pays AND t1.ordre = 1) LEFT JOIN tauxtaxe AS tt1 ON(tt1.no_taxe = t1.no_taxe AND tt1.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date <= '{1}' AND tt.no_taxe = t1.no_taxe AND tt.quarantaine = '{2}')) LEFT JOIN taxe AS t2 ON(m.no_groupe_taxe = t2.no_groupe_taxe AND t2.no_pays = mag.no_pays AND t2.ordre = 10) LEFT JOIN tauxtaxe AS tt2 ON(tt2.no_taxe = t2.no_taxe AND tt2.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date <= '{1}' AND tt.no_taxe = t2.no_taxe AND tt.quarantaine = '{2}')) ", noCritmod, StringSQL.FormatSQLDate(this.GetInventDate()), 0)));
                }
            }
            SQLDirectReader sqlDirectReader = new SQLDirectReader(ContexteMetier.Pool, querys.ToArray());
            // Every loop calls CancelCheck per row so a cancel request stops the load.
            sqlDirectReader.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                switch (SqlDataResult.Query.UID)
                {
                    case 0:
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            MetierInventaire.SaisieDirecteEnteteInfos saisieDirecteEnteteInfos = null;
                            string noMagasinGrille = SqlDataResult.DataReader.GetString(1);
                            // Sizes are keyed by lt.ordre; the first label read for a position is
                            // kept.
                            if (!saisiesDirectes.LibTailles.ContainsKey(SqlDataResult.DataReader.GetInt32(2)))
                            {
                                saisiesDirectes.LibTailles.Add(SqlDataResult.DataReader.GetInt32(2), SqlDataResult.DataReader.GetString(3));
                            }
                            // Both this case and case 99 check Entetes first, so each store gets
                            // one header whichever query is handled first.
                            if (!saisiesDirectes.Entetes.ContainsKey(noMagasinGrille))
                            {
                                saisieDirecteEnteteInfos = new MetierInventaire.SaisieDirecteEnteteInfos();
                                saisieDirecteEnteteInfos.No_Magasin = noMagasinGrille;
                                saisieDirecteEnteteInfos.Nom_Magasin = ProcedureFormatage.PMagasin(ContexteMetier.UserParams, null, ProcedureFormatage.ExtractObjects(SqlDataResult.DataReader, 10, ProcedureFormatage.NbSqlField_Magasin));
                                saisiesDirectes.NoMagasins.Add(noMagasinGrille);
                                saisiesDirectes.Entetes.Add(noMagasinGrille, saisieDirecteEnteteInfos);
                            }
                            else
                            {
                                saisieDirecteEnteteInfos = saisiesDirectes.Entetes[noMagasinGrille];
                            }
                            // The grid position is the size order, so cells line up across stores;
                            // Datas.Add throws if one store gets two rows with the same order.
                            MetierInventaire.SaisieDirecteInfos saisieDirecteInfos = new MetierInventaire.SaisieDirecteInfos(saisieDirecteEnteteInfos);
                            saisieDirecteInfos.PositionGrilleTaille = SqlDataResult.DataReader.GetInt32(2);
                            saisieDirecteInfos.No_Article = SqlDataResult.DataReader.GetString(0);
                            saisieDirecteInfos.No_Magasin = noMagasinGrille;
                            saisieDirecteInfos.Code_barres = SqlDataResult.DataReader.GetString(4).Trim();
                            saisieDirecteInfos.PA = SqlDataResult.DataReader.GetDecimal(6);
                            saisieDirecteInfos.PA_HC = SqlDataResult.DataReader.GetDecimal(7);
                            saisieDirecteInfos.PV = SqlDataResult.DataReader.GetDecimal(8);
                            saisieDirecteInfos.CurrentStock = SqlDataResult.DataReader.GetInt32(9);
                            saisieDirecteInfos.No_LibTaille = SqlDataResult.DataReader.GetString(5);
                            // Only existing articles are indexed by number, so counted and
                            // adjustment rows for an article missing from the grid are ignored.
                            if (saisieDirecteInfos.No_Article != null && !saisieDirecteEnteteInfos.NoArticle_PositionGr.ContainsKey(saisieDirecteInfos.No_Article))
                            {
                                saisieDirecteEnteteInfos.NoArticle_PositionGr.Add(saisieDirecteInfos.No_Article, saisieDirecteInfos.PositionGrilleTaille);
                            }
                            saisieDirecteEnteteInfos.Datas.Add(saisieDirecteInfos.PositionGrilleTaille, saisieDirecteInfos);
                            // The first barcode read for a position is kept for the whole grid.
                            if (!saisiesDirectes.CodesBarres.ContainsKey(saisieDirecteInfos.PositionGrilleTaille))
                            {
                                saisiesDirectes.CodesBarres.Add(saisieDirecteInfos.PositionGrilleTaille, saisieDirecteInfos.Code_barres);
                            }
                        }
                        break;
                    case 1:
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            string noMagasinSaisie = SqlDataResult.DataReader.GetString(0);
                            string noArticleSaisie = SqlDataResult.DataReader.GetString(1);
                            // A counted row is applied only if its store and article are in the
                            // grid; several rows for one cell are summed.
                            if (saisiesDirectes.Entetes.ContainsKey(noMagasinSaisie) && saisiesDirectes.Entetes[noMagasinSaisie].NoArticle_PositionGr.ContainsKey(noArticleSaisie))
                            {
                                MetierInventaire.SaisieDirecteInfos saisie = saisiesDirectes.Entetes[noMagasinSaisie].Datas[saisiesDirectes.Entetes[noMagasinSaisie].NoArticle_PositionGr[noArticleSaisie]];
                                saisie.No_InvMagasin = SqlDataResult.DataReader.GetString(5);
                                saisie.QSI += SqlDataResult.DataReader.GetInt32(2);
                                // QSOI takes the running QSI total, so once all rows are read it
                                // holds the summed count.
                                saisie.QSOI = saisie.QSI;
                                saisie.QSR += SqlDataResult.DataReader.GetInt32(3);
                                saisie.QSB += SqlDataResult.DataReader.GetInt32(4);
                            }
                        }
                        break;
                    case 2:
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            string noMagasinAjust = SqlDataResult.DataReader.GetString(0);
                            string noArticleAjust = SqlDataResult.DataReader.GetString(1);
                            if (saisiesDirectes.Entetes.ContainsKey(noMagasinAjust) && saisiesDirectes.Entetes[noMagasinAjust].NoArticle_PositionGr.ContainsKey(noArticleAjust))
                            {
                                MetierInventaire.SaisieDirecteInfos ajust = saisiesDirectes.Entetes[noMagasinAjust].Datas[saisiesDirectes.Entetes[noMagasinAjust].NoArticle_PositionGr[noArticleAjust]];
                                // Adjustment quantities are summed per cell and copied to QSOA the
                                // same way as QSI to QSOI.
                                ajust.QSA += SqlDataResult.DataReader.GetInt32(2);
                                ajust.QSOA = ajust.QSA;
                            }
                        }
                        break;
                    case 3:
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            string noMagasinTaxe = SqlDataResult.DataReader.GetString(0);
                            if (saisiesDirectes.Entetes.ContainsKey(noMagasinTaxe))
                            {
                                MetierInventaire.SaisieDirecteEnteteInfos enteteTaxe = saisiesDirectes.Entetes[noMagasinTaxe];
                                // Rates become factors: a stored rate of 0.2 gives 1.2; a store
                                // without a rate gets 1.
                                enteteTaxe.Taxe1 = decimal.One + SqlDataResult.DataReader.GetDecimal(1);
                                enteteTaxe.Taxe2 = decimal.One + SqlDataResult.DataReader.GetDecimal(2);
                            }
                        }
                        break;
                    case 99:
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            string item = SqlDataResult.DataReader.GetString(0);
                            MetierInventaire.SaisieDirecteEnteteInfos value;
                            // Stores from the filtered list that had no grid row get an empty
                            // header with their formatted name.
                            if (!saisiesDirectes.Entetes.ContainsKey(item))
                            {
                                value = new MetierInventaire.SaisieDirecteEnteteInfos();
                                value.No_Magasin = item;
                                value.Nom_Magasin = ProcedureFormatage.PMagasin(ContexteMetier.UserParams, null, ProcedureFormatage.ExtractObjects(SqlDataResult.DataReader, 1, ProcedureFormatage.NbSqlField_Magasin));
                                saisiesDirectes.NoMagasins.Add(item);
                                saisiesDirectes.Entetes.Add(item, value);
                            }
                        }
                        break;
                }
            };
            // Runs the queries, passing each result to the handler, before the filled grid is
            // returned.
            sqlDirectReader.Execute(ContexteMetier.ProgressTraitment, new object[0]);
            return saisiesDirectes;
        }
        /// <summary>
        /// Loads a single inventory header with its invmagasin rows; No_Invent must parse as a
        /// long.
        /// </summary>
        public static MetierInventaire LoadInvent(ContexteMetier ContexteMetier, string No_Invent)
        {
            MetierInventaire metierInventaire = new MetierInventaire();
            metierInventaire.Load(ContexteMetier, new ChampWhere[]
            {
                new ChampWhere("invent", string.Format(CultureInfo.InvariantCulture, "invent.no_invent = {0}", long.Parse(No_Invent, CultureInfo.InvariantCulture)), "", "")
            });
            return metierInventaire;
        }
        /// <summary>
        /// Returns an instance with one new empty header at index 0; _Inventaires is set only in
        /// NewClass, so this relies on it having been called during construction.
        /// </summary>
        public static MetierInventaire CreateInvent()
        {
            MetierInventaire metierInventaire = new MetierInventaire();
            metierInventaire._Inventaires.AddNewClassTable();
            return metierInventaire;
        }
        /// <summary>
        /// The file number is parsed and rewritten in invariant form before use; only the file's
        /// inventory header and the invmagasin row of the file's store are loaded, so _DicMagasin
        /// holds that store alone.
        /// </summary>
        public static TemplateObjet.API.ULogInfo MAJInvBar(ContexteMetier ContexteMetier, string No_EntInvbar, bool ForceMaj, bool Nur = false)
        {
            string noEntInvbar = long.Parse(No_EntInvbar, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            MetierInventaire metierInventaire = new MetierInventaire();
            metierInventaire.IsControleWhere = false;
            metierInventaire.Load(ContexteMetier, new ChampWhere[]
            {
                new ChampWhere("invent", string.Format("invent.no_invent IN(SELECT no_invent FROM entinvbar WHERE no_entinvbar = {0})", noEntInvbar), "", ""),
                new ChampWhere("invmagasin", string.Format("invmagasin.no_magasin IN(SELECT no_magasin FROM entinvbar WHERE no_entinvbar = {0})", noEntInvbar), "", "")
            });
            return metierInventaire._MAJInvBar(ContexteMetier, noEntInvbar, ForceMaj, Nur);
        }
        /// <summary>
        /// Deletes an inventory and all its rows in one transaction, children first, once
        /// IsDeleteMasseSQL allows it; an error rolls back and is rethrown.
        /// </summary>
        public static void MasseDelete(ContexteMetier ContexteMetier, long no)
        {
            if (!CMetier.IsDeleteMasseSQL(ContexteMetier, "invent", no))
            {
                return;
            }
            ContexteMetier.Transaction(true);
            try
            {
                // Failures deleting legacy invarticle and invcritmod rows are ignored, so the
                // delete of the newer tables still runs.
                try
                {
                    CMetier.DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_invarticle FROM invarticle  WHERE no_invent = {0}", no), "invarticle", null, new string[0]);
                }
                catch
                {
                }
                try
                {
                    CMetier.DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_invcritmod FROM invcritmod  WHERE no_invent = {0}", no), "invcritmod", null, new string[0]);
                }
                catch
                {
                }
                // invnewcritmod and invnewarticle have two-column keys, so the delete condition
                // names both columns in the order the select returns them.
                CMetier.DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_critmod, no_invent FROM invnewcritmod  WHERE no_invent = {0}", no), "invnewcritmod", "no_critmod = {0} and no_invent = {1}", new string[]
                {
                "no_critmod",
                "no_invent"
                });
                CMetier.DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_article, no_invmagasin FROM invnewarticle LEFT JOIN invmagasin using(no_invmagasin) WHERE no_invent = {0}", no), "invnewarticle", "no_article = {0} and no_invmagasin = {1}", new string[]
                {
                "no_article",
                "no_invmagasin"
                });
                // invmagasin and then invent go last, after all rows that refer to them.
                CMetier.DeleteMasseSQL(ContexteMetier, string.Format("SELECT no_invmagasin  FROM invmagasin  WHERE no_invent = {0}", no), "invmagasin", null, new string[0]);
                CMetier.DeleteMasseSQL(ContexteMetier, "invent", no);
                ContexteMetier.Commit();
            }
            catch (Exception ex)
            {
                ContexteMetier.RollBack();
                throw ex;
            }
        }
        /// <summary>
        /// Computes theoretical stock per article for every non-quarantined store matching the
        /// inventory filter, resets or writes invnewarticle rows, registers models in
        /// invnewcritmod, prunes stores and models no longer covered and sets state Prepared; with
        /// UninvParMagasin each store gets its own header.
        /// </summary>
        public void PreparationInventaire(ContexteMetier ContexteMetier, bool UninvParMagasin = false, bool ForceSaisieZero = false)
        {
            // Preparation is refused with UEG_Exception unless the context is the TLR.
            if (!ContexteMetier.IsTLR)
            {
                throw new UEG_Exception(16777378, new object[]
                {
                    LoadResources.LoadPack.Translate("La préaration de l'inventaire peut se faire que sur le TLR")
                });
            }
            Dictionary<long, long> monnaiesmagasin = new Dictionary<long, long>();
            Dictionary<long, string> magnom = new Dictionary<long, string>();

            #region Preparation affichage progression
            ProgressTraitment progressTraitment = ContexteMetier.ProgressTraitment;

            progressTraitment.Stats.ClearSteps();
            progressTraitment.Stats.ChangeToStep(0, 0);

            progressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Inventaire"), LoadResources.LoadPack.Translate("Calcule des inventaires"), true));
            progressTraitment.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Enregistrement des données dans la base"), LoadResources.LoadPack.Translate("Enregistre les données des inventaires dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"), true));
            progressTraitment.Stats.ChangeToStep(0, 0);
            #endregion

            bool paramsmajnegatif = true;

            #region Recupere la liste des magasins en fonction du filtre d'inventaire
            // The inventory's XML filter is applied first to the store list, then to the article
            // count, then to the article and model queries of each store.
            Filters.UserFilterComponent filterArticle = ContexteMetier.CreateFilter();
            filterArticle.XMLFilter = this.GetInventFiltreXML();
            filterArticle.FilterQuery("FROM magasin");

            string sql = "SELECT no_magasin, no_monnaies, code_magasin, nom, ville, t_nomsociete FROM magasin WHERE quarantaine = 0";
            string where = filterArticle.SQLFilter;
            if (where != "")
            {
                sql += " AND " + where;
            }

            // Stores in query order; monnaiesmagasin and magnom are keyed by the same store
            // numbers.
            List<long> magasins = new List<long>();
            ContexteMetier.SQLReader(sql, delegate (SQLReaderResult data)
            {
                magasins.Add(data.DataReader.GetInt64(0));
                monnaiesmagasin.Add(data.DataReader.GetInt64(0), data.DataReader.GetInt64(1));
                magnom.Add(data.DataReader.GetInt64(0), ProcedureFormatage.PMagasin(ContexteMetier.UserParams, null,
                                                                                                new object[] { data.DataReader.GetInt32(2),
                                                                                                                    data.DataReader.GetString(3),
                                                                                                                    data.DataReader.GetString(4),
                                                                                                                    data.DataReader.GetString(5) }));
            });
            // With no matching store the method returns before any transaction is opened.
            if (magasins.Count == 0) return;

            // The number of non-quarantined articles matching the filter becomes the total of step
            // 0.
            sql = "SELECT count(*) FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) WHERE modele.quarantaine = 0 and critmod.quarantaine = 0";
            filterArticle.FilterQuery(" FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) ");
            where = filterArticle.SQLFilter;
            if (where != "")
            {
                sql += " AND " + where;
            }
            ContexteMetier.SQLReader(sql, delegate (SQLReaderResult data)
            {
                progressTraitment.Stats.ChangeToStep(0, data.DataReader.GetInt64(0));
            });
            #endregion

            // Index of the header being filled; it advances per store only with UninvParMagasin,
            // otherwise every store writes under header 0.
            int cptentete = 0;
            // Running count of saves queued for the progress total of step 1; the per-store part
            // is counted in blocks of 100.
            int nattentes = 0;
            string libelleinventaire = GetInventLibelle();

            this.BeginTransation(ContexteMetier, true, true);
            #region Premiere "saisie" zero qsr et qsb
            // Reset values applied to a store's existing lines before recomputing: qsr, qsb and
            // qtransit to 0, and qsi too when ForceSaisieZero is set.
            Fields fieldssi = new Fields();
            fieldssi.Add(new Field("qsr", 0));
            fieldssi.Add(new Field("qsb", 0));
            fieldssi.Add(new Field("qtransit", 0));
            if (ForceSaisieZero)
                fieldssi.Add(new Field("qsi", 0));
            #endregion
            #region MAJ Saisies
            try
            {
                HashSet<string> critmods = new HashSet<string>();
                Instructions imaginvent = new Instructions();

                foreach (long no_magasin in magasins)
                {
                    // Rebuilds the temporary history tables for this store before its article
                    // query reads them.
                    _ViewMagasin(ContexteMetier, no_magasin);

                    // Reuses or appends the header at cptentete with the store's currency, state 1
                    // and a new preparation date.
                    AddInvent(cptentete, monnaiesmagasin[no_magasin]);

                    // When splitting across more than one store, the header's label becomes the
                    // lower-cased "label (store)" and its filter is narrowed to this store only.
                    if (UninvParMagasin && magasins.Count > 1)
                    {
                        _Inventaires[cptentete]["libelle"] = (libelleinventaire + " (" + magnom[no_magasin] + ")").ToLower();

                        Filters.UserFilterComponent Tmp = ContexteMetier.CreateFilter();
                        Tmp.XMLFilter = this.GetInventFiltreXML();
                        Tmp.FilterQuery(" FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) ");

                        Tmp.ExcludeAll("Magasin");
                        Tmp.Include("Magasin", no_magasin.ToString());

                        _Inventaires[cptentete]["filtre"] = Tmp.XMLFilter;
                    }

                    AddInvMagasin(no_magasin, cptentete);

                    BlockSauvegarde();

                    // Per-store article count used as the percent divisor in split mode; 0 is
                    // raised to 1 so the division below cannot divide by zero.
                    long total_article = 0;
                    if (UninvParMagasin)
                    {
                        sql = string.Format("SELECT count(*) FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) WHERE modele.quarantaine = 0 and critmod.quarantaine = 0 AND article.no_magasin = {0}", no_magasin);
                        filterArticle.FilterQuery(" FROM article LEFT JOIN critmod USING(no_critmod) LEFT JOIN modele USING(no_modele) ");
                        where = filterArticle.SQLFilter;
                        if (where != "")
                        {
                            sql += " AND " + where;
                        }
                        ContexteMetier.SQLReader(sql, delegate (SQLReaderResult data)
                        {
                            total_article = data.DataReader.GetInt64(0);
                        });
                        if (total_article == 0)
                        {
                            total_article++;
                        }
                    }

                    StringBuilder stringBuilderrarticle = new StringBuilder();
                    // Theoretical stock is the current stock plus the summed history quantities
                    // dated after the inventory date; stock 10 with history summing +3 gives 13.
                    string tmpstr99 = "a.stock + SUM(COALESCE(h.qte, 0))";
                    stringBuilderrarticle.Append("SELECT ");
                    stringBuilderrarticle.Append("a.no_article, ");
                    stringBuilderrarticle.Append(tmpstr99);
                    stringBuilderrarticle.Append(" AS stock, ");
                    // Average purchase price is the stock value plus the history value, passed
                    // through SDIV with the theoretical stock.
                    stringBuilderrarticle.Append("SDIV(a.stock * a.pamp + SUM(COALESCE(h.paqte, 0)), ");
                    stringBuilderrarticle.Append(tmpstr99);
                    stringBuilderrarticle.Append(") AS pamp, ");
                    // Transit is the article's qtraem plus the summed transit column of the
                    // history parts.
                    stringBuilderrarticle.Append("a.qtraem + SUM(COALESCE(h.transit, 0)) ");
                    stringBuilderrarticle.Append("FROM article AS a ");
                    stringBuilderrarticle.Append("LEFT JOIN (");

                    // The vte, traemission and vtegros parts add their own signed qte and paqte,
                    // the trareception and mvt parts enter negated, receptransit adds transit and
                    // traemissiontheorique subtracts it.
                    stringBuilderrarticle.Append("SELECT v.no_article, sum(v.qte) as qte, sum(v.paqte) as paqte, 0 as transit ");
                    stringBuilderrarticle.AppendFormat("FROM _view_histo_vte AS v LEFT JOIN article AS a1 USING(no_article) WHERE v.datevaleur > '{0}' AND a1.no_magasin = {1} "
                            , StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                    stringBuilderrarticle.Append("GROUP BY v.no_article ");

                    stringBuilderrarticle.Append(" UNION ALL ");
                    stringBuilderrarticle.Append("SELECT e.no_article, sum(e.qte) as qte, sum(e.paqte) as paqte, 0 as transit ");
                    stringBuilderrarticle.AppendFormat("FROM _view_histo_traemission AS e LEFT JOIN article AS a1 USING(no_article) WHERE e.datevaleur > '{0}' AND a1.no_magasin = {1} "
                                                            , StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                    stringBuilderrarticle.Append("GROUP BY e.no_article ");

                    stringBuilderrarticle.Append(" UNION ALL ");
                    stringBuilderrarticle.Append("SELECT t.no_article, 0 as qte, 0 as paqte, sum(t.qte) as transit ");
                    stringBuilderrarticle.AppendFormat("FROM _view_histo_receptransit AS t LEFT JOIN article AS a1 USING(no_article) WHERE t.datevaleur > '{0}' AND a1.no_magasin = {1} "
                                                            , StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                    stringBuilderrarticle.Append("GROUP BY t.no_article ");

                    stringBuilderrarticle.Append(" UNION ALL ");
                    stringBuilderrarticle.Append("SELECT t.no_article, 0 as qte, 0 as paqte, -sum(t.qte) as transit ");
                    stringBuilderrarticle.AppendFormat("FROM _view_histo_traemissiontheorique AS t LEFT JOIN article AS a1 USING(no_article) WHERE t.datevaleur > '{0}' AND a1.no_magasin = {1} "
                            , StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                    stringBuilderrarticle.Append("GROUP BY t.no_article ");

                    stringBuilderrarticle.Append(" UNION ALL ");
                    stringBuilderrarticle.Append("SELECT g.no_article, sum(g.qte) as qte, sum(g.paqte) as paqte, 0 as transit ");
                    stringBuilderrarticle.AppendFormat("FROM _view_histo_vtegros AS g LEFT JOIN article AS a1 USING(no_article) WHERE g.datevaleur > '{0}' AND a1.no_magasin = {1} "
                                                            , StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                    stringBuilderrarticle.Append("GROUP BY g.no_article ");

                    stringBuilderrarticle.Append(" UNION ALL ");
                    stringBuilderrarticle.Append("SELECT r.no_article, -sum(r.qte) as qte, -sum(r.paqte) as paqte, 0 as transit ");
                    stringBuilderrarticle.AppendFormat("FROM _view_histo_trareception AS r LEFT JOIN article AS a1 USING(no_article) WHERE r.datevaleur > '{0}' AND a1.no_magasin = {1} "
                                                            , StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                    stringBuilderrarticle.Append("GROUP BY r.no_article ");

                    stringBuilderrarticle.Append(" UNION ALL ");
                    stringBuilderrarticle.Append("SELECT m.no_article, -sum(m.qte) as qte, -sum(m.paqte) as paqte, 0 as transit ");
                    stringBuilderrarticle.AppendFormat("FROM _view_histo_mvt AS m LEFT JOIN article AS a1 USING(no_article) WHERE m.datevaleur > '{0}' AND a1.no_magasin = {1} "
                                                            , StringSQL.FormatSQLDate(GetInventDate()), no_magasin);
                    stringBuilderrarticle.Append("GROUP BY m.no_article ");

                    stringBuilderrarticle.Append(") AS h USING(no_article) ");
                    stringBuilderrarticle.Append("LEFT JOIN critmod USING(no_critmod) ");
                    stringBuilderrarticle.Append("LEFT JOIN modele USING(no_modele) ");

                    // The filter is computed from the query before WHERE, and its condition is
                    // appended after the quarantine tests.
                    filterArticle.FilterQuery(stringBuilderrarticle.ToString());
                    stringBuilderrarticle.Append("WHERE modele.quarantaine = 0 AND critmod.quarantaine = 0");
                    if (filterArticle.SQLFilter != "")
                    {
                        stringBuilderrarticle.Append(" AND ");
                        stringBuilderrarticle.Append(filterArticle.SQLFilter);
                    }
                    // Restricts the articles to this store; the history subqueries are already
                    // limited to it through a1.no_magasin.
                    stringBuilderrarticle.AppendFormat(" AND a.no_magasin = {0} ", no_magasin);

                    stringBuilderrarticle.Append("GROUP BY a.no_article, a.stock, a.pamp, a.qtraem ");


                    // Liste des critmod a supprimer
                    StringBuilder stringBuilderrcritmod = new StringBuilder();
                    // Non-quarantined models matching the filter; each is registered for the
                    // header and kept in critmods for the pruning step.
                    stringBuilderrcritmod.Append("SELECT c.no_critmod FROM critmod as c LEFT JOIN modele as m USING(no_modele) WHERE m.quarantaine = 0 AND c.quarantaine = 0");
                    filterArticle.FilterQuery(stringBuilderrcritmod.ToString());
                    if (filterArticle.SQLFilter != "")
                    {
                        stringBuilderrcritmod.Append(" AND ");
                        stringBuilderrcritmod.Append(filterArticle.SQLFilter);
                    }

                    List<string> articles = new List<string>();


                    // A store that already has a saved invmagasin row first gets its percent reset
                    // and all its existing lines reset with fieldssi, saved at once in blocks of
                    // 100.
                    if (this._DicMagasin[no_magasin]["no_invmagasin"] != null)
                    {
                        #region Met a jour le pourcentage d'inventaire sur le TLR
                        InsUpdateMagic ium = new InsUpdateMagic("invent", new Field[] { new Field("percentprepa", 0) }, this._Inventaires[cptentete].GetMagicField("no_invent"));
                        imaginvent.Add(ium);
                        #endregion

                        #region efface les qsb et qsr sur le magasin
                        InstructionUpdateWithCondition iuwc = new InstructionUpdateWithCondition("invnewarticle", fieldssi.ToArray(), "no_invmagasin = {0}",
                                                                                                             new Field[] { new Field("no_invmagasin", (long)_DicMagasin[no_magasin]["no_invmagasin"]) });
                        articles = new List<string>();

                        imaginvent.Add(iuwc);
                        #endregion

                        SauvegardeParBlock(100, imaginvent, new string[] { no_magasin.ToString() });
                        imaginvent.Clear();
                    }

                    // Percent state and row counter are per store, so split headers each run from
                    // 0.
                    long oldp100 = 0L;
                    long cpt_mag = 0;
                    // Reads from the temporary _solid_view_ tables built by _ViewMagasin instead
                    // of the views.
                    ContexteMetier.SQLReader(stringBuilderrarticle.ToString().Replace("_view_", "_solid_view_"), delegate (SQLReaderResult Data)
                    {
                        progressTraitment.Stats.CurrentNbMade += 1L;
                        cpt_mag++;
                        long percent;
                        if (UninvParMagasin)
                        {
                            // Split mode uses the store's own count: 50 of 200 articles gives (50
                            // + 10) * 100 / 200 = 30; otherwise the overall step totals are used.
                            percent = (cpt_mag + 10L) * 100 / total_article;
                        }
                        else
                        {
                            percent = (progressTraitment.Stats.CurrentNbMade + 10L) * 100 / progressTraitment.Stats.CurrentNbToDo;
                        }
                        if (percent != oldp100)
                        {
                            oldp100 = percent;
                            InsUpdateMagic ium = new InsUpdateMagic("invent", new Field[] { new Field("percentprepa", percent) }, this._Inventaires[cptentete].GetMagicField("no_invent"));
                            imaginvent.Add(ium);
                        }
                        long no_article = Data.DataReader.GetInt64(0);
                        int qsr = Data.DataReader.GetInt32(1);
                        decimal qpamp = Data.DataReader.GetDecimal(2);
                        int transit = Data.DataReader.GetInt32(3);
                        #region en fonction du parametre "pamajqsinegative"  Autorise ou pas les valeurs negatives
                        if (qsr < 0 && !paramsmajnegatif)
                        {
                            qsr = 0;
                        }
                        #endregion
                        // Articles with zero theoretical stock and zero transit get no row; their
                        // existing line keeps the reset values written above.
                        if (qsr != 0 || transit != 0)
                        {
                            #region Securité colonne qsr sur des valeurs extremes
                            // Theoretical stock beyond ±10,000,000 is stored as 0.
                            if (qsr > 10000000 || qsr < -10000000)
                            {
                                qsr = 0;
                            }
                            #endregion

                            Fields fields;
                            fields = new Fields();
                            fields.Add(new Field("no_article", no_article));
                            fields.Add(new Field("qsr", qsr));
                            fields.Add(this._DicMagasin[no_magasin].GetMagicField("no_invmagasin"));
                            // qsb is written with the same value as qsr.
                            fields.Add(new Field("qsb", qsr));
                            fields.Add(new Field("pamp", qpamp));
                            fields.Add(new Field("qtransit", transit));

                            if (ForceSaisieZero)
                                fields.Add(new Field("qsi", 0));

                            articles.Add(no_article.ToString());
                            InstInsertToUpdateMagic itemArticle = new InstInsertToUpdateMagic("invnewarticle", fields);
                            imaginvent.Add(itemArticle);
                        }
                    });
                    #region Met a jour les modèles que l'on a pas en modeles
                    ContexteMetier.SQLReader(stringBuilderrcritmod.ToString(), delegate (SQLReaderResult Data)
                    {
                        string no_critmod = Data.DataReader.GetInt64(0).ToString();
                        // Every matching model is inserted for the current header, for every store
                        // processed, and recorded once in critmods.
                        InstInsertToUpdateMagic itemCritmod = new InstInsertToUpdateMagic("invnewcritmod", new Field[]{   new Field("no_critmod", no_critmod),
                                                                                                    this._Inventaires[cptentete].GetMagicField("no_invent")});
                        imaginvent.Add(itemCritmod);
                        if (!critmods.Contains(no_critmod))
                        {
                            critmods.Add(no_critmod);
                        }
                    });
                    #endregion

                    // In split mode the store's header is marked 100 percent since it is complete.
                    if (UninvParMagasin)
                    {
                        #region Met a jour le pourcentage d'inventaire sur le TLR
                        InsUpdateMagic ium2 = new InsUpdateMagic("invent", new Field[] { new Field("percentprepa", 100) }, this._Inventaires[cptentete].GetMagicField("no_invent"));
                        imaginvent.Add(ium2);
                        #endregion
                    }

                    // Adds the number of 100-instruction blocks: 250 queued instructions give 2 +
                    // 1 = 3.
                    nattentes += (imaginvent.Count / 100 + ((imaginvent.Count % 100 == 0) ? 0 : 1));
                    SauvegardeParBlock(100, imaginvent, new string[] { no_magasin.ToString() });
                    imaginvent.Clear();
                    // Moves to the next header only in split mode.
                    if (UninvParMagasin)
                    {
                        cptentete++;
                    }
                }

                // Suppression des magasins surperflus du dictionnaire
                foreach (TClassTable invmagasin in this._DicMagasin.Values)
                {
                    // Saved invmagasin rows of stores no longer in the filtered list are deleted.
                    if (invmagasin["no_invmagasin"] != null && !magasins.Contains((long)invmagasin["no_magasin"]))
                    {
                        imaginvent.Add(new InstructionDelete("invmagasin", ((long)invmagasin["no_invmagasin"]).ToString()));
                    }
                }

                // Suppression des modeles surperflus du dictionnaire
                foreach (TClassTable invent in this._Inventaires)
                {
                    // For saved headers, models outside critmods lose their invnewcritmod rows and
                    // their articles' invnewarticle lines under that inventory.
                    if (invent["no_invent"] != null)
                    {
                        List<string> lcrit = new List<string>();
                        lcrit.AddRange(critmods);
                        imaginvent.Add(new InstructionDeleteMasse("invnewcritmod", lcrit,
                                                                                     "no_invent = {1} AND no_critmod NOT IN({0})",
                                                                                     new Field[] { new Field("no_invent", (long)invent["no_invent"]) }));

                        imaginvent.Add(new InstructionDeleteMasse("invnewarticle", lcrit,
                                                                                     "no_article IN(SELECT no_article FROM article WHERE no_critmod NOT IN({0})) AND no_invmagasin IN(SELECT no_invmagasin FROM invmagasin WHERE no_invent = {1})",
                                                                                     new Field[] { new Field("no_invent", (long)invent["no_invent"]) }));
                    }
                    // Every header, saved or new, is marked Prepared with the current UTC time.
                    invent["state"] = (int)InventaireStates.Prepared;
                    invent["date_derniere_prepa"] = DateTime.Now.ToUniversalTime();
                }

                // The pruning instructions are saved one per block, so each adds one to the
                // progress total.
                nattentes += imaginvent.Count;
                SauvegardeParBlock(1, imaginvent, new string[0]);
                BlockSauvegarde();

                progressTraitment.Stats.ChangeToStep(1, nattentes);

                try
                {
                    base.Commit();
                }
                catch (CancelException)
                {
                    base.RollBack();
                }
                catch (Exception ex)
                {
                    // A non-cancel error on commit is logged, rolled back and rethrown.
                    ContexteMetier.Logs.Error(ex);
                    base.RollBack();
                    throw;
                }
            }
            catch (CancelException)
            {
                base.RollBack();
            }
            catch
            {
                base.RollBack();
                throw;
            }
            #endregion
        }
        /// <summary>
        /// Returns the invmagasin row for a store, restoring an existing one or adding one under
        /// header Cpt; since the lookup is by store only, Cpt is ignored when the store is already
        /// known.
        /// </summary>
        public MagicNumber AddInvMagasin(long No_Magasin, int Cpt = 0)
        {
            if (this._DicMagasin.ContainsKey(No_Magasin))
            {
                this._DicMagasin[No_Magasin].Restore();
                return this._DicMagasin[No_Magasin].MagicNumber;
            }
            TClassTable invmagasin = this._Inventaires[Cpt].GetTables("invmagasin").AddNewClassTable();
            invmagasin["no_magasin"] = No_Magasin;
            this._DicMagasin.Add(No_Magasin, invmagasin);
            return invmagasin.MagicNumber;
        }
        /// <summary>
        /// Reuses header Cpt when it exists, restoring it and setting state 1, currency and
        /// preparation date; otherwise appends a header copying date, label and filter from header
        /// 0, so Cpt 2 with two headers creates the third.
        /// </summary>
        public MagicNumber AddInvent(int Cpt, long No_Monnaies)
        {
            if (this._Inventaires.Count > Cpt)
            {
                this._Inventaires[Cpt].Restore();
                this._Inventaires[Cpt]["state"] = 1;
                this._Inventaires[Cpt]["no_monnaies"] = No_Monnaies;
                this._Inventaires[Cpt]["date_derniere_prepa"] = DateTime.Now.ToUniversalTime();
                return this._Inventaires[Cpt].MagicNumber;
            }
            TClassTable invent = this._Inventaires.AddNewClassTable();
            invent["date"] = this._Inventaires[0]["date"];
            invent["libelle"] = this._Inventaires[0]["libelle"];
            invent["filtre"] = this._Inventaires[0]["filtre"];
            invent["state"] = 1;
            invent["no_monnaies"] = No_Monnaies;
            invent["date_derniere_prepa"] = DateTime.Now.ToUniversalTime();
            return invent.MagicNumber;
        }
        /// <summary>
        /// Accessors read and write header 0 only; the casts throw if the stored value has another
        /// type.
        /// </summary>
        public string GetInventLibelle()
        {
            return (string)this._Inventaires[0]["libelle"];
        }
        public DateTime GetInventDate()
        {
            return (DateTime)this._Inventaires[0]["date"];
        }
        public InventaireStates GetInventState()
        {
            return (InventaireStates)((int)this._Inventaires[0]["state"]);
        }
        public string GetInventFiltreXML()
        {
            return (string)this._Inventaires[0]["filtre"];
        }
        public long GetInventNoMonnaies()
        {
            return (long)this._Inventaires[0]["no_monnaies"];
        }
        /// <summary>
        /// Null until the header has been saved, which is why other methods test no_invent before
        /// using it.
        /// </summary>
        public long? GetInventNoInvent()
        {
            return (long?)this._Inventaires[0]["no_invent"];
        }
        public long? GetInventNoEntMvt()
        {
            return (long?)this._Inventaires[0]["no_entmvt"];
        }
        /// <summary>
        /// Unboxes newformat, so a missing value throws instead of reading as false.
        /// </summary>
        private bool GetInventNewFormat()
        {
            return (bool)this._Inventaires[0]["newformat"];
        }
        /// <summary>
        /// Labels are stored trimmed and lower-cased.
        /// </summary>
        public void SetInventLibelle(string Libelle)
        {
            this._Inventaires[0]["libelle"] = Libelle.Trim().ToLower();
        }
        /// <summary>
        /// Keeps only the date part; the history queries compare datevaleur to this value.
        /// </summary>
        public void SetInventDate(DateTime Date)
        {
            this._Inventaires[0]["date"] = Date.Date;
        }
        public void SetInventState(InventaireStates InventaireStates)
        {
            this._Inventaires[0]["state"] = (int)InventaireStates;
        }

        public void SetInventFiltreXML(string FiltreXML)
        {
            this._Inventaires[0]["filtre"] = FiltreXML;
        }
        public void SetInventNoMonnaies(long No_Monnaies)
        {
            this._Inventaires[0]["no_monnaies"] = No_Monnaies;
        }
        public void SetInventNoEntMVt(long? No_EntMvt)
        {
            this._Inventaires[0]["no_entmvt"] = No_EntMvt;
        }
        private void SetInventNewFormat()
        {
            this._Inventaires[0]["newformat"] = true;
        }
        /// <summary>
        /// Rebuilds seven local temporary tables, one per history view, each holding rows with
        /// non-zero qte (optionally for one store) and indexed on no_article for the joins of the
        /// preparation query.
        /// </summary>
        private void _ViewMagasin(ContexteMetier ContexteMetier, long? No_Magasin)
        {
            string crit = "";
            // With a store number each copy holds only that store's rows; with null it holds all
            // stores.
            if (No_Magasin.HasValue)
            {
                crit = string.Format(" AND no_magasin = {0}", No_Magasin);
            }
            // Each table is dropped first so that rebuilding for the next store does not fail on
            // an existing name.
            ContexteMetier.SQLReader("DROP TABLE IF EXISTS _solid_view_histo_vte", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader(string.Format("CREATE LOCAL TEMPORARY TABLE _solid_view_histo_vte AS SELECT * FROM _view_histo_vte WHERE qte <> 0{0}", crit), delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("CREATE INDEX ix__solid_view_histo_vteno_article ON _solid_view_histo_vte USING btree(no_article)", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("DROP TABLE IF EXISTS _solid_view_histo_traemission", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader(string.Format("CREATE LOCAL TEMPORARY TABLE _solid_view_histo_traemission AS SELECT * FROM _view_histo_traemission WHERE qte <> 0{0}", crit), delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("CREATE INDEX ix__solid_view_histo_traemissionno_article ON _solid_view_histo_traemission USING btree(no_article)", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("DROP TABLE IF EXISTS _solid_view_histo_receptransit", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader(string.Format("CREATE LOCAL TEMPORARY TABLE _solid_view_histo_receptransit AS SELECT * FROM _view_histo_receptransit WHERE qte <> 0{0}", crit), delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("CREATE INDEX ix__solid_view_histo_receptransitno_article ON _solid_view_histo_receptransit USING btree(no_article)", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("DROP TABLE IF EXISTS _solid_view_histo_vtegros", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader(string.Format("CREATE LOCAL TEMPORARY TABLE _solid_view_histo_vtegros AS SELECT * FROM _view_histo_vtegros WHERE qte <> 0{0}", crit), delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("CREATE INDEX ix__solid_view_histo_vtegrosno_article ON _solid_view_histo_vtegros USING btree(no_article)", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("DROP TABLE IF EXISTS _solid_view_histo_trareception", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader(string.Format("CREATE LOCAL TEMPORARY TABLE _solid_view_histo_trareception AS SELECT * FROM _view_histo_trareception WHERE qte <> 0{0}", crit), delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("CREATE INDEX ix__solid_view_histo_trareceptionno_article ON _solid_view_histo_trareception USING btree(no_article)", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("DROP TABLE IF EXISTS _solid_view_histo_mvt", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader(string.Format("CREATE LOCAL TEMPORARY TABLE _solid_view_histo_mvt AS SELECT * FROM _view_histo_mvt WHERE qte <> 0{0}", crit), delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("CREATE INDEX ix__solid_view_histo_mvtno_article ON _solid_view_histo_mvt USING btree(no_article)", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("DROP TABLE IF EXISTS _solid_view_histo_traemissiontheorique", delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader(string.Format("CREATE LOCAL TEMPORARY TABLE _solid_view_histo_traemissiontheorique AS SELECT * FROM _view_histo_traemissiontheorique WHERE qte <> 0{0}", crit), delegate (SQLReaderResult data)
            {
            });
            ContexteMetier.SQLReader("CREATE INDEX ix__solid_view_histo_traemissiontheoriqueno_article ON _solid_view_histo_traemissiontheorique USING btree(no_article)", delegate (SQLReaderResult data)
            {
            });
        }

        /// <summary>
        /// Lines found by SaisieDecode: article numbers grouped by store then by invmagasin, and
        /// their total count.
        /// </summary>
        private class DecoteInfos
        {
            public int NbTotal;
            public Dictionary<string, Dictionary<string, List<string>>> NoInvArticleByMags = new Dictionary<string, Dictionary<string, List<string>>>();
        }

        /// <summary>
        /// Table definition for invent; construction gives each invent row an invmagasin child
        /// collection and calls SetLecture on state.
        /// </summary>
        private class Ref_Invent : TRefTable
        {
            public Ref_Invent() : base("invent")
            {
                base.EvConstruction += delegate (object sender, TRefTable.EventArgsConstruction e)
                {
                    new TClassTables(e.Parent, new MetierInventaire.Ref_InvMagasin());
                    e.Parent.SetLecture("state", 0);
                };
            }
        }

        /// <summary>
        /// Table definition for invmagasin, with no construction handler work.
        /// </summary>
        private class Ref_InvMagasin : TRefTable
        {
            public Ref_InvMagasin() : base("invmagasin")
            {
                base.EvConstruction += delegate (object sender, TRefTable.EventArgsConstruction e)
                {
                };
            }
        }
        /// <summary>
        /// Grid returned by LoadCritmod: size labels and first barcodes keyed by size order, store
        /// numbers in insertion order, and a header per store.
        /// </summary>
        public class SaisiesDirectes
        {
            public Dictionary<int, string> LibTailles = new Dictionary<int, string>();
            public List<string> NoMagasins = new List<string>();
            public Dictionary<string, MetierInventaire.SaisieDirecteEnteteInfos> Entetes = new Dictionary<string, MetierInventaire.SaisieDirecteEnteteInfos>();
            public Dictionary<int, string> CodesBarres = new Dictionary<int, string>();
        }

        /// <summary>
        /// Per-store part of the grid; Taxe1 and Taxe2 hold 1 + rate when tax query 3 ran,
        /// otherwise 0, and NoArticle_PositionGr maps article numbers to grid positions in Datas.
        /// </summary>
        public class SaisieDirecteEnteteInfos
        {
            public string No_Magasin = "";
            public string Nom_Magasin = "";
            public decimal Taxe1;
            public decimal Taxe2;
            public Dictionary<int, MetierInventaire.SaisieDirecteInfos> Datas = new Dictionary<int, MetierInventaire.SaisieDirecteInfos>();
            public Dictionary<string, int> NoArticle_PositionGr = new Dictionary<string, int>();
            public string No_Monnaies = "";
        }

        /// <summary>
        /// One grid cell: an article size in one store with prices, current stock, counted
        /// quantities and adjustment quantities.
        /// </summary>
        public class SaisieDirecteInfos
        {
            public string No_Article = "";
            public string No_InvMagasin = "";
            public int PositionGrilleTaille;
            public string No_LibTaille = "";
            public string No_Magasin = "";
            public string Code_barres = "";
            public decimal PA;
            public decimal PA_HC;
            public decimal PV;
            /// <summary>
            /// Back-reference to the store header the cell belongs to, set once by the constructor.
            /// </summary>
            public readonly MetierInventaire.SaisieDirecteEnteteInfos Entete;
            public int QSB;
            public int QSR;
            public int QSI;
            /// <summary>
            /// Copies of QSI and QSA taken when loading, kept next to the values being edited.
            /// </summary>
            public int QSOI;
            public int QSA;
            public int QSOA;
            public int CurrentStock;
            public SaisieDirecteInfos(MetierInventaire.SaisieDirecteEnteteInfos entete)
            {
                this.Entete = entete;
            }
        }
    }
}
