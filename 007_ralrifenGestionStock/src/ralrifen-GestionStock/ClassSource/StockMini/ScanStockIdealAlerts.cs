/*
 * Periodically checks stock alerts against recent sales and flags the articles that trigger them.
 * EntryPoint runs only on every Nth call and reads every active, non-quarantined alert into a
 * dictionary. It then handles each alert in turn: it deletes the alert's alerte_article rows whose
 * article no longer matches the alert's filter, and compares each eligible article's sales with
 * its stock using the alert's coefficient. Articles that trigger get an alerte_article row
 * inserted or re-flagged, and one mail lists them. All reads and replicator operations go through
 * one pooled connection, which is returned in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using System.Data;
using Filters;
using RepMetier;

namespace norteRo.StockMini
{
    public class ScanStockIdealAlerts
    {
        /// <summary>
        /// Source of the RepEnvironment, created afresh on every call and again for the mail
        /// context.
        /// </summary>
        private ReplicationDaemon _ParentDaemon;
        /// <summary>
        /// Progress job that owns the pooled connection and is polled for cancellation while rows
        /// are read.
        /// </summary>
        private ProgressTraitment _Traitment;
        /// <summary>
        /// Calls counted since the last full scan; reset to 0 each time the scan runs.
        /// </summary>
        private int _NbTicks = 0;

        public ScanStockIdealAlerts(ProgressTraitment Traitment, ReplicationDaemon ParentDaemon)
        {
            this._ParentDaemon = ParentDaemon;
            this._Traitment = Traitment;
        }
        /// <summary>
        /// Point d'entrée pour deamon exécutant cette fonction métier
        /// </summary>
        public void EntryPoint()
        {
            // The environment is needed even on skipped calls, because the interval is read from
            // its user parameters.
            RepEnvironment env = _ParentDaemon.CreateEnvironment();

            this._NbTicks++;

            //Si on dépasse notre nombre de ticks alors on l'exécute l'algo
            if (this._NbTicks > 0 && this._NbTicks < env.UserParams.GetInt32("IntervalleVerifAlertesStock"))
                return;

            // Reached on the Nth call, N being IntervalleVerifAlertesStock. With N = 5, calls 1 to
            // 4 return above and the fifth resets the counter and runs. With N of 1 or less, every
            // call runs.
            this._NbTicks = 0;

            // This connection is used for the alert read and for every operation sent below, and
            // is handed back to the pool by Delock in the finally.
            IDbConnection conn = env.Daemon.SqlPool.GetConnection(_Traitment);
            try
            {
                // dicoAlertes is keyed by no_alerte. listeAlertes collects the mail lines for the
                // alert being processed and is emptied after each mail.
                Dictionary<string, Alerte> dicoAlertes = new Dictionary<string, Alerte>();
                List<string> listeAlertes = new List<string>();

                //récupération des alertes
                string requete = "SELECT a.no_alerte, a.date, a.filtre, a.nb_jours, a.type_alerte, a.valeur, a.libelle FROM alerte " +
                    "AS a WHERE a.quarantaine = 0 " +
                    " AND (a.date + a.nb_jours >= current_date OR a.nb_jours = 0)";
                // The query keeps alerts whose window (date plus nb_jours days) still reaches
                // today, and those with nb_jours 0, which never expire. An alert with nb_jours 10
                // is checked for ten days after its date.
                SQLDirectReader srd = new SQLDirectReader(conn, requete);
                srd.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        // Checked on every row so a cancelled job stops in the middle of a long
                        // read.
                        _Traitment.CancelCheck();
                        Alerte alerte = new Alerte();
                        alerte.date = SqlDataResult.DataReader.GetDateTime(1);
                        alerte.XmlFilter = SqlDataResult.DataReader.GetString(2);
                        alerte.jours = SqlDataResult.DataReader.GetInt32(3);
                        alerte.type = (TypeAlerte)SqlDataResult.DataReader.GetInt32(4);
                        // Column 5 (valeur) holds the alert parameters as XML; only Coefficient is
                        // used below.
                        alerte.param = ParamsAlerte.LoadFromXML(SqlDataResult.DataReader.GetString(5));
                        alerte.libelle = SqlDataResult.DataReader.GetString(6);
                        // Dictionary.Add throws ArgumentException if the same no_alerte is read
                        // twice.
                        dicoAlertes.Add(SqlDataResult.DataReader.GetString(0), alerte);
                    }
                };

                // Every alert is read before any is processed, so the loop below works on this
                // snapshot only.
                srd.Execute(_Traitment);

                foreach (var kvp in dicoAlertes)
                {
                    string no_alerte = kvp.Key;

                    // sélection des articles aptes à déclancher une alerte selon le filtre
                    StringBuilder sbReqAl = new StringBuilder("SELECT COALESCE(SUM(dv.qt_vte), 0), a.no_article, GREATEST(a.stock, 0), aa.no_alerte_article, m.code_modele, lt.libelle, mag.nom ");
                    // Selected columns, by the indexes the reader uses: 0 is sales quantity since
                    // the alert date (0 when none, through COALESCE), 1 is the article number, 2
                    // is stock floored at 0, 3 is this alert's alerte_article id or null, 4 is the
                    // model code, 5 is the size label and 6 is the store name.
                    sbReqAl.Append("FROM article AS a ");
                    // Sales count only when dated after the alert's date and with maj = 2. An
                    // article with no such sale still appears, with a sum of 0.
                    sbReqAl.AppendFormat("LEFT JOIN detvte AS dv ON (a.no_article = dv.no_article AND dv.date_vte > '{0}' AND dv.maj = 2) ", StringSQL.FormatSQLDate(kvp.Value.date));
                    sbReqAl.Append("LEFT JOIN critmod AS c ON (a.no_critmod = c.no_critmod) ");
                    sbReqAl.Append("LEFT JOIN modele AS m ON (c.no_modele = m.no_modele) ");
                    // The join is limited to the current alert, so column 3 and aa.enAlerte refer
                    // to this alert's row for the article.
                    sbReqAl.AppendFormat(@"LEFT JOIN alerte_article AS aa ON (a.no_article = aa.no_article AND aa.no_alerte = '{0}') ", kvp.Key);
                    sbReqAl.Append("LEFT JOIN libtaille AS lt ON (a.no_libtaille = lt.no_libtaille) ");
                    sbReqAl.Append("LEFT JOIN magasin AS mag ON (a.no_magasin = mag.no_magasin) ");

                    // The component receives the FROM/JOIN text before its XML filter is assigned.
                    // SQLFilter is read only after XMLFilter is set, and the WHERE clause is
                    // appended after both.
                    FilterComponent mFilter = new UserFilterComponent(new SqlDirectConnection(env.Daemon.SqlPool, conn), env.UserParams, "");
                    mFilter.FilterQuery(sbReqAl.ToString());
                    mFilter.XMLFilter = kvp.Value.XmlFilter;

                    // Articles already flagged for this alert are skipped. An existing row with
                    // enAlerte false passes and is later updated rather than inserted.
                    sbReqAl.Append("WHERE (COALESCE(aa.enAlerte, false) = false) ");
                    if (mFilter.SQLFilter != "")
                    {
                        sbReqAl.Append(" AND ");
                        sbReqAl.Append(mFilter.SQLFilter);
                    }

                    // Every non-aggregated selected column is grouped so SUM(dv.qt_vte) gives one
                    // row per article.
                    sbReqAl.Append(" GROUP BY aa.no_alerte, a.no_article, GREATEST(a.stock, 0), aa.no_alerte_article, m.code_modele, lt.libelle, mag.nom");

                    //suppression des articles sortis du filtre
                    StringBuilder sbDel = new StringBuilder("SELECT DISTINCT no_alerte_article FROM alerte_article AS aa ");
                    // Lists this alert's alerte_article ids whose article no longer passes the
                    // alert's filter. The subquery rebuilds the same joins so the filter's
                    // conditions apply.
                    sbDel.Append("WHERE aa.no_article NOT IN (SELECT a.no_article FROM article AS a ");
                    sbDel.Append("LEFT JOIN detvte AS dv ON (a.no_article = dv.no_article) ");
                    sbDel.Append("LEFT JOIN critmod AS c ON (a.no_critmod = c.no_critmod) ");
                    sbDel.Append("LEFT JOIN modele AS m ON (c.no_modele = m.no_modele) ");
                    sbDel.Append("LEFT JOIN libtaille AS lt ON (a.no_libtaille = lt.no_libtaille) ");
                    sbDel.Append("LEFT JOIN magasin AS mag ON (a.no_magasin = mag.no_magasin) ");
                    // With an empty filter the subquery condition is "true". It then returns every
                    // article, and only rows pointing at an article absent from the article table
                    // are listed.
                    sbDel.AppendFormat("WHERE {0}) AND aa.no_alerte = {1}", mFilter.SQLFilter == "" ? "true" : mFilter.SQLFilter, no_alerte);

                    List<string> noAlerteArtADel = new List<string>();

                    SQLDirectReader srd2 = new SQLDirectReader(env.Daemon.SqlPool, sbDel.ToString());
                    srd2.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                    {
                        while (SqlDataResult.DataReader.Read())
                        {
                            noAlerteArtADel.Add(SqlDataResult.DataReader.GetString(0));
                        }
                    };

                    srd2.Execute(_Traitment);

                    // construction des instructions de mises à jour de la base
                    // par sécurité on upload d'abord les alertes effacées
                    Instructions instructions = new Instructions();

                    foreach (string st in noAlerteArtADel)
                    {
                        instructions.Add(new InstructionDelete("alerte_article", st));
                        // Deletions go out in operations of at most 30. For example, 65 ids give
                        // operations of 30, 30 and then 5 (sent after the loop).
                        if (instructions.Count >= 30)
                        {
                            Operation opa = new Operation();
                            opa.Instructions.Add(instructions);
                            opa.TraitementOperation(_Traitment, env, conn);
                            instructions = new Instructions();
                        }
                    }
                    if (instructions.Count > 0)
                    {
                        Operation opa = new Operation();
                        opa.Instructions.Add(instructions);
                        opa.TraitementOperation(_Traitment, env, conn);
                    }

                    //construction de la maj des alertes
                    Instructions instructionsAlertes = new Instructions();

                    // Fields used to re-flag an existing alerte_article row: enalerte true and a
                    // new start date.
                    Fields champsUpdate = new Fields();
                    champsUpdate.Add(new Field("enalerte", true));
                    champsUpdate.Add(new Field("date_debut", StringSQL.FormatSQLDateTime(DateTime.Now)));

                    // Base fields for a new alerte_article row. Entries 0 to 2 are copied for
                    // every article at the rebuild below.
                    Fields champsInsert = new Fields();
                    champsInsert.Add(new Field("no_alerte", kvp.Key));
                    champsInsert.Add(new Field("date_debut", StringSQL.FormatSQLDateTime(DateTime.Now)));
                    champsInsert.Add(new Field("enalerte", true));


                    SQLDirectReader srd1 = new SQLDirectReader(env.Daemon.SqlPool, sbReqAl.ToString());
                    srd1.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                    {
                        while (SqlDataResult.DataReader.Read())
                        {
                            _Traitment.CancelCheck();
                            // Column 0 is the quantity sold since the alert date, not a stock
                            // figure.
                            int stockGlob = SqlDataResult.DataReader.GetInt32(0);
                            string noArticle = SqlDataResult.DataReader.GetString(1);
                            // Adding sales back to the current stock gives the quantity held when
                            // the window began. Stock 4 with 6 sold gives 10.
                            int stockMag = SqlDataResult.DataReader.GetInt32(2) + stockGlob; //Un petit +stockGlob c'est pour les articles encore non renvoyé dans le serveur
                            string noAlerteArticle = SqlDataResult.DataReader.IsDBNull(3) ? null : SqlDataResult.DataReader.GetString(3);

                            // The list is rebuilt from the three base fields plus this row's
                            // article, so no_article never accumulates across rows.
                            champsInsert = new Fields { champsInsert[0], champsInsert[1], champsInsert[2], new Field("no_article", noArticle) };

                            switch (dicoAlertes[no_alerte].type)
                            {
                                // Fires when sales exceed Coefficient times the starting quantity.
                                // With Coefficient 0.5, stock 4 and sales 6: 6 > 0.5 × 10 = 5, so
                                // the article is flagged.
                                case TypeAlerte.PourcentVentesStock:
                                    if (stockGlob > (dicoAlertes[no_alerte].param.Coefficient * stockMag))
                                    {
                                        listeAlertes.Add($"Une alerte de type '{kvp.Value.libelle}' a été déclenchée sur le modèle {SqlDataResult.DataReader.GetString(4)} de taille {SqlDataResult.DataReader.GetString(5)} pour le magasin {SqlDataResult.DataReader.GetString(6)}.");
                                        //Si articles sorti de l'alerte on le met à jour sinon on update
                                        if (noAlerteArticle == null)
                                            instructionsAlertes.Add(new InstructionInsert("alerte_article", champsInsert));
                                        else
                                            instructionsAlertes.Add(new InstructionUpdate("alerte_article", champsUpdate, noAlerteArticle));
                                    }
                                    break;
                                case TypeAlerte.PourcentNonVentesStock:
                                    // A non-sales alert can only fire once the calendar day after
                                    // its date has begun.
                                    if (DateTime.Today > (dicoAlertes[no_alerte].date.Date))
                                    {
                                        // Fires when sales stay below the share. With Coefficient
                                        // 0.2, stock 18 and sales 2: 2 < 0.2 × 20 = 4, so the
                                        // article is flagged.
                                        if (stockGlob < (dicoAlertes[no_alerte].param.Coefficient * stockMag))
                                        {
                                            listeAlertes.Add($"Une alerte de type '{kvp.Value.libelle}' a été déclenchée sur le modèle {SqlDataResult.DataReader.GetString(4)} de taille {SqlDataResult.DataReader.GetString(5)} pour le magasin {SqlDataResult.DataReader.GetString(6)}.");
                                            //Si articles sorti de l'alerte on le met à jour sinon on update
                                            if (noAlerteArticle == null)
                                                instructionsAlertes.Add(new InstructionInsert("alerte_article", champsInsert));
                                            else
                                                instructionsAlertes.Add(new InstructionUpdate("alerte_article", champsUpdate, noAlerteArticle));
                                        }
                                    }
                                    break;
                                default:
                                    // Any other alert type throws and ends the whole scan. The
                                    // connection is still released by the finally.
                                    throw new NotImplementedException("Type d'alerte inconnu");
                            }
                        }
                    };

                    srd1.Execute(_Traitment);

                    //maj des alertes
                    if (instructionsAlertes.Count > 0)
                    {
                        // One operation carries every insert and update for this alert, without
                        // batching. Mail lines and instructions are always added together, so the
                        // mail is only built when at least one article triggered.
                        Operation opa = new Operation();
                        opa.Instructions.Add(instructionsAlertes);
                        opa.TraitementOperation(_Traitment, env, conn);

                        // The mail is sent with a context built on a fresh environment, sharing
                        // the same connection and job.
                        ContexteReplicateur ctx = new ContexteReplicateur(this._Traitment, _ParentDaemon.CreateEnvironment(), conn);
                        ralrifen_Systeme.IMail.MetierMsg MMsg = new ralrifen_Systeme.IMail.MetierMsg(LoadResources.LoadPack.ProductName, LoadResources.LoadPack.Translate("Alertes de stock"));
                        MMsg.AppendLine(LoadResources.LoadPack.Translate("Bonjour,"));
                        MMsg.AppendLine("");
                        MMsg.AppendLine(LoadResources.LoadPack.Translate("Vous recevez ce message pour vous prévenir que de nouvelles alertes de stock ont été déclenchées dont voici la liste :"));
                        foreach(string str in listeAlertes)
                        {
                            MMsg.AppendLine(str);
                        }
                        MMsg.AppendLine(LoadResources.LoadPack.StringFormat("Si vous ne souhaitez plus recevoir ce type de message désabonnez vous de la liste '{0}'", TemplateObjet.EnumDescription.ReturnDescription(ralrifen_Systeme.IMail.TypeInfoSyst.AlerteStock)));

                        // One mail per alert that triggered, sent to the AlerteStock subscription
                        // list named in the last line.
                        MMsg.SystemSend(ctx, ralrifen_Systeme.IMail.TypeInfoSyst.AlerteStock);
                        // Emptied so the next alert's mail lists only its own articles.
                        listeAlertes.Clear();
                    }

                }
            }
            finally
            {
                env.Daemon.SqlPool.Delock(conn);
            }
        }
    }

    /// <summary>
    /// In-memory copy of one alerte row, filled by EntryPoint. The date starts the sales window and
    /// is the day after which non-sales alerts may fire. XmlFilter selects the articles, param
    /// supplies Coefficient, and libelle names the alert in mail lines.
    /// </summary>
    class Alerte
    {
        public DateTime date = DateTime.Now; //date de génération
        public string XmlFilter = "";
        public int jours;
        public string libelle = "";
        public TypeAlerte type;
        public ParamsAlerte param;
    }
}
