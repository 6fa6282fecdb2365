using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using InfosReaders;
using RepGestionSQL;
using sydaZo.GestionCdes.Enums;
using TemplateObjet;
using LoadResources;
using sydaZo.Parametrage;
using RepCommon;

namespace sydaZo.GestionCdes
{
    /// <summary>
    /// Configuration du Site Internet IPS
    /// </summary>
    public class ConfigSite : SerializableXml<ConfigSite>
    {
        /// <summary>
        /// These public fields are what SerializableXml fills from the site's params column.
        /// CreateFromDataReader applies that XML only to sites whose type is exactly IPS.
        /// </summary>
        public bool FIAnet_Production = false;
        public string ConvertToPrestaShopId;
        public string FIAnet_Id = "";
        public string FIAnet_Login = "";
        public string FIAnet_Password = "";

        /// <summary>
        /// IPS - N° de compte Google Analytics
        /// </summary>
        public string GoogleAnalytics = "";
    }

    /// <summary>
    /// Configuration des Sites Internet
    /// </summary>
    public class ConfigSiteInternet
    {
        /// <summary>
        /// Config mails personnalisé par site
        /// </summary>
        private ParametrageMails _ParametreMails = new ParametrageMails();

        /// <summary>
        /// N° Site Internet
        /// </summary>
        public string NoSite => _NoSite;

        /// <summary>
        /// Libellé du site
        /// </summary>
        public string Libelle => _Libelle;

        /// <summary>
        /// Nom apparant du site
        /// </summary>
        public string Nom => _Nom;

        /// <summary>
        /// Mail de contact du site
        /// </summary>
        public string Mail => _Mail;
        /// <summary>
        /// Type du site
        /// </summary>
        public SiteTypes Type => _SiteType;

        /// <summary>
        /// Magasin par défaut
        /// </summary>
        public InfosMagasin Magasin => _Magasin;

        /// <summary>
        /// N° Vendeur par défaut
        /// </summary>
        public string No_Vendeur => _No_Vendeur;

        /// <summary>
        /// N° Caisse par défaut
        /// </summary>
        public int Caisse => _Caisse;

        /// <summary>
        /// Options de la caisse
        /// </summary>
        public FlagsConfigSite Options => _Options;

        /// <summary>
        /// Méthode de gestion des stocks pour de site internet
        /// </summary>
        public StockMethod StockMethod => _StockMethod;

        /// <summary>
        /// Stock différé
        /// </summary>
        public bool StockDiffere => _StockDiffere;

        /// <summary>
        /// Profil de préparateur de commande
        /// </summary>
        public string No_Profil_Preparateur => _No_Profil_Preparation;
        /// <summary>
        /// N° du type de carte utilisée par défaut lors de la création d'une carte
        /// </summary>
        public string No_TypeCarte => _No_TypeCarte;

        /// <summary>
        /// Configuration des mails automatiques
        /// </summary>
        public ParametrageMails ParametreMails => _ParametreMails;


        /// <summary>
        /// Type des sites Internet
        /// </summary>
        [Flags]
        // ReSharper disable InconsistentNaming
        public enum SiteTypes
        {
            /// <summary>
            /// ALL is IPS | PrestaShop, so it equals 3 and is the default filter of All(). A type
            /// added later must also be OR-ed in here, or All() with no argument will skip sites of
            /// that type.
            /// </summary>
            ALL = IPS | PrestaShop,
            IPS = 1,
            PrestaShop = 2,
        }
        // ReSharper restore InconsistentNaming

        /// <summary>
        /// N° du site Internet
        /// </summary>
        private string _NoSite = "";

        /// <summary>
        /// Libellé du site
        /// </summary>
        private string _Libelle = "";

        /// <summary>
        /// Type du site
        /// </summary>
        private SiteTypes _SiteType = SiteTypes.IPS;

        /// <summary>
        /// Nom complet du site
        /// </summary>
        private string _Nom = "";

        /// <summary>
        /// Mail de contact du site
        /// </summary>
        private string _Mail = "";

        /// <summary>
        /// Magasin de vente
        /// </summary>
        private InfosMagasin _Magasin = InfosMagasin.Empty;

        /// <summary>
        /// Vendeur par défaut
        /// </summary>
        private string _No_Vendeur = "";

        /// <summary>
        /// N° du type de carte utilisée par défaut lors de la création d'une carte
        /// </summary>
        private string _No_TypeCarte = "";

        /// <summary>
        /// N° de la caisse associée au site Internet
        /// </summary>
        private int _Caisse;

        /// <summary>
        /// Options associés à la caisse d'encaissement
        /// </summary>
        private FlagsConfigSite _Options = FlagsConfigSite.MailEnabled
            | FlagsConfigSite.RatingPostModeration
            | FlagsConfigSite.RatingEnabled;

        /// <summary>
        /// Méthode de gestion des stocks pour de site internet
        /// </summary>
        private StockMethod _StockMethod;

        /// <summary>
        /// Stock différé
        /// </summary>
        private bool _StockDiffere;

        /// <summary>
        /// Profil de préparateur de commande
        /// </summary>
        private string _No_Profil_Preparation = "";

        /// <summary>
        /// Configurations spécifiques à IPS
        /// </summary>
        public ConfigSite IPSConfig = new ConfigSite();

        /// <summary>
        /// Constructeur interdit
        /// </summary>
        private ConfigSiteInternet()
        {
        }

        /// <summary>
        /// Création vide
        /// </summary>
        public static ConfigSiteInternet Empty => new ConfigSiteInternet();

        /// <summary>
        /// Champs SQL à lire
        /// </summary>
        /// <param name="site_alias">Alias du site</param>
        /// <param name="mag_alias">Alias du magasin</param>
        /// <param name="pays_alias">Alias du pays du magasin</param>
        /// <param name="monnaie_alias">Alias de la monnaie du magasin</param>
        /// <param name="soc_alias">Alias de la société du magasin</param>
        /// <param name="pays_soc_alias">Alias du pays de la société du magasin</param>
        public static string GetSqlFields(string site_alias, string mag_alias, string pays_alias, string monnaie_alias, string soc_alias, string pays_soc_alias)
        {
            // Every column is aliased "{alias}_{column}" (with "sic", libelle becomes "sic.libelle
            // AS sic_libelle"). CreateFromDataReader looks columns up by those names, so a rename
            // here must be made there too. The store columns come after the site columns and use
            // the other aliases, which must be the same ones passed to
            // InfosMagasin.CreateFromDataReader.
            return
                $"{site_alias}.no_si_site AS {site_alias}_no_si_site, {site_alias}.libelle AS {site_alias}_libelle, {site_alias}.title AS {site_alias}_title, {site_alias}.flags AS {site_alias}_flags, {site_alias}.no_vendeur AS {site_alias}_no_vendeur, {site_alias}.caisse AS {site_alias}_caisse, {site_alias}.no_magasin AS {site_alias}_no_magasin, {site_alias}.no_profil AS {site_alias}_no_profil, {site_alias}.mails_template AS {site_alias}_mails_template, {site_alias}.stock_method AS {site_alias}_stock_method, {site_alias}.stock_differe AS {site_alias}_stock_differe, {site_alias}.params AS {site_alias}_params, {site_alias}.contact_mail AS {site_alias}_contact_mail, {site_alias}.no_typecarte AS {site_alias}_no_typecarte, {site_alias}.site_type AS {site_alias}_site_type, " +
                InfosMagasin.GetSqlFields(mag_alias, pays_alias, monnaie_alias, soc_alias, pays_soc_alias);
        }

        /// <summary>
        /// Chargement d'un site d'apres son n°
        /// </summary>
        /// <param name="LoadingTraitment">Traitement de chargement</param>
        /// <param name="SqlPool">Pool de connexions SQL</param>
        /// <param name="No">N° du site</param>
        /// <returns>Site</returns>
        public static ConfigSiteInternet CreateFromNo(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string No)
        {
            // Returns null, not Empty, when nothing matches, so callers must test for null. Only
            // the first row is kept. Unlike All(), this path does not exclude quarantined sites.
            ConfigSiteInternet[] sets = CreateFromNos(LoadingTraitment, SqlPool, No);
            if (sets.Length < 1)
            {
                return null;
            }
            return sets[0];
        }
        
        /// <summary>
        /// Chargement de tous les sites
        /// </summary>
        /// <param name="LoadingTraitment">Traitement de chargement</param>
        /// <param name="SqlPool">Pool de connexions SQL</param>
        /// <param name="TypesWanted">Types de sites à charger. (All = All)</param>
        /// <returns>Table des sites</returns>
        public static ConfigSiteInternet[] All(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, SiteTypes TypesWanted = SiteTypes.ALL)
        {
            // Keeps only sites with quarantaine = 0 whose site_type shares at least one bit with
            // TypesWanted. With PrestaShop (2), rows of type 2 or 3 match and type 1 does not;
            // with 0, nothing matches. The LEFT JOINs keep a site even when its store, currency,
            // country or company row is missing.
            SQLDirectReader reader = new SQLDirectReader(SqlPool, "SELECT " + GetSqlFields("sic", "mag", "pay", "mon", "soc", "psoc")
                + " FROM si_site AS sic LEFT JOIN magasin AS mag"
                + " ON (mag.no_magasin = sic.no_magasin) LEFT JOIN monnaies AS mon ON (mon.no_monnaies = mag.no_monnaies) LEFT JOIN pays AS pay ON (pay.no_pays = mag.no_pays) "
                + $"LEFT JOIN societe AS soc ON (soc.no_societe = mag.no_societe) LEFT JOIN pays AS psoc ON (psoc.no_pays = soc.no_pays) WHERE sic.quarantaine = 0 AND (sic.site_type & {(int)TypesWanted}) > 0");
            // The list travels through ContextData because the static row callback has no other
            // way to reach it. Sites are appended in the order the rows are read.
            List<ConfigSiteInternet> list = new List<ConfigSiteInternet>();
            reader.ContextData = list;
            reader.DatasTraitment += loadFromNo_DatasTraitment;
            reader.Execute(LoadingTraitment);
            return list.ToArray();
        }

        /// <summary>
        /// Chargement des sites d'après leur n°
        /// </summary>
        /// <param name="LoadingTraitment">Traitement de chargement</param>
        /// <param name="SqlPool">Pool de connexions SQL</param>
        /// <param name="Nos">N°s des sites</param>
        /// <returns>Table des sites</returns>
        public static ConfigSiteInternet[] CreateFromNos(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, params string[] Nos)
        {
            // No quarantine and no type filter here, so every listed number that exists is
            // returned, including quarantined sites.
            SQLDirectReader reader = new SQLDirectReader(SqlPool, "SELECT " + GetSqlFields("sic", "mag", "pay", "mon", "soc", "psoc")
                + " FROM si_site AS sic LEFT JOIN magasin AS mag"
                + " ON (mag.no_magasin = sic.no_magasin) LEFT JOIN monnaies AS mon ON (mon.no_monnaies = mag.no_monnaies) LEFT JOIN pays AS pay ON (pay.no_pays = mag.no_pays) LEFT JOIN societe AS soc"
                + " ON (soc.no_societe = mag.no_societe) LEFT JOIN pays AS psoc ON (psoc.no_pays = soc.no_pays) WHERE sic.no_si_site IN (" + StringSQL.GenerationIN(Nos) + ")");
            List<ConfigSiteInternet> list = new List<ConfigSiteInternet>();
            reader.ContextData = list;
            reader.DatasTraitment += loadFromNo_DatasTraitment;
            reader.Execute(LoadingTraitment);
            return list.ToArray();
        }

        static void loadFromNo_DatasTraitment(SQLDirectReader reader, SQLReaderResult sqlDataResult)
        {
            // Created once per result rather than once per row, so the same instance is handed to
            // InfosMagasin.CreateFromDataReader for every row.
            InfosReaderAntiDoubleInstance adi = new InfosReaderAntiDoubleInstance();
            List<ConfigSiteInternet> list = (List<ConfigSiteInternet>)reader.ContextData;
            while (sqlDataResult.DataReader.Read())
            {
                // Checked before each row, so a cancel can stop a long load between two sites.
                reader.CancelCheck();
                list.Add(CreateFromDataReader("sic", "mag", "pay", "mon", "soc", "psoc", sqlDataResult.DataReader, adi));
            }
        }

        /// <summary>
        /// Méthode associée à l'alimentation à partir d'un DataReader rempli par les fonctions <see cref="GetSqlFields"/>.
        /// </summary>
        /// <param name="alias">Alias du site</param>
        /// <param name="mag_alias">Alias du magasin</param>
        /// <param name="pays_alias">Alias du pays du magasin</param>
        /// <param name="monnaies_alias">Alias de la monnaie du magasin</param>
        /// <param name="soc">Alias de la société du magasin</param>
        /// <param name="pays_soc">Alias du pays de la société du magasin</param>
        /// <param name="DataReader">Datareader à utiliser</param>
        /// <param name="adi">Anti double instance des magasins & tc</param>
        public static ConfigSiteInternet CreateFromDataReader(string alias, string mag_alias, string pays_alias, string monnaies_alias, string soc, string pays_soc, System.Data.IDataReader DataReader, InfosReaderAntiDoubleInstance adi)
        {
            // Each column is read by the "{alias}_..." name built in GetSqlFields. Every read here
            // expects a non-NULL value of the matching type.
            ConfigSiteInternet item = new ConfigSiteInternet();
            item._NoSite = DataReader.GetString(DataReader.GetOrdinal(alias + "_no_si_site"));
            item._Libelle = DataReader.GetString(DataReader.GetOrdinal(alias + "_libelle"));
            item._Nom = DataReader.GetString(DataReader.GetOrdinal(alias + "_title"));
            // The int is cast without any range check. A value that is neither IPS nor PrestaShop
            // is kept as is, and the params switch below then ignores it.
            item._SiteType = (SiteTypes)DataReader.GetInt32(DataReader.GetOrdinal(alias + "_site_type"));
            item._Mail = DataReader.GetString(DataReader.GetOrdinal(alias + "_contact_mail"));
            // The store is built from the same row using the store aliases. These must match what
            // was given to GetSqlFields.
            item._Magasin = InfosMagasin.CreateFromDataReader(mag_alias, pays_alias, monnaies_alias, soc, pays_soc, DataReader, adi);
            item._No_Profil_Preparation = DataReader.GetString(DataReader.GetOrdinal(alias + "_no_profil"));
            item._No_TypeCarte = DataReader.GetString(DataReader.GetOrdinal(alias + "_no_typecarte"));
            // If this returns null, it is replaced by a default ParametrageMails at the end of the
            // method.
            item._ParametreMails = SerializableXml<ParametrageMails>.LoadFromXML(DataReader.GetString(DataReader.GetOrdinal(alias + "_mails_template")));
            item._Caisse = DataReader.GetInt32(DataReader.GetOrdinal(alias + "_caisse"));
            item._No_Vendeur = DataReader.GetString(DataReader.GetOrdinal(alias + "_no_vendeur"));
            // The stored flags replace the field's defaults outright. Those defaults (MailEnabled,
            // RatingPostModeration, RatingEnabled) only ever apply to Empty.
            item._Options = (FlagsConfigSite)DataReader.GetInt32(DataReader.GetOrdinal(alias + "_flags"));
            item._StockMethod = (StockMethod)DataReader.GetInt32(DataReader.GetOrdinal(alias + "_stock_method"));
            item._StockDiffere = DataReader.GetBoolean(DataReader.GetOrdinal(alias + "_stock_differe"));
            string sparams = DataReader.GetString(DataReader.GetOrdinal(alias + "_params"));
            // Null or empty params leave IPSConfig at its default new ConfigSite().
            if (!string.IsNullOrEmpty(sparams))
            {
                // Only an exact IPS match parses params. A PrestaShop site, or one stored with
                // both bits (3), keeps the default IPSConfig even when params is filled.
                switch (item._SiteType)
                {
                    case SiteTypes.IPS:
                        item.IPSConfig = SerializableXml<ConfigSite>.LoadFromXML(sparams);
                        break;
                }
            }
            // Guarantees that ParametreMails is never null on a loaded site, whatever the XML
            // held.
            if (item._ParametreMails == null)
                item._ParametreMails = new ParametrageMails();
            return item;
        }
    }
}
