using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using logger;
using NetworkLayer.Utilitaires;
using Npgsql;

namespace RepCommon
{
    /// <summary>Formatage des valeurs SQL (littéraux PostgreSQL) et création des connexions.</summary>
    public static partial class StringSQL
    {
        public enum BaseType { POSTGRESQL }

        public enum SqlCommonError { Unknown, CANCELLED, RelationUnknown, UniqueViolation, ConnectionFailure }

        const int DefaultPostgreSQLPort = 5432;

        /// <summary>Le type de base désigné par l'adresse (seul PostgreSQL est servi).</summary>
        public static BaseType GetConnectionType(VNWURL url)
        {
            string scheme = (url.Scheme ?? "").ToLowerInvariant();
            if (scheme == "" || scheme == "postgresql" || scheme == "postgres" || scheme == "pgsql")
                return BaseType.POSTGRESQL;
            throw new NotSupportedException(string.Format("Type de base de données inconnu : {0}", url.Scheme));
        }

        /// <summary>Une connexion (non ouverte) vers la base désignée par l'adresse.</summary>
        public static IDbConnection CreateConnection(VNWURL url)
        {
            GetConnectionType(url);
            if (string.IsNullOrEmpty(url.Host)) throw new UEG_Exception(33554570);
            NpgsqlConnectionStringBuilder sb = new NpgsqlConnectionStringBuilder();
            sb.Host = url.Host;
            sb.Port = url.Port > 0 ? url.Port : DefaultPostgreSQLPort;
            if (!string.IsNullOrEmpty(url.User)) sb.Username = url.User;
            if (!string.IsNullOrEmpty(url.Password)) sb.Password = url.Password;
            if (!string.IsNullOrEmpty(url.Path)) sb.Database = url.Path;
            sb.Pooling = false;
            return new NpgsqlConnection(sb.ConnectionString);
        }

        /// <summary>Classe l'erreur du serveur d'après son code SQLSTATE.</summary>
        public static SqlCommonError GetSqlCommonError(DbException e)
        {
            PostgresException pe = e as PostgresException;
            if (pe == null) return e is NpgsqlException ? SqlCommonError.ConnectionFailure : SqlCommonError.Unknown;
            switch (pe.SqlState)
            {
                case "57014": return SqlCommonError.CANCELLED;
                case "42P01": return SqlCommonError.RelationUnknown;
                case "23505": return SqlCommonError.UniqueViolation;
                default: return SqlCommonError.Unknown;
            }
        }

        /// <summary>Double les apostrophes d'un texte destiné à un littéral entre apostrophes.</summary>
        public static string AddSlash(string texte)
        {
            return texte == null ? "" : texte.Replace("'", "''");
        }

        public static string FormatSQLDate(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string FormatSQLDateTime(DateTime date)
        {
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public static DateTime FromSQLDateTime(string texte)
        {
            return DateTime.Parse(texte, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
        }

        public static string FormatSQLDecimal(decimal valeur)
        {
            return valeur.ToString(CultureInfo.InvariantCulture);
        }

        public static string FormatSQLDouble(double valeur)
        {
            return valeur.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>Un tableau numérique en littéral PostgreSQL : '{1,2,3}'.</summary>
        public static string FormatSQLNumericArray(Array valeurs)
        {
            StringBuilder sb = new StringBuilder("'{");
            bool first = true;
            foreach (object v in valeurs)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(v == null ? "NULL" : Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            return sb.Append("}'").ToString();
        }

        /// <summary>La liste des valeurs séparées par des virgules, pour un IN(...).</summary>
        public static string GenerationIN(IEnumerable valeurs)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object v in valeurs)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            return sb.Length == 0 ? "NULL" : sb.ToString();
        }

        /// <summary>La liste des textes entre apostrophes (échappées) séparés par des virgules, pour un IN(...).</summary>
        public static string GenerationINCote(IEnumerable valeurs)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object v in valeurs)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append('\'').Append(AddSlash(Convert.ToString(v, CultureInfo.InvariantCulture))).Append('\'');
            }
            return sb.Length == 0 ? "NULL" : sb.ToString();
        }

        /// <summary>Un nombre décimal lu en texte dans la base ("" ou NULL : 0).</summary>
        public static decimal SQLToDecimal(string texte)
        {
            if (string.IsNullOrWhiteSpace(texte)) return 0M;
            return decimal.Parse(texte.Trim(), NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Un numéro interne (ou un code tiré d'un compteur) tel qu'on le montre : le nœud de la base (bits 0 à 13)
        /// puis le compteur (bits 14 et plus), "NUR-000000". Un texte qui n'est pas un numéro est rendu tel quel.
        /// </summary>
        public static string FormatNoInterne(string no)
        {
            long valeur;
            if (!long.TryParse((no ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out valeur)) return no;
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1:000000}", valeur & 16383, valeur >> 14);
        }
    }
}
