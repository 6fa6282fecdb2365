using System;
using RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Ralrifen.Tests
{
    /// <summary>La base de test, ouverte une fois par l'hôte du programme (RALRIFEN_DB, sinon la base par défaut).</summary>
    public class DbFixture : IDisposable
    {
        public readonly string Url = Environment.GetEnvironmentVariable("RALRIFEN_DB") ?? Hote.BaseParDefaut;
        public readonly SqlConnectionsPool Pool;

        public DbFixture()
        {
            Pool = Hote.OuvrirBase(Url, new ProgressTraitment());
        }

        public void Dispose()
        {
            Pool.CloseConnections(new ProgressTraitment());
        }
    }

    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DbFixture> { }
}
