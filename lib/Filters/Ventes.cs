using System;
using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace Filters
{
    public partial class FilterComponent
    {
        /// <summary>
        /// Le filtre des journées de ventes (critère Entvte, colonne no_entvte) d'une période, de caisses et de magasins : les éditions
        /// de la caisse (brouillard, feuille de journée) s'y restreignent. TousLesMagasins vrai : les magasins ne sont pas filtrés.
        /// Sans journée trouvée, le filtre écarte tout.
        /// </summary>
        public static FilterComponent CreateForEntvte(ISqlConnectionsPool Pool, IParamsValues ParamsValues, DateTime DateDebut, DateTime DateFin,
            bool TousLesMagasins, int CaisseDebut, int CaisseFin, List<string> Magasins)
        {
            FilterComponent filtre = new UserFilterComponent(Pool, ParamsValues, "");
            filtre.ExcludeAll("Entvte");
            string condition = string.Format(CultureInfo.InvariantCulture,
                "quarantaine = 0 AND date_vte >= '{0}' AND date_vte <= '{1}' AND caisse % 100 BETWEEN {2} AND {3}",
                StringSQL.FormatSQLDate(DateDebut.Date), StringSQL.FormatSQLDate(DateFin.Date), CaisseDebut % 100, CaisseFin % 100);
            if (!TousLesMagasins && Magasins != null && Magasins.Count > 0)
                condition += " AND no_magasin IN (" + StringSQL.GenerationIN(Magasins) + ")";
            var journees = new List<string>();
            SQLDirectReader.QuickSql(new ProgressTraitment(), Pool, "SELECT no_entvte FROM entvte WHERE " + condition + " ORDER BY no_entvte",
                r => { while (r.Read()) journees.Add(Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture)); });
            foreach (string no in journees) filtre.Include("Entvte", no);
            return filtre;
        }
    }
}
