/*
 * Exports a fixed set of PrestaShop attribute groups built entirely in SQL from a literal array.
 * Each element starts with a one-digit id followed by the group name. There are four level names
 * taken from user parameters, falling back to "Niveau n", plus "Déclinaison" (JUMELE) and "Taille"
 * (TAILLE). Groups are matched by their name in the configured language.
 */
using System.Collections.Generic;
using System.Text;
using TemplateObjet.API;

namespace sydaZo.PrestaShop.Exporters
{
	internal class EProductOption
		: PrestaShopExporter<sydaZo.PrestaShop.Objects.ProductOption>
	{
		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string GetAlternativeReferenceFor(sydaZo.PrestaShop.Objects.ProductOption obj)
		{
			return obj.Name.GetValue(WebService.Configuration.Config.LangID);
		}

		/// <summary>
		/// These ids are written as the first character of each array element and read back with
		/// SUBSTR(j, 1, 1), so they must stay single digits. ETaille looks up its group through
		/// TAILLE.
		/// </summary>
		public const int TAILLE = 9;
		public const int JUMELE = 8;

		public override string ExporterName { get { return "options de déclinaisons"; } }
		public override string MapLocalName { get { return "_prestashop_product_option"; } }

		public EProductOption(PrestaShopWebService webService)
			: base(webService, true)
		{
		}

		protected override sydaZo.PrestaShop.Objects.ProductOption CreatePrestaShopObject()
		{
			return new sydaZo.PrestaShop.Objects.ProductOption(WebService);
		}

		protected override string GetSqlQueryFieldID()
		{
			// "8Déclinaison" yields id 8 here and name "Déclinaison" from SUBSTR(j, 2).
			return "SUBSTR(j, 1, 1)::BIGINT";
		}

		protected override string[] GetSqlQueryFieldLastModif()
		{
			// No last-modified column exists for these literal rows.
			return null;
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
			// With no user parameters the result is UNNEST(ARRAY['1Niveau 1', '2Niveau 2',
			// '3Niveau 3', '4Niveau 4', '8Déclinaison', '9Taille']::VARCHAR[]) AS j. User values
			// are escaped because they go inside a single-quoted literal.
			for (int i = 1; i <= 4; i++)
			{
				sb.Append("'");
				sb.Append(i);
				sb.Append(FirstNotNull(WebService._Ctx.UserParams.GetString(string.Format("paramsclassnameniv{0}", i)), string.Format("Niveau {0}", i)).SqlEscape());
				sb.Append("', ");
			}
			sb.Append("'");
			sb.Append(JUMELE);
			sb.Append("Déclinaison");
			sb.Append("', ");
			sb.Append("'");
			sb.Append(TAILLE);
			sb.Append("Taille");
			sb.Append("'");
			sb.Append("]::VARCHAR[]) AS j");
			return sb.ToString();
		}

		protected override string GetAlternativeRefFor(WorkData data)
		{
			return GetStringData(data, "nom");
		}

		protected override bool OnFillItem(sydaZo.PrestaShop.Objects.ProductOption obj, WorkData data)
		{
			var langID = WebService.Configuration._SpecificConfig.LangID;
			// The name is refreshed on every run. The public name and the "select" type are set
			// only at creation.
			obj.Name.SetValue(langID, GetStringData(data, "nom"));
			if (obj.IsOnCreation)
			{
				obj.GroupType.Value = "select";
				obj.PublicName.SetValue(langID, GetStringData(data, "nom"));
			}
			return true;
		}
	}
}
