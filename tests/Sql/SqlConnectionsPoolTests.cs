using System.Data;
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

        [Fact]
        public void OpeningTheBaseChecksTheServerVersionAndLoadsTheSchema()
        {
            Assert.True(_Db.Pool.Connected);
            Assert.True(_Db.Pool.Is_SGBDM_Updated);
            Assert.True(_Db.Pool.Version_Actuelle >= _Db.Pool.Version_A_Avoir);
            Assert.NotNull(_Db.Pool.BaseSchema.ReturnObject("ressource_data"));
            Assert.Equal("bytea", _Db.Pool.BaseSchema.ReturnObject("ressource_data").Champs.ReturnObject("data").TypeSQL);
        }
    }
}
