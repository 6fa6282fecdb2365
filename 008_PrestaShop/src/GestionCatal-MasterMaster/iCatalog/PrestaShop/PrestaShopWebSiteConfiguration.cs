/*
 * Builds the runtime settings for one PrestaShop site, either from a bare URL and API key or from
 * the si_site row of a site number. The database constructor reads the site row and its XML
 * settings first. It then looks up the reference store and the seller that row names, then the
 * three RFS codes from the XML with their current tax rate in the store's country, and finally the
 * stores counted for stock according to the site's stock method. Each step uses values set by the
 * one before. Init must run before Inited reports true, and the payment and reference-coding
 * lookups are parsed once and cached on the instance.
 */
namespace sydaZo.PrestaShop
{
    using LoadResources;
    using RepCommon;
    using RepGestionBase;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using TemplateObjet;

    /// <summary>
    /// Encapsule la configuration d'un site eCommerce PrestaShop.
    /// </summary>
    public class PrestaShopWebSiteConfiguration
    {
        /// <summary>
        /// Starts as an empty config so the URL/key constructor can write into it; the database
        /// constructor replaces it with the XML stored for the site.
        /// </summary>
        internal PrestaShopXmlConfig _SpecificConfig = new PrestaShopXmlConfig();
        /// <summary>
        /// Defaults kept by the URL/key constructor, which never reads the database; the database
        /// constructor overwrites these three from the store, seller and site rows.
        /// </summary>
        private int _CodeMagasinRef = 1;
        private int _CodeVendeur = 1;
        private int _CodeCaisse = 99;
        private long _NoMagasinRef;
        private long _NoPaysMagRef;
        private long _NoVendeur;
        private long _NoTypeCarte;        
        /// <summary>
        /// Filled by the database constructor according to the stock method; the URL/key
        /// constructor leaves it null until Init creates an empty set.
        /// </summary>
        private HashSet<long> _NosMagasinStock;
        internal string _PrestaShopSupplierID;
        internal string _PrestaShopRecuperationSupplierID;
        private bool _Inited;
        /// <summary>
        /// Lazy cache from lowercased payment module name to reglement number, built on the first
        /// GetNoReglementFor call and reused afterwards.
        /// </summary>
        private Dictionary<string, long> _PaymentsPrestaModuleNoReg;

        /// <summary>
        /// Les valeurs de TVA par définition de tva sont identiques qu'on soit sur le site ou en magasin (fusion comptable).
        /// </summary>
        public RFS RFS_Emballage { get; private set; }
        /// <summary>
        /// Les valeurs de TVA par définition de tva sont identiques qu'on soit sur le site ou en magasin (fusion comptable).
        /// </summary>
        public RFS RFS_FraisDePort { get; private set; }
        /// <summary>
        /// Les valeurs de TVA par définition de tva sont identiques qu'on soit sur le site ou en magasin (fusion comptable).
        /// </summary>
        public RFS RFS_Divers { get; private set; }

        public PrestaShopXmlConfig Config
        {
            get
            {
                return this._SpecificConfig;
            }
        }

        /// <summary>
        /// Numéro du magasin de référence pour le site eCommerce.
        /// </summary>
        public long NoMagasinRef
        {
            get
            {
                return this._NoMagasinRef;
            }
        }

        public long NoVendeur
        {
            get
            {
                return this._NoVendeur;
            }
        }

        public long NoPaysMagRef
        {
            get
            {
                return this._NoPaysMagRef;
            }
        }

        /// <summary>
        /// Numéro du fournisseur dédié au site eCommerce.
        /// </summary>
        public string PrestaShopSupplierID
        {
            get
            {
                return this._PrestaShopSupplierID;
            }
        }

        /// <summary>
        /// Numéro de fournisseur dédié aux récupérations sur PrestaShop.
        /// </summary>
        public string PrestaShopRecuperationSupplierID
        {
            get
            {
                return this._PrestaShopRecuperationSupplierID;
            }
        }

        /// <summary>
        /// Magasins à prendre en compte dans le stock en magasin.
        /// </summary>
        public IEnumerable<long> NosMagasinStock
        {
            get
            {
                return this._NosMagasinStock;
            }
        }

        public int CodeMagasinRef
        {
            get
            {
                return this._CodeMagasinRef;
            }
        }

        public int CodeVendeur
        {
            get
            {
                return this._CodeVendeur;
            }
        }

        public int CodeCaisse
        {
            get
            {
                return this._CodeCaisse;
            }
        }

        public long NoTypeCarte
        {
            get
            {
                return this._NoTypeCarte;
            }
        }

        public bool Inited
        {
            get
            {
                return this._Inited;
            }
        }

        /// <summary>
        /// Zero for a site built from URL and key; the database constructor refuses zero, so a
        /// non-zero value marks a configuration loaded from si_site.
        /// </summary>
        public readonly long NoSite = 0;
        /// <summary>
        /// Permet d'obtenir le No site codé pour distinguer qu'il s'agit d'un site interne.
        /// </summary>
        public readonly string CodedNoSite = null;

        /// <summary>
        /// Builds a configuration without database access: the URL goes through the
        /// PrestaShopXmlConfig setter, which normalises it to end in /api/, and the coded site
        /// number is "0.0". The RFS properties stay null, and the stock store set stays null until
        /// Init.
        /// </summary>
        public PrestaShopWebSiteConfiguration(string URL, string Key)
        {
            this._SpecificConfig.URL = URL;
            this._SpecificConfig.APIKey = Key;
            NoSite = 0;
            CodedNoSite = ComputeCodedIdSite(NoSite);
            this._NoMagasinRef = 0;
        }

        /// <summary>
        /// Splits the site number into its low 14 bits and the bits above them, written as
        /// "low.high": 16385 gives 16385 &amp; 0x3fff = 1 and 16385 &gt;&gt; 14 = 1, hence "1.1",
        /// while 0 gives "0.0".
        /// </summary>
        private string ComputeCodedIdSite(long idSite)
        {
            return string.Format("{0}.{1}", idSite & 0x3fffL, idSite>>14);
        }

        /// <summary>
        /// Charge la configuration depuis la base de données.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="id_site"></param>
        public PrestaShopWebSiteConfiguration(ContexteMetier ctx, long id_site)
        {
            // Zero is refused because it is the value the URL/key constructor uses.
            if (id_site == 0)
            {
                throw new LException("Impossible de charger la configuration : aucun numéro de site fourni");
            }

            NoSite = id_site;
            CodedNoSite = ComputeCodedIdSite(NoSite);

            // Read from the site row and used at the end to choose which stores count for stock.
            Parametrage.StockMethod sMethod = Parametrage.StockMethod.All;
            bool found = false;
            // The delegate runs once per row returned and sets found, so a missing site is
            // detected after the call rather than inside it.
            ctx.SQLReader(string.Format(@"SELECT s.no_si_site, s.params, s.no_vendeur, s.no_magasin, s.caisse, s.no_typecarte,
                                                s.stock_method, 1
                                                FROM si_site AS s WHERE s.no_si_site = {0}", NoSite), delegate(RepGestionSQL.SQLReaderResult result) {
                found = true;
                this._NoVendeur = result.DataReader.GetInt64(2);
                this._NoMagasinRef = result.DataReader.GetInt64(3);
                this._CodeCaisse = result.DataReader.GetInt32(4);
                this._NoTypeCarte = result.DataReader.GetInt64(5);
                sMethod = (Parametrage.StockMethod)result.DataReader.GetInt32(6);
                // Column 7 is the literal 1 in the query, so the XML settings are read for every
                // row returned.
                if (result.DataReader.GetInt32(7) == 1)
                {
                    string res = result.DataReader.GetString(1);
                    // An empty or null params column gives a default configuration instead of a
                    // parse.
                    if (res == "" || res == null)
                    {
                        this._SpecificConfig = new PrestaShopXmlConfig();
                    }
                    else
                    {
                        this._SpecificConfig = SerializableXml<PrestaShopXmlConfig>.LoadFromXMLWithError(res);
                    }
                    // Pads the level settings to at least four entries, which the stored XML may
                    // lack.
                    this._SpecificConfig.Init();
                }
            });
            // A missing site is reported as FileNotFoundException, unlike the later lookups, which
            // throw LException.
            if (!found)
            {
                throw new System.IO.FileNotFoundException(LoadPack.StringFormat("La configuration du site {0} n'a pas été trouvée !", NoSite));
            }
            if (this._SpecificConfig == null)
            {
                throw new LException("Le site {0} n'est pas un site PrestaShop !", this._SpecificConfig.URL);
            }

            // Resetting found lets the same flag check each lookup in turn. This query needs
            // _NoMagasinRef from the site row, and the country it returns feeds the tax rate query
            // below.
            found = false;
            ctx.SQLReader(string.Format("SELECT m.code_magasin, m.no_pays FROM magasin AS m WHERE m.no_magasin = {0}", _NoMagasinRef), delegate(RepGestionSQL.SQLReaderResult result) {
                this._CodeMagasinRef = result.DataReader.GetInt32(0);
                this._NoPaysMagRef = result.DataReader.GetInt64(1);
                found = true;
            });
            if (!found)
            {
                throw new LException("Le magasin {0} n'a pas été trouvé !", this._NoMagasinRef);
            }

            found = false;
            // Needs _NoVendeur from the site row; the seller code found replaces the default of 1.
            ctx.SQLReader(string.Format("SELECT v.code_vendeur FROM vendeur AS v WHERE v.no_vendeur = {0}", this._NoVendeur), delegate(RepGestionSQL.SQLReaderResult result) {
                this._CodeVendeur = result.DataReader.GetInt32(0);
                found = true;
            });
            if (!found)
            {
                throw new LException("Le vendeur {0} n'a pas été trouvé !", this._NoVendeur);
            }

            // Only non-empty RFS codes go into the IN list; an empty or null code is left out and
            // then fails its null check after the query.
            List<string> toSearch = new List<string>();
            foreach (string k in new[] { _SpecificConfig.CodeRFSDivers, _SpecificConfig.CodeRFSFraisDePort, _SpecificConfig.CodeRFSFraisEmballage })
            {
                if (k != null && k != "")
                {
                    toSearch.Add(k);
                }
            }

            // For each sous_famille whose code is in the list, the subquery takes the rate of the
            // tax for the reference store's country and the family's tax group whose validity
            // window contains the current time. Because the WHERE clause tests t columns, only
            // taxes with ordre 1 and quarantaine 0 can match.
            ctx.SQLReader(string.Format(@"SELECT rfs.code_rfs, rfs.no_sous_famille, 
            (SELECT tt.taux FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {1} AND t.no_groupe_taxe = rfs.no_groupe_taxe)
                FROM sous_famille AS rfs WHERE rfs.code_rfs IN ({0})", StringSQL.GenerationINCote(toSearch), _NoPaysMagRef), delegate(RepGestionSQL.SQLReaderResult result)
            {
                // TauxTaxe is stored as a multiplier, one plus the rate: a rate column of 0.2
                // gives 1.2.
                RFS rfs = new RFS(result.DataReader.GetInt64(1), decimal.One + result.DataReader.GetDecimal(2));
                string c = result.DataReader.GetString(0);
                // The three tests are independent, so when two configured codes are equal the same
                // RFS object fills both properties.
                if (c == _SpecificConfig.CodeRFSDivers)
                {
                    RFS_Divers = rfs;
                }
                if (c == _SpecificConfig.CodeRFSFraisDePort)
                {
                    RFS_FraisDePort = rfs;
                }
                if (c == _SpecificConfig.CodeRFSFraisEmballage)
                {
                    RFS_Emballage = rfs;
                }
            });

            // All three RFS must be resolved before the configuration is usable; a code that was
            // null is shown as "?" in the message.
            if (RFS_Divers == null)
            {
                throw new Exception(LoadPack.StringFormat("N'a pas pu trouver la RFS {0} pour l'équilibrage !", this._SpecificConfig.CodeRFSDivers == null ? "?" : this._SpecificConfig.CodeRFSDivers));
            }
            if (RFS_FraisDePort == null)
            {
                throw new Exception(LoadPack.StringFormat("N'a pas pu trouver la RFS {0} pour les frais de port !", this._SpecificConfig.CodeRFSFraisDePort == null ? "?" : this._SpecificConfig.CodeRFSFraisDePort));
            }
            if (RFS_Emballage == null)
            {
                throw new Exception(LoadPack.StringFormat("N'a pas pu trouver la RFS {0} pour les frais d'emballage !", this._SpecificConfig.CodeRFSFraisEmballage == null ? "?" : this._SpecificConfig.CodeRFSFraisEmballage));
            }

            // A HashSet absorbs duplicates, for example when one store has several si_magasin
            // rows.
            this._NosMagasinStock = new HashSet<long>();
            string sqlSearchM = null;
            // All counts every store not in quarantine. OnlyNotPublished counts stores with no
            // si_magasin row at all, or with a row for this site that is unpublished, and
            // OnlyPublished counts stores published for this site. DoNotHandle leaves the set
            // empty, and any other value read from the database counts only the reference store.
            switch (sMethod)
            {
                case Parametrage.StockMethod.All:
                    sqlSearchM = "SELECT no_magasin FROM magasin WHERE quarantaine = 0";
                    break;
                case Parametrage.StockMethod.OnlyNotPublished:
                    sqlSearchM = string.Format("SELECT m.no_magasin FROM magasin AS m LEFT JOIN si_magasin AS s ON (s.no_magasin = m.no_magasin) WHERE m.quarantaine = 0 AND ((s.no_si_magasin IS NULL) OR (s.no_si_site = {0} AND s.published = 0))", NoSite);
                    break;
                case Parametrage.StockMethod.OnlyPublished:
                    sqlSearchM = string.Format("SELECT s.no_magasin FROM si_magasin AS s LEFT JOIN magasin AS m ON (m.no_magasin = s.no_magasin) WHERE s.no_si_site = {0} AND s.published > 0 AND m.quarantaine = 0", NoSite);
                    break;
                case Parametrage.StockMethod.DoNotHandle:
                    break;
                default:
                    this._NosMagasinStock.Add(this._NoMagasinRef);
                    break;
            }
            if (sqlSearchM != null)
            {
                ctx.SQLReader(sqlSearchM, delegate(RepGestionSQL.SQLReaderResult result) {
                    this._NosMagasinStock.Add(result.DataReader.GetInt64(0));
                });
            }
        }

        /// <summary>
        /// Initialise la configuration pour permettre le fonctionnement synchronisé, avec la comparaison des états.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="webService"></param>
        public void Init(ContexteMetier ctx, PrestaShopWebService webService)
        {
            // Needed for configurations built from URL and key, whose stock store set is otherwise
            // null; a set already filled by the database constructor is kept as it is.
            if (this._NosMagasinStock == null)
            {
                this._NosMagasinStock = new HashSet<long>();
            }

            this._Inited = true;
        }

        /// <summary>
        /// Récupère l'INoReg du règlement dans iCatalog correspondant au module de paiement de PrestaShop.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="prestaShopModule"></param>
        /// <param name="loopOnError"></param>
        /// <param name="throwExceptionIfNotFound"></param>
        /// <returns>Retourne 0 si non trouvé</returns>
        public long GetNoReglementFor(ContexteMetier ctx, string prestaShopModule, bool loopOnError = true, bool throwExceptionIfNotFound = false)
        {
            // The map is built in a local and stored in the field only when complete, so an
            // exception while querying leaves the cache empty and the next call rebuilds it.
            Dictionary<string, long> pmp = this._PaymentsPrestaModuleNoReg;
            if (pmp == null)
            {
                pmp = new Dictionary<string, long>();
                // Built-in entries come first and the site's PaymentsEquv string follows, so a
                // configured entry with the same module name overwrites the built-in number; the
                // "*" entry serves as the fallback below.
                foreach (var payment in ("detaxe=DE;remise_caisse=RE;voucher=RB;*=RG;" + this._SpecificConfig.PaymentsEquv).Split(';'))
                {
                    // Each entry is trimmed and lowercased before splitting, and entries without
                    // exactly one '=' are skipped: "Chèque=CH" becomes module "chèque", and the
                    // query looks for type_reg 'ch'.
                    string[] eqv = payment.Trim().ToLower().Split('=');
                    if (eqv.Length == 2)
                    {
                        // Each reglement row of that type overwrites the previous one, so the last
                        // row returned wins; with no row the module gets no entry.
                        ctx.SQLReader($"SELECT no_reglement FROM reglement WHERE type_reg = '{TemplateObjet.API.FormatString.SqlEscape(eqv[1])}'",
                            delegate (RepGestionSQL.SQLReaderResult result)
                            {
                                string code = eqv[0].Trim();
                                if (pmp.ContainsKey(code))
                                {
                                    pmp[code] = result.DataReader.GetInt64(0);
                                }
                                else
                                {
                                    pmp.Add(code, result.DataReader.GetInt64(0));
                                }
                            });
                    }
                }

                this._PaymentsPrestaModuleNoReg = pmp;
            }

            // The lookup key is normalised the same way as the map keys, so module names match
            // whatever their case or surrounding spaces.
            string lw = prestaShopModule.Trim().ToLower();
            if (pmp.ContainsKey(lw))
            {
                return pmp[lw];
            }
            // Throwing takes precedence over the fallback. The fallback retries once with "*" and
            // both flags off, so it returns the "*" number or 0 and cannot recurse further.
            if (throwExceptionIfNotFound)
            {
                throw new Exception(LoadPack.StringFormat("Mode de règlement '{0}' non trouvé !", prestaShopModule));
            }
            else if (loopOnError)
            {
                return GetNoReglementFor(ctx, "*", false, false);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Cached result of GetCodageReference; once it is set, later changes to the config's
        /// CodageReference are not seen.
        /// </summary>
        private string[][] __CodageReference;
        /// <summary>
        /// Parses CodageReference as groups separated by '+', with alternatives inside a group
        /// separated by '|', trimming each part: "ean13 | upc + reference" gives
        /// [["ean13","upc"],["reference"]].
        /// </summary>
        public string[][] GetCodageReference()
        {
            if (this.__CodageReference == null)
            {
                List<string[]> codage = new List<string[]>();
                if (this._SpecificConfig.CodageReference != null)
                {
                    foreach (string k in this._SpecificConfig.CodageReference.Split('+'))
                    {
                        string kv = k.Trim();
                        // Blank groups are dropped, but a group holding only separators, such as
                        // "|", still adds an empty array.
                        if (kv.Length > 0)
                        {
                            List<string> articleCodageOne = new List<string>();
                            foreach (string articleCodage in kv.Split('|'))
                            {
                                string articleCodageV = articleCodage.Trim();
                                if (articleCodageV.Length > 0)
                                {
                                    articleCodageOne.Add(articleCodageV);
                                }
                            }
                            codage.Add(articleCodageOne.ToArray());
                        }
                    }
                }
                // With no usable group, including a null setting, the result is a single group
                // containing "ean13".
                if (codage.Count == 0)
                {
                    codage.Add(new string[] { "ean13" });
                }
                this.__CodageReference = codage.ToArray();
            }
            return this.__CodageReference;
        }


        /// <summary>
        /// Stocke les informations d'une RFS (numéro et taux)
        /// </summary>
        public class RFS
        {
            public long No { get; private set; }
            /// <summary>
            /// Multiplier that includes the tax, built by the database constructor as one plus the
            /// rate.
            /// </summary>
            public decimal TauxTaxe { get; private set; }
            internal RFS(long no, decimal taxe)
            {
                this.No = no;
                this.TauxTaxe = taxe;
            }
        }

    }
}
