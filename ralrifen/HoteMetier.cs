using System.Data;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;

namespace Ralrifen
{
    /// <summary>Les objets métier sur la base ouverte : la structure des tables (ListeTable) et le contexte métier.</summary>
    public static partial class Hote
    {
        /// <summary>À chaque connexion originale du pool : (re)construit ListeTable.TableRefGeneral à partir du schéma lu.</summary>
        static void ConstruireListeTable(SqlConnectionsPool pool, SqlConnectionsPool.OriginalSqlConnectionEventArgs e)
        {
            ListeTable.Charger(pool.BaseSchema, e.SqlConnection);
        }

        /// <summary>Le contexte métier sur le pool : celui que reçoivent les plugins, les tâches et les écrans.</summary>
        public static ContexteMetier OuvrirContexte(ISqlConnectionsPool pool, ProgressTraitment traitment)
        {
            return new ContexteMetier(traitment, pool);
        }
    }
}
