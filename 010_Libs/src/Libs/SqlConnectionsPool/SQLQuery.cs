/*
 * Describes one SQL statement: its text, a numeric UID, the execution type that SQLDirectReader
 * and SQLReaderResult switch on, and a title and explanation that default to translated texts.
 * GetQueriesForWhere splits a long list of values into several queries, each filtering on an IN
 * list of bounded size.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TemplateObjet.API;

namespace RepGestionSQL
{
    public class SQLQuery
    {
        public readonly Int32 UID;
        public virtual string Query { get { return _Query; } }
        private readonly string _Query = "";
        /// <summary>
        /// Public and mutable; constructors without a type leave it at Query, so the statement is
        /// read through a data reader.
        /// </summary>
        public TypeQuery Type = TypeQuery.Query;
        /// <summary>
        /// Title and Explain copy the static defaults when an instance is built, so ReloadTitles
        /// affects only queries created after it runs. Constructors given a title or explanation
        /// overwrite these values.
        /// </summary>
        public readonly string Title = DefaultQueryTitle;
        public readonly string Explain = DefaultQueryExplain;

        public static void ReloadTitles()
        {
            DefaultQueryTitle = LoadResources.LoadPack.Translate("Collecte et traitement d'informations");
            DefaultQueryExplain = LoadResources.LoadPack.Translate("Le programme explore votre base de données afin de collecter toutes les informations nécessaires puis les mets en forme, veuillez patienter...");
        }

        /// <summary>
        /// Fills the defaults before any instance initialiser reads them.
        /// </summary>
        static SQLQuery()
        {
            ReloadTitles();
        }

        private static string DefaultQueryTitle;
        private static string DefaultQueryExplain;

        public SQLQuery(Int32 UID, string Query)
        {
            this.UID = UID;
            _Query = Query;
        }

        public SQLQuery(Int32 UID, TypeQuery Type, string Query)
        {
            this.UID = UID;
            _Query = Query;
            this.Type = Type;
        }

        public SQLQuery(Int32 UID, TypeQuery Type, string Query, string Title)
        {
            this.UID = UID;
            _Query = Query;
            this.Type = Type;
            this.Title = Title;
        }

        public SQLQuery(Int32 UID, TypeQuery Type, string Query, string Title, string Explain)
        {
            this.UID = UID;
            _Query = Query;
            this.Type = Type;
            this.Title = Title;
            this.Explain = Explain;
        }

        public SQLQuery(Int32 UID, string Query, string Title)
        {
            this.UID = UID;
            _Query = Query;
            this.Title = Title;
        }

        public SQLQuery(Int32 UID, string Query, string Title, string Explain)
        {
            this.UID = UID;
            _Query = Query;
            this.Title = Title;
            this.Explain = Explain;
        }

        public override string ToString()
        {
            return Query;
        }

        /// <summary>
        /// Query is a format string whose {0} receives the clause. With WhereField id and values 1
        /// and 2, "SELECT * FROM t WHERE {0}" becomes "SELECT * FROM t WHERE id IN ('1','2')". Each
        /// value goes through Convert.ToString and SqlEscape and is quoted. No values yields an
        /// empty array.
        /// </summary>
        public static SQLQuery[] GetQueriesForWhere(string Query, string WhereField, IEnumerable<object> PossiblesValues)
        {
            List<SQLQuery> outSqlQueries = new List<SQLQuery>();

            int QueryLength = Query.Length;

            StringBuilder WhereBuild = new StringBuilder();
            foreach (object WhereValue in PossiblesValues)
            {
                if (WhereBuild.Length == 0)
                {
                    WhereBuild.Append(WhereField);

                    WhereBuild.Append(" IN (");
                    WhereBuild.Append("'");
                    WhereBuild.Append(FormatString.SqlEscape(Convert.ToString(WhereValue)));
                    WhereBuild.Append("'");
                }
                else
                {
                    WhereBuild.Append(",'");
                    WhereBuild.Append(FormatString.SqlEscape(Convert.ToString(WhereValue)));
                    WhereBuild.Append("'");
                }
                // Once the clause passes 10000 characters it is closed and emitted as its own
                // query, and a new clause starts. Each query but the last therefore holds a clause
                // just over 10000 characters.
                if (WhereBuild.Length > 10000)
                {
                    WhereBuild.Append(")");
                    outSqlQueries.Add(new SQLQuery(0, string.Format(Query, WhereBuild.ToString())));
                    WhereBuild = new StringBuilder();
                }
            }
            // A bare ")" means no values are pending, either because none were given or because
            // the last batch was already emitted, so no query is added.
            WhereBuild.Append(")");
            if (WhereBuild.ToString() != ")")
            {
                outSqlQueries.Add(new SQLQuery(0, string.Format(Query, WhereBuild.ToString())));
            }

            return outSqlQueries.ToArray();
        }
    }
}
