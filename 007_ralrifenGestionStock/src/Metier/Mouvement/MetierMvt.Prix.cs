/*
 * Fills the price fields of movement detail lines, builds the price rows for transfers, and
 * imports transfer lines as grouped movements. SetPrix reads the store, linked store and subtype
 * from the detail's header (mvtdet.Parent.Parent), looks up the article and chooses, per subtype,
 * between GetPAHT, which copies a raw cost, and GetPCHT, which scales a cost by the header
 * coefficient and then rounds it or converts it between the two stores' currencies through
 * CalculPvE and CalculPrixCoef. GetPrixTra and GetPrixTras turn _ModeleEnCours's critmod rows into
 * MvtPrixTra entries for each store whose key exists in _DicMvtMagasin. ImportationTransfert
 * groups LigneTra lines into MetierMvt instances, fills their quantities, saves and commits them
 * all, and rolls all of them back on cancel or error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Filters;
using logger;
using LoadResources;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepMetier;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace norteRo.Metier.Mouvement
{
	public partial class MetierMvt : CMetier, IOptionOArondi
	{

		/// <summary>
		/// Writes no_article, pcf, paht and pvht or pvttc on one detail line. Each branch starts
		/// from the article of the header's own store, and some branches also read the article of
		/// the linked store.
		/// </summary>
		private void SetPrix(TClassTable mvtdet, MagicNumber MagicCritmod)
		{
			int ordre = (int)mvtdet["ordre"];
			long no_magasin = (long)mvtdet.Parent.Parent["no_magasin"];
			object no_magasinlien = mvtdet.Parent.Parent["no_magasinlien"];

			// A price counts as manual-overwritable unless its FixePc or FixePv flag is set on a
			// line that already exists. For example, an existing line with FixePv gives PvManuel
			// false, so its selling price is left untouched. On a new line (IsCreation) both flags
			// are ignored.
			SaisiePrix manuel = (SaisiePrix)mvtdet["manuel"];
			bool PaManuel = true;
			if ((manuel & SaisiePrix.FixePc) == SaisiePrix.FixePc && !mvtdet.IsCreation)
			{
				PaManuel = false;
			}
			bool PvManuel = true;
			if ((manuel & SaisiePrix.FixePv) == SaisiePrix.FixePv && !mvtdet.IsCreation)
			{
				PvManuel = false;
			}

			TClassTable Article = null;
			// In every branch, a found article supplies no_article and pcf (from pa_hc). The
			// branches differ only in which price fields they fill and which flags gate them.
			switch ((TypeUniversalMvt)mvtdet.Parent.Parent["soustype"])
			{
				case TypeUniversalMvt.CommandInterne:
				case TypeUniversalMvt.PrepaTra:
				case TypeUniversalMvt.EmissionTra:
				case TypeUniversalMvt.EmissionCorrectionAutoTra:
				{
					// These transfer and internal order subtypes fill paht and pvht
					// unconditionally, ignoring both manual flags.
					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
					{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						GetPAHT(Article, mvtdet, "paht");
						GetPCHT(Article, mvtdet, "pvht");
					}
				}
				break;

				case TypeUniversalMvt.CommandInterneVte:
				case TypeUniversalMvt.PrepaTraVte:
				{
					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
					{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						GetPAHT(Article, mvtdet, "paht");
						if (PvManuel)
						{
							GetPCHT(Article, mvtdet, "pvht");
						}
					}
				}
				break;

				case TypeUniversalMvt.EmissionVteTra:
				case TypeUniversalMvt.EmissionVteCdeTra:
				{
					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
					{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						GetPAHT(Article, mvtdet, "paht");
						// In this branch pvht is gated by PaManuel, while the previous branch
						// gates it by PvManuel.
						if (PaManuel)
						{
							GetPCHT(Article, mvtdet, "pvht");
						}
					}
				}
				break;

				case TypeUniversalMvt.EmissionRet:
				{
					// D'abord le prix du departement actuel puis du departement de reception

					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
					{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						GetPAHT(Article, mvtdet, "paht");
						// The cast requires the header's no_magasinlien to hold a long. The
						// selling price comes from the linked store's article with the Pamp policy
						// forced, whatever policy the header carries.
						TClassTable Article2 = GetArticle((long)no_magasinlien, MagicCritmod, ordre);
						if (Article2 != null)
							GetPCHT(Article2, mvtdet, "pvht", no_magasin, (long)no_magasinlien, PolitiquePrixCession.Pamp);
					}
				}
				break;

				case TypeUniversalMvt.ReceptionRet:
				{
					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
					{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						GetPAHT(Article, mvtdet, "paht");
						// Same as the return-emission branch, except that the linked store's price
						// is forced to the Pa policy.
						TClassTable Article2 = GetArticle((long)no_magasinlien, MagicCritmod, ordre);
						if (Article2 != null)
							GetPCHT(Article2, mvtdet, "pvht", no_magasin, (long)no_magasinlien, PolitiquePrixCession.Pa);
					}
				}
				break;

				// The own store's pva becomes pvttc. The linked store's article then supplies paht
				// through the header's cession policy, and SetPvModificationDepot may replace
				// pvttc with the linked store's pva.
				case TypeUniversalMvt.ReceptionTra:
				case TypeUniversalMvt.ReceptionCorrectionAutoTra:
				{
					// On commence par le magasin reception pour recup le prix de vente

					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
					{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						if (PvManuel)
						{
							mvtdet["pvttc"] = Article["pva"];
						}
					}
					// The linked article is looked up even when the own store has no article. In
					// that case paht can still be set while no_article stays unset.
					TClassTable ArticleLien = GetArticle((long)no_magasinlien, MagicCritmod, ordre);
					if (ArticleLien != null)
						{
						SetPvModificationDepot(mvtdet, ArticleLien, PvManuel, no_magasin, (long)no_magasinlien);
						GetPCHT(ArticleLien, mvtdet, "paht", no_magasin, (long)no_magasinlien);
					}
				}
				break;

				// Same as the transfer reception branch, but paht is recomputed only when PaManuel
				// is true.
				case TypeUniversalMvt.ReceptionAchTra:
				case TypeUniversalMvt.ReceptionAchCdeTra:
				{
					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
					{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						if (PvManuel)
						{
							mvtdet["pvttc"] = Article["pva"];
						}
					}
					TClassTable ArticleLien = GetArticle((long)no_magasinlien, MagicCritmod, ordre);
					if (ArticleLien != null)
					{
						SetPvModificationDepot(mvtdet, ArticleLien, PvManuel, no_magasin, (long)no_magasinlien);
						if (PaManuel)
						{
							GetPCHT(ArticleLien, mvtdet, "paht", no_magasin, (long)no_magasinlien);
						}
					}
				}
				break;

				// For quotes, customer orders and wholesale, pvttc is derived from a cost through
				// GetPCHT (cost times the header coefficient), not taken from the article's pva.
				case TypeUniversalMvt.Devis:
				case TypeUniversalMvt.CdeClient:
				case TypeUniversalMvt.VteEnGros:
				{
					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
					{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						GetPAHT(Article, mvtdet, "paht");
						if (PvManuel)
						{
							GetPCHT(Article, mvtdet, "pvttc");
						}
					}
				}
				break;
				
				case TypeUniversalMvt.Retrocession:
				{
					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
						{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						GetPAHT(Article, mvtdet, "paht");
						if (PvManuel)
						{
							GetPCHT(Article, mvtdet, "pvht");
						}
					}
				}
				break;

				// Any other subtype takes paht from GetPCHT, so the header coefficient applies,
				// and pvttc from the article's pva.
				default:
				{
					Article = GetArticle(no_magasin, MagicCritmod, ordre);
					if (Article != null)
					{
						mvtdet["no_article"] = Article["no_article"];
						mvtdet["pcf"] = Article["pa_hc"];
						GetPCHT(Article, mvtdet, "paht");
						if (PvManuel)
						{
							mvtdet["pvttc"] = Article["pva"];
						}
					}
				}
				break;
			}

			// For an article row still being created, no_article is also copied through the
			// SetChampDonnee/GetChampDonnee pair, on top of the indexer assignment made in the
			// switch.
			if (Article != null && Article.IsCreation)
			{
				mvtdet.SetChampDonnee("no_article", Article.GetChampDonnee("no_article"));
			}
		}

		/// <summary>
		/// Modifie prix vente depuis le depot lien
		/// </summary>
		/// <param name="MvtDet"></param>
		/// <param name="ArticleLien"></param>
		/// <param name="PvManuel"></param>
		/// <param name="No_Magasin"></param>
		/// <param name="No_MagasinLien"></param>
		private void SetPvModificationDepot(TClassTable MvtDet, TClassTable ArticleLien, bool PvManuel, long No_Magasin, long No_MagasinLien)
		{
			// All three conditions must hold: the price may be overwritten, the header policy is
			// PvDepot, and the current store treats the linked store as a depot in the linked
			// store's currency.
			if (PvManuel
				&& GetMvtEntPolitiquePrixBoutique() == PolitiquePrixBoutique.PvDepot
				&& _DicNomMagasins[No_Magasin].IsDepot(No_MagasinLien, _DicNomMagasins[No_MagasinLien].No_Monnaies))
			{
				// Clearing the bit before adding it makes the addition equal to setting it, so
				// nothing carries into other flags. For example, a value already holding FixePv
				// keeps exactly one FixePv.
				MvtDet["manuel"] = ((int)(MvtDet["manuel"]) & ~(int)SaisiePrix.FixePv) + (int)SaisiePrix.FixePv;
				MvtDet["pvttc"] = ArticleLien["pva"];
				return;
			}
			// Every other case clears FixePv, including when PvManuel is false. A later SetPrix
			// call on this line will therefore see the selling price as overwritable.
			MvtDet["manuel"] = (int)(MvtDet["manuel"]) & ~(int)SaisiePrix.FixePv;
		}

		/// <summary>
		/// A store argument left at 0 gives a currency of 0, so CalculPrixCoef only rounds. SetPrix
		/// passes its own store first and the linked store second, so No_MagasinLien here receives
		/// the current store.
		/// </summary>
		private void GetPCHT(TClassTable Article, TClassTable MvtDet, string Champ, long No_MagasinLien = 0, long No_Magasin = 0, PolitiquePrixCession ForcePolitiquePrixCession = PolitiquePrixCession.Aucune)
		{
			long No_MonnaiesLien = 0;
			long No_Monnaies = 0;
			if (No_MagasinLien != 0)
			{
				No_MonnaiesLien = _DicNomMagasins[No_MagasinLien].No_Monnaies;
			}
			if (No_Magasin != 0)
			{
				No_Monnaies = _DicNomMagasins[No_Magasin].No_Monnaies;
			}

			// Aucune means no forced policy, and the header's cession policy is used instead.
			if (ForcePolitiquePrixCession == PolitiquePrixCession.Aucune)
			{
				ForcePolitiquePrixCession = GetMvtMvtMagasinPolitiquePrixCession(MvtDet.Parent.Parent);
			}
			// The Pamp, Pcf and Pa policies always overwrite the field. The Manuel policies and
			// the default only fill a field that is still null, so a price typed in earlier
			// survives.
			switch (ForcePolitiquePrixCession)
			{
				case PolitiquePrixCession.Pamp:
					MvtDet[Champ] = CalculPvE((decimal)Article["pamp"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
					break;
				case PolitiquePrixCession.Pcf:
					MvtDet[Champ] = CalculPvE((decimal)Article["pa_hc"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
					break;
				case PolitiquePrixCession.Pa:
					MvtDet[Champ] = CalculPvE((decimal)Article["pa"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
					break;
				case PolitiquePrixCession.Tarification:
					// A tariff price is copied straight from the article's pv column, with no
					// coefficient, rounding or currency conversion. A line whose tarification is
					// Aucune throws an error.
					Tarification tarification = (Tarification)MvtDet["tarification"];
					if (tarification == Tarification.Aucune)
					{
						throw new UEG_Exception(0x010000A2, LoadPack.Translate("La tarification ne peut être de type aucune"));
					}
					MvtDet[Champ] = (decimal)Article[GetNomTarification(tarification)];
					break;
				case PolitiquePrixCession.ManuelPamp:
					if (MvtDet[Champ] == null)
					{
						MvtDet[Champ] = CalculPvE((decimal)Article["pamp"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
					}
					break;
				case PolitiquePrixCession.ManuelPa:
					if (MvtDet[Champ] == null)
					{
						MvtDet[Champ] = CalculPvE((decimal)Article["pa"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
					}
					break;
				case PolitiquePrixCession.ManuelPcf:
					if (MvtDet[Champ] == null)
					{
						MvtDet[Champ] = CalculPvE((decimal)Article["pa_hc"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
					}
					break;
				default:
					if (MvtDet[Champ] == null)
					{
						MvtDet[Champ] = CalculPvE((decimal)Article["pamp"], No_MonnaiesLien, No_Monnaies, MvtDet.Parent.Parent);
					}
					break;
			}
		}

		/// <summary>
		/// Scales the cost by the header's purchase coefficient before rounding or converting it.
		/// For example, a pamp of 10.00 with a coefficient of 1.2 gives 12.00.
		/// </summary>
		private decimal CalculPvE(decimal Valeur, long No_MonnaiesLien, long No_Monnaies, TClassTable MvtMagasin)
		{
			return CalculPrixCoef(Valeur * GetMvtMagasinCoefPa(MvtMagasin), No_MonnaiesLien, No_Monnaies);
		}

		private decimal CalculPrixCoef(decimal Valeur, long No_MonnaiesLien, long No_Monnaies)
		{
			// The local decimal setting applies unless a metric model is defined, in which case 4
			// decimals are forced.
			int TailleDecimal = _ParamsValues.LocalComportement.TailleDecimal;
			if (GetModeleUnite() != SystemeMetrique.NonDefinis)
			{
				TailleDecimal = 4;
			}

			// When either currency is missing or both are the same, the value is only rounded.
			// Math.Round on a decimal rounds midpoints to even, so 2.345 with 2 decimals gives
			// 2.34.
			if (No_Monnaies == 0 || No_MonnaiesLien == 0 || No_MonnaiesLien == No_Monnaies)
			{
				return Math.Round(Valeur, TailleDecimal);
			}
			// Otherwise the currency of the first store argument converts the value toward the
			// currency of the second, using the same decimal count.
			return _DicMonnaies[No_MonnaiesLien].ToConvert(Valeur, _DicMonnaies[No_Monnaies], TailleDecimal);
		}

		private string GetNomTarification(Tarification Tarification)
		{
			// Builds the article column name by offsetting 'a' by the enum value. A Tarification
			// value of 1 gives "pvb".
			return "pv" + ((char)('a' + (int)Tarification));
		}

		/// <summary>
		/// Unlike GetPCHT, this copies the cost with no coefficient, rounding or conversion. For
		/// any policy other than Pamp, Pcf or Pa, it only fills a field that is still null, using
		/// pamp.
		/// </summary>
		private void GetPAHT(TClassTable Article, TClassTable MvtDet, string Champ)
		{
			switch (GetMvtMvtMagasinPolitiquePrixCession(MvtDet.Parent.Parent))
			{
				case PolitiquePrixCession.Pamp:
					MvtDet[Champ] = (decimal)Article["pamp"];
					break;
				case PolitiquePrixCession.Pcf:
					MvtDet[Champ] = (decimal)Article["pa_hc"];
					break;
				case PolitiquePrixCession.Pa:
					MvtDet[Champ] = (decimal)Article["pa"];
					break;
				default:
					if (MvtDet[Champ] == null)
					{
						MvtDet[Champ] = (decimal)Article["pamp"];
					}
					break;
			}
		}

		public MvtPrixTra GetPrixTra(
							long NoMagasinEmetteur,
							long NoMagasinRecepteur,
							long No_Critmod
							)
		{
			// Returns null when no model is loaded or no saved critmod row (one not in creation)
			// has this number. The first matching row is used.
			if (_ModeleEnCours == null)
			{
				return null;
			}
			TClassTables tables = _ModeleEnCours.GetTables("critmod");
			TClassTable mvt = null;
			foreach (TClassTable mvt2 in tables)
			{
				if (!mvt2.IsCreation && (long)mvt2["no_critmod"] == No_Critmod)
				{
					mvt = mvt2;
					break;
				}
			}
			if (mvt == null)
			{
				return null;
			}

			return GetPrixTra(NoMagasinEmetteur, NoMagasinRecepteur, mvt);
		}

		public MvtPrixTra GetPrixTra(
							long NoMagasinEmetteur,
							long NoMagasinRecepteur,
							TClassTable Critmod
							)
		{

			// Queries a single receiving store and keeps only the first entry. When the critmod is
			// managed by size, that entry is the row for the first size.
			HashSet<long> Hashmag = new HashSet<long>();
			Hashmag.Add(NoMagasinRecepteur);
			List<MvtPrixTra> Prixtras = GetPrixTras(NoMagasinEmetteur, Hashmag, Critmod);
			if (Prixtras.Count > 0)
			{
				return Prixtras[0];
			}
			return null;
		}

		public List<MvtPrixTra> GetPrixTras(long NoMagasinEmetteur)
		{
			// Covers every store in _HashMagasin and every critmod of the model.
			return GetPrixTras(NoMagasinEmetteur, _HashMagasin);
		}

		private List<MvtPrixTra> GetPrixTras(
							long NoMagasinEmetteur,
							HashSet<long> HashMagasin,
							TClassTable Critmod = null
							)
		{
			// NoMagasinEmetteur2 becomes null for movement types with no emitting store. This
			// changes both the store key built below and whether the emitter is skipped.
			long? NoMagasinEmetteur2 = NoMagasinEmetteur;
			List<MvtPrixTra> PrixTras = new List<MvtPrixTra>();
			if (_ModeleEnCours == null)
			{
				return PrixTras;
			}
			TClassTables tables = _ModeleEnCours.GetTables("critmod");
			List<MvtTaille> Tailles = null;

			SensMvt senstra = SensMvt.Aucun;


			// Sets the direction used in the key and in each price row: Credit for supplier
			// receipts, adjustments and stock transfers, Debit for customer sales, and Aucun
			// otherwise. Types not listed keep Aucun and keep the emitter.
			switch (GetMvtEntTypeEntConfiguration())
			{
				case TypeRealMvt.ReceptionFournisseur:
				case TypeRealMvt.AjustementStock:
				{
					senstra = SensMvt.Credit;
					NoMagasinEmetteur2 = null;
				}
				break;
				case TypeRealMvt.Tarification:
				case TypeRealMvt.Etiquette:
				case TypeRealMvt.CommandeFournisseur:
				case TypeRealMvt.Devis:
				case TypeRealMvt.CommmandeClient:
				{
					senstra = SensMvt.Aucun;
					NoMagasinEmetteur2 = null;
				}
				break;
				case TypeRealMvt.CommandeInterne:
				{
					senstra = SensMvt.Aucun;
				}
				break;
				case TypeRealMvt.EmissionStock:
				case TypeRealMvt.ReceptionStock:
				{
					senstra = SensMvt.Credit;
				}
				break;
				case TypeRealMvt.VenteClient:
				{
					senstra = SensMvt.Debit;
					NoMagasinEmetteur2 = null;
				}
				break;
			}



			// bouclage sur les magasins

			foreach (long NoMagasin in HashMagasin)
			{
				string s = "";
				// Builds the _DicMvtMagasin key. For internal orders the emitter comes first. For
				// stock emission and reception the looped store comes first and the emitter third.
				// For all other types there is no emitter. The emitter store itself is skipped
				// whenever NoMagasinEmetteur2 is still set.
				switch (GetMvtEntTypeEntConfiguration())
				{
					case TypeRealMvt.CommandeInterne:
					{
						if (NoMagasinEmetteur2 != null && NoMagasinEmetteur == NoMagasin)
						{
							continue;
						}
						s = _CleMag(NoMagasinEmetteur, (int)senstra, NoMagasin);
					}
					break;

					case TypeRealMvt.EmissionStock:
					case TypeRealMvt.ReceptionStock:
					{
						if (NoMagasinEmetteur2 != null && NoMagasinEmetteur == NoMagasin)
						{
							continue;
						}
						s = _CleMag(NoMagasin, (int)senstra, NoMagasinEmetteur2);
					}
					break;
					default:
					{
						s = _CleMag(NoMagasin, (int)senstra, null);
					}
					break;
				}
				// A store yields no price rows unless a movement-store entry exists for its key.
				if (_DicMvtMagasin.ContainsKey(s))
				{
					foreach (TClassTable Ct in tables)
					{
						if (Critmod == null || Critmod.MagicNumber.Magic == Ct.MagicNumber.Magic)
						{
							// A critmod not managed by size (pm false) gives one row. One managed
							// by size gives one row per size with a non-blank label, and the sizes
							// are loaded once on first need.
							if (!(bool)Ct["pm"])
							{
								MvtPrixTra mvtprix = new MvtPrixTra(this, NoMagasin, NoMagasinEmetteur2, (int)senstra, Ct, null);
								PrixTras.Add(mvtprix);
							}
							else
							{
								if (Tailles == null)
								{
									Tailles = GetTailles();

								}
								foreach (MetierMvt.MvtTaille mt in Tailles)
								{
									if (mt.libTaille.Trim() != "")
									{
										MvtPrixTra mvtprix = new MvtPrixTra(this, NoMagasin, NoMagasinEmetteur2, (int)senstra, Ct, mt);
										PrixTras.Add(mvtprix);
									}
								}
							}
						}
					}
				}
			}
			return PrixTras;
		}

		#region Importation Transfert

		#region Importation Transfert Pure

		/// <summary>
		/// Scinde un mvt en plusieur bon en fonction de ligne emeteur/recepteur
		/// </summary>
		/// <param name="DicLignes"></param>
		/// <param name="DicMetierMvt"></param>
		/// <param name="Libelle"></param>
		/// <param name="Coef_Pa"></param>
		/// <param name="TypeUniversalMvt"></param>
		/// <param name="PolitiqueDeSaisie"></param>
		/// <param name="ListInsPlus"></param>
		/// <param name="ULog"></param>
		public static void ImportationTransfert(
				ContexteMetier ContexteMetier,
				Dictionary<string, LigneTra> DicLignes,
				Dictionary<string, MetierMvt> DicMetierMvt,
				string Libelle,
				decimal Coef_Pa,
				TypeUniversalMvt TypeUniversalMvt = TypeUniversalMvt.Aucun,
				PolitiqueDeSaisie PolitiqueDeSaisie = PolitiqueDeSaisie.Aucune,
                Instructions ListInsPlus = null,
				ULog ULog = null,
				bool ClotureAuto = true
				, bool AutoCoef = false)
		{
			// ULog2 is the logger captured by the closure handler registered below.
			ULog ULog2 = ULog;

			ContexteMetier.ProgressTraitment.Stats.ClearSteps();
			ContexteMetier.ProgressTraitment.Stats.AddStep(
				new ProgressStep(LoadPack.Translate("Pré-calcul du bon"),
				LoadPack.Translate("Préparation de la validation du bon"), true));

			ContexteMetier.ProgressTraitment.Stats.AddStep(
				new ProgressStep(LoadPack.Translate("Enregistrement des données dans la base"),
				LoadPack.Translate("Enregistre les données des bons dans la base.\nAucune donnée ne sera réellement enregistrée avant la fin de cette opération"),
				true));

			// Step 0 measures progress in source lines, so its total is the number of lines.
			ContexteMetier.ProgressTraitment.Stats.ChangeToStep(0, DicLignes.Count);
			try
			{
				foreach (LigneTra LigneTra in DicLignes.Values)
				{
					ContexteMetier.ProgressTraitment.CancelCheck();
					// Lines without any sizes are skipped and create no movement.
					if (LigneTra.Tailles.Count != 0)
					{
						// Lines that share a uniqueness key are added to the same MetierMvt. For
						// example, two lines with the same key produce one movement with two sets
						// of quantities.
						string CleUnicite = CalculCleUnicite(LigneTra);
						MetierMvt metiermvt = null;

						if (!DicMetierMvt.ContainsKey(CleUnicite))
						{
							// A TypeUniversalMvt argument other than Aucun overrides the type
							// carried by each line.
							metiermvt = CreateMvt(ContexteMetier, TypeUniversalMvt == TypeUniversalMvt.Aucun ? LigneTra.TypeUniversalMvt : TypeUniversalMvt);
							// Restricts the movement to exactly the line's emitting and receiving
							// stores.
							metiermvt.SetAllMagasins(false);
							metiermvt.SetMagasins(Convert.ToInt64(LigneTra.No_MagasinE), true);
							metiermvt.SetMagasins(Convert.ToInt64(LigneTra.No_MagasinR), true);
							metiermvt.SetMvtEntCoefPa(Coef_Pa);
							metiermvt.SetMvtEntDateValeur(LigneTra.DateTra);
							metiermvt.SetMvtEntNoCollection(Convert.ToInt64(LigneTra.No_Collection));
							metiermvt.SetMvtEntLibelle(Libelle);
							if (PolitiqueDeSaisie != PolitiqueDeSaisie.Aucune)
							{
								metiermvt.SetMvtEntPolitiqueDeSaisie(PolitiqueDeSaisie);
							}
							// A value of -1 in the line means the header's existing policy is
							// kept.
							if (LigneTra.PolitiquePrixCession != -1)
							{
								metiermvt.SetMvtEntPolitiquePrixCession((PolitiquePrixCession)LigneTra.PolitiquePrixCession, ContexteMetier);
							}
							if (LigneTra.PolitiquePrixBoutique != -1)
							{
								metiermvt.SetMvtEntPolitiquePrixBoutique((PolitiquePrixBoutique)LigneTra.PolitiquePrixBoutique);
							}
							MagicNumber No_MvtMagasinE, No_MvtMagasinR;
							// Creates the header pair for the two stores. The receiving header may
							// come back null and is then left untagged.
							metiermvt.AddEnteteTransfert(Convert.ToInt64(LigneTra.No_MagasinE), Convert.ToInt64(LigneTra.No_MagasinR), out No_MvtMagasinE, out No_MvtMagasinR);
							metiermvt.SetMvtMagasinsTag(No_MvtMagasinE, LigneTra.TagTra);
							if (No_MvtMagasinR != null)
							{
								metiermvt.SetMvtMagasinsTag(No_MvtMagasinR, LigneTra.TagTra);
							}

							// A true result ends the whole import at once, before this movement is
							// stored in DicMetierMvt and before any commit.
							if (ControlMetier(metiermvt, ULog2, DicMetierMvt, ContexteMetier))
							{
								return;
							}
							metiermvt.SetAutoCoefficient(AutoCoef);
							DicMetierMvt.Add(CleUnicite, metiermvt);
							// When the transaction closes and ClotureAuto is true, this single
							// movement is validated and its negative journal is written on its
							// own.
							metiermvt.BeginTransation(ContexteMetier, true, true).InterContexteTransaction.EvCloture += (sender, e) =>
							{
								if (ClotureAuto)
								{
									metiermvt.SetValideMvt(ContexteMetier, false);
									Dictionary<string, MetierMvt> DicMetierMvt2 = new Dictionary<string, MetierMvt>();
									DicMetierMvt2.Add("", metiermvt);
									EcritureJournalNegatif(ContexteMetier, true, DicMetierMvt2, ULog2);
								}
							};
						}
						else
						{
							metiermvt = DicMetierMvt[CleUnicite];
						}
						// The first line of a linked pair gives its partner this movement's magic
						// fields, but only while the partner's list is still empty.
						if (LigneTra.LienLigneTra != null && LigneTra.LienLigneTra.No_MvtMagasinsLien.Count == 0)
						{
							LigneTra.LienLigneTra.No_MvtMagasinsLien.AddRange(metiermvt.GetMvtMagasinsMagicField());
						}

						metiermvt.AddLien(LigneTra.No_MvtMagasinsLien);
						metiermvt.LoadCritMod(ContexteMetier, LigneTra.No_CritMod);

						// Quantities are set only when a request line exists for this store pair
						// and critmod.
						MetierMvt.MvtTransfert mvttra = metiermvt.GetTransfert(Convert.ToInt64(LigneTra.No_MagasinE), Convert.ToInt64(LigneTra.No_MagasinR), Convert.ToInt64(LigneTra.No_CritMod), MvtTransfert.TypeLigneAffiche.Demande);
						if (mvttra != null)
						{
							foreach (LigneTra.CTailles cTailles in LigneTra.Tailles.Values)
							{
								mvttra.SetQuantite(ContexteMetier, cTailles.Ordre, cTailles.Qte);
							}
							// Forces the header to be saved, runs the pre-save step, then blocks
							// saving until the later block save and commit.
							metiermvt._ForceSauveEntete = true;
							metiermvt.OnAvantSauvegarde(ContexteMetier);
							metiermvt.BlockSauvegarde();
						}
					}
				}
				try
				{
					if (ListInsPlus != null)
					{
						// Because of the break, only the first movement in dictionary order runs
						// the block save with ListInsPlus. Its JobTypes is restored even if that
						// save throws.
						foreach (KeyValuePair<string, MetierMvt> DM in DicMetierMvt)
						{
							JobTypes jobTypes = DM.Value.JobTypes;
							try
							{
								DM.Value.SauvegardeParBlock(30, ListInsPlus);
								break;
							}
							finally
							{
								DM.Value.JobTypes = jobTypes;
							}
						}
					}

					// Commits each movement separately, in dictionary order.
					foreach (KeyValuePair<string, MetierMvt> DM in DicMetierMvt)
					{
						DM.Value.Commit();
					}
				}
				catch (CancelException)
				{
					foreach (MetierMvt metiermvt in DicMetierMvt.Values)
					{
						metiermvt.RollBack();
					}
				}
				catch (Exception)
				{
					foreach (MetierMvt metiermvt in DicMetierMvt.Values)
					{
						metiermvt.RollBack();
					}
					throw;
				}
			}
			catch (CancelException)
			{
				foreach (MetierMvt metiermvt in DicMetierMvt.Values)
				{
					metiermvt.RollBack();
				}
			}
			catch (Exception)
			{
				foreach (MetierMvt metiermvt in DicMetierMvt.Values)
				{
					metiermvt.RollBack();
				}

				throw;

			}
		}

        #endregion Importation Transfert Pure


        /// <summary>
        /// Permet d'importer les transferts de création d'ajustement commande
        /// l'IMPORT soit être propre
        /// </summary>
        /// <param name="DicLignes"></param>
        /// <param name="DicMetierMvt"></param>
        /// <param name="Libelle"></param>
        /// <param name="Coef_Pa"></param>
        /// <param name="BonCdes"></param>
        /// <param name="Reliquat"></param>
        /// <param name="DicModeleErreur"></param>
        /// <param name="ListInsPlus"></param>
        public static void ImportationTransfertAJourCommande(
				ContexteMetier ContexteMetier,
				Dictionary<string, LigneTra> DicLignes,
				Dictionary<string, MetierMvt> DicMetierMvt,
				string Libelle,
				decimal Coef_Pa,
				List<long> BonCdes,
				bool Reliquat,
				bool Preparation,
				DateTime? DateValidite,
				Dictionary<string, RefErreur> DicModeleErreur,
				Instructions ListInsPlus = null,
				ULog ulog = null)
		{
			// Fills in the order-update settings for the shared import routine: the given
			// coefficient and Preparation flag, and true for the routine's order flag.
			ImportationTransfertAJourX(ContexteMetier, DicLignes, DicMetierMvt, Libelle, Coef_Pa, BonCdes, Reliquat, Preparation, DateValidite, ListInsPlus, ulog, true, DicModeleErreur);
		}

		/// <summary>
		/// Permet d'importer les transferts de création d'ajustement de transfert
		/// l'IMPORT soit être propre
		/// </summary>
		/// <param name="ContexteMetier"></param>
		/// <param name="DicLignes"></param>
		/// <param name="DicMetierMvt"></param>
		/// <param name="Libelle"></param>
		/// <param name="BonTra"></param>
		/// <param name="Reliquat"></param>
		/// <param name="DateValidite"></param>
		/// <param name="DicModeleErreur"></param>
		/// <param name="ListInsPlus"></param>
		/// <param name="ulog"></param>
		public static void ImportationTransfertAJourTransfert(
				ContexteMetier ContexteMetier,
				Dictionary<string, LigneTra> DicLignes,
				Dictionary<string, MetierMvt> DicMetierMvt,
				string Libelle,
				List<long> BonTra,
				bool Reliquat,
				DateTime? DateValidite,
				Dictionary<string, RefErreur> DicModeleErreur,
				Instructions ListInsPlus = null,
				ULog ulog = null)
		{
			// Fills in the transfer-update settings: a coefficient of -1, Preparation false, and
			// false for the routine's order flag.
			ImportationTransfertAJourX(ContexteMetier, DicLignes, DicMetierMvt, Libelle, -1, BonTra, Reliquat, false, DateValidite, ListInsPlus, ulog, false, DicModeleErreur);
		}

#endregion Importation Transfert
    }
}
