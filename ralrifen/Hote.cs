using System;
using System.Data;
using System.IO;
using LoadResources;
using logger;
using NetworkLayer.Utilitaires;
using RepGestionSQL;
using TemplateObjet;

namespace Ralrifen
{
    /// <summary>
    /// L'hôte du programme : ouvre le pool de connexions sur la base, et sur une base qui ne les a pas,
    /// crée les tables du fichier schema.sql livré avec le programme, et les modèles d'impression (Modeles/) qu'elle n'a pas.
    /// </summary>
    public static partial class Hote
    {
        public const string BaseParDefaut = "postgresql://ralrifen:ralrifen@localhost:5432/ralrifen";
        public const int ConnexionsMax = 8;

        public static string FichierSchema
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"); }
        }

        /// <summary>Ouvre le pool sur l'adresse donnée et fait la connexion originale (version, schéma, InternalDatas).</summary>
        public static SqlConnectionsPool OuvrirBase(string url, ProgressTraitment traitment)
        {
            SqlConnectionsPool pool = new SqlConnectionsPool();
            pool.MaxConcurrentConnect = ConnexionsMax;
            pool.PrepareOriginalSqlConnection += PreparerBase;
            pool.OriginalSqlConnection += ConstruireListeTable;
            pool.DbURL = new VNWURL(url);
            using (traitment.Logs.Do(LoadPack.StringFormat("Connexion à la base {0}", pool.DbURL.ToSecureString())))
            {
                IDbConnection connexion = pool.GetConnection(traitment);
                pool.Delock(connexion);
                ImporterModeles(pool, traitment);
            }
            if (!pool.Is_SGBDM_Updated)
                traitment.Logs.Warning(LoadPack.StringFormat("Le serveur PostgreSQL {0} est plus ancien que la version conseillée {1}", pool.Version_Actuelle, pool.Version_A_Avoir));
            traitment.Logs.Info(LoadPack.StringFormat("Base ouverte : {0}, PostgreSQL {1}, NUR {2}, {3} tables", pool.DbURL.ToSecureString(), pool.Version_Actuelle, pool.BDD_NUR, pool.BaseSchema.Count));
            return pool;
        }

        static void PreparerBase(SqlConnectionsPool pool, SqlConnectionsPool.OriginalSqlConnectionEventArgs e)
        {
            pool.AssureInternalConfigTableExists(e.ConnectionTraitment, e.SqlConnection);
            using (IDbCommand cmd = e.SqlConnection.CreateCommand())
            {
                cmd.CommandText = File.ReadAllText(FichierSchema);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
