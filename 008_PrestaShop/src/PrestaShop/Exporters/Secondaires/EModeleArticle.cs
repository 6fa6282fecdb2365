/*
 * Exports articles of the reference store as PrestaShop products, one per article row, reading
 * model, criteria, size, family and site data through one joined query. Products are looked up by
 * supplier_reference, which OnFillItem fills from the article's smallest type-0 code. OnFillItem
 * maps a row onto the Product and writes many fields only on creation or when a matching sync
 * option is set. It gets brand and tag IDs from other exporters. After a creation, OnExportAfter
 * adds the supplier link, photos, stock availability and activation, then stores the product again
 * if activation or images changed.
 */
using System;
using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{

    internal class EModeleArticle : EModeleBase
    {
        public override string ExporterName
        {
            get { return "produits"; }
        }

        public override string MapLocalName
        {
            get { return "art_modele"; }
        }

        /// <summary>
        /// Returns the key column: every type-0 code for the article's criteria model and size,
        /// joined by newlines. With a single code this equals ean13, the value OnFillItem writes
        /// into SupplierReference.
        /// </summary>
        protected override string GetAlternativeRefFor(WorkData data)
        {
            return GetStringData(data, "key", false);
        }

        protected override string AlternativeRefNameOnPrestaShop
        {
            get { return "supplier_reference"; }
        }

        public EModeleArticle(PrestaShopWebService webService)
            : base(webService, false)
        {
            Init();
        }

        protected override string GetSqlFrom()
        {
            // Every join is LEFT, so an article keeps its row even without size, criteria, level,
            // model or family rows. The two si_ joins are restricted to the configured site.
            return string.Format(@"article AS a 
                                    LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                    LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod) 
                                    LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = c.no_niveau1) 
                                    LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = c.no_niveau2) 
                                    LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = c.no_niveau3) 
                                    LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = c.no_niveau4) 
                                    LEFT JOIN si_critmod AS sc ON (sc.no_critmod = a.no_critmod AND sc.no_si_site = {0})
                                    LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                                    LEFT JOIN sous_famille AS rfs ON (rfs.no_sous_famille = m.no_sous_famille)
                                    LEFT JOIN famille AS fam ON (fam.no_famille = rfs.no_famille)
                                    LEFT JOIN si_modele AS sm ON (sm.no_modele = m.no_modele AND sm.no_si_site = {0})", WebService.Configuration.NoSite);
        }

        protected override string GetSqlWhere()
        {
            // Keeps only rows from the reference store NoMagasinRef whose size label is neither
            // empty nor '.', that are not quarantined, and whose site criteria have published
            // above 0. Because sc is a LEFT JOIN, rows without an si_critmod entry for the site
            // have a null published and are excluded.
            return string.Format(@"a.no_magasin = {0} AND lt.libelle <> '' AND lt.libelle <> '.' AND a.quarantaine = 0 AND sc.published > 0", WebService.Configuration.NoMagasinRef);
        }

        protected override string GetSqlWherePublished()
        {
            // Unlike GetSqlWhere, this filter does not restrict the store or the size label.
            return "a.quarantaine = 0 AND sc.published > 0";
        }

        protected override string GetSqlQueryFieldID()
        {
            return "a.no_article";
        }

        protected override string[] GetSqlQueryFieldLastModif()
        {
            // Timestamps are taken from the article, model, site model, site criteria and criteria
            // rows.
            return new string[] { "a.t_lastmodif", "m.t_lastmodif", "sm.t_lastmodif", "sc.t_lastmodif", "c.t_lastmodif" };
        }

        protected override Product CreatePrestaShopObject()
        {
            return new Product(WebService);
        }

        /// <summary>
        /// Reads back the field named by AlternativeRefNameOnPrestaShop, which OnFillItem fills
        /// from ean13.
        /// </summary>
        public override string GetAlternativeReferenceFor(Product obj)
        {
            return obj.SupplierReference.Value;
        }

        protected override void OnRequestAdditionalFilters(ICollection<IFilter> filters)
        {
            base.OnRequestAdditionalFilters(filters);
            // The base filters are kept, and the PrestaShop products considered are limited to the
            // configured supplier ID.
            filters.Add(new FilterRange("id_supplier", WebService.Configuration.PrestaShopSupplierID));
        }

        protected override IEnumerable<af> GetSqlFields()
        {
            string sqlDefaultSupplierRef = "(SELECT STRING_AGG(TRIM(ic.code), '\n') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = a.no_critmod AND icc.no_libtaille = a.no_libtaille AND ic.type = 0)";
            // ean13 and gencode take the smallest trimmed code of type 0 and type 1 respectively,
            // for the same criteria model and a size with a valid label. m_no_categorie reads
            // m.no_categorie1 to 4 by CategoryIndex; for example 3 gives m.no_categorie3, and any
            // other index gives 0. a_tva is the rate of the order-1, non-quarantined tax for
            // country NoPaysMagRef and the model's tax group whose date range contains NOW().
            // s_stock sums stock minus qrev over priced, non-quarantined rows with a valid size
            // for the same criteria model and size in the stock stores.
            return new af[] {
                new af("key", sqlDefaultSupplierRef),
                new af("ean13", "TRIM((SELECT MIN(ic.code) FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) LEFT JOIN libtaille AS lt USING(no_libtaille) WHERE icc.no_critmod = a.no_critmod AND icc.no_libtaille = a.no_libtaille AND ic.type = 0  AND lt.libelle <> '.' AND lt.libelle <> '' )::VARCHAR)"),
                new af("gencode", "TRIM((SELECT MIN(ic.code) FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) LEFT JOIN libtaille AS lt USING(no_libtaille) WHERE icc.no_critmod = a.no_critmod AND icc.no_libtaille = a.no_libtaille AND ic.type = 1 AND lt.libelle <> '.' AND lt.libelle <> '' )::VARCHAR)"),
                new af("m_no_marque", "m.no_marque"),
                new af("s_libelle", "sm.libelle"),
                new af("sc_libelle", "sc.libelle"),
                new af("m_libelle", "m.libelle"),
                new af("lt_libelle", "lt.libelle"),
                new af("n1_libelle", "n1.libelle"),
                new af("n2_libelle", "n2.libelle"),
                new af("n3_libelle", "n3.libelle"),
                new af("n4_libelle", "n4.libelle"),
                new af("m_code_modele", "m.code_modele"),
                new af("m_no_rfs", "m.no_sous_famille"),
                new af("m_no_famille", "rfs.no_famille"),
                new af("m_no_rayon", "fam.no_rayon"),
                new af("m_no_categorie", WebService.Configuration._SpecificConfig.CategoryIndex > 0 && WebService.Configuration._SpecificConfig.CategoryIndex <= 4 ? string.Format("m.no_categorie{0}", WebService.Configuration._SpecificConfig.CategoryIndex) : "0"),
                new af("s_description", "sm.description"),
                new af("sc_description", "sc.description"),
                new af("m_volume", "m.volume"),
                new af("m_poids", "m.poids"),
                new af("m_no_groupe_taxe", "m.no_groupe_taxe"),
                new af("m_nb_refs", "1"),
                new af("m_list_no_theme", "(SELECT ARRAY_ACCUM(no_theme) FROM thememodele WHERE no_modele = m.no_modele)"),
                new af("a_no_sequencephoto", "c.no_sequencephoto"),
                new af("a_tva", string.Format("(SELECT tt.taux FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.no_groupe_taxe = m.no_groupe_taxe)", WebService.Configuration.NoPaysMagRef)),
                new af("a_pa", "a.pa"),
                new af("a_pv", "a.pva"),
                new af("s_stock", string.Format(@"SELECT SUM(stock-qrev) 
                        FROM article LEFT JOIN libtaille AS lt USING(no_libtaille) WHERE no_critmod = a.no_critmod AND article.no_libtaille = a.no_libtaille AND article.pva > 0 AND lt.libelle <> '.' AND lt.libelle <> '' AND article.quarantaine = 0 AND no_magasin IN ({0})", RepCommon.StringSQL.GenerationIN(WebService.Configuration.NosMagasinStock))),
                new af("c_no_collection", "c.no_collection"),
                new af("c_no_saison", "c.no_saison")
            };
        }

        protected override string GetSqlOrderBy()
        {
            // Rows come back in size-label order.
            return "lt.ordre";
        }

        protected override bool OnFillItem(Product obj, WorkData data)
        {
            int specLangId = WebService.Configuration._SpecificConfig.LangID;
            // Reference is set first because the URL below is built from it.
            obj.Reference.Value = ComputeReference(data);
            // SupplierReference holds ean13. It is the alternative reference, and it is the value
            // passed to AssureSupplierLinkOn for existing products.
            obj.SupplierReference.Value = GetStringData(data, "ean13", false);
            // EAN13 is written only when a type-1 code exists, after passing through
            // EArticle.CheckEAN; otherwise the current value stays.
            if (GetStringData(data, "gencode", false) != "")
            {
                obj.EAN13.Value = EArticle.CheckEAN(GetStringData(data, "gencode", false));
            }
            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OverwriteName) > 0)
            {
                // The name falls back from the site criteria label to the site model label, then
                // the model label, then the model code.
                obj.Name.SetValue(specLangId, ConvertToGenericName(FirstNotNull(GetStringData(data, "sc_libelle", false), GetStringData(data, "s_libelle", false), GetStringData(data, "m_libelle", false), GetStringData(data, "m_code_modele", false))));
            }
            // The brand's PrestaShop ID comes from MarqueExporter, given the brand number
            // m_no_marque.
            obj.ManufacturerID.Value = WebService.MarqueExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_marque"));
            SyncCategories(obj, data);
            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OverwriteDescription) > 0)
            {
                // The criteria description comes first, then the model description. They are
                // joined by a newline and split back into lines for LinesToHtml.
                var fullDescr = GetStringData(data, "sc_description", false) + "\n" + GetStringData(data, "s_description", false);
                obj.Description.SetValue(specLangId, LinesToHtml(fullDescr.Split(new char[] { '\n' })));
            }
            // Si l'URL est modifiée
            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OverwriteURL) > 0)
            {
                // This runs after Reference and Name are set, since the first candidate is
                // reference-dash-name and the second is the supplier reference.
                obj.LinkRewrite.SetValue(specLangId, SmartURLFrom(new string[] {
                    obj.Reference.Value + "-" + obj.Name.GetValue(specLangId),
                    obj.SupplierReference.Value
                }));
            }
            // Utilisation des tags pour les thèmes
            if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OverwriteTags) > 0)
            {
                // Tags are cleared before one is re-added per theme in m_list_no_theme, so themes
                // removed from the model drop off the product.
                obj.Associations.TagsID.Empty();
                foreach (long currNoTheme in GetListNoData(data, "m_list_no_theme"))
                {
                    obj.Associations.TagsID.AssureValue(WebService.TagExporter.AssureExistsOnPrestashopFor(currNoTheme));
                }
            }

            // Les propriétés dont le stock, que si création
            if (obj.IsOnCreation)
            {
                // Supplier, order availability, price display, stock, base price and meta fields
                // are set only when the product is created. The product is available for order
                // unless NoSales is set.
                obj.SupplierID.Value = WebService.Configuration.PrestaShopSupplierID;
                obj.AvailableForOrder.Value = (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoSales) == 0;
                obj.ShowPrice.Value = true;
                // Si l'utilisateur a demandé qu'on vérifie aussi le stock mais pas seulement
                if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0)
                {
                    // Stock is written only when NoStockSync is not set, and it goes through
                    // OnlyPositive.
                    obj.Quantity.Value = OnlyPositive(GetIntData(data, "s_stock"));
                }
                obj.BasePrice.Value = 0; // Forcément PPU
                // MetaTitle is read back from Name, so it follows the name set above. Both meta
                // values pass 255 to FilterMeta.
                obj.MetaTitle.SetValue(specLangId, FilterMeta(obj.Name.GetValue(specLangId), 255));
                obj.MetaDescription.SetValue(specLangId, FilterMeta(GetStringData(data, "s_description", false), 255));
            }

            // Propriétés qui ne dépendent pas du PA (group de taxe/non)
            obj.TaxesGroup.Value = WebService.Configuration._SpecificConfig.GetGroupeTaxeOnPrestaShop(GetNoData(data, "m_no_groupe_taxe"), false);
            // Propriétés dépendant du PA uniquement 
            if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OverwriteDimensions) > 0)
            {
                // m_volume is used only when it arrives as an int array. Index 0 is depth, 1 is
                // width and 2 is height, each divided by 10, so {300, 200, 150} gives depth 30,
                // width 20 and height 15.
                int[] volume = GetData(data, "m_volume", true) as int[];
                if (volume != null)
                {
                    obj.Width.Value = volume[1] / (decimal)10.0;
                    obj.Height.Value = volume[2] / (decimal)10.0;
                    obj.Depth.Value = volume[0] / (decimal)10.0;
                }
                // Weight is divided by 1000 even when m_volume is absent; for example 1500 becomes
                // 1.5.
                obj.Weight.Value = GetDecimalData(data, "m_poids") / 1000;
            }
            if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OverwritePA) > 0)
            {
                // PAHT is set only with OverwritePA, and the supplier link calls later pass it on.
                obj.PAHT.Value = GetDecimalData(data, "a_pa");
            }
            SetPrices(obj, data);
            if (obj.IsOnCreation)
            {
                // New products stay inactive here; OnExportAfter decides activation once the
                // product exists.
                obj.Active.Value = false; // Sinon ça revient au stockage normal !
            }
            else
            {
                // For existing products, photos and the supplier link are handled here. For a new
                // product the same calls run in OnExportAfter, using the row's ean13.
                if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OverwritePhotos) > 0)
                {
                    EModele.ExportProductPhotos(WebService, obj.ID, obj.Associations.ImagesID, obj.DefaultImageID, GetNoData(data, "a_no_sequencephoto"), GetListNoData(data, "a_no_sequencephoto_list_photos"));
                }
                EModele.AssureSupplierLinkOn(WebService, obj.SupplierReference.Value, obj.PAHT.Value, obj.ID, null);
            }
            return true; // Pour qu'il soit bien transformé en datarow
        }

        protected override void OnExportAfter(Product obj, WorkData data, bool hasBeenCreated)
        {
            // Base handling runs first; everything below applies only to a product created by this
            // export.
            base.OnExportAfter(obj, data, hasBeenCreated);
            if (hasBeenCreated)
            {
                // ID -> Référence fournisseur (dans ce cas c'est l'ean 13 de l'article par défaut pour ce fournisseur)
                EModele.AssureSupplierLinkOn(WebService, GetStringData(data, "ean13", false), obj.PAHT.Value/*Pour prévoir éventuelle màj*/, obj.ID, null);
                if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OverwritePhotos) > 0)
                {
                    EModele.ExportProductPhotos(WebService, obj.ID, obj.Associations.ImagesID, obj.DefaultImageID, GetNoData(data, "a_no_sequencephoto"), GetListNoData(data, "a_no_sequencephoto_list_photos"));
                }
                // StockAvailable
                int stock = GetIntData(data, "s_stock");
                // Stock availability is written only for positive stock, PrestaShop 1.5 or later,
                // and without NoStockSync. Every StockAvailable record for the configured shop and
                // this product gets the quantity and is stored.
                if (stock > 0 && WebService.Version >= new Version("1.5") && (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0)
                {
                    StockAvailable currSA = new StockAvailable(WebService);
                    currSA.ForEach(new System.Threading.ThreadStart(() =>
                    {
                        currSA.Quantity.Value = stock;
                        currSA.Store();
                    }), new IFilter[] { new FilterRange("id_shop", WebService.Configuration._SpecificConfig.ShopID), new FilterRange("id_product", obj.ID) });
                }
                // Cas spéciaux
                if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.ActiveIfAvailable) > 0)
                {
                    // ActiveIfAvailable takes precedence over Activate: the product becomes active
                    // only when stock is above 0, so a stock of 0 leaves it inactive.
                    obj.Active.Value = stock > 0;
                }
                else
                {
                    if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.Activate) > 0)
                    {
                        obj.Active.Value = true;
                    }
                }
                // Si on a activé, ou rajouté des images -> il faudra resauvegarder
                if (obj.Active.HasBeenModified || obj.Associations.ImagesID.HasBeenModified)
                {
                    SetPrices(obj, data);
                    obj.Store();
                }
            }
        }

    }

}
