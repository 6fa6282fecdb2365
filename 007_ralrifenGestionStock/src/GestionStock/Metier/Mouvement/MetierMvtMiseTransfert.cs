/*
 * Turns scanned barcode quantities into stock transfer movements. The source is either an
 * enttrabar header row or a caller-supplied list of codes tied to one store movement. Both entry
 * points resolve barcodes with CalculInfoTra and add the quantities into LigneTra lines keyed by
 * model criterion, sending store and receiving store. For ControleTraCI/ControleTraRE they update
 * existing movements, after ControlEntTraBar or ControlMvtMagasins has checked that every linked
 * movement shares one type and one update state; other types create movements through
 * ImportationTransfert. The work commits or rolls back inside the business context's transaction,
 * and the journal is written from that transaction's EvCloture handler.
 */
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TemplateObjet;

using LoadResources;
using logger;
using RepCommon;
using RepGestionBase.Utilitaire;
using RepMetier;
using static LoadResources.LoadPack;


namespace norteRo.Metier.Mouvement {
	public partial class MetierMvt : CMetier, IOptionOArondi {

		/// <summary>
		/// Processes one enttrabar header: reads its lines, builds transfer lines, and applies them
		/// either to the linked existing movements (control types) or as new movements. When the
		/// depot option routes a store pair through a depot, each quantity is split into two
		/// movements, one store to depot and one depot to store.
		/// </summary>
		private static void MiseTransfertBarre(ContexteMetier ContexteMetier, string No_EntTraBar, bool Reliquat, ref ULog ULog, List<long> NoMvtMagasins) {
			Dictionary<string, Dictionary<int, List<InfoTra>>> dicCodeInfoTra = new Dictionary<string, Dictionary<int, List<InfoTra>>>();
			Dictionary<string, int> dicInfoInconnueTra = new Dictionary<string, int>();
			int countCodebarre = 0;
			int countTaille = 0;


			// Fills dicCodeInfoTra (barcode, then size, then the matching InfoTra rows) and
			// dicInfoInconnueTra (unknown barcode to requested quantity). It also counts barcodes
			// and sizes; with no barcode the method returns before any log is opened or any SQL is
			// run.
			CalculInfoTra(ContexteMetier, dicCodeInfoTra, dicInfoInconnueTra, ref countCodebarre, ref countTaille, No_EntTraBar);

			if(countCodebarre == 0) return;

			// Charge entête
			StringBuilder sbHead = new StringBuilder();
			sbHead.Append("SELECT e.soustype, e.date, e.maj, e.libelle, e.no_collection, e.coef_pa  ");
			sbHead.Append("FROM enttrabar AS e ");
			// Single quotes in the key are doubled so it stays one SQL string literal.
			sbHead.AppendFormat("WHERE e.no_enttrabar = '{0}'", No_EntTraBar?.Replace("'", "''"));

			TypeUniversalMvt typeuniversalmvt = TypeUniversalMvt.Aucun;
			DateTime date = DateTime.MinValue;
			OpMaj opmaj = OpMaj.aucune;
			string libelle = "";
			string no_collection = "";
			// These defaults stay in place if the header query returns no row; CoefPA = 1 then
			// later selects forceqte.
			decimal CoefPA = 1;

			ContexteMetier.SQLReader(sbHead.ToString(), SqlDataResult => {
				typeuniversalmvt = (TypeUniversalMvt) SqlDataResult.DataReader.GetInt32(0);
				date = SqlDataResult.DataReader.GetDateTime(1);
				opmaj = (OpMaj) SqlDataResult.DataReader.GetInt32(2);
				libelle = SqlDataResult.DataReader.GetString(3);
				no_collection = SqlDataResult.DataReader.GetString(4);
				CoefPA = SqlDataResult.DataReader.GetDecimal(5);
			});

			ProgressTraitment.LogSwitch lsLogula = null;

			try {
				// A log is opened only when the caller passed none. The ref parameter is then set,
				// so the caller receives it. lsLogula is non-null only in this case, which tells
				// the finally block to close it.
				if (ULog == null) {
					lsLogula = ContexteMetier.UseLog("Transfert", true, true);
					ULog = ContexteMetier.Logs;
					ULog.Info(Translate("Mise à jour de transfert"));
				}
				// The ref parameter is copied to a local because C# forbids capturing a ref
				// parameter inside a lambda; the EvCloture handler below uses this copy.
				ULog ulog = ULog;
				ULog.Info(StringFormat("Mise à jour de transfert :  {0}", libelle));

				foreach (KeyValuePair<string, int> critere in dicInfoInconnueTra) {
					ULog.Warning(StringFormat("Quantité(s) demandé(s) {0} pour le code barres inconnue {1}", critere.Value, critere.Key));
				}

				// Returning here still runs the finally block, so the log opened above is closed.
				// Unknown barcodes have already been reported as warnings.
				if (countTaille == 0) return;

				// TRAITEMENT
				Instructions instructions = new Instructions();

				Dictionary<string, LigneTra> dicLigneTra = new Dictionary<string, LigneTra>();
				Dictionary<string, LigneTra> dicLigneTraAvoir = new Dictionary<string, LigneTra>();
				Dictionary<string, LigneTra> dicLigneTraVente = new Dictionary<string, LigneTra>();


				Dictionary<string, MetierMvt> dicMetierMvt=new Dictionary<string, MetierMvt>();
				Dictionary<string, long?> dicSociete = new Dictionary<string, long?>();

				foreach (KeyValuePair<string, Dictionary<int, List<InfoTra>>> Tra in dicCodeInfoTra) {
					foreach (KeyValuePair<int, List<InfoTra>> size in Tra.Value) {
						string key = size.Key.ToString();
						foreach (InfoTra infotra in size.Value) {
							// The store pair key caches the depot lookup once per sender/receiver
							// pair rather than once per InfoTra row.
							string clemagasin = $"{infotra.No_MagasinE}-{infotra.No_MagasinR}";
							if(!dicSociete.ContainsKey(clemagasin)) {
								if (ContexteMetier.UserParams.LocalComportement.OptionsRRTParDepot) {
									// The first column is true when the receiving store is in the
									// same company as the sender, or when the sender's depot is
									// the receiver itself; the second column is the sender's
									// depot.
									ContexteMetier.SQLReader($"SELECT (no_societe = COALESCE((SELECT no_societe FROM magasin WHERE no_magasin = {infotra.No_MagasinR} AND code_depot <> {infotra.No_MagasinE}), no_societe)) and code_depot <> {infotra.No_MagasinR}, code_depot FROM magasin WHERE no_magasin = {infotra.No_MagasinE}",
										data => {
											// A null entry means no depot routing, and the pair
											// keeps its direct path. For example, with a sender
											// depot of 7 and a different company on the receiving
											// side, the entry is 7 and the lines below are split
											// through store 7.
											dicSociete.Add(clemagasin, data.DataReader.IsDBNull(1) || data.DataReader.GetBoolean(0) ? (long?)null : data.DataReader.GetInt64(1));
										});
								} else {
									dicSociete.Add(clemagasin, null);
								}
							}
							string clemagCri = $"{infotra.No_Critmod}-{infotra.No_MagasinE}-{infotra.No_MagasinR}";

							// A direct line is used for control types, for unrouted pairs, or when
							// either store already is the depot. Only the remaining cases are
							// split into the two legs below.
							if(typeuniversalmvt == TypeUniversalMvt.ControleTraCI || typeuniversalmvt == TypeUniversalMvt.ControleTraRE || (!dicSociete[clemagasin].HasValue || infotra.No_MagasinE==dicSociete[clemagasin] || infotra.No_MagasinR == dicSociete[clemagasin])) {
								if(!dicLigneTra.ContainsKey(clemagCri)) {
									LigneTra Ligne = new LigneTra
									{
										No_MagasinE = infotra.No_MagasinE.ToString(),
										No_MagasinR = infotra.No_MagasinR.ToString(),
										No_CritMod = infotra.No_Critmod.ToString(),
										DateTra = date,
										No_Collection = no_collection,
										Coef_Pa = infotra.Coef_Pa
									};
									dicLigneTra.Add(clemagCri, Ligne);
								}

								// Sizes are keyed by the size number as a string. Quantities from
								// several barcodes that share a criterion, a store pair and a size
								// add up into one CTailles entry.
								if(!dicLigneTra[clemagCri].Tailles.ContainsKey(key)) {
									LigneTra.CTailles Taille = new LigneTra.CTailles(infotra.Ordre) {
										Qte = 0,
										No_LibTaille = infotra.No_LibTaille
									};
									dicLigneTra[clemagCri].Tailles.Add(key, Taille);

								}

								dicLigneTra[clemagCri].Tailles[key].Qte += infotra.Qte();

							} else {
								// Ajout des lignes pour la LRT

								if(!dicLigneTraAvoir.ContainsKey(clemagCri)) {
									// First leg: from the sender to the depot, with a purchase
									// coefficient forced to 1.
									LigneTra Ligne = new LigneTra
									{
										No_MagasinE = infotra.No_MagasinE.ToString(),
										No_MagasinR = dicSociete[clemagasin].ToString(),
										No_CritMod = infotra.No_Critmod.ToString(),
										DateTra = date,
										No_Collection = no_collection,
										Coef_Pa = 1
									};
									dicLigneTraAvoir.Add(clemagCri, Ligne);
								}

								if(!dicLigneTraAvoir[clemagCri].Tailles.ContainsKey(key)) {
									LigneTra.CTailles Taille = new LigneTra.CTailles(infotra.Ordre) {
										Qte = 0,
										No_LibTaille = infotra.No_LibTaille
									};
									dicLigneTraAvoir[clemagCri].Tailles.Add(key, Taille);

								}

								dicLigneTraAvoir[clemagCri].Tailles[key].Qte += infotra.Qte();

								// Ajout des lignes pour la LRTM

								if(!dicLigneTraVente.ContainsKey(clemagCri)) {
									// Second leg: from the depot to the original receiver, keeping
									// the row's coefficient. The avoir line is linked to it
									// through LienLigneTra, and both are created on the same
									// iteration for a new key.
									LigneTra Ligne = new LigneTra
									{
										No_MagasinE = dicSociete[clemagasin].ToString(),
										No_MagasinR = infotra.No_MagasinR.ToString(),
										No_CritMod = infotra.No_Critmod.ToString(),
										DateTra = date,
										No_Collection = no_collection,
										Coef_Pa = infotra.Coef_Pa
									};
									dicLigneTraVente.Add(clemagCri, Ligne);
									dicLigneTraAvoir[clemagCri].LienLigneTra = Ligne;
								}

								if(!dicLigneTraVente[clemagCri].Tailles.ContainsKey(key)) {
									LigneTra.CTailles Taille = new LigneTra.CTailles(infotra.Ordre) {
										Qte = 0,
										No_LibTaille = infotra.No_LibTaille
									};
									dicLigneTraVente[clemagCri].Tailles.Add(key, Taille);

								}

								dicLigneTraVente[clemagCri].Tailles[key].Qte += infotra.Qte();

							}
							// When the requested quantity differs from the one stored, the tracode
							// row is queued for an update so that qte_m matches Qte_d, with maj
							// set to 2.
							if(infotra.Qte_d != infotra.Qte_m)
								instructions.Add(new InsUpdateMagic("tracode", new Field[] { new Field("qte_m", infotra.Qte_d), new Field("maj", 2) }, infotra.No_Tracode.ToString()));
						}
					}
				}

				// The header is queued to be marked as updated (maj 2) and put in quarantaine. It
				// sits in the same Instructions batch that the import calls receive.
				instructions.Add(new InsUpdateMagic("enttrabar", new Field[] { new Field("maj", 2), new Field("quarantaine", 1) }, No_EntTraBar));
				Dictionary<string, RefErreur> dicModeleErreur = new Dictionary<string, RefErreur>();
				List<long> mvtmagasins = new List<long>();

				bool Cde = false;
				bool negatif = false;

				// Cde and negatif are captured as variables, so the handler sees the values set in
				// the try block below rather than their initial false.
				ContexteMetier.Transaction(true).EvCloture += (sender, e) => {
					EcritureJournal(ContexteMetier, dicMetierMvt, ulog, mvtmagasins, negatif, Cde, dicModeleErreur,NoMvtMagasins);
				};

				try {
					if (typeuniversalmvt == TypeUniversalMvt.ControleTraCI || typeuniversalmvt == TypeUniversalMvt.ControleTraRE) {
						int TypeEnt = -2;
						int Maj = -2;
						// Fills mvtmagasins with the movements linked to this header. On an error,
						// an empty set, or a draft/error state, it has already logged the reason
						// and the method stops.
						if (!ControlEntTraBar(ContexteMetier, No_EntTraBar, ULog, mvtmagasins, ref TypeEnt, ref Maj)) return;
						switch ((TypeRealMvt) TypeEnt) {
							case TypeRealMvt.ReceptionFournisseur:
							case TypeRealMvt.ReceptionStock:
								switch ((OpMaj) Maj) {
									case OpMaj.modifier:
										// Only linked receptions in the modifier state get their
										// transfer updated; annuler, aucune and any other state
										// change nothing, but the flags are still set.
										ImportationTransfertAJourTransfert(ContexteMetier, dicLigneTra, dicMetierMvt, libelle, mvtmagasins, Reliquat, date, dicModeleErreur, instructions, ULog);
										break;
									case OpMaj.annuler:
									case OpMaj.aucune:
									default:
										break;
								}
								Cde = false;
								negatif = true;
								break;
							case TypeRealMvt.CommandeInterne:
								ImportationTransfertAJourCommande(ContexteMetier, dicLigneTra, dicMetierMvt, libelle, -1, mvtmagasins, Reliquat, false, date, dicModeleErreur, instructions, ULog);
								Cde = true;
								negatif = true;
								break;
							default:
								break;
						}
					} else {
						bool forceqte = false;
						// A header coefficient of exactly 1 makes forceqte true for both the
						// direct and the depot-to-store imports.
						if(CoefPA == 1) forceqte = true;
						if(dicLigneTra.Count > 0)
							ImportationTransfert(ContexteMetier, dicLigneTra, dicMetierMvt, libelle, CoefPA, typeuniversalmvt, PolitiqueDeSaisie.Aucune, instructions, ULog, true, forceqte);
						if(dicLigneTraAvoir.Count > 0) {
							Dictionary<string, MetierMvt> dicMetierMvtAvoir = new Dictionary<string, MetierMvt>();
							ImportationTransfert(ContexteMetier, dicLigneTraAvoir, dicMetierMvtAvoir, libelle, 1, TypeUniversalMvt.EmissionRet, PolitiqueDeSaisie.TransfertDirect, instructions, ULog, true);
							foreach(var mvtAvoir in dicMetierMvtAvoir) {
								// The keys are given a "-1" suffix (and a "-2" suffix for the
								// second leg) so that the legs cannot collide with direct-line
								// keys in dicMetierMvt, which is the dictionary journaled at
								// closure.
								dicMetierMvt.Add($"{mvtAvoir.Key}-1", mvtAvoir.Value);
							}
						}
						if(dicLigneTraVente.Count > 0) {
							// A coefficient of 1 is turned into -1 before the depot-to-store leg;
							// any other header coefficient is passed as it is.
							if(CoefPA == 1) CoefPA = -1;
							Dictionary<string, MetierMvt> dicMetierMvtVente = new Dictionary<string, MetierMvt>();
							ImportationTransfert(ContexteMetier, dicLigneTraVente, dicMetierMvtVente, libelle, CoefPA, TypeUniversalMvt.EmissionVteTra, PolitiqueDeSaisie.Aucune, instructions, ULog, true, forceqte);
							foreach(var mvtventite in dicMetierMvtVente) {
								dicMetierMvt.Add($"{mvtventite.Key}-2", mvtventite.Value);
							}
						}
						// The upper 16 bits of the universal type give the real movement type; for
						// example, (int)typeuniversalmvt >> 16 returning ReceptionStock sets
						// negatif.
						switch ((TypeRealMvt) (((int) typeuniversalmvt) >> 16)) {

							case TypeRealMvt.ReceptionFournisseur:
							case TypeRealMvt.AjustementStock:
							case TypeRealMvt.EmissionStock:
							case TypeRealMvt.ReceptionStock:
							case TypeRealMvt.VenteClient:
								negatif = true;
								break;
							default:
								break;
						}
						Cde = true;
					}
					ContexteMetier.Commit();
				} catch (CancelException) {
					ContexteMetier.RollBack();
				} catch (Exception) {
					ContexteMetier.RollBack();
					throw;
				}

			} finally {
				if (lsLogula != null) {
					ULog.Info(Translate("Traitement terminé"));
					lsLogula.Dispose();
				}
			}

		}

		/// <summary>
		/// Public entry point for a scanned list of barcodes attached to movement NoMvtMagasin. It
		/// works like the header-driven overload, but without depot splitting or tracode/enttrabar
		/// updates, and it uses DateValeur as the transfer date. The caller may supply InsExterieur
		/// so that the queued instructions join its own batch.
		/// </summary>
		public static void MiseTransfertBarre(ContexteMetier ContexteMetier, List<CodeQte> CodeBarres, long NoMvtMagasin, ref ULog ULog, DateTime DateValeur, bool Reliquat=true, TypeUniversalMvt typeuniversalmvt= TypeUniversalMvt.ControleTraCI, string libelle="", decimal CoefPA=1, Instructions InsExterieur=null) {

			// Fusion des lignes
			Dictionary<string, CodeQte> dicCodeQteFusion = new Dictionary<string, CodeQte>();
			foreach (CodeQte codeQte in CodeBarres) {
				// Codes are trimmed and merged into fresh CodeQte objects, so the caller's list is
				// left unchanged. For example, "A1 " with quantity 2 and "A1" with quantity 3
				// become one "A1" entry with quantity 5.
				string code = codeQte.Code.Trim();
				if (dicCodeQteFusion.ContainsKey(code)) {
					dicCodeQteFusion[code].Qte += codeQte.Qte;
				} else {
					dicCodeQteFusion.Add(code, new CodeQte(code, codeQte.Qte));
				}
			}

			Dictionary<string, Dictionary<int, List<InfoTra>>> dicCodeInfoTra = new Dictionary<string, Dictionary<int, List<InfoTra>>>();
			Dictionary<string, int> dicInfoInconnueTra = new Dictionary<string, int>();
			int countCodebarre = 0;
			int countTaille = 0;
			// Récupère info
			CalculInfoTra(ContexteMetier, dicCodeInfoTra, dicInfoInconnueTra, ref countCodebarre, ref countTaille, dicCodeQteFusion, NoMvtMagasin);

			if (countCodebarre == 0) return;

			ProgressTraitment.LogSwitch lsLogula = null;

			try {
				if (ULog == null) {
					lsLogula = ContexteMetier.UseLog("Transfert", true, true);
					ULog = ContexteMetier.Logs;
					ULog.Info(Translate("Mise à jour de transfert"));
				}
				ULog ulog = ULog;
				// ULog is copied into ulog for the same reason as in the other overload: a ref
				// parameter cannot be captured by the closure handler.
				ULog.Info(StringFormat("Mise à jour de transfert :  {0}", libelle));

				foreach (KeyValuePair<string, int> critere in dicInfoInconnueTra) {
					ULog.Warning(StringFormat("Quantité(s) demandé(s) {0} pour le code barres inconnue {1}", critere.Value, critere.Key));
				}

				if (countTaille == 0) return;

				// TRAITEMENT
				Dictionary<string, LigneTra> dicLigneTra = new Dictionary<string, LigneTra>();

				foreach (KeyValuePair<string, Dictionary<int, List<InfoTra>>> Tra in dicCodeInfoTra) {
					foreach (KeyValuePair<int, List<InfoTra>> size in Tra.Value) {
						string key = size.Key.ToString();
						foreach (InfoTra infotra in size.Value) {
							string clemagCri = $"{infotra.No_Critmod}-{infotra.No_MagasinE}-{infotra.No_MagasinR}";

							if (!dicLigneTra.ContainsKey(clemagCri)) {
								LigneTra Ligne = new LigneTra
								{
									No_MagasinE = infotra.No_MagasinE.ToString(),
									No_MagasinR = infotra.No_MagasinR.ToString(),
									No_CritMod = infotra.No_Critmod.ToString(),
									DateTra = DateValeur,
									No_Collection = infotra.No_Collection.ToString(),
									Coef_Pa = infotra.Coef_Pa
								};
								dicLigneTra.Add(clemagCri, Ligne);
							}

							if (!dicLigneTra[clemagCri].Tailles.ContainsKey(key)) {
								LigneTra.CTailles Taille = new LigneTra.CTailles(infotra.Ordre) {
									Qte = 0,
									No_LibTaille = infotra.No_LibTaille
								};
								dicLigneTra[clemagCri].Tailles.Add(key, Taille);
							}

							// Quantities add up per criterion/store-pair line and per size,
							// exactly as for direct lines in the header-driven overload.
							dicLigneTra[clemagCri].Tailles[key].Qte += infotra.Qte();
						}
						

					}

				}
				// Without an external batch a local one is used; either way, the import calls add
				// their instructions to this object.
				if (InsExterieur == null) InsExterieur = new Instructions();
				Dictionary<string, RefErreur> dicModeleErreur = new Dictionary<string, RefErreur>();
				Dictionary<string, MetierMvt> dicMetierMvt = new Dictionary<string, MetierMvt>();

				List<long> mvtmagasins = new List<long>();

				// The list starts with the given movement; ControlMvtMagasins replaces it with the
				// rows it actually finds.
				mvtmagasins.Add(NoMvtMagasin);

				bool Cde = false;
				bool negatif = false;

				// The journal handler gets a separate one-element list holding NoMvtMagasin,
				// independent of the mvtmagasins list that ControlMvtMagasins rewrites.
				ContexteMetier.Transaction(true).EvCloture += (sender, e) => {
					List<long> lstmvmag = new List<long>();
					lstmvmag.Add(NoMvtMagasin);
					EcritureJournal(ContexteMetier, dicMetierMvt, ulog, mvtmagasins, negatif, Cde, dicModeleErreur, lstmvmag);
				};

				try {
					if (typeuniversalmvt == TypeUniversalMvt.ControleTraCI || typeuniversalmvt == TypeUniversalMvt.ControleTraRE) {
						int TypeEnt = -2;
						int Maj = -2;
						// On failure, the reason has already been logged, and returning leaves the
						// transaction without Commit or RollBack being called here.
						if (!ControlMvtMagasins(ContexteMetier, ULog, mvtmagasins, ref TypeEnt, ref Maj)) return;
						switch ((TypeRealMvt) TypeEnt) {
							case TypeRealMvt.ReceptionFournisseur:
							case TypeRealMvt.ReceptionStock:
								switch ((OpMaj) Maj) {
									case OpMaj.modifier:
										ImportationTransfertAJourTransfert(ContexteMetier, dicLigneTra, dicMetierMvt, libelle, mvtmagasins, Reliquat, DateValeur, dicModeleErreur, InsExterieur, ULog);
										break;
									case OpMaj.annuler:
									case OpMaj.aucune:
									default:
										break;
								}
								Cde = false;
								negatif = true;
								break;
							case TypeRealMvt.CommandeInterne:
								ImportationTransfertAJourCommande(ContexteMetier, dicLigneTra, dicMetierMvt, libelle, -1, mvtmagasins, Reliquat, false, DateValeur, dicModeleErreur, InsExterieur, ULog);
								Cde = true;
								negatif = true;
								break;
							default:
								break;
						}

					} else {
						ImportationTransfert(ContexteMetier, dicLigneTra, dicMetierMvt, libelle, CoefPA, typeuniversalmvt, PolitiqueDeSaisie.Aucune, InsExterieur, ULog, true);

						switch((TypeRealMvt)(((int)typeuniversalmvt)>>16)) {
							case TypeRealMvt.ReceptionFournisseur:
							case TypeRealMvt.AjustementStock:
							case TypeRealMvt.EmissionStock:
							case TypeRealMvt.ReceptionStock:
							case TypeRealMvt.VenteClient:
								negatif = true;
								break;
							default:
								break;
						}
					// Every non-control type reaches this point with Cde true; negatif depends
					// only on the real type found in the upper bits.
					Cde=true;
					}
					ContexteMetier.Commit();
				} catch (CancelException) {
					ContexteMetier.RollBack();
				} catch (Exception) {
					ContexteMetier.RollBack();
					throw;
				}



			} finally {
				if (lsLogula != null) {
					ULog.Info(Translate("Traitement terminé"));
					lsLogula.Dispose();
				}
			}

		}

		/// <summary>
		/// Loads the movements linked to an enttrabar header through tralienbar and checks that
		/// they agree. The rows must share one typeent and one maj, and maj must be at least 1. The
		/// common values come back through TypeEnt and Maj, and the ids are appended to
		/// mvtmagasins. When list is given, problems are also recorded there as MetierDiff rows.
		/// </summary>
		private static bool ControlEntTraBar(ContexteMetier ContexteMetier, string No_EntTraBar, ULog ulog, List<long> mvtmagasins, ref int TypeEnt, ref int Maj, List<MetierDiff> list = null) {

			StringBuilder sbMvtMagasin = new StringBuilder();
			sbMvtMagasin.Append("SELECT DISTINCT t.no_mvtmagasin, mm.typeent, mm.maj, e.libelle ");
			sbMvtMagasin.Append("FROM tralienbar AS t ");
			sbMvtMagasin.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = t.no_mvtmagasin) ");
			sbMvtMagasin.Append("LEFT JOIN enttrabar AS e ON(e.no_enttrabar = t.no_enttrabar) ");
			sbMvtMagasin.AppendFormat("WHERE t.no_enttrabar = '{0}'", No_EntTraBar?.Replace("'", "''"));

			int typeent = -2;
			int maj = -2;
			bool testerreur = false;
			string libelle = "";
			ContexteMetier.SQLReader(sbMvtMagasin.ToString(),
								SqlDataResult => {
									libelle = SqlDataResult.DataReader.GetString(3);
									// -2 marks "no row seen yet". A row that differs from the
									// first accepted row is reported and skipped; later rows are
									// still compared with that first one, so several mismatches
									// can each be reported.
									if (typeent != -2 && typeent != SqlDataResult.DataReader.GetInt32(1)) {
										MetierDiffErreur(list, ulog, StringFormat("{0} : Tous les bons doivent être du même type", libelle));
										testerreur = true;
										return;
									} else  if (maj != -2 && maj != SqlDataResult.DataReader.GetInt32(2)) {
										MetierDiffErreur(list, ulog, StringFormat("{0} : Tous les bons doivent dans le même état de mise à jour", libelle));
										testerreur = true;
										return;
									}
								// Only rows that match are added, so after a mismatch the list
								// holds just the consistent movements, but testerreur still makes
								// the result false.
								typeent = SqlDataResult.DataReader.GetInt32(1);
								maj = SqlDataResult.DataReader.GetInt32(2);
								mvtmagasins.Add(SqlDataResult.DataReader.GetInt64(0));
								return;
							});
			TypeEnt =typeent;
			Maj = maj;

			// The checks run in order: a mismatch is reported first, then an empty result, then a
			// maj below 1 (draft or error state). Each of these returns false.
			if (testerreur) {
				return false;
			} else  if (mvtmagasins.Count == 0) {
				MetierDiffWarning(list, ulog, StringFormat("{0} : Aucun bon sélectionne ne peut être contrôlé ou validé", libelle));
				return false;
			} else if (maj < 1) {
				MetierDiffWarning(list, ulog, StringFormat("{0} : Les bons en brouillons ou en erreur ne peuvent être contrôlés ou validés", libelle));
				return false;
			}

			return true;
		}

		/// <summary>
		/// Logs the message as a warning; when a list is given, it also adds an error-type
		/// MetierDiff row so the caller can show it.
		/// </summary>
		private static void MetierDiffErreur(List<MetierDiff> list, ULog ulog, string donne) {
			ulog.Warning(donne);
			if (list != null)
				list.Add(new MetierDiff(new object[] { Translate("Erreur de validation"), "", "", "", "" }, new object[] { 0, "" }, donne, Typeligne.Erreur, 0, "", 0));
		}

		/// <summary>
		/// Same as MetierDiffErreur, except the added row is typed Alerte rather than Erreur.
		/// </summary>
		private static void MetierDiffWarning(List<MetierDiff> list, ULog ulog, string donne) {
			ulog.Warning(donne);
			if (list != null)
				list.Add(new MetierDiff(new object[] { Translate("Erreur de validation"), "", "", "", "" }, new object[] { 0, "" }, donne, Typeligne.Alerte, 0, "", 0));
	
		}

		/// <summary>
		/// Rechecks the movements listed in mvtmagasins against the mvtmagasin table, with the same
		/// rules as ControlEntTraBar, but it only logs and keeps no MetierDiff list.
		/// </summary>
		private static bool ControlMvtMagasins(ContexteMetier ContexteMetier, ULog ulog, List<long> mvtmagasins, ref int TypeEnt, ref int Maj) {
			StringBuilder sbMvtMagasin = new StringBuilder();
			sbMvtMagasin.Append("SELECT DISTINCT mm.no_mvtmagasin, mm.typeent, mm.maj, e.libelle ");
			sbMvtMagasin.Append("FROM mvtmagasin AS mm ");
			sbMvtMagasin.Append("LEFT JOIN mvtent AS e USING(no_mvtent) ");
			// The IN clause is built from the incoming ids before the list is cleared; reversing
			// these two steps would query an empty set.
			sbMvtMagasin.AppendFormat("WHERE mm.no_mvtmagasin IN({0})", StringSQL.GenerationIN(mvtmagasins));
			// The list is emptied so that it ends up holding only the ids found and accepted by
			// the read below; an id missing from the table leads to the "no movement" warning.
			mvtmagasins.Clear();

			int typeent = -2;
			int maj = -2;
			bool testerreur = false;
			string libelle = "";
			ContexteMetier.SQLReader(sbMvtMagasin.ToString(),
								SqlDataResult => {
									libelle = SqlDataResult.DataReader.GetString(3);
									if (typeent != -2 && typeent != SqlDataResult.DataReader.GetInt32(1)) {
										ulog.Warning(StringFormat("{0} : Tous les bons doivent être du même type", libelle));
										testerreur = true;
										return;
									} else if (maj != -2 && maj != SqlDataResult.DataReader.GetInt32(2)) {
										ulog.Warning(StringFormat("{0} : Tous les bons doivent dans le même état de mise à jour", libelle));
										testerreur = true;
										return;
									}
								typeent = SqlDataResult.DataReader.GetInt32(1);
								maj = SqlDataResult.DataReader.GetInt32(2);
								mvtmagasins.Add(SqlDataResult.DataReader.GetInt64(0));
								return;
							});
			TypeEnt = typeent;
			Maj = maj;

			if (testerreur) {
				return false;
			} else if (mvtmagasins.Count == 0) {
				ulog.Warning(StringFormat("{0} : Aucun bon sélectionne ne peut être contrôlé ou validé", libelle));
				return false;
			} else if (maj < 1) {
				ulog.Warning(StringFormat("{0} : Les bons en brouillons ou en erreur ne peuvent être contrôlés ou validés", libelle));
				return false;
			}

			return true;
		}

	}
}
