/*
 * Exports local countries to PrestaShop, optionally qualified by province. Only non-quarantined
 * rows with a non-empty ISO code are selected. The local key and the created name both combine the
 * uppercased country and province. An existing country is left untouched: OnFillItem writes fields
 * only while the object is being created.
 */
using System;
using System.Collections.Generic;

namespace sydaZo.PrestaShop.Exporters
{
	internal class EPays
		: PrestaShopExporter<sydaZo.PrestaShop.Objects.Country>
	{
		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string ExporterName { get { return "pays"; } }
		public override string MapLocalName { get { return "pays"; } }

		public override string GetAlternativeReferenceFor(sydaZo.PrestaShop.Objects.Country obj)
		{
			// The remote key is the country name in the configured language, lowercased.
			return obj.Name.GetValue(WebService.Configuration._SpecificConfig.LangID).ToLower();
		}

		public EPays(PrestaShopWebService webService)
			: base(webService, true)
		{
		}

		protected override sydaZo.PrestaShop.Objects.Country CreatePrestaShopObject()
		{
			return new sydaZo.PrestaShop.Objects.Country(WebService);
		}

		protected override IEnumerable<af> GetSqlFields()
		{
			return new[] {
				new af("s_nom", "s.pays"),
				new af("s_etat", "s.province"),
				new af("s_codeiso", "s.codeiso"),
			};
		}

		protected override string GetSqlQueryFieldID()
		{
			return "s.no_pays";
		}

		protected override string[] GetSqlQueryFieldLastModif()
		{
			return new[] { "s.t_lastmodif" };
		}

		protected override string GetSqlFrom()
		{
			return "pays AS s";
		}

		protected override string GetSqlWherePublished()
		{
			return "s.quarantaine = 0 AND s.codeiso IS NOT NULL AND s.codeiso <> ''";
		}

		protected override string GetAlternativeRefFor(WorkData data)
		{
			string _etat = GetStringData(data, "s_etat");

			// A null or empty province gives only the country, e.g. "France" → "FRANCE". Otherwise
			// the two join with ", ", e.g. "Canada" and "Québec" → "CANADA, QUÉBEC".
			if (_etat != "" && _etat != null)
				return GetStringData(data, "s_nom").ToUpper() + ", " + _etat.ToUpper();
			else
				return GetStringData(data, "s_nom").ToUpper();
		}

		protected override bool OnFillItem(sydaZo.PrestaShop.Objects.Country obj, WorkData data)
		{
			// Zone "1", the ISO code and the name are written once at creation. Later runs return
			// true without changes.
			if (obj.IsOnCreation)
			{
				var langID = WebService.Configuration._SpecificConfig.LangID;
				obj.IdZone.Value = "1";
				obj.CodeISO.Value = GetStringData(data, "s_codeiso");

				string _etat = GetStringData(data, "s_etat");

				if (_etat != "" && _etat != null)
					obj.Name.SetValue(langID, GetStringData(data, "s_nom").ToUpper() + ", " + _etat.ToUpper());
				else
					obj.Name.SetValue(langID, GetStringData(data, "s_nom").ToUpper());
			}
			return true;
		}

	}
}
