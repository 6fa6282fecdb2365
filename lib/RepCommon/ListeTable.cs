using System;
using System.Collections.Generic;
using System.Data;

namespace RepCommon
{
    /// <summary>Structure d'un champ d'une table pour les objets métier : type, taille, clé, lecture / écriture.</summary>
    public class TClassChampStruct
    {
        public enum TypeDeChamps { Int, Decimal, Date, String, DateHeure, Double, NumericArray, Autre }

        public string Champ;
        /// <summary>Le numéro interne de la table : la colonne no_&lt;table&gt;.</summary>
        public bool ClePrimaire;
        /// <summary>Le champ fait partie d'une contrainte UNIQUE : il est toujours écrit (insertion ou mise à jour).</summary>
        public bool UseCleUnique;
        public TypeRW TypeChamp { get; set; }
        public TypeDeChamps Type;
        /// <summary>Longueur maximale des textes (0 : sans limite).</summary>
        public int Taille;

        public TClassChampStruct Clone()
        {
            return (TClassChampStruct)MemberwiseClone();
        }
    }

    /// <summary>
    /// La structure des champs de chaque table de la base, lue dans son schéma. TableRefGeneral est (re)construite
    /// par l'hôte à chaque connexion originale du pool ; chaque objet métier en prend une copie par alias (CloneChamp).
    /// </summary>
    public class ListeTable
    {
        public static ListeTable TableRefGeneral;

        readonly Dictionary<string, Dictionary<string, TClassChampStruct>> _Tables =
            new Dictionary<string, Dictionary<string, TClassChampStruct>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Copie des champs de la table, dans l'ordre de ses colonnes (vide pour une table inconnue).</summary>
        public Dictionary<string, TClassChampStruct> CloneChamp(string Table)
        {
            Dictionary<string, TClassChampStruct> Result = new Dictionary<string, TClassChampStruct>();
            Dictionary<string, TClassChampStruct> Champs;
            if (Table != null && _Tables.TryGetValue(Table.Trim(), out Champs))
                foreach (TClassChampStruct Champ in Champs.Values)
                    Result.Add(Champ.Champ, Champ.Clone());
            return Result;
        }

        /// <summary>Construit TableRefGeneral à partir du schéma lu par le pool et des contraintes UNIQUE de la base.</summary>
        public static ListeTable Charger(InfoTables Schema, IDbConnection Connexion)
        {
            HashSet<string> Uniques = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (IDbCommand Cmd = Connexion.CreateCommand())
            {
                Cmd.CommandText = "SELECT k.table_name, k.column_name FROM information_schema.table_constraints c " +
                    "JOIN information_schema.key_column_usage k ON k.constraint_schema = c.constraint_schema " +
                    "AND k.constraint_name = c.constraint_name AND k.table_name = c.table_name " +
                    "WHERE c.constraint_type = 'UNIQUE' AND c.table_schema = current_schema()";
                using (IDataReader R = Cmd.ExecuteReader())
                    while (R.Read()) Uniques.Add(R.GetString(0) + "." + R.GetString(1));
            }

            ListeTable Liste = new ListeTable();
            foreach (InfoTable Table in Schema.Values)
            {
                Dictionary<string, TClassChampStruct> Champs = new Dictionary<string, TClassChampStruct>();
                foreach (DescriptionChamp Desc in Table.Champs.Values)
                {
                    TClassChampStruct.TypeDeChamps Type = TypeDe(Desc.TypeSQL);
                    Champs.Add(Desc.Nom, new TClassChampStruct
                    {
                        Champ = Desc.Nom,
                        ClePrimaire = string.Equals(Desc.Nom, "no_" + Table.Nom, StringComparison.OrdinalIgnoreCase),
                        UseCleUnique = Uniques.Contains(Table.Nom + "." + Desc.Nom),
                        TypeChamp = TypeRW.Lu_Ecrit,
                        Type = Type,
                        Taille = Type == TClassChampStruct.TypeDeChamps.String ? Desc.Taille : 0,
                    });
                }
                Liste._Tables[Table.Nom] = Champs;
            }
            TableRefGeneral = Liste;
            return Liste;
        }

        static TClassChampStruct.TypeDeChamps TypeDe(string TypeSQL)
        {
            switch (TypeSQL)
            {
                case "smallint": case "integer": case "bigint": return TClassChampStruct.TypeDeChamps.Int;
                case "numeric": return TClassChampStruct.TypeDeChamps.Decimal;
                case "real": case "double precision": return TClassChampStruct.TypeDeChamps.Double;
                case "date": return TClassChampStruct.TypeDeChamps.Date;
                case "character varying": case "character": case "text": return TClassChampStruct.TypeDeChamps.String;
                case "ARRAY": return TClassChampStruct.TypeDeChamps.NumericArray;
                default:
                    return TypeSQL != null && TypeSQL.StartsWith("timestamp") ? TClassChampStruct.TypeDeChamps.DateHeure : TClassChampStruct.TypeDeChamps.Autre;
            }
        }
    }
}
