/*
 * Keeps a retail back office in step with a remote marketplace web module over HTTP. The
 * constructor logs in once, and every network method reuses that cookie-carrying client; while it
 * is null, those methods return at once. Inbound, marketplace orders become sales tickets in local
 * sale days, and downloaded catalog or supplier-order CSV files go through the import classes.
 * Outbound, it pushes stock lines and store and company details, and it writes a local CSV of the
 * current month's supplier-order articles. Network failures go through ErrorWeb, which logs the
 * server response bodies and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NetworkLayer.Utilitaires;
using TemplateObjet;
using TemplateObjet.API;
using LoadResources;
using System.Net;
using System.Web;
using RepGestionBase;
using RepGestionSQL;
using RepCommon;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.Globalization;

using logger;
using mellaNia.Importateur;
using RepMetier;
using norteRo;
using ralrifen_Ventes;

namespace galreTo
{
    /// <summary>
    /// Each instance is bound to one AdherentSync configuration (URL, credentials, store list,
    /// till, payment and article numbers) and to the web session opened in its constructor.
    /// </summary>
    public class MarketPlace
    {
        #region class ...
        /// <summary>
        /// Store record as read from and sent to the marketplace; every field is an optional
        /// string, and with EmitDefaultValue false a null field is left out when the object is
        /// written.
        /// </summary>
        [DataContract]
        public class magasin
        {
            /// <summary>
            /// The same optional DataMember setup is used on every field of these contracts, so
            /// JSON that lacks a key still deserializes and that field stays at its default.
            /// </summary>
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_externe;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string nom;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string mail;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string telephone;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string societe_id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adherent_code;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adherent_nom;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string active;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adr_ident;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adresse1;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adresse2;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adresse3;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_postal;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string ville;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pays;
        }

        /// <summary>
        /// Search response envelope for stores: the paging fields are strings, and the calling code
        /// reads only results.
        /// </summary>
        [DataContract]
        public class RecherMagasin
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string page;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pages;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string rows;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public List<magasin> results = new List<magasin>();
        }
        
        /// <summary>
        /// Company record used by the company search and update calls; siret is filled from the
        /// local database before an update is sent.
        /// </summary>
        [DataContract]
        public class societe
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_adherent;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string nom;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string mail;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string telephone;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_adherent;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string nom_groupe_adherent;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string active;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adr_ident;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adresse1;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adresse2;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adresse3;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_postal;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string ville;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pays;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string siret;
        }

        /// <summary>
        /// Search response envelope for companies; GestionMagasin requires results to hold exactly
        /// one entry.
        /// </summary>
        [DataContract]
        public class RecherSociete
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string page;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pages;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string rows;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public List<societe> results = new List<societe>();
        }

        /// <summary>
        /// One order line: EAN barcode, quantity and prices as the marketplace sends them.
        /// </summary>
        [DataContract]
        public class detail
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_ean;
            /// <summary>
            /// Nullable because the key may be missing; ImportationCommande reads qte.Value, so
            /// every imported line needs a quantity.
            /// </summary>
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? qte;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string marque;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string designation;
            /// <summary>
            /// Unit price incl. tax as a string; ImportationCommande parses it with the invariant
            /// culture, so the decimal separator must be a dot.
            /// </summary>
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pvuttc;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pvttc;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pvht;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string stock_magasin;
        }

        /// <summary>
        /// Marketplace order header. ImportationCommande uses id, code_magasin, date, total and
        /// details; the other fields are deserialized but not read here.
        /// </summary>
        [DataContract]
        public class vente
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string reference;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string total;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string quantite;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string date;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string date_modif;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string date_max;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_client;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string client_prenom;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string client_nom;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string client_mail;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string statut;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string archivee;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string type_livraison;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string numero_colis;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string paiement_debite;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string facturee;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string exportee;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_parente;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_facture;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_magasin;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_magasin;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_societe;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_adherent;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string en_alerte;
            /// <summary>
            /// Lines of the order, filled only when the search asks for details=1.
            /// </summary>
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public List<detail> details = new List<detail>();
        }

        /// <summary>
        /// Search response envelope for orders, shared by GetCommandes and CountCommandesEnCours.
        /// </summary>
        [DataContract]
        public class RecherCommande
        {
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string page;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pages;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string rows;
            [DataMember(EmitDefaultValue = false, IsRequired = false)]
            public List<vente> results = new List<vente>();
        }

        #endregion

        /// <summary>
        /// Logger given to the constructor; also carries the audit channel used when orders are
        /// imported.
        /// </summary>
        ULog _ULog = null;
        /// <summary>
        /// Logged-in web client holding the session cookie. Null means the login failed, and each
        /// network method checks it before doing anything.
        /// </summary>
        CookieAwareWebClient _CookieAwareWebClient = null;
        /// <summary>
        /// Synchronisation settings for one member: base URL, credentials, store numbers, till,
        /// salesperson, payment mode, shipping article and import parameter set.
        /// </summary>
        AdherentSync _AdherentSync = null;

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. l'avenue
        /// becomes l''avenue; null is passed through unchanged.
        /// </summary>
        static string EchapSQL(string valeur)
        {
            return valeur == null ? null : valeur.Replace("'", "''");
        }

        /// <summary>
        /// Writes a semicolon-separated UTF-8 CSV of the articles ordered from or delivered by
        /// suppliers during the current calendar month, and returns the file path. Nothing is sent
        /// over the network.
        /// </summary>
        public string SetCdeFour(ContexteReplicateur ContexteMetier)
        {
            // The first SELECT of literals yields the header row, and the UNION ALL branch yields
            // one row per distinct article. Gencod is the smallest upper-cased code of type 1 for
            // the article's size and model-criterion pair, or an empty string if there is none. PA
            // and PV are multiplied by 100 and truncated, e.g. 12.345 gives 1234. Only articles
            // with a real size label qualify, and each must have an order line with a non-zero
            // quantity still ordered or a movement delivering more than zero within the period.
            string req =
@"SELECT 'Gencod','Code modele' as code_modele,'Niveau1' as niv1,'Niveau2' as niv2, 'Niveau3' as niv3, 'Niveau4' as niv4,'Code RFS','Sous-famille','Collection du modele','Saison','Marque' as marque,'Taille','PA','PV','Categorie1','Categorie2','Categorie3','Categorie4'


UNION ALL

(SELECT distinct (SELECT COALESCE(MIN(UPPER(___c.code)), '')

    FROM critcode ___cc

    LEFT JOIN code ___c ON ___c.no_code = ___cc.no_code

    WHERE ___cc.no_critmod = a.no_critmod AND ___cc.no_libtaille = a.no_libtaille AND ___c.type = 1 AND ___c.code IS NOT NULL),
code_modele,
n1.libelle,
n2.libelle,
n3.libelle,
n4.libelle,
sf.code_rfs,
sf.libelle,
cl.libelle,
sa.libelle,
ma.nom,
lt.libelle,
trunc(a.pa_hc * 100)::text,
trunc(a.pva * 100)::text ,
c1.libelle,
c2.libelle,
c3.libelle,
c4.libelle

FROM article as a
LEFT JOIN critmod AS c USING(no_critmod)
LEFT JOIN saison AS sa USING(no_saison)
LEFT JOIN modele AS m USING(no_modele)
LEFT JOIN marque AS ma USING(no_marque)
LEFT JOIN libtaille AS lt USING(no_libtaille)
LEFT JOIN niveau1 AS n1 USING(no_niveau1)
LEFT JOIN niveau2 AS n2 USING(no_niveau2)
LEFT JOIN niveau3 AS n3 USING(no_niveau3)
LEFT JOIN niveau4 AS n4 USING(no_niveau4)
LEFT JOIN categorie1 AS c1 USING(no_categorie1)
LEFT JOIN categorie2 AS c2 USING(no_categorie2)
LEFT JOIN categorie3 AS c3 USING(no_categorie3)
LEFT JOIN categorie4 AS c4 USING(no_categorie4)
LEFT JOIN sous_famille AS sf USING(no_sous_famille)
LEFT JOIN collection AS cl USING(no_collection)

WHERE(lt.libelle <> '.' and lt.libelle <> '') and (
no_article IN(SELECT no_article FROM detcde as dc LEFT JOIN ligcde USING(no_ligcde)
LEFT JOIN entcde as e USING(no_entcde) WHERE  (dc.qt_cde - dc.qt_ann) <> 0 and e.date_ent >= '{0}' and e.date_ent < '{1}')
or no_article IN(SELECT no_article FROM detmvt as dm LEFT JOIN ligmvt USING(no_ligmvt)
LEFT JOIN entmvt as e USING(no_entmvt ) WHERE (dm.qt_liv > 0) and e.date_ent >= '{0}' and e.date_ent < '{1}' and e.flag_type < 64))
ORDER BY ma.nom, code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle)";

            // A per-member working folder. It is emptied by deleting and recreating it, so files
            // from earlier runs never mix with the new export.
            string pathtmp = ContexteMetier.Daemon.Config.TmpPath + "Export-Cde" + _AdherentSync.Code_Adherent;
            if (Directory.Exists(pathtmp))
            {
                DirectoryInfo di = new DirectoryInfo(pathtmp);
                _ULog.Info(LoadResources.LoadPack.StringFormat("Suppression des fichiers temporaires dans le dossier {0}", pathtmp));
                IOPlus.DeleteDossier(pathtmp);
                Directory.CreateDirectory(pathtmp);
            }
            else
            {
                Directory.CreateDirectory(pathtmp);
                _ULog.Info(LoadResources.LoadPack.StringFormat("Création du dossier {0}", pathtmp));
            }

            // The period runs from day 1 of the current month up to, but not including, day 1 of
            // the next month. AddMonths(1) rolls December over into January of the next year.
            DateTime to = DateTime.Now;
            DateTime fr = new DateTime(to.Year, to.Month, 1);

            // Month and day are not zero-padded, so the 5th of month 3 gives a name ending in
            // -3-5.csv.
            string csv = pathtmp + string.Format("/CDEFourn-{0}-{1}-{2}-{3}.csv", _AdherentSync.Code_Adherent, to.Year, to.Month, to.Day);

            // The false argument overwrites any file with the same name, so a second run on the
            // same day replaces the earlier export.
            StreamWriter file = new StreamWriter(csv, false, Encoding.UTF8);
            try
            {
                // The two placeholders {0} and {1} appear in both subqueries, so order lines and
                // stock movements are filtered on the same period.
                ContexteMetier.SQLReader(string.Format(req, StringSQL.FormatSQLDate(fr), StringSQL.FormatSQLDate(fr.AddMonths(1))), (data) =>
                {
                    // Text columns are wrapped in double quotes and trimmed. Columns 12 and 13
                    // (PA, PV) are written unquoted, which is why the separators around them
                    // differ.
                    StringBuilder ligne = new StringBuilder();
                    ligne.Append("\"");
                    ligne.Append((data.DataReader.GetString(0) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(1) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(2) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(3) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(4) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(5) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(6) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(7) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(8) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(9) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(10) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(11) ?? "").Trim());
                    ligne.Append("\";");
                    ligne.Append((data.DataReader.GetString(12) ?? "").Trim());
                    ligne.Append(";");
                    ligne.Append((data.DataReader.GetString(13) ?? "").Trim());
                    ligne.Append(";\"");
                    ligne.Append((data.DataReader.GetString(14) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(15) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(16) ?? "").Trim());
                    ligne.Append("\";\"");
                    ligne.Append((data.DataReader.GetString(17) ?? "").Trim());
                    ligne.Append("\"");

                    file.WriteLine(ligne);
                });
            }
            finally
            {
                // Closing in finally releases the file handle even when the query throws; a failed
                // run can leave a partly written file at the returned path.
                file.Close();
            }
            
            return csv;
        }

        /// <summary>
        /// Downloads the marketplace's supplier-order file for changes since date_modif and imports
        /// categories, models and then a supplier order for store No_Magain from that same file.
        /// </summary>
        public void GetCdeFour(ContexteReplicateur ContexteMetier, DateTime date_modif, long No_Magain)
        {
            if(_CookieAwareWebClient == null)
                return;

            // The query string carries the modification date in the same SQL date format used for
            // the local queries, URL-encoded.
            string url = GetURLWork() + "api_ReferencierCommandesFourn";

            url += string.Format("?date_modif={0}", HttpUtility.UrlEncode(StringSQL.FormatSQLDate(date_modif)));

            try
            {
                // Same import-{member} folder as GetReferencier, so either method removes the
                // other's downloaded file.
                string pathtmp = ContexteMetier.Daemon.Config.TmpPath + "import-" + _AdherentSync.Code_Adherent;
                if (Directory.Exists(pathtmp))
                {
                    DirectoryInfo di = new DirectoryInfo(pathtmp);
                    _ULog.Info(LoadResources.LoadPack.StringFormat("Suppression des fichiers temporaires dans le dossier {0}", pathtmp));
                    IOPlus.DeleteDossier(pathtmp);
                    Directory.CreateDirectory(pathtmp);
                }
                else
                {
                    Directory.CreateDirectory(pathtmp);
                    _ULog.Info(LoadResources.LoadPack.StringFormat("Création du dossier {0}", pathtmp));
                }

                // le format csv de jalrelix n'est pas équivalent au fichier de référencier
                string csv = pathtmp + "/jalrelix.csv";
                // Any HTTP failure here lands in the catch below; nothing has been imported yet at
                // that point.
                _CookieAwareWebClient.DownloadFile(url, csv);

                // Picks the collection for imported models. First choice is the earliest
                // collection starting today or later; the reader callback keeps only the first
                // row, which the ORDER BY makes the earliest.
                long no_collection = 0;
                ContexteMetier.SQLReader(string.Format("SELECT no_collection FROM collection WHERE date_debut >= '{0}' ORDER BY date_debut", StringSQL.FormatSQLDate(DateTime.Now)), (data) =>
                {
                    if (no_collection == 0)
                        no_collection = data.DataReader.GetInt64(0);
                });

                // If no upcoming collection exists, the fallback is the collection with the latest
                // start date.
                if (no_collection == 0)
                {
                    ContexteMetier.SQLReader(string.Format("SELECT no_collection FROM collection WHERE date_debut = (SELECT MAX(date_debut) FROM collection)", StringSQL.FormatSQLDate(DateTime.Now)), (data) =>
                    {
                        if (no_collection == 0)
                            no_collection = data.DataReader.GetInt64(0);
                    });
                }

                // Last resort is the configured default collection, converted to a number; this
                // throws if the setting is not numeric.
                if (no_collection == 0)
                    no_collection = Convert.ToInt64(ContexteMetier.UserParams.LocalComportement.CollectionDefaut);
				
                // Import engine bound to the member's import parameter set; its OptionImp drives
                // every importer below.
                mellaNia.Utilitaire.IEReplicateur IE = new mellaNia.Utilitaire.IEReplicateur(ContexteMetier.ProgressTraitment, ContexteMetier.SqlConnection, ContexteMetier.RepEnvironment, _AdherentSync.No_Param_Referencier);

                // Each category level is imported only when its separator option is set to
                // semicolon; the other levels are skipped.
                if ((mellaNia.Common.TSeparateur)IE.OptionImp[mellaNia.Common.TImp.Categorie1][mellaNia.Common.OptionImportion.Longueur].Donnee == mellaNia.Common.TSeparateur.PointVirgule)
                    new ICategorie1(IE, ContexteMetier.UserParams, IE.OptionImp, _AdherentSync.No_Param_Referencier).Importer(csv, ContexteMetier.ProgressTraitment);
                if ((mellaNia.Common.TSeparateur)IE.OptionImp[mellaNia.Common.TImp.Categorie2][mellaNia.Common.OptionImportion.Longueur].Donnee == mellaNia.Common.TSeparateur.PointVirgule)
                    new ICategorie2(IE, ContexteMetier.UserParams, IE.OptionImp, _AdherentSync.No_Param_Referencier).Importer(csv, ContexteMetier.ProgressTraitment);
                if ((mellaNia.Common.TSeparateur)IE.OptionImp[mellaNia.Common.TImp.Categorie3][mellaNia.Common.OptionImportion.Longueur].Donnee == mellaNia.Common.TSeparateur.PointVirgule)
                    new ICategorie3(IE, ContexteMetier.UserParams, IE.OptionImp, _AdherentSync.No_Param_Referencier).Importer(csv, ContexteMetier.ProgressTraitment);
                if ((mellaNia.Common.TSeparateur)IE.OptionImp[mellaNia.Common.TImp.Categorie4][mellaNia.Common.OptionImportion.Longueur].Donnee == mellaNia.Common.TSeparateur.PointVirgule)
                    new ICategorie4(IE, ContexteMetier.UserParams, IE.OptionImp, _AdherentSync.No_Param_Referencier).Importer(csv, ContexteMetier.ProgressTraitment);

                // Models are imported before the order, from the same file, into the chosen
                // collection and the member's stores.
                new IModele(IE, ContexteMetier.UserParams, IE.OptionImp, _AdherentSync.No_Param_Referencier, no_collection.ToString(), "", "32768", _AdherentSync.Magasins, false, "16384").Importer(csv, ContexteMetier.ProgressTraitment);
                // The order is created for store No_Magain with today's date passed in both date
                // arguments and the type for supplier orders.
                new ICommande(IE, ContexteMetier.UserParams, IE.OptionImp, _AdherentSync.No_Param_Referencier, no_collection.ToString(), "", No_Magain.ToString(), 
                    DateTime.Now.Date, 1, DateTime.Now.Date, TypeCde.OuvrirAuxFourns, false, "16384").Importer(csv, ContexteMetier.ProgressTraitment);
            }
            catch (Exception ex)
            {
                // ErrorWeb logs and then rethrows, so the caller still sees the failure.
                ErrorWeb(ex, "Erreur de téléchargement du référencier");
            }

        }

        /// <summary>
        /// Fetches the orders not yet exported whose status is one of the three listed, with their
        /// lines. Returns null when there is no session or the response does not deserialize.
        /// </summary>
        List<vente> GetCommandes()
        {
            if (_CookieAwareWebClient == null)
                return null;

            string url = GetURLWork() + "api_RechercheCommande";

            // Filter values are sent as operator expressions ("=0", a bracketed list of "= STATUS"
            // items) and URL-encoded as whole values.
            url += string.Format("?filtreExportee={0}&filtreStatut={1}&details=1", HttpUtility.UrlEncode("=0"), HttpUtility.UrlEncode("[= EN_ATTENTE_EXP,= ENVOYEE,= RECUE]"));
            try
            {
                // The response stream is disposed after deserialization; results holds only the
                // entries of this one response.
                using (Stream data = _CookieAwareWebClient.OpenRead(url))
                {
                    DataContractJsonSerializer rec = new DataContractJsonSerializer(typeof(RecherCommande));
                    RecherCommande search = rec.ReadObject(data) as RecherCommande;
                    if (search != null)
                        return search.results;
                }
                return null;
            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur de lecture des commandes");
                return null;
            }
        }

        /// <summary>
        /// Counts orders in the three listed statuses without fetching lines (details=0). Returns
        /// null when no session can be opened or the response does not deserialize.
        /// </summary>
        public int? CountCommandesEnCours()
        {
            // Unlike the other network methods, this one retries the login when the constructor's
            // attempt failed.
            if (_CookieAwareWebClient == null)
                _CookieAwareWebClient = Connexion();
            if (_CookieAwareWebClient == null)
                return null;

            string url = GetURLWork() + "api_RechercheCommande";

            url += string.Format("?filtreStatut={0}&details=0", HttpUtility.UrlEncode("[=PROPOSEE,=OUVERTE_A_TOUS,=PRISE_EN_CHARGE]"));
            try
            {
                using (Stream data = _CookieAwareWebClient.OpenRead(url))
                {
                    DataContractJsonSerializer rec = new DataContractJsonSerializer(typeof(RecherCommande));
                    RecherCommande search = rec.ReadObject(data) as RecherCommande;
                    if (search != null)
                        return search.results.Count;
                }
                return null;
            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur de lecture des commandes dans le coutage");
                return null;
            }
        }

        /// <summary>
        /// Tells the marketplace that order id_commande has been imported. A reply containing "ok"
        /// in any letter case counts as success; any other reply is logged as an error.
        /// </summary>
        void ImportationCdeOk(string id_commande)
        {
            if (_CookieAwareWebClient == null)
                return;

            string url = GetURLWork() + "api_ImportationCdeOk";

            url += string.Format("?id_commande={0}", HttpUtility.UrlEncode(id_commande));

            // The audit entry is written before the request, so it is recorded even when the
            // acknowledgement fails.
            _ULog.NF525.Audit140_ImportationDonnees(LoadPack.StringFormat("Importation vente Jalrelix ID : {0}", id_commande));
            try
            {
                string reponse = _CookieAwareWebClient.DownloadString(url);
                if (reponse.ToLower().Contains("ok"))
                    return;
                _ULog.Error("Erreur inpossible de valide une commande : {0}", reponse);
            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur inpossible de valide une commande");
            }
        }

        /// <summary>
        /// Turns each pending marketplace order into a debit ticket in the matching store's sale
        /// day for the configured till, then acknowledges it. Orders skipped for a closed day, an
        /// unknown store, a missing barcode or an unknown reference are not acknowledged.
        /// </summary>
        public void ImportationCommande(ContexteReplicateur ContexteMetier)
        {
            if (_CookieAwareWebClient == null)
                return;

            // A null list means no session or an unreadable response; an empty list is only
            // logged.
            var ventes = GetCommandes();
            if (ventes == null)
                return;
            if (ventes.Count < 1)
            {
                _ULog.Info("aucune commande client internet trouvée ");
                return;
            }

            foreach (var vente in ventes)
            {
                // vérifie existance journée de vente
                long? no_entvte = null;
                bool cloturee = false;
                // Looks up the sale day for this store code, till and order date. If a row is
                // found, its number is kept and its closed flag is read.
                ContexteMetier.SQLReader(
                    string.Format("SELECT no_entvte, cloture FROM entvte LEFT JOIN magasin as m USING(no_magasin) WHERE m.code_magasin = '{0}' AND caisse = '{1}' AND date_vte = '{2}'",
                        EchapSQL(vente.code_magasin), _AdherentSync.Caisse, EchapSQL(vente.date)),
                        (data =>
                        {
                            no_entvte = data.DataReader.GetInt64(0);
                            if (cloturee = data.DataReader.GetBoolean(1))
                                _ULog.Error(LoadPack.StringFormat("Journée de vente du {0:d} du magasin {1} de la caisse {2} est clôturée ", StringSQL.FromSQLDateTime(vente.date),
                                    vente.code_magasin, _AdherentSync.Caisse));
                        }));
                // A closed sale day cannot take the ticket, so the order is left unacknowledged.
                if (cloturee)
                    continue;


                // récupération des informations (code magasin, no_pays)
                long? no_magasin = null;
                // The store number is needed only to create a sale day; no_pays is selected but
                // not read.
                ContexteMetier.SQLReader(
                    string.Format("SELECT no_magasin, no_pays FROM magasin as m WHERE m.code_magasin = '{0}'",
                        EchapSQL(vente.code_magasin)),
                        (data =>
                        {
                            no_magasin = data.DataReader.GetInt64(0);
                        }));

               // The order date string is parsed once here and used as the date of a new sale day.
               DateTime d_vente = StringSQL.FromSQLDateTime(vente.date);

                // création de la journée de vente
                MetierJourneeVente detObj = null;
                // With no sale day yet, one is created and saved straight away, so its number
                // exists before the ticket is added.
                if (no_entvte == null)
                {
                    // Without a local store matching code_magasin, no sale day can be created and
                    // the order is skipped.
                    if(no_magasin == null)
                    {
                        _ULog.Error(LoadPack.StringFormat("Le code magasin {0} est inconnue ", vente.code_magasin));
                        continue;
                    }

                    detObj = MetierJourneeVente.CreateMetierJourneeVente(ContexteMetier, d_vente, (long)no_magasin, (short)_AdherentSync.Caisse, true, true, false);
                    detObj.SetEntVteLibelle(LoadResources.LoadPack.Translate("Importation des ventes MarketPlace"));
                    detObj.Sauvegarde(ContexteMetier, true);
                    no_entvte = detObj.GetEntVteNoEntVte();
                }
                else
                {
                    // An existing, open sale day is loaded so the ticket can be added to it.
                    detObj = MetierJourneeVente.LoadEntVte(ContexteMetier, (long)no_entvte, true, true);
                }

                // Duplicate guard: a ticket whose tag ends with ": " plus the order id already
                // exists. With id 42 the tag written below is "MarketPlace : 42", and it matches
                // LIKE '%: 42'.
                long? no_ligvte = null;

                // vérifie si un ticket n'est pas déjà affecté à cette vente
                ContexteMetier.SQLReader(
                    string.Format("SELECT no_ligvte FROM ligvte WHERE tag like '%: {0}'",
                        EchapSQL(vente.id)),
                        (data =>
                        {
                            no_ligvte = data.DataReader.GetInt64(0);
                        }));

                // If a matching ticket is found, no new ticket is built, but the order is still
                // acknowledged below.
                if(no_ligvte == null)
                {                    
                    // New debit ticket under the configured salesperson; the tag is what the
                    // duplicate guard above searches for.
                    MetierDebit det = detObj.CreateDebit(ContexteMetier, _AdherentSync.No_Vendeur);
                    det.SetLigVteTag(string.Format("MarketPlace : {0}", vente.id));

                    bool detail_in_error = false;
                    decimal total_debit = 0;
                    // Lines are added in order. The first failing line stops the loop and the
                    // whole order is skipped without saving the ticket.
                    foreach (var detail in vente.details)
                    {
                        // Only an empty barcode is checked here; a null code_ean goes on to
                        // AddDetail.
                        if (detail.code_ean == "")
                        {
                            _ULog.Error("Impossible d'importer le commande : {0}, une référence n'a pas de code barre", vente.id);
                            detail_in_error = true;
                            break;
                        }

                        // Adds the article by EAN with the order quantity and unit price incl.
                        // tax; qte.Value throws if the quantity is missing.
                        var dtvt = det.AddDetail(ContexteMetier, detail.code_ean, QueVeuxTu.TAction.Add, detail.qte.Value, Convert.ToDecimal(detail.pvuttc, NumberFormatInfo.InvariantInfo));                        
                        // A line that does not resolve to a known model/size is treated as an
                        // unknown reference.
                        if (!dtvt.IsCritMod)
                        {
                            _ULog.Error("Impossible d'importer le commande : {0}, une référence {1} est inconnue", vente.id, detail.code_ean);
                            detail_in_error = true;
                            break;
                        }

                        // PVT is the line total as computed by the added detail, and the running
                        // sum is compared with the paid amount below.
                        total_debit += dtvt.PVT;
                    }
                    if (detail_in_error)
                        continue;

                    // The order total is recorded as a payment in the configured mode; modeRgl.Rg
                    // is the amount recorded for it.
                    var modeRgl = det.AddModReg(_AdherentSync.No_Reglement,Convert.ToDecimal(vente.total, NumberFormatInfo.InvariantInfo));
                    if (Math.Abs(total_debit) > Math.Abs(modeRgl.Rg))
                    {
                        det.AddModReg("re", total_debit - modeRgl.Rg);
                    }
                    else
                    {
                        det.AddDetail(ContexteMetier, _AdherentSync.No_Port, 1, modeRgl.Rg - total_debit);
                    }

                    // The ticket is saved only after all lines and payments are in place.
                    det.Sauvegarde(ContexteMetier);
                }
                
                // Reached both for a newly saved ticket and for an order already found by the
                // duplicate guard.
                ImportationCdeOk(vente.id);
            }
        }

        /// <summary>
        /// Normalises the base URL and logs in at once; a failed login leaves the client null, so
        /// the network methods do nothing.
        /// </summary>
        public MarketPlace(ULog ULog, AdherentSync AdherentSync)
        {
            _ULog = ULog;
            _AdherentSync = AdherentSync;
            // Trailing slashes and then trailing backslashes are removed so that GetURLWork can
            // append its path starting with "/".
            _AdherentSync.URL = _AdherentSync.URL.TrimEnd('/').TrimEnd('\\');

            _CookieAwareWebClient = Connexion();
            if (_CookieAwareWebClient == null)
                _ULog.Warning("Erreur de connexion");
        }

        /// <summary>
        /// Posts login and password as a form to api_Connexion and returns the client carrying the
        /// session cookie only when the reply contains "ok" in any letter case.
        /// </summary>
        protected CookieAwareWebClient Connexion()
        {
            CookieAwareWebClient wc = new CookieAwareWebClient();

            string url = GetURLWork() + "api_Connexion";

            System.Collections.Specialized.NameValueCollection identifiants = new System.Collections.Specialized.NameValueCollection { { "login", _AdherentSync.UserName }, { "password", _AdherentSync.Password } };
            try
            {
                // The reply bytes are decoded with the client's own Encoding setting.
                string result = wc.Encoding.GetString(wc.UploadValues(url, identifiants));
                // Any other reply is logged and gives null. A thrown request goes to ErrorWeb,
                // which rethrows, so the constructor then fails with that exception.
                if (result.ToLower().Contains("ok"))
                    return wc;

                _ULog.Error("Erreur de connexion au Market : {0}", result);
                return null;
            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur de connexion au Market");
                return null;
            }

        }

        /// <summary>
        /// Builds a login link that sends the browser to the order screen. The credentials go
        /// URL-encoded in the query, and "ui_Commande" is appended after the encoded module path.
        /// </summary>
        public string URLWebCommand()
        {
            string str = GetURLWork() + "ui_Login";
            return str + string.Format("?email={0}&passwd={1}&redirect_to={2}ui_Commande", 
                    HttpUtility.UrlEncode(_AdherentSync.UserName), HttpUtility.UrlEncode(_AdherentSync.Password), HttpUtility.UrlEncode("/module/marketplacegarant/"));
        }

        /// <summary>
        /// Same login link as URLWebCommand but redirecting to the menu screen, with an extra ie10
        /// flag.
        /// </summary>
        public string URLWebMenu()
        {
            string str = GetURLWork() + "ui_Login";

            return str + string.Format("?email={0}&passwd={1}&redirect_to={2}ui_Menu&ie10", 
                HttpUtility.UrlEncode(_AdherentSync.UserName), HttpUtility.UrlEncode(_AdherentSync.Password), HttpUtility.UrlEncode("/module/marketplacegarant/"));
        }

        /// <summary>
        /// Logs the exception as a warning, then walks the InnerException chain and logs the body
        /// of every WebException that has a response. It always ends by throwing e, so no caller
        /// continues past it.
        /// </summary>
        void ErrorWeb(Exception e, string erreur = "")
        {
            _ULog.Warning(e, erreur);

            Exception ex = e;
            do
            {
                WebException webex = ex as WebException;
                // Only WebExceptions with a response body carry the server's error text; other
                // exceptions in the chain are passed over.
                if (webex != null && webex.Response != null)
                {
                    Stream str = webex.Response.GetResponseStream();
                    if (str != null)
                    {
                        using (StreamReader rd = new StreamReader(str))
                        {
                            string p = rd.ReadToEnd();
                            _ULog.Error(p);
                        }
                    }
                }
                // The loop stops once an exception with no inner exception has been handled.
                ex = ex.InnerException;
            } while (ex != null);

            throw e;
        }
        
        /// <summary>
        /// Every endpoint is this module path under the normalised base URL; callers append the
        /// endpoint name right after the trailing slash.
        /// </summary>
        public string GetURLWork()
        {
            return _AdherentSync.URL + "/module/marketplacegarant/";
        }

        /// <summary>
        /// Searches the marketplace stores whose external code equals Code_Magasin. Returns null
        /// without a session or with an unreadable response.
        /// </summary>
        List<magasin> GetMagasins(int Code_Magasin)
        {
            if (_CookieAwareWebClient == null)
                return null;

            string url = GetURLWork() + "api_RechercheMagasin";

            // The filter is an equality expression, "=" followed by the store number.
            url += string.Format("?filtreCodeExterne={0}", HttpUtility.UrlEncode("=" + Code_Magasin.ToString()));
            try
            {
                using (Stream data = _CookieAwareWebClient.OpenRead(url))
                {
                    DataContractJsonSerializer rec = new DataContractJsonSerializer(typeof(RecherMagasin));
                    RecherMagasin search = rec.ReadObject(data) as RecherMagasin;
                    if (search != null)
                        return search.results;
                }
                return null;
            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur de lecture des magasins");
                return null;
            }
        }

        /// <summary>
        /// Sends one store. A known id triggers an update on that id; no id triggers a creation
        /// under societe_id. Code and name are always sent, and the other fields only when not
        /// null.
        /// </summary>
        void SetMagasins(magasin Magasin)
        {
            if (_CookieAwareWebClient == null)
                return;

            string url = "";

            StringBuilder mag = new StringBuilder();
            if (Magasin.id != null)
            {
                url = GetURLWork() + "api_ModificationMagasin";
                mag.AppendFormat("?id_magasin={0}", HttpUtility.UrlEncode(Magasin.id));
            }
            else
            {
                url = GetURLWork() + "api_CreationMagasin";
                mag.AppendFormat("?id_societe={0}", HttpUtility.UrlEncode(Magasin.societe_id));
            }
            // Both URLs already hold a '?' parameter, so every further field starts with '&'.
            mag.AppendFormat("&code={0}&nom={1}", HttpUtility.UrlEncode(Magasin.code_externe), HttpUtility.UrlEncode(Magasin.nom));
            if (Magasin.mail != null)
                mag.AppendFormat("&mail={0}", HttpUtility.UrlEncode(Magasin.mail));
            if (Magasin.telephone != null)
                mag.AppendFormat("&telephone={0}", HttpUtility.UrlEncode(Magasin.telephone));
            if (Magasin.adresse1 != null)
                mag.AppendFormat("&adresse1={0}", HttpUtility.UrlEncode(Magasin.adresse1));
            if (Magasin.adresse2 != null)
                mag.AppendFormat("&adresse2={0}", HttpUtility.UrlEncode(Magasin.adresse2));
            if (Magasin.adresse3 != null)
                mag.AppendFormat("&adresse3={0}", HttpUtility.UrlEncode(Magasin.adresse3));
            if (Magasin.ville != null)
                mag.AppendFormat("&ville={0}", HttpUtility.UrlEncode(Magasin.ville));
            if (Magasin.code_postal != null)
                mag.AppendFormat("&code_postal={0}", HttpUtility.UrlEncode(Magasin.code_postal));
            if (Magasin.pays != null)
                mag.AppendFormat("&pays={0}", HttpUtility.UrlEncode(Magasin.pays));
            url += mag.ToString();
            try
            {
                string result = _CookieAwareWebClient.DownloadString(url);
                // The reply is treated as success when it is a 64-bit integer; any other text is
                // logged as an error.
                if (FormatString.IsInt64(result))
                    return;

                _ULog.Error("Erreur d'écriture des magasins : {0}", result);
            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur d'écriture des magasins");
            }
        }

        /// <summary>
        /// Searches the marketplace companies whose member code equals the trimmed Code_adherent.
        /// </summary>
        List<societe> GetSociete(string Code_adherent)
        {
            if (_CookieAwareWebClient == null)
                return null;

            string url = GetURLWork() + "api_RechercheSociete";

            url += string.Format("?filtreCodeAdherent={0}", HttpUtility.UrlEncode("=" + Code_adherent.Trim())); 
            try
            {
                using (Stream data = _CookieAwareWebClient.OpenRead(url))
                {
                    DataContractJsonSerializer rec = new DataContractJsonSerializer(typeof(RecherSociete));
                    RecherSociete search = rec.ReadObject(data) as RecherSociete;

                    if (search != null)
                        return search.results;
                }
                return null;
            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur de lecture des sociétés");
                return null;
            }
        }
        
        /// <summary>
        /// Pushes the member's local store data (SyncMag) and company data (SyncSoc) to the
        /// marketplace. This needs exactly one remote company for the member code; with none or
        /// several, only a warning is logged.
        /// </summary>
        public void GestionMagasin(ContexteMetier ContexteMetier, bool SyncMag = true, bool SyncSoc = true)
        {
            if (_CookieAwareWebClient == null)
                return;
            
            List<societe> societes = GetSociete(_AdherentSync.Code_Adherent);
            if (societes == null)
                return;

            if (societes.Count < 1)
            {
                _ULog.Warning("aucune société trouvée");
                return;
            }
            if (societes.Count > 1)
            {
                _ULog.Warning("trop de sociétés trouvées");
                return;
            }
            // One remote store lookup and one write per local store in the configured list.
            if(SyncMag)
            {
                ContexteMetier.SQLReader(
                    string.Format(
        @"SELECT code_magasin, nom, mail1, tel1, adresse1, adresse2, adresse3, code_postal, ville, pays
                                     FROM magasin
                                     LEFT JOIN pays USING(no_pays)
                                     WHERE no_magasin IN({0})",
                                    StringSQL.GenerationIN(_AdherentSync.Magasins)),
                (data =>
                {
                    // code_magasin is read as an integer and used both to search the remote store
                    // and as its external code.
                    List<magasin> mags = GetMagasins(data.DataReader.GetInt32(0));
                    magasin mag = null;
                    // No remote match: a new record is built under the single company, and
                    // SetMagasins will create it because its id is null.
                    if (mags == null || mags.Count == 0)
                    {
                        mag = new magasin();
                        mag.societe_id = societes[0].id;
                        mag.code_externe = data.DataReader.GetInt32(0).ToString();
                    }
                    else
                    {
                        // With several matches, only the first one is updated.
                        mag = mags[0];
                    }
                    // Local values overwrite the remote ones for every field listed; the remote id
                    // is kept, so the write becomes an update.
                    mag.nom = data.DataReader.GetString(1);
                    mag.mail = data.DataReader.GetString(2);
                    mag.telephone = data.DataReader.GetString(3);
                    mag.adresse1 = data.DataReader.GetString(4);
                    mag.adresse2 = data.DataReader.GetString(5);
                    mag.adresse3 = data.DataReader.GetString(6);
                    mag.code_postal = data.DataReader.GetString(7);
                    mag.ville = data.DataReader.GetString(8);
                    mag.pays = data.DataReader.GetString(9);

                    SetMagasins(mag);
                }));
            }

            if(SyncSoc)
            {
                // DISTINCT gives one row per distinct local company of the configured stores.
                ContexteMetier.SQLReader(
                    string.Format(
        @"SELECT DISTINCT s.siret, s.nom, s.mail1, s.tel1, s.adresse1, s.adresse2, s.adresse3, s.code_postal, s.ville, pays
                                     FROM magasin
                                     LEFT JOIN societe as s USING(no_societe)
                                     LEFT JOIN pays ON(s.no_pays = pays.no_pays)
                                     WHERE no_magasin IN({0})",
                                    StringSQL.GenerationIN(_AdherentSync.Magasins)),
                (data =>
                {
                    // Every row is copied onto the same single remote company object and sent, so
                    // with several rows each overwrite is sent in turn to the same remote id.
                    societe soc = societes[0];
                    soc.siret = data.DataReader.GetString(0);
                    soc.nom = data.DataReader.GetString(1);
                    soc.mail = data.DataReader.GetString(2);
                    soc.telephone = data.DataReader.GetString(3);
                    soc.adresse1 = data.DataReader.GetString(4);
                    soc.adresse2 = data.DataReader.GetString(5);
                    soc.adresse3 = data.DataReader.GetString(6);
                    soc.code_postal = data.DataReader.GetString(7);
                    soc.ville = data.DataReader.GetString(8);
                    soc.pays = data.DataReader.GetString(9);

                    SetSociete(soc);
                }));
            }
        }

        /// <summary>
        /// Sends an update for an existing remote company. Without an id nothing is sent and an
        /// error is logged, because no creation endpoint is used here.
        /// </summary>
        void SetSociete(societe Societe)
        {
            if (_CookieAwareWebClient == null)
                return;

            string url = "";
            StringBuilder soc = new StringBuilder();
            if (Societe.id != null)
            {
                url = GetURLWork() + "api_ModificationSociete";
                soc.AppendFormat("?id_societe={0}", HttpUtility.UrlEncode(Societe.id));
            }
            else
            {
                _ULog.Error("Erreur d'écriture des societes aucun id_societe de fournie");
                return;
            }
            // The name is always sent; the other fields only when they are not null.
            soc.AppendFormat("&nom={0}", HttpUtility.UrlEncode(Societe.nom));
            if (Societe.siret != null)
                soc.AppendFormat("&siret={0}", HttpUtility.UrlEncode(Societe.siret));
            if (Societe.mail != null)
                soc.AppendFormat("&mail={0}", HttpUtility.UrlEncode(Societe.mail));
            if (Societe.telephone != null)
                soc.AppendFormat("&telephone={0}", HttpUtility.UrlEncode(Societe.telephone));
            if (Societe.adresse1 != null)
                soc.AppendFormat("&adresse1={0}", HttpUtility.UrlEncode(Societe.adresse1));
            if (Societe.adresse2 != null)
                soc.AppendFormat("&adresse2={0}", HttpUtility.UrlEncode(Societe.adresse2));
            if (Societe.adresse3 != null)
                soc.AppendFormat("&adresse3={0}", HttpUtility.UrlEncode(Societe.adresse3));
            if (Societe.ville != null)
                soc.AppendFormat("&ville={0}", HttpUtility.UrlEncode(Societe.ville));
            if (Societe.code_postal != null)
                soc.AppendFormat("&code_postal={0}", HttpUtility.UrlEncode(Societe.code_postal));
            if (Societe.pays != null)
                soc.AppendFormat("&pays={0}", HttpUtility.UrlEncode(Societe.pays));
            url += soc.ToString();
            try
            {
                string result = _CookieAwareWebClient.DownloadString(url);
                // Same success test as for stores: the reply must parse as a 64-bit integer.
                if (FormatString.IsInt64(result))
                    return;

                _ULog.Error("Erreur d'écriture des societes : {0}", result);
            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur d'écriture des societes");
            }
        }

        /// <summary>
        /// Streams the stock of the configured stores to the marketplace as POST lines, limited to
        /// articles modified since DateModification.
        /// </summary>
        public void SendStock(ContexteMetier ContexteMetier, DateTime? DateModification = null)
        {
            if (_CookieAwareWebClient == null)
                return;

            // Without a date, a far-past default makes every article qualify.
            if (DateModification == null)
                DateModification = new DateTime(1900, 1, 1);

            ContexteMetier.Logs.NF525.Audit110_ExportationDonnees(string.Format("Exportation du stock Jalrelix dans à la date de modification supérieure à : {0}", DateModification.ToString()));

            string url = GetURLWork() + "api_PubStock";

            url += string.Format("?code_adherent={0}", HttpUtility.UrlEncode(_AdherentSync.Code_Adherent));
            try
            {
                // WebClient.OpenWrite sends the request when the stream is closed, so the rows are
                // all written before the upload completes at the end of the using blocks.
                using (Stream data = _CookieAwareWebClient.OpenWrite(url, "POST"))
                {
                    using (StreamWriter linge = new StreamWriter(data))
                    {
                        // Only articles with a type 1 code are sent; an article with several such
                        // codes gives one line per code.
                        ContexteMetier.SQLReader(
                            string.Format(
                        @"SELECT code_magasin, code, stock, pva 
                                           FROM article as a
                                           LEFT JOIN magasin USING(no_magasin)
                                           LEFT JOIN critcode AS cc ON(cc.no_libtaille = a.no_libtaille and cc.no_critmod = a.no_critmod)
                                           LEFT JOIN code AS c USING(no_code)
                                           WHERE c.type = 1 and a.t_lastmodif >= '{0}' and a.no_magasin IN({1})",
                                                   StringSQL.FormatSQLDateTime(DateModification.Value),
                                                   StringSQL.GenerationIN(_AdherentSync.Magasins)),
                        (data2) =>
                        {
                            // Line format is store number;code;stock;price, e.g. store 3, code
                            // "123", stock 5 gives 3;123;5; followed by the price in SQL decimal
                            // format.
                            linge.WriteLine(string.Format("{0};{1};{2};{3}",
                                                      data2.DataReader.GetInt32(0), data2.DataReader.GetString(1).Trim(), data2.DataReader.GetInt32(2), StringSQL.FormatSQLDecimal(data2.DataReader.GetDecimal(3))));
                        });
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur de synchronisation du stock");
            }
        }

        /// <summary>
        /// Downloads the full marketplace catalog to the member's import folder and imports it as
        /// models in the configured default collection.
        /// </summary>
        public void GetReferencier(ContexteReplicateur ContexteMetier)
        {
            if (_CookieAwareWebClient == null)
                return;

            string url = GetURLWork() + "api_Referencier";
            try
            {
                // Shares the import-{member} folder and file name with GetCdeFour; each run clears
                // the folder first.
                string pathtmp = ContexteMetier.Daemon.Config.TmpPath + "import-" + _AdherentSync.Code_Adherent;
                if (Directory.Exists(pathtmp))
                {
                    DirectoryInfo di = new DirectoryInfo(pathtmp);
                    _ULog.Info(LoadResources.LoadPack.StringFormat("Suppression des fichiers temporaires dans le dossier {0}", pathtmp));
                    IOPlus.DeleteDossier(pathtmp);
                    Directory.CreateDirectory(pathtmp);
                }
                else
                {
                    Directory.CreateDirectory(pathtmp);
                    _ULog.Info(LoadResources.LoadPack.StringFormat("Création du dossier {0}", pathtmp));
                }

                // le format csv de jalrelix n'est pas équivalent au fichier de référencier
                string csv = pathtmp + "/jalrelix.csv";
                // Download errors and import errors both go to ErrorWeb, which rethrows them to
                // the caller.
                _CookieAwareWebClient.DownloadFile(url, csv);

                mellaNia.Utilitaire.IEReplicateur IE = new mellaNia.Utilitaire.IEReplicateur(ContexteMetier.ProgressTraitment, ContexteMetier.SqlConnection, ContexteMetier.RepEnvironment, _AdherentSync.No_Param_Referencier);

                // Unlike GetCdeFour, no category levels and no order are imported, and the
                // collection is always the configured default.
                new IModele(IE, ContexteMetier.UserParams, IE.OptionImp, _AdherentSync.No_Param_Referencier, ContexteMetier.UserParams.LocalComportement.CollectionDefaut, "", "32768", _AdherentSync.Magasins, false, "16384")
                    .Importer(csv, ContexteMetier.ProgressTraitment);
            }
            catch (Exception ex)
            {
                ErrorWeb(ex, "Erreur de téléchargement du référencier");
            }

        }
    }
}
