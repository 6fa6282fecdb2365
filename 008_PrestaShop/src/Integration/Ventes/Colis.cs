/*
 * Loads, edits and saves a shipping parcel of a customer order (table si_colis, with detail rows
 * in si_colisdet) and handles what follows shipment. Parcels are either built by the static
 * factories or created empty for an order. The factories find the owning orders and read parcel
 * and detail rows through SQLDirectReader callbacks. Edits go into _CurrentData while _OriginData
 * keeps the loaded values. Sauvegarde inserts a new row, creates the sale debit once the parcel is
 * sent, then sends only the changed columns and detail instructions to the replicator. The class
 * also generates transport labels as temp PDFs, renders invoices and delivery notes, and mails
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using LoadResources;
using ManagedReports.Elements;
using sydaZo.TransportIntegration;
using sydaZo.TransportIntegration.WebserviceColissimo;
using ralrifen_Ventes;
using norteRo;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using VReport.Formaters;
using VReport.Renderer;
using sydaZo.Parametrage;
using logger;
using InfosReaders;
using ralrifen_Systeme;
using CustomReports;

namespace sydaZo.GestionCdes
{
    public class Colis : IEnumerable<DetailColis>
    {
        /// <summary>
        /// Snapshot of the columns Sauvegarde can write. The default DateTime of year 2000 marks an
        /// unset send or receipt date, and NoLigVte 0 means no debit has been made yet.
        /// </summary>
        private class ColisData
        {
            public long NoLigVte = 0;
            public int Poids = 0;

            public DateTime DateEnvoi = new DateTime(2000, 1, 1);
            public DateTime DateReception = new DateTime(2000, 1, 1);

            public string NoTransporteur = "";
            public string NoAdresseExpedition = "";
            public string NoProfilExpediteur = "";
            public string IdColis = "";
        }

        /// <summary>
        /// Database number of the parcel; it stays empty until Sauvegarde inserts the row and takes
        /// the number returned by the replicator.
        /// </summary>
        private String _NoColis = "";

        private CommandeClient _Commande;
        private InfosTransporteur _Transporteur = InfosTransporteur.Empty;
        private InfosProfil _ProfilPreparateur;
        private InfosAdresse _AdresseExpedition;

        /// <summary>
        /// Values as read from the database, compared field by field with _CurrentData in
        /// Sauvegarde to decide which columns to update. For a parcel built by the public
        /// constructor it keeps the ColisData defaults.
        /// </summary>
        private readonly ColisData _OriginData = new ColisData();
        /// <summary>
        /// Values being edited; the properties read and write here. The loading constructor
        /// replaces this object with a clone of _OriginData at its end.
        /// </summary>
        private readonly ColisData _CurrentData = new ColisData();

        /// <summary>
        /// Parcel contents keyed by the order detail number (DetailLigneCommandeClient.NoDetail),
        /// so each order detail has at most one DetailColis in a parcel.
        /// </summary>
        private readonly Dictionary<string, DetailColis> _Details = new Dictionary<string, DetailColis>();

        #region Properties
        public string NoColis
        {
            get { return _NoColis; }
        }

        /// <summary>
        /// True once a sale line number is stored, whether it was loaded, found by tag or set after
        /// CreateDebit saves the debit.
        /// </summary>
        public bool HaveDebit
        {
            get { return _CurrentData.NoLigVte != 0; }
        }

        /// <summary>
        /// Splits the numeric parcel number into its low 14 bits and the remaining high bits. For
        /// NoColis "16385", the low bits are 1 and 16385 &gt;&gt; 14 is 1, giving "1-000001".
        /// Convert.ToInt64 throws if NoColis isn't numeric.
        /// </summary>
        public string CodeColisFormated
        {
            get
            {
                if (NoColis == "")
                    return "";

                long no_col = Convert.ToInt64(NoColis);
                return String.Format("{0}-{1:000000}", no_col & 0x3fff, no_col >> 14);
            }
        }

        public CommandeClient Commande
        {
            get { return _Commande; }
        }

        public long NoLigVte
        {
            get { return _CurrentData.NoLigVte; }
        }

        /// <summary>
        /// Sum of QteLiv over the details, recomputed on each read; 0 for an empty parcel.
        /// </summary>
        public int ColisQte
        {
            get
            {
                int total = 0;
                foreach (DetailColis det in this)
                    total += det.QteLiv;
                return total;
            }
        }

        public DateTime DateEnvoi
        {
            get { return _CurrentData.DateEnvoi; }
        }

        public DateTime DateReception
        {
            get { return _CurrentData.DateReception; }
        }

        /// <summary>
        /// Any send date in year 2000 or earlier counts as not sent, which matches the default
        /// value used for unset dates.
        /// </summary>
        public bool IsSent
        {
            get { return _CurrentData.DateEnvoi.Year > 2000; }
        }

        /// <summary>
        /// Same rule as IsSent, applied to the receipt date.
        /// </summary>
        public bool IsReceived
        {
            get { return _CurrentData.DateReception.Year > 2000; }
        }

        /// <summary>
        /// Stored weight only; CalculPoidsColisAutomatique computes a weight but doesn't assign it
        /// here.
        /// </summary>
        public int Poids
        {
            get { return _CurrentData.Poids; }
            set { _CurrentData.Poids = value; }
        }

        /// <summary>
        /// The setters of Transporteur, AdresseExpedition and ProfilExpediteur also copy the
        /// object's number into _CurrentData, since Sauvegarde compares and writes only those
        /// numbers.
        /// </summary>
        public InfosTransporteur Transporteur
        {
            get { return _Transporteur; }
            set
            {
                _Transporteur = value;
                _CurrentData.NoTransporteur = _Transporteur.NoTransporteur;
            }
        }

        public InfosAdresse AdresseExpedition
        {
            get { return _AdresseExpedition; }
            set
            {
                _AdresseExpedition = value;
                _CurrentData.NoAdresseExpedition = value.NoAdresse;
            }
        }

        public InfosProfil ProfilExpediteur
        {
            get { return _ProfilPreparateur; }
            set
            {
                _ProfilPreparateur = value;
                _CurrentData.NoProfilExpediteur = value.NoProfil;
            }
        }

        /// <summary>
        /// Transport identifier of the parcel; it is overwritten with the number returned when a
        /// label is generated.
        /// </summary>
        public string IdColis
        {
            get { return _CurrentData.IdColis; }
            set { _CurrentData.IdColis = value; }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Creates an unsaved parcel for an order, with no number, no details and default data.
        /// Sauvegarde needs the address and profile to be set first.
        /// </summary>
        public Colis(CommandeClient Commande)
        {
            _Commande = Commande;
        }

        /// <summary>
        /// Builds a parcel from row values read as strings. NoLigVte, DateEnvoi and DateReception
        /// may be null; they then fall back to 0 or the year-2000 default.
        /// </summary>
        internal Colis(String NoSiColis, InfosProfil Profil, CommandeClient CdeCli, InfosAdresse AdresseExpedition, String IdColis, String NoLigVte, InfosTransporteur Transporteur, String DateEnvoi, String DateReception, int Poids)
            : this(CdeCli)
        {
            _NoColis = NoSiColis;
            _ProfilPreparateur = Profil;
            // Goes through the property setter, which writes into the initial _CurrentData. That
            // object is replaced at the end, so the matching _OriginData fields are filled as
            // well.
            this.AdresseExpedition = AdresseExpedition;
            
            _OriginData.NoLigVte = (NoLigVte == null) ? 0 : Convert.ToInt64(NoLigVte);
            _OriginData.NoProfilExpediteur = _ProfilPreparateur.NoProfil;
            _OriginData.NoAdresseExpedition = AdresseExpedition.NoAdresse;
            _OriginData.IdColis = IdColis;
            _OriginData.Poids = Poids;

            this.Transporteur = Transporteur;
            _OriginData.NoTransporteur = Transporteur.NoTransporteur;

            // Capte l'heure de fin d'envoi et de confirmation de réception s'il y en a
            if (DateEnvoi == null)
                _OriginData.DateEnvoi = new DateTime(2000, 1, 1);
            else
                _OriginData.DateEnvoi = StringSQL.FromSQLDateTime(DateEnvoi);

            if (DateReception == null)
                _OriginData.DateReception = new DateTime(2000, 1, 1);
            else
                _OriginData.DateReception = StringSQL.FromSQLDateTime(DateReception);

            // Current data starts as a copy of the loaded values, so nothing counts as changed
            // until an edit. The earlier setter writes into the first _CurrentData are dropped
            // here.
            _CurrentData = (ColisData)AutoObject.StaticClone(_OriginData);
        }

        /// <summary>
        /// Looks up the order that owns the parcel number, loads that whole order and returns its
        /// parcel with this number; returns null when si_colis has no such row.
        /// </summary>
        public static Colis CreateFromNoColis(ProgressTraitment Traitment, ISqlConnectionsPool SqlPoolConnection, IParamsValues UserParams, string NoColis)
        {
            List<string> no_cdes = new List<string>();

            SQLDirectReader r = new SQLDirectReader(SqlPoolConnection, String.Format("SELECT no_si_entcdecli FROM si_colis WHERE no_si_colis IN ({0})", StringSQL.GenerationINCote(new string[] { NoColis })));
            r.DatasTraitment += reader_DatasTraitment;
            r.ContextData = no_cdes;
            r.Execute(Traitment);

            if (no_cdes.Count == 0)
                return null;

            // The parcel comes from the fully loaded order, so it shares that order's line and
            // detail objects.
            return CommandeClient.CreateFromNoCdeClient(Traitment, SqlPoolConnection, UserParams, no_cdes[0]).FindColisByNo(NoColis);
        }

        /// <summary>
        /// Works like CreateFromNoColis for many numbers. Each distinct owning order is loaded
        /// once, then every order is asked for every requested number. Unknown numbers are skipped,
        /// and a number listed twice yields one parcel through the map.
        /// </summary>
        public static Colis[] CreateFromNosColis(ProgressTraitment Traitment, ISqlConnectionsPool SqlPoolConnection, IParamsValues UserParams, params string[] NosColis)
        {
            List<string> no_cdes = new List<string>();

            SQLDirectReader r = new SQLDirectReader(SqlPoolConnection, String.Format("SELECT DISTINCT no_si_entcdecli FROM si_colis WHERE no_si_colis IN ({0})", StringSQL.GenerationINCote(NosColis)));
            r.DatasTraitment += reader_DatasTraitment;
            r.ContextData = no_cdes;
            r.Execute(Traitment);

            Dictionary<string, Colis> map = new Dictionary<string, Colis>();

            foreach (CommandeClient c in CommandeClient.CreateFromNoCdesClient(Traitment, SqlPoolConnection, UserParams, no_cdes.ToArray()))
                foreach (String no_colis in NosColis)
                {
                    Colis col = c.FindColisByNo(no_colis);
                    if (col != null && !map.ContainsKey(col.NoColis))
                        map.Add(col.NoColis, col);
                }

            return new List<Colis>(map.Values).ToArray();
        }

        /// <summary>
        /// Reader callback shared by both factories. It appends column 0 of each row to the
        /// List&lt;string&gt; passed in ContextData and checks for cancellation before each row.
        /// </summary>
        private static void reader_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
                List<string> r = (List<string>)Reader.ContextData;
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    r.Add(SqlDataResult.DataReader.GetString(0));
                }
        }
        #endregion

        /// <summary>
        /// Builds the select list for a parcel row plus its address, country, profile and
        /// transporter. Each parcel column is aliased as the table alias plus an underscore, for
        /// example c_no_si_colis for alias "c", which CreateFromDataReader looks up with
        /// GetOrdinal. no_si_entcdecli comes third (index 2), which readColis_DatasTraitment reads
        /// by position.
        /// </summary>
        public static string GetSqlFields(string alias_colis, string alias_profil, string alias_adresse, string alias_adresse_pays, string alias_transporteur)
        {
            return String.Format(
@"{0}.no_si_colis AS {0}_no_si_colis, {0}.no_profil AS {0}_no_profil, {0}.no_si_entcdecli AS {0}_no_si_entcdecli, {0}.no_adresses AS {0}_no_adresses, {0}.id_colis AS {0}_id_colis,
{0}.no_ligvte AS {0}_no_ligvte, upper({0}.date_envoi) AS {0}_date_envoi, upper({0}.date_recu) AS {0}_date_recu, {0}.poids AS {0}_poids, ", alias_colis) +
 InfosAdresse.GetSqlFields(alias_adresse, alias_adresse_pays) +
 ", " + InfosProfil.GetSqlFields(alias_profil) +
 ", " + InfosTransporteur.GetSqlFields(alias_transporteur);
        }

        /// <summary>
        /// Loads every parcel of the given orders in one query and attaches each parcel to the
        /// matching order object passed in.
        /// </summary>
        public static Colis[] CreateFromCde (ProgressTraitment Traitment, ISqlConnectionsPool SqlPoolConnection, IEnumerable<CommandeClient> Cdes)
        {
            List<string> no_cdes = new List<string>();
            foreach (CommandeClient cde in Cdes)
                no_cdes.Add(cde.NoCde);

            return CreateFromCondition(Traitment, SqlPoolConnection, Cdes, "c.no_si_entcdecli IN (" + StringSQL.GenerationIN(no_cdes) + ")");
        }

        /// <summary>
        /// Runs two queries on one pooled connection: parcels matching Condition, then, if any were
        /// found, their detail rows. The connection goes back to the pool in finally, even when a
        /// read throws. Returns an empty array, not null, when nothing matches.
        /// </summary>
        private static Colis[] CreateFromCondition(ProgressTraitment Traitment, ISqlConnectionsPool SqlPoolConnection, IEnumerable<CommandeClient> CommandesClient, string Condition)
        {
            IDbConnection localconn = SqlPoolConnection.GetConnection(Traitment);
            try
            {
                // Maps order numbers to order objects so each parcel row can be attached; orders
                // with an empty number are left out, so no parcel rows are kept for them.
                Dictionary<string, CommandeClient> cdes = new Dictionary<string, CommandeClient>();
                foreach (CommandeClient cde in CommandesClient)
                    if(cde.NoCde!="")
                        cdes.Add(cde.NoCde, cde);
                Dictionary<string, Colis> colis = new Dictionary<string, Colis>();

                SQLDirectReader colisreader = new SQLDirectReader(localconn,
                    "SELECT " + Colis.GetSqlFields("c", "pp", "a", "pay", "trp") +
                    " FROM si_colis AS c LEFT JOIN si_transporteur AS trp ON (trp.no_si_transporteur = c.no_si_transporteur)" +
                    " LEFT JOIN profil AS pp ON (pp.no_profil = c.no_profil) LEFT JOIN adresses AS a ON (a.no_adresses = c.no_adresses)" +
                    " LEFT JOIN pays AS pay ON (pay.no_pays = a.no_pays)" +
                    " WHERE " + Condition);
                // The callback fills ContextReturnData with parcels keyed by number and uses
                // ContextData to find the order of each row.
                colisreader.ContextReturnData = colis;
                colisreader.ContextData = cdes;
                colisreader.DatasTraitment += readColis_DatasTraitment;
                colisreader.Execute(Traitment);

                if (colis.Count>0)
                {
                    // Details are sorted by parcel number so that readDetColis_DatasTraitment can
                    // keep the current parcel between consecutive rows.
                    SQLDirectReader colisdetreader = new SQLDirectReader(localconn,
                        "SELECT d.no_si_colisdet, d.no_si_colis, d.no_si_detcdecli, d.qte_liv, " + InfosProfil.GetSqlFields("pp") +
                        " FROM si_colisdet AS d LEFT JOIN profil AS pp ON (pp.no_profil = d.no_profil) " +
                        "WHERE d.no_si_colis IN (" + StringSQL.GenerationIN(colis.Keys) + ") ORDER BY no_si_colis");
                    colisdetreader.ContextReturnData = colis;
                    colisreader.ContextData = cdes;
                    colisdetreader.DatasTraitment += readDetColis_DatasTraitment;
                    colisdetreader.Execute(Traitment);
                }

                if (colis.Count > 0)
                {
                    List<Colis> result = new List<Colis>();
                    result.AddRange(colis.Values);
                    return result.ToArray();
                }
                return new Colis[0];
            }
            finally
            {
                SqlPoolConnection.Delock(localconn);
            }
        }

        /// <summary>
        /// Reads parcel rows and keeps only those whose order (column 2, no_si_entcdecli) is in the
        /// map; each kept parcel is built with that order object.
        /// </summary>
        private static void readColis_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
                Dictionary<string, CommandeClient> cdes = (Dictionary<string, CommandeClient>)Reader.ContextData;
                Dictionary<string, Colis> r = (Dictionary<string, Colis>)Reader.ContextReturnData;

                // One instance is shared by all rows of this read and handed to the address
                // reader.
                InfosReaderAntiDoubleInstance adi = new InfosReaderAntiDoubleInstance(); // InfosAdresse
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();

                    String no_cde = SqlDataResult.DataReader.GetString(2);
                    if (cdes.ContainsKey(no_cde))
                    {
                        Colis col = Colis.CreateFromDataReader("c", "pp", "a", "pay","trp", cdes[no_cde], SqlDataResult.DataReader, adi);
                        r.Add(col.NoColis, col);
                    }
                }
        }

        /// <summary>
        /// Builds a parcel from the current row using the aliases of GetSqlFields. The nested
        /// profile, address and transporter objects are read from the same row with their own
        /// aliases, and the dates and no_ligvte are read as strings.
        /// </summary>
        public static Colis CreateFromDataReader(string alias_colis, string alias_profil, string alias_adresse, string alias_adresse_pays, string alias_transporteur, CommandeClient Cde, IDataReader DataReader, InfosReaderAntiDoubleInstance adi)
        {
            return new Colis(
                DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_no_si_colis")),
                InfosProfil.CreateFromDataReader(alias_profil, DataReader), Cde,
                InfosAdresse.CreateFromDataReader(alias_adresse, alias_adresse_pays, DataReader, adi),
                DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_id_colis")),
                DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_no_ligvte")),
                InfosTransporteur.CreateFromDataReader(alias_transporteur, DataReader),
                DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_date_envoi")),
                DataReader.GetString(DataReader.GetOrdinal(alias_colis + "_date_recu")),
                DataReader.GetInt32(DataReader.GetOrdinal(alias_colis + "_poids")));
        }

        /// <summary>
        /// Reads detail rows (0 detail id, 1 parcel number, 2 order detail number, 3 delivered
        /// quantity) and attaches each one to its parcel.
        /// </summary>
        private static void readDetColis_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
                Dictionary<string, Colis> r = (Dictionary<string, Colis>)Reader.ContextReturnData;

                Colis col = null;

                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();

                    string noc = SqlDataResult.DataReader.GetString(1);
                    // Looks the parcel up again only when the parcel number changes; rows of
                    // parcels missing from the map are skipped.
                    if (col == null || col.NoColis != noc)
                    {
                        if (!r.ContainsKey(noc)) continue;
                        col = r[noc];
                    }
                    DetailLigneCommandeClient cd = null;
                    bool cdb_found = false;
                    String no_detcde = SqlDataResult.DataReader.GetString(2);

                    // Searches every line and size detail of the parcel's order for the referenced
                    // order detail, and the nested breaks stop at the first match. A row whose
                    // order detail isn't found is dropped.
                    foreach (LigneCommandeClient lig in col.Commande)
                    {
                        foreach (DetailLigneCommandeClient d in lig)
                        {
                            if (d.NoDetail == no_detcde)
                            {
                                cd = d;
                                cdb_found = true;
                                break;
                            }
                        }
                        if (cdb_found)
                            break;
                    }

                    if (cd != null)
                    {
                        DetailColis det = new DetailColis(col, SqlDataResult.DataReader.GetString(0), cd, InfosProfil.CreateFromDataReader("pp", SqlDataResult.DataReader), SqlDataResult.DataReader.GetInt32(3));

                        // A second row for the same order detail doesn't create another entry; its
                        // quantity is passed to UnBug on the existing one.
                        if (!col._Details.ContainsKey(det.DetailCdeClient.NoDetail))
                            col._Details.Add(det.DetailCdeClient.NoDetail, det);
                        else
                            col._Details[det.DetailCdeClient.NoDetail].UnBug(det.QteLiv);
                    }
                }
        }

        /// <summary>
        /// Turns a date into the text for a field, giving the %nil% marker for the default date;
        /// the insert uses the same marker for unset dates.
        /// </summary>
        private string DateOrNull(DateTime date)
        {
            if (date == new DateTime(2000, 1, 1))
                return "%nil%";

            return StringSQL.FormatSQLDateTime(date);
        }

        /// <summary>
        /// Creates, once per parcel, the sale debit that bills the parcel contents to the customer,
        /// and stores its sale line number in _CurrentData.NoLigVte for Sauvegarde to write. Does
        /// nothing when a number is already stored.
        /// </summary>
        private void CreateDebit(ContexteMetier ctx)
        {
            if (_CurrentData.NoLigVte != 0)
                return;

            // The tag ties the debit to this order and parcel, so _NoColis must already be set;
            // this is why Sauvegarde inserts the row before calling here.
            String tag = String.Format("ips:vte#{0};colis#{1}", _Commande.NoCde, _NoColis);

            // If a debit with this tag already exists, its sale line number is adopted and no new
            // debit is made, so a repeated save doesn't bill twice.
            List<MetierDebit> debits = MetierDebit.LoadTag(ctx, tag, true, true);
            if (debits.Count > 0)
            {
                long? lignovte = debits[0].GetLigVteNoLigVte();
                if (lignovte != null)
                    _CurrentData.NoLigVte = (long)lignovte;
                return;
            }

            // Si un autre colis expédié a déjà été débité, les frais de port ont déjà été pris
            bool pasencore = false;
            foreach (Colis col in Commande.GetColis())
                if (col != this && col.IsSent && col.NoLigVte > 0)
                {
                    pasencore = true;
                    break;
                }

            // The debit is created on the order's sales day for the web site's seller and is
            // linked below to the customer's member card.
            MetierDebit debit = Commande.ObtientJourneeDeVente(ctx).CreateDebit(ctx, Convert.ToInt64(Commande.SiteInternet.No_Vendeur));
            debit.SetLigVteLibelle(LoadPack.StringFormat("Expédition cde. internet n°{0}", Commande.CodeCdeFormated));
            debit.SetLigVteTag(tag);
            debit.SetVenteInternet(true);

            debit.AddCarte(ctx, null, Convert.ToInt64(Commande.Client.NoMembre), null, null, null);

            {
                decimal total = 0;

                foreach (DetailColis col in this)
                {
                    DetailLigneCommandeClient cd = col.DetailCdeClient;

                    // Finds the article code for the product's critmod and size; the first row,
                    // ordered by code type, is used.
                    var code = ctx.SqlQueryListString(string.Format(@"SELECT co.code, co.type FROM critcode AS cc LEFT JOIN code AS co ON (co.no_code = cc.no_code)
                                                        WHERE cc.no_critmod = {0} AND cc.no_libtaille = {1} ORDER BY co.type",
                                                                    cd.LigneCdeClient.Produit.NoCritmod, cd.Taille.NoLibTaille));

                    // Each detail is added at the normal unit price, then its sold price and tax
                    // are set, and its PVT is added to the running total.
                    var det = debit.AddDetail(ctx, code[0], QueVeuxTu.TAction.SORTIE_ARTICLE_CATALOGUE, col.QteLiv, cd.PvuttcNormal);
                    det.PVS = cd.Pvuttc;
                    det.Taxe1 = cd.Taxe1;
                    total += det.PVT;
                }

                // Shipping costs go only on the first debited sent parcel of the order and are
                // charged under the transporter's NoSousFamille.
                if (!pasencore)
                    if (Commande.TotalFraisDePortTTC != 0)
                    {
                        debit.AddDetail(ctx, Convert.ToInt64(Transporteur.NoSousFamille), QueVeuxTu.TAction.PRESTATION_SANS_STOCK, Commande.TotalFraisDePortTTC);
                        total += Commande.TotalFraisDePortTTC;
                    }

                // The order discount is applied only when this is the order's single parcel; any
                // other parcel sets it to 0.
                decimal remise = Commande.TotalRemise;
                foreach (Colis col in Commande.GetColis())
                    if (col != this)
                    {
                        remise = 0;
                        break;
                    }

                // The discount is recorded as an ESPECES_RENDU payment and lowers the amount still
                // to pay.
                if (remise > 0)
                {
                    debit.AddModReg(ComportementReglement.ESPECES_RENDU, remise);
                    total -= remise;
                }

                // The remaining amount is paid first by the vouchers returned by
                // GetBonRetourAcompte, then by an "rp" payment for whatever is left. Example:
                // articles 50 + shipping 5 − discount 10 = 45; a voucher of 20 leaves 25 on "rp".
                if (total > 0)
                {
                    List<MetierBon> bons = Commande.GetBonRetourAcompte(ctx, total);
                    foreach (MetierBon bon in bons)
                    {
                        decimal montant = bon.GetBonMontant();
                        debit.AddBonModReg(ctx, (long)bon.GetBonNoBon()).Rg = montant;
                        total -= montant;
                    }

                    if (total > 0)
                    {
                        debit.AddModReg("rp", total).Rg = total;
                        total = 0;
                    }
                }

                // A negative balance, from a discount or vouchers exceeding the total, is recorded
                // as a negative "ep" payment.
                if (total < 0)
                {
                    debit.AddModReg("ep", total).Rg = total;
                }

                // Each listed validation error raises a UEG_Exception with its own code, so the
                // debit isn't saved and NoLigVte stays 0. Errors not listed in the switch don't
                // throw.
                debit.CheckData(ctx, delegate(object s, RepMetier.CMetier.CheckDataEventArgs e)
                {
                    switch ((ralrifen_Ventes.MetierDebit.ErreurDebit)e.Erreur)
                    {
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.LE_LIBELLE_DU_DEBIT_EST_VIDE: throw new UEG_Exception(150994968);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.LE_MONTANT_FINAL_EST_NEGATIF: throw new UEG_Exception(150995067);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.IL_FAUT_AU_MOINS_UN_DETAIL: throw new UEG_Exception(150995068);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.DEBIT_HORS_DEVIS_INTERDIT: throw new UEG_Exception(150995069);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.VALEUR_TVA_INVALIDE: throw new UEG_Exception(150995070);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.AUCUNE_MONNAIE: throw new UEG_Exception(150995071);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.LE_MONTANT_DU_COMPORTEMENT_REGLEMENT_EST_NUL: throw new UEG_Exception(150995072);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.LE_MONTANT_REGLE_NEST_PAS_EGAL_AU_MONTANT_TOTAL: throw new UEG_Exception(150995073);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.LE_MODE_DE_REGLEMENT_EST_INVALIDE: throw new UEG_Exception(150995074);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.LA_DATE_DE_CREATION_EST_INVALIDE: throw new UEG_Exception(150995075);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.LES_REGLEMENTS_SOLDENT_DEJA_UNE_FACTURE: throw new UEG_Exception(150995082);
                        case ralrifen_Ventes.MetierDebit.ErreurDebit.LE_NO_RAYON_NEST_PAS_CONFORME_AUX_REGLES_DE_REPARTITION:
                            return; // si le debit n'est pas conforme aux regles de repart on ne bloque pas
                    }
                });

                // Saves the debit and keeps its sale line number, so later calls return at the
                // first check.
                debit.Sauvegarde(ctx, true);
                _CurrentData.NoLigVte = (long)debit.GetLigVteNoLigVte();
            }
        }

        /// <summary>
        /// Builds the printed invoice code: the year column, then the low 14 bits of codefacture
        /// padded to 4 digits, then the higher bits padded to 6. For example, codefacture 16385
        /// gives the year followed by 0001000001. Returns null when the invoice doesn't exist.
        /// </summary>
        public static string GetFactureCode(ContexteMetier ctx, string no_facture)
        {
            string code = null;
            ctx.SQLReader(String.Format("SELECT CONCAT(annee, CONCAT(LPAD((codefacture&16383)::varchar, 4, '0')::varchar, CONCAT(LPAD((codefacture>>14)::varchar, 6, '0')::varchar))) FROM facture WHERE no_facture = {0}", no_facture), delegate(SQLReaderResult result)
            {
                code = result.DataReader.GetString(0);
            });
            return code;
        }

        /// <summary>
        /// Returns the invoices reached from the parcels through their sale lines, oldest first,
        /// limited to rows where nolien equals t_nolien. Parcels without a sale line or an invoice
        /// contribute nothing.
        /// </summary>
        public static string[] GetExistingFactureNo(ContexteMetier ctx, params string[] no_colis)
        {
            List<string> no_factures = new List<string>();

            var reader = new SQLDirectReader(ctx.Pool, string.Format(@"SELECT DISTINCT f.no_facture, f.datecreation FROM si_colis AS c 
LEFT JOIN ligvte AS v ON (v.no_ligvte = c.no_ligvte) LEFT JOIN ligvtefacture AS vf ON (vf.no_ligvte = v.no_ligvte)
LEFT JOIN facture AS f ON (f.no_facture = vf.no_facture) WHERE c.no_si_colis IN ({0}) AND c.no_ligvte IS NOT NULL AND f.no_facture IS NOT NULL
AND f.nolien = f.t_nolien ORDER BY f.datecreation, f.no_facture", StringSQL.GenerationIN(no_colis, false, false)));
            reader.DatasTraitment += delegate(SQLDirectReader r, SQLReaderResult result)
            {
                while (result.DataReader.Read())
                    no_factures.Add(result.DataReader.GetString(0));
            };
            reader.Execute(ctx.ProgressTraitment);

            return no_factures.ToArray();
        }

        /// <summary>
        /// Returns the distinct order numbers that own the given parcels.
        /// </summary>
        public static string[] GetCommandes(ContexteMetier ctx, params string[] no_colis)
        {
            List<string> no_cde = new List<string>();

            var reader = new SQLDirectReader(ctx.Pool, string.Format(@"SELECT DISTINCT c.no_si_entcdecli FROM si_colis AS c 
WHERE c.no_si_colis IN ({0})", StringSQL.GenerationIN(no_colis, false, false)));
            reader.DatasTraitment += delegate(SQLDirectReader r, SQLReaderResult result)
            {
                while (result.DataReader.Read())
                    no_cde.Add(result.DataReader.GetString(0));
            };
            reader.Execute(ctx.ProgressTraitment);

            return no_cde.ToArray();
        }

        /// <summary>
        /// Creates the invoices of the parcels' orders first, so that GetExistingFactureNo finds
        /// them, then renders the INTERNET_FACTURE report for those invoice numbers.
        /// </summary>
        public static IPrintableFormater GetFactures(ContexteMetier ctx, EMElementLibrary library = null, params string[] no_colis)
        {
            CommandeClient.CreateFactures(ctx, GetCommandes(ctx, no_colis));
            CustomReport report = new CustomReport(ctx, "INTERNET_FACTURE");
            return report.BuildAndRender(ctx, library, null, null, GetExistingFactureNo(ctx, no_colis));
        }

        public IPrintableFormater GetFactures(ContexteMetier ctx, EMElementLibrary library = null)
        {
            return GetFactures(ctx, library, new string[] { NoColis });
        }

        /// <summary>
        /// Renders the INTERNET_CDE_BL report for this parcel number.
        /// </summary>
        public IPrintableFormater GetBonLivraison(ContexteMetier ctx, EMElementLibrary library)
        {
            CustomReport report = new CustomReport(ctx, "INTERNET_CDE_BL");
            return report.BuildAndRender(ctx, library, null, null, new string[] { NoColis });
        }

        /// <summary>
        /// Checks only for the label PDF in the temp folder, whose name is derived from NoColis.
        /// </summary>
        public bool PossedeUneEtiquetteTransport()
        {
            return File.Exists(obtenirNomFichierEtiquette(".pdf"));
        }

        /// <summary>
        /// Leaves the compatibility decision to the label service for this parcel.
        /// </summary>
        public bool SupportGenerationEtiquetteTransport(ContexteMetier ctx)
        {
            return IPSColissimoService.ColisEstCompatible(ctx, this);
        }

        /// <summary>
        /// Removes the label and CN23 files if present, then saves the parcel.
        /// </summary>
        public void DestructionEtiquetteTransport(ContexteMetier ctx)
        {
            if (File.Exists(obtenirNomFichierEtiquette(".pdf")))
                File.Delete(obtenirNomFichierEtiquette(".pdf"));

            if (File.Exists(obtenirNomFichierEtiquette("-cn23.pdf")))
                File.Delete(obtenirNomFichierEtiquette("-cn23.pdf"));

            Sauvegarde(ctx);
        }

        /// <summary>
        /// Generates the label when its file is missing, then returns the file names. NomCN23 stays
        /// unset without a CN23 file. Returns null when no label exists even after the attempt, for
        /// instance for a parcel the service doesn't accept.
        /// </summary>
        public FichierEtiquette ObtenirFichierEtiquetteTransport(ContexteMetier ctx)
        {
            if (!PossedeUneEtiquetteTransport())
                GenerationEtiquetteTransport(ctx);

            FichierEtiquette fichierEtq = new FichierEtiquette();
            String filename = obtenirNomFichierEtiquette(".pdf");
            if (File.Exists(filename))
            {
                fichierEtq.NomEtiquette = filename;
                filename = obtenirNomFichierEtiquette("-cn23.pdf");
                if (File.Exists(filename))
                    fichierEtq.NomCN23 = filename;

                return fichierEtq;
            }

            return null;
        }

        /// <summary>
        /// Adds this parcel's label to the caller's list and skips parcels that have no label.
        /// </summary>
        public void ObtenirEtiquettes(ContexteMetier ctx, List<FichierEtiquette> fichiersEtqs)
        {
            FichierEtiquette fichier = ObtenirFichierEtiquetteTransport(ctx);
            if (fichier != null)
                fichiersEtqs.Add(fichier);
        }

        /// <summary>
        /// Asks the label service for a label and stores the returned parcel number in IdColis. It
        /// then writes the PDF and the optional CN23 to the temp folder and saves, so the new
        /// IdColis reaches the database. Does nothing for an incompatible parcel.
        /// </summary>
        private void GenerationEtiquetteTransport(ContexteMetier ctx)
        {
            if (IPSColissimoService.ColisEstCompatible(ctx, this))
            {
                IPSColissimoService colissimo = new IPSColissimoService(ctx.UserParams);
                ReponseEtiquette reponse = colissimo.CreerEtiquette(ctx, Commande.Client, this);
                _CurrentData.IdColis = reponse.NoColis;

                using (FileStream fs = File.OpenWrite(obtenirNomFichierEtiquette(".pdf")))
                    fs.Write(reponse.PDF, 0, reponse.PDF.Length);

                if (reponse.CN23 != null)
                    using (FileStream fs = File.OpenWrite(obtenirNomFichierEtiquette("-cn23.pdf")))
                        fs.Write(reponse.CN23, 0, reponse.CN23.Length);

                Sauvegarde(ctx);
            }
        }

        /// <summary>
        /// Sums model weight times delivered quantity over the saved detail rows of the parcel;
        /// details without a model are left out, and COALESCE gives 0 when there are no rows.
        /// Example: 2 of a model weighing 300 plus 1 of 500 gives 1100. Unsaved quantity changes
        /// aren't counted, and NoColis must be numeric.
        /// </summary>
        public int CalculPoidsColisAutomatique(ContexteMetier ctx)
        {
            int poids = 0;
            ctx.SQLReader(string.Format(@"SELECT COALESCE(SUM(m.poids * c.qte_liv), 0) 
                                            FROM si_colisdet AS c
                                            LEFT JOIN si_detcdecli AS d ON(d.no_si_detcdecli = c.no_si_detcdecli)
                                            LEFT JOIN si_ligcdecli AS l ON(l.no_si_ligcdecli = d.no_si_ligcdecli)
                                            LEFT JOIN critmod AS cc ON(cc.no_critmod = l.no_critmod)
                                            LEFT JOIN modele AS m ON(m.no_modele = cc.no_modele)
                                            WHERE c.no_si_colis = {0} AND m.no_modele IS NOT NULL", Convert.ToInt64(NoColis)),
            delegate(SQLReaderResult r)
            {
                poids += r.DataReader.GetInt32(0);
            });
            return poids;
        }

        /// <summary>
        /// Persists the parcel in order: checks for an order, address and profile; inserts the row
        /// when it has no number yet; creates the debit for a sent parcel; then sends one update
        /// carrying the changed columns and the nested detail instructions.
        /// </summary>
        public void Sauvegarde(ContexteMetier ctx)
        {
            if (_Commande == null)
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "Commande");
            if (_CurrentData.NoAdresseExpedition == "")
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "NoAdresseExpedition");
            if (_CurrentData.NoProfilExpediteur == "")
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "NoProfilExpediteur");

            // A new row gets the profile, order, address, transport id and transporter, with %nil%
            // for an empty transporter and for both dates. A non-zero weight and any send date
            // reach the row through the update below, since they differ from the defaults in
            // _OriginData.
            if (_NoColis == "")
            {
                string no_transporteur = _CurrentData.NoTransporteur;
                if (no_transporteur == "")
                    no_transporteur = "%nil%";
                Instruction ins = new InstructionInsert("si_colis", new Field("no_profil", _CurrentData.NoProfilExpediteur), new Field("no_si_entcdecli", _Commande.NoCde), new Field("no_adresses", _CurrentData.NoAdresseExpedition), new Field("id_colis", _CurrentData.IdColis),
                                                            new Field("no_si_transporteur", no_transporteur),
                                                            new Field("date_envoi", "%nil%"),
                                                            new Field("date_recu", "%nil%"));
                _NoColis = ctx.SendToReplicateur(ins, RepPriorities.PrioriteCreation, JobTypes.JobEcriture).ReturnNo_Interne("si_colis");
            }

            // Runs after the insert because the debit tag needs _NoColis; CreateDebit may set
            // NoLigVte, which the comparison below then writes.
            if (IsSent)
                CreateDebit(ctx);

            Fields ff = new Fields();

            // Only fields whose current value differs from the loaded one are added to the update.
            if (_CurrentData.NoLigVte != _OriginData.NoLigVte)
                ff.Add(new Field("no_ligvte", _CurrentData.NoLigVte));
            if (_CurrentData.DateEnvoi != _OriginData.DateEnvoi)
                ff.Add(new Field("date_envoi", DateOrNull(_CurrentData.DateEnvoi)));
            if (_CurrentData.DateReception != _OriginData.DateReception)
                ff.Add(new Field("date_recu", DateOrNull(_CurrentData.DateReception)));
            if (_CurrentData.NoTransporteur != _OriginData.NoTransporteur)
            {
                if (_CurrentData.NoTransporteur != "")
                    ff.Add(new Field("no_si_transporteur", _CurrentData.NoTransporteur));
                else
                    ff.Add(new Field("no_si_transporteur", "%nil%"));
            }
            if (_CurrentData.NoAdresseExpedition != _OriginData.NoAdresseExpedition)
                ff.Add(new Field("no_adresses", _CurrentData.NoAdresseExpedition));
            if (_CurrentData.NoProfilExpediteur != _OriginData.NoProfilExpediteur)
                ff.Add(new Field("no_profil", _CurrentData.NoProfilExpediteur));
            if (_CurrentData.IdColis != _OriginData.IdColis)
                ff.Add(new Field("id_colis", _CurrentData.IdColis));
            if (_CurrentData.Poids != _OriginData.Poids)
                ff.Add(new Field("poids", _CurrentData.Poids));
           
            // The update targets the parcel number, so it has to be built after the insert has set
            // _NoColis.
            InstructionUpdate u = new InstructionUpdate("si_colis", ff, _NoColis);

            // Each detail returns its own instruction or null, and the instructions travel inside
            // the parcel update.
            foreach (DetailColis dcol in _Details.Values)
            {
                Instruction i = dcol.Sauvegarde();
                if (i != null)
                    u.Instructions.Add(i);
            }

            // Nothing is sent when neither the columns nor the details changed.
            if (u.Fields.Count > 0 || u.Instructions.Count > 0)
                ctx.SendToReplicateur(u, RepPriorities.PrioriteCreation, JobTypes.JobEcriture);
        }

        /// <summary>
        /// Marks the parcel as sent now. Like the two methods below, it changes memory only;
        /// Sauvegarde writes the date and then creates the debit.
        /// </summary>
        internal void SetConfirmationEnvoi()
        {
            _CurrentData.DateEnvoi = DateTime.Now;
        }

        public void ConfirmationReception()
        {
            _CurrentData.DateReception = DateTime.Now;
        }

        /// <summary>
        /// Resets the receipt date to the default, which Sauvegarde writes as %nil%.
        /// </summary>
        public void ConfirmationNonReception()
        {
            _CurrentData.DateReception = new DateTime(2000, 1, 1);
        }

        /// <summary>
        /// Delivered quantity of an order detail in this parcel; 0 when the parcel doesn't contain
        /// that detail.
        /// </summary>
        public int QueryQty(DetailLigneCommandeClient Detail)
        {
            if (!_Details.ContainsKey(Detail.NoDetail))
                return 0;

            return _Details[Detail.NoDetail].QteLiv;
        }

        /// <summary>
        /// Creates the DetailColis on first use for this order detail, then lets it apply the
        /// quantity; nothing is saved until Sauvegarde.
        /// </summary>
        public void ChangeQty(DetailLigneCommandeClient Detail, int Qte)
        {
            DetailColis det;
            if (!_Details.ContainsKey(Detail.NoDetail))
            {
                det = new DetailColis(this, Detail);
                _Details.Add(Detail.NoDetail, det);
            }
            else
            {
                det = _Details[Detail.NoDetail];
            }

            det.ChangeQty(Qte);
        }

        /// <summary>
        /// Finds the order line by critmod and its detail by size, and throws a translated
        /// exception when either isn't part of the order.
        /// </summary>
        public void ChangeQty(string no_critmod, string no_libtaille, int Qte)
        {
            LigneCommandeClient lig = Commande.FindLigneByNoCritmod(no_critmod);
            if (lig == null)
                throw new Exception(LoadPack.Translate("Ce modèle ne fait pas partie de la commande spécifiée !"));

            DetailLigneCommandeClient det = lig.FindDetailByNoLibTaille(no_libtaille);
            if (det == null)
                throw new Exception(LoadPack.Translate("Cette taille ne fait pas partie de la commande spécifiée !"));

            ChangeQty(det, Qte);
        }

        /// <summary>
        /// Passes minus each detail's current quantity to its ChangeQty; the entries themselves
        /// stay in the parcel.
        /// </summary>
        public void Vider()
        {
            foreach (DetailColis col in _Details.Values)
                col.ChangeQty(-col.QteLiv);
        }

        /// <summary>
        /// Mails the shipping notice for a sent parcel holding at least one item, with the rendered
        /// invoices and delivery note attached as PDFs. SendMessages is still called, with an empty
        /// list, when the parcel isn't sent or is empty.
        /// </summary>
        public void SendMailEnvoi(ContexteMetier ctx)
        {
            List<ralrifen_Systeme.IMail.UMessage> messages = new List<ralrifen_Systeme.IMail.UMessage>();
            if (IsSent && ColisQte > 0)
            {
                IPrintableFormater report;

                EMElementLibrary library = null;

				library = EMElementLibrary.CreateFromBdd(ctx, false);

                List<RepGestionBase.Utilitaire.IMessage.UMessageAttachment> pjs = new List<RepGestionBase.Utilitaire.IMessage.UMessageAttachment>();

                string filename = Path.GetTempFileName();
                try
                {
                    // On a rendering failure, the inner catch deletes the temp file and rethrows,
                    // and the outer catch deletes it again and carries on, so the mail goes out
                    // without that attachment.
                    report = GetFactures(ctx, library);
                    try
                    {

                        PDF pdf = new PDF(report);
                        pdf.Render(ctx.ProgressTraitment, ctx.UserParams, filename, false);

                        // Quel est le nom du fichier de la facture ?
                        string name_file;

                        // Attachment name: none when no invoice exists, one numbered name for a
                        // single invoice, or a joined list otherwise. For three invoices A, B and
                        // C the name is "n°A, n°B et n°C.pdf", because the separator before the
                        // last one is " et ".
                        string[] no_factures = GetExistingFactureNo(ctx, NoColis);
                        if (no_factures.Length == 0)
                            name_file = null;
                        else if (no_factures.Length == 1)
                            name_file = LoadPack.StringFormat("Facture n°{0}.pdf", GetFactureCode(ctx, no_factures[0]));
                        else
                        {
                            StringBuilder name_str = new StringBuilder();
                            int num = 0;
                            foreach (string no_facture in no_factures)
                            {
                                num++;
                                if (num == no_factures.Length)
                                    name_str.Append(LoadPack.Translate(" et "));
                                else if (name_str.Length > 0)
                                    name_str.Append(", ");
                                name_str.Append(LoadPack.StringFormat("n°{0}", GetFactureCode(ctx, no_facture)));
                            }
                            name_str.Append(".pdf");
                            name_file = name_str.ToString();
                        }

                        if (name_file != null)
                            pjs.Add(RepGestionBase.Utilitaire.IMessage.UMessageAttachment.CreateFromFile(filename, name_file, "application/pdf", true));
                    }
                    catch (Exception e)
                    {
                        File.Delete(filename);
                        throw new Exception(LoadPack.Translate("Erreur lors du rendu de la facture"), e);
                    }
                }
                catch
                {
                    File.Delete(filename);
                }

                try
                {
                    // The delivery note is rendered to a second temp file, and a failure there is
                    // handled the same way, leaving out that attachment.
                    string filename2 = Path.GetTempFileName();
                    try
                    {
                        report = GetBonLivraison(ctx, library);
                        PDF pdf = new PDF(report);
                        pdf.Render(ctx.ProgressTraitment, ctx.UserParams, filename2, false);

                        pjs.Add(RepGestionBase.Utilitaire.IMessage.UMessageAttachment.CreateFromFile(filename2, LoadPack.StringFormat("Bon de Livraison n°{0}.pdf", CodeColisFormated), "application/pdf", true));
                    }
                    catch (Exception e)
                    {
                        File.Delete(filename);
                        File.Delete(filename2);
                        throw new Exception(LoadPack.Translate("Erreur lors du rendu de la facture"), e);
                    }
                }
                catch
                {
                    File.Delete(filename);
                }

                // Sends the full shipment mail when nothing is left to deliver on the order, and
                // the partial shipment mail otherwise.
                if (Commande.PlusRienALivrer())
                    messages.AddRange(CommandeClient.GetMessages(ctx, TypeMailSiteInternet.Expedition, Commande, this, null, pjs));
                else
                    messages.AddRange(CommandeClient.GetMessages(ctx, TypeMailSiteInternet.ExpeditionPartielle, Commande, this, null, pjs));
            }
            Commande.SendMessages(ctx, messages);
        }

        #region Enumerable
        /// <summary>
        /// Enumerates the details in the dictionary's own order; ColisQte and CreateDebit go
        /// through this enumerator.
        /// </summary>
        public IEnumerator<DetailColis> GetEnumerator()
        {
            return _Details.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _Details.Values.GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Temp file path of a label, built from NoColis and a suffix. The same parcel number maps
        /// to the same files on every call, so an existing label is reused.
        /// </summary>
        private string obtenirNomFichierEtiquette(string format)
        {
            return Path.Combine(Path.GetTempPath(), "etq-pdf-polaris-colis-" + NoColis + format);
        }
    }
}
