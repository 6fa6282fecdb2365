/*
 * Supplies the sous_famille table's settings to the shared extended-info export base: source
 * table, ID column, last-modified column, one label field and a published filter. That filter
 * keeps only sub-families used by published models of the configured site.
 */
using System.Collections.Generic;

namespace sydaZo.PrestaShop.Exporters
{

    internal class EInfosEtenduesRFS : EInfosEtenduesBase
    {
        public override string ExporterName
        {
            get { return "ex_rfs"; }
        }

        public override string MapLocalName
        {
            get { return "rfs_polaris"; }
        }

        protected override string GetSqlQueryFieldID()
        {
            return "rfs.no_sous_famille";
        }

        protected override string[] GetSqlQueryFieldLastModif()
        {
            return new string[] { "rfs.t_lastmodif" };
        }

        protected override IEnumerable<af> GetSqlFields()
        {
            // The label is code_rfs cast to VARCHAR, a space, then rfs.libelle, so code 12 with
            // label Shoes gives '12 Shoes'.
            return new af[] {
                new af("libelle", "CONCAT(code_rfs::VARCHAR, CONCAT(' ', rfs.libelle))")
            };
        }

        protected override string GetSqlWherePublished()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // A row passes only when its sub-family number appears in the published-model subquery
            // for the configured site.
            sb.Append("rfs.no_sous_famille IN (");
            sb.Append(EModele.GetModelePublishedQuery(WebService.Configuration.NoSite, "_m.no_sous_famille"));
            sb.Append(')');
            return sb.ToString();
        }

        protected override string GetSqlFrom()
        {
            return "sous_famille AS rfs";
        }

        public EInfosEtenduesRFS(PrestaShopWebService webService)
            : base("03RFS", webService)
        {
        }
    }

}
