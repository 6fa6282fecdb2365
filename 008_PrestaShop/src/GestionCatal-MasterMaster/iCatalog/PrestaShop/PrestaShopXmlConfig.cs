/*
 * Holds the XML-serialised settings of one PrestaShop site: connection, RFS codes, payment and tax
 * equivalences, PrestaShop ids, reference coding and sync options. The XmlElement names form the
 * stored format, so renaming one stops existing settings from loading into that property. Init
 * keeps ParametrageNiveaux at four entries or more. GetGroupeTaxeOnPrestaShop parses TaxesEquv
 * into a cache that the TaxesEquv setter clears.
 */
namespace sydaZo.PrestaShop
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;
    using TemplateObjet.API;
    using TemplateObjet;
    using System.Xml.XPath;

    public class PrestaShopXmlConfig : TemplateObjet.SerializableXml<PrestaShopXmlConfig>
    {

        private string _CodeRFSDivers;
        private string _CodeRFSFraisDePort;
        private string _CodeRFSFraisEmballage;
        private PrestaShopCatalogMethod _CatalogMethod;
        [XmlElement("url")]
        public string URL
        {
            get
            {
                return _URL;
            }
            set
            {
                _URL = value;
                if (!_URL.StartsWith("http://") && !_URL.StartsWith("https://"))
                {
                    _URL = "http://" + _URL;
                }
                if (!_URL.EndsWith("/"))
                {
                    _URL += "/";
                }
                if (!_URL.EndsWith("/api/"))
                {
                    _URL += "api/";
                }
            }
        }
        [XmlElement("api_key")]
        public string APIKey { get { return _APIKey; } set { _APIKey = value; } }
        [XmlElement("catalog_method")]
        public PrestaShopCatalogMethod CatalogMethod { get { return _CatalogMethod; } set { _CatalogMethod = value; } }
        [XmlElement("catalog_options")]
        public PrestaShopSyncOptions Options { get { return _Options; } set { _Options = value; } }
        /// <summary>
        /// Default payment mapping; the site configuration appends it after its built-in entries
        /// when resolving payment modules.
        /// </summary>
        private string _PrestaShopPayments = "chèque=CH;";
        private string _PrestaTaxes = "";
        private string _ShopCurrencyID;
        private string _ShopID = "1";
        private string _RootCategoryID = "";
        private int _LangID = -1;
        private int _CustomerGroupID = 3;
        private byte _CategorieIndex;
        private int _MaxModeleEach = 100;
        private string _ImportedOrderState = "0";
        private string _StockMvtReason;
        private string _ImportOrderState = "5";
        /// <summary>
        /// Read by the site configuration's GetCodageReference, with groups split by '+' and
        /// alternatives by '|'.
        /// </summary>
        [XmlElement("code_ref")]
        public string CodageReference
        {
            get { return _CodageReference; }
            set { _CodageReference = value; }
        }
        /// <summary>
        /// Default coding when none is stored; GetCodageReference also falls back to ean13 when
        /// this yields no group.
        /// </summary>
        private string _CodageReference = "ean13";
        [XmlElement("max_code_ref_len")]
        public int MaxReferenceLength
        {
            get { return _MaxReferenceLength; }
            set { _MaxReferenceLength = value; }
        }
        private int _MaxReferenceLength = 32;
        private string _URL = "";
        private string _APIKey = "";
        /// <summary>
        /// Default sync options, kept when the stored XML has no catalog_options element.
        /// </summary>
        private PrestaShopSyncOptions _Options = PrestaShopSyncOptions.PAHT | PrestaShopSyncOptions.ManageTags | PrestaShopSyncOptions.ManageDescriptions | PrestaShopSyncOptions.ManageLibelles | PrestaShopSyncOptions.ManageURL;
        /// <summary>
        /// Code de la RFS divers à appliquer sur les équilibrages PrestaShop
        /// </summary>
        [XmlElement("code_rfs_divers")]
        public string CodeRFSDivers
        {
            get
            {
                return _CodeRFSDivers;
            }
            set
            {
                _CodeRFSDivers = value;
            }
        }
        /// <summary>
        /// Code de la RFS divers à appliquer sur les frais port PrestaShop
        /// </summary>
        [XmlElement("code_rfs_port")]
        public string CodeRFSFraisDePort
        {
            get
            {
                return _CodeRFSFraisDePort;
            }
            set
            {
                _CodeRFSFraisDePort = value;
            }
        }
        /// <summary>
        /// Code de la RFS divers à appliquer sur les frais d'emballage PrestaShop
        /// </summary>
        [XmlElement("code_rfs_emballage")]
        public string CodeRFSFraisEmballage
        {
            get
            {
                return _CodeRFSFraisEmballage;
            }
            set
            {
                _CodeRFSFraisEmballage = value;
            }
        }
        /// <summary>
        /// Format : 
        /// chèque=CH;
        /// paypal=ESP
        /// </summary>
        [XmlElement("payments_equiv")]
        public string PaymentsEquv
        {
            get
            {
                return _PrestaShopPayments;
            }
            set
            {
                _PrestaShopPayments = value;
            }
        }
        /// <summary>
        /// Syntaxe en entrée : idGroupeTvaIcatal=prestagname;idGroupeTvaIcatal=prestagname
        /// </summary>
        [XmlElement("taxes_equiv")]
        public string TaxesEquv
        {
            get
            {
                return _PrestaTaxes;
            }
            // Clearing _TaxesPresta makes GetGroupeTaxeOnPrestaShop parse the new string on its
            // next call.
            set
            {
                _PrestaTaxes = value;
                _TaxesPresta = null;
            }
        }
        [XmlElement("presta_currency_id")]
        public string ShopCurrencyID
        {
            get
            {
                return _ShopCurrencyID;
            }
            set
            {
                _ShopCurrencyID = value;
            }
        }
        [XmlElement("presta_shop_id")]
        public string ShopID
        {
            get
            {
                return _ShopID;
            }
            set
            {
                _ShopID = value;
            }
        }
        [XmlElement("presta_shop_customer_id")]
        public int CustomerGroupID
        {
            get
            {
                return _CustomerGroupID;
            }
            set
            {
                _CustomerGroupID = value;
            }
        }
        [XmlElement("presta_shop_root_category")]
        public string RootCategoryID
        {
            get
            {
                return _RootCategoryID;
            }
            set
            {
                _RootCategoryID = value;
            }
        }
        [XmlElement("presta_shop_imported_status")]
        public string ImportedOrderState { get { return _ImportedOrderState; } set { _ImportedOrderState = value; } }
        [XmlElement("presta_shop_import_status")]
        public string ImportOrderState { get { return _ImportOrderState; } set { _ImportOrderState = value; } }
        [XmlElement("lang_id")]
        public int LangID
        {
            get
            {
                return _LangID;
            }
            set
            {
                _LangID = value;
            }
        }

        [XmlElement("category_index")]
        public byte CategoryIndex
        {
            get
            {
                return _CategorieIndex;
            }
            set
            {
                _CategorieIndex = value;
            }
        }

        [XmlElement("presta_stock_reason_id")]
        public string StockMvtReason
        {
            get
            {
                return _StockMvtReason;
            }
            set
            {
                _StockMvtReason = value;
            }
        }
        /// <summary>
        /// Has no XmlElement attribute, so it is serialised under its property name; Init pads it
        /// to four entries.
        /// </summary>
        public PrestaShopNiveauDetail[] ParametrageNiveaux { get; set; }
        
        /// <summary>
        /// Init runs here so a fresh instance already has four level entries; the site
        /// configuration calls it again after loading from XML.
        /// </summary>
        public PrestaShopXmlConfig()
        {
            this.Init();
        }

        /// <summary>
        /// Keeps existing entries in order and appends PrestaShopNiveauDetail.Automatique until
        /// there are four: a stored array of one entry gains three Automatique entries, and an
        /// array of four or more is left untouched.
        /// </summary>
        public void Init()
        {
            if (this.ParametrageNiveaux == null || this.ParametrageNiveaux.Length < 4)
            {
                List<PrestaShopNiveauDetail> pnd = new List<PrestaShopNiveauDetail>();
                if (this.ParametrageNiveaux != null)
                {
                    pnd.AddRange(this.ParametrageNiveaux);
                }
                for (int i = 0; i < 4; i++)
                {
                    if (pnd.Count <= i)
                    {
                        pnd.Add(PrestaShopNiveauDetail.Automatique);
                    }
                }
                this.ParametrageNiveaux = pnd.ToArray();
            }
        }

        [XmlElement("max_modele_each")]
        public int MaxModeleEach
        {
            get
            {
                return _MaxModeleEach;
            }
            set
            {
                _MaxModeleEach = value;
            }
        }

        /// <summary>
        /// Groupe de taxes équivalent sur PrestaShop.
        /// </summary>
        /// <param name="no_taxe"></param>
        /// <param name="returnNullIfNotFound"></param>
        /// <returns></returns>
        public string GetGroupeTaxeOnPrestaShop(long no_taxe, bool returnNullIfNotFound = false)
        {
            // Parses TaxesEquv once as id=name entries separated by ';', with names trimmed and
            // lowercased: "12=Standard;7=Reduit" maps 12 to "standard" and 7 to "reduit". A
            // non-numeric id makes Convert.ToInt64 throw, and for a repeated id the last entry
            // wins.
            Dictionary<long, string> tx = this._TaxesPresta;
            if (tx == null)
            {
                tx = new Dictionary<long, string>();
                foreach(string t in this.TaxesEquv.Split(';')) {
                    string[] x = t.Trim().ToLower().Split('=');
                    if (x.Length == 2) {
                        long id = Convert.ToInt64(x[0].Trim());
                        if (tx.ContainsKey(id)) {
                            tx[id] = x[1].Trim();
                        } else {
                            tx.Add(id, x[1].Trim());
                        }
                    }
                }
                this._TaxesPresta = tx;
            }
            // An unmapped tax group yields null or throws, depending on returnNullIfNotFound.
            if (!tx.ContainsKey(no_taxe))
            {
                if (returnNullIfNotFound)
                {
                    return null;
                }
                else
                {
                    throw new Exception(string.Format("Le groupe de taxes n°{0} n'a pas d'équivalent sur PrestaShop", no_taxe));
                }
            }
            return tx[no_taxe];
        }

        /// <summary>
        /// Cache for GetGroupeTaxeOnPrestaShop; null until first use and again after TaxesEquv
        /// changes.
        /// </summary>
        private Dictionary<long, string> _TaxesPresta;
    }
}
