/*
 * Defines the exporters that copy local catalogue rows to PrestaShop: a base for products with
 * price and category helpers, two option-value exporters (combined levels, and one numbered
 * level), and a category exporter with five modes. Each exporter supplies SQL pieces (id column,
 * modification columns, FROM clause, published filter, selected fields) and an OnFillItem that
 * copies one WorkData row onto a PrestaShop object. Exporters reach one another through the shared
 * PrestaShopWebService. Calls to AssureExistsOnPrestashopFor return the remote id of a related
 * record, so a product's categories and a category's parent are resolved while the item is being
 * filled. Where an exporter limits rows to published data, it does so through
 * EModele.GetModelePublishedQuery for the configured site, naming which column of that query to
 * match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LoadResources;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
    /// <summary>
    /// Abstract base for product exporters. It adds no SQL of its own and only offers the SetPrices
    /// and SyncCategories helpers, which read the a_tva, a_pv, m_no_* and c_no_* fields that a
    /// subclass must select.
    /// </summary>
    public abstract class EModeleBase : PrestaShopExporter<Product>
    {
        public EModeleBase(PrestaShopWebService webService, bool autoInit = false)
            : base(webService, autoInit)
        {
        }

        /// <summary>
        /// Stores the price without tax, computed from the tax-inclusive selling price. With a_tva
        /// at 0.2 and a_pv at 12, tva is 1.2 and the stored value is Math.Round(12 / 1.2, 4) =
        /// 10.0000.
        /// </summary>
        protected void SetPrices(Product obj, WorkData data)
        {
            // Prices are skipped when the DontManagePrice bit is set, except on creation, so a new
            // product always receives a price.
            if ((this.WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0 || obj.IsOnCreation)
            {
                decimal tva = 1 + GetDecimalData(data, "a_tva");
                decimal prixttc = GetDecimalData(data, "a_pv");
                decimal pt = Math.Round(prixttc / tva, 4);

                // Both branches store the same value; the else branch also calls RecomputeHash on
                // the field after writing it.
                if (obj.BasePrice.Value != prixttc)
                    obj.BasePrice.Value = pt;
				else
				{
					obj.BasePrice.Value = pt;
					obj.BasePrice.RecomputeHash();
				}
            }
        }

        /// <summary>
        /// Sets the product's default category and adds category ids to its associations. Every id
        /// comes from another exporter's AssureExistsOnPrestashopFor, so the related category is
        /// resolved on PrestaShop before it is referenced here.
        /// </summary>
        protected void SyncCategories(Product obj, WorkData data)
        {
            // When the DontManageCategories bit is set, the category is chosen from local data.
            // When the bit is clear, only a product being created gets a category, and later runs
            // leave its categories as they are.
            if ((this.WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManageCategories) > 0)
            {
                // A CategoryIndex from 1 to 4 selects the configured category type. Zero, negative
                // values, or 5 and above fall through to the sub-family branch.
                if (this.WebService.Configuration._SpecificConfig.CategoryIndex > 0 &&
                    this.WebService.Configuration._SpecificConfig.CategoryIndex < 5)
                {
                    // Utilisation d'une catégorie définie
                    string catid = this.WebService.CategorieNoExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_categorie"));
                    // The default category is also added to the association list, because the
                    // default must appear among the product's categories.
                    obj.DefaultCategoryID.Value = catid;
                    obj.Associations.CategoriesID.AssureValue(catid);
                }
                else
                {
                    // On utilise la RFS comme catégorie principale
                    string rfsid = this.WebService.CategorieRFSExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_rfs"));
                    obj.DefaultCategoryID.Value = rfsid;
                    obj.Associations.CategoriesID.AssureValue(rfsid);

                    // Links optionnels
                    if ((this.WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.LinkFamily) > 0)
                        obj.Associations.CategoriesID.AssureValue(this.WebService.CategorieFamilleExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_famille")));
                    // The family and rayon links are extra associations only; the default category
                    // stays the sub-family. Either bit can be set independently of the other.
                    if ((this.WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.LinkRayon) > 0)
                        obj.Associations.CategoriesID.AssureValue(this.WebService.CategorieRayonExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_rayon")));
                }
            }
            else
            {
                if (obj.IsOnCreation)
                {
                    // On creation the product is attached to entry 2 of the fixed-category
                    // exporter, both as its default and as an association.
                    string id = this.WebService.CategorieFixeExporter.AssureExistsOnPrestashopFor(2);
                    obj.DefaultCategoryID.Value = id;
                    obj.Associations.CategoriesID.AssureValue(id);
                }
            }

            // With extended information present, each collection and season number in the row and
            // the sub-family from RFSExporter are added as further associations. This runs
            // whichever branch chose the default category. An empty list adds nothing.
            if (this.WebService.InformationsEtendues != null)
            {
                IEnumerable<long> noscollections = GetListNoData(data, "c_no_collection");
                IEnumerable<long> nosseasons = GetListNoData(data, "c_no_saison");

                foreach (long nocoll in noscollections)
                    obj.Associations.CategoriesID.AssureValue(this.WebService.CollectionExporter.AssureExistsOnPrestashopFor(nocoll));
                foreach (long nosaison in nosseasons)
                    obj.Associations.CategoriesID.AssureValue(this.WebService.SaisonExporter.AssureExistsOnPrestashopFor(nosaison));
                obj.Associations.CategoriesID.AssureValue(this.WebService.RFSExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_rfs")));
            }
        }
    }

    /// <summary>
    /// Exports a single option value per critmod row into the attribute group that
    /// ProductOptionExporter returns for 8. The value's name combines the model's level labels when
    /// no explicit label exists.
    /// </summary>
    class ENiveauJumeles : PrestaShopExporter<ProductOptionValue>
    {
        public override string MapLocalName
        {
            get { return "niveau_virtuel"; }
        }

        public override string ExporterName
        {
            get { return "Options de déclinaisons jumelées"; }
        }

        public ENiveauJumeles(PrestaShopWebService webService)
            : base(webService, true)
        {
        }

        /// <summary>
        /// Restricts the remote values this exporter considers to the attribute group resolved for
        /// 8, the same group that OnFillItem assigns.
        /// </summary>
        protected override void OnRequestAdditionalFilters(ICollection<IFilter> filters)
        {
            base.OnRequestAdditionalFilters(filters);
            filters.Add(new FilterRange("id_attribute_group", this.WebService.ProductOptionExporter.AssureExistsOnPrestashopFor(8), null));
        }

        protected override ProductOptionValue CreatePrestaShopObject()
        {
            return new ProductOptionValue(this.WebService);
        }

        protected override string GetSqlQueryFieldID()
        {
            return "c.no_critmod";
        }

        /// <summary>
        /// Lists the modification timestamp of the critmod row, its site row, and each joined level
        /// and site-level row, so a change in any joined table is among the columns consulted.
        /// </summary>
        protected override string[] GetSqlQueryFieldLastModif()
        {
            return new string[] { "c.t_lastmodif", "s.t_lastmodif",
                "n1.t_lastmodif", "n2.t_lastmodif", "n3.t_lastmodif", "n4.t_lastmodif",
                "sn1.t_lastmodif", "sn2.t_lastmodif", "sn3.t_lastmodif", "sn4.t_lastmodif" };
        }

        /// <summary>
        /// Keeps only critmod numbers returned by the published-model query for the site, using its
        /// _c.no_critmod column.
        /// </summary>
        protected override string GetSqlWherePublished()
        {
            StringBuilder where = new StringBuilder();

            where.Append("c.no_critmod IN (");
            where.Append(EModele.GetModelePublishedQuery(this.WebService.Configuration.NoSite, "_c.no_critmod"));
            where.Append(")");

            return where.ToString();
        }

        protected override IEnumerable<af> GetSqlFields()
        {
            var config = WebService.Configuration._SpecificConfig;

            List<af> fields = new List<af>();
            fields.AddRange(new af[] {
				new af("c_libelle", "c.libelle"),
				new af("s_libelle", "s.libelle"),
                new af("n1_no_niveau1", "n1.no_niveau1"),
                new af("n2_no_niveau2", "n2.no_niveau2"),
                new af("n3_no_niveau3", "n3.no_niveau3"),
                new af("n4_no_niveau4", "n4.no_niveau4"),
                new af("n1_libelle", "n1.libelle"),
				new af("n2_libelle", "n2.libelle"),
				new af("n3_libelle", "n3.libelle"),
                new af("n4_libelle", "n4.libelle"),
                new af("sn1_libelle", "sn1.libelle"),
				new af("sn2_libelle", "sn2.libelle"),
				new af("sn3_libelle", "sn3.libelle"),
                new af("sn4_libelle", "sn4.libelle")
			});

            // s_niveaux collects, for the same model, the published and non-quarantined critmod
            // rows of this site as "n1-n2-n3-n4" strings joined by ';'. It is the input that
            // EArticle.LevelsUses reads in OnFillItem.
            fields.Add(new af("s_niveaux",
                string.Format(@"SELECT array_to_string(ARRAY_ACCUM(lc.no_niveau1 || '-' || lc.no_niveau2 || '-' || lc.no_niveau3 || '-' || lc.no_niveau4), ';')
                        FROM critmod AS lc 
                        LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) 
                        WHERE lc.no_modele = c.no_modele AND lc.quarantaine = 0 AND slc.published > 0", this.WebService.Configuration.NoSite)));

            return fields;
        }

        /// <summary>
        /// Every join is a LEFT JOIN with the site filter inside the ON clause. A critmod row
        /// without a site row or level row is still returned, with null columns in place of the
        /// missing data.
        /// </summary>
        protected override string GetSqlFrom()
        {
            return string.Format(@"critmod AS c 
                    LEFT JOIN si_critmod AS s ON (s.no_critmod = c.no_critmod AND s.no_si_site = {0})
                    LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = c.no_niveau1)
                    LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = c.no_niveau2)
                    LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = c.no_niveau3)
                    LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = c.no_niveau4)
                    LEFT JOIN si_niveau1 AS sn1 ON (sn1.no_niveau1 = n1.no_niveau1 AND sn1.no_si_site = {0})
                    LEFT JOIN si_niveau2 AS sn2 ON (sn2.no_niveau2 = n2.no_niveau2 AND sn2.no_si_site = {0})
                    LEFT JOIN si_niveau3 AS sn3 ON (sn3.no_niveau3 = n3.no_niveau3 AND sn3.no_si_site = {0})
                    LEFT JOIN si_niveau4 AS sn4 ON (sn4.no_niveau4 = n4.no_niveau4 AND sn4.no_si_site = {0})
                    ", this.WebService.Configuration.NoSite);
        }

        /// <summary>
        /// Builds the name in order of preference: site label, then critmod label, then labels of
        /// the used levels, then the literal "Standard".
        /// </summary>
        protected override bool OnFillItem(ProductOptionValue obj, WorkData data)
        {
            int lang = WebService.Configuration._SpecificConfig.LangID;
            string libelledefaut = null;

            if (libelledefaut == null || libelledefaut == "")
                libelledefaut = GetStringData(data, "s_libelle", false).Trim();
            if (libelledefaut == null || libelledefaut == "")
                libelledefaut = GetStringData(data, "c_libelle", false).Trim();

            if (libelledefaut == null || libelledefaut == "")
            {
                var config = WebService.Configuration._SpecificConfig;
                StringBuilder libclgen = new StringBuilder();
                // uses[i] tells whether level i+1 is taken into account, as judged by LevelsUses
                // from the s_niveaux string.
                bool[] uses = EArticle.LevelsUses(this.WebService, GetStringData(data, "s_niveaux", false));

                for (int i = 0; i < uses.Length; i++)
                {
                    if (uses[i])
                    {
                        string num = (i + 1).ToString();
                        // A level whose number is 0x4000 contributes no label.
                        if (GetNoData(data, "n" + num + "_no_niveau" + num) != 0x4000)
                        {
                            // For each level, the site-specific label is preferred over the base
                            // label, and an empty string is used when neither is present.
                            string libelle = FirstNotNull(GetStringData(data, "sn" + num + "_libelle", false),
                                GetStringData(data, "n" + num + "_libelle", false), "");
                            libelle = libelle.Trim();
                            if (libelle != "")
                            {
                                libclgen.Append(" - ");
                                libclgen.Append(libelle);
                            }
                        }
                    }
                }

                if (libclgen.Length > 0)
                {
                    // Each label was prefixed with " - ", so the first three characters are
                    // dropped. With labels Rouge and M, " - Rouge - M" becomes "Rouge - M".
                    libclgen.Remove(0, 3);
                    libelledefaut = libclgen.ToString();
                }
            }

            if (libelledefaut == null || libelledefaut == "")
                libelledefaut = "Standard";

            obj.Name.SetValue(lang, libelledefaut);
            // The group is set to the same id that OnRequestAdditionalFilters uses, so the
            // exported value is found again by that filter.
            obj.ProductOptionGroupID.Value = this.WebService.ProductOptionExporter.AssureExistsOnPrestashopFor(8);

            return true;
        }
    }

    /// <summary>
    /// Exports the values of one numbered level table (niveauN and si_niveauN) as option values.
    /// Each level number has its own map name, attribute group and SQL.
    /// </summary>
    class ENiveau : PrestaShopExporter<ProductOptionValue>
    {
        private readonly int _NoNiveau;

        public override string MapLocalName
        {
            get { return "niveau" + _NoNiveau; }
        }

        public override string ExporterName
        {
            get { return "Options de déclinaisons n°" + _NoNiveau; }
        }

        /// <summary>
        /// The PrestaShop name field, paired with GetAlternativeReferenceFor and
        /// GetAlternativeRefFor, gives a second way to match a local row with a remote value, by
        /// its label.
        /// </summary>
        protected override string AlternativeRefNameOnPrestaShop
        {
            get { return "name"; }
        }

        public override string GetAlternativeReferenceFor(ProductOptionValue obj)
        {
            return obj.Name.GetValue(WebService.Configuration.Config.LangID);
        }

        /// <summary>
        /// autoInit is passed false, and Init runs only after _NoNiveau is assigned, so every
        /// overridden member that reads the level number sees its value.
        /// </summary>
        public ENiveau(PrestaShopWebService webService, int noNiveau) :
            base(webService, false)
        {
            _NoNiveau = noNiveau;
            this.Init();
        }

        protected override void OnRequestAdditionalFilters(ICollection<IFilter> filters)
        {
            base.OnRequestAdditionalFilters(filters);
            filters.Add(new FilterRange("id_attribute_group", this.WebService.ProductOptionExporter.AssureExistsOnPrestashopFor(_NoNiveau), null));
        }

        protected override ProductOptionValue CreatePrestaShopObject()
        {
            return new ProductOptionValue(this.WebService);
        }

        protected override string GetSqlQueryFieldID()
        {
            return string.Format("o.no_niveau{0}", _NoNiveau);
        }

        protected override string[] GetSqlQueryFieldLastModif()
        {
            // GREATEST ignores NULL in PostgreSQL, so a level without a site row still yields
            // o.t_lastmodif.
            return new string[] { "GREATEST(o.t_lastmodif, s.t_lastmodif)" };
        }

        protected override string GetSqlWherePublished()
        {
            StringBuilder where = new StringBuilder();

            where.AppendFormat("o.no_niveau{0} IN (", _NoNiveau);
            where.Append(EModele.GetModelePublishedQuery(this.WebService.Configuration.NoSite, string.Format("_c.no_niveau{0}", _NoNiveau)));
            where.Append(")");

            return where.ToString();
        }

        protected override IEnumerable<af> GetSqlFields()
        {
            // Takes the site label if it is non-empty, else the base label if non-empty, else a
            // literal default. With s.libelle '' and o.libelle 'Bleu' the result is 'Bleu'.
            return new af[] {
                new af("o_libelle", "COALESCE(NULLIF(COALESCE(NULLIF(s.libelle, ''), o.libelle), ''), 'Par défaut')")
            };
        }

        protected override string GetSqlFrom()
        {
            return string.Format("niveau{0} AS o LEFT JOIN si_niveau{0} AS s ON (s.no_niveau{0} = o.no_niveau{0} AND s.no_si_site = {1})",
                _NoNiveau, this.WebService.Configuration.NoSite);
        }

        protected override string GetAlternativeRefFor(WorkData data)
        {
            return GetStringData(data, "o_libelle", false);
        }

        protected override bool OnFillItem(ProductOptionValue obj, WorkData data)
        {
            int lang = WebService.Configuration._SpecificConfig.LangID;
            // The translated default only applies when o_libelle is null; the SQL fallback
            // normally supplies a value already.
            obj.Name.SetValue(lang, FirstNotNull(GetStringData(data, "o_libelle", false), LoadPack.Translate("par défaut")));
            obj.ProductOptionGroupID.Value = this.WebService.ProductOptionExporter.AssureExistsOnPrestashopFor(_NoNiveau);

            return true;
        }
    }

    /// <summary>
    /// Exports one kind of local grouping as PrestaShop categories, chosen by Mode. Rayons,
    /// configured category types and the fixed entries hang under the root category; families hang
    /// under their rayon, and sub-families under their family.
    /// </summary>
    public class ECategorie : PrestaShopExporter<Category>
    {
        public enum Mode
        {
            Fixe,
            RFS,
            Famille,
            Rayon,
            Categorie
        }

        private Mode _WorkMode;
        /// <summary>
        /// Selects which categorieN and si_categorieN tables are read; only used in Categorie mode.
        /// </summary>
        private int _IndexCategorie;

        public override string ExporterName
        {
            get
            {
                switch (_WorkMode)
                {
                    case Mode.Categorie:
                        return string.Format("catégories type {0}", _IndexCategorie);
                    case Mode.Famille:
                        return "familles";
                    case Mode.Fixe:
                        return "catégories fixées";
                    case Mode.Rayon:
                        return "rayons";
                    case Mode.RFS:
                        return "sous-familles";
                    default:
                        // Reached only for a value outside the five declared modes.
                        throw new NotSupportedException();
                }
            }
        }

        public override string MapLocalName
        {
            get
            {
                switch (_WorkMode)
                {
                    case Mode.Categorie:
                        return string.Format("categorie{0}", _IndexCategorie);
                    case Mode.Famille:
                        return "famille";
                    case Mode.Fixe:
                        return "fixed_cat";
                    case Mode.Rayon:
                        return "rayon";
                    case Mode.RFS:
                        return "sous-famille";
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        protected override Category CreatePrestaShopObject()
        {
            return new Category(this.WebService);
        }

        protected override string AlternativeRefNameOnPrestaShop
        {
            get { return "name"; }
        }

        /// <summary>
        /// The local name used for matching is built from the first non-null of the site label,
        /// base label and code, passed through ConvertToGenericName.
        /// </summary>
        protected override string GetAlternativeRefFor(WorkData data)
        {
            return ConvertToGenericName(FirstNotNull(GetStringData(data, "si_libelle", false), GetStringData(data, "s_libelle", false), GetStringData(data, "s_code", false)), 0);
        }

        public override string GetAlternativeReferenceFor(Category obj)
        {
            return obj.Name.GetValue(WebService.Configuration._SpecificConfig.LangID);
        }

        /// <summary>
        /// A category matched by name is accepted only when its parent is the one this mode
        /// expects. This mirrors the parent that OnFillItem assigns, so a same-named category
        /// elsewhere in the tree is not reused.
        /// </summary>
        protected override bool CheckIfAlternativeIsRight(Category obj, WorkData data)
        {
            switch (_WorkMode)
            {
                case Mode.Fixe:
                case Mode.Rayon:
                case Mode.Categorie:
                    return obj.ParentCategoryID.Value == WebService.Configuration._SpecificConfig.RootCategoryID;
                case Mode.Famille:
                    return obj.ParentCategoryID.Value == WebService.CategorieRayonExporter.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_rayon"));
                case Mode.RFS:
                    return obj.ParentCategoryID.Value == WebService.CategorieFamilleExporter.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_famille"));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Filters remote categories by depth relative to the root: +1 for top-level modes, +2 for
        /// families, +3 for sub-families. With RootCategoryDepth 1, the sub-family filter value is
        /// 4.
        /// </summary>
        protected override void OnRequestAdditionalFilters(ICollection<IFilter> filters)
        {
            base.OnRequestAdditionalFilters(filters);

            switch (_WorkMode)
            {
                case Mode.RFS:
                    filters.Add(new FilterRange("level_depth", (WebService.RootCategoryDepth + 3).ToString(), null));
                    break;
                case Mode.Famille:
                    filters.Add(new FilterRange("level_depth", (WebService.RootCategoryDepth + 2).ToString(), null));
                    break;
                default:
                    filters.Add(new FilterRange("level_depth", (WebService.RootCategoryDepth + 1).ToString(), null));
                    break;
            }
        }

        protected override string GetSqlQueryFieldID()
        {
            switch (_WorkMode)
            {
                case Mode.Categorie:
                    return string.Format("s.no_categorie{0}", _IndexCategorie);
                case Mode.Famille:
                    return "s.no_famille";
                case Mode.Fixe:
                    // Fixe rows come from the literal array in GetSqlFrom. The id is the first
                    // character cast to BIGINT, so '1Home' gives id 1.
                    return "SUBSTR(j, 1, 1)::BIGINT";
                case Mode.Rayon:
                    return "s.no_rayon";
                case Mode.RFS:
                    return "s.no_sous_famille";
                default:
                    throw new NotSupportedException();
            }
        }

        protected override string[] GetSqlQueryFieldLastModif()
        {
            // Fixe rows have no table behind them, so there are no timestamp columns to return.
            if (_WorkMode == Mode.Fixe)
                return null;
            else
                return new string[] { "s.t_lastmodif", "si.t_lastmodif" };
        }

        protected override string GetSqlFrom()
        {
            switch (_WorkMode)
            {
                case Mode.Categorie:
                    return string.Format("categorie{0} AS s LEFT JOIN si_categorie{0} AS si ON (si.no_categorie{0} = s.no_categorie{0} AND si.no_si_site = {1})", _IndexCategorie, this.WebService.Configuration.NoSite);
                case Mode.Famille:
                    return string.Format("famille AS s LEFT JOIN si_famille AS si ON (si.no_famille = s.no_famille AND si.no_si_site = {0})", this.WebService.Configuration.NoSite);
                case Mode.Fixe:
                    return "UNNEST(ARRAY['1Home', '2A classer']::VARCHAR[]) AS j";
                case Mode.Rayon:
                    return string.Format("rayon AS s LEFT JOIN si_rayon AS si ON (si.no_rayon = s.no_rayon AND si.no_si_site = {0})", this.WebService.Configuration.NoSite);
                case Mode.RFS:
                    return string.Format("sous_famille AS s LEFT JOIN si_sous_famille AS si ON (si.no_sous_famille = s.no_sous_famille AND si.no_si_site = {0})", this.WebService.Configuration.NoSite);
                default:
                    throw new NotSupportedException();
            }
        }

        protected override string GetSqlWherePublished()
        {
            switch (_WorkMode)
            {
                case Mode.Categorie:
                    // Family and rayon filters climb the hierarchy: a family is kept if one of its
                    // sub-families is used by a published model, and a rayon if one of its
                    // families qualifies.
                    return string.Format("s.no_categorie{0} IN ({1})", _IndexCategorie, EModele.GetModelePublishedQuery(this.WebService.Configuration.NoSite, "_m.no_categorie" + _IndexCategorie));
                case Mode.Famille:
                    return string.Format("s.no_famille IN (SELECT no_famille FROM sous_famille WHERE no_sous_famille IN ({0}))", EModele.GetModelePublishedQuery(this.WebService.Configuration.NoSite, "_m.no_sous_famille"));
                case Mode.Rayon:
                    return string.Format("s.no_rayon IN (SELECT no_rayon FROM famille WHERE no_famille IN (SELECT no_famille FROM sous_famille WHERE no_sous_famille IN ({0})))", EModele.GetModelePublishedQuery(this.WebService.Configuration.NoSite, "_m.no_sous_famille"));
                case Mode.RFS:
                    return string.Format("s.no_sous_famille IN ({0})", EModele.GetModelePublishedQuery(this.WebService.Configuration.NoSite, "_m.no_sous_famille"));
                default:
                    // Fixe mode returns null and adds no published filter.
                    return null;
            }
        }

        protected override IEnumerable<af> GetSqlFields()
        {
            switch (_WorkMode)
            {
                case Mode.Categorie:
                    return new af[] {
                       new af("s_code", "''"),
                       new af("s_libelle", "s.libelle"),
                       new af("si_libelle", "si.libelle"),
					   new af("url", "si.smart_url"),
                       new af("si_description", "si.description"),
                       new af("no_sequencephoto_for_logo", "si.no_sequencephoto"),
                       new af("si_summary", "si.summary")
                    };
                case Mode.Famille:
                    return new af[] {
                       new af("s_code", "s.code_famille"),
                       new af("s_no_rayon", "s.no_rayon"),
                       new af("s_libelle", "s.libelle"),
                       new af("si_libelle", "si.libelle"),
					   new af("url", "si.smart_url"),
                       new af("si_description", "si.description"),
                       new af("no_sequencephoto_for_logo", "si.no_sequencephoto"),
                       new af("si_summary", "si.summary")
                   };
                case Mode.Fixe:
                    return new af[] {
                        new af("s_code", "''"),
                        new af("s_libelle", "SUBSTR(j, 2)"),
                        new af("si_libelle", "''"),
                        new af("url", "SUBSTR(j, 2)"),
                        new af("si_description", "'Les produits de Polaris sont classés dans cette catégorie en attendant que vous les affectiez à une catégorie visible sur votre boutique internet.'"),
                        new af("no_sequencephoto_for_logo", "NULL"),
                        new af("si_summary", "''")
					};
                case Mode.Rayon:
                    return new af[] {
                       new af("s_code", "s.code_rayon"),
                       new af("s_libelle", "s.libelle"),
                       new af("si_libelle", "si.libelle"),
					   new af("url", "si.smart_url"),
                       new af("si_description", "si.description"),
                       new af("no_sequencephoto_for_logo", "si.no_sequencephoto"),
                       new af("si_summary", "si.summary")
                    };
                case Mode.RFS:
                    return new af[] {
                        new af("s_code", "s.code_rfs"),
                        new af("s_no_famille", "s.no_famille"),
                        new af("s_libelle", "s.libelle"),
                        new af("si_libelle", "si.libelle"),
					    new af("url", "si.smart_url"),
                        new af("si_description", "si.description"),
                        new af("no_sequencephoto_for_logo", "si.no_sequencephoto"),
                       new af("si_summary", "si.summary")
                    };
                default:
                    return new af[0];
            }
        }

        /// <summary>
        /// The name and link rewrite fall back through site label, base label, code and a
        /// translated default. The link rewrite is rewritten only on creation or when SmartUrlRwt
        /// is set.
        /// </summary>
        protected override bool OnFillItem(Category obj, WorkData data)
        {
            int lang = this.WebService.Configuration._SpecificConfig.LangID;

            obj.Name.SetValue(lang, FirstNotNull(GetStringData(data, "si_libelle", false), GetStringData(data, "s_libelle", false),
                this.GetStringData(data, "s_code", false), LoadPack.Translate("Sans nom")));

            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SmartUrlRwt) > 0)
                obj.LinkRewrite.SetValue(lang, this.SmartURLFrom(
                    GetStringData(data, "url", false),
					GetStringData(data, "si_libelle", false), GetStringData(data, "s_libelle", false),
					GetStringData(data, "s_code", false), LoadPack.Translate("Sans nom")));

            // The parent is resolved through the parent's own exporter, so a family's rayon and a
            // sub-family's family are exported first if they are missing.
            switch (this._WorkMode)
            {
                case Mode.RFS:
                    obj.ParentCategoryID.Value = this.WebService.CategorieFamilleExporter.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_famille"));
                    break;
                case Mode.Famille:
                    obj.ParentCategoryID.Value = this.WebService.CategorieRayonExporter.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_rayon"));
                    break;
                default:
                    obj.ParentCategoryID.Value = WebService.Configuration._SpecificConfig.RootCategoryID;
                    break;
            }

            // The description is replaced only on creation or with ContentManagement set. The text
            // is split on '\n' and each line is given to LinesToHtml.
            if (obj.IsOnCreation || (this.WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ContentManagement) > 0)
                obj.Description.SetValue(lang, this.LinesToHtml(this.GetStringData(data, "si_description", false).Split('\n')));

            // Activation and meta fields are written only when the category is created; later runs
            // leave them as they are. Both meta values go through FilterMeta with a limit of 255.
            if (obj.IsOnCreation)
            {
                obj.Active.Value = true;
                obj.MetaDescription.SetValue(lang, this.FilterMeta(GetStringData(data, "si_summary", false), 255));
                obj.MetaTitle.SetValue(lang, this.FilterMeta(obj.Name.GetValue(lang), 255));
            }
            return true;
        }

        /// <summary>
        /// indexCategorie defaults to 1 and matters only in Categorie mode. Init is called after
        /// both fields are set, because the overridden members switch on them.
        /// </summary>
        public ECategorie(PrestaShopWebService webService, Mode workingMode, int indexCategorie = 1) :
            base(webService, false)
        {
            _IndexCategorie = indexCategorie;
            _WorkMode = workingMode;
            this.Init();
        }
    }
}
