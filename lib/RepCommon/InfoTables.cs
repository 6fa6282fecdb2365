using System;
using System.Collections.Generic;
using System.Data;

namespace RepCommon
{
    /// <summary>Description d'une colonne lue dans information_schema.</summary>
    public class DescriptionChamp
    {
        public string Nom;
        /// <summary>Type PostgreSQL (data_type de information_schema.columns).</summary>
        public string TypeSQL;
        /// <summary>Longueur maximale des textes, précision des numériques, 0 sinon.</summary>
        public int Taille;
        public bool Nullable;
    }

    public class InfoChamps : Dictionary<string, DescriptionChamp>
    {
        public InfoChamps() : base(StringComparer.OrdinalIgnoreCase) { }

        public DescriptionChamp ReturnObject(string champ)
        {
            DescriptionChamp d;
            return TryGetValue(champ, out d) ? d : null;
        }
    }

    /// <summary>Description d'une table : ses colonnes dans l'ordre.</summary>
    public class InfoTable
    {
        public string Nom;
        public readonly InfoChamps Champs = new InfoChamps();
    }

    /// <summary>Le schéma de la base : les tables du schéma courant et leurs colonnes.</summary>
    public class InfoTables : Dictionary<string, InfoTable>
    {
        public InfoTables() : base(StringComparer.OrdinalIgnoreCase) { }

        public InfoTable ReturnObject(string table)
        {
            InfoTable t;
            return TryGetValue(table, out t) ? t : null;
        }

        /// <summary>
        /// La longueur maximale des textes de la colonne (varchar(n) : n) ; int.MaxValue pour une colonne sans limite (text),
        /// absente ou qui n'est pas un texte.
        /// </summary>
        public int TailleTextField(string table, string champ)
        {
            InfoTable t = ReturnObject(table);
            DescriptionChamp c = t == null ? null : t.Champs.ReturnObject(champ);
            if (c == null || c.Taille <= 0 || (c.TypeSQL ?? "").IndexOf("char", StringComparison.OrdinalIgnoreCase) < 0) return int.MaxValue;
            return c.Taille;
        }

        /// <summary>Lit le schéma par la connexion (ouverte) donnée.</summary>
        public static InfoTables GetShema(IDbConnection connection)
        {
            InfoTables result = new InfoTables();
            using (IDbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT c.table_name, c.column_name, c.data_type, " +
                    "COALESCE(c.character_maximum_length, c.numeric_precision, 0), c.is_nullable " +
                    "FROM information_schema.columns c JOIN information_schema.tables t " +
                    "ON t.table_schema = c.table_schema AND t.table_name = c.table_name " +
                    "WHERE c.table_schema = current_schema() AND t.table_type = 'BASE TABLE' " +
                    "ORDER BY c.table_name, c.ordinal_position";
                using (IDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string nom = r.GetString(0);
                        InfoTable table = result.ReturnObject(nom);
                        if (table == null) result.Add(nom, table = new InfoTable { Nom = nom });
                        DescriptionChamp champ = new DescriptionChamp
                        {
                            Nom = r.GetString(1),
                            TypeSQL = r.GetString(2),
                            Taille = Convert.ToInt32(r.GetValue(3)),
                            Nullable = r.GetString(4) == "YES",
                        };
                        table.Champs[champ.Nom] = champ;
                    }
                }
            }
            return result;
        }
    }
}
