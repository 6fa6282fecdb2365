/*
 * Builds one XML import document from the SQL database and pushes it over HTTP to a remote shop
 * module, together with any photo files the module does not already hold. The constructor probes
 * the module's api_version controller, following redirects by hand, and records the base
 * controller URL, the zip support flag and the upload cap. Sync then runs Execute, which reloads
 * the per-element checkpoints from si_site.checkpoint and opens the writer. Execute calls the
 * catalog and stock Prepare steps, uploads missing photos, enqueues the document and finally saves
 * the checkpoints. Each Prepare step gets a Syncer whose SyncInfo is the same object held in
 * _SyncInfos, so reading rows advances the checkpoint that SaveSyncInfos later writes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using TemplateObjet.API;
using logger;
using System.IO.Compression;
using System.Net.Http;
using TemplateObjet;
using LoadResources;
using System.Threading.Tasks;
using System.Xml;
using System.Data;
using NetworkLayer.Utilitaires;
using System.Net.Http.Headers;
using RepGestionBase;

using RepGestionSQL;
using RepCommon;
using RepCommon.Constantes;
using HttpClient = System.Net.Http.HttpClient;

namespace sydaZo.PrestaShop.LinkApi {
    /// <summary>
    /// Holds the module URL, the HTTP client and the checkpoint state for one site configuration;
    /// construction already performs the network probe and throws when the module is not found.
    /// </summary>
    public class LinkApi {

        /// <summary>
        /// Shape of the JSON reply from the api_version controller; Init keeps it only when
        /// api_enabled is true and a version string is present, and uses max_upload to lower the
        /// upload cap.
        /// </summary>
        public class LinkApiVersion {
            public bool api_enabled;
            public bool api_supportzip;
            public string version;
            public int max_upload;

            private Version _api_version;
            /// <summary>
            /// Parses version on first read and caches the result; it stays null while version is
            /// null, and the Version constructor throws on text that is not in dotted numeric form.
            /// </summary>
            public Version api_version {
                get {
                    if (_api_version == null && version!=null)
                        _api_version = new Version(version);
                    return _api_version;
                }
            }
        }

        /// <summary>
        /// Shape of an error reply; SendToAPI parses it only when the body starts with {"error":
        /// and throws when error is non-zero.
        /// </summary>
        public class LinkApiError {
            public int error;
            public string msg;
        }

        /// <summary>
        /// One entry of the photoInfo reply, matched in Execute against the md5-size string built
        /// from the photo table.
        /// </summary>
        public class LinkApiPhotosResponse {
            public ulong id_polaris;
            public string etag;
        }

        /// <summary>
        /// Checkpoint for one element name; LM holds the newest seen modification time as text, and
        /// the query compares it as a string, which follows time order for a fixed-width year-first
        /// format.
        /// </summary>
        public class SyncInfo {
            public string Elt;
            public string LM;
            public static SyncInfo Empty(string elt) { return new SyncInfo { Elt = elt, LM = "" }; }
        }

        /// <summary>
        /// Produces the SQL fragments for incremental reading and advances its SyncInfo as rows are
        /// consumed; because the instance comes from GetSyncInfo, updates land directly in
        /// _SyncInfos.
        /// </summary>
        private class Syncer {
            private SyncInfo _SyncInfo;
            public SyncInfo SyncInfo { get { return _SyncInfo; } }

            private string[] _SQLLastModifFields;
            private string _SQLLastModifBuiltField;

            /// <summary>
            /// Turns each bare name into alias.t_lastmodif and keeps dotted names verbatim,
            /// wrapping them in GREATEST; for ("m", "sim") the field becomes
            /// GREATEST(m.t_lastmodif, sim.t_lastmodif)::TEXT. At least one field must be passed.
            /// </summary>
            public Syncer(SyncInfo syncInfo, params string[] SQLLastModifFields) {
                _SyncInfo = syncInfo;
                _SQLLastModifFields = SQLLastModifFields;
                var tmpSQLLM = new StringBuilder();
                tmpSQLLM.Append("GREATEST(");
                foreach (var f in _SQLLastModifFields) {
                    if (!f.Contains(".")) {
                        tmpSQLLM.Append(f);
                        tmpSQLLM.Append(".t_lastmodif");
                    } else
                        tmpSQLLM.Append(f);
                    tmpSQLLM.Append(", ");
                }
                // Drops the trailing ", " left after the last field.
                tmpSQLLM.Remove(tmpSQLLM.Length - 2, 2);
                tmpSQLLM.Append(")::TEXT");
                _SQLLastModifBuiltField = tmpSQLLM.ToString();
            }

            /// <summary>
            /// Every query that feeds RegisterSyncInfo must include this fragment, since that
            /// method reads the tlm_date column by name.
            /// </summary>
            public string GetSQLSelect() {
                var sqlQuery = new StringBuilder();
                sqlQuery.Append(_SQLLastModifBuiltField);
                sqlQuery.Append(" AS tlm_date ");
                return sqlQuery.ToString();
            }

            /// <summary>
            /// Keeps rows strictly newer than the checkpoint; single quotes are doubled to stay
            /// inside the SQL literal. In PostgreSQL GREATEST ignores NULL arguments, so a missing
            /// LEFT JOIN side does not turn the result null.
            /// </summary>
            public string GetSQLWhere() {
                return string.Format("({0} > '{1}')", _SQLLastModifBuiltField, (_SyncInfo.LM ?? "").Replace("'", "''"));
            }

            /// <summary>
            /// Raises LM to the row's tlm_date when that text sorts later, so after a query LM
            /// equals the newest timestamp among the rows read; LM must not be null here.
            /// </summary>
            public void RegisterSyncInfo(IDataReader reader) {
                var dt = reader.GetString(reader.GetOrdinal("tlm_date"));
                if (_SyncInfo.LM.CompareTo(dt) < 0)
                    _SyncInfo.LM = dt;
            }
        }

        /// <summary>
        /// Gathers distinct photo ids from every Prepare step of one Execute run, so each photo is
        /// checked and uploaded at most once per run.
        /// </summary>
        private class PhotosManager {
            private HashSet<ulong> _Photos = new HashSet<ulong>();

            public int NbPhotos {
                get { return _Photos.Count; }
            }

            public IEnumerable<ulong> Photos {
                get { return _Photos; }
            }

            /// <summary>
            /// Accepts a comma-separated id list and skips null, blank or non-numeric parts; "12,
            /// 7,,x,12" adds 12 and 7.
            /// </summary>
            public void Add(string photos) {
                if (photos == null)
                    return;
                foreach (var p in photos.Split(',')) {
                    ulong np = 0;
                    if ((p.Trim() != "") && ulong.TryParse(p.Trim(), out np))
                        _Photos.Add(np);
                }
            }

            /// <summary>
            /// Joins the ids with ", " in set enumeration order; an empty set yields an empty
            /// string.
            /// </summary>
            public string GetPhotoList() {
                var s = new StringBuilder();
                foreach (var np in _Photos) {
                    s.Append(np);
                    s.Append(", ");
                }
                if (s.Length > 0) {
                    s.Remove(s.Length - 2, 2);
                }
                return s.ToString();
            }
        }

        /// <summary>
        /// Builds a subquery of elt ids changed since the checkpoint, puts it into the {0} slot of
        /// modeleQuery, and adds every model number returned. With si true the per-site si_ table
        /// is joined and the later of the two timestamps counts. For elt "niveau1" the subquery is
        /// SELECT e.no_niveau1 FROM niveau1 AS e LEFT JOIN si_niveau1 AS se ... WHERE
        /// GREATEST(e.t_lastmodif, se.t_lastmodif)::TEXT &gt; 'checkpoint'.
        /// </summary>
        private void PrepareCatalogAddProductIf(ContexteMetier ctx, HashSet<string> productsList, SyncInfo syncInfo, string modeleQuery, string elt, bool si = true) {
            var sql = new StringBuilder();
            sql.Append("SELECT e.no_");
            sql.Append(elt);
            sql.Append(" FROM ");
            sql.Append(elt);
            sql.Append(" AS e ");

            if (si) {
                sql.AppendFormat(" LEFT JOIN si_{0} AS se ON (se.no_{0} = e.no_{0} AND se.no_si_site = {1})", elt, Configuration.NoSite);
            }

            sql.Append(" WHERE ");
            sql.AppendFormat("{0} > '{1}'", si ? "GREATEST(e.t_lastmodif, se.t_lastmodif)::TEXT" : "e.t_lastmodif::TEXT", (syncInfo.LM ?? "").Replace("'", "''"));

            // The HashSet removes models reached through several changed tables.
            foreach (var r in ctx.SqlQueryListString(string.Format(modeleQuery, sql.ToString()))) {
                productsList.Add(r);
            }
        }

        /// <summary>
        /// The args carry the context, the XML writer already positioned inside the import element,
        /// and a photo collector that lives for the whole Execute run.
        /// </summary>
        private delegate void ExecuteOnStreamDelegate(ExecuteOnStreamArgs args);
        /// <summary>
        /// Holds the state passed between Execute and the Prepare steps of one run.
        /// </summary>
        private class ExecuteOnStreamArgs {
            public ContexteMetier ctx;
            public XmlWriter xmlOutput;
            public PhotosManager photosManager = new PhotosManager();
        }

        /// <summary>
        /// Writes manufacturers and then products; a product is resent when its model or any linked
        /// size, level or critmod row changed since the products checkpoint.
        /// </summary>
        private void PrepareCatalog(ExecuteOnStreamArgs args) {
            PrepareManufacturer(args);

            using (args.ctx.Logs.Do("Préparation des informations des produits")) {
                args.ctx.Logs.DoStep("calcul travail à faire");

                XmlWriter xmlOutput = args.xmlOutput;
                // The checkpoint advances from mo.t_lastmodif through RegisterSyncInfo, while the
                // product selection below reads the same SyncInfo.
                Syncer syncer = new Syncer(GetSyncInfo("products"), "mo");

                var productsList = new HashSet<string>();
                // Size labels are reached through critcode, and their table has no per-site
                // variant, hence si is false.
                PrepareCatalogAddProductIf(args.ctx, productsList, syncer.SyncInfo, "SELECT c.no_modele FROM critcode AS cc LEFT JOIN critmod AS c ON (c.no_critmod = cc.no_critmod) WHERE cc.no_libtaille IN ({0})", "libtaille", false);
                PrepareCatalogAddProductIf(args.ctx, productsList, syncer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau1 IN ({0})", "niveau1");
                PrepareCatalogAddProductIf(args.ctx, productsList, syncer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau2 IN ({0})", "niveau2");
                PrepareCatalogAddProductIf(args.ctx, productsList, syncer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau3 IN ({0})", "niveau3");
                PrepareCatalogAddProductIf(args.ctx, productsList, syncer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_niveau4 IN ({0})", "niveau4");
                PrepareCatalogAddProductIf(args.ctx, productsList, syncer.SyncInfo, "SELECT c.no_modele FROM critmod AS c WHERE c.no_critmod IN ({0})", "critmod");
                // With "{0}" and elt "modele" the subquery already returns model numbers and is
                // used as is.
                PrepareCatalogAddProductIf(args.ctx, productsList, syncer.SyncInfo, "{0}", "modele");

                var taxes = new Dictionary<ulong, decimal>();
                // Loads, per tax group, the highest rate currently valid for the reference
                // country, restricted to order-1, non-quarantined taxes; GROUP BY yields one row
                // per group, so Add meets no duplicate keys.
                args.ctx.SQLReader(string.Format(@"SELECT t.no_groupe_taxe, MAX(tt.taux) FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe) WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.ordre = 1 AND t.quarantaine = 0 GROUP BY t.no_groupe_taxe", Configuration.NoPaysMagRef), row => {
                    taxes.Add(Convert.ToUInt64(row.DataReader.GetString(0)), row.DataReader.GetDecimal(1));
                });

                // Nulling the set releases it once the queue holds the ids.
                var productsListQueue = new Queue<string>(productsList);
                productsList = null;

                // Processes models in batches of up to 100 to bound the IN list; 250 models give
                // batches of 100, 100 and 50.
                while (productsListQueue.Count > 0) {
                    var listNoModeles = new List<string>();
                    while (listNoModeles.Count < 100 && productsListQueue.Count > 0) {
                        listNoModeles.Add(productsListQueue.Dequeue());
                    }

                    if (listNoModeles.Count <= 0)
                        continue;

                    // Rows are ordered by mo.no_modele, so a model's articles arrive together and
                    // one product element is open at a time; batches split the models, so a model
                    // never spans two batches.
                    var cur_no_modele = (string)null;
                    // Placeholders: {0} site, {1} tlm_date select, {2} model list, {3}
                    // published-article subquery, {4} reference store. ref and ean13 join the type
                    // 0 and type 1 codes with commas, and photos lists the critmod's sequence in
                    // index order.
                    args.ctx.SQLReader(string.Format(@"SELECT 
                                            {1},
                                            mo.no_modele, 
                                            (art.no_article IN ({3})) AS published,

                                            (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON(ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 0) AS ref,
                                            (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = art.no_critmod AND icc.no_libtaille = art.no_libtaille AND ic.type = 1) AS ean13,
                                
                                            lt.libelle AS lt_libelle, mo.poids AS mo_poids, mo.volume AS mo_volume, mo.ecotaxeht AS mo_ecotaxeht, simo.description AS simo_description,
                                            mo.no_groupe_taxe AS mo_taxes,

                                            mo.code_modele AS mo_code_modele, simo.libelle AS simo_libelle, mo.libelle AS mo_libelle, 
                                            ma.nom AS ma_nom, sima.libelle as sima_libelle,
                                            ray.libelle AS ray_libelle, siray.libelle AS siray_libelle, fam.libelle AS fam_libelle, sifam.libelle AS sifam_libelle, rfs.libelle AS rfs_libelle, sirfs.libelle AS sirfs_libelle,
                                            cat1.libelle AS cat1_libelle, cat2.libelle AS cat2_libelle, cat3.libelle AS cat3_libelle, cat4.libelle AS cat4_libelle, 
                                            sicat1.libelle AS sicat1_libelle, sicat2.libelle AS sicat2_libelle, sicat3.libelle AS sicat3_libelle, sicat4.libelle AS sicat4_libelle,

                                            (SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = crit.no_sequencephoto ORDER BY lsp.index) AS lspi) AS photos

                                        FROM article AS art
                                            LEFT JOIN libtaille AS lt ON (lt.no_libtaille = art.no_libtaille)
                                            LEFT JOIN critmod AS crit ON (crit.no_critmod = art.no_critmod)

                                            LEFT JOIN niveau1 AS niv1 ON (niv1.no_niveau1 = crit.no_niveau1)
                                            LEFT JOIN niveau2 AS niv2 ON (niv2.no_niveau2 = crit.no_niveau2)
                                            LEFT JOIN niveau3 AS niv3 ON (niv3.no_niveau3 = crit.no_niveau3)
                                            LEFT JOIN niveau4 AS niv4 ON (niv4.no_niveau4 = crit.no_niveau4)

                                            LEFT JOIN modele AS mo ON (mo.no_modele = crit.no_modele)
                                            LEFT JOIN sous_famille AS rfs ON (rfs.no_sous_famille = mo.no_sous_famille)
                                            LEFT JOIN famille AS fam ON (fam.no_famille = rfs.no_famille)
                                            LEFT JOIN rayon AS ray ON (ray.no_rayon = fam.no_rayon)                                        
                                            LEFT JOIN marque AS ma ON (ma.no_marque = mo.no_marque)
                                            LEFT JOIN categorie1 AS cat1 ON (cat1.no_categorie1 = mo.no_categorie1)
                                            LEFT JOIN categorie2 AS cat2 ON (cat2.no_categorie2 = mo.no_categorie2)
                                            LEFT JOIN categorie3 AS cat3 ON (cat3.no_categorie3 = mo.no_categorie3)
                                            LEFT JOIN categorie4 AS cat4 ON (cat4.no_categorie4 = mo.no_categorie4)

                                            LEFT JOIN si_critmod AS sicrit ON (sicrit.no_critmod = crit.no_critmod AND sicrit.no_si_site = {0})
                                            LEFT JOIN si_niveau1 AS siniv1 ON (siniv1.no_niveau1 = crit.no_niveau1 AND siniv1.no_si_site = {0})
                                            LEFT JOIN si_niveau2 AS siniv2 ON (siniv2.no_niveau2 = crit.no_niveau2 AND siniv2.no_si_site = {0})
                                            LEFT JOIN si_niveau3 AS siniv3 ON (siniv3.no_niveau3 = crit.no_niveau3 AND siniv3.no_si_site = {0})
                                            LEFT JOIN si_niveau4 AS siniv4 ON (siniv4.no_niveau4 = crit.no_niveau4 AND siniv4.no_si_site = {0})
                                            LEFT JOIN si_modele AS simo ON (simo.no_modele = mo.no_modele AND simo.no_si_site = {0})
                                            LEFT JOIN si_marque AS sima ON (sima.no_marque = ma.no_marque AND sima.no_si_site = {0})
                                            LEFT JOIN si_sous_famille AS sirfs ON (sirfs.no_sous_famille = rfs.no_sous_famille AND sirfs.no_si_site = {0})
                                            LEFT JOIN si_famille AS sifam ON (sifam.no_famille = fam.no_famille AND sifam.no_si_site = {0})
                                            LEFT JOIN si_rayon AS siray ON (siray.no_rayon = ray.no_rayon AND siray.no_si_site = {0})
                                            LEFT JOIN si_categorie1 AS sicat1 ON (sicat1.no_categorie1 = cat1.no_categorie1 AND sicat1.no_si_site = {0})
                                            LEFT JOIN si_categorie2 AS sicat2 ON (sicat2.no_categorie2 = cat2.no_categorie2 AND sicat2.no_si_site = {0})
                                            LEFT JOIN si_categorie3 AS sicat3 ON (sicat3.no_categorie3 = cat3.no_categorie3 AND sicat3.no_si_site = {0})
                                            LEFT JOIN si_categorie4 AS sicat4 ON (sicat4.no_categorie4 = cat4.no_categorie4 AND sicat4.no_si_site = {0})
                                        WHERE
                                            mo.no_modele IN ({2}) AND
                                            art.no_magasin = {4}
                                        ORDER BY mo.no_modele, art.no_critmod, lt.ordre",
                                            Configuration.NoSite,
                                            syncer.GetSQLSelect(),
                                            StringSQL.GenerationIN(listNoModeles),
                                            GetSQLPublishedProducts("article.no_article"),
                                            Configuration.NoMagasinRef), row => {
                        var dataReader = row.DataReader;
                        // Called for every row, so the checkpoint reaches the newest model
                        // timestamp among all rows written.
                        syncer.RegisterSyncInfo(dataReader);
                        // A new model number closes the previous product's articles and product
                        // elements before a new product opens.
                        if ((cur_no_modele == null) || (cur_no_modele != row.DataReader.GetString(row.DataReader.GetOrdinal("no_modele")))) {
                            if (cur_no_modele != null) {
                                xmlOutput.WriteEndElement();
                                xmlOutput.WriteEndElement();
                            }

                            cur_no_modele = row.DataReader.GetString(row.DataReader.GetOrdinal("no_modele"));

                            xmlOutput.WriteStartElement("product");

                            // Each label prefers the site-specific si_ value and falls back to the
                            // base table; the name also falls back to the model code.
                            xmlOutput.WriteElementString("reference", GetString(dataReader, "mo_code_modele"));

                            xmlOutput.WriteElementString("name", FirstNotNull(dataReader, "simo_libelle", "mo_libelle", "mo_code_modele"));

                            xmlOutput.WriteElementString("manufacturer", FirstNotNull(dataReader, "sima_libelle", "ma_nom"));

                            xmlOutput.WriteElementString("ray", FirstNotNull(dataReader, "siray_libelle", "ray_libelle"));
                            xmlOutput.WriteElementString("family", FirstNotNull(dataReader, "sifam_libelle", "fam_libelle"));
                            xmlOutput.WriteElementString("rfs", FirstNotNull(dataReader, "sirfs_libelle", "rfs_libelle"));

                            xmlOutput.WriteElementString("categorie1", FirstNotNull(dataReader, "sicat1_libelle", "cat1_libelle"));
                            xmlOutput.WriteElementString("categorie2", FirstNotNull(dataReader, "sicat2_libelle", "cat2_libelle"));
                            xmlOutput.WriteElementString("categorie3", FirstNotNull(dataReader, "sicat3_libelle", "cat3_libelle"));
                            xmlOutput.WriteElementString("categorie4", FirstNotNull(dataReader, "sicat4_libelle", "cat4_libelle"));

                            // Only the row that opens a product contributes photos, so the
                            // collected list comes from that row's critmod sequence.
                            args.photosManager.Add(GetString(dataReader, "photos"));

                            // The volume array is read as index 1 width, index 2 height and index
                            // 0 depth, each divided by 10 with two decimals in invariant culture;
                            // {305, 120, 48} gives width 12.00, height 4.80 and depth 30.50.
                            var volume = GetValue(dataReader, "mo_volume") as int[];
                            if (volume != null) {
                                xmlOutput.WriteElementString("width", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", ((decimal)volume[1]) / 10));
                                xmlOutput.WriteElementString("height", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", ((decimal)volume[2]) / 10));
                                xmlOutput.WriteElementString("depth", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", ((decimal)volume[0]) / 10));
                            }

                            // Weight is the integer divided by 1000 with two decimals; 1250 is
                            // written as 1.25.
                            if (GetValue(dataReader, "mo_poids") != null)
                                xmlOutput.WriteElementString("weigth", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", ((decimal)(int)GetValue(dataReader, "mo_poids")) / 1000));

                            // A null ecotax argument is formatted as an empty string by
                            // string.Format.
                            xmlOutput.WriteElementString("ecotaxht", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", GetValue(dataReader, "mo_ecotaxeht")));

                            xmlOutput.WriteElementString("description", GetString(dataReader, "simo_description"));

                            // The articles element stays open across the following rows of the
                            // same model.
                            xmlOutput.WriteStartElement("articles");
                        }

                        // One article element per database row, carrying its codes as attributes
                        // and the upper-cased size label.
                        xmlOutput.WriteStartElement("article");
                        xmlOutput.WriteAttributeString("ref", GetString(dataReader, "ref"));
                        xmlOutput.WriteAttributeString("ean", GetString(dataReader, "ean13"));
                        xmlOutput.WriteElementString("size", GetString(dataReader, "lt_libelle").ToUpper());
                        xmlOutput.WriteEndElement(); // article
                    });

                    // The row callback closes a product only when the next model starts, so the
                    // last product of the batch is closed here.
                    if (cur_no_modele != null) {
                        xmlOutput.WriteEndElement(); // articles
                        xmlOutput.WriteEndElement(); // product
                    }
                }
            }
        }

        /// <summary>
        /// Writes one manufacturer element per brand that has a published product and whose base or
        /// site row changed since the manufacturers checkpoint; photo ids are both written inline
        /// and queued for upload.
        /// </summary>
        private void PrepareManufacturer(ExecuteOnStreamArgs args) {
            var results = new HashSet<string>();

            using (args.ctx.Logs.Do("Préparation des informations des marques")) {
                // The checkpoint takes the later of the base brand row and the site-specific brand
                // row.
                var syncer = new Syncer(GetSyncInfo("manufacturers"), "m", "sim");
                var xmlOutput = args.xmlOutput;

                args.ctx.SQLReader(string.Format(@"SELECT {0}, m.no_marque AS m_no_marque, m.nom AS m_nom, sim.libelle AS sim_libelle, sim.description,
                            (SELECT STRING_AGG(lspi.no_photo::VARCHAR, ',') FROM (SELECT lsp.no_photo FROM listesequencephoto AS lsp WHERE lsp.no_sequencephoto = sim.no_sequencephoto ORDER BY lsp.index) AS lspi) AS photos
                            FROM marque AS m 
                                LEFT JOIN si_marque AS sim ON (sim.no_marque = m.no_marque AND sim.no_si_site = {2})
                            WHERE
                                {1} AND m.no_marque IN ({3}) 
                            ORDER BY sim.libelle, m.nom", syncer.GetSQLSelect(), syncer.GetSQLWhere(), Configuration.NoSite, GetSQLPublishedProducts("modele.no_marque")), row => {

                    results.Add(GetString(row.DataReader, "m_no_marque"));
                    syncer.RegisterSyncInfo(row.DataReader);

                    xmlOutput.WriteStartElement("manufacturer");
                    xmlOutput.WriteAttributeString("ref", GetString(row.DataReader, "m_no_marque"));
                    xmlOutput.WriteElementString("name", FirstNotNull(row.DataReader, "sim_libelle", "m_nom"));
                    xmlOutput.WriteElementString("description", GetString(row.DataReader, "description"));
                    xmlOutput.WriteElementString("photos", GetString(row.DataReader, "photos"));
                    xmlOutput.WriteEndElement();

                    args.photosManager.Add(GetString(row.DataReader, "photos"));
                });
            }
        }

        /// <summary>
        /// Runs catalog and stock inside one Execute, so they share one document, one photo pass
        /// and one enqueue; with both flags false an import element with no children is still sent.
        /// </summary>
        public void Sync(ContexteMetier ctx, bool syncCatalog = true, bool syncStock = true) {
            Execute(ctx, "Synchronisation", args => {
                if (syncCatalog) {
                    PrepareCatalog(args);
                }
                if (syncStock) {
                    PrepareStock(args);
                }
            });
        }

        /// <summary>
        /// Writes one warehouse element per stock store changed since the warehouses checkpoint,
        /// keyed by store code.
        /// </summary>
        private void PrepareWarehouse(ExecuteOnStreamArgs args) {
            using (args.ctx.Logs.Do("Préparation des informations des entrepôts")) {
                var syncer = new Syncer(GetSyncInfo("warehouses"), "m");
                var xmlOutput = args.xmlOutput;
                args.ctx.SQLReader(String.Format(@"SELECT {0}, m.code_magasin AS m_code, m.nom AS m_nom,
                                m.adresse1 AS address1, m.adresse2 AS address2, m.code_postal AS postcode, m.ville AS city, p.pays AS country, 
                                m.tel1 AS phone, m.tel2 AS phone_mobile
                            FROM magasin AS m                                
                                LEFT JOIN pays AS p ON (p.no_pays = m.no_pays)
                            WHERE
                                {1} AND m.no_magasin IN ({2}) 
                            ORDER BY m.code_magasin", syncer.GetSQLSelect(), syncer.GetSQLWhere(), StringSQL.GenerationIN(Configuration.NosMagasinStock)), row => {
                    syncer.RegisterSyncInfo(row.DataReader);

                    xmlOutput.WriteStartElement("warehouse");
                    xmlOutput.WriteAttributeString("code", GetString(row.DataReader, "m_code"));
                    xmlOutput.WriteElementString("name", GetString(row.DataReader, "m_nom"));
                    xmlOutput.WriteElementString("address1", GetString(row.DataReader, "address1"));
                    xmlOutput.WriteElementString("address2", GetString(row.DataReader, "address2"));
                    xmlOutput.WriteElementString("postcode", GetString(row.DataReader, "postcode"));
                    xmlOutput.WriteElementString("city", GetString(row.DataReader, "city"));
                    xmlOutput.WriteElementString("country", GetString(row.DataReader, "country"));
                    xmlOutput.WriteElementString("phone", GetString(row.DataReader, "phone"));
                    xmlOutput.WriteElementString("phone_mobile", GetString(row.DataReader, "phone_mobile"));
                    xmlOutput.WriteEndElement();
                });
            }
        }

        /// <summary>
        /// Writes warehouses, then stock grouped as one stock element per critmod and size with a
        /// store child per store.
        /// </summary>
        private void PrepareStock(ExecuteOnStreamArgs args) {
            PrepareWarehouse(args);

            using (args.ctx.Logs.Do("Préparation des informations de stock")) {
                // The checkpoint filter goes into the published-products subquery, where article
                // names that subquery's own table; critmods qualify through reference-store
                // article changes, and all their rows in the stock stores are then written.
                var syncer = new Syncer(GetSyncInfo("stocks"), "article");
                var xmlOutput = args.xmlOutput;
                // Rows are ordered by critmod, size and store code, so each critmod and size pair
                // is contiguous and one stock element is open at a time.
                string cur_no_critmod = null;
                string cur_no_libtaille = null;
                args.ctx.SQLReader(string.Format(@"SELECT 
                                {0},
                                article.no_critmod, 
                                article.no_libtaille,
                                (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON(ic.no_code = icc.no_code) WHERE icc.no_critmod = article.no_critmod AND icc.no_libtaille = article.no_libtaille AND ic.type = 0) AS ref,
                                (SELECT STRING_AGG(TRIM(ic.code), ',') FROM critcode AS icc LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) WHERE icc.no_critmod = article.no_critmod AND icc.no_libtaille = article.no_libtaille AND ic.type = 1) AS ean13,
                                m.code_magasin, 
                                article.stock - article.qrev AS qte
                            FROM article AS article
                                LEFT JOIN magasin AS m ON (m.no_magasin = article.no_magasin)
                                LEFT JOIN libtaille AS lt ON (lt.no_libtaille = article.no_libtaille)
                            WHERE 
                                article.no_magasin IN ({2}) AND
                                article.quarantaine = 0 AND m.quarantaine = 0 AND lt.quarantaine = 0 AND lt.libelle <> '.' AND lt.libelle <> '' AND 
                                article.no_critmod IN ({1}) 
                            ORDER BY article.no_critmod, article.no_libtaille, m.code_magasin", syncer.GetSQLSelect(), GetSQLPublishedProducts("article.no_critmod", syncer.GetSQLWhere()), StringSQL.GenerationIN(Configuration.NosMagasinStock)), row => {
                                    syncer.RegisterSyncInfo(row.DataReader);

                                    var c_no_critmod = GetString(row.DataReader, "no_critmod");
                                    var c_no_libtaille = GetString(row.DataReader, "no_libtaille");
                                    // A change of either critmod or size closes the open stock
                                    // element and opens the next.
                                    if ((cur_no_critmod == null) || (cur_no_critmod != c_no_critmod) || (cur_no_libtaille != c_no_libtaille)) {
                                        if (cur_no_critmod != null) {
                                            xmlOutput.WriteEndElement();
                                        }

                                        cur_no_critmod = c_no_critmod;
                                        cur_no_libtaille = c_no_libtaille;
                                        xmlOutput.WriteStartElement("stock");
                                        xmlOutput.WriteAttributeString("ref", GetString(row.DataReader, "ref"));
                                        xmlOutput.WriteAttributeString("ean", GetString(row.DataReader, "ean13"));
                                    }

                                    xmlOutput.WriteStartElement("store");
                                    xmlOutput.WriteAttributeString("code", GetString(row.DataReader, "code_magasin"));
                                    // The quantity is stock minus qrev as computed in SQL, written
                                    // as text.
                                    xmlOutput.WriteValue(GetString(row.DataReader, "qte"));
                                    xmlOutput.WriteEndElement();
                                });
                // Closes the last stock element, which no later row closed.
                if (cur_no_critmod != null) {
                    xmlOutput.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Supplies the site number, reference store, stock stores and the URL, key and level
        /// settings used throughout.
        /// </summary>
        internal readonly PrestaShopWebSiteConfiguration Configuration;

        /// <summary>
        /// Stays null unless Init found an enabled API; Execute dereferences it, which the
        /// constructor's successful return guarantees.
        /// </summary>
        private LinkApiVersion _PolarisLinkVersion = null;
        /// <summary>
        /// After Init it ends with the controller= prefix, so service names such as enqueue are
        /// appended directly.
        /// </summary>
        private string _ModuleURL = "";
        /// <summary>
        /// Starts at 4000000 and is lowered to the server's max_upload when that is smaller;
        /// Execute passes it to TmpStream.
        /// </summary>
        private int _LinkApiMaxUploadSize = 4000000;

        /// <summary>
        /// Shared client created on first use, with automatic redirects.
        /// </summary>
        private HttpClient _WebClient = null;
        /// <summary>
        /// Null until LoadSyncInfos runs; GetSyncInfo needs it loaded.
        /// </summary>
        private Dictionary<string, SyncInfo> _SyncInfos = null;
        /// <summary>
        /// Last JSON loaded or saved, so SaveSyncInfos sends an update only when the checkpoints
        /// changed.
        /// </summary>
        private string _SyncInfosStr = null;

        public LinkApi(ContexteMetier ctx, PrestaShopWebSiteConfiguration configuration) {
            Configuration = configuration;
            Init(ctx);
        }

        /// <summary>
        /// Normalises the configured URL to end with one slash and without a trailing api segment:
        /// "x/api/" becomes "x/api", then "x/", and stays so.
        /// </summary>
        private void Init(ContexteMetier ctx) {
            try {
                using (ctx.Logs.Do("Interrogation version PrestaShop LinkAPI")) {
                    var cancelToken = ctx.ProgressTraitment.CreateCancelToken();
                    const string modName = "index.php?fc=module&module=prestashoppolarislink&controller=";
                    const string modLinkApiVersion = modName + "api_version";
                    var url = Configuration._SpecificConfig.URL;
                    if (url.EndsWith("/"))
                        url = url.Substring(0, url.Length - 1);
                    if (url.EndsWith("/api"))
                        url = url.Substring(0, url.Length - 3);
                    if (!url.EndsWith("/"))
                        url = url + "/";

                    _ModuleURL = url + modLinkApiVersion;

                    // Redirects are followed by hand with a client that does not redirect, up to
                    // 10 hops; the last Location value becomes the next URL and continue re-enters
                    // the loop because checkComplete is still false.
                    int nrRedirections = 10;
                    bool checkComplete = false;
                    do {
                        if (nrRedirections-- <= 0)
                            throw new Exception("Trop de redirections dans l'appel PrestaShop par le serveur");

                        // A new client is built for each attempt here; the shared client is kept
                        // for later calls.
                        var resultTask = CreateWebClient(false).GetAsync(_ModuleURL, HttpCompletionOption.ResponseHeadersRead, cancelToken);
                        resultTask.Wait();

                        using (var result = resultTask.Result) {
                            if (result != null) {
                                if (result.StatusCode == HttpStatusCode.MovedPermanently || result.StatusCode == HttpStatusCode.Redirect || result.StatusCode == HttpStatusCode.TemporaryRedirect || result.StatusCode == HttpStatusCode.MovedPermanently) {
                                    var loc = result.Headers.GetValues("Location");
                                    foreach (var l in loc) {
                                        _ModuleURL = l;
                                    }
                                    continue;
                                }

                                // Any non-redirect reply ends the loop; a null reply leaves
                                // checkComplete false and counts against the redirect limit.
                                checkComplete = true;

                                // 200 is parsed as version JSON, 404 leaves the version null so
                                // the module-missing error is raised below, and any other code
                                // throws at once.
                                if (result.StatusCode == HttpStatusCode.OK) {
                                    var resultReadTask = result.Content.ReadAsStringAsync();
                                    resultReadTask.Wait(cancelToken);

                                    LinkApiVersion resp = null;
                                    try {
                                        // Unparseable JSON is logged and treated like a missing
                                        // reply, which also ends in the module-missing exception.
                                        resp = SerializableJSON<LinkApiVersion>.LoadFromJSON(resultReadTask.Result);
                                    } catch (Exception e) {
                                        ctx.Logs.Warning(e, "impossible d'obtenir des informations cohérentes de la passerelle, passage en mode legacy...");
                                        resp = null;
                                    }

                                    if (resp != null && resp.api_enabled && resp.api_version != null) {
                                        _PolarisLinkVersion = resp;
                                        if (_LinkApiMaxUploadSize > _PolarisLinkVersion.max_upload)
                                            _LinkApiMaxUploadSize = _PolarisLinkVersion.max_upload;
                                    }
                                } else if (result.StatusCode != HttpStatusCode.NotFound) {
                                    throw new LException("le serveur a renvoyé un code d'erreur {0} inattendu", result.StatusCode);
                                }
                            }
                        }
                    } while (!checkComplete);

                    // Turns the probe URL back into the controller prefix; Replace leaves the URL
                    // unchanged when a redirect removed that text.
                    _ModuleURL = _ModuleURL.Replace(modLinkApiVersion, modName);

                    // Appends " (SSL)" to the log when the final URL scheme is https.
                    if (_PolarisLinkVersion != null)
                        ctx.Logs.Info("PolarisLinkAPI version {0}{1}", _PolarisLinkVersion.version.ToString(), (new Uri(_ModuleURL).Scheme.ToLower() == "https" ? " (SSL)" : ""));
                    else
                        throw new LException("Le module PrestashopPolarisLink n'a pas été trouvé sur votre distribution de Prestashop");
                }
            } catch {
                // The progress tracker's CancelCheck runs before the original exception is
                // rethrown.
                ctx.ProgressTraitment.CancelCheck();
                throw;
            }
        }

        /// <summary>
        /// The handler carries the fixed user name linkapi and the configured key as credentials;
        /// autoRedirect false is used only by the probe in Init.
        /// </summary>
        private HttpClient CreateWebClient(bool autoRedirect = true) {
            return new HttpClient(new HttpClientHandler {
                Credentials = new NetworkCredential("linkapi", Configuration._SpecificConfig.APIKey),
                AllowAutoRedirect = autoRedirect
            });
        }

        private HttpClient GetWebClient() {
            // Creates the shared client once and returns the same instance afterwards.
            return _WebClient ?? (_WebClient = CreateWebClient());
        }

        /// <summary>
        /// Only in debug mode, reads the response body, keeps the text between the body tags up to
        /// about 1000000 characters, masks script spans and logs status and body truncated to 10000
        /// characters.
        /// </summary>
        private void DebugResponse(ULog log, WebResponse response) {
            if (log.DebugMode) {
                var httpResponse = response as HttpWebResponse;
                if (httpResponse != null) {
                    var debugStr = new StringBuilder();
                    using (var reader = new StreamReader(httpResponse.GetResponseStream())) {
                        while (!reader.EndOfStream && debugStr.Length < 1000000) {
                            string l = reader.ReadLine();
                            // Reaching the body tag discards earlier lines and keeps what follows
                            // its closing angle bracket on that line.
                            if (l.Contains("<body")) {
                                debugStr.Clear();
                                int p = l.IndexOf("<body");
                                p = l.IndexOf(">", p);
                                if (p > 0)
                                    debugStr.Append(l.Substring(p + 1));
                            } else if (l.Contains("</body>")) {
                                debugStr.Append(l.Substring(0, l.IndexOf("</body>")));
                                break;
                            } else {
                                debugStr.AppendLine(l);
                            }
                        }
                    }

                    // Without single-line mode the pattern matches within one line, greedily from
                    // the first <script to the last </script> on that line.
                    var debugBody = new System.Text.RegularExpressions.Regex("<script(.*)</script>").Replace(debugStr.ToString(), "**beeep**");

                    log.Debug("Code réponse HTTP : {0}", (int)httpResponse.StatusCode);
                    log.Debug("Corps réponse HTTP : {0}", debugBody.Trunc(10000));
                }
            }
        }

        /// <summary>
        /// Sends a PUT with the stream when one is given, otherwise a GET, to _ModuleURL plus
        /// webServiceName, and returns the body text. An error reply with non-zero code throws and,
        /// not being an IOException, is not retried. An IOException reaching its catch is retried
        /// after a cancelable one-second pause until attempt nbTries, so nbTries 5 allows at most
        /// five attempts.
        /// </summary>
        private string SendToAPI(ContexteMetier ctx, string webServiceName, Stream processStream = null, string contentType = null, int nbTries = 5) {
            var httpClient = GetWebClient();
            var nbAttempts = 0;
            while (nbAttempts <= nbTries) {
                nbAttempts++;
                // The size is the whole number of kilobytes from integer division, so 12800 bytes
                // log as 12.00.
                using (ctx.Logs.Do("Envoi vers le serveur ({0:F02}ko - essai n°{1}/{2})", (processStream.Length / 1024), nbAttempts, nbTries)) {
                    ctx.ProgressTraitment.CancelCheck();
                    try {
                        ctx.ProgressTraitment.CreateCancelToken();
                        var task = new Func<Task<HttpResponseMessage>>(() => {
                            if (processStream != null) {
                                // Rewinding lets every attempt resend the full stream, so the
                                // stream must be seekable.
                                processStream.Seek(0, SeekOrigin.Begin);
                                var content = new StreamContent(processStream);
                                if (contentType != null) content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                                return httpClient.PutAsync(_ModuleURL + webServiceName, content, ctx.ProgressTraitment.CreateCancelToken());
                            } else {
                                return httpClient.GetAsync(_ModuleURL + webServiceName, HttpCompletionOption.ResponseContentRead, ctx.ProgressTraitment.CreateCancelToken());
                            }
                        })();
                        task.Wait();
                        var r = task.Result.Content.ReadAsStringAsync();
                        r.Wait();
                        // The body is checked for the error prefix before the status code, so a
                        // server error message is reported even with a non-success status.
                        if (r.Result.StartsWith("{\"error\":")) {
                            var e = SerializableJSON<LinkApiError>.LoadFromJSON(r.Result);
                            if (e.error != 0) {
                                nbAttempts = nbTries + 1;
                                throw new LException("Le serveur a renvoyé une erreur : {0} - {1}", e.error, e.msg);
                            }
                        }
                        // After the error check, a non-2xx status throws HttpRequestException,
                        // which falls to the general catch.
                        task.Result.EnsureSuccessStatusCode();
                        return r.Result;
                    } catch (IOException e) {
                        ctx.ProgressTraitment.CancelCheck();
                        if (nbAttempts >= nbTries)
                            throw new LException("trop d'erreur lors de l'envoi des informations au serveur", e);
                        else {
                            ctx.Logs.Warning(e, "erreur lors de l'envoi des informations au serveur, réessai");
                            ctx.ProgressTraitment.CancelableSleep(1000);
                        }
                    } catch {
                        ctx.ProgressTraitment.CancelCheck();
                        throw;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the dictionary with the checkpoints stored for the site, so any unsaved
        /// in-memory progress is dropped; for a repeated element name the later entry wins.
        /// </summary>
        private void LoadSyncInfos(ContexteMetier ctx) {
            _SyncInfos = new Dictionary<string, SyncInfo>();
            var si = "";
            ctx.SQLReader(string.Format("SELECT checkpoint FROM si_site WHERE no_si_site = {0}", Configuration.NoSite), r => {
                si = r.DataReader.GetString(0);
            });
            var sii = SerializableJSON<SyncInfo[]>.LoadFromJSON(si);
            if (sii != null)
                foreach (var e in sii) {
                    if (!_SyncInfos.ContainsKey(e.Elt))
                        _SyncInfos.Add(e.Elt, e); else _SyncInfos[e.Elt] = e;
                }
            // Keeping the loaded text lets SaveSyncInfos skip an update when nothing moved.
            _SyncInfosStr = si;
        }

        /// <summary>
        /// Returns the shared instance so Syncer updates reach the saved state; an unknown element
        /// gets a fixed early timestamp, which selects almost every row, and is registered so it
        /// gets saved.
        /// </summary>
        public SyncInfo GetSyncInfo(string element) {
            if (_SyncInfos.ContainsKey(element)) {
                return _SyncInfos[element];
            } else {
                var d = new SyncInfo {
                    Elt = element,
                    LM = "2000-01-01 00:00:00"
                };
                _SyncInfos.Add(d.Elt, d);
                return d;
            }
        }

        /// <summary>
        /// Serialises all checkpoints and queues an update of si_site.checkpoint only when the JSON
        /// differs from the last loaded or saved text; does nothing before any load.
        /// </summary>
        internal void SaveSyncInfos(ContexteMetier ctx) {
            if (_SyncInfos == null)
                return;

            var si = SerializableJSON<IEnumerable<SyncInfo>>.ToJSON(_SyncInfos.Values);
            if (si != _SyncInfosStr) {
                ctx.SendToReplicateur(new RepGestionBase.Replication.InstructionUpdate("si_site", new[] { new RepGestionBase.Replication.Field("checkpoint", si.ToString()) }, Configuration.NoSite.ToString()), RepPriorities.PriorityQuery);
                _SyncInfosStr = si;
            }
        }

        /// <summary>
        /// Removing an element makes the next GetSyncInfo return the early default, so that element
        /// is sent in full on the next run; the removal changes the JSON, so the save goes out.
        /// </summary>
        private void SetResyncElements(ContexteMetier ctx, params string[] elements) {
            if (_SyncInfos == null)
                LoadSyncInfos(ctx);
            foreach (var e in elements) {
                if (_SyncInfos.ContainsKey(e))
                    _SyncInfos.Remove(e);
            }
            SaveSyncInfos(ctx);
        }

        /// <summary>
        /// Decides per configured level whether it is used across the rows, each row holding one
        /// value per level. Toujours marks a level used when any row's value is not 0x4000.
        /// Automatique marks it used when the rows do not all share one value: [1,5] and [2,5] give
        /// true for level 0 and false for level 1. Any other mode marks it used when two rows match
        /// on all other levels: for level 1, [1,5] and [1,6] both give key "1;", so it is true.
        /// Empty data leaves all false.
        /// </summary>
        public bool[] LevelsUses(List<long[]> data) {
            var config = Configuration._SpecificConfig;
            var uses = new bool[config.ParametrageNiveaux.Length];
            if (data.Count > 0) {
                for (int i = 0; i < uses.Length; i++) {
                    if (config.ParametrageNiveaux[i] != PrestaShopNiveauDetail.Toujours) {
                        // This value is replaced in both branches below.
                        uses[i] = (config.ParametrageNiveaux[i] == PrestaShopNiveauDetail.Automatique);
                        if (config.ParametrageNiveaux[i] == PrestaShopNiveauDetail.Automatique) {
                            var hasDifferentIndexes = false;
                            var prevIndex = data[0][i];
                            foreach (var f in data) {
                                if (f[i] != prevIndex) {
                                    hasDifferentIndexes = true;
                                    break;
                                }
                                prevIndex = f[i];
                            }
                            uses[i] = hasDifferentIndexes;
                        } else {
                            var combinationList = new Dictionary<string, int>();
                            var doublonFound = false;
                            foreach (var f in data) {
                                var tmpKeyBuilder = new StringBuilder();
                                // The key joins every level except i with ";", so a duplicate key
                                // means level i alone tells those rows apart.
                                for (int j = 0; j < uses.Length; j++) {
                                    if (j != i) {
                                        tmpKeyBuilder.Append(f[j].ToString());
                                        tmpKeyBuilder.Append(";");
                                    }
                                }
                                var tmpKey = tmpKeyBuilder.ToString();
                                if (combinationList.ContainsKey(tmpKey)) {
                                    doublonFound = true;
                                    break;
                                }
                                combinationList.Add(tmpKey, 1);
                            }
                            uses[i] = doublonFound;
                        }
                    } else {
                        uses[i] = false;
                        foreach (var f in data) {
                            if (f[i] != 0x4000) {
                                uses[i] = true;
                                break;
                            }
                        }
                    }
                }
            }
            return uses;
        }

        /// <summary>
        /// Reads a column by name through GetOrdinal, throwing when the name is not in the result
        /// set.
        /// </summary>
        internal static object GetValue(IDataReader dataReader, string name) {
            return dataReader.GetValue(dataReader.GetOrdinal(name));
        }

        internal static string GetString(IDataReader dataReader, string name) {
            return dataReader.GetString(dataReader.GetOrdinal(name));
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, untrimmed; otherwise an empty
        /// string.
        /// </summary>
        internal static String FirstNotNull(params string[] str) {
            if (str == null)
                return "";
            foreach (var r in str) {
                if ((r != null) && (r.Trim() != ""))
                    return r;
            }
            return "";
        }

        /// <summary>
        /// Reads the named columns in priority order; with ("sim_libelle", "m_nom") and a blank
        /// sim_libelle the m_nom value is returned.
        /// </summary>
        internal static String FirstNotNull(IDataReader dataReader, params string[] str) {
            if (str == null)
                return "";
            foreach (var r in str) {
                var v = dataReader.GetString(dataReader.GetOrdinal(r));
                if ((v != null) && (v.Trim() != ""))
                    return v;
            }
            return "";
        }

        /// <summary>
        /// Needs a successful Init, since compression follows the server's zip flag. Each run
        /// reloads checkpoints, writes the document, sends photos, enqueues the document and saves
        /// checkpoints only after the enqueue returned without throwing. In debug mode the document
        /// goes to a kept temp file; otherwise TmpStream is created with the upload cap.
        /// </summary>
        private void Execute(ContexteMetier ctx, string infoStr, ExecuteOnStreamDelegate callback) {
            using (ctx.Logs.Do(infoStr)) {
                var compress = _PolarisLinkVersion.api_supportzip;

                LoadSyncInfos(ctx);

                Stream memStream;

                if (ctx.Logs.DebugMode) {
                    var f = ctx.GetTempFilename();
                    ctx.Logs.Debug("Fichier transmis à Prestashop : {0}", f);
                    memStream = File.Open(f, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                } else {
                    memStream = TmpStream.CreateWith(_LinkApiMaxUploadSize);
                }

                using (memStream) {
                    var args = new ExecuteOnStreamArgs();
                    args.ctx = ctx;

                    using (var l = ctx.Logs.Do("Préparation")) {
                        var xmlSetting = new XmlWriterSettings { Encoding = new UTF8Encoding(false), IndentChars = "\t", Indent = true, CloseOutput = true };
                        // The writer and any GZipStream are disposed before upload so the gzip
                        // footer is written, while memStream is still read afterwards through the
                        // wrapper.
                        using (var xmlOutput = compress ? XmlWriter.Create(new GZipStream(new NonClosingStream(memStream), CompressionMode.Compress), xmlSetting) : XmlWriter.Create(new NonClosingStream(memStream), xmlSetting)) {
                            args.xmlOutput = xmlOutput;
                            xmlOutput.WriteStartDocument();
                            xmlOutput.WriteStartElement("import");

                            // The callback writes its elements inside the import root element.
                            callback(args);

                            xmlOutput.WriteEndElement();
                            xmlOutput.Flush();
                        }
                        memStream.Flush();
                    } // l

                    // Photos are handled in batches of 1000, so 2500 ids give 1000, 1000 and 500.
                    // Each batch's md5-size tags are sent to photoInfo, and every id the server
                    // reports with the same tag is dropped. The rest are read as base64 and
                    // uploaded one by one with storePhoto.
                    if (args.photosManager.NbPhotos > 0) {
                        using (var l = ctx.Logs.Do("Envoi des photos")) {
                            var photoList = new Queue<ulong>(args.photosManager.Photos);
                            var curNbPhotos = 0;
                            var totalNbPhotos = args.photosManager.NbPhotos;
                            while (photoList.Count > 0) {
                                var limitedPhotoList = new List<ulong>();
                                while (limitedPhotoList.Count < 1000 && photoList.Count > 0)
                                    limitedPhotoList.Add(photoList.Dequeue());
                                if (limitedPhotoList.Count > 0) {
                                    var eTags = new Dictionary<ulong, string>();
                                    ctx.SQLReader(string.Format("SELECT no_photo, CONCAT(md5, '-', size::varchar) FROM photo WHERE no_photo IN ({0})", StringSQL.GenerationIN(limitedPhotoList)), row => {
                                        eTags.Add(Convert.ToUInt64(row.DataReader.GetString(0)), row.DataReader.GetString(1));
                                    });
                                    using (MemoryStream memStream2 = new MemoryStream()) {
                                        // The request is gzip-compressed only when the server
                                        // supports it and the batch exceeds 100 ids.
                                        var compressRes = compress && (limitedPhotoList.Count > 100);
                                        using (var tmpPhotosWriter = new NonClosableStreamWriter(compressRes ? new GZipStream(new NonClosingStream(memStream2), CompressionMode.Compress) : (Stream)memStream2)) {
                                            tmpPhotosWriter.Write(args.photosManager.GetPhotoList());
                                        }
                                        foreach (var resePhoto in SerializableJSON<LinkApiPhotosResponse[]>.LoadFromJSON(SendToAPI(ctx, "photoInfo", memStream2, compressRes ? "application/gzip" : "text/plain"))) {
                                            // A matching tag means the server already holds that
                                            // version, so the photo counts as done and is not
                                            // resent.
                                            if (eTags.ContainsKey(resePhoto.id_polaris) && eTags[resePhoto.id_polaris] == resePhoto.etag) {
                                                curNbPhotos++;
                                                eTags.Remove(resePhoto.id_polaris);
                                            }
                                        }
                                    }
                                    foreach (var p in eTags) {
                                        curNbPhotos++;
                                        Stream photoData = null;
                                        ctx.Logs.DoStep("Envoi de photo ({0}/{1})", curNbPhotos, totalNbPhotos);
                                        // Photo bytes are stored as base64 text; an empty value
                                        // sends nothing, though the counter still advanced.
                                        ctx.SQLReader(string.Format("SELECT data FROM photo WHERE no_photo = {0}", p.Key), row => {
                                            var data = row.DataReader.GetString(0);
                                            if (data != null && data != "")
                                                photoData = new MemoryStream(Convert.FromBase64String(data));
                                        });
                                        if (photoData != null) {
                                            ctx.Logs.DoStep("Envoi de photo ({0}/{1})", curNbPhotos, totalNbPhotos);
                                            SendToAPI(ctx, string.Format("storePhoto&id={0}&etag={1}", p.Key, p.Value), photoData);
                                        }
                                    }
                                }
                            } // while
                        } // using
                    }

                    // The document is sent after the photo uploads, and checkpoints are saved only
                    // when that call returns.
                    using (var l = ctx.Logs.Do("Envoi des données au serveur")) {
                        SendToAPI(ctx, "enqueue", memStream, compress ? "application/gzip" : "application/xml");
                        SaveSyncInfos(ctx);
                    } // l
                } // using
            } // ulog
        } // fn

        /// <summary>
        /// Returns a SELECT DISTINCT of the given field over reference-store articles with a
        /// positive pva, published for the site, with a valid size label and no quarantined row in
        /// the hierarchy; callers use it as an IN subquery. Because the hierarchy and si_critmod
        /// are LEFT JOINed yet tested with =, a missing joined row makes the test NULL and excludes
        /// the article.
        /// </summary>
        private string GetSQLPublishedProducts(string sqlFieldSelect = "critmod.no_critmod", string sqlWhere = null, string leftJoinAdd = null) {
            var sqlQuery = string.Format(@"SELECT DISTINCT {0} 
                    FROM article 
                    LEFT JOIN critmod ON (critmod.no_critmod = article.no_critmod)
                    LEFT JOIN modele ON (modele.no_modele = critmod.no_modele)
                    LEFT JOIN si_critmod ON (si_critmod.no_critmod = critmod.no_critmod AND si_critmod.no_si_site = {1})
                    LEFT JOIN libtaille ON (libtaille.no_libtaille = article.no_libtaille)
                    LEFT JOIN sous_famille ON (sous_famille.no_sous_famille = modele.no_sous_famille)
                    LEFT JOIN famille ON (famille.no_famille = sous_famille.no_famille)
                    LEFT JOIN rayon ON (rayon.no_rayon = famille.no_rayon)
                    LEFT JOIN categorie1 ON (categorie1.no_categorie1 = modele.no_categorie1)
                    LEFT JOIN categorie2 ON (categorie2.no_categorie2 = modele.no_categorie2)
                    LEFT JOIN categorie3 ON (categorie3.no_categorie3 = modele.no_categorie3)
                    LEFT JOIN categorie4 ON (categorie4.no_categorie4 = modele.no_categorie4)
                    {3}
                    WHERE
                        article.quarantaine = 0 AND critmod.quarantaine = 0 AND modele.quarantaine = 0 AND si_critmod.published > 0 AND
                        libtaille.quarantaine = 0 AND libtaille.libelle <> '.' AND libtaille.libelle <> '' AND
                        article.no_magasin = {2} AND article.pva > 0 AND
                        sous_famille.quarantaine = 0 AND famille.quarantaine = 0 AND rayon.quarantaine = 0 AND
                        categorie1.quarantaine = 0 AND categorie2.quarantaine = 0 AND categorie3.quarantaine = 0 AND categorie4.quarantaine = 0                        
                    ", sqlFieldSelect, Configuration.NoSite, Configuration.NoMagasinRef, leftJoinAdd);
            // The extra filter is ANDed in parentheses; leftJoinAdd goes before WHERE.
            if (sqlWhere != null)
                sqlQuery = sqlQuery + " AND (" + sqlWhere + ")";
            return sqlQuery;
        }
    }
}
