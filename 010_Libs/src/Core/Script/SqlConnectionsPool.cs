/*
 * Hands out database connections from a bounded pool for a single database address, lets one
 * thread take exclusive access for maintenance, and keeps a small key/value table of settings in
 * the database. Callers block in GetConnection, which takes the pool monitor, reuses or creates a
 * wrapper in _FindAvailableConnection, then opens it in AssureConnectionIsOK; Delock returns it to
 * the queue. After CloseConnections, the next connection opened runs a one-time
 * original-connection sequence: server version check, preparation and check events, base number
 * and schema load. Waiters poll a shared AutoResetEvent that is signalled whenever connections are
 * released or a lock is dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Threading;
using System.Data;
using System.Security.Cryptography;
using System.Data.Common;
using logger;
using LoadResources;
using NetworkLayer.Utilitaires;
using RepCommon;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// Pool for one database address, changed through DbURL; the same instance also serves the
    /// primary-connection operations grouped further down.
    /// </summary>
    public class SqlConnectionsPool : ISqlConnectionsPool, ISqlConnectionsPoolPrimaire
    {
        /// <summary>
        /// Handler type shared by PrepareOriginalSqlConnection and OriginalSqlConnection; both
        /// receive the same args object during the original-connection sequence.
        /// </summary>
        public delegate void OriginalSqlConnectionEventHandler(SqlConnectionsPool SqlPool, OriginalSqlConnectionEventArgs Args);
        /// <summary>
        /// Exchange object for the original-connection sequence: the pool fills it in, the handlers
        /// may change it, and the pool reads CancelConnection, EmergencyDone and both update flags
        /// back once OriginalSqlConnection returns.
        /// </summary>
        public class OriginalSqlConnectionEventArgs
        {
            public ProgressTraitment ConnectionTraitment;
            public IDbConnection SqlConnection;
            /// <summary>
            /// Checked after each of the two events; when a handler sets it to true, a
            /// CancelException is thrown and the connection being opened is closed.
            /// </summary>
            public bool CancelConnection = false;

            /// <summary>
            /// Copied into _SGBDM_Can_Be_updated after OriginalSqlConnection; the pool always sets
            /// it to false before calling the handlers.
            /// </summary>
            public bool SGBDM_Can_Be_Updated = false;
            /// <summary>
            /// Starts as the pool's own verdict from the server version comparison and is copied
            /// back after OriginalSqlConnection, so a handler can override that verdict.
            /// </summary>
            public bool SGBDM_ConsideredUpdate = true;
            /// <summary>
            /// Tells handlers whether the caller accepted an emergency connection, that is, one
            /// kept usable even when the schema load failed.
            /// </summary>
            public bool EmergencyAccepted = false;
            /// <summary>
            /// A handler sets this to mark the connection as an emergency one: Delock then closes
            /// it instead of requeueing it, and the original sequence runs again on the next opened
            /// connection.
            /// </summary>
            public bool EmergencyDone = false;
        }

        /// <summary>
        /// Raised for every connection that AssureConnectionIsOK (re)opens, after any
        /// original-connection processing.
        /// </summary>
        public delegate void NewSqlConnectionEventHandler(SqlConnectionsPool SqlPool, IDbConnection NewConnection);

        /// <summary>
        /// Bit flags, so both problems can be active at once; for example ConversionError together
        /// with UpdatingSGBDM gives 3.
        /// </summary>
        [Flags]
        public enum PoolerState
        {
            NoState = 0,
            ConversionError = 1,
            UpdatingSGBDM = 2
        }

        public bool Is_SGBDM_Updatable
        {
            get
            {
                return _SGBDM_Can_Be_updated;
            }
        }
        public bool Is_SGBDM_Updated
        {
            get
            {
                return _SGBDM_Ideal_Update;
            }
        }

        /// <summary>
        /// Set only from the OriginalSqlConnection handler's answer and reset to false by
        /// CloseConnections.
        /// </summary>
        private bool _SGBDM_Can_Be_updated = false;
        /// <summary>
        /// False when the server reports an older version than the recommended one, unless a
        /// handler or SignalNoSGBDMUpdateWanted sets it back to true.
        /// </summary>
        private bool _SGBDM_Ideal_Update = true;


        public Version Version_Actuelle
        {
            get
            {
                return _Version_Actuelle;
            }
        }
        public Version Version_A_Avoir
        {
            get
            {
                return _Version_A_Avoir;
            }
        }

        /// <summary>
        /// Parsed from the server version string during the original-connection sequence; stays
        /// null when parsing fails or the database is not PostgreSQL.
        /// </summary>
        private Version _Version_Actuelle;
        private Version _Version_A_Avoir;

        /// <summary>
        /// Becomes true once an original-connection sequence completes without the emergency flag;
        /// CloseConnections makes it false again.
        /// </summary>
        public bool Connected
        {
            get
            {
                return !_DoOriginalConnection;
            }
        }

        /// <summary>
        /// Changed only through the Signal methods and the reset of ConversionError at each
        /// original connection.
        /// </summary>
        private PoolerState _State = PoolerState.NoState;
        private InfoTables _BaseSchema;
        /// <summary>
        /// Top of _LOCKING_CONTEXTS, or null when no thread holds exclusive access; read and
        /// written under the lock on that stack.
        /// </summary>
        private SqlAccessLockContext _LOCKING_CONTEXT;

        public event OriginalSqlConnectionEventHandler OriginalSqlConnection;
        public event OriginalSqlConnectionEventHandler PrepareOriginalSqlConnection;
        public event NewSqlConnectionEventHandler NewSqlConnection;

        public bool IsBaseOkay
        {
            get
            {
                return _BaseIntegrityCheck;
            }
        }
        public DateTime LastBackup
        {
            get
            {
                return _BDD_LAST_BACKUP;
            }
        }
        public DateTime LastRestore
        {
            get
            {
                return _BDD_LAST_RESTORE;
            }
        }
        /// <summary>
        /// Derived from the current address each time, so it follows any change made through DbURL.
        /// </summary>
        public StringSQL.BaseType TypeBase
        {
            get
            {
                return StringSQL.GetConnectionType(_dbUrl);
            }
        }
        public PoolerState State
        {
            get
            {
                return _State;
            }
        }

        /// <summary>
        /// In seconds: a queued connection last checked 3 s ago is handed out directly, one checked
        /// 7 s ago is pinged first.
        /// </summary>
        int _TimeBeforeChecking = 5; // Délais après lequel il est nécessaire de vérifier si la connexion est toujours valide

        /// <summary>
        /// True after CloseConnections; the next connection opened then runs the
        /// original-connection sequence in AssureConnectionIsOK.
        /// </summary>
        bool _DoOriginalConnection;
        /// <summary>
        /// Read by _FindAvailableConnection before creating a wrapper: with 1, a second caller
        /// waits while the single connection is in use.
        /// </summary>
        int _MaxConcurrentConnect = 1; // Nombre de connexion simultanée permises, 0 -> Illimité
        /// <summary>
        /// Upper bound of each wait in GetConnection and ObtainExclusiveAccess, so cancellation and
        /// the lock state are rechecked at least this often.
        /// </summary>
        int _SeekCancelTimeOut = 500; // Temps de sollicitation en millisecondes pour la vérification d'annulation.
        VNWURL _dbUrl = new VNWURL();
        /// <summary>
        /// Idle wrappers in release order; an entry may have been closed meanwhile (for example by
        /// ObtainExclusiveAccess) and is then discarded when its ping fails.
        /// </summary>
        Queue<SqlConnection> _ConnectionsAvailable = new Queue<SqlConnection>();
        /// <summary>
        /// All wrappers the pool owns, idle or in use; its count is the number used against
        /// _MaxConcurrentConnect, and it doubles as the lock for every collection of the pool.
        /// </summary>
        List<SqlConnection> _ConnectionsAll = new List<SqlConnection>();
        /// <summary>
        /// Lets Delock, Close and the optimisation methods find the wrapper of a raw connection
        /// handed to callers.
        /// </summary>
        Dictionary<IDbConnection, SqlConnection> _DbConnection2SqlConnection = new Dictionary<IDbConnection, SqlConnection>();
        readonly Object _BaseSchemaSyncObject = new Object(); // Objet pour la synchronisation lors de l'accès au schéma de la base.

        /// <summary>
        /// Created signalled, so the first wait returns at once; being auto-reset, each Set wakes
        /// only one waiter, the others rely on the polling interval.
        /// </summary>
        readonly AutoResetEvent _PoolChangedEvent = new AutoResetEvent(true); // Indique lorsqu'il y a une modification du pool (relâche, verrou)

        /// <summary>
        /// Held while a connection is searched for and opened, so only one thread at a time runs
        /// _FindAvailableConnection and AssureConnectionIsOK.
        /// </summary>
        readonly Object _PoolAccessSyncObj = new Object(); // Objet permettant de verrouiller l'accès au pool lors des demandes de connexion

        /// <summary>
        /// Pool bookkeeping around one raw connection: the thread that last took it, whether it is
        /// lent out, whether it is an emergency connection, and its PostgreSQL planner settings.
        /// </summary>
        internal class SqlConnection
        {
            public int Id;
            public IDbConnection DbConnection;
            public Thread thread;

            public bool InUse = false;
            public bool Emergency = false;

            /// <summary>
            /// Placeholder until the connection is opened in AssureConnectionIsOK.
            /// </summary>
            public DateTime ConnectionDate = new DateTime(2000, 1, 1);
            /// <summary>
            /// The old default makes a freshly created wrapper be pinged the first time it is taken
            /// back from the idle queue.
            /// </summary>
            public DateTime LastChecked = new DateTime(2000, 1, 1);

            public SqlConnection(int Id, IDbConnection DbConnection)
            {
                this.Id = Id;
                this.DbConnection = DbConnection;
            }

            public override string ToString()
            {
                return string.Format("Connexion SQL : {0}, InUse = {1}", DbConnection.ConnectionString, InUse);
            }

            #region EXCLUSIF POSTGRESQL
            /// <summary>
            /// Values used by RestaureOptimisation; replaced by the server's own values in
            /// SauveOptimisation each time the connection is opened.
            /// </summary>
            int geqo_threshold = 12;
            int join_collapse_limit = 8;
            int from_collapse_limit = 8;
            /// <summary>
            /// Reads the server's current geqo_threshold, join_collapse_limit and
            /// from_collapse_limit so that RestaureOptimisation can put them back after a caller
            /// changed them.
            /// </summary>
            internal void SauveOptimisation()
            {
                IDbCommand cmd = DbConnection.CreateCommand();
                cmd.CommandText = "SHOW geqo_threshold;";
                geqo_threshold = Convert.ToInt32(cmd.ExecuteScalar());

                cmd = DbConnection.CreateCommand();
                cmd.CommandText = "SHOW join_collapse_limit;";
                join_collapse_limit = Convert.ToInt32(cmd.ExecuteScalar());

                cmd = DbConnection.CreateCommand();
                cmd.CommandText = "SHOW from_collapse_limit;";
                from_collapse_limit = Convert.ToInt32(cmd.ExecuteScalar());
            }

            /// <summary>
            /// Applies caller-chosen planner limits on this session only; the saved defaults are
            /// left untouched.
            /// </summary>
            public void SetOptimisation(int geqo_threshold, int join_collapse_limit, int from_collapse_limit)
            {
                IDbCommand cmd = DbConnection.CreateCommand();
                cmd.CommandText = string.Format("SET geqo_threshold = {0}", geqo_threshold);
                cmd.ExecuteNonQuery();

                IDbCommand cmd2 = DbConnection.CreateCommand();
                cmd2.CommandText = string.Format("SET join_collapse_limit = {0}", join_collapse_limit);
                cmd2.ExecuteNonQuery();

                IDbCommand cmd3 = DbConnection.CreateCommand();
                cmd3.CommandText = string.Format("SET from_collapse_limit = {0}", from_collapse_limit);
                cmd3.ExecuteNonQuery();
            }

            /// <summary>
            /// Writes back the values captured by SauveOptimisation when the connection was opened.
            /// </summary>
            public void RestaureOptimisation()
            {
                IDbCommand cmd = DbConnection.CreateCommand();
                cmd.CommandText = string.Format("SET geqo_threshold = {0}", geqo_threshold);
                cmd.ExecuteNonQuery();

                IDbCommand cmd2 = DbConnection.CreateCommand();
                cmd2.CommandText = string.Format("SET join_collapse_limit = {0}", join_collapse_limit);
                cmd2.ExecuteNonQuery();

                IDbCommand cmd3 = DbConnection.CreateCommand();
                cmd3.CommandText = string.Format("SET from_collapse_limit = {0}", from_collapse_limit);
                cmd3.ExecuteNonQuery();
            }
            #endregion
        }

        /// <summary>
        /// Waits without time limit and refuses emergency connections.
        /// </summary>
        public IDbConnection GetConnection(ProgressTraitment ConnectTraitment)
        {
            IDbConnection Connection = GetConnection(ConnectTraitment, -1, false);

            if (Connection == null)
                throw new UEG_Exception(16777252);
            return Connection;
        }
        /// <summary>
        /// Same indefinite wait, but lets the original-connection sequence continue past a failed
        /// schema load.
        /// </summary>
        public IDbConnection GetEmergencyConnection(ProgressTraitment ConnectTraitment)
        {
            IDbConnection Connection = GetConnection(ConnectTraitment, -1, true);

            if (Connection == null)
                throw new UEG_Exception(16777252);
            return Connection;
        }

        /// <summary>
        /// Returns a wrapper already marked InUse, or null when none is idle and the pool is full.
        /// Called only with _PoolAccessSyncObj held by GetConnection.
        /// </summary>
        SqlConnection _FindAvailableConnection(ULog logs)
        {
            lock (_ConnectionsAll)
            {
                // Idle wrappers are tried in release order; stale or closed ones are pinged and
                // dropped when the ping fails.
                while (_ConnectionsAvailable.Count > 0)
                {
                    SqlConnection SConnection = _ConnectionsAvailable.Dequeue();

                    // Re-vérifions la validité de la connexion.
                    if ((DateTime.UtcNow - SConnection.LastChecked).TotalSeconds > _TimeBeforeChecking || SConnection.DbConnection.State == ConnectionState.Closed)
                    {
                        try
                        {
                            using (IDbCommand Cmd = SConnection.DbConnection.CreateCommand())
                            {
                                Cmd.CommandText = "SELECT 99";
                                // The ping succeeds only if the server echoes back the literal 99;
                                // a closed connection throws here and falls through to the
                                // replacement path.
                                if (Convert.ToInt16(Cmd.ExecuteScalar()) == 99)
                                {
                                    SConnection.LastChecked = DateTime.UtcNow;
                                    SConnection.InUse = true;
                                    return SConnection;
                                }
                            }
                        }
                        catch
                        {
                        }
                        // Ping failed or threw: the wrapper is removed from the pool and the loop
                        // tries the next idle one.
                        logs.Warning("La connexion SQL n°{0} a été réinitialisée, remplacement", SConnection.Id);
                        this.Close(SConnection);

                        continue;
                    }
                    else
                    {
                        // Checked recently and not closed: lent out without a round trip.
                        SConnection.InUse = true;
                        return SConnection;
                    }
                }


                int NbActConnect = NbActiveConnections;
                // With 0 the pool has no limit; otherwise a new wrapper is created only while
                // fewer than the maximum exist. Example: max 2, 1 active, queue empty gives a new
                // wrapper; max 2, 2 active gives null.
                if (_MaxConcurrentConnect == 0 || NbActConnect < _MaxConcurrentConnect)
                {
                    // The Id is the current count, so after closures two wrappers can share an Id.
                    // The connection is created closed and is opened later by
                    // AssureConnectionIsOK.
                    SqlConnection NewSqlConnection = new SqlConnection(NbActConnect, StringSQL.CreateConnection(_dbUrl));
                    NewSqlConnection.InUse = true;
                    _ConnectionsAll.Add(NewSqlConnection);
                    _DbConnection2SqlConnection.Add(NewSqlConnection.DbConnection, NewSqlConnection);
                    return NewSqlConnection;
                }
            }
            // Null tells GetConnection to release the monitor and wait for a change to the pool.
            return null;// On attend
        }
        /// <summary>
        /// Raw connections that the pool does not know are ignored.
        /// </summary>
        public virtual void Close(IDbConnection SqlConnection)
        {
            lock (_ConnectionsAll)
            {
                if (_DbConnection2SqlConnection.ContainsKey(SqlConnection))
                    this.Close(_DbConnection2SqlConnection[SqlConnection]);
            }
        }
        /// <summary>
        /// Removes the wrapper from the pool and closes it; InUse is cleared first, so the Delock
        /// call only signals waiters and never requeues it. Failures are ignored.
        /// </summary>
        void Close(SqlConnection Connection)
        {
            lock (_ConnectionsAll)
            {
                try
                {
                    Connection.InUse = false;
                    Delock(Connection.DbConnection);
                    _ConnectionsAll.Remove(Connection);
                    _DbConnection2SqlConnection.Remove(Connection.DbConnection);
                    Connection.DbConnection.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Opens the connection only when it is Broken or Closed (Closed is 0); an open connection
        /// is returned unchanged, so the events below fire only when a connection is (re)opened.
        /// </summary>
        void AssureConnectionIsOK(ProgressTraitment ConnectTraitment, SqlConnection Connection, bool EmergencyAccepted)
        {
            // Si la connexion est dans un état incorrecte, il faut re-l'initialiser
            if (Connection.DbConnection.State == ConnectionState.Broken || Connection.DbConnection.State == 0)
            {
                // On considère une nouvelle connexion
                ConnectTraitment.Logs.Debug("Nouvelle connexion SQL sur «{0}»", _dbUrl.ToSecureString());
                try
                {
                    Connection.DbConnection.Close();
                }
                catch { }

                // On ouvre la connexion
                Connection.DbConnection.Open();

                // On sauve les options d'optimisation pour les utilisateurs du lien
                Connection.SauveOptimisation();

                // Original connection: the first one opened after CloseConnections, or after an
                // emergency connection.
                if (_DoOriginalConnection)
                {
                    // Il s'agit de la connexion originale -> Traitement spécial.

                    // Compatibilité POSTGRESQL

                    #region POSTGRESQL
                    if (Connection.DbConnection is DbConnection)
                    {
                        Version DesiredVersion = null;
                        Version ActualVersion = null;
                        try
                        {
                            StringSQL.BaseType tBase = StringSQL.GetConnectionType(_dbUrl);

                            if (tBase == StringSQL.BaseType.POSTGRESQL)
                            {
                                DesiredVersion = LoadPack.PostgreSQL_Conseillee;
                                // The version string is cut at spaces, dots, commas and
                                // semicolons; for example 12.4 gives 12 and 4, hence Version 12.4,
                                // and 9.6.3 gives Version 9.6.3. Any non-numeric piece among the
                                // first four makes the conversion throw, which is only logged.
                                string[] SplitVersion = (((DbConnection)Connection.DbConnection).ServerVersion).Split(new char[] { ' ', '.', ',', ';' });

                                if (SplitVersion.Length > 3)
                                {
                                    ActualVersion = new Version(Convert.ToInt32(SplitVersion[0]), Convert.ToInt32(SplitVersion[1]), Convert.ToInt32(SplitVersion[2]), Convert.ToInt32(SplitVersion[3]));
                                }
                                else if (SplitVersion.Length > 2)
                                {
                                    ActualVersion = new Version(Convert.ToInt32(SplitVersion[0]), Convert.ToInt32(SplitVersion[1]), Convert.ToInt32(SplitVersion[2]));
                                }
                                else if (SplitVersion.Length > 1)
                                {
                                    ActualVersion = new Version(Convert.ToInt32(SplitVersion[0]), Convert.ToInt32(SplitVersion[1]));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ConnectTraitment.Logs.Warning(ex, "Impossible de rétribuer la version du serveur SQL !");
                        }

                        // A missing or unreadable version leaves the ideal-update flag as it was.
                        if (DesiredVersion != null && ActualVersion != null && DesiredVersion > ActualVersion)
                        {
                            _SGBDM_Ideal_Update = false;
                        }
                        _Version_Actuelle = ActualVersion;
                        _Version_A_Avoir = DesiredVersion;
                    }
                    else
                    {
                        _SGBDM_Ideal_Update = true;
                    }
                    #endregion

                    // The same args object is passed to both events, so values set during
                    // preparation are visible to the check handler.
                    OriginalSqlConnectionEventArgs e = new OriginalSqlConnectionEventArgs();
                    e.ConnectionTraitment = ConnectTraitment;
                    e.SqlConnection = Connection.DbConnection;
                    e.SGBDM_ConsideredUpdate = _SGBDM_Ideal_Update;
                    e.SGBDM_Can_Be_Updated = false;
                    e.EmergencyAccepted = EmergencyAccepted;
                    if (PrepareOriginalSqlConnection != null)
                        PrepareOriginalSqlConnection(this, e);

                    // A cancellation is rethrown by GetConnection, which closes this connection
                    // first.
                    if (e.CancelConnection)
                        throw new CancelException(true);
                    // On remet à 0 les indicateurs
                    _State &= ~PoolerState.ConversionError;

                    try
                    {
                        // Reads the base number from the settings table, inserting -1 when absent;
                        // -2 marks a failed read, the same value the field has after construction.
                        _BDD_NUR = Convert.ToInt32(GetInternalDataValue(ConnectTraitment, Connection.DbConnection, InternalDataTypes.BddNUR, "-1"));
                    }
                    catch (Exception ex)
                    {
                        _BDD_NUR = -2;
                        ConnectTraitment.Logs.Warning(ex, "Erreur au chargement du NUR de la base");
                    }
                    // On charge le schéma de la base
                    try
                    {
                        // A failed schema load aborts the connection unless the caller accepted an
                        // emergency connection.
                        this.ReloadSchema(Connection.DbConnection);
                    }
                    catch
                    {
                        if (!EmergencyAccepted)
                        {
                            throw;
                        }
                    }

                    // On fait des vérifications de la base.
                    if (this.OriginalSqlConnection != null)
                    {
                        OriginalSqlConnection(this, e);
                        // The handler's verdict decides whether this connection becomes an
                        // emergency one and sets both update flags.
                        Connection.Emergency = e.EmergencyDone;
                        _SGBDM_Can_Be_updated = e.SGBDM_Can_Be_Updated;
                        _SGBDM_Ideal_Update = e.SGBDM_ConsideredUpdate;

                        if (e.CancelConnection)
                            throw new CancelException(true);
                    }
                    // An emergency connection leaves _DoOriginalConnection true, so the next
                    // connection opened runs the whole sequence again.
                    if (!Connection.Emergency)
                        _DoOriginalConnection = false;
                }

                // Fires for every connection opened here, original or not.
                if (NewSqlConnection != null)
                    NewSqlConnection(this, Connection.DbConnection);

                Connection.ConnectionDate = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Never accepts an emergency connection.
        /// </summary>
        public IDbConnection GetConnection(ProgressTraitment ConnectTraitment, int TimeOut)
        {
            return GetConnection(ConnectTraitment, TimeOut, false);
        }
        /// <summary>
        /// Retrouve une nouvelle connexion SQL correspondant à l'URL de la base.
        /// </summary>
        /// <param name="TimeOut">Temps en milliseconde de l'attente, -1 signifie indéterminé.</param>
        /// <returns>Objet IDbConnection</returns>
        public virtual IDbConnection GetConnection(ProgressTraitment ConnectTraitment, int TimeOut, bool EmergencyAccepted)
        {
            // A default traitment is created so that logging and cancellation checks always have
            // an object to work on.
            if (ConnectTraitment == null)
                ConnectTraitment = new ProgressTraitment();

            using (ConnectTraitment.Logs.Do("Attente de connexion SQL"))
            {
                DateTime StartSearch = DateTime.UtcNow;
                // Each pass tries once under the pool monitor, then waits on _PoolChangedEvent;
                // only a returned connection or an exception leaves the loop.
                while (true)
                {
                    if (ConnectTraitment != null)
                        ConnectTraitment.CancelCheck();
                    try
                    {
                        SqlConnection Connection = null;
                        // ON VA CHERCHER UNE NOUVELLE CONNEXION SQL
                        if (ConnectTraitment != null)
                        {
                            // The same TimeOut is applied to each monitor attempt, so one pass may
                            // wait up to the whole budget before the elapsed-time check below.
                            if (!ConnectTraitment.CancelableEnterMonitor(_PoolAccessSyncObj, TimeOut))
                                throw new TimeoutException();
                        }
                        else
                        {
                            if (TimeOut == -1)
                                Monitor.Enter(_PoolAccessSyncObj);
                            else if (!Monitor.TryEnter(_PoolAccessSyncObj, TimeOut))
                                throw new TimeoutException();
                        }
                        try
                        {
                            // A pool with no host configured cannot hand out connections.
                            if (_dbUrl.Host == "")
                                throw new UEG_Exception(33554570);

                            SqlAccessLockContext LOCKING_CONTEXT = null;
                            // The context is read under the stack lock and then tested outside it.
                            lock (_LOCKING_CONTEXTS)
                            {
                                LOCKING_CONTEXT = _LOCKING_CONTEXT;
                            }
                            // Vérification du verrouillage
                            if (LOCKING_CONTEXT == null || LOCKING_CONTEXT.LockingThread == Thread.CurrentThread)
                            {                               
                                Connection = _FindAvailableConnection(ConnectTraitment.Logs);
                                if (Connection != null)
                                {
                                    try
                                    {
                                        Connection.thread = Thread.CurrentThread;
                                        // Opens the connection and runs the original-connection
                                        // sequence if needed; any failure removes the wrapper from
                                        // the pool before the exception is passed on.
                                        AssureConnectionIsOK(ConnectTraitment, Connection, EmergencyAccepted);
                                        return Connection.DbConnection;
                                    }
                                    catch (Exception ex)
                                    {
                                        Close(Connection);
                                        throw ex;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            Monitor.Exit(_PoolAccessSyncObj);
                        }
                        // Reached only when no connection was handed out; wakes another waiter so
                        // that waiters keep polling.
                        _PoolChangedEvent.Set();
                    }
                    catch (Exception ex)
                    {
                        string sHos = _dbUrl.Host;
                        if (_dbUrl.Port > 0)
                            sHos = sHos + ":" + _dbUrl.Port.ToString();
                        // Every failure inside the attempt, including monitor timeouts and
                        // cancellations, is wrapped with the host, or host:port when a port is
                        // set.
                        throw new UEG_Exception(ex, 16777251, sHos);
                    }
                    // Waiting time for the next pass. Example with TimeOut 1200: 900 ms elapsed
                    // gives 300 ms, 200 ms elapsed gives 1000 capped to 500, 1300 ms elapsed
                    // throws TimeoutException.
                    int WaitingTime = _SeekCancelTimeOut;
                    if (TimeOut != -1)
                    {
                        int RestTime = (int)((DateTime.UtcNow - StartSearch).TotalMilliseconds);
                        WaitingTime = TimeOut - RestTime;
                        if (WaitingTime <= 0)
                            throw new TimeoutException();
                        else if (WaitingTime > _SeekCancelTimeOut)
                            WaitingTime = _SeekCancelTimeOut;
                    }
                    // Returns early as soon as a release, a lock change or another waiter signals
                    // the event.
                    _PoolChangedEvent.WaitOne(WaitingTime, false);
                }
            }
        }

        #region Gestion des paramètres relatif à la connexion.

        /// <summary>
        /// Guards the read-then-write sequences on InternalDatas within this pool instance.
        /// </summary>
        Object _InternalValueSyncObj = new Object(); // Objet pour la synchronisation de l'accès aux valeurs dans InternalDatas
        string _BDD_UID = "";
        DateTime _BDD_LAST_BACKUP = new DateTime(1999, 1, 1);
        DateTime _BDD_LAST_RESTORE = new DateTime(1999, 1, 1);
        /// <summary>
        /// -2 until the original-connection sequence reads the stored value.
        /// </summary>
        int _BDD_NUR = -2;

        bool _BaseIntegrityCheck = true;

        public string BDD_UID
        {
            get
            {
                return _BDD_UID;
            }
        }
        public int BDD_NUR
        {
            get
            {
                return _BDD_NUR;
            }
        }

        /// <summary>
        /// Progress of the innermost exclusive lock, 0 when none is held.
        /// </summary>
        public int ExclusiveLockProgress
        {
            get
            {
                lock (_LOCKING_CONTEXTS)
                {
                    if (_LOCKING_CONTEXT != null)
                        return _LOCKING_CONTEXT.LockProgress;
                    return 0;
                }
            }
        }
        public SqlMaintenanceOperation ExclusiveLockReason
        {
            get
            {
                lock (_LOCKING_CONTEXTS)
                {
                    if (_LOCKING_CONTEXT != null)
                        return _LOCKING_CONTEXT.LockReason;
                    return SqlMaintenanceOperation.Undetermined;
                }
            }
        }

        public SqlAccessLockContext ObtainExclusiveAccess(ProgressTraitment LockTraitment, IDbConnection SqlConnection, SqlMaintenanceOperation Reason, string Explain)
        {
            return ObtainExclusiveAccess(LockTraitment, SqlConnection, Reason, Explain, -1);
        }
        /// <summary>
        /// Returns once the current thread holds exclusive access; every other pooled connection is
        /// closed, even when lent out. Callers must pass the context to ReleaseExclusiveAccess so
        /// that other threads can get connections again.
        /// </summary>
        public SqlAccessLockContext ObtainExclusiveAccess(ProgressTraitment LockTraitment, IDbConnection SqlConnection, SqlMaintenanceOperation Reason, string Explain, int TimeOut)
        {
            // Built once and pushed on the first successful pass; later passes only retry
            // acquisition.
            SqlAccessLockContext LockContext = new SqlAccessLockContext(Reason, Explain);
            DateTime StartSearch = DateTime.UtcNow;
            while (true)
            {
                if (LockTraitment != null)
                {
                    if (!LockTraitment.CancelableEnterMonitor(_PoolAccessSyncObj, TimeOut))
                        throw new TimeoutException();
                }
                else
                {
                    if (TimeOut == -1)
                        Monitor.Enter(_PoolAccessSyncObj);
                    else if (!Monitor.TryEnter(_PoolAccessSyncObj, TimeOut))
                        throw new TimeoutException();
                }
                // A l'intérieur du moniteur
                try
                {
                    lock (_LOCKING_CONTEXTS)
                    {
                        // Nesting is allowed: a thread that already holds a lock pushes a second
                        // context on top.
                        if (_LOCKING_CONTEXT == null || _LOCKING_CONTEXT.LockingThread == Thread.CurrentThread)
                        {
                            _LOCKING_CONTEXTS.Push(LockContext);
                            _LOCKING_CONTEXT = LockContext;

                            // On envoie à tout le monde de se relâcher.
                            foreach (SqlConnection cnsql in _ConnectionsAll.ToArray())
                            {
                                // The caller's own connection stays open; the wrappers of other
                                // threads are dropped, and their idle-queue entries are discarded
                                // later when the ping fails.
                                if (cnsql.DbConnection != SqlConnection)
                                    Close(cnsql);
                            }
                            return LockContext;
                            // On est prêt -> Il s'agit bien là d'un verrouillage
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(_PoolAccessSyncObj);
                }
                // Same capped wait as in GetConnection; RestTime holds the elapsed milliseconds,
                // not the remainder.
                int WaitingTime = _SeekCancelTimeOut;
                if (TimeOut != -1)
                {
                    int RestTime = (int)((DateTime.UtcNow - StartSearch).TotalMilliseconds); // Temps restant
                    WaitingTime = TimeOut - RestTime;
                    if (WaitingTime <= 0)
                        throw new TimeoutException();
                    else if (WaitingTime > _SeekCancelTimeOut)
                        WaitingTime = _SeekCancelTimeOut;
                }
                _PoolChangedEvent.WaitOne(WaitingTime, false);
            }
        }
        /// <summary>
        /// Nested exclusive locks; its top is mirrored in _LOCKING_CONTEXT.
        /// </summary>
        readonly Stack<SqlAccessLockContext> _LOCKING_CONTEXTS = new Stack<SqlAccessLockContext>();
        /// <summary>
        /// Pops the most recent context and makes the previous one current, or clears the lock when
        /// the stack becomes empty; popping an empty stack throws.
        /// </summary>
        public void ReleaseExclusiveAccess(SqlAccessLockContext Context)
        {
            lock (_LOCKING_CONTEXTS)
            {
                if (_LOCKING_CONTEXTS.Count < 1)
                    throw new Exception(LoadPack.Translate("Aucun de verrouillage en cours !"));
                _LOCKING_CONTEXTS.Pop();
                if (_LOCKING_CONTEXTS.Count > 0)
                {
                    _LOCKING_CONTEXT = _LOCKING_CONTEXTS.Peek();
                }
                else
                {
                    _LOCKING_CONTEXT = null;
                }
            }
            // Wakes a thread waiting in GetConnection or ObtainExclusiveAccess now that the lock
            // may be gone.
            _PoolChangedEvent.Set();
        }

        /// <summary>
        /// The next read of BaseSchema reloads it.
        /// </summary>
        public void InvalidateSchema()
        {
            lock (_BaseSchemaSyncObject)
            {
                _BaseSchema = null;
            }
        }

        /// <summary>
        /// The schema is replaced under its lock, so readers of BaseSchema never see a half-loaded
        /// value; the nested InvalidateSchema re-enters the same monitor.
        /// </summary>
        public void ReloadSchema(IDbConnection SqlConnection)
        {
            try
            {
                lock (_BaseSchemaSyncObject)
                {
                    InvalidateSchema();
                    _BaseSchema = InfoTables.GetShema(SqlConnection);
                }
            }
            catch (Exception ex)
            {
                // Only errors judged to come from the database itself mark the base as damaged;
                // the exception is rethrown in every case.
                if (GetBaseIntegrity(ex, SqlConnection))
                    SetBaseIntegrity(false);
                throw;
            }
        }

        public void ReloadSchema(int Timeout)
        {
            ReloadSchema(new ProgressTraitment(), Timeout);
        }

        /// <summary>
        /// Borrows a pooled connection with the given timeout and returns it to the pool even when
        /// loading fails.
        /// </summary>
        public void ReloadSchema(ProgressTraitment LoadTraitment, int Timeout)
        {
            IDbConnection Connection = GetConnection(LoadTraitment, Timeout);
            try
            {
                ReloadSchema(Connection);
            }
            finally
            {
                Delock(Connection);
            }
        }

        /// <summary>
        /// True when the connection is still usable and the exception chain holds neither a
        /// cancellation nor a UEG_Exception with the connection error code used by GetConnection.
        /// </summary>
        public bool GetBaseIntegrity(Exception ex, IDbConnection SqlConnection)
        {
            // Vérification qu'une erreur de base.
            Exception sex = ex;
            // A broken or closed connection points to a link problem rather than a damaged base,
            // so the answer starts as false.
            bool GetCapturedException = ((SqlConnection.State & ConnectionState.Broken) != ConnectionState.Broken) && (SqlConnection.State != ConnectionState.Closed);

            // Walks inner exceptions down to the root; the first matching link or cancel error
            // ends the search.
            while (sex != null)
            {
                if (sex is UEG_Exception && ((UEG_Exception)sex).UError.IdErr == 16777251)
                {
                    GetCapturedException = false;
                    break;
                }
                else if (sex is CancelException)
                {
                    GetCapturedException = false;
                    break;
                }
                sex = sex.InnerException;
            }
            return GetCapturedException;
        }

        public InfoTables BaseSchema
        {
            get
            {
                lock (_BaseSchemaSyncObject)
                {
                    // Lazy load under the schema lock, waiting at most 10 seconds for a
                    // connection.
                    if (_BaseSchema == null)
                        ReloadSchema(10000);
                    return _BaseSchema;
                }
            }
        }

        public int NbActiveConnections
        {
            get
            {
                lock (_ConnectionsAll)
                    return _ConnectionsAll.Count;
            }
        }
        /// <summary>
        /// Wrappers lent out, counted as all wrappers minus queued ones.
        /// </summary>
        public int NbUsedConnections
        {
            get
            {
                lock (_ConnectionsAll)
                    return _ConnectionsAll.Count - _ConnectionsAvailable.Count;
            }
        }

        /// <summary>
        /// True only after SetReloadBaseTag or an equal tag stored through ChangeBDDTag.
        /// </summary>
        public bool NeedToDownloadFromParent
        {
            get
            {
                if (_BDD_UID == "need-download")
                    return true;
                return false;
            }
        }
        public int MaxConcurrentConnect
        {
            get
            {
                return _MaxConcurrentConnect;
            }
            // Takes effect on the next creation attempt; existing wrappers are not closed when the
            // limit is lowered.
            set
            {
                lock (_ConnectionsAll)
                    _MaxConcurrentConnect = value;
            }
        }
        public VNWURL DbURL
        {
            get
            {
                lock (_PoolAccessSyncObj)
                {
                    // Callers get a clone, so changing it does not affect the pool; DbURL must be
                    // assigned again.
                    if (_dbUrl != null)
                        return _dbUrl.Clone();
                    return new VNWURL();
                }
            }
            set
            {
                lock (_PoolAccessSyncObj)
                {
                    // Any change of address, compared as text, drops all connections and the
                    // cached schema, as does the first assignment while the host is empty.
                    if (_dbUrl == null || value == null || _dbUrl.Host == "" || _dbUrl.ToString() != value.ToString())
                    {
                        CloseConnections(new ProgressTraitment());
                        InvalidateSchema();
                    }
                    // Null is replaced by an empty address, which GetConnection then rejects.
                    if (value == null)
                        _dbUrl = new VNWURL();
                    else
                        _dbUrl = value;
                }
            }
        }

        #region Seule accessible sur la SqlConnection primaire (les autres renvoi vers la primaire)
        /// <summary>
        /// Returns a lent-out connection to the pool. Unknown or already released connections are
        /// not queued twice, because only InUse wrappers are handled; waiters are signalled in
        /// either case.
        /// </summary>
        public void Delock(IDbConnection Connection)
        {
            if (Connection == null)
                return;

            lock (_ConnectionsAll)
            {
                if (_DbConnection2SqlConnection.ContainsKey(Connection))
                {
                    SqlConnection scn = _DbConnection2SqlConnection[Connection];

                    if (scn != null && scn.InUse)
                    {
                        scn.InUse = false;

                        // Emergency connections are never reused: they are closed, so the next
                        // request opens a fresh one and reruns the original sequence.
                        if (scn.Emergency)
                        {
                            Close(scn);
                        }
                        else
                        {
                            _ConnectionsAvailable.Enqueue(scn);
                        }
                    }
                }
            }
            _PoolChangedEvent.Set();
        }

        /// <summary>
        /// Closes every connection, including those other threads are still using, and resets the
        /// pool to its initial state; errors are ignored.
        /// </summary>
        public void CloseConnections(ProgressTraitment closeTraitment)
        {
            // Pour être certain que plus personne ne demanade de connexion
            lock (_PoolAccessSyncObj)
            {
                // Ensuite les connexions pourraient être toujours en cours d'utilisation
                try
                {
                    lock (_ConnectionsAll)
                    {
                        if (_ConnectionsAll.Count > 0)
                        {
                            closeTraitment.Logs.Debug("Fermeture des liens SQL !");
                            foreach (SqlConnection Connection in _ConnectionsAll)
                            {
                                try
                                {
                                    // Each close is guarded so that one failure does not stop the
                                    // others.
                                    Connection.DbConnection.Close();
                                }
                                catch { }
                            }
                            _ConnectionsAvailable.Clear();
                            _DbConnection2SqlConnection.Clear();
                            _ConnectionsAll.Clear();
                        }
                    }
                    // All cached information about the base is reset, since the next connection
                    // may point at another database.
                    InvalidateSchema();
                    _SetBaseUID("");
                    SetBaseIntegrity(true);
                    _SGBDM_Can_Be_updated = false;
                    _SGBDM_Ideal_Update = true;

                    // The next connection opened goes through the original-connection sequence
                    // again.
                    _DoOriginalConnection = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// True only if the server returns the random text unchanged; any failure gives false.
        /// </summary>
        public bool TestConnector(ProgressTraitment Traitment, IDbConnection Connection)
        {
            bool isOk = false;
            
            // Check que notre nouvelle connection fonctionne
            RandomNumberGenerator RNG = RandomNumberGenerator.Create();
            byte[] ba = new byte[8];
            RNG.GetBytes(ba);

            // Eight random bytes encode to twelve Base64 characters, none of them a quote, so the
            // SQL literal stays well formed.
            string challenge = Convert.ToBase64String(ba);

            try
            {
                SQLDirectReader sqlReader = new SQLDirectReader(Connection, string.Format("SELECT '{0}'", challenge));
                sqlReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        string s = SqlDataResult.DataReader.GetString(0);
                        if (s == challenge)
                            isOk = true;
                    }
                };
                sqlReader.Execute(Traitment);
            }
            catch { }
            return isOk;
        }

        /// <summary>
        /// Matches the lowercased message against fixed fragments; for example a message containing
        /// "Deadlock detected" returns true.
        /// </summary>
        public bool IsSGBDMOverloaded(DbException e)
        {
            string msg = e.Message.ToLower();
            if (msg.Contains("timeout") || msg.Contains("deadlock") || msg.Contains("could not read block") || msg.Contains("canceling statement due") || msg.Contains("permission denied") || msg.Contains("invalid block"))
            {
                return true;
            }
            return false;
        }

		/// <summary>
		/// Looks for a database exception inside the chain; false when there is none.
		/// </summary>
		public bool IsSGBDMOverloaded(Exception e)
        {
            DbException ecp = UEG_Exception.ContainsDbError(e);
            if (ecp != null)
                return IsSGBDMOverloaded(ecp);
            return false;
        }

        /// <summary>
        /// Stores the recommended and product versions joined by a slash, then stops reporting the
        /// server as outdated.
        /// </summary>
        public void SignalNoSGBDMUpdateWanted(ProgressTraitment SignalTraitment, IDbConnection SqlConnection)
        {
            SetInternalDataValue(SignalTraitment, SqlConnection, InternalDataTypes.StopAskSGBDMUpdateAsk, _Version_A_Avoir
                    .ToString() + "/" + LoadPack.ProductVersion.ToString());
            _SGBDM_Ideal_Update = true;
        }

        /// <summary>
        /// Sets or clears only the UpdatingSGBDM bit; from a State of 3, clearing it leaves 1.
        /// </summary>
        public void SignalSGBDMLockForUpdate(bool Block)
        {
            if (Block)
            {
                _State |= PoolerState.UpdatingSGBDM;
            }
            else
            {
                _State &= ~(PoolerState.UpdatingSGBDM);
            }
        }
        /// <summary>
        /// Cleared again at the start of the next original connection.
        /// </summary>
        public void SignalConversionError()
        {
            _State |= PoolerState.ConversionError;
        }
        #endregion

        #endregion

        // Les sous fonctions suivantes ne vérifient rien, elle assument que la connexion SQL en entrée est valide.
        // Elle sont placés ici pour un accès publique. Les classes d'accès publiques normalement accesible, effectuent leurs
        // vérifications préalables et appèle ensuite ces fonctions en dernieres

        #region _SPECIAL SENTENCE

        #region _Information sur le serveur SQL et la base

        public void _SetBaseUID(string BaseUID)
        {
            // Only the cached value; ChangeBDDTag also writes it to the database.
            _BDD_UID = BaseUID;
        }

        /// <summary>
        /// Runs a one-row select; false only when the server reports the relation as unknown, and
        /// other database errors are rethrown.
        /// </summary>
        public bool TestTable(ProgressTraitment TestTraitment, IDbConnection SqlConnection, string TableName)
        {
            try
            {
                new SQLDirectReader(SqlConnection, "SELECT * FROM " + TableName + " LIMIT 1").Execute(TestTraitment);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                    if (ex is DbException)
                    {
                        StringSQL.SqlCommonError err = StringSQL.GetSqlCommonError((DbException)ex);
                        if (err == StringSQL.SqlCommonError.RelationUnknown)
                        {
                            return false;
                        }
                        throw ex;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Creates the settings table on first use and makes sure backup and restore dates exist,
        /// which also fills the cached date fields.
        /// </summary>
        public void AssureInternalConfigTableExists(ProgressTraitment CheckTraitment, IDbConnection SqlConnection)
        {
            lock (_InternalValueSyncObj)
            {
                // The lowercase name matches because PostgreSQL folds the unquoted InternalDatas
                // of the CREATE TABLE to lowercase.
                if (!TestTable(CheckTraitment, SqlConnection, "internaldatas"))
                {
                    new SQLDirectReader(SqlConnection, "", new SQLQuery(0, TypeQuery.NonQuery, "CREATE TABLE InternalDatas (data_name VARCHAR(255) NOT NULL, data_value VARCHAR(255) NOT NULL, PRIMARY KEY(data_name))")).Execute();
                }
                GetInternalDataValue(CheckTraitment, SqlConnection, InternalDataTypes.LastBackup, "2000-01-01 00:00:00");
                // A missing restore date is recorded as the current local time.
                GetInternalDataValue(CheckTraitment, SqlConnection, InternalDataTypes.LastRestore, StringSQL.FormatSQLDateTime(DateTime.Now));
            }
        }

        /// <summary>
        /// Settings stored in InternalDatas; each member maps to one data_name through
        /// GetKeyFromInternalDataTypes.
        /// </summary>
        public enum InternalDataTypes
        {
            TagBase,
            StopAskSGBDMUpdateAsk,
            BddNUR,

            LastBackup,
            LastRestore,

            LastSyncBDD,
            LastSyncRepMap,

            CleanRepMap,
            UpgradeDb,

            PolarisBinaryDate,
            ParamRevision,
            FileRevision,
            PolarisMaj
        }
        /// <summary>
        /// Each of the thirteen members has its key; the default case is reached only by values
        /// outside the enum.
        /// </summary>
        private string GetKeyFromInternalDataTypes(InternalDataTypes Type)
        {
            switch (Type)
            {
                case InternalDataTypes.TagBase:
                    return "BDDTAG";
                case InternalDataTypes.StopAskSGBDMUpdateAsk:
                    return "SGBDM_NO_UPDATE";
                case InternalDataTypes.BddNUR:
                    return "BDDNUR";

                case InternalDataTypes.LastBackup:
                    return "LAST_BACKUP";
                case InternalDataTypes.LastRestore:
                    return "LAST_RESTORE";

                case InternalDataTypes.LastSyncBDD:
                    return "LAST_SYNC";
                case InternalDataTypes.LastSyncRepMap:
                    return "LAST_SYNC_REPMAP";

                case InternalDataTypes.CleanRepMap:
                    return "CLEANED_REPMAP";
                case InternalDataTypes.UpgradeDb:
                    return "UPGRADEDB";

                case InternalDataTypes.PolarisBinaryDate:
                    return "POLARIS_BINARY_DATE";
                case InternalDataTypes.ParamRevision:
                    return "PARAM_REVISION";
                case InternalDataTypes.FileRevision:
                    return "FILE_REVISION";
                case InternalDataTypes.PolarisMaj:
                    return "POLARIS_UPDATE";
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Only the backup and restore dates are cached in fields; other types are ignored here.
        /// </summary>
        private void _AffectCacheValues(InternalDataTypes Type, string Value)
        {
            switch (Type)
            {
                case InternalDataTypes.LastBackup:
                    _BDD_LAST_BACKUP = StringSQL.FromSQLDateTime(Value);
                    break;
                case InternalDataTypes.LastRestore:
                    _BDD_LAST_RESTORE = StringSQL.FromSQLDateTime(Value);
                    break;
            }
        }

        /// <summary>
        /// Returns the stored value, or inserts DefaultValue and returns it when no row exists, so
        /// a read can write to the database. Known dates are cached on the way.
        /// </summary>
        public string GetInternalDataValue(ProgressTraitment GetTraitment, IDbConnection SqlConnection, InternalDataTypes Type, string DefaultValue)
        {
            lock (_InternalValueSyncObj)
            {
                string Key = GetKeyFromInternalDataTypes(Type);

                // The key comes from the fixed mapping above, not from callers.
                SQLDirectReader Reader = new SQLDirectReader(SqlConnection, string.Format("SELECT data_value FROM InternalDatas WHERE data_name = '{0}'", Key));
                Reader.ContextReturnData = null;
                Reader.DatasTraitment += SQLDirectReader.ReadScalarDataTraitment;
                Reader.Execute(GetTraitment);

                // A null result means no row for this key.
                if (Reader.ContextReturnData != null)
                {
                    string Value = Convert.ToString(Reader.ContextReturnData);
                    _AffectCacheValues(Type, Value);
                    return Value;
                }
                else
                {
                    new SQLDirectReader(SqlConnection, new SQLQuery[] { new SQLQuery(0, TypeQuery.NonQuery, string.Format("INSERT INTO InternalDatas (data_name, data_value) VALUES ('{0}', '{1}')", Key, StringSQL.AddSlash(DefaultValue))) }).Execute(GetTraitment);
                    _AffectCacheValues(Type, DefaultValue);
                    return DefaultValue;
                }
            }
        }
        /// <summary>
        /// Uses the read-or-insert of GetInternalDataValue with Value as the default: a missing row
        /// is inserted with Value and nothing more happens. Example: stored A, setting B, the read
        /// returns A, so an UPDATE follows.
        /// </summary>
        public void SetInternalDataValue(ProgressTraitment SetTraitment, IDbConnection SqlConnection, InternalDataTypes Type, string Value)
        {
            lock (_InternalValueSyncObj)
            {
                // On poste la requête uniquement si la valeur diffère de la valeur réelle
                if (GetInternalDataValue(SetTraitment, SqlConnection, Type, Value) == Value)
                    return;

                // The nested read already re-entered this lock, as Monitor allows.
                new SQLDirectReader(SqlConnection, new SQLQuery[] { new SQLQuery(0, TypeQuery.NonQuery, string.Format("UPDATE InternalDatas SET data_value = '{1}' WHERE data_name = '{0}'", GetKeyFromInternalDataTypes(Type), StringSQL.AddSlash(Value))) }).Execute(SetTraitment);
                _AffectCacheValues(Type, Value);
            }
        }

        /// <summary>
        /// Writes the tag to the database first, then updates the in-memory copy.
        /// </summary>
        public void ChangeBDDTag(ProgressTraitment ChangeTraitment, IDbConnection SqlConnection, string NewTag)
        {
            SetInternalDataValue(ChangeTraitment, SqlConnection, InternalDataTypes.TagBase, NewTag);
            this._SetBaseUID(NewTag);
        }

        /// <summary>
        /// The special tag makes NeedToDownloadFromParent true, and the base is flagged as not
        /// intact.
        /// </summary>
        public void SetReloadBaseTag(ProgressTraitment ChangeTraitment, IDbConnection SqlConnection)
        {
            ChangeBDDTag(ChangeTraitment, SqlConnection, "need-download");
            _BaseIntegrityCheck = false;
        }
        public void SetBaseIntegrity(bool baseIntegrity)
        {
            _BaseIntegrityCheck = baseIntegrity;
        }
        #endregion

        /// <summary>
        /// Applies planner limits to the wrapper behind a pooled connection; the lookup is done
        /// under the pool lock and the SQL runs outside it. Unknown connections are ignored.
        /// </summary>
        public void SetOptimisation(IDbConnection SqlConnection, int geqo_threshold, int join_collapse_limit, int from_collapse_limit)
        {
            SqlConnection sqc = null;
            lock (_ConnectionsAll)
            {
                if (_DbConnection2SqlConnection.ContainsKey(SqlConnection))
                    sqc = _DbConnection2SqlConnection[SqlConnection];
            }

            if (sqc != null)
                sqc.SetOptimisation(geqo_threshold, join_collapse_limit, from_collapse_limit);
        }
        /// <summary>
        /// Puts back the planner values read when the connection was opened.
        /// </summary>
        public void RestaureOptimisation(IDbConnection SqlConnection)
        {
            SqlConnection sqc = null;
            lock (_ConnectionsAll)
            {
                if (_DbConnection2SqlConnection.ContainsKey(SqlConnection))
                    sqc = _DbConnection2SqlConnection[SqlConnection];
            }
            if (sqc != null)
                sqc.RestaureOptimisation();
        }
        #endregion
    }
}
