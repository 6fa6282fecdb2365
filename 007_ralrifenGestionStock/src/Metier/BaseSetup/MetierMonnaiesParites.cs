using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>
    /// Metier Monnaie et parités : une monnaie (monnaies) avec la parité en vigueur à une date (parites : 1 unité de la monnaie de
    /// référence vaut « parite » unités de cette monnaie). Sert à convertir un prix d'une monnaie dans une autre.
    /// </summary>
    public class MetierMonnaiesParites : CMetier
    {
        private TClassTable _Monnaies;

        public MetierMonnaiesParites()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _Monnaies = new TClassTable(Parent, new Ref_Monnaies(), ContexteCMetier);
            return new TClassTable[] { _Monnaies };
        }

        /// <summary>La parité chargée (la plus récente à la date du chargement) ; 1 si la monnaie n'en a pas.</summary>
        private decimal GetParite()
        {
            DateTime Meilleure = DateTime.MinValue;
            decimal Parite = 1m;
            foreach (TClassTable P in _Monnaies.GetTables("parites").A_Afficher)
            {
                DateTime Date = P["date"] == null ? DateTime.MinValue : (DateTime)P["date"];
                if (P["parite"] != null && (decimal)P["parite"] != 0m && Date >= Meilleure)
                {
                    Meilleure = Date;
                    Parite = (decimal)P["parite"];
                }
            }
            return Parite;
        }

        /// <summary>La valeur exprimée dans cette monnaie, convertie dans la monnaie Vers et arrondie à NbDecimales.</summary>
        public decimal ToConvert(decimal Valeur, MetierMonnaiesParites Vers, int NbDecimales)
        {
            return Math.Round(Valeur / GetParite() * Vers.GetParite(), NbDecimales, MidpointRounding.AwayFromZero);
        }

        /// <summary>La monnaie avec la parité en vigueur à la date donnée.</summary>
        public static MetierMonnaiesParites LoadFromParite(ContexteMetier Contexte, long No_Monnaies, DateTime Date)
        {
            MetierMonnaiesParites Metier = new MetierMonnaiesParites();
            Metier.Load(Contexte,
                new ChampWhere("monnaies", string.Format("monnaies.no_monnaies = {0}", No_Monnaies)),
                new ChampWhere("parites", string.Format("parites.quarantaine = 0 AND parites.date = (SELECT max(p.date) FROM parites AS p WHERE p.no_monnaies = parites.no_monnaies AND p.quarantaine = 0 AND p.date <= '{0}')",
                    StringSQL.FormatSQLDate(Date))));
            return Metier;
        }

        [ErreurAttribut(@"1 : Libellé de la monnaie non défini")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (string.IsNullOrEmpty(_Monnaies["libelle"] as string)) Erreurs.Add(1);
            return Erreurs;
        }

        private class Ref_Monnaies : TRefTable
        {
            public Ref_Monnaies() : base("monnaies")
            {
                EvConstruction += (sender, e) =>
                {
                    new TClassTables(e.Parent, new Ref_Parites());
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                };
            }
        }

        private class Ref_Parites : TRefTable
        {
            public Ref_Parites() : base("parites")
            {
            }
        }
    }
}
