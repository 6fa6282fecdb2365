/*
 * Exports product models from the local SQL database to PrestaShop as Product objects through the
 * web service, filling in the hooks of EModeleBase. The SQL overrides build the FROM, WHERE, field
 * list and last-modification expressions, one row per model. The working mode decides whether
 * models with exactly one, more than one or any number of references are selected, and whether the
 * price, tax, stock and photo columns hold real values. OnFillItem copies a row into a Product and
 * fixes its default combination, activation and photos. OnExportAfter finishes the work that needs
 * the ID of a newly created product.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using LoadResources;
using RepCommon;
using RepGestionSQL;
using System.Collections;
using System.Data.Common;
using ralrifen_Systeme;
using sydaZo.PrestaShop.Objects;
using sydaZo.PrestaShop.Types;
using ralrifen_Systeme.Utilitaire;

namespace sydaZo.PrestaShop.Exporters
{
    /// <summary>
    /// The working mode is fixed at construction and threads through every stage: it shapes the map
    /// name, the WHERE clause and the field list, and later chooses how prices, combinations,
    /// activation and photos are handled for each exported product.
    /// </summary>
    class EModele : EModeleBase
    {
        /// <summary>
        /// Normal adds no reference-count filter. The other two values compare the count built by
        /// GetModeleNbRefsSqlField with 1.
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// Les modèles ayant plusieurs références mais aussi un et un seul
            /// </summary>
            Normal=0,
            /// <summary>
            /// Les modèles ayant une seule référence uniquement
            /// </summary>
            OneReferenceOnly=1,
            /// <summary>
            /// Les modèles ayant plusieurs références uniquement, mais jamais aucune ou uniquement une référence
            /// </summary>
            MultiReferenceOnly=2
        };
        
        /// <summary>
        /// Assigned only in the constructor. Read by MapLocalName, the SQL builders, OnFillItem and
        /// OnExportAfter.
        /// </summary>
        private Mode _WorkingMode;

        public override string ExporterName { get { return "modèles"; } }
        /// <summary>
        /// Appends the enum name, giving a value such as "modele_OneReferenceOnly", so each working
        /// mode gets its own map name.
        /// </summary>
        public override string MapLocalName { get { return "modele_" + _WorkingMode.ToString() ; } }

        /// <summary>
        /// Uses the "key" column, which is the newline-joined list of type 0 codes of every critmod
        /// of the model, built in GetSqlFields.
        /// </summary>
        protected override string GetAlternativeRefFor(WorkData data)
        {
            return GetStringData(data, "key");
        }

        /// <summary>
        /// Lets the site configuration cap how many records are handled per pass. A value of zero
        /// or less falls back to the limit defined by the base class.
        /// </summary>
        protected override int MAX_POLARIS_RECORDS
        {
            get
            {
                int max = WebService.Configuration._SpecificConfig.MaxModeleEach;
                if (max <= 0) max = base.MAX_POLARIS_RECORDS;
                return max;
            }
        }

        /// <summary>
        /// Names the PrestaShop field matched against alternative references.
        /// GetAlternativeReferenceFor reads the same field from a loaded Product.
        /// </summary>
        protected override string AlternativeRefNameOnPrestaShop
        {
            get { return "supplier_reference"; }
        }

        /// <summary>
        /// The exporter is built with false as the second base argument, and the mode is stored
        /// before Init() runs.
        /// </summary>
        public EModele(PrestaShopWebService webService, Mode workingMode)
            : base(webService, false)
        {
            _WorkingMode = workingMode;
            // Called after _WorkingMode is set, so any override read during Init sees the chosen
            // mode rather than the default Normal.
            Init();
        }

        /// <summary>
        /// Every join is a LEFT JOIN, so a model with no sub-family, family or site-specific row is
        /// still returned, with NULL in those columns. The site number sits in the si_modele join
        /// condition, not in a WHERE clause, for exactly that reason.
        /// </summary>
        protected override string GetSqlFrom()
        {
            return string.Format(@"modele AS m
                                LEFT JOIN sous_famille AS rfs ON (rfs.no_sous_famille = m.no_sous_famille)
                                LEFT JOIN famille AS fam ON (fam.no_famille = rfs.no_famille)
                                LEFT JOIN si_modele AS sm ON (sm.no_modele = m.no_modele AND sm.no_si_site = {0})", WebService.Configuration.NoSite);
        }

        /// <summary>
        /// Builds a scalar subquery over the distinct (no_critmod, no_libtaille) pairs of a model's
        /// articles. Articles only count when they and their critmod are out of quarantine, the
        /// critmod is published on the site, pva is above zero, and the size label is neither '.'
        /// nor empty. The selector goes into the outer SELECT over the derived table tmp:
        /// "COUNT(*)" gives the reference count, and "tmp.no_critmod" gives the critmod numbers
        /// used by the stock column.
        /// </summary>
        internal static string GetRefsFromModeleSqlField(long idSite, string no_modele, string selector)
        {
            return string.Format(@"(SELECT {2} FROM (SELECT DISTINCT art.no_critmod, art.no_libtaille
                        FROM article AS art 
                        LEFT JOIN critmod AS crit ON (crit.no_critmod = art.no_critmod)
                        LEFT JOIN si_critmod AS sicrit ON (sicrit.no_critmod = crit.no_critmod)
                        LEFT JOIN libtaille AS lt ON (lt.no_libtaille = art.no_libtaille)
                        WHERE crit.no_modele = {1} AND art.quarantaine = 0 AND crit.quarantaine = 0 AND sicrit.no_si_site = {0} AND sicrit.published > 0 AND 
                             art.pva > 0 AND lt.libelle <> '.' AND lt.libelle <> '') AS tmp)", idSite, no_modele, selector);
        }

        /// <summary>
        /// A model with two colours in three valid sizes each yields 6 distinct pairs, so this
        /// expression evaluates to 6.
        /// </summary>
        internal static string GetModeleNbRefsSqlField(long idSite, string no_modele)
        {
            return GetRefsFromModeleSqlField(idSite, no_modele, "COUNT(*)");
        }

        /// <summary>
        /// Returning null leaves the Normal mode without an extra condition. The other modes
        /// compare the reference count, producing for example "(SELECT COUNT(*) FROM (...) AS tmp)
        /// &gt; 1" for MultiReferenceOnly.
        /// </summary>
        protected override string GetSqlWhere()
        {
            switch (_WorkingMode)
            {
                case Mode.Normal:
                    return null;
                default:
                    StringBuilder bld = new StringBuilder();
                    bld.Append(GetModeleNbRefsSqlField(WebService.Configuration.NoSite, "m.no_modele"));
                    // The outer switch already sends Normal away, so only the two remaining modes
                    // reach this inner switch. The default branch throws for any other enum value.
                    switch (_WorkingMode)
                    {
                        case Mode.OneReferenceOnly:
                            bld.Append(" = 1");
                            break;
                        case Mode.MultiReferenceOnly:
                            bld.Append(" > 1");
                            break;
                        default: throw new NotSupportedException();
                    }
                    return bld.ToString();
            }
        }

        /// <summary>
        /// Restricts the main query to models listed by GetModelePublishedQuery. The inner query
        /// uses the "_m" alias, so its column name does not clash with the outer "m" alias.
        /// </summary>
        protected override string GetSqlWherePublished()
        {
            StringBuilder bld = new StringBuilder();
            bld.Append("m.no_modele IN (");
            bld.Append(GetModelePublishedQuery(WebService.Configuration.NoSite, "_m.no_modele"));
            bld.Append(")");
            return bld.ToString();
        }

        protected override string GetSqlQueryFieldID()
        {
            return "m.no_modele";
        }

        /// <summary>
        /// Three candidate modification times are returned: the model row, its site-specific row,
        /// and the latest t_lastmodif among the model's critmod rows.
        /// </summary>
        protected override string[] GetSqlQueryFieldLastModif()
        {
            return new string[]
            {
                "m.t_lastmodif",
                "sm.t_lastmodif",
                string.Format("(SELECT MAX(__2c.t_lastmodif) FROM critmod AS __2c LEFT JOIN si_critmod AS __2sic ON (__2c.no_critmod = __2sic.no_critmod AND __2sic.no_si_site = {0}) WHERE __2c.no_modele = m.no_modele)", WebService.Configuration.NoSite)
            };
        }

        protected override Product CreatePrestaShopObject()
        {
            return new Product(WebService);
        }

        public override string GetAlternativeReferenceFor(Product obj)
        {
            return obj.SupplierReference.Value;
        }

        /// <summary>
        /// On top of the base filters, only PrestaShop products belonging to the configured
        /// supplier are fetched.
        /// </summary>
        protected override void OnRequestAdditionalFilters(ICollection<IFilter> filters)
        {
            base.OnRequestAdditionalFilters(filters);
            filters.Add(new FilterRange("id_supplier", WebService.Configuration.PrestaShopSupplierID));
        }
        
        /// <summary>
        /// Popule les champs du tableau Sql pour la requête permettant de récupérer les infos du modèle
        /// </summary>
        protected override IEnumerable<af> GetSqlFields()
        {
            // The single-reference mode is the only one that computes real photo sequence, tax
            // rate, purchase price, sale price and stock values. The other modes get constants
            // (-1, NULL or 0) under the same column names.
            bool oneRefOnly = _WorkingMode == Mode.OneReferenceOnly;

            // The first Format fills in the site number and writes the literal text "{0}" in place
            // of the code type. The result is a template: with site 3 it reads "... no_si_site = 3
            // ... ic.type = {0} ...", and the ean13 and gencode fields format it again with 0 and
            // 1. Each picks the smallest trimmed code of that type among published,
            // non-quarantined critmods with a valid size label.
            string sql_format_childfield = string.Format(@"TRIM((SELECT MIN(ic.code) FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod IN (SELECT critmod.no_critmod FROM critmod LEFT JOIN si_critmod ON (si_critmod.no_critmod = critmod.no_critmod AND si_critmod.no_si_site = {0}) WHERE critmod.no_modele = m.no_modele AND critmod.quarantaine = 0 AND si_critmod.published > 0) AND ic.type = {1} AND icc.no_libtaille IN (SELECT no_libtaille FROM libtaille WHERE libelle <> '' AND libelle <> '.'))::VARCHAR)", WebService.Configuration.NoSite, "{0}");

            // Joins every type 0 code of the model's critmods with a newline separator. Unlike the
            // template above, this has no published or quarantine condition.
            string sql_combinedkey = "(SELECT STRING_AGG(TRIM(ic.code), '\n') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) LEFT JOIN critmod AS icm ON (icm.no_critmod = icc.no_critmod) WHERE icm.no_modele = m.no_modele AND ic.type = 0)";
            // A shared FROM/WHERE tail selecting the model's published, non-quarantined critmods
            // on the site. It is appended after "SELECT MIN(__c1.no_sequencephoto) " and after
            // "SELECT __c1.no_critmod ".
            string sql_where_published = string.Format("FROM critmod AS __c1 LEFT JOIN si_critmod AS __sc1 ON (__sc1.no_critmod = __c1.no_critmod AND __sc1.no_si_site = {0}) WHERE __c1.no_modele = m.no_modele AND __c1.quarantaine = 0 AND __sc1.published > 0", WebService.Configuration.NoSite);

            // Each entry pairs a column alias, used later by the GetXxxData calls, with the SQL
            // expression that produces it.
            return new af[] 
            {                                                
                new af("key", sql_combinedkey),
                new af("ean13", string.Format(sql_format_childfield, 0)),
                new af("gencode", string.Format(sql_format_childfield, 1)),
                new af("m_no_marque", "m.no_marque"),
                new af("s_libelle", "sm.libelle"),
                new af("m_libelle", "m.libelle"),
                new af("m_code_modele", "m.code_modele"),
                new af("m_no_rfs", "m.no_sous_famille"),
                new af("m_no_famille", "rfs.no_famille"),
                new af("m_no_rayon", "fam.no_rayon"),                
                new af("n1_libelle", "''"),
                new af("n2_libelle", "''"),
                new af("n3_libelle", "''"),
                new af("n4_libelle", "''"),
                new af("m_no_categorie", WebService.Configuration._SpecificConfig.CategoryIndex > 0 && WebService.Configuration._SpecificConfig.CategoryIndex <= 4 ? string.Format("m.no_categorie{0}", WebService.Configuration._SpecificConfig.CategoryIndex) : "0"),
                new af("s_description", "sm.description"),                
                new af("m_volume", "m.volume"),
                new af("m_poids", "m.poids"),
                new af("m_no_groupe_taxe", "m.no_groupe_taxe"),
                new af("m_nb_refs", GetModeleNbRefsSqlField(WebService.Configuration.NoSite, "m.no_modele")),
                new af("m_list_no_theme", "(SELECT ARRAY_ACCUM(no_theme) FROM thememodele WHERE no_modele = m.no_modele)"),
                oneRefOnly
                    ? new af("a_no_sequencephoto", "(SELECT MIN(__c1.no_sequencephoto) " + sql_where_published + ")")
                    : new af("a_no_sequencephoto", "-1"),

                 oneRefOnly
                    ? null
                    : new af("a_no_sequencephoto_list_photos", string.Format("SELECT ARRAY_ACCUM(DISTINCT lspph.no_photo) FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto IN ({0}) ORDER BY lsp.index ASC) AS lspph", string.Format(@"(SELECT no_sequencephoto FROM critmod AS lc LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0})                         
                        WHERE lc.no_modele = m.no_modele AND lc.quarantaine = 0 AND slc.published > 0)", WebService.Configuration.NoSite))),

                oneRefOnly 
                    ? new af("a_tva", string.Format(@"(SELECT tt.taux FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.no_groupe_taxe = m.no_groupe_taxe)", WebService.Configuration.NoPaysMagRef)) 
                    : new af("a_tva", "NULL"),

                oneRefOnly
                    ? new af("a_pa", string.Format(@"(SELECT MIN(a.pa) FROM article AS a LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) WHERE a.no_magasin = {0} AND a.pva > 0 AND a.quarantaine = 0 AND lt.libelle <> '.' AND lt.libelle <> '' AND a.no_critmod IN (SELECT __c1.no_critmod " + sql_where_published + "))", WebService.Configuration.NoMagasinRef)) 
                    : new af("a_pa", "NULL"),

                oneRefOnly
                    ? new af("a_pv", string.Format(@"(SELECT MIN(a.pva) FROM article AS a LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) WHERE a.no_magasin = {0} AND a.pva > 0 AND a.quarantaine = 0 AND lt.libelle <> '.' AND lt.libelle <> '' AND a.no_critmod IN (SELECT __c1.no_critmod " + sql_where_published + "))", WebService.Configuration.NoMagasinRef)) 
                    : new af("a_pv", "NULL"),

                oneRefOnly
                    ? new af("s_stock", string.Format(@"SELECT SUM(stock-qrev) 
                            FROM article WHERE no_critmod IN ({1}) AND quarantaine = 0 AND no_magasin IN ({0})", RepCommon.StringSQL.GenerationIN(WebService.Configuration.NosMagasinStock), GetRefsFromModeleSqlField(WebService.Configuration.NoSite, "m.no_modele", "tmp.no_critmod"))) 
                    : new af("s_stock", "0"),

                new af("c_no_collection", "(SELECT ARRAY_ACCUM(DISTINCT no_collection) FROM critmod WHERE no_modele = m.no_modele)"),
                new af("c_no_saison", "(SELECT ARRAY_ACCUM(DISTINCT no_saison) FROM critmod WHERE no_modele = m.no_modele)"),

            };
        }

        /// <summary>
        /// Makes exactly one combination of the product the default and stores the change on
        /// PrestaShop. Without an explicit ID, the first associated combination is used. Every
        /// other combination currently flagged as default is loaded, unflagged and stored first,
        /// and only then is the chosen one flagged and stored. If the chosen combination cannot be
        /// loaded, an LException is thrown and the product's default combination stays null.
        /// </summary>
        public static void SetDefaultCombination(PrestaShopWebService service, Product product, string combinationID = null)
        {
            // Vider pour ne pas avoir de doublon de clé primaire
            product.DefaultCombinationID.Value = null;
            // A product with no combinations leaves this method with its default combination
            // cleared.
            if (product.Associations.CombinationsID == null || product.Associations.CombinationsID.Count == 0)
                return;

            if (combinationID == null)
                combinationID = product.Associations.CombinationsID[0];

            foreach (string id in product.Associations.CombinationsID)
            {
                if (id != combinationID)
                {
                    Combination c = new Combination(service);
                    // A combination that fails to load is skipped silently here. The chosen
                    // combination, by contrast, must load below.
                    if (c.Load(id) && c.IsDefault.Value == true)
                    {
                        // A loaded combination whose product ID is zero stops the whole operation
                        // with PrestaShopProductIDBug, before anything is stored for it.
                        if (c.ProductID.IsZero) // BUG PrestaShop dans certaines versions
                        {
                            throw new PrestaShopProductIDBug(c.ID);
                        }
                        c.IsDefault.Value = false;
                        c.Store();
                    }
                }
            }

            Combination c2 = new Combination(service);
            if (c2.Load(combinationID))
            {
                if (c2.ProductID.IsZero) // BUG PrestaShop dans certaines versions
                {
                    throw new PrestaShopProductIDBug(c2.ID);
                }
                c2.IsDefault.Value = true;
                c2.Store();                
                // The product records the new default only after the combination itself has been
                // stored as default.
                product.DefaultCombinationID.Value = combinationID;
            }
            else
                throw new LException("La combinaison Prestashop n°{0} référencée par le produit n°{1} n'existe pas ?!?", combinationID, product.ID);
        }

        /// <summary>
        /// Copies one SQL row into the Product, and is used both for new products and for updates.
        /// Fields guarded by obj.IsOnCreation or by a Force... option are written only on creation
        /// unless that option is set. On updates this method also repairs the default combination,
        /// activation and photos, and refreshes the supplier link. It always returns true.
        /// </summary>
        protected override bool OnFillItem(Product obj, WorkData data)
        {
            int langID = WebService.Configuration._SpecificConfig.LangID;

            // The supplier reference is the ean13 column, the smallest type 0 code. The EAN13
            // barcode comes from the type 1 gencode column and is only set in single-reference
            // mode.
            obj.Reference.Value = ComputeReference(data);
            obj.SupplierReference.Value = GetStringData(data, "ean13");
            if (GetStringData(data, "gencode") != "" && _WorkingMode == Mode.OneReferenceOnly)
                obj.EAN13.Value = EArticle.CheckEAN(GetStringData(data, "gencode"));

            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ForceName) > 0)
            {
                // The name falls back from the site label to the model label, then to the model
                // code, taking the first non-null value.
                obj.Name.SetValue(langID, ConvertToGenericName(FirstNotNull(
                    new String[] { GetStringData(data, "s_libelle"), GetStringData(data, "m_libelle"), GetStringData(data, "m_code_modele") })));
            }

            // The brand is mapped to a PrestaShop manufacturer, which is created there if needed.
            obj.ManufacturerID.Value = WebService.MarqueExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_marque"));

            SyncCategories(obj, data);

            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ForceDescription) > 0)
            {
                // The description is split on newline characters before LinesToHtml turns the
                // lines into HTML.
                obj.Description.SetValue(langID, LinesToHtml(GetStringData(data, "s_description").Split(new char[] { '\n' })));
            }

            // Mise à jour du link_rewrite
            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ForceSmartUrl) > 0)
            {
                // The URL slug is built from "reference-name" followed by the supplier reference.
                // Because it runs after the name is set, it uses the name just computed.
                obj.LinkRewrite.SetValue(langID, SmartURLFrom(new string[] { obj.Reference.Value + "-" + obj.Name.GetValue(langID), obj.SupplierReference.Value }));
            }

            // Déclaration des tags
            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ForceUpdateTag) > 0)
            {
                // The tag list is rebuilt from scratch, with one tag per theme number in
                // m_list_no_theme.
                obj.Associations.TagsID.Empty();
                foreach (long i in GetListNoData(data, "m_list_no_theme"))
                {
                    obj.Associations.TagsID.AssureValue(WebService.TagExporter.AssureExistsOnPrestashopFor(i));
                }
            }

            if (obj.IsOnCreation)
            {
                // Values in this block are written only when the product is created, so later runs
                // do not overwrite them.
                obj.SupplierID.Value = WebService.Configuration.PrestaShopSupplierID;                                

                // Partie indiquant que le produit est à vendre
                obj.AvailableForOrder.Value = (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoSales) == 0;
                obj.ShowPrice.Value = true;                

                // OnlyPositive is applied to the s_stock value, which is only computed in
                // single-reference mode and is the constant 0 otherwise.
                obj.Quantity.Value = OnlyPositive(GetIntData(data, "s_stock"));
                // The base price starts at 0 here. In single-reference mode, SetPrices further
                // down runs after this line.
                obj.BasePrice.Value = 0;

                // Partie relative au SEO
                obj.MetaTitle.SetValue(langID, FilterMeta(obj.Name.GetValue(langID), 255));
                // Both meta fields go through FilterMeta with a limit of 255.
                obj.MetaDescription.SetValue(langID, FilterMeta(GetStringData(data, "s_description"), 255));
            }
            else if (obj.DefaultCombinationID.IsZero || !obj.Associations.CombinationsID.Contains(obj.DefaultCombinationID.Value))
            {
                // On définit une déclinaison par défaut soit si il n'y en a pas définit, soit si la déclinaison par défaut n'existe pas
                SetDefaultCombination(WebService, obj);
            }
            else
            {
                Combination c = new Combination(WebService);
                if (c.Load(obj.DefaultCombinationID.Value))
                {
                    if (!c.IsDefault.Value)
                        SetDefaultCombination(WebService, obj);
                }
                else
                    SetDefaultCombination(WebService, obj);
            }
            
            // The local tax group number is mapped to a PrestaShop tax group.
            obj.TaxesGroup.Value = WebService.Configuration._SpecificConfig.GetGroupeTaxeOnPrestaShop(GetNoData(data, "m_no_groupe_taxe"), false);            

            if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ForceDimensions) > 0)
            {
                // GetData is read as int[] and order matters: index 0 goes to depth, 1 to width, 2
                // to height. For example, {300, 200, 150} gives depth 30, width 20 and height 15.
                // A non-array value leaves the dimensions unchanged, but the weight is still set.
                int[] volume = GetData(data, "m_volume", true) as int[];
                if (volume != null)
                {
                    obj.Width.Value = (decimal)volume[1] / 10;
                    obj.Height.Value = (decimal)volume[2] / 10;
                    obj.Depth.Value = (decimal)volume[0] / 10;
                }
                // The weight is m_poids divided by 1000, so 1500 becomes 1.5.
                obj.Weight.Value = GetDecimalData(data, "m_poids") / 1000;                
            }

            // A single-reference model is exported as a plain product with its own prices. Any
            // combinations still listed on the product are therefore loaded and deleted on
            // PrestaShop, and the ID list is reset.
            if (_WorkingMode == Mode.OneReferenceOnly)
            {
                if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoUpdatePrices) > 0)
                {
                    // When the NoUpdatePrices option is set, the purchase price is copied from the
                    // a_pa column before SetPrices runs.
                    obj.PAHT.Value = GetDecimalData(data, "a_pa");
                }

                SetPrices(obj, data);
                
                if (obj.Associations.CombinationsID.Count > 0)
                {
                    foreach (string idCombination in obj.Associations.CombinationsID)
                    {
                        Combination combination = new Combination(WebService);
                        if (combination.Load(idCombination))
                        {
                            combination.Delete();
                        }
                    }
                    obj.Associations.CombinationsID.Reset();
                }
            }
            else
            {
                // Multi-reference and normal models keep a base price of zero.
                obj.BasePrice.Value = 0;
            }

            // À la création, le produit n'est pas actif
            if (obj.IsOnCreation)
            {
                // New products always start inactive. OnExportAfter may activate them once the
                // product has an ID and a stock value.
                obj.Active.Value = false;
            }
            else
            {
                // Voilà la clause qui va bien pour la désactivation d'une référence en rupture de stock, ou autre ...
                if (_WorkingMode == Mode.Normal || _WorkingMode == Mode.MultiReferenceOnly)
                {
                    // On n'active/désactive ce modele que si la case à cocher n'est pas "non applicable"
                    if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.AutoActiveOnStock) == 0)
                    {
                        // Lorsqu'on a une case à cocher pour forcer la visibilité d'un modele, si non désactivé, il faut quand même le désactiver si il n'y a pas de declinaisons
                        bool hasReferences = obj.Associations.CombinationsID.Count > 0;
                        if (!hasReferences || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ForceVisibility) > 0)
                        {
                            obj.Active.Value = hasReferences;
                        }
                    }

                    // Export des photos
                    if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ImagesOnAllReferences) > 0)
                    {
                        // Partie : la déclaration des photos
                        ExportProductPhotos(WebService, obj.ID, obj.Associations.ImagesID, obj.DefaultImageID, -1, GetListNoData(data, "a_no_sequencephoto_list_photos"));
                    }

                }
                else
                {
                    // On n'active/désactive ce modele que si la case à cocher n'est pas "non applicable"
                    if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.AutoActiveOnStock) == 0)
                    {
                        // Lorsqu'on a une case à cocher pour forcer la visibilité d'un modele, si non désactivé, il faut quand même le désactiver si il n'y a pas de declinaisons
                        bool hasReferences = GetIntData(data, "m_nb_refs") > 0;
                        if (!hasReferences || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ForceVisibility) > 0)
                        {
                            obj.Active.Value = hasReferences;
                        }
                    }

                    // Export des photos de manière sélective
                    if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ImagesOnAllReferences) > 0)
                    {
                        // Partie : la déclaration des photos
                        ExportProductPhotos(WebService, obj.ID, obj.Associations.ImagesID, obj.DefaultImageID, GetNoData(data, "a_no_sequencephoto"), GetListNoData(data, "a_no_sequencephoto_list_photos"));
                    }
                }

                // Runs only for existing products, since a new product has no ID yet.
                // OnExportAfter makes the same call for newly created products.
                AssureSupplierLinkOn(WebService, obj.SupplierReference.Value, obj.PAHT.Value, obj.ID);
            }
            
            // Retour à l'appelant, l'objet a été une ou plusieures fois modifié
            return true;
        }

        /// <summary>
        /// Only acts on products created in this pass, whose PrestaShop ID now exists. It adds the
        /// supplier link, photos, stock and activation, then stores the product again if the
        /// activation or image list changed.
        /// </summary>
        protected override void OnExportAfter(Product obj, WorkData data, bool hasBeenCreated)
        {
            base.OnExportAfter(obj, data, hasBeenCreated);

            if (hasBeenCreated)
            {
                // Uses the raw ean13 column rather than obj.SupplierReference. OnFillItem sets the
                // supplier reference to that same value.
                AssureSupplierLinkOn(WebService, GetStringData(data, "ean13"), obj.PAHT.Value, obj.ID);

                // Partie : gestion de l'état du produit (désactivation/activation à partir du stock disponible)
                if (_WorkingMode == Mode.OneReferenceOnly)
                {
                    if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ImagesOnAllReferences) > 0)
                    {
                        ExportProductPhotos(WebService, obj.ID, obj.Associations.ImagesID, obj.DefaultImageID, GetNoData(data, "a_no_sequencephoto"), GetListNoData(data, "a_no_sequencephoto_list_photos"));
                    }

                    int stock = GetIntData(data, "s_stock");

                    // Partie : gestion du stock dans l'éventualité de PrestaShop 1.5 ou sup.        
                    if (stock > 0 && WebService.Version >= new Version("1.5"))
                    {
                        StockAvailable st = new StockAvailable(WebService);
                        st.ForEach(delegate()
                        {
                            st.Quantity.Value = stock;
                            st.Store();
                        }, new IFilter[] { new FilterRange("id_shop", WebService.Configuration._SpecificConfig.ShopID), new FilterRange("id_product", obj.ID) });
                    }

                    // AutoActiveOnStock requires at least one reference and positive stock: 2
                    // references with stock 0 leave the product inactive. Without it,
                    // ForceVisibility activates on references alone. With neither option set, the
                    // product stays inactive from creation.
                    if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.AutoActiveOnStock) > 0)
                    {
                        obj.Active.Value = (GetIntData(data, "m_nb_refs") > 0 && stock > 0);
                    }
                    else if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ForceVisibility) > 0)
                    {
                        obj.Active.Value = GetIntData(data, "m_nb_refs") > 0;
                    }
                }
                else
                {
                    if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ImagesOnAllReferences) > 0)
                    {
                        ExportProductPhotos(WebService, obj.ID, obj.Associations.ImagesID, obj.DefaultImageID, -1, GetListNoData(data, "a_no_sequencephoto_list_photos"));
                    }
                }

                // Avec PrestaShop 1.4, il faut sauvegarder à chaque fois le produit si modification du stock/désactivation
                if (obj.Active.HasBeenModified || obj.Associations.ImagesID.HasBeenModified)
                {
                    if (_WorkingMode == Mode.OneReferenceOnly)
                    {
                        SetPrices(obj, data);
                        obj.Store();
                    }
                }
            }
        }

        #region Export Photos (avec ajustements pour PrestaShop 1.4 approximatifs ...)

        /// <summary>
        /// Packs the product ID into the high 32 bits and the photo ID into the low bits, giving
        /// one mapping key per product/photo pair. For example, product 5 and photo 12 give 5 *
        /// 4294967296 + 12 = 21474836492.
        /// </summary>
        private static long GetVirtualNoFor(long prestaShopIdProduct, int prestaShopIdPhoto)
        {
            return (prestaShopIdProduct << 32) + prestaShopIdPhoto;
        }

        /// <summary>
        /// Aligns a combination's image list with the local photo order, using only images already
        /// on the product and known in the "photo_of_products" mapping. Nothing is uploaded or
        /// deleted. If the list already matches the local order exactly, it is left untouched.
        /// Otherwise it is emptied and refilled in local order with the mapped images, and local
        /// photos with no mapped image are dropped.
        /// </summary>
        public static void ExportCombinationsPhotos(PrestaShopWebService webService, string PrestaShopIdProduct, IEnumerable<string> productListIDs, PrestaShopIDList listIDs, long no_sequence_photo, long[] no_photos = null)
        {
            // A zero sequence number or an explicitly empty photo array empties the combination's
            // image list.
            if (no_sequence_photo == 0 || (no_photos != null && no_photos.Length == 0))
            {
                listIDs.Empty();
                return;
            }
                long prestaShopIdProduct = 0;
                // A product ID that does not parse as a number leaves the list unchanged.
                if (!long.TryParse(PrestaShopIdProduct, out prestaShopIdProduct))
                    return;

            MegaMappageCategory m = webService.Mappage.GetCategory(webService._Ctx, "photo_of_products");

            // Premier jet : on récupère la séquence de photo en SQL
            if (no_photos == null)
            {
                List<long> construct_no_photos = new List<long>();
                // When no array is passed in, the photo numbers are read from the sequence,
                // ordered by index.
                webService._Ctx.SQLReader(string.Format("SELECT no_photo FROM listesequencephoto WHERE no_sequencephoto = {0} ORDER BY index", no_sequence_photo), result =>
                {
                    construct_no_photos.Add(result.DataReader.GetInt64(0));
                });
                no_photos = construct_no_photos.ToArray();
            }

            HashSet<string> prestaShopPhotoIDs = new HashSet<string>(listIDs);
            
            // Le nouvel ordre des photos...
            List<long> new_no_listphotop = new List<long>();

            // Le dictionnaire des correspondances
            System.Collections.Concurrent.ConcurrentDictionary<long, int> correspondanceDico = new System.Collections.Concurrent.ConcurrentDictionary<long, int>();

            // The map is built from every image of the product, but only the images already on
            // this combination are collected into new_no_listphotop.
            foreach (string photoPrestaShopID in productListIDs)
            {                
                int prestaShopIdPhoto = 0;
                if (int.TryParse(photoPrestaShopID, out prestaShopIdPhoto))
                {
                    String no_photo = m.Interne2Externe(webService._Ctx, GetVirtualNoFor(prestaShopIdProduct, prestaShopIdPhoto));

                    if (no_photo != "" && no_photo != null)
                    {
                        long el;
                        if (long.TryParse(no_photo, out el))
                        {
                            // TryAdd keeps the first PrestaShop image met for a local photo, so a
                            // duplicate mapping does not replace it.
                            correspondanceDico.TryAdd(el, prestaShopIdPhoto);

                            if (prestaShopPhotoIDs.Contains(photoPrestaShopID))
                                new_no_listphotop.Add(el);
                        }
                    }
                }
            }
            
            // On vérifie si l'ordre des photos c'est bien passé
            if (listIDs.Count == new_no_listphotop.Count && listIDs.Count == no_photos.Length)
            {
                bool test = true;
                for (int i = 0; i < no_photos.Length; i++)
                {
                    int ord;
                    if (!correspondanceDico.TryGetValue(no_photos[i], out ord) || ord.ToString() != listIDs[i])
                    {
                        test = false;
                        break;
                    }
                }
                if (test)
                    return;
            }

            listIDs.Empty();
            foreach (long no_photo in no_photos)
            {
                if (correspondanceDico.ContainsKey(no_photo))
                {
                    string o = correspondanceDico[no_photo].ToString();
                    listIDs.AssureValue(o);
                }
            }
        }

        /// <summary>
        /// Exporte et assure l'existence sur PrestaShop des photos du produit
        /// </summary>
        public static void ExportProductPhotos(PrestaShopWebService webService, string PrestaShopIdProduct, PrestaShopIDList listIDs, PrestaShopID defaultImageId, long no_sequence_photo, long[] no_photos = null)
        {
            using (webService._Ctx.Logs.Do("Exportation des photos du produits PrestaShop n°{0}", PrestaShopIdProduct))
            {
                try
                {
                    // Snapshot of the image IDs before any change. Every image reused or uploaded
                    // below is removed from it, so what remains is the set of images to delete.
                    HashSet<string> prestaShopPhotoIDs = new HashSet<string>(listIDs);

                    // Il n'y a pas de photos sur le produit, donc on verifi si on n'a pas des photos distantes, auquel cas on les supprimes
                    if (no_sequence_photo == 0 || (no_photos != null && no_photos.Length == 0))
                    {
                        // An empty local sequence empties the list, and the snapshot keeps every
                        // former image for the deletion step.
                        listIDs.Empty();
                    }
                    else
                    {
                        long prestaShopIdProduct = 0;
                        if (!long.TryParse(PrestaShopIdProduct, out prestaShopIdProduct))
                            return;

                        MegaMappageCategory m = webService.Mappage.GetCategory(webService._Ctx, "photo_of_products");
                        
                        // Premier jet : on récupère la séquence de photo en SQL
                        if (no_photos == null)
                        {
                            List<long> construct_no_photos = new List<long>();
                            webService._Ctx.SQLReader(string.Format("SELECT no_photo FROM listesequencephoto WHERE no_sequencephoto = {0} ORDER BY index", no_sequence_photo), result =>
                            {
                                construct_no_photos.Add(result.DataReader.GetInt64(0));
                            });
                            no_photos = construct_no_photos.ToArray();
                        }
                        
                        // Le nouvel ordre des photos...
                        List<long> new_no_listphotop = new List<long>();

                        // Le dictionnaire des correspondances
                        System.Collections.Concurrent.ConcurrentDictionary<long, int> correspondanceDico = new System.Collections.Concurrent.ConcurrentDictionary<long, int>();

                        foreach (string photoPrestaShopID in listIDs)
                        {
                            int prestaShopIdPhoto = 0;
                            if (int.TryParse(photoPrestaShopID, out prestaShopIdPhoto))
                            {
                                String no_photo = m.Interne2Externe(webService._Ctx, GetVirtualNoFor(prestaShopIdProduct, prestaShopIdPhoto));

                                if (no_photo != "" && no_photo != null)
                                {
                                    long el;
                                    if (long.TryParse(no_photo, out el))
                                    {
                                        correspondanceDico.TryAdd(el, prestaShopIdPhoto);
                                        new_no_listphotop.Add(el);
                                    }
                                }
                            }
                        }
                        
                        // On vérifie si l'ordre des photos c'est bien passé
                        if (listIDs.Count == new_no_listphotop.Count && listIDs.Count == no_photos.Length)
                        {
                            bool test = true;
                            for (int i = 0; i < no_photos.Length; i++)
                            {
                                if (correspondanceDico.ContainsKey(no_photos[i]))
                                {
                                    int ord = correspondanceDico[no_photos[i]];
                                    if (ord.ToString() != listIDs[i])
                                    {
                                        test = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    test = false;
                                    break;
                                }
                            }
                            if (test)
                            {
                                for (int i = 0; i < new_no_listphotop.Count; i++)
                                {
                                    int ord = correspondanceDico[new_no_listphotop[i]];
                                    if (ord.ToString() != listIDs[i])
                                    {
                                        test = false;
                                        break;
                                    }
                                }
                                if (test)
                                    return;
                            }
                        }

                        // On applique le nouvelle ordre ...
                        listIDs.Empty();
                        foreach (long no_photo in no_photos)
                        {
                            if (!correspondanceDico.ContainsKey(no_photo))
                            {
                                // On créait un nouvelle photo de toute pièce :/
                                Image img = new Image(webService, "products", PrestaShopIdProduct, true);

                                // Only a non-empty base64 data column prepares the image. If
                                // preparation does not happen, IsReady stays false and that photo
                                // is skipped.
                                webService._Ctx.SQLReader(string.Format("SELECT data FROM photo WHERE no_photo = {0}", no_photo), result =>
                                {
                                    string data = result.DataReader.GetString(0);
                                    if (data != "")
                                        img.PrepareImage(new System.IO.MemoryStream(Convert.FromBase64String(data)));
                                });

                                if (img.IsReady)
                                {
                                    // A non-empty ID returned by Create is recorded in both the
                                    // local dictionary and the persistent mapping, under
                                    // GetVirtualNoFor(product, image). This lets later runs
                                    // recognise the image.
                                    string prestashopPhotoId = img.Create();
                                    if (prestashopPhotoId != null && prestashopPhotoId != "")
                                    {
                                        int prestashopPhotoIdInt = Convert.ToInt32(prestashopPhotoId);
                                        correspondanceDico.TryAdd(no_photo, prestashopPhotoIdInt);
                                        m.Set(webService._Ctx, GetVirtualNoFor(prestaShopIdProduct, prestashopPhotoIdInt), no_photo.ToString());
                                    }
                                }
                            }

                            if (correspondanceDico.ContainsKey(no_photo))
                            {
                                string tmpTmp = correspondanceDico[no_photo].ToString();
                                listIDs.AssureValue(tmpTmp);
                                // Each reused or uploaded image is taken out of the snapshot so it
                                // is not deleted.
                                prestaShopPhotoIDs.Remove(tmpTmp);
                            }
                        }                        
                    }

                    // On supprime les photos qui étaient sur PrestaShop et qui n'y sont plus en local
                    if ((webService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ImagesOnAllReferences) > 0 && prestaShopPhotoIDs.Count > 0)
                    {
                        foreach (string photoPrestaShopID in prestaShopPhotoIDs)
                        {
                            new Image(webService, "products", PrestaShopIdProduct + "/" + photoPrestaShopID, true).Delete();
                            if (defaultImageId != null && defaultImageId.Value == photoPrestaShopID)
                                defaultImageId.Value = "0";
                        }
                    }

                    // A default image of zero is replaced with the first image of the rebuilt
                    // list, when that list is not empty.
                    if (defaultImageId != null && defaultImageId.IsZero && listIDs.Count > 0)
                    {
                        defaultImageId.Value = listIDs[0];
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Erreur à l'exportation de la photo Prestashop n°{0}", PrestaShopIdProduct), e);
                }
            }
        }

        /// <summary>
        /// Assure l'existence d'un lien entre un produit et un fournisseur, puis met à jour les données associées
        /// </summary>
        public static void AssureSupplierLinkOn(PrestaShopWebService webService, string polarisEan13, decimal PAHT, string idProduct, string idCombination = null)
        {
            // Gestion de la supplier_reference : minimum PrestaShop 1.5
            if (webService.Version < PrestaShopWebService.Version15)
                return;

            ProductSupplier ps = new ProductSupplier(webService);
            List<IFilter> l = new List<IFilter>();
            l.Add(new FilterRange("id_product", idProduct));
            l.Add(new FilterRange("id_supplier", webService.Configuration._PrestaShopSupplierID));
            if (idCombination != null)
                l.Add(new FilterRange("id_product_attribute", idCombination)); // L'attribut d'un produit

            bool foundOne = false;

            ps.ForEach(delegate()
            {
                // Without a combination (null, "0" or ""), rows tied to a combination are skipped,
                // so only the product-level row is updated.
                if (idCombination == null || idCombination == "0" || idCombination == "")
                {
                    if (!ps.CombinationID.IsZero)
                        return;
                }

                ps.PAHT.Value = PAHT;
                ps.SupplierReference.Value = polarisEan13;
                ps.Store();

                // Marks that a matching row was updated, so no new row is created below.
                foundOne = true;
            }, l);

            if (!foundOne)
            {
                ps = new ProductSupplier(webService);

                // Si il n'y a pas d'id_produit_attribut, alors c'est 0 et pas NULL !
                ps.ProductID.Value = idProduct;
                // A missing combination is sent as "0", matching how product-level rows are told
                // apart in the loop above.
                ps.CombinationID.Value = idCombination == null ? "0" : idCombination;
                ps.PAHT.Value = PAHT;
                ps.SupplierReference.Value = polarisEan13;
                ps.SupplierID.Value = webService.Configuration.PrestaShopSupplierID;
                ps.Create();
            }
        }
        #endregion

        /// <summary>
        /// Sélection les modeles qui sont actuellement en vente
        /// </summary>
        public static String GetModelePublishedQuery(long idSite, string colName)
        {
            return string.Format(@"
                        SELECT DISTINCT {1}
                        FROM si_critmod AS _sc
                        LEFT JOIN critmod AS _c ON (_c.no_critmod = _sc.no_critmod)                                                    
                        LEFT JOIN modele AS _m ON (_m.no_modele = _c.no_modele)
                        WHERE _sc.no_si_site = {0} AND _sc.published > 0 AND _c.quarantaine = 0 AND _m.quarantaine = 0
                    ", idSite, colName);
        }

    }
}
