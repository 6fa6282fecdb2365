/*
 * Runs a list of SQL queries in order on one connection and passes each result to subscribed
 * handlers, with progress, timing and cancellation handled through the ProgressTraitment base.
 * Execute takes the connection from the direct connection or from the pool and keeps it in
 * _CurrentSqlConnection for the whole run, so handlers can call CreateCommand. It runs
 * TraitmentQuery for each query, then releases a pooled connection. TraitmentQuery raises
 * BeforeSQLExecute, executes according to the query type, hands the SQLReaderResult to
 * DatasTraitment and then closes any reader, so rows must be read inside the callback. QuickSql,
 * Scalar and the Read*DataTraitment handlers cover common one-off uses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using TemplateObjet;
using RepCommon;
using logger;
using LoadResources;

namespace RepGestionSQL
{
    public class SQLDirectReader : ProgressTraitment, ISqlConnectionUser
    {
        /// <summary>
        /// Set only while Execute runs and cleared in its finally block; CreateCommand throws when
        /// it is null, so extra commands can only be built from handlers raised during Execute.
        /// </summary>
        private IDbConnection _CurrentSqlConnection = null;
        /// <summary>
        /// The command currently executing, kept so OnCancel can call Cancel on it; TraitmentQuery
        /// and CreateCommand set it, and it is cleared after execution or by CloseCommand.
        /// </summary>
        private IDbCommand _CancelableCurrentDbCommand = null;
        /// <summary>
        /// Pool used when no direct connection was given; each constructor sets either this field
        /// or _DirectConnection, and Execute chooses its path from whether _DirectConnection is
        /// null.
        /// </summary>
        private ISqlConnectionsPool _Lieur;
        private IDbConnection _DirectConnection;
        private SQLQuery[] _Queries;
        private int _QueryTimeOut;

        public object[] ContextDatas { get { return (object[])ContextData; } }
        public object[] ContextReturnDatas { get { return (object[])ContextReturnData; } }
        public IDbConnection SQLConnection { get { return _CurrentSqlConnection; } }

        /// <summary>
        /// Value copied into each command's CommandTimeout, in seconds. Any value above 1200000 is
        /// stored as 0, which ADO.NET treats as no limit, so 1300000 becomes 0 while 1200000 is
        /// kept.
        /// </summary>
        public int QueryTimeOut
        {
            get { return _QueryTimeOut; }
            set
            {
                if (value > 1200000) _QueryTimeOut = 0;
                else _QueryTimeOut = value;
            }
        }

        /// <summary>
        /// Registers this reader with the parent traitment for the run and unregisters it even on
        /// failure. The SQL counters are added to the parent only when the run ends without an
        /// exception, because that call comes after the finally block. A null parent runs the
        /// queries without registration. Non-empty Donnees replace ContextData; an empty list
        /// leaves it unchanged.
        /// </summary>
        public override void Execute(ProgressTraitment Traitment, params object[] Donnees)
        {
            if (Donnees.Length > 0) ContextData = Donnees;
            if (Traitment == null)
            {
                Execute();
            }
            else
            {
                try
                {
                    Traitment.Register(this);
                    Execute();
                }
                finally
                {
                    Traitment.Unregister(this);
                }
                Traitment.RecordSQLStats(StatsSQLQueries, StatsSQLTimeToExecute, StatsSQLEllapsedTime);
            }
        }

        /// <summary>
        /// Uses the direct connection when one was given, otherwise borrows one from the pool. Only
        /// a borrowed connection is returned with Delock in the finally block; a direct one stays
        /// open for its owner. With an empty query list no query runs, but RawTraitement still
        /// fires.
        /// </summary>
        public override void Execute(params object[] Donnees)
        {
            if (Donnees.Length > 0) ContextData = Donnees;
            IDbConnection _TmpConn = null;
            if (_DirectConnection != null) _TmpConn = _DirectConnection;
            else _TmpConn = _Lieur.GetConnection(this);
            try
            {
                _CurrentSqlConnection = _TmpConn;
                for (int i = 0; i < _Queries.Length; i++)
                {
                    // Moves to the next step with 3 sub-steps, matching the three CurrentNbMade
                    // increments in TraitmentQuery: before execution, after execution and after
                    // the handler. For two queries the steps go to current+1, then current+2.
                    Stats.ChangeToStep(Stats.CurrentStepIndex + 1, 3);
                    if (EvDatasTraitement != null) EvDatasTraitement(this);
                    TraitmentQuery(_TmpConn, _Queries[i], i == _Queries.Length - 1);
                }
                // Fires once after the last query while _CurrentSqlConnection is still set, so
                // this handler can build its own commands with CreateCommand.
                if (RawTraitement != null) RawTraitement(this);
            }
            finally
            {
                _CurrentSqlConnection = null;
                if (_DirectConnection == null)
                    _Lieur.Delock(_TmpConn);
            }
        }

        /// <summary>
        /// Traitment SQL à part
        /// </summary>
        /// <param name="SqlConnection">connexion sql obtenu depuis le gestionnaire de connexion</param>
        /// <param name="Query">Requete a lancer</param>
        /// <param name="CutProgressWindow">Envoyer un cut a la fenetre de progression a la fin</param>
        private void TraitmentQuery(IDbConnection SqlConnection, SQLQuery Query, bool CutProgressWindow)
        {
            try
            {
                Stats.CurrentNbMade++;
                using (IDbCommand TmpCommand = SqlConnection.CreateCommand())
                {
                    TmpCommand.CommandTimeout = _QueryTimeOut;
                    // A subscriber can skip the query or change its timeout. A skip returns
                    // without executing, without recording stats and without the later progress
                    // increments. The args start from _QueryTimeOut, not from their own default.
                    if (BeforeSQLExecute != null)
                    {
                        BeforeSQLExecuteEventArgs beforeEventArgs = new BeforeSQLExecuteEventArgs(Query);
                        beforeEventArgs.CommandTimeout = _QueryTimeOut;
                        BeforeSQLExecute(this, beforeEventArgs);
                        if (beforeEventArgs.CancelExecution) return;
                        TmpCommand.CommandTimeout = beforeEventArgs.CommandTimeout;
                    }

                    Logs.Debug("Requête SQL : {0}", Query.Query);
                    TmpCommand.CommandText = Query.Query;
                    // Published before execution so a cancel request handled by OnCancel can
                    // interrupt the running command.
                    _CancelableCurrentDbCommand = TmpCommand;
                    SQLReaderResult _SqlReaderResult = null;
                    DateTime startTime = DateTime.UtcNow;
                    double millTimeToExecute = 0;
                    try
                    {
                        // The result follows Query.Type: a DataVega-wrapped reader for Query, the
                        // affected-row count for NonQuery and the single value for Scalar.
                        // SQLReaderResult stores it in the matching field.
                        switch (Query.Type)
                        {
                            case TypeQuery.Query:
                                _SqlReaderResult = new SQLReaderResult(Query, new RepCommon.DataVega(TmpCommand.ExecuteReader()));
                                break;
                            case TypeQuery.NonQuery:
                                _SqlReaderResult = new SQLReaderResult(Query, TmpCommand.ExecuteNonQuery());
                                break;
                            case TypeQuery.Scalar:
                                _SqlReaderResult = new SQLReaderResult(Query, TmpCommand.ExecuteScalar());
                                break;
                            default: throw new ArgumentException("Type de requete SQL inconnue");
                        }
                        // Execution time only. If execution throws it stays 0, while the elapsed
                        // time recorded in the finally block still counts the failed attempt.
                        millTimeToExecute = (DateTime.UtcNow - startTime).TotalMilliseconds;
                        // Checked both before and after the handler, so a cancel requested while
                        // the server worked or while the handler read rows stops the run there.
                        CancelCheck();
                        Stats.CurrentNbMade++;
                        if (DatasTraitment != null)
                        {  // Verification si l'utilisateur c'est abonné a l'evenement DatasTraitment
                            DatasTraitment(this, _SqlReaderResult);
                        }
                        Stats.CurrentNbMade++;
                        CancelCheck();
                    }
                    finally
                    {
                        // Records exactly one query on every path that reaches execution, failures
                        // included, with execution time and total elapsed time, the handler
                        // included.
                        RecordSQLStats(1, millTimeToExecute, (DateTime.UtcNow - startTime).TotalMilliseconds);
                        if (_CancelableCurrentDbCommand != null) _CancelableCurrentDbCommand = null;

                        // The reader is closed here, as soon as DatasTraitment returns, so
                        // handlers cannot keep it for later reading.
                        if (_SqlReaderResult != null && _SqlReaderResult.DataReader != null)
                        {
                            _SqlReaderResult.DataReader.Close();
                            _SqlReaderResult.DataReader.Dispose();
                        }
                    }
                }
            }
            catch (CancelException)
            {
                // Cancellation passes through unwrapped so callers see it as a cancel and not as a
                // SQL error.
                throw;
            }
            catch (System.Exception exception)
            {
                // A pending cancel is raised first. A database error classified as CANCELLED, such
                // as one caused by OnCancel calling Cancel on the command, ends this query
                // silently instead of failing.
                CancelCheck();
                System.Data.Common.DbException dbException = UEG_Exception.ContainsDbError(exception);
                if (dbException != null)
                {
                    StringSQL.SqlCommonError error = StringSQL.GetSqlCommonError(dbException);
                    if (error == StringSQL.SqlCommonError.CANCELLED)
                    {
                        return;
                    }
                }
                // Walks the whole inner-exception chain; any UEG_Exception with an error code of
                // 150994944 or more is rethrown as is, without the query text being attached.
                Exception e = exception;
                while (e != null)
                {
                    if (e is logger.UEG_Exception)
                    {
                        UInt32 codeErreur = ((UEG_Exception)e).UError.IdErr;
                        //en reconnexion on verifie pas le nombre de connection car elle sont déjà toutes prises
                        //alors que on est surement la derniere a faire la descente de donnée :)
                        if (codeErreur >= 150994944)
                            throw;
                    }

                    e = e.InnerException;
                }
                // A socket failure directly under the exception is wrapped twice, first with code
                // 33554595, then with code 16777231 and the query text. Every other error gets
                // only the outer wrapping.
                if (exception.InnerException != null
                    && exception.InnerException is System.Net.Sockets.SocketException)
                    throw new UEG_Exception(
                        new UEG_Exception(exception, 33554595),
                        16777231,
                        Query.Query);
                throw new UEG_Exception(exception, 16777231, Query.Query);
            }
            // Reached after success or after a skip or silent cancel; a cancel still pending then
            // stops the run.
            CancelCheck();
        }


        /// <summary>
        /// Copies the field to a local because TraitmentQuery may clear it at the same time.
        /// Failures of Cancel are ignored, so cancelling never throws from here.
        /// </summary>
        protected override void OnCancel()
        {
            base.OnCancel();
            IDbCommand cmd = _CancelableCurrentDbCommand;
            try
            {
                if (cmd != null) cmd.Cancel();
            }
            catch { }
        }

        /// <summary>
        /// Wraps the text in a SQLQuery with UID 0 and the default Query type.
        /// </summary>
        public System.Data.IDbCommand CreateCommand(string Query)
        {
            return CreateCommand(new SQLQuery(0, Query));
        }

        /// <summary>
        /// Valid only while Execute runs, from one of its handlers; outside a run it throws.
        /// Returns null when a BeforeSQLExecute subscriber cancels the query. The caller owns and
        /// must dispose the command, and OnCancel can cancel it until CloseCommand is called.
        /// </summary>
        public IDbCommand CreateCommand(SQLQuery Query)
        {
            IDbConnection _TmpConn = _CurrentSqlConnection;
            if (_TmpConn == null) throw new Exception(LoadPack.Translate("La connexion SQL n'a pas été établie"));

            IDbCommand TmpCommand = _TmpConn.CreateCommand();
            _CancelableCurrentDbCommand = TmpCommand;
            TmpCommand.CommandTimeout = _QueryTimeOut;

            if (BeforeSQLExecute != null)
            {
                BeforeSQLExecuteEventArgs beforeEventArgs = new BeforeSQLExecuteEventArgs(Query);
                beforeEventArgs.CommandTimeout = _QueryTimeOut;
                BeforeSQLExecute(this, beforeEventArgs);
                if (beforeEventArgs.CancelExecution) return null;
                TmpCommand.CommandTimeout = beforeEventArgs.CommandTimeout;
            }

            TmpCommand.CommandText = Query.Query;
            Logs.Debug("Requête SQL : {0}", Query.Query);
            return TmpCommand;
        }

        /// <summary>
        /// Only drops the command from cancellation; it neither closes nor disposes it.
        /// </summary>
        public void CloseCommand(IDbCommand Command)
        {
            _CancelableCurrentDbCommand = null;
        }

        public delegate void DataReadyEventHandler(SQLDirectReader Reader, SQLReaderResult SqlDataResult);
        public delegate void QuickSqlCallbackHandler(IDataReader results);

        /// <summary>
        /// Borrows a pool connection and runs the query as a reader with no timeout. The
        /// DataVega-wrapped rows go to onResultsDo before being disposed. The connection is
        /// returned with Delock even when the query or the callback fails. BeforeSQLExecute, stats
        /// and progress do not apply here.
        /// </summary>
        public static void QuickSql(ProgressTraitment queryTraitment, ISqlConnectionsPool sqlPool, string sqlQuery, QuickSqlCallbackHandler onResultsDo = null)
        {
            IDbConnection SqlConnection = sqlPool.GetConnection(queryTraitment);
            try
            {
                using (IDbCommand cmd = SqlConnection.CreateCommand())
                {
                    cmd.CommandTimeout = 0;
                    queryTraitment.Logs.Debug("Requête SQL : {0}", sqlQuery);
                    cmd.CommandText = sqlQuery;
                    using (IDataReader results = new DataVega(cmd.ExecuteReader()))
                    {
                        // Lets a cancel requested during execution stop the work before the
                        // callback reads anything.
                        queryTraitment.CancelCheck();
                        if (onResultsDo != null) onResultsDo(results);
                    }
                }

            }
            finally
            {
                sqlPool.Delock(SqlConnection);
            }
        }

        /// <summary>
        /// Same as the pool overload, but runs on a connection the caller supplies, which it
        /// neither locks nor releases.
        /// </summary>
        public static void QuickSql(ProgressTraitment queryTraitment, IDbConnection sqlConnection, string sqlQuery, QuickSqlCallbackHandler onResultsDo = null)
        {
            using (IDbCommand cmd = sqlConnection.CreateCommand())
            {
                cmd.CommandTimeout = 0;
                queryTraitment.Logs.Debug("Requête SQL : {0}", sqlQuery);
                cmd.CommandText = sqlQuery;
                using (IDataReader results = new DataVega(cmd.ExecuteReader()))
                {
                    queryTraitment.CancelCheck();
                    if (onResultsDo != null) onResultsDo(results);
                }
            }
        }
        public delegate void DataTraitmentEventHandler(SQLDirectReader Reader, SQLReaderResult SqlDataResult);
        public event DataTraitmentEventHandler DatasTraitment;

        public delegate void RawTraitementEventHandler(SQLDirectReader Reader);
        public event RawTraitementEventHandler RawTraitement;
        public event RawTraitementEventHandler EvDatasTraitement;

        public delegate void BeforeSQLExecuteEventHandler(SQLDirectReader Reader, BeforeSQLExecuteEventArgs Args);
        public event BeforeSQLExecuteEventHandler BeforeSQLExecute;

        /// <summary>
        /// CommandTimeout starts at 10800, but both places that raise the event overwrite it with
        /// _QueryTimeOut first. The value a subscriber leaves is the one the command uses.
        /// </summary>
        public class BeforeSQLExecuteEventArgs
        {
            public readonly SQLQuery Query;
            public bool CancelExecution = false;
            public int CommandTimeout = 10800;
            internal BeforeSQLExecuteEventArgs(SQLQuery query)
            {
                Query = query;
            }
        }

        /// <summary>
        /// Runs the query through a pooled SQLDirectReader. The query keeps the default Query type,
        /// so the handler walks every row and keeps the first column of the last one; it returns
        /// null when there are no rows. A null traitment runs it unregistered.
        /// </summary>
        public static object Scalar(ProgressTraitment traitment, ISqlConnectionsPool sqlPool, string query)
        {
            object result = null;
            SQLDirectReader reader = new SQLDirectReader(sqlPool, query);
            reader.DatasTraitment += delegate(SQLDirectReader simpleReader, SQLReaderResult readResult)
            {
                while (readResult.DataReader.Read())
                {
                    result = (readResult.DataReader.GetValue(0));
                }
            };

            reader.Execute(traitment);
            return result;
        }

        /// <summary>
        /// Same as the pool overload, on a connection the caller owns, which stays open afterwards.
        /// </summary>
        public static object Scalar(ProgressTraitment traitment, IDbConnection sqlConnection, string query)
        {
            object result = null;
            SQLDirectReader reader = new SQLDirectReader(sqlConnection, query);
            reader.DatasTraitment += delegate(SQLDirectReader simpleReader, SQLReaderResult readResult)
            {
                while (readResult.DataReader.Read())
                {
                    result = (readResult.DataReader.GetValue(0));
                }
            };

            reader.Execute(traitment);
            return result;
        }

        #region pre-gestionnaire standard

        #region Data traitement SQL generique

        /// <summary>
        /// Gestionnaire pour le nombre d'enregistrement modifié
        /// </summary>
        /// <param name="Reader"></param>
        /// <param name="ReaderResult"></param>
        public static void ReadNbModifDataTraitment(SQLDirectReader Reader, SQLReaderResult ReaderResult)
        {
            // SqlNbRowAltered is filled only for NonQuery results, so for other query types this
            // stores 0.
            Reader.ContextReturnData = ReaderResult.SqlNbRowAltered;
        }

        /// <summary>
        /// Gestionnaire pour la requete scalaire
        /// </summary>
        /// <param name="Reader"></param>
        /// <param name="ReaderResult"></param>
        public static void ReadScalarDataTraitment(SQLDirectReader Reader, SQLReaderResult ReaderResult)
        {
            // Needs a Query-type result because it reads DataReader. The first column of the last
            // row wins; no rows leave ContextReturnData unchanged.
            while (ReaderResult.DataReader.Read())
            {
                Reader.ContextReturnData = ReaderResult.DataReader.GetValue(0);
            }
        }

        /// <summary>
        /// Avec des mots clefs sql en entrée, sort un tableau de string
        /// </summary>
        /// <param name="Reader"></param>
        /// <param name="ReaderResult"></param>
        public static void ReadScalarListStringDataTraitment(SQLDirectReader Reader, SQLReaderResult ReaderResult)
        {
            // The target list is ContextReturnData, else the first ContextDatas item when it is a
            // List<string>, else a new list stored in ContextReturnData. The new list is kept
            // there, so with several queries later calls append to it and results accumulate.
            List<string> ScalarResult = Reader.ContextReturnData as List<string>;
            if (ScalarResult == null && Reader.ContextDatas != null && Reader.ContextDatas.Length > 0) ScalarResult = Reader.ContextDatas[0] as List<string>;
            if (ScalarResult == null)
            {
                ScalarResult = new List<string>();
                Reader.ContextReturnData = ScalarResult;
            }
            while (ReaderResult.DataReader.Read())
            {
                ScalarResult.Add(ReaderResult.DataReader.GetString(0));
            }
        }

        /// <summary>
        /// Renvoi un tableau non typé liste des lignes non dimensionnel
        /// donc [ligne, sql]
        /// </summary>
        /// <param name="Reader">Le lecteur</param>
        /// <param name="ReaderResult">Resultat sql</param>
        public static void ReadNoListDataTraitment(SQLDirectReader Reader, SQLReaderResult ReaderResult)
        {
            // A new array replaces ContextReturnData on every call, so with several queries only
            // the last result remains. Values are read with GetString, so the first column must be
            // text.
            List<string> listStr = new List<string>();
            while (ReaderResult.DataReader.Read())
            {
                listStr.Add(ReaderResult.DataReader.GetString(0));
            }
            Reader.ContextReturnData = listStr.ToArray();
        }

        #endregion

        private string _Title = "";
        /// <summary>
        /// Constructors taking an IDbConnection set _DirectConnection, so Execute uses that
        /// connection and never releases it. Those taking an ISqlConnectionsPool set _Lieur, so
        /// Execute borrows a connection and returns it with Delock on each run. Without a query
        /// list the reader starts empty, which still allows work through RawTraitement and
        /// CreateCommand.
        /// </summary>
        public SQLDirectReader(IDbConnection SQLLink)
            : base(null, null)
        {
            _DirectConnection = SQLLink;
            _Queries = new SQLQuery[0];
        }

        public SQLDirectReader(IDbConnection SQLLink, string SqlQuery)
            : base(null, null)
        {
            _DirectConnection = SQLLink;
            _Queries = new SQLQuery[] { new SQLQuery(0, SqlQuery) };
        }

        public SQLDirectReader(IDbConnection SQLLink, TypeQuery QueryType, string SqlQuery)
            : base(null, null)
        {
            _DirectConnection = SQLLink;
            _Queries = new SQLQuery[] { new SQLQuery(0, QueryType, SqlQuery) };
        }

        public SQLDirectReader(IDbConnection SQLLink, string Title, string SqlQuery)
            : base(null, null)
        {
            _DirectConnection = SQLLink;
            _Title = Title;
            _Queries = new SQLQuery[] { new SQLQuery(0, SqlQuery) };
        }

        public SQLDirectReader(IDbConnection SQLLink, string Title, TypeQuery QueryType, string SqlQuery)
            : base(null, null)
        {
            _DirectConnection = SQLLink;
            _Title = Title;
            _Queries = new SQLQuery[] { new SQLQuery(0, QueryType, SqlQuery) };
        }

        public SQLDirectReader(IDbConnection SQLLink, string Title, SQLQuery Query)
            : base(null, null)
        {
            _DirectConnection = SQLLink;
            _Title = Title;
            _Queries = new SQLQuery[] { Query };
        }

        public SQLDirectReader(IDbConnection SQLLink, string Title, SQLQuery[] Queries)
            : base(null, null)
        {
            _DirectConnection = SQLLink;
            _Title = Title;
            _Queries = Queries;
        }

        public SQLDirectReader(IDbConnection SQLLink, SQLQuery[] Queries)
            : base(null, null)
        {
            _DirectConnection = SQLLink;
            _Queries = Queries;
        }

        public SQLDirectReader(ISqlConnectionsPool SQLLink)
            : base(null, null)
        {
            _Lieur = SQLLink;
            _Queries = new SQLQuery[0];
        }

        public SQLDirectReader(ISqlConnectionsPool SQLLink, string SqlQuery)
            : base(null, null)
        {
            _Lieur = SQLLink;
            _Queries = new SQLQuery[] { new SQLQuery(0, SqlQuery) };
        }

        public SQLDirectReader(ISqlConnectionsPool SQLLink, TypeQuery QueryType, string SqlQuery)
            : base(null, null)
        {
            _Lieur = SQLLink;
            _Queries = new SQLQuery[] { new SQLQuery(0, QueryType, SqlQuery) };
        }

        public SQLDirectReader(ISqlConnectionsPool SQLLink, string Title, string SqlQuery)
            : base(null, null)
        {
            _Lieur = SQLLink;
            _Title = Title;
            _Queries = new SQLQuery[] { new SQLQuery(0, SqlQuery) };
        }

        public SQLDirectReader(ISqlConnectionsPool SQLLink, string Title, TypeQuery QueryType, string SqlQuery)
            : base(null, null)
        {
            _Lieur = SQLLink;
            _Title = Title;
            _Queries = new SQLQuery[] { new SQLQuery(0, QueryType, SqlQuery) };
        }

        public SQLDirectReader(ISqlConnectionsPool SQLLink, string Title, SQLQuery Query)
            : base(null, null)
        {
            _Lieur = SQLLink;
            _Title = Title;
            _Queries = new SQLQuery[] { Query };
        }

        public SQLDirectReader(ISqlConnectionsPool SQLLink, string Title, SQLQuery[] Queries)
            : base(null, null)
        {
            _Lieur = SQLLink;
            _Title = Title;
            _Queries = Queries;
        }

        public SQLDirectReader(ISqlConnectionsPool SQLLink, SQLQuery[] Queries)
            : base(null, null)
        {
            _Lieur = SQLLink;
            _Queries = Queries;
        }
        #endregion

        #region fleunt API
        /// <summary>
        /// Subscribes the handler to DatasTraitment and returns this reader for chaining; a null
        /// handler is ignored.
        /// </summary>
        public SQLDirectReader OnData(DataTraitmentEventHandler doEvent)
        {
            if (doEvent != null) DatasTraitment += doEvent;
            return this;
        }
        #endregion
    }


}
