/*
 * Loads, edits and saves customer orders, each made of a header, product lines with per-size
 * details, parcels and payments. The CreateFrom* methods build a SQL condition for
 * CreateFromCondition, which reads headers, then lines, then parcels and payments, all on one
 * pooled connection. Edits change _CurrentData while _OriginData keeps the header as loaded.
 * Quantity and payment methods mark totals stale and move the state through ChangeEtatCde, queuing
 * mails and SMS in _Messages. Sauvegarde checks required fields, recomputes totals and sends an
 * insert or a diff-based update to the replicator. It then posts payments into a sales day, saves
 * parcels, and only then sends the queued messages and announcements.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Text;
using System.Data;

using InfosReaders;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire.IMessage;
using RepGestionSQL;
using LoadResources;
using sydaZo.GestionCdes.Enums;
using sydaZo.GestionCdes.FIAnet;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;
using TemplateObjet.ParamsControl.TypeParametre;
using CustomReports;
using VReport.Formaters;
using ManagedReports.Elements;
using ralrifen_Systeme.IMail;
using System.Text.RegularExpressions;
using sydaZo.Parametrage;
using torbeZo;
using norteRo.Metier.Vente;
using norteRo.Metier.BaseSetup;
using ralrifen_Ventes;
using norteRo.QueVeuxTu;
using norteRo.Metier.Mouvement;
using sydaZo.GestionFP;

namespace sydaZo.GestionCdes
{
    #region Messager pour notre MetierCommande

    /// <summary>
    /// Enumerating an order yields its LigneCommandeClient objects, one per product NoCritmod, in
    /// the enumeration order of the _LignesCommande dictionary. GetResumeCde, CompleteMessage and
    /// CreationColisAvecQteRestante walk the order this way, and each line in turn enumerates its
    /// size details.
    /// </summary>
    public class CommandeClient : IEnumerable<LigneCommandeClient> {
            
        #region Methodes static

        /// <summary>
        /// Produit les commandes clients répondant à une condition sur la table si_entcdecli
        /// </summary>
        /// <param name="Condition">Condition SQL sur la table si_entcdecli</param>
        /// <returns>Tableau de CdeCli</returns>
        static CommandeClient[] CreateFromCondition(RepGestionBase.ContexteMetier ctx, string Condition) {
            // Unpacks the context into its progress handler, pool and user parameters. Condition
            // goes verbatim after WHERE in the header query, so any value in it must already be
            // escaped, as the public overloads do with EscapeSql or GenerationINCote.
            return CommandeClient.CreateFromCondition(ctx.ProgressTraitment, ctx.Pool, Condition, ctx.UserParams);
        }

        /// <summary>
        /// Context overload of the single-order lookup by internal number; it returns null rather
        /// than throwing when no header row matches.
        /// </summary>
        public static CommandeClient CreateFromNoCdeClient(RepGestionBase.ContexteMetier ctx, string NoCdeClient) {
            return CommandeClient.CreateFromNoCdeClient(ctx.ProgressTraitment, ctx.Pool, ctx.UserParams, NoCdeClient);
        }

        /// <summary>
        /// Context overload of the lookup by external order number (column no_external); it returns
        /// null when nothing matches.
        /// </summary>
        public static CommandeClient CreateFromExternalNoCdeClient(RepGestionBase.ContexteMetier ctx, string NoExternalCdeClient) {
            return CommandeClient.CreateFromExternalNoCdeClient(ctx.ProgressTraitment, ctx.Pool, ctx.UserParams, NoExternalCdeClient);
        }

        /// <summary>
        /// Context overload of the batch loader; an order whose number matches no header is simply
        /// absent from the returned array.
        /// </summary>
        public static CommandeClient[] CreateFromNoCdesClient(RepGestionBase.ContexteMetier ctx, params string[] NoCdesClient) {
            return CommandeClient.CreateFromNoCdesClient(ctx.ProgressTraitment, ctx.Pool, ctx.UserParams, NoCdesClient);
        }

        public static CommandeClient CreateFromNoCdeClient(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, IParamsValues UserParams, string NoCdeClient) {
            // The number is escaped with EscapeSql before it is placed between quotes. When the
            // number exists, rb[0] is the only entry. An unknown number gives an empty array and
            // so null.
            CommandeClient[] rb = CommandeClient.CreateFromCondition(LoadingTraitment, SqlPool, String.Format("e.no_si_entcdecli = '{0}'", EscapeSql(NoCdeClient)), UserParams);
            if (rb.Length > 0)
                return rb[0];
            return null;
        }

        public static CommandeClient CreateFromExternalNoCdeClient(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, IParamsValues UserParams, string NoExternalCdeClient) {
            // Same shape as the internal-number lookup, but it filters on e.no_external. If
            // several headers share an external number, all are loaded with their lines, parcels
            // and payments, and only the first value of the result array is returned.
            CommandeClient[] rb = CommandeClient.CreateFromCondition(LoadingTraitment, SqlPool, String.Format("e.no_external = '{0}'", EscapeSql(NoExternalCdeClient)), UserParams);
            if (rb.Length > 0)
                return rb[0];
            return null;
        }

        public static CommandeClient[] CreateFromNoCdesClient(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, IParamsValues UserParams, params string[] NoCdesClient) {
            // GenerationINCote quotes the numbers into the IN list, not EscapeSql. The result may
            // hold fewer orders than numbers passed, and its order follows the internal
            // dictionary, not the argument order.
            return CommandeClient.CreateFromCondition(LoadingTraitment, SqlPool, String.Format("e.no_si_entcdecli IN ({0})", StringSQL.GenerationINCote(NoCdesClient)), UserParams);
        }

        /// <summary>
        /// Produit les commandes clients, avec leurs lignes, colis et règlements, répondant à la condition spécifiée
        /// </summary>
        /// <param name="Condition">Condition SQL sur la table si_entcdecli</param>
        /// <returns>Tableau de CdeCli</returns>
        private static CommandeClient[] CreateFromCondition(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool, string Condition, IParamsValues UserParams) {
            // All queries of one load share this connection. Parcels and payments reach it through
            // SqlDirectConnection wrappers. The finally block returns it with Delock whether the
            // load ends normally or throws.
            IDbConnection cnx = SqlPool.GetConnection(LoadingTraitment);
            try {
                // Maps order number to order. The header handler fills it through ContextData, the
                // lines handler reads it directly, and the parcel and payment steps look orders up
                // in it, so this is the one place where loaded orders are matched back.
                Dictionary<string, CommandeClient> cdesCli = new Dictionary<string, CommandeClient>();

                StringBuilder sql = new StringBuilder();
                // The header handler reads these first 23 columns by position: 1 site, 5 address
                // link, 6 date, 7 etat, 8 to 10 amounts, 11 texte, 14 type, 15 shop, 16
                // cancellation date, 17 code_ent, 18 and 19 fianet_sac columns, 20 ip, 21 flags,
                // 22 tag. Inserting or moving a column here shifts every ordinal used below. The
                // appended entity fields are read by alias prefix instead.
                sql.Append("SELECT e.no_si_entcdecli, e.no_si_site, e.no_adresses, e.no_membre, e.no_profil, e.no_si_entcde_adr_liv, UPPER(e.date_cde), e.etat, e.remise_client, e.frais_de_port, e.totalttc, e.texte, a.no_adresses, e.no_external AS e_external, e.typecommande, e.no_magasin, e.date_annulation, e.code_ent, e.fianet_sac, e.fianet_sac_info, ip, e.flags, e.tag, ");
                sql.Append(ConfigSiteInternet.GetSqlFields("sic", "sicmag", "sicpays", "sicmon", "sicsoc", "sicsocpays"));
                sql.Append(", ");
                sql.Append(InfosClient.GetSqlFields("m"));
                sql.Append(", ");
                sql.Append(InfosAdresse.GetSqlFields("adr_l", "pays_l"));
                sql.Append(", ");
                sql.Append(InfosAdresse.GetSqlFields("adr_f", "pays_f"));
                sql.Append(", ");
                sql.Append(InfosProfil.GetSqlFields("pr"));
                sql.Append(", ");
                sql.Append(InfosTransporteur.GetSqlFields("trp"));
                // Every join is a LEFT JOIN, so a header still yields a row when its site, member,
                // address, profile or carrier is missing; that alias's columns then come back
                // NULL. The delivery address is reached through si_entcde_adr_liv, the billing
                // address directly from e.no_adresses.
                sql.Append(" FROM si_entcdecli AS e LEFT JOIN si_entcde_adr_liv AS a ON (e.no_si_entcde_adr_liv = a.no_si_entcde_adr_liv) ");
                sql.Append("LEFT JOIN si_site AS sic ON (sic.no_si_site = e.no_si_site) ");
                sql.Append("LEFT JOIN magasin AS sicmag ON (sicmag.no_magasin = sic.no_magasin) ");
                sql.Append("LEFT JOIN monnaies AS sicmon ON (sicmon.no_monnaies = sicmag.no_monnaies) ");
                sql.Append("LEFT JOIN pays AS sicpays ON (sicpays.no_pays = sicmag.no_pays) ");
                sql.Append("LEFT JOIN societe AS sicsoc ON (sicsoc.no_societe = sicmag.no_societe) ");
                sql.Append("LEFT JOIN pays AS sicsocpays ON (sicsocpays.no_pays = sicsoc.no_pays) ");
                sql.Append("LEFT JOIN membre AS m ON (m.no_membre = e.no_membre) ");
                sql.Append("LEFT JOIN adresses AS adr_f ON (adr_f.no_adresses = e.no_adresses) ");
                sql.Append("LEFT JOIN adresses AS adr_l ON (adr_l.no_adresses = a.no_adresses) ");
                sql.Append("LEFT JOIN pays AS pays_f ON (pays_f.no_pays = adr_f.no_pays) ");
                sql.Append("LEFT JOIN pays AS pays_l ON (pays_l.no_pays = adr_l.no_pays) ");
                sql.Append("LEFT JOIN profil AS pr ON (pr.no_profil = e.no_profil) ");
                sql.Append("LEFT JOIN si_transporteur AS trp ON (trp.no_si_transporteur = e.no_si_transporteur) ");
                // Condition is appended as given and must use the e alias defined in the FROM
                // clause above.
                sql.Append("WHERE ");
                sql.Append(Condition);

                SQLDirectReader Reader = new SQLDirectReader(cnx, sql.ToString());
                // Runs when Execute delivers the result set. It takes the target dictionary from
                // ContextData, which is why ContextData is assigned before Execute is called.
                Reader.DatasTraitment += delegate(SQLDirectReader Reader2, SQLReaderResult SqlDataResult) {
                    Dictionary<string, CommandeClient> cdes = (Dictionary<string, CommandeClient>)Reader2.ContextData;
                    // One InfosReaderAntiDoubleInstance is created per result set and handed to
                    // the site reader and both address readers for every row.
                    InfosReaderAntiDoubleInstance antiDouble = new InfosReaderAntiDoubleInstance();
                    var dr = SqlDataResult.DataReader;
                    while (dr.Read()) {
                        Reader2.CancelCheck();

                        // A NULL cancellation date becomes DateTime.MinValue; _Modification treats
                        // MinValue as no date and writes the %nil% marker for it.
                        DateTime dateAnnulation = DateTime.MinValue;
                        if (!dr.IsDBNull(16))
                            dateAnnulation = dr.GetDateTime(16);

                        // The site block is read only when e.no_si_site is not NULL. Otherwise
                        // ConfigSiteInternet.Empty is passed, and the constructor records the
                        // origin site as %nil% if that object carries no number.
                        ConfigSiteInternet site = ConfigSiteInternet.Empty;
                        if (!dr.IsDBNull(1))
                            site = ConfigSiteInternet.CreateFromDataReader("sic", "sicmag", "sicpays", "sicmon", "sicsoc", "sicsocpays", dr, antiDouble);

                        // A NULL code_ent becomes 0, which makes FormatNoCde build the printable
                        // number from the internal number rather than from code_ent.
                        long codeEnt = 0;
                        if (!dr.IsDBNull(17))
                            codeEnt = dr.GetInt64(17);

                        // Arguments follow the ordinals of the SELECT list. etat is read as text
                        // and parsed with Enum.Parse, which accepts a member name or a numeric
                        // string and throws otherwise, aborting the whole load. typecommande and
                        // flags are plain integer casts. The external number is found through its
                        // e_external alias.
                        CommandeClient cde = new CommandeClient(
                            dr.GetString(0), dr.GetString(dr.GetOrdinal("e_external")), site,
                            InfosAdresse.CreateFromDataReader("adr_f", "pays_f", dr, antiDouble),
                            InfosClient.CreateFromDataReader("m", dr),
                            InfosProfil.CreateFromDataReader("pr", dr),
                            dr.GetString(5),
                            InfosAdresse.CreateFromDataReader("adr_l", "pays_l", dr, antiDouble),
                            StringSQL.FromSQLDateTime(dr.GetString(6)),
                            (CdeClientState)Enum.Parse(typeof(CdeClientState), dr.GetString(7)),
                            InfosTransporteur.CreateFromDataReader("trp", dr),
                            dr.GetDecimal(8), dr.GetDecimal(9), dr.GetDecimal(10),
                            dr.GetString(11), (TypeCdeClient)dr.GetInt32(14), dr.GetString(15), dateAnnulation,
                            codeEnt, dr.GetInt32(18), dr.GetString(19), dr.GetString(20), (FlagsCdeCli)dr.GetInt32(21), dr.GetString(22),
                            UserParams);
                        // Dictionary.Add throws on a repeated order number, so the condition and
                        // joins must yield at most one row per header.
                        cdes.Add(cde.NoCde, cde);
                    }
                };
                // Must be set before Execute, since the handler casts ContextData back to the
                // dictionary.
                Reader.ContextData = cdesCli;
                Reader.Execute(LoadingTraitment);

                // GenerationIN over the loaded numbers. An empty string means no header matched,
                // and the lines query is then skipped rather than sent with an empty IN list.
                string noCdes = StringSQL.GenerationIN(cdesCli.Keys);
                if (noCdes != "") {
                    StringBuilder sqlLignes = new StringBuilder();
                    // Column 0 is the owning order number; the line and detail readers read the
                    // rest through their alias prefixes. Because of the LEFT JOIN on si_detcdecli,
                    // one row comes back per size detail, or one row with NULL detail columns for
                    // a line without details.
                    sqlLignes.Append("SELECT l.no_si_entcdecli, ");
                    sqlLignes.Append(LigneCommandeClient.GetSqlFields("l", "c", "m", "n1", "n2", "n3", "n4", "sicrit", "simod"));
                    sqlLignes.Append(", ");
                    sqlLignes.Append(DetailLigneCommandeClient.GetSqlFields("d", "lt"));
                    sqlLignes.Append(" FROM si_ligcdecli AS l LEFT JOIN si_detcdecli AS d ON (l.no_si_ligcdecli = d.no_si_ligcdecli) ");
                    sqlLignes.Append(" LEFT JOIN si_entcdecli AS e ON (e.no_si_entcdecli = l.no_si_entcdecli) ");
                    sqlLignes.Append(" LEFT JOIN article AS a ON (a.no_article = d.no_article) ");
                    sqlLignes.Append(" LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille) ");
                    sqlLignes.Append(" LEFT JOIN critmod AS c ON (c.no_critmod = l.no_critmod) ");
                    sqlLignes.Append(" LEFT JOIN modele AS m ON (m.no_modele = c.no_modele) ");
                    sqlLignes.Append(" LEFT JOIN niveau1 AS n1 ON (c.no_niveau1 = n1.no_niveau1) ");
                    sqlLignes.Append(" LEFT JOIN niveau2 AS n2 ON (c.no_niveau2 = n2.no_niveau2) ");
                    sqlLignes.Append(" LEFT JOIN niveau3 AS n3 ON (c.no_niveau3 = n3.no_niveau3) ");
                    sqlLignes.Append(" LEFT JOIN niveau4 AS n4 ON (c.no_niveau4 = n4.no_niveau4) ");
                    // si_critmod and si_modele are joined on both the product and the order's own
                    // site, so per-site product data is attached to each line.
                    sqlLignes.Append(" LEFT JOIN si_critmod AS sicrit ON (sicrit.no_critmod = c.no_critmod AND sicrit.no_si_site = e.no_si_site) ");
                    sqlLignes.Append(" LEFT JOIN si_modele AS simod ON (simod.no_modele = c.no_modele AND simod.no_si_site = e.no_si_site) ");
                    // Sorting by order and then product keeps all rows of one order together. The
                    // handler can then hold the current order in a local variable and look the
                    // dictionary up only when the order number changes.
                    sqlLignes.AppendFormat("WHERE l.no_si_entcdecli IN ({0}) ORDER BY l.no_si_entcdecli, l.no_critmod", noCdes);

                    SQLDirectReader ReaderLignes = new SQLDirectReader(cnx, sqlLignes.ToString());
                    // cde caches the order of the previous row. Example: rows (A, 10, S), (A, 10,
                    // M), (B, 7, U) look up A once and B once. They produce one line for product
                    // 10 holding two details and one line for product 7.
                    ReaderLignes.DatasTraitment += delegate(SQLDirectReader Reader2, SQLReaderResult SqlDataResult) {
                        CommandeClient cde = null;
                        var dr = SqlDataResult.DataReader;
                        while (dr.Read()) {
                            Reader2.CancelCheck();

                            string noCde = dr.GetString(0);
                            // A row for an order absent from cdesCli is skipped. cde is left
                            // unchanged, so each further row of that same absent order repeats the
                            // check.
                            if (cde == null || cde.NoCde != noCde) {
                                if (!cdesCli.ContainsKey(noCde))
                                    continue;
                                cde = cdesCli[noCde];
                            }

                            // A line object is built from every row, but only the first one per
                            // NoCritmod is stored. Later rows switch to the stored line and the
                            // new object is discarded, so each row adds only its detail.
                            LigneCommandeClient ligne = LigneCommandeClient.CreateFromDataReader(cde, "l", "c", "m", "n1", "n2", "n3", "n4", "sicrit", "simod", dr);
                            if (cde._LignesCommande.ContainsKey(ligne.Produit.NoCritmod)) {
                                ligne = cde._LignesCommande[ligne.Produit.NoCritmod];
                            } else {
                                cde._LignesCommande.Add(ligne.Produit.NoCritmod, ligne);
                            }

                            // The detail is read from the same row with the d and lt aliases and
                            // attached to the stored line.
                            DetailLigneCommandeClient detail = DetailLigneCommandeClient.CreateFromDataReader(ligne, "d", "lt", dr);
                            ligne.AddDetail(detail);
                        }
                    };
                    ReaderLignes.ContextData = cdesCli;
                    ReaderLignes.Execute(LoadingTraitment);
                }

                // Parcels and payments are loaded only when at least one order was found.
                if (cdesCli.Count > 0) {
                    // Colis.CreateFromCde gets all loaded orders in one call. Each returned parcel
                    // is routed back through its Commande.NoCde, and a parcel whose number is not
                    // in the map is dropped.
                    foreach (Colis co in Colis.CreateFromCde(LoadingTraitment, new SqlDirectConnection(SqlPool, cnx), cdesCli.Values)) {
                        if (cdesCli.ContainsKey(co.Commande.NoCde))
                            cdesCli[co.Commande.NoCde]._Colis.Add(co);
                    }

                    // Payments are fetched one order at a time through LoadReglements, which
                    // clears and refills each order's list, so there is one query per loaded
                    // order.
                    foreach (CommandeClient commande in cdesCli.Values) {
                        commande.LoadReglements(LoadingTraitment, new SqlDirectConnection(SqlPool, cnx));
                    }

                    // The array follows the dictionary's enumeration order, not the SQL row order.
                    return new List<CommandeClient>(cdesCli.Values).ToArray();
                }

                // No header matched: the result is an empty array, never null.
                return new CommandeClient[0];
            } finally {
                SqlPool.Delock(cnx);
            }
        }

        /// <summary>
        /// Doubles backslashes first and single quotes second, so a value such as l'a\b becomes
        /// l''a\\b and can sit inside a quoted SQL literal. null is returned as is.
        /// </summary>
        private static string EscapeSql(string value) {
            if (value == null)
                return value;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        #endregion

        #region Constructeurs

        /// <summary>
        /// Base of every constructor. Only the user parameters are stored; every other field keeps
        /// its initializer, so the number is empty, _Exists is false and both header snapshots hold
        /// the EnteteCde defaults. These parameters later give the decimal count for amounts in
        /// GetResumeCde and CompleteMessage.
        /// </summary>
        private CommandeClient(IParamsValues UserParams) {
            _UserParams = UserParams;
        }

        /// <summary>
        /// Starts an unsaved order for a site. The profile number goes only into _CurrentData.
        /// SetSiteInternet then sets the site number and, because the default type is Standard, the
        /// shop of the site's Magasin. A site without a number is ignored and leaves both empty.
        /// </summary>
        public CommandeClient(ConfigSiteInternet Site, string NoProfil, IParamsValues UserParams)
            : this(UserParams) {
            this._CurrentData.NoProfil = NoProfil;
            this.SetSiteInternet(Site);
        }
            
        /// <summary>
        /// Constructeur par Valeur
        /// </summary>
        /// <param name="NoCde">Numéro de la commande client</param>
        /// <param name="Site">Site de vente</param>
        /// <param name="AdresseFact">Adresse de facturation</param>
        /// <param name="Membre">Membre</param>
        /// <param name="ProfilAffecte">Profil affecté à la commande</param>
        /// <param name="NoCdeClientAdrLiv">Numéro de cde pour l'adresse de livraison</param>
        /// <param name="AdresseLiv">Adresse de livraison</param>
        /// <param name="DateCde">Date de la commande client</param>
        /// <param name="EtatCde">Etat de la commande</param>
        /// <param name="Transporteur">Transporteur</param>
        /// <param name="Remise">Valeur en francs de la remise de la commande</param>
        /// <param name="Fdp">Valeur en francs des frais de port</param>
        /// <param name="TTC">Valeur en francs du total TTC de la commande</param>
        /// <param name="CdeClient">Type de commande client</param>
        internal CommandeClient(
            string NoCde, string ExternalNoCde, ConfigSiteInternet Site, InfosAdresse AdresseFact, InfosClient Membre, InfosProfil ProfilAffecte,
            string NoCdeClientAdrLiv, InfosAdresse AdresseLiv, DateTime DateCde, CdeClientState EtatCde,
            InfosTransporteur Transporteur, decimal Remise, decimal Fdp, decimal TTC,
            string Texte, TypeCdeClient CdeClient, string No_Magasin, DateTime Date_Annulation,
            long Code_Ent, int FIANetSAC, string FIANetSACInfo, string IP, FlagsCdeCli Flags, string Tag,
            IParamsValues UserParams)
            : this(UserParams) {

            // _Exists is true only for a non-empty, non-null number; Sauvegarde uses it to choose
            // between _Creation and _Modification.
            this._NoCdeClient = NoCde;
            this._Exists = (_NoCdeClient != "" && _NoCdeClient != null);
            this._ExternalNoCdeClient = ExternalNoCde;
            this._DateCde = DateCde;
            this._NoCdeClientAdrLiv = NoCdeClientAdrLiv;

            // These setters throw ArgumentException when given null or an object with an empty
            // number, so a loaded header whose member or either address has no number makes the
            // whole load fail. Each setter also copies the number into _CurrentData.
            this.SetClient(Membre);
            this.SetAdresseFacturation(AdresseFact);
            this.SetAdresseLivraison(AdresseLiv);
            this.Transporteur = Transporteur;
            this._ProfilAffecte = ProfilAffecte;
            // An empty site number is stored in the origin snapshot as %nil%. _Modification does
            // not write no_si_site when the current number is empty and the origin is %nil%, so a
            // site-less order produces no site update.
            var no_site_valid = Site.NoSite;
            if (Site.NoSite == null || Site.NoSite == "")
                no_site_valid = "%nil%";
            // Each header value goes into both _CurrentData, which edits change, and _OriginData,
            // which keeps the loaded value; _Modification sends only the columns where the two
            // differ. TotalInvalidated stays true, so the first total read recomputes from the
            // lines instead of using this stored TTC.
            this._CurrentData.NoProfil = ProfilAffecte.NoProfil;
            this._CurrentData.EtatCde = EtatCde;
            this._CurrentData.TotalRemise = Remise;
            this._CurrentData.TotalFraisDePortTTC = Fdp;
            this._CurrentData.TotalTTC = TTC;
            this._CurrentData.Texte = Texte;
            this._CurrentData.CdeClient = CdeClient;
            this._CurrentData.No_Magasin = No_Magasin;
            this._CurrentData.Date_Annulation = Date_Annulation;
            // Code_Ent is set only in _CurrentData. It feeds FormatNoCde and the reservation
            // check, and _Modification never compares or rewrites it.
            this._CurrentData.Code_Ent = Code_Ent;
            this._CurrentData.FIAnetSAC = (FIAnet_SAC.CtrlState)FIANetSAC;
            this._CurrentData.FIAnetSACInfo = FIANetSACInfo;
            this._CurrentData.InternauteIP = IP;
            this._CurrentData.Flags = Flags;
            this._CurrentData.Tag = Tag;

            // The origin numbers are read from the objects passed in, matching what the setters
            // above copied into _CurrentData.
            this._OriginData.NoSite = no_site_valid;
            this._OriginData.NoAdresseFacturation = AdresseFact.NoAdresse;
            this._OriginData.NoMembre = Membre.NoMembre;
            this._OriginData.NoProfil = ProfilAffecte.NoProfil;
            this._OriginData.NoAdresseLivraison = AdresseLiv.NoAdresse;
            this._OriginData.EtatCde = EtatCde;
            this._OriginData.TotalRemise = Remise;
            this._OriginData.TotalFraisDePortTTC = Fdp;
            this._OriginData.TotalTTC = TTC;
            this._OriginData.Texte = Texte;
            // Read back through the Transporteur property, which was set above from the carrier
            // argument.
            this._OriginData.NoTransporteur = this.Transporteur.NoTransporteur;
            this._OriginData.CdeClient = CdeClient;
            this._OriginData.No_Magasin = No_Magasin;
            this._OriginData.Date_Annulation = Date_Annulation;
            this._OriginData.FIAnetSAC = (FIAnet_SAC.CtrlState)FIANetSAC;
            this._OriginData.FIAnetSACInfo = FIANetSACInfo;
            this._OriginData.InternauteIP = IP;
            this._OriginData.Flags = Flags;
            this._OriginData.Tag = Tag;
            // Runs after the type is stored, so for a Standard order the shop number is replaced
            // by the site's shop, while other types keep the loaded no_magasin.
            // _CurrentData.NoSite is set here only when the site has a number different from the
            // one already held.
            this.SetSiteInternet(Site);
        }
        #endregion

        #region Methodes

        /// <summary>
        ///  Construction d'une commande client 
        /// </summary>
        /// <param name="Date_Cde"></param>
        /// <returns>Une nouvelle commande client</returns>
        public static CommandeClient CreateCommande(DateTime Date_Cde, IParamsValues UserParams) {
            // Creates an unsaved order in ENSAISIE state with the given date. Member, shop and
            // addresses are still empty, so SetCommandeClient or the setters must fill them before
            // Sauvegarde passes its required-field checks.
            return new CommandeClient(UserParams) { _CurrentData = { EtatCde = CdeClientState.ENSAISIE }, _DateCde = Date_Cde };
        }

        /// <summary>
        /// Spécifie les données d'une nouvelle commande client
        /// <seealso cref="CreateCommande"/>
        /// </summary>
        /// <param name="TypeCdeClient"></param>
        /// <param name="No_Magasin"></param>
        /// <param name="No_Membre"></param>
        /// <param name="No_Adresses"></param>
        /// <param name="Date_Cde"></param>
        /// <param name="Texte"></param>
        /// <param name="Date_Annulation"></param>
        /// <param name="No_Profil"></param>
        public void SetCommandeClient(
            TypeCdeClient TypeCdeClient,
            string No_Magasin, string No_Membre, string No_Adresses, DateTime Date_Cde,
            string Texte, DateTime Date_Annulation, string No_Profil) {

            // Writes raw numbers into _CurrentData only. The InfosAdresse, InfosClient and site
            // objects stay as they were, so AdresseLivraison, Client and SiteInternet keep
            // returning the previous objects. State becomes SAISIE, and site and carrier get the
            // %nil% marker.
            _CurrentData.EtatCde = CdeClientState.SAISIE;
            _CurrentData.NoSite = "%nil%";
            // An empty or null profile is stored as %nil% instead of an empty string.
            if (No_Profil != null && No_Profil != "") {
                _CurrentData.NoProfil = No_Profil;
            } else
                _CurrentData.NoProfil = "%nil%";
            // The same address number is used for billing and delivery.
            _CurrentData.NoAdresseFacturation = No_Adresses;
            _CurrentData.NoAdresseLivraison = No_Adresses;
            _CurrentData.NoMembre = No_Membre;
            _DateCde = Date_Cde;
            _CurrentData.NoTransporteur = "%nil%";
            _CurrentData.Texte = Texte;
            _CurrentData.No_Magasin = No_Magasin;
            _CurrentData.Date_Annulation = Date_Annulation;
            // The type is applied only to an order not yet saved; an existing order keeps its
            // stored type.
            if (!this._Exists) {
                this._CurrentData.CdeClient = TypeCdeClient;
            }
        }

        /// <summary>
        /// Stored as text. FormatNoCde prints it instead of the internal number unless it is "0",
        /// and _Creation converts it back with Convert.ToInt64.
        /// </summary>
        public void SetExternalNo(int NoCde) {
            _ExternalNoCdeClient = NoCde.ToString();
        }

        /// <summary>
        /// Sets a number but marks the order as not existing, so the next Sauvegarde inserts a row
        /// carrying this explicit no_si_entcdecli rather than one numbered by the replicator.
        /// </summary>
        public void ForceNoCdeCli(string NoCde) {
            this._NoCdeClient = NoCde;
            this._Exists = false;
        }

        /// <summary>
        /// Convert.ToInt64 throws FormatException for non-numeric text and gives 0 for null. A
        /// positive value makes _Creation write code_ent itself.
        /// </summary>
        public void SetCodeEnt(string CodeEnt) {
            _CurrentData.Code_Ent = Convert.ToInt64(CodeEnt);
        }

        /// <summary>
        /// Retourne une chaine de Caractères représentant le numéro de la commande au format imprimable
        /// </summary>
        /// <returns>Identifiant de la commande au format imprimable</returns>
        public static string FormatNoCde(string No, string No_External, long Code_Ent, DateTime DateCde, TypeCdeClient TypeCdeClient) {
            // An external number wins unless it is null, empty or "0". Otherwise an empty internal
            // number gives an empty string.
            if (No_External != null && No_External != "" && No_External != "0")
                return No_External;
            if (No == "")
                return "";
            // Without code_ent, the internal number is split into its low 14 bits (mask 16383) and
            // the bits above: 49155 gives 3 and 3, printed "3-000003". A non-numeric number throws
            // in Convert.ToInt64; null converts to 0 and prints "0-000000".
            if (Code_Ent == 0) {
                long NoVal = Convert.ToInt64(No);
                return String.Format("{0}-{1:000000}", NoVal & 16383, NoVal >> 14);
            } else {
                // With code_ent, the result is the type's integer value, then the last two digits
                // of the order year, then the low 14 bits padded to 4 digits and the higher bits
                // padded to 6. For type value 1 and code_ent 16385 this gives "1" + YY + "0001" +
                // "000001".
                return ((int)TypeCdeClient).ToString() + DateCde.Year.ToString().Substring(2, 2) + String.Format("{0:0000}{1:000000}", (Code_Ent & 16383), Code_Ent >> 14);
            }
        }
            
        #region Chargements

        /// <summary>
        /// True only after a load with a non-empty number, and chooses insert or update in
        /// Sauvegarde. ForceNoCdeCli and PasseEnNewCde set it back to false.
        /// </summary>
        private bool _Exists = false;                                   // La commande existe en base
        private IParamsValues _UserParams;                              // Paramètres de l'utilisateur
        private string _NoCdeClient = "";                               // No de la commande
        /// <summary>
        /// "0" means no external number for FormatNoCde. _Creation passes the value through
        /// Convert.ToInt64, so it must stay numeric text.
        /// </summary>
        private string _ExternalNoCdeClient = "0";                      // No de la commande externe (FIANET)
        /// <summary>
        /// Number of the si_entcde_adr_liv row that links the order to its delivery address;
        /// _Modification updates that row by this number when the delivery address changes.
        /// </summary>
        private string _NoCdeClientAdrLiv = "";                         // No de l'association adresses/commande
        private DateTime _DateCde = DateTime.Now;                       // Date de la commande
        /// <summary>
        /// Header values as currently edited; setters, state changes and total computations write
        /// here.
        /// </summary>
        private readonly EnteteCde _CurrentData = new EnteteCde();      // Données de l'entête commande
        /// <summary>
        /// Header values as loaded. _Modification compares each field with _CurrentData to decide
        /// which columns to update. Clearing NoProfil here forces the profile to be written and can
        /// trigger the assignment announcement.
        /// </summary>
        private readonly EnteteCde _OriginData = new EnteteCde();       // Sauvegarde des données de l'entête commande
        /// <summary>
        /// One line per product, keyed by NoCritmod; sizes live in each line's details. AddQte,
        /// FixeQte and ChangeQte create the line on first use.
        /// </summary>
        private Dictionary<string, LigneCommandeClient> _LignesCommande = new Dictionary<string, LigneCommandeClient>();    // Lignes de commandes
        private readonly List<Colis> _Colis = new List<Colis>();        // Liste des colis
        /// <summary>
        /// Parcels that CancelColis removed after they were saved; _Modification issues a delete
        /// for each one not yet sent.
        /// </summary>
        private readonly List<Colis> _ColisToDelete = new List<Colis>();// Liste des colis à supprimer
        /// <summary>
        /// Customer messages queued by Messages(). Sauvegarde sends them all and clears the list at
        /// its end. GetMessages also locks on this list while it reads the mail template.
        /// </summary>
        private readonly List<UMessage> _Messages = new List<UMessage>(); // Liste de messages envoyés
        private readonly List<Colis> _ColisToWarn = new List<Colis>();  // Liste des colis à avertir pour celle commande
        /// <summary>
        /// When true, Sauvegarde calls Announce once the save and messages are done. _Creation,
        /// _Modification and AffecteCommandeWithMsg set it.
        /// </summary>
        private bool _AffectMsgAfterSave = false;
        /// <summary>
        /// Maps barcode text to product and size. LoadBarCodes fills it, keeping the first row for
        /// each code, and GetInfosBarCode reads it.
        /// </summary>
        private Dictionary<string, InfosCodeBarres> _CodesBarres = new Dictionary<string, InfosCodeBarres>(); // Code barres référencés
        private InfosClient _InfosClient = InfosClient.Empty;           // Informations sur le membre
        private ConfigSiteInternet _SiteInternet = ConfigSiteInternet.Empty;
        private InfosAdresse _AdresseLivraison = InfosAdresse.Empty;    // Adresse de livraison
        private InfosAdresse _AdresseFacturation = InfosAdresse.Empty;  // Adresse de facturation
        private InfosProfil _ProfilAffecte = InfosProfil.Empty;         // Profil affecté à la commande
        /// <summary>
        /// Stays null until SetProfilDeTravail sets it or CreationColisAvecQteRestante fills it
        /// with the assigned profile.
        /// </summary>
        private InfosProfil _CurrentProfil = null;                      // Profil associé à un internaute
        private InfosTransporteur _Transporteur = InfosTransporteur.Empty;// Transporteur d'acheminement
        private List<InfosCdeCliReglement> _Reglements = new List<InfosCdeCliReglement>();   // Règlements de la commande
        public bool ByPassEmail = true;

        #endregion

        #region Accesseurs

        public string NoCde { get { return this._NoCdeClient; } }

        public string ExternalNoCde { get { return this._ExternalNoCdeClient; } }

        /// <summary>
        /// Printable number, computed on each read from the current number, external number,
        /// code_ent, order date and type.
        /// </summary>
        public string CodeCdeFormated { get { return CommandeClient.FormatNoCde(this._NoCdeClient, this._ExternalNoCdeClient, this._CurrentData.Code_Ent, this.DateCde, this.CdeClient); } }

        /// <summary>
        /// True as soon as one attached parcel reports HaveDebit; an order without parcels gives
        /// false.
        /// </summary>
        public bool HavingFacture {
            get {
                foreach (Colis Colis in this._Colis) {
                    if (Colis.HaveDebit)
                        return true;
                }
                return false;
            }
        }

        public InfosClient Client { get { return this._InfosClient; } }

        /// <summary>
        /// Setting the carrier also copies its number into _CurrentData, which is what _Creation
        /// writes and _Modification compares.
        /// </summary>
        public InfosTransporteur Transporteur {
            set {
                this._Transporteur = value;
                this._CurrentData.NoTransporteur = this._Transporteur.NoTransporteur;
            }
            get {
                return this._Transporteur;
            }
        }

        /// <summary>
        /// Returns a copy, so adding to the array does not add a payment; use AddReglement,
        /// AddReglementBon or RecordReglement.
        /// </summary>
        public InfosCdeCliReglement[] Reglements { get { return this._Reglements.ToArray(); } }

        public CdeClientState Etat { get { return this._CurrentData.EtatCde; } }

        /// <summary>
        /// Recomputes all totals from the lines when they are marked stale, then returns the cached
        /// value. TotalInvalidated starts true, so even a freshly loaded order recomputes on first
        /// read.
        /// </summary>
        public decimal TotalHT {
            get {
                if (this._CurrentData.TotalInvalidated)
                    this.CalculTotal();
                return this._CurrentData.TotalHT;
            }
        }

        public decimal TotalTVA {
            get {
                if (this._CurrentData.TotalInvalidated)
                    this.CalculTotal();
                return this._CurrentData.TotalTVA;
            }
        }

        /// <summary>
        /// Reading also refreshes stale totals, although CalculTotal never changes the discount.
        /// Setting it does not mark totals stale.
        /// </summary>
        public decimal TotalRemise {
            get {
                if (this._CurrentData.TotalInvalidated)
                    this.CalculTotal();
                return this._CurrentData.TotalRemise;
            }
            set {
                this._CurrentData.TotalRemise = value;
            }
        }

        /// <summary>
        /// Read as stored, with no recomputation; setting it marks totals stale.
        /// </summary>
        public decimal TotalFraisDePortTTC {
            get {
                return this._CurrentData.TotalFraisDePortTTC;
            }
            set {
                this._CurrentData.TotalFraisDePortTTC = value;
                this.Invalidate();
            }
        }


        public decimal TotalTTC {
            get {
                if (this._CurrentData.TotalInvalidated)
                    this.CalculTotal();
                return this._CurrentData.TotalTTC;
            }
        }

        /// <summary>
        /// Lines TTC minus discount plus shipping: lines at 400, a discount of 100 and shipping of
        /// 10 give 310, the figures of GetResumeCde's sample table.
        /// </summary>
        public decimal TotalGeneralTTC { get { return this.TotalTTC - this.TotalRemise + this.TotalFraisDePortTTC; } }


        /// <summary>
        /// Sum of every payment amount, with refunds counted as negative amounts; recomputed on
        /// each read.
        /// </summary>
        public decimal TotalReglement {
            get {
                decimal Total = 0;
                foreach (InfosCdeCliReglement Reg in this._Reglements) {
                    Total += Reg.Montant;
                }
                return Total;
            }
        }

        /// <summary>
        /// Remaining, delivered and ordered quantities are each the plain sum of that figure over
        /// the lines; an order without lines gives 0 for all three.
        /// </summary>
        public int QteRestante {
            get {
                int qte = 0;
                foreach (LigneCommandeClient l in this._LignesCommande.Values) {
                    qte += l.QteRestante;
                }
                return qte;
            }
        }

        public int QteLivree {
            get {
                int qte = 0;
                foreach (LigneCommandeClient l in this._LignesCommande.Values) {
                    qte += l.QteLivree;
                }
                return qte;
            }
        }

        public int QteCde {
            get {
                int qte = 0;
                foreach (LigneCommandeClient l in this._LignesCommande.Values) {
                    qte += l.QteCde;
                }
                return qte;
            }
        }

        /// <summary>
        /// False once the order is ANNULEE, LIVREE or PERDUE; every other state counts as
        /// modifiable.
        /// </summary>
        public bool IsModifiable {
            get {
                return this.Etat != CdeClientState.ANNULEE && this.Etat != CdeClientState.LIVREE && this.Etat != CdeClientState.PERDUE;
            }
        }

        /// <summary>
        /// General total minus payments: 310 - 110 leaves 200. It is negative when more was paid
        /// than owed, and _AddReglement then skips the payment confirmation.
        /// </summary>
        public decimal ResteAPayer { get { return this.TotalGeneralTTC - this.TotalReglement; } }

        /// <summary>
        /// Sums the lines' decimal ResteALivrer and truncates toward zero, so 2.5 units left gives
        /// 2. AddColis moves the order to ENPREPARATION when this is 0.
        /// </summary>
        public int ResteALivrer {
            get {
                decimal qteResteALivrer = 0;

                if (_LignesCommande != null) {
                    foreach (LigneCommandeClient LigneCommande in _LignesCommande.Values) {
                        qteResteALivrer += LigneCommande.ResteALivrer;
                    }
                }

                return (int)qteResteALivrer;
            }
        }

        public string Texte {
            get {
                return this._CurrentData.Texte;
            }
            set {
                this._CurrentData.Texte = value;
            }
        }

        public InfosProfil ProfilAffecte { get { return this._ProfilAffecte; } }

        public InfosAdresse AdresseFacturation { get { return this._AdresseFacturation; } }

        public InfosAdresse AdresseLivraison { get { return this._AdresseLivraison; } }

        public ConfigSiteInternet SiteInternet { get { return this._SiteInternet; } }

        /// <summary>
        /// Changing the date leaves the totals alone but changes the year used by FormatNoCde and
        /// by the reservation duplicate check.
        /// </summary>
        public DateTime DateCde {
            get {
                return this._DateCde;
            }
            set {
                this._DateCde = value;
            }
        }

        public DateTime Date_Annulation {
            get {
                return this._CurrentData.Date_Annulation;
            }
        }

        /// <summary>
        /// Read-only here. It changes through SetCommandeClient, through SetSiteInternet for
        /// Standard orders, and through ConvertToReservation.
        /// </summary>
        public string No_Magasin {
            get {
                return this._CurrentData.No_Magasin;
            }
        }

        public string InternauteIP {
            get {
                return this._CurrentData.InternauteIP;
            }
            set {
                this._CurrentData.InternauteIP = value;
            }
        }

        public string Tag {
            get {
                return this._CurrentData.Tag;
            }
            set {
                this._CurrentData.Tag = value;
            }
        }

        /// <summary>
        /// Bit flags. ConvertToReservation sets ConfirmationDemandee, ValideReservation clears it,
        /// and Announce reads it for reservations.
        /// </summary>
        public FlagsCdeCli Flags {
            get {
                return this._CurrentData.Flags;
            }
            set {
                this._CurrentData.Flags = value;
            }
        }

        public string FIANetSACInfo { get { return this._CurrentData.FIAnetSACInfo; } }

        public FIAnet_SAC.CtrlState FIANetSACEval { get { return this._CurrentData.FIAnetSAC; } }

        public InfosProfil CurrentProfil { get { return _CurrentProfil; } }

        public TypeCdeClient CdeClient { get { return this._CurrentData.CdeClient; } }
        
        #endregion

        /// <summary>
        /// A number counts as set only when it is not null, not empty and not "0".
        /// </summary>
        public static bool IsNoValid(string no) {
            return no != null && no != "" && no != "0";
        }

        /// <summary>
        /// Looks up a shipping rate only when the carrier number and the delivery address's country
        /// number are both set; a missing rate or missing data gives 0. The result is returned, not
        /// stored in TotalFraisDePortTTC.
        /// </summary>
        public decimal CalculFraisDePort(ProgressTraitment Traitment, ISqlConnectionsPool SqlPool) {
            FraisDePort Frais = null;
            if (IsNoValid(this._CurrentData.NoTransporteur) && this.AdresseLivraison != null
                && this.AdresseLivraison.Pays != null && IsNoValid(this.AdresseLivraison.Pays.NoPays)) {
                Frais = FraisDePort.LoadFromBase(Traitment, SqlPool, this._CurrentData.NoTransporteur, this.AdresseLivraison.Pays.NoPays);
            }
            if (Frais == null)
                return 0M;
            return Frais.CalculFrais(this);
        }

        /// <summary>
        /// A appeler si on modifie une information de la commande qui empecherait l'intégrité du
        /// total
        /// </summary>
        private void Invalidate() {
            // Marks the cached totals stale, so TotalHT, TotalTVA, TotalTTC and TotalRemise
            // recompute on their next read.
            this._CurrentData.TotalInvalidated = true;
        }

        /// <summary>
        /// Calcul les totaux
        /// </summary>
        private void CalculTotal() {
            // Only TTC and VAT are summed from the lines' own totals; discount and shipping keep
            // their stored values.
            this._CurrentData.TotalTTC = 0;
            this._CurrentData.TotalTVA = 0;

            foreach (LigneCommandeClient l in this._LignesCommande.Values) {
                this._CurrentData.TotalTTC += l.TotalGeneralTTC;
                this._CurrentData.TotalTVA += l.TotalTVA;
            }

            // HT is derived rather than summed: lines totalling 119.60 TTC with 19.60 VAT give
            // 100.00 HT.
            this._CurrentData.TotalHT = this._CurrentData.TotalTTC - this._CurrentData.TotalTVA;

            this._CurrentData.TotalInvalidated = false;
        }

        /// <summary>
        /// Builds the HTML table for the RESUME_CDE placeholder. Each row is one size detail,
        /// followed by summary rows for discount, shipping, general total, taxes, payments and
        /// amount due.
        /// </summary>
        public static string GetResumeCde(CommandeClient CdeCli) {
            StringBuilder Temp = new StringBuilder();

            Temp.AppendLine("<table class=\"infos_cde\">");
            Temp.AppendLine("<thead>");
            Temp.AppendLine("<tr>");
            Temp.AppendLine("<th>Réf.</th>");
            Temp.AppendLine("<th>Libellé</th>");
            Temp.AppendLine("<th>Taille</th>");
            Temp.AppendLine("<th>P.U.T.T.C.</th>");
            Temp.AppendLine("<th>Qté.</th>");
            Temp.AppendLine("<th>TVA</th>");
            Temp.AppendLine("<th>Montant</th>");
            Temp.AppendLine("</tr>");
            Temp.AppendLine("</thead>");

            // Amounts use the order's own user parameters for their decimal count; TailleDecimal 2
            // gives the format {0:F2}.
            if (CdeCli != null) {
                IParamsValues UserParams = CdeCli._UserParams;
                foreach (LigneCommandeClient LigneCde in CdeCli) {
                    foreach (DetailLigneCommandeClient DetailCom in LigneCde) {
                        // Normally the quantity shown is ordered minus cancelled, with the
                        // detail's own total. For a cancelled order, the full ordered quantity is
                        // shown at unit price instead, so a detail with 3 ordered and 3 cancelled
                        // still appears as 3 x Pvuttc.
                        decimal Total = DetailCom.TotalGeneralTTC;
                        int Qty = DetailCom.Qte_cde - DetailCom.Qte_annul;
                        if (CdeCli.Etat == CdeClientState.ANNULEE) {
                            Qty = DetailCom.Qte_cde;
                            Total = Qty * DetailCom.Pvuttc;
                        }
                        // Details with nothing to show are omitted.
                        if (Qty > 0) {
                            Temp.AppendLine("<tr>");
                            Temp.AppendLine("<td class=\"l_ref\">" + LigneCde.Produit.CodeModele.ToUpper() + "</td>");
                            // The label cell is always a non-breaking space.
                            Temp.AppendLine("<td class=\"l_libelle\">&nbsp;</td>");
                            Temp.AppendLine("<td class=\"l_taille\">" + DetailCom.Taille.Libelle.ToUpper() + "</td>");
                            Temp.AppendFormat("<td class=\"l_pv\">{0:F" + UserParams.LocalComportement.TailleDecimal + "}</td>", DetailCom.Pvuttc);
                            Temp.AppendFormat("<td class=\"l_qty\">{0}</td>", Qty);
                            // Taxe1 is held as a multiplier, so subtracting 1 gives the rate:
                            // 1.196 becomes 0.196, which the P2 format shows as 19.60 % in the
                            // current culture's style.
                            Temp.AppendFormat("<td class=\"l_tva\">{0:P2}</td>", DetailCom.Taxe1 - 1);
                            Temp.AppendFormat("<td class=\"l_total\">{0:F" + UserParams.LocalComportement.TailleDecimal + "}</td>", Total);
                            Temp.AppendLine("</tr>");
                        }
                    }
                }

                // The discount and payment rows appear only when non-zero; shipping, general
                // total, taxes and amount due are always shown.
                if (CdeCli.TotalRemise != 0) {
                    Temp.AppendLine("<tr>");
                    Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Remises</td>");
                    Temp.AppendFormat("<td class=\"l_remise\" >{0:F" + UserParams.LocalComportement.TailleDecimal + "}</td>", CdeCli.TotalRemise);
                    Temp.AppendLine("</tr>");
                }

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Frais de port</td>");
                Temp.AppendFormat("<td class=\"l_fdp\" >{0:F" + UserParams.LocalComportement.TailleDecimal + "}</td>", CdeCli.TotalFraisDePortTTC);
                Temp.AppendLine("</tr>");

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Total général</td>");
                Temp.AppendFormat("<td class=\"l_totalgeneral\" >{0:F" + UserParams.LocalComportement.TailleDecimal + "}</td>", CdeCli.TotalGeneralTTC);
                Temp.AppendLine("</tr>");

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Dont taxes</td>");
                Temp.AppendFormat("<td class=\"l_taxes\" >{0:F" + UserParams.LocalComportement.TailleDecimal + "}</td>", CdeCli.TotalTVA);
                Temp.AppendLine("</tr>");

                if (CdeCli.TotalReglement != 0) {
                    Temp.AppendLine("<tr>");
                    Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Règlements</td>");
                    Temp.AppendFormat("<td class=\"l_reglements\" >{0:F" + UserParams.LocalComportement.TailleDecimal + "}</td>", CdeCli.TotalReglement);
                    Temp.AppendLine("</tr>");
                }

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Reste à payer</td>");
                Temp.AppendFormat("<td class=\"l_resteapayer\">{0:F" + UserParams.LocalComportement.TailleDecimal + "}</td>", CdeCli.ResteAPayer);
                Temp.AppendLine("</tr>");

            } else {
                // Without an order, a fixed example table is produced whose figures agree: 2 x 200
                // = 400, minus 100 discount plus 10 shipping gives 310, and 310 - 110 paid leaves
                // 200.
                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_ref\">REFPRODUIT</td>");
                Temp.AppendLine("<td class=\"l_libelle\">Mon produit internet</td>");
                Temp.AppendLine("<td class=\"l_taille\">TU</td>");
                Temp.AppendFormat("<td class=\"l_pv\">{0:F2}</td>", 200);
                Temp.AppendFormat("<td class=\"l_qty\">{0}</td>", 2);
                Temp.AppendFormat("<td class=\"l_tva\">{0:P2}</td>", 0.196);
                Temp.AppendFormat("<td class=\"l_total\">{0:F2}</td>", 400);
                Temp.AppendLine("</tr>");

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Remises</td>");
                Temp.AppendFormat("<td class=\"l_remise\">{0:F2}</td>", 100);
                Temp.AppendLine("</tr>");

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Frais de port</td>");
                Temp.AppendFormat("<td class=\"l_fdp\">{0:F2}</td>", 10);
                Temp.AppendLine("</tr>");

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Total général</td>");
                Temp.AppendFormat("<td class=\"l_totalgeneral\">{0:F2}</td>", 310);
                Temp.AppendLine("</tr>");

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Dont taxes</td>");
                Temp.AppendFormat("<td class=\"l_taxes\">{0:F2}</td>", 50.8);
                Temp.AppendLine("</tr>");

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Règlements</td>");
                Temp.AppendFormat("<td class=\"l_reglements\">{0:F2}</td>", 110);
                Temp.AppendLine("</tr>");

                Temp.AppendLine("<tr>");
                Temp.AppendLine("<td class=\"l_titre\" colspan=\"6\">Reste à payer</td>");
                Temp.AppendFormat("<td class=\"l_resteapayer\">{0:F2}</td>", 200);
                Temp.AppendLine("</tr>");
            }

            Temp.AppendLine("</table>");

            return Temp.ToString();
        }

        /// <summary>
        /// Lists the placeholder names CompleteMessage understands, each with a translated
        /// description.
        /// </summary>
        public static KeyValuePair<string, string>[] Balises() {
            return new List<KeyValuePair<string, string>>{
                new KeyValuePair<string,string>("CDE_NO", LoadPack.Translate("Référence de la commande")),
                new KeyValuePair<string,string>("CDE_DATE", LoadPack.Translate("Date de la commande")),
                new KeyValuePair<string,string>("CDE_SHORTDATE", LoadPack.Translate("Date au format court de la commande")),
                new KeyValuePair<string,string>("CDE_DATE_EXPIRE", LoadPack.Translate("Date d'annulation de la commande")),
                new KeyValuePair<string,string>("CDE_SHORTDATE_EXPIRE", LoadPack.Translate("Date d'annulation de la commande au format court")),
                new KeyValuePair<string,string>("CDE_NOTES", LoadPack.Translate("Notes que l'internaute souhaite faire figurer sur les BL")),
                new KeyValuePair<string,string>("CDE_RESTE_A_PAYER", LoadPack.Translate("Reste à payer sur la commande")),
                new KeyValuePair<string,string>("CDE_TOTALGENERAL", LoadPack.Translate("Total général TTC de la commande")),
                new KeyValuePair<string,string>("RESUME_CDE", LoadPack.Translate("Détail de la commande")),
                new KeyValuePair<string,string>("SITE_NAME", LoadPack.Translate("Prénom du client")),
                new KeyValuePair<string,string>("CLIENT_EMAIL", LoadPack.Translate("Adresse mail du client")),
                new KeyValuePair<string,string>("CLIENT_NOM", LoadPack.Translate("Nom du client")),
                new KeyValuePair<string,string>("CLIENT_PRENOM", LoadPack.Translate("Prénom du client")),
                new KeyValuePair<string,string>("REG_TYPE", LoadPack.Translate("En cas de règlement, type du réglement")),
                new KeyValuePair<string,string>("REG_MONTANT", LoadPack.Translate("En cas de règlement, montant du réglement")),
                new KeyValuePair<string,string>("REG_DATE", LoadPack.Translate("En cas de règlement, date du réglement")),
                new KeyValuePair<string,string>("COLIS_ID", LoadPack.Translate("En cas d'envoi de colis, numéro transporteur de colis")),
                new KeyValuePair<string,string>("COLIS_TRANSPORTEUR", LoadPack.Translate("En cas d'envoi de colis, nom du transporteur")),
                new KeyValuePair<string,string>("COLIS_DATE_ENVOI", LoadPack.Translate("En cas d'envoi de colis, date de l'envoi")),
                new KeyValuePair<string,string>("COLIS_ADRESSE_EXPEDITION", LoadPack.Translate("En cas d'envoi de colis, adresse d'expédition")),
                new KeyValuePair<string,string>("REF_CDE", LoadPack.Translate("Références commandées")),
                new KeyValuePair<string,string>("REF_ANNULE", LoadPack.Translate("Références annulées")),
                new KeyValuePair<string,string>("ADRESSE_MAGASIN", LoadPack.Translate("Adresse du magasin de la commande")),
                new KeyValuePair<string,string>("PREPARATEUR", LoadPack.Translate("Nom du préparateur de la commande")),
            }.ToArray();
        }

        /// <summary>
        /// Replaces %NAME% placeholders in message in place and returns the same StringBuilder. A
        /// parcel's own order takes precedence over cde. When no payment is given, the most
        /// recently added one is used.
        /// </summary>
        public static StringBuilder CompleteMessage(ContexteMetier ctx, StringBuilder message, CommandeClient cde = null, Colis colis = null, InfosCdeCliReglement reg = null) {
            if (colis != null && colis.Commande != null)
                cde = colis.Commande;
            if (reg == null && cde != null && cde._Reglements.Count > 0)
                reg = cde._Reglements[cde._Reglements.Count - 1];

            // Without an order nothing is replaced, not even parcel or payment placeholders.
            if (cde == null)
                return message;
            // Amount format built from the order's decimal count: with 2 decimals, 12.5 becomes
            // 12.50.
            string AmountFormatter = cde != null ? "{0:F" + cde._UserParams.LocalComportement.TailleDecimal + "}" : "{0}";

            // Matches are taken from a snapshot of the text, so values inserted during the loop
            // are never scanned for further placeholders. Names may use letters, digits,
            // underscore and hyphen. The switch compares the upper-cased name, so %cde_no% works
            // too.
            foreach (Match match in new Regex("%(?<balise>[a-zA-Z0-9_-]+)%", RegexOptions.Compiled | RegexOptions.IgnoreCase).Matches(message.ToString())) {
                string balise_value = null;
                string bal = match.Groups["balise"].Value.ToUpper();
                switch (bal) {
                    case "CDE_NO": balise_value = cde.CodeCdeFormated; break;
                    case "CDE_DATE": balise_value = cde.DateCde.ToLongDateString(); break;
                    case "CDE_SHORTDATE": balise_value = cde.DateCde.ToShortDateString(); break;
                    case "CDE_DATE_EXPIRE": balise_value = cde.Date_Annulation.ToLongDateString(); break;
                    case "CDE_SHORTDATE_EXPIRE": balise_value = cde.Date_Annulation.ToShortDateString(); break;
                    case "CDE_NOTES": balise_value = cde.Texte; break;
                    case "CDE_RESTE_A_PAYER": balise_value = String.Format(AmountFormatter, cde.ResteAPayer); break;
                    case "CDE_TOTALGENERAL": balise_value = String.Format(AmountFormatter, cde.TotalGeneralTTC); break;
                    case "RESUME_CDE": balise_value = CommandeClient.GetResumeCde(cde); break;
                    // Site, client and profile are checked for null before use, and the parcel
                    // placeholders check the parcel.
                    case "SITE_NAME": balise_value = cde._SiteInternet != null ? cde._SiteInternet.Nom : ""; break;
                    case "CLIENT_EMAIL": balise_value = cde.Client != null ? cde.Client.Email : ""; break;
                    case "CLIENT_NOM": balise_value = cde.Client != null ? cde.Client.Nom : ""; break;
                    case "CLIENT_PRENOM": balise_value = cde.Client != null ? cde.Client.Prenom : ""; break;
                    // The profile's user name, with its first letter upper-cased by
                    // FormatString.UcFirst.
                    case "PREPARATEUR": balise_value = cde.ProfilAffecte != null ? FormatString.UcFirst(cde.ProfilAffecte.Username) : ""; break;
                    case "REG_TYPE": balise_value = reg != null ? reg.Libelle : ""; break;
                    case "REG_MONTANT": balise_value = reg != null ? String.Format(AmountFormatter, reg.Montant) : ""; break;
                    case "REG_DATE": balise_value = reg != null ? reg.DateReg.ToShortDateString() : ""; break;
                    case "COLIS_ID": balise_value = colis != null ? colis.IdColis : ""; break;
                    case "COLIS_TRANSPORTEUR": balise_value = colis != null ? colis.Transporteur.Nom : ""; break;
                    case "COLIS_DATE_ENVOI": balise_value = colis != null ? colis.DateEnvoi.ToShortDateString() : ""; break;
                    // Address lines are joined with AppendLine, then every newline is replaced
                    // with <br/> for HTML mail bodies. Empty address lines and an empty postcode
                    // are left out; town and country are always written in upper case.
                    case "COLIS_ADRESSE_EXPEDITION":
                        if (colis == null) {
                            balise_value = "";
                            break;
                        }
                        var sb = new StringBuilder();

                        if (colis.AdresseExpedition.Adresse1 != "")
                            sb.AppendLine(colis.AdresseExpedition.Adresse1.StylePrenom());
                        if (colis.AdresseExpedition.Adresse2 != "")
                            sb.AppendLine(colis.AdresseExpedition.Adresse2.StylePrenom());
                        if (colis.AdresseExpedition.Adresse3 != "")
                            sb.AppendLine(colis.AdresseExpedition.Adresse3.StylePrenom());

                        if (colis.AdresseExpedition.CodePostal != "")
                            sb.Append(colis.AdresseExpedition.CodePostal.ToUpper()).Append(" ");

                        sb.AppendLine(colis.AdresseExpedition.Ville.ToUpper());
                        sb.AppendLine(colis.AdresseExpedition.Pays.Nom.ToUpper());
                        sb.Replace("\n", "<br/>");

                        balise_value = sb.ToString();
                        break;
                    // Loads the shop from the database each time this placeholder is met. With no
                    // shop number, balise_value stays null and the placeholder is left in the
                    // text.
                    case "ADRESSE_MAGASIN":
                        if (cde.No_Magasin != "" && cde.No_Magasin != null) {

                            var magasin = InfosReaders.InfosMagasin.CreateFromNo(ctx.ProgressTraitment, ctx.Pool, cde.No_Magasin);
                            sb = new StringBuilder();

                            if (magasin.Adresse1 != "")
                                sb.AppendLine(magasin.Adresse1.StylePrenom());
                            if (magasin.Adresse2 != "")
                                sb.AppendLine(magasin.Adresse2.StylePrenom());
                            if (magasin.Adresse3 != "")
                                sb.AppendLine(magasin.Adresse3.StylePrenom());

                            if (magasin.CodePostal != "")
                                sb.Append(magasin.CodePostal.ToUpper()).Append(" ");

                            sb.AppendLine(magasin.Ville.ToUpper());
                            sb.AppendLine(magasin.Pays.Nom.ToUpper());
                            sb.AppendLine(magasin.Telephone);
                            sb.Replace("\n", "<br/>");

                            balise_value = sb.ToString();
                        }
                        break;
                    // Lists every size detail of each line that still has quantity remaining, with
                    // the detail's own remaining quantity, so a detail at 0 inside such a line is
                    // listed as (x0).
                    case "REF_CDE":
                        sb = new StringBuilder();
                        sb.Append("<ul>");
                        foreach (LigneCommandeClient ligCde in cde) {
                            if (ligCde.QteRestante > 0) {
                                foreach (DetailLigneCommandeClient l in ligCde) {
                                    sb.Append("<li>");
                                    sb.Append(ligCde.Produit.CodeModele.ToUpper());
                                    sb.Append(" ");
                                    sb.Append(ligCde.Produit.LibelleInternet);
                                    sb.Append(" / ");
                                    sb.Append(l.Taille.Libelle.ToUpper());
                                    sb.Append(" (x");
                                    sb.Append(l.Qte_restante);
                                    sb.Append(")</li>");
                                }
                            }
                        }
                        sb.Append("</ul>");
                        balise_value = sb.ToString();
                        break;
                    // Same list built from cancellation differences: each line with a positive
                    // AnnulationDiff contributes all its details, each with its own
                    // AnnulationDiff.
                    case "REF_ANNULE":
                        sb = new StringBuilder();
                        sb.Append("<ul>");
                        foreach (LigneCommandeClient ligCde in cde) {
                            if (ligCde.AnnulationDiff > 0) {
                                foreach (DetailLigneCommandeClient l in ligCde) {
                                    sb.Append("<li>");
                                    sb.Append(ligCde.Produit.CodeModele.ToUpper());
                                    sb.Append(" ");
                                    sb.Append(ligCde.Produit.LibelleInternet);
                                    sb.Append(" / ");
                                    sb.Append(l.Taille.Libelle.ToUpper());
                                    sb.Append(" (x");
                                    sb.Append(l.AnnulationDiff);
                                    sb.Append(")</li>");
                                }
                            }
                        }
                        sb.Append("</ul>");
                        balise_value = sb.ToString();
                        break;
                }

                // An unknown name leaves balise_value null, so the placeholder stays as written.
                // The replacement uses the original spelling and replaces every occurrence at
                // once, so later matches of the same spelling find nothing left.
                if (balise_value != null)
                    message.Replace("%" + match.Groups["balise"].Value + "%", balise_value);
            }
            return message;
        }

        /// <summary>
        /// Builds this order's messages of the given type and queues them for the next Sauvegarde;
        /// returns whether anything was queued.
        /// </summary>
        public bool Messages(ContexteMetier ctx, TypeMailSiteInternet type,
            Colis colis = null, InfosCdeCliReglement reglement = null, UMessageAttachment[] attachments = null) {
            List<UMessage> lm = CommandeClient.GetMessages(ctx, type, this, colis, reglement, attachments);
            if (lm.Count > 0) {
                _Messages.AddRange(lm);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds, without sending, up to three messages from the site's template for this type: a
        /// blind copy, a customer mail and an SMS.
        /// </summary>
        public static List<UMessage> GetMessages(ContexteMetier ctx, TypeMailSiteInternet type,
            CommandeClient cde = null, Colis colis = null, InfosCdeCliReglement reglement = null,
            IEnumerable<UMessageAttachment> attachments = null) {

            List<UMessage> messages = new List<UMessage>();

            // With no order, parcel or payment, an empty list is returned.
            if (cde == null && colis == null && reglement == null)
                return messages;

            // A parcel alone is enough; its order is used.
            if (cde == null && colis != null)
                cde = colis.Commande;

            // A payment alone gives no order, so that case also returns an empty list here.
            if (cde == null || cde._InfosClient == null)
                return messages;

            string sendCarbonCopy = null;
            string pjTag = "CdeClient_" + type.ToString() + "_";
            string subject = "";
            string mail = "";
            string mobile = "";

            if (cde._SiteInternet != null) {
                // The template is read under a lock on the order's message queue.
                lock (cde._Messages) {
                    ParametrageMails.MailTemplate template = cde._SiteInternet.ParametreMails.GetTemplate(type);
                    // Only a template marked UseIt yields content. Subject, mail body and SMS body
                    // are trimmed and stay empty when blank.
                    if (template.UseIt) {
                        if (template.Sujet != null && template.Sujet.Trim() != "")
                            subject = template.Sujet.Trim();
                        if (template.Template != null && template.Template.Trim() != "")
                            mail = template.Template.Trim();
                        if (template.TemplateSMS != null && template.TemplateSMS.Trim() != "")
                            mobile = template.TemplateSMS.Trim();
                        sendCarbonCopy = template.BCC.Trim();

                        // Site options switch channels off after the template is read: without
                        // SendSMS the SMS body is cleared, and without MailEnabled the mail body
                        // is cleared, which also stops the blind copy.
                        if ((cde._SiteInternet.Options & FlagsConfigSite.SendSMS) == 0)
                            mobile = "";
                        if ((cde._SiteInternet.Options & FlagsConfigSite.MailEnabled) == 0)
                            mail = "";
                    }
                }
            }

            // The blind copy needs a subject, a mail body and a non-empty BCC list. Its
            // attachments are rebuilt from each attachment's data file through CreateFromFile,
            // whereas the customer mail reuses the same attachment objects.
            if (subject != "" && mail != "" && sendCarbonCopy != null && sendCarbonCopy != "") {
                var CarbonCopy = new UMessage();
                CarbonCopy.AddRecipients(sendCarbonCopy);
                CarbonCopy.Subject = (CommandeClient.CompleteMessage(ctx, new StringBuilder(subject), cde, colis, reglement)).ToString();
                CarbonCopy.BigBody = (CommandeClient.CompleteMessage(ctx, new StringBuilder(mail), cde, colis, reglement)).ToString();

                if (attachments != null) {
                    foreach (UMessageAttachment attach in attachments) {
                        CarbonCopy.AddAttachment(RepGestionBase.Utilitaire.IMessage.UMessageAttachment.CreateFromFile(attach.DataFilename, attach.Name, attach.ContentType, false));
                    }
                }
                messages.Add(CarbonCopy);
            }

            if (subject != "" && mail != "" && cde._InfosClient.Email != null && cde._InfosClient.Email != "") {
                var mailMessage = new UMessage();
                mailMessage.AddRecipient("mail://" + cde._InfosClient.Prenom.StylePrenom() + " " + cde._InfosClient.Nom.ToUpper() + " <" + cde._InfosClient.Email + ">");
                mailMessage.Subject = (CommandeClient.CompleteMessage(ctx, new StringBuilder(subject), cde, colis, reglement)).ToString();
                mailMessage.BigBody = (CommandeClient.CompleteMessage(ctx, new StringBuilder(mail), cde, colis, reglement)).ToString();

                if (attachments != null) {
                    foreach (UMessageAttachment attach in attachments) {
                        mailMessage.AddAttachment(attach);
                    }
                }
                messages.Add(mailMessage);
            }

            // SMS number search order: the billing address phone in its country's format; for
            // shipment messages, also the delivery address phone when it is a different address;
            // then the member's Tel2; finally Tel1. Both member numbers are formatted with fr-FR.
            if (mobile != "") {
                string facMail = "";
                string livMail = "";

                if (cde._AdresseFacturation != null) {
                    facMail = UMessageSMS.IntPhoneNumber(cde._AdresseFacturation.Telephone, cde._AdresseFacturation.Pays.CodeISO);
                }

                if (type == TypeMailSiteInternet.Expedition || type == TypeMailSiteInternet.ExpeditionPartielle) {
                    if (cde._AdresseLivraison != null && cde._AdresseFacturation != null && cde._AdresseLivraison.NoAdresse != cde._AdresseFacturation.NoAdresse) {
                        livMail = UMessageSMS.IntPhoneNumber(cde._AdresseLivraison.Telephone, cde._AdresseLivraison.Pays.CodeISO);
                    }
                }

                // A number that UMessageSMS.IsCompatible rejects is dropped, so the next fallback
                // applies.
                if (!UMessageSMS.IsCompatible(facMail))
                    facMail = "";
                if (!UMessageSMS.IsCompatible(livMail))
                    livMail = "";

                if (facMail == "" || facMail == null) {
                    if (cde._InfosClient != null) {
                        facMail = UMessageSMS.IntPhoneNumber(cde._InfosClient.Tel2, "fr-FR");
                        if (!UMessageSMS.IsCompatible(facMail))
                            facMail = "";
                    }
                }


                if (facMail == "" || facMail == null) {
                    if (cde._InfosClient != null) {
                        facMail = UMessageSMS.IntPhoneNumber(cde._InfosClient.Tel1, "fr-FR");
                        if (!UMessageSMS.IsCompatible(facMail))
                            facMail = "";
                    }
                }

                // One SMS goes to at most two recipients; the delivery number is added only when
                // it differs from the billing one.
                if (facMail != "" && facMail != null || livMail != "" && livMail != null) {
                    var smsMessage = new UMessage();

                    if (facMail != "" && facMail != null)
                        smsMessage.AddRecipient("sms://" + facMail);
                    if (livMail != "" && livMail != null && livMail != facMail)
                        smsMessage.AddRecipient("sms://" + livMail);

                    // The SMS uses the same subject template as the mail, which may be empty, and
                    // the SMS template as its short body.
                    smsMessage.Subject = (CommandeClient.CompleteMessage(ctx, new StringBuilder(subject), cde, colis, reglement)).ToString();
                    smsMessage.SmallBody = (CommandeClient.CompleteMessage(ctx, new StringBuilder(mobile), cde, colis, reglement)).ToString();

                    messages.Add(smsMessage);
                }
            }

            return messages;
        }

        /// <summary>
        /// Always returns 0.
        /// </summary>
        public decimal CalculAvantages(ProgressTraitment ComputeTraitment, ISqlConnectionsPool SqlPool, string NoPreferedCarte) {
            return 0M;
        }

        /// <summary>
        /// Replaces the payment list with what is stored for this order number; CreateFromCondition
        /// calls it for each loaded order.
        /// </summary>
        public void LoadReglements(ProgressTraitment LoadRegTraitment, ISqlConnectionsPool SqlPool) {
            this._Reglements.Clear();
            this._Reglements.AddRange(InfosCdeCliReglement.CreateFromNoCde(LoadRegTraitment, SqlPool, this._NoCdeClient));
        }

        /// <summary>
        /// Annulation effective des commandes ayant une date d'annulation dépassée
        /// </summary>
        public static void AnnulationCommandesCaduque(ContexteMetier ctx) {
            // Cancels overdue orders in batches of up to 50. Each batch is loaded with its lines,
            // and every order is cancelled and saved. The loop queries again until a query returns
            // no row.
            List<string> cancelJobs = null;

            do {
                cancelJobs = null;

                // The query's fixed criteria include a cancellation date already past. Each
                // cancelled order must drop out of this selection after its save, or the next pass
                // finds it again.
                new SQLDirectReader(ctx.Pool, "SELECT no_si_entcdecli FROM si_entcdecli WHERE typecommande = 1 AND etat < 40 AND quarantaine = 0 AND date_annulation IS NOT NULL AND date_annulation < NOW() LIMIT 50").OnData(delegate(SQLDirectReader reader, SQLReaderResult result) {
                    while (result.DataReader.Read()) {
                        if (cancelJobs == null)
                            cancelJobs = new List<string>();
                        cancelJobs.Add(result.DataReader.GetString(0));
                    }
                }).Execute(ctx.ProgressTraitment);

                // Annulation throws for an order already LIVREE, ANNULEE or PERDUE, and the
                // exception leaves the loop with the rest of the batch unprocessed.
                if (cancelJobs != null) {
                    foreach (CommandeClient cde in CommandeClient.CreateFromNoCdesClient(ctx, cancelJobs.ToArray())) {
                        cde.Annulation(ctx);
                        cde.Sauvegarde(ctx);
                    }
                }
            } while (cancelJobs != null);
        }

        /// <summary>
        /// The sender is "site name &lt;site mail&gt;" when a site is set; otherwise it is the name
        /// and address of the order's shop, loaded from the database.
        /// </summary>
        internal void SendMessages(ContexteMetier ctx, IEnumerable<UMessage> messages) {
            string emailFrom = "Polaris";
            if (this._SiteInternet != null) {
                emailFrom = this._SiteInternet.Nom + " <" + this._SiteInternet.Mail + ">";
            } else {
                InfosMagasin sender = InfosReaders.InfosMagasin.CreateFromNo(ctx.ProgressTraitment, ctx.Pool, this.No_Magasin);
                emailFrom = sender.Libelle + " <" + sender.Email + ">";
            }

            // Each message is sent individually with that sender.
            foreach (UMessage msg in messages) {
                msg.Send(ctx, emailFrom);
            }
        }

        /// <summary>
        /// What _Creation and _Modification return: the replication instructions to send and the
        /// internal messages to deliver after the save.
        /// </summary>
        public class SaveResults {
            public Instructions Instructions = new Instructions();
            public List<MetierMsg> IMsgToSend = new List<MetierMsg>();
        }

        /// <summary>
        /// Enregistre la commande
        /// </summary>
        public RepGestionBase.Replication.NoReturns Sauvegarde(ContexteMetier ctx) {
            // Saving runs in this order: cancellation messages, address fallbacks and
            // required-field checks, totals, header and lines, payments, parcels, then messages
            // and announcement. A failed check throws before anything is written.
            RepGestionBase.Replication.NoReturns result = null;

            // When some quantity is pending cancellation and nothing remains or was delivered, the
            // whole order counts as cancelled: AnnulationCde for Standard, AnnulationResa for
            // Etabli. Otherwise only a reservation gets AnnulationResaPartielle.
            if (AnnulationDiff > 0 && this.QteCde > 0) {
                if ((this.QteRestante <= 0 && this.QteLivree == 0)) {
                    switch (this.CdeClient) {
                        case TypeCdeClient.Standard:
                            this.Messages(ctx, TypeMailSiteInternet.AnnulationCde);
                            break;
                        case TypeCdeClient.Etabli:
                            this.Messages(ctx, TypeMailSiteInternet.AnnulationResa);
                            break;
                    }
                } else {
                    switch (this.CdeClient) {
                        case TypeCdeClient.Etabli:
                            this.Messages(ctx, TypeMailSiteInternet.AnnulationResaPartielle);
                            break;
                    }
                }
            }

            // Each address number falls back to the other, so setting one of them is enough; if
            // both are empty, the billing check below throws.
            if (_CurrentData.NoAdresseFacturation == "") {
                this._CurrentData.NoAdresseFacturation = this._CurrentData.NoAdresseLivraison;
            }

            if (_CurrentData.NoAdresseLivraison == "") {
                this._CurrentData.NoAdresseLivraison = this._CurrentData.NoAdresseFacturation;
            }

            // Required fields are the site for a Standard order, the member, the shop and the
            // billing address. Each missing one throws an ArgumentException naming the field.
            if (_CurrentData.NoSite == "" && _CurrentData.CdeClient == TypeCdeClient.Standard) {
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "NoSite");
            }

            if (_CurrentData.NoMembre == "") {
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "NoMembre");
            }

            if (_CurrentData.No_Magasin == "") {
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "No_Magasin");
            }

            if (_CurrentData.NoAdresseFacturation == "") {
                throw new ArgumentException(LoadPack.Translate("Une propriété obligatoire à l'enregistrement n'a pas été renseignée"), "NoAdresseFacturation");
            }

            // A chosen carrier must belong to the same site as the order.
            if (this.Transporteur.NoTransporteur != "" && this.Transporteur.NoSite != this.SiteInternet.NoSite) {
                throw new ArgumentException(LoadPack.Translate("Le transporteur choisi ne livre pas les marchandises provenant du site de la commande !"));
            }

            // Totals are recomputed unconditionally, so the totalttc written by the insert or
            // compared by the update reflects the current lines.
            this.CalculTotal();

            SaveResults InstructionsSql = null;

            if (!this._Exists) {
                InstructionsSql = this._Creation(ctx);
            } else {
                InstructionsSql = this._Modification(ctx);
            }

            // Nothing is sent when no instruction was produced. For an order without a number, the
            // new number is read from the replicator's return for si_entcdecli, which
            // EnregistreReglementsDansVente and Announce need next.
            if (InstructionsSql.Instructions.Count > 0) {
                result = ctx.SendToReplicateur(InstructionsSql.Instructions);
                if (this._NoCdeClient == "") {
                    this._NoCdeClient = result.ReturnNo_Interne("si_entcdecli");
                }
            }

            // Payments are posted into a sales day only for Standard orders, and only after the
            // header, so the order number is known.
            if (_CurrentData.CdeClient == TypeCdeClient.Standard) {
                EnregistreReglementsDansVente(ctx);
            }

            // Every attached parcel saves itself, whether new or modified.
            foreach (Colis c in this._Colis) {
                c.Sauvegarde(ctx);
            }

            if (InstructionsSql.IMsgToSend.Count > 0) {
                foreach (MetierMsg m in InstructionsSql.IMsgToSend) {
                    m.Send(ctx);
                }
            }

            // Queued messages are sent, then cleared; if an earlier step throws, they stay queued
            // on the object.
            SendMessages(ctx, this._Messages);
            this._Messages.Clear();

            // The internal announcement comes last, after the number exists; Announce throws if
            // there is still none.
            if (this._AffectMsgAfterSave) {
                this.Announce(ctx);
            }

            // null when no instruction was sent.
            return result;
        }

        private void FIAnetSACCtrl() {
            // Moves the SAC state from Aucune to Demande for a Standard order whose site has a
            // FIAnet_Id, once the order is VALIDEE or PAYEE. Both _Creation and _Modification call
            // this before reading their fields.
            if (this._CurrentData.CdeClient == TypeCdeClient.Standard && this.SiteInternet.IPSConfig.FIAnet_Id != "" && this._CurrentData.FIAnetSAC == FIAnet_SAC.CtrlState.Aucune) {
                if (this.Etat == CdeClientState.VALIDEE || this.Etat == CdeClientState.PAYEE) {
                    this._CurrentData.FIAnetSAC = FIAnet_SAC.CtrlState.Demande;
                }
            }
        }

        /// <summary>
        /// Invocation le la méthode qui crée les insert SQL 
        /// </summary>
        /// <returns></returns>
        private SaveResults _Creation(ContexteMetier ctx) {
            // On sauvegarde la commande

            string TransporteurNo = this._CurrentData.NoTransporteur;

            // An empty carrier is written as the %nil% marker.
            if (TransporteurNo == "")
                TransporteurNo = "%nil%";

            RepGestionBase.Replication.Fields fields = new Fields();

            // An explicit number is written only when one is already set, as after ForceNoCdeCli;
            // otherwise the replicator assigns it.
            if (this._NoCdeClient != "" && this._NoCdeClient != null) {
                fields.Add(new RepGestionBase.Replication.Field("no_si_entcdecli", this._NoCdeClient));
            }

            // code_ent is written only when positive. Otherwise it is left out, and the
            // AutoNumFacture attached to the insert works on code_ent, typecommande and date_cde.
            if (this._CurrentData.Code_Ent > 0) {
                fields.Add(new RepGestionBase.Replication.Field("code_ent", _CurrentData.Code_Ent));
            }

            // Must run before the field list is built so the updated SAC state is written.
            FIAnetSACCtrl();

            // no_external goes through Convert.ToInt64, so "0" is stored as 0. date_annulation is
            // written as held, including MinValue.
            fields.Add(
                new RepGestionBase.Replication.Field("no_si_site", this._CurrentData.NoSite),
                new RepGestionBase.Replication.Field("no_magasin", this.No_Magasin),
                new RepGestionBase.Replication.Field("no_adresses", this._CurrentData.NoAdresseFacturation),
                new RepGestionBase.Replication.Field("no_membre", this._CurrentData.NoMembre),
                new RepGestionBase.Replication.Field("no_profil", this._CurrentData.NoProfil),
                new RepGestionBase.Replication.Field("date_cde", StringSQL.FormatSQLDateTime(this._DateCde)),
                new RepGestionBase.Replication.Field("etat", Convert.ToInt32(this._CurrentData.EtatCde)),
                new RepGestionBase.Replication.Field("remise_client", this._CurrentData.TotalRemise),
                new RepGestionBase.Replication.Field("frais_de_port", this._CurrentData.TotalFraisDePortTTC),
                new RepGestionBase.Replication.Field("no_external", Convert.ToInt64(this._ExternalNoCdeClient)),
                new RepGestionBase.Replication.Field("totalttc", this._CurrentData.TotalTTC),
                new RepGestionBase.Replication.Field("no_si_transporteur", TransporteurNo),
                new RepGestionBase.Replication.Field("texte", this._CurrentData.Texte),
                new RepGestionBase.Replication.Field("typecommande", (int)this._CurrentData.CdeClient),
                new RepGestionBase.Replication.Field("date_annulation", this._CurrentData.Date_Annulation),
                new RepGestionBase.Replication.Field("fianet_sac", (int)this._CurrentData.FIAnetSAC),
                new RepGestionBase.Replication.Field("fianet_sac_info", this._CurrentData.FIAnetSACInfo),
                new RepGestionBase.Replication.Field("flags", (int)this._CurrentData.Flags),
                new RepGestionBase.Replication.Field("ip", this._CurrentData.InternauteIP),
                new RepGestionBase.Replication.Field("tag", this._CurrentData.Tag)
                );

            RepGestionBase.Replication.InstructionInsert sqlinst = new RepGestionBase.Replication.InstructionInsert("si_entcdecli", fields,
                new AutoNumFacture("code_ent", "typecommande", "date_cde")
                );

            // Adr Liv

            RepGestionBase.Replication.InstructionInsert sqlAdrLiv = new RepGestionBase.Replication.InstructionInsert("si_entcde_adr_liv", new RepGestionBase.Replication.Field("no_adresses", _CurrentData.NoAdresseLivraison));
            // Nesting: the delivery-address insert holds the header insert, which holds each
            // line's instructions.
            sqlAdrLiv.Instructions.Add(sqlinst);

            Instructions isql;

            // On sauvegarde les lignes de commandes
            foreach (LigneCommandeClient LigneCommande in this._LignesCommande.Values) {
                // Each line builds its own instructions with the order's shop number; null means
                // that line has nothing to write.
                isql = LigneCommande.Sauvegarde(this.No_Magasin);
                if (isql != null)
                    sqlinst.Instructions.Add(isql);
            }

            var result = new SaveResults();

            // A new order in any state other than SAISIE, ANNULEE, PERDUE or PARTIELLEPAYEE is
            // announced after the save.
            if (this._CurrentData.EtatCde != CdeClientState.SAISIE && this._CurrentData.EtatCde != CdeClientState.ANNULEE && this._CurrentData.EtatCde != CdeClientState.PERDUE && this._CurrentData.EtatCde != CdeClientState.PARTIELLEPAYEE) {
                this._AffectMsgAfterSave = true;
            }

            // Instructions are returned only when at least one line produced some, so an order
            // without line instructions is not inserted at all and keeps an empty number.
            if (sqlinst.Instructions.Count > 0) {
                result.Instructions.Add(sqlAdrLiv);
            }

            return result;
        }

        /// <summary>
        /// Méthode de modification d'une commande cliente sous forme d'insert SQL
        /// </summary>
        /// <returns>Instructions SQL pour la modification</returns>
        private SaveResults _Modification(ContexteMetier ctx) {
            // Builds an update holding only the header columns that differ from the loaded values,
            // plus line instructions, parcel deletions and, when needed, the delivery-address
            // update.
            Instructions t = new Instructions();

            // A partly delivered order that is fully paid with nothing left to deliver becomes
            // LIVREE directly, without going through ChangeEtatCde.
            if (_CurrentData.EtatCde == CdeClientState.PARTIELLELIVREE && this.ResteAPayer == decimal.Zero && PlusRienALivrer()) {
                _CurrentData.EtatCde = CdeClientState.LIVREE;
            }

            // Changement d'adresse de livraison
            if (this._OriginData.NoAdresseLivraison != this._CurrentData.NoAdresseLivraison) {
                // A changed delivery address updates the link row identified by
                // _NoCdeClientAdrLiv, not the header.
                t.Add(new InstructionUpdate("si_entcde_adr_liv", new Field("no_adresses", this._CurrentData.NoAdresseLivraison), this._NoCdeClientAdrLiv));
            }

            // Each comparison below adds a column only when the current value differs from the
            // loaded one.
            Fields fields = new Fields();

            FIAnetSACCtrl();

            if (this._CurrentData.EtatCde != this._OriginData.EtatCde) {
                fields.Add(new Field("etat", System.Convert.ToInt32(this._CurrentData.EtatCde)));
            }

            if (this._CurrentData.NoAdresseFacturation != this._OriginData.NoAdresseFacturation) {
                fields.Add(new Field("no_adresses", this._CurrentData.NoAdresseFacturation));
            }

            if (this._CurrentData.NoMembre != this._OriginData.NoMembre) {
                fields.Add(new Field("no_membre", this._CurrentData.NoMembre));
            }

            if (this._CurrentData.NoProfil != this._OriginData.NoProfil) {
                fields.Add(new Field("no_profil", this._CurrentData.NoProfil));
            }

            if (this._CurrentData.NoSite != this._OriginData.NoSite) {
                // An order loaded without a site has %nil% as origin and an empty current number;
                // that pair is not written, but any other change is.
                if (this._CurrentData.NoSite != "" || this._OriginData.NoSite != "%nil%") {
                    fields.Add(new Field("no_si_site", this._CurrentData.NoSite));
                }
            }

            if (this._CurrentData.NoTransporteur != this._OriginData.NoTransporteur) {
                fields.Add(new Field("no_si_transporteur", this._CurrentData.NoTransporteur));
            }

            if (this._CurrentData.Texte != this._OriginData.Texte) {
                fields.Add(new Field("texte", this._CurrentData.Texte));
            }

            if (this._CurrentData.TotalFraisDePortTTC != this._OriginData.TotalFraisDePortTTC) {
                fields.Add(new Field("frais_de_port", this._CurrentData.TotalFraisDePortTTC));
            }

            if (this._CurrentData.TotalTTC != this._OriginData.TotalTTC) {
                fields.Add(new Field("totalttc", this._CurrentData.TotalTTC));
            }

            if (this._CurrentData.TotalRemise != this._OriginData.TotalRemise) {
                fields.Add(new Field("remise_client", this._CurrentData.TotalRemise));
            }

            if (this._CurrentData.FIAnetSAC != this._OriginData.FIAnetSAC) {
                fields.Add(new Field("fianet_sac", (int)this._CurrentData.FIAnetSAC));
            }

            if (this._CurrentData.FIAnetSACInfo != this._OriginData.FIAnetSACInfo) {
                fields.Add(new Field("fianet_sac_info", this._CurrentData.FIAnetSACInfo));
            }

            if (this._CurrentData.InternauteIP != this._OriginData.InternauteIP) {
                fields.Add(new Field("ip", this._CurrentData.InternauteIP));
            }

            if (this._CurrentData.Tag != this._OriginData.Tag) {
                fields.Add(new Field("tag", this._CurrentData.Tag));
            }

            if (this._CurrentData.Flags != this._OriginData.Flags) {
                fields.Add(new Field("flags", (int)this._CurrentData.Flags));
            }

            if (this._CurrentData.CdeClient != this._OriginData.CdeClient) {
                fields.Add(new Field("typecommande", (int)this._CurrentData.CdeClient));
            }

            if (this._CurrentData.No_Magasin != this._OriginData.No_Magasin) {
                fields.Add(new Field("no_magasin", this._CurrentData.No_Magasin));
            }

            // DateTime.MinValue stands for no date and is written as the %nil% marker.
            if (this._CurrentData.Date_Annulation != this._OriginData.Date_Annulation) {
                if (this._CurrentData.Date_Annulation != DateTime.MinValue) {
                    fields.Add(new Field("date_annulation", this._CurrentData.Date_Annulation));
                } else {
                    fields.Add(new Field("date_annulation", "%nil%"));
                }
            }

            // The header update is added even when fields is empty.
            InstructionUpdate sqlinst = new InstructionUpdate("si_entcdecli", fields, this._NoCdeClient);

            t.Add(sqlinst);

            Instructions isql;

            // Starts from the header update's child count at this point, then becomes true as soon
            // as one line reports HasBeenModified.
            bool LigneModified = sqlinst.Instructions.Count > 0;

            // On sauvegarde les lignes de commandes
            foreach (LigneCommandeClient LigneCommande in this._LignesCommande.Values) {
                isql = LigneCommande.Sauvegarde(this.No_Magasin);
                LigneModified |= LigneCommande.HasBeenModified;
                if (isql != null)
                    sqlinst.Instructions.Add(isql);
            }

            // A changed Standard order queues ModificationCde unless it was loaded as ANNULEE, is
            // now PERDUE, or was or still is in SAISIE.
            if (LigneModified && this._OriginData.EtatCde != CdeClientState.ANNULEE && this._CurrentData.EtatCde != CdeClientState.PERDUE && this._OriginData.EtatCde != CdeClientState.SAISIE && this._CurrentData.EtatCde != CdeClientState.SAISIE) {
                if (this.CdeClient == TypeCdeClient.Standard)
                    this.Messages(ctx, TypeMailSiteInternet.ModificationCde);
            }

            // Parcels removed by CancelColis are deleted only while unsent; sent ones stay in the
            // database.
            foreach (Colis c in this._ColisToDelete) {
                if(!c.IsSent)
                    sqlinst.Instructions.Add(new InstructionDelete("si_colis", c.NoColis));
            }

            SaveResults result = new SaveResults();

            // A changed profile leads to an announcement, with the same state exclusions as for a
            // new order.
            if (this._CurrentData.NoProfil != this._OriginData.NoProfil) {
                if (this._CurrentData.EtatCde != CdeClientState.SAISIE && this._CurrentData.EtatCde != CdeClientState.ANNULEE && this._CurrentData.EtatCde != CdeClientState.PERDUE && this._CurrentData.EtatCde != CdeClientState.PARTIELLEPAYEE) {
                    this._AffectMsgAfterSave = true;
                }
            }

            result.Instructions.Add(t);
            
            return result;
        }

        /// <summary>
        /// Sends an internal message to the assigned profile announcing a paid order, with the
        /// preparation report as a PDF. A report failure is described in the text instead. Any
        /// other failure is swallowed by the outer catch, so the caller never sees an error.
        /// </summary>
        public void AnnounceCommande(ContexteMetier ctx) {
            try {
                string attachdoc = "";
                MetierMsg mm = new MetierMsg(this._SiteInternet.Nom, LoadPack.StringFormat("Nouvelle commande client ({0}) !", this.CodeCdeFormated));
                mm.AddDestinataireNos(this._CurrentData.NoProfil);
                try {
                    mm.AddAttachment(MetierMsgAttachement.CreateFromFile(CustomReport.BuildAndRenderToPDF(ctx, "INTERNET_CDE_PREPA", null, this._NoCdeClient), LoadPack.StringFormat("Bon de préparation - Cde n°{0}", this.CodeCdeFormated) + ".pdf", true));
                    attachdoc = "<p>" + LoadPack.StringFormat("Le bon de préparation associé à cette commande a été joint à ce message.") + "</p>";
                } catch (Exception e) {
                    attachdoc = "<p>" + LoadPack.StringFormat("Le bon de préparation associé à cette commande n'a pas pu être généré car il s'est produit l'erreur suivante : ") + e.Message + "</p>";
                }
                mm.AppendLine(LoadPack.StringFormat("Vous recevez ce message pour vous prévenir que la commande client n°{0} vient d'être réglée et doit être préparée.", this.CodeCdeFormated));
                mm.AppendLine(LoadPack.StringFormat("Vous pouvez vous occuper de cette commande en allant dans la <a href=\"action=plugin(iCatalog)do(traiter_commande|{0})delete_after()\">gestion des commandes clients</a>.", this._NoCdeClient));
                mm.Append(attachdoc);
                mm.SystemSend(ctx, TypeInfoSyst.IPSCde, this._CurrentData.NoProfil);
            } catch {
            }
        }

        /// <summary>
        /// Internal announcement after a save; throws when the order has no number.
        /// </summary>
        private void Announce(ContexteMetier ctx) {
            if (this._NoCdeClient == null || this._NoCdeClient == "") {
                throw new Exception(LoadPack.Translate("Numéro de commande inconnu"));
            }

            MetierMsg mm = null;

            switch (this.CdeClient) {
                case TypeCdeClient.Standard:
                    // A Standard order is announced only when the user parameter
                    // ParamsSitesAlertProfil is on and a profile is assigned.
                    if (!ctx.UserParams.GetBool("ParamsSitesAlertProfil"))
                        return;

                    if (this._CurrentData.NoProfil != "" && this._CurrentData.NoProfil != null) {
                        string attachdoc = "";

                        mm = new MetierMsg(this._SiteInternet.Nom, LoadPack.StringFormat("La commande client n°{0} vient de vous être affectée !", this.CodeCdeFormated));

                        mm.AddDestinataireNos(this._CurrentData.NoProfil);
                        try {
                            mm.AddAttachment(MetierMsgAttachement.CreateFromFile(CustomReport.BuildAndRenderToPDF(ctx, "INTERNET_CDE_PREPA", null, this._NoCdeClient), LoadPack.StringFormat("Bon de préparation - Cde n°{0}", this.CodeCdeFormated) + ".pdf", true));
                            attachdoc = "<p>" + LoadPack.StringFormat("Le bon de préparation associé à cette commande a été joint à ce message.") + "</p>";
                        } catch (Exception e) {
                            attachdoc = "<p>" + LoadPack.StringFormat("Le bon de préparation associé à cette commande n'a pas pu être généré car il s'est produit l'erreur suivante : ") + e.Message + "</p>";
                        }
                        mm.AppendSalutation(LoadPack.Translate("Bonjour,"));
                        mm.AppendLine(LoadPack.StringFormat("Vous recevez ce message pour vous prévenir que la commande client n°{0} vient de vous être affectée.", this.CodeCdeFormated));
                        mm.AppendLine(LoadPack.StringFormat("Vous pouvez vous occuper de cette commande en allant dans la <a href=\"action=plugin(iCatalog)do(traiter_commande|{0})delete_after()\">gestion des commandes clients</a>.", this._NoCdeClient));
                        mm.Append(attachdoc);
                        mm.AppendSignature(LoadPack.ProductName);
                    }
                    break;
                case TypeCdeClient.Etabli:
                    // A reservation is announced only when ConfirmationDemandee is set. Recipients
                    // are the profiles configured for reservation alerts at the order's shop, or,
                    // if there are none, those GetProfilsForMagasin returns for that shop.
                    if ((this.Flags & FlagsCdeCli.ConfirmationDemandee) > 0) {
                        mm = new MetierMsg(this._SiteInternet.Nom, LoadPack.StringFormat("Nouvelle réservation client n°{0}", this.CodeCdeFormated));

                        string[] lnom = MetierMsg.GetProfilsForSystemAlert(ctx, TypeInfoSyst.IPSResa, this.No_Magasin);

                        if (lnom.Length == 0) {
                            lnom = MetierMsg.GetProfilsForMagasin(ctx, this.No_Magasin);
                        }

                        if (lnom.Length > 0) {
                            mm.AddDestinataireNos(lnom);

                            mm.AppendSalutation(LoadPack.Translate("Bonjour,"));
                            mm.AppendLine(LoadPack.StringFormat("Vous recevez ce message pour vous prévenir que la réservation client n°{0} doit être traitée.", this.CodeCdeFormated));
                            mm.Append("<p>");
                            mm.Append(LoadPack.Translate("Cliquez sur le lien suivant pour accéder à la page de traitement de la réservation : "));
                            mm.Append(LoadPack.StringFormat("<a href=\"action=plugin(GestionVteBis)do(traiter_reservation|{0})delete_after()\">réservation n°{1}</a>.", this._NoCdeClient, this.CodeCdeFormated));
                            mm.Append("</p>");
                            mm.AppendSignature(LoadPack.ProductName);
                        }
                    }
                    break;
            }

            if (mm != null) {
                mm.Send(ctx);
            }
        }

        /// <summary>
        /// Trouve un colis a partir de son numero
        /// </summary>
        /// <param name="NoColis">Numero de colisage</param>
        /// <returns>Colis ou null</returns>
        public Colis FindColisByNo(string NoColis) {
            // Linear search by saved parcel number; an empty argument matches a parcel whose
            // number is still empty.
            foreach (Colis lc in this._Colis) {
                if (lc.NoColis == NoColis)
                    return lc;
            }
            return null;
        }

        public Colis FindColis(Colis Colis) {
            foreach (Colis co in this._Colis) {
                // Reference equality: returns the same object only if it is attached to this
                // order.
                if (co == Colis)
                    return co;
            }
            return null;
        }

        public Colis FindColisById(string IdColis) {
            foreach (Colis co in this._Colis) {
                if (co.IdColis == IdColis)
                    return co;
            }
            return null;
        }

        /// <summary>
        /// Retourne la liste de colis associé a la commande
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Colis> GetColis() {
            return _Colis;
        }

        /// <summary>
        /// When nothing remains to deliver, the order moves to ENPREPARATION, subject to
        /// ChangeEtatCde's rule against going backwards. The parcel is attached either way.
        /// </summary>
        public void AddColis(Colis colis) {
            if (ResteALivrer == 0) {
                ChangeEtatCde(CdeClientState.ENPREPARATION);
            }
            _Colis.Add(colis);
        }

        /// <summary>
        /// Creation d'un nouveau colis avec les quantitées toutes modifiées pour correspondre à la restante due sur la commande.
        /// Le transporteur est celui de la commande.
        /// </summary>
        /// <returns>Nouveau colis</returns>
        public Colis CreationColisAvecQteRestante(bool affectationCde = true) {
            // Creates a parcel for everything still due. Carrier, sender profile and shipping
            // address come from the order, and each size detail gets its remaining quantity.
            Colis Co = new Colis(this);

            Co.Transporteur = this.Transporteur;
            Co.ProfilExpediteur = this.ProfilAffecte;

            // The working profile is set to the assigned profile only if none was set.
            if (_CurrentProfil == null)
                _CurrentProfil = Co.ProfilExpediteur;

            Co.AdresseExpedition = this.AdresseLivraison;

            foreach (LigneCommandeClient L in this) {
                foreach (DetailLigneCommandeClient D in L) {
                    Co.ChangeQty(D, D.Qte_restante);
                }
            }

            // With affectationCde false, the parcel is returned without being attached, so the
            // order's state and parcel list stay unchanged.
            if (affectationCde) {
                AddColis(Co);
            }

            return Co;
        }

        /// <summary>
        /// Supprimer les colis de la commande
        /// </summary>
        /// <param name="Colis"></param>
        public void CancelColis(List<Colis> Colis) {
            // Each parcel's delivered quantities are reversed first. A saved parcel, found by
            // number, moves to _ColisToDelete and the order goes back to PARTIELLELIVREE; an
            // unsaved one is removed by reference. Parcels not attached to this order are reversed
            // but otherwise ignored.
            foreach (Colis c in Colis) {
                foreach (DetailColis dc in c) {
                    dc.ChangeQty(-dc.QteLiv);
                }
                if (c.NoColis != "") {
                    Colis dcol = FindColisByNo(c.NoColis);
                    if (dcol != null) {
                        _ColisToDelete.Add(dcol);
                        _Colis.Remove(dcol);
                        ChangeEtatCde(CdeClientState.PARTIELLELIVREE);
                    }
                } else {
                    Colis dcol = FindColis(c);
                    if (dcol != null) {
                        _Colis.Remove(dcol);
                    }
                }
            }
        }

        /// <summary>
        /// Retourne le bon de commande imprimable de la commande.
        /// </summary>
        public IPrintableFormater GetBonCommande(ContexteMetier ctx, EMElementLibrary library = null) {
            // Renders the INTERNET_CDE_BONCDE report for this order number.
            return new CustomReport(ctx, "INTERNET_CDE_BONCDE").BuildAndRender(ctx, library, null, null, this.NoCde);
        }


        /// <summary>
        /// Retourne le bon de préparation imprimable de la commande.
        /// </summary>
        public IPrintableFormater GetBonPrepa(ContexteMetier ctx, EMElementLibrary library = null) {
            return new CustomReport(ctx, "INTERNET_CDE_PREPA").BuildAndRender(ctx, library, null, null, this.NoCde);
        }

        public void ConfirmationEnvoiColis(ProgressTraitment SendTraitment, IParamsValues UserParams, ISqlConnectionsPool SqlPool, Colis Colis) {
            // Marks the parcel sent, then sets LIVREE when every detail has nothing left and every
            // parcel is sent, and PARTIELLELIVREE otherwise.
            Colis.SetConfirmationEnvoi();
            if (PlusRienALivrer()) {
                ChangeEtatCde(CdeClientState.LIVREE);
            } else {
                ChangeEtatCde(CdeClientState.PARTIELLELIVREE);
            }
        }

        /// <summary>
        /// True only when every size detail has 0 remaining and every attached parcel is sent; an
        /// order without lines or parcels gives true.
        /// </summary>
        public bool PlusRienALivrer() {
            foreach (LigneCommandeClient lc in this._LignesCommande.Values) {
                foreach (DetailLigneCommandeClient dc in lc) {
                    if (dc.Qte_restante != 0) {
                        return false;
                    }
                }
            }

            foreach (Colis c in this._Colis) {
                if (!c.IsSent) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Charge les bar codes liés a la commande
        /// </summary>
        public void LoadBarCodes(ProgressTraitment LoadingTraitment, ISqlConnectionsPool SqlPool) {
            // Loads barcodes for all products of the order on a pooled connection, which the
            // finally block returns.
            IDbConnection cnx = SqlPool.GetConnection(LoadingTraitment);
            try {

            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT c.code, cc.no_libtaille, cc.no_critmod FROM code AS c LEFT JOIN critcode AS cc ON (cc.no_code = c.no_code) ");
            // Only barcodes linked to the order's product numbers are selected, so the dictionary
            // lookups below find a line for each row.
            sql.AppendFormat("WHERE cc.no_critmod IN ({0})", StringSQL.GenerationIN(this._LignesCommande.Keys));

            SQLDirectReader Reader = new SQLDirectReader(cnx, sql.ToString());
            Reader.DatasTraitment += delegate(SQLDirectReader Reader2, SQLReaderResult SqlDataResult) {
                while (SqlDataResult.DataReader.Read()) {
                    Reader2.CancelCheck();

                    string code = SqlDataResult.DataReader.GetString(0).Trim();
                    string nolibtaille = SqlDataResult.DataReader.GetString(1);
                    string nocritmod = SqlDataResult.DataReader.GetString(2);

                    // The first occurrence of a trimmed code wins; a code whose size is not among
                    // the line's details is ignored.
                    if (!_CodesBarres.ContainsKey(code)) {
                        DetailLigneCommandeClient detail = _LignesCommande[nocritmod].FindDetailByNoLibTaille(nolibtaille);
                        if (detail != null) {
                            _CodesBarres.Add(code, new InfosCodeBarres(code, _LignesCommande[nocritmod].Produit, detail.Taille));
                        }
                    }
                }
            };
            Reader.Execute(LoadingTraitment);
            } finally {
                SqlPool.Delock(cnx);
            }
        }

        /// <summary>
        /// Exact, case-sensitive lookup of a code as trimmed at load; an unknown code gives null.
        /// </summary>
        public InfosCodeBarres GetInfosBarCode(string cb) {
            if (_CodesBarres.ContainsKey(cb)) {
                return _CodesBarres[cb];
            }
            return null;
        }

        public void SetDefaultClientAdresse(ProgressTraitment SetTraitment, ISqlConnectionsPool SqlPool) {
            if (_InfosClient.NoMembre == "") {
                throw new Exception(LoadPack.Translate("Le client n'a pas été renseigné !"));
            }

            // Reads the member's billing address from the view; the member number is escaped
            // before it is quoted.
            SQLDirectReader sdr = new SQLDirectReader(SqlPool, "SELECT no_adresses FROM _view_u_adresses_facturation WHERE no_membre = '" + EscapeSql(_InfosClient.NoMembre) + "' AND no_adresses IS NOT NULL");
            sdr.DatasTraitment += findDefaultAdr_DatasTraitment;
            sdr.Execute(SetTraitment);

            // The handler leaves the number from the last row read in ContextData.
            string defaultadr = (String)sdr.ContextData;

            SetAdresseFacturation(InfosReaders.InfosAdresse.CreateFromNo(SetTraitment, SqlPool, defaultadr));
        }

        /// <summary>
        /// Overwrites ContextData on every row, so with several rows the last one wins.
        /// </summary>
        private void findDefaultAdr_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
            while (SqlDataResult.DataReader.Read()) {
                Reader.CancelCheck();
                Reader.ContextData = SqlDataResult.DataReader.GetString(0);
            }
        }

        /// <summary>
        /// Rejects null or an address without a number. The same number as the current one changes
        /// nothing, so a refreshed object with the same number is not swapped in.
        /// </summary>
        public void SetAdresseLivraison(InfosReaders.InfosAdresse Adresse) {
            if (Adresse == null || Adresse.NoAdresse == "")
                throw new ArgumentException(LoadPack.Translate("L'adresse de livraison est inconnue!"), "Adresse");
            if (Adresse.NoAdresse != this._AdresseLivraison.NoAdresse) {
                this._AdresseLivraison = Adresse;
                this._CurrentData.NoAdresseLivraison = Adresse.NoAdresse;
            }
        }

        /// <summary>
        /// Same rules as the delivery address setter, applied to the billing address.
        /// </summary>
        public void SetAdresseFacturation(InfosReaders.InfosAdresse Adresse) {
            if (Adresse == null || Adresse.NoAdresse == "")
                throw new ArgumentException(LoadPack.Translate("L'adresse de facturation est inconnue!"), "Adresse");
            if (Adresse.NoAdresse != this._AdresseFacturation.NoAdresse) {
                this._AdresseFacturation = Adresse;
                this._CurrentData.NoAdresseFacturation = Adresse.NoAdresse;
            }
        }

        /// <summary>
        /// Rejects null or a member without a number; only a different number replaces the member.
        /// </summary>
        public void SetClient(InfosReaders.InfosClient Client) {
            if (Client == null || Client.NoMembre == "")
                throw new ArgumentException(LoadPack.Translate("Le client est inconnu!"), "Client");
            if (Client.NoMembre != this._InfosClient.NoMembre) {
                this._InfosClient = Client;
                this._CurrentData.NoMembre = Client.NoMembre;
            }
        }

        public void SetSiteInternet(ConfigSiteInternet Site) {
            // A site without a number is ignored and changes nothing. A different site updates the
            // number and, for a Standard order, the shop from the site's Magasin.
            if (Site.NoSite == "" || Site.NoSite == null) {
                return; }
            if (Site == null || Site.NoSite == "")
                throw new ArgumentException(LoadPack.Translate("Le site Internet est inconnu!"), "Site");
            if (Site.NoSite != this._SiteInternet.NoSite) {
                this._SiteInternet = Site;
                this._CurrentData.NoSite = Site.NoSite;
                if (this.CdeClient == TypeCdeClient.Standard)
                    this._CurrentData.No_Magasin = Site.Magasin.NoMagasin;
            }
        }

        /// <summary>
        /// Sets the profile working on the order, separate from the assigned profile.
        /// </summary>
        public void SetProfilDeTravail(InfosProfil profil) {
            this._CurrentProfil = profil;
        }

        /// <summary>
        /// Clears the origin profile so the next update writes no_profil and, in active states,
        /// announces the assignment even for the same profile.
        /// </summary>
        public void ForceAffecteCommande(InfosProfil Profil) {
            this._OriginData.NoProfil = "";
            this.AffecteCommande(Profil);
        }

        /// <summary>
        /// Assigns and flags an announcement only when the profile actually changes.
        /// </summary>
        public void AffecteCommandeWithMsg(InfosProfil Profil) {
            if (this._CurrentData.NoProfil != Profil.NoProfil) {
                this.AffecteCommande(Profil);
                this._AffectMsgAfterSave = true;
            }
        }

        /// <summary>
        /// Changes the assigned profile object and number and triggers nothing else.
        /// </summary>
        public void AffecteCommande(InfosProfil Profil) {
            this._CurrentData.NoProfil = Profil.NoProfil;
            this._ProfilAffecte = Profil;
        }

        public LigneCommandeClient FindLigneByNoCritmod(string no_critmod) {
            if (this._LignesCommande.ContainsKey(no_critmod))
                return this._LignesCommande[no_critmod];
            return null;
        }

        /// <summary>
        /// For a reservation only: queues ValidationResa and clears ConfirmationDemandee. Other
        /// types are left unchanged.
        /// </summary>
        public void ValideReservation(ContexteMetier ctx) {
            switch (this.CdeClient) {
                case TypeCdeClient.Etabli:
                    this.Messages(ctx, TypeMailSiteInternet.ValidationResa);
                    this.Flags &= ~FlagsCdeCli.ConfirmationDemandee;
                    break;
            }
        }

        /// <summary>
        /// Only an order in SAISIE moves to CONFIRMEE and queues the confirmation for its type; any
        /// other state is ignored.
        /// </summary>
        public void Confirme(ContexteMetier ctx) {
            if (this.Etat == CdeClientState.SAISIE) {
                this.ChangeEtatCde(CdeClientState.CONFIRMEE);
                switch (this.CdeClient) {
                    case TypeCdeClient.Standard:
                        this.Messages(ctx, TypeMailSiteInternet.ConfirmationCde);
                        break;
                    case TypeCdeClient.Etabli:
                        this.Messages(ctx, TypeMailSiteInternet.ConfirmationResa);
                        break;
                }
            }
        }

        /// <summary>
        /// Ajout d'un produit à une commande : le différentiel de qté est renvoyé
        /// </summary>
        /// <param name="Produit"></param>
        /// <param name="Taille"></param>
        /// <param name="qte"></param>
        /// <returns></returns>
        public DetailLigneCommandeClient AddQte(InfosReaders.InfosProduit Produit, InfosReaders.InfosTaille Taille, int qte, DetailLigneCommandeClient.DetailCommandeClientArgs Args) {
            // Finds or creates the line for the product, lets the line add the quantity for that
            // size, and marks totals stale. It returns whatever the line's AddQte returns.
            if (Produit == null || Produit.NoCritmod == "")
                throw new ArgumentException(LoadPack.Translate("Le produit est introuvable !"), "Produit");

            LigneCommandeClient l = null;

            if (this._LignesCommande.ContainsKey(Produit.NoCritmod)) {
                l = this._LignesCommande[Produit.NoCritmod];
            } else {
                l = new LigneCommandeClient(this, Produit);
                this._LignesCommande.Add(Produit.NoCritmod, l);
            }

            DetailLigneCommandeClient d = l.AddQte(Taille, qte, Args);

            this.Invalidate();

            return d;
        }

        /// <summary>
        /// Like AddQte, but the line's FixedQte sets the quantity.
        /// </summary>
        public DetailLigneCommandeClient FixeQte(InfosReaders.InfosProduit Produit, InfosReaders.InfosTaille Taille, int qte, DetailLigneCommandeClient.DetailCommandeClientArgs Args) {
            if (Produit == null || Produit.NoCritmod == "")
                throw new ArgumentException(LoadPack.Translate("Le produit est introuvable !"), "Produit");

            LigneCommandeClient l = null;

            if (this._LignesCommande.ContainsKey(Produit.NoCritmod)) {
                l = this._LignesCommande[Produit.NoCritmod];
            } else {
                l = new LigneCommandeClient(this, Produit);
                this._LignesCommande.Add(Produit.NoCritmod, l);
            }

            DetailLigneCommandeClient d = l.FixedQte(Taille, qte, Args);

            this.Invalidate();

            return d;
        }

        /// <summary>
        /// Like AddQte, but it changes quantity and unit price through the line's ChangeQte and
        /// returns nothing.
        /// </summary>
        public void ChangeQte(InfosReaders.InfosProduit Produit, InfosReaders.InfosTaille Taille, int qte, decimal Pv) {
            if (Produit == null || Produit.NoCritmod == "")
                throw new ArgumentException(LoadPack.Translate("Le produit est introuvable !"), "Produit");

            LigneCommandeClient l = null;

            if (this._LignesCommande.ContainsKey(Produit.NoCritmod)) {
                l = this._LignesCommande[Produit.NoCritmod];
            } else {
                l = new LigneCommandeClient(this, Produit);
                this._LignesCommande.Add(Produit.NoCritmod, l);
            }

            l.ChangeQte(Taille, qte, Pv);

            this.Invalidate();
        }


        /// <summary>
        /// Calcul de la différence de quantité qu'il reste à annuler
        /// </summary>
        internal int AnnulationDiff {
            // Only positive per-line differences count: lines at 2, -1 and 3 give 5.
            get {
                int qtediff = 0;
                foreach (LigneCommandeClient lig in this._LignesCommande.Values) {
                    int qtediffcritmod = lig.AnnulationDiff;
                    if (qtediffcritmod > 0)
                        qtediff += qtediffcritmod;
                }
                return qtediff;
            }
        }

        /// <summary>
        /// Complete a bit what we can do to annul the order
        /// </summary>
        private void CompleteAnnul() {
            // Full cancellation: shipping goes to 0, every line cancels itself, the state becomes
            // ANNULEE (PERDUE if partly delivered) and totals are marked stale.
            this._CurrentData.TotalFraisDePortTTC = 0;

            foreach (KeyValuePair<string, LigneCommandeClient> kv in this._LignesCommande) {
                kv.Value.Annulation();
            }

            this.ChangeEtatCde(CdeClientState.ANNULEE);

            this.Invalidate();
        }

        /// <summary>
        /// Annulation d'une quantité d'une taille d'un produit de la commande
        /// </summary>
        public void Annulation(string NoCritmod, string NoLibTaille, int qte_annulation) {
            // An unknown product number is ignored, but the completeness check below still runs.
            if (this._LignesCommande.ContainsKey(NoCritmod)) {
                this._LignesCommande[NoCritmod].Annulation(NoLibTaille, qte_annulation);
                this.Invalidate();
            }

            // When nothing remains and nothing was delivered, the whole order is cancelled; an
            // order without lines meets this too.
            if (this.QteRestante == 0 && this.QteLivree == 0) {
                this.CompleteAnnul();
            }
        }

        /// <summary>
        /// Annulation complète de la commande
        /// </summary>
        public void Annulation(ContexteMetier ctx) {
            // Orders already LIVREE, ANNULEE or PERDUE are refused with an exception; any other
            // state is cancelled through CompleteAnnul.
            if (this.Etat == CdeClientState.LIVREE || this.Etat == CdeClientState.ANNULEE || this.Etat == CdeClientState.PERDUE) {
                throw new Exception(LoadPack.Translate("Impossible d'annuler cette commande : elle a déjà commencée à être traitée !"));
            }

            this.CompleteAnnul();
        }

        /// <summary>
        /// Central state setter; it relies on the numeric order of CdeClientState.
        /// </summary>
        private void ChangeEtatCde(CdeClientState etatCde) {
            // Cancelling a partly delivered order records it as PERDUE instead.
            if (this.Etat == CdeClientState.PARTIELLELIVREE && etatCde == CdeClientState.ANNULEE)
                etatCde = CdeClientState.PERDUE;

            // Moves to a lower state are refused silently, except a move to PARTIELLELIVREE, or to
            // VALIDEE from ENPREPARATION or ENSAISIE. Equal or higher states are always accepted.
            if (etatCde < this.Etat && etatCde != CdeClientState.PARTIELLELIVREE) {
                if (etatCde != CdeClientState.VALIDEE || (this.Etat != CdeClientState.ENPREPARATION && this.Etat != CdeClientState.ENSAISIE))
                    return;
            }

            this._CurrentData.EtatCde = etatCde;
        }

        public IEnumerator<LigneCommandeClient> GetEnumerator() {
            return this._LignesCommande.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return this._LignesCommande.Values.GetEnumerator();
        }

        public void ConvertToReservation(
            ContexteMetier ctx,
            string no_magasin, int validDays, bool automatic) {

            // An order with any payment, or one that is already a reservation, is left as is.
            if (TotalReglement > 0 || this.CdeClient == TypeCdeClient.Etabli)
                return;

            bool exists = false;
            // Looks for an existing reservation with the same code_ent and year; if one exists,
            // nothing is converted. With code_ent 0 the search uses 0 as well.
            new SQLDirectReader(ctx.Pool, string.Format("SELECT no_si_entcdecli FROM si_entcdecli WHERE code_ent = {0} AND date_cde_year = {1} AND typecommande = {2}", this._CurrentData.Code_Ent, this._DateCde.Year, (int)TypeCdeClient.Etabli))
                .OnData(delegate(SQLDirectReader reader, SQLReaderResult result) {
                    while (result.DataReader.Read()) {
                        exists = true;
                    }
                }).Execute(ctx.UserParams);

            if (exists)
                return;

            // The order becomes a reservation in SAISIE for the given shop, expiring one day after
            // the date NextOpenDay returns for validDays. automatic also sets
            // ConfirmationDemandee, so the save announces it. Only _CurrentData changes, so the
            // next update writes these columns.
            this._CurrentData.EtatCde = CdeClientState.SAISIE;
            this._CurrentData.CdeClient = TypeCdeClient.Etabli;
            this._CurrentData.No_Magasin = no_magasin;
            this._CurrentData.Date_Annulation = MetierMagasin.NextOpenDay(ctx, no_magasin, validDays).AddDays(1);
            if (automatic) {
                this._CurrentData.Flags |= FlagsCdeCli.ConfirmationDemandee;
            }
        }
            
        public void AddReglementBon(ContexteMetier ctx, long no_bon, string pushNoReglement = null) {
            // Pays with a voucher, which must exist and must not already be returned.
            MetierBon bon = MetierBon.LoadFromBon(ctx, no_bon);

            if (bon == null)
                throw new LException("Bon n°{0} non trouvé !", no_bon);

            if (bon.GetBonNRetour() > 0)
                throw new LException("Ce bon a déjà été utilisé !");

            // GetMontant gives the voucher value against the general total, and any excess over
            // what is still due is refunded. Example: a voucher of 50 with 30 due gives a payment
            // of 50 and a refund of 20.
            decimal EnDevise = TotalGeneralTTC;
            decimal montant = bon.GetMontant(TotalGeneralTTC, ref EnDevise, new Arrondi(), ctx.UserParams.LocalComportement.TailleDecimal, false, 0);
            
            decimal rembucode = montant - ResteAPayer;
            if (rembucode < 0)
                rembucode = 0;

            // The payment mode comes from the current sales day, which this call creates and
            // saves, for the voucher's type combined with Internet. No matching mode throws
            // NotSupportedException.
            MetierJourneeVente.Reglement reg = ObtientJourneeDeVente(ctx).GetReglement(bon.GetTypeReglementBon() | ComportementReglement.Internet);
            if(reg == null) {
                throw new NotSupportedException(LoadPack.Translate("Ce type de bon n'est pas supporté pour le règlement d'une commande de vente à distance !"));
            }

            // With a pushed number, the payment is recorded only if no si_modreg row with that
            // number exists yet, so repeated calls do not duplicate it.
            if (pushNoReglement != null) {
                string existTag = "";
                new SQLDirectReader(ctx.Pool, String.Format("SELECT no_si_modreg FROM si_modreg WHERE no_si_modreg = '{0}'", EscapeSql(pushNoReglement)))
                    .OnData(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
                        while (SqlDataResult.DataReader.Read()) {
                            existTag = SqlDataResult.DataReader.GetString(0);
                        }
                    }).Execute(ctx.ProgressTraitment);

                if (existTag == "") {
                    this.RecordReglement(ctx, pushNoReglement, reg.No_Reglement.ToString(), bon.GetBonNoBon().ToString(), montant, "", false);
                }
            } else {
                this._AddReglement(ctx, reg.No_Reglement.ToString(), bon.GetBonNoBon().ToString(), montant, "", false);
            }

            // The excess is added as a negative cash payment tagged rmb.
            if (rembucode > 0) {
                this._AddReglement(ctx, MetierDebit.GetEspece().No_Reglement.ToString(), "", -rembucode, "rmb", false);
            }
        }

        /// <summary>
        /// Plain payment of an amount with a transaction id; it is posted to a sales day by the
        /// next Sauvegarde.
        /// </summary>
        public void AddReglement(ContexteMetier ctx, string NoReglement, decimal Montant, string TransacId) {
            this._AddReglement(ctx, NoReglement, "", Montant, TransacId, false);
        }

        /// <summary>
        /// Records a payment with an optional fixed si_modreg number. DejaPrisEnCompte true keeps
        /// it out of the next posting into a sales day.
        /// </summary>
        public void RecordReglement(ContexteMetier ctx, string NoSiModReg, string NoReglement, string NoBon, decimal Montant, string TransacId, bool DejaPrisEnCompte) {
            InfosCdeCliReglement newReg = new InfosCdeCliReglement(ctx, NoReglement, this._NoCdeClient, NoBon, Montant, TransacId);
            if (NoSiModReg != null && NoSiModReg != "")
                newReg.FixeNoSiModReg(NoSiModReg);
            newReg._DejaPrisEnCompte = DejaPrisEnCompte;
            this._AddReglement(ctx, newReg);
        }

        private void _AddReglement(ContexteMetier ctx, string NoReglement, string NoBon, decimal Montant, string TransacId, bool DejaPrisEnCompte) {
            
            InfosCdeCliReglement newReg = new InfosCdeCliReglement(ctx, NoReglement, this._NoCdeClient, NoBon, Montant, TransacId) { _DejaPrisEnCompte = DejaPrisEnCompte };
            this._AddReglement(ctx, newReg);
        }

        private void _AddReglement(ContexteMetier ctx, InfosCdeCliReglement newReg) {
            
            // The state follows the balance recomputed after adding. Example: with a total of 310,
            // paying 110 leaves 200 and asks ChangeEtatCde for PARTIELLEPAYEE with
            // ConfirmationPaiement; a further 200 leaves 0 and asks for PAYEE.
            this._Reglements.Add(newReg);
            // Overpayment also requests PARTIELLEPAYEE but queues no confirmation, since the
            // balance is negative.
            if (ResteAPayer != 0) {
                ChangeEtatCde(CdeClientState.PARTIELLEPAYEE);
                if (ResteAPayer >= 0) {
                    this.Messages(ctx, TypeMailSiteInternet.ConfirmationPaiement, reglement: newReg);
                }
            } else {
                // Fully paid: queues EnPreparation. When the site names a preparation profile, the
                // origin profile is cleared so the next update rewrites no_profil.
                ChangeEtatCde(CdeClientState.PAYEE);
                this.Messages(ctx, TypeMailSiteInternet.EnPreparation, reglement: newReg);
                if (SiteInternet.No_Profil_Preparateur != null && SiteInternet.No_Profil_Preparateur != "" && SiteInternet.No_Profil_Preparateur != "%nil%") {
                    this._OriginData.NoProfil = "";
                }
            }
        }

        public MetierJourneeVente ObtientJourneeDeVente(ContexteMetier ctx) {
            // Gets or creates the sales day for now, the site's shop and till, and saves it on
            // every call.
            var journee = MetierJourneeVente.AutoCreateVente(ctx, DateTime.Now, Convert.ToInt64(this.SiteInternet.Magasin.NoMagasin), (short)this.SiteInternet.Caisse, true, true);
            journee.Sauvegarde(ctx, true);
            return journee;
        }

        public List<MetierBon> GetBonRetourAcompte(ContexteMetier ctx, decimal montant_a_fournir) {
            // Picks vouchers to cover an amount from this order's debits (tag
            // ips:vte#<number>;...), keeping those whose type is TypeReglement.Bon and that are
            // not returned.
            List<MetierBon> lb = new List<MetierBon>();
            List<MetierBon> avalidate = new List<MetierBon>();
            foreach (MetierDebit debit in MetierDebit.LoadTag(ctx, string.Format("ips:vte#{0};%", this.NoCde), true, true)) {
                foreach (MetierBon bon in debit.GetBonDebit(ctx)) {
                    if (bon.GetTypeReglementBon() == TypeReglement.Bon && bon.GetBonNRetour() == 0) {
                        avalidate.Add(bon);
                    }
                }
            }
            // First choice: one voucher worth exactly the amount.
            foreach (MetierBon bon in avalidate) {
                if (bon.GetBonMontant() == montant_a_fournir) {
                    lb.Add(bon);
                    return lb;
                }
            }
            // Next choice: the first voucher worth more.
            foreach (MetierBon bon in avalidate) {
                if (bon.GetBonMontant() > montant_a_fournir) {
                    lb.Add(bon);
                    return lb;
                }
            }
            // Last resort: vouchers in order until the amount is covered. Needing 50 with 30 and
            // 40 gives both (70); with only 30, the list holds 30 and the amount stays uncovered.
            foreach (MetierBon bon in avalidate) {
                lb.Add(bon);
                montant_a_fournir -= bon.GetBonMontant();
                if (montant_a_fournir <= 0) {
                    return lb;
                }
            }
            return lb;
        }

        private void EnregistreReglementsDansVente(ContexteMetier ctx) {
            // Only payments not yet posted are processed.
            List<InfosCdeCliReglement> toSave = new List<InfosCdeCliReglement>();
            foreach (InfosCdeCliReglement reglt in this._Reglements) {
                if (reglt.DejaPrisEnCompte == false) {
                    toSave.Add(reglt);
                }
            }

            // With nothing to post, no sales day is created.
            if (toSave.Count == 0) {
                return;
            }

            var journee = ObtientJourneeDeVente(ctx);

            // Creates one debit on today's sales day for the site's vendor, tagged with the order
            // number so GetBonRetourAcompte finds its vouchers later.
            MetierDebit Debit = journee.CreateDebit(ctx, Convert.ToInt64(this.SiteInternet.No_Vendeur));
            Debit.SetLigVteTag(String.Format("ips:vte#{0};pay", this.NoCde));

            // The debit is linked to the member's card. If none is found, a card of the site's
            // card type is created and saved, then linked.
            Debit.AddCarte(ctx, null, Convert.ToInt64(this.Client.NoMembre), null, null, null);
            if (!Debit.IsCarte()) {
                MetierCarteClient _client = new MetierCarteClient();
                _client.SetCarteClientDateEmit(DateTime.Now);
                _client.SetCarteClientNoTypeCarte(ctx, Convert.ToInt64(this.SiteInternet.No_TypeCarte));
                _client.SetCarteClientNoMembre(Convert.ToInt64(this.Client.NoMembre));
                _client.Sauvegarde(ctx);

                Debit.AddCarte(ctx, null, Convert.ToInt64(this.Client.NoMembre), null, null, null);
            }
            Debit.SetVenteInternet(true);
            Debit.SetLigVteLibelle(LoadPack.StringFormat("Règlement cde. internet n°{0}", this.CodeCdeFormated));

            // The net amount of the new payments decides the balancing line.
            decimal montant_recus = 0;
            foreach (InfosCdeCliReglement reglt in toSave) {
                montant_recus += reglt.Montant;
            }

            // Money received gives one ep line of the opposite amount; payments of 110 give ep
            // -110.
            if (montant_recus > 0)
                Debit.AddModReg("ep", -montant_recus);
            else if (montant_recus < 0) {
                // For money going back, the refund is covered first by the vouchers
                // GetBonRetourAcompte selects, then by an rp line for any rest, and an ep line
                // balances what was provided beyond the refund. Trace for a refund of 20 with a 30
                // voucher: a_fournir 20, the voucher leaves -10 and fourni 30, no rp line, fourni
                // 30 - 20 = 10, so ep -10.
                decimal montant_a_fournir = -montant_recus;
                decimal montant_fourni = 0;
                foreach (MetierBon bon in GetBonRetourAcompte(ctx, montant_a_fournir)) {
                    decimal mont = bon.GetBonMontant();
                    Debit.AddBonModReg(ctx, bon.GetBonNoBon()).Rg = mont;
                    montant_a_fournir -= mont;
                    montant_fourni += mont;
                }

                if (montant_a_fournir > 0) {
                    Debit.AddModReg("rp", montant_a_fournir).Rg = montant_a_fournir;
                    montant_a_fournir = 0;
                    montant_fourni += montant_a_fournir;
                }

                montant_fourni += montant_recus;
                if (montant_fourni > 0) {
                    Debit.AddModReg("ep", -montant_fourni).Rg = -montant_fourni;
                }
            }

            foreach (InfosCdeCliReglement reglt in toSave) {
                // Each payment gets its own line. Voucher payments use the voucher; a percentage
                // voucher first takes the payment amount and is saved. A negative Avoir payment
                // uses ea. Other payments use their mode, with transaction id and currency value
                // when set.
                MetierJourneeVente.Reglement regl = journee.GetReglement(Convert.ToInt64(reglt.NoReglement));
                MetierDebit.ModReg model = null;
                if (reglt.NoBon != null && reglt.NoBon != "") {
                    var bon = MetierBon.LoadFromBon(ctx, Convert.ToInt64(reglt.NoBon));
                    if (bon.IsPourcentage()) {
                        bon.SetBonMontantMemeSiEmis(reglt.Montant);
                        bon.Sauvegarde(ctx);
                    }
                    model = Debit.AddBonModReg(ctx, Convert.ToInt64(reglt.NoBon));
                }
                else if (regl.TypeReglement == TypeReglement.Avoir && reglt.Montant < 0) {
                    model = Debit.AddModReg("ea", reglt.Montant);
                }
                else {
                    model = Debit.AddModReg(Convert.ToInt64(reglt.NoReglement), reglt.Montant);
                    model.TransacId = reglt.TransacID;
                    if (reglt.ValeurDevise != 0) {
                        model.SetDevise(reglt.ValeurDevise);
                    }
                }
                // Rg is set to the payment amount on every line.
                model.Rg = reglt.Montant;
            }

            // The debit is saved before the payments are flagged, so a failed debit save leaves
            // them pending.
            Debit.Sauvegarde(ctx);

            // Payments are flagged before their rows are replicated; the catch below resets them
            // if replication fails.
            foreach (InfosCdeCliReglement reglt in toSave) {
                reglt._DejaPrisEnCompte = true;
            }


            // On sauvegarde la méthode de règlement modifié ou nouvellement ajouté 
            // (hypothèse : il ne peut y en avoir que un)
            try {
                RepGestionBase.Replication.Instructions instructions = new Instructions();

                foreach (InfosCdeCliReglement reglt in this._Reglements) {
                    // Every payment row gets the order number, which a new order has only after
                    // its header was saved. A null instruction means nothing to write.
                    reglt._NoSiCde = this._NoCdeClient;
                    RepGestionBase.Replication.Instructions iReglt = reglt.GetInstructionSave();
                    if (iReglt != null) {
                        instructions.Add(iReglt);
                    }
                }

                ctx.SendToReplicateur(instructions);
            }
            catch {
                // On a replication failure, the posted payments are flagged pending again and the
                // exception is rethrown; the saved debit is not undone here.
                foreach (InfosCdeCliReglement reglt in toSave) {
                    reglt._DejaPrisEnCompte = false;
                }
                throw;
            }
        }

        /// <summary>
        /// Retourne les numéros des factures existantes des commandes.
        /// </summary>
        public static string[] GetExistingFactureNo(ContexteMetier ctx, params string[] no_cde) {
            // Invoice numbers reached through parcel, sale line and invoice, restricted to
            // invoices where nolien equals t_nolien, oldest first.
            List<string> no_factures = new List<string>();
            new SQLDirectReader(ctx.Pool, string.Format("SELECT DISTINCT f.no_facture, f.datecreation FROM si_colis AS c LEFT JOIN ligvte AS v ON (v.no_ligvte = c.no_ligvte) LEFT JOIN ligvtefacture AS vf ON (vf.no_ligvte = v.no_ligvte) LEFT JOIN facture AS f ON (f.no_facture = vf.no_facture) WHERE c.no_si_entcdecli IN ({0}) AND c.no_ligvte IS NOT NULL AND f.no_facture IS NOT NULL AND f.nolien = f.t_nolien ORDER BY f.datecreation, f.no_facture", StringSQL.GenerationIN(no_cde)))
                .OnData(delegate(SQLDirectReader reader, SQLReaderResult result) {
                    while (result.DataReader.Read()) {
                        no_factures.Add(result.DataReader.GetString(0));
                    }
                }).Execute(ctx.ProgressTraitment);
            return no_factures.ToArray();
        }

        /// <summary>
        /// Crée les factures des colis expédiés et non encore facturés des commandes.
        /// </summary>
        public static void CreateFactures(ContexteMetier ctx, params string[] no_cde) {

            // Maps order number to an array of header data and sale lines: [0] member, [1] list of
            // sale line numbers, [2] shop of the site, [3] to [5] address lines, [6] postcode, [7]
            // town, [8] country, [9] company name.
            var ligVteDist = new Dictionary<string, object[]>();

            StringBuilder sqlig = new StringBuilder();
            sqlig.Append("SELECT DISTINCT c.no_si_entcdecli, v.no_ligvte, e.no_membre, ss.no_magasin, ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, pays.pays, ad.raisonsociale ");
            sqlig.Append("FROM si_colis AS c LEFT JOIN si_entcdecli AS e ON (e.no_si_entcdecli = c.no_si_entcdecli) LEFT JOIN si_site AS ss ON (ss.no_si_site = e.no_si_site) ");
            sqlig.Append("LEFT JOIN adresses AS ad ON (e.no_adresses = ad.no_adresses) LEFT JOIN pays ON (ad.no_pays = pays.no_pays) LEFT JOIN membre AS mem ON (e.no_membre = mem.no_membre)");
            sqlig.Append("LEFT JOIN ligvte AS v ON (v.no_ligvte = c.no_ligvte) LEFT JOIN ligvtefacture AS vf ON (vf.no_ligvte = v.no_ligvte) ");
            // Selects only sale lines that are linked to a parcel and not yet in an invoice.
            sqlig.AppendFormat("WHERE c.no_ligvte IS NOT NULL AND vf.no_facture IS NULL AND c.no_si_entcdecli IN ({0}) ORDER BY c.no_si_entcdecli", StringSQL.GenerationIN(no_cde));

            new SQLDirectReader(ctx.Pool, sqlig.ToString()).OnData(delegate(SQLDirectReader reader, SQLReaderResult result) {
                while (result.DataReader.Read()) {
                    // The first row of an order fixes its header data; every row adds its sale
                    // line.
                    string nocdeint = result.DataReader.GetString(0);
                    if (!ligVteDist.ContainsKey(nocdeint)) {
                        ligVteDist.Add(nocdeint, new object[]{
                            result.DataReader.GetString(2),
                            new List<string>(),
                            result.DataReader.GetString(3),
                            result.DataReader.GetString(4),
                            result.DataReader.GetString(5),
                            result.DataReader.GetString(6),
                            result.DataReader.GetString(7),
                            result.DataReader.GetString(8),
                            result.DataReader.GetString(9),
                            result.DataReader.GetString(10)
                        });
                    }
                    (ligVteDist[nocdeint][1] as List<string>).Add(result.DataReader.GetString(1));
                }
            }).Execute(ctx.ProgressTraitment);

            // One invoice per order, grouping all its uninvoiced sale lines, billed to the order's
            // billing address and due now.
            foreach (var kv in ligVteDist) {
                var fac = new MetierFacture();
                foreach (var ligv in kv.Value[1] as List<string>) {
                    fac.AddLigVte(ctx, Convert.ToInt64(ligv));
                }
                fac.SetFactureNoMagasinE(Convert.ToInt64(kv.Value[2]));
                fac.SetFactureNoMembre(Convert.ToInt64(kv.Value[0]));
                fac.SetFactureAcNom((string)kv.Value[9]);
                fac.SetFactureAcAddr1((string)kv.Value[3]);
                fac.SetFactureAcAddr2((string)kv.Value[4]);
                fac.SetFactureAcAddr3((string)kv.Value[5]);
                fac.SetFactureAcCodePoste((string)kv.Value[6]);
                fac.SetFactureAcVille((string)kv.Value[7]);
                fac.SetFactureAcPays((string)kv.Value[8]);
                fac.SetFactureDateExigibilite(DateTime.Now);
                fac.Sauvegarde(ctx);
            }
        }

        /// <summary>
        /// Crée puis produit les factures imprimables des commandes.
        /// </summary>
        public static IPrintableFormater GetFactures(ContexteMetier ctx, EMElementLibrary library = null, params string[] no_cde) {

            // Creates any missing invoices first, then renders every existing invoice of the
            // orders.
            CommandeClient.CreateFactures(ctx, no_cde);

            var report = new CustomReport(ctx, "INTERNET_FACTURE");
            return report.BuildAndRender(ctx, library, null, null, CommandeClient.GetExistingFactureNo(ctx, no_cde));
        }

        /// <summary>
        /// Produit les factures imprimables de la commande.
        /// </summary>
        public IPrintableFormater GetFactures(ContexteMetier ctx, EMElementLibrary library = null) {
            // Without a number, "0" is passed as the order number to the static overload.
            if (NoCde == null || NoCde == "") {
                return CommandeClient.GetFactures(ctx, library, "0");
            }

            return CommandeClient.GetFactures(ctx, library, NoCde);
        }

        /// <summary>
        /// Permet de transformer la commande, pour la validation d'une nouvelle commande.
        /// </summary>
        public void PasseEnNewCde(TypeCdeClient TypeClient, string ExternalNoCdeClient, DateTime DateCde, DateTime DateAnnulation) {
            // Turns the object into a new unsaved order: number and code cleared, state SAISIE,
            // new type and dates, parcels and payments dropped, each line reset. _OriginData is
            // untouched, and the next Sauvegarde inserts because _Exists is false.
            this._NoCdeClient = "";
            this._Exists = false;
            this._ExternalNoCdeClient = ExternalNoCdeClient;
            this._CurrentData.Code_Ent = 0;
            this._CurrentData.EtatCde = CdeClientState.SAISIE;
            this._CurrentData.CdeClient = TypeClient;
            this._DateCde = DateCde;
            this._CurrentData.Date_Annulation = DateAnnulation;
            this._Colis.Clear();
            this._ColisToDelete.Clear();
            this._Reglements.Clear();

            foreach (LigneCommandeClient ligCde in this._LignesCommande.Values) {
                ligCde.PasseEnNewLigne();
            }
        }

        #endregion
        
        /// <summary>
        /// Header values of one snapshot. Defaults: totals stale so the first read recomputes,
        /// state 0, Standard type, no cancellation date (MinValue), SAC state Aucune and flags
        /// None.
        /// </summary>
        private class EnteteCde {
            public bool TotalInvalidated = true;
            public CdeClientState EtatCde = 0;
            public decimal TotalHT = 0;
            public decimal TotalTVA = 0;
            public decimal TotalRemise = 0;
            public decimal TotalFraisDePortTTC = 0;
            public decimal TotalTTC = 0;
            public string NoProfil = "";
            public string Texte = "";
            public string NoAdresseFacturation = "";
            public string NoAdresseLivraison = "";
            public string NoMembre = "";
            public string NoSite = "";
            public string NoTransporteur = "";
            public TypeCdeClient CdeClient = TypeCdeClient.Standard;
            public string No_Magasin = "";
            public DateTime Date_Annulation = DateTime.MinValue;
            public long Code_Ent = 0;
            public FIAnet_SAC.CtrlState FIAnetSAC = FIAnet_SAC.CtrlState.Aucune;
            public string FIAnetSACInfo = "";
            public string InternauteIP = "";
            public string Tag = "";
            public FlagsCdeCli Flags = FlagsCdeCli.None;
        }
    }
    #endregion
}
