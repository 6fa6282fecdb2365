/*
 * Presents one fixed connection through the ISqlConnectionsPool interface. Code written for a
 * pool, such as SQLDirectReader and QuickSql, can then run on that connection without it being
 * released. Every request returns the same connection and Delock does nothing. Schema, base type,
 * exclusive-lock information and closing are forwarded to the wrapped pool.
 */
using System.Collections.Generic;
using logger;
using System.Data;
using TemplateObjet;
using RepCommon;

namespace RepGestionSQL
{
    public class SqlDirectConnection : ISqlConnectionsPool, ISqlConnectionsPoolPrimaire
    {
        private readonly ISqlConnectionsPool _BasePooler;
        public InfoTables BaseSchema
        {
            get { return _BasePooler.BaseSchema; }
        }

        public ISqlConnectionsPool BasePooler
        {
            get { return _BasePooler; }
        }

        private readonly IDbConnection _SqlConnection;

        private List<SqlConnectionsPool.SqlConnection> _ConnectionsAll = new List<SqlConnectionsPool.SqlConnection>();
        private Dictionary<IDbConnection, SqlConnectionsPool.SqlConnection> _DbConnection2SqlConnection = new Dictionary<IDbConnection, SqlConnectionsPool.SqlConnection>();

        public int ExclusiveLockProgress
        {
            get { return _BasePooler.ExclusiveLockProgress; }
        }

        public SqlMaintenanceOperation ExclusiveLockReason
        {
            get { return _BasePooler.ExclusiveLockReason; }
        }

        public SqlDirectConnection(ISqlConnectionsPool Pooler, IDbConnection SqlConnection)
        {
            _BasePooler = Pooler;
            _SqlConnection = SqlConnection;
        }

        public System.Data.IDbConnection GetConnection(ProgressTraitment ConnectTraitment)
        {
            IDbConnection c = GetConnection(ConnectTraitment, -1);
            // Throws code 16777252 only when the stored connection is null, because the overload
            // below ignores the timeout and returns it.
            if (c == null) throw new UEG_Exception(16777252);
            return c;
        }

        public System.Data.IDbConnection GetConnection(ProgressTraitment ConnectTraitment, int TimeOut)
        {
            return _SqlConnection;
        }

        /// <summary>
        /// The connection stays with its owner and is handed out again on the next request.
        /// </summary>
        public void Delock(System.Data.IDbConnection Connection)
        {
            // Rien a faire
        }

        public void CloseConnections(ProgressTraitment closeTraitment)
        {
            _BasePooler.CloseConnections(closeTraitment);
        }

        public void Close(IDbConnection SqlConnection)
        {
            _BasePooler.Close(SqlConnection);
        }

        public StringSQL.BaseType TypeBase
        {
            get { return _BasePooler.TypeBase; }
        }

        /// <summary>
        /// Looks up a per-connection wrapper under the lock on _ConnectionsAll and applies the
        /// settings to it. When none is registered, the call goes to the base pool with the same
        /// connection.
        /// </summary>
        public void SetOptimisation(IDbConnection SqlConnection, int geqo_threshold, int join_collapse_limit, int from_collapse_limit)
        {
            SqlConnectionsPool.SqlConnection c = null;
            lock (_ConnectionsAll)
            {
                if (_DbConnection2SqlConnection.ContainsKey(SqlConnection))
                {
                    c = _DbConnection2SqlConnection[SqlConnection];
                }
            }
            if (c != null) c.SetOptimisation(geqo_threshold, join_collapse_limit, from_collapse_limit); else _BasePooler.SetOptimisation(SqlConnection, geqo_threshold, join_collapse_limit, from_collapse_limit);
        }

        /// <summary>
        /// Same lookup as SetOptimisation, restoring the settings either on the wrapper or through
        /// the base pool.
        /// </summary>
        public void RestaureOptimisation(IDbConnection SqlConnection)
        {
            SqlConnectionsPool.SqlConnection c = null;
            lock (_ConnectionsAll)
            {
                if (_DbConnection2SqlConnection.ContainsKey(SqlConnection))
                {
                    c = _DbConnection2SqlConnection[SqlConnection];
                }
            }
            if (c != null) c.RestaureOptimisation(); else _BasePooler.RestaureOptimisation(SqlConnection);
        }
    }
}
