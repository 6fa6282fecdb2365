/*
 * Connects a local retail database to a PrestaShop shop through the shop's XML webservice. The
 * constructor probes the configured URL, following redirects, and reads the shop version. It then
 * checks the API rights, picks lock objects shared by every instance for that URL, and builds the
 * exporters. Imports of customers, addresses and orders read PrestaShop records newer than a date
 * cursor stored in the "globalVar" mapping category. Stock, promotion and unpublish passes page
 * through local SQL in windows, push batches of 100 to the webservice and save a (timestamp, last
 * key) cursor after each batch. ReadValues and ReadURL are the shared readers under every call.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;
using sydaZo.PrestaShop.Types;
using System.Collections.Generic;

using Ver = System.Version;

using System.IO;
using System.Globalization;
using System.Collections;
using System.Text.RegularExpressions;
using System.Web;

/// <summary>
///        Fonctions de base du webservice PrestaShop
///
///    See http://developers.prestashop.com/
/// </summary>

namespace sydaZo.PrestaShop {
    using System.Threading;
    using sydaZo.Importation.Requests;
    using sydaZo.PrestaShop.Exporters;
    using sydaZo.PrestaShop.Objects;
    using sydaZo.PrestaShop.Sync;
    using ralrifen_Systeme.Utilitaire;
    using RepCommon;
    using ralrifen_Ventes;
    using torbeZo;
    using logger;
    using LoadResources;
    using System.Collections.Concurrent;
    using NetworkLayer.Utilitaires;
    using System.ComponentModel;
    using TemplateObjet;
    using TemplateObjet.API;

    /// <summary>
    /// One instance serves one site configuration. It owns the mapping store, the exporters, the
    /// detected version and a lock array that it shares with every other instance built for the
    /// same final URL.
    /// </summary>
    public class PrestaShopWebService
    {
        /// <summary>
        /// Bit flags that match the get, put, post, head and delete attributes of the API root
        /// listing. The composite values are unions checked with (granted &amp; needed) == needed:
        /// READWRITE is 1|2|4|8 = 15 and has no DELETE, while ALL is 31.
        /// </summary>
        [Flags]
        /// <summary>
        /// Description des droits d'accès à un fichier API sur le système PrestaShop
        /// </summary>
        public enum PrestaRights
        {
            /// <summary>
            /// Aucun
            /// </summary>
            [Description("Aucun")]
            NONE = 0,
            /// <summary>
            /// Voir (GET)
            /// </summary>
            [Description("Voir (GET)")]
            GET = 1,
            /// <summary>
            /// Modifier (PUT)
            /// </summary>
            [Description("Modifier (PUT)")]
            UPDATE = 2,
            /// <summary>
            /// Ajouter (POST)
            /// </summary>
            [Description("Ajouter (POST)")]
            CREATE = 4,
            /// <summary>
            /// Aperçu (HEAD)
            /// </summary>
            [Description("Aperçu (HEAD)")]
            HEAD = 8,
            /// <summary>
            /// Suppression (DELETE)
            /// </summary>
            [Description("Suppression (DELETE)")]
            DELETE = 16,
            /// <summary>
            /// Lecture (GET + HEAD)
            /// </summary>
            [Description("Lecture (GET + HEAD)")]
            READ = GET | HEAD,
            /// <summary>
            /// Ecriture (POST + PUT + DELETE)
            /// </summary>
            [Description("Ecriture (POST + PUT + DELETE)")]
            WRITE = CREATE | UPDATE | DELETE,
            /// <summary>
            /// Lecture/Ecriture (POST + PUT + GET)
            /// </summary>
            [Description("Lecture/Ecriture (POST + PUT + GET)")]
            READWRITE = GET | CREATE | UPDATE | HEAD,
            /// <summary>
            /// Tous les droits
            /// </summary>
            [Description("Tous les droits")]
            ALL = GET | UPDATE | CREATE | HEAD | DELETE
        }

        /// <summary>
        /// Version minimale PrestaShop nécessaire au pont
        /// </summary>
        public readonly static System.Version Version14 = new System.Version("1.4");

        /// <summary>
        /// Version minimale PrestaShop nécessaire au pont
        /// </summary>
        public readonly static System.Version Version15 = new System.Version("1.5");

        /// <summary>
        /// Version minimale PrestaShop nécessaire au pont
        /// </summary>
        public readonly static System.Version Version16 = new System.Version("1.6");

        /// <summary>
        /// Versions minimales PrestaShop nécessaires au pont
        /// </summary>
        public readonly static System.Version[] MinVersions = new System.Version[] {
            new Ver("1.4.11"),
            new Ver("1.5.6.2"),
            new Ver("1.6.0.14")
        };

        /// <summary>
        /// SyncPromos reads at most 10000 local price rows per loop iteration and splits them into
        /// PrestaShop batches. A new batch is opened once the current one holds 100 rows and a new
        /// article appears, so rows for an article already in the batch can push it past 100.
        /// </summary>
        private const int SyncPromosPolarisWindowSize = 10000;
        private const int SyncPromosPrestaShopWindowSize = 100;

        /// <summary>
        /// SyncStocks uses the same scheme: at most 10000 local rows per SQL read, split into
        /// batches that each hold at most 100 codes.
        /// </summary>
        private const int SyncStocksPrestaShopWindowSize = 100;
        private const int SyncStocksPolarisWindowSize = 10000;

        /// <summary>
        /// Keys of the "globalVar" mapping category, read through __GetGlobalVar. Each key holds a
        /// date string: the customer import cursor, the address import cursor, the order import
        /// cursor and the start point used by GetReservedStock.
        /// </summary>
        private const int _GLOBAL_VAR_IMPORT_CLIENT = 1;
        private const int _GLOBAL_VAR_IMPORT_ADRESSE = 6;
        private const int _GLOBAL_VAR_IMPORT_ORDER = 7;
        private const int _GLOBAL_VAR_RESERVED_STOCK_START = 8;

        #region Structures diverses

        private class PromoSyncWorkDataSet
        {
            public string t_lastmodif;
            public long last_no;

            public int WorkSize;

            public MapPSProducts todo = new MapPSProducts();
        }

        /// <summary>
        /// Time plan of one store sale. Dates[n] to Dates[n+1] is period n, and the last entry is
        /// the end date at 23:59:59. solde is true when the sale header is not marked as a
        /// promotion.
        /// </summary>
        private class PlanPromo
        {
            public bool solde;
            public DateTime[] Dates;
        }

        /// <summary>
        /// One soldeprix row. no_solde is the soldemagasin number used as a key into the plans, and
        /// pourcentage[n] holds columns p1..p6, where index n is the reduction for period n of the
        /// plan.
        /// </summary>
        private class PromoInfoItem
        {
            public long no_solde;
            public decimal[] pourcentage = new decimal[6];
        }

        /// <summary>
        /// The SyncPromos specific-price loop casts batch items back to this type, so every item
        /// placed in a promo batch must be created as a PromoInfoToDo.
        /// </summary>
        private class PromoInfoToDo : MapPSProductItem
        {
            public List<PromoInfoItem> Promos = new List<PromoInfoItem>();
        }

        /// <summary>
        /// Six lock objects, taken with Monitor.TryEnter. SyncPromos and SyncStocks both use index
        /// 0, so they exclude each other. SyncProducts uses 1, ImportSales 2, SyncClients 3 and
        /// Depublication 5.
        /// </summary>
        internal object[] _ObjsSync;

        /// <summary>
        /// Static and keyed by the URL left after redirects, so separate instances pointing at the
        /// same shop get the same lock array. GetOrAdd hands back one stored array even if two
        /// threads race to create it.
        /// </summary>
        private static ConcurrentDictionary<string, object[]> _ObjsSyncByURL = new ConcurrentDictionary<string, object[]>();

        #region Dépublication

        /// <summary>
        /// One Depublication batch: at most 100 EAN codes, plus the timestamp and trimmed code of
        /// its last row, which become the saved cursor.
        /// </summary>
        private class UnpublishWorkDataSet
        {
            public string t_lastmodif;
            public string last_code;

            public int WorkSize;

            public HashSet<string> todoEAN = new HashSet<string>();
        }

        #endregion

        #region Synchronisation stock

        /// <summary>
        /// One SyncStocks batch. Type-0 codes (EAN) and type-1 codes (GENCODE) are kept apart
        /// because each kind is matched against different PrestaShop fields.
        /// </summary>
        private class StockSyncWorkDataSet
        {
            public string t_lastmodif;
            public string last_code;

            public int WorkSize;

            public HashSet<string> todoEAN = new HashSet<string>();
            public HashSet<string> todoGENCODE = new HashSet<string>();
        }

        /// <summary>
        /// Pairs PrestaShop values (PS_) with local values (P_) for one code. The stock passes fill
        /// the PS_ side from the webservice and write back only the fields that differ.
        /// </summary>
        private class StockInfoToDo
        {
            /// <summary>
            /// ID PrestaShop du produit $PS_ProductID est valide, sinon null
            /// </summary>
            public string PS_ProductID;

            /// <summary>
            /// ID PrestaShop de la combinaison 
            /// Valide si $PS_ProductID est valide, sinon null
            /// </summary>
            public string PS_CombinationID;

            /// <summary>
            /// Quantity, price excluding tax and wholesale price as read from the PrestaShop
            /// product, combination or stock_available.
            /// </summary>
            public int PS_Stock;
            public decimal PS_PVHT;
            public decimal PS_PA;

            /// <summary>
            /// Local stock is SUM(stock - qrev) over the stock shops. The reserved quantity of
            /// pending orders is subtracted from it before the comparison.
            /// </summary>
            public int P_Stock;
            /// <summary>
            /// Price including tax (pva) and purchase price (pa) of the reference shop. P_PVHT is
            /// derived from P_PVTTC and the current tax rate in SyncStocks.
            /// </summary>
            public decimal P_PVTTC;
            public decimal P_PVHT;
            public decimal P_PA;
        }

        #endregion

        #endregion

        /// <summary>
        /// Supplies the URL, API key, site and shop numbers and option flags. The constructor
        /// rewrites its URL on redirects and may fill RootCategoryID and the supplier IDs.
        /// </summary>
        public readonly PrestaShopWebSiteConfiguration Configuration;

        #region Synchronisation globale

        /// <summary>
        /// Level depth of the root category. The constructor sets it, either from the configured
        /// category or as a side effect of CatchRootCategory.
        /// </summary>
        private int _RootCategoryDepth = 0;

        /// <summary>
        /// Systèmes d'exportation vers PrestaShop
        /// </summary>
        internal readonly EMarque MarqueExporter;
        internal readonly ETaille TailleExporter;
        internal readonly EModeleArticle Modele_ArticleExporter;
        internal readonly EModele Modele_SimpleExporter;
        internal readonly EModele Modele_OneExporter;
        internal readonly EModele Modele_MultipleExporter;
        internal readonly ENiveauJumeles NiveauJumele;
        /// <summary>
        /// Four level exporters, built for levels 1 to 4 in the constructor. SyncProducts runs all
        /// of them unless the paired-level option selects NiveauJumele.
        /// </summary>
        internal readonly ENiveau[] NiveauExporter;
        internal readonly EProductOption ProductOptionExporter;
        internal readonly EInfosEtendues InformationsEtendues;
        internal readonly ECategorie CategorieFixeExporter;
        internal readonly ECategorie CategorieRayonExporter;
        internal readonly ECategorie CategorieFamilleExporter;
        internal readonly ECategorie CategorieRFSExporter;
        internal readonly ECategorie CategorieNoExporter;
        internal readonly ETag TagExporter;
        internal readonly EPays PaysExporter;
        internal readonly ECustomer ClientExporter;
        internal readonly EAdresse AdresseExporter;
        internal readonly EArticle ArticleExporter;
        internal readonly EInfosEtenduesCollection CollectionExporter;
        /// <summary>
        /// These are built only when UseInformationsEtendues is set and stay null otherwise.
        /// SyncProducts tests InformationsEtendues for null, and MarkResyncAll skips null
        /// exporters.
        /// </summary>
        internal readonly EInfosEtenduesSaison SaisonExporter;
        internal readonly EInfosEtenduesRFS RFSExporter;

        #endregion
        
        /// <summary>
        /// Mapping store named "PrestaShop-{NoSite}". Its categories ("clients", "adresses",
        /// "pays", "globalVar", "*_syncinfo") link a local number to an external string such as a
        /// PrestaShop ID or a cursor value.
        /// </summary>
        public readonly MegaMappage Mappage;        

        /// <summary> 
        /// Configuration du replicateur
        /// </summary> 
        internal RepGestionBase.ContexteMetier _Ctx;
        /// <summary>
        /// Version PrestaShop
        /// </summary>
        private System.Version _Version = new System.Version();

        /// <summary>
        /// Version PrestaShop
        /// </summary>
        public System.Version Version
        {
            get { return _Version; }
        }

        /// <summary>
        /// Profondeur de la catégorie racine
        /// </summary>
        public int RootCategoryDepth
        {
            get { return _RootCategoryDepth; }
        }

        /// <summary>
        /// Instance lock for ImportCustomers, which runs from SyncClients, ImportSales and
        /// ImportAddresses. It is separate from _ObjsSync, so it serialises customer imports of
        /// this instance without cancelling them.
        /// </summary>
        private object _ImportCustomerSyncObj = new object();

        #region Synchronisation clients

        /// <summary>
        /// Runs in this order: import customers, push customer changes, import addresses, push
        /// address changes. Address import resolves the owning customer through the "clients"
        /// mapping, which the earlier steps fill.
        /// </summary>
        public void SyncClients()
        {
            object lckObj = _ObjsSync[3];

            // Waits up to one second for the lock. If another client sync holds it, this run logs
            // a warning and returns without doing anything; the finally block releases the lock
            // only after a successful entry.
            if(!Monitor.TryEnter(lckObj, 1000)) {
                _Ctx.Logs.Warning("La synchronisation des données clientèle est annulée car une autre est déjà en cours");
                return;
            }
            try {
                ImportCustomers();
                ClientExporter.SyncChanges(true);
                ImportAddresses();
                AdresseExporter.SyncChanges(false);
            } finally {
                Monitor.Exit(lckObj);
            }
        }

        /// <summary>
        /// Imports PrestaShop addresses updated after the stored cursor, or from the last 360 days
        /// when the cursor is empty. Each address is matched or created locally and linked in the
        /// "adresses" mapping; then the cursor is saved.
        /// </summary>
        protected void ImportAddresses() {
            string lastImport = __GetGlobalVar(_GLOBAL_VAR_IMPORT_ADRESSE, "");
            using(lastImport == null || lastImport == ""
                ? _Ctx.Logs.Do("Revue de toutes les adresses pour importation")
                : _Ctx.Logs.Do("Importation des adresses depuis le {0}", lastImport)) {

                // Récupération mises à jour
                IFilter[] getupdates = GetFiltersDateUpdate(lastImport);
                // Adds deleted=0 to the date filter, so deleted addresses are not returned.
                getupdates = GetFiltersDeleted(getupdates);

                // Stays null until at least one address is actually imported. The final save after
                // the loop is skipped when it is still null.
                string lastSavedImportDate = null;

                // The country export and the customer import below each run at most once per call.
                // They are triggered by the first address whose country or customer is unmapped;
                // later unmapped addresses are just skipped.
                bool paysImported = false;
                bool clientImported = false;

                MegaMappageCategory mappageAdresse = Mappage.GetCategory(_Ctx, "adresses");
                MegaMappageCategory mappagePays = Mappage.GetCategory(_Ctx, "pays");
                MegaMappageCategory mappageClient = Mappage.GetCategory(_Ctx, "clients");

                // canServerSupportBigSort returns false, so no sort is requested and the cursor is
                // written once after the loop, not per record.
                bool canServerSupportBigSort = this.canServerSupportBigSort();
                Address adresse = new Address(this);
                adresse.ForEach(
                    delegate
                    {
                        _Ctx.Logs.DoStep("PS #" + adresse.ID);

                        // The cursor moves to the largest SyncMark seen, compared as strings. This
                        // is checked before the country and customer tests, so addresses skipped
                        // below still push the saved cursor forward.
                        if(string.Compare(adresse.SyncMark.Value, lastImport) > 0) {
                            lastImport = adresse.SyncMark.Value;
                        }

                        long clientID = 0;

                        // A zero result means the PrestaShop country has no local match. One
                        // country export is tried, then the lookup is repeated.
                        long paysID = mappagePays.Externe2Interne(_Ctx, adresse.CountryID.Value);
                        if(paysID == 0 && !paysImported) {
                            PaysExporter.SyncChanges(false);
                            paysImported = true;
                            paysID = mappagePays.Externe2Interne(_Ctx, adresse.CountryID.Value);
                        }
                        if(paysID != 0) {
                            // A mapped customer must still exist in table membre. If the row is
                            // gone, the stale mapping is deleted and clientID becomes 0, so this
                            // address is skipped.
                            clientID = mappageClient.Externe2Interne(_Ctx, adresse.CustomerID.Value);
                            if(clientID == 0) {
                                if(!clientImported) {
                                    clientImported = true;
                                    this.ImportCustomers();
                                    clientID = mappageClient.Externe2Interne(_Ctx, adresse.CustomerID.Value);
                                    if(clientID == 0) {
                                        clientID = mappageClient.Externe2Interne(_Ctx, adresse.CustomerID.Value);
                                    }
                                }
                            } else {
                                bool exists = false;
                                _Ctx.SQLReader(String.Format("SELECT no_membre FROM membre WHERE no_membre = '{0}'", clientID),
                                    delegate(RepGestionSQL.SQLReaderResult result)
                                    {
                                        exists = true;
                                    }
                                );
                                if(!exists) {
                                    mappageClient.Delete(_Ctx, clientID, null, false);
                                    clientID = 0;
                                }
                            }
                        }

                        // An address is imported only when both its country and its customer
                        // resolved to local numbers.
                        if(paysID != 0 && (clientID != 0)) {
                            // For an unmapped address, looks for a local address of the member, or
                            // of the member's family client, with the same address line, postal
                            // code, city and country. The compared values are lowercased. The last
                            // matching row wins, and it is mapped so the request below updates it
                            // instead of creating another.
                            long existingNo = mappageAdresse.Externe2Interne(_Ctx, adresse.ID);
                            if(existingNo == 0) {
                                _Ctx.SQLReader(String.Format(@"
                                                    SELECT no_adresses
                                                    FROM adresses
                                                    WHERE
                                                      (no_membre = {0} OR no_adresses IN (SELECT fc.no_adresses FROM membre AS m LEFT JOIN familleclient AS fc ON (fc.no_familleclient = m.no_familleclient) WHERE m.no_membre = {0}))
                                                      AND adresse1 = '{1}' AND code_postal = '{2}' AND ville = '{3}' AND no_pays = '{4}'",
                                                        clientID, FormatString.SqlEscape(adresse.Address1.Value.ToLower()), FormatString.SqlEscape(adresse.PostCode.Value.ToLower()), FormatString.SqlEscape(adresse.City.Value.ToLower()), paysID
                               ), delegate(RepGestionSQL.SQLReaderResult result)
                               {
                                   existingNo = result.DataReader.GetInt64(0);
                               });
                                if(existingNo != 0) {
                                    mappageAdresse.Set(_Ctx, existingNo, adresse.ID);
                                }
                            }

                            _Ctx.Logs.Info(string.Format("Importation de l'adresse #{0} - {1}", adresse.ID, adresse.Alias.Value));

                            // Builds the address push. Text fields are lowercased, NoAdresse is
                            // set only for an existing address, and Process returns the local
                            // number as a string.
                            SOAPRequestAddress request = new SOAPRequestAddress();
                            request.IsFromPush = true;
                            request.IdSite = Configuration.NoSite.ToString();
                            if(existingNo != 0) { request.NoAdresse = existingNo.ToString(); }
                            if(adresse.Company.Value != "") { request.RaisonSociale = adresse.Company.Value.ToLower(); }
                            request.Adresse1 = adresse.Address1.Value.ToLower();
                            request.Adresse2 = adresse.Address2.Value.ToLower();
                            request.Adresse3 = "";
                            request.CodePostal = adresse.PostCode.Value.ToLower();
                            request.Ville = adresse.City.Value.ToLower();
                            request.Tel = adresse.Phone.Value.ToLower();
                            request.NoPays = paysID.ToString();
                            request.Libelle = adresse.Alias.Value.ToLower();
                            request.NoMembre = clientID.ToString();

                            string newNoSTR = request.Process(_Ctx, new StringBuilder());
                            // The mapping is written only for newly created addresses; existing
                            // ones were already mapped above.
                            if(newNoSTR != null && newNoSTR != "" && existingNo == 0) {
                                mappageAdresse.Set(_Ctx, Convert.ToInt64(newNoSTR), adresse.ID);
                            }

                            // With no sort support, lastSavedImportDate simply follows lastImport;
                            // its only effect is to make the block after the loop save the cursor.
                            if(lastSavedImportDate == null) {
                                lastSavedImportDate = lastImport;
                            }

                            if(!canServerSupportBigSort) {
                                //go to next
                                lastSavedImportDate = lastImport;
                            } else {
                                // When the server sorts by date_upd ascending, the cursor is saved
                                // as soon as it advances. An interrupted run then restarts after
                                // the last processed address.
                                if(lastSavedImportDate != lastImport) {
                                    // Pointeur sur la prochaine adresse à consulter
                                    __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_ADRESSE, lastImport);
                                    lastSavedImportDate = lastImport;
                                }
                            }
                        }
                    },
                    getupdates,
                    canServerSupportBigSort ? "date_upd_ASC" : null
                );

                // The saved value is the largest SyncMark seen; GetFiltersDateUpdate adds one
                // second to it on the next run.
                if(lastSavedImportDate != null) {
                    // Pointeur sur la prochaine adresse à consulter
                    __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_ADRESSE, lastImport);
                }
            }
        }

        /// <summary>
        /// Imports PrestaShop customers updated after the stored cursor, or from the last 360 days.
        /// Each active customer with a non-empty email and last name is matched locally by mapping
        /// or email, then created or updated through a membre request.
        /// </summary>
        public void ImportCustomers()
        {
            lock(_ImportCustomerSyncObj) {
                string lastImport = __GetGlobalVar(_GLOBAL_VAR_IMPORT_CLIENT, "");

                IFilter[] getupdates = GetFiltersDateUpdate(lastImport);

                using(lastImport == null || lastImport == ""
                    ? _Ctx.Logs.Do("Revue de tous les clients pour importation")
                    : _Ctx.Logs.Do("Importation des clients depuis le {0}", lastImport)) {

                    bool canServerSupportBigSort = this.canServerSupportBigSort();
                    string lastSavedImportDate = null;

                    // Récupération mises à jour
                    MegaMappageCategory mappageClient = Mappage.GetCategory(_Ctx, "clients");

                    Customer client = new Customer(this);
                    client.ForEach(
                        delegate
                        {
                            _Ctx.Logs.DoStep(client.Email.Value);

                            // As for addresses, the cursor moves before the active, email and name
                            // checks, so skipped customers still advance it.
                            if(string.Compare(client.SyncMark.Value, lastImport) > 0) {
                                lastImport = client.SyncMark.Value;
                            }

                            // The trimmed, lowercased email is used both for matching and as the
                            // Mail and OldMail values sent.
                            string email = client.Email.Value.Trim().ToLower();
                            if(client.Active.Value
                            && email != ""
                            && client.LastName.Value != "") {
                                // Unmapped customer: local members are searched by exact email or
                                // trimmed, lowercased email, ordered by no_membre ascending. The
                                // callback overwrites existingNo on each row, so the highest
                                // number wins; with matches 12 and 40 the customer is linked to
                                // 40.
                                long existingNo = mappageClient.Externe2Interne(_Ctx, client.ID);
                                if(existingNo == 0) {
                                    _Ctx.SQLReader(String.Format("SELECT no_membre FROM membre WHERE mail = '{0}' OR LOWER(TRIM(mail)) = '{0}' ORDER BY no_membre ASC", FormatString.SqlEscape(email)),
                                        delegate(RepGestionSQL.SQLReaderResult result)
                                        {
                                            existingNo = result.DataReader.GetInt64(0);
                                        }
                                    );
                                    if(existingNo != 0) {
                                        mappageClient.Set(_Ctx, existingNo, client.ID);
                                    }
                                } else {
                                    // Mapped customer whose membre row has disappeared: the
                                    // mapping is removed and existingNo becomes 0, so a new member
                                    // is created and mapped below.
                                    bool exists = false;
                                    _Ctx.SQLReader(String.Format("SELECT no_membre FROM membre WHERE no_membre = '{0}'", existingNo),
                                        delegate(RepGestionSQL.SQLReaderResult result)
                                        {
                                            exists = true;
                                        }
                                    );
                                    if(!exists) {
                                        mappageClient.Delete(_Ctx, existingNo, null, false);
                                        existingNo = 0;
                                    }
                                }
                                if(existingNo != 0) {
                                    _Ctx.Logs.Info(string.Format("Importation des mises à jour du client Prestashop #{0} - {1} (Client Polaris #{2})", client.ID, email, existingNo));
                                } else {
                                    _Ctx.Logs.Info(string.Format("Importation du client Prestashop #{0} - {1}", client.ID, email));
                                }

                                SOAPRequestMembre request = new SOAPRequestMembre();
                                request.IsFromPush = true;
                                request.IdSite = Configuration.NoSite.ToString();
                                if(existingNo != 0) {
                                    request.NoMembre = existingNo.ToString();
                                }
                                request.Nom = client.LastName.Value;
                                request.Prenom = client.FirstName.Value;
                                request.Mail = email;
                                request.OldMail = email;

                                string newNoSTR;

                                // Gender ID "2" gives Mme/Femme. Any other value, including an
                                // empty one, gives M/Homme.
                                string sex = client.GenderID.Value;
                                if(sex == "2") {
                                    request.Ident = "Mme";
                                    request.Sexe = Sexe.Femme;
                                } else {
                                    request.Ident = "M";
                                    request.Sexe = Sexe.Homme;
                                }

                                request.Newsletter = client.Newsletter.Value;
                                
                                // Process returns the local member number. It is mapped only when
                                // the member was just created.
                                newNoSTR = request.Process(_Ctx, new StringBuilder());
                                if(newNoSTR != null && newNoSTR != "" && existingNo == 0) {
                                    mappageClient.Set(_Ctx, Convert.ToInt64(newNoSTR), client.ID);
                                }

                                if(lastSavedImportDate == null) {
                                    lastSavedImportDate = lastImport;
                                }

                                if(!canServerSupportBigSort) {
                                    //go to next
                                    lastSavedImportDate = lastImport;
                                } else {
                                    if(lastSavedImportDate != lastImport) {
                                        // Pointeur sur le prochain client à consulter
                                        __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_CLIENT, lastImport);
                                        lastSavedImportDate = lastImport;
                                    }
                                }
                            }
                        },
                        getupdates,
                        canServerSupportBigSort ? "date_upd_ASC" : null
                    );

                    // Saves the largest SyncMark seen as the next lower bound for customer
                    // imports.
                    if(lastSavedImportDate != null) {
                        // Pointeur sur le prochain client à consulter
                        __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_CLIENT, lastImport);
                    }
                }
            }
        }

        #endregion
        
        #region Synchronisation des ventes

        /// <summary>
        /// Rounds to two decimals with Math.Round's default banker's rounding: 2.345 becomes 2.34
        /// and 2.355 becomes 2.36.
        /// </summary>
        private decimal _Arrondi(decimal prix)
        {
            return Math.Round(prix, 2);
        }

        /// <summary>
        /// Turns a null reference into "" and trims it, so reference fields can be SQL-escaped and
        /// compared without null checks.
        /// </summary>
        internal string _AssureCleanRef(string value)
        {
            if(value == null) { return ""; }
            return value.Trim();
        }

        /// <summary>
        /// A non-null code gives a sale line for that item code with the A_VENDRE action. A null
        /// code books the amount on the configured miscellaneous item (RFS_Divers).
        /// </summary>
        private ralrifen_Ventes.MetierDebit.DetVte CreateDetVte(ralrifen_Ventes.MetierDebit debit, string code, int qte, decimal puttc)
        {
            if(code != null) {
                return debit.AddDetail(_Ctx, code, norteRo.QueVeuxTu.TAction.A_VENDRE, qte, puttc);
            }
            return debit.AddDetail(_Ctx, Configuration.RFS_Divers.No, qte, puttc);
        }

        /// <summary>
        /// Turns one PrestaShop order into one local sale, dated orderDate. It first applies three
        /// skip tests. It then builds a debit carrying the order label, tag and internet flag,
        /// attaches the customer card, adds product, shipping and wrapping lines, adds payments and
        /// a balancing entry, saves, and may set the order state in PrestaShop.
        /// </summary>
        private void ImportIntoVte(Order order, DateTime orderDate)
        {
            // ImportedOrderState counts only when it is set and not "0". It is both a skip test
            // here and the state written back after the import.
            bool useOrderState = (Configuration._SpecificConfig.ImportedOrderState != null
                && Configuration._SpecificConfig.ImportedOrderState != ""
                && Configuration._SpecificConfig.ImportedOrderState != "0"
            );
            if(useOrderState && order.CurrentState.Value.ToString() == Configuration._SpecificConfig.ImportedOrderState) {
                return;
            }
            // This label format is also parsed back by GetReservedStock to find orders that are
            // already imported.
            string nomCommande = string.Format("Commande PrestaShop {0} n°{1}", Configuration.CodedNoSite, order.ID);

            bool okToImport = true;

            // Skips the order if a sale line dated on or after the order date already carries its
            // label. The label must be exact or followed by a space, comma or dash: for order 12,
            // a line labelled "… n°123" matches none of the four patterns.
            _Ctx.SQLReader(
                string.Format(@"SELECT l.no_ligvte 
                                                FROM ligvte AS l LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) 
                                                WHERE e.date_vte >= '{1}' AND (
                                                    l.libelle ILIKE '{0}' OR 
                                                    l.libelle ILIKE '{0} %' OR 
                                                    l.libelle ILIKE '{0},%' OR 
                                                    l.libelle ILIKE '{0}-%')"
                    , FormatString.SqlEscape(nomCommande)
                    , RepCommon.StringSQL.FormatSQLDate(order.DateAdd.Value)
                ), delegate(RepGestionSQL.SQLReaderResult result)
                {
                    okToImport = false;
                }
            );
            if(!okToImport) { return; }

            // A second guard: a debit already tagged with this site and order ID means the order
            // was imported before.
            string tag = string.Format("prestashop:{0}/{1}", Configuration.CodedNoSite, order.ID);
            
            bool alreadyExists = ralrifen_Ventes.MetierDebit.LoadTag(_Ctx, tag, true, true).Count > 0;
            if(alreadyExists) {
                return;
            }

            _Ctx.Logs.Info(string.Format("Importation de la commande #{0} du {1} en date du {2}", order.ID, order.DateAdd.Value.ToShortDateString(), orderDate.ToShortDateString()));

            // Opens or creates the sales day for orderDate in the reference shop and configured
            // cash register, and saves it before the debit is created on it.
            ralrifen_Ventes.MetierJourneeVente journee = ralrifen_Ventes.MetierJourneeVente.AutoCreateVente(_Ctx, orderDate, Configuration.NoMagasinRef, (short)Configuration.CodeCaisse, true, true);
            journee.Sauvegarde(_Ctx, true);

            ralrifen_Ventes.MetierDebit debit = journee.CreateDebit(_Ctx, this.Configuration.NoVendeur);
            debit.SetLigVteLibelle(nomCommande);
            debit.SetLigVteTag(tag);
            debit.SetVenteInternet(true);

            // The card is attached through the "clients" mapping. If no card results, one of the
            // configured card type is issued on orderDate and attached again.
            long idClient = Mappage.GetCategory(_Ctx, "clients").Externe2Interne(_Ctx, order.CustomerID.Value);
            if(idClient != 0) {
                debit.AddCarte(_Ctx, null, idClient, null);

                if(!debit.IsCarte()) {
                    // Création d'une carte
                    MetierCarteClient carteClient = new MetierCarteClient(null);
                    carteClient.SetCarteClientDateEmit(orderDate);
                    carteClient.SetCarteClientNoTypeCarte(_Ctx, this.Configuration.NoTypeCarte);
                    carteClient.SetCarteClientNoMembre(idClient);
                    carteClient.Sauvegarde(_Ctx, false);

                    debit.AddCarte(_Ctx, null, idClient, null);
                }
            }
            // Sum of the line totals (PVT) including tax. The payment section compares it with the
            // sum of payments to decide on a balancing entry.
            decimal totalTTC = 0m;

            OrderDetail detail = new OrderDetail(this);
            detail.ForEach(
            delegate()
            {
                // Recherche d'abord le produit sur Polaris
                int eantype = -1;
                string code_found = null;

                // Finds the local code for the line. Type 0 is matched against the supplier
                // reference and type 1 against the EAN, and only codes tied to a real size (label
                // not '.' or '') count.
                _Ctx.SQLReader(String.Format(@"SELECT c.type, c.code, cc.no_critmod, cc.no_libtaille                                            
                                            FROM code AS c
                                            LEFT JOIN critcode AS cc ON (cc.no_code = c.no_code)
                                            LEFT JOIN libtaille AS lt USING(no_libtaille)
                                            LEFT JOIN critmod AS cr ON (cr.no_critmod = cc.no_critmod)
                                            LEFT JOIN modele AS m ON (m.no_modele = cr.no_modele)
                                            WHERE ((c.type = 0 AND c.code = '{0}') OR (c.type = 1 AND c.code = '{1}')) AND cc.no_critmod IS NOT NULL AND cc.no_libtaille IS NOT NULL AND lt.libelle <> '.' AND lt.libelle <> ''", FormatString.SqlEscape(_AssureCleanRef(detail.ProductSupplierReference.Value)), FormatString.SqlEscape(_AssureCleanRef(detail.CodeEAN.Value)), Configuration.NoPaysMagRef),
                    delegate(RepGestionSQL.SQLReaderResult result)
                    {
                        // The first row is stored, and later rows overwrite it until a type-0 row
                        // is stored. A type-0 match therefore wins whatever the row order.
                        if(eantype != 0) {
                            eantype = result.DataReader.GetInt16(0);
                            code_found = _AssureCleanRef(result.DataReader.GetString(1));
                        }
                    }
                );

                // With no local match, the raw EAN is used, or the supplier reference when the EAN
                // is blank. This code goes to AddDetail as is.
                if(code_found == null) { // Tout autre ref.
                    code_found = detail.CodeEAN.Value;
                    if(code_found == null || code_found.Trim() == "") {
                        code_found = detail.ProductSupplierReference.Value;
                    }
                }

                ralrifen_Ventes.MetierDebit.DetVte detail_transaction;
                // A blank code books the line on the miscellaneous item; otherwise the line sells
                // the found code. Both branches compute the price the same way for the same
                // version.
                if(code_found == null || code_found.Trim() == "") {
                    //[PrestaShop] Commande V1.4 !
                    //[PrestaShop] Commande V1.5 !
                    if(this._Version < Version15) {
                        decimal taux = Decimal.One + detail.TauxTaxes.Value / 100.0m;
                        decimal puttc = detail.ProductPrice.Value * taux;

                        decimal reduction = 0.0M;
                        if(detail.ReductionAmount.Value != Decimal.Zero) { reduction += detail.ReductionAmount.Value; }
                        if(detail.ReductionPercent.Value != Decimal.Zero) { reduction += puttc * detail.ReductionPercent.Value / 100.0m; }

                        detail_transaction = debit.AddDetail(_Ctx, Configuration.RFS_Divers.No, detail.ProductQty.Value, _Arrondi(puttc));
                        detail_transaction.Taxe1 = taux;
                        detail_transaction.PVT = _Arrondi(detail.ProductQty.Value * Math.Round(puttc - reduction, 2));
                    } else {
                        // From 1.5: the rate comes from the first tax ID of the line and is
                        // already a fraction (0.20 gives 1.20). With no tax ID it stays 1. PVT is
                        // the line total including tax given by PrestaShop, rounded.
                        decimal taux = 1.0m;
                        if(detail.Associations.TaxesID.Count > 0) {
                            taux = Decimal.One + GetTauxTaxeWithID(detail.Associations.TaxesID[0]);
                        }
                        detail_transaction = debit.AddDetail(_Ctx, Configuration.RFS_Divers.No, detail.ProductQty.Value, _Arrondi(detail.ProductPrice.Value * taux));
                        detail_transaction.Taxe1 = taux;
                        detail_transaction.PVT = _Arrondi(detail.PVTTTC.Value);
                    }
                } else {
                    //[PrestaShop] Commande V1.4 !
                    //[PrestaShop] Commande V1.5 !
                    if(this._Version < Version15) {
                        decimal taux = Decimal.One + detail.TauxTaxes.Value / 100.0m;
                        decimal puttc = detail.ProductPrice.Value * taux;

                        decimal reduction = 0.0M;
                        if(detail.ReductionAmount.Value != Decimal.Zero) { reduction += detail.ReductionAmount.Value; }
                        if(detail.ReductionPercent.Value != Decimal.Zero) { reduction += puttc * detail.ReductionPercent.Value / 100.0m; }

                        detail_transaction = debit.AddDetail(_Ctx, code_found, norteRo.QueVeuxTu.TAction.A_VENDRE, detail.ProductQty.Value, _Arrondi(puttc));
                        detail_transaction.Taxe1 = taux;
                        detail_transaction.PVT = _Arrondi(detail.ProductQty.Value * Math.Round(puttc - reduction, 2));
                    } else {
                        decimal taux = 1.0m;
                        if(detail.Associations.TaxesID.Count > 0) {
                            taux = Decimal.One + GetTauxTaxeWithID(detail.Associations.TaxesID[0]);
                        }

                        detail_transaction = debit.AddDetail(_Ctx, code_found, norteRo.QueVeuxTu.TAction.A_VENDRE, detail.ProductQty.Value, _Arrondi(detail.ProductPrice.Value * taux));
                        detail_transaction.Taxe1 = taux;
                        detail_transaction.PVT = _Arrondi(detail.PVTTTC.Value);
                    }
                }

                // Adds the rounded line total to the running amount checked against payments.
                totalTTC += detail_transaction.PVT;
            },
            new IFilter[] {
                new FilterRange("id_order", order.ID),
            });

            // Mise à jour des frais de port et emballage
            if(order.TotalShipping.Value != Decimal.Zero) {
                // Shipping becomes one line of quantity 1 on the shipping item. Its tax factor is
                // built from the order's shipping tax rate, given as a percentage.
                ralrifen_Ventes.MetierDebit.DetVte portTransaction = debit.AddDetail(_Ctx, Configuration.RFS_FraisDePort.No, 1, order.TotalShipping.Value);
                portTransaction.Taxe1 = Decimal.One + (order.ShipTauxTaxe.Value / 100.0m);
                totalTTC += portTransaction.PVT;
            }

            // Wrapping becomes its own line on the packaging item and uses the same shipping tax
            // rate.
            if(order.TotalWrapping.Value != Decimal.Zero) {
                ralrifen_Ventes.MetierDebit.DetVte wrapTransaction = debit.AddDetail(_Ctx, Configuration.RFS_Emballage.No, 1, order.TotalWrapping.Value);
                wrapTransaction.Taxe1 = Decimal.One + (order.ShipTauxTaxe.Value / 100.0m);
                totalTTC += wrapTransaction.PVT;
            }

            //
            // Réglements
            //
            decimal totalRegle = Decimal.Zero;

            // The amount paid goes to the payment mode mapped from PrestaShop's payment name. When
            // none is found, the call is repeated with the second flag set, which yields the
            // substitute mode and logs a warning.
            decimal montant = order.TotalPaid.Value;
            long NoPayement = Configuration.GetNoReglementFor(_Ctx, order.Payment.Value, false, false); // Payement PrestaShop
            if(NoPayement == 0) {
                _Ctx.Logs.Warning(string.Format("Règlement PrestaShop type '{0}' inconnu, utilisation du mode RG en substitut.", order.Payment.Value));
                NoPayement = Configuration.GetNoReglementFor(_Ctx, order.Payment.Value, true, false);
            }
            debit.AddModReg(NoPayement, montant);
            totalRegle += montant;

            // Order discounts are recorded as a payment of the "voucher" mode.
            if(order.TotalDiscounts.Value != Decimal.Zero) {
                montant = order.TotalDiscounts.Value;
                debit.AddModReg(Configuration.GetNoReglementFor(_Ctx, "voucher", true, false), montant);
                totalRegle += montant;
            }
            // Both sides are rounded before comparison. If lines total 50.00 and payments 45.00, a
            // "remise_caisse" payment of 5.00 is added. If payments are 45.00 against lines of
            // 40.00, a 5.00 line on the miscellaneous item is added.
            totalTTC = _Arrondi(totalTTC);
            totalRegle = _Arrondi(totalRegle);
            /// Rajout d'un remboursement ou réglement supplémentaire
            /// si la somme des règlements est différente du total
            if(totalTTC != totalRegle) {
                if(totalRegle < totalTTC) {
                    // Rajout d'un remboursement
                    debit.AddModReg(Configuration.GetNoReglementFor(_Ctx, "remise_caisse", true, true), totalTTC - totalRegle);
                } else {
                    // Rajout d'un produit divers
                    debit.AddDetail(_Ctx, Configuration.RFS_Divers.No, 1, totalRegle - totalTTC);
                }
            }

            // The debit is saved before the state write-back, so a failure in Store leaves a saved
            // sale that the label and tag guards will skip next time.
            debit.Sauvegarde(_Ctx, false);

            // Setting the configured state makes the first test of this method skip the order on
            // later runs.
            if(useOrderState) {// Importation terminée => on passe en attente correcte
                order.CurrentState.Value = Convert.ToInt32(Configuration._SpecificConfig.ImportedOrderState);
                order.Store();
            }
        }

        /// <summary>
        /// Retourne la dernière mise à jour des commandes
        /// </summary>
        /// <returns></returns>
        private string GetLastSalesImport(int dataIndex = _GLOBAL_VAR_IMPORT_ORDER)
        {
            /// RECUPERATION DATE DERNIERE MODIFICATION
            string lastImport = __GetGlobalVar(dataIndex, "");
            // An empty slot is seeded from the newest order: its date_upd is the start, then
            // orders updated after it raise the value to the largest date_upd found. The result is
            // stored in dataIndex, so a first run starts from the present rather than importing
            // history.
            if(lastImport == null || lastImport == "") {
                /// PREMIERE COMMANDE
                string lastId = null;

                // The sort and limit are passed as a raw URL suffix, returning only the order with
                // the highest ID.
                ReadValues(
                    "orders",
                    "order",
                    new string[] { "id" },
                    delegate(Dictionary<string, string> data)
                    {
                        lastId = data["id"];
                    },
                    "&sort=[id_DESC]&limit=1"
                );

                if(lastId != null && lastId != "") {
                    /// INITIALISE LA DERNIERE MODIFICATION AU TAUX LE PLUS BAS
                    Order order = new Order(this);
                    if(order.Load(lastId)) {
                        lastImport = order.DateUpdate.StringValue;
                        order.ForEach(
                            delegate()
                            {
                                if(string.Compare(order.DateUpdate.StringValue, lastImport) > 0) {
                                    lastImport = order.DateUpdate.StringValue;
                                }
                            },
                            GetFiltersDateUpdate(order.DateUpdate.StringValue)
                        );
                        __GetGlobalVar().Set(_Ctx, dataIndex, lastImport);
                    }
                }
            }
            // Returns "" when the slot is empty and the shop has no orders. Callers treat that as
            // nothing to do or as the widest window.
            return lastImport;
        }

        /// <summary>
        /// Imports customers first, so orders can resolve their customer mapping. It then lists
        /// order histories that entered the import state since the cursor and loads those orders in
        /// groups of 50. Each one goes through ImportIntoVte, and the cursor becomes the latest
        /// history date seen.
        /// </summary>
        public void ImportSales()
        {
            using(_Ctx.Logs.Do("Importation des ventes")) {
                // Lock index 2. A second import waiting more than one second is cancelled with a
                // warning.
                object lck = _ObjsSync[2];
                if(!Monitor.TryEnter(lck, 1000)) {
                    _Ctx.Logs.Warning("L'importation des ventes est annulée car une autre est déjà en cours");
                    return;
                }
                try {
                    ImportCustomers();
                    string lastImport = GetLastSalesImport();
                    bool canServerSupportBigSort = this.canServerSupportBigSort();

                    /// SELECTIONNE LES COMMANDES QU'IL FAUT TRAITER
                    Dictionary<string, DateTime> datesStates = new Dictionary<string, DateTime>();
                    Queue<string> orderID_to_do = new Queue<string>();

                    List<IFilter> filters = new List<IFilter>();
                    // The lower bound is the cursor plus one second, but never more than 93 days
                    // back.
                    filters.AddRange(GetFiltersDateUpdate(lastImport, "date_add", 93));
                    filters.Add(new FilterRange("id_order_state", Configuration._SpecificConfig.ImportOrderState));

                    string maxLookedDate = lastImport;
                    _Ctx.Logs.DoStep("Interrogation travail à faire");

                    // Reads only the order ID and history date of entries whose state equals
                    // ImportOrderState.
                    ReadValues(
                        "order_histories",
                        "order_history",
                        new string[] { "id_order", "date_add" },
                        delegate(Dictionary<string, string> data)
                        {
                            // Entries whose date parses to year 2000 or earlier are ignored; they
                            // neither queue an order nor move the cursor.
                            DateTime trustedDate = PrestaShopDateTime.ConvertFromPrestaShopFormat(data["date_add"]);
                            if(trustedDate.Year > 2000) {
                                string orderIDString = data["id_order"];
                                // Only the first history entry returned for an order is kept, and
                                // its date becomes the sales date of the import.
                                if(!datesStates.ContainsKey(orderIDString)) {
                                    datesStates.Add(orderIDString, trustedDate);
                                    orderID_to_do.Enqueue(orderIDString);
                                }
                                // Compared as raw strings, which matches time order for
                                // PrestaShop's fixed-width "yyyy-MM-dd HH:mm:ss" values.
                                if(data["date_add"].CompareTo(maxLookedDate) > 0) {
                                    maxLookedDate = data["date_add"];
                                }
                            }
                        },
                        null,
                        filters, 
                        canServerSupportBigSort ? "date_add_ASC" : null
                    );
                    // Each order request carries at most 50 IDs in its id filter.
                    int step = 50;
                    while(orderID_to_do.Count > 0) {
                        List<string> stepIDList = new List<string>();
                        while(orderID_to_do.Count > 0 && stepIDList.Count < step) {
                            stepIDList.Add(orderID_to_do.Dequeue());
                        }

                        filters = new List<IFilter>();
                        if(_Version > Version15) {
                            filters.Add(new FilterRange("id_shop", Configuration._SpecificConfig.ShopID));
                        }
                        filters.Add(new FilterValues("id", stepIDList));
                        _Ctx.Logs.DoStep("Tirage commandes");
                        Order order = new Order(this);
                        order.ForEach(
                            delegate()
                            {
                                _Ctx.Logs.DoStep("Commande #{0}", order.ID);
                                try {
                                    // Orders missing from datesStates are skipped. A failure is
                                    // rethrown with the order ID, which ends the run before the
                                    // cursor is saved, so the next run retries the same window.
                                    if(datesStates.ContainsKey(order.ID)) {
                                        ImportIntoVte(order, datesStates[order.ID]);
                                    }
                                } catch(Exception runningError) {
                                    throw new Exception(string.Format("Erreur dans l'importation de la vente PrestaShop #{0}", order.ID), runningError);
                                }
                            },
                            filters
                        );
                    }

                    // maxLookedDate starts at the old cursor, so the saved value never goes
                    // backwards and is rewritten even when nothing new was found.
                    if(maxLookedDate != null) {
                        // Pointeur sur la prochaine commande à consulter
                        __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_ORDER, maxLookedDate);
                    }
                } finally {
                    Monitor.Exit(lck);
                }
            }
        }

        #endregion Fin synchronisation des ventes

        #region Synchronisation PRODUITS

        /// <summary>
        /// Fills PS_ProductID and PS_CombinationID for every item that has no product ID yet. Codes
        /// of type 0 are matched through product_suppliers of the configured supplier. Unless
        /// disabled, the remaining type-1 codes are matched by ean13, first on combinations, then
        /// on products without combinations.
        /// </summary>
        public void Map(MapPSProducts productsMap)
        {
            if(productsMap.Count == 0) { return; }

            using(_Ctx.Logs.Do("Recherche correspondance Article Polaris / Article PrestaShop")) {
                Queue<HashSet<long>> currentArticlesToDoGroups = new Queue<HashSet<long>>();
                HashSet<long> currentArticlesToDo = null;
                foreach(MapPSProductItem ITEM in productsMap.Values) {
                    // The size check runs before the add, so a group can hold up to 101 articles.
                    // Already-mapped items are not added, which can leave groups empty; those are
                    // skipped below.
                    if(currentArticlesToDo == null || currentArticlesToDo.Count > 100) {
                        currentArticlesToDo = new HashSet<long>();
                        currentArticlesToDoGroups.Enqueue(currentArticlesToDo);
                    }
                    if(ITEM.PS_ProductID == null) {
                        currentArticlesToDo.Add(ITEM.P_NoArticle);
                    }
                }

                while(currentArticlesToDoGroups.Count > 0) {
                    currentArticlesToDo = currentArticlesToDoGroups.Dequeue();
                    if(currentArticlesToDo.Count == 0) { continue; }

                    Dictionary<string, MapPSProductItem> productsByEAN = new Dictionary<string, MapPSProductItem>();
                    Dictionary<string, MapPSProductItem> productsByGENCODE = new Dictionary<string, MapPSProductItem>();                    

                    // Lists every code of each article as (type, trimmed code, article). The first
                    // article seen for a code is kept; later articles sharing that code are
                    // ignored.
                    _Ctx.SQLReader(String.Format(@"SELECT cco.type, TRIM(cco.code)::VARCHAR, a.no_article
                                                            FROM article AS a 
                                                            LEFT JOIN critcode AS cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille)
                                                            LEFT JOIN code AS cco ON (cco.no_code = cc.no_code)
                                                            WHERE a.no_article IN ({0})", 
                        RepCommon.StringSQL.GenerationIN(currentArticlesToDo)), 
                        delegate(RepGestionSQL.SQLReaderResult result)
                        {
                            string theCode = result.DataReader.GetString(1);
                            if(theCode != null) { theCode = theCode.Trim(); }
                            long articleID = result.DataReader.GetInt64(2);
                            if(currentArticlesToDo.Contains(articleID)) {
                                if(result.DataReader.GetInt32(0) == 0) {
                                    if(!productsByEAN.ContainsKey(theCode)) {
                                        productsByEAN.Add(theCode, productsMap[articleID]);
                                    }
                                } else {
                                    if(!productsByGENCODE.ContainsKey(theCode)) {
                                        productsByGENCODE.Add(theCode, productsMap[articleID]);
                                    }
                                }
                            }
                        }
                    );

                    if(productsByEAN.Count > 0) {
                        // Supplier references equal to the codes give the product. A non-empty,
                        // non-zero id_product_attribute also gives the combination.
                        ReadValues(
                            "product_suppliers",
                            "product_supplier",
                            new string[] { "product_supplier_reference", "id_product", "id_product_attribute" },
                            delegate(Dictionary<string, string> values)
                            {
                                string reference = values["product_supplier_reference"];
                                if(productsByEAN.ContainsKey(reference)) {
                                    MapPSProductItem item = productsByEAN[reference];
                                    item.PS_ProductID = values["id_product"];
                                    string combinationStr = values["id_product_attribute"];
                                    if(combinationStr != null && combinationStr != "" && combinationStr != "0") {
                                        item.PS_CombinationID = combinationStr;
                                    }
                                }
                            },
                            null,
                            new IFilter[] {
                                new FilterRange("id_supplier", Configuration.PrestaShopSupplierID),
                                new FilterValues("product_supplier_reference", productsByEAN.Keys)
                            }
                        );
                    }

                    // The key list is copied first because removing entries from a Dictionary
                    // while enumerating its Keys throws InvalidOperationException.
                    if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontUseGENCODEToSync) == 0) { 
                        List<string> _M_productsByGENCODE = new List<string>(productsByGENCODE.Keys);
                        foreach(string refGen in _M_productsByGENCODE) {
                            if(productsByGENCODE[refGen].PS_ProductID != null) {
                                productsByGENCODE.Remove(refGen);
                            }
                        }

                        if(productsByGENCODE.Count > 0) {
                            ReadValues(
                                "combinations",
                                "combination",
                                new string[] { "ean13", "id", "id_product" },
                                delegate(Dictionary<string, string> values)
                                {
                                    string reference = values["ean13"];
                                    if(productsByGENCODE.ContainsKey(reference)) {
                                        MapPSProductItem item = productsByGENCODE[reference];
                                        // A code already resolved by the EAN pass keeps its IDs.
                                        // Every code found here is removed, so the products query
                                        // below asks only for what is left.
                                        if(item.PS_ProductID == null) {
                                            item.PS_CombinationID = values["id"];
                                            item.PS_ProductID = values["id_product"];
                                        }
                                        productsByGENCODE.Remove(reference);
                                    }
                                },
                                null,
                                new IFilter[] {
                                    new FilterValues("ean13", productsByGENCODE.Keys)
                                }
                            );
                        }

                        if(productsByGENCODE.Count > 0) { 
                            ReadValues(
                                "products",
                                "product",
                                new string[] { "ean13", "quantity", "id", "id_default_combination" },
                                delegate(Dictionary<string, string> values)
                                {
                                    string combinationStr = values["id_default_combination"];
                                    // Products that have a default combination are ignored here;
                                    // only products without combinations can match a GENCODE
                                    // directly.
                                    if(combinationStr == null || combinationStr == "") {
                                        string reference = values["ean13"];
                                        if(productsByGENCODE.ContainsKey(reference)) {
                                            MapPSProductItem item = productsByGENCODE[reference];
                                            if(item.PS_ProductID == null) {
                                                item.PS_ProductID = values["id"];
                                            }
                                            productsByGENCODE.Remove(reference);
                                        }
                                    }
                                },
                                null,
                                new IFilter[] {
                                    new FilterValues("ean13", productsByGENCODE.Keys)
                                }
                            );
                        }
                    }
                }
                // Invalidated once, after every group has written its IDs into the items.
                productsMap.InvalideCache();
            }
        }

        #endregion

        #region Synchronisation PROMOTIONS

        /// <summary>
        /// Clears both promotion cursor slots. The next SyncPromos falls back to the start date
        /// "2000-01-01" and number "0" and rescans all price rows.
        /// </summary>
        public void MarkSyncAllPromos()
        {
            MegaMappageCategory globalVars = Mappage.GetCategory(_Ctx, "promos_syncinfo");
            globalVars.Set(_Ctx, 1, "");
            globalVars.Set(_Ctx, 2, "");
        }

        public void SyncPromos()
        {
            // Les versions précedentes ne supportent pas, inutile de gaspiller du temps à vérifier
            if(this._Version < Version16) {
                return;
            }

            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoPromoSync) > 0) {
                return;
            }

            object lckObj = _ObjsSync[0];

            if(!Monitor.TryEnter(lckObj, 1000)) {
                _Ctx.Logs.Warning("La synchronisation des soldes et promotions est annulée car une autre est déjà en cours");
                return;
            }
            try {
                using(_Ctx.Logs.Do("Synchronisation des soldes et promotions")) {
                    MegaMappageCategory globalVars = Mappage.GetCategory(_Ctx, "promos_syncinfo");

                    // Date plans are loaded once per call and kept across loop iterations, keyed
                    // by soldemagasin number.
                    Dictionary<long, PlanPromo> plansPromo = new Dictionary<long, PlanPromo>();
                    // Keeps the PrestaShop IDs found for articles in earlier batches, so a later
                    // batch reuses them and Map skips those items.
                    MapPSProducts generalProductMap = new MapPSProducts();
                    
                    {
                        // Lives for the whole call and is passed to Delete before Map and to
                        // DeleteAllNotFound after it, so articles that could not be found are
                        // handled across iterations.
                        HashSet<long> notAnymorePointedEAN = new HashSet<long>();
                        
                        // totalToDo and nbDone only feed the progress log; they do not control the
                        // loop.
                        int totalToDo = 0;
                        int nbDone = 0;
                        bool somethingHasBeenDone = true;
                        while(somethingHasBeenDone) {
                            _Ctx.ProgressTraitment.CancelCheck();
                            somethingHasBeenDone = false;

                            string t_lastsync = globalVars.Interne2Externe(_Ctx, 1);
                            string last_no = globalVars.Interne2Externe(_Ctx, 2);

                            if(t_lastsync == null || t_lastsync == "") { t_lastsync = "2000-01-01"; }
                            if(last_no == null || last_no == "") { last_no = "0"; }

                            PromoSyncWorkDataSet currentDS = null;
                            List<PromoSyncWorkDataSet> todoList = new List<PromoSyncWorkDataSet>();
                            Dictionary<long, PromoInfoToDo> todoListByArticle = new Dictionary<long, PromoInfoToDo>();

                            int workSize = 0;

                            // Rows come after the cursor when the newest of the three modification
                            // times is later, or equal with a higher no_soldeprix. For cursor (T,
                            // 500), row (T, 501) is taken and (T, 499) is not. Only active
                            // articles with a real size in the reference shop count.
                            string sqlSubRequest = String.Format(@"FROM soldeprix AS sp
                                                             LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                                             LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)
                                                             LEFT JOIN article AS a ON (a.no_article = sp.no_article)
                                                             LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                                             LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod)
                                                             LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)                                                                
                                                           WHERE 
                                                                a.quarantaine = 0 AND c.quarantaine = 0 AND m.quarantaine = 0 AND
                                                                lt.libelle <> '.' AND lt.libelle <> '' AND a.no_magasin = {2} AND 
                                                                (GREATEST(sp.t_lastmodif, sm.t_lastmodif, se.t_lastmodif)::VARCHAR > '{0}' OR (GREATEST(sp.t_lastmodif, sm.t_lastmodif, se.t_lastmodif)::VARCHAR = '{0}' AND sp.no_soldeprix > '{1}'))
                                                           ", FormatString.SqlEscape(t_lastsync), FormatString.SqlEscape(last_no), this.Configuration.NoMagasinRef);
                               

                            /**
                             * RECUPERATION RAPIDE DES PRODUITS A TRAITER
                             */
                            _Ctx.SQLReader(
                                String.Format(@"SELECT a.no_article, sp.no_soldeprix, GREATEST(sp.t_lastmodif, sm.t_lastmodif, se.t_lastmodif)::VARCHAR
                                                                {0}
                                                                ORDER BY GREATEST(sp.t_lastmodif, sm.t_lastmodif, se.t_lastmodif)::VARCHAR ASC, sp.no_soldeprix ASC
                                                                LIMIT {1}",
                                    sqlSubRequest,
                                    SyncPromosPolarisWindowSize
                                ),
                                delegate(RepGestionSQL.SQLReaderResult result)
                                {
                                    long noArticle = result.DataReader.GetInt64(0);
                                
                                    // The first row creates the first batch. Later rows for an
                                    // article already in the current batch stay there even when it
                                    // holds 100 rows.
                                    if(currentDS == null) {
                                        currentDS = new PromoSyncWorkDataSet();
                                        todoList.Add(currentDS);
                                    }

                                    if(!currentDS.todo.ContainsKey(noArticle)) {
                                        
                                        if(currentDS.WorkSize >= SyncPromosPrestaShopWindowSize) {
                                            currentDS = new PromoSyncWorkDataSet();
                                            todoList.Add(currentDS);
                                        }

                                        MapPSProductItem complementItem = null;
                                        // One PromoInfoToDo per article per iteration, shared by
                                        // every batch that contains the article, so promos loaded
                                        // below reach all of them.
                                        if(!todoListByArticle.ContainsKey(noArticle)) {
                                            complementItem = new PromoInfoToDo();
                                            complementItem.P_NoArticle = noArticle;
                                            if(generalProductMap.ContainsKey(noArticle)) {
                                                MapPSProductItem mademap = generalProductMap[noArticle];
                                                complementItem.PS_ProductID = mademap.PS_ProductID;
                                                complementItem.PS_CombinationID = mademap.PS_CombinationID;
                                            }
                                            todoListByArticle.Add(noArticle, (PromoInfoToDo)complementItem);
                                        } else {
                                            complementItem = todoListByArticle[noArticle];
                                        }

                                        currentDS.todo.Add(noArticle, complementItem);
                                    }

                                    // The batch cursor is the last row added. Because rows come in
                                    // cursor order, saving it after the batch never skips
                                    // unprocessed rows.
                                    somethingHasBeenDone = true;
                                    currentDS.t_lastmodif = result.DataReader.GetString(2);
                                    currentDS.last_no = result.DataReader.GetInt64(1);
                                    currentDS.WorkSize++;
                                    workSize++;
                                }
                            );

                            // The total is recounted only when progress would pass the old total;
                            // nbDone is reset with it.
                            if(workSize + nbDone > totalToDo) {
                                totalToDo = 0;
                                nbDone = 0;
                                _Ctx.SQLReader(
                                    "SELECT COUNT(*) " + sqlSubRequest,
                                    delegate(RepGestionSQL.SQLReaderResult result)
                                    {
                                        totalToDo = result.DataReader.GetInt32(0);
                                    }
                                );
                            }

                            // Collects every current internet promotion of the listed articles:
                            // not quarantined, end date today or later, and empty sale code. The
                            // plans not loaded yet are recorded in soldesManquants.
                            HashSet<long> soldesManquants = new HashSet<long>();
                            if(todoListByArticle.Count > 0) {
                                _Ctx.SQLReader(
                                    String.Format(@"SELECT sp.no_article, sm.no_soldemagasin, sp.no_soldeprix, sp.p1, sp.p2, sp.p3, sp.p4, sp.p5, sp.p6
                                                                  FROM soldeprix AS sp 
                                                                    LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                                                    LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)
                                                                  WHERE 
                                                                    sp.no_article IN ({0}) AND
                                                                    se.quarantaine = 0 AND sp.quarantaine = 0 AND sm.quarantaine = 0 AND sm.date_fin >= CURRENT_DATE AND 
                                                                    se.internet AND se.code = ''
                                                                    ", 
                                        RepCommon.StringSQL.GenerationIN(todoListByArticle.Keys)),
                                    delegate(RepGestionSQL.SQLReaderResult result)
                                    {
                                        PromoInfoItem promoInfo = new PromoInfoItem();
                                        promoInfo.no_solde = result.DataReader.GetInt64(1);
                                        if(!plansPromo.ContainsKey(promoInfo.no_solde)) {
                                            soldesManquants.Add(promoInfo.no_solde);
                                        }
                                    
                                        // Copies p1..p6 into pourcentage[0..5], so index n is the
                                        // reduction for plan period n.
                                        for(int n = 0; n < promoInfo.pourcentage.Length; n++) {
                                            promoInfo.pourcentage[n] = result.DataReader.GetDecimal(3 + n);
                                        }
                                        todoListByArticle[result.DataReader.GetInt64(0)].Promos.Add(promoInfo);
                                    }
                                );
                            }
                            // From here on the items are reached only through the batches.
                            todoListByArticle = null;

                            if(soldesManquants.Count > 0) {
                                _Ctx.SQLReader(
                                    String.Format(@"SELECT sm.no_soldemagasin, sm.date1, sm.date2, sm.date3, sm.date4, sm.date5, sm.date6, sm.date_fin, se.promotion
                                                        FROM soldemagasin AS sm
                                                        LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)
                                                        WHERE sm.no_soldemagasin IN ({0})
                                                        ",
                                    RepCommon.StringSQL.GenerationIN(soldesManquants)
                                    ), delegate(RepGestionSQL.SQLReaderResult result)
                                    {
                                        long noSolde = result.DataReader.GetInt64(0);

                                        PlanPromo plan = new PlanPromo();
                                        // A sale that is not a promotion counts as solde, which
                                        // changes how its first date is set below.
                                        plan.solde = !result.DataReader.GetBoolean(8);
                                        List<DateTime> dates = new List<DateTime>();
                                        // date1..date6 are added only when not null, so a plan
                                        // with three dates has three period starts.
                                        for(int n = 0; n < 6; n++) {
                                            if(result.DataReader.GetString(n + 1) != null) {
                                                dates.Add(result.DataReader.GetDateTime(n + 1));
                                            }
                                        }
                                        // The end date becomes its last second: end day + 1 day −
                                        // 1 s, that is 23:59:59.
                                        dates.Add(result.DataReader.GetDateTime(7).AddDays(1).AddSeconds(-1.0));
                                        plan.Dates = dates.ToArray();

                                        // For solde plans the first period starts at 08:00 on its
                                        // day. With dates d1, d2, d3 and end F, Dates is [d1
                                        // 08:00, d2, d3, F 23:59:59].
                                        if(plan.Dates.Length > 0 && plan.solde) {
                                            plan.Dates[0] = plan.Dates[0].Date.AddHours(8.0);
                                        }

                                        plansPromo[noSolde] = plan;
                                    }
                                );
                            }                           

                            foreach(PromoSyncWorkDataSet ds in todoList) {
                                _Ctx.ProgressTraitment.CancelCheck();

                                // Batches with no row number or no articles left are skipped, and
                                // their cursor is not saved.
                                if(ds.last_no == 0 || ds.todo.Count == 0) { continue;  }

                                // The percentage guards against a zero total: 250 of 1000 logs
                                // 25%.
                                _Ctx.Logs.DoStep("{0}/{1} ({2}%)", nbDone, totalToDo, nbDone * 100 / (totalToDo == 0 ? 1 : totalToDo ));

                                /// ELAGUE SI NECESSAIRE
                                ds.todo.Delete(notAnymorePointedEAN);

                                /// RECHERCHE LES PRODUITS
                                Map(ds.todo);

                                /// ELAGUE CE QUI N'A PAS ETE TROUVE, TOUT EN CONSERVANT
                                /// LA DESCRIPTION EN MEMOIRE
                                ds.todo.DeleteAllNotFound(notAnymorePointedEAN);

                                // Found IDs are copied into generalProductMap so later iterations
                                // do not look them up again.
                                foreach(MapPSProductItem item in ds.todo.Values) {
                                    if(!generalProductMap.ContainsKey(item.P_NoArticle)) {
                                        MapPSProductItem mada = new MapPSProductItem(item.P_NoArticle);
                                        mada.PS_ProductID = item.PS_ProductID;
                                        mada.PS_CombinationID = item.PS_CombinationID;
                                        generalProductMap.Add(mada);
                                    }
                                }

                                if(ds.todo.Count > 0) {
                                    /// RECUPERE LES SPECIFIC_PRICES
                                    Queue<string> reuseID = new Queue<string>();
                                    // Lists plain specific prices of the batch's products in the
                                    // configured shop: no cart, currency, country, group, customer
                                    // or rule, and from quantity 1. Product-level prices, and
                                    // prices on combinations belonging to the batch, are queued;
                                    // prices on other combinations are left alone.
                                    ReadValues(
                                        "specific_prices",
                                        "specific_price",
                                        new string[] { "id", "id_product_attribute" },
                                        delegate(Dictionary<string, string> values)
                                        {
                                            if(values["id_product_attribute"] != null && values["id_product_attribute"] != "0" && values["id_product_attribute"] != "") {
                                                if(ds.todo.GetByCombinationID(values["id_product_attribute"]) != null) {
                                                    reuseID.Enqueue(values["id"]);
                                                }
                                            } else {
                                                reuseID.Enqueue(values["id"]);
                                            }
                                        },
                                        null,
                                        new IFilter[] {
                                            new FilterRange("id_shop", Configuration._SpecificConfig.ShopID),
                                            new FilterRange("id_cart", "0"),
                                            new FilterRange("id_currency", "0"),
                                            new FilterRange("id_country", "0"),
                                            new FilterRange("id_group", "0"),
                                            new FilterRange("id_customer", "0"),
                                            new FilterRange("id_specific_price_rule", "0"),
                                            new FilterRange("from_quantity", "1"),
                                            new FilterValues("id_product", ds.todo.GetPSProductsIDList()),
                                        }
                                    );

                                    /// SUPPRESSION DE CEUX QUI N'ONT PLUS LIEU D'ETRE
                                    while(reuseID.Count > 0) {
                                        // Deletes each queued specific price.
                                        SpecificPrice sp = new SpecificPrice(this);
                                        sp.__SetPrestaShopID(reuseID.Dequeue());
                                        sp.Delete();
                                    }

                                    /// CREATION/MODIFICATION SPECIFIC_PRICE

                                    foreach(PromoInfoToDo infoTodo in ds.todo.Values) {
                                        foreach(PromoInfoItem promoInfo in infoTodo.Promos) {
                                            if(plansPromo.ContainsKey(promoInfo.no_solde)) {
                                                PlanPromo planPromo = plansPromo[promoInfo.no_solde];
                                                if(planPromo != null) {
                                                    // One specific price per period: for n from 0 to
                                                    // Dates.Length − 2, a percentage reduction with tax
                                                    // of pourcentage[n], from Dates[n] to Dates[n + 1].
                                                    // Four dates give three prices. At most seven dates
                                                    // exist, so n stays within the six percentages.
                                                    for(int n = 0; n < planPromo.Dates.Length - 1; n++) {
                                                        SpecificPrice currentSpecificPrice = new SpecificPrice(this);
                                                        if(reuseID.Count > 0) {
                                                            currentSpecificPrice.Load(reuseID.Dequeue());
                                                        }
                                                        // ScratchFromZero resets the object before every
                                                        // field is set, so only the values below are stored.
                                                        currentSpecificPrice.ScratchFromZero();
                                                        currentSpecificPrice.ProductID.Value = infoTodo.PS_ProductID;
                                                        // "0" means the price applies to the whole product
                                                        // when the item has no combination.
                                                        currentSpecificPrice.CombinationID.Value = (infoTodo.PS_CombinationID == null) ? "0" : infoTodo.PS_CombinationID;
                                                        currentSpecificPrice.ReductionType.Value = "percentage";
                                                        currentSpecificPrice.Reduction.Value = promoInfo.pourcentage[n];
                                                        currentSpecificPrice.ReductionTax.Value = true;
                                                        currentSpecificPrice.From.Value = planPromo.Dates[n];
                                                        currentSpecificPrice.To.Value = planPromo.Dates[n + 1];
                                                        currentSpecificPrice.Store();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                
                                    /// SUPPRESSION DU RESTE
                                    while(reuseID.Count > 0) {
                                        // Each ID still queued is loaded and, if found, deleted.
                                        SpecificPrice sp = new SpecificPrice(this);
                                        if(sp.Load(reuseID.Dequeue())) {
                                            sp.Delete();
                                        }
                                    }
                                }

                                /// CHANGEMENT POINTEUR
                                nbDone += ds.WorkSize;
                                // Saved after each batch, so a cancel or failure resumes after the
                                // last completed batch.
                                globalVars.Set(_Ctx, 1, ds.t_lastmodif);
                                globalVars.Set(_Ctx, 2, ds.last_no.ToString());
                            }                            
                        }
                    }
                }
            } finally {
                Monitor.Exit(lckObj);
            }
        }

        #endregion

        #region Synchronisation Dépublication
        /// <summary>
        /// Clears both unpublish cursor slots so the next Depublication rescans every matching
        /// code.
        /// </summary>
        public void MarkResyncDepublication()
        {
            MegaMappageCategory globalVars = Mappage.GetCategory(_Ctx, "unpublish_syncinfo");
            globalVars.Set(_Ctx, 1, "");
            globalVars.Set(_Ctx, 2, "");
        }

        /// <summary>
        /// Works only from 1.6. It finds local EAN codes of articles with a positive sale price
        /// whose article, model or model criterion is quarantined, or whose site publication flag
        /// is 0. Their PrestaShop combinations are deleted and their products deactivated, in
        /// cursor-ordered batches of 100, with the cursor saved after each batch.
        /// </summary>
        public void Depublication()
        {
            // Les versions précedentes ne supportent pas, inutile de gaspiller du temps à vérifier
            if(this._Version < Version16) {
                return;
            }

            // Lock index 5: a second unpublish run waiting over one second is cancelled.
            object lckObj = _ObjsSync[5];

            if(!Monitor.TryEnter(lckObj, 1000)) {
                _Ctx.Logs.Warning("La dépublication des produits catalogue est annulée car une autre est déjà en cours");
                return;
            }
            try {
                using(_Ctx.Logs.Do("Dépublication des produits catalogue")) {
                    MegaMappageCategory globalVars = Mappage.GetCategory(_Ctx, "unpublish_syncinfo");
                    int totalToDo = 0;
                    int nbDone = 0;
                    bool somethingHasBeenDone = true;
                    while(somethingHasBeenDone) {
                        _Ctx.ProgressTraitment.CancelCheck();
                        somethingHasBeenDone = false;

                        string t_lastsync = globalVars.Interne2Externe(_Ctx, 1);
                        string last_cód = globalVars.Interne2Externe(_Ctx, 2);

                        // An empty cursor starts from "2000-01-01" and code "0".
                        if(t_lastsync == null || t_lastsync == "") { t_lastsync = "2000-01-01"; }
                        if(last_cód == null || last_cód == "") { last_cód = "0"; }

                        UnpublishWorkDataSet currentDS = null;
                        List<UnpublishWorkDataSet> todoList = new List<UnpublishWorkDataSet>();

                        // The same expression is used in the WHERE and ORDER BY clauses, so cursor
                        // and order stay consistent. PostgreSQL GREATEST ignores NULLs, so a
                        // missing site row does not blank the value.
                        string gG_LASTMODIF = "GREATEST(sic.t_lastmodif, a.t_lastmodif, m.t_lastmodif, c.t_lastmodif)::VARCHAR";

                        int workSize = 0;

                        // The cursor test is the same as for stocks: later modification time, or
                        // equal time with a greater trimmed code.
                        string sqlSubRequest = String.Format(@"FROM article AS a 
                                                                LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                                                LEFT JOIN critcode AS cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille)
                                                                LEFT JOIN code AS cco ON (cco.no_code = cc.no_code)
                                                                LEFT JOIN critmod AS c ON (c.no_critmod = cc.no_critmod)
                                                                LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                                                                LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {4})
                                                                WHERE cco.type = 0 
                                                                        AND ({5} > '{1}' OR ({5} = '{1}' AND TRIM(cco.code::VARCHAR) > '{2}'))
                                                                        AND (a.pva > 0) 
                                                                        AND (lt.libelle <> '.' AND lt.libelle <> '')
                                                                        AND (c.quarantaine <> 0 OR m.quarantaine <> 0 OR a.quarantaine <> 0 OR sic.published = 0)
                                                                ",
                            /* 0 */ 10000,
                            /* 1 */ FormatString.SqlEscape(t_lastsync),
                            /* 2 */ FormatString.SqlEscape(last_cód),
                            /* 3 */ RepCommon.StringSQL.GenerationIN(Configuration.NosMagasinStock),
                            /* 4 */ Configuration.NoSite,
                            /* 5 */ gG_LASTMODIF
                        );

                        /**
                         * RECUPERATION RAPIDE DES PRODUITS A TRAITER
                         */
                        _Ctx.SQLReader(
                            String.Format(@"SELECT TRIM(cco.code::VARCHAR),
                                                                    {2}
                                                                {0}
                                                                ORDER BY {2} ASC, TRIM(cco.code::VARCHAR) ASC
                                                                LIMIT {1}",
                                sqlSubRequest,
                                10000,
                                /* 2 */ gG_LASTMODIF
                            ),
                            delegate(RepGestionSQL.SQLReaderResult result)
                            {
                                string code = result.DataReader.GetString(0);
                                if(code != null) { code = code.Trim(); }

                                // Each row adds one code. A new batch starts once the current one
                                // holds 100 codes.
                                if(currentDS == null || currentDS.WorkSize >= 100) {
                                    currentDS = new UnpublishWorkDataSet();
                                    todoList.Add(currentDS);
                                }

                                currentDS.t_lastmodif = result.DataReader.GetString(1);
                                currentDS.last_code = code;
                                currentDS.todoEAN.Add(code);
                                
                                somethingHasBeenDone = true;
                                currentDS.WorkSize++;
                                workSize++;
                            }
                        );

                        if(workSize + nbDone > totalToDo) {
                            totalToDo = 0;
                            nbDone = 0;
                            _Ctx.SQLReader(
                                "SELECT COUNT(*) " + sqlSubRequest,
                                delegate(RepGestionSQL.SQLReaderResult result)
                                {
                                    totalToDo = result.DataReader.GetInt32(0);
                                }
                            );
                        }

                        foreach(UnpublishWorkDataSet ds in todoList) {
                            _Ctx.ProgressTraitment.CancelCheck();

                            // A batch whose last code is null is skipped, and its cursor is not
                            // saved.
                            if(ds.last_code == null) { continue; }
        
                            _Ctx.Logs.DoStep("{0}/{1} ({2}%)", nbDone, totalToDo, nbDone * 100 / (totalToDo == 0 ? 1 : totalToDo));

                            #region Dépublication
                            if(ds.todoEAN.Count > 0) {
                                // Finds supplier entries of the configured supplier whose
                                // reference is one of the batch codes.
                                ReadValues(
                                    "product_suppliers",
                                    "product_supplier",
                                    new string[] { "id_product", "id_product_attribute" },
                                    delegate(Dictionary<string, string> values)
                                    {
                                        // A non-zero id_product_attribute points to a combination.
                                        // It is deleted, and if it was the product's default a new
                                        // default is set through EModele.SetDefaultCombination and
                                        // stored.
                                        if(values["id_product_attribute"] != null && values["id_product_attribute"] != "" && values["id_product_attribute"] != "0") {
                                            Combination psCombinaison = new Combination(this);
                                            if(psCombinaison.Load(values["id_product_attribute"])) {
                                                bool isDefault = psCombinaison.IsDefault.Value;
                                                psCombinaison.Delete();
                                                if(isDefault)
                                                {
                                                    Product psSetDefault = new Product(this);
                                                    if(psSetDefault.Load(values["id_product"])) {
                                                        EModele.SetDefaultCombination(this, psSetDefault, null);
                                                        psSetDefault.Store();
                                                    }
                                                }
                                            }
                                        }
                                        // The product is deactivated only when it has no
                                        // combinations left after the deletion.
                                        Product psProduct = new Product(this);
                                        if(psProduct.Load(values["id_product"]) && psProduct.Associations.CombinationsID.Count == 0) {
                                            psProduct.Active.Value = false;
                                            psProduct.Store();
                                        }
                                    },
                                    null,
                                    new IFilter[] {
                                        new FilterValues("id_supplier", new string[] {
                                            Configuration.PrestaShopSupplierID
                                        }),
                                        new FilterValues("product_supplier_reference", ds.todoEAN),
                                    }
                                );
                            }
                            #endregion
                            
                            /// CHANGEMENT POINTEUR
                            nbDone += ds.WorkSize;
                            // Saved after each batch, so a cancelled run resumes after the last
                            // finished batch.
                            globalVars.Set(_Ctx, 1, ds.t_lastmodif);
                            globalVars.Set(_Ctx, 2, ds.last_code);
                        }
                    }
                }
            } finally {
                Monitor.Exit(lckObj);
            }
        }
        #endregion

        #region Synchronisation stocks
        /// <summary>
        /// Retourne les informations des stocks réservés
        /// ATTENTION : les stocks réservés sont retournés COMPLETS, il faut soustraire
        /// le stock réservé
        /// </summary>
        /// <returns>stocks réservés</returns>
        public PrestaShopReservedStock GetReservedStock()
        {
            // Builds quantities for valid orders of the last month, or since the stored start if
            // later, that do not yet appear as local sales. SyncStocks subtracts these from local
            // stock.
            PrestaShopReservedStock reservedStock = new PrestaShopReservedStock();            
            // Uses its own slot, seeded the same way as the order cursor. An empty slot (no orders
            // at all) means no reservation.
            string lastImport = GetLastSalesImport(_GLOBAL_VAR_RESERVED_STOCK_START);
            if(lastImport == null || lastImport == "") {
                return reservedStock;
            }

            /// LECTURE DE 1 mois
            DateTime scanTime = DateTime.UtcNow.AddMonths(-1);
            DateTime parsed = DateTime.UtcNow;
            // If parsing fails, TryParse sets parsed to DateTime.MinValue, which keeps the
            // one-month window.
            DateTime.TryParse(lastImport, out parsed);
            if(parsed > scanTime) {
                scanTime = parsed;
            }

            /// RECUPERE LES IMPORTATIONS
            Regex reg = new Regex(@"^([0-9]+)");
            // Lowercased copy of the label prefix written by ImportIntoVte. Only its length is
            // used to cut the stored labels.
            string startsWith = string.Format("Commande PrestaShop {0} n°", Configuration.CodedNoSite).ToLower();
            int startWithLen = startsWith.Length;

            HashSet<string> alreadyImportedSales = new HashSet<string>();

            _Ctx.SQLReader(
                String.Format("SELECT l.libelle FROM ligvte AS l LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) WHERE e.date_vte >= '{0}' AND l.libelle <> '' AND l.libelle ILIKE '{1}%'", RepCommon.StringSQL.FormatSQLDate(parsed.ToLocalTime().AddDays(-1)), FormatString.SqlEscape(startsWith)), delegate(RepGestionSQL.SQLReaderResult result)
                {
                    // The leading digits after the prefix are the order ID: "… n°42-2" yields
                    // "42".
                    Match m = reg.Match(result.DataReader.GetString(0).Substring(startWithLen));
                    if(m != null && m.Success) {
                        alreadyImportedSales.Add(m.Value);
                    }
                }
            );

            // Only valid orders added since scanTime are considered.
            List<IFilter> filters = new List<IFilter>();
            filters.Add(new FilterRange("valid", "1"));
            filters.Add(new DateFilterRange("date_add", scanTime));

            /// RECUPERE LES COMMANDES A VENIR            
            Queue<string> toReserve = new Queue<string>();
            ReadValues("orders", "order", new string[] { "id" },
                delegate(Dictionary<string, string> data)
                {
                    string id = data["id"];
                    if(!alreadyImportedSales.Contains(id)) {
                        toReserve.Enqueue(id);
                    }
                },
                null,
                filters
            );

            Order order = new Order(this);
            while(toReserve.Count > 0) {
                List<string> orders = new List<string>();
                // Orders are loaded in groups of 50 IDs, and each detail row adds its quantity to
                // the product and combination pair.
                while(toReserve.Count > 0 && orders.Count < 50) {
                    orders.Add(toReserve.Dequeue());
                }
                if(orders.Count > 0) {
                    order.ForEach(
                        delegate()
                        {
                            foreach(PrestaShopOrderRows.Row row in order.OrderDetails.OrderRows) {
                                reservedStock.Add(row.ProductId, row.CombinaisonId, row.Qty);
                            }
                        },
                        new IFilter[] {
                            new FilterValues("id", orders),
                        }
                    );
                }
            }
            return reservedStock;
        }

        /// <summary>
        /// Parses PrestaShop numbers with the invariant culture, so "12.50" is 12.5 whatever the
        /// thread culture. Convert.ToDecimal then tries the current culture and throws when neither
        /// works.
        /// </summary>
        private decimal ConvertToDecimal(string value)
        {
            decimal final;
            if(decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out final)) {
                return final;
            }
            return Convert.ToDecimal(value);
        }

        /// <summary>
        /// Stock and price pass for versions before 1.5. EAN codes are matched on
        /// supplier_reference and GENCODEs on ean13, first on combinations and then on products
        /// without combinations. Differences are written as stock movements and price updates, and
        /// with auto-disable the active flags follow the stock.
        /// </summary>
        private void _SyncStocksV4(StockSyncWorkDataSet ds, PrestaShopReservedStock reservedStock, Dictionary<string, StockInfoToDo> stocksByEAN, Dictionary<string, StockInfoToDo> stocksByGENCODE)
        {
            // Keyed by PrestaShop ID, so an ID is processed once even when several codes reach it.
            Dictionary<string, StockInfoToDo> psWorkOnCombinations = new Dictionary<string, StockInfoToDo>();
            Dictionary<string, StockInfoToDo> psWorkOnProducts = new Dictionary<string, StockInfoToDo>();
            Dictionary<string, bool> psProductActivated = new Dictionary<string, bool>();

            if(ds.todoEAN.Count > 0) {
                ReadValues(
                                "combinations",
                                "combination",
                                new string[] { "supplier_reference", "quantity", "id", "id_product", "wholesale_price", "price" },
                                delegate(Dictionary<string, string> values)
                                {
                                    string reference = values["supplier_reference"];
                                    // The lookup dictionaries are shared by every batch of the
                                    // iteration. Removing a matched code means it is matched once
                                    // and the products query below skips it.
                                    if(stocksByEAN.ContainsKey(reference)) {
                                        StockInfoToDo info = stocksByEAN[reference];

                                        info.PS_CombinationID = values["id"];
                                        info.PS_ProductID = values["id_product"];
                                        info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                        info.PS_PVHT = ConvertToDecimal(values["price"]);
                                        info.PS_PA = ConvertToDecimal(values["wholesale_price"]);

                                        stocksByEAN.Remove(reference);

                                        if(!psWorkOnCombinations.ContainsKey(info.PS_CombinationID)) {
                                            psWorkOnCombinations.Add(info.PS_CombinationID, info);
                                        }
                                    }
                                },
                                null,
                                new IFilter[] {
                                    new FilterValues("supplier_reference", ds.todoEAN)
                                }
                            );
            }

            if(ds.todoEAN.Count > 0) {
                ReadValues(
                    "products",
                    "product",
                    new string[] { "supplier_reference", "quantity", "id", "wholesale_price", "price", "id_default_combination", "active" },
                    delegate(Dictionary<string, string> values)
                    {
                        // Products with a default combination are handled through their
                        // combinations, so only plain products are matched here. Their active flag
                        // is recorded for auto-disable.
                        string combinationStr = values["id_default_combination"];
                        if(combinationStr == null || combinationStr == "") {
                            string reference = values["supplier_reference"];
                            if(stocksByEAN.ContainsKey(reference)) {
                                StockInfoToDo info = stocksByEAN[reference];

                                info.PS_ProductID = values["id"];
                                info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                info.PS_PVHT = ConvertToDecimal(values["price"]);                                
                                info.PS_PA = ConvertToDecimal(values["wholesale_price"]);

                                psProductActivated[info.PS_ProductID] = Convert.ToInt32(values["active"]) != 0 ? true : false;

                                stocksByEAN.Remove(reference);

                                if(!psWorkOnProducts.ContainsKey(info.PS_ProductID)) {
                                    psWorkOnProducts.Add(info.PS_ProductID, info);
                                }
                            }
                        }
                    },
                    null,
                    new IFilter[] {
                        new FilterValues("supplier_reference", ds.todoEAN)
                    }
                );
            }

            // GENCODE matching mirrors the EAN passes, using the ean13 field, and can be turned
            // off by option.
            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontUseGENCODEToSync) == 0) {
                #region GENCODE
                if(ds.todoGENCODE.Count > 0) {
                    ReadValues(
                        "combinations",
                        "combination",
                        new string[] { "ean13", "quantity", "id", "id_product", "wholesale_price", "price" },
                        delegate(Dictionary<string, string> values)
                        {
                            string reference = values["ean13"];
                            if(stocksByGENCODE.ContainsKey(reference)) {
                                StockInfoToDo info = stocksByGENCODE[reference];

                                info.PS_CombinationID = values["id"];
                                info.PS_ProductID = values["id_product"];
                                info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                info.PS_PVHT = ConvertToDecimal(values["price"]);
                                info.PS_PA = ConvertToDecimal(values["wholesale_price"]);

                                stocksByGENCODE.Remove(reference);

                                if(!psWorkOnCombinations.ContainsKey(info.PS_CombinationID)) {
                                    psWorkOnCombinations.Add(info.PS_CombinationID, info);
                                }
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterValues("ean13", ds.todoGENCODE)
                        }
                    );
                }

                if(ds.todoGENCODE.Count > 0) {
                    ReadValues(
                        "products",
                        "product",
                        new string[] { "ean13", "quantity", "id", "wholesale_price", "price", "id_default_combination", "active" },
                        delegate(Dictionary<string, string> values)
                        {
                            string combinationStr = values["id_default_combination"];
                            if(combinationStr == null || combinationStr == "") {
                                string reference = values["ean13"];
                                if(stocksByGENCODE.ContainsKey(reference)) {
                                    StockInfoToDo info = stocksByGENCODE[reference];

                                    info.PS_ProductID = values["id"];
                                    info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                    info.PS_PVHT = ConvertToDecimal(values["price"]);
                                    info.PS_PA = ConvertToDecimal(values["wholesale_price"]);

                                    psProductActivated[info.PS_ProductID] = Convert.ToInt32(values["active"]) != 0 ? true : false;

                                    stocksByGENCODE.Remove(reference);

                                    if(!psWorkOnProducts.ContainsKey(info.PS_ProductID)) {
                                        psWorkOnProducts.Add(info.PS_ProductID, info);
                                    }
                                }
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterValues("ean13", ds.todoGENCODE)
                        }
                    );
                }
                #endregion
            }

            /// Mise à jour des produits
            List<StockInfoToDo> all = new List<StockInfoToDo>();
            // Product ID mapped to summed quantity, for products whose combinations need an
            // active-flag check after the updates.
            Dictionary<string, int> productStockActivationCheckList = new Dictionary<string, int>();

            all.AddRange(psWorkOnProducts.Values);
            all.AddRange(psWorkOnCombinations.Values);

            // * Obtenir les active pour combinaison en passant par le détail               
            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UseAutoDisableOption) > 0) { 
                // For auto-disable with stock sync, the active flag of each combination's parent
                // product is read, because the combination query does not return it.
                if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0) { 
                    if(psWorkOnCombinations.Count > 0) { 
                        HashSet<string> productIDs = new HashSet<string>();
                        foreach(StockInfoToDo item in psWorkOnCombinations.Values) {
                            productIDs.Add(item.PS_ProductID);
                        }
                        ReadValues(
                            "products",
                            "product",
                            new string[] { "id", "active" },
                            delegate(Dictionary<string, string> values)
                            {
                                psProductActivated[values["id"]] = Convert.ToInt32(values["active"]) != 0 ? true : false;
                            },
                            null,
                            new IFilter[] {
                                new FilterValues("id", productIDs)
                            }
                        );
                    }
                }
            }

            if(all.Count > 0) {
                // Stock: local stock minus reserved quantity is compared with PrestaShop, and the
                // difference becomes one movement. Local 10 with 2 reserved against PrestaShop 5
                // gives a movement of +3 with the configured reason.
                foreach(var info in all) {
                    /// STOCKS
                    if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0) {
                        if(reservedStock != null) {
                            info.P_Stock -= reservedStock.GetReservedStocksFor(info.PS_ProductID, info.PS_CombinationID);
                        }
                        if(info.P_Stock != info.PS_Stock) {
                            StockMovement mvt = new StockMovement(this);
                            if(info.PS_CombinationID != null) {
                                mvt.CombinationID.Value = info.PS_CombinationID;
                            }
                            mvt.ProductID.Value = info.PS_ProductID;
                            mvt.MvtReasonID.Value = Configuration._SpecificConfig.StockMvtReason;
                            mvt.Quantity.Value = info.P_Stock - info.PS_Stock;
                            mvt.Store();
                        }
                    }

                    /// PRIX
                    if(info.PS_CombinationID != null) {
                        // Combinations: the purchase price is written only with UpdatePA, and the
                        // price excluding tax unless NoPromoSync is set. The combination is stored
                        // only when one of them changed.
                        bool updatePA = (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UpdatePA) > 0 && info.P_PA != info.PS_PA;
                        bool updateP = info.PS_PVHT != info.P_PVHT;
                        if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoPromoSync) > 0) {
                            updateP = false;
                        }
                        if(updatePA || updateP) {
                            Combination psCombinaison = new Combination(this);
                            if(psCombinaison.Load(info.PS_CombinationID)) {
                                if(updatePA) {
                                    psCombinaison.PAHT.Value = info.P_PA;
                                }
                                if(updateP) {
                                    psCombinaison.PVHT.Value = info.P_PVHT;
                                }
                                psCombinaison.Store();
                            }
                        }
                        /// Litige produit non actif et non chargé
                        /// on force l'enregistrement dans la syncrhonisation
                        /// sinon, on ne voit pas les changements
                        if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UseAutoDisableOption) > 0) { 
                            // The parent is queued once for a recount when the combination's stock
                            // changed or its active flag disagrees with this combination's stock.
                            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0) { 
                                if((info.P_Stock != info.PS_Stock || ((info.P_Stock > 0 && !psProductActivated[info.PS_ProductID]) || (info.P_Stock <= 0 && psProductActivated[info.PS_ProductID]))) && psProductActivated.ContainsKey(info.PS_ProductID) && !productStockActivationCheckList.ContainsKey(info.PS_ProductID)) {
                                    productStockActivationCheckList.Add(info.PS_ProductID, 0);
                                }
                            }
                        }
                    } else {
                        // Plain products with auto-disable: the active flag is set to stock > 0
                        // when it disagrees. The product is loaded and stored only if the flag or
                        // a price must change.
                        bool updateStockValue = false;
                        // non concerné
                        
                        // pas d'optimisation possible, il faut vérifier si le produit est bien dépublié, s'il ne l'est pas il faut le dépublier
                        if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UseAutoDisableOption) > 0) { 
                            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0) { 
                                if(psProductActivated.ContainsKey(info.PS_ProductID) && (((info.P_Stock > 0) && !psProductActivated[info.PS_ProductID]) || ((info.P_Stock <= 0) && psProductActivated[info.PS_ProductID]))) {
                                    updateStockValue = true;
                                }
                            }
                        }

                        bool updatePA = (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UpdatePA) > 0 && info.P_PA != info.PS_PA;
                        bool updateP = info.PS_PVHT != info.P_PVTTC && (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0;
                        
                        if(updateStockValue || updatePA || updateP) {
                            Product psProduit = new Product(this);
                            if(psProduit.Load(info.PS_ProductID)) {
                                if(updateStockValue) {
                                    psProduit.Active.Value = ((info.P_Stock > 0));
                                }
                                if(updatePA) psProduit.PAHT.Value = info.P_PA;
                                if(updateP) psProduit.BasePrice.Value = info.P_PVHT;
                                psProduit.Store();
                            }
                        }
                    }
                }

                /// Contrôle des produits actifs dispos
                if(productStockActivationCheckList != null && productStockActivationCheckList.Count > 0) {
                    // Sums the quantities of the queued products and their combinations. An active
                    // product with a total of 0 or less is deactivated, and an inactive one with a
                    // positive total is activated: combinations at 0 and 3 give 3, which activates
                    // it.
                    ReadValues(
                        "products",
                        "product",
                        new string[] { "id", "quantity" },
                        delegate(Dictionary<string, string> values)
                        {
                            string productID = values["id"];
                            if(productStockActivationCheckList.ContainsKey(productID)) {
                                int add = Convert.ToInt32(values["quantity"]);
                                productStockActivationCheckList[productID] += add;
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterValues("id", productStockActivationCheckList.Keys)
                        }
                    );
                    ReadValues(
                        "combinations",
                        "combination",
                        new string[] { "id_product", "quantity" },
                        delegate(Dictionary<string, string> values)
                        {
                            string productID = values["id_product"];
                            if(productStockActivationCheckList.ContainsKey(productID)) {
                                int add = Convert.ToInt32(values["quantity"]);
                                productStockActivationCheckList[productID] += add;
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterValues("id_product", productStockActivationCheckList.Keys)
                        }
                    );
                    foreach(KeyValuePair<string, int> item in productStockActivationCheckList) {
                        if(psProductActivated.ContainsKey(item.Key)) {
                            if((psProductActivated[item.Key] && item.Value <= 0) || (!psProductActivated[item.Key] && item.Value > 0)) {
                                Product psProduit = new Product(this);
                                if(psProduit.Load(item.Key)) {
                                    psProduit.Active.Value = (item.Value > 0);
                                    psProduit.Store();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stock and price pass for 1.5 and later. EAN codes are matched through product_suppliers
        /// of both the configured and the recovery supplier, and quantities are re-read per shop
        /// from stock_availables. Stock is written as an absolute quantity instead of a movement;
        /// prices and active flags follow the same rules as the older pass.
        /// </summary>
        private void _SyncStocksV5(StockSyncWorkDataSet ds, PrestaShopReservedStock reservedStock, Dictionary<string, StockInfoToDo> stocksByEAN, Dictionary<string, StockInfoToDo> stocksByGENCODE)
        {
            Dictionary<string, StockInfoToDo> psWorkOnCombinations = new Dictionary<string, StockInfoToDo>();
            Dictionary<string, StockInfoToDo> psWorkOnProducts = new Dictionary<string, StockInfoToDo>();
            Dictionary<string, bool> psProductActivated = new Dictionary<string, bool>();
            if(ds.todoEAN.Count > 0) {
                ReadValues(
                    "product_suppliers",
                    "product_supplier",
                    new string[] { "product_supplier_reference", "id_product", "id_product_attribute" },
                    delegate(Dictionary<string, string> values)
                    {
                        string reference = values["product_supplier_reference"];
                        if(stocksByEAN.ContainsKey(reference)) {
                            StockInfoToDo info = stocksByEAN[reference];

                            string cbn = values["id_product_attribute"];
                            // A non-zero attribute routes the code to the combination list;
                            // otherwise it goes to the product list.
                            if(cbn != "" && cbn != null && cbn != "0") {
                                info.PS_CombinationID = cbn;
                            }
                            info.PS_ProductID = values["id_product"];

                            if(info.PS_CombinationID == null) {
                                if(!psWorkOnProducts.ContainsKey(info.PS_ProductID)) {
                                    psWorkOnProducts.Add(info.PS_ProductID, info);
                                }
                            } else {
                                if(!psWorkOnCombinations.ContainsKey(info.PS_CombinationID)) {
                                    psWorkOnCombinations.Add(info.PS_CombinationID, info);
                                }
                            }
                        }
                    },
                    null,
                    new IFilter[] {
                        new FilterValues("id_supplier", new string[] {
                            Configuration.PrestaShopSupplierID,
                            Configuration.PrestaShopRecuperationSupplierID
                        }),
                        new FilterValues("product_supplier_reference", ds.todoEAN)
                    }
                );
                // Loads the quantity and prices of the matched combinations in one request by ID.
                if(psWorkOnCombinations.Count > 0) {
                    ReadValues(
                        "combinations",
                        "combination",
                        new string[] { "id", "quantity", "wholesale_price", "price" },
                        delegate(Dictionary<string, string> values)
                        {
                            string identifier = values["id"];
                            if(psWorkOnCombinations.ContainsKey(identifier)) {
                                StockInfoToDo info = psWorkOnCombinations[identifier];
                                info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                info.PS_PVHT = ConvertToDecimal(values["price"]);
                                info.PS_PA = ConvertToDecimal(values["wholesale_price"]);
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterValues("id", psWorkOnCombinations.Keys)
                        }
                    );
                }

                if(psWorkOnProducts.Count > 0) {
                    ReadValues(
                        "products",
                        "product",
                        new string[] { "id", "quantity", "wholesale_price", "price", "id_default_combination", "active" },
                        delegate(Dictionary<string, string> values)
                        {
                            string identifier = values["id"];
                            if(psWorkOnProducts.ContainsKey(identifier)) {
                                // A product with a default combination is not treated as a plain
                                // product. It is removed from the product list and gets no
                                // product-level stock or price write.
                                string combinationStr = values["id_default_combination"];
                                if(combinationStr == null || combinationStr == "") {
                                    StockInfoToDo info = psWorkOnProducts[identifier];
                                    info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                    info.PS_PVHT = ConvertToDecimal(values["price"]);
                                    info.PS_PA = ConvertToDecimal(values["wholesale_price"]);

                                    psProductActivated[info.PS_ProductID] = Convert.ToInt32(values["active"]) != 0 ? true : false;
                                } else {
                                    psWorkOnProducts.Remove(identifier);
                                }
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterValues("id", psWorkOnProducts.Keys)
                        }
                    );
                }
            }
            #region GENCODE
            // GENCODE matching by ean13, as in the older pass; it adds to the same work lists.
            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontUseGENCODEToSync) == 0) {
                if(ds.todoGENCODE.Count > 0) {
                    ReadValues(
                        "combinations",
                        "combination",
                        new string[] { "ean13", "quantity", "id", "id_product", "wholesale_price", "price" },
                        delegate(Dictionary<string, string> values)
                        {
                            string reference = values["ean13"];
                            if(stocksByGENCODE.ContainsKey(reference)) {
                                StockInfoToDo info = stocksByGENCODE[reference];

                                info.PS_CombinationID = values["id"];
                                info.PS_ProductID = values["id_product"];
                                info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                info.PS_PVHT = ConvertToDecimal(values["price"]);
                                info.PS_PA = ConvertToDecimal(values["wholesale_price"]);

                                stocksByGENCODE.Remove(reference);

                                if(!psWorkOnCombinations.ContainsKey(info.PS_CombinationID)) {
                                    psWorkOnCombinations.Add(info.PS_CombinationID, info);
                                }
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterValues("ean13", ds.todoGENCODE)
                        }
                    );
                }

                if(ds.todoGENCODE.Count > 0) {
                    ReadValues(
                        "products",
                        "product",
                        new string[] { "ean13", "quantity", "id", "wholesale_price", "price", "id_default_combination", "active" },
                        delegate(Dictionary<string, string> values)
                        {
                            string combinationStr = values["id_default_combination"];
                            if(combinationStr == null || combinationStr == "") {
                                string reference = values["ean13"];
                                if(stocksByGENCODE.ContainsKey(reference)) {
                                    StockInfoToDo info = stocksByGENCODE[reference];

                                    info.PS_ProductID = values["id"];
                                    info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                    info.PS_PVHT = ConvertToDecimal(values["price"]);
                                    info.PS_PA = ConvertToDecimal(values["wholesale_price"]);

                                    psProductActivated[info.PS_ProductID] = Convert.ToInt32(values["active"]) != 0 ? true : false;

                                    stocksByGENCODE.Remove(reference);

                                    if(!psWorkOnProducts.ContainsKey(info.PS_ProductID)) {
                                        psWorkOnProducts.Add(info.PS_ProductID, info);
                                    }
                                }
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterValues("ean13", ds.todoGENCODE)
                        }
                    );
                }
            }
            #endregion
            /// Mise à jour des produits
            List<StockInfoToDo> all = new List<StockInfoToDo>();
            Dictionary<string, int> productStockActivationCheckList = new Dictionary<string, int>();

            all.AddRange(psWorkOnProducts.Values);
            all.AddRange(psWorkOnCombinations.Values);

            // * Obtenir les active pour combinaison en passant par le détail
            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UseAutoDisableOption) > 0) { 
                if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0) { 
                    if(psWorkOnCombinations.Count > 0) { 
                        HashSet<string> productIDs = new HashSet<string>();
                        foreach(StockInfoToDo item in psWorkOnCombinations.Values) {
                            productIDs.Add(item.PS_ProductID);
                        }
                        ReadValues(
                            "products",
                            "product",
                            new string[] { "id", "active" },
                            delegate(Dictionary<string, string> values)
                            {
                                psProductActivated[values["id"]] = Convert.ToInt32(values["active"]) != 0 ? true : false;
                            },
                            null,
                            new IFilter[] {
                                new FilterValues("id", productIDs)
                            }
                        );
                    }
                }
            }

            if(all.Count > 0) {
                /// STOCKS

                HashSet<string> productIDList = new HashSet<string>();
                // Collects the product IDs whose stock rows are needed for the shop.
                foreach(var info in all) {
                    productIDList.Add(info.PS_ProductID);
                }

                // A non-zero attribute updates the matching combination, and zero updates the
                // plain product. These per-shop quantities replace the ones read from the product
                // and combination records.
                if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0) {
                    ReadValues(
                        "stock_availables",
                        "stock_available",
                        new string[] { "id_product", "id_product_attribute", "quantity" },
                        delegate(Dictionary<string, string> values)
                        {
                            StockInfoToDo consultInfo = null;

                            string cbn = values["id_product_attribute"];
                            if(cbn != null && cbn != "" && cbn != "0") {
                                if(psWorkOnCombinations.ContainsKey(cbn)) {
                                    consultInfo = psWorkOnCombinations[cbn];
                                }
                            } else {
                                string prod = values["id_product"];
                                if(prod != null && psWorkOnProducts.ContainsKey(prod)) {
                                    consultInfo = psWorkOnProducts[prod];
                                }
                            }

                            if(consultInfo != null) {
                                consultInfo.PS_Stock = Convert.ToInt32(values["quantity"]);
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterRange("id_shop", Configuration._SpecificConfig.ShopID),
                            new FilterValues("id_product", productIDList)
                        }
                    );
                }

                foreach(var info in all) {
                    
                    /**
                     * STOCKS
                     */
                    if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0) {
                        // Reserved quantities of pending orders are taken off before comparing, as
                        // in the older pass.
                        if(reservedStock != null) {
                            info.P_Stock -= reservedStock.GetReservedStocksFor(info.PS_ProductID, info.PS_CombinationID);
                        }

                        // The local quantity is written directly to the matching stock_available
                        // rows of the shop, filtered by combination when there is one.
                        if(info.P_Stock != info.PS_Stock) {
                            IFilter[] filterStockModifier = null;
                            if(info.PS_CombinationID != null) {
                                filterStockModifier = new IFilter[] {
                                    new FilterRange("id_shop", Configuration._SpecificConfig.ShopID),
                                    new FilterRange("id_product", info.PS_ProductID),
                                    new FilterRange("id_product_attribute", info.PS_CombinationID)
                                };
                            } else {
                                filterStockModifier = new IFilter[] {
                                    new FilterRange("id_shop", Configuration._SpecificConfig.ShopID),
                                    new FilterRange("id_product", info.PS_ProductID)
                                };
                            }
                            StockAvailable modif_ifProduct = new StockAvailable(this);
                            modif_ifProduct.ForEach(
                                delegate()
                                {
                                    modif_ifProduct.Quantity.Value = info.P_Stock;
                                    modif_ifProduct.Store();
                                },
                                filterStockModifier
                            );
                        }
                    }

                    /**
                     * PRIX D'ACHAT ET DE VENTE
                     */
                    if(info.PS_CombinationID != null) {
                        // Prices follow the options: the purchase price with UpdatePA, the sale
                        // price unless DontManagePrice.
                        bool canUpdatePA = ((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UpdatePA) > 0 && info.P_PA != info.PS_PA);
                        bool canUpdatePV = info.PS_PVHT != info.P_PVHT && (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0;
                        
                        if(canUpdatePA || canUpdatePV) {
                            Combination psCombinaison = new Combination(this);
                            if(psCombinaison.Load(info.PS_CombinationID)) {
                                // A loaded combination with a zero product ID stops the run with
                                // PrestaShopProductIDBug before anything is stored.
                                if(psCombinaison.ProductID.IsZero) {
                                    throw new PrestaShopProductIDBug(info.PS_CombinationID);
                                }
                                if(canUpdatePA) {
                                    psCombinaison.PAHT.Value = info.P_PA;
                                }
                                if(canUpdatePV) {
                                    psCombinaison.PVHT.Value = info.P_PVHT;
                                }
                                psCombinaison.Store();
                            }
                        }

                        // Queues the parent product for the active-flag recount, as in the older
                        // pass.
                        if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UseAutoDisableOption) > 0) { 
                            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0) { 
                                if((info.P_Stock != info.PS_Stock || ((info.P_Stock > 0 && !psProductActivated[info.PS_ProductID]) || (info.P_Stock <= 0 && psProductActivated[info.PS_ProductID]))) && psProductActivated.ContainsKey(info.PS_ProductID) && !productStockActivationCheckList.ContainsKey(info.PS_ProductID)) {
                                    productStockActivationCheckList.Add(info.PS_ProductID, 0);
                                }
                            }
                        }
                    } else {
                        bool updateStockValue = false;
                        // non concerné

                        // pas d'optimisation possible, il faut vérifier si le produit est bien dépublié, s'il ne l'est pas il faut le dépublier
                        if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UseAutoDisableOption) > 0) { 
                            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0) { 
                                // For a plain product, auto-disable sets the active flag to stock
                                // > 0 when the current flag disagrees.
                                if(psProductActivated.ContainsKey(info.PS_ProductID) && (((info.P_Stock > 0) && !psProductActivated[info.PS_ProductID]) || ((info.P_Stock <= 0) && psProductActivated[info.PS_ProductID]))) {
                                    updateStockValue = true;
                                }
                            }
                        }
                        bool canUpdatePA = (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UpdatePA) > 0 && info.P_PA != info.PS_PA;

                        bool canUpdatePV = false;
                        if(_Version > Version16) {
                            canUpdatePV = info.PS_PVHT != info.P_PVHT && (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0;
                        } else {
                            canUpdatePV = info.PS_PVHT != info.P_PVTTC && (Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0;
                        }

                        if(updateStockValue || canUpdatePA || canUpdatePV) {
                            Product psProduit = new Product(this);
                            if(psProduit.Load(info.PS_ProductID)) {
                                if(updateStockValue) {
                                    psProduit.Active.Value = ((info.P_Stock > 0));
                                }
                                if(canUpdatePA) psProduit.PAHT.Value = info.P_PA;
                                if(canUpdatePV) psProduit.BasePrice.Value = info.P_PVHT;
                                psProduit.Store();
                            }
                        }
                    }
                }

                /// Contrôle des produits actifs dispos
                if(productStockActivationCheckList != null && productStockActivationCheckList.Count > 0) {
                    // The recount sums only combination rows of the shop. Active products whose
                    // total is 0 or less are deactivated, and inactive ones with a positive total
                    // are activated.
                    ReadValues(
                        "stock_availables",
                        "stock_available",
                        new string[] { "id_product", "id_product_attribute", "quantity" },
                        delegate(Dictionary<string, string> values)
                        {
                            if(values["id_product_attribute"] != null && values["id_product_attribute"] != "" && values["id_product_attribute"] != "0") {
                                string prodID = values["id_product"];
                                if(productStockActivationCheckList.ContainsKey(prodID)) {
                                    int additionalStock = Convert.ToInt32(values["quantity"]);
                                    productStockActivationCheckList[prodID] += additionalStock;
                                }
                            }
                        },
                        null,
                        new IFilter[] {
                            new FilterRange("id_shop", Configuration._SpecificConfig.ShopID),
                            new FilterValues("id_product", productStockActivationCheckList.Keys)
                        }
                    );
                    foreach(KeyValuePair<string, int> item in productStockActivationCheckList) {
                        if(psProductActivated.ContainsKey(item.Key)) {
                            if((psProductActivated[item.Key] && item.Value <= 0) || (!psProductActivated[item.Key] && item.Value > 0)) {
                                Product psProduit = new Product(this);
                                if(psProduit.Load(item.Key)) {
                                    psProduit.Active.Value = (item.Value > 0);
                                    psProduit.Store();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears both stock cursor slots so the next SyncStocks rescans every article.
        /// </summary>
        public void MarkResyncAllStocks()
        {
            MegaMappageCategory globalVars = Mappage.GetCategory(_Ctx, "stocks_syncinfo");
            globalVars.Set(_Ctx, 1, "");
            globalVars.Set(_Ctx, 2, "");
        }

        /// <summary>
        /// Takes lock 0, shared with SyncPromos, and computes reserved stock once. It then
        /// repeatedly reads up to 10000 local article codes after the (t_lastmodif, code) cursor.
        /// Each code carries its stock, purchase price, sale price and current tax rate. Batches of
        /// 100 go to the pass for the detected version, and the cursor is saved after each batch.
        /// </summary>
        public void SyncStocks()        
        {
            object lckObj = _ObjsSync[0];

            if(!Monitor.TryEnter(lckObj, 1000)) {
                _Ctx.Logs.Warning("La synchronisation des stocks et des prix est annulée car une autre est déjà en cours");
                return;
            }
            try {
                using(_Ctx.Logs.Do("Synchronisation des stocks")) {
                    // 0 selects the pass for versions before 1.5, and 1 selects the pass for 1.5
                    // and later.
                    int programVersion = 0;
                    if(Version >= new Ver("1.5")) {
                        programVersion = 1;
                    }
                    PrestaShopReservedStock reservedStock = GetReservedStock();

                    MegaMappageCategory globalVars = Mappage.GetCategory(_Ctx, "stocks_syncinfo");

                    int totalToDo = 0;
                    int nbDone = 0;
                    bool somethingHasBeenDone = true;
                    while(somethingHasBeenDone) {
                        somethingHasBeenDone = false;
                        string t_lastsync = globalVars.Interne2Externe(_Ctx, 1);
                        string last_cód = globalVars.Interne2Externe(_Ctx, 2);

                        // An empty cursor starts from "2000-01-01" and code "0".
                        if(t_lastsync == null || t_lastsync == "") { t_lastsync = "2000-01-01"; }
                        if(last_cód == null || last_cód == "") { last_cód = "0"; }

                        StockSyncWorkDataSet currentDS = null;
                        List<StockSyncWorkDataSet> todoList = new List<StockSyncWorkDataSet>();
                        // Shared by all batches of one read, keyed by code; each batch pass
                        // removes codes as it matches them.
                        Dictionary<string, StockInfoToDo> stocksByEAN = new Dictionary<string, StockInfoToDo>();
                        Dictionary<string, StockInfoToDo> stocksByGENCODE = new Dictionary<string, StockInfoToDo>();

                        StringBuilder sb = new StringBuilder();

                        // Only active articles in the stock shops with a real size, and with a
                        // sale price in the reference shop, are read. Rows come after the cursor
                        // when the modification time is later, or equal with a greater trimmed
                        // code.
                        sb.AppendFormat(@"FROM article AS a 
                                        LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                        LEFT JOIN critcode AS cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille)
                                        LEFT JOIN code AS cco ON (cco.no_code = cc.no_code)
                                        LEFT JOIN critmod AS c ON (c.no_critmod = cc.no_critmod)
                                        LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                                        WHERE
                                            a.quarantaine = 0 AND c.quarantaine = 0 AND m.quarantaine = 0 AND
                                            a.no_magasin IN ({2}) AND 
                                            lt.libelle <> '.' AND lt.libelle <> '' AND
                                            (SELECT pva FROM article WHERE no_magasin = {3} AND no_critmod = a.no_critmod AND no_libtaille = a.no_libtaille) IS NOT NULL AND 
                                            (a.t_lastmodif > '{0}' OR (a.t_lastmodif = '{0}' AND TRIM(cco.code::VARCHAR) > '{1}'))
                                        ", FormatString.SqlEscape(t_lastsync), FormatString.SqlEscape(last_cód), RepCommon.StringSQL.GenerationIN(this.Configuration.NosMagasinStock), this.Configuration.NoMagasinRef);
                            if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontUseGENCODEToSync) > 0) {
                                sb.Append(" AND cco.type = 0"); // 0 = EAN, 1 = GENCODE
                            }
                        

                        /**
                         * RECUPERATION RAPIDE DES PRODUITS A TRAITER
                         */
                        int workSize = 0;
                        // Per row: code type, trimmed code, modification time, stock summed over
                        // the stock shops, and the reference-shop purchase price and sale price.
                        // The last column is the first-order tax rate valid now for the reference
                        // country and the model's tax group.
                        _Ctx.SQLReader(
                            String.Format(@"SELECT cco.type, TRIM(cco.code::VARCHAR),
                                                                    a.t_lastmodif::VARCHAR,
                                                                    (SELECT SUM(stock-qrev) FROM article LEFT JOIN libtaille AS lt USING(no_libtaille) WHERE no_critmod = a.no_critmod AND article.no_libtaille = a.no_libtaille AND lt.libelle <> '.' AND lt.libelle <> '' AND  article.quarantaine = 0 AND no_magasin IN ({2})),
                                                                    (SELECT pa FROM article WHERE no_magasin = {4} AND no_critmod = a.no_critmod AND no_libtaille = a.no_libtaille),
                                                                    (SELECT pva FROM article WHERE no_magasin = {4} AND no_critmod = a.no_critmod AND no_libtaille = a.no_libtaille),
                                                                    (SELECT tt.taux FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {3} AND t.no_groupe_taxe = m.no_groupe_taxe)
                                                                {0}
                                                                ORDER BY a.t_lastmodif ASC, TRIM(cco.code::VARCHAR) ASC
                                                                LIMIT {1}", sb.ToString(), SyncStocksPolarisWindowSize, RepCommon.StringSQL.GenerationIN(Configuration.NosMagasinStock), this.Configuration.NoPaysMagRef, this.Configuration.NoMagasinRef),
                            delegate(RepGestionSQL.SQLReaderResult result)
                            {
                                string theCode = result.DataReader.GetString(1);
                                if(theCode != null) { theCode = theCode.Trim(); }

                                // A new batch starts once the current one holds 100 rows.
                                if(currentDS == null || currentDS.WorkSize >= SyncStocksPrestaShopWindowSize) {
                                    currentDS = new StockSyncWorkDataSet();
                                    todoList.Add(currentDS);
                                }

                                currentDS.t_lastmodif = result.DataReader.GetString(2);
                                currentDS.last_code = theCode;

                                // Price excluding tax = price including tax / (1 + rate), rounded
                                // to 4 places: 24.00 at 0.20 gives 20.0000. A rate of −1 gives 0.
                                decimal taux = result.DataReader.GetDecimal(6);
                                StockInfoToDo info = new StockInfoToDo();
                                info.P_Stock = result.DataReader.GetInt32(3);
                                info.P_PA = result.DataReader.GetDecimal(4);
                                info.P_PVTTC = result.DataReader.GetDecimal(5);
                                info.P_PVHT = taux != -1.0m ? Math.Round(info.P_PVTTC / (Decimal.One + taux), 4) : Decimal.Zero;

                                // Type 0 goes to the EAN lists and anything else to the GENCODE
                                // lists. When a code repeats, the first row's values are kept.
                                if(result.DataReader.GetInt32(0) == 0) {
                                    currentDS.todoEAN.Add(theCode);
                                    if(!stocksByEAN.ContainsKey(theCode)) {
                                        stocksByEAN.Add(theCode, info);
                                    }
                                } else {
                                    currentDS.todoGENCODE.Add(theCode);
                                    if(!stocksByGENCODE.ContainsKey(theCode)) {
                                        stocksByGENCODE.Add(theCode, info);
                                    }
                                }
                                somethingHasBeenDone = true;
                                currentDS.WorkSize++;
                                workSize++;
                            }
                        );

                        // The total is recounted only when progress would pass it; it feeds the
                        // log percentage only.
                        if(workSize + nbDone > totalToDo) {
                            totalToDo = 0;
                            nbDone = 0;
                            _Ctx.SQLReader(
                                "SELECT COUNT(*) " + sb.ToString(),
                                delegate(RepGestionSQL.SQLReaderResult result)
                                {
                                    totalToDo = result.DataReader.GetInt32(0);
                                }
                            );
                        }

                        foreach(StockSyncWorkDataSet ds in todoList) {
                            _Ctx.ProgressTraitment.CancelCheck();

                            // A batch without a last code is skipped, and its cursor is not saved.
                            if(ds.last_code == null) { continue; }

                            _Ctx.Logs.DoStep("{0}/{1} ({2}%)", nbDone, totalToDo, nbDone * 100 / (totalToDo == 0 ? 1 : totalToDo));


                            switch(programVersion) {
                                case 0: // 1.4
                                    _SyncStocksV4(ds, reservedStock, stocksByEAN, stocksByGENCODE);
                                    break;
                                case 1: // 1.5+
                                    _SyncStocksV5(ds, reservedStock, stocksByEAN, stocksByGENCODE);
                                    break;
                                default:
                                    throw new NotImplementedException("version programme à exécuter inconnue");
                            }

                            /// CHANGEMENT POINTEUR
                            nbDone += ds.WorkSize;
                            // Saved after each batch, so a cancelled run resumes after the last
                            // finished batch.
                            globalVars.Set(_Ctx, 1, ds.t_lastmodif);
                            globalVars.Set(_Ctx, 2, ds.last_code);
                        }
                    }
                }
            } finally {
                Monitor.Exit(lckObj);
            }
        }
        #endregion

        #region Utilitaires spécifiques

        /// <summary>
        /// All import cursors share this one mapping category, keyed by the _GLOBAL_VAR_ numbers.
        /// </summary>
        private MegaMappageCategory __GetGlobalVar()
        {
            return Mappage.GetCategory(_Ctx, "globalVar");
        }

        /// <summary>
        /// Returns defaultValue only when nothing is stored; a stored empty string comes back as
        /// "".
        /// </summary>
        private string __GetGlobalVar(long no_globalVar, string defaultValue = null)
        {
            string str = __GetGlobalVar().Interne2Externe(_Ctx, no_globalVar);
            if(str == null) return defaultValue;
            else return str;
        }
        #endregion

        #region Publiques
        /// <summary>
        /// Initialise le pont vers le webservice PrestaShop : contrôle de la version et des droits d'accès API
        /// </summary>
        /// <param name="ctx">Contexte</param>
        /// <param name="configuration">Configuration</param>
        /// <param name="log">Journal</param>
        /// <param name="dontCheckCategory">true pour ignorer les erreurs sur la catégorie racine</param>
        public PrestaShopWebService(RepGestionBase.ContexteMetier ctx, PrestaShopWebSiteConfiguration configuration, PrestaShopLog log = null, bool dontCheckCategory = false)
        {
            // Builds the mapping store first, because Configuration.Init receives this instance
            // and may use it.
            this._Ctx = ctx;
            this.Configuration = configuration;
            this.Mappage = new MegaMappage(ctx, string.Format("PrestaShop-{0}", this.Configuration.NoSite), MegaMappageMode.Multiple);
            
            // Init runs once per configuration object; a reused configuration keeps its earlier
            // state.
            if(!Configuration.Inited) {
                Configuration.Init(ctx, this);
            }

            /// version PrestaShop
            using(_Ctx.Logs.Do("Interrogation version PrestaShop")) {
                // Probe: the configured URL is requested with automatic redirects off, so
                // redirects are followed by hand. Each Location rewrites the configured URL
                // itself. The loop stops on the first non-redirect response or after 10 attempts.
                string originalURL = Configuration._SpecificConfig.URL;
                HttpClient client = CreateWebClient(false);
                int redirectionMax = 10;
                bool drvok = false;

                while(!drvok) {
                    if(redirectionMax-- <= 0) {
                        throw new Exception("Trop de redirections dans l'appel PrestaShop au serveur");
                    }
                    WebResponse response = null;
                    var request = client.GetWebRequest(Configuration._SpecificConfig.URL);
                    try {
                        request.Method = "GET";
                        response = request.GetResponse();
                        var responseHTTP = response as HttpWebResponse;
                        if(responseHTTP != null) {
                            // On 301, 302 or 307 the Location header must be present; otherwise
                            // initialisation fails.
                            if(responseHTTP.StatusCode == HttpStatusCode.MovedPermanently
                                    || responseHTTP.StatusCode == HttpStatusCode.Found
                                    || responseHTTP.StatusCode == HttpStatusCode.TemporaryRedirect
                                    || responseHTTP.StatusCode == HttpStatusCode.MovedPermanently)
                            {
                                string[] otherLocationHeaders = responseHTTP.Headers.GetValues("Location");
                                if(otherLocationHeaders.Length < 1) {
                                    throw new Exception("redirection demandée mais non fournie");
                                }

                                // Interrogation sur l'autre adresse
                                Configuration._SpecificConfig.URL = otherLocationHeaders[0];
                            } else {
                                // Any other HTTP status ends the probe. The version comes from the
                                // PSWS-Version header, and a missing header means no shop at this
                                // address.
                                drvok = true;
                                string psVersionHeader = responseHTTP.Headers.Get("PSWS-Version");
                                if(psVersionHeader != null && psVersionHeader != "") {
                                    this._Version = new Version(psVersionHeader);
                                } else {
                                    DebugResponse(ctx.Logs, response);
                                    throw new LException("aucun site Prestashop trouvé à cette adresse (version manquante)");
                                }
                            }
                        } else {
                            // A non-HTTP response retries and uses up one of the ten attempts.
                            continue;
                        }
                    } catch(WebException wex) {
                        // HttpWebRequest.GetResponse throws WebException for error statuses. The
                        // message adds a hint when the URL ends with /api, and the response body
                        // is logged in debug mode.
                        string laRedirection = "";
                        if(Configuration._SpecificConfig.URL.EndsWith("/api") || Configuration._SpecificConfig.URL.EndsWith("/api/")
                        || originalURL.EndsWith("/api") || originalURL.EndsWith("/api/")) {
                            laRedirection = "(ne mettez pas /api à la fin de l'adresse, le point l'ajoute de lui-même)";
                        }
                        DebugResponse(ctx.Logs, wex.Response);
                        throw new LException("Erreur à l'initialisation du pont : «{0}», êtes-vous sûr d'avoir bien renseigné l'URL ? {1}", wex.Message, laRedirection);
                    } finally {
                        if(response != null) {
                            response.Close();
                        }
                    }
                }

                // Requests a resource that does not exist and reads the error body, from the
                // exception response when needed. If the body asks for PHP errors to be displayed,
                // initialisation stops and asks for that setting.
                client = GetWebClient();
                string errorResult = null;
                try {
                    errorResult = client.DownloadString(Configuration._SpecificConfig.URL + "/ERRORTEST");
                } catch(WebException wex) {
                    HttpWebResponse errorResponse = wex.Response as HttpWebResponse;
                    if(errorResponse != null) {
                        errorResult = new StreamReader(errorResponse.GetResponseStream()).ReadToEnd();
                    }
                }
                if(errorResult != null && errorResult.ToLower().Contains("to see this error please display the php errors")) {
                    throw new LException("Le pont PrestaShop nécessite que vous activiez l'affichage des erreurs PHP sur l'API de PrestaShop");
                }
            }

            if(Version < MinVersions[0]) {
                throw new LException("Le pont PrestaShop n'est compatible qu'à partir de la version {1} de PrestaShop. Votre système indique qu'il est en version {0}", Version, MinVersions[0]);
            }

            foreach(Version version in MinVersions) {
                if(Version.Major == version.Major && Version.Minor == version.Minor && Version < version) {
                    throw new LException("Le pont PrestaShop n'est compatible qu'à partir de la version {1} de PrestaShop {2}.{3}. Votre système indique qu'il est en version {0}", Version, version, version.Major, version.Minor);
                }
            }

            /// RECUPERE LES DROITS

            Dictionary<string, PrestaRights> rights = new Dictionary<string, PrestaRights>();
            // The API root lists each resource as an element at depth 2 (prestashop > api >
            // resource). Its get, put, head, delete and post attributes equal to "true" become
            // flags; a repeated name keeps its last value.
            ReadURL("", delegate(XmlReader xmlReader)
            {
                if(!SkipToXmlElement(xmlReader, "api")) {
                    throw new LException("Erreur pendant la lecture des droits : réponse non attendue !");
                }

                while(xmlReader.Read()) {
                    if(xmlReader.NodeType == XmlNodeType.Element && xmlReader.Depth == 2) {
                        string name = xmlReader.LocalName.Trim();

                        PrestaRights rightsObj = PrestaRights.NONE;

                        if(xmlReader.HasAttributes) {
                            if(xmlReader.GetAttribute("get") == "true") {
                                rightsObj |= PrestaRights.GET;    
                            }
                            if(xmlReader.GetAttribute("put") == "true") {
                                rightsObj |= PrestaRights.UPDATE;
                            }
                            if(xmlReader.GetAttribute("head") == "true") {
                                rightsObj |= PrestaRights.HEAD;
                            }
                            if(xmlReader.GetAttribute("delete") == "true") {
                                rightsObj |= PrestaRights.DELETE;
                            }
                            if(xmlReader.GetAttribute("post") == "true") {
                                rightsObj |= PrestaRights.CREATE;
                            }
                        }

                        if(rights.ContainsKey(name)) {
                            rights[name] = rightsObj;
                        } else {
                            rights.Add(name, rightsObj);
                        }
                    }
                }
            });

            /// CHECK DES DROITS

            Dictionary<string, PrestaRights> neededRights = new Dictionary<string, PrestaRights>();
            neededRights.Add("tax_rule_groups", PrestaRights.READ);
            neededRights.Add("taxes", PrestaRights.READ);
            neededRights.Add("states", PrestaRights.READ);
            neededRights.Add("stock_movement_reasons", PrestaRights.READ);
            neededRights.Add("languages", PrestaRights.READ);
            neededRights.Add("currencies", PrestaRights.READ);
            neededRights.Add("configurations", PrestaRights.READ);
            neededRights.Add("orders", PrestaRights.READ);
            neededRights.Add("order_details", PrestaRights.READ);
            neededRights.Add("order_states", PrestaRights.READ);
            neededRights.Add("order_histories", PrestaRights.READ);
            neededRights.Add("addresses", PrestaRights.READWRITE);
            neededRights.Add("categories", PrestaRights.READWRITE);
            neededRights.Add("combinations", PrestaRights.READWRITE);
            neededRights.Add("countries", PrestaRights.READWRITE);
            neededRights.Add("customers", PrestaRights.READWRITE);
            neededRights.Add("images", PrestaRights.ALL);
            neededRights.Add("manufacturers", PrestaRights.READWRITE);           
            neededRights.Add("suppliers", PrestaRights.READWRITE);            
            neededRights.Add("price_ranges", PrestaRights.READWRITE);
            neededRights.Add("product_feature_values", PrestaRights.READWRITE);
            neededRights.Add("product_features", PrestaRights.READWRITE);
            neededRights.Add("product_option_values", PrestaRights.READWRITE);
            neededRights.Add("product_options", PrestaRights.READWRITE);            
            neededRights.Add("products", PrestaRights.READWRITE);
            neededRights.Add("tags", PrestaRights.READWRITE);
            // Before 1.5 stock goes through stock movements, which need create rights. Later
            // versions need stock_availables and product_suppliers instead.
            if(this.Version < Version15) {
                neededRights.Add("stock_movements", PrestaRights.CREATE);
            } else {
                neededRights.Add("stock_availables", PrestaRights.GET | PrestaRights.UPDATE | PrestaRights.HEAD);
                neededRights.Add("product_suppliers", PrestaRights.READWRITE);
            }
            

            // A missing resource counts as NONE. Every needed bit must be granted: products with
            // get, put and post but no head gives 7 against 15 and fails.
            foreach(KeyValuePair<string, PrestaRights> A in neededRights) {
                PrestaRights rightsObj = PrestaRights.NONE;

                if(rights.ContainsKey(A.Key)) {
                    rightsObj = rights[A.Key];
                }
                if((rightsObj & A.Value) != A.Value) {
                    throw new LException("Droits d'accès API incorrects : le fichier \"{0}\" doit être disponible en {1} mais est actuellement fourni en {2}", A.Key, A.Value.ReturnDescription().ToLower(), rightsObj.ReturnDescription().ToLower());
                }
            }
            
            // Taken after redirects, so instances reaching the same final URL share locks.
            _ObjsSync = _ObjsSyncByURL.GetOrAdd(configuration._SpecificConfig.URL, delegate(string k) { return new object[] { new Object(), new Object(), new Object(), new Object(), new Object(), new Object() }; });

            // Ensures the main and recovery suppliers exist and stores their IDs. Map and the
            // stock passes use them to filter product_suppliers.
            if(Configuration._SpecificConfig != null && Configuration._SpecificConfig.LangID >= 0) {
                Configuration._PrestaShopSupplierID = new ESupplier(this).AssureExistsOnPrestashopFor(1);
                Configuration._PrestaShopRecuperationSupplierID = new ESupplier(this).AssureExistsOnPrestashopFor(2);
            }
            

            MarqueExporter = new EMarque(this);
            TailleExporter = new ETaille(this);
            ProductOptionExporter = new EProductOption(this);
            Modele_ArticleExporter = new EModeleArticle(this);
            Modele_SimpleExporter = new EModele(this, EModele.Mode.Normal);
            Modele_OneExporter = new EModele(this, EModele.Mode.OneReferenceOnly);
            Modele_MultipleExporter = new EModele(this, EModele.Mode.MultiReferenceOnly);
            NiveauJumele = new ENiveauJumeles(this);
            // Four level exporters, numbered 1 to 4.
            NiveauExporter = new ENiveau[4];
            for(int n = 0; n < NiveauExporter.Length; n++) {
                NiveauExporter[n] = new ENiveau(this, n + 1);
            }
            TagExporter = new ETag(this);
            PaysExporter = new EPays(this);
            ClientExporter = new ECustomer(this);
            AdresseExporter = new EAdresse(this);
            ArticleExporter = new EArticle(this);

            CategorieFixeExporter = new ECategorie(this, ECategorie.Mode.Fixe, 1);
            CategorieRayonExporter = new ECategorie(this, ECategorie.Mode.Rayon, 1);
            CategorieFamilleExporter = new ECategorie(this, ECategorie.Mode.Famille, 1);
            CategorieRFSExporter = new ECategorie(this, ECategorie.Mode.RFS, 1);
            CategorieNoExporter = new ECategorie(this, ECategorie.Mode.Categorie, Configuration.Config.CategoryIndex);

            // With no root category configured, the first category under parent "0" is used. From
            // 1.6 the search goes one level deeper, to the first child of that category. The
            // result is stored in the configuration; a configured root must exist, and its depth
            // is recorded. With dontCheckCategory, any failure here is ignored.
            try {
                if(Configuration._SpecificConfig.RootCategoryID == null || Configuration._SpecificConfig.RootCategoryID == "") {
                    string rootCategoryID = null;

                    if(this._Version < Version16) { 
                        // récup la première catégorie que l'on trouve pour faire office de RootCategory plutôt que de planter
                        rootCategoryID = CatchRootCategory("0");
                    } else if(this._Version >= Version16) {
                        rootCategoryID = CatchRootCategory("0");
                        rootCategoryID = CatchRootCategory(rootCategoryID);
                    }

                    if(rootCategoryID == null || rootCategoryID == "") {
                        throw new LException("Aucune catégorie parente trouvée sur le système, merci de créer une catégorie 'accueil'");
                    }
                    Configuration._SpecificConfig.RootCategoryID = rootCategoryID;
                } else {
                    Category cat = new Category(this);
                    if(!cat.Load(Configuration._SpecificConfig.RootCategoryID)) {
                        throw new LException("La catégorie racine n'a pas été trouvée sur le système !");
                    }
                    _RootCategoryDepth = cat.LevelDepth.Value;
                }
            } catch {
                if(!dontCheckCategory) {
                    throw;
                }
            }
            
            // Extended-information exporters exist only with this option; the fields stay null
            // otherwise.
            if((Configuration.Config.Options & PrestaShopSyncOptions.UseInformationsEtendues) > 0) {
                InformationsEtendues = new EInfosEtendues(this);
                CollectionExporter = new EInfosEtenduesCollection(this);
                SaisonExporter = new EInfosEtenduesSaison(this);
                RFSExporter = new EInfosEtenduesRFS(this);
            }
        }

        /// <summary>
        /// Only in debug mode: reads the HTTP response body up to about one million characters,
        /// keeping what lies between the body tags. It masks scripts, then logs the status code and
        /// up to 10000 characters of text. A null or non-HTTP response logs nothing.
        /// </summary>
        private void DebugResponse(ULog log, WebResponse response)
        {
            if(log.DebugMode) {
                HttpWebResponse responseHTTP = response as HttpWebResponse;
                if(responseHTTP != null) {
                    StringBuilder sbout = new StringBuilder();
                    using(StreamReader sr = new StreamReader(responseHTTP.GetResponseStream())) {
                        while(!sr.EndOfStream && sbout.Length < 1000000) {
                            string line = sr.ReadLine();
                            // A line with an opening body tag clears the buffer and keeps the text
                            // after the tag's ">". A line with the closing tag adds the text
                            // before it and stops.
                            if(line.Contains("<body")) {
                                sbout.Clear();
                                int pos = line.IndexOf("<body");
                                pos = line.IndexOf(">", pos);
                                if(pos > 0) {
                                    sbout.Append(line.Substring(pos + 1));
                                }
                            } else if(line.Contains("</body>")) {
                                sbout.Append(line.Substring(0, line.IndexOf("</body>")));
                                break;
                            } else {
                                sbout.AppendLine(line);
                            }
                        }
                    }

                    // . does not match newlines and the match is greedy, so each line is masked
                    // from its first script opening to its last closing.
                    Regex rgx = new Regex("<script(.*)</script>");
                    string sbouts = rgx.Replace(sbout.ToString(), "**beeep**");
                    log.Debug("Code réponse HTTP : {0}", (int)responseHTTP.StatusCode);
                    log.Debug("Corps réponse HTTP : {0}", sbouts.Trunc(10000, '…'));
                }
            }
        }

        /// <summary>
        /// Clears and reloads every tax. Rates are stored as fractions: a rate of 20 becomes 0.20.
        /// </summary>
        private void RefreshTaxes()
        {
            _TauxTaxes.Clear();

            Taxe taxe = new Taxe(this);
            taxe.ForEach(
                delegate()
                {
                    if(!_TauxTaxes.ContainsKey(taxe.ID)) {
                        _TauxTaxes.Add(taxe.ID, taxe.Rate.Value / 100.0m);
                    }
                }
            );
        }

        /// <summary>
        /// Cache of tax rates by PrestaShop ID, filled on demand by GetTauxTaxeWithID.
        /// </summary>
        internal readonly Dictionary<string, decimal> _TauxTaxes = new Dictionary<string, decimal>();

        /// <summary>
        /// Obtient le taux de taxe par id PrestaShop de cette taxe
        /// </summary>
        /// <param name="idTaxe">id PrestaShop de la taxe</param>
        /// <returns>taux de la taxe</returns>
        public decimal GetTauxTaxeWithID(string idTaxe)
        {
            // An empty ID gives 0. An unknown ID triggers one full reload, and 0 is returned if it
            // is still missing, so each unknown ID costs one reload per call.
            if(idTaxe == null || idTaxe == "") {
                return 0.0m;
            }
            if(!_TauxTaxes.ContainsKey(idTaxe)) {
                RefreshTaxes();
                if(!_TauxTaxes.ContainsKey(idTaxe)) {
                    return 0.0m;
                }
            }

            return _TauxTaxes[idTaxe];
        }

        /// <summary>
        /// Returns the first category whose parent is parentCat, or else the first category that is
        /// its own parent. The chosen category's depth is set as a side effect, and null is
        /// returned when neither exists.
        /// </summary>
        private string CatchRootCategory(string parentCat)
        {
            string rootCategoryID = null;
            bool found = false;
            Category category = new Category(this);
            category.ForEach(
                delegate()
                {
                    if(!found) {
                        rootCategoryID = category.ID;
                        _RootCategoryDepth = category.LevelDepth.Value;
                        found = true;
                    }
                },
                new IFilter[] {
                    new FilterRange("id_parent", parentCat)
                }
            );

            if(!found) {
                category.ForEach(
                    delegate()
                    {
                        if(!found && category.ID == category.ParentCategoryID.Value) {
                            rootCategoryID = category.ID;
                            _RootCategoryDepth = category.LevelDepth.Value;
                            found = true;
                        }
                    }
                );
            }
            return rootCategoryID;
        }

        private HttpClient CreateWebClient(bool autoRedirect = true)
        {
            HttpClient client = new HttpClient();
            Uri uri = new Uri(Configuration._SpecificConfig.URL);
            // The API key is sent as the user name with an empty password, which is how the
            // PrestaShop webservice authenticates.
            client.SetCredentials(uri.Host, Configuration._SpecificConfig.APIKey, "");
            client.AllowAutoRedirect = autoRedirect;
            return client;
        }

        /// <summary>
        /// Created on first use by GetWebClient and reused afterwards. The constructor first calls
        /// it after redirects, so the cached client uses the final host.
        /// </summary>
        private HttpClient _WebClient = null;

        /// <summary>
        /// Obtient un client REST WEB actif sur le site PrestaShop
        /// Credentials et URL déjà renseignés
        /// </summary>
        /// <returns>Client REST WEB</returns>
        public HttpClient GetWebClient()
        {
            HttpClient result = _WebClient;
            if(result == null) {
                result = CreateWebClient();
                _WebClient = result;
            }

            return result;
        }

        /// <summary>
        /// Copie en toute sécurité stream datasource vers destination
        /// </summary>
        /// <param name="sourceStream">stream datasource</param>
        /// <returns>stream copié final</returns>
        public Stream CopyAndCloseToTmpStream(Stream sourceStream)
        {
            // Copies the whole response into a temporary stream in 64 KiB chunks, logging progress
            // in KB, so the connection can be closed before parsing. On error the temporary stream
            // is closed and the exception rethrown. On success it is rewound, the source closed,
            // and the caller owns the result.
            Stream finalStream = TmpStream.CreateWithMb(10);
            using(_Ctx.Logs.Do("rappatriement réponse")) {
                try {
                    byte[] buffer = new byte[65536];
                    int nbRead = 0;
                    long totalRead = 0;
                    do {
                        nbRead = sourceStream.Read(buffer, 0, buffer.Length);
                        if(nbRead > 0) {
                            totalRead += nbRead;
                            _Ctx.Logs.DoStep("{0}ko", totalRead / 1024);
                            finalStream.Write(buffer, 0, nbRead);
                        }
                    } while(nbRead > 0);
                } catch {
                    finalStream.Close();
                    throw;
                }

                finalStream.Seek(0, SeekOrigin.Begin);
                sourceStream.Close();
                return finalStream;
            }
        }

        /// <summary>
        /// Retourne les paramètres d'écriture XML par défaut
        /// </summary>
        /// <returns>XmlWriterSettings</returns>
        public XmlWriterSettings GetDefaultXmlWriterSettings()
        {
            // UTF-8 without a byte order mark, tab indents and CRLF line breaks. CloseOutput is
            // false, so the writer leaves the caller's stream open.
            return new XmlWriterSettings() {
                Encoding = new UTF8Encoding(false),
                CloseOutput = false,
                Indent = true,
                NewLineChars = "\r\n",
                IndentChars = "\t",
                ConformanceLevel = ConformanceLevel.Auto,
            };
        }

        /// <summary>
        /// Retourne la langue courante du site
        /// </summary>
        /// <param name="str">chaine à consulter</param>
        /// <returns>valeur dans une langue donnée</returns>
        public string GetCurrentLangOf(PrestaShopLocalizedString str)
        {
            // Picks the value for the language configured for the site.
            return str.GetValue(Configuration.Config.LangID);
        }

        /// <summary>
        /// Lecture simple d'un XML PrestaShop
        /// </summary>
        /// <param name="listName">Nom du fichier dans la requête de ressource</param>
        /// <param name="elementName">Nom des éléments de la liste récupérée</param>
        /// <param name="valuesName">Liste des champs récupérés</param>
        /// <param name="xmlReaderHandler">Méthode appelée pour chaque élément lu</param>
        /// <param name="urlAddon">Optionel : adjonction de filtres/queries</param>
        /// <param name="filters">Optionel : filtres</param>
        /// <param name="sorts">Optionel : tri</param>
        public void ReadValues(string listName, string elementName, IEnumerable<string> valuesName, URLSimpleReaderHandler xmlReaderHandler, string urlAddon = null, IEnumerable<IFilter> filters = null, string sorts = null)
        {
            // Builds "{URL}{listName}/?display=[a,b]", dropping duplicate field names, then
            // appends filters, the raw suffix and any sort. For orders with id and a
            // sort-and-limit suffix this gives "{URL}orders/?display=[id]&sort=[id_DESC]&limit=1".
            HttpClient client = GetWebClient();
            StringBuilder urlBuilder = new StringBuilder();
            urlBuilder.Append(Configuration._SpecificConfig.URL);
            urlBuilder.Append(listName);
            urlBuilder.Append("/?display=[");

            // One dictionary is reused for every element and passed to the handler, so a handler
            // that keeps values must copy them.
            Dictionary<string, string> results = new Dictionary<string, string>();
            foreach(string rn in valuesName) {
                if(!results.ContainsKey(rn)) {
                    if(results.Count > 0) {
                        urlBuilder.Append(",");
                    }
                    urlBuilder.Append(rn);
                    results.Add(rn, null);
                }
            }
            urlBuilder.Append("]");

            if(filters != null) {
                foreach(IFilter filter in filters) {
                    filter.CompleteQuery(urlBuilder);
                }
            }

            if(urlAddon != null) {
                urlBuilder.Append(urlAddon);
            }

            if(sorts != null) {
                urlBuilder.Append("&sort=[");
                urlBuilder.Append(sorts);
                urlBuilder.Append("]");
            }
            try {
                using(Stream theCopy = CopyAndCloseToTmpStream(client.OpenRead(urlBuilder.ToString()))) {
                    XmlReaderSettings xmlSettings = new XmlReaderSettings();
                    xmlSettings.IgnoreWhitespace = true;
                    xmlSettings.IgnoreComments = true;

                    using(XmlReader xmlReader = XmlReader.Create(theCopy, xmlSettings)) {
                        // ReadHeader checks the prestashop root and moves to the list element; the
                        // loop then visits each element named elementName.
                        ReadHeader(xmlReader, theCopy);

                        while(SkipToXmlElement(xmlReader, elementName)) {
                            // Requested fields are reset to null for each element, so a missing
                            // field reads null instead of the previous element's value.
                            foreach(string key in valuesName) {
                                results[key] = null;
                            }
                            // Reads until the element's end tag. A requested child is read as
                            // text, which moves past it; any other node is stepped over, and
                            // descendants are visited too.
                            while(xmlReader.NodeType != XmlNodeType.EndElement || xmlReader.LocalName != elementName) {
                                if(xmlReader.NodeType == XmlNodeType.Element) {
                                    string localName = xmlReader.LocalName.ToLower().Trim();
                                    // Names are lowercased before lookup, so the requested field
                                    // names must be given in lower case.
                                    if(results.ContainsKey(localName)) {
                                        results[localName] = xmlReader.ReadElementContentAsString();
                                    } else {
                                        if(!xmlReader.Read()) {
                                            break;
                                        }
                                    }
                                } else {
                                    if(!xmlReader.Read()) {
                                        break;
                                    }
                                }
                            }
                            xmlReaderHandler(results);
                        }
                    }
                }
            } catch(WebException wex) {
                // HTTP errors become PrestaShopException, so callers see one exception type for
                // webservice failures.
                throw new PrestaShopException(wex, null);
            }
        }

        /// <summary>
        /// Lit JUSTE un fichier XML PrestaShop
        /// </summary>
        /// <param name="url">URL à lire (fichier)</param>
        /// <param name="xmlReaderHandler">Fonction de retour qui lit le contenu XML prépositionné</param>
        public void ReadURL(string url, URLReaderHandler xmlReaderHandler)
        {
            // Reads any URL under the API root and hands the handler a reader positioned after the
            // prestashop root, on the first inner element.
            HttpClient client = GetWebClient();
            StringBuilder urlBuilder = new StringBuilder();
            urlBuilder.Append(Configuration._SpecificConfig.URL);
            urlBuilder.Append(url);

            try {
                using(Stream theCopy = CopyAndCloseToTmpStream(client.OpenRead(urlBuilder.ToString()))) {
                    XmlReaderSettings xmlSettings = new XmlReaderSettings();
                    xmlSettings.IgnoreWhitespace = true;
                    xmlSettings.IgnoreComments = true;

                    using(XmlReader xmlReader = XmlReader.Create(theCopy, xmlSettings)) {
                        ReadHeader(xmlReader, theCopy);

                        xmlReaderHandler(xmlReader);
                    }
                }
            } catch(WebException wex) {
                throw new PrestaShopException(wex, null);
            }
        }

        public delegate void URLReaderHandler(XmlReader xmlReader);

        public delegate void URLSimpleReaderHandler(Dictionary<string, string> xmlValues);

        /// <summary>
        /// Returns true without moving when the reader already sits on the wanted element;
        /// otherwise it advances.
        /// </summary>
        public bool SkipToXmlElement(XmlReader reader, string localName)
        {
            if(reader != null && reader.NodeType == XmlNodeType.Element && reader.LocalName == localName) {
                return true;
            }
            return SkipToNextXmlElement(reader, localName);
        }

        /// <summary>
        /// Advances to the next element, or the next one with this name, and returns false at the
        /// end of the document.
        /// </summary>
        public bool SkipToNextXmlElement(XmlReader reader, string localName = null)
        {
            do {
                if(!reader.Read())
                    return false;
            } while(reader.NodeType != XmlNodeType.Element || (localName != null && reader.LocalName != localName));
            return true;
        }

        /// <summary>
        /// Moves to the first element, which must be "prestashop" in any case, and then to the
        /// element after it. Any read failure or missing node throws PrestaShopReponseNonAttendue
        /// with the client and stream attached.
        /// </summary>
        public void ReadHeader(XmlReader reader, Stream inputStream)
        {
            while(reader.NodeType != XmlNodeType.Element) {
                try {
                    if(!reader.Read()) {
                        throw new PrestaShopReponseNonAttendue("Réponse prestashop erronée : noeud principal XML introuvable", _WebClient, inputStream);
                    }
                } catch {
                    throw new PrestaShopReponseNonAttendue("Le serveur a répondu de manière inattendue", _WebClient, inputStream);
                }
            }

            if(reader.LocalName.ToLower() != "prestashop") {
                throw new PrestaShopReponseNonAttendue("Réponse prestashop erronée : noeud 'prestashop' attendu, non trouvé", _WebClient, inputStream);
            }

            if(!this.SkipToNextXmlElement(reader)) {
                throw new PrestaShopReponseNonAttendue("Réponse prestashop erronée : noeud de réponse introuvable", _WebClient, inputStream);
            }
        }

        /// <summary>
        /// Retourne un tableau de filtres PrestaShop excluant les éléments supprimés
        /// </summary>
        /// <param name="filters">Existant si vous le souhaitez</param>
        /// <param name="filterName">Nom du champ à controler</param>
        /// <returns></returns>
        static internal IFilter[] GetFiltersDeleted(IFilter[] filters = null, string filterName = "deleted")
        {
            // Returns a new array with the given filters plus filterName = 0; the input array is
            // left unchanged.
            List<IFilter> gets = new List<IFilter>();
            if(filters != null) {
                gets.AddRange(filters);
            }
            gets.Add(new FilterRange(filterName, "0"));
            return gets.ToArray();
        }

        /// <summary>
        /// Retourne un tableau de filtres PrestaShop déjà prêts à l'emploi
        /// </summary>
        /// <param name="lastImport">date de la dernière importation sauvegardée</param>
        /// <param name="filterName">Nom du filtre à complèter</param>
        /// <param name="maxDaysLength">Nombre de jours maximum à remonter</param>
        /// <returns></returns>
        static internal IFilter[] GetFiltersDateUpdate(string lastImport, string filterName = "date_upd", int maxDaysLength = 360)
        {
            // The lower bound is the later of "now minus maxDaysLength days" (UTC) and the stored
            // date plus one second. With 93 days, a cursor from 10 days ago gives the cursor + 1
            // s, and one from 200 days ago gives now − 93 days.
            DateTime rightLimit;
            DateTime now = DateTime.UtcNow;
            rightLimit = now.AddDays(maxDaysLength * -1);

            DateTime dt;
            // The stored string is parsed with the current culture; an unparsable or empty value
            // leaves the day limit.
            if(lastImport != null && lastImport != "" && DateTime.TryParse(lastImport, out dt)) {
                dt = dt.AddSeconds(1);
                if(dt > rightLimit) {
                    rightLimit = dt;
                }
            }

            return new IFilter[] {
                                new DateFilterRange(filterName, rightLimit)
                            };
        }

        /// <summary>
        /// Debug seulement
        /// </summary>
        /// <returns></returns>
        public bool canServerSupportBigSort()
        {
            // Returns false, so callers request no sort and save their cursors once after each
            // loop.
            return false;
        }

        /// <summary>
        /// Natural looks in the multi-reference exporter and then the single-reference one. Strict
        /// uses the simple model exporter, and Unstrict takes the first article with a non-null ID.
        /// "0" and "" become null.
        /// </summary>
        public string findNoProductForNoModele(long no_modele, params long[] no_articles)
        {
            string result = null;
            switch(this.Configuration._SpecificConfig.CatalogMethod) {
                case PrestaShopCatalogMethod.Natural:
                    result = this.Modele_MultipleExporter.FindPrestaShopIDFor(no_modele);
                    if(result == null || result == "0" || result == "") {
                        result = this.Modele_OneExporter.FindPrestaShopIDFor(no_modele);
                    }
                    break;
                case PrestaShopCatalogMethod.Strict:
                    result = this.Modele_SimpleExporter.FindPrestaShopIDFor(no_modele);
                    break;
                case PrestaShopCatalogMethod.Unstrict:
                    if(no_articles != null) { 
                        foreach(long curNoArt in no_articles) {
                            result = Modele_ArticleExporter.FindPrestaShopIDFor(curNoArt);
                            if(result != null) {
                                break;
                            }
                        }
                    }
                    break;
            }

            if(result == "0" || result == "") {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Sends a replication instruction that blanks no_externe on every item of this map's
        /// categories named "*_syncinfo" (promotion, unpublish and stock cursors). The local cache
        /// is then reset so later reads see the cleared values.
        /// </summary>
        public void PlanResyncAll()
        {
            /// RELANCE PLAN RE-INITIALISATION PARTIEL
            RepGestionBase.Replication.Instruction INSTxxx = new RepGestionBase.Replication.InstructionUpdateWithCondition(
                "mega_mappage_item",
                new RepGestionBase.Replication.Field[] {
                    new RepGestionBase.Replication.Field("no_externe", "")
                },
                String.Format("no_mega_mappage_category IN (SELECT no_mega_mappage_category FROM mega_mappage_category WHERE no_mega_mappage_map = {0} AND nom LIKE '%_syncinfo' )", this.Mappage.MappageID),
                false
            );
            
            _Ctx.SendToReplicateur(INSTxxx, RepCommon.Constantes.RepPriorities.REALTIME_PING, RepCommon.Constantes.JobTypes.HIGH_PRIORITY, null, false);
            Mappage.ResetCache();
        }

        /// <summary>
        /// Accepts null because some exporters are built only with optional settings.
        /// </summary>
        public void MarkResyncAll(IPrestaShopExporter exporter)
        {
            if(exporter != null) {
                exporter.MarkForResyncAll();
            }
        }

        /// <summary>
        /// Marks every catalog exporter and the unpublish cursor for a full resend. Promotion and
        /// stock cursors are left as they are.
        /// </summary>
        public void MarkSyncAllProducts()
        {
            // Devrait marquer tout en rechargement
            this.MarkResyncAll(this.MarqueExporter);
            this.MarkResyncAll(this.CategorieNoExporter);
            this.MarkResyncAll(this.CategorieRayonExporter);
            this.MarkResyncAll(this.CategorieFamilleExporter);
            this.MarkResyncAll(this.CategorieRFSExporter);
            this.MarkResyncAll(this.InformationsEtendues);
            this.MarkResyncAll(this.CollectionExporter);
            this.MarkResyncAll(this.SaisonExporter);
            this.MarkResyncAll(this.RFSExporter);
            this.MarkResyncAll(this.NiveauJumele);
            foreach(ENiveau niveau in this.NiveauExporter) {
                this.MarkResyncAll(niveau);
            }
            this.MarkResyncAll(this.TailleExporter);
            this.MarkResyncAll(this.TagExporter);
            this.MarkResyncAll(this.Modele_ArticleExporter);
            this.MarkResyncAll(this.Modele_MultipleExporter);
            this.MarkResyncAll(this.Modele_OneExporter);
            this.MarkResyncAll(this.Modele_SimpleExporter);
            this.MarkResyncAll(this.ArticleExporter);
            this.MarkResyncDepublication();
        }

        /// <summary>
        /// Lock index 1. Exports run in a fixed order: brands, categories, extended information,
        /// levels, sizes, tags, models by catalog method, and then articles unless the method is
        /// Unstrict.
        /// </summary>
        public void SyncProducts()
        {
            object lckObj = _ObjsSync[1];

            if(!Monitor.TryEnter(lckObj, 1000)) {
                _Ctx.Logs.Warning(LoadResources.LoadPack.Translate("L'exportation du catalogue est annulée car une autre est déjà en cours"));
                return;
            }
            try {
                PrestaShopXmlConfig infosSite = this.Configuration._SpecificConfig;

                this.MarqueExporter.SyncChanges(false);

                if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SendCategory) > 0) { 
                    // A category index from 1 to 4 sends the single numbered category tree; any
                    // other value sends the department, family and RFS trees.
                    if(infosSite.CategoryIndex > 0 && infosSite.CategoryIndex < 5) {
                        this.CategorieNoExporter.SyncChanges(false);
                    } else {
                        this.CategorieRayonExporter.SyncChanges(false);
                        this.CategorieFamilleExporter.SyncChanges(false);
                        this.CategorieRFSExporter.SyncChanges(false);
                    }
                }

                if(this.InformationsEtendues != null) {
                    this.InformationsEtendues.SyncChanges(true);
                    this.CollectionExporter.SyncChanges(false);
                    this.SaisonExporter.SyncChanges(false);
                    this.RFSExporter.SyncChanges(false);
                }

                // The paired-level option replaces the four separate level exporters.
                if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.UseNiveauJumele) > 0) {
                    this.NiveauJumele.SyncChanges(false);
                } else {
                    for(int n = 0; n < this.NiveauExporter.Length; n++) {
                        this.NiveauExporter[n].SyncChanges(true);
                    }
                }

                this.TailleExporter.SyncChanges(false);

                if((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SendTags) > 0) {
                    this.TagExporter.SyncChanges(false);
                }

                switch(Configuration._SpecificConfig.CatalogMethod) {
                    case PrestaShopCatalogMethod.Natural:
                        this.Modele_MultipleExporter.SyncChanges(false);
                        this.Modele_OneExporter.SyncChanges(true);
                        break;
                    case PrestaShopCatalogMethod.Strict:
                        this.Modele_SimpleExporter.SyncChanges(false);
                        break;
                    case PrestaShopCatalogMethod.Unstrict:
                        this.Modele_ArticleExporter.SyncChanges(true);
                        break;
                }

                // Unstrict exports articles through the model exporter above, so the article
                // exporter and its photo cache run only for the other methods.
                if(Configuration._SpecificConfig.CatalogMethod != PrestaShopCatalogMethod.Unstrict) {
                    ArticleExporter.InitPhotoCache();
                    this.ArticleExporter.SyncChanges(true);
                }
            } finally {
                Monitor.Exit(lckObj);
            }
        }

        #endregion
    }
}
