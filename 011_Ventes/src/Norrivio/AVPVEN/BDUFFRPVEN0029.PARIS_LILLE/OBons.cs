/*
 * Loads a member's vouchers in one currency for a sale date and keeps them ordered by validity
 * date, latest first. CreateToMembre builds the query and attaches a handler that turns each row
 * into an OBon, adds it to the result and sorts the list once every row is read. The list accepts
 * additions and Clear but refuses removals.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RepGestionSQL;
using TemplateObjet;
using RepCommon;

namespace Ventes
{
    public class OBons : List<OBon>
    {
        private DateTime _DateVte;

        public OBons(DateTime DateVte) { this._DateVte = DateVte; }

        public new void Add(OBon OBon)
        {
            base.Add(OBon);
        }

        public new void AddRange(IEnumerable<OBon> IOBons)
        {
            foreach (OBon OBon in IOBons)
            {
                Add(OBon);
            }
        }

        public new void Clear()
        {
            base.Clear();
        }

        /// <summary>
        /// Removal throws; only Clear empties the list. Because these members hide the
        /// List&lt;OBon&gt; ones, they apply only when called through an OBons reference.
        /// </summary>
        public new void RemoveRange(int index, int count)
        {
            throw new Exception("Fonction OBons non supportée");
        }

        public new void RemoveAt(int index)
        {
            throw new Exception("Fonction OBons non supportée");
        }

        public new void RemoveAll(Predicate<OBon> OBon)
        {
            throw new Exception("Fonction OBons non supportée");
        }

        public new void Remove(OBon OBon)
        {
            throw new Exception("Fonction OBons non supportée");
        }

        public new void Sort()
        {
            base.Sort(new Comp());
        }

        /// <summary>
        /// Both strings are quoted by doubling single quotes, and a null member or currency becomes
        /// an empty string. The query keeps rows with n_retour at 0, issued on or before the sale
        /// date, with a quarantine different from the unlocked value, and with no validity date or
        /// one no earlier than a month before the sale date. A voucher whose validity ended a few
        /// weeks before the sale is therefore still listed.
        /// </summary>
        public static OBons CreateToMembre(string No_Membre, DateTime DateVte, string No_Monnaies, SQLDirectReader Source)
        {
            OBons Result = new OBons(DateVte);

            SQLDirectReader DirectReader = new SQLDirectReader(Source.SQLConnection,
                String.Format("SELECT c.code, b.montant, b.type_bon, b.date_validite, b.date_emis " +
                "FROM bon AS b LEFT JOIN code AS c ON(c.no_code = b.no_code) WHERE b.no_membre = '{0}' AND b.quarantaine <> '{1}' AND " +
                "(b.date_validite IS NULL OR b.date_validite >= '{4}') AND b.date_emis <= '{2}' AND b.n_retour = 0 AND b.no_monnaies = '{3}'", (No_Membre ?? "").Replace("'", "''"), (int)Quarantaine.Deverrouiller, RepCommon.StringSQL.FormatSQLDate(DateVte), (No_Monnaies ?? "").Replace("'", "''")
                , RepCommon.StringSQL.FormatSQLDate(DateVte.AddMonths(-1))
                ));
            DirectReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    OBon Compte = new OBon();
                    Compte.Code = SqlDataResult.DataReader.GetString(0).Trim();
                    Compte.Montant = SqlDataResult.DataReader.GetDecimal(1);
                    Compte.TypeBon = (TType_Bon)SqlDataResult.DataReader.GetInt32(2);
                    // A null validity keeps the MaxValue default of Date_Validite, so such
                    // vouchers sort ahead of every dated one.
                    if (!SqlDataResult.DataReader.IsDBNull(3)) Compte.Date_Validite = SqlDataResult.DataReader.GetDateTime(3);
                    Compte.Date_Emis = SqlDataResult.DataReader.GetDateTime(4);
                    Result.Add(Compte);
                }
                Result.Sort();
            };
            DirectReader.Execute(Source);
            return Result;
        }
        // Triage des bons
        private class Comp : IComparer<OBon>
        {
            public int Compare(OBon x, OBon y)
            {
                // The negated comparison gives descending order: MaxValue first, then the latest
                // validity dates.
                return -x.Date_Validite.CompareTo(y.Date_Validite);
            }
        }
    }

    public class OBon
    {
        public DateTime Date_Emis;
        public decimal Montant;
        public string Code;
        public DateTime Date_Validite = DateTime.MaxValue;
        public TType_Bon TypeBon;
    }
}
