/*
 * Loads one company row from the societe table and exposes its name, address lines, country number
 * and entity revision number. The constructor sets the replication settings, NewClass binds the
 * single table through Ref_Societe, and LoadFromSocietes narrows the load to one company number.
 * ListCheckData reports a missing name as error 1 and a missing country as error 2. Ref_Societe
 * makes quarantaine and no_rev_entite read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>
    /// Metier Société : la société (entité juridique) à laquelle appartiennent des magasins, avec son adresse et la révision
    /// d'entité (rev_entite) qui fige ses mentions légales pour les factures.
    /// </summary>
    public class MetierSociete : CMetier
    {
        private TClassTable _Societes;

        public MetierSociete()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Societes = new TClassTable(Parent, new Ref_Societe(), ContexteCMetier);
            return new TClassTable[] { _Societes };
        }

        #region Get
        /// <summary>
        /// Each string getter returns "" when the column is null or not a string.
        /// </summary>
        public string GetSocietesNom() { return _Societes["nom"] as string ?? ""; }
        public string GetSocietesAdresse1() { return _Societes["adresse1"] as string ?? ""; }
        public string GetSocietesAdresse2() { return _Societes["adresse2"] as string ?? ""; }
        public string GetSocietesAdresse3() { return _Societes["adresse3"] as string ?? ""; }
        public string GetSocietesCodePostal() { return _Societes["code_postal"] as string ?? ""; }
        public string GetSocietesVille() { return _Societes["ville"] as string ?? ""; }
        /// <summary>
        /// The column is unboxed directly, so a null no_pays throws. Unlike the string getters,
        /// there is no fallback value, which is why ListCheckData checks this column separately.
        /// </summary>
        public long GetSocietesNoPays() { return (long)_Societes["no_pays"]; }
        /// <summary>La révision d'entité en vigueur de la société (mentions légales figées à la dernière modification).</summary>
        public long GetSocietesNoRevEntiter() { return (long)_Societes["no_rev_entite"]; }
        #endregion

        /// <summary>
        /// Metier Société
        /// </summary>
        public static MetierSociete LoadFromSocietes(ContexteMetier Contexte, string No_Societe)
        {
            long NoSociete;
            // The number is re-formatted from the parsed long before it reaches the SQL. For
            // example, "007" gives 7, and text that does not parse gives NULL, which matches no
            // row.
            string SqlNoSociete = long.TryParse(No_Societe, NumberStyles.Integer, CultureInfo.InvariantCulture, out NoSociete) ? NoSociete.ToString(CultureInfo.InvariantCulture) : "NULL";
            MetierSociete Metier = new MetierSociete();
            Metier.Load(Contexte, new ChampWhere("societe", string.Format("societe.no_societe = {0}", SqlNoSociete)));
            return Metier;
        }

        [ErreurAttribut(@"1 : Nom de la société non défini
                         2 : Pays non défini")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (string.IsNullOrEmpty(GetSocietesNom())) Erreurs.Add(1);
            // This tests the raw column rather than calling GetSocietesNoPays, because that getter
            // would throw on null instead of reporting error 2.
            if (_Societes["no_pays"] == null) Erreurs.Add(2);
            return Erreurs;
        }

        private class Ref_Societe : TRefTable
        {
            public Ref_Societe() : base("societe")
            {
                EvConstruction += (sender, e) =>
                {
                    // Both columns are forced to read-only, so no_rev_entite can be read here but
                    // not written through this object.
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine", "no_rev_entite");
                };
            }
        }
    }
}
