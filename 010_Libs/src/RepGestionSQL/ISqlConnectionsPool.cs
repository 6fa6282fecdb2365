using System.Data;
using RepCommon;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>Un fournisseur de connexions SQL : le pool (SqlConnectionsPool) ou une connexion seule (SqlDirectConnection).</summary>
    public interface ISqlConnectionsPool
    {
        InfoTables BaseSchema { get; }
        int ExclusiveLockProgress { get; }
        SqlMaintenanceOperation ExclusiveLockReason { get; }
        StringSQL.BaseType TypeBase { get; }
        IDbConnection GetConnection(ProgressTraitment ConnectTraitment);
        IDbConnection GetConnection(ProgressTraitment ConnectTraitment, int TimeOut);
        void Delock(IDbConnection Connection);
        void CloseConnections(ProgressTraitment closeTraitment);
        void Close(IDbConnection SqlConnection);
        void SetOptimisation(IDbConnection SqlConnection, int geqo_threshold, int join_collapse_limit, int from_collapse_limit);
        void RestaureOptimisation(IDbConnection SqlConnection);
    }

    /// <summary>Marque les fournisseurs qui tiennent eux-mêmes leurs connexions.</summary>
    public interface ISqlConnectionsPoolPrimaire
    {
    }

    /// <summary>Marque les objets qui exécutent du SQL sur une connexion prise à un pool.</summary>
    public interface ISqlConnectionUser
    {
        IDbConnection SQLConnection { get; }
    }

    public enum TypeQuery
    {
        Query,
        NonQuery,
        Scalar,
        SCALAR = Scalar,
    }
}
