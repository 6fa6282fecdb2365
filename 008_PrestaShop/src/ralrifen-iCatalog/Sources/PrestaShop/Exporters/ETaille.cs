/*
 * Exports local size labels as PrestaShop attribute values inside the "Taille" attribute group.
 * The group's PrestaShop id comes from ProductOptionExporter for EProductOption.TAILLE, both when
 * filtering remote values and when filling each value. Rows are read in t.ordre order and matched
 * by uppercased label.
 */
using System;
using System.Collections.Generic;

namespace sydaZo.PrestaShop.Exporters
{
	internal class ETaille
		 : PrestaShopExporter<sydaZo.PrestaShop.Objects.ProductOptionValue>
	{
		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string GetAlternativeReferenceFor(sydaZo.PrestaShop.Objects.ProductOptionValue obj)
		{
			return obj.Name.GetValue(WebService.Configuration.Config.LangID);
		}

		protected override void OnRequestAdditionalFilters(ICollection<IFilter> filters)
		{
			base.OnRequestAdditionalFilters(filters);
			// Limits the remote values considered to those of the size group, so equal labels in
			// other groups are not matched.
			filters.Add(new FilterRange("id_attribute_group", WebService.ProductOptionExporter.AssureExistsOnPrestashopFor(EProductOption.TAILLE).ToString()));
		}

		public override string MapLocalName { get { return "libtaille"; } }
		public override string ExporterName { get { return "tailles"; } }

		protected override string GetSqlQueryFieldID()
		{
			return "t.no_libtaille";
		}

		protected override string[] GetSqlQueryFieldLastModif()
		{
			return new[] { "t.t_lastmodif" };
		}

		protected override sydaZo.PrestaShop.Objects.ProductOptionValue CreatePrestaShopObject()
		{
			return new sydaZo.PrestaShop.Objects.ProductOptionValue(WebService);
		}

		public ETaille(PrestaShopWebService webService)
			: base(webService, true)
		{
		}

		protected override string GetSqlFrom()
		{
			return "libtaille AS t";
		}

		protected override string GetSqlOrderBy()
		{
			// Sizes are read in their stored display order rather than by id.
			return "t.ordre";
		}

		protected override IEnumerable<af> GetSqlFields()
		{
			return new[] { new af("t_libelle", "t.libelle") };
		}

		protected override string GetAlternativeRefFor(WorkData data)
		{
			// The local key is the uppercased label.
			return GetStringData(data, "t_libelle").ToUpper();
		}

		protected override bool OnFillItem(sydaZo.PrestaShop.Objects.ProductOptionValue obj, WorkData data)
		{
			// The uppercased label goes through ConvertToGenericName with 0, and "TU" is used when
			// the label is null. The name is rewritten on every run.
			obj.Name.SetValue(WebService.Configuration._SpecificConfig.LangID, ConvertToGenericName(FirstNotNull(GetStringData(data, "t_libelle")?.ToUpper(), "TU"), 0));
			// The group id is reassigned on every run, so each value stays in the size group.
			obj.ProductOptionGroupID.Value = WebService.ProductOptionExporter.AssureExistsOnPrestashopFor(EProductOption.TAILLE).ToString();

			return true;
		}
	}
}
