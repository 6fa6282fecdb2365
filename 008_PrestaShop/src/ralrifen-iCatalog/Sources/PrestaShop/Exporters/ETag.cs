/*
 * Exports local themes as PrestaShop tags. Only themes linked to a published model for the
 * configured site are selected. A site-specific label from si_theme is preferred over the theme's
 * own label and is cut to 32 characters. The same rule builds both the local key and the tag name,
 * so each theme and its tag get the same key. Remote tags are filtered by the configured language.
 */
using System.Collections.Generic;
using TemplateObjet.API;

namespace sydaZo.PrestaShop.Exporters
{
	internal class ETag
		: PrestaShopExporter<sydaZo.PrestaShop.Objects.Tag>
	{
		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string ExporterName { get { return "mots-clé"; } }
		public override string MapLocalName { get { return "theme"; } }

		public override string GetAlternativeReferenceFor(sydaZo.PrestaShop.Objects.Tag obj)
		{
			return obj.Name.Value;
		}

		public ETag(PrestaShopWebService webService)
			: base(webService, true)
		{
		}

		protected override sydaZo.PrestaShop.Objects.Tag CreatePrestaShopObject()
		{
			return new sydaZo.PrestaShop.Objects.Tag(WebService);
		}

		protected override void OnRequestAdditionalFilters(ICollection<IFilter> filters)
		{
			base.OnRequestAdditionalFilters(filters);
			// Tags exist per language, so the remote lookup adds an id_lang filter with the
			// configured language id to the base filters.
			filters.Add(new FilterRange("id_lang", WebService.Configuration._SpecificConfig.LangID.ToString()));
		}

		protected override IEnumerable<af> GetSqlFields()
		{
			return new[] {
				new af("s_libelle", "s.libelle"),
				new af("si_libelle", "si.libelle"),
			};
		}

		protected override string GetSqlQueryFieldID()
		{
			return "s.no_theme";
		}

		protected override string[] GetSqlQueryFieldLastModif()
		{
			return new[] { "s.t_lastmodif" };
		}

		protected override string GetSqlFrom()
		{
			// The LEFT JOIN keeps themes that have no si_theme row for site NoSite; si.libelle is
			// then null.
			return string.Format("theme"
				+ " AS s LEFT JOIN si_theme"
				+ " AS si ON (si.no_theme = s.no_theme AND si.no_si_site = {0})"

				, WebService.Configuration.NoSite
			);
		}

		protected override string GetSqlWherePublished()
		{
			// A theme qualifies when some model listed by the query EModele builds for this site
			// is linked to it in thememodele.
			return string.Format("s.no_theme IN (SELECT no_theme FROM thememodele WHERE no_modele IN ({0}))", EModele.GetModelePublishedQuery(WebService.Configuration.NoSite, "_m.no_modele"));
		}

		protected override string GetAlternativeRefFor(WorkData data)
		{
			// Keeps the site label when it is present and the base label otherwise, cut to 32
			// characters ending in '…'. This must stay identical to the name set in OnFillItem.
			return (FirstNotNull(GetStringData(data, "si_libelle"), GetStringData(data, "s_libelle")).Trunc(32, '…'));
		}

		protected override bool OnFillItem(sydaZo.PrestaShop.Objects.Tag obj, WorkData data)
		{
			// "-" is the fallback when both labels are null.
			obj.Name.Value = FirstNotNull(GetStringData(data, "si_libelle"), GetStringData(data, "s_libelle"), "-").Trunc(32, '…');

			obj.LangID.Value = WebService.Configuration.Config.LangID.ToString();
			return true;
		}
	}
}
