using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using System.Data;
using RepCommon;

namespace norteRo.StockMini
{
    /// <summary>
    /// Ranks the stores for each critmod and returns their codes joined by dots, best first. It
    /// also adds or replaces entries in InfosCritmod, which is never cleared between calls.
    /// </summary>
    public class CalculPrioReapro
    {
        /// <summary>
        /// Reads the stored restocking codes for the given critmods. Critmods with no row in
        /// prioreappro are absent from the result. Each no_critmod must appear only once, since Add
        /// throws on a repeated key.
        /// </summary>
        public Dictionary<string, string> GetCodesReappro(ISqlConnectionsPool Connexion, ProgressTraitment traitment, IEnumerable<string> nos_critmod, IParamsValues UserParams)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();

            string query = string.Format("SELECT no_critmod, code_reappro FROM prioreappro WHERE no_critmod IN ({0})", StringSQL.GenerationIN(nos_critmod));

            SQLDirectReader reader = new SQLDirectReader(Connexion, query);

            // The returned dictionary is filled only by this handler, while Execute runs.
            reader.DatasTraitment += new RepGestionSQL.SQLDirectReader.DataTraitmentEventHandler((Reader,SqlDataResult) =>
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        // Columns are read by position: 0 is no_critmod and 1 is code_reappro, as
                        // in the SELECT.
                        res.Add(SqlDataResult.DataReader.GetString(0), SqlDataResult.DataReader.GetString(1));
                    }
                });

            reader.Execute(traitment);

            return res;
        }

        #region Classes Internes
        /// <summary>
        /// Sort entry for one store. Stores with sales on the critmod come first, then higher sales
        /// index, then higher brand index.
        /// </summary>
        private class PrioMag : IComparable<PrioMag>
        {
            public string code_mag = "";
            // indice de ventes pour le magasin
            public decimal indVentes;
            // indice de ventes pour la marque pour le magasin
            public decimal indVentesMarque;
            // true si le magasin a des ventes sur l'article, false sinon
            public bool ventes;
            public PrioMag(string code_mag, decimal indVentes,bool ventes, decimal indVentesMarque)
            {
                this.code_mag = code_mag;
                this.indVentes = indVentes;
                this.ventes = ventes;
                this.indVentesMarque = indVentesMarque;
            }

            /// <summary>
            /// A negative result puts this store before Autre. Among stores with sales, ties on
            /// indVentes fall back to indVentesMarque. Among stores without sales only
            /// indVentesMarque counts. Example: indVentes 0.4 against 0.2 gives -1, so the 0.4
            /// store comes first.
            /// </summary>
            public int CompareTo(PrioMag Autre)
            {
                // si le magasin est vendu et pas l'autre on renvoie -1 pour qu'il soit placé
                // avant
                if (!Autre.ventes && this.ventes)
                {
                    return -1;
                }
                // si l'autre mag est vendu et que le magasin ne l'est pas on renvoie 1 pour qu'il soit placé
                // après
                else if (Autre.ventes && !this.ventes)
                {
                    return 1;
                }

                // si ils ont tous les deux des ventes
                if (this.ventes)
                {
                    // Comparing Autre to this reverses the order, so higher indices sort first.
                    int t = Autre.indVentes.CompareTo(this.indVentes);

                    if (t != 0)
                        return t;

                    return Autre.indVentesMarque.CompareTo(this.indVentesMarque);
                }
                else
                {
                    // Stores without sales are built with indVentes 0, so only the brand index can
                    // separate them.
                    return Autre.indVentesMarque.CompareTo(this.indVentesMarque);
                }
            }
        }
        #endregion

        /// <summary>
        ///  Dictionnaire de dictionnaire de magasins contenant les informations suivantes :
        ///  CodeMagasin, PA, Stock, PV, Ventes, Livrés
        /// </summary>
        public Dictionary<string, Dictionary<string, InfoPerfMag>> InfosCritmod = new Dictionary<string, Dictionary<string, InfoPerfMag>>();

        /// <summary>
        /// Brand figures are cached across Calcul calls. A brand already present is not queried
        /// again until ClearBrandsStats runs.
        /// </summary>
        private Dictionary<string, Dictionary<string, int>> _ventesMarque = new Dictionary<string, Dictionary<string, int>>();
        private Dictionary<string, int> _totalLivreMarque = new Dictionary<string, int>();


        /// <summary>
        /// The cache is keyed by brand only, not by dates, so call this before a Calcul with other
        /// start dates.
        /// </summary>
        public void ClearBrandsStats()
        {
            _totalLivreMarque = new Dictionary<string,int>();
            _ventesMarque = new Dictionary<string,Dictionary<string,int>>();
        }

        #region Calcul proprement dit
        /// <summary>
        ///  Methode de calcul des indices de ventes/livrés pour les critères modèles autres que nos_a_regulariser
        /// </summary>
        /// <param name="Connexion">Connexion serveur en cours</param>
        public Dictionary<string, string> Calcul(ISqlConnectionsPool Connexion, ProgressTraitment traitment, 
            IEnumerable<string> nos_critmod,
            IParamsValues UserParams, 
            DateTime DateDebutVentes,
            DateTime DateDebutMvt,
            bool SansMouvement
            )
        {
            // retour de la methode, les code reappro
            Dictionary<string, string> retour = new Dictionary<string, string>();

            // ventes du modèle pour chaque magasin
            Dictionary<string, Dictionary<string, int>> ventes = new Dictionary<string, Dictionary<string, int>>();

            // livrés du modèle sur tous les magasins
            Dictionary<string, int> totalLivre = new Dictionary<string, int>();

            // marque de chaque critmod
            System.Collections.Generic.Dictionary<string, string> marqueCritmod = new System.Collections.Generic.Dictionary<string, string>();

            // liste des magasins possédant le critmod
            System.Collections.Generic.Dictionary<string, List<string>> magasinCritmod = new System.Collections.Generic.Dictionary<string, List<string>>();

            // liste des marques
            System.Collections.Generic.List<string> marques = new System.Collections.Generic.List<string>();

            #region Création de la requête
            // on récupère la liste article croisé critmod/magasin avec les ventes, livré, n-5 ventes, le mag, marque et modèle
            StringBuilder sqlBuilder = new StringBuilder();
                            // One row per critmod and store. The reader takes columns 0 to 11 by
                            // position and only asmvt by name, so keep the SELECT order.
                            sqlBuilder.Append("SELECT ");

            // ventes sur le mois en cours
            sqlBuilder.Append("(SELECT COALESCE(SUM(dv.qt_vte), 0) ");
                sqlBuilder.Append("FROM detvte dv ");
                    sqlBuilder.Append("LEFT JOIN article AS a ON(a.no_article = dv.no_article)");
            // Correlated on the outer c and mag, so each row gets that store's sales for that
            // critmod. COALESCE turns no sales into 0, so the reader never meets NULL here.
            sqlBuilder.AppendFormat("WHERE dv.no_critmod = c.no_critmod AND dv.maj = 2 AND dv.date_vte >= '{0}' AND dv.quarantaine = 0 AND a.no_magasin = mag.no_magasin), "
                , StringSQL.FormatSQLDate(DateDebutVentes));

            // numéro de critmod
            sqlBuilder.Append("c.no_critmod, mag.code_magasin, ");
            
            // livrés sur le mois en cours
            sqlBuilder.Append("(SELECT COALESCE(SUM(dm.qt_liv), 0) ");
                sqlBuilder.Append("FROM detmvt dm ");
                    sqlBuilder.Append("LEFT JOIN ligmvt lm ON (lm.no_ligmvt = dm.no_ligmvt) ");
                    sqlBuilder.Append("LEFT JOIN entmvt em ON (em.no_entmvt = lm.no_entmvt) ");
            // Deliveries start at DateDebutMvt, not DateDebutVentes, and only count flag_type up
            // to 255.
            sqlBuilder.AppendFormat("WHERE em.date_ent >= '{0}' AND dm.flag_type <= {1} AND em.quarantaine = 0 AND lm.no_critmod = c.no_critmod AND em.no_magasin = mag.no_magasin), "
                    ,StringSQL.FormatSQLDate(DateDebutMvt)
                    ,255);

            // marque
            sqlBuilder.Append("mod.no_marque, AVG(a.pa), SUM(GREATEST(a.stock, 0)), AVG(a.pva), mag.nom, ");

            // commandes en cours
            sqlBuilder.Append("(SELECT COALESCE(SUM(dc.qt_cde - dc.qt_liv - dc.qt_ann), 0) ");
            sqlBuilder.Append("FROM detcde dc ");
            sqlBuilder.Append("LEFT JOIN ligcde lc ON (lc.no_ligcde = dc.no_ligcde) ");
            sqlBuilder.Append("LEFT JOIN entcde ec ON (lc.no_entcde = ec.no_entcde) ");
            // Outstanding quantity is ordered minus delivered minus cancelled. Example: 10
            // ordered, 4 delivered and 1 cancelled leave 5.
            sqlBuilder.AppendFormat("WHERE ec.date_ent >= '{0}' AND lc.no_critmod = c.no_critmod AND ec.quarantaine = 0 AND ec.no_magasin = mag.no_magasin), ",
                StringSQL.FormatSQLDate(DateDebutMvt));

            // les réaprovisionnements entrants entrés par le magasin lui-même
            sqlBuilder.Append("(SELECT COALESCE(SUM(tra.qt_t), 0) ");
                // The inner query sums incoming transfers (sens > 0) for all listed critmods at
                // once. The outer WHERE then keeps this row's store and critmod.
                sqlBuilder.Append("FROM (SELECT COALESCE(SUM(dt.qt_mvt), 0) AS qt_t, mm.no_magasinlien, mm.no_magasin, lt.no_critmod ");
                    sqlBuilder.Append("FROM mvtdet dt ");
                        sqlBuilder.Append("LEFT JOIN mvtlig lt ON (dt.no_mvtlig = lt.no_mvtlig) ");
                        sqlBuilder.Append("LEFT JOIN mvtmagasin mm ON (mm.no_mvtmagasin = lt.no_mvtmagasin) ");
            sqlBuilder.AppendFormat("WHERE mm.datevaleur >= '{0}' AND lt.no_critmod IN ({1}) AND mm.sens > 0 "
                    ,StringSQL.FormatSQLDate(DateDebutMvt)
                    ,RepCommon.StringSQL.GenerationIN(nos_critmod));
                    sqlBuilder.Append("GROUP BY mm.no_magasinlien, mm.no_magasin, lt.no_critmod ");
                sqlBuilder.Append(") AS tra ");
            sqlBuilder.Append("WHERE tra.no_magasin = mag.no_magasin AND tra.no_critmod = c.no_critmod), ");

            // les réaprovisionnements sortants du magasin
            sqlBuilder.Append("(SELECT COALESCE(SUM(tra.qt_t), 0) ");
                // Same shape for outgoing transfers (sens < 0). When the row is read they are
                // subtracted from the incoming ones.
                sqlBuilder.Append("FROM (SELECT COALESCE(SUM(dt.qt_mvt), 0) AS qt_t, mm.no_magasin, mm.no_magasinlien, lt.no_critmod ");
                    sqlBuilder.Append("FROM mvtdet dt ");
                        sqlBuilder.Append("LEFT JOIN mvtlig lt ON (dt.no_mvtlig = lt.no_mvtlig) ");
                        sqlBuilder.Append("LEFT JOIN mvtmagasin mm ON (lt.no_mvtmagasin = mm.no_mvtmagasin) ");
            sqlBuilder.AppendFormat("WHERE mm.datevaleur >= '{0}' AND lt.no_critmod IN ({1}) AND mm.quarantaine = 0 AND mm.sens < 0 "
                    ,StringSQL.FormatSQLDate(DateDebutMvt)
                    ,RepCommon.StringSQL.GenerationIN(nos_critmod));
                    sqlBuilder.Append("GROUP BY mm.no_magasinlien, mm.no_magasin, lt.no_critmod ");
                sqlBuilder.Append(") AS tra ");
            sqlBuilder.Append("WHERE tra.no_magasin = mag.no_magasin AND tra.no_critmod = c.no_critmod), ");

            // on test si il y a des mouvements
            sqlBuilder.Append("(bool_or(a.std <> 0) or bool_or(a.qlv <> 0) or bool_or(a.qrc <> 0) or bool_or(a.qvt <> 0)) as asmvt ");
            
            // The quarantine tests on a, mod and mag in the WHERE drop rows where the joined side
            // is missing, so these LEFT JOINs behave as inner joins.
            sqlBuilder.Append("FROM critmod c ");
            sqlBuilder.Append("LEFT JOIN article a ON (c.no_critmod = a.no_critmod) ");
            sqlBuilder.Append("LEFT JOIN modele mod ON (mod.no_modele = c.no_modele) ");
            sqlBuilder.Append("LEFT JOIN magasin mag ON (a.no_magasin = mag.no_magasin) ");
            sqlBuilder.AppendFormat("WHERE c.no_critmod IN ({0}) AND a.quarantaine = 0 AND mod.quarantaine = 0 AND mag.quarantaine = 0 "
                    ,StringSQL.GenerationIN(nos_critmod));
            // Every non-aggregated column must be grouped, including mag.no_magasin, which the
            // correlated subqueries use.
            sqlBuilder.Append("GROUP BY c.no_critmod, mag.code_magasin, mod.no_marque, mag.nom, mag.no_magasin ");
            #endregion

            // CALCUL vente/livré

            SQLDirectReader reader = new SQLDirectReader(Connexion, sqlBuilder.ToString());
            // Runs during Execute and fills ventes, totalLivre, marqueCritmod, magasinCritmod and
            // InfosCritmod from each row.
            reader.DatasTraitment += new RepGestionSQL.SQLDirectReader.DataTraitmentEventHandler((Reader,SqlDataResult) =>
                {
                    // les critères modeles
                    while (SqlDataResult.DataReader.Read())
                    {
                        // An exception skips only the rest of the current row. Entries already
                        // added for that row are kept.
                        try
                        {
                            InfoPerfMag InfoMag = new InfoPerfMag();

                            // ventes effectues par le magasin sur le critmod
                            int ventesMag = SqlDataResult.DataReader.GetInt32(0);

                            // numero du critmod
                            string critmod = SqlDataResult.DataReader.GetString(1);

                            // numero du magasin
                            string mag_temp = SqlDataResult.DataReader.GetString(2);

                            // on passe a l'enregistrement suivant
                            if (mag_temp == null)
                                continue;

                            // livres effectues par le magasin sur le critmod
                            int livreMag = SqlDataResult.DataReader.GetInt32(3);

                            // numero de marque pour le critère
                            string marque = SqlDataResult.DataReader.GetString(4);

                            // enregistrement du PA, Stock et PV
                            InfoMag.PA = SqlDataResult.DataReader.GetDecimal(5);
                            // Sum of article stocks with negatives counted as 0, so a negative
                            // stock never lowers the store total.
                            InfoMag.Stock = SqlDataResult.DataReader.GetInt32(6);
                            InfoMag.PV = SqlDataResult.DataReader.GetDecimal(7);
                            InfoMag.Magasin = SqlDataResult.DataReader.GetString(8);
                            InfoMag.Commandes = SqlDataResult.DataReader.GetInt32(9);
                            
                            // livrés pour les réapprovisionnements
                            int aLivresEntr = SqlDataResult.DataReader.GetInt32(10);
                            int aLivresSort = SqlDataResult.DataReader.GetInt32(11);

                            // on regarde si l'article a des mouvmenets de stock
                            bool asMouvement = SqlDataResult.DataReader.GetBoolean(SqlDataResult.DataReader.GetOrdinal("asmvt"));

                            // Net deliveries are supplier deliveries plus incoming transfers minus
                            // outgoing ones. Example: 12 delivered, 3 in and 5 out give 10.
                            InfoMag.Livres = livreMag + aLivresEntr - aLivresSort;
                            InfoMag.Ventes = ventesMag;
                            // Stays 0 unless the ranking step below finds positive deliveries for
                            // the critmod.
                            InfoMag.IndVte = 0;

                            // ajout de la marque a la liste si besoin
                            if (!marques.Contains(marque))
                                marques.Add(marque);

                            // enregistrement dans le dictionnaire critmod=>marque
                            if (!marqueCritmod.ContainsKey(critmod))
                                marqueCritmod.Add(critmod, marque);

                            // With SansMouvement set, stores without stock movement are left out
                            // of magasinCritmod and InfosCritmod. Their sales and deliveries still
                            // go into ventes and totalLivre.
                            if (!SansMouvement || asMouvement)
                            {
                                // si le critmod n'existe pas on le créé
                                if (!magasinCritmod.ContainsKey(critmod))
                                {
                                    magasinCritmod.Add(critmod, new System.Collections.Generic.List<string>());
                                    // on ajoute le magasin
                                    magasinCritmod[critmod].Add(mag_temp);
                                }
                                // sinon on ajoute juste le magasin
                                else
                                {
                                    magasinCritmod[critmod].Add(mag_temp);
                                }
                            }

                            // enregistrement des totaux
                            // si le total existe déjà pour ce critmod on ajoute juste le mag
                            if (totalLivre.ContainsKey(critmod))
                            {
                                // la quantité de livré
                                totalLivre[critmod] += livreMag;
                            }
                            else
                            {
                                // The total uses supplier deliveries only, not the net Livres, so
                                // transfers between stores do not change it.
                                totalLivre.Add(critmod, livreMag);
                            }

                            // même chose que les totaux pour les ventes/livré
                            if (ventes.ContainsKey(critmod))
                            {
                                if (ventes[critmod] == null)
                                    ventes[critmod] = new System.Collections.Generic.Dictionary<string, int>();

                                // The query groups by critmod and store, so each store is expected
                                // once per critmod.
                                ventes[critmod].Add(mag_temp, ventesMag);
                            }
                            else
                            {
                                System.Collections.Generic.Dictionary<string, int> dic = new System.Collections.Generic.Dictionary<string, int>();
                                dic.Add(mag_temp, ventesMag);
                                ventes.Add(critmod, dic);
                            }

                            if (!SansMouvement || asMouvement)
                            {
                                // maintenant on crée le dictionnaire associé au critmod
                                if (InfosCritmod.ContainsKey(critmod))
                                {
                                    if (InfosCritmod[critmod] == null)
                                        InfosCritmod[critmod] = new System.Collections.Generic.Dictionary<string, InfoPerfMag>();

                                    // Replaced rather than added, because InfosCritmod still holds
                                    // entries from earlier Calcul calls.
                                    if (InfosCritmod[critmod].ContainsKey(mag_temp))
                                        InfosCritmod[critmod][mag_temp] = InfoMag;
                                    else
                                        InfosCritmod[critmod].Add(mag_temp, InfoMag);
                                }
                                else
                                {
                                    System.Collections.Generic.Dictionary<string, InfoPerfMag> dic =
                                        new System.Collections.Generic.Dictionary<string, InfoPerfMag>();
                                    dic.Add(mag_temp, InfoMag);

                                    InfosCritmod.Add(critmod, dic);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            string exception = ex.Message;
                        }
                    }
                });

            reader.Execute(traitment);

            // on récupère les totaux de livré/vente pour les modèles groupés par marques
            #region Récupération des données par marque/magasin
            System.Collections.Generic.List<string> marquesARecup = new System.Collections.Generic.List<string>();
            // on contrôle si les marques existent déjà
            foreach (string march in marques)
            {
                // Only brands not yet cached are queried. Cached brands keep the figures from
                // their first load, even when the dates differ.
                if (!_ventesMarque.ContainsKey(march))
                    marquesARecup.Add(march);
            }
            if (marquesARecup.Count > 0)
            {
                #region création de la requête
                StringBuilder sqlMarq = new StringBuilder("SELECT ");
                // ventes
                sqlMarq.Append("(");
                sqlMarq.Append("SELECT COALESCE(SUM(d.qt_vte), 0) ");
                sqlMarq.Append("FROM detvte AS d ");
                sqlMarq.Append("LEFT JOIN ligvte AS l ON(d.no_ligvte = l.no_ligvte) ");
                sqlMarq.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
                // on joint les critères modèle pour tester si le modèle est actif
                // pas de test sur modele pour comptablisé également les modèles supprimé
                sqlMarq.Append("LEFT JOIN critmod AS c ON(c.no_critmod = d.no_critmod) ");
                sqlMarq.Append("LEFT JOIN modele AS m ON(c.no_modele = m.no_modele) ");
                sqlMarq.AppendFormat("WHERE d.date_vte >= '{0}' AND d.quarantaine = 0 AND m.no_marque = mar.no_marque AND e.no_magasin = mag.no_magasin), "
                    , StringSQL.FormatSQLDate(DateDebutVentes));

                // numéro de marque
                sqlMarq.Append("mar.no_marque, mag.code_magasin, ");

                // livrés
                sqlMarq.Append("(");
                sqlMarq.Append("SELECT COALESCE(SUM(d.qt_liv), 0) ");
                sqlMarq.Append("FROM detmvt AS d ");
                sqlMarq.Append("LEFT JOIN ligmvt AS l ON(l.no_ligmvt = d.no_ligmvt) ");
                sqlMarq.Append("LEFT JOIN entmvt AS e ON(e.no_entmvt = l.no_entmvt) ");
                // idem ventes
                sqlMarq.Append("LEFT JOIN critmod AS c ON(l.no_critmod = c.no_critmod) ");
                sqlMarq.Append("LEFT JOIN modele AS m ON(c.no_modele = m.no_modele) ");
                // Unlike brand sales, deliveries and transfers leave out quarantined critmods and
                // models.
                sqlMarq.AppendFormat("WHERE c.quarantaine = 0 AND m.quarantaine = 0 AND e.date_ent >= '{0}' AND e.quarantaine = 0 AND d.flag_type <= {1} AND m.no_marque = mar.no_marque AND e.no_magasin = mag.no_magasin), "
                    , StringSQL.FormatSQLDate(DateDebutMvt)
                    , 255);

                // entrée
                sqlMarq.Append("(");
                sqlMarq.Append("SELECT COALESCE(SUM(d.qt_mvt), 0) ");
                sqlMarq.Append("FROM mvtdet AS d ");
                sqlMarq.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                sqlMarq.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                sqlMarq.Append("LEFT JOIN critmod AS c ON(l.no_critmod = c.no_critmod) ");
                sqlMarq.Append("LEFT JOIN modele AS m ON(c.no_modele = m.no_modele) ");
                sqlMarq.AppendFormat("WHERE mm.datevaleur >= '{0}' AND m.quarantaine = 0 AND c.quarantaine = 0 AND m.no_marque = mar.no_marque AND mm.no_magasin = mag.no_magasin AND mm.sens > 0), "
                    , StringSQL.FormatSQLDate(DateDebutMvt));

                // sortie
                sqlMarq.Append("(");
                sqlMarq.Append("SELECT COALESCE(SUM(d.qt_mvt), 0) ");
                sqlMarq.Append("FROM mvtdet AS d ");
                sqlMarq.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                sqlMarq.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                sqlMarq.Append("LEFT JOIN critmod AS c ON(l.no_critmod = c.no_critmod) ");
                sqlMarq.Append("LEFT JOIN modele AS m ON(c.no_modele = m.no_modele) ");
                sqlMarq.AppendFormat("WHERE mm.datevaleur >= '{0}' AND m.quarantaine = 0 AND c.quarantaine = 0 AND m.no_marque = mar.no_marque AND mm.no_magasin = mag.no_magasin AND mm.sens < 0) "
                    , StringSQL.FormatSQLDate(DateDebutMvt));

                // Every non-quarantined store is paired with every brand in marquesARecup. A store
                // with no activity still gets a 0 entry.
                sqlMarq.Append("FROM magasin AS mag ");
                sqlMarq.AppendFormat("LEFT JOIN marque AS mar ON(mar.no_marque IN({0})) "
                    , StringSQL.GenerationIN(marquesARecup));
                sqlMarq.Append("WHERE mag.quarantaine = 0");
                #endregion

                SQLDirectReader SqlMarqReader = new SQLDirectReader(Connexion, sqlMarq.ToString());
                SqlMarqReader.DatasTraitment += new RepGestionSQL.SQLDirectReader.DataTraitmentEventHandler((Reader,SqlDataResult) =>
                    {
                        while (SqlDataResult.DataReader.Read())
                        {
                            int ventesArt = SqlDataResult.DataReader.GetInt32(0);
                            string marque = SqlDataResult.DataReader.GetString(1);
                            string mag = SqlDataResult.DataReader.GetString(2);

                            if (mag == null)
                                continue;

                            // Only the sum of columns 3 and 4 is used below, so their order
                            // between themselves does not matter. Column 5 is subtracted.
                            int livreEntrArt = SqlDataResult.DataReader.GetInt32(3);
                            int livreArt = SqlDataResult.DataReader.GetInt32(4);
                            int livreSortArt = SqlDataResult.DataReader.GetInt32(5);

                            // Example: 20 delivered, 4 in and 6 out give 18. Unlike totalLivre per
                            // critmod, the brand total includes transfers.
                            int livreAjouteArt = livreEntrArt + livreArt - livreSortArt;

                            // calcul des totaux
                            if (!_totalLivreMarque.ContainsKey(marque))
                                _totalLivreMarque.Add(marque, livreAjouteArt);
                            else
                                _totalLivreMarque[marque] += livreAjouteArt;

                            if (_ventesMarque.ContainsKey(marque))
                            {
                                if (_ventesMarque[marque] == null)
                                    _ventesMarque[marque] = new System.Collections.Generic.Dictionary<string, int>();

                                // The store/brand pairing yields each store once per brand, so Add
                                // meets no repeat.
                                _ventesMarque[marque].Add(mag, ventesArt);
                            }
                            else
                            {
                                System.Collections.Generic.Dictionary<string, int> dic = new System.Collections.Generic.Dictionary<string, int>();
                                dic.Add(mag, ventesArt);
                                _ventesMarque.Add(marque, dic);
                            }
                        }
                    });

                SqlMarqReader.Execute(traitment);
            }
            #endregion

            // on refait le dictionnaire des critères modèles, non très subtile, mais plus simple
            foreach (string crit in nos_critmod)
            {
                // A code is built for every requested critmod, including ones the query returned
                // nothing for; those get an empty code. nos_critmod must not repeat a critmod,
                // since retour.Add throws on the second one.
                System.Text.StringBuilder code_reapro = new System.Text.StringBuilder();
                // on met tous les magasins possédant le crit à 0
                System.Collections.Generic.Dictionary<string, PrioMag> Magasins = new System.Collections.Generic.Dictionary<string, PrioMag>();

                // d'abord CRIT et MAGS
                // si on a des ventes sur ce critère
                if (ventes.ContainsKey(crit))
                {
                    // on va en chercher le total (ils sont commun à toute les ventes ici
                    int total = totalLivre[crit];
                    // The index divides store sales by deliveries to all stores, not by total
                    // sales. It is skipped when nothing was delivered, which also avoids dividing
                    // by zero. Example: 3 sales against 12 delivered gives 0.25.
                    if (total > 0)
                    {
                        // pour chaque magasin possédant le critère
                        foreach (System.Collections.Generic.KeyValuePair<string, int> pair in ventes[crit])
                        {
                            // l'indice de vente du magasin se calcul dividant les vente du magasin par les ventes totales
                            decimal ind = (decimal)pair.Value / (decimal)total;

                            // Every store from the query enters here with ventes true, even with 0
                            // sales, so it ranks ahead of stores added by the brand step. Stores
                            // dropped by the SansMouvement filter have no InfosCritmod entry and
                            // are skipped.
                            if (InfosCritmod.ContainsKey(crit) && InfosCritmod[crit].ContainsKey(pair.Key))
                            {
                                InfosCritmod[crit][pair.Key].IndVte = ind;

                                Magasins.Add(pair.Key, new PrioMag(pair.Key, ind, true, 0));
                            }
                        }
                    }
                }
                // puis MARQUE
                // on recupere la liste des magasins possedant l'article
                string marque = "";
                // on va en chercher la marque si elle existe
                if (marqueCritmod.ContainsKey(crit))
                {
                    marque = marqueCritmod[crit];
                }
                // The brand index is the brand's sales in the store divided by the brand's net
                // deliveries across all stores.
                if (_ventesMarque.ContainsKey(marque))
                {
                    // on va en chercher le total (ils sont commun à toute les ventes ici
                    int total = _totalLivreMarque[marque];

                    if (magasinCritmod.ContainsKey(crit) && total > 0)
                    {
                        foreach (string mag in magasinCritmod[crit])
                        {
                            // si le magasin fait partie de ceux ayant eu des ventes
                            if (_ventesMarque[marque].ContainsKey(mag))
                            {
                                // l'indice se calcule par rapport au total des ventes de la marque
                                decimal ind = (decimal)_ventesMarque[marque][mag] / (decimal)total;

                                if (InfosCritmod.ContainsKey(crit) && InfosCritmod[crit].ContainsKey(mag))
                                {
                                    InfosCritmod[crit][mag].PourcentMarque = ind;

                                    // Stores already ranked by critmod sales keep ventes true and
                                    // gain only the brand index as a tie-breaker.
                                    if (!Magasins.ContainsKey(mag))
                                        Magasins.Add(mag, new PrioMag(mag, 0, false, ind));
                                    else
                                        Magasins[mag].indVentesMarque = ind;
                                }
                            }
                        }
                    }
                }

                // on rajoute les magasins sans mouvements
                if (magasinCritmod.ContainsKey(crit))
                {
                    // The remaining stores get both indices at 0 and sort last. Their order among
                    // themselves is not fixed, since List.Sort is not stable.
                    foreach (string mag in magasinCritmod[crit])
                    {
                        if(!Magasins.ContainsKey(mag))
                            Magasins.Add(mag, new PrioMag(mag, 0, false, 0));
                    }
                }

                // on met tous les magasins dans une liste
                System.Collections.Generic.List<PrioMag> mylist = new System.Collections.Generic.List<PrioMag>(Magasins.Values);
                // Uses PrioMag.CompareTo: stores with sales first, then by descending indices.
                mylist.Sort();

                // on les tri par indice de ventes décroissant (les magasins ayant des ventes
                // seront avant le magasin ayant 0 ventes

                foreach (PrioMag mag in mylist)
                {
                    // si le code reapro est vide on ajoute pas le point (cas du premier magasin)
                    if (code_reapro.ToString() != "")
                        code_reapro.Append(".");
                    // Example: stores 3, 1 and 7 in that order give "3.1.7". No store at all gives
                    // an empty code.
                    code_reapro.Append(mag.code_mag);
                }

                // on stocke le code reapro calculé pour le critmod
                retour.Add(crit, code_reapro.ToString());
            }

            return retour;
        }
        #endregion
    }

    /// <summary>
    /// Per-store figures for one critmod. Livres is net of transfers. IndVte and PourcentMarque
    /// stay 0 unless Calcul finds a positive delivery total.
    /// </summary>
    public class InfoPerfMag
    {
        public decimal IndVte;
        public decimal PA;
        public decimal PV;
        public int Stock;
        public int Ventes;
        public int Livres;
        public string Magasin = "";
        public decimal PourcentMarque;

        /// <summary>
        /// Ordered minus delivered minus cancelled, from DateDebutMvt onward.
        /// </summary>
        public int Commandes;

        public InfoPerfMag() { }
    }
}
