/*
 * Applies a set of selected bons to the database. It works out, per size, how much is transferred,
 * held in QteVerrou or left in QteNonPosee, and queues SQL instructions per store before running
 * them in one save. LectureBonMaj fills DicProdLigneTra keyed by criterion-emitter-receiver, and
 * DicLignes, keyed the same way, drives the pass over sizes. With Cde the quantities collect in
 * ListLigneTra and CreateTransfert builds new movements, optionally split through a depot;
 * otherwise a single movement carries the updates and the mvtmagasin status refresh. The queued
 * instructions run through the first MetierMvt in DicMetierMvt, then every MetierMvt is committed,
 * or all are rolled back on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TemplateObjet;
using RepGestionSQL;
using logger;
using RepGestionBase;
using RepCommon;
using LoadResources;
using RepGestionBase.Replication;

namespace norteRo.Metier.Mouvement
{
	public partial class MetierMvt
	{
		/// <summary>
		/// Reliquat skips seeding DicLignes from the bon lines, so only the lines the caller passed
		/// are processed. Cde selects the path that builds new transfers from ListLigneTra instead
		/// of updating one movement. DicModeleErreur collects each size that cannot be applied.
		/// DicMetierMvt receives every movement that is later committed or rolled back.
		/// </summary>
		private static void ImportationTransfertAJourX(ContexteMetier ContexteMetier, Dictionary<string, LigneTra> DicLignes,
			Dictionary<string, MetierMvt> DicMetierMvt, string Libelle, decimal Coef_Pa, List<long> BonCdes, bool Reliquat,
			bool Preparation, DateTime? DateValidite, Instructions ListInsPlus, ULog ulog, bool Cde, Dictionary<string, RefErreur> DicModeleErreur)
		{
			// Two progress steps are registered, and the first one is started with one unit per
			// incoming line.
			ContexteMetier.ProgressTraitment.Stats.ClearSteps();
			ContexteMetier.ProgressTraitment.Stats.AddStep(
				new ProgressStep(
				LoadPack.Translate("Pré-calcul du bon"),
				LoadPack.Translate("Préparation de la validation du bon"),
				true));
			ContexteMetier.ProgressTraitment.Stats.AddStep(
				new ProgressStep(
				LoadPack.Translate("Enregistrement des données dans la base"),
				LoadPack.Translate("Enregistre les données des bons dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"),
				true));
			ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, DicLignes.Count);
			try
			{
				// Store details keyed by store id, used below to test the depot relation in the
				// pva rule.
				Dictionary<long, InfoMagasin> lMagasins = GetNomMagasin(ContexteMetier);
				Dictionary<string, Dictionary<long, LigneTra>> DicProdLigneTra = new Dictionary<string, Dictionary<long, LigneTra>>();
				Dictionary<long, HashSet<long>> DicTypeM = new Dictionary<long, HashSet<long>>();
				// Fills DicProdLigneTra with bon lines grouped by criterion-emitter-receiver key
				// and then by a long id. Fills DicTypeM with sets of mvtmagasin ids per long key.
				// Later stages read both.
				LectureBonMaj(ContexteMetier, DicProdLigneTra, DicTypeM, DateValidite, BonCdes);
				// Per criterion-emitter-receiver key, the mvtmagasin ids touched with Cde, handed
				// to CreateTransfert.
				Dictionary<string, HashSet<long>> DicActualisationMemoire = new Dictionary<string, HashSet<long>>();
				// SQL instructions queued per store id; nothing is written until the save section.
				Dictionary<string, Instructions> ListInstr = new Dictionary<string, Instructions>();
				// With Cde, the lines to turn into new transfers, keyed by CalculCleUniciteCritere
				// so bon lines with the same key merge.
				Dictionary<string, LigneTra> ListLigneTra = new Dictionary<string, LigneTra>();
				if (!Reliquat)
				{
					#region Remplissage des lignes de transferts
					foreach (Dictionary<long, LigneTra> DicMvts in DicProdLigneTra.Values)
					{
						foreach (LigneTra ligBt in DicMvts.Values)
						{
							// Same key format as DicProdLigneTra, so both dictionaries can be
							// matched below. For example, criterion 12 from store 3 to store 7
							// gives "12-3-7".
							string clelecode = string.Format("{0}-{1}-{2}", ligBt.No_CritMod, ligBt.No_MagasinE, ligBt.No_MagasinR);
							//Création de la ligne de transfert qui correspond à la ligne de bon de transfert
							if (!DicLignes.ContainsKey(clelecode))
							{
								// A zero-quantity clone marks the line for processing without
								// adding quantities of its own.
								LigneTra ligtra = ligBt.CloneZero();
								DicLignes.Add(clelecode, ligtra);
							}
							else
							{
								// An existing line only gains the size orders it lacks, also at
								// zero, so the sizes it already has keep their quantity.
								foreach (var Tailles in ligBt.Tailles.Values)
									//Ajout des tailles
									if (!DicLignes[clelecode].Tailles.ContainsKey(Tailles.Ordre.ToString()))
										DicLignes[clelecode].Tailles.Add(Tailles.Ordre.ToString(), Tailles.CloneZero());
							}
						}
					}
					#endregion
				}
				#region Finalisation du transfert et des lignes de transferts
				foreach (LigneTra ligTra in DicLignes.Values)
				{
					string clelecode = string.Format("{0}-{1}-{2}", ligTra.No_CritMod, ligTra.No_MagasinE, ligTra.No_MagasinR);
					if (DicProdLigneTra.ContainsKey(clelecode))
					{
						// Per size order, a counter decremented each time a bon line holds that
						// size, so CalculMiseAJour receives a lower value for each later bon line
						// of the same size.
						Dictionary<int, int> DicTaille = CleTaille(DicProdLigneTra[clelecode]);
						#region Parcours des lignes de transferts du bons séléectionnée.
						foreach (KeyValuePair<long, LigneTra> kvpLigBt in DicProdLigneTra[clelecode])
						{
							decimal PA = 0;
							decimal PV = 0;
							int TotalQte = 0;
							int ManuelPA = 0;
							// Remembers how many instructions the receiving store already has. The
							// grouped InstMajPAMP of a line without Pm can then be inserted ahead
							// of the per-size instructions of this bon line.
							int PosPamp = ListInstr.ContainsKey(kvpLigBt.Value.No_MagasinR) ? ListInstr[kvpLigBt.Value.No_MagasinR].Count : 0;
							foreach (LigneTra.CTailles tailligTra in ligTra.Tailles.Values)
							{
								#region Mise à jour des tailles
								string clelecode2 = "";
								// With Cde every bon line is merged into ListLigneTra under its
								// uniqueness key, gaining any missing sizes at zero.
								if (Cde)
								{
									clelecode2 = CalculCleUniciteCritere(kvpLigBt.Value);
									if (!ListLigneTra.ContainsKey(clelecode2))
									{
										ListLigneTra.Add(clelecode2, kvpLigBt.Value.CloneZero());
									}
									else
									{
										foreach (var Taille in kvpLigBt.Value.Tailles)
											if (!ListLigneTra[clelecode2].Tailles.ContainsKey(Taille.Key))
											{
												ListLigneTra[clelecode2].Tailles.Add(Taille.Key, Taille.Value.CloneZero());
											}
										// Bon lines merged under one key must share the same price
										// key; otherwise the import stops with an error.
										if (CalculClePrix(kvpLigBt.Value) != CalculClePrix(ListLigneTra[clelecode2]))
											throw new UEG_Exception(150995046);
									}

								}
								// Sizes present on this bon line are applied here. Sizes absent
								// from every bon line of the key go to the branch further down. A
								// size held by another bon line of the key, but not this one, is
								// left alone for this bon line.
								if (kvpLigBt.Value.Tailles.ContainsKey(tailligTra.Ordre.ToString()))
								{
									DicTaille[tailligTra.Ordre]--;
									LigneTra.CTailles ligBtTaille = kvpLigBt.Value.Tailles[tailligTra.Ordre.ToString()];
									int QteTra = 0;
									int QteVerrou = 0;
									int QteNonPosee = 0;
									// Fills QteTra, QteVerrou and QteNonPosee for this size and
									// may change tailligTra.Qte through ref. The same tailligTra
									// object is reused for every bon line of the key, so each
									// later bon line sees the quantity left by the previous one.
									CalculMiseAJour(Reliquat, kvpLigBt.Value.Tailles[tailligTra.Ordre.ToString()],
										DicTaille[tailligTra.Ordre], ref tailligTra.Qte, ref QteTra, ref QteVerrou, ref QteNonPosee);
									// Adds the transferred quantity to the merged line that
									// CreateTransfert later turns into a movement.
									if (Cde)
										ListLigneTra[clelecode2].Tailles[tailligTra.Ordre.ToString()].Qte += QteTra;
									//Mise à jour des tables et des champs
									Fields fields = new Fields();
									if (QteTra != 0)
									{
										fields.Add(new UField("qt_mvt", QteTra, "+"));
									}
									// When QteVerrou is non-zero, the article decrement covers
									// QteVerrou plus QteNonPosee here, and the later QteNonPosee
									// block skips its own decrement, so the article is reduced
									// once. Without Cde, qtraem of the emitting store drops; with
									// Cde, qcip of the receiving store drops. For example,
									// QteVerrou 2 and QteNonPosee 1 subtract 3.
									if (QteVerrou != 0)
									{
										fields.Add(new UField("qt_mvtcde", QteVerrou, "+"));
										if (!Cde)
										{
											var insMajArticleMagic7 = new InsUpdateConditionMagic("article",
												new Field[] { new UField("qtraem", -(QteVerrou + QteNonPosee), "+") },
												"no_magasin = {0} AND no_libtaille = {1} AND no_critmod = {2}",
												new Field("no_magasin", kvpLigBt.Value.No_MagasinE),
												new Field("no_libtaille", ligBtTaille.No_LibTaille),
												new Field("no_critmod", kvpLigBt.Value.No_CritMod))
											{
												Erreur = false,
												MAJUpdate = false
											};
											AddIns(ListInstr, kvpLigBt.Value.No_MagasinE, insMajArticleMagic7);
										}
										else
										{
											var insMajArticleMagic7 = new InsUpdateConditionMagic("article",
												new Field[] { new UField("qcip", -(QteVerrou + QteNonPosee), "+") },
												"no_magasin = {0} AND no_libtaille = {1} AND no_critmod = {2}",
												new Field("no_magasin", kvpLigBt.Value.No_MagasinR),
												new Field("no_libtaille", ligBtTaille.No_LibTaille),
												new Field("no_critmod", kvpLigBt.Value.No_CritMod))
											{
												Erreur = false,
												MAJUpdate = false
											};
											AddIns(ListInstr, kvpLigBt.Value.No_MagasinR, insMajArticleMagic7);
										}
									}
									// Without Cde and with the OptionsModificationEmetteur
									// setting, the part transferred beyond QteVerrou is added to
									// qt_mvt of the mirror movement. That is the mvtmagasin with
									// the same no_mvtent, swapped stores and opposite sens,
									// restricted to the emitting store's article for this size.
									// For example, QteTra 5 and QteVerrou 2 add 3.
									if (!Cde && QteVerrou < QteTra)
									{
										if (ContexteMetier.UserParams.GetBool("OptionsModificationEmetteur"))
										{
											InsUpdateConditionMagic cmdMajQte_Base_M = new InsUpdateConditionMagic(
												"mvtdet",
												new Field[] { new UField("qt_mvt", QteTra - QteVerrou, "+") },
												"no_mvtdet IN(SELECT no_mvtdet FROM mvtdet AS d LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) LEFT JOIN article AS a ON(d.no_article  = a.no_article) WHERE l.no_mvtmagasin IN(SELECT m2.no_mvtmagasin FROM mvtmagasin AS m LEFT JOIN mvtmagasin As m2 ON(m2.no_mvtent = m.no_mvtent AND m.no_magasin = m2.no_magasinlien AND m.no_magasinlien = m2.no_magasin AND m2.sens = -m.sens) WHERE m.no_mvtmagasin = {0}) AND l.no_critmod = {1} AND a.no_magasin = {2} AND a.no_libtaille = {3})",
												new Field("no_mvtmagasin", kvpLigBt.Value.No_MvtMagasin),
												new Field("no_critmod", kvpLigBt.Value.No_CritMod),
												new Field("no_magasin", kvpLigBt.Value.No_MagasinE),
												new Field("no_libtaille", ligBtTaille.No_LibTaille)
											)
											{
												Erreur = false
											};
											AddIns(ListInstr, kvpLigBt.Value.No_MagasinE, cmdMajQte_Base_M);
										}
									}
									// qt_a takes the QteNonPosee increment. The article is
									// decremented here only when QteVerrou is zero, since
									// otherwise the block above has already done it.
									if (QteNonPosee != 0)
									{
										fields.Add(new UField("qt_a", QteNonPosee, "+"));
										if (QteVerrou == 0)
										{
											if (!Cde)
											{
												var insMajArticleMagic7 = new InsUpdateConditionMagic("article",
													new Field[] { new UField("qtraem", -(QteVerrou + QteNonPosee), "+") },
													"no_magasin = {0} AND no_libtaille = {1} AND no_critmod = {2}",
													new Field("no_magasin", kvpLigBt.Value.No_MagasinE),
													new Field("no_libtaille", ligBtTaille.No_LibTaille),
													new Field("no_critmod", kvpLigBt.Value.No_CritMod))
												{
													Erreur = false,
													MAJUpdate = false
												};
												AddIns(ListInstr, kvpLigBt.Value.No_MagasinE, insMajArticleMagic7);
											}
											else
											{
												var insMajArticleMagic7 = new InsUpdateConditionMagic("article",
													new Field[] { new UField("qcip", -(QteVerrou + QteNonPosee), "+") },
													"no_magasin = {0} AND no_libtaille = {1} AND no_critmod = {2}",
													new Field("no_magasin", kvpLigBt.Value.No_MagasinR),
													new Field("no_libtaille", ligBtTaille.No_LibTaille),
													new Field("no_critmod", kvpLigBt.Value.No_CritMod))
												{
													Erreur = false,
													MAJUpdate = false
												};
												AddIns(ListInstr, kvpLigBt.Value.No_MagasinR, insMajArticleMagic7);
											}
										}
									}

									#region objet CMajArticle.CPMP ...
									// Price updates apply only without Cde. With Pm, each size
									// gets its own InstMajPAMP with its PaE and QteTra, plus an
									// article pa update for that size. Without Pm, PA, PV and
									// Manuel are overwritten by each size, so the last size seen
									// wins. The quantities are summed for one criterion-wide
									// update after the size loop.
									if (!Cde)
									{
										if (kvpLigBt.Value.Pm)
										{
											AddIns(ListInstr, kvpLigBt.Value.No_MagasinR, new InstMajPAMP(kvpLigBt.Value.No_CritMod, kvpLigBt.Value.No_MagasinR, ligBtTaille.No_LibTaille.ToString(), ligBtTaille.PaE, QteTra));
											#region Echelle de prix
											Fields fieldArticle_magic = new Fields();
											// pva is written when Manuel has bit 2 set, or has bit
											// 4 set and the receiving store IsDepot for the
											// emitter. For example, Manuel 6 always writes pva,
											// Manuel 4 only when IsDepot is true, and Manuel 1
											// never.
											if (((ligBtTaille.Manuel & 4) == 4 && lMagasins[Convert.ToInt64(kvpLigBt.Value.No_MagasinR)].IsDepot(Convert.ToInt64(kvpLigBt.Value.No_MagasinE), lMagasins[Convert.ToInt64(kvpLigBt.Value.No_MagasinE)].No_Monnaies)) || (ligBtTaille.Manuel & 2) == 2)
												fieldArticle_magic.Add(new Field("pva", ligBtTaille.PvE));
											fieldArticle_magic.Add(new Field("pa", ligBtTaille.PaE));
											#endregion
											AddIns(ListInstr, kvpLigBt.Value.No_MagasinR, new InsUpdateConditionMagic("article",
												fieldArticle_magic.ToArray(),
												"no_magasin = {0} AND no_libtaille = {1} AND no_critmod = {2}",
												new Field("no_magasin", kvpLigBt.Value.No_MagasinR),
												new Field("no_libtaille", ligBtTaille.No_LibTaille),
												new Field("no_critmod", kvpLigBt.Value.No_CritMod)));
										}
										else
										{
											PA = ligBtTaille.PaE;
											PV = ligBtTaille.PvE;
											TotalQte += QteTra;
											ManuelPA = ligBtTaille.Manuel;
										}
									}
									#endregion
									// Skipped when all three quantities are zero, so an untouched
									// size leaves no mvtdet update and no date row.
									if (fields.Count > 0)
									{
										AddIns(ListInstr, kvpLigBt.Value.No_MagasinR,
											new InsUpdateMagic("mvtdet", fields.ToArray(), ligBtTaille.No_MvtDet.ToString()));
										// Records the bon line's mvtmagasin under the line key, so
										// CreateTransfert can refresh it.
										if (Cde)
										{
											if (!DicActualisationMemoire.ContainsKey(clelecode))
												DicActualisationMemoire.Add(clelecode, new HashSet<long>());
											if (!DicActualisationMemoire[clelecode].Contains(kvpLigBt.Value.No_MvtMagasin))
												DicActualisationMemoire[clelecode].Add(kvpLigBt.Value.No_MvtMagasin);
										}
										else if (QteTra != 0)
										{
											// Dates the transferred quantity with DateValidite or,
											// when that is null, with the bon line's DateTra.
											Fields fieldsDate = new Fields();
											fieldsDate.Add(new Field("no_mvtdet", ligBtTaille.No_MvtDet));
											fieldsDate.Add(new Field("qt_mvt", QteTra));
											fieldsDate.Add(new Field("qt_mvtcde", QteVerrou));
											fieldsDate.Add(new Field("datevaleur", DateValidite == null ? kvpLigBt.Value.DateTra : DateValidite.Value));

											AddIns(ListInstr, kvpLigBt.Value.No_MagasinR, new InsInsertMagic("mvtdetdate",
												fieldsDate.ToArray()));
										}
									}
								}
								else if (!DicTaille.ContainsKey(tailligTra.Ordre))
								{
									#region création de la ligne si de la ligne de bon
									// Runs for sizes of the line that no bon line of the key
									// holds. With Cde the size is added to the merged line.
									// Without Pm it is reshaped with Metamorphose from the first
									// size already there, taking this size's order, label and
									// quantity.
									if (Cde)
									{
										if (!kvpLigBt.Value.Pm)
										{
											LigneTra.CTailles byOrder = null;
											foreach (var Taille in ListLigneTra[clelecode2].Tailles.Values)
											{
												byOrder = Taille.Metamorphose(tailligTra.Ordre, tailligTra.No_LibTaille, tailligTra.Qte);
												break;
											}
											if (!ListLigneTra[clelecode2].Tailles.ContainsKey(tailligTra.Ordre.ToString()))
												ListLigneTra[clelecode2].Tailles.Add(tailligTra.Ordre.ToString(),
													byOrder);
										}
										else
										{
											if (!ListLigneTra[clelecode2].Tailles.ContainsKey(tailligTra.Ordre.ToString()))
												ListLigneTra[clelecode2].Tailles.Add(tailligTra.Ordre.ToString(),
													tailligTra);
										}
										// The mvtmagasin is recorded as in the branch above, so
										// CreateTransfert sees it even when only new sizes were
										// added.
										if (!DicActualisationMemoire.ContainsKey(clelecode))
											DicActualisationMemoire.Add(clelecode, new HashSet<long>());
										if (!DicActualisationMemoire[clelecode].Contains(kvpLigBt.Value.No_MvtMagasin))
											DicActualisationMemoire[clelecode].Add(kvpLigBt.Value.No_MvtMagasin);
									}
									else
									{
										// A new size is accepted only when IsTLR is set,
										// segmentation is off, or both stores are in
										// MagasinsSegmentation. Otherwise it is reported through
										// RefErreur with its quantity.
										if (ContexteMetier.IsTLR || !ContexteMetier.IsSegmentation ||
											(ContexteMetier.MagasinsSegmentation.Contains(Convert.ToInt64(kvpLigBt.Value.No_MagasinE)) &&
											ContexteMetier.MagasinsSegmentation.Contains(Convert.ToInt64(kvpLigBt.Value.No_MagasinR))))
										{
											// The uniqueness key is computed here because
											// clelecode2 is set above only when Cde is true.
											clelecode2 = CalculCleUniciteCritere(kvpLigBt.Value);
											if (!ListLigneTra.ContainsKey(clelecode2))
											{
												ListLigneTra.Add(clelecode2, kvpLigBt.Value.CloneZero());
											}
											else if (CalculClePrix(kvpLigBt.Value) != CalculClePrix(ListLigneTra[clelecode2]))
												throw new UEG_Exception(150995046);

											if (!kvpLigBt.Value.Pm)
											{
												LigneTra.CTailles byOrder = null;
												foreach (var Taille in ListLigneTra[clelecode2].Tailles.Values)
												{
													byOrder = Taille.Metamorphose(tailligTra.Ordre, tailligTra.No_LibTaille, tailligTra.Qte);
													break;
												}
												if (!ListLigneTra[clelecode2].Tailles.ContainsKey(tailligTra.Ordre.ToString()))
													ListLigneTra[clelecode2].Tailles.Add(tailligTra.Ordre.ToString(),
														byOrder);

												// PA, PV and Manuel come from the reshaped size, and
												// its quantity joins TotalQte, so the grouped price
												// update after the loop includes it.
												PA = byOrder.PaE;
												PV = byOrder.PvE;
												ManuelPA = byOrder.Manuel;
												TotalQte += tailligTra.Qte;
											}
											else if (!ListLigneTra[clelecode2].Tailles.ContainsKey(tailligTra.Ordre.ToString()))
												ListLigneTra[clelecode2].Tailles.Add(tailligTra.Ordre.ToString(),
													tailligTra);
											// The size is then passed to AjoutTailleTranfert with
											// the bon's mvtmagasin, the merged line, ListInstr and
											// the OptionsModificationEmetteur setting.
											AjoutTailleTranfert(ContexteMetier, kvpLigBt.Value.No_MvtMagasin.ToString(), ListLigneTra[clelecode2],
												DicMetierMvt, tailligTra.Ordre, tailligTra.Qte, ListInstr, ContexteMetier.UserParams.GetBool("OptionsModificationEmetteur"));
										}
										else
											RefErreur.Add(DicModeleErreur, new RefErreur(ligTra.No_CritMod, tailligTra.No_LibTaille, ligTra.No_MagasinR, ligTra.No_MagasinE, tailligTra.Qte));
									}
									#endregion
								}
								#endregion
							}
							// Without Pm, one InstMajPAMP for the whole criterion is inserted at
							// PosPamp, ahead of this bon line's queued instructions. An article
							// update on pa, plus pva under the same Manuel rule, follows. Its
							// condition has no size, so it covers every size of the criterion in
							// the receiving store.
							if (!kvpLigBt.Value.Pm && TotalQte > 0)
							{
								if (!Cde)
								{
									ListInstr[kvpLigBt.Value.No_MagasinR].Insert(PosPamp, new InstMajPAMP(kvpLigBt.Value.No_CritMod, kvpLigBt.Value.No_MagasinR, PA, TotalQte));
									#region Echelle de prix
									Fields fields = new Fields();
									if (((ManuelPA & 4) == 4 && lMagasins[Convert.ToInt64(kvpLigBt.Value.No_MagasinR)].IsDepot(Convert.ToInt64(kvpLigBt.Value.No_MagasinE), lMagasins[Convert.ToInt64(kvpLigBt.Value.No_MagasinE)].No_Monnaies)) || (ManuelPA & 2) == 2)
										fields.Add(new Field("pva", PV));
									fields.Add(new Field("pa", PA));
									#endregion
									AddIns(ListInstr, kvpLigBt.Value.No_MagasinR, new InsUpdateConditionMagic("article",
										fields.ToArray(),
										"no_magasin = {0} AND no_critmod = {1}",
										new Field("no_magasin", kvpLigBt.Value.No_MagasinR),
										new Field("no_critmod", kvpLigBt.Value.No_CritMod)));
								}
							}
						}
						#endregion
					}
					else
					{
						#region Notification d'erreur si la crier a été supprimé auparavant
						// No bon line shares this line's key, so each of its sizes is reported
						// with its quantity.
						foreach (LigneTra.CTailles ttaille in ligTra.Tailles.Values)
						{
							RefErreur.Add(DicModeleErreur, new RefErreur(ligTra.No_CritMod, ttaille.No_LibTaille, ligTra.No_MagasinR, ligTra.No_MagasinE, ttaille.Qte));
						}
						#endregion
					}
				}

				#endregion

				#region Mise à jour des bons sélectminés

				// mvtmagasin status updates per DicTypeM key, run after ListInstr in the save
				// section.
				Dictionary<string, Instructions> ListInsMvtMagasin = new Dictionary<string, Instructions>();

				if (Cde)
				{
					// Without per-depot routing, or when Preparation is set, every merged line
					// goes to one CreateTransfert call. Only this call passes Preparation through;
					// the routed calls below pass false.
					if (!ContexteMetier.UserParams.LocalComportement.OptionsRRTParDepot | Preparation)
					{
						CreateTransfert(ContexteMetier, ListLigneTra, ulog, DicActualisationMemoire, Coef_Pa, Libelle, Preparation, ListInstr, DicMetierMvt);
					}
					else
					{
						// Per emitter-receiver pair, the depot to route through, or null for a
						// direct transfer.
						Dictionary<string, long?> dicSociete = new Dictionary<string, long?>();
						Dictionary<string, LigneTra> DicLignesIdentiques = new Dictionary<string, LigneTra>();
						Dictionary<string, LigneTra> DicLignesDifferentes = new Dictionary<string, LigneTra>();
						Dictionary<string, LigneTra> DicLignesInvers = new Dictionary<string, LigneTra>();
						foreach (var ligtra in ListLigneTra.Values)
						{
							string clemagasin = string.Format("{0}-{1}", ligtra.No_MagasinE, ligtra.No_MagasinR);
							if (!dicSociete.ContainsKey(clemagasin))
							{
								// The first column is true when the emitter's no_societe equals
								// the receiver's and the emitter's code_depot is not the receiver.
								// It also counts as equal when the subquery finds no receiver row
								// whose code_depot differs from the emitter. True stores null;
								// otherwise the emitter's code_depot is stored.
								if (ContexteMetier.UserParams.LocalComportement.OptionsRRTParDepot)
									ContexteMetier.SQLReader(string.Format("SELECT (no_societe = COALESCE((SELECT no_societe FROM magasin WHERE no_magasin = {1} AND code_depot <> {0}), no_societe)) and code_depot <> {1}, code_depot FROM magasin WHERE no_magasin = {0}", Convert.ToInt64(ligtra.No_MagasinE), Convert.ToInt64(ligtra.No_MagasinR)), data => dicSociete.Add(clemagasin, data.DataReader.GetBoolean(0) ? null : data.DataReader.IsDBNull(1) ? default(long?) : data.DataReader.GetInt64(1)));
								else
									dicSociete.Add(clemagasin, null);

							}
							string clelecode = string.Format("{0}-{1}-{2}", ligtra.No_CritMod, ligtra.No_MagasinE, ligtra.No_MagasinR);
							// No depot, or a depot that is one of the two stores, keeps the line
							// direct. Only the first merged line per criterion-emitter-receiver
							// key is kept, since several can share that key.
							if (!dicSociete[clemagasin].HasValue || dicSociete[clemagasin].ToString() == ligtra.No_MagasinE || dicSociete[clemagasin].ToString() == ligtra.No_MagasinR)
							{
								if(!DicLignesIdentiques.ContainsKey(clelecode))
								{
									LigneTra ligTraSens = new LigneTra();
									ligTraSens.No_MagasinE = ligtra.No_MagasinE.ToString();
									ligTraSens.No_MagasinR = ligtra.No_MagasinR.ToString();
									ligTraSens.No_CritMod = ligtra.No_CritMod.ToString();
									ligTraSens.DateTra = ligtra.DateTra;
									ligTraSens.No_Collection = ligtra.No_Collection.ToString();
									ligTraSens.Coef_Pa = ligtra.Coef_Pa;
									ligTraSens.TypeUniversalMvt = ligtra.TypeUniversalMvt;
									foreach (var tailles in ligtra.Tailles)
										ligTraSens.Tailles.Add(tailles.Key, tailles.Value);
									DicLignesIdentiques.Add(clelecode, ligTraSens);
								}
							}
							else
							{
								if (!DicLignesDifferentes.ContainsKey(clelecode))
								{
									// Otherwise the line is split in two. The first leg goes from
									// emitter to depot with Coef_Pa 1 and EmissionRet; the second
									// goes from depot to receiver with the line's own coefficient
									// and type. Both legs receive the same size entries. For
									// example, "12-3-7" with depot 5 becomes store 3 to 5 and
									// store 5 to 7.
									LigneTra ligTraSens = new LigneTra();
									ligTraSens.No_MagasinE = ligtra.No_MagasinE.ToString();
									ligTraSens.No_MagasinR = dicSociete[clemagasin].ToString();
									ligTraSens.No_CritMod = ligtra.No_CritMod.ToString();
									ligTraSens.DateTra = ligtra.DateTra;
									ligTraSens.No_Collection = ligtra.No_Collection.ToString();
									ligTraSens.Coef_Pa = 1;
									ligTraSens.TypeUniversalMvt = TypeUniversalMvt.EmissionRet;
									foreach (var tailles in ligtra.Tailles)
										ligTraSens.Tailles.Add(tailles.Key, tailles.Value);
									DicLignesDifferentes.Add(clelecode, ligTraSens);
								}
								if (!DicLignesInvers.ContainsKey(clelecode))
								{
									LigneTra ligTraSens = new LigneTra();
									ligTraSens.No_MagasinE = dicSociete[clemagasin].ToString();
									ligTraSens.No_MagasinR = ligtra.No_MagasinR.ToString();
									ligTraSens.No_CritMod = ligtra.No_CritMod.ToString();
									ligTraSens.DateTra = ligtra.DateTra;
									ligTraSens.No_Collection = ligtra.No_Collection.ToString();
									ligTraSens.Coef_Pa = ligtra.Coef_Pa;
									ligTraSens.TypeUniversalMvt = ligtra.TypeUniversalMvt;
									foreach (var tailles in ligtra.Tailles)
										ligTraSens.Tailles.Add(tailles.Key, tailles.Value);
									DicLignesInvers.Add(clelecode, ligTraSens);
								}
							}
						}
						if (DicLignesIdentiques.Count > 0)
							CreateTransfert(ContexteMetier, DicLignesIdentiques, ulog, DicActualisationMemoire, Coef_Pa, Libelle, false, ListInstr, DicMetierMvt);
						if (DicLignesDifferentes.Count > 0)
						{
							// The mvtmagasin sets are rekeyed for the first leg by replacing the
							// receiver with the depot, so "12-3-7" becomes "12-3-5". Keys whose
							// store pair has no entry keep their key. The split on '-' relies on
							// ids that contain no '-'.
							Dictionary<string, HashSet<long>> DicActualisationMemoire2 = new Dictionary<string, HashSet<long>>();
							foreach (var tBonCdes in DicActualisationMemoire)
							{
								string[] clelecode = tBonCdes.Key.Split('-');
								string clemagasin = string.Format("{0}-{1}", clelecode[1], clelecode[2]);
								if (dicSociete.ContainsKey(clemagasin))
								{
									string clelecode2 = string.Format("{0}-{1}-{2}", clelecode[0], clelecode[1], dicSociete[clemagasin]);
									if (!DicActualisationMemoire2.ContainsKey(clelecode2))
										DicActualisationMemoire2.Add(clelecode2, new HashSet<long>());
									foreach (long tBonCdes2 in tBonCdes.Value)
										if (!DicActualisationMemoire2[clelecode2].Contains(tBonCdes2))
											DicActualisationMemoire2[clelecode2].Add(tBonCdes2);
								}
								else
								{
									if (!DicActualisationMemoire2.ContainsKey(tBonCdes.Key))
										DicActualisationMemoire2.Add(tBonCdes.Key, new HashSet<long>());
									foreach (long tBonCdes2 in tBonCdes.Value)
										if (!DicActualisationMemoire2[tBonCdes.Key].Contains(tBonCdes2))
											DicActualisationMemoire2[tBonCdes.Key].Add(tBonCdes2);
								}
							}
							// Each leg fills its own dictionary, and its entries get the suffix -1
							// or -2 when merged, so keys from the two legs stay distinct from each
							// other.
							Dictionary<string, MetierMvt> tDicMetierMvt1 = new Dictionary<string, MetierMvt>();
							CreateTransfert(ContexteMetier, DicLignesDifferentes, ulog, DicActualisationMemoire2, Coef_Pa, Libelle, false, ListInstr, tDicMetierMvt1);
							foreach (var metiermvt in tDicMetierMvt1)
								DicMetierMvt.Add(metiermvt.Key + "-1", metiermvt.Value);
						}
						if (DicLignesInvers.Count > 0)
						{
							Dictionary<string, MetierMvt> tDicMetierMvt2 = new Dictionary<string, MetierMvt>();
							// Same rekeying for the second leg, replacing the emitter with the
							// depot, so "12-3-7" becomes "12-5-7".
							Dictionary<string, HashSet<long>> DicActualisationMemoire3 = new Dictionary<string, HashSet<long>>();
							foreach (var tBonCdes in DicActualisationMemoire)
							{
								string[] clelecode = tBonCdes.Key.Split('-');
								string clemagasin = string.Format("{0}-{1}", clelecode[1], clelecode[2]);
								if (dicSociete.ContainsKey(clemagasin))
								{
									string clelecode2 = string.Format("{0}-{1}-{2}", clelecode[0], dicSociete[clemagasin], clelecode[2]);
									if (!DicActualisationMemoire3.ContainsKey(clelecode2))
										DicActualisationMemoire3.Add(clelecode2, new HashSet<long>());
									foreach (long tBonCdes2 in tBonCdes.Value)
										if (!DicActualisationMemoire3[clelecode2].Contains(tBonCdes2))
											DicActualisationMemoire3[clelecode2].Add(tBonCdes2);
								}
								else
								{
									if (!DicActualisationMemoire3.ContainsKey(tBonCdes.Key))
										DicActualisationMemoire3.Add(tBonCdes.Key, new HashSet<long>());
									foreach (long tBonCdes2 in tBonCdes.Value)
									if (!DicActualisationMemoire3[tBonCdes.Key].Contains(tBonCdes2))
										DicActualisationMemoire3[tBonCdes.Key].Add(tBonCdes2);
								}
							}
							CreateTransfert(ContexteMetier, DicLignesInvers, ulog, DicActualisationMemoire3, Coef_Pa, Libelle, false, ListInstr, tDicMetierMvt2);
							foreach (var metiermvt in tDicMetierMvt2)
								DicMetierMvt.Add(metiermvt.Key + "-2", metiermvt.Value);
						}
					}
				}
				else
				{
					// Without Cde, a single movement carries every update under the empty key.
					// When its transaction closes, SetValideMvt is called with false.
					MetierMvt newMetierMvt = CreateMvt(ContexteMetier, TypeRealMvt.Aucune);
					DicMetierMvt.Add("", newMetierMvt);

					newMetierMvt.BeginTransation(ContexteMetier, true, true).InterContexteTransaction.EvCloture += (sender, e) =>
					{
						newMetierMvt.SetValideMvt(ContexteMetier, false);
					};

					// For each DicTypeM key with ids, every listed mvtmagasin gets maj 2 once
					// t_qt_cde minus t_qt_mvtcde minus t_qt_a is zero or less. For example, 10
					// ordered, 7 moved and 3 in qt_a gives 0, which qualifies.
					foreach (var kvp in DicTypeM)
					{
						if (kvp.Value.Count > 0)
						{
							string subKey = kvp.Key.ToString();
							if (!ListInsMvtMagasin.ContainsKey(subKey))
								ListInsMvtMagasin.Add(subKey, new Instructions());
							foreach (long noMvtMagasin in kvp.Value)
							{
								var insMajMvtMagasin = new InsUpdateConditionMagic("mvtmagasin",
									new Field[] { new Field("maj", 2) },
									"no_mvtmagasin = {0} AND (t_qt_cde - t_qt_mvtcde - t_qt_a) <= 0",
									new Field("no_mvtmagasin", noMvtMagasin)) { Erreur = false };
								ListInsMvtMagasin[subKey].Add(insMajMvtMagasin);
								if (!Cde)
								{
									// datevaleur becomes the later of t_dateoriginale and the
									// movement's earliest mvtdetdate date, falling back to its
									// current datevaleur when there is none.
									var etat = new Field("datevaleur", "GREATEST(COALESCE((SELECT min(dd.datevaleur) FROM mvtdetdate AS dd LEFT JOIN mvtdet AS d USING(no_mvtdet) LEFT JOIN mvtlig AS l USING(no_mvtlig) WHERE l.no_mvtmagasin = mvtmagasin.no_mvtmagasin), mvtmagasin.datevaleur), mvtmagasin.t_dateoriginale)") { IsNumeric = true };
									insMajMvtMagasin = new InsUpdateConditionMagic("mvtmagasin",
											new Field[] { etat },
											"no_mvtmagasin = {0}",
											new Field("no_mvtmagasin", noMvtMagasin)) { Erreur = false };
									ListInsMvtMagasin[subKey].Add(insMajMvtMagasin);
								}
							}
						}
					}

				}
				#endregion

				#region Sauvegarde
				try
				{
					// Extra caller instructions run first, through the first MetierMvt only. Its
					// JobTypes is restored afterwards, even if the save throws.
					if (ListInsPlus != null && ListInsPlus.Count > 0)
					{
						foreach (var kvpmetiermvt in DicMetierMvt)
						{
							RepCommon.Constantes.JobTypes oldJobTypes = kvpmetiermvt.Value.JobTypes;
							try
							{
								kvpmetiermvt.Value.SauvegardeParBlock(30, ListInsPlus);
							}
							finally
							{
								kvpmetiermvt.Value.JobTypes = oldJobTypes;
							}
							break;
						}
					}
					#region Actualisation des Marges suite à l'actualisation des lignes de bons
					// Queued store instructions also run only through the first MetierMvt. Each
					// store's list is passed with its key split on '-', and empty lists are
					// skipped.
					if (ListInstr.Count > 0)
					{
						foreach (var kvpmetiermvt in DicMetierMvt)
						{
							foreach (var kvp in ListInstr)
							{
								if (kvp.Value.Count > 0)
									kvpmetiermvt.Value.SauvegardeParBlock(30, kvp.Value,
										kvp.Key.Split('-'));
							}
							break;
						}
					}
					#endregion
					#region Mise à jour état du transfert
					// The mvtmagasin status updates run last, after ListInstr, through the same
					// first MetierMvt.
					if (ListInsMvtMagasin.Count > 0)
					{
						foreach (var kvpmetiermvt in DicMetierMvt)
						{
							foreach (var kvp in ListInsMvtMagasin)
							{
								if (kvp.Value.Count > 0)
									kvpmetiermvt.Value.SauvegardeParBlock(30, kvp.Value,
										kvp.Key.Split('-'));
							}
							break;
						}
					}
					#endregion
					// Every movement is committed only after all blocks have run. A
					// CancelException rolls them all back and ends quietly; any other error rolls
					// them back and propagates.
					foreach (var kvpmetiermvt in DicMetierMvt)
						kvpmetiermvt.Value.Commit();
				}
				catch (CancelException)
				{
					foreach (var kvpmetiermvt in DicMetierMvt)
						kvpmetiermvt.Value.RollBack();
				}
				catch
				{
					foreach (var kvpmetiermvt in DicMetierMvt)
						kvpmetiermvt.Value.RollBack();
					throw;
				}
				#endregion
			}
			catch (CancelException)
			{
				// The outer handlers apply the same rollback rule to failures before the save
				// section. An error rethrown by the inner handler also reaches them.
				foreach (var kvpmetiermvt in DicMetierMvt)
					kvpmetiermvt.Value.RollBack();
			}
			catch
			{
				foreach (var kvpmetiermvt in DicMetierMvt)
					kvpmetiermvt.Value.RollBack();
				throw;
			}
		}
	}
}
