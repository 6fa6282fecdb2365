/*
 * Exports each sellable article, one size of a critmod, to PrestaShop as a Combination of the
 * product built from its model. GetSqlFields, GetSqlFrom, GetSqlWhere and GetSqlWherePublished
 * assemble one row per article, with subqueries for codes, stock, tax rate, size count and level
 * data. OnFillItem attaches the combination to its product through the model exporter that matches
 * the catalog method, then builds its option values from the levels and the size and sets prices,
 * references and photos. After a creation, OnExportAfter adds the supplier link, pushes stock and
 * syncs the model again. GetProduct and the optional photo cache keep state between calls on the
 * same instance.
 */
namespace sydaZo.PrestaShop.Exporters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using logger;
    using RepCommon;
    using LoadResources;
    using TemplateObjet.API;

    using sydaZo.PrestaShop.Objects;

    internal class EArticle : PrestaShopExporter<sydaZo.PrestaShop.Objects.Combination>
    {
        #region Variables

        /// <summary>
        /// Maps a product ID to that product's image IDs. It is null unless InitPhotoCache has been
        /// called.
        /// </summary>
        private Dictionary<string, List<string>> _CacheModelePhoto;
        /// <summary>
        /// Holds the last product loaded by GetProduct, which lets consecutive combinations of the
        /// same product reuse one load.
        /// </summary>
        private sydaZo.PrestaShop.Objects.Product _PrestaProductCache = null;

        #endregion

        #region Override Members

        protected override string AlternativeRefNameOnPrestaShop
        {
            get { return "supplier_reference"; }
        }

        public override string GetAlternativeReferenceFor( Combination obj )
        {
            return obj.SupplierReference.Value;
        }

        /// <summary>
        /// Uses the "key" column, which holds all type 0 codes of the size joined by newlines.
        /// </summary>
        protected override string GetAlternativeRefFor( WorkData data )
        {
            return GetStringData( data, "key", false );
        }

        public override string MapLocalName
        {
            get { return "article"; }
        }
        public override string ExporterName
        {
            get { return "articles"; }
        }

        #endregion

        #region Constructors

        public EArticle( PrestaShopWebService webService )
            : base( webService, true )
        { }

        #endregion

        #region PrestaShopExporter Members Implementations

        protected override Combination CreatePrestaShopObject()
        {
            return new Combination( WebService );
        }

        protected override string GetSqlQueryFieldID()
        {
            return @"s.no_article";
        }

        /// <summary>
        /// Timestamps from the article, critmod, si_critmod, modele and si_modele rows joined in
        /// GetSqlFrom.
        /// </summary>
        protected override string [] GetSqlQueryFieldLastModif()
        {
            return new string [] {
                @"s.t_lastmodif", @"c.t_lastmodif", @"sic.t_lastmodif",
                @"m.t_lastmodif", @"sim.t_lastmodif"
            };
        }

        protected override IEnumerable<af> GetSqlFields()
        {
            // Joins with a newline every trimmed type 0 code linked to this critmod and size.
            var sqlListCodeUpc = @"(SELECT STRING_AGG(TRIM(ic.code), '\n') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = s.no_critmod AND icc.no_libtaille = s.no_libtaille AND ic.type = 0)";

            // Every alias declared here is read back by name in OnFillItem through the Get...Data
            // helpers.
            var specConf = WebService.Configuration._SpecificConfig;

            var list = new List<af>()
                {
                    new af( @"key", sqlListCodeUpc ),
                    new af( @"s_no_libtaille", @"s.no_libtaille" ), new af( @"s_no_modele", @"c.no_modele" ), new af( @"m_code_modele", @"m.code_modele" ),
                    new af( @"s_no_niveau1", "c.no_niveau1" ), new af( "s_no_niveau2", "c.no_niveau2" ), new af( "s_no_niveau3", "c.no_niveau3" ), new af("s_no_niveau4", "c.no_niveau4"),
                    new af( @"lt_libelle", "lt.libelle" ),
                    new af( @"n1_libelle", @"n1.libelle" ), new af( @"n2_libelle", @"n2.libelle" ), new af( @"n3_libelle", @"n3.libelle" ), new af( @"n4_libelle", @"n4.libelle" ),
                    new af( @"s_pa", @"s.pa" ), new af( @"s_pv", @"s.pva" ),
                    new af( @"s_tva", String.Format( @"SELECT tt.taux FROM tauxtaxe AS tt 
                                    LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0)
                                    WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.no_groupe_taxe = m.no_groupe_taxe",
                                                       WebService.Configuration.NoPaysMagRef
                                                     )
                    ),
                    new af( @"s_no_sequencephoto", @"c.no_sequencephoto" ),
                    new af( @"s_nb_tailles", @"SELECT COUNT(DISTINCT article.no_libtaille) FROM article LEFT JOIN libtaille ON (libtaille.no_libtaille = article.no_libtaille) WHERE article.no_critmod = s.no_critmod AND article.quarantaine = 0 AND libtaille.libelle <> '' AND libtaille.libelle <> '.'" ),
                    new af( @"ean13", @"TRIM((SELECT MIN(ic.code) FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) LEFT JOIN libtaille USING (no_libtaille) WHERE icc.no_critmod = s.no_critmod AND icc.no_libtaille = s.no_libtaille AND ic.type = 0 AND libtaille.libelle <> '' AND libtaille.libelle <> '.')::VARCHAR)" ),
                    new af( @"gencode", @"TRIM((SELECT MIN(ic.code) FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code)  LEFT JOIN libtaille USING (no_libtaille) WHERE icc.no_critmod = s.no_critmod AND icc.no_libtaille = s.no_libtaille AND ic.type = 1 AND libtaille.libelle <> '' AND libtaille.libelle <> '.')::VARCHAR)" ),
                    new af( @"s_stock", String.Format( @"SELECT SUM(stock-qrev) 
                                    FROM article LEFT JOIN libtaille USING (no_libtaille) WHERE no_critmod = s.no_critmod AND article.no_libtaille = s.no_libtaille AND libtaille.libelle <> '' AND libtaille.libelle <> '.' AND article.quarantaine = 0 AND no_magasin IN ({0})",
                                                       RepCommon.StringSQL.GenerationIN( WebService.Configuration.NosMagasinStock )
                                                     )
                           )
                    };

            // s_niveaux and the s_nb_niveauN counts are added only when MonoNiveau is off.
            // Otherwise s_no_niveau carries the critmod number, which the MonoNiveau branch of
            // OnFillItem reads.
            if( ( specConf.Options & PrestaShopSyncOptions.MonoNiveau ) == 0 )
            {
                // Lists each published, non-quarantined critmod of the same model as
                // "n1-n2-n3-n4", separated by ";". This is the string parsed by LevelsUses.
                list.Add( new af( @"s_niveaux", String.Format( @"SELECT array_to_string(ARRAY_ACCUM(lc.no_niveau1 || '-' || lc.no_niveau2 || '-' || lc.no_niveau3 || '-' || lc.no_niveau4), ';')
                        FROM critmod AS lc 
                        LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) 
                        WHERE lc.no_modele = c.no_modele AND lc.quarantaine = 0 AND slc.published > 0"
                                      , WebService.Configuration.NoSite
                                      ) )
                        );

                if( specConf.ParametrageNiveaux [ 0 ] == PrestaShopNiveauDetail.Jamais )
                    list.Add( new af( @"s_nb_niveau1", String.Format( @"SELECT COUNT(DISTINCT lc.no_niveau1) FROM critmod AS lc LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) WHERE lc.no_modele = c.no_modele AND lc.no_niveau2 = c.no_niveau2 AND lc.no_niveau3 = c.no_niveau3 AND lc.no_niveau4 = c.no_niveau4 AND lc.quarantaine = 0 AND slc.published > 0"
                    , WebService.Configuration.NoSite ) ) );

                if( specConf.ParametrageNiveaux [ 1 ] == PrestaShopNiveauDetail.Jamais )
                    list.Add( new af( @"s_nb_niveau2", String.Format( @"SELECT COUNT(DISTINCT lc.no_niveau2) FROM critmod AS lc LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) WHERE lc.no_modele = c.no_modele AND lc.no_niveau1 = c.no_niveau1 AND lc.no_niveau3 = c.no_niveau3 AND lc.no_niveau4 = c.no_niveau4 AND lc.quarantaine = 0 AND slc.published > 0"
                    , WebService.Configuration.NoSite ) ) );

                if( specConf.ParametrageNiveaux [ 2 ] == PrestaShopNiveauDetail.Jamais )
                    list.Add( new af( @"s_nb_niveau3", String.Format( @"SELECT COUNT(DISTINCT lc.no_niveau3) FROM critmod AS lc LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) WHERE lc.no_modele = c.no_modele AND lc.no_niveau1 = c.no_niveau1 AND lc.no_niveau2 = c.no_niveau2 AND lc.no_niveau4 = c.no_niveau4 AND lc.quarantaine = 0 AND slc.published > 0"
                    , WebService.Configuration.NoSite ) ) );

                if( specConf.ParametrageNiveaux [ 3 ] == PrestaShopNiveauDetail.Jamais )
                    list.Add( new af( @"s_nb_niveau4", String.Format( @"SELECT COUNT(DISTINCT lc.no_niveau4) FROM critmod AS lc LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) WHERE lc.no_modele = c.no_modele AND lc.no_niveau1 = c.no_niveau1 AND lc.no_niveau2 = c.no_niveau2 AND lc.no_niveau3 = c.no_niveau3 AND lc.quarantaine = 0 AND slc.published > 0"
                    , WebService.Configuration.NoSite ) ) );
            }
            else list.Add( new af( @"s_no_niveau", @"c.no_critmod" ) );

            return list;
        }

        protected override string GetSqlFrom()
        {
            return String.Format( @"article AS s
                        LEFT JOIN critmod AS c ON (c.no_critmod = s.no_critmod)
                        LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = c.no_niveau1) 
                        LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = c.no_niveau2) 
                        LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = c.no_niveau3) 
                        LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = c.no_niveau4) 
                        LEFT JOIN libtaille AS lt ON (lt.no_libtaille = s.no_libtaille)
                        LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {0})
                        LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                        LEFT JOIN si_modele AS sim ON (sim.no_modele = c.no_modele AND sim.no_si_site = {0})
                            ", WebService.Configuration.NoSite );
        }

        /// <summary>
        /// Keeps articles of the reference store with a positive pva and a size label that is
        /// neither empty nor ".". Strict mode also requires the model's reference count from
        /// EModele to be positive.
        /// </summary>
        protected override string GetSqlWhere()
        {
            if( WebService.Configuration._SpecificConfig.CatalogMethod == PrestaShopCatalogMethod.Strict )
                return String.Format( @"s.no_magasin = {0} AND s.pva > 0 AND (lt.libelle <> '.' AND lt.libelle <> '') AND ({1} > 0)",
                    WebService.Configuration.NoMagasinRef, EModele.GetModeleNbRefsSqlField( WebService.Configuration.NoSite, "m.no_modele" ) );

            return String.Format( @"s.no_magasin = {0} AND s.pva > 0 AND (lt.libelle <> '.' AND lt.libelle <> '')",
                WebService.Configuration.NoMagasinRef );
        }

        protected override string GetSqlOrderBy()
        {
            // Sizes come out in their configured order.
            return @"lt.ordre";
        }

        protected override string GetSqlWherePublished()
        {
            // An article must be out of quarantine, and so must its model and critmod, and it must
            // be published on this site's si_critmod row.
            return @"s.quarantaine = 0 AND sic.published > 0 AND m.quarantaine = 0 AND c.quarantaine = 0";
        }

        #endregion

        /// <summary>
        /// Loads the product only when the cached one is missing or has another ID. A failed load
        /// stores null, so the next call tries again. When throwExceptionIfNotFound is true, a
        /// missing product raises LException instead of returning null.
        /// </summary>
        protected Product GetProduct( string prestaProductID, bool throwExceptionIfNotFound = true )
        {
            var ret = _PrestaProductCache;

            if( ret == null || ret.ID != prestaProductID )
            {
                ret = new Product( WebService );
                if( !ret.Load( prestaProductID ) ) ret = null;

                _PrestaProductCache = ret;
            }

            if( throwExceptionIfNotFound && ret == null )
                throw new LoadResources.LException( "le produit prestashop PS#{0} n'a pas été trouvé", prestaProductID );

            return ret;
        }

        /// <summary>
        /// Everything here runs only for a combination that has just been created. Existing
        /// combinations get their supplier link inside OnFillItem instead.
        /// </summary>
        protected override void OnExportAfter( Combination obj, WorkData data, bool hasBeenCreated )
        {
            base.OnExportAfter( obj, data, hasBeenCreated );

            if ( hasBeenCreated )
            {
                // Passes the ean13 column, the smallest type 0 code, along with the purchase
                // price, product ID and combination ID.
                EModele.AssureSupplierLinkOn( WebService, GetStringData( data, @"ean13", false ), obj.PAHT.Value, obj.ProductID.Value, obj.ID );
                
                if( ( WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync ) == 0 )
                {
                    // Stock is pushed only when it is positive and NoStockSync is off.
                    var stock = GetIntData( data, @"s_stock" );

                    if( stock > 0 )
                    {
                        // The quantity is written to StockAvailable only for PrestaShop version
                        // 1.5 and later. Each matching record for the configured shop and this
                        // combination ID gets the stock value and is stored.
                        if( WebService.Version >= new Version( "1.5" ) )
                        {
                            var sa = new StockAvailable( WebService );

                            sa.ForEach( () =>
                                   {
                                       sa.Quantity.Value = stock;
                                       sa.Store();
                                   },
                            new IFilter [] {
                                new FilterRange( "id_shop", WebService.Configuration._SpecificConfig.ShopID, null ),
                                new FilterRange( "id_product_attribute", obj.ID, null )
                            },
                            null, false, 0, 0
                           );
                        }

                        // With AutoActiveOnStock, the parent product is activated when it is
                        // inactive, and it is stored only in that case.
                        if( ( WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.AutoActiveOnStock ) != 0 )
                        {
                            var product = GetProduct( obj.ProductID.Value );

                            if( !product.Active.Value )
                            {
                                product.Active.Value = true;
                                product.Store();
                            }
                        }
                    }
                }

                // The product is synced again through whichever model exporter matches the catalog
                // method. Any other method skips this step.
                switch (WebService.Configuration._SpecificConfig.CatalogMethod)
                {
                    case PrestaShopCatalogMethod.Strict:
                    WebService.Modele_SimpleExporter.SyncOnPrestaShop( GetNoData( data, @"s_no_modele" ) );
                    break;

                    case PrestaShopCatalogMethod.Natural:
                    WebService.Modele_MultipleExporter.SyncOnPrestaShop( GetNoData( data, @"s_no_modele" ) );
                    break;
                }
            }
        }

        #region Cache Management

        /// <summary>
        /// With the cache set to null, OnFillItem reads the product's images through GetProduct
        /// every time.
        /// </summary>
        public void DontUsePhotoCache()
        {
            _CacheModelePhoto = null;
        }

        /// <summary>
        /// Starts an empty cache, so each product's image list is read once and then reused for its
        /// other combinations.
        /// </summary>
        public void InitPhotoCache()
        {
            _CacheModelePhoto = new Dictionary<string, List<string>>();
        }

        #endregion

        #region Static Members

        /// <summary>
        /// Returns one flag per configured level, telling whether that level must become an option
        /// of the combination. The flags are based on the "n1-n2-n3-n4" entries of s_niveaux.
        /// Entries with fewer than four parts are skipped, and a part that is not numeric makes
        /// Convert.ToInt64 throw. An empty string yields no entries, and then every flag stays
        /// false.
        /// </summary>
        public static bool [] LevelsUses( PrestaShopWebService webService, string levelData )
        {
            var specConfig = webService.Configuration._SpecificConfig;

            // Niveaux utilisés
            var levelsUses = new bool [ specConfig.ParametrageNiveaux.Length ];

            // Création d'une liste des niveaux créé par les déclianaisons
            var allLevels = new List<Int64 []>();

            foreach( var level in levelData.Split( new char [] { ';' } ) )
            {
                string [] split = level.Split( new char [] { '-' } );

                if( split.Length >= 4 )
                {
                    var levels = new Int64 [ 4 ];

                    for( int lvl = 0; lvl < levels.Length; lvl++ )
                        levels [ lvl ] = Convert.ToInt64( split [ lvl ] );

                    allLevels.Add( levels );
                }
            }

            if( allLevels.Count > 0 )
            {
                // Vérification de chaque entrées
                for( int lvl = 0; lvl < levelsUses.Length; lvl++ )
                {
                    // Si tous les niveaux sauf Toujours
                    if( specConfig.ParametrageNiveaux [ lvl ] != PrestaShopNiveauDetail.Toujours )
                    {
                        // Initialisation de la valeur
                        levelsUses [ lvl ] = specConfig.ParametrageNiveaux [ lvl ] == PrestaShopNiveauDetail.Automatique;

                        // Tous les niveaux
                        if( specConfig.ParametrageNiveaux [ lvl ] == PrestaShopNiveauDetail.Automatique )
                        {
                            // The level counts as used when any entry's value differs from the
                            // first entry's value, because last only moves forward when it is
                            // equal. For example, "1-2-3-4;1-5-3-4" sets the flag for index 1 and
                            // clears it for index 0.
                            var matched = false;
                            var last = allLevels [ 0 ] [ lvl ];

                            foreach( var other in allLevels )
                            {
                                if( other [ lvl ] != last )
                                {
                                    matched = true;
                                    break;
                                }

                                last = other [ lvl ];
                            }

                            levelsUses [ lvl ] = matched;
                        }
                        // Niveaux déterminant une unicité de l'article
                        else
                        {
                            // The other three level values form a key. A repeated key means two
                            // entries differ only at this level, so the level is needed to tell
                            // them apart. For example, "1-2-3-4;1-5-3-4" gives the key "1;3;4;"
                            // twice for index 1.
                            var matched = false;
                            var levelCodes = new Dictionary<string, int>();

                            foreach( var niveaux in allLevels )
                            {
                                var otherLevel = new System.Text.StringBuilder();

                                for( int other = 0; other < levelsUses.Length; other++ )
                                {
                                    if( other == lvl ) continue;

                                    otherLevel.Append( niveaux [ other ].ToString() );
                                    otherLevel.Append( @";" );
                                }

                                var code = otherLevel.ToString();

                                if( levelCodes.ContainsKey( code ) )
                                {
                                    matched = true;
                                    break;
                                }

                                levelCodes.Add( code, 1 );
                            }

                            levelsUses [ lvl ] = matched;
                        }
                    }
                    // Niveau toujours => On vérifie si dans les données il n'y a pas de valeur différentes de NO_LEVEL
                    else
                    {
                        // For a level set to Toujours, the flag is set as soon as any entry has a
                        // value other than 16384.
                        levelsUses [ lvl ] = false;

                        foreach( var levels in allLevels )
                            if( levels [ lvl ] != 16384 )
                            {
                                levelsUses [ lvl ] = true;
                                break;
                            }
                    }
                }
            }
            
            return levelsUses;
        }

        /// <summary>
        /// Null gives "". A code longer than 13 characters is logged as a warning and replaced by
        /// "". Any other code is returned unchanged, so a 14-character code is dropped while a
        /// 13-character one passes.
        /// </summary>
        public static string CheckEAN( string gencode )
        {
            if( gencode == null )
                return "";
            
            if( gencode.Length > 13 )
            {
                ULog.AppLog.Warning( "Le gencode {0} est trop grand (13 caractères maximum) : il n'a pas été communiqué à Prestashop", gencode );
                return "";
            }

            return gencode;
        }

        #endregion

        /// <summary>
        /// Returns false without building options when no product ID can be obtained, or when no
        /// option value at all can be attached.
        /// </summary>
        protected override bool OnFillItem( Combination obj, WorkData data )
        {
            var noModel = GetNoData( data, @"s_no_modele" );

            // The product comes from the multiple model exporter in Natural mode and from the
            // simple one in Strict mode. With any other method, ProductID keeps its current value.
            if( WebService.Configuration._SpecificConfig.CatalogMethod == PrestaShopCatalogMethod.Natural )
                obj.ProductID.Value = WebService.Modele_MultipleExporter.AssureExistsOnPrestashopFor( noModel );
            else if( WebService.Configuration._SpecificConfig.CatalogMethod == PrestaShopCatalogMethod.Strict )
                    obj.ProductID.Value = WebService.Modele_SimpleExporter.AssureExistsOnPrestashopFor( noModel );

            if( obj.ProductID.IsZero ) return false;

            // The initial quantity is set only when the combination is created and stock sync is
            // on, and the stock is passed through OnlyPositive first.
            if( obj.IsOnCreation && ( WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync ) == 0 )
                obj.Quantity.Value = OnlyPositive( GetIntData( data, @"s_stock" ) );

            // The option list is cleared so it can be rebuilt from this row's data on every
            // export.
            obj.Associations.ProductOptionsID.Empty();

            if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.MonoNiveau) > 0)
            {
                // In MonoNiveau mode, one combined level option is added from s_no_niveau when any
                // of the four levels is not 16384, or in Strict mode when the critmod has fewer
                // than two sizes.
                if (GetNoData(data, "s_no_niveau1") != 16384
                    || GetNoData(data, "s_no_niveau2") != 16384
                    || GetNoData(data, "s_no_niveau3") != 16384
                    || GetNoData(data, "s_no_niveau4") != 16384
                    || (GetIntData(data, "s_nb_tailles") < 2 && WebService.Configuration.Config.CatalogMethod == PrestaShopCatalogMethod.Strict)
                    )
                    obj.Associations.ProductOptionsID.AssureValue(WebService.NiveauJumele.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_niveau")));
            }
            else
            {
                    // Otherwise, each level that LevelsUses flags adds its own level option
                    // through the exporter at the same index.
                    var levels = LevelsUses( WebService, GetStringData(data, "s_niveaux", false) );

                    for( int num = 0; num < levels.Length; num++ )
                        if( levels[num] ) 
                            obj.Associations.ProductOptionsID.AssureValue( WebService.NiveauExporter[num].AssureExistsOnPrestashopFor( GetNoData( data, @"s_no_niveau" + (num + 1) ) ) );
            }

            // The size option is added whenever the critmod has at least one size with a real
            // label.
            if (GetIntData(data, "s_nb_tailles") > 0)
                obj.Associations.ProductOptionsID.AssureValue(WebService.TailleExporter.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_libtaille")));

            // When no option was added at all, the fallback first tries levels set to Jamais whose
            // value is not 16384, then the size. If the list is still empty, OnFillItem returns
            // false.
            if( obj.Associations.ProductOptionsID.Count <= 0 )
            {
                var parametrageNiveaux = WebService.Configuration._SpecificConfig.ParametrageNiveaux;

                for( int num = 0; num < parametrageNiveaux.Length; num++ )
                {
                    var no = GetNoData( data, @"s_no_niveau" + ( num + 1 ) );

                    if( parametrageNiveaux [ num ] == PrestaShopNiveauDetail.Jamais && no != 16384 )
                        obj.Associations.ProductOptionsID.AssureValue( WebService.NiveauExporter [ num ].AssureExistsOnPrestashopFor( no ) );
                }

                if( obj.Associations.ProductOptionsID.Count <= 0 )
                    obj.Associations.ProductOptionsID.AssureValue( WebService.TailleExporter.AssureExistsOnPrestashopFor( GetNoData( data, @"s_no_libtaille" ) ) );

                if( obj.Associations.ProductOptionsID.Count <= 0 ) return false;
            }

            if( ( WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontExportPurshase ) > 0 )
                obj.PAHT.Value = GetDecimalData( data, @"s_pa" );

            if( ( WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice ) == 0 || obj.IsOnCreation )
            {
                // The sale price is stored without tax. A pva of 12 with a rate of 0.2 gives 12 /
                // 1.2 = 10.
                var tva = 1 + GetDecimalData( data, @"s_tva" );
                obj.PVHT.Value = GetDecimalData( data, @"s_pv" ) / tva;
            }

            obj.Reference.Value = ComputeReference( data );

            // SupplierReference is the value that GetAlternativeReferenceFor returns for this
            // combination.
            obj.SupplierReference.Value = GetStringData( data, @"ean13", false );
            obj.EAN13.Value = CheckEAN( GetStringData( data, @"gencode", false ) );

            if( obj.IsOnCreation || ( WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontModifyPhotos ) > 0 )
            {
                List<string> productImagesID = null;

                // With the cache on, a product missing from it is loaded once through GetProduct,
                // and a copy of its image IDs is stored under the product's ID.
                if (_CacheModelePhoto != null)
                {
                    if (!_CacheModelePhoto.ContainsKey(obj.ProductID.Value))
                    {
                        var product = GetProduct(obj.ProductID.Value);
                        _CacheModelePhoto.Add(product.ID, new List<string>(product.Associations.ImagesID));
                    }

                    productImagesID = _CacheModelePhoto[obj.ProductID.Value];
                }
                else productImagesID = new List<string>(GetProduct(obj.ProductID.Value).Associations.ImagesID);

                // Photos are matched against the product's image list, using the critmod's photo
                // sequence and the s_no_sequencephoto_list_photos column.
                EModele.ExportCombinationsPhotos(WebService, obj.ProductID.Value, productImagesID, obj.Associations.ImagesID
                    , GetNoData(data, @"s_no_sequencephoto")
                    , GetListNoData(data, @"s_no_sequencephoto_list_photos"));
            }

            if (!obj.IsOnCreation)
                EModele.AssureSupplierLinkOn(WebService, obj.SupplierReference.Value, obj.PAHT.Value, obj.ProductID.Value, obj.ID);

            return true;
        }
    }
}
