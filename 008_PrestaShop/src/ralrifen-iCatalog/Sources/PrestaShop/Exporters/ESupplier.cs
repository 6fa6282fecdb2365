/*
 * Exports two fixed suppliers built from a SQL literal array and matched on PrestaShop by name.
 * Each element's leading digit is the row id and the rest is the name. The name is written on
 * every run; the active flag and a French description are set only when the supplier is created.
 */
using System.Collections.Generic;
using System.Text;

namespace sydaZo.PrestaShop.Exporters
{
	internal class ESupplier
		: PrestaShopExporter<sydaZo.PrestaShop.Objects.Supplier>
	{
		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		protected override string GetAlternativeRefFor(WorkData data)
		{
			return GetStringData(data, "nom");
		}

		public override string GetAlternativeReferenceFor(sydaZo.PrestaShop.Objects.Supplier obj)
		{
			return obj.Name.Value;
		}

		protected override IEnumerable<af> GetSqlFields()
		{
			return new[] {
				new af("nom", "SUBSTR(j, 2)"),
			};
		}

		protected override string GetSqlFrom()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("UNNEST(ARRAY[");
			// "1Polaris" gives id 1 and name "Polaris". "2PolarisReprise" gives id 2 and name
			// "PolarisReprise". Ids must remain single digits because only the first character is
			// read.
			sb.Append("'1Polaris','2PolarisReprise'");
			sb.Append("]::VARCHAR[]) AS j");
			return sb.ToString();
		}

		protected override string GetSqlQueryFieldID()
		{
			return "SUBSTR(j, 1, 1)::BIGINT";
		}

		protected override string[] GetSqlQueryFieldLastModif()
		{
			// These literal rows have no modification column.
			return null;
		}

		public override string ExporterName { get { return "fournisseurs"; } }
		public override string MapLocalName { get { return "_presta_suppliers"; } }

		public ESupplier(PrestaShopWebService webService)
			: base(webService, true)
		{
		}

		protected override sydaZo.PrestaShop.Objects.Supplier CreatePrestaShopObject()
		{
			return new sydaZo.PrestaShop.Objects.Supplier(WebService);
		}

		protected override bool OnFillItem(sydaZo.PrestaShop.Objects.Supplier obj, WorkData data)
		{
			if (obj.IsOnCreation)
			{
				obj.Active.Value = true;
			}
			obj.Name.Value = GetStringData(data, "nom");
			// The description goes under the configured language and only at creation, so text
			// edited on PrestaShop afterwards is not overwritten.
			if (obj.IsOnCreation)
			{
				obj.Description.SetValue(WebService.Configuration._SpecificConfig.LangID, "C'est sous ce fournisseur que vos articles provenants de votre logiciel de gestion Polaris sont publiés. Utile pour les localiser facilement.");
			}
			return true;
		}

	}
}
