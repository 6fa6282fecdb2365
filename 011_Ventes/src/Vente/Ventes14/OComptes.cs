/*
 * Builds a member's payment history for a sale date and keeps running counts and totals per
 * payment category while rows are added. CreateToMembre queries the member's credit notes,
 * credits, deposits, down payments and deferred cheques. It passes the result list to a static
 * handler through the reader's ContextData. The handler fills the list row by row and sorts it by
 * sale date, newest first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RepGestionSQL;
using RepCommon;

namespace Ventes
{
    public class OComptes : List<OCompte>
    {
        private DateTime _DateVte;
        /// <summary>
        /// These counters and totals are updated only by Add and reset only by Clear. The removal
        /// methods throw, so removing items through OComptes cannot leave the counters out of step
        /// with the list.
        /// </summary>
        private decimal _TotalCredit, _TotalAvoir, _TotalAcompte, _TotalArrhes, _TotalCheDifRestant;
        private int _NBAvoir, _NBCredit, _NBChequeDif, _NBAcompte, _NBArrhes;

        public int NBAcompte
        {
            get { return _NBAcompte; }
        }

        public int NBArrhes
        {
            get { return _NBArrhes; }
        }

        public decimal TotalAcompte
        {
            get { return _TotalAcompte; }
        }

        public decimal TotalArrhes
        {
            get { return _TotalArrhes; }
        }

        public decimal TotalCredit
        {
            get { return _TotalCredit; }
        }

        public decimal TotalAvoir
        {
            get { return _TotalAvoir; }
        }

        public decimal TotalCheDifRestant
        {
            get { return _TotalCheDifRestant; }
        }

        public int NBAvoir
        {
            get { return _NBAvoir; }
        }

        public int NBCredit
        {
            get { return _NBCredit; }
        }

        public int NBChequeDif
        {
            get { return _NBChequeDif; }
        }

        public OComptes(DateTime DateVte) { this._DateVte = DateVte; }


        /// <summary>
        /// The first matching category wins. The ExceptionJustificatif part of the flags is
        /// compared to Avoir, Credit, Acompte and Arrhes, and the ChequeDif bit is tested only when
        /// none of these match. An item in no category is listed but counted nowhere.
        /// </summary>
        public new void Add(OCompte OCompte)
        {
            base.Add(OCompte);
            if ((OCompte.ComportementReglement & ComportementReglement.ExceptionJustificatif) == ComportementReglement.Avoir)
            {
                _NBAvoir++;
                _TotalAvoir += OCompte.Rg;
            }
            else if ((OCompte.ComportementReglement & ComportementReglement.ExceptionJustificatif) == ComportementReglement.Credit)
            {
                _NBCredit++;
                _TotalCredit += OCompte.Rg;
            }
            else if ((OCompte.ComportementReglement & ComportementReglement.ExceptionJustificatif) == ComportementReglement.Acompte)
            {
                _NBAcompte++;
                _TotalAcompte += OCompte.Rg;
            }
            else if ((OCompte.ComportementReglement & ComportementReglement.ExceptionJustificatif) == ComportementReglement.Arrhes)
            {
                _NBArrhes++;
                _TotalArrhes += OCompte.Rg;
            }
            else if ((OCompte.ComportementReglement & ComportementReglement.ChequeDif) == ComportementReglement.ChequeDif)
            {
                _NBChequeDif++;
                // Every deferred cheque is counted, but its amount is added only if its remittance
                // date is after the sale date. A cheque with no date is loaded as MinValue and
                // never adds. For example, 50 due the week after the sale adds 50, while the same
                // cheque due before the sale only raises the count.
                if (OCompte.Date_dif > _DateVte) _TotalCheDifRestant += OCompte.Rg;
            }
        }

        /// <summary>
        /// Goes through Add so the counters are updated for each item.
        /// </summary>
        public new void AddRange(IEnumerable<OCompte> IOComptes)
        {
            foreach (OCompte OCompte in IOComptes)
            {
                Add(OCompte);
            }
        }

        public new void Clear()
        {
            base.Clear();
            // Totals and counts are reset with the list so they describe only what is added
            // afterwards.
            _TotalCredit = _TotalAvoir = _TotalCheDifRestant = _TotalAcompte = _TotalArrhes = 0;
            _NBAvoir = _NBCredit = _NBChequeDif = _NBArrhes = _NBAcompte = 0;
        }

        public new void RemoveRange(int index, int count)
        {
            throw new Exception("Fonction OComptes non supportée");
        }

        public new void RemoveAt(int index)
        {
            throw new Exception("Fonction OComptes non supportée");
        }

        public new void RemoveAll(Predicate<OCompte> pOCompte)
        {
            throw new Exception("Fonction OComptes non supportée");
        }

        public new void Remove(OCompte OCompte)
        {
            throw new Exception("Fonction OComptes non supportée");
        }

        public new void Sort()
        {
            base.Sort(new Comp());
        }

        // Triage de l'historique des comptes
        private class Comp : IComparer<OCompte>
        {
            public int Compare(OCompte x, OCompte y)
            {
                // The negated comparison orders by sale date, newest first.
                return -x.Date_Vte.CompareTo(y.Date_Vte);
            }
        }

        /// <summary>
        /// The member number is quoted by doubling single quotes, and null becomes an empty string.
        /// Rows are kept when the card belongs to the member, the payment flags masked by
        /// ExceptionJustificatif equal one of the four categories or have the ChequeDif bit, and
        /// the quarantine differs from the unlocked value.
        /// </summary>
        public static OComptes CreateToMembre(string No_Membre, DateTime DateVte, SQLDirectReader Source)
        {
            OComptes Result = new OComptes(DateVte);

            SQLDirectReader Reader = new SQLDirectReader(Source.SQLConnection,
                String.Format("SELECT e.date_vte, c.rg, r.type_reg, r.libelle, c.date_dif,r.flag " +
                "FROM modreg AS c LEFT JOIN ligvte as l USING(no_ligvte) LEFT JOIN carte as ca ON (ca.no_carte = l.no_carte) LEFT JOIN entvte as e ON (e.no_entvte = l.no_entvte) " +
                "LEFT JOIN reglement AS r USING(no_reglement) WHERE ca.no_membre = '{0}' AND " +
                "(r.flag & {1} IN('{2}', '{3}', '{4}', '{5}') OR  r.flag & {6} = '{6}') " +
                "AND c.quarantaine <> '{7}'",
                (No_Membre ?? "").Replace("'", "''"), 
                (int)ComportementReglement.ExceptionJustificatif,

                (int)(ComportementReglement.Avoir), (int)(ComportementReglement.Credit), 
                (int)(ComportementReglement.Arrhes), (int)(ComportementReglement.Acompte),
                (int)(ComportementReglement.ChequeDif), (int)Quarantaine.Deverrouiller));
            Reader.DatasTraitment += Compte_DatasTraitment;
            // The static handler gets its target list back from ContextData, so this must be set
            // before Execute.
            Reader.ContextData = Result;
            Reader.Execute(Source);
            return Result;
        }

        private static void Compte_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {

            OComptes Result = (OComptes)Reader.ContextData;

            while (SqlDataResult.DataReader.Read())
            {
                Reader.CancelCheck();
                OCompte Compte = new OCompte();
                // Column indexes follow the SELECT order: sale date, amount, payment type, label,
                // remittance date, flags.
                Compte.Date_Vte = SqlDataResult.DataReader.GetDateTime(0);
                Compte.Rg = SqlDataResult.DataReader.GetDecimal(1);
                Compte.Type_Reg = SqlDataResult.DataReader.GetString(2);
                Compte.Libelle = SqlDataResult.DataReader.GetString(3);
                if (!SqlDataResult.DataReader.IsDBNull(4)) Compte.Date_dif = SqlDataResult.DataReader.GetDateTime(4);
                else Compte.Date_dif = DateTime.MinValue;
                Compte.ComportementReglement = (ComportementReglement)SqlDataResult.DataReader.GetInt32(5); ;
                Result.Add(Compte);
            }
            // Sorted once after every row is read, not at each Add.
            Result.Sort();
        }
    }

    public class OCompte
    {
        public DateTime Date_Vte;
        public decimal Rg;
        public string Type_Reg;
        public string Libelle;
        public DateTime Date_dif;
        public ComportementReglement ComportementReglement;
    }
}
