/*
 * Exports three fixed extended-information groups as PrestaShop categories placed under the
 * configured root category. The rows come from a PostgreSQL UNNEST over three constant strings.
 * Each string carries a two-digit ID followed by the category name, and SQL splits it into an ID
 * column and a "nom" column. Existing categories are matched by name and accepted only if their
 * parent is the root category. OnFillItem then writes the name, and on creation also sets the
 * defaults.
 */
using System.Collections.Generic;
using sydaZo.PrestaShop.Exporters;
using System.Text;

namespace sydaZo.PrestaShop.Objects
{
    class EInfosEtendues :  PrestaShopExporter<Objects.Category>
	{
        /// <summary>
        /// The first two characters are the numeric ID and the rest is the name, so "02Saisons"
        /// gives ID 2 and name "Saisons".
        /// </summary>
        public const string COLLECTION = "01Collections";
        public const string SAISON = "02Saisons";
        public const string RFS = "03RFS";

        protected override string AlternativeRefNameOnPrestaShop
		{
			get { return "name"; }
		}

        /// <summary>
        /// Reads the category name in the language from Config.LangID, while OnFillItem writes it
        /// using _SpecificConfig.LangID.
        /// </summary>
        public override string GetAlternativeReferenceFor(Category obj)
		{
			return obj.Name.GetValue(WebService.Configuration.Config.LangID);
		}

        /// <summary>
        /// Guards the name match: a same-named category elsewhere in the tree is not taken as this
        /// one.
        /// </summary>
        protected override bool CheckIfAlternativeIsRight(Category obj, WorkData data)
		{
			return (obj.ParentCategoryID.Value == WebService.Configuration._SpecificConfig.RootCategoryID);
		}

        public override string ExporterName
        {
            get { return "informations étendues"; }
        }

        public override string MapLocalName
        {
            get
            {
                return "_prestashop_ex_infos";
            }
        }

		#region Constructeur
		public EInfosEtendues(PrestaShopWebService webService) : base(webService, true)
		{
		}
        #endregion

        #region Override de PrestaShopExporter
        protected override Category CreatePrestaShopObject()
        {
			return new Category(WebService);
		}

		/// <summary>
		/// Casts the two-digit prefix to BIGINT, so "01Collections" has ID 1.
		/// </summary>
		protected override string GetSqlQueryFieldID()
		{
            return @"SUBSTR(j, 1, 2)::BIGINT";
        }

        protected override string[] GetSqlQueryFieldLastModif()
        {
            return null;
        }

        /// <summary>
        /// Everything after the prefix becomes the "nom" field, read back in GetAlternativeRefFor
        /// and OnFillItem.
        /// </summary>
        protected override IEnumerable<af> GetSqlFields()
        {
            af[] fields = new af[]
			{
				new af("nom", @"SUBSTR(j, 3)"),
			};
			return fields;
		}

		/// <summary>
		/// Builds "UNNEST(ARRAY['01Collections','02Saisons','03RFS']::VARCHAR[]) AS j", producing
		/// one row per constant with column j.
		/// </summary>
		protected override string GetSqlFrom()
		{
            StringBuilder sb = new StringBuilder();
            sb.Append("UNNEST(ARRAY[");
            sb.Append("'");
            sb.Append(COLLECTION);
            sb.Append("',");
            sb.Append("'");
            sb.Append(SAISON);
            sb.Append("',");
            sb.Append("'");
            sb.Append(RFS);
            sb.Append("'");
            sb.Append("]::VARCHAR[]) AS j");
			return sb.ToString();
		}

        protected override string GetAlternativeRefFor(WorkData data)
        {
            return GetStringData(data, "nom");
        }

        /// <summary>
        /// The name is written on every export. Active, parent and URL rewrite are set only when
        /// the category is being created, so later changes to them in PrestaShop are kept.
        /// </summary>
        protected override bool OnFillItem(Category obj, WorkData data)
        {
            int langID = WebService.Configuration._SpecificConfig.LangID;
            obj.Name.SetValue(langID, GetStringData(data, "nom"));            
            if (obj.IsOnCreation)
            {
				obj.Active.Value = false;
				obj.ParentCategoryID.Value = WebService.Configuration._SpecificConfig.RootCategoryID;
                // The URL rewrite comes from the name just set, in the same language.
                obj.LinkRewrite.SetValue(langID, SmartURLFrom(obj.Name.GetValue(langID)));
            }
            return true;
        }
        #endregion
    }
}
