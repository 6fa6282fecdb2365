/*
 * Imports a file of goods received against supplier orders and turns it into reception slips.
 * Import handles one file line at a time. It resolves the store, the order and movement tags, the
 * article (by code or by model) and the collection, then adds the size, its prices and its
 * quantity to a LigneRec in _DicLignes. That entry is keyed by store, collection, model criterion,
 * delivery date and both tags. Init must run first to reset these dictionaries and load the
 * supplier. Fin either stops the run on counted errors or calls Enregistrement, which spreads each
 * size's quantity over open order lines and writes headers and lines per group of stores sharing
 * collection, date and tags.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using TemplateObjet;
using TemplateObjet.API;
using mellaNia.Common;
using GestionBase.ClassWrite;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using mellaNia.Utilitaire;

namespace mellaNia.Importateur
{
	/// <summary>
	/// Import des réceptions sur commande
	/// </summary>
	public class IRecCde : Extracteur
	{
		/// <summary>
		/// Reception lines built by Import, one per store, collection, model criterion, delivery
		/// date, order tag and movement tag; Enregistrement reads them and consumes their size
		/// quantities in place.
		/// </summary>
		Dictionary<string,LigneRec> _DicLignes;
		/// <summary>
		/// Tax lists cached under "store-tax group"; Enregistrement loads each key once and reads
		/// it again for every detail row of that store and group.
		/// </summary>
		Dictionary<string, LTaxes> _Taxes;
		/// <summary>
		/// Supplier copied onto every reception header; Init reads it from param_referencier.
		/// </summary>
		string _No_Fournisseur = "";
		string _No_Magasin = "";
		/// <summary>
		/// Default delivery date when the file has no delivery date field; its date part is also
		/// the date at which tax groups are loaded.
		/// </summary>
		DateTime _DateBon = DateTime.MinValue;
		/// <summary>
		/// Coefficient applied to the catalogue price when no real purchase price comes from the
		/// file or from the order; 1 leaves the price as is.
		/// </summary>
		decimal _Coef_Pa = 1;
		/// <summary>
		/// Costs copied onto every reception header.
		/// </summary>
		decimal _Frais;
		string _No_Marque = "";
		/// <summary>
		/// Builds the WHERE clause of the model lookup when the model search option is on.
		/// </summary>
		RModele _RModele;

		/// <summary>
		/// Cstr using files
		/// </summary>
		/// <param name="IExtracteur">Liste des fichiers à importer concernant cette importation</param>
		/// <param name="UserParams"></param>
		/// <param name="OptionImp"></param>
		/// <param name="No_Param_Referencier"></param>
		/// <param name="No_Collection"></param>
		/// <param name="No_Marque"></param>
		/// <param name="No_Magasin"></param>
		/// <param name="DateBon"></param>
		/// <param name="Coef_Pa"></param>
		/// <param name="Frais"></param>
		/// <param name="ForcerMonnaies"></param>
		/// <param name="No_Monnaies"></param>
		public IRecCde(IExtracteur IExtracteur, TemplateObjet.ParamsControl.IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, string No_Magasin, DateTime DateBon, decimal Coef_Pa, decimal Frais, bool ForcerMonnaies, string No_Monnaies) : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, ForcerMonnaies, No_Monnaies)
		{
			// These constructor values are defaults, used only when the matching file field is
			// inactive (store, collection via the base, date) or as header values (coefficient,
			// costs).
			_No_Magasin = No_Magasin;
			_DateBon = DateBon;
			_Coef_Pa = Coef_Pa;
			_Frais = Frais;
			_No_Marque = No_Marque;
			_RModele = new RModele(this, No_Marque);
		}

		/// <summary>
		/// Retour du type d'importation
		/// </summary>
		public override TImp TypeImport
		{
			get
			{
				return TImp.RecCde;
			}
		}

		/// <summary>
		/// Importation du fichier
		/// </summary>
		/// <param name="Source"></param>
		/// <param name="Cpt"></param>
		/// <param name="Ligne"></param>
		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			// Rounding rule applied only to file sale prices converted under ForcerMonnaies.
			TemplateObjet.ParamsControl.TypeParametre.Arrondi ArrondiPrix = (TemplateObjet.ParamsControl.TypeParametre.Arrondi)_InfoImportation[OptionImportion.TypeArrondi].Donnee;

			string Gencod;
			LigneRec LigneRec = new LigneRec();
			string WhereRef = "";
			string StringCollection = null;
			
			#region Decortication des gencods
			// The gencod is also the key of the size in LigneRec.Tailles, so a gencod seen twice
			// for the same entry is merged instead of added.
			Gencod = this.Gencod(Ligne, true);
			#endregion

			// Column descriptions of the store and collection codes; ALaBonneTaille fits the raw
			// file codes to these column sizes before lookup.
			InfoTable MagRef = IExtracteur.InfoTables.ReturnObject("ref_magasin");
			InfoTable CollRef = IExtracteur.InfoTables.ReturnObject("ref_collection");
			DescriptionChamp ChampsMagRef = MagRef.Champs.ReturnObject("code_magasin");
			DescriptionChamp ChampsCollRef = CollRef.Champs.ReturnObject("code_collection");
			#region Décorticage du magasin
			InfoChamp InfoMagasin = _InfoImportation[ChampDImportation.Magasin];
			if (InfoMagasin.Actif)
			{
				// With the option at 0 the code is resolved by _CalculNo against ref_magasin; on
				// failure the instructions already queued in _Instructions are sent to the
				// replicator and cleared before the line is dropped. Otherwise NoMagasin resolves
				// it, and an empty result drops the line with nothing sent.
				if ((int)_InfoImportation[OptionImportion.MagasinPolaris].TBool == 0)
				{
					LigneRec.No_Magasin = _CalculNo(Source, ALaBonneTaille(InfoMagasin.Champ, ChampsMagRef), _ErrMagasin, _RMagasin, ref _OpenMagasin, ref LigneRec.Magasin, "ref_magasin", "code_magasin", LoadResources.LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref WhereRef, null);
					if (LigneRec.No_Magasin == "")
					{
                        IExtracteur.SendToReplicateur(Source, _Instructions);
						_Instructions.Clear();
						return;
					}
				}
				else
				{
					LigneRec.No_Magasin = NoMagasin(Source, ALaBonneTaille(InfoMagasin.Champ,ChampsMagRef));
					if (LigneRec.No_Magasin == "")
                    {
						return;
                    }
				}
			}
			else
			{
				// No store field: every line goes to the store given to the constructor.
				LigneRec.No_Magasin = _No_Magasin;
			}
			#endregion
			#region Liaison avec les codes mvts et cdes dans le fichier
			// Tags are lowercased and fitted to the tag column size of entcde or entmvt; with the
			// TagCle option they go through Ean13.CalculEan. They become part of every grouping
			// key, and the order tag is later matched against entcde.tag.
			InfoChamp TagCde = _InfoImportation[ChampDImportation.EnteteCde];
			if (TagCde.Actif)
			{
				DescriptionChamp DescriptionTag = IExtracteur.InfoTables.ReturnObject("entcde").Champs.ReturnObject("tag");
				LigneRec.TagCde = ALaBonneTaille(TagCde.Champ.ToLower(), DescriptionTag);
				if (_InfoImportation[OptionImportion.TagCle].TBool == TBool.True)
					LigneRec.TagCde = TemplateObjet.API.Ean13.CalculEan(LigneRec.TagCde);
			}

			InfoChamp TagMvt = _InfoImportation[ChampDImportation.EnteteMvt];
			if (TagMvt.Actif)
			{
				DescriptionChamp DescriptionMvt = IExtracteur.InfoTables.ReturnObject("entmvt").Champs.ReturnObject("tag");
				LigneRec.TagMvt = ALaBonneTaille(TagMvt.Champ.ToLower(), DescriptionMvt);
				if (_InfoImportation[OptionImportion.TagCle].TBool == TBool.True)
					LigneRec.TagMvt = TemplateObjet.API.Ean13.CalculEan(LigneRec.TagMvt);
			}

			string SqlGencod = "";

			#endregion
			#region Acquisition du code modèle
			//si modèle on passe par ref_modelegencode dans le cas ou il existe des un ou plusieurs articles externes;
			if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
			{
				SqlGencod = String.Format("SELECT a.no_critmod, a.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm" +
											" FROM article AS a" +
											" LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod)" +
											" LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele)" +
											" LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille)" +
											" LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1)" +
											" LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2)" +
											" LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3)" +
											" LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4)" +
											" WHERE a.no_magasin = '{0}' AND {1}", LigneRec.No_Magasin, _RModele.RetourWhere(Source, Cpt, Ligne, ref Gencod, false));
			}
			else
			{
                SqlGencod = String.Format("SELECT cc.no_critmod, cc.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm" +
											" FROM code AS c" +
											" LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code)" +
											" LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = '{0}')" +
											" LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod)" +
											" LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele)" +
											" WHERE c.code = '{1}' AND {2}", LigneRec.No_Magasin, Gencod.Replace("'", "''"), ConditionCode.RetourWhereArticle("c"));
			}
			// The callback keeps only the last row read. When no row is found the line is reported
			// with the part of the gencod before the first '-' and skipped.
			SQLDirectReader ReadGencode = new SQLDirectReader(_IExtracteur.SqlConnection, SqlGencod);
			ReadGencode.DatasTraitment += readGencode_DatasTraitment;
			ReadGencode.Execute(Source);
			if (ReadGencode.ContextReturnData == null)
			{
				MessageErr(LoadResources.LoadPack.StringFormat("Le code ou le modèle ({0}) n'existe pas dans la base", Gencod.Split('-')[0]));
				return;
			}
			// Slots as filled by readGencode_DatasTraitment: 0 critmod, 1 size label, 2 article
			// ("" when none in this store), 3 tax group, 4 catalogue purchase price, 5 sale price,
			// 6 pm flag.
			object[] ContextReturn = (object[])ReadGencode.ContextReturnDatas;
			LigneRec.No_CritMod = (string)ContextReturn[0];
			LigneRec.No_Groupe_Taxe = (string)ContextReturn[3];
			LigneRec.Pm = (bool)ContextReturn[6];
			#endregion
			#region Décorticage de la collection
			// Collection is resolved like the store, with its own WHERE accumulator; without the
			// field the constructor collection is used.
			InfoChamp CodeCollection = _InfoImportation[ChampDImportation.Collection];
			if (CodeCollection.Actif)
			{
				LigneRec.No_Collection = _CalculNo(Source, ALaBonneTaille(CodeCollection.Champ, ChampsCollRef ), _ErrCollection, _RCollection, ref _OpenCollection, ref LigneRec.Collection, "ref_collection", "code_collection", LoadResources.LoadPack.Translate("Le code collection ({0}) n'est pas défini"), ref StringCollection, null);
			}
			else
			{
				LigneRec.No_Collection = _No_Collection;
			}
            #endregion
            #region Date de livraison
            // A date that fails to parse is reported, and DateLiv keeps DateTime.MinValue, so the
            // line is still grouped under that date.
            InfoChamp DateLiv = _InfoImportation[ChampDImportation.DateLiv];
            if (DateLiv.Actif)
            {
                try
                {
                    LigneRec.DateLiv = DeFormatDate(DateLiv.Champ, OptionImportion.TypeDate);
                }
                catch
                {
                    MessageErr(LoadResources.LoadPack.StringFormat("Erreur de format de date ({0})", DateLiv.Champ));
                }

            }
            else
            {
                LigneRec.DateLiv = _DateBon;
            }
            #endregion
            // Grouping key: file lines of one model criterion in the same store, collection, date
            // and tags share one LigneRec. For example, sizes S and M of the same criterion with
            // the same tags give one entry holding two sizes.
            string Key = string.Format("'{0}-{1}-{2}-{3:d}-{4}-{5}", LigneRec.No_Magasin, LigneRec.No_Collection, LigneRec.No_CritMod, LigneRec.DateLiv, LigneRec.TagCde, LigneRec.TagMvt);
            #region Mise en stock de la ligne
            if (!_DicLignes.ContainsKey(Key))
			{
				_DicLignes.Add(Key, LigneRec);
			}
			else
			{
				// On an existing key the stored entry is used and the one built for this line is
				// dropped; the key fields match, so only its tax group and pm flag from the first
				// line survive.
				LigneRec = _DicLignes[Key];
			}
            #endregion
            #region Ajout de la taille
            // A new gencod creates a size; a repeated one only adds quantity (else branch).
            if (!LigneRec.Tailles.ContainsKey(Gencod))
			{
				structureTaille st = new structureTaille();
				st.No_Article = (string)ContextReturn[2];
				st.No_LibTaille = (string)ContextReturn[1];
                
                // File PA sets catalogue and real prices and their file copies. Otherwise a
                // non-zero database price is used when the article exists in the store. The file
                // copies are only set from the file, so they stay 0 when database prices are used.
                InfoChamp LePrix = _InfoImportation[ChampDImportation.PA];
				if (LePrix.Actif)
				{
					st.PCF = LePrix.ChampNumeric;
					st.PCFfile = LePrix.ChampNumeric;
					st.PA_Reel = LePrix.ChampNumeric;
					st.PA_Reelfile = LePrix.ChampNumeric;
				}
				else
				{
					// A code with no article in this store gives no database price, so an error is
					// counted and the price stays 0 unless the file supplies it.
					if (st.No_Article != "")
					{
						if ((decimal)ContextReturn[4] != 0)
						{
							st.PCF = (decimal)ContextReturn[4];
							st.PA_Reel = (decimal)ContextReturn[4];
						}
                    }
                    else
					{
						MessageErr(LoadResources.LoadPack.StringFormat("Il n'a pas de prix d'achat catalogue dans le magasin {0} pour le gencod({0})", Gencod, LigneRec.No_Magasin));
					}
				}
				// A file real price overrides only the real price, after PA may already have set
				// it.
				InfoChamp LePrixreel = _InfoImportation[ChampDImportation.PA_Reel];
				if (LePrixreel.Actif)
				{
					st.PA_Reel = LePrixreel.ChampNumeric;
					st.PA_Reelfile = LePrixreel.ChampNumeric;
				}
				else
				{
					if (st.No_Article != "")
					{
						if ((decimal)ContextReturn[4] != 0)
						{
							st.PA_Reel = (decimal)ContextReturn[4];
						}
					}
					else
					{
						MessageErr(LoadResources.LoadPack.StringFormat("Il n'a pas de prix d'achat réel dans le magasin {0} pour le gencod({0})", Gencod, LigneRec.No_Magasin));
					}
				}
				InfoChamp LePv = _InfoImportation[ChampDImportation.PV];
				if (LePv.Actif)
				{
					st.Pv = LePv.ChampNumeric;
					st.Pvfile = LePv.ChampNumeric;
				}
				else
				{
					if (st.No_Article != "")
					{
						if ((decimal)ContextReturn[5] != 0)
						{
							st.Pv = (decimal)ContextReturn[5];
						}
                    }
                    else
					{
						MessageErr(LoadResources.LoadPack.StringFormat("Il n'a pas de prix de vente dans le magasin {0} pour le gencod({0})", Gencod, LigneRec.No_Magasin));
					}
				}
				// With TypeDePrix the file gives prices in hundredths, e.g. 1250 read becomes
				// 12.50. Only file values are divided. When PA is active, PA_Reel is divided in
				// that branch alone, so a value from the PA_Reel field is divided once.
				if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
				{
					if (LePrix.Actif)
					{
						st.PCF = st.PCF / 100;
						st.PCFfile = st.PCFfile / 100;
						st.PA_Reel = st.PA_Reel / 100;
						st.PA_Reelfile = st.PA_Reelfile / 100;
					}
					else if (LePrixreel.Actif)
					{
						st.PA_Reel = st.PA_Reel / 100;
						st.PA_Reelfile = st.PA_Reelfile / 100;
					}
					if (LePv.Actif)
					{
						st.Pv = st.Pv / 100;
						st.Pvfile = st.Pvfile / 100;
					}
				}
				// File prices are converted from _Monnaies into the store's currency to
				// TailleDecimal decimals; the sale price is then rounded by ArrondiPrix. The file
				// copies keep the unconverted amounts, which Enregistrement writes as
				// second-currency prices.
				if (_ForcerMonnaies == true)
				{
					LMonnaies LeMono = RetourMonnaiesMagasin(LigneRec.No_Magasin, Source);
					if (LePrix.Actif)
					{
						st.PCF = LeMono.ToConvert(st.PCF, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
						st.PA_Reel = LeMono.ToConvert(st.PA_Reel, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
					}
					else if (LePrixreel.Actif)
					{
						st.PA_Reel = LeMono.ToConvert(st.PA_Reel, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
					}
					if (LePv.Actif)
					{
						st.Pv = ArrondiPrix.Round(LeMono.ToConvert(st.Pv, _Monnaies, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
					}
				}
				// Without a quantity field Qte stays 0, so the size is never stored. A size with
				// quantity 0 or less is only reported through Message and not kept, so a later
				// line with the same gencod is handled as new.
				InfoChamp LaQte = _InfoImportation[ChampDImportation.Qte];
				if (LaQte.Actif)
				{
					st.Qte = LaQte.ChampInt;
				}
				if (st.Qte > 0)
				{
					LigneRec.Tailles.Add(Gencod, st);
				}
				else
				{
					_IExtracteur.Message(LoadResources.LoadPack.StringFormat("Il n'a pas de quantité pour le gencod ({0})", Gencod));
				}
			}
			else
			{
				// Repeated gencod: its quantity is added to the stored size, which keeps the
				// prices of its first occurrence, and an error is counted.
				InfoChamp LaQte = _InfoImportation[ChampDImportation.Qte];
				if (LaQte.Actif)
				{
					LigneRec.Tailles[Gencod].Qte = LigneRec.Tailles[Gencod].Qte + LaQte.ChampInt;
				}
				MessageErr(LoadResources.LoadPack.StringFormat("Seconde entrée pour le gencod ({0})", Gencod));
			}
			#endregion
		}

		/// <summary>
		/// Starts from null and lets each row overwrite the result, so the last row wins. A null
		/// article number means no article in this store: the article stays "", both prices 0 and
		/// pm false. The sale price is read only when not null.
		/// </summary>
		void readGencode_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			Reader.ContextReturnData = null;
			while (SqlDataResult.DataReader.Read())
			{
				Reader.CancelCheck();
				string CodeCritmod = SqlDataResult.DataReader.GetString(0);
				string CodeLibtaille = SqlDataResult.DataReader.GetString(1);
				string Groupet = SqlDataResult.DataReader.GetString(3);
				string CodeArticle = "";
				decimal oui = 0M;
				decimal non = 0M;
				bool Multi = false;
				if (!SqlDataResult.DataReader.IsDBNull(2))
				{
					CodeArticle = SqlDataResult.DataReader.GetString(2);
					oui = SqlDataResult.DataReader.GetDecimal(4);
					Multi = SqlDataResult.DataReader.GetBoolean(6);
					if (!SqlDataResult.DataReader.IsDBNull(5))
					{
						non = SqlDataResult.DataReader.GetDecimal(5);
					}
				}
				Reader.ContextReturnData = new object[] { CodeCritmod, CodeLibtaille, CodeArticle, Groupet, oui, non, Multi };
			}
		}

		/// <summary>
		/// Traitement préalable à l'import
		/// </summary>
		/// <param name="Source"></param>
		protected override void Init(ProgressTraitment Source)
		{
			// Progress shows a single step for reading the file.
			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Importation des réceptions sur commandes"), LoadResources.LoadPack.Translate("Traitement du fichier"), false));
			Source.Stats.Invalidate();
			_IExtracteur.Message(LoadResources.LoadPack.Translate("Traitement des réceptions sur commandes"));
			// New dictionaries on every run; Import fills them, so Init must be called before
			// Import.
			_DicLignes = new Dictionary<string, LigneRec>();
			_Taxes = new Dictionary<string, LTaxes>();
			// Supplier of the referencing parameters, set later on each header.
			_No_Fournisseur = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format("SELECT no_fournisseur FROM param_referencier WHERE no_param_referencier = '{0}'", _No_Param_Referencier));
		}

		/// <summary>
		/// Traitement postérieur à l'import
		/// </summary>
		/// <param name="Source"></param>
		protected override void Fin(ProgressTraitment Source)
		{
			// Any counted error ends the chain through _ToBeContinue and nothing is saved. Without
			// errors, saving happens here only in graphical mode.
			if (CptError != 0)
			{
				_ToBeContinue = false;
			}
			else
			{
				if (this._IExtracteur.Graphique)
				{
					Enregistrement(Source);	
				}
			}
		}

		/// <summary>
		/// Fonction d'enregistrement à la fin de l'importation
		/// </summary>
		/// <param name="Source"></param>
		public override void Enregistrement(ProgressTraitment Source)
		{
			// Counts reception lines handled in the first pass; it becomes the progress total of
			// the writing step.
			int NbBon = 0;
			InfoChamp InfoMagasin = _InfoImportation[ChampDImportation.Magasin];
			InfoChamp InfoCollection = _InfoImportation[ChampDImportation.Collection];
			// DicMvt holds one header per store, collection, date and tags. DicMultiMvt groups
			// those headers across stores by collection, date and tags, and each group is written
			// together. DicLigmvt lists the lines of each header. DicMultiLigmvt lists lines per
			// group key, then per criterion, collection, order line, date and tags.
			Dictionary<string, REntMvt> DicMvt = new Dictionary<string, REntMvt>();
			Dictionary<string, List<REntMvt>> DicMultiMvt = new Dictionary<string, List<REntMvt>>();
			Dictionary<REntMvt, List<RLigMvt>> DicLigmvt = new Dictionary<REntMvt, List<RLigMvt>>();
			Dictionary<string, Dictionary<string, List<RLigMvt>>> DicMultiLigmvt = new Dictionary<string, Dictionary<string, List<RLigMvt>>>();

			DescriptionChamp DescrLibelle = IExtracteur.InfoTables.ReturnObject("entmvt").Champs.ReturnObject("libelle");
			DescriptionChamp DescrTagCode = IExtracteur.InfoTables.ReturnObject("entcde").Champs.ReturnObject("tag");

			#region Classe intermédiaire ligne receptions -> bons de receptions
			InfoChamp InfoPaReel = _InfoImportation[ChampDImportation.PA_Reel];
			InfoChamp InfoPa = _InfoImportation[ChampDImportation.PA];
			InfoChamp InfoPv = _InfoImportation[ChampDImportation.PV];
			#endregion
			#region Calcul du prix d'achat
			// First pass only builds objects and runs reads; the returns below leave nothing of
			// this save written.
			foreach (LigneRec LigneRmarker in _DicLignes.Values)
			{
				if (LigneRmarker.Tailles.Count != 0)
				{
					#region Controle taille réel acces à la base en peu de temps
					// A store number rejected by _AModifier is resolved again from the raw code;
					// if it still fails the whole save stops.
					if (_AModifier(LigneRmarker.No_Magasin) == false &&
						InfoMagasin.Actif == true)
					{
						LigneRmarker.No_Magasin = NoMagasin(Source, LigneRmarker.Magasin.Replace("'", "''"));
						if (_AModifier(LigneRmarker.No_Magasin) == false)
						{
							MessageErr(LoadResources.LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini, le fichier est ignoré", LigneRmarker.Magasin.ToUpper()));
							return;
						}
					}
					if (_AModifier(LigneRmarker.No_Collection) == false &&
						InfoCollection.Actif == true)
					{
						LigneRmarker.No_Collection = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RCollection, LigneRmarker.Collection.Replace("'", "''"), _No_Param_Referencier));
						if (_AModifier(LigneRmarker.No_Collection) == false)
						{
							MessageErr(LoadResources.LoadPack.StringFormat("Le code collection ({0}) n'est pas défini, le fichier est ignoré", LigneRmarker.Collection.ToUpper()));
							return;
						}
					}
					#endregion
					#region Taxes
					string Key;
					
					// Tax lists are loaded once per store and tax group at the date of _DateBon. A
					// group that loads as null is not cached, and the detail rows later index
					// _Taxes by this same key.
					Key = String.Format("{0}-{1}", LigneRmarker.No_Magasin, LigneRmarker.No_Groupe_Taxe);
					if (_Taxes.ContainsKey(Key) == false)
					{
						LGroupe_Taxe LeGroupeTaxe = null;
						SQLDirectReader ReadTaxe = new SQLDirectReader(_IExtracteur.SqlConnection);
						ReadTaxe.RawTraitement += delegate(SQLDirectReader Reader)
						{
							LeGroupeTaxe = LGroupe_Taxe.CreateOnGroupe_Taxe(LigneRmarker.No_Groupe_Taxe, _DateBon.Date, LigneRmarker.No_Magasin, Reader);
						};
						ReadTaxe.Execute(Source);
						if (LeGroupeTaxe != null)
						{
							_Taxes.Add(Key, LeGroupeTaxe.Taxes);
						}
					}
					#endregion
					#region Entete réception -> REntMvt
					// The order tag is fitted again before it enters header keys, group keys and
					// the entcde lookup. The group key rebuilt from the header's TagCde when
					// writing must match these.
					LigneRmarker.TagCde = ALaBonneTaille(LigneRmarker.TagCde, DescrTagCode);
					// The header key leaves out the model criterion, so several criteria of one
					// store, collection, date and tags share one header.
					Key = String.Format("{0}-{1}-{2:d}-{3}-{4}", LigneRmarker.No_Magasin, LigneRmarker.No_Collection, LigneRmarker.DateLiv, LigneRmarker.TagCde, LigneRmarker.TagMvt);
					REntMvt LeMvt = null;
					#region Entete définitive
					if (DicMvt.ContainsKey(Key) == false)
					{
						LeMvt = new REntMvt();
						// A file real price is already final, so the header coefficient is 1;
						// otherwise _Coef_Pa is carried.
						if (InfoPaReel.Actif == false)
							LeMvt.Coef_Pa = _Coef_Pa;
						else
							LeMvt.Coef_Pa = 1;
						LeMvt.Date_Ent = LigneRmarker.DateLiv;
						LeMvt.Flag_Type = TypeMvt.Reception;
						LeMvt.No_Collection = LigneRmarker.No_Collection;
						LeMvt.No_Fournisseur = _No_Fournisseur;
						LeMvt.No_Magasin = LigneRmarker.No_Magasin;
						LeMvt.Frais = _Frais;
						LeMvt.Libelle = ALaBonneTaille(LoadResources.LoadPack.StringFormat("Importation du fichier {0}", (new FileInfo(_FileName)).Name), DescrLibelle);
						// Headers are written with MAJ -1; the last instruction batch of each
						// group sets maj to 2.
						LeMvt.MAJ = -1;
						LeMvt.TagMvt = LigneRmarker.TagMvt;
						// Double currency: Parite is the value of one unit of _Monnaies in the
						// store's currency.
						if (_ForcerMonnaies == true)
						{
							LeMvt.No_Double_Monnaie = _Monnaies.No_Interne;
							LMonnaies LeMono = RetourMonnaiesMagasin(LeMvt.No_Magasin, Source);
							LeMvt.Multi = true;
							LeMvt.Parite = LeMono.ToConvert(1, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
						}
						#region Detection entcde
                        LeMvt.TagCde = LigneRmarker.TagCde;
                        // Order header lookup by tag. When the tag exists in several stores, the
                        // row of this line's store wins and ends the read; otherwise the last row
                        // read is kept, and "%nil%" means no order was found.
                        if (LigneRmarker.TagCde != "")
						{
							#region Verification de l'entete (si elle est dans plusieurs magasins, tu prends le bon).
							LigneRmarker.TagCde = ALaBonneTaille(LigneRmarker.TagCde, DescrTagCode);
							SQLDirectReader ReadNoCde = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT no_entcde, no_magasin FROM entcde WHERE tag = '{0}'", LigneRmarker.TagCde.Replace("'", "''")));
							ReadNoCde.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
							{
								string MagasinCherche = LigneRmarker.No_Magasin;
								string Result = "%nil%";
								while (SqlDataResult.DataReader.Read())
								{
									Reader.CancelCheck();
									Result = SqlDataResult.DataReader.GetString(0);
									if (MagasinCherche == SqlDataResult.DataReader.GetString(1))
										break;
								}
								LeMvt.No_Entcde = Result;
							};
							ReadNoCde.Execute(Source);
							#endregion
						}
						#endregion
						DicMvt.Add(Key, LeMvt);
						// Group key: the header key without the store, so headers of different
						// stores with the same collection, date and tags go into one written
						// group. Its format must match the keys used in DicMultiLigmvt and keyBon.
						Key = String.Format("{0}-{1:d}-{2}-{3}", LigneRmarker.No_Collection, LigneRmarker.DateLiv, LigneRmarker.TagCde, LigneRmarker.TagMvt);
						if (DicMultiMvt.ContainsKey(Key) == false)
						{
							List<REntMvt> ListEntMvt = new List<REntMvt>();
							ListEntMvt.Add(LeMvt);
							DicMultiMvt.Add(Key, ListEntMvt);
						}
						else
						{
							DicMultiMvt[Key].Add(LeMvt);
						}
					}
					else
					{
						LeMvt = DicMvt[Key];
					}
					#endregion
					NbBon++;
					#region Recherche de toutes les lignes cdes
                    // Order lines of this criterion in delivery date order, so the earliest are
                    // filled first. With no order or no matching line, a single "%nil%" entry
                    // gives one pass that takes all quantities without an order link.
                    List<string> ListLigCde = new List<string>();
					if (LeMvt.No_Entcde != "%nil%")
					{
						SQLDirectReader ReadNoCde = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT l.no_ligcde, l.date_liv FROM ligcde AS l WHERE l.no_entcde = '{0}' AND l.no_critmod = '{1}' ORDER BY l.date_liv", 
							LeMvt.No_Entcde, LigneRmarker.No_CritMod));
						ReadNoCde.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
						{
							while (SqlDataResult.DataReader.Read())
							{
								Reader.CancelCheck();
								ListLigCde.Add(SqlDataResult.DataReader.GetString(0));
							}
						};
						ReadNoCde.Execute(Source);
                    }
                    if (ListLigCde.Count == 0)
                    {
						ListLigCde.Add("%nil%");
                    }
					#endregion
					int LigCdeCpt = 0;
					foreach (string LigCde in ListLigCde)
					{
						LigCdeCpt++;
						RLigMvt LigMvt = new RLigMvt();
						LigMvt.PM = LigneRmarker.Pm;
						LigMvt.No_Critmod = LigneRmarker.No_CritMod;
						LigMvt.No_Ligcde = LigCde;
						Dictionary<string, CdeArt> dicArt = new Dictionary<string, CdeArt>();
						if (LigCde != "%nil%")
						{
							// Open quantity per size is ordered minus delivered minus cancelled,
							// read with the order line prices. dicArt is keyed by size, so an
							// order line must hold at most one detcde row per size; a second one
							// makes Add throw.
							SQLDirectReader ReadLigCde = new SQLDirectReader(_IExtracteur.SqlConnection, string.Format("SELECT d.qt_cde - d.qt_liv - d.qt_ann, a.no_libtaille, d.no_detcde, d.pa_hc, d.pa, d.pv FROM detcde AS d LEFT JOIN article AS a ON(a.no_article = d.no_article) WHERE d.no_ligcde = '{0}'", LigCde));
							ReadLigCde.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
							{
								while (SqlDataResult.DataReader.Read())
								{
									Reader.CancelCheck();
									CdeArt ArtInfo = new CdeArt();
									ArtInfo.Qte = SqlDataResult.DataReader.GetInt32(0);
									ArtInfo.No_LibTaille = SqlDataResult.DataReader.GetString(1);
									ArtInfo.No_DetCde = SqlDataResult.DataReader.GetString(2);
									ArtInfo.PA_HC = SqlDataResult.DataReader.GetDecimal(3);
									ArtInfo.PA = SqlDataResult.DataReader.GetDecimal(4);
									ArtInfo.PV = SqlDataResult.DataReader.GetDecimal(5);
									dicArt.Add(ArtInfo.No_LibTaille, ArtInfo);
								}
							};
							ReadLigCde.Execute(Source);
						}
						
						string KeyTaxes = String.Format("{0}-{1}", LigneRmarker.No_Magasin, LigneRmarker.No_Groupe_Taxe);

						#region Ligne de reception par article aux couleur possedant la même liaison de cde
						// Rebuilt for each order line. Its key includes the size label, so two
						// gencods with the same size fall into one detail row.
						Dictionary<string, RDetMvt> DicDetailMvm = new Dictionary<string, RDetMvt>();
						foreach (structureTaille LigneRmarkerStructTaille in LigneRmarker.Tailles.Values)
						{
                            // Qte is consumed in place across the passes over order lines; sizes
                            // already used up are skipped.
                            if (LigneRmarkerStructTaille.Qte > 0)
                            {
								#region Récupération des qtés de ligne de commandes

								CdeArt ArtValue = null;
								if (dicArt.ContainsKey(LigneRmarkerStructTaille.No_LibTaille) == true)
								{
									ArtValue = dicArt[LigneRmarkerStructTaille.No_LibTaille];
								}
								#endregion
								#region Création d'un index à partir des lignes de réceptions
								Key = String.Format("{0}-{1}-{2}-{3:d}-{4}-{5}-{6}", LigneRmarker.No_CritMod, LigneRmarker.No_Collection, LigCde, LigneRmarker.DateLiv, LigneRmarker.TagCde, LigneRmarkerStructTaille.No_LibTaille, LigneRmarker.TagMvt);
								// Allocation rule, repeated in three places. On the last order
								// line the size takes all its remaining quantity. Otherwise it
								// takes the smaller of remaining and open quantity. With no detcde
								// row for the size it takes nothing and keeps its quantity for
								// later lines. Example: 10 received, open 4, 3, 5 gives 4, 3, then
								// 3 on the last line.
								if (DicDetailMvm.ContainsKey(Key) == true)
								{
									if (LigCdeCpt == ListLigCde.Count)//la derniere ligne prend tout le reste
									{//ainsi les lignes imputées seront correcte même si la qte saisie initialement est incorrecte. Effet de bord, plusieurs tailles s'agrege dans une derniere ligne
										DicDetailMvm[Key].Qt_Liv = DicDetailMvm[Key].Qt_Liv + LigneRmarkerStructTaille.Qte;
										LigneRmarkerStructTaille.Qte = 0;
									}
									else if (ArtValue != null)
									{
										if (LigneRmarkerStructTaille.Qte > ArtValue.Qte)
										{
											DicDetailMvm[Key].Qt_Liv = DicDetailMvm[Key].Qt_Liv + ArtValue.Qte;
											LigneRmarkerStructTaille.Qte = LigneRmarkerStructTaille.Qte - ArtValue.Qte;
										}
										else
										{
											DicDetailMvm[Key].Qt_Liv = DicDetailMvm[Key].Qt_Liv + LigneRmarkerStructTaille.Qte;
											LigneRmarkerStructTaille.Qte = 0;
										}
									}
								}
								else
								{
									RDetMvt LeDetMvt = new RDetMvt();
									DicDetailMvm.Add(Key, LeDetMvt);
									#region Creation de la ligne de Det_Mvt
									#region remplissage de l'article (IMPORTANT)
									// A known article is referenced directly; otherwise a new
									// RArticle is built for this store, criterion and size.
									if (LigneRmarkerStructTaille.No_Article != "")
									{
										if (LigCdeCpt == ListLigCde.Count)//la derniere ligne prend tout le reste
										{//ainsi les lignes imputées seront correcte même si la qte saisie initialement est incorrecte. Effet de bord, plusieurs tailles s'agrege dans une derniere ligne
											LeDetMvt.Qt_Liv = LeDetMvt.Qt_Liv + LigneRmarkerStructTaille.Qte;
											LigneRmarkerStructTaille.Qte = 0;
										}
										else if (ArtValue != null)
										{
											if (LigneRmarkerStructTaille.Qte > ArtValue.Qte)
											{
												LeDetMvt.Qt_Liv = LeDetMvt.Qt_Liv + ArtValue.Qte;
												LigneRmarkerStructTaille.Qte = LigneRmarkerStructTaille.Qte - ArtValue.Qte;
											}
											else
											{
												LeDetMvt.Qt_Liv = LeDetMvt.Qt_Liv + LigneRmarkerStructTaille.Qte;
												LigneRmarkerStructTaille.Qte = 0;
											}
										}
										LeDetMvt.No_Article = LigneRmarkerStructTaille.No_Article;
									}
									else
									{
										RArticle LeArt = new RArticle();
										LeArt.No_Critmod = LigneRmarker.No_CritMod;
										LeArt.No_LibTaille = LigneRmarkerStructTaille.No_LibTaille;
										LeArt.No_Magasin = LigneRmarker.No_Magasin;
                                        // Price order: purchase HC from file PA, else the order
                                        // line, else the catalogue price. Real purchase from file
                                        // PA_Reel, else order PA, else catalogue × _Coef_Pa (20 ×
                                        // 1.5 = 30). Sale from file PV, else order PV, else the
                                        // stored Pv. The real-price block overrides the PA set by
                                        // the first block.
                                        if (InfoPa.Actif)
                                        {
                                            LeArt.PA_HC = LigneRmarkerStructTaille.PCF;
                                            LeArt.PA = LigneRmarkerStructTaille.PCF;
                                        }
                                        else if (ArtValue != null)
                                        {
                                            LeArt.PA_HC = ArtValue.PA_HC;
                                            LeArt.PA = ArtValue.PA;
                                        }
                                        else
                                        {
                                            LeArt.PA_HC = LigneRmarkerStructTaille.PCF;
                                            LeArt.PA = LigneRmarkerStructTaille.PCF * _Coef_Pa;
                                        }
                                        if (InfoPaReel.Actif)
                                        {
                                            LeArt.PA = LigneRmarkerStructTaille.PA_Reel;
                                        }
                                        else if (ArtValue != null)
                                        {
                                            LeArt.PA = ArtValue.PA;
                                        }
                                        else
                                        {
                                            LeArt.PA = LigneRmarkerStructTaille.PCF * _Coef_Pa;
                                        }
                                        if (InfoPv.Actif)
                                        {
                                            LeArt.PVA = LigneRmarkerStructTaille.Pv;
                                        }
                                        else if (ArtValue != null)
                                        {
                                            LeArt.PVA = ArtValue.PV;
                                        }
                                        else
                                        {
                                            LeArt.PVA = LigneRmarkerStructTaille.Pv;
                                        }
                                        LeDetMvt.SetArticle(LeArt);
										if (LigCdeCpt == ListLigCde.Count)//la derniere ligne prend tout le reste
										{//ainsi les lignes imputées seront correcte même si la qte saisie initialement est incorrecte. Effet de bord, plusieurs tailles s'agrege dans une derniere ligne
											LeDetMvt.Qt_Liv = LeDetMvt.Qt_Liv + LigneRmarkerStructTaille.Qte;
											LigneRmarkerStructTaille.Qte = 0;
										}
										else if (ArtValue != null)
										{
											if (LigneRmarkerStructTaille.Qte > ArtValue.Qte)
											{
												LeDetMvt.Qt_Liv = LeDetMvt.Qt_Liv + ArtValue.Qte;
												LigneRmarkerStructTaille.Qte = LigneRmarkerStructTaille.Qte - ArtValue.Qte;
											}
											else
											{
												LeDetMvt.Qt_Liv = LeDetMvt.Qt_Liv + LigneRmarkerStructTaille.Qte;
												LigneRmarkerStructTaille.Qte = 0;
											}
										}
									}
									#endregion
									// Links the reception row to the order detail row of this size
									// when the order has one.
									if (ArtValue != null)
									{
										LeDetMvt.No_DetCde = ArtValue.No_DetCde;
									}
									#region remplissage du detMvt
									// Detail row prices follow the same order as for a new
									// article.
									LeDetMvt.No_LibTaille = LigneRmarkerStructTaille.No_LibTaille;
										if (InfoPa.Actif)
										{
											LeDetMvt.PA_HC = LigneRmarkerStructTaille.PCF;
											LeDetMvt.PA = LigneRmarkerStructTaille.PCF;
										}
										else if (ArtValue != null)
										{
											LeDetMvt.PA_HC = ArtValue.PA_HC;
											LeDetMvt.PA = ArtValue.PA;
										}
										else
										{
											LeDetMvt.PA_HC = LigneRmarkerStructTaille.PCF;
											LeDetMvt.PA = LigneRmarkerStructTaille.PCF * _Coef_Pa;
										}
										if (InfoPaReel.Actif)
										{
											LeDetMvt.PA = LigneRmarkerStructTaille.PA_Reel;
										}
										else if (ArtValue != null)
										{
											LeDetMvt.PA = ArtValue.PA;
										}
										else
										{
											LeDetMvt.PA = LigneRmarkerStructTaille.PCF * _Coef_Pa;
										}
										if (InfoPv.Actif)
										{
											LeDetMvt.PV = LigneRmarkerStructTaille.Pv;
										}
										else if (ArtValue != null)
										{
											LeDetMvt.PV = ArtValue.PV;
										}
										else
										{
											LeDetMvt.PV = LigneRmarkerStructTaille.Pv;
										}
									// Second-currency prices come from the untouched file values.
									// PA2 is the file real price, or the file catalogue price ×
									// _Coef_Pa (10 × 2 = 20).
									if (_ForcerMonnaies == true)
									{
										if (InfoPaReel.Actif)
										{
											LeDetMvt.PA2 = LigneRmarkerStructTaille.PA_Reelfile;
										}
										else
										{
											LeDetMvt.PA2 = LigneRmarkerStructTaille.PCFfile * _Coef_Pa;
										}
										LeDetMvt.PA_HC2 = LigneRmarkerStructTaille.PCFfile;
										LeDetMvt.PV2 = LigneRmarkerStructTaille.Pvfile;
										TPaMonnaies MonoPa = new TPaMonnaies();
										MonoPa.No_Article = LeDetMvt.No_Article;
										MonoPa.No_Monnaies = _Monnaies.No_Interne;
										MonoPa.Pa_HC = LeDetMvt.PA_HC2;
										MonoPa.PaModif = LeDetMvt.PA_HC2;
										MonoPa.PA = LeDetMvt.PA2;
										LeDetMvt.PaMonnaies = MonoPa;
									}
									// Rows that got no quantity on this order line stay in
									// DicDetailMvm but are not added to the line.
									LeDetMvt.SetTaxes(_Taxes[KeyTaxes]);
									if (LeDetMvt.Qt_Liv > 0)
                                    {
										LigMvt.DetMvts.Add(LeDetMvt);
									}
									#endregion
									#endregion
                                }
								#endregion
                            }
                        }
						#endregion
						#region Ligne de receptions => EntMvt($EndFile)
						// Only order lines that received rows are kept. The second-level key has
						// no store, so lines of several stores for one criterion and order line
						// share a list; each finds its header later through No_Entmvt.
						if (LigMvt.DetMvts.Count > 0)
						{
							if (DicLigmvt.ContainsKey(LeMvt) == false)
							{
								List<RLigMvt> NewListLigmvt = new List<RLigMvt>();
								NewListLigmvt.Add(LigMvt);
								DicLigmvt.Add(LeMvt, NewListLigmvt);
							}
							else
							{
								DicLigmvt[LeMvt].Add(LigMvt);
							}
							Key = String.Format("{0}-{1:d}-{2}-{3}", LigneRmarker.No_Collection, LigneRmarker.DateLiv, LigneRmarker.TagCde, LigneRmarker.TagMvt);
							Dictionary<string, List<RLigMvt>> DicLigmvts;
							if (DicMultiLigmvt.ContainsKey(Key) == false)
							{
								DicLigmvts = new Dictionary<string, List<RLigMvt>>();
								DicMultiLigmvt.Add(Key, DicLigmvts);
							}
							else
							{
								DicLigmvts = DicMultiLigmvt[Key];
							}
							Key = String.Format("{0}-{1}-{2}-{3:d}-{4}-{5}", LigneRmarker.No_CritMod, LigneRmarker.No_Collection, LigCde, LigneRmarker.DateLiv, LigneRmarker.TagCde, LigneRmarker.TagMvt);
							
							if (DicLigmvts.ContainsKey(Key) == false)
							{
								List<RLigMvt> NewListLigmvt = new List<RLigMvt>();
								NewListLigmvt.Add(LigMvt);
								DicLigmvts.Add(Key, NewListLigmvt);
							}
							else
							{
								DicLigmvts[Key].Add(LigMvt);
							}
						}
						#endregion
					}
					#endregion
				}
			}
			#endregion
			// New progress step for writing, sized by NbBon; it advances once per line written.
			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadResources.LoadPack.Translate("Importation des réceptions"), LoadResources.LoadPack.Translate("Ecriture dans la base"), true));
			Source.Stats.ChangeToStep(0, NbBon);
			Source.Stats.Invalidate();
			#region Ecriture des bons en base + commit regroupé dans les "entmulti"
			// For each group: write the headers, read back their numbers, write the lines list by
			// list, then set maj to 2 and add the control file.
			foreach (List<REntMvt> ListEntMvt in DicMultiMvt.Values)//itération sur les "entmulti"
			{
				REntMvts EntMvts = new REntMvts();
				foreach (REntMvt EntMvt in ListEntMvt)
				{
					EntMvts.Add(EntMvt);
				}
				// All headers of the group are written in one instruction set; the number returned
				// for one header is used to find every header sharing its entmulti.
				Instructions retzo = EntMvts.InstructionWrite();
				string MaCle = _IExtracteur.SendToReplicateur(Source, retzo).ReturnNo_Interne("entmvt");
				// Maps each store to its header number and keeps the entmulti value; each created
				// slip is reported with its formatted code and collection label.
				SQLDirectReader ReadEntmulti = new SQLDirectReader(IExtracteur.SqlConnection, String.Format("SELECT DISTINCT e.no_magasin, e.no_entmvt, e.entmulti, e.code_ent, co.libelle FROM entmvt AS e LEFT JOIN collection as co USING(no_collection) WHERE e.entmulti IN(SELECT entmulti FROM entmvt WHERE no_entmvt = '{0}')", MaCle));
				Dictionary<string, string> tableno = new Dictionary<string, string>();
				string multi = "";
				ReadEntmulti.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						multi = SqlDataResult.DataReader.GetString(2);
						tableno.Add(SqlDataResult.DataReader.GetString(0), SqlDataResult.DataReader.GetString(1));
						_IExtracteur.Message(LoadResources.LoadPack.StringFormat("Création du bon de réception sur commande N° {0} de la collection {1}", ProcedureFormatage.PCode(_UserParams, (IDonneeTransform)null, SqlDataResult.DataReader.GetInt64(3)), SqlDataResult.DataReader.GetString(4)));
					}					
				};
				ReadEntmulti.Execute(Source);
				//on récupère le numero interne du bon d'entrée et on le rentre chez la ligne d'entrée.
				foreach (REntMvt EntMvt in ListEntMvt)
				{
					// Header number found by store, since the header key allows one header per
					// store within a group; the number is then copied to each of its lines.
					string MonMvt = tableno[EntMvt.No_Magasin];
					EntMvt.SetNoInterne(MonMvt);
					EntMvt.Entmulti = multi;
					List<RLigMvt> ListingLigmvt = DicLigmvt[EntMvt];
					foreach (RLigMvt LigMvt in ListingLigmvt)
					{
						LigMvt.No_Entmvt = MonMvt;
					}
				}
				EntMvts.ForceNew();
				// Rebuilds the group key from the first header; its format has to match the one
				// used when the lines were stored.
				string keyBon = String.Format("{0}-{1:d}-{2}-{3}", EntMvts[0].No_Collection, EntMvts[0].Date_Ent, EntMvts[0].TagCde, EntMvts[0].TagMvt);
				// Each list is written separately. Lines are attached to their header by number
				// and written, then cleared so the next batch does not send them again.
				foreach (List<RLigMvt> ListLigmvt in DicMultiLigmvt[keyBon].Values)//itération sur les detail reception pour associer celles-ci aux entrées
				{
					foreach (RLigMvt Ligmvt in ListLigmvt)
					{
						EntMvts.RetClassWrite(Ligmvt.No_Entmvt).LigMvts.Add(Ligmvt);
						Source.Stats.CurrentNbMade++;
					}
					retzo = EntMvts.InstructionWrite();
                    
                    _IExtracteur.SendToReplicateur(Source, retzo);
					foreach (REntMvt Mvt in EntMvts)
					{
						Mvt.LigMvts.Clear();
                    }
                    EntMvts.ForceNew();
				}
				// Last batch of the group: maj set to 2 on each header and the control file added,
				// sent together.
				retzo = new Instructions();
				foreach (REntMvt EntMvt in EntMvts)
				{
					InstUpdateNoInterne retz = new InstUpdateNoInterne("entmvt", new Field[] { new Field("maj", 2) }, EntMvt.No_Interne);
					retzo.Add(retz);
				}
				retzo.Add(AddControlFile());
				_IExtracteur.SendToReplicateur(Source, retzo);
			}
			#endregion
		}

		/// <summary>
		/// Structure d'une ligne dans le fichier
		/// </summary>
		class LigneRec
		{
			/// <summary>
			/// Date de livraison
			/// </summary>
			public DateTime DateLiv = DateTime.MinValue;
			/// <summary>
			/// No_entcde de la ligne
			/// </summary>
			public string No_EntCde = "";
			/// <summary>
			/// No_critmod de la ligne
			/// </summary>
			public string No_CritMod = "";
			/// <summary>
			/// No_Magasin de la ligne
			/// </summary>
			public string No_Magasin = "";
			/// <summary>
			/// No_Collection de la ligne
			/// </summary>
			public string No_Collection = "";
			/// <summary>
			/// No_Groupe_taxe de la ligne
			/// </summary>
			public string No_Groupe_Taxe = "";

			/// <summary>
			/// Pm flag of the model criterion from the pm column, copied onto each reception line.
			/// </summary>
			public bool Pm = false;
			/// <summary>
			/// Structure des tailles de la ligne
			/// </summary>
			public Dictionary<string, structureTaille> Tailles = new Dictionary<string, structureTaille>();

			/// <summary>
			/// Code magasin de la ligne
			/// </summary>
			public string Magasin = "";
			/// <summary>
			/// Code collection de la ligne
			/// </summary>
			public string Collection = "";
			/// <summary>
			/// TagCde de la ligne
			/// </summary>
			public string TagCde = "";
			/// <summary>
			/// TagMvt de la ligne
			/// </summary>
			public string TagMvt = "";
		}

		/// <summary>
		/// Structure par taille du gencod
		/// </summary>
		class structureTaille
		{
			/// <summary>
			/// No_article de la taille
			/// </summary>
			public string No_Article = "";
			/// <summary>
			/// Libellé de la taille
			/// </summary>
			public string No_LibTaille = "";
			/// <summary>
			/// Gencod saisi
			/// </summary>
			public string Gencod = "";
			/// <summary>
			/// Prix d'achat catalogue
			/// </summary>
			public decimal PCF = 0;
			/// <summary>
			/// Prix d'achat réel
			/// </summary>
			public decimal PA_Reel = 0;
			/// <summary>
			/// Prix de vente
			/// </summary>
			public decimal Pv = 0;
			/// <summary>
			/// Prix de revient
			/// </summary>
			public decimal PARevient = 0;
			/// <summary>
			/// Qté
			/// </summary>
			public int Qte = 0;
			/// <summary>
			/// Prix d'achat catalogue dans le fichier
			/// </summary>
			public decimal PCFfile = 0;
			/// <summary>
			/// Prix de vente dans le fichier
			/// </summary>
			public decimal Pvfile = 0;
			/// <summary>
			/// Prix d'achat réel dans le fichier
			/// </summary>
			public decimal PA_Reelfile = 0;
		}


		/// <summary>
		/// Open order detail for one size of an order line: remaining quantity, purchase and sale
		/// prices, and the detcde number to link to.
		/// </summary>
		class CdeArt
		{
			public int Qte = 0;
			public decimal PA_HC = 0;
			public decimal PA = 0;
			public decimal PV = 0;
			public string No_DetCde = "";
			public string No_LibTaille = "";
		}	
	}
}
