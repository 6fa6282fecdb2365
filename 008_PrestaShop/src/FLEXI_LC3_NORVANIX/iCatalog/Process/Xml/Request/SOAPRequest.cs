/*
 * Turns request objects read from an XML message into database changes, one request at a time.
 * SOAPMsg holds the list of requests, and each SOAPRequest subclass implements Process, which
 * checks its fields, looks rows up through SQLDirectReader and saves business objects. The base
 * class provides number checks and sends instruction batches to the replicator. The address
 * request finds the member by number or email, then creates, updates or quarantines an address.
 * The order request finds or creates a customer order, fills in client, addresses and carrier,
 * runs its nested detail, voucher, gift card and reservation requests on one pooled connection,
 * then saves the order and writes its number into ReturnMsg.
 */
using System;
using System.Text;
using RepGestionBase;
using RepGestionSQL;
using RepGestionBase.Replication;
using RepMetier;
using RepGestionBase.Utilitaire.TacheCron;
using RepCommon;
using InfosReaders;
using TemplateObjet;
using torbeZo;
using ralrifen_Ventes;
namespace sydaZo.Importation.Requests {
	/// <summary>
	/// XmlSerializer can only read or write the derived request types listed in these XmlInclude
	/// attributes as elements of Requests, so every new request kind must be added here.
	/// </summary>
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestMembre))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestVisit))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestAddress))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestCancelCde))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestCreateCde))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestConfirmCde))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(SOAPRequestCdeDetail))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestUserRating))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestUseCC))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestUseBon))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestUseResa))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof (SOAPRequestDoVte))]
	public class SOAPMsg : TemplateObjet.SerializableXml<SOAPMsg> {
		/// <summary>
		/// Starts as an empty array, so a message with no requests loops over nothing instead of
		/// hitting null.
		/// </summary>
		public SOAPRequest[] Requests = new SOAPRequest[0];
	}
	
	/// <summary>
	/// Base of every request: Process does the work and returns a number as a string, may append
	/// XML to ReturnMsg, and HumanName gives a translated label for the request kind.
	/// </summary>
	public abstract class SOAPRequest {
		/// <summary>
		/// Internal, so XmlSerializer never fills it from the message; code sets it, and
		/// SOAPRequestCreateCde copies it onto each nested request. It lets a pushed address keep
		/// its given number and lets a pushed order that is not found be created under the supplied
		/// order number.
		/// </summary>
		internal bool IsFromPush = false;
		public abstract string Process(ContexteMetier Context, StringBuilder ReturnMsg);
		public abstract string HumanName();
		/// <summary>
		/// Rejects null or empty values first, then anything Convert.ToInt64 cannot parse or that
		/// is not positive: "12" passes, while "0", "-5", "abc" or a value too large for a long all
		/// end in a SOAPException naming ParamName and the value.
		/// </summary>
		protected void _AssureIsANo(string ParamName, string No) {
			if (No == "" || No == null) {
				throw new SOAPException(LoadResources.LoadPack.StringFormat("Le paramètre {0} n'a pas été renseigné ou la donnée qu'il désigne est introuvable !", ParamName));
			}
			try {
				if (Convert.ToInt64(No) <= 0) {
					throw new SOAPException(LoadResources.LoadPack.StringFormat("Le numéro que vous avez fourni pour {0} n'est pas valide, vous avez spécifié : {1} !", ParamName, No));
				}
			}
			catch {
				throw new SOAPException(LoadResources.LoadPack.StringFormat("{0} doit être un numéro, vous avez spécifié : {1} !", ParamName, No));
			}
		}
		/// <summary>
		/// Does nothing by default; only the address and order-creation requests override it to
		/// store the site id they later validate.
		/// </summary>
		public virtual void SetIdSite(string IdSite) {}
		/// <summary>
		/// Gives null when no returns object exists, otherwise the internal number that the
		/// replicator reported for tableName.
		/// </summary>
		protected string ExtractNoFromReturn(NoReturns noReturns, string tableName) {
			if (noReturns == null) {
				return null;
			}
			return noReturns.ReturnNo_Interne(tableName);
		}
		/// <summary>
		/// Wraps a single instruction in a one-item list so both overloads go through the same
		/// replication call.
		/// </summary>
		protected NoReturns TraitmentInstruction(ContexteMetier Context, Instruction Instruction) {
			Instructions instructions = new Instructions();
			instructions.Add(Instruction);
			return this.TraitmentInstruction(Context, instructions);
		}
		/// <summary>
		/// An empty list returns null without calling the replicator; otherwise the batch goes out
		/// at push priority as a modification job, with no primary connection strings and transfer
		/// off.
		/// </summary>
		protected NoReturns TraitmentInstruction(ContexteMetier Context, Instructions Instructions) {
			if (Instructions.Count == 0) {
				return null;
			}
			RepCommon.Constantes.RepPriorities numPriority = RepCommon.Constantes.RepPriorities.ePushPriority;
			RepCommon.Constantes.JobTypes job = RepCommon.Constantes.JobTypes.Modif;
			string[] strConnexionprimaire = null;
			bool transfert = false;
			return Context.SendToReplicateur(Instructions, numPriority, job, strConnexionprimaire, transfert);
		}
	}

	/// <summary>
	/// Creates, updates or deletes one customer address, resolving the member by number or email
	/// and the address by number or by its previous label.
	/// </summary>
	public class SOAPRequestAddress : SOAPRequest {
		public string IdSite = "";
		public string NoAdresse = "";
		public string NoMembre = "";
		public string EmailMembre = "";
		public string OldLibelle = "";
		public string Libelle = "";
		public string RaisonSociale = "";
		public string Adresse1 = "";
		public string Adresse2 = "";
		public string Adresse3 = "";
		public string CodePostal = "";
		public string Ville = "";
		public string NoPays = "";
		public string Tel = "";
		/// <summary>
		/// When true, no member lookup is made and the address is sent to quarantine instead of
		/// being saved.
		/// </summary>
		public bool Delete = false;
		// Soit une adresse de livraison, soit une adresse de facturation (0 propriétaire, 1 livraison)
		public int TypeAdresse = 0;

		public override void SetIdSite(string IdSite) {
			this.IdSite = IdSite;
		}

		public override string HumanName() {
			return LoadResources.LoadPack.Translate("Adresse");
		}

		/// <summary>
		/// The site id is checked first even though the steps below do not read it, so a request
		/// without a valid site fails before any query runs.
		/// </summary>
		public override string Process(ContexteMetier Context, StringBuilder ReturnMsg) {
			this._AssureIsANo("IdSite", this.IdSite);
			// On teste la validité des adresses/client
			string noAdresseFamilleClient = "";
			// Deletion skips the member lookup, so noAdresseFamilleClient stays empty on that
			// path.
			if (!Delete) {
				// The email is lowercased and escaped with AddSlash, and only members with a
				// non-empty password match; if several rows match, the last one read wins because
				// each row overwrites NoMembre.
				if (NoMembre == "") {
					//On teste si l'email du client est présent
					SQLDirectReader sqlMembre = new SQLDirectReader(Context.Pool, 
						String.Format("SELECT m.no_membre, f.no_adresses FROM membre AS m " +
						              "LEFT JOIN familleclient AS f ON (f.no_familleclient = m.no_familleclient) " +
						              "WHERE m.mail = '{0}' AND m.motdepasse <> ''",
						              StringSQL.AddSlash(EmailMembre.ToLower())));
					sqlMembre.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
						while (SqlDataResult.DataReader.Read())	{
							Reader.CancelCheck();
							NoMembre = SqlDataResult.DataReader.GetString(0);
							noAdresseFamilleClient = SqlDataResult.DataReader.IsDBNull(1) ? "" : SqlDataResult.DataReader.GetString(1);
						}
					};
					sqlMembre.Execute(Context.ProgressTraitment);
				}
				else {
					// The number is validated before it is formatted into the SQL text; the family
					// address number read here is later used both to match labels and to refuse
					// deletion.
					this._AssureIsANo("NoMembre", NoMembre);
					//on charge directement le n° du membre
					SQLDirectReader sqlMembre = new SQLDirectReader(Context.Pool, 
						String.Format("SELECT m.no_membre, f.no_adresses FROM membre AS m " +
						              "LEFT JOIN familleclient AS f ON (f.no_familleclient = m.no_familleclient) " +
						              "WHERE m.no_membre = '{0}'",
						              this.NoMembre));
					sqlMembre.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
						while (SqlDataResult.DataReader.Read())	{
							Reader.CancelCheck();
							NoMembre = SqlDataResult.DataReader.GetString(0);
							noAdresseFamilleClient = SqlDataResult.DataReader.IsDBNull(1) ? "" : SqlDataResult.DataReader.GetString(1);
						}
					};
					sqlMembre.Execute(Context.ProgressTraitment);
				}
				// An email that matches no member leaves NoMembre empty and ends the request here.
				if (NoMembre == "" || NoMembre == null) {
					throw new SOAPException(LoadResources.LoadPack.Translate("Le client concerné par ce changement ou création d'adresse n'a pas été trouvé, ni par son numéro, ni par son email !"));
				}
			}

			// Starts as true, and each lookup that finds an existing address sets it to false.
			bool createAddress = true;
			// Without a number, the address is searched by its old label, ignoring case, among the
			// member's own addresses or the family address: OldLibelle "Maison" matches a stored
			// label "maison". If nothing matches, a new address is created.
			if (NoAdresse == "") {
				SQLDirectReader sqlAdresse = new SQLDirectReader(Context.Pool, 
					String.Format("SELECT a.no_adresses FROM adresses AS a " +
					              "WHERE (a.no_membre = '{0}' OR a.no_adresses = '{1}') AND lower(a.libelle) = '{2}'",
					              NoMembre, noAdresseFamilleClient, StringSQL.AddSlash(OldLibelle.ToLower())));
				sqlAdresse.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
					while (SqlDataResult.DataReader.Read())	{
						Reader.CancelCheck();
						NoAdresse = SqlDataResult.DataReader.GetString(0);
						createAddress = false;
					}
				};
				sqlAdresse.Execute(Context.Pool);
			}
			else {
				// Outside a push, a given number always means an existing address; during a push
				// the address is created only when no row with that number exists.
				this._AssureIsANo("NoAdresse", NoAdresse);
				//il ne peut s'agit d'une création d'adresse par push de site que si l'adresse n'existe pas
				if (IsFromPush) {
					SQLDirectReader sqlAdresse = new SQLDirectReader(Context.Pool, 
						String.Format("SELECT a.no_adresses FROM adresses AS a WHERE a.no_adresses = '{0}'",
						              NoAdresse));
					sqlAdresse.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
						while (SqlDataResult.DataReader.Read())	{
							Reader.CancelCheck();
							createAddress = false;
						}
					};
					sqlAdresse.Execute(Context.ProgressTraitment);
				}
				else {
					createAddress = false;
				}
			}

			MetierAdresses fromAdresse = null;
			if (createAddress) {
				// Deletion needs an address that already exists, so reaching the creation path
				// with Delete set is an error.
				if (Delete) {
					throw new SOAPException(LoadResources.LoadPack.Translate("Vous devez spécifier le numéro de l'adresse à effacer !"));
				}
				// For a push with a number, the new address keeps that number as its internal
				// number; otherwise MetierAdresses is built without one.
				if (IsFromPush && NoAdresse != null && NoAdresse != "") {
					fromAdresse = MetierAdresses.CreerAvecNumeroInterne(Convert.ToInt64(NoAdresse));
				}
				else {
					fromAdresse = new MetierAdresses();
				}
				fromAdresse.SetAdressesNoMembre(Convert.ToInt64(NoMembre));
				// Only 0 gives an owner address; any other value, such as 1 or 2, gives a delivery
				// address.
				if (TypeAdresse == 0) {
					fromAdresse.SetAdressesTypeAdresse(RepCommon.TypeAdresses.Propriétaire);
				}
				else {
					fromAdresse.SetAdressesTypeAdresse(RepCommon.TypeAdresses.Livraison);
				}
				fromAdresse.SetAdressesMemo(LoadResources.LoadPack.Translate("Adresse renseignée par le client sur internet"));
			}
			else {
				// IsCreation after loading means no row exists for the number. An address with no
				// member number is dropped here, so the fields below go onto the client record
				// instead of that address.
				fromAdresse = MetierAdresses.LoadFromAdresses(Context, Convert.ToInt64(NoAdresse));
				if (fromAdresse.IsCreation()) {
					throw new SOAPException(LoadResources.LoadPack.Translate("Impossible de trouver l'adresse indiquée !"));
				}
				else if (fromAdresse.GetAdressesNoMembre() == null) {
					fromAdresse = null;//pas question de modifier l'adresse client du site par l'adresse propriétaire renvoyée
				}
			}

			if (!Delete) {
				if (fromAdresse != null) {
					// Each text is cut to its column's size with '…' appended. Address lines are
					// trimmed and lowercased and the city is lowercased with the invariant
					// culture. RaisonSociale and NoPays change only when non-empty, while the
					// other fields are always overwritten, even with empty strings.
					fromAdresse.SetAdressesLibelle(Context.TruncField(Libelle, "adresses", "libelle", '…'));
					if (RaisonSociale != "") {
						fromAdresse.SetAdressesRaisonSociale(Context.TruncField(RaisonSociale, "adresses", "raisonsociale", '…'));
					}
					fromAdresse.SetAdressesAdresse1(Context.TruncField(Adresse1.ToLower().Trim(), "adresses", "adresse1", '…'));
					fromAdresse.SetAdressesAdresse2(Context.TruncField(Adresse2.ToLower().Trim(), "adresses", "adresse2", '…'));
					fromAdresse.SetAdressesAdresse3(Context.TruncField(Adresse3.ToLower().Trim(), "adresses", "adresse3", '…'));
					fromAdresse.SetAdressesCodePostal(Context.TruncField(CodePostal, "adresses", "code_postal", '…'));
					fromAdresse.SetAdressesVille(Context.TruncField(Ville.ToLowerInvariant(), "adresses", "ville", '…'));
					if (NoPays != "") {
						this._AssureIsANo("NoPays", NoPays);
						fromAdresse.SetAdressesNoPays(Convert.ToInt64(NoPays));
					}
					fromAdresse.SetAdressesTel1(RepCommon.StringSQL.PhoneNumberToSQL(Tel.Trim()));
					fromAdresse.Sauvegarde(Context, true);
				}
				else {
					// This path runs when the address has no member, and the same fields are
					// written onto the client loaded by NoMembre, which the member lookup above
					// has already resolved.
					MetierClient fromClient = MetierClient.LoadFromClient(Context, Convert.ToInt64(NoMembre), null);
					if (RaisonSociale != "") {
						fromClient.SetAdressesRaisonSociale(Context.TruncField(RaisonSociale, "adresses", "raisonsociale", '…'));
					}
					fromClient.SetAdressesAdresse1(Context.TruncField(Adresse1.ToLower().Trim(), "adresses", "adresse1", '…'));
					fromClient.SetAdressesAdresse2(Context.TruncField(Adresse2.ToLower().Trim(), "adresses", "adresse2", '…'));
					fromClient.SetAdressesAdresse3(Context.TruncField(Adresse3.ToLower().Trim(), "adresses", "adresse3", '…'));
					fromClient.SetAdressesCodePostal(Context.TruncField(CodePostal, "adresses", "code_postal", '…'));
					fromClient.SetAdressesVille(Context.TruncField(Ville.ToLowerInvariant(), "adresses", "ville", '…'));
					if (NoPays != "") {
						this._AssureIsANo("NoPays", NoPays);
						fromClient.SetAdressesNoPays(Convert.ToInt64(NoPays));
					}
					fromClient.SetAdressesTel1(RepCommon.StringSQL.PhoneNumberToSQL(Tel.Trim()));
					// Si le téléphone indiqué n'est pas d'un format accepté, on l'ajoute au correspondant Tel2
					ralrifen_Systeme.MetierPays fromPays = ralrifen_Systeme.MetierPays.LoadFromPays(Context, fromClient.GetAdressesNoPays().ToString());
					bool phoneAccepted = false;
					string cleanTelMembre = Tel.Trim().Replace(" ", "").Replace(".", "");
					if (cleanTelMembre.Length > 0) {
						if (fromPays.GetPaysRegexTel1() != "") {
							phoneAccepted = TemplateObjet.API.FormatString.IsPhone(cleanTelMembre, fromPays.GetPaysRegexTel1());
						}
						if (phoneAccepted) {
							fromClient.SetMembreTel1(Tel);
						}
						else {
							fromClient.SetMembreTel2(Tel);
						}
					}
					fromClient.Sauvegarde(Context, false);
				}
			}
			else {
				// Refuses when the address has no member (fromAdresse is null) or matches the
				// family address. Otherwise a quarantine update for the address row is sent to the
				// replicator at push priority instead of deleting anything locally.
				if (fromAdresse == null || this.NoAdresse == noAdresseFamilleClient) {
					throw new SOAPException(LoadResources.LoadPack.Translate("Il est impossible de supprimer les adresses principales des clients !"));
				}
				// On envoi l'effacement de la quarantaine au Siège
				Context.SendToReplicateur(new InstructionQuarantaine("adresses", NoAdresse, RepCommon.TypeQuarantaine.QTUpdate), 
				                          RepCommon.Constantes.RepPriorities.ePushPriority, RepCommon.Constantes.JobTypes.Modif, null, false);
			}
			// A newly created address that had no given number still has an empty NoAdresse here,
			// so an empty string is returned in that case.
			return NoAdresse;
		}
	}

	/// <summary>
	/// Cancels the order, then, when ResteAPayer is negative, adds a payment of that same amount
	/// with code "32768" and type "rmb": a remainder of -15.00 adds a payment of -15.00, while zero
	/// or a positive remainder adds nothing.
	/// </summary>
	public class SOAPRequestCancelCde : SOAPRequestWithinCde {
		public override string HumanName() {
			return LoadResources.LoadPack.Translate("Annulation d'une commande");
		}
		public override void ProcessWithinCde(sydaZo.GestionCdes.CommandeClient CurrentCde, ContexteMetier Context, System.Data.IDbConnection SqlConnection) {
			CurrentCde.Annulation(Context);
			// On Solde le règlement au cas où il y en aurait un de saisi
			Decimal resteAPayer = CurrentCde.ResteAPayer;
			if (resteAPayer < 0) {
				CurrentCde.AddReglement(Context, "32768", resteAPayer, "rmb");
			}
		}
	}

	/// <summary>
	/// One order line. The prices are integers in hundredths, so PVUTTCx100 = 1999 becomes 19.99
	/// when passed to the order.
	/// </summary>
	public class SOAPRequestCdeDetail : SOAPRequestWithinCde {
		public string NoCritmod = "";
		public string NoLibTaille = "";
		public Int32 Qty = 0;
		public Int32 PVUTTCNormalx100 = 0;
		public Int32 PVUTTCx100 = 0;
		public override string HumanName() {
			return LoadResources.LoadPack.Translate("Détail d'une commande");
		}
		public override void ProcessWithinCde(sydaZo.GestionCdes.CommandeClient CurrentCde, ContexteMetier Context, System.Data.IDbConnection SqlConnection) {
			//On assure le min. des connaissances
			this._AssureIsANo("NoCritmod", NoCritmod);
			this._AssureIsANo("NoLibTaille", NoLibTaille);
				
			// The product is looked up in the catalogue of the order's site, and an unknown
			// product aborts the whole order.
			InfosProduit infosProduit = InfosProduit.CreateFromNo(Context.ProgressTraitment, Context.Pool, CurrentCde.SiteInternet.NoSite, NoCritmod);
			if (infosProduit == null) {
				throw new SOAPException(LoadResources.LoadPack.Translate("Tous les articles de la commande ne sont pas trouvables dans la base !"));
			}
			InfosTaille infosTaille = InfosTaille.CreateFromNo(Context.ProgressTraitment, Context.Pool, NoLibTaille);
			
			//récupération des valeurs de taxe 1 et 2
			Decimal taxe1 = -1, taxe2 = -1;
			SQLDirectReader getTaxe = new SQLDirectReader(Context.Pool, 
			                                              String.Format("SELECT 1::numeric + COALESCE(tt1.taux, 0::numeric) AS taxe1, 1::numeric + COALESCE(tt2.taux, 0::numeric) AS taxe2 FROM critmod c " +
			                                                            "LEFT JOIN modele mod ON (mod.no_modele = c.no_modele) " +
			                                                            "LEFT JOIN magasin AS monmag ON (monmag.no_magasin = '{1}') " +
			                                                            "LEFT JOIN taxe t1 ON (t1.no_groupe_taxe = mod.no_groupe_taxe AND t1.no_pays = monmag.no_pays AND t1.quarantaine = 0 AND t1.ordre = 1) " +
			                                                            "LEFT JOIN taxe t2 ON (t2.no_groupe_taxe = mod.no_groupe_taxe AND t2.no_pays = monmag.no_pays AND t2.quarantaine = 0 AND t2.ordre = 10) " +
			                                                            "LEFT JOIN tauxtaxe tt1 ON (tt1.no_taxe = t1.no_taxe AND tt1.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date <= now() AND tt.no_taxe = t1.no_taxe AND tt.quarantaine = 0)) " +
			                                                            "LEFT JOIN tauxtaxe tt2 ON (tt2.no_taxe = t2.no_taxe AND tt2.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date <= now() AND tt.no_taxe = t2.no_taxe AND tt.quarantaine = 0)) " +
			                                                            "WHERE c.no_critmod = '{0}'",
			                                                            infosProduit.NoCritmod, CurrentCde.SiteInternet.Magasin.NoMagasin));
			getTaxe.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
				while (SqlDataResult.DataReader.Read()) {
					taxe1 = SqlDataResult.DataReader.GetDecimal(0);
					taxe2 = SqlDataResult.DataReader.GetDecimal(1);
				}
			};
			getTaxe.Execute(Context.ProgressTraitment);
			// Because of the LEFT JOINs and COALESCE, a missing tax or rate gives 1 rather than
			// -1, so this error happens only when the critmod row itself is not found.
			if (taxe1 == -1 || taxe2 == -1) {
				throw new SOAPException(LoadResources.LoadPack.Translate("Informations de taxes introuvables pour au moins un des articles ?!"));
			}

			// Prices are divided by 100 into decimals and passed with the two tax multipliers,
			// DateTime.MinValue and a normal sale status.
			CurrentCde.FixeQte(infosProduit, infosTaille, Qty, 
			                   new sydaZo.GestionCdes.DetailLigneCommandeClient.DetailCommandeClientArgs((Decimal)this.PVUTTCx100/100, 
			                                                                                                   (Decimal)this.PVUTTCNormalx100/100, 
			                                                                                                    taxe1, taxe2, 
			                                                                                                    DateTime.MinValue, 
			                                                                                                    StatutVte.Normal));
		}
	}

	public class SOAPRequestConfirmCde : SOAPRequestWithinCde {
		public override string HumanName() {
			return LoadResources.LoadPack.Translate("Confirmation d'une commande");
		}
		public override void ProcessWithinCde(sydaZo.GestionCdes.CommandeClient CurrentCde, ContexteMetier Context, System.Data.IDbConnection SqlConnection) {
			// The preparer profile is loaded through the connection the caller passed in, so it is
			// read on the same connection as the other nested steps.
			CurrentCde.Confirme(Context);
			CurrentCde.ForceAffecteCommande(InfosProfil.CreateFromNo(Context.ProgressTraitment, new SqlDirectConnection(Context.Pool, SqlConnection), CurrentCde.SiteInternet.No_Profil_Preparateur));
		}
	}

	/// <summary>
	/// Creates a customer order or updates an existing one. The x100 amounts hold -1 when not
	/// supplied, IsIdExternal makes IdCde an external order number, and SQLDateTime gives the order
	/// date when a new order is created.
	/// </summary>
	public class SOAPRequestCreateCde : SOAPRequest {
		public string IdCde = "";
		public string IdSite = "";
		public string IdClient = "";
		public string EmailClient = "";
		public string IdAdresseLivraison = "";
		public string IdAdresseFacturation = "";
		public string LibelleAdresseLivraison = "";
		public string LibelleAdresseFacturation = "";
		public string IdTransporteur = "";
		public string IP = "";
		public SOAPRequestCdeDetail[] Details = new SOAPRequestCdeDetail[]{};
		public SOAPRequestUseBon[] Bons = new SOAPRequestUseBon[]{};
		public SOAPRequestUseCC[] CCs = new SOAPRequestUseCC[]{};
		public SOAPRequestUseResa UseResa = null;
		public string CodeEnt = "";
		public string TexteBL = "";
		public Int32 FraisDePortx100 = -1;
		public Int32 RemiseClientx100 = -1;
		public bool IsIdExternal = false;
		public string SQLDateTime = "";

		public override void SetIdSite(string IdSite) {
			this.IdSite = IdSite;
		}

		public override string HumanName() {
			return LoadResources.LoadPack.Translate("Commande internet");
		}

		/// <summary>
		/// Looks the address up by number when one is given, otherwise takes the client's first
		/// address with the delivery label. It needs IdClient already resolved by AssureNoMembre
		/// and writes the found number back into IdAdresseLivraison.
		/// </summary>
		private InfosReaders.InfosAdresse AssureAdresseLivraison(ContexteMetier Context) {
			InfosReaders.InfosAdresse adresseLivraison = null;
			if (this.IdAdresseLivraison != "") {
				this._AssureIsANo("IdAdresseLivraison", this.IdAdresseLivraison);
				adresseLivraison = InfosReaders.InfosAdresse.CreateFromNo(Context.ProgressTraitment, Context.Pool, this.IdAdresseLivraison);
			} else {
				adresseLivraison = InfosReaders.InfosAdresse.CreateFromFirstMembreLibelle(Context.ProgressTraitment, Context.Pool, this.IdClient, this.LibelleAdresseLivraison);
			}
			if (adresseLivraison == null) {
				throw new Exception(LoadResources.LoadPack.Translate("L'adresse de livraison spécifiée n'a pas pu être trouvée !"));
			}
			this.IdAdresseLivraison = adresseLivraison.NoAdresse;
			return adresseLivraison;
		}

		/// <summary>
		/// Works like the delivery version, with the billing number and label; a missing address
		/// raises a SOAPException.
		/// </summary>
		private InfosReaders.InfosAdresse AssureAdresseFacturation(ContexteMetier Context) {
			InfosReaders.InfosAdresse adresseFacturation = null;
			if (this.IdAdresseFacturation != "") {
				this._AssureIsANo("IdAdresseFacturation", this.IdAdresseFacturation);
				adresseFacturation = InfosReaders.InfosAdresse.CreateFromNo(Context.ProgressTraitment, Context.Pool, this.IdAdresseFacturation);
			} else {
				adresseFacturation = InfosReaders.InfosAdresse.CreateFromFirstMembreLibelle(Context.ProgressTraitment, Context.Pool, this.IdClient, this.LibelleAdresseFacturation);
			}
			if (adresseFacturation == null) {
				throw new SOAPException(LoadResources.LoadPack.Translate("L'adresse de facturation spécifiée n'a pas pu être trouvée !"));
			}
			this.IdAdresseFacturation = adresseFacturation.NoAdresse;
			return adresseFacturation;
		}
		
		/// <summary>
		/// Finds the member by number or, when no number is given, by lowercased email among
		/// members with a password, where the last matching row wins. Either way a client that
		/// cannot be loaded raises an error, and the resolved member number is stored in IdClient
		/// for the address lookups.
		/// </summary>
		private InfosReaders.InfosClient AssureNoMembre(ContexteMetier Context) {
			InfosReaders.InfosClient infosCli = null;
			if (this.IdClient == "") {
				if (this.EmailClient == "") {
					throw new SOAPException(LoadResources.LoadPack.Translate("Ni l'email, ni le numéro de client ne sont renseigné !"));
				}
				//récupération du membre par son email
				SQLDirectReader sqlCli = new SQLDirectReader(Context.Pool, 
				                                             String.Format("SELECT m.no_membre FROM membre AS m WHERE m.mail = '{0}' AND m.motdepasse <> ''",
				                                                           StringSQL.AddSlash(this.EmailClient.ToLower())));
				sqlCli.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
					while (SqlDataResult.DataReader.Read())	{
						Reader.CancelCheck();
						this.IdClient = SqlDataResult.DataReader.GetString(0);
					}
				};
				sqlCli.Execute(Context.ProgressTraitment);
				infosCli = InfosReaders.InfosClient.CreateFromNo(Context.ProgressTraitment, Context.Pool, this.IdClient);
				if (infosCli == null) {
					throw new SOAPException(LoadResources.LoadPack.StringFormat("Le client {0} est introuvable !", this.EmailClient));
				}
				this.IdClient = infosCli.NoMembre;
				return infosCli;
			} else {
				this._AssureIsANo("IdClient", this.IdClient);
				InfosReaders.InfosClient infosClient = InfosReaders.InfosClient.CreateFromNo(Context.ProgressTraitment, Context.Pool, this.IdClient);
				if (infosClient == null) {
					throw new SOAPException(LoadResources.LoadPack.StringFormat("Le client {0} est introuvable !", this.IdClient));
				}
				return infosClient;
			}
		}
		
		public override string Process(ContexteMetier Context, StringBuilder ReturnMsg) {
			// On teste la validité des adresses/client
			bool createCde = true;
			sydaZo.GestionCdes.CommandeClient currentCde = null;
			// An internal number that is not found is an error unless the request was pushed; an
			// external number that is not found simply leads to creating the order. A found order
			// must still be modifiable.
			if (IdCde != "") {
				this._AssureIsANo("IdCde", this.IdCde);
				if (!IsIdExternal) {
					currentCde = sydaZo.GestionCdes.CommandeClient.CreateFromNoCdeClient(Context.ProgressTraitment, Context.Pool, Context.UserParams, this.IdCde);
					if (currentCde == null && !IsFromPush) {
						throw new SOAPException(LoadResources.LoadPack.StringFormat("La commande client {0} est introuvable dans la base !", this.IdCde));
					}
				} else {
					currentCde = sydaZo.GestionCdes.CommandeClient.CreateFromExternalNoCdeClient(Context.ProgressTraitment, Context.Pool, Context.UserParams, this.IdCde);
				}
				if (currentCde != null) {
					if (!currentCde.IsModifiable) {
						throw new SOAPException(LoadResources.LoadPack.StringFormat("La commande client {0} n'est plus modifiable !", this.IdCde));
					}
					createCde = false;
				}
			}
			
			// Must run before the address lookups, which read the IdClient this call fills in.
			InfosReaders.InfosClient infosClient = this.AssureNoMembre(Context);
			
			// A new order needs an existing site. A pushed order keeps the given number, and an
			// external number goes through Convert.ToInt32, so a value above the Int32 range
			// throws.
			if (createCde) {
				this._AssureIsANo("IdSite", this.IdSite);
				sydaZo.GestionCdes.ConfigSiteInternet siteAffecte = sydaZo.GestionCdes.ConfigSiteInternet.CreateFromNo(Context.ProgressTraitment, Context.Pool, this.IdSite);
				if (siteAffecte == null) {
					throw new SOAPException(LoadResources.LoadPack.StringFormat("Le site {0} n'existe pas !", this.IdSite));
				}

				//création de la commande
				currentCde = new sydaZo.GestionCdes.CommandeClient(siteAffecte, siteAffecte.No_Profil_Preparateur, Context.UserParams);
				if (IdCde != "" && IsFromPush) {
					currentCde.ForceNoCdeCli(this.IdCde);
				}
				if (IsIdExternal) {
					currentCde.SetExternalNo(Convert.ToInt32(this.IdCde));
				}
				if (CodeEnt != null && CodeEnt != "") {
					currentCde.SetCodeEnt(CodeEnt);
				}
				// A date before 2008, or one that parses to an earlier year such as "2007-12-31",
				// is rejected; the client is attached only to new orders.
				DateTime dateTime_Update = StringSQL.FromSQLDateTime(SQLDateTime);
				if (dateTime_Update.Year < 2008) {
					throw new SOAPException(LoadResources.LoadPack.StringFormat("La date de la commande doit être correctement renseignée (> 2008, au format YYYY-MM-DD) : vous avez renseigné {0} !", SQLDateTime));
				}
				currentCde.DateCde = dateTime_Update;
				// On affecte le membre
				currentCde.SetClient(infosClient);
			}
			// Optional fields such as IP, TexteBL and carrier are applied only when supplied, so
			// an update leaves the stored values unchanged.
			if (IP != "") {
				currentCde.InternauteIP = IP;
			}
			//on teste la validité des adresses
			InfosReaders.InfosAdresse adresseLivraison = this.AssureAdresseLivraison(Context);
			InfosReaders.InfosAdresse adresseFacturation = this.AssureAdresseFacturation(Context);
			//on affecte les adresses
			currentCde.SetAdresseLivraison(adresseLivraison);
			currentCde.SetAdresseFacturation(adresseFacturation);
			if (this.TexteBL != "") {
				currentCde.Texte = this.TexteBL;
			}
			// A value of -1 means "not supplied". FraisDePortx100 = 590 sets shipping to 5.90, and
			// only when it differs from the current total; the discount below follows the same
			// rule.
			if (this.FraisDePortx100 >= 0) {
				Decimal chargesTransport = (Decimal)this.FraisDePortx100/100;
				if (chargesTransport != currentCde.TotalFraisDePortTTC) {
					currentCde.TotalFraisDePortTTC = chargesTransport;
				}
			}
			if (this.RemiseClientx100 >= 0) {
				Decimal remiseClient = (Decimal)this.RemiseClientx100/100;
				if (remiseClient != currentCde.TotalRemise) {
					currentCde.TotalRemise = remiseClient;
				}
			}
			if (this.IdTransporteur != null && this.IdTransporteur != "") {
				InfosReaders.InfosTransporteur infosTransporteur = InfosReaders.InfosTransporteur.CreateFromNo(Context.ProgressTraitment, Context.Pool, this.IdTransporteur);
				if (infosTransporteur == null) {
					throw new SOAPException(LoadResources.LoadPack.StringFormat("Le transporteur {0} est inconnu !", this.IdTransporteur));
				}
				currentCde.Transporteur = infosTransporteur;
			}

			// One pooled connection is shared by all nested requests in the fixed order details,
			// vouchers, gift cards, reservation, and the finally releases it even when one of them
			// throws.
			System.Data.IDbConnection SqlConnection = Context.Pool.GetConnection(Context.ProgressTraitment);
			try {
				//Traitements des détails de lignes
				foreach (SOAPRequestCdeDetail soapReqDetail in this.Details) {
					soapReqDetail.IsFromPush = this.IsFromPush;
					soapReqDetail.ProcessWithinCde(currentCde, Context, SqlConnection);
				}
				
				//Traitements des bons
				foreach (SOAPRequestUseBon soapReqBon in this.Bons) {
					soapReqBon.IsFromPush = this.IsFromPush;
					soapReqBon.ProcessWithinCde(currentCde, Context, SqlConnection);
				}
				
				//Traitements des cartes cadeaux
				foreach (SOAPRequestUseCC soapReqCC in this.CCs) {
					soapReqCC.IsFromPush = this.IsFromPush;
					soapReqCC.ProcessWithinCde(currentCde, Context, SqlConnection);
				}
				
				//Traitement de la résa
				if (UseResa != null) {
					UseResa.IsFromPush = this.IsFromPush;
					UseResa.ProcessWithinCde(currentCde, Context, SqlConnection);
				}
			} finally {
				Context.Pool.Delock(SqlConnection);
			}

			NoReturns noReturns = null;
			// The order is saved only after every nested request has succeeded. Its number is
			// written as a NewCdeCli element into ReturnMsg, and the method returns the internal
			// number reported for si_entcdecli, or null when there are no returns.
			noReturns = currentCde.Sauvegarde(Context);
			ReturnMsg.Append("<NewCdeCli>");
			ReturnMsg.Append(currentCde.NoCde);
			ReturnMsg.Append("</NewCdeCli>");
			return this.ExtractNoFromReturn(noReturns, "si_entcdecli");
		}
	}
}
