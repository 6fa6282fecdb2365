/*
 * Supplies the saison table's settings to the shared extended-info export base: source table, ID
 * column, last-modified column, one label field and a published filter. Only seasons returned by
 * the published-model subquery for the configured site pass that filter.
 */
using System.Collections.Generic;

namespace sydaZo.PrestaShop.Exporters
{

    internal class EInfosEtenduesSaison : EInfosEtenduesBase
    {
        public override string ExporterName
        {
            get { return "ex_saisons"; }
        }

        public override string MapLocalName
        {
            get { return "saison"; }
        }

        protected override string GetSqlQueryFieldID()
        {
            return "s.no_saison";
        }

        protected override string[] GetSqlQueryFieldLastModif()
        {
            return new string[] { "s.t_lastmodif" };
        }

        protected override IEnumerable<af> GetSqlFields()
        {
            return new af[] {
                new af("libelle", "s.libelle")
            };
        }

        protected override string GetSqlWherePublished()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // A season passes only when s.no_saison appears in the subquery built by
            // EModele.GetModelePublishedQuery for WebService.Configuration.NoSite.
            sb.Append("s.no_saison IN (");
            sb.Append(EModele.GetModelePublishedQuery(WebService.Configuration.NoSite, "_c.no_saison"));
            sb.Append(')');
            return sb.ToString();
        }

        protected override string GetSqlFrom()
        {
            return "saison AS s";
        }

        public EInfosEtenduesSaison(PrestaShopWebService webService)
            : base("02Saisons", webService)
        {
        }
    }

}
