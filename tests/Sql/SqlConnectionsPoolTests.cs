/*
 * Tests SqlConnectionsPool: the first connection's version check, events and schema load; blocking
 * when the pool is full and cancellation while waiting; exclusive maintenance access; internal
 * data values and table checks; and optimizer settings through SqlDirectConnection. Most tests
 * build their own pool with a chosen MaxConcurrentConnect over the fixture's URL, so its events
 * and limits start fresh. The last two use the shared fixture pool and Delock their connection in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using NetworkLayer.Utilitaires;
using RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests.Sql
{
    [Collection("db")]
    public class SqlConnectionsPoolTests
    {
        readonly DbFixture _Db;
        public SqlConnectionsPoolTests(DbFixture db) { _Db = db; }

        SqlConnectionsPool NewPool(int max)
        {
            // The new pool is not yet connected, and the first GetConnection opens and prepares
            // it.
            return new SqlConnectionsPool { MaxConcurrentConnect = max, DbURL = new VNWURL(_Db.Url) };
        }

        [Fact]
        public void FirstConnectionChecksVersionRaisesEventsOnceAndLoadsSchema()
        {
            SqlConnectionsPool pool = NewPool(2);
            List<string> events = new List<string>();
            pool.PrepareOriginalSqlConnection += (p, e) => events.Add("prepare");
            // SGBDM_ConsideredUpdate is expected to be True on this first connection of the pool.
            pool.OriginalSqlConnection += (p, e) => events.Add("original:" + e.SGBDM_ConsideredUpdate);
            pool.NewSqlConnection += (p, c) => events.Add("new");
            ProgressTraitment t = new ProgressTraitment();
            IDbConnection c1 = pool.GetConnection(t);
            IDbConnection c2 = pool.GetConnection(t);
            pool.Delock(c1); pool.Delock(c2);
            // A released connection is reused, so the next request gets c1 back without a new
            // event.
            Assert.Same(c1, pool.GetConnection(t));
            pool.CloseConnections(t);

            // prepare and original fire only for the first connection. Each new physical
            // connection raises new, so holding two connections gives two new events, and reusing
            // one gives none.
            Assert.Equal(new[] { "prepare", "original:True", "new", "new" }, events);
            Assert.True(pool.Version_Actuelle >= pool.Version_A_Avoir);
            Assert.Equal("bytea", pool.BaseSchema.ReturnObject("ressource_data").Champs.ReturnObject("data").TypeSQL);
        }

        [Fact]
        public void CancelledOriginalConnectionIsRefused()
        {
            SqlConnectionsPool pool = NewPool(1);
            // Setting CancelConnection in the prepare handler refuses the first connection. The
            // CancelException arrives wrapped, and the pool stays disconnected.
            pool.PrepareOriginalSqlConnection += (p, e) => e.CancelConnection = true;
            Exception ex = Assert.ThrowsAny<Exception>(() => pool.GetConnection(new ProgressTraitment()));
            Assert.IsType<CancelException>(ex.InnerException);
            Assert.False(pool.Connected);
        }

        [Fact]
        public void FullPoolMakesCallersWaitUntilReleaseOrCancel()
        {
            SqlConnectionsPool pool = NewPool(1);
            IDbConnection held = pool.GetConnection(new ProgressTraitment());
            IDbConnection got = null;
            Thread waiter = new Thread(() => got = pool.GetConnection(new ProgressTraitment()));
            waiter.Start();
            // With a limit of 1, the second caller blocks: no return within 700 ms shows it
            // waited, and Delock then hands it the same connection.
            Assert.False(waiter.Join(700));
            pool.Delock(held);
            Assert.True(waiter.Join(5000));
            Assert.Same(held, got);

            ProgressTraitment cancelled = new ProgressTraitment();
            Exception error = null;
            Thread second = new Thread(() => { try { pool.GetConnection(cancelled); } catch (Exception e) { error = e; } });
            second.Start();
            Thread.Sleep(300);
            // Cancelling the waiter's ProgressTraitment ends its wait, and the error may be
            // CancelException itself or wrap one.
            cancelled.Cancel();
            Assert.True(second.Join(5000));
            Assert.True(error is CancelException || error.InnerException is CancelException, error.ToString());
            pool.CloseConnections(new ProgressTraitment());
        }

        [Fact]
        public void ExclusiveAccessMakesOtherThreadsWait()
        {
            SqlConnectionsPool pool = NewPool(3);
            ProgressTraitment t = new ProgressTraitment();
            IDbConnection mine = pool.GetConnection(t);
            // Exclusive access is taken on a held connection with a reason. Asking again with
            // noMotif throws ArgumentException.
            SqlAccessLockContext lockCtx = pool.ObtainExclusiveAccess(t, mine, SqlMaintenanceOperation.otherMotif, "");
            Assert.Equal(SqlMaintenanceOperation.otherMotif, pool.ExclusiveLockReason);
            Assert.Equal("Opération de maintenance", lockCtx.LockExplain);
            Assert.Throws<ArgumentException>(() => pool.ObtainExclusiveAccess(t, mine, SqlMaintenanceOperation.noMotif, ""));

            IDbConnection other = null;
            Thread waiter = new Thread(() => other = pool.GetConnection(new ProgressTraitment()));
            waiter.Start();
            // Other threads block until ReleaseExclusiveAccess, then receive a different
            // connection, since mine is still held.
            Assert.False(waiter.Join(700));
            pool.ReleaseExclusiveAccess(lockCtx);
            Assert.True(waiter.Join(5000));
            Assert.NotNull(other);
            Assert.NotSame(mine, other);
            pool.CloseConnections(t);
        }

        [Fact]
        public void InternalDatasAreReadWrittenAndTablesTested()
        {
            SqlConnectionsPool pool = _Db.Pool;
            ProgressTraitment t = new ProgressTraitment();
            IDbConnection c = pool.GetConnection(t);
            try
            {
                // A fresh random tag is used on each run, so BDD_UID and the stored TagBase value
                // can only match if the write took effect.
                pool.ChangeBDDTag(t, c, "tag-" + Guid.NewGuid().ToString("N"));
                string tag = pool.BDD_UID;
                Assert.Equal(tag, pool.GetInternalDataValue(t, c, SqlConnectionsPool.InternalDataTypes.TagBase, "x"));
                // Setting the reload tag makes NeedToDownloadFromParent true and IsBaseOkay false.
                pool.SetReloadBaseTag(t, c);
                Assert.True(pool.NeedToDownloadFromParent);
                Assert.False(pool.IsBaseOkay);
                pool.SetBaseIntegrity(true);

                DateTime when = new DateTime(2024, 5, 6, 7, 8, 9);
                // The date is stored as SQL-formatted text, and LastBackup reads it back as the
                // same DateTime.
                pool.SetInternalDataValue(t, c, SqlConnectionsPool.InternalDataTypes.LastBackup, RepCommon.StringSQL.FormatSQLDateTime(when));
                Assert.Equal(when, pool.LastBackup);

                Assert.True(pool.TestTable(t, c, "internaldatas"));
                Assert.False(pool.TestTable(t, c, "no_such_table"));
                Assert.True(pool.TestConnector(t, c));
            }
            finally { pool.Delock(c); }
        }

        [Fact]
        public void OptimisationIsSetAndRestoredThroughDirectConnection()
        {
            ProgressTraitment t = new ProgressTraitment();
            IDbConnection c = _Db.Pool.GetConnection(t);
            try
            {
                SqlDirectConnection direct = new SqlDirectConnection(_Db.Pool, c);
                // The direct connection wraps the given connection and hands back that same
                // object.
                Assert.Same(c, direct.GetConnection(t));
                // The third value passed to SetOptimisation shows up as join_collapse_limit 3, and
                // RestaureOptimisation brings it back to 8.
                direct.SetOptimisation(direct.GetConnection(t), 20, 3, 4);
                Assert.Equal("3", SQLDirectReader.Scalar(t, direct, "SHOW join_collapse_limit"));
                direct.RestaureOptimisation(c);
                Assert.Equal("8", SQLDirectReader.Scalar(t, direct, "SHOW join_collapse_limit"));
            }
            finally { _Db.Pool.Delock(c); }
        }
    }
}
