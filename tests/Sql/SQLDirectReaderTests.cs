/*
 * Tests SQLDirectReader and the SQLQuery helper. SQLDirectReader runs a list of SQLQuery objects
 * on a pool connection and hands each result to an OnData callback; the helper splits long IN
 * lists into several queries. The tests check result order and per-query statistics on the parent
 * ProgressTraitment, the coded error from a failing query, cancellation of a running query through
 * its parent, and the size limits of generated queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using logger;
using RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.Sql
{
    [Collection("db")]
    public class SQLDirectReaderTests
    {
        readonly DbFixture _Db;
        public SQLDirectReaderTests(DbFixture db) { _Db = db; }

        [Fact]
        public void QueriesRunInOrderWithStatsOnTheParent()
        {
            ProgressTraitment parent = new ProgressTraitment();
            List<object> seen = new List<object>();
            // The first query creates a temporary table, so the two queries after it depend on
            // running in the same session and in the given order.
            new SQLDirectReader(_Db.Pool, new[] {
                new SQLQuery(0, TypeQuery.NonQuery, "DROP TABLE IF EXISTS t2_reader; CREATE TEMP TABLE t2_reader (n int); INSERT INTO t2_reader SELECT generate_series(1,3)"),
                new SQLQuery(1, "SELECT n FROM t2_reader ORDER BY n"),
                new SQLQuery(2, TypeQuery.Scalar, "SELECT sum(n) FROM t2_reader"),
            }).OnData((reader, r) =>
            {
                // A row query yields a DataReader, a scalar query yields ScalarResult, and any
                // other query yields the altered-row count. Here that gives rows:3, then 1, 2, 3,
                // then the sum.
                if (r.DataReader != null) while (r.DataReader.Read()) seen.Add(r.DataReader.GetInt32(0));
                else if (r.Query.Type == TypeQuery.Scalar) seen.Add(r.ScalarResult);
                else seen.Add("rows:" + r.SqlNbRowAltered);
            }).Execute(parent);

            // In PostgreSQL, sum over an int column returns bigint, hence 6L.
            Assert.Equal(new object[] { "rows:3", 1, 2, 3, 6L }, seen);
            // The parent counts one statistic per query, giving 3.
            Assert.Equal(3, parent.StatsSQLQueries);
            Assert.Equal(1L, SQLDirectReader.Scalar(parent, _Db.Pool, "SELECT count(*) FROM internaldatas WHERE data_name = 'BDDNUR'"));
            string name = null;
            SQLDirectReader.QuickSql(parent, _Db.Pool, "SELECT 'abc'", r => { r.Read(); name = r.GetString(0); });
            Assert.Equal("abc", name);
        }

        [Fact]
        public void FailingQueryRaisesTheCodedErrorWithItsSql()
        {
            UEG_Exception e = Assert.Throws<UEG_Exception>(() =>
                new SQLDirectReader(_Db.Pool, "SELECT * FROM t2_missing_table").Execute(new ProgressTraitment()));
            Assert.Equal(16777231u, e.UError.IdErr);
            Assert.Contains("SELECT * FROM t2_missing_table", e.Message);
        }

        [Fact]
        public void CancellingTheParentStopsARunningQuery()
        {
            ProgressTraitment parent = new ProgressTraitment();
            SQLDirectReader reader = new SQLDirectReader(_Db.Pool, "SELECT pg_sleep(20)");
            var started = DateTime.UtcNow;
            // The timer cancels the parent after 500 ms, so the 20-second sleep must end early
            // with CancelException, which the 10-second bound checks.
            var canceller = new System.Threading.Timer(_ => parent.Cancel(), null, 500, System.Threading.Timeout.Infinite);
            Assert.Throws<CancelException>(() => reader.Execute(parent));
            Assert.True((DateTime.UtcNow - started).TotalSeconds < 10);
            canceller.Dispose();
        }

        [Fact]
        public void LongInListsAreSplitIntoSeveralQueries()
        {
            // Each value contains a quote, so the prefix check on queries[0] also shows the quotes
            // doubled.
            List<object> values = Enumerable.Range(0, 3000).Select(i => (object)("v'" + i)).ToList();
            SQLQuery[] queries = SQLQuery.GetQueriesForWhere("SELECT 1 WHERE {0}", "x", values);
            Assert.True(queries.Length > 1);
            // Every query stays under 10200 characters, and counted by commas the queries together
            // hold all 3000 values. An empty list yields no query at all.
            Assert.All(queries, q => Assert.True(q.Query.Length < 10200));
            Assert.Equal(3000, queries.Sum(q => q.Query.Split(',').Length));
            Assert.StartsWith("SELECT 1 WHERE x IN ('v''0','v''1'", queries[0].Query);
            Assert.Empty(SQLQuery.GetQueriesForWhere("SELECT 1 WHERE {0}", "x", new object[0]));
        }
    }
}
