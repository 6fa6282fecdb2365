using RepCommon;
using RepGestionSQL;

namespace Ralrifen
{
    /// <summary>Les objets métier sur la base ouverte : la structure des tables (ListeTable).</summary>
    public static partial class Hote
    {
        /// <summary>À chaque connexion originale du pool : (re)construit ListeTable.TableRefGeneral à partir du schéma lu.</summary>
        static void ConstruireListeTable(SqlConnectionsPool pool, SqlConnectionsPool.OriginalSqlConnectionEventArgs e)
        {
            ListeTable.Charger(pool.BaseSchema, e.SqlConnection);
        }
    }
}
