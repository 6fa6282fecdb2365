/*
 * Supplies the collection table's settings to the shared extended-info export base: source table,
 * ID column, last-modified column, one label field and a published filter. Only collections whose
 * number comes back from the published-model subquery for the configured site pass that filter.
 */
using System.Collections.Generic;

namespace sydaZo.PrestaShop.Exporters
{

    internal class EInfosEtenduesCollection : EInfosEtenduesBase
    {
        public override string ExporterName
        {
            get { return "ex_collections"; }
        }

        public override string MapLocalName
        {
            get { return "collection"; }
        }

        protected override string GetSqlQueryFieldID()
        {
            return "c.no_collection";
        }

        protected override string[] GetSqlQueryFieldLastModif()
        {
            return new string[] { "c.t_lastmodif" };
        }

        protected override IEnumerable<af> GetSqlFields()
        {
            return new af[] {
                new af("libelle", "c.libelle")
            };
        }

        protected override string GetSqlWherePublished()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // A collection passes only when its c.no_collection appears in the subquery built by
            // EModele.GetModelePublishedQuery for WebService.Configuration.NoSite.
            sb.Append("c.no_collection IN (");
            sb.Append(EModele.GetModelePublishedQuery(WebService.Configuration.NoSite, "_c.no_collection"));
            sb.Append(')');
            return sb.ToString();
        }

        protected override string GetSqlFrom()
        {
            return "collection AS c";
        }

        public EInfosEtenduesCollection(PrestaShopWebService webService)
            : base("01Collections", webService)
        {
        }
    }

}
