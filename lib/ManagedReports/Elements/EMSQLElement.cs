using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using LoadResources;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.Interfaces;
using TemplateObjet.API;

namespace ManagedReports.Elements
{
    /// <summary>
    /// Une brique SQL : une requête sur la base. Chaque {nom} de la requête est remplacé par la valeur de ce nom (celle de l'édition
    /// ou du rapport, par exemple le numéro du document imprimé), en littéral SQL entre apostrophes.
    /// </summary>
    public class EMSQLElement : EMElement, IRemoteFileDesc
    {
        static readonly Regex Jeton = new Regex(@"\{([A-Za-z_][A-Za-z0-9_]*)\}");

        /// <summary>La requête (SELECT).</summary>
        public string Requete = "";

        public static EMSQLElement FromXml(string Xml)
        {
            return Lire<EMSQLElement>(Xml);
        }

        /// <summary>La requête, ses {nom} remplacés par les valeurs ; un nom sans valeur est une erreur.</summary>
        internal string RequeteSQL(IDictionary<string, string> Valeurs)
        {
            return Jeton.Replace(Requete ?? "", m =>
            {
                string Valeur;
                if (Valeurs == null || !Valeurs.TryGetValue(m.Groups[1].Value, out Valeur) || Valeur == null)
                    throw new InvalidOperationException(LoadPack.StringFormat("La brique {0} attend la valeur « {1} », qui n'est pas donnée", this, m.Groups[1].Value));
                return "'" + FormatString.SqlEscape(Valeur) + "'";
            });
        }

        internal override DataTable Executer(ProgressTraitment Traitment, ISqlConnectionsPool Pool, EMElementLibrary Library, IDictionary<string, string> Valeurs)
        {
            DataTable Table = new DataTable(UID) { Locale = CultureInfo.InvariantCulture };
            SQLDirectReader.QuickSql(Traitment, Pool, RequeteSQL(Valeurs), Lecteur =>
            {
                for (int i = 0; i < Lecteur.FieldCount; i++)
                    Table.Columns.Add(Lecteur.GetName(i), Lecteur.GetFieldType(i));
                object[] Ligne = new object[Lecteur.FieldCount];
                while (Lecteur.Read())
                {
                    Traitment.CancelCheck();
                    Lecteur.GetValues(Ligne);
                    Table.Rows.Add(Ligne);
                }
            });
            return Table;
        }
    }
}
