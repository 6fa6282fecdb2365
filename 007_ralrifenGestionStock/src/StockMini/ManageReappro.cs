/*
 * Computes restocking for articles whose stock is under their minimum: it first plans transfers
 * between shops, then creates supplier orders for whatever is still missing. ComputeReappro drives
 * the run. CheckDepots and LoadArticles read depot shops and the articles that need stock.
 * PrepareArtToReappro ranks receiving and sending shops, using LoadArticlesReappro to read every
 * shop's rows for the concerned critmods. CheckExistingTransferts deducts open transfers,
 * GenerateTransferts writes transfer movements and GenerateCommandes inserts orders. Every step
 * mutates the same dictionaries of StockArticle objects in place, so the steps must run in this
 * order on one instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using TemplateObjet.ParamsControl;
using TemplateObjet;
using RepGestionSQL;
using RepGestionBase;
using RepGestionBase.Replication;
using RepCommon;
using GestionBase.ClassWrite;
using norteRo.Metier;
using LoadResources;
using Filters;
using logger;
using norteRo.Metier.Mouvement;

namespace norteRo.StockMini
{
    public class ManageReappro
    {
        /// <summary>
        /// Number of ligcde insert instructions gathered before GenerateCommandes runs them as one
        /// Operation. The header's update instruction also counts toward the first batch.
        /// </summary>
        private const int _LignesBlocInstructions = 10;
        /// <summary>
        /// Supplies UserParams, the daemon's SQL pool and the default collection used by queries,
        /// filters and the documents written.
        /// </summary>
        private RepEnvironment _Environment;
        private String NomReappro = LoadPack.Translate("Réappro.\nsur stocks d'alerte");
        private ReapproArgs _Args = new ReapproArgs();
        /// <summary>
        /// Articles loaded by LoadArticles, keyed by critmod and size, then by no_magasin. It holds
        /// only rows with a positive QteNeeded, or every row in Lissage mode. ReapproNeeded reads
        /// its count.
        /// </summary>
        private Dictionary<ArticleKey, Dictionary<string, StockArticle>> _ArtsNeedingReappro = new Dictionary<ArticleKey, Dictionary<string, StockArticle>>();
        /// <summary>
        /// Every article row of the critmods in _No_Critmods, whatever its stock, keyed like
        /// _ArtsNeedingReappro. These are the candidate senders. The objects are separate instances
        /// from those in _ArtsNeedingReappro, even for the same no_article.
        /// </summary>
        private Dictionary<ArticleKey, Dictionary<string, StockArticle>> _ArtsSupplyingReappro = new Dictionary<ArticleKey, Dictionary<string, StockArticle>>();
        /// <summary>
        /// Flat index by no_article over both loads. The first instance seen is kept, so an article
        /// read by LoadArticles keeps that instance here. CalculLissage and the DepotSpecial path
        /// use it to reach depot articles through No_Article_Depot.
        /// </summary>
        private Dictionary<string, StockArticle> _Articles = new Dictionary<string, StockArticle>();
        /// <summary>
        /// Receiving articles that were given an OrdrePrio by PrepareArtToReappro. Only keys
        /// present here and in _ArtEPrioritaires take part in transfers.
        /// </summary>
        private Dictionary<ArticleKey, Dictionary<string, StockArticle>> _ArtRPrioritaires = new Dictionary<ArticleKey, Dictionary<string, StockArticle>>();
        /// <summary>
        /// Sending articles that were given an OrdrePrio by PrepareArtToReappro, taken from
        /// _ArtsSupplyingReappro.
        /// </summary>
        private Dictionary<ArticleKey, Dictionary<string, StockArticle>> _ArtEPrioritaires = new Dictionary<ArticleKey, Dictionary<string, StockArticle>>();
        /// <summary>
        /// Rebuilt on each LoadArticles pass. It records with false every no_article that was kept
        /// as needing restock.
        /// </summary>
        private Dictionary<string, bool> _NoArtsNeedingReappro;
        private bool _Transferts;
        private bool _Commandes;
        /// <summary>
        /// Distinct critmods of the articles needing restock. PrepareArtToReappro collects them,
        /// and they feed the IN list of GetQueryArtReappro and the priority calculations.
        /// </summary>
        private List<string> _No_Critmods = new List<string>();
        /// <summary>
        /// Brand number to supplier numbers, read from lienfourmarque. ComputeReappro reduces
        /// brands with several suppliers to their active top-priority supplier. GenerateCommandes
        /// always orders from element [0].
        /// </summary>
        private Dictionary<string, List<string>> _MarqFourns = new Dictionary<string, List<string>>();
        public object Tag;
        /// <summary>
        /// Lookup shared by every StockArticle built in one run. LoadArticles recreates it and
        /// LoadArticlesReappro reuses it, so it must run after LoadArticles.
        /// </summary>
        private Dictionary<string, DonneeArt> _DicArticle;
        /// <summary>
        /// Quantity still pending on open transfers, summed per no_article of the linked-shop
        /// article. CheckExistingTransferts subtracts it from senders.
        /// </summary>
        private Dictionary<string, int> _ArtsAlreadySupplying = new Dictionary<string, int>();
        /// <summary>
        /// Depot shop numbers taken from magasin.code_depot. The join in GetBaseQuery matches
        /// code_depot against no_magasin, which is why these values are compared with no_magasin
        /// when receivers are ranked.
        /// </summary>
        private List<string> _MagasinsExcluPrio = new List<string>();
        /// <summary>
        /// SQL expression with {0} as the sales start date. It gives current stock (floored at 0)
        /// plus the units sold from that date up to yesterday, floored at 0. In Vente mode it
        /// serves as the target, so the target is the stock held before those sales.
        /// </summary>
        private const string rechercheVente = @"GREATEST(GREATEST(a.stock, 0) + (SELECT SUM(d.qt_vte) FROM detvte AS d WHERE date_vte >= '{0}' AND date_vte < now()::date AND d.no_article = a.no_article), 0)";
        public event CreateCdeEventHandler CreateCde;
        public event CreateTransfertEventHandler CreateTransfert;

        /// <summary>
        /// Restocking channel: ComputeReappro skips transfers for Cde and skips orders for Tra;
        /// Both allows both.
        /// </summary>
        public enum MethReappro
        {
            Tra = 0,
            Cde = 1,
            Both = 2
        }
        /// <summary>
        /// How QteReserve, the safety margin above StockIdeal, is derived. Aucun gives 0. Fixe adds
        /// StockSecuValue units. Pourcentage adds StockSecuValue percent of StockIdeal, rounded up.
        /// </summary>
        public enum StockSecu
        {
            Aucun = 0,
            Fixe = 1,
            Pourcentage = 2
        }

        /// <summary>
        /// Raised once per order header written by GenerateCommandes, when a code could be read
        /// back.
        /// </summary>
        public delegate void CreateCdeEventHandler(ManageReappro Source, CreateCdeEventArgs Args);
        /// <summary>
        /// Raised once per entry code of each movement returned by the transfer import in
        /// GenerateTransferts.
        /// </summary>
        public delegate void CreateTransfertEventHandler(ManageReappro Source, CreateTransfertEventArgs Args);

        /// <summary>
        /// Carries the created order's code_ent and the label of its collection.
        /// </summary>
        public class CreateCdeEventArgs
        {
            public string CodeCommande = "";
            public string Collection = "";

            public CreateCdeEventArgs(string CodeCommande, string Collection)
            {
                this.CodeCommande = CodeCommande;
                this.Collection = Collection;
            }
        }
        /// <summary>
        /// Carries the formatted code of a created transfer and the label of its collection.
        /// </summary>
        public class CreateTransfertEventArgs
        {
            public string CodeTransfert = "";
            public string Collection = "";

            public CreateTransfertEventArgs(string CodeTransfert, string Collection)
            {
                this.CodeTransfert = CodeTransfert;
                this.Collection = Collection;
            }
        }

        /// <summary>
        /// Every query and calculation reads these settings, so they must be assigned before
        /// ComputeReappro. Replacing the object takes effect on the next query built.
        /// </summary>
        public ReapproArgs Arguments
        {
            get
            {
                return _Args;
            }
            set
            {
                _Args = value;
            }
        }
        /// <summary>
        /// True once LoadArticles has kept at least one article. Before any load it is false.
        /// </summary>
        public bool ReapproNeeded
        {
            get
            {
                return _ArtsNeedingReappro.Count > 0;
            }
        }
        /// <summary>
        /// Set by GenerateTransferts once at least one transfer line was built for writing.
        /// </summary>
        public bool Transferts
        {
            get { return _Transferts; }
        }
        /// <summary>
        /// Set by GenerateCommandes after each order that passed the franco test was written.
        /// </summary>
        public bool Commandes
        {
            get { return _Commandes; }
        }

        public ManageReappro(RepEnvironment Environment)
        {
            _Environment = Environment;
        }

        /// <summary>
        /// Builds the SELECT and FROM parts of the article query, with no WHERE clause; callers
        /// append their own. Column aliases match the names LoadArticles and LoadArticlesReappro
        /// read. A null Args is treated as neither Vente nor MvtVenteUnique.
        /// </summary>
        public static string GetBaseQuery(IParamsValues UserParams, ReapproArgs Args)
        {
            StringBuilder WReq = new StringBuilder();
            WReq.Append("SELECT a.no_article AS a_no_article, a.no_libtaille AS a_no_libtaille, a.no_critmod AS a_no_critmod, ");
            WReq.Append("a.no_magasin AS a_no_magasin, GREATEST(a.stock, 0) AS a_stock, ");
            // In Vente mode a_cde is forced to 0, so quantities already on order are not deducted,
            // and the target becomes the sales-based expression. Otherwise a_cde sums cde, qcip
            // and qtrarep, and the target is qsm.
            if (Args != null && Args.Vente)
            {
                WReq.Append("0 AS a_cde, ");
                WReq.AppendFormat(rechercheVente, RepCommon.StringSQL.FormatSQLDate(Args.DateVte));
            }
            else
            {
                WReq.Append("(a.cde + a.qcip + a.qtrarep) AS a_cde, ");
                WReq.Append("a.qsm"); // a_mini
            }
            // Names whichever target expression was appended by the branch above.
            WReq.Append(" AS a_mini");
            WReq.Append(", mod.no_marque AS marq_no_marque, ");
            // Both tax columns are returned as 1 plus the rate, so a missing tax row yields a
            // multiplier of 1.
            WReq.Append("a.pa AS a_pa, a.pa_hc AS a_pa_hc, a.pva AS p_pv, COALESCE(tt1.taux,0)+1 AS taxe1, COALESCE(tt2.taux,0)+1 AS taxe2, ");
            WReq.Append("l.libelle AS l_libelle, l.ordre AS l_ordre, l.no_grille_taille AS l_no_grilletaille, ");
            // Same critmod and size held by the shop's depot (mag.code_depot). The value is NULL
            // when the depot has no such row, and equals a.no_article when the shop is its own
            // depot.
            WReq.Append("a2.no_article AS art_depot, ");
            // a_asmvt, by default, is true when any article of the same critmod in the shop has a
            // nonzero std, qlv, qrc or qvt. With MvtVenteUnique it is true when that critmod's
            // summed qvt in the shop reaches NbVente. It is stored as StockArticle.SansMouvement.
            if (Args == null || !Args.MvtVenteUnique)
                WReq.Append("(SELECT (bool_or(aa.std <> 0) or bool_or(aa.qlv <> 0) or bool_or(aa.qrc <> 0) or bool_or(aa.qvt <> 0)) FROM article AS aa WHERE aa.no_critmod = a.no_critmod AND aa.no_magasin = a.no_magasin) as a_asmvt ");
            else
                WReq.AppendFormat("(SELECT sum(aa.qvt) >= {0} FROM article AS aa WHERE aa.no_critmod = a.no_critmod AND aa.no_magasin = a.no_magasin) as a_asmvt ", Args.NbVente);
            WReq.Append("FROM article AS a LEFT JOIN critmod AS c ON (a.no_critmod = c.no_critmod) ");
            WReq.Append("LEFT JOIN magasin AS mag ON (a.no_magasin = mag.no_magasin) ");
            WReq.Append("LEFT JOIN article AS a2 ON (a.no_critmod = a2.no_critmod AND a.no_libtaille = a2.no_libtaille AND a2.no_magasin = mag.code_depot) ");
            WReq.Append("LEFT JOIN modele AS mod ON (mod.no_modele = c.no_modele) ");
            WReq.Append("LEFT JOIN libtaille AS l ON (a.no_libtaille = l.no_libtaille) ");
            // Tax rows of order 1 and order 10 for the model's tax group and the shop's country.
            // The rate joins below keep only rates valid today whose quarantine equals
            // TQuarantaine.Aucune.
            WReq.Append("LEFT JOIN taxe AS tax1 ON (mod.no_groupe_taxe = tax1.no_groupe_taxe AND mag.no_pays = tax1.no_pays AND tax1.ordre = 1) ");
            WReq.Append("LEFT JOIN tauxtaxe AS tt1 ON (tt1.no_taxe = tax1.no_taxe AND ");
            WReq.AppendFormat("tt1.date_debut <= '{1}' AND tt1.date_fin >= '{1}' AND tt1.no_taxe = tax1.no_taxe AND tt1.quarantaine = '{0}') ", (int)RepCommon.TQuarantaine.Aucune, RepCommon.StringSQL.FormatSQLDate(DateTime.Now));
            WReq.Append("LEFT JOIN taxe AS tax2 ON (mod.no_groupe_taxe = tax2.no_groupe_taxe AND mag.no_pays = tax2.no_pays AND tax2.ordre = 10) ");
            WReq.Append("LEFT JOIN tauxtaxe AS tt2 ON (tt2.no_taxe = tax2.no_taxe AND ");
            WReq.AppendFormat("tt2.date_debut <= '{1}' AND tt2.date_fin >= '{1}' AND tt2.no_taxe = tax2.no_taxe AND tt2.quarantaine = '{0}') ", (int)RepCommon.TQuarantaine.Aucune, RepCommon.StringSQL.FormatSQLDate(DateTime.Now));
            return WReq.ToString();
        }

        /// <summary>
        /// Appends the WHERE clause to the base query. First it picks the target expression: the
        /// sales expression in Vente mode; ForcedStockMini as a constant when not smoothing and it
        /// is above 0; a CASE that replaces a zero qsm when smoothing; otherwise a.qsm. For
        /// example, ForcedStockMini 3 without smoothing gives "GREATEST(a.stock, 0) &lt; 3".
        /// </summary>
        public string GetQuery(string Condition)
        {
            StringBuilder WReq = new StringBuilder();
            WReq.Append(GetBaseQuery(_Environment.UserParams, _Args));
            string StockMini = "a.qsm";
            if (_Args.Vente)
                StockMini = string.Format(rechercheVente, RepCommon.StringSQL.FormatSQLDate(_Args.DateVte));
            else if (!_Args.LissageStockMini && _Args.ForcedStockMini > 0)
                StockMini = _Args.ForcedStockMini.ToString();
            else if (_Args.LissageStockMini && _Args.ForcedStockMini >= 0)
                StockMini = string.Format("(CASE WHEN a.qsm = 0 THEN {0} ELSE a.qsm END)", _Args.ForcedStockMini);
            WReq.Append("WHERE ");
            // In Lissage or Vente mode no stock threshold is applied, so every article matching
            // the other conditions is read.
            if (_Args.Lissage || _Args.Vente)
                WReq.AppendFormat("true ");
            else
                switch (_Args.StockSecuType)
                {
                    case StockSecu.Aucun:
                        if (_Args.Lissage || _Args.Vente)
                            WReq.AppendFormat("true ");
                        else
                            WReq.AppendFormat("GREATEST(a.stock, 0) < {0} ", StockMini);
                        break;
                    // Fixe: with a target of 5 and StockSecuValue 2, rows with stock below 7 are
                    // kept.
                    case StockSecu.Fixe:
                        WReq.AppendFormat("(GREATEST(a.stock, 0) < {0} + {1} )", StockMini, _Args.StockSecuValue);
                        break;
                    // Pourcentage: with a target of 5 and 30, ceil(5 + 1.5) = 7, so rows with
                    // stock below 7 are kept.
                    case StockSecu.Pourcentage:
                        WReq.AppendFormat("(GREATEST(a.stock, 0) < ceil({0} + {0} * {1} / 100.0)) ", StockMini, _Args.StockSecuValue);
                        break;
                }
            // Outside Vente mode only articles with a positive qsm are read, unless
            // ForceStockMiniWhen0 is set. With that flag and ForceStockMiniInfA at 4, articles
            // with qsm below 4 are read.
            if (!_Args.Vente)
            {
                if (!_Args.ForceStockMiniWhen0)
                    WReq.Append("AND a.qsm > 0 ");
                if (_Args.ForceStockMiniWhen0 && _Args.ForceStockMiniInfA > 0)
                    WReq.AppendFormat("AND a.qsm < {0} ", _Args.ForceStockMiniInfA);
            }
            // Condition is the SQL produced by the user filter; an empty string adds nothing.
            if (Condition != "")
            {
                WReq.Append("AND ");
                WReq.Append(Condition);
            }
            return WReq.ToString();
        }

        /// <summary>
        /// Collects the distinct depot codes of all shops, ignoring null, empty and "0", into
        /// _MagasinsExcluPrio. Repeated calls do not add duplicates.
        /// </summary>
        private void CheckDepots(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool)
        {
            SQLDirectReader readerSite = new SQLDirectReader(SqlPool, "SELECT code_depot FROM magasin");
            readerSite.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                while (SqlDataResult.DataReader.Read())
                {
                    string code = SqlDataResult.DataReader.GetString(0);
                    if (code != null && code != "0" && code != "" && !_MagasinsExcluPrio.Contains(code))
                        _MagasinsExcluPrio.Add(SqlDataResult.DataReader.GetString(0));
                }
            };
            readerSite.Execute(LoadingTraitment);
        }

        /// <summary>
        /// Runs GetQuery and turns each row into a StockArticle with its need, surplus and reserve.
        /// Only articles that need stock, or all of them in Lissage mode, are kept in
        /// _ArtsNeedingReappro and _Articles. The handler resets the per-run collections before
        /// reading.
        /// </summary>
        private void LoadArticles(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string Condition)
        {
            SQLDirectReader ReaderArts = new SQLDirectReader(SqlPool, GetQuery(Condition));
            ReaderArts.QueryTimeOut = 1800000;
            ReaderArts.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {

                _ArtsNeedingReappro.Clear();
                _NoArtsNeedingReappro = new Dictionary<string, bool>();
                _DicArticle = new Dictionary<string, DonneeArt>();
                while (SqlDataResult.DataReader.Read())
                {
                    // Lets the running treatment stop the read between rows when the user cancels.
                    Reader.CancelCheck();
                    StockArticle NewArticle = new StockArticle(new ArticleKey(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_critmod")), SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_libtaille"))), SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_article")), _DicArticle, SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("l_ordre")));
                    NewArticle.Stock = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("a_stock"));
                    NewArticle.StockIdeal = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("a_mini"));
                    // Without smoothing, any ForcedStockMini of 0 or more replaces every target.
                    // With smoothing, only zero targets are replaced. StockIdealOrigin keeps this
                    // value before CalculLissage may lower StockIdeal.
                    if ((!_Args.LissageStockMini && _Args.ForcedStockMini >= 0) || (_Args.LissageStockMini && NewArticle.StockIdeal == 0))
                        NewArticle.StockIdeal = _Args.ForcedStockMini;
                    NewArticle.StockIdealOrigin = NewArticle.StockIdeal;
                    // Only a positive a_cde total is stored; zero or negative totals leave
                    // QteAlreadyOrdered unchanged.
                    if (SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("a_cde")) > 0)
                        NewArticle.QteAlreadyOrdered = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("a_cde"));
                    NewArticle.PA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa"));
                    NewArticle.PAHC = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa_hc"));
                    NewArticle.PV = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("p_pv"));
                    NewArticle.Taxe1 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe1"));
                    NewArticle.Taxe2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe2"));
                    NewArticle.NoMarque = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("marq_no_marque"));
                    NewArticle.No_Article_Depot = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("art_depot"));
                    NewArticle.No_Magasin = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_magasin"));
                    NewArticle.SansMouvement = SqlDataResult.DataReader.GetBoolean(SqlDataResult.DataReader.GetOrdinal("a_asmvt"));
                    // For the depot's own row, art_depot points back to itself, so it is cleared;
                    // otherwise the depot would be treated as its own source.
                    if (NewArticle.No_Article_Depot == NewArticle.NoArticle)
                        NewArticle.No_Article_Depot = null;
                    // Example for Pourcentage: StockIdeal 5 and StockSecuValue 30 give ceil(1.5) =
                    // 2 units of reserve.
                    switch (_Args.StockSecuType)
                    {
                        case StockSecu.Aucun:
                            NewArticle.QteReserve = 0;
                            break;
                        case StockSecu.Fixe:
                            NewArticle.QteReserve = _Args.StockSecuValue;
                            break;
                        case StockSecu.Pourcentage:
                            NewArticle.QteReserve = Convert.ToInt32(Math.Ceiling(NewArticle.StockIdeal * _Args.StockSecuValue / 100.0));
                            break;
                    }
                    // Need = target + reserve - stock - already ordered; for example 5 + 2 - 1 - 3
                    // = 3. When _Args.SansMouvement is set, only articles whose SansMouvement is
                    // true get a need; the others get 0.
                    if (!_Args.SansMouvement || NewArticle.SansMouvement)
                        NewArticle.QteNeeded = NewArticle.StockIdeal + NewArticle.QteReserve - NewArticle.Stock - NewArticle.QteAlreadyOrdered;
                    else
                        NewArticle.QteNeeded = 0;
                    // Surplus above target plus reserve; for example stock 9, target 5, reserve 2
                    // gives 2. Senders hand out only positive surplus until the reserve phases
                    // allow more.
                    NewArticle.QteDispo = NewArticle.Stock - (NewArticle.StockIdeal + NewArticle.QteReserve);
                    // A later row for the same size and shop replaces the earlier one in
                    // _ArtsNeedingReappro, while _Articles keeps the first instance.
                    if (NewArticle.QteNeeded > 0 || _Args.Lissage)
                    {
                        AddNewArticle(NewArticle);
                        if (!_Articles.ContainsKey(NewArticle.NoArticle))
                            _Articles.Add(NewArticle.NoArticle, NewArticle);
                        if (!_NoArtsNeedingReappro.ContainsKey(NewArticle.NoArticle))
                            _NoArtsNeedingReappro.Add(NewArticle.NoArticle, false);
                    }
                }
            };
            ReaderArts.Execute(LoadingTraitment);
        }

        /// <summary>
        /// Selects every shop's rows for the critmods in _No_Critmods. When Condition is true, it
        /// also requires stock above qsm plus the safety margin, computed in the way each case
        /// shows. The call in LoadArticlesReappro passes false.
        /// </summary>
        public string GetQueryArtReappro(bool Condition)
        {
            StringBuilder WReq = new StringBuilder();
            WReq.Append(GetBaseQuery(_Environment.UserParams, _Args));
            WReq.AppendFormat("WHERE a.no_critmod IN ({0}) ", RepCommon.StringSQL.GenerationIN(_No_Critmods));
            if (Condition)
            {
                WReq.Append("AND ");
                switch (_Args.StockSecuType)
                {
                    case StockSecu.Aucun:
                        WReq.Append("GREATEST(a.stock, 0) > a.qsm ");
                        break;
                    case StockSecu.Fixe:
                        WReq.AppendFormat("(GREATEST(a.stock, 0) > a.qsm + {0}) ", _Args.StockSecuValue);
                        break;
                    case StockSecu.Pourcentage:
                        WReq.AppendFormat("(GREATEST(a.stock, 0) > a.qsm * {0}) ", _Args.StockSecuValue / 100);
                        break;
                }
            }
            return WReq.ToString();
        }

        /// <summary>
        /// Loads the candidate senders, with the same column mapping as LoadArticles, then loads
        /// the brand-to-supplier links. QteAlreadyOrdered is not read here, and depot rows keep
        /// No_Article_Depot equal to their own NoArticle. CalculLissage relies on that to recognise
        /// depot rows.
        /// </summary>
        private void LoadArticlesReappro(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool)
        {
            SQLDirectReader ReaderArts = new SQLDirectReader(SqlPool, GetQueryArtReappro(false));
            ReaderArts.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                _ArtsSupplyingReappro.Clear();
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    ArticleKey key = new ArticleKey(SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_critmod")), SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_libtaille")));
                    StockArticle NewArticle = new StockArticle(key, SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_article")), _DicArticle, SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("l_ordre")));
                    NewArticle.Stock = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("a_stock"));
                    int Ideal = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("a_mini"));
                    if ((!_Args.LissageStockMini && _Args.ForcedStockMini >= 0) || (_Args.LissageStockMini && Ideal == 0))
                        Ideal = _Args.ForcedStockMini;
                    NewArticle.StockIdeal = Ideal;
                    NewArticle.StockIdealOrigin = NewArticle.StockIdeal;
                    NewArticle.PA = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa"));
                    NewArticle.PAHC = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("a_pa_hc"));
                    NewArticle.PV = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("p_pv"));
                    NewArticle.Taxe1 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe1"));
                    NewArticle.Taxe2 = SqlDataResult.DataReader.GetDecimal(SqlDataResult.DataReader.GetOrdinal("taxe2"));
                    NewArticle.NoMarque = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("marq_no_marque"));
                    NewArticle.No_Article_Depot = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("art_depot"));
                    NewArticle.No_Magasin = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("a_no_magasin"));
                    NewArticle.SansMouvement = SqlDataResult.DataReader.GetBoolean(SqlDataResult.DataReader.GetOrdinal("a_asmvt"));
                    switch (_Args.StockSecuType)
                    {
                        case StockSecu.Aucun:
                            NewArticle.QteReserve = 0;
                            break;
                        case StockSecu.Fixe:
                            NewArticle.QteReserve = _Args.StockSecuValue;
                            break;
                        case StockSecu.Pourcentage:
                            NewArticle.QteReserve = Convert.ToInt32(Math.Ceiling(NewArticle.StockIdeal * _Args.StockSecuValue / 100.0));
                            break;
                    }
                    if (!_Args.SansMouvement || NewArticle.SansMouvement)
                        NewArticle.QteNeeded = NewArticle.StockIdeal + NewArticle.QteReserve - NewArticle.Stock - NewArticle.QteAlreadyOrdered;
                    else
                        NewArticle.QteNeeded = 0;
                    NewArticle.QteDispo = NewArticle.Stock - (NewArticle.StockIdeal + NewArticle.QteReserve);

                    // One entry per size and shop; a repeated shop replaces the previous article.
                    if (_ArtsSupplyingReappro.ContainsKey(key))
                    {
                        if (_ArtsSupplyingReappro[key].ContainsKey(NewArticle.No_Magasin))
                            _ArtsSupplyingReappro[key][NewArticle.No_Magasin] = NewArticle;
                        else
                            _ArtsSupplyingReappro[key].Add(NewArticle.No_Magasin, NewArticle);
                    }
                    else
                    {
                        Dictionary<string, StockArticle> NewDic = new Dictionary<string, StockArticle>();
                        NewDic.Add(NewArticle.No_Magasin, NewArticle);
                        _ArtsSupplyingReappro.Add(key, NewDic);
                    }
                    // An article already indexed by LoadArticles keeps that instance in _Articles,
                    // although _ArtsSupplyingReappro now holds this new one.
                    if (!_Articles.ContainsKey(NewArticle.NoArticle))
                        _Articles.Add(NewArticle.NoArticle, NewArticle);
                }
            };
            ReaderArts.Execute(LoadingTraitment);
            // Distinct brand and supplier pairs. Each brand's list keeps the order in which the
            // database returns the rows.
            string RequetteMarqFourn = "SELECT DISTINCT lfm.no_marque AS lfm_nomarq, lfm.no_fournisseur AS lfm_nofourn FROM lienfourmarque AS lfm LEFT JOIN marque AS m ON (m.no_marque = lfm.no_marque)";
            SQLDirectReader ReaderMarqFourn = new SQLDirectReader(SqlPool, RequetteMarqFourn);
            ReaderMarqFourn.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                _MarqFourns.Clear();
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    string NoMarq = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("lfm_nomarq"));
                    string NoFourn = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("lfm_nofourn"));
                    if (!_MarqFourns.ContainsKey(NoMarq))
                        _MarqFourns.Add(NoMarq, new List<string>());
                    _MarqFourns[NoMarq].Add(NoFourn);
                }
            };
            ReaderMarqFourn.Execute(LoadingTraitment);
        }

        /// <summary>
        /// Adds or replaces an article in _ArtsNeedingReappro under its critmod/size key and its
        /// shop. An empty critmod or size number throws ArgumentException before anything is
        /// stored.
        /// </summary>
        internal void AddNewArticle(StockArticle Art)
        {
            if (Art.Key.NoCritmod == "")
                throw new ArgumentException(LoadPack.Translate("Le numéro de Critmod ne peut pas être nul !"), "Art.Key.NoCritmod");
            if (Art.Key.NoLibTaille == "")
                throw new ArgumentException(LoadPack.Translate("Le numéro de LibTaille ne peut pas être nul !"), "Art.Key.NoLibTaille");
            if (_ArtsNeedingReappro.ContainsKey(Art.Key))
            {
                if (_ArtsNeedingReappro[Art.Key].ContainsKey(Art.No_Magasin))
                    _ArtsNeedingReappro[Art.Key][Art.No_Magasin] = Art;
                else
                    _ArtsNeedingReappro[Art.Key].Add(Art.No_Magasin, Art);
            }
            else
            {
                Dictionary<string, StockArticle> InitDic = new Dictionary<string, StockArticle>();
                InitDic.Add(Art.No_Magasin, Art);
                _ArtsNeedingReappro.Add(Art.Key, InitDic);
            }
        }

        /// <summary>
        /// Runs one full restocking pass: load, rank, deduct pending transfers, write transfers,
        /// then write orders for what is still needed. The five progress steps follow those stages,
        /// and GenerateTransferts and GenerateCommandes reset steps 3 and 4 with their own totals.
        /// </summary>
        public void ComputeReappro(ProgressTraitment ComputeTraitment, ISqlConnectionsPool SqlPool)
        {
            ProgressStats Stats = ComputeTraitment.Stats;
            Stats.ClearSteps();
            Stats.AddStep(new ProgressStep());
            Stats.AddStep(new ProgressStep());
            Stats.AddStep(new ProgressStep());
            Stats.AddStep(new ProgressStep());
            Stats.AddStep(new ProgressStep());
            Stats.ChangeToStep(0, 3);
            Stats.CurrentNbMade++;

            // The user filter is prepared on the base query and given the saved XML filter. Its
            // SQLFilter becomes the extra condition of the article query.
            Filters.UserFilterComponent compUserFilter = new UserFilterComponent(_Environment.Daemon.SqlPool, _Environment.UserParams, "");
            compUserFilter.FilterQuery(GetBaseQuery(_Environment.UserParams, _Args));
            compUserFilter.XMLFilter = _Args.XMLFilter;
            CheckDepots(ComputeTraitment, SqlPool);
            LoadArticles(ComputeTraitment, SqlPool, compUserFilter.SQLFilter);
            // Nothing to restock: the method stops with no documents written, and both flags stay
            // false.
            if (_ArtsNeedingReappro.Count == 0)
                return;
            Stats.ChangeToStep(1, 3);
            Stats.CurrentNbMade++;
            PrepareArtToReappro(ComputeTraitment, SqlPool);
            Stats.ChangeToStep(2, 3);
            CheckExistingTransferts(ComputeTraitment, SqlPool);
            Stats.ChangeToStep(3, 3);
            // Transfers need at least one ranked receiver and one ranked sender. The pooled
            // connection is released in finally, even when generation throws.
            if (_Args.MethodeReappro != MethReappro.Cde && _ArtRPrioritaires.Count > 0 && _ArtEPrioritaires.Count > 0)
            {
                IDbConnection SqlConnection = SqlPool.GetConnection(ComputeTraitment);
                try
                {
                    GenerateTransferts(ComputeTraitment, SqlConnection, Stats);
                }
                finally
                {
                    SqlPool.Delock(SqlConnection);
                }
            }
            Stats.ChangeToStep(4, 3);

            // Stops at the first ranked receiver whose need is still positive after transfers;
            // that decides whether orders are needed.
            bool AllIsOk = true;
            foreach (KeyValuePair<ArticleKey, Dictionary<string, StockArticle>> kv in _ArtRPrioritaires)
            {
                foreach (KeyValuePair<string, StockArticle> kv2 in kv.Value)
                {
                    if (kv2.Value.QteNeeded > 0)
                    {
                        AllIsOk = false;
                        break;
                    }
                }
                if (!AllIsOk)
                    break;
            }

            // Orders are made only when some receiver still lacks stock and the method is not Tra.
            // Only receivers present in _ArtRPrioritaires can be ordered for.
            if (!AllIsOk && _Args.MethodeReappro != MethReappro.Tra)
            {
                Dictionary<string, Fournisseur> DicHighestFourn = new Dictionary<string, Fournisseur>();
                _Args.PrioritesFournisseur.LoadAllFourns(ComputeTraitment, _Environment.UserParams, "", SqlPool);
                foreach (KeyValuePair<string, List<string>> kv in _MarqFourns)
                {
                    // Only brands linked to several suppliers are narrowed. If the top-priority
                    // supplier is inactive, the brand keeps its full list and its first supplier
                    // is used.
                    if (kv.Value.Count > 1)
                    {
                        Fournisseur hPrio = _Args.PrioritesFournisseur.GetHighestPrio(kv.Value);
                        if (hPrio.Actif)
                            DicHighestFourn.Add(kv.Key, hPrio);
                    }
                }
                // Suppliers from the priority list come first. Rows read from the fournisseur
                // table are added only for suppliers not already present, so their franco
                // thresholds come from the priority objects.
                Dictionary<string, Fournisseur> dicfournisseur = new Dictionary<string, Fournisseur>();
                foreach (Fournisseur f in _Args.PrioritesFournisseur.Fournisseurs)
                {
                    if (!dicfournisseur.ContainsKey(f.No_Fournisseur))
                        dicfournisseur.Add(f.No_Fournisseur, f);
                }
                SQLDirectReader FranchisReader = new SQLDirectReader(SqlPool, string.Format("SELECT no_fournisseur, franco FROM fournisseur"));
                FranchisReader.DatasTraitment += delegate(SQLDirectReader sender, SQLReaderResult data)
                {
                    while (data.DataReader.Read())
                    {
                        Fournisseur f = new Fournisseur(data.DataReader.GetString(0), data.DataReader.GetDecimal(1));
                        if (!dicfournisseur.ContainsKey(f.No_Fournisseur))
                            dicfournisseur.Add(f.No_Fournisseur, f);
                    }
                };
                FranchisReader.Execute(ComputeTraitment);
                // Replaces each narrowed brand's supplier list with its single chosen supplier, so
                // element [0] in GenerateCommandes is that supplier.
                foreach (KeyValuePair<string, Fournisseur> kv in DicHighestFourn)
                {
                    List<string> LstFourn = new List<string>();
                    LstFourn.Add(kv.Value.No_Fournisseur);
                    _MarqFourns[kv.Key] = LstFourn;
                }
                IDbConnection SqlConnection = SqlPool.GetConnection(ComputeTraitment);
                try
                {
                    GenerateCommandes(ComputeTraitment, SqlConnection, Stats, dicfournisseur, _Args.Franco);
                }
                finally
                {
                    SqlPool.Delock(SqlConnection);
                }
            }
        }

        /// <summary>
        /// Builds the receiver and sender rankings (OrdrePrio) and the critmod list, then loads the
        /// candidate senders. Receiver shops are taken in SortByPrioriteR order. dicCodeNoMag maps
        /// shop codes to shop numbers so that priority code lists can be resolved.
        /// </summary>
        private void PrepareArtToReappro(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool)
        {
            Dictionary<string, string> dicCodeNoMag = new Dictionary<string, string>();
            List<Magasin> MagasinsR = new List<Magasin>(_Args.PrioritesMagasin.MagasinsR.Values);
            MagasinsR.Sort(Magasin.SortByPrioriteR);
            List<Magasin> MagasinsE = new List<Magasin>(_Args.PrioritesMagasin.MagasinsE.Values);
            _No_Critmods.Clear();
            int ordreR = 0;
            foreach (Magasin magR in MagasinsR)
            {
                // The rank counts every shop in sorted order, inactive ones included. For shops A,
                // B (inactive) and C with TypePriorite 2, A gets 1 and C gets 3.
                ordreR++;
                if (!dicCodeNoMag.ContainsKey(magR.Code_Magasin))
                    dicCodeNoMag.Add(magR.Code_Magasin, magR.No_Magasin);
                // With TypePriorite 2, inactive receivers are skipped before the inner loop, so
                // critmods are collected only from shops that reach it. An empty or fully inactive
                // list leaves _No_Critmods empty.
                if (magR.ActifR == false && _Args.TypePriorite == 2)
                    continue;
                foreach (KeyValuePair<ArticleKey, Dictionary<string, StockArticle>> kv in _ArtsNeedingReappro)
                {
                    if (!_No_Critmods.Contains(kv.Key.NoCritmod))
                        _No_Critmods.Add(kv.Key.NoCritmod);
                    // With TypePriorite 2, the articles of this shop that need stock are ranked
                    // and registered as receivers. The first registration of a shop for a key
                    // wins.
                    if (_Args.TypePriorite == 2)
                        foreach (KeyValuePair<string, StockArticle> kv2 in kv.Value)
                            if (kv2.Value.No_Magasin == magR.No_Magasin)
                            {
                                kv2.Value.OrdrePrio = ordreR;
                                if (_ArtRPrioritaires.ContainsKey(kv2.Value.Key))
                                {
                                    if (!_ArtRPrioritaires[kv2.Value.Key].ContainsKey(kv2.Value.No_Magasin))
                                        _ArtRPrioritaires[kv2.Value.Key].Add(kv2.Value.No_Magasin, kv2.Value);
                                }
                                else
                                {
                                    Dictionary<string, StockArticle> addDic = new Dictionary<string, StockArticle>();
                                    addDic.Add(kv2.Value.No_Magasin, kv2.Value);
                                    _ArtRPrioritaires.Add(kv2.Value.Key, addDic);
                                }
                            }
                }
            }
            // Must run after the loop above, because its query lists the critmods gathered in
            // _No_Critmods.
            LoadArticlesReappro(LoadingTraitment, SqlPool);
            Dictionary<string, string> PrioListe = null;
            switch ((TypePrio)_Args.TypePriorite)
            {
                case TypePrio.AutoPrio:
                    CalculPrioReapro calcul = new CalculPrioReapro();
                    // Automatic priority: CalculPrioReapro computes, per critmod, a code list from
                    // the reference sales and movement dates.
                    PrioListe = calcul.Calcul(_Environment.Daemon.SqlPool, LoadingTraitment, _No_Critmods, _Environment.UserParams, _Args.DateRefVte, _Args.DateRefMvt, _Args.SansMouvement);
                    break;
                case TypePrio.ForcedPrio:
                    // Senders are ranked in SortByPrioriteE order, starting from ordreR (the
                    // receiver count left by the loop above) and decreasing by one per active
                    // sender. With 4 receiver shops and active senders X and Y, X gets 4 and Y
                    // gets 3.
                    MagasinsE.Sort(Magasin.SortByPrioriteE);
                    foreach (Magasin magE in MagasinsE)
                    {
                        if (magE.ActifE)
                        {
                            foreach (KeyValuePair<ArticleKey, Dictionary<string, StockArticle>> kv2 in _ArtsSupplyingReappro)
                            {
                                foreach (KeyValuePair<string, StockArticle> kv5 in kv2.Value)
                                    if (magE.No_Magasin == kv5.Key)
                                    {
                                        kv5.Value.OrdrePrio = ordreR;
                                        if (_ArtEPrioritaires.ContainsKey(kv5.Value.Key))
                                        {
                                            if (!_ArtEPrioritaires[kv5.Value.Key].ContainsKey(kv5.Value.No_Magasin))
                                                _ArtEPrioritaires[kv5.Value.Key].Add(kv5.Value.No_Magasin, kv5.Value);
                                        }
                                        else
                                        {
                                            Dictionary<string, StockArticle> addDic2 = new Dictionary<string, StockArticle>();
                                            addDic2.Add(kv5.Value.No_Magasin, kv5.Value);
                                            _ArtEPrioritaires.Add(kv5.Value.Key, addDic2);
                                        }
                                    }
                            }
                            ordreR--;
                        }
                    }
                    break;
                case TypePrio.SavedPrio:
                    CalculPrioReapro calculSaved = new CalculPrioReapro();
                    // Saved priority: reads the previously stored code list for each critmod.
                    PrioListe = calculSaved.GetCodesReappro(_Environment.Daemon.SqlPool, LoadingTraitment, _No_Critmods, _Environment.UserParams);
                    break;
                default:
                    throw new NotImplementedException("Type de priorité non définie !");
            }
            // For the other priority types, each critmod's value is a '.'-separated list of shop
            // codes, each trimmed of spaces and leading zeros. "007.012" becomes "7" and "12".
            // Codes unknown to dicCodeNoMag are dropped, and critmods absent from the list get no
            // ranked shops.
            if (_Args.TypePriorite != 2)
            {
                foreach (KeyValuePair<ArticleKey, Dictionary<string, StockArticle>> kv in _ArtsSupplyingReappro)
                {
                    if (PrioListe.ContainsKey(kv.Key.NoCritmod))
                    {
                        string rCode = PrioListe[kv.Key.NoCritmod];
                        if (rCode != null && rCode.Trim() != "")
                        {
                            List<string> RCodesToOrder = new List<string>();
                            foreach (string c in rCode.Split('.'))
                            {
                                string tmp = c.Trim().TrimStart('0');
                                if (dicCodeNoMag.ContainsKey(tmp))
                                    RCodesToOrder.Add(tmp);
                            }
                            // Receivers take their 1-based position in the list. The position
                            // counts every kept code, even shops that are inactive, are depots or
                            // do not need this size.
                            int MaxR = 0;
                            foreach (string c in RCodesToOrder)
                            {
                                string noMag = dicCodeNoMag[c];
                                MaxR++;
                                if (_Args.PrioritesMagasin.MagasinsR[c].ActifR == true && !_MagasinsExcluPrio.Contains(noMag))
                                {
                                    if (_ArtsNeedingReappro.ContainsKey(kv.Key) && _ArtsNeedingReappro[kv.Key].ContainsKey(noMag))
                                    {
                                        StockArticle hereArt = _ArtsNeedingReappro[kv.Key][noMag];
                                        hereArt.OrdrePrio = MaxR;
                                        if (_ArtRPrioritaires.ContainsKey(hereArt.Key))
                                        {
                                            if (!_ArtRPrioritaires[hereArt.Key].ContainsKey(hereArt.No_Magasin))
                                                _ArtRPrioritaires[hereArt.Key].Add(hereArt.No_Magasin, hereArt);
                                        }
                                        else
                                        {
                                            Dictionary<string, StockArticle> addDic = new Dictionary<string, StockArticle>();
                                            addDic.Add(hereArt.No_Magasin, hereArt);
                                            _ArtRPrioritaires.Add(hereArt.Key, addDic);
                                        }
                                    }
                                }
                            }
                            // Walking the reversed list down from count + 1 gives each sender the
                            // same position it has in the original list. With codes a.b.c, a = 1,
                            // b = 2 and c = 3 in both passes.
                            RCodesToOrder.Reverse();
                            MaxR++;
                            foreach (string c in RCodesToOrder)
                            {
                                string noMag = dicCodeNoMag[c];
                                MaxR--;
                                if (_ArtsSupplyingReappro.ContainsKey(kv.Key) && _Args.PrioritesMagasin.MagasinsE[c].ActifE == true && _ArtsSupplyingReappro[kv.Key].ContainsKey(noMag))
                                {
                                    StockArticle hereArt = _ArtsSupplyingReappro[kv.Key][noMag];
                                    hereArt.OrdrePrio = MaxR;
                                    if (_ArtEPrioritaires.ContainsKey(hereArt.Key))
                                    {
                                        if (!_ArtEPrioritaires[hereArt.Key].ContainsKey(hereArt.No_Magasin))
                                            _ArtEPrioritaires[hereArt.Key].Add(hereArt.No_Magasin, hereArt);
                                    }
                                    else
                                    {
                                        Dictionary<string, StockArticle> addDic = new Dictionary<string, StockArticle>();
                                        addDic.Add(hereArt.No_Magasin, hereArt);
                                        _ArtEPrioritaires.Add(hereArt.Key, addDic);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Outside Vente mode, reads the quantity still open on unmodified transfer movements,
        /// grouped by detail article and by the matching article in the linked shop
        /// (no_magasinlien). Then, for every ranked key, those quantities are removed from the
        /// ranked senders.
        /// </summary>
        private void CheckExistingTransferts(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool)
        {
            if (!_Args.Vente)
            {
                StringBuilder WReq = new StringBuilder();
                WReq.Append("SELECT d.no_article AS d_no_articlec, a.no_article AS d_no_articled, (SUM(d.qt_cde) - SUM(d.qt_mvtcde) - SUM(d.qt_a)) AS qte ");
                WReq.Append("FROM mvtdet AS d LEFT JOIN mvtlig AS l ON (d.no_mvtlig = l.no_mvtlig) ");
                WReq.Append("LEFT JOIN mvtmagasin AS mm ON (mm.no_mvtmagasin = l.no_mvtmagasin) ");
                WReq.Append("LEFT JOIN article AS ad ON (ad.no_article = d.no_article) ");
                WReq.Append("LEFT JOIN article AS a ON (a.no_critmod = l.no_critmod AND a.no_magasin = mm.no_magasinlien AND a.no_libtaille = ad.no_libtaille) ");
                WReq.AppendFormat("WHERE  (d.qt_cde - d.qt_mvtcde - d.qt_a) > 0 AND (mm.typeent = {0} AND mm.maj = {1})", (int)TTypeEnt.enMvtTransfert, (int)RepCommon.OpMaj.NonModifie);
                WReq.Append("GROUP BY d.no_article, a.no_article");
                SQLDirectReader TransfertsReader = new SQLDirectReader(SqlPool, WReq.ToString());
                TransfertsReader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readerExistingCdes_DatasTraitment);
                TransfertsReader.Execute(LoadingTraitment);
            }
            // The sender dictionary is copied, but its StockArticle objects are shared, so changes
            // persist. A sender with stock 6, surplus 2 and 3 units pending ends with stock 3 and
            // surplus -1, and no longer sends in the first phase.
            foreach (KeyValuePair<ArticleKey, Dictionary<string, StockArticle>> kv in _ArtRPrioritaires)
            {
                Dictionary<string, StockArticle> ERS;
                if (_ArtEPrioritaires.ContainsKey(kv.Key))
                    ERS = new Dictionary<string, StockArticle>(_ArtEPrioritaires[kv.Key]);
                else
                    ERS = new Dictionary<string, StockArticle>();
                foreach (KeyValuePair<string, StockArticle> kv2 in ERS)
                {
                    if (_ArtsAlreadySupplying.ContainsKey(kv2.Value.NoArticle))
                    {
                        kv2.Value.QteDispo -= _ArtsAlreadySupplying[kv2.Value.NoArticle];
                        kv2.Value.Stock -= _ArtsAlreadySupplying[kv2.Value.NoArticle];
                    }
                }
            }
        }

        /// <summary>
        /// Adds each positive open quantity to the linked-shop article. Rows for the same article
        /// add up, and rows with zero or negative quantity are ignored.
        /// </summary>
        void readerExistingCdes_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                string noArt_D = "", noArt_C = "";
                noArt_D = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("d_no_articled"));
                noArt_C = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("d_no_articlec"));
                int Qte = SqlDataResult.DataReader.GetInt32(SqlDataResult.DataReader.GetOrdinal("qte"));
                if (Qte > 0 && noArt_D != null)
                {
                    if (!_ArtsAlreadySupplying.ContainsKey(noArt_D))
                        _ArtsAlreadySupplying.Add(noArt_D, Qte);
                    else
                        _ArtsAlreadySupplying[noArt_D] += Qte;
                }
            }
        }

        /// <summary>
        /// Spreads a size's total stock evenly over the shops that hold it. The pool is the depot
        /// stock, counted once per depot article, plus the stock of each ranked non-depot article
        /// and of each ranked shop from DicAutre not yet counted. Targets are only lowered to the
        /// per-shop share, never raised. Reserves are cleared and needs recomputed.
        /// </summary>
        private void CalculLissage(Dictionary<ArticleKey, Dictionary<string, StockArticle>> Dic, Dictionary<ArticleKey, Dictionary<string, StockArticle>> DicAutre)
        {
            foreach (KeyValuePair<ArticleKey, Dictionary<string, StockArticle>> kv in Dic)
            {
                if (_ArtRPrioritaires.ContainsKey(kv.Key) && _ArtEPrioritaires.ContainsKey(kv.Key))
                {
                    int nbArt = 0;
                    List<string> lstDepotArt = new List<string>();
                    List<StockArticle> lStockArt = new List<StockArticle>();
                    int NbMag = 0;
                    HashSet<string> hashNoMags = new HashSet<string>();
                    foreach (StockArticle art in kv.Value.Values)
                    {
                        if (art.OrdrePrio >= 0 || art.No_Article_Depot == art.NoArticle)
                        {
                            if (art.No_Article_Depot != null && !lstDepotArt.Contains(art.No_Article_Depot))
                            {
                                // The depot article must have been indexed in _Articles by one of
                                // the loads. Its target is zeroed, so its whole stock becomes
                                // available.
                                StockArticle artDepot = _Articles[art.No_Article_Depot];
                                nbArt += artDepot.Stock;
                                lstDepotArt.Add(art.No_Article_Depot);
                                artDepot.StockIdeal = 0;
                                artDepot.QteReserve = 0;
                                artDepot.QteNeeded = artDepot.StockIdeal + artDepot.QteReserve - artDepot.Stock - artDepot.QteAlreadyOrdered;
                                artDepot.QteDispo = artDepot.Stock - (artDepot.StockIdeal + artDepot.QteReserve);
                            }
                            if (art.No_Article_Depot != art.NoArticle)
                            {
                                nbArt += art.Stock;
                                NbMag++;
                                hashNoMags.Add(art.No_Magasin);
                            }
                        }
                        lStockArt.Add(art);
                    }
                    // Sorting by OrdrePrio ascending means the remainder units go to the lowest
                    // rank numbers first.
                    lStockArt.Sort(delegate(StockArticle x, StockArticle y)
                    {
                        return x.OrdrePrio.CompareTo(y.OrdrePrio);
                    });
                    if (DicAutre.ContainsKey(kv.Key))
                    {
                        foreach (KeyValuePair<string, StockArticle> kv2 in DicAutre[kv.Key])
                        {
                            if (!hashNoMags.Contains(kv2.Value.No_Magasin) && kv2.Value.OrdrePrio >= 0 && !lstDepotArt.Contains(kv2.Value.NoArticle))
                            {
                                nbArt += kv2.Value.Stock;
                                hashNoMags.Add(kv2.Value.No_Magasin);
                                NbMag++;
                            }
                        }
                    }
                    int ideal = 0;
                    int reste = 0;
                    // With a pool of 11 over 3 shops, ideal is 3 and reste is 2: the first two
                    // ranked shops are capped at 4 and the third at 3. With no shops counted,
                    // ideal stays 0 and every ranked target becomes 0.
                    if (NbMag != 0)
                    {
                        ideal = (int)nbArt / NbMag;
                        reste = nbArt % NbMag;
                    }

                    foreach (StockArticle art in lStockArt)
                    {
                        if (art.OrdrePrio >= 0 && art.No_Article_Depot != art.NoArticle)
                        {
                            if (!_Args.SansMouvement || art.SansMouvement)
                            {
                                int avivier = 0;
                                if (reste > 0)
                                {
                                    avivier = 1;
                                    reste--;
                                }
                                if (art.StockIdeal > ideal + avivier)
                                {
                                    art.StockIdeal = ideal + avivier;
                                }
                            }
                            else
                            {
                                // When _Args.SansMouvement is set, articles whose SansMouvement is
                                // false get no target and so offer all their stock.
                                art.StockIdeal = 0;
                            }
                            art.QteReserve = 0;
                            art.QteNeeded = art.StockIdeal + art.QteReserve - art.Stock - art.QteAlreadyOrdered;
                            art.QteDispo = art.Stock - (art.StockIdeal + art.QteReserve);
                        }
                        else
                        {
                            // Unranked rows and depot rows end with a zero target, so all their
                            // stock counts as surplus.
                            art.StockIdeal = 0;
                            art.QteReserve = 0;
                            art.QteNeeded = art.StockIdeal + art.QteReserve - art.Stock - art.QteAlreadyOrdered;
                            art.QteDispo = art.Stock - (art.StockIdeal + art.QteReserve);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Groups transfer details by critmod, sending shop and receiving shop before the movement
        /// lines are written.
        /// </summary>
        private class _lTransfert
        {
            public Dictionary<CritMagsIndex, _lLigneTransfert> Lignes = new Dictionary<CritMagsIndex, _lLigneTransfert>();

            public void Add(CritMagsIndex Index, _lDetailTransfert Detail)
            {
                if (Lignes.ContainsKey(Index))
                    Lignes[Index].Add(Detail);
                else
                {
                    _lLigneTransfert MyLigne = new _lLigneTransfert();
                    MyLigne.Add(Detail);
                    Lignes.Add(Index, MyLigne);
                }
            }
        }

        /// <summary>
        /// Details of one transfer line, keyed by size order. A second detail with the same order
        /// adds its quantity to the first.
        /// </summary>
        private class _lLigneTransfert
        {
            public Dictionary<int, _lDetailTransfert> Tailles = new Dictionary<int, _lDetailTransfert>();

            public void Add(_lDetailTransfert DetailToAdd)
            {
                if (Tailles.ContainsKey(DetailToAdd.Ordre))
                    Tailles[DetailToAdd.Ordre].Add(DetailToAdd);
                else
                    Tailles.Add(DetailToAdd.Ordre, DetailToAdd);
            }
        }

        /// <summary>
        /// One size's quantity with the sending and receiving prices. Add merges only details of
        /// the same size order and throws otherwise.
        /// </summary>
        private class _lDetailTransfert
        {
            public string No_Taille;
            public readonly int Ordre;
            public int Qte_D;
            public decimal PAD;
            public decimal PAC;
            public decimal PaModif;
            public decimal PVD;
            public decimal PVC;

            public _lDetailTransfert(int Ordre, int Qte_D)
            {
                this.Ordre = Ordre;
                this.Qte_D = Qte_D;
            }

            public void Add(_lDetailTransfert OtherDetail)
            {
                if (this.Ordre != OtherDetail.Ordre)
                    throw new ArgumentException("void Add(_lDetailTransfert OtherDetail)");
                this.Qte_D += OtherDetail.Qte_D;
            }
        }

        /// <summary>
        /// Value-type key, so two instances holding the same three strings are equal dictionary
        /// keys.
        /// </summary>
        private struct CritMagsIndex
        {
            public string No_Critmod;
            public string No_MagE;
            public string No_MagR;
            public CritMagsIndex(string crit, string magE, string magR)
            {
                No_Critmod = crit;
                No_MagE = magE;
                No_MagR = magR;
            }
        }

        /// <summary>
        /// Moves qte units in the need/surplus bookkeeping from sender to receiver without touching
        /// Stock. With qte 1, a receiver at need 3 / surplus -3 becomes 2 / -2, and a sender at
        /// surplus 2 / need -2 becomes 1 / -1.
        /// </summary>
        private void UpdateStockArticle(StockArticle ArticleE, StockArticle ArticleR, int qte)
        {
            ArticleR.QteDispo += qte;
            ArticleR.QteNeeded -= qte;
            ArticleE.QteDispo -= qte;
            ArticleE.QteNeeded += qte;
        }

        /// <summary>
        /// A planned move of Qte units of one size from Art_Exp to Art_Dest.
        /// </summary>
        private class Transfert
        {
            public StockArticle Art_Exp;
            public StockArticle Art_Dest;
            public int Qte;
        }

        /// <summary>
        /// Pair of sending and receiving shops, used as a dictionary key. It defines no Equals or
        /// GetHashCode, so keys compare by reference.
        /// </summary>
        private class CoupleMags
        {
            public string NoMagE = "";
            public string NoMagR = "";

            public CoupleMags(string NoMagE, string NoMagR)
            {
                this.NoMagE = NoMagE;
                this.NoMagR = NoMagR;
            }
        }

        /// <summary>
        /// CompareTo is reversed, so List.Sort orders by descending quantity: 5, 2, 8 become 8, 5,
        /// 2.
        /// </summary>
        private class QteMag : IComparable<QteMag>
        {
            public string No_Mag = "";
            public int Qte;

            public QteMag(string nomag, int qte)
            {
                No_Mag = nomag;
                Qte = qte;
            }

            public int CompareTo(QteMag x)
            {
                return x.Qte.CompareTo(Qte);
            }
        }

        /// <summary>
        /// Keeps code_ent and the collection label of the last row read. ContextReturnData stays
        /// null when the query returns nothing.
        /// </summary>
        private void readInfosEntTrans_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            Reader.ContextReturnData = null;
            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                Reader.ContextReturnData = new string[2] { SqlDataResult.DataReader.GetString(0), SqlDataResult.DataReader.GetString(1) };
            }
        }

        /// <summary>
        /// For each ranked size, plans unit-by-unit moves from senders to receivers over up to four
        /// phases, then rebuilds them from per-shop totals. The moves are grouped into movement
        /// lines and written with MetierMvt.ImportationTransfert. Smoothing, when enabled, first
        /// rewrites targets and needs.
        /// </summary>
        private void GenerateTransferts(ProgressTraitment LoadingTraitment, IDbConnection SqlConnection, ProgressStats Stats)
        {
            if (_Args.Lissage)
                CalculLissage(_ArtsNeedingReappro, _ArtsSupplyingReappro);
            Dictionary<ArticleKey, Dictionary<CoupleMags, Transfert>> Dic = new Dictionary<ArticleKey, Dictionary<CoupleMags, Transfert>>();
            int TotalArt = 0;
            int TotalReappro = 0;
            foreach (KeyValuePair<ArticleKey, Dictionary<string, StockArticle>> kv in _ArtsNeedingReappro)
            {
                Dictionary<CoupleMags, Transfert> LstTransferts = new Dictionary<CoupleMags, Transfert>();
                TotalArt++;
                // Sizes without both ranked receivers and ranked senders get no transfers and are
                // not added to Dic.
                if (_ArtRPrioritaires.ContainsKey(kv.Key) && _ArtEPrioritaires.ContainsKey(kv.Key))
                {
                    TotalReappro++;
                    bool encore = true;
                    // Depot phase: each pass gives one unit from the receiver's depot article to
                    // every receiver still in need, while depot stock is positive, until a pass
                    // moves nothing. Depot stock 3 with two receivers needing 2 each gives 1 and
                    // 1, then 1 to the first receiver, then stops.
                    if (_Args.DepotSpecial)
                    {
                        while (encore)
                        {
                            encore = false;
                            foreach (KeyValuePair<string, StockArticle> kv2 in _ArtRPrioritaires[kv.Key])
                            {
                                if (kv2.Value.QteNeeded > 0 && kv2.Value.No_Article_Depot != null && _Articles.ContainsKey(kv2.Value.No_Article_Depot))
                                {
                                    StockArticle tmpArticleDepot = _Articles[kv2.Value.No_Article_Depot];
                                    if (tmpArticleDepot.Stock > 0)
                                    {
                                        encore = true;
                                        Transfert TransfertUn = new Transfert();
                                        TransfertUn.Art_Dest = kv2.Value;
                                        TransfertUn.Art_Exp = tmpArticleDepot;
                                        TransfertUn.Qte = 1;
                                        kv2.Value.QteNeeded -= TransfertUn.Qte;
                                        kv2.Value.QteDispo += TransfertUn.Qte;
                                        tmpArticleDepot.QteDispo -= TransfertUn.Qte;
                                        tmpArticleDepot.QteNeeded += TransfertUn.Qte;
                                        tmpArticleDepot.Stock -= TransfertUn.Qte;
                                        CoupleMags cp = new CoupleMags(tmpArticleDepot.No_Magasin,kv2.Value.No_Magasin);
                                        if (LstTransferts.ContainsKey(cp))
                                            LstTransferts[cp].Qte += TransfertUn.Qte;
                                        else
                                            LstTransferts.Add(cp, TransfertUn);
                                    }
                                }
                            }
                        }
                    }
                    // First phase: receivers whose need exceeds their reserve take one unit at a
                    // time from senders with positive surplus, round-robin. It stops once need
                    // minus reserve reaches 0 or no sender has surplus left. Receivers are visited
                    // in the order their dictionary enumerates them.
                    foreach (KeyValuePair<string, StockArticle> kv2 in _ArtRPrioritaires[kv.Key])
                    {
                        if (kv2.Value.QteNeeded > 0 && kv2.Value.QteNeeded - kv2.Value.QteReserve > 0)
                        {
                            bool add = false;
                            do
                            {
                                encore = false;
                                foreach (KeyValuePair<string, StockArticle> kv3 in _ArtEPrioritaires[kv.Key])
                                {
                                    if (kv3.Value.QteDispo > 0 && kv2.Value.No_Magasin != kv3.Value.No_Magasin)
                                    {
                                        encore = true;
                                        CoupleMags cp = new CoupleMags(kv3.Value.No_Magasin,kv2.Value.No_Magasin);
                                        Transfert TransT = new Transfert();
                                        if (!LstTransferts.ContainsKey(cp))
                                        {
                                            TransT.Art_Dest = kv2.Value;
                                            TransT.Art_Exp = kv3.Value;
                                            TransT.Qte = 1;
                                            LstTransferts.Add(cp, TransT);
                                        }
                                        else
                                            LstTransferts[cp].Qte++;
                                        UpdateStockArticle(kv3.Value, kv2.Value, 1);
                                        if (kv2.Value.QteNeeded - kv2.Value.QteReserve <= 0)
                                        {
                                            add = true;
                                            encore = false;
                                            break;
                                        }
                                    }
                                }
                            } while (encore);
                            // Second phase: if still short, senders may also give from their
                            // reserve, down to their bare target, until need minus reserve reaches
                            // 0.
                            if (!add)
                            {
                                do
                                {
                                    encore = false;
                                    foreach (KeyValuePair<string, StockArticle> kv3 in _ArtEPrioritaires[kv.Key])
                                    {
                                        if (kv3.Value.QteDispo + kv3.Value.QteReserve > 0 && kv2.Value.No_Magasin != kv3.Value.No_Magasin)
                                        {
                                            encore = true;
                                            CoupleMags cp = new CoupleMags(kv3.Value.No_Magasin,kv2.Value.No_Magasin);
                                            Transfert TransT = new Transfert();
                                            if (!LstTransferts.ContainsKey(cp))
                                            {
                                                TransT.Art_Dest = kv2.Value;
                                                TransT.Art_Exp = kv3.Value;
                                                TransT.Qte = 1;
                                                LstTransferts.Add(cp, TransT);
                                            }
                                            else
                                                LstTransferts[cp].Qte++;
                                            UpdateStockArticle(kv3.Value, kv2.Value, 1);
                                            if (kv2.Value.QteNeeded - kv2.Value.QteReserve <= 0)
                                            {
                                                add = true;
                                                encore = false;
                                                break;
                                            }
                                        }
                                    }
                                } while (encore);
                            }
                        }
                    }
                    // With a safety margin, receivers still needing stock try to fill their
                    // reserve too: first from sender surplus, then from sender reserves. The
                    // reserve round stops scanning at the first sender whose OrdrePrio is not
                    // above the receiver's, so sender enumeration order matters.
                    if (_Args.StockSecuType != StockSecu.Aucun)
                    {
                        foreach (KeyValuePair<string, StockArticle> kv2 in _ArtRPrioritaires[kv.Key])
                        {
                            bool break2 = false;
                            if (kv2.Value.QteNeeded > 0)
                            {
                                do
                                {
                                    encore = false;
                                    foreach (KeyValuePair<string, StockArticle> kv3 in _ArtEPrioritaires[kv.Key])
                                    {
                                        if (kv3.Value.QteDispo > 0 && kv2.Value.No_Magasin != kv3.Value.No_Magasin)
                                        {
                                            encore = true;
                                            CoupleMags cp = new CoupleMags(kv3.Value.No_Magasin,kv2.Value.No_Magasin);
                                            Transfert TransT = new Transfert();
                                            if (!LstTransferts.ContainsKey(cp))
                                            {
                                                TransT.Art_Dest = kv2.Value;
                                                TransT.Art_Exp = kv3.Value;
                                                TransT.Qte = 1;
                                                LstTransferts.Add(cp, TransT);
                                            }
                                            else
                                                LstTransferts[cp].Qte++;
                                            UpdateStockArticle(kv3.Value, kv2.Value, 1);
                                            if (kv2.Value.QteNeeded <= 0)
                                            {
                                                break2 = true;
                                                encore = false;
                                                break;
                                            }
                                        }
                                    }
                                } while (encore);
                                if (!break2)
                                {
                                    do
                                    {
                                        encore = false;
                                        foreach (KeyValuePair<string, StockArticle> kv3 in _ArtEPrioritaires[kv.Key])
                                        {
                                            if (kv3.Value.OrdrePrio <= kv2.Value.OrdrePrio)
                                                break;
                                            if (kv3.Value.QteDispo + kv3.Value.QteReserve > 0 && kv2.Value.No_Magasin != kv3.Value.No_Magasin)
                                            {
                                                encore = true;
                                                CoupleMags cp = new CoupleMags(kv3.Value.No_Magasin,kv2.Value.No_Magasin);
                                                Transfert TransT = new Transfert();
                                                if (!LstTransferts.ContainsKey(cp))
                                                {
                                                    TransT.Art_Dest = kv2.Value;
                                                    TransT.Art_Exp = kv3.Value;
                                                    TransT.Qte = 1;
                                                    LstTransferts.Add(cp, TransT);
                                                }
                                                else
                                                    LstTransferts[cp].Qte++;
                                                UpdateStockArticle(kv3.Value, kv2.Value, 1);
                                                if (kv2.Value.QteNeeded <= 0)
                                                {
                                                    encore = false;
                                                    break;
                                                }
                                            }
                                        }
                                    } while (encore);
                                }
                            }
                        }
                    }
                    //debut corection renvoi entre tous les maggs
                    Dictionary<string, QteMag> Qenvoi = new Dictionary<string, QteMag>();//quantity sent by each shop
                    Dictionary<string, QteMag> Qreceive = new Dictionary<string, QteMag>();//quantity received by each shop
                    foreach (KeyValuePair<CoupleMags, Transfert> kv3 in LstTransferts)
                    {
                        if (Qenvoi.ContainsKey(kv3.Key.NoMagE))
                            Qenvoi[kv3.Key.NoMagE].Qte += kv3.Value.Qte;
                        else
                            Qenvoi.Add(kv3.Key.NoMagE, new QteMag(kv3.Key.NoMagE, kv3.Value.Qte));
                        if (Qreceive.ContainsKey(kv3.Key.NoMagR))
                            Qreceive[kv3.Key.NoMagR].Qte += kv3.Value.Qte;
                        else
                            Qreceive.Add(kv3.Key.NoMagR, new QteMag(kv3.Key.NoMagR, kv3.Value.Qte));
                    }
                    LstTransferts.Clear();//the transfers are rebuilt below from the totals

                    // Sends and receipts are totalled per shop, and the transfers are rebuilt from
                    // these totals, largest receiver first. A sender whose remaining total exactly
                    // matches is chosen first, searched in sender-dictionary order and then in
                    // descending order. Otherwise, senders are combined in descending order. ListE
                    // holds the same QteMag objects as Qenvoi, so deductions are visible to both
                    // searches.
                    List<QteMag> ListE = new List<QteMag>(Qenvoi.Values);
                    List<QteMag> ListR = new List<QteMag>(Qreceive.Values);
                    ListE.Sort();
                    ListR.Sort();
                    foreach (QteMag m in ListR)
                    {
                        int qte = m.Qte;
                        StockArticle Ar = _ArtRPrioritaires[kv.Key][m.No_Mag];//article of the receiving shop

                        bool done = false;

                        foreach (KeyValuePair<string, StockArticle> trsMag in _ArtEPrioritaires[kv.Key])
                        {
                            if (Qenvoi.ContainsKey(trsMag.Value.No_Magasin))
                            {
                                QteMag mE = Qenvoi[trsMag.Value.No_Magasin];
                                if (mE.Qte == qte)//exact match
                                {
                                    Transfert tr = new Transfert();

                                    tr.Qte = qte;
                                    tr.Art_Dest = Ar;
                                    tr.Art_Exp = _ArtsSupplyingReappro[new ArticleKey(Ar.Key.NoCritmod,Ar.Key.NoLibTaille)][mE.No_Mag];
                                    mE.Qte -= tr.Qte;
                                    // A sender matched with its own shop is not recorded, but its
                                    // quantity is still consumed.
                                    if (mE.No_Mag != Ar.No_Magasin)
                                        LstTransferts.Add(new CoupleMags(mE.No_Mag, Ar.No_Magasin), tr);
                                    done = true;
                                    break;
                                }
                            }
                        }
                        if (!done)
                        {
                            foreach (QteMag mE in ListE)
                            {
                                if (mE.Qte == qte)
                                {
                                    Transfert tr = new Transfert();
                                    tr.Qte = qte;
                                    tr.Art_Dest = Ar;
                                    tr.Art_Exp = _ArtsSupplyingReappro[new ArticleKey(Ar.Key.NoCritmod, Ar.Key.NoLibTaille)][mE.No_Mag];
                                    mE.Qte -= tr.Qte;
                                    if (mE.No_Mag != Ar.No_Magasin)
                                        LstTransferts.Add(new CoupleMags(mE.No_Mag, Ar.No_Magasin), tr);
                                    done = true;
                                    break;
                                }
                            }
                            // Takes min(remaining, sender's remaining) from each sender in turn.
                            // Zero-quantity entries created on the way are dropped when lines are
                            // built.
                            if (!done)//otherwise combine several senders to reach the target
                            {
                                foreach (QteMag mE in ListE)
                                {
                                    Transfert tr = new Transfert();
                                    tr.Art_Dest = Ar;
                                    tr.Art_Exp = _ArtsSupplyingReappro[new ArticleKey(Ar.Key.NoCritmod, Ar.Key.NoLibTaille)][mE.No_Mag];
                                    if (qte >= mE.Qte)
                                        tr.Qte = mE.Qte;
                                    else
                                        tr.Qte = qte;
                                    if (mE.No_Mag != Ar.No_Magasin)
                                        LstTransferts.Add(new CoupleMags(mE.No_Mag, Ar.No_Magasin), tr);
                                    mE.Qte -= tr.Qte;
                                    qte -= tr.Qte;
                                    if (qte == 0)
                                    {
                                        done = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // Used when the combined senders left part of qte unassigned. Entries are
                        // built from the sender articles in _ArtEPrioritaires.
                        if (!done)
                        {
                            foreach (QteMag mE in ListE)
                            {
                                if (_ArtEPrioritaires.ContainsKey(kv.Key) && _ArtEPrioritaires[kv.Key].ContainsKey(mE.No_Mag))
                                {
                                    StockArticle artE = _ArtEPrioritaires[kv.Key][mE.No_Mag];
                                    Transfert tr = new Transfert();
                                    tr.Art_Dest = Ar;
                                    tr.Art_Exp = artE;
                                    if (qte >= mE.Qte)
                                        tr.Qte = mE.Qte;
                                    else
                                        tr.Qte = qte;
                                    mE.Qte -= tr.Qte;
                                    if (mE.No_Mag != Ar.No_Magasin)
                                        LstTransferts.Add(new CoupleMags(mE.No_Mag, Ar.No_Magasin), tr);
                                    qte -= tr.Qte;
                                    if (qte <= 0)
                                        break;
                                }
                            }
                        }
                    }
                    Dic.Add(kv.Key, LstTransferts);
                }
            }
            // Flattens the planned moves into one line per critmod, sending shop and receiving
            // shop, with one detail per size order. Positive quantities only. Sender PA and PV
            // become PAD/PVD, receiver PA and PV become PAC/PVC, and PaModif starts at PAD.
            // Details with the same OrdreTaille in one line add up and keep the first size number.
            _lTransfert NewTransfert = new _lTransfert();
            foreach (KeyValuePair<ArticleKey, Dictionary<CoupleMags, Transfert>> kv in Dic)
            {
                foreach (KeyValuePair<CoupleMags, Transfert> kv2 in kv.Value)
                {
                    _lLigneTransfert HereTransfert = new _lLigneTransfert();
                    StockArticle ArtE = kv2.Value.Art_Exp;
                    StockArticle ArtR = kv2.Value.Art_Dest;
                    if (kv2.Value.Qte > 0)
                    {
                        _lDetailTransfert TransAdd = new _lDetailTransfert(ArtE.OrdreTaille, kv2.Value.Qte);
                        TransAdd.No_Taille = kv.Key.NoLibTaille;
                        TransAdd.PAD = ArtE.PA;
                        TransAdd.PAC = ArtR.PA;
                        TransAdd.PaModif = TransAdd.PAD;
                        TransAdd.PVD = ArtE.PV;
                        TransAdd.PVC = ArtR.PV;
                        CritMagsIndex crmgs = new CritMagsIndex(kv.Key.NoCritmod, kv2.Value.Art_Exp.No_Magasin, kv2.Value.Art_Dest.No_Magasin);
                        if (!NewTransfert.Lignes.ContainsKey(crmgs))
                        {
                            HereTransfert.Add(TransAdd);
                            NewTransfert.Lignes.Add(crmgs, HereTransfert);
                        }
                        else
                            NewTransfert.Lignes[crmgs].Add(TransAdd);
                    }
                }
            }
            // Nothing to move: no movement is written and Transferts stays false.
            if (NewTransfert.Lignes.Count == 0)
                return;
            _Transferts = true;
            Stats.ChangeToStep(3, NewTransfert.Lignes.Count);
            DateTime dDate = DateTime.Now.Date;
            Dictionary<string, MetierMvt.LigneTra> LignesTrans = new Dictionary<string, MetierMvt.LigneTra>();
            Dictionary<string, MetierMvt> Bufftransfert = new Dictionary<string, MetierMvt>();
            foreach (KeyValuePair<CritMagsIndex, _lLigneTransfert> kv in NewTransfert.Lignes)
            {
                MetierMvt.LigneTra NewLigneTrans = new MetierMvt.LigneTra();
                NewLigneTrans.No_Collection = _Environment.UserParams.LocalComportement.CollectionDefaut;
                NewLigneTrans.DateTra = dDate;

                NewLigneTrans.No_CritMod = kv.Key.No_Critmod;
                NewLigneTrans.No_MagasinE = kv.Key.No_MagE;
                NewLigneTrans.No_MagasinR = kv.Key.No_MagR;
                // Each line key joins critmod, sending shop and receiving shop. Sizes are stored
                // by size number, which Convert.ToInt64 requires to be numeric.
                string indexAddTo = string.Format("{0}-{1}-{2}", kv.Key.No_Critmod, kv.Key.No_MagE, kv.Key.No_MagR);
                
                foreach (_lDetailTransfert SPetitT in kv.Value.Tailles.Values)
                {
                    MetierMvt.LigneTra.CTailles NewDetail = new MetierMvt.LigneTra.CTailles(SPetitT.Ordre);
                    NewDetail.Qte = SPetitT.Qte_D;
                    NewDetail.No_LibTaille = Convert.ToInt64(SPetitT.No_Taille);
                    NewLigneTrans.Tailles.Add(SPetitT.No_Taille, NewDetail);
                }
                LignesTrans.Add(indexAddTo, NewLigneTrans);
            }
            ContexteReplicateur _contextRepli = new ContexteReplicateur(LoadingTraitment,_Environment, SqlConnection);
            // Writes the movements and fills Bufftransfert, which is passed empty and read
            // afterwards to report the created codes.
            MetierMvt.ImportationTransfert(_contextRepli,LignesTrans, Bufftransfert, string.Format("Transferts pour réappro. du {0}", DateTime.Now)
                                            ,1,_Args.TypeUniversalMvt, MetierMvt.PolitiqueDeSaisie.Aucune, null, null , _Args.ClotureAuto, true);
            if (CreateTransfert != null)
            {
                if (Bufftransfert.Count > 0)
                {
                    // Collection labels are read once per collection number and reused for every
                    // code of that collection.
                    Dictionary<long, string> dicCollections = new Dictionary<long, string>();
                    foreach(MetierMvt mvt in Bufftransfert.Values)
                        foreach (long code in mvt.GetListCodeEnt())
                        {
                            if (!dicCollections.ContainsKey(mvt.GetMvtEntNoCollection()))
                                dicCollections.Add(mvt.GetMvtEntNoCollection(), _contextRepli.SQLReader(string.Format("SELECT libelle FROM collection WHERE no_collection = {0}", mvt.GetMvtEntNoCollection())).ToString());
                            CreateTransfert(this, new CreateTransfertEventArgs(RepCommon.ProcedureFormatage.PCode(_Environment.UserParams, null, code), string.Format("{0}", dicCollections[mvt.GetMvtEntNoCollection()])));
                        }
                }
            }
        }

        /// <summary>
        /// Groups the receivers still in need into one order per shop and supplier, using the
        /// brand's first supplier, and totals QteNeeded × PAHC for the franco test. For example, 3
        /// × 12.50 + 2 × 10 gives 57.50. A receiver whose brand has no supplier link raises
        /// UEG_Exception before anything is written.
        /// </summary>
        private void GenerateCommandes(ProgressTraitment LoadingTraitment, IDbConnection SqlConnection, ProgressStats Stats, Dictionary<string, Fournisseur> DicFournisseur, bool Franco)
        {
            Dictionary<string, TEntCde> dicCommandes = new Dictionary<string, TEntCde>();
            Dictionary<string, decimal> dicFrancos = new Dictionary<string, decimal>();
            Dictionary<string, List<KeyValuePair<string, StockArticle>>> dicCommandesRelation = new Dictionary<string, List<KeyValuePair<string, StockArticle>>>();
            foreach (KeyValuePair<ArticleKey, Dictionary<string, StockArticle>> kv in _ArtRPrioritaires)
            {
                foreach (KeyValuePair<string, StockArticle> kv2 in kv.Value)
                {
                    if (kv2.Value.QteNeeded > 0)
                    {
                        if (!_MarqFourns.ContainsKey(kv2.Value.NoMarque))
                            throw new UEG_Exception(150995054, LoadPack.Translate("Une des marques traitées n'a pas de fournisseur"));
                        string key = string.Format("{0}-{1}", kv2.Value.No_Magasin, _MarqFourns[kv2.Value.NoMarque][0]);
                        if (!dicCommandes.ContainsKey(key))
                        {
                            TEntCde tmp = new TEntCde();
                            tmp.No_Fournisseur = _MarqFourns[kv2.Value.NoMarque][0];
                            tmp.No_Magasin = kv2.Value.No_Magasin;
                            dicCommandes.Add(key, tmp);
                            dicFrancos.Add(key, kv2.Value.QteNeeded * kv2.Value.PAHC);
                            dicCommandesRelation.Add(key, new List<KeyValuePair<string,StockArticle>>());
                        }
                        else
                        {
                            dicFrancos[key] += kv2.Value.QteNeeded * kv2.Value.PAHC;
                        }
                        dicCommandesRelation[key].Add(kv2);
                    }
                }
            }
            Stats.ChangeToStep(4, dicCommandes.Count);
            foreach (TEntCde ent in dicCommandes.Values)
            {
                string codeCommandeMagFourn = string.Format("{0}-{1}", ent.No_Magasin, ent.No_Fournisseur);
                // The order is written when franco checking is off, the supplier is unknown, its
                // franco is 0 or less, or the total reaches the franco. Orders below the threshold
                // are skipped entirely.
                if (!Franco || !DicFournisseur.ContainsKey(ent.No_Fournisseur) || DicFournisseur[ent.No_Fournisseur].Franco <= 0 || dicFrancos[codeCommandeMagFourn] >= DicFournisseur[ent.No_Fournisseur].Franco)
                {
                    // The header is inserted with maj Interne. It is switched to NonModifie only
                    // when the first batch of lines runs.
                    InstructionInsert instr = new InstructionInsert(
                        "entcde",
                        new Field("no_collection", _Environment.UserParams.LocalComportement.CollectionDefaut),
                        new Field("no_fournisseur", ent.No_Fournisseur),
                        new Field("no_magasin", ent.No_Magasin),
                        new Field("date_ent", DateTime.Now),
                        new Field("libelle", string.Format("Commandes pour réappro. du {0}", DateTime.Now)),
                        new Field("coef_pa", 1),
                        new Field("maj", Convert.ToInt32(OpMaj.Interne)),
                        new Field("flag_type", ((int)TTypeEnt.enMvtCommande).ToString()),
                        new AutoCode("code_ent", "no_collection", "", ""),
                        new AutoMulti("entmulti"));
                    Stats.CurrentNbMade++;
                    NoReturns resultInstruct = new Operation() { Instructions = { instr } }.TraitementOperation(LoadingTraitment, _Environment, SqlConnection);
                    // The inserted header's internal number is kept on ent, so the line
                    // instructions can reference it through no_entcde.
                    ent.SetNoInterne(resultInstruct.ReturnNo_Interne("entcde"));
                    if (CreateCde != null)
                    {
                        SQLDirectReader readInfosEntTrans = new SQLDirectReader(SqlConnection, @"SELECT t.code_ent, c.libelle FROM entcde AS t LEFT JOIN collection AS c ON (c.no_collection = t.no_collection) WHERE t.no_entcde = '" + Convert.ToString(ent.No_Interne).Replace("'", "''") + "'");
                        readInfosEntTrans.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readInfosEntTrans_DatasTraitment);
                        readInfosEntTrans.Execute(LoadingTraitment);
                        if (readInfosEntTrans.ContextReturnData != null)
                            CreateCde(this, new CreateCdeEventArgs(((string[])readInfosEntTrans.ContextReturnData)[0], ((string[])readInfosEntTrans.ContextReturnData)[1]));
                    }
                    // One ligcde per critmod, with the detcde of each size nested under it. qt_cde
                    // is the remaining need, and pa and pa_hc both take PAHC.
                    Dictionary<string, InstructionInsert> dicLignesCommandes = new Dictionary<string, InstructionInsert>();
                    foreach (KeyValuePair<string, StockArticle> kv in dicCommandesRelation[codeCommandeMagFourn])
                    {
                        InstructionInsert instLCommande = null;
                        if (dicLignesCommandes.ContainsKey(kv.Value.Key.NoCritmod))
                            instLCommande = dicLignesCommandes[kv.Value.Key.NoCritmod];
                        else
                        {
                            instLCommande = new InstructionInsert(
                                "ligcde",
                                new Field("no_entcde", ent.No_Interne),
                                new Field("no_critmod", kv.Value.Key.NoCritmod),
                                new Field("date_liv", _Args.DatePrevLivraison.Date),
                                new AutoCode("code_ligne", "no_entcde", "", ""),
                                new AutoMulti("ligmulti"));
                            dicLignesCommandes.Add(kv.Value.Key.NoCritmod, instLCommande);
                        }
                        InstructionInsert instDCommande = new InstructionInsert(
                            "detcde",
                            new Field("no_article", kv.Value.NoArticle),
                            new Field("qt_cde", kv.Value.QteNeeded),
                            new Field("pa", kv.Value.PAHC),
                            new Field("pa_hc", kv.Value.PAHC),
                            new Field("pv", kv.Value.PV),
                            new Field("taxe1", kv.Value.Taxe1),
                            new Field("taxe2", kv.Value.Taxe2));
                        instLCommande.Instructions.Add(instDCommande);
                    }
                    Instructions instructions = new Instructions();
                    instructions.Add(new InstUpdateNoInterne("entcde", new Field("maj", (int)OpMaj.NonModifie), ent.No_Interne));
                    foreach (KeyValuePair<string, InstructionInsert> kv in dicLignesCommandes)
                    {
                        instructions.Add(kv.Value);
                        // Batches run once the list reaches 10 instructions, with the header
                        // update counted in the first one. With 12 lines, the first Operation
                        // holds the update and 9 lines, and the last 3 lines run after the loop.
                        if (instructions.Count >= _LignesBlocInstructions)
                        {
                            new Operation() { Instructions = { instructions } }.TraitementOperation(LoadingTraitment, _Environment, SqlConnection);
                            instructions = new Instructions();
                        }
                    }
                    if (instructions.Count > 0)
                        new Operation() { Instructions = { instructions } }.TraitementOperation(LoadingTraitment, _Environment, SqlConnection);
                    _Commandes = true;
                }
            }
        }
    }
}
