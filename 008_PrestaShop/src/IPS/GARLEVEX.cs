/*
 * Replicates local database changes to remote web sites over HTTP from one background thread, and
 * starts a POP object for each configured site. The thread reloads the site list whenever the
 * configuration generation counter changes, runs a push pass over every site, then sleeps up to 60
 * seconds on an auto-reset event that the Invalidate methods, InvalidateConfig and Stop set to
 * wake it early. In each pass, a site first goes through its pending full-sync phases, which are
 * encoded in SyncStep. Every pusher then builds messages from the site's last known revision, and
 * the site is told to finish the sync. When the site answers "KOK", _Push sends the rows it
 * reports as missing and then resends the original message. A ResetException unwinds the whole
 * pass so the thread starts again with fresh configuration or revisions, while other failures push
 * the affected site back by 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using logger;
using LoadResources;
using NetworkLayer.Utilitaires;
using PlugIns;
using RepCommon.Utilitaires;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using sydaZo.Parametrage;
using sydaZo.GARLEVEX.ipsPushers;

namespace sydaZo.GARLEVEX
{
    /// <summary>
    /// Owns the push thread, the ordered list of pushers and the published array of sites; public
    /// members are meant to be called from other threads and only change counters, statuses or the
    /// wake-up event that the thread reads.
    /// </summary>
    public class ipsPushToServer
    {
        public static bool Active = false;

        /// <summary>
        /// Supplies the SQL connection pool, log factory, broadcast channel and replication
        /// environment used throughout.
        /// </summary>
        public readonly ReplicationDaemon ParentDaemon;
        /// <summary>
        /// Serializes Start and Stop so two callers cannot both create a thread, or start one while
        /// another is being joined.
        /// </summary>
        readonly object _StartStopSync = new object();
        /// <summary>
        /// Read by the push thread at the top of each loop without taking the lock; clearing it
        /// ends the thread once the current pass and wait return.
        /// </summary>
        volatile bool _Started;
        /// <summary>
        /// Set by Start and joined then cleared by Stop.
        /// </summary>
        Thread _PushThread;

        #region Classes d'exceptions privées

        /// <summary>
        /// Classe privée spécifiant que le processus de réplication doit être redémarré du début.
        /// </summary>
        public class ResetException : Exception
        {
            /// <summary>
            /// Thrown by _Push when the configuration generation changed, and by _ExitIfMustReload
            /// after revisions were reloaded; _PushWork rethrows it and _PushThreadProc swallows
            /// it, so the next loop iteration starts a fresh pass.
            /// </summary>
            public ResetException() :
                base(LoadPack.Translate("Réinitialisation demandée"))
            {

            }
        }

        /// <summary>
        /// Signale qu'il faut rejouer le push.
        /// </summary>
        public class RetryException : Exception
        {
            /// <summary>
            /// Logged at Info level by _PushWork before it replays the site's pass.
            /// </summary>
            public readonly string Reason;

            /// <summary>
            /// _PushWork catches this and repeats the current site's work, but only while the
            /// service is still started.
            /// </summary>
            public RetryException(string Reason)
            {
                this.Reason = Reason;
            }
        }

        public class PushException : Exception
        {
            /// <summary>
            /// Carries the site's reply code and text; _PushWork and _PushThreadProc search ErrStr
            /// for " IS CLOSED " to treat a closed site as a warning instead of an error.
            /// </summary>
            public readonly string ErrCode;
            public readonly string ErrStr;

            public PushException(string ErrCode, string ErrStr) :
                base(string.Format("Le serveur du site a répondu de manière inattendue : {0}/{1}", ErrCode, ErrStr))
            {
                this.ErrCode = ErrCode;
                this.ErrStr = ErrStr;
            }

            /// <summary>
            /// Same fields as the two-argument constructor; only the message differs, naming the
            /// action that failed.
            /// </summary>
            public PushException(string ErrCode, string ErrStr, string Action) :
                base(string.Format("Erreur pendant «{2}» : le serveur du site a répondu de manière inattendue : {0}/{1}", ErrCode, ErrStr, Action))
            {
                this.ErrCode = ErrCode;
                this.ErrStr = ErrStr;
            }

        }
        #endregion

        #region Chargement de la configuration des sites
        /// <summary>
        /// Null until the first successful load, which makes the invalidation methods no-ops;
        /// replaced as a whole array only after every site in it is fully built, so readers never
        /// see a half-built list.
        /// </summary>
        ipsSite[] _Config = null;
        /// <summary>
        /// Generation counters: InvalidateConfig and Invalidate("si_site") increment _ConfigFlush,
        /// and a load copies into _ConfigFlushed the value it read before querying. Starting at 1
        /// and 0 forces a load on the first pass. Example: load reads 1 and publishes 1/1; an
        /// InvalidateConfig during or after the load makes it 2, so the next check sees 2 != 1 and
        /// loads again.
        /// </summary>
        volatile int _ConfigFlush = 1, _ConfigFlushed = 0;

        /// <summary>
        /// Cette méthode chargera et préparera les informations nécessaires à la connexion avec l'IPS.
        /// </summary>
        void _LoadConfig(ProgressTraitment LoadTraitment)
        {
            // Runs on the push thread. Any exception leaves the previous _Config and its POP
            // objects as they were and propagates to _PushThreadProc, which retries after its
            // error delay.
            ULog Log = _IPS_General_Log;
            // On note le démarrage du chargement
            using (Log.DoAndLog("Rechargement de la configuration des sites IPS"))
            {
                // On attend d'avoir une connexion à la base de données distante
                Log.DoStep("Attente base");
                // One pooled connection is held for the whole load, including every per-site
                // query, and returned in the finally block.
                IDbConnection Conn = ParentDaemon.SqlPool.GetConnection(LoadTraitment);
                try
                {
                    // On construit une nouvelle liste de tous les IPS connus
                    Log.DoStep("Chargement");
                    List<ipsSite> newSites = new List<ipsSite>();
                    // Only sites with a non-empty domain, not quarantined and of type 1 are read;
                    // the column positions here are the indexes used by the GetString and GetInt
                    // calls below.
                    SQLDirectReader si_req = new SQLDirectReader
                    (Conn, "SELECT s.no_si_site, s.main_domain_name, s.auth_id, s.ips_sync, s.no_magasin, s.stock_method, s.stock_differe, m.no_monnaies, m.no_pays, s.libelle, s.no_profil " +
                           "FROM si_site AS s " +
                           "LEFT JOIN magasin AS m ON (m.no_magasin = s.no_magasin) " +
                           "WHERE s.main_domain_name <> '' AND s.quarantaine = 0 AND s.site_type = 1");

                    // The handler is invoked during Execute below and consumes all rows there,
                    // building sites into newSites without touching the published _Config.
                    si_req.DatasTraitment += (Reader, SqlDataResult) =>
                    {
                        // Pour chaque site définit en base, on construit un descripteur de site
                        while (SqlDataResult.DataReader.Read())
                        {
                            ipsSite Site = new ipsSite(ParentDaemon);
                            Site.NoSiSite = SqlDataResult.DataReader.GetString(0);
                            Site.SiteName = SqlDataResult.DataReader.GetString(1);
                            Site.InternalName = SqlDataResult.DataReader.GetString(9);
                            // The domain column feeds both SiteName and URL; a bare domain gets
                            // the http scheme, a trailing slash and the "core/io/" path appended,
                            // while a value that already has a scheme keeps it.
                            Site.URL = SqlDataResult.DataReader.GetString(1);
                            // On fixe http://... si rien n'est spécifié
                            if (!Site.URL.StartsWith("http://") && !Site.URL.StartsWith("https://"))
                                Site.URL = "http://" + Site.URL;
                            // On s'assure que l'adresse se termine par un slash
                            if (!Site.URL.EndsWith("/"))
                                Site.URL += '/';
                            // On rajoute le chemin des points de terminaison addresseur/consommateur
                            Site.URL += "core/io/";
                            Site.P2S_Log = ParentDaemon.Logs.CreateLogOperation(string.Format("ips p>s ({0})", Site.InternalName));
                            Site.AuthID = SqlDataResult.DataReader.GetString(2);
                            // An AuthID shorter than 16 characters leaves the site out of newSites
                            // entirely, with only an error on its log, so it gets neither pushes
                            // nor a POP object; the remaining columns are read only for accepted
                            // sites.
                            if (Site.AuthID.Length >= 16)
                            {
                                Site.POP = new ipsPopFromServer(ParentDaemon, Site);
                                // SyncStep comes from si_site.ips_sync and selects the full-sync
                                // phases run by _PushWork.
                                Site.SyncStep = SqlDataResult.DataReader.GetInt32(3);
                                Site.NoMagasin = SqlDataResult.DataReader.GetString(4);
                                Site.StockMethod = (StockMethod)SqlDataResult.DataReader.GetInt32(5);
                                Site.StockDiffere = SqlDataResult.DataReader.GetInt32(6);
                                Site.NoMonnaie = SqlDataResult.DataReader.GetString(7);
                                Site.NoPays = SqlDataResult.DataReader.GetString(8);
                                Site.NoProfil = SqlDataResult.DataReader.GetInt64(10);
                                // On insère des statuts pour chacune des propagations supportées par celui-ci
                                foreach (ipsPusher Pusher in _Pushers)
                                {
                                    // Every accepted site gets one status per pusher, indexed by
                                    // pusher ID for the push loop and by table name for
                                    // _Invalidate; several pushers may share a table, so the table
                                    // index maps to a list.
                                    ipsSiteStatus Status = new ipsSiteStatus();
                                    Site.StatusByPusherId.Add(Pusher.ID, Status);
                                    if (!Site._StatusByTableName.ContainsKey(Pusher.TableName))
                                        Site._StatusByTableName.Add(Pusher.TableName, new List<ipsSiteStatus>());
                                    Site._StatusByTableName[Pusher.TableName].Add(Status);
                                }
                                newSites.Add(Site);
                            }
                            else
                                Site.P2S_Log.Error("Aucune clé d'identification valide n'a été fournie pour le site {0}, il ne sera pas connecté", Site.SiteName);
                        }
                    };

                    // On note le flush de config utilisé pour cette session de chargement
                    int localflush = _ConfigFlush;

                    // On exécute l'envoi de la requête
                    si_req.Execute(LoadTraitment);

                    // Pour chaque site, on cherche les magasins qui lui sont associés
                    foreach (ipsSite Site in newSites)
                    {
                        // On complète les informations venant de la base locale
                        {
                            // On traite de réactiver les redirections et de tester si les https sont opérationnels
                            Site.URL = new HttpClient().TestsRedirections(Site.URL);
                            // On pré-génère un AESKey
                            if (Site.URL.StartsWith("http://"))
                            {
                                // By this point TestsRedirections has replaced URL with the
                                // address it returned, and only sites still on plain http get a
                                // CBC AES provider keyed with 16 bytes taken from AuthID by
                                // ExtractBytes.
                                Site.AESProvider = Rijndael.Create();
                                Site.AESProvider.Mode = CipherMode.CBC;
                                Site.AESProvider.Key = Site.ExtractBytes(Site.AuthID, 16);
                            }
                            StringBuilder no_mags = new StringBuilder();
                            // The do/while(false) runs its body exactly once and only scopes the
                            // query.
                            do
                            {
                                // Collects the site's published, non-quarantined stores, with
                                // single quotes in the site number doubled for the SQL literal.
                                string query = string.Format("SELECT sim.no_magasin " +
                                                             "FROM si_magasin AS sim " +
                                                             "LEFT JOIN magasin AS m ON (m.no_magasin = sim.no_magasin) " +
                                                             "WHERE sim.no_magasin IS NOT NULL AND sim.published > 0 AND m.quarantaine = 0 AND sim.no_si_site = '{0}'", Site.NoSiSite.Replace("'", "''"));
                                new SQLDirectReader(Conn, query).OnData((reader, result) =>
                                {
                                    while (result.DataReader.Read())
                                    {
                                        if (no_mags.Length > 0)
                                            no_mags.Append(", ");
                                        no_mags.Append(result.DataReader.GetString(0));
                                    }
                                }).Execute(LoadTraitment);
                            } while (false);
                            // A site with no published store gets the text null instead of an
                            // empty list.
                            Site.NoMagasins = no_mags.ToString();
                            if (Site.NoMagasins == "")
                                Site.NoMagasins = "null";

                            // On détermine aussi les magasins en fonction de la méthode de gestion de stock
                            string query_mags = "";
                            // OnlyInternetMag uses only the site's own store and runs no query;
                            // All and DoNotHandle take every non-quarantined store; the other two
                            // methods keep stores unpublished, or published, for this site. The
                            // second column compares each store's currency with the site's.
                            switch (Site.StockMethod)
                            {
                                case StockMethod.All:
                                case StockMethod.DoNotHandle:
                                    query_mags = string.Format("SELECT m.no_magasin, m.no_monnaies = {0} " +
                                                               "FROM magasin AS m " +
                                                               "WHERE m.quarantaine = 0", Site.NoMonnaie);
                                    break;
                                case StockMethod.OnlyInternetMag:
                                    Site.NoMagasinsStockImm = Site.NoMagasin;
                                    Site.NoMagasinsStockDiff = "";
                                    Site.NoMagasinsPV = Site.NoMagasin;
                                    break;
                                case StockMethod.OnlyNotPublished:
                                    query_mags = string.Format("SELECT m.no_magasin, m.no_monnaies = {0} " +
                                                               "FROM magasin AS m " +
                                                               "LEFT JOIN si_magasin AS si ON (si.no_magasin = m.no_magasin AND si.no_si_site = {1}) " +
                                                               "WHERE m.quarantaine = 0 AND (si.published = 0 OR si.published IS NULL)", Site.NoMonnaie, Site.NoSiSite);
                                    break;
                                case StockMethod.OnlyPublished:
                                    query_mags = string.Format("SELECT m.no_magasin, m.no_monnaies = {0} " +
                                                               "FROM magasin AS m " +
                                                               "LEFT JOIN si_magasin AS si ON (si.no_magasin = m.no_magasin AND si.no_si_site = {1}) " +
                                                               "WHERE m.quarantaine = 0 AND si.published IS NOT NULL AND si.published > 0", Site.NoMonnaie, Site.NoSiSite);
                                    break;
                            }
                            if (query_mags != "")
                            {
                                SQLDirectReader req_mags = new SQLDirectReader(Conn, query_mags);
                                // With StockDiffere 0 every store goes to the immediate list;
                                // otherwise only the site's own store is immediate and the rest
                                // are deferred. Stores with the site currency also join the price
                                // list. Example with StockDiffere 1, own store A and store B, both
                                // in the site currency: immediate ", A", deferred ", B", price
                                // list ", A, B", which become "A", "B" and "A, B" once the leading
                                // separator is stripped below.
                                req_mags.DatasTraitment += (Reader, SqlDataResult) =>
                                {
                                    while (SqlDataResult.DataReader.Read())
                                    {
                                        if (Site.StockDiffere == 0)
                                            Site.NoMagasinsStockImm += ", " + SqlDataResult.DataReader.GetString(0);
                                        else if (SqlDataResult.DataReader.GetString(0) == Site.NoMagasin)
                                            Site.NoMagasinsStockImm += ", " + SqlDataResult.DataReader.GetString(0);
                                        else
                                            Site.NoMagasinsStockDiff += ", " + SqlDataResult.DataReader.GetString(0);
                                        if (SqlDataResult.DataReader.GetInt64(1) > 0)
                                            Site.NoMagasinsPV += ", " + SqlDataResult.DataReader.GetString(0);
                                    }
                                };
                                req_mags.Execute(LoadTraitment);
                            }
                            // Defaults are applied before the leading ", " is stripped: empty
                            // stock lists become "0" and an empty price list falls back to the
                            // site's own store.
                            if (Site.NoMagasinsStockDiff == "")
                                Site.NoMagasinsStockDiff = "0";
                            if (Site.NoMagasinsStockImm == "")
                                Site.NoMagasinsStockImm = "0";
                            if (Site.NoMagasinsPV == "")
                                Site.NoMagasinsPV = Site.NoMagasin;
                            if (Site.NoMagasinsPV.StartsWith(", "))
                                Site.NoMagasinsPV = Site.NoMagasinsPV.Substring(2);
                            if (Site.NoMagasinsStockImm.StartsWith(", "))
                                Site.NoMagasinsStockImm = Site.NoMagasinsStockImm.Substring(2);
                            if (Site.NoMagasinsStockDiff.StartsWith(", "))
                                Site.NoMagasinsStockDiff = Site.NoMagasinsStockDiff.Substring(2);
                        }
                    }

                    // On nettoie les démons existants, s'il y en a déjà
                    if (_Config != null)
                    {
                        // Old POP objects are stopped before the new array is published and the
                        // new ones are started after it; the old sites and their revision statuses
                        // are dropped, so the new statuses begin from their initial state.
                        foreach (ipsSite Site in _Config)
                        {
                            if (Site.POP != null)
                                Site.POP.Stop();
                        }
                    }

                    // Une fois la liste définitivement constituée, on peut la publier
                    _Config = newSites.ToArray();
                    // Records the generation read before the query, not the current one, so an
                    // invalidation that arrived during loading still forces another reload.
                    _ConfigFlushed = localflush;

                    // On démarre les démons des sites
                    foreach (ipsSite Site in _Config)
                    {
                        if (Site.POP != null)
                            Site.POP.Start();
                    }
                }
                finally
                {
                    // Runs even when a query or POP start throws, so the pooled connection is
                    // never kept by a failed load.
                    ParentDaemon.SqlPool.Delock(Conn);
                }
            }
        }
        #endregion

        /// <summary>
        /// Created signaled, so the first wait returns at once; being auto-reset, each wait
        /// consumes one signal and several Set calls before a wait wake it only once.
        /// </summary>
        EventWaitHandle _ThreadSignaling = new EventWaitHandle(true, EventResetMode.AutoReset);

        /// <summary>
        /// The push pass walks this list in order for every site, so the constructor's ordering
        /// decides which tables reach the site first.
        /// </summary>
        List<ipsPusher> _Pushers = new List<ipsPusher>();
        /// <summary>
        /// Resolves the table names in a "KOK" reply to pushers; Add throws on a duplicate ipsName,
        /// so each pusher must have a distinct one or construction fails.
        /// </summary>
        Dictionary<string, ipsPusher> _PushersByIPSName = new Dictionary<string, ipsPusher>();

        /// <summary>
        /// Shared by every operation of the push thread; its CancelCheck throws CancelException,
        /// which ends the thread.
        /// </summary>
        ProgressTraitment _PushTraitment;
        readonly ULog _IPS_General_Log;

        /// <summary>
        /// Ce constructeur charge la liste des tables de réplication spécifiques à l'IPS.
        /// </summary>
        public ipsPushToServer(ReplicationDaemon ParentDaemon, ProgressTraitment PushTraitment)
        {
            // Builds the fixed pusher list once; sites are loaded later by the push thread, not
            // here.
            this.ParentDaemon = ParentDaemon;
            _IPS_General_Log = ParentDaemon.Logs.CreateLogOperation("ips");
            _PushTraitment = PushTraitment;
            _IPS_General_Log.Debug("Redémarrage réplication site à partir de {0}", DateTime.UtcNow.Ticks);

            // On charge une par une chacune des tables possibles (attention d'ordonner ces calls un minimum en fonction des dépendances cross-tables)
            List<ipsPusher> Lst = new List<ipsPusher>();
            Lst.Add(new ipsPusherConfig());
            Lst.Add(new ipsPusherPays());
            Lst.Add(new ipsPusherPhoto());
            Lst.Add(new ipsPusherSequencePhoto());
            Lst.Add(new ipsPusherSiAliasRedirection());
            Lst.Add(new ipsPusherMagasin());
            Lst.Add(new ipsPusherCollection());
            Lst.Add(new ipsPusherCategorie1());
            Lst.Add(new ipsPusherCategorie2());
            Lst.Add(new ipsPusherCategorie3());
            Lst.Add(new ipsPusherCategorie4());
            Lst.Add(new ipsPusherGammePrix());
            Lst.Add(new ipsPusherRayon());
            Lst.Add(new ipsPusherFamille());
            Lst.Add(new ipsPusherRFS());
            Lst.Add(new ipsPusherMarque());
            Lst.Add(new ipsPusherGroupeTag());
            Lst.Add(new ipsPusherTag());
            Lst.Add(new ipsPusherModele());
            Lst.Add(new ipsPusherNiveau1());
            Lst.Add(new ipsPusherNiveau2());
            Lst.Add(new ipsPusherNiveau3());
            Lst.Add(new ipsPusherNiveau4());
            Lst.Add(new ipsPusherCritmod());
            Lst.Add(new ipsPusherGrTailles());
            Lst.Add(new ipsPusherTaille());          
            Lst.Add(new ipsPusherArticle());
            Lst.Add(new ipsPusherArtMag());
            Lst.Add(new ipsPusherPromos());
            Lst.Add(new ipsPusherPrixSolde());
            Lst.Add(new ipsPusherClient());
            Lst.Add(new ipsPusherTypeCarteClient());
            Lst.Add(new ipsPusherCarteClient());
            Lst.Add(new ipsPusherAdresse());
            Lst.Add(new ipsPusherBon());
            Lst.Add(new ipsPusherTransporteur());
            Lst.Add(new ipsPusherOrder());
            Lst.Add(new ipsPusherOrderDetail());
            Lst.Add(new ipsPusherReglement());
            Lst.Add(new ipsPusherColis());
            Lst.Add(new ipsPusherColisDetail());
            Lst.Add(new ipsPusherGrillePorts());
            Lst.Add(new ipsPusherDetailsGrillePorts());
            Lst.Add(new ipsPusherUserRating());

            // Une fois tout chargé, on enregistre les propagations et leur index par nom
            _Pushers.AddRange(Lst);
            // Both collections receive the same instances, so a status keyed by Pusher.ID and a
            // lookup by ipsName refer to the same pusher.
            foreach (ipsPusher Pusher in Lst)
                _PushersByIPSName.Add(Pusher.ipsName, Pusher);
        }

        /// <summary>Invalide la propagation d'une table à côté du site.</summary>
        void _Invalidate(string Table, bool Loop)
        {
            // Statuses exist only inside loaded sites, so before the first load there is nothing
            // to mark.
            if (_Config == null) return;
            // With Loop true, invalidating a table also invalidates the tables whose pushed data
            // depends on it. Calls that pass Loop on propagate further: ligvte reaches article,
            // which in turn invalidates artmag; si_transporteur reaches si_grille_fports and then
            // si_det_fports. Calls with false mark only the named table, which also keeps the
            // photo group from recursing into itself.
            if (Loop)
            {
                switch (Table)
                {
                    case "photo":
                    case "sequencephoto":
                    case "listesequencephoto":
                        _Invalidate("photo", false);
                        _Invalidate("sequencephoto", false);
                        _Invalidate("listesequencephoto", false);
                        _Invalidate("critmod", false);
                        break;
                    case "soldeentete":
                        _Invalidate("soldemagasin", Loop);
                        _Invalidate("soldeprix", Loop);
                        break;
                    case "si_transporteur":
                        _Invalidate("si_grille_fports", Loop);
                        break;
                    case "si_grille_fports":
                        _Invalidate("si_det_fports", Loop);
                        break;
                    case "modele":
                        _Invalidate("critmod", Loop);
                        break;
                    case "ligvte":
                        _Invalidate("article", Loop);
                        _Invalidate("si_entcdecli", Loop);
                        break;
                    case "critmod":
                        _Invalidate("article", Loop);
                        break;
                    case "marque": case "categorie1": case "categorie2": case "categorie3": case "categorie4": case "rayon": case "famille": case "sous_famille": case "theme":
                    case "si_marque": case "si_categorie1": case "si_categorie2": case "si_categorie3": case "si_categorie4": case "si_rayon": case "si_famille": case "si_sous_famille": case "si_theme":
                        _Invalidate("si_alias_redirection", false);
                        break;
                    case "si_ligcdecli":
                        _Invalidate("si_entcdecli", false);
                        break;
                    case "si_detcdecli": case "si_entcdecli":
                        _Invalidate("article", false);
                        break;
                    case "article":
                        _Invalidate("artmag", false);
                        break;
                    case "membre":
                        _Invalidate("carte", Loop);
                        break;
                }
            }
            // A site with no pusher for the table, when the name starts with "si_", retries with
            // the prefix removed, for example si_marque as marque. That recursive call walks every
            // site again, keeping the same Loop flag.
            foreach (ipsSite Site in _Config)
            {
                if (Site._StatusByTableName.ContainsKey(Table))
                    foreach (ipsSiteStatus Status in Site._StatusByTableName[Table])
                        Status.Invalidate();
                else if (Table.StartsWith("si_"))
                    _Invalidate(Table.Substring(3), Loop);
            }
        }

        /// <summary>
        /// Invalide la propagation d'une table à côté du site.
        /// </summary>
        public void Invalidate(string Table)
        {
            // A change to si_site alters the site list itself, so it schedules a reload and marks
            // every status instead of one table.
            if (Table == "si_site")
            {
                _ConfigFlush++;
                Invalidate();
            }
            else
            {
                // On force le rechargement du statut de l'envoi
                _Invalidate(Table, true);
                // On réveille le processus s'il sommeillait
                _ThreadSignaling.Set();
            }
        }

        /// <summary>
        /// Invalide tous les états de transfert des sites.
        /// </summary>
        public void Invalidate()
        {
            // On force le rechargement du statut de l'envoi
            if (_Config != null)
                foreach (ipsSite Site in _Config)
                {
                    // Marks every status of every loaded site, so each pusher rescans on the next
                    // pass; the event is set even when no configuration is loaded.
                    foreach (ipsSiteStatus Status in Site.StatusByPusherId.Values)
                    {
                        Status.Invalidate();
                    }
                }
            // On réveille le processus s'il sommeillait
            _ThreadSignaling.Set();
        }

        /// <summary>
        /// Invalide la config actuelle de réplication
        /// </summary>
        public void InvalidateConfig()
        {
            // Only bumps the generation; the reload happens on the push thread, and an in-flight
            // _Push sees the changed counter before its next send and aborts with ResetException.
            _ConfigFlush++;

            // On relance la réplication
            _ThreadSignaling.Set();
        }

        /// <summary>
        /// Démarre le processus d'envoi vers le site serveur.
        /// </summary>
        public void Start()
        {
            // Calling Start again while started does nothing. The statuses are invalidated before
            // the thread exists; with no configuration loaded this only signals the event, so the
            // first pass is still a full scan of freshly loaded sites.
            lock (_StartStopSync)
            {
                if (_Started)
                    return;
                _Started = true;

                // On invalide le statut courant
                Invalidate();
                // On invalide aussi la config : ceci relancera un chargement de la configuration et le démarrage du démon
                InvalidateConfig();

                // On démarre le thread d'envoi de la configuration
                _PushThread = new Thread(_PushThreadProc);
                _PushThread.Name = "IPS P->S";
                _PushThread.Start();
            }
        }

        /// <summary>
        /// Arrête le processus d'envoi et les démons POP
        /// </summary>
        public void Stop()
        {
            // Clears the flag and sets the event so a waiting thread wakes. Join blocks until the
            // thread sees the flag at the top of its loop, so a pass already in progress completes
            // first, and Start callers wait on the lock meanwhile.
            lock (_StartStopSync)
            {
                _Started = false;
                _ThreadSignaling.Set();
                if (_Config != null)
                    foreach (ipsSite Site in _Config)
                        if (Site.POP != null)
                            Site.POP.Stop();
                if (_PushThread != null)
                    _PushThread.Join();
                _PushThread = null;
            }
        }

        /// <summary>
        /// Invalidates every status and schedules a configuration reload.
        /// </summary>
        public void InvalidateSqlBase()
        {
            Invalidate();
            InvalidateConfig();
        }

        #region Opérations site

        /// <summary>
        /// Asks the site to prepare a full push of the given type; any reply code other than "OK"
        /// becomes a PushException carrying the code and body.
        /// </summary>
        private void PrepareSyncing(ProgressTraitment PrepareTraitment, ipsSite Site, int TypeSync)
        {
            string response = "";
            NameValueCollection parts = new NameValueCollection();
            parts.Add("method", TypeSync.ToString());
            string err = Site.SendToSite(PrepareTraitment, "prepareFullPush", parts, out response);
            if (err != "OK")
                throw new PushException(err, response);
        }

        /// <summary>
        /// Tells the site the full push is complete; any reply code other than "OK" becomes a
        /// PushException.
        /// </summary>
        private void FinishSyncing(ProgressTraitment FinishTraitment, ipsSite Site)
        {
            string response = "";
            string err = Site.SendToSite(FinishTraitment, "finishFullPush", null, out response);
            if (err != "OK")
                throw new PushException(err, response);
        }

        /// <summary>
        /// Every status is reset to an empty revision before the reply is parsed, so a type the
        /// site does not list restarts from scratch. Each reply line reads "type:revision"; lines
        /// without a colon, with it in first position, or naming an unknown type are ignored.
        /// ReloadRevisions is cleared only on success, so a failure keeps the reload pending.
        /// </summary>
        private void LoadRevisions(ProgressTraitment LoadTraitment, ipsSite Site)
        {
            using (Site.P2S_Log.Do("Chargement des révisions"))
            {
                string response = "";
                string code = Site.SendToSite(LoadTraitment, "revisionsList", null, out response);
                if (code == "OK")
                {
                    foreach (ipsSiteStatus Status in Site.StatusByPusherId.Values)
                    {
                        Status.siteRevision = ipsRevision.Empty;
                    }
                    foreach (string Line in response.Split('\n'))
                    {
                        int pos = Line.IndexOf(':');
                        if (pos > 0)
                        {
                            string Type = Line.Substring(0, pos);
                            if (Site.StatusByPusherId.ContainsKey(Type))
                                Site.StatusByPusherId[Type].siteRevision = new ipsRevision(Line.Substring(pos + 1));
                        }
                    }
                    Site.ReloadRevisions = false;
                }
                else
                    throw new PushException(code, response);
            }
        }

        /// <summary>
        /// Sends the pusher's ipsName and the keys one per line, and returns the reply lines that
        /// are not blank, trimmed; a code other than "OK" throws PushException.
        /// </summary>
        private string[] _Check(ProgressTraitment CheckTraitment, ipsSite Site, ipsPusher Pusher, IEnumerable<string> Keys)
        {
            NameValueCollection parts = new NameValueCollection();
            StringBuilder sb = new StringBuilder();
            foreach (string Key in Keys)
                sb.AppendLine(Key);
            parts.Add("name", Pusher.ipsName);
            parts.Add("data", sb.ToString());
            string response = "";
            string code = Site.SendToSite(CheckTraitment, "check", parts, out response);
            if (code == "OK")
            {
                List<string> Lst = new List<string>();
                foreach (string Line in response.Split('\n'))
                {
                    string s = Line.Trim();
                    if (s != "")
                        Lst.Add(s);
                }
                return Lst.ToArray();
            }
            else
                throw new PushException(code, response);
        }

        /// <summary>
        /// Each attempt first honours cancellation and aborts if the configuration changed. "OK"
        /// returns; "KOK" means the site is missing referenced rows, which are sent before the same
        /// message is resent on the next iteration; any other code throws PushException.
        /// </summary>
        private void _Push(ProgressTraitment PushTraitment, ipsSite Site, PushMessage Message)
        {
            ULog Log = Site.P2S_Log;
            // On effectue l'envoi à proprement parler
            while (true)
            {
                PushTraitment.CancelCheck();               
                if (_Config == null || _ConfigFlush != _ConfigFlushed)
                    throw new ResetException();
                NameValueCollection parts = new NameValueCollection();                
                int op = Message.Opt;
                if (op > 0)
                    parts.Add("opt", op.ToString());                
                parts.Add("data", Message.Encode());
                string response = "";
                string err = Site.SendToSite(PushTraitment, "push", parts, out response);
                switch (err)
                {
                    case "OK": return;
                    case "KOK":
                        using (Log.Do("Recherche données spécifiques"))
                        {
                            // On détermine les données qui manquent à l'intérieur de la réponse
                            Dictionary<string, Dictionary<string, bool>> missingItems = new Dictionary<string, Dictionary<string, bool>>();
                            Dictionary<ipsPusher, List<string[]>> missingItemsByPusher = new Dictionary<ipsPusher, List<string[]>>();
                            // Missing rows are reported as "(table:id,id,...)". Example: a reply
                            // containing "(article:12,15)" and "(photo:7)" gives article {12, 15}
                            // and photo {7}; names are lowercased and duplicate ids collapse in
                            // the inner dictionary.
                            Regex reg = new Regex(@"\((?<tbl>[a-z0-9_]+):(?<id>[0-9,]+)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                            foreach (Match match in reg.Matches(response))
                            {
                                string tbl = match.Groups["tbl"].Value.ToLower();
                                // S'il ne s'agit pas d'un élément ipsPusher, on ne sait pas répondre à ce manque
                                if (!missingItems.ContainsKey(tbl))
                                {
                                    // A table with no pusher raises a plain Exception rather than
                                    // a PushException, so _PushWork delays the site by 30 seconds
                                    // and logs it as an error.
                                    if (!_PushersByIPSName.ContainsKey(tbl))
                                        throw new Exception(LoadPack.StringFormat("Le site demande une donnée de type inconnue ({0}) !", tbl));
                                    missingItems.Add(tbl, new Dictionary<string, bool>());
                                    missingItemsByPusher.Add(_PushersByIPSName[tbl], new List<string[]>());
                                }
                                // Empty pieces left by splitting on commas and spaces are skipped.
                                foreach (string id in match.Groups["id"].Value.Split(',', ' '))
                                {
                                    string id2 = id.Trim();
                                    if (id2 != "")
                                    {
                                        Dictionary<string, bool> ids = missingItems[tbl];
                                        if (!ids.ContainsKey(id2))
                                            ids.Add(id2, true);
                                    }
                                }
                            }
                            // On construit pour chaque donnée manquante un ou plusieurs
                            // paquets de correction pour compléter la base du site.
                            response = "";
                            // Ids are cut into batches of LimitTip for each pusher. Example:
                            // LimitTip 2 and ids 1, 2, 3 give [1, 2] and [3]; a LimitTip of zero
                            // or less sends every id on its own, since the count reaches 1 before
                            // the first comparison.
                            foreach (KeyValuePair<string, Dictionary<string, bool>> KVPair in missingItems)
                            {
                                ipsPusher Pusher = _PushersByIPSName[KVPair.Key];
                                int cnt = 0;
                                List<string> lst = new List<string>();
                                List<string[]> PushList = missingItemsByPusher[Pusher];
                                foreach (string s in KVPair.Value.Keys)
                                {
                                    lst.Add(s);
                                    // On envoi la liste à chaque fois que la LimitTip est atteinte
                                    cnt++;
                                    if (cnt >= Pusher.LimitTip)
                                    {
                                        PushList.Add(lst.ToArray());
                                        lst = new List<string>();
                                        cnt = 0;
                                    }
                                }
                                // S'il reste des données non ajoutées, on les ajoute pour l'envoi ultérieur
                                if (cnt > 0)
                                    PushList.Add(lst.ToArray());
                            }
                            missingItems = null;
                            // For each batch, the connection is held only while the message is
                            // built and returned before sending; the recursive _Push can itself
                            // receive "KOK" and nest further corrections before the outer message
                            // is resent.
                            foreach (KeyValuePair<ipsPusher, List<string[]>> KVPair in missingItemsByPusher)
                                foreach (string[] IDList in KVPair.Value)
                                {
                                    ipsPusher Pusher = KVPair.Key;
                                    PushMessage Msg = PushMessage.AutoCreate(Site, Pusher.TableName);
                                    Log.DoStep("Attente base");
                                    IDbConnection Conn = ParentDaemon.SqlPool.GetConnection(PushTraitment);
                                    try
                                    {
                                        Log.DoStep("Construction réponse (table {0})", Pusher.TableName);
                                        Pusher.CompletePushMessageWithIds(PushTraitment, Conn, Msg, Site, IDList);
                                    }
                                    finally
                                    {
                                        ParentDaemon.SqlPool.Delock(Conn);
                                    }
                                    Log.DoStep("Envoi");
                                    // The log label lists at most 21 ids, followed by "..." when
                                    // the batch is longer.
                                    StringBuilder sb = new StringBuilder();
                                    int cnt = 0;
                                    foreach (string s in IDList)
                                    {
                                        if (cnt > 0) sb.Append(", ");
                                        if (cnt > 20)
                                        {
                                            sb.Append("...");
                                            break;
                                        }
                                        sb.Append(s);
                                        cnt++;
                                    }
                                    // Encoding here gives TransportLength for the log and
                                    // InformTA; _Push encodes the message again before sending.
                                    Msg.Encode();
                                    double EncRatio = 0.0;
                                    // Compression gain: 1000 bytes of content sent as 250 bytes of
                                    // transport gives 0.75, shown as 75%; zero content keeps 0 and
                                    // avoids dividing by zero.
                                    if (Msg.ContentLength != 0) EncRatio = 1.0 - (double)Msg.TransportLength / (double)Msg.ContentLength;
                                    using (Log.DoAndLog("Envoi complémentaire de {0} {1} : [{2}] ({3}, {4:p0})", IDList.Length, Pusher.HumanName.ToLower(), sb.ToString(), LoadPack.FormatSize(true, Msg.TransportLength), EncRatio))
                                    {
                                        Site.InformTA(PushTraitment, Pusher, (int)Msg.TransportLength);
                                        _Push(PushTraitment, Site, Msg);
                                    }
                                }
                        }
                        break;
                    default:
                        throw new PushException(err, response);
                }
            }
        }

        /// <summary>
        /// Runs for SyncStep 10–19, with the sync type as SyncStep - 10. The site is asked to
        /// prepare first; only when it accepts are the in-memory step and si_site.ips_sync moved to
        /// 20 + type, so a refused command leaves the step at 1x and retries it on a later pass.
        /// The revisions are then flagged for reload.
        /// </summary>
        private void _StartSync(ipsSite Site, int TypeSync)
        {
            ULog Log = Site.P2S_Log;
            using (Log.DoAndLog("Démarrage de la synchronisation du site {0}", Site.SiteName))
            {
                // On prévient le statut à côté du site client
                ParentDaemon.OptionalBroadCast(_PushTraitment, "IPSNOTICE", string.Format("({0}) START_PUSH {1} ({2})", Site.SiteName, "Synchronisation totale", 0), SessionType.TCPDaemon, null);

                Log.DoStep("Commande au site");
                PrepareSyncing(_PushTraitment, Site, TypeSync);
                Site.SyncStep = 20 + TypeSync;
                Log.DoStep("Attente connexion");
                IDbConnection Conn = ParentDaemon.SqlPool.GetConnection(_PushTraitment);
                try
                {
                    Log.DoStep("Marquage");
                    new Operation(new RepJob(new InstructionUpdate("si_site",
                        new Field[] { new Field("ips_sync", (20 + TypeSync).ToString()) }, Site.NoSiSite))).
                        TraitementOperation(_PushTraitment, ParentDaemon.CreateEnvironment(), Conn);
                }
                finally
                {
                    ParentDaemon.SqlPool.Delock(Conn);
                }
                Site.ReloadRevisions = true;
            }
        }

        /// <summary>
        /// Runs for SyncStep 20–29 and moves the site to 30 + type in memory and in si_site. The
        /// notice label is chosen by type 0, type 1, or anything else. Every loaded site, not only
        /// this one, is flagged to reload its revisions.
        /// </summary>
        private void _PrepareSync(ipsSite Site, int TypeSync)
        {
            ULog Log = Site.P2S_Log;
            string l1;
            switch (TypeSync)
            {
                case 0:
                    l1 = LoadPack.Translate("Prépa sync. totale");
                    break;
                case 1:
                    l1 = LoadPack.Translate("Prépa sync. données");
                    break;
                default:
                    l1 = LoadPack.Translate("Synchronisation");
                    break;
            }
            using (Log.DoAndLog("Préparation de la synchronisation du site {0}", Site.SiteName))
            {
                // On prévient le statut à côté du site client
                ParentDaemon.OptionalBroadCast(_PushTraitment, "IPSNOTICE", string.Format("({0}) START_PUSH {1} ({2})", Site.SiteName, l1, 0), SessionType.TCPDaemon, null);

                Log.DoStep("Attente connexion");
                IDbConnection Conn = ParentDaemon.SqlPool.GetConnection(_PushTraitment);
                try
                {
                    Site.SyncStep = 30 + TypeSync;
                    Log.DoStep("Marquage");
                    new Operation(new RepJob(new InstructionUpdate("si_site",
                        new Field[] { new Field("ips_sync", (30 + TypeSync).ToString()) }, Site.NoSiSite))).
                        TraitementOperation(_PushTraitment, ParentDaemon.CreateEnvironment(), Conn);
                }
                finally
                {
                    ParentDaemon.SqlPool.Delock(Conn);
                }
                foreach (ipsSite Site2 in _Config)
                    Site2.ReloadRevisions = true;
            }
        }

        /// <summary>
        /// When revisions are flagged, they are fetched, all statuses are invalidated and a
        /// ResetException abandons the pass, so every pusher restarts from the fresh revisions.
        /// LoadRevisions clears the flag, so the next pass does not reset again.
        /// </summary>
        private void _ExitIfMustReload(ipsSite Site, ipsPusher Pusher)
        {
            if (Site.ReloadRevisions)
            {
                LoadRevisions(_PushTraitment, Site);
                Invalidate();
                throw new ResetException();
            }
        }

        /// <summary>
        /// Cette méthode effectue l'envoi proprement dit du message spécifié.
        /// </summary>
        private bool _SendMessage(ipsSite site, ipsPusher pusher, PushMessage message)
        {
            // A null message sends nothing and returns false. A message with zero content is not
            // sent, but a non-empty revision is still recorded. The STOP_PUSH notice is broadcast
            // even when the push throws, and the revision is stored only after _Push returns, so a
            // failed send leaves the old revision in place.
            ULog Log = site.P2S_Log;
            // S'il y a des données à envoyer, on les envoit !
            if (message != null)
            {
                message.Encode();
                double EncRatio = 0.0;
                if (message.ContentLength != 0)
                {
                    EncRatio = 1.0 - (double)message.TransportLength / (double)message.ContentLength;
                    using (Log.DoAndLog("Envoi des {0} [modifs -> {3}] ({1}, {2:p0})", pusher.HumanName.ToLower(), LoadPack.FormatSize(true, message.TransportLength), EncRatio, message.CurrentRevision.ToString()))
                    {
                        try
                        {
                            site.InformTA(_PushTraitment, pusher, (int)message.TransportLength);
                            _Push(_PushTraitment, site, message);
                        }
                        finally
                        {
                            ParentDaemon.OptionalBroadCast(_PushTraitment, "IPSNOTICE", string.Format("({0}) STOP_PUSH", site.SiteName), SessionType.TCPDaemon, null);
                        }
                    }
                }
                if (!message.CurrentRevision.IsEmpty)
                    site.StatusByPusherId[pusher.ID].siteRevision = message.CurrentRevision;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sites are handled one after another. A ResetException abandons the remaining sites,
        /// while any other failure is logged and the pass moves to the next site, so one broken
        /// site does not stop the others. Example of the phases: SyncStep 11 runs _StartSync (21),
        /// then _PrepareSync (31) in the same pass, and the reload flag then resets the pass; the
        /// next pass pushes the data and finishes, returning the step to 0.
        /// </summary>
        private void _PushWork(ipsSite[] sites)
        {            
            foreach (ipsSite Site in sites)
            {
                ULog Log = Site.P2S_Log;
                try
                {
                    // On vérifie s'il est temps de se connecter au site
                    if (DateTime.Now >= Site.DontSendBefore)
                    {
                        // True only after a RetryException while started, which repeats this
                        // site's whole sequence.
                        bool restart;
                        do
                        {                            
                            // On effectue dans un premier temps les sous-phases de synchronisation.
                            restart = false;
                            using (Log.Do("Polaris -> {0}", Site.SiteName))
                            {
                                try
                                {
                                    // The second test re-reads SyncStep, so a site that _StartSync
                                    // just moved into 20–29 also runs _PrepareSync in the same
                                    // pass.
                                    if (Site.SyncStep >= 10 && Site.SyncStep < 20)
                                    {
                                        _StartSync(Site, Site.SyncStep - 10);
                                    }
                                    if (Site.SyncStep >= 20 && Site.SyncStep < 30)
                                        _PrepareSync(Site, Site.SyncStep - 20);

                                    // Une fois synchronisé, on procède aux pushes diffs
                                    foreach (ipsPusher Pusher in _Pushers)
                                    {
                                        bool MustTest = true;
                                        ipsSiteStatus Status = Site.StatusByPusherId[Pusher.ID];
                                        // TicksToDo is read before the scan and copied to
                                        // TicksDone after it, so the value recorded as done is the
                                        // one seen when the scan began, not whatever TicksToDo
                                        // holds afterwards.
                                        long CurrentTask = Site.StatusByPusherId[Pusher.ID].TicksToDo;
                                        // Messages are built and sent repeatedly while the status
                                        // still needs a scan and the pusher keeps reporting
                                        // something to send through CompletePushMessageWithRev;
                                        // its false return ends this pusher's loop without
                                        // sending.
                                        while (Site.StatusByPusherId[Pusher.ID].NeedScan && MustTest)
                                        {
                                            using (Log.Do("Propagation des {0}", LoadPack.Translate(Pusher.HumanName).ToLower()))
                                            {
                                                _ExitIfMustReload(Site, Pusher);
                                                PushMessage Message = PushMessage.AutoCreate(Site, Pusher.TableName);
                                                Log.DoStep("Attente base");
                                                IDbConnection Conn = ParentDaemon.SqlPool.GetConnection(_PushTraitment);
                                                try
                                                {
                                                    Log.DoStep("Construction message");
                                                    MustTest = Pusher.CompletePushMessageWithRev(_PushTraitment, Conn, Message, Site, Status.siteRevision);
                                                }
                                                finally
                                                {
                                                    ParentDaemon.SqlPool.Delock(Conn);
                                                }
                                                if (MustTest)
                                                    _SendMessage(Site, Pusher, Message);
                                            }
                                        }
                                        Site.StatusByPusherId[Pusher.ID].TicksDone = CurrentTask;
                                    }

                                    // S'il y a une action à réaliser à la fin des push, on la réalise !
                                    if (Site.SyncStep >= 30 && Site.SyncStep < 40)
                                    {
                                        // Reached only after every pusher has run for this site;
                                        // SyncStep is cleared in memory before si_site is updated.
                                        using (Log.DoAndLog("Fin de la synchronisation et nettoyage du site {0}", Site.SiteName))
                                        {
                                            Log.DoStep("Nettoyage site");
                                            FinishSyncing(_PushTraitment, Site);
                                            Site.SyncStep = 0;
                                            Log.DoStep("Attente connexion");
                                            IDbConnection Conn = ParentDaemon.SqlPool.GetConnection(_PushTraitment);
                                            try
                                            {
                                                Log.DoStep("Marquage");
                                                new Operation(new RepJob(new InstructionUpdate("si_site",
                                                    new Field[] { new Field("ips_sync", "0") }, Site.NoSiSite))).
                                                    TraitementOperation(_PushTraitment, ParentDaemon.CreateEnvironment(), Conn);
                                            }
                                            finally
                                            {
                                                ParentDaemon.SqlPool.Delock(Conn);
                                            }
                                        }
                                    }
                                }
                                catch (ResetException)
                                {
                                    // On ne se conecte plus : il faut relancer le processus
                                    throw;
                                }
                                catch (RetryException e)
                                {
                                    // On rejoue le push depuis le début
                                    Log.Info(e.Reason);
                                    // Replays only while started, so a Stop during a retry ends
                                    // the loop for this site.
                                    restart = _Started;
                                }
                                catch (PushException e)
                                {
                                    // The site is skipped until 30 seconds have passed; a closed
                                    // site only logs a warning and the pass continues, while any
                                    // other PushException is rethrown and logged as an error by
                                    // the outer catch.
                                    Site.DontSendBefore = DateTime.Now.AddSeconds(30);
                                    ParentDaemon.OptionalBroadCast(_PushTraitment, "IPSNOTICE", "(" + Site.SiteName + ") ERROR: [POP] " + e.ErrStr, SessionType.TCPDaemon, null);
                                    if (e.ErrStr.Contains(" IS CLOSED "))
                                        Log.Warning("La réplication de Polaris vers {0} est provisoirement fermée ! ({1})", Site.SiteName, e.ErrStr);
                                    else
                                        throw;
                                }
                                catch (Exception e)
                                {
                                    // Unexpected failures also delay the site by 30 seconds and
                                    // broadcast the message before being rethrown to the outer
                                    // catch, which logs them.
                                    Site.DontSendBefore = DateTime.Now.AddSeconds(30);
                                    ParentDaemon.OptionalBroadCast(_PushTraitment, "IPSNOTICE", "(" + Site.SiteName + ") ERROR: [POP] " + e.Message, SessionType.TCPDaemon, null);
                                    throw;
                                }
                            }
                        }
                        while (restart);
                    }
                }
                catch (ResetException)
                {
                    // Propagates to _PushThreadProc, which starts a new pass.
                    throw;
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
        }

        /// <summary>
        /// Thread body. The configuration is reloaded only when missing or outdated; each pass is
        /// followed by a wait that any invalidation or Stop can cut short. A ResetException or
        /// CancelException caught inside loops straight back, and in the cancellation case the next
        /// CancelCheck then throws to the outermost catch, ending the thread.
        /// </summary>
        private void _PushThreadProc()
        {
            ULog Log = _IPS_General_Log;
            using (Log.DoAndLog("Démarrage de la propagation Service -> Site(s)"))
            {
                try
                {
                    while (_Started)
                    {
                        _PushTraitment.CancelCheck();
                        ipsSite ErrSite = null;
                        bool UnconfiguredSite = false;
                        try
                        {
                            // On effectue une passe de push généralisée
                            try
                            {
                                Log.DoChange("Propagation Service -> Site(s)");
                                // On s'assure qu'on a dernières données relatives aux types de propagation autorisés
                                if (_Config == null || _ConfigFlush != _ConfigFlushed)
                                    _LoadConfig(_PushTraitment);
                                _PushWork(_Config);
                                Log.DoChange("Attente");
                                // On attend 60 secondes avant de se réveiller automatiquement
                                _ThreadSignaling.WaitOne(60000, false);
                            }
                            catch (ResetException) { }
                            catch (CancelException) { }
                            catch (PushException e)
                            {
                                // Marks the failure as a closed site so it is logged as a warning
                                // rather than an error.
                                if (e.ErrStr.Contains(" IS CLOSED "))
                                    UnconfiguredSite = true;
                                Log.DoChange("{0}/{1} : Attente avant réessai", e.ErrCode, e.ErrStr);
                                if (ErrSite != null)
                                {
                                    ParentDaemon.OptionalBroadCast(_PushTraitment, "IPSNOTICE", "(" + ErrSite.SiteName + ") ERROR: [POP] " + e.ErrStr, SessionType.TCPDaemon, null);
                                    if (e.ErrStr == "BAD DECODE") ErrSite.SignExportKey = ""; // on nettoie pour faire l'échange public
                                    throw new Exception(LoadPack.StringFormat("Erreur à la réception des données provenant de l'IPS {0}", ErrSite.SiteName), e);
                                }
                                // Broadcasts the failure with an empty site name, then rethrows it
                                // wrapped so the outer catch logs it and waits.
                                ParentDaemon.OptionalBroadCast(_PushTraitment, "IPSNOTICE", "() ERROR: [POP] " + e.ErrStr, SessionType.TCPDaemon, null);
                                throw new Exception(LoadPack.Translate("Erreur à la réception des données IPS"), e);
                            }
                            catch (Exception e)
                            {
                                Log.DoChange("Attente avant réessai");
                                if (ErrSite != null)
                                {
                                    ParentDaemon.OptionalBroadCast(_PushTraitment, "IPSNOTICE", "(" + ErrSite.SiteName + ") ERROR: [POP] " + e.Message, SessionType.TCPDaemon, null);
                                    throw new Exception(LoadPack.StringFormat("Erreur à la réception des données provenant de l'IPS {0}", ErrSite.SiteName), e);
                                }
                                ParentDaemon.OptionalBroadCast(_PushTraitment, "IPSNOTICE", "() ERROR: [POP] " + e.Message, SessionType.TCPDaemon, null);
                                throw new Exception(LoadPack.Translate("Erreur à la réception des données IPS"), e);
                            }
                        }
                        catch (Exception e)
                        {
                            // After logging, the thread waits 30 seconds through CancelableSleep
                            // before the next pass.
                            if (UnconfiguredSite) Log.Warning(e);
                            else Log.Error(e);
                            _PushTraitment.CancelableSleep(30000);
                        }
                    }
                }
                catch (CancelException) { }
                catch (Exception e)
                {
                    // Any other exception reaching this point is logged and the thread ends,
                    // leaving _Started unchanged.
                    Log.Error(e);
                }
            }
        }
        #endregion
    }
}
