/*
 * Holds one supplier with a priority and an active flag that can be edited, and sorts suppliers by
 * that priority. The readonly _Orig fields are set only in the constructors, so they keep the
 * values given at creation while Priorite and Actif change. Nom, No_PrioFourn and the _Orig fields
 * are marked NonSerialized and XmlIgnore, so XML serialization writes only the number, Priorite,
 * Actif and Franco.
 */
using System;

namespace norteRo.StockMini
{
    /// <summary>
    ///  Contient les informations sur un fournisseur
    /// </summary>
    public class Fournisseur
    {
        public string No_Fournisseur;

        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public string Nom;

        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public string No_PrioFourn;
        /// <summary>
        ///  Permet d'ordonnancer les fournisseurs par priorité
        /// </summary>
        public int Priorite;
        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public readonly int Priorite_Orig;

        /// <summary>
        ///  Si le fournisseur doit écrire une commande 
        /// </summary>
        public bool Actif;
        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        public readonly bool Actif_Orig;

        public readonly decimal Franco;

        /// <summary>
        /// Comparison for List.Sort: a priority of 0 ranks after any nonzero priority, otherwise
        /// lower values come first; for example 3 and 0 give 3 first, and 1 and 3 give 1 first.
        /// Equal priorities fall back to a case-insensitive comparison of Nom.
        /// </summary>
        public static int SortByPriorite(Fournisseur x, Fournisseur y)
        {
            if (x.Priorite != y.Priorite)
            {
                if ((x.Priorite < y.Priorite && x.Priorite != 0) || y.Priorite == 0)
                    return -1;
                else if (x.Priorite > y.Priorite || x.Priorite == 0)
                    return 1;
            }

            if (string.Compare(x.Nom, y.Nom, true) < 0)
                return -1;
            else if (string.Compare(x.Nom, y.Nom, true) > 0)
                return 1;

            return 0;
        }

        public Fournisseur() { }

        public Fournisseur(string no_fournisseur, string nom, string no_prio_fourn, int priorite, bool Actif, decimal Franco)
        {
            No_Fournisseur = no_fournisseur;
            Nom = nom;
            No_PrioFourn = no_prio_fourn;
            Priorite = priorite;
            Priorite_Orig = priorite;

            Actif_Orig = Actif;
            this.Actif = Actif;

            this.Franco = Franco;
        }

        /// <summary>
        /// Gives priority 0, so this supplier sorts after any prioritised one, and makes it active
        /// with an empty name.
        /// </summary>
        public Fournisseur(string no_fournisseur, decimal Franco) 
        {
            No_Fournisseur = no_fournisseur;
            Nom = "";
            No_PrioFourn = "";
            Priorite = 0;
            Priorite_Orig = 0;

            Actif_Orig = true;
            Actif = true;

            this.Franco = Franco;
        }
    }
}
