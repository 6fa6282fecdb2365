/*
 * Imports a receptions file into stock movements, one text line at a time. Init resets the caches
 * and reads the supplier number. Import is then called for each line: it resolves the shop, the
 * article and the collection and groups sizes into LigneRec entries in _DicLignes. Fin writes only
 * if no error was counted. Enregistrement turns the groups into movement headers, lines and
 * details. Headers that share a collection, date and tag across shops are sent to the replicator
 * as one batch, and their internal numbers are read back before their lines are written.
 */
using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionSQL;
using GestionBase.ClassWrite;
using GestionBase;
using TemplateObjet;
using RepGestionBase.Replication;
using mellaNia.Common;
using mellaNia.Utilitaire;
using LoadResources;

namespace mellaNia.Importateur
{
	/// <summary>
	///   ImportateurReception.
	///   This class handles the import of receptions 
	/// </summary>
	public class IReception : Extracteur
	{
		#region Private fields

		/// <summary>
		///  number of the supplier 
		/// </summary>
		private string _No_Fournisseur = "";

        /// <summary>
		///  current number of the shop
		/// </summary>
		private string _No_Magasin = "";

        /// <summary>
		///  current delivery note date
		/// </summary>
		private DateTime _DateBon = DateTime.MinValue;

        /// <summary>
		///  cost price coefficient
		/// </summary>
		private decimal _Coef_Pa = 1;

        /// <summary>
		///  current brand number
		/// </summary>
		private string _No_Marque = "";

		/// <summary>
		///  lines of the receptions
		/// </summary>
		private Dictionary<string,LigneRec> _DicLignes;

        /// <summary>
		///  taxes read only once
		/// </summary>
		private Dictionary<string,LTaxes> _Taxes;

        /// <summary>
		///  management of the conditions of articles search by code or model
		/// </summary>
		private RModele _RModele;

        /// <summary>
		///  value of fees to split over the reception lines
		/// </summary>
		private decimal _Frais;

		#endregion

		/// <summary>
		///  constructor
		/// </summary>
		public IReception(IExtracteur IExtracteur, TemplateObjet.ParamsControl.IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, string No_Magasin, DateTime DateBon, decimal Coef_Pa, decimal Frais, bool ForcerMonnaies, string No_Monnaies)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, ForcerMonnaies, No_Monnaies)
		{
			// _No_Fournisseur is not set here; Init reads it from param_referencier, so Init must
			// run before Enregistrement.
			_No_Magasin = No_Magasin;
			_DateBon = DateBon;
			_Coef_Pa = Coef_Pa;
            _Frais = Frais;
			_No_Marque = No_Marque;
			// RModele builds the WHERE clause for the model-based search, restricted to this
			// brand.
			_RModele = new RModele(this, No_Marque);
		}

		/// <summary>
		///   Import type
		/// </summary>
		public override TImp TypeImport
		{
			get
			{
				return TImp.Reception;
			}
		}

		/// <summary>
		///   execute: read one line
		/// </summary>
		protected override void Import(ProgressTraitment Source, int Cpt, string  Ligne)
		{
			// This rounding mode is used only on a sale price that has been converted when
			// _ForcerMonnaies is set.
			TemplateObjet.ParamsControl.TypeParametre.Arrondi Arrondi = (TemplateObjet.ParamsControl.TypeParametre.Arrondi) _InfoImportation[OptionImportion.TypeArrondi].Donnee;
			LigneRec rec = new LigneRec();
			string v_code_magasin = "";
			// These column descriptions let ALaBonneTaille trim file values to the width of the
			// shop and collection codes.
			InfoTable PREF_Magasin = _IExtracteur.InfoTables.ReturnObject("ref_magasin");
			InfoTable PREF_Collection = _IExtracteur.InfoTables.ReturnObject("ref_collection");
			DescriptionChamp DescriptionMagasin = PREF_Magasin.Champs.ReturnObject("code_magasin");
			DescriptionChamp DescriptionColl = PREF_Collection.Champs.ReturnObject("code_collection");

            string v_code_collection = null;
            // v_gencod is the size key for this line. The model search may rewrite it, because
            // RetourWhere receives it by ref.
            string v_gencod = Gencod(Ligne, true);
			InfoChamp InfoMag = _InfoImportation[ChampDImportation.Magasin];
			if (InfoMag.Actif)
			{
				// With MagasinPolaris at 0, _CalculNo resolves the code and also stores the raw
				// code in rec.Magasin. An empty result sends any pending _Instructions and drops
				// the line. The other branch drops the line without sending anything.
				if ((int) _InfoImportation[OptionImportion.MagasinPolaris].TBool == 0)
				{
					rec.No_Magasin = _CalculNo(Source, ALaBonneTaille(InfoMag.Champ, DescriptionMagasin), _ErrMagasin, _RMagasin, ref _OpenMagasin,	ref rec.Magasin, "ref_magasin", "code_magasin", LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref v_code_magasin, null);
					if (rec.No_Magasin == "")
					{
						_IExtracteur.SendToReplicateur(Source, _Instructions);
						_Instructions.Clear();
						return;
					}
				}
			    else
			    {
                    rec.No_Magasin = NoMagasin(Source, ALaBonneTaille(InfoMag.Champ, DescriptionMagasin));
                    if (rec.No_Magasin == "")
                        return;
			    }
			}
			else
				rec.No_Magasin = _No_Magasin;

			InfoChamp chp = _InfoImportation[ChampDImportation.EnteteMvt];
			if (chp.Actif)
			{
				DescriptionChamp df = _IExtracteur.InfoTables.ReturnObject("entmvt").Champs.ReturnObject("tag");
                // The tag is lower-cased and fitted to entmvt.tag. With TagCle set, it is also
                // passed through Ean13.CalculEan.
                rec.TagMvt = ALaBonneTaille(chp.Champ.ToLower(), df);
                if (_InfoImportation[OptionImportion.TagCle].TBool == TBool.True)
                    rec.TagMvt = TemplateObjet.API.Ean13.CalculEan(rec.TagMvt);
			}

		    string stmt = "";
			// Two searches are possible: by model through article/critmod with RModele's
			// condition, or by exact code through code/critcode. Both return the same seven
			// columns, in the order readGencode_DatasTraitment reads them.
			if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
			{
				stmt = "SELECT a.no_critmod, a.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm"
				+ " FROM article AS a"
				+ " LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod)"
				+ " LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele)"
				+ " LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille)"
				+ " LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1)"
				+ " LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2)"
				+ " LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3)"
				+ " LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4)"
				+ " WHERE a.no_magasin = '{0}' AND {1}";

				stmt = string.Format(stmt, rec.No_Magasin, _RModele.RetourWhere(Source, Cpt, Ligne, ref v_gencod, false));
			}
			else
			{
				stmt = "SELECT cc.no_critmod, cc.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm"
					+ " FROM code AS c"
					+ " LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code)"
					+ " LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = '{0}')"
					+ " LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod)"
					+ " LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele)"
					+ " WHERE c.code = '{1}' AND {2}";

                // Single quotes in the code are doubled because the value is inlined into the SQL
                // text.
                stmt = string.Format(stmt, rec.No_Magasin, v_gencod.Replace("'", "''"), ConditionCode.RetourWhereArticle("c"));
            }
        
            SQLDirectReader read_gencode = new SQLDirectReader(_IExtracteur.SqlConnection, stmt);
			read_gencode.DatasTraitment += readGencode_DatasTraitment;
			// The handler keeps only the last row read, or null when there are no rows.
			read_gencode.Execute(Source);
			if (read_gencode.ContextReturnData == null)
			{
				// Only the part of v_gencod before its first '-' is shown in the message.
				MessageErr(LoadPack.StringFormat("Le code ou le modèle ({0}) n'existe pas dans la base", v_gencod.Split('-')[0]));
				return;
			}
			// Columns 0, 3 and 6 are critmod, tax group and pm. They identify the reception group,
			// whatever the size.
			rec.No_CritMod = (string) ((object[]) read_gencode.ContextReturnDatas)[0];
			rec.No_Groupe_Taxe = (string) ((object[]) read_gencode.ContextReturnDatas)[3];
			rec.Pm = (bool) ((object[]) read_gencode.ContextReturnDatas)[6];

			InfoChamp chp2 = _InfoImportation[ChampDImportation.Collection];
			if (chp2.Actif)
			{
				// A collection code that is not found still gives a number here. Enregistrement
				// checks it again later through _AModifier.
				rec.No_Collection = _CalculNo(Source, ALaBonneTaille(chp2.Champ, DescriptionColl),	_ErrCollection, _RCollection, ref _OpenCollection, ref rec.Collection, "ref_collection", "code_collection", LoadPack.Translate("Le code collection ({0}) n'est pas défini"), ref v_code_collection, null);
            }
			else
				rec.No_Collection = _No_Collection;

			InfoChamp chp3 = _InfoImportation[ChampDImportation.DateLiv];
			if (chp3.Actif)
			{
				// If the date cannot be parsed, the error is reported and the line goes on with
				// DateLiv left at DateTime.MinValue.
				try
				{
					rec.DateLiv = DeFormatDate(chp3.Champ, OptionImportion.TypeDate);
				}
				catch
				{
					MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", chp3.Champ));
				}
			}
			else
				rec.DateLiv = _DateBon;

            // Lines of the same shop, collection, critmod, date and tag share one LigneRec. For
            // example, two sizes of one model for shop 1 on the same date fall into the same
            // group.
            string v_cle_lignes = string.Format("'{0}-{1}-{2}-{3:d}-{4}", rec.No_Magasin, rec.No_Collection, rec.No_CritMod, rec.DateLiv, rec.TagMvt);
			if (!_DicLignes.ContainsKey(v_cle_lignes))
				_DicLignes.Add(v_cle_lignes, rec);
			else
				rec = _DicLignes[v_cle_lignes];

			// The first time a gencod appears in the group, a new size entry is built. A repeat
			// only changes the quantity further down.
			if (!rec.Tailles.ContainsKey(v_gencod))
			{
				structureTaille NouvelleTaille = new structureTaille();
				NouvelleTaille.No_Article = (string) ((object[]) read_gencode.ContextReturnDatas)[2];
				NouvelleTaille.No_LibTaille = (string) ((object[]) read_gencode.ContextReturnDatas)[1];

				// A file PA column fills both the catalogue price and the real price, in converted
				// and "file" copies. Without it, the article's pa_hc (column 4) is used when
				// non-zero and the article exists.
				InfoChamp chp4 = _InfoImportation[ChampDImportation.PA];
				if (chp4.Actif)
				{
					NouvelleTaille.PCF = chp4.ChampNumeric;
					NouvelleTaille.PCFfile = chp4.ChampNumeric;
					NouvelleTaille.PA_Reel = chp4.ChampNumeric;
					NouvelleTaille.PA_Reelfile = chp4.ChampNumeric;
				}
				else
				{
					if (NouvelleTaille.No_Article != "")
                    {
						if ((decimal) ((object[]) read_gencode.ContextReturnDatas)[4] != 0)
						{
							NouvelleTaille.PCF = (decimal) ((object[]) read_gencode.ContextReturnDatas)[4];
							NouvelleTaille.PA_Reel = (decimal) ((object[]) read_gencode.ContextReturnDatas)[4];
						}
					}
					else
						MessageErr(LoadPack.StringFormat("Il n'a pas de prix d'achat catalogue dans le magasin {0} pour le gencod({0})", v_gencod, rec.No_Magasin));
				}

				// A file PA_Reel column overrides only the real price. This is what Enregistrement
				// uses instead of PCF * coefficient.
				InfoChamp chp5 = _InfoImportation[ChampDImportation.PA_Reel];
				if (chp5.Actif)
				{
					NouvelleTaille.PA_Reel = chp5.ChampNumeric;
					NouvelleTaille.PA_Reelfile = chp5.ChampNumeric;
				}
				else
				{
					if (NouvelleTaille.No_Article != "")
                    {
						if ((decimal) ((object[]) read_gencode.ContextReturnDatas)[4] != 0)
							NouvelleTaille.PA_Reel = (decimal) ((object[]) read_gencode.ContextReturnDatas)[4];
					}
					else
						MessageErr(LoadPack.StringFormat("Il n'a pas de prix d'achat réel dans le magasin {0} pour le gencod({0})", v_gencod, rec.No_Magasin));
				}

				InfoChamp chp6 = _InfoImportation[ChampDImportation.PV];
				if (chp6.Actif)
				{
					NouvelleTaille.Pv = chp6.ChampNumeric;
					NouvelleTaille.Pvfile = chp6.ChampNumeric;
				}
				else
				{
					if (NouvelleTaille.No_Article != "")
                    {
						if ((decimal) ((object[]) read_gencode.ContextReturnDatas)[5] != 0)
							NouvelleTaille.Pv = (decimal) ((object[]) read_gencode.ContextReturnDatas)[5];
					}
					else
						MessageErr(LoadPack.StringFormat("Il n'a pas de prix de vente dans le magasin {0} pour le gencod({0})", v_gencod, rec.No_Magasin));
				}

				// With TypeDePrix, file prices are in hundredths: 1250 becomes 12.50. Catalogue
				// prices are not divided. If both PA columns are active, the first branch divides
				// the PA_Reel value once.
				if ((TBool) _InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
				{
					if (chp4.Actif)
					{
						NouvelleTaille.PCF = NouvelleTaille.PCF / 100;
						NouvelleTaille.PCFfile = NouvelleTaille.PCFfile / 100;
						NouvelleTaille.PA_Reel = NouvelleTaille.PA_Reel / 100;
						NouvelleTaille.PA_Reelfile = NouvelleTaille.PA_Reelfile / 100;
					}
					else if (chp5.Actif)
					{
						NouvelleTaille.PA_Reel = NouvelleTaille.PA_Reel / 100;
						NouvelleTaille.PA_Reelfile = NouvelleTaille.PA_Reelfile / 100;
					}

					if (chp6.Actif)
					{
						NouvelleTaille.Pv = NouvelleTaille.Pv / 100;
						NouvelleTaille.Pvfile = NouvelleTaille.Pvfile / 100;
					}
				}

				// Prices from the file are converted into the shop's currency. The *file fields
				// keep the unconverted values, which are later written as the second-currency
				// prices.
				if (_ForcerMonnaies)
				{
					LMonnaies m = RetourMonnaiesMagasin(rec.No_Magasin, Source);
					if (chp4.Actif)
					{
						NouvelleTaille.PCF = m.ToConvert(NouvelleTaille.PCF, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
						NouvelleTaille.PA_Reel = m.ToConvert(NouvelleTaille.PA_Reel, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
					}
					else if (chp5.Actif)
					{
						NouvelleTaille.PA_Reel = m.ToConvert(NouvelleTaille.PA_Reel, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
					}

					if (chp6.Actif)
						NouvelleTaille.Pv = Arrondi.Round(m.ToConvert(NouvelleTaille.Pv, _Monnaies, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
				}

				InfoChamp chp7 = _InfoImportation[ChampDImportation.Qte];
				if (chp7.Actif)
					NouvelleTaille.Qte = chp7.ChampInt;

				// Receipts (LD, RP) need a positive quantity. A supplier return (RF) takes any
				// non-zero quantity and stores it as negative, so 3 becomes -3. Adjustments (AE)
				// keep their sign. Any other type adds no size.
				switch ((TBonMvt)_InfoImportation[OptionImportion.MvtRpBon].Donnee)
				{
						//receipt
					case TBonMvt.LD:
					case TBonMvt.RP:
						if (NouvelleTaille.Qte > 0)
							rec.Tailles.Add(v_gencod, NouvelleTaille);
						else
							IExtracteur.Message(LoadPack.StringFormat("Il n'a pas de quantité pour le gencod ({0})", v_gencod));
						break;
						//return supplier
					case TBonMvt.RF:
						if (NouvelleTaille.Qte != 0)
						{
							rec.Tailles.Add(v_gencod, NouvelleTaille);
							// The size is a reference type, so negating after Add still changes
							// the stored entry.
							NouvelleTaille.Qte = -Math.Abs(NouvelleTaille.Qte);
						}
						else
							IExtracteur.Message(LoadPack.StringFormat("Il n'a pas de quantité pour le gencod ({0})", v_gencod));
						break;
						//adjustment
					case TBonMvt.AE:
						if (NouvelleTaille.Qte != 0)
							rec.Tailles.Add(v_gencod, NouvelleTaille);
						else
							IExtracteur.Message(LoadPack.StringFormat("Il n'a pas de quantité pour le gencod ({0})", v_gencod));
						break;
					default:
						break;
				}
				return;
			}

			// A repeated gencod adds its quantity; for RF it subtracts, so -3 then 2 gives -5. The
			// repeat is also reported through MessageErr.
			InfoChamp chp8 = _InfoImportation[ChampDImportation.Qte];
			if (chp8.Actif)
			{
				TBonMvt rp = (TBonMvt) _InfoImportation[OptionImportion.MvtRpBon].Donnee;
				if (rp == TBonMvt.RF)
					rec.Tailles[v_gencod].Qte = rec.Tailles[v_gencod].Qte - chp8.ChampInt;
				else
					rec.Tailles[v_gencod].Qte = rec.Tailles[v_gencod].Qte + chp8.ChampInt;
			}

			MessageErr(LoadPack.StringFormat("Seconde entrée pour le gencod ({0})", v_gencod));
		}
		/// <summary>
		///  readGencode_DatasTraitment 
		/// </summary>
		private void readGencode_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			// The result is reset so that an empty result set is seen as null by Import.
			Reader.ContextReturnData = null;

			while (SqlDataResult.DataReader.Read())
			{
				string v_no_critmod = SqlDataResult.DataReader.GetString(0);
				string no_libtaille = SqlDataResult.DataReader.GetString(1);
				string no_groupe_taxe = SqlDataResult.DataReader.GetString(3);

				decimal pa = 0;
				decimal pva = 0;
				bool pm = false;

				string no_article = "";
				// When no article exists for this shop (column 2 NULL), no_article stays empty and
				// the prices stay 0. Import then builds a new article from the file prices.
				if (!SqlDataResult.DataReader.IsDBNull(2))
				{
                    Reader.CancelCheck();
					no_article = SqlDataResult.DataReader.GetString(2);
					pa = SqlDataResult.DataReader.GetDecimal(4);
					pm = SqlDataResult.DataReader.GetBoolean(6);
					if (!SqlDataResult.DataReader.IsDBNull(5))
						pva = SqlDataResult.DataReader.GetDecimal(5);
				}
				// Each row overwrites the result, so the last row returned wins.
				Reader.ContextReturnData = new object[] {v_no_critmod, no_libtaille, no_article, no_groupe_taxe, pa, pva, pm};
			}
		}

		/// <summary>
		///   init_traitment: called at the begining of traitment
		/// </summary>
		protected override void Init(ProgressTraitment Source)
		{
			// initialize the status bar
			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des réceptions"), LoadPack.Translate("Traitement du fichier"), false));
			Source.Stats.Invalidate();

			IExtracteur.Message(LoadPack.Translate("Traitement des réceptions"));

			// the lines will be grouped by receptions
			_DicLignes = new Dictionary<string,LigneRec>();
			// Tax lists are cached per shop and tax group key for the whole import.
			_Taxes = new Dictionary<string,LTaxes>();

			// The supplier of the referencing parameter is given to every movement header.
			_No_Fournisseur = IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_fournisseur FROM param_referencier WHERE no_param_referencier = '{0}'", _No_Param_Referencier));
		}

		// end of traitment
		protected override void Fin(ProgressTraitment Source)
		{
			// A single counted error stops the import before anything is written.
			if (CptError != 0)
			{
				_ToBeContinue = false;
				return;
			}

			// Without a graphical front end, Enregistrement is not called from here.
			if (_IExtracteur.Graphique)
				Enregistrement(Source);
		}

		/// <summary>
		///  writing receptions in the database
		/// </summary>
		public override void Enregistrement(ProgressTraitment Source)
		{
			// count is the number of reception groups written; it sets the total of the progress
			// bar.
			int count = 0;

			InfoChamp MagDesc = _InfoImportation[ChampDImportation.Magasin];
			InfoChamp CollDesc = _InfoImportation[ChampDImportation.Collection];
			// dicEnt holds one header per shop, collection, date and tag. dicEntMvtReplicate
			// groups these headers across shops by collection, date and tag. dicLigMvt lists each
			// header's lines. dicLigMvtReplicate holds the lines per replicate group, then per
			// critmod.
			Dictionary<string, TEntMvt> dicEnt = new Dictionary<string, TEntMvt>();
			Dictionary<string,List<TEntMvt>> dicEntMvtReplicate = new Dictionary<string,List<TEntMvt>>();
			Dictionary<TEntMvt, List<TLigMvt>> dicLigMvt = new Dictionary<TEntMvt, List<TLigMvt>>();
			Dictionary<string, Dictionary<string, List<TLigMvt>>> dicLigMvtReplicate = new Dictionary<string, Dictionary<string,List<TLigMvt>>>();

			DescriptionChamp DescriptionLibelle = _IExtracteur.InfoTables.ReturnObject("entmvt").Champs.ReturnObject("libelle");
			InfoChamp PaReelDesc = _InfoImportation[ChampDImportation.PA_Reel];
			// lignes
			foreach (LigneRec rec in _DicLignes.Values)
			{
				// Groups whose every size was rejected for quantity are skipped.
				if (rec.Tailles.Count == 0)
					continue;

				// A shop or collection that still cannot be resolved stops the whole write.
				// Nothing has been sent at that point, because sending starts after this loop.
				if ((!_AModifier(rec.No_Magasin) && MagDesc.Actif))
				{
					rec.No_Magasin = NoMagasin(Source, rec.Magasin.Replace("'", "''"));

					if (!_AModifier(rec.No_Magasin))
					{
						MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini, le fichier est ignoré", rec.Magasin.ToUpper()));
						return;
					}
				}

				if ((!_AModifier(rec.No_Collection) && CollDesc.Actif))
				{
					rec.No_Collection = IExtracteur.DonneeMoiLeNoDe(Source, string.Format(_RCollection, rec.Collection.Replace("'","''"), _No_Param_Referencier));
					if (!_AModifier(rec.No_Collection))
					{
						MessageErr(LoadPack.StringFormat("Le code collection ({0}) n'est pas défini, le fichier est ignoré", rec.Collection.ToUpper()));
						return;
					}
				}

				TEntMvt Entmvt = null;
				string insert_key = string.Format("{0}-{1}", rec.No_Magasin, rec.No_Groupe_Taxe);
				// Taxes are read once per shop and tax group, dated on the delivery note date
				// rather than on each line's date.
				if (!_Taxes.ContainsKey(insert_key))
				{
					SQLDirectReader read_taxes = new SQLDirectReader(_IExtracteur.SqlConnection);
					read_taxes.RawTraitement += readTaxes_RawTraitement;
					read_taxes.Execute(Source, rec.No_Groupe_Taxe, _DateBon.Date, rec.No_Magasin);

					LGroupe_Taxe GroupeTaxe = (LGroupe_Taxe) read_taxes.ContextReturnData;
					_Taxes.Add(insert_key, GroupeTaxe.Taxes);
				}

				// entete de mouvement
				insert_key = string.Format("{0}-{1}-{2:d}-{3}", rec.No_Magasin, rec.No_Collection, rec.DateLiv, rec.TagMvt);
				// One header is built per shop, collection, delivery date and tag; other groups
				// with the same key reuse it.
				if (!dicEnt.ContainsKey(insert_key))
				{
					Entmvt = new TEntMvt();

					// When a real price comes from the file, the cost coefficient must not be
					// applied again, so it is 1.
					if (!PaReelDesc.Actif)
						Entmvt.Coef_Pa = _Coef_Pa;
					else
						Entmvt.Coef_Pa = 1;
					Entmvt.Date_Ent = rec.DateLiv;

					// For LD, the MvtRp option chooses between a plain receipt and RepLD. RP
					// always gives RepLD.
					switch ((TBonMvt)_InfoImportation[OptionImportion.MvtRpBon].Donnee)
					{
						case TBonMvt.LD:
							if ((int)_InfoImportation[OptionImportion.MvtRp].TBool == 0)
								Entmvt.Flag_Type = TypeMvt.Recu;
							else
								Entmvt.Flag_Type = TypeMvt.RepLD;
							break;
						case TBonMvt.RF:
							Entmvt.Flag_Type = TypeMvt.BonRetourFournisseur;
							break;
						case TBonMvt.RP:
							Entmvt.Flag_Type = TypeMvt.RepLD;
							break;
						case TBonMvt.AE:
							Entmvt.Flag_Type = TypeMvt.AEnt;
							break;
						default:
							break;
					}
					Entmvt.No_Collection = rec.No_Collection;
					Entmvt.No_Fournisseur = _No_Fournisseur;
					Entmvt.No_Magasin = rec.No_Magasin;
					Entmvt.Frais = _Frais;
					// The label is the imported file's name, fitted to the width of
					// entmvt.libelle.
					Entmvt.Libelle = ALaBonneTaille(LoadPack.StringFormat("Importation du fichier {0}", new System.IO.FileInfo(_FileName).Name), DescriptionLibelle);
					// MAJ starts at -1. It is set to 2 only after all lines of the header have
					// been written.
					Entmvt.MAJ = -1;
					Entmvt.TagMvt = rec.TagMvt;

					if (_ForcerMonnaies)
					{
						Entmvt.No_Double_Monnaie = _Monnaies.No_Interne;
						LMonnaies m = RetourMonnaiesMagasin(Entmvt.No_Magasin, Source);
						Entmvt.Multi = true;
						// Parite is the converted value of one unit of the forced currency in the
						// shop's currency.
						Entmvt.Parite = m.ToConvert(1, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
					}

					dicEnt.Add(insert_key, Entmvt);

					// This key leaves out the shop, so headers of different shops for the same
					// collection, date and tag are written together.
					string ind = string.Format("{0}-{1:d}-{2}", rec.No_Collection, rec.DateLiv, rec.TagMvt);
					if (!dicEntMvtReplicate.ContainsKey(ind))
					{
						List<TEntMvt> lent = new List<TEntMvt>();
						lent.Add(Entmvt);
						dicEntMvtReplicate.Add(ind, lent);
					}
					else
						dicEntMvtReplicate[ind].Add(Entmvt);
				}
				else
				{
					Entmvt = dicEnt[insert_key];
				}

				count++;
				// article
				TLigMvt ligmvt = new TLigMvt();
				// Each group gets its own movement line, whose critmod is forced as a new object.
				SCritMod critmod = new SCritMod();
				critmod.Pm = rec.Pm;
				critmod.SetNo_Critmod(rec.No_CritMod);
				critmod.ForceNew();
				ligmvt.SetCritMod(critmod);

				if (!dicLigMvt.ContainsKey(Entmvt))
				{
					List<TLigMvt> lent = new List<TLigMvt>();
					lent.Add(ligmvt);
					dicLigMvt.Add(Entmvt, lent);
				}
				else
					dicLigMvt[Entmvt].Add(ligmvt);

				insert_key = string.Format("{0}-{1:d}-{2}", rec.No_Collection, rec.DateLiv, rec.TagMvt);
				Dictionary<string, List<TLigMvt>> dicMvtCrit = null;
				if (!dicLigMvtReplicate.ContainsKey(insert_key))
				{
					dicMvtCrit = new Dictionary<string,List<TLigMvt>>();
					dicLigMvtReplicate.Add(insert_key, dicMvtCrit);
				}
				else
					dicMvtCrit = dicLigMvtReplicate[insert_key];

				insert_key = string.Format("{0}-{1}-{2:d}-{3}", rec.No_CritMod, rec.No_Collection, rec.DateLiv, rec.TagMvt);
				if (!dicMvtCrit.ContainsKey(insert_key))
				{
					List<TLigMvt> lligmvt = new List<TLigMvt>();
					lligmvt.Add(ligmvt);
					dicMvtCrit.Add(insert_key, lligmvt);
				}
				else
					dicMvtCrit[insert_key].Add(ligmvt);


				// detail
				insert_key = string.Format("{0}-{1}", rec.No_Magasin, rec.No_Groupe_Taxe);
				// Details are merged by size within one group. Two gencods mapping to the same
				// size add their quantities into one detail.
				Dictionary<string, TDetMvt> detmvtc = new Dictionary<string, TDetMvt>();
					// tailles
				foreach (structureTaille laTaille in rec.Tailles.Values)
				{
					string citem = string.Format("{0}", laTaille.No_LibTaille);

					if (detmvtc.ContainsKey(citem))
						detmvtc[citem].Qt_Liv = detmvtc[citem].Qt_Liv + laTaille.Qte;
					else
					{
						TDetMvt detmvt = new TDetMvt();
						detmvtc.Add(citem, detmvt);

						// An existing article is referenced by number. Otherwise an article is
						// created with the group's critmod and shop and the size's prices.
						if (laTaille.No_Article != "")
						{
							detmvt.No_Article = laTaille.No_Article;
							detmvt.Qt_Liv = detmvt.Qt_Liv + laTaille.Qte;
						}
						else
						{
							RArticle article = new RArticle();
							article.No_Critmod = rec.No_CritMod;
							article.No_LibTaille = laTaille.No_LibTaille;
							article.No_Magasin = rec.No_Magasin;

							// PA is the file real price when that column is active. Otherwise it
							// is the catalogue price times _Coef_Pa: 10 with a coefficient of 1.2
							// gives 12.
							if (PaReelDesc.Actif)
								article.PA = laTaille.PA_Reel;
							else
								article.PA = laTaille.PCF * _Coef_Pa;
							article.PA_HC = laTaille.PCF;

							article.PVA = laTaille.Pv;
							detmvt.SetArticle(article);
							detmvt.Qt_Liv = detmvt.Qt_Liv + laTaille.Qte;
						}
						detmvt.No_LibTaille = laTaille.No_LibTaille;

						if (PaReelDesc.Actif)
							detmvt.PA =  laTaille.PA_Reel;
						else
							detmvt.PA = laTaille.PCF * _Coef_Pa;
						detmvt.PA_HC = laTaille.PCF;
						detmvt.PV = laTaille.Pv;
						// Taxes come from the cache filled above, keyed by shop and tax group.
						detmvt.SetTaxes(_Taxes[insert_key]);

						// Second-currency prices use the unconverted *file values, with the same
						// coefficient rule as PA.
						if (_ForcerMonnaies)
						{
							if (PaReelDesc.Actif)
								detmvt.PA2 = laTaille.PA_Reelfile;
							else
								detmvt.PA2 = laTaille.PCFfile * _Coef_Pa;

							detmvt.PA_HC2 = laTaille.PCFfile;
							detmvt.PV2 = laTaille.Pvfile;

							TPaMonnaies t = new TPaMonnaies();
							t.No_Article = detmvt.No_Article;
							t.No_Monnaies = _Monnaies.No_Interne;
							t.Pa_HC = detmvt.PA_HC2;
							t.PaModif = detmvt.PA_HC2;
							t.PA = detmvt.PA2;

							detmvt.PaMonnaies = t;
						}

						ligmvt.DetMvts.Add(detmvt);
					}
				}
			}

			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des réceptions"), LoadPack.Translate("Ecriture dans la base"), true));
			// Progress runs over the count of groups, advanced once per written line.
			Source.Stats.ChangeToStep(0, count);
			Source.Stats.Invalidate();

			foreach (List<TEntMvt> lch in dicEntMvtReplicate.Values)
			{
				TEntMvts Entmvts = new TEntMvts();

				foreach (TEntMvt et in lch)
					Entmvts.Add(et);
				Instructions instru = Entmvts.InstructionWrite();
				// Writing the headers returns the internal number of an entmvt. That number is
				// used to find every header that shares its entmulti.
				string v_no_intern = _IExtracteur.SendToReplicateur(Source, instru).ReturnNo_Interne("entmvt");

				SQLDirectReader read_ent = new SQLDirectReader(_IExtracteur.SqlConnection, string.Format("SELECT DISTINCT e.no_magasin, e.no_entmvt, e.entmulti, e.code_ent, co.libelle FROM entmvt AS e LEFT JOIN collection as co USING(no_collection) WHERE e.entmulti IN(SELECT entmulti FROM entmvt WHERE no_entmvt = '{0}')", v_no_intern));
				read_ent.DatasTraitment += readent_DatasTraitment;
				read_ent.Execute(Source);

				// The handler returns a shop-to-entmvt map and the shared entmulti, which are
				// given to each header and its lines.
				Dictionary<string, string> llstshop = (Dictionary<string, string>) ((object[]) read_ent.ContextReturnDatas)[0];
				string entmulti = (string) ((object[]) read_ent.ContextReturnDatas)[1];

				foreach (TEntMvt ent in lch)
				{
					string fin = llstshop[ent.No_Magasin];
					ent.SetNoInterne(fin);
					ent.Entmulti = entmulti;

					foreach (TLigMvt e in dicLigMvt[ent])
						e.No_Entmvt = fin;
				}

				// Headers are marked new again so the following writes resend them along with
				// their lines.
				Entmvts.ForceNew();

				// ligmvt
				string index = string.Format("{0}-{1:d}-{2}", Entmvts[0].No_Collection, Entmvts[0].Date_Ent, Entmvts[0].TagMvt);
				foreach (List<TLigMvt> alm in dicLigMvtReplicate[index].Values)
				{
					foreach (TLigMvt ligmvt in alm)
					{
						Entmvts.RetClassWrite(ligmvt.No_Entmvt).LigMvts.Add(ligmvt);
						Source.Stats.CurrentNbMade++;
					}

					// Lines are sent one critmod at a time. The header line lists are then emptied
					// and reset so the next batch does not send them again.
					instru = Entmvts.InstructionWrite();
					_IExtracteur.SendToReplicateur(Source, instru);
					foreach (TEntMvt entrep in Entmvts)
						entrep.LigMvts.Clear();
					Entmvts.ForceNew();
				}

				// Once all lines are in, each header's maj is set to 2 and the control file
				// instruction is sent with them.
				instru = new Instructions();
				foreach (TEntMvt ent in Entmvts)
				{
					InstUpdateNoInterne create = new InstUpdateNoInterne("entmvt", new Field[] {new Field("maj", 2)}, ent.No_Interne);
					instru.Add(create);
				}
				instru.Add(AddControlFile());
				_IExtracteur.SendToReplicateur(Source, instru);
			}
			
		}

		/// <summary>
		///  readTaxes_RawTraitement 
		/// </summary>
		private void readTaxes_RawTraitement(SQLDirectReader Reader)
		{
			// Builds the tax group from the three values passed to Execute: tax group number, date
			// and shop.
			Reader.ContextReturnData = LGroupe_Taxe.CreateOnGroupe_Taxe((string) ((object[]) Reader.ContextDatas)[0], (DateTime) ((object[]) Reader.ContextDatas)[1], (string) ((object[]) Reader.ContextDatas)[2], Reader);
		}

		/// <summary>
		///  readent_DatasTraitment 
		/// </summary>
		private void readent_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			Dictionary<string, string> llshop = new Dictionary<string,string>();
			string entmulti = "";

			while (SqlDataResult.DataReader.Read())
			{
				// Each shop's header is mapped to its entmvt number. A second row for the same
				// shop would make Add throw.
				Reader.CancelCheck();
				entmulti = SqlDataResult.DataReader.GetString(2);
				llshop.Add(SqlDataResult.DataReader.GetString(0), SqlDataResult.DataReader.GetString(1));

				// Column 3 is the movement code, formatted for display with the user's parameters.
				IExtracteur.Message(LoadPack.StringFormat("Création du bon de réception N° {0} de la collection {1}",
					ProcedureFormatage.PCode(_UserParams, null, SqlDataResult.DataReader.GetInt64(3)),
					SqlDataResult.DataReader.GetString(4)));
			}
			Reader.ContextReturnData = new object[] { llshop, entmulti};
		}

		#region Private class

		/// <summary>
		///  structureTaille 
		/// </summary>
		private class structureTaille
		{
			/// <summary>
			/// Prices without the "file" suffix may be converted into the shop's currency. The
			/// *file fields keep the values read from the file.
			/// </summary>
			public string No_Article = "";
			public string No_LibTaille = "";
            public string Gencod = "";
			public decimal PCF = 0;
			public decimal PA_Reel = 0;
			public decimal Pv = 0;
			public decimal PARevient = 0;
			public int Qte = 0;

			public decimal PCFfile = 0;
			public decimal Pvfile = 0;
			public decimal PA_Reelfile = 0;
		}

		/// <summary>
		///  ligne de bon 
		/// </summary>
		private class LigneRec
		{
			/// <summary>
			/// One group of sizes that become one movement line. Magasin and Collection keep the
			/// raw file codes used to resolve the numbers again at write time.
			/// </summary>
			public DateTime DateLiv = DateTime.MinValue;
			public string No_CritMod = "";
			public string No_Magasin = "";
			public string No_Collection = "";
			public string No_Groupe_Taxe = "";
			public Dictionary<string, structureTaille> Tailles = new Dictionary<string,structureTaille>();
			public string Magasin = "";
            public string Collection = "";
			public bool Pm;
			public string TagMvt = "";

			public LigneRec()
			{
			}
		}

		#endregion
	}
}
