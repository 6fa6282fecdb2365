/*
 * Holds one store with two independent priority/active pairs, E for receiving restocks and R for
 * writing orders, each with a readonly copy of its starting value. Only the full constructor sets
 * these copies. Libelle, Libelle_Societe, Ville, No_PrioMag and the _Orig fields are left out of
 * XML serialization. The two static comparisons sort stores by one priority and then by store code
 * read as a number.
 */
using System;

namespace norteRo.StockMini
{
    public class Magasin
    {
        public string No_Magasin;

        public string Code_Magasin;

        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public string Libelle;
        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public string Libelle_Societe;
        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public string Ville;

        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public string No_PrioMag;

        /// <summary>
        ///  Si le magasin doit recevoir des réapro
        /// </summary>
        public int PrioriteE;
        /// <summary>
        ///  si le magasin doit écrire une commande
        /// </summary>
        public int PrioriteR;
        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public readonly int PrioriteE_Orig;
        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public readonly int PrioriteR_Orig;

        public bool ActifE;
        public bool ActifR;
        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public readonly bool ActifE_Orig;
        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public readonly bool ActifR_Orig;

        /// <summary>
        /// Builds a new array on every call, in the order code, name, city, company.
        /// </summary>
        public object[] FormattedName
        {
            get { return new object[]{ Code_Magasin, Libelle, Ville, Libelle_Societe }; }
        }

        public override string ToString()
        {
            return Libelle;
        }

        /// <summary>
        /// Comparison for List.Sort: lower PrioriteE comes first, and 0 gets no special rank,
        /// unlike the supplier sort. On a tie, Code_Magasin is parsed with Convert.ToInt32, so "9"
        /// sorts before "10", a null code counts as 0, and a code that is not numeric throws
        /// FormatException.
        /// </summary>
        public static int SortByPrioriteE(Magasin x, Magasin y)
        {
            if (x.PrioriteE != y.PrioriteE)
            {
                if (x.PrioriteE < y.PrioriteE)
                    return -1;
                else if (x.PrioriteE > y.PrioriteE)
                    return 1;

                return 0;
            }

            if (Convert.ToInt32(x.Code_Magasin) < Convert.ToInt32(y.Code_Magasin))
                return -1;
            else if (Convert.ToInt32(x.Code_Magasin) > Convert.ToInt32(y.Code_Magasin))
                return 1;

            return 0;
        }

        /// <summary>
        /// Same rule as SortByPrioriteE, applied to PrioriteR.
        /// </summary>
        public static int SortByPrioriteR(Magasin x, Magasin y)
        {
            if (x.PrioriteR != y.PrioriteR)
            {
                if (x.PrioriteR < y.PrioriteR)
                    return -1;
                else if (x.PrioriteR > y.PrioriteR)
                    return 1;

                return 0;
            }

            if (Convert.ToInt32(x.Code_Magasin) < Convert.ToInt32(y.Code_Magasin))
                return -1;
            else if (Convert.ToInt32(x.Code_Magasin) > Convert.ToInt32(y.Code_Magasin))
                return 1;

            return 0;
        }

        public Magasin() { }

        /// <summary>
        /// Sets no priorities: PrioriteE, PrioriteR and their originals stay 0, ActifE and ActifR
        /// stay false, and No_PrioMag stays null.
        /// </summary>
        public Magasin(string no_magasin, string code_magasin, string libelle, string societe, string ville) 
        {
            No_Magasin = no_magasin;
            Code_Magasin = code_magasin;
            Libelle = libelle;
            Libelle_Societe = societe;
            Ville = ville;
        }

        /// <summary>
        /// Copies each priority and active flag into both the editable field and its readonly
        /// original, so later edits can be compared with the starting state.
        /// </summary>
        public Magasin(string no_magasin, string code_magasin, string libelle, string societe, string ville, string no_prio_mag, int prioE, int prioR, bool ActifE, bool ActifR)
        {
            No_Magasin = no_magasin;
            Code_Magasin = code_magasin;
            Libelle = libelle;
            Libelle_Societe = societe;
            Ville = ville;
            No_PrioMag = no_prio_mag;
            PrioriteE = prioE;
            PrioriteE_Orig = prioE;

            PrioriteR = prioR;
            PrioriteR_Orig = prioR;

            this.ActifE = ActifE;
            this.ActifR = ActifR;

            ActifE_Orig = ActifE;
            ActifR_Orig = ActifR;
        }
    }
}
