/*
 * Loads one country row from the pays table and gives read access to it. The constructor sets the
 * replication settings, NewClass binds the single pays table through Ref_Pays, and LoadFromPays
 * narrows the load to one country number. ListCheckData reports error 1 when the name is empty.
 */
using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Systeme
{
    /// <summary>Metier Pays : un pays (table pays : nom, province, code ISO).</summary>
    public partial class MetierPays : CMetier
    {
        /// <summary>
        /// Set by NewClass and read by the getters of both partial files of MetierPays.
        /// </summary>
        private TClassTable _Pays;

        public MetierPays()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Pays = new TClassTable(Parent, new Ref_Pays(), ContexteCMetier);
            return new TClassTable[] { _Pays };
        }

        /// <summary>Le nom du pays.</summary>
        public string GetPaysPays() { return _Pays["pays"] as string ?? ""; }

        public static MetierPays LoadFromPays(ContexteMetier Contexte, string No_Pays)
        {
            long NoPays;
            // Parsing with NumberStyles.Integer allows only an optional sign and surrounding
            // spaces, and the SQL gets the re-formatted long, so " 42 " becomes 42. Input that
            // does not parse, such as "" or "4a", becomes NULL, and "pays.no_pays = NULL" matches
            // no row.
            string SqlNoPays = long.TryParse(No_Pays, NumberStyles.Integer, CultureInfo.InvariantCulture, out NoPays) ? NoPays.ToString(CultureInfo.InvariantCulture) : "NULL";
            MetierPays Metier = new MetierPays();
            Metier.Load(Contexte, new ChampWhere("pays", string.Format("pays.no_pays = {0}", SqlNoPays)));
            return Metier;
        }

        [ErreurAttribut(@"1 : Nom du pays non défini")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            // GetPaysPays turns null into "", so a missing name and an empty name both give error
            // 1.
            if (string.IsNullOrEmpty(GetPaysPays())) Erreurs.Add(1);
            return Erreurs;
        }

        private class Ref_Pays : TRefTable
        {
            public Ref_Pays() : base("pays")
            {
                // Forcing quarantaine to read-only keeps this object from changing the row's
                // quarantine state.
                EvConstruction += (sender, e) => e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
            }
        }
    }
}
