/*
 * Turns supplier import lines into product models, size barcodes and per-store articles, then
 * writes them to the database through the replicator. Import receives one input line at a time: it
 * resolves reference numbers, builds a StuctureModele keyed by a model string and attaches one
 * structureTaille per barcode, merging lines whose key repeats. Enregistrement then resolves the
 * reference numbers still missing and passes each model to RechercheExistant, which looks for a
 * matching criterion by barcode or by model values, compares it through _ControleModification,
 * _ControlGencod and _CalculPhoto, and hands off to CreationModele. CreationModele picks or
 * completes a size grid, builds the model, criterion, barcodes and articles, sends them, and then
 * updates availability through DispoModele. Init empties the shared model dictionary, and Fin
 * sends the accumulated mapping instructions in batches.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Net;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using System.Drawing;

using mellaNia.EDI;
using mellaNia.Common;
using mellaNia.Utilitaire;

using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

using RepCommon;
using RepMetier;
using RepGestionSQL;
using RepGestionBase;
using RepGestionBase.Replication;
using Replication = RepGestionBase.Replication;

using ralrifen_Systeme.Utilitaire;

using GestionBase.ClassWrite;

using LoadResources;

using logger;

using norteRo.Metier.BaseSetup;
using norteRo.Metier.Mouvement;

using IOLicence;

namespace mellaNia.Importateur
{
	/// <summary>
	/// Description résumée de IModele.
	/// </summary>
	public class IModele : Extracteur
	{
		/// <summary>
		/// Models collected by Import, keyed by the CleModele string built from the model code,
		/// whatever _CalculNo writes through its ref key argument, and the level labels. A second
		/// line with the same key reuses the stored entry, so only its barcode and size data are
		/// added. Init clears it, and Enregistrement may remove the imported entries when
		/// _IExtracteur.Graphique is set.
		/// </summary>
		Dictionary<string, StuctureModele> _DicListeModele = new Dictionary<string, StuctureModele>();
		/// <summary>
		/// Season and brand numbers given to the constructor; Import copies them into a model only
		/// when the Saison or Marque column is inactive.
		/// </summary>
		string _No_Saison = "", _No_Marque = "";
		/// <summary>
		/// Store numbers used whenever a model carries no No_Magasin. _ControlGencod expects each
		/// barcode to appear once per store in this list, and CreationModele writes one article per
		/// size for each of these stores.
		/// </summary>
		List<string> _ListMagasin;
		/// <summary>
		/// Local cache folder for photos downloaded over http, https, ftp or ftps; _CalculPhoto
		/// reuses a cached file when it can still be loaded as an image.
		/// </summary>
		string _Chemindetravail = "";
		/// <summary>
		/// Sub-family mapping instructions keyed by the joined RFS string; _CalculNo receives this
		/// dictionary only in the grouped (non RFSPolaris) path, and the AutoRFS step in Import
		/// adds a no_sous_famille field to an existing entry.
		/// </summary>
		Dictionary<string, Replication.InstInsToUpdate> _DicInstruction = new Dictionary<string, Replication.InstInsToUpdate>();
		/// <summary>
		/// Supplies the WHERE clause of the AutoRFS lookup when OptionImportion.RechercheModele is
		/// on.
		/// </summary>
		RModele _RModele;
		/// <summary>
		/// Counter appended to generated grid labels, so two grids created within the same clock
		/// second still get different names; it grows by one for each grid label set in
		/// CreationModele.
		/// </summary>
		int _CptNomTaille;

		/// <summary>
		/// Keeps the season, brand and store defaults for Import and CreationModele, then makes
		/// sure the photo cache folder exists before any photo is downloaded.
		/// </summary>
		public IModele(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, string No_Saison, List<string> ListMagasin, bool ForcerMonnaies, string No_Monnaies) : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection,  ForcerMonnaies, No_Monnaies)
		{
			_No_Saison = No_Saison;
			_ListMagasin = ListMagasin;
			_No_Marque = No_Marque;
			
			// The brand number handed to RModele is the constructor default, not any brand read
			// from a line.
			_RModele = new RModele(this, No_Marque);

			// The folder name is appended directly to TmpPath, so it forms a subfolder only when
			// TmpPath ends with a path separator.
			_Chemindetravail = _IExtracteur.TmpPath + @"import-photo";
			if (Directory.Exists(_Chemindetravail))
			{
				DirectoryInfo myTestDir = new DirectoryInfo(_Chemindetravail);
			}
			else
			{
				// Creating the folder here lets _CalculPhoto write downloaded images into it later
				// without checking again.
				Directory.CreateDirectory(_Chemindetravail);
			}
		}

		/// <summary>
		/// Exposes the live dictionary rather than a copy; Enregistrement reads its count to size
		/// the progress step.
		/// </summary>
		public Dictionary<string, StuctureModele> DicListeModele
		{
			get{return _DicListeModele;}
		}

		/// <summary>
		/// These Open* properties wrap base-class flags that Import passes by ref to _CalculNo, so
		/// a value set here is what the next _CalculNo call reads, and a value changed by _CalculNo
		/// is visible here.
		/// </summary>
		public bool OpenSous_Famille
		{
			get { return _OpenSous_Famille; }
			set { _OpenSous_Famille = value; }
		}

		public bool OpenCollection
		{
			get { return _OpenCollection; }
			set { _OpenCollection = value; }
		}

		public bool OpenMagasin
		{
			get { return _OpenMagasin; }
			set { _OpenMagasin = value; }
		}

		public bool OpenSaison
		{
			get { return _OpenSaison; }
			set { _OpenSaison = value; }
		}

		public bool OpenMarque
		{
			get { return _OpenMarque; }
			set { _OpenMarque = value; }
		}

		public bool OpenCategorie1
		{
			get { return _OpenCategorie1; }
			set { _OpenCategorie1 = value; }
		}

		public bool OpenCategorie2
		{
			get { return _OpenCategorie2; }
			set { _OpenCategorie2 = value; }
		}

		public bool OpenCategorie3
		{
			get { return _OpenCategorie3; }
			set { _OpenCategorie3 = value; }
		}

		public bool OpenCategorie4
		{
			get { return _OpenCategorie4; }
			set { _OpenCategorie4 = value; }
		}

		public bool OpenNiveau1
		{
			get { return _OpenNiveau1; }
			set { _OpenNiveau1 = value; }
		}

		public bool OpenNiveau2
		{
			get { return _OpenNiveau2; }
			set { _OpenNiveau2 = value; }
		}

		public bool OpenNiveau3
		{
			get { return _OpenNiveau3; }
			set { _OpenNiveau3 = value; }
		}

		public bool OpenNiveau4
		{
			get { return _OpenNiveau4; }
			set { _OpenNiveau4 = value; }
		}

		public string No_Param_Referencier
		{
			get { return _No_Param_Referencier; }
		}

		/// <summary>
		/// Identifies this importer to the base class as the model import.
		/// </summary>
		public override TImp TypeImport
		{
			get { return TImp.Modele; }
		}

		/// <summary>
		/// Parses one line into a model entry. It reads the barcode pair first, then resolves
		/// sub-family, brand, collection, season, categories, store and levels, copies the plain
		/// model columns, and merges the result into _DicListeModele by key. If the line has a
		/// barcode, a size with prices, stock and availability is added under it; a repeated
		/// barcode either fills prices (DoubleLigne) or is reported. A store that NoMagasin cannot
		/// resolve makes the method return before anything is stored.
		/// </summary>
		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			InfoChamp ItemInfoChamp;

			StuctureModele NewStuctureModele = new StuctureModele();
			string CleModele = "";
			string CodeVide = null;

			// Table metadata is fetched only to get column descriptions, which ALaBonneTaille uses
			// to fit each imported value to its database column.
			InfoTable infotable_magasin = _IExtracteur.InfoTables.ReturnObject("ref_magasin");
			InfoTable infotable_collection = _IExtracteur.InfoTables.ReturnObject("ref_collection");
			InfoTable infotable_saison = _IExtracteur.InfoTables.ReturnObject("ref_saison");
			InfoTable infotable_sous_famille = _IExtracteur.InfoTables.ReturnObject("ref_sous_famille");
			InfoTable infotable_marque = _IExtracteur.InfoTables.ReturnObject("ref_marque");
			InfoTable infotable_categorie1 = _IExtracteur.InfoTables.ReturnObject("ref_categorie1");
			InfoTable infotable_categorie2 = _IExtracteur.InfoTables.ReturnObject("ref_categorie2");
			InfoTable infotable_categorie3 = _IExtracteur.InfoTables.ReturnObject("ref_categorie3");
			InfoTable infotable_categorie4 = _IExtracteur.InfoTables.ReturnObject("ref_categorie4");
			InfoTable infotable_modele = _IExtracteur.InfoTables.ReturnObject("modele");
			InfoTable infotable_critmod = _IExtracteur.InfoTables.ReturnObject("critmod");
			InfoTable infotable_niveau1 = _IExtracteur.InfoTables.ReturnObject("niveau1");
			InfoTable infotable_niveau2 = _IExtracteur.InfoTables.ReturnObject("niveau2");
			InfoTable infotable_niveau3 = _IExtracteur.InfoTables.ReturnObject("niveau3");
			InfoTable infotable_niveau4 = _IExtracteur.InfoTables.ReturnObject("niveau4");
			InfoTable infotable_libtaille = _IExtracteur.InfoTables.ReturnObject("libtaille");

			DescriptionChamp df_code_magasin = infotable_magasin.Champs.ReturnObject("code_magasin");
			DescriptionChamp df_code_collection = infotable_collection.Champs.ReturnObject("code_collection");
			DescriptionChamp df_code_saison = infotable_saison.Champs.ReturnObject("code_saison");
			DescriptionChamp df_code_sous_famille = infotable_sous_famille.Champs.ReturnObject("code_sous_famille");
			DescriptionChamp df_code_marque = infotable_marque.Champs.ReturnObject("code_marque");
			DescriptionChamp df_code_categorie1 = infotable_categorie1.Champs.ReturnObject("code_categorie1");
			DescriptionChamp df_categorie2 = infotable_categorie2.Champs.ReturnObject("code_categorie2");
			DescriptionChamp df_categorie3 = infotable_categorie3.Champs.ReturnObject("code_categorie3");
			DescriptionChamp df_categorie4 = infotable_categorie4.Champs.ReturnObject("code_categorie4");
			DescriptionChamp df_modele = infotable_modele.Champs.ReturnObject("code_modele");
			DescriptionChamp df_libelle_modele = infotable_modele.Champs.ReturnObject("libelle");
			DescriptionChamp df_critmod = infotable_critmod.Champs.ReturnObject("libelle");
			DescriptionChamp df_tagcritmod = infotable_critmod.Champs.ReturnObject("tag");
			DescriptionChamp df_niv1 = infotable_niveau1.Champs.ReturnObject("libelle");
			DescriptionChamp df_niv2 = infotable_niveau2.Champs.ReturnObject("libelle");
			DescriptionChamp df_niv3 = infotable_niveau3.Champs.ReturnObject("libelle");
			DescriptionChamp df_niv4 = infotable_niveau4.Champs.ReturnObject("libelle");
			DescriptionChamp df_libelle = infotable_libtaille.Champs.ReturnObject("libelle");


			// Gencod and GencodBis come from the base class and read the main and secondary
			// barcode of this line.
			string GencodCourant = Gencod(Ligne, false);
			string GencodBisCourant = GencodBis(Ligne);

			// When only the secondary barcode is filled, it is promoted to main barcode and
			// cleared, so the size is still keyed by a barcode and the same code is not stored
			// twice.
			if (GencodCourant == "")
			{
				GencodCourant = GencodBisCourant;
				GencodBisCourant = "";
			}

			//CHAMP CODE_MODELE
			ItemInfoChamp = _InfoImportation[ChampDImportation.Code_modele];
			// The model code column is mandatory: it opens the model key, and without it the line
			// raises UEG_Exception 16777319 carrying the translated label "Modèles".
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.Code_Modele = ALaBonneTaille(ItemInfoChamp.Champ, df_modele);
				CleModele += NewStuctureModele.Code_Modele;
			}
			else
			{
				throw new UEG_Exception(16777319, new object[] { LoadPack.Translate("Modèles") });
			}

			//CHAMP GROUPE0, GROUPE1, GROUPE2, GROUPE3
			if (_InfoImportation[OptionImportion.RFSPolaris].TBool == TBool.True)
			{
				// With RFSPolaris on, only Groupe3 gives the sub-family, looked up through
				// _RSousFamilleNormal without any mapping dictionary; an inactive Groupe3 raises
				// the same exception with the "Sous-Famille" label.
				ItemInfoChamp = _InfoImportation[ChampDImportation.Groupe3];
				if (ItemInfoChamp.Actif)
				{
					NewStuctureModele.No_Sous_Famille = _CalculNo(Source, ItemInfoChamp.Champ, _ErrSous_Famille, _RSousFamilleNormal, ref _OpenSous_Famille, ref NewStuctureModele.Sous_Famille, "ref_sous_famille", "code_sous_famille", LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref CleModele, null);
				}
				else
				{
					throw new UEG_Exception(16777319, new object[] { LoadPack.Translate("Sous-Famille") });
				}
			}
			else
			{
				// Without RFSPolaris, the active group columns 0 to 3 are joined in order with the
				// SepRFS separator; CptRFS makes the separator appear only between active groups.
				// Example: Groupe0 "A" and Groupe2 "B" active with separator "/" give "A/B".
				InfoChamp ItemInfoChampGroupe0 = _InfoImportation[ChampDImportation.Groupe0];
				InfoChamp ItemInfoChampGroupe1 = _InfoImportation[ChampDImportation.Groupe1];
				InfoChamp ItemInfoChampGroupe2 = _InfoImportation[ChampDImportation.Groupe2];
				InfoChamp ItemInfoChampGroupe3 = _InfoImportation[ChampDImportation.Groupe3];

				string SeparRFS = _InfoImportation[OptionImportion.SepRFS].String;

				string ChampRFS = "";
				int CptRFS = 0;

				if (ItemInfoChampGroupe0.Actif)
				{
					ChampRFS += ItemInfoChampGroupe0.Champ;
					++CptRFS;
				}
				if (ItemInfoChampGroupe1.Actif)
				{
					if (CptRFS > 0)
						ChampRFS += SeparRFS;
					ChampRFS += ItemInfoChampGroupe1.Champ;
					++CptRFS;
				}
				if (ItemInfoChampGroupe2.Actif)
				{
					if (CptRFS > 0)
						ChampRFS += SeparRFS;
					ChampRFS += ItemInfoChampGroupe2.Champ;
					++CptRFS;
				}
				if (ItemInfoChampGroupe3.Actif)
				{
					if (CptRFS > 0)
						ChampRFS += SeparRFS;
					ChampRFS += ItemInfoChampGroupe3.Champ;
					++CptRFS;
				}

				// The joined string is checked against the width of code_sous_famille before any
				// lookup; a longer value raises UEG_Exception 16777331 for the whole line.
				if (ChampRFS.Length > (int)df_code_sous_famille.Taille)
				{	
					throw new UEG_Exception(16777331);
				}
				else if (ChampRFS != "")
				{
					// This call passes _DicInstruction, so the RFS string can be recorded as a
					// mapping entry that the AutoRFS block below may then complete.
					NewStuctureModele.No_Sous_Famille = _CalculNo(Source, ChampRFS, _ErrSous_Famille, _RSousFamille, ref _OpenSous_Famille, ref NewStuctureModele.Sous_Famille, "ref_sous_famille", "code_sous_famille", LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref CleModele, _DicInstruction);
					// AutoRFS runs only when the mapping gave no sub-family, that is an empty
					// result or the %nil% marker, and tries to read one from articles already in
					// the database.
					if (_InfoImportation[OptionImportion.AutoRFS].TBool == TBool.True && (NewStuctureModele.No_Sous_Famille == "" || NewStuctureModele.No_Sous_Famille == "%nil%"))
					{	// on essaye de retrouver le RFS dans les points de vente/entrepot
						string SRequ = "";									
						// RechercheModele selects the search: criteria from _RModele.RetourWhere
						// over article, critmod and level tables, or an exact barcode match in
						// code restricted by ConditionCode.RetourWhereArticle. Quotes in the
						// barcode are doubled so the value stays inside its SQL literal.
						if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
						{
							SRequ = string.Format(@"SELECT distinct m.no_sous_famille FROM article AS a LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1) LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2) LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3) LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4) WHERE {0}", _RModele.RetourWhere(Source, Cpt, Ligne, ref GencodCourant, true));
						}
						else
						{
							SRequ = string.Format(@"SELECT distinct m.no_sous_famille FROM code AS c LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille ) LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) WHERE c.code = '{0}' AND {1}", GencodCourant.Replace("'", "''"), ConditionCode.RetourWhereArticle("c"));
						}

						// The loop overwrites noss for every row, so when several sub-families
						// match, the last row read is the one kept.
						string noss = "";
						SQLDirectReader readerrfs = new SQLDirectReader(_IExtracteur.SqlConnection, SRequ);
						readerrfs.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
						{
							while (SqlDataResult.DataReader.Read())
							{
							    Reader.CancelCheck();
							    noss = SqlDataResult.DataReader.GetString(0);
							}
						};
						readerrfs.Execute(Source);

						// The mapping is completed only when a sub-family was found and
						// _DicInstruction already holds an entry for this RFS string; otherwise
						// nothing is recorded.
						if (noss != "" && _DicInstruction.ContainsKey(ChampRFS))
						{
							Field FNoss = _DicInstruction[ChampRFS].Fields.ReturnObject("no_sous_famille");
							if (FNoss != null)
							{
								// An existing no_sous_famille on the mapping is never replaced;
								// this comparison only decides whether a warning is logged.
								if (FNoss.Value != (object)noss)
									_IExtracteur.Warning(string.Format("AutoMappage différent pour Rfs : {0}", ChampRFS));
							}
							else
							{
								// First automatic match for this RFS string: the field is added to
								// the pending mapping and reported as a message.
								_DicInstruction[ChampRFS].Fields.Add(new Field("no_sous_famille", noss));
								_IExtracteur.Message(string.Format("AutoMappage Rfs : {0}", ChampRFS));
							}
						}
					}
				}
				else if (CptRFS != 0)
				{
					// Reached when group columns are active but the joined string is empty; when
					// no group column is active at all, the sub-family stays empty and
					// Enregistrement skips its lookup because nbrGroupe is zero.
					throw new UEG_Exception(16777319, new object[] { LoadPack.Translate("Sous-Famille") });
				}
			}

			//CHAMP Marque
			ItemInfoChamp = _InfoImportation[ChampDImportation.Marque];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.No_Marque = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_code_marque), _ErrMarque, _RMarque, ref _OpenMarque, ref NewStuctureModele.Marque, "ref_marque", "code_marque", LoadPack.Translate("Le code marque ({0}) n'est pas défini"), ref CleModele, null);
			}
			else
			{
				NewStuctureModele.No_Marque = _No_Marque;
			}

			//CHAMP Collection
			ItemInfoChamp = _InfoImportation[ChampDImportation.Collection];
			// Collection and season pass CodeVide rather than CleModele, so whatever _CalculNo
			// writes through that argument never reaches the model key; two lines differing only
			// in collection or season can therefore merge.
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.No_Collection = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_code_collection), _ErrCollection, _RCollection, ref _OpenCollection, ref NewStuctureModele.Collection, "ref_collection", "code_collection", LoadPack.Translate("Le code collection ({0}) n'est pas défini"), ref CodeVide, null);
			}
			else
			{
				NewStuctureModele.No_Collection = _No_Collection;
			}

			//CHAMP Saison
			ItemInfoChamp = _InfoImportation[ChampDImportation.Saison];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.No_Saison = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_code_saison), _ErrSaison, _RSaison, ref _OpenSaison, ref NewStuctureModele.Saison, "ref_saison", "code_saison", LoadPack.Translate("Le code saison ({0}) n'est pas défini"), ref CodeVide, null);
			}
			else
			{
				NewStuctureModele.No_Saison = _No_Saison;
			}

			//CHAMP Categorie1
			ItemInfoChamp = _InfoImportation[ChampDImportation.Categorie1];
			// An inactive or empty category column gives the number 16384, the same value
			// ForceChampsDefaut writes for empty numbers.
			if (ItemInfoChamp.Actif && ItemInfoChamp.Champ != "")
			{
				NewStuctureModele.No_Categorie1 = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_code_categorie1), _ErrCategorie1, _RCat1, ref _OpenCategorie1, ref NewStuctureModele.Categorie1, "ref_categorie1", "code_categorie1", LoadPack.Translate("Le code categorie1 ({0}) n'est pas défini"), ref CleModele, null);
			}
			else
			{
				NewStuctureModele.No_Categorie1 = "16384";
			}

			//CHAMP Categorie2
			ItemInfoChamp = _InfoImportation[ChampDImportation.Categorie2];
			if (ItemInfoChamp.Actif && ItemInfoChamp.Champ != "")
			{
				NewStuctureModele.No_Categorie2 = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_categorie2), _ErrCategorie2, _RCat2, ref _OpenCategorie2, ref NewStuctureModele.Categorie2, "ref_categorie2", "code_categorie2", LoadPack.Translate("Le code categorie2 ({0}) n'est pas défini"), ref CleModele, null);
			}
			else
			{
				NewStuctureModele.No_Categorie2 = "16384";
			}

			//CHAMP Categorie3
			ItemInfoChamp = _InfoImportation[ChampDImportation.Categorie3];
			if (ItemInfoChamp.Actif && ItemInfoChamp.Champ != "")
			{
				NewStuctureModele.No_Categorie3 = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_categorie3), _ErrCategorie3, _RCat3, ref _OpenCategorie3, ref NewStuctureModele.Categorie3, "ref_categorie3", "code_categorie3", LoadPack.Translate("Le code categorie3 ({0}) n'est pas défini"), ref CleModele, null);
			}
			else
			{
				NewStuctureModele.No_Categorie3 = "16384";
			}

			//CHAMP Categorie4
			ItemInfoChamp = _InfoImportation[ChampDImportation.Categorie4];
			if (ItemInfoChamp.Actif && ItemInfoChamp.Champ != "")
			{
				NewStuctureModele.No_Categorie4 = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_categorie4), _ErrCategorie4, _RCat4, ref _OpenCategorie4, ref NewStuctureModele.Categorie4, "ref_categorie4", "code_categorie4", LoadPack.Translate("Le code categorie4 ({0}) n'est pas défini"), ref CleModele, null);
			}
			else
			{
				NewStuctureModele.No_Categorie4 = "16384";
			}

			//CHAMP Magasin
			ItemInfoChamp = _InfoImportation[ChampDImportation.Magasin];
			if (ItemInfoChamp.Actif)
			{
				// With MagasinPolaris off the store code goes through the mapping lookup; with it
				// on, NoMagasin resolves it directly.
				if (_InfoImportation[OptionImportion.MagasinPolaris].TBool == TBool.False)
				{
					NewStuctureModele.No_Magasin = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_code_magasin), _ErrMagasin, _RMagasin, ref _OpenMagasin, ref NewStuctureModele.Magasin, "ref_magasin", "code_magasin", LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref CleModele, null);
				}
				else
				{
					NewStuctureModele.No_Magasin = NoMagasin(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_code_magasin));
					// An unresolved direct store code drops the line entirely: no model, size or
					// key is stored for it.
					if (NewStuctureModele.No_Magasin == "") return;
				}
			}

			//CHAMP LibModele
			ItemInfoChamp = _InfoImportation[ChampDImportation.LibModele];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.LibelleModele = ALaBonneTaille(ItemInfoChamp.Champ, df_libelle_modele);
			}

			//CHAMP LibCrit
			ItemInfoChamp = _InfoImportation[ChampDImportation.LibCrit];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.LibelleCritere = ALaBonneTaille(ItemInfoChamp.Champ, df_critmod);
			}

			//CHAMP TagCritMod
			ItemInfoChamp = _InfoImportation[ChampDImportation.TagCritMod];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.TagCritere = ALaBonneTaille(ItemInfoChamp.Champ, df_tagcritmod);
			}

			//CHAMP Niveau1
			ItemInfoChamp = _InfoImportation[ChampDImportation.Niveau1];
			// With CodeNiv1 off the label is used as is and appended to the key as "-label"; with
			// it on, a non-empty code is mapped and may extend the key through the ref argument.
			// Example: code "M10" and label "BLEU" with no mapping contributions give the key
			// "M10-BLEU".
			if (ItemInfoChamp.Actif)
			{
				if (_InfoImportation[OptionImportion.CodeNiv1].TBool == TBool.False)
				{
					NewStuctureModele.N1 = ALaBonneTaille(ItemInfoChamp.Champ, df_niv1);
					CleModele += '-' + NewStuctureModele.N1;
				}
				else if (ItemInfoChamp.Champ != "")
				{
					NewStuctureModele.N1 = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_niv1), _ErrNiveau1, _RNiv1, ref _OpenNiveau1, ref NewStuctureModele.N1, "ref_niveau1", "code_niveau1", LoadPack.Translate("Le code niveau1 ({0}) n'est pas défini"), ref CleModele, null);
				}
			}

			//CHAMP Niveau2
			ItemInfoChamp = _InfoImportation[ChampDImportation.Niveau2];
			if (ItemInfoChamp.Actif)
			{
				if (_InfoImportation[OptionImportion.CodeNiv2].TBool == TBool.False)
				{
					NewStuctureModele.N2 = ALaBonneTaille(ItemInfoChamp.Champ, df_niv2);
					CleModele += '-' + NewStuctureModele.N2;
				}
				else if (ItemInfoChamp.Champ != "")
				{
					NewStuctureModele.N2 = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_niv2), _ErrNiveau2, _RNiv2, ref _OpenNiveau2, ref NewStuctureModele.N2, "ref_niveau2", "code_niveau2", LoadPack.Translate("Le code niveau2 ({0}) n'est pas défini"), ref CleModele, null);
				}
			}

			//CHAMP Niveau3
			ItemInfoChamp = _InfoImportation[ChampDImportation.Niveau3];
			if (ItemInfoChamp.Actif)
			{
				if (_InfoImportation[OptionImportion.CodeNiv3].TBool == TBool.False)
				{
					NewStuctureModele.N3 = ALaBonneTaille(ItemInfoChamp.Champ, df_niv3);
					CleModele += '-' + NewStuctureModele.N3;
				}
				else if (ItemInfoChamp.Champ != "")
				{
					NewStuctureModele.N3 = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_niv3), _ErrNiveau3, _RNiv3, ref _OpenNiveau3, ref NewStuctureModele.N3, "ref_niveau3", "code_niveau3", LoadPack.Translate("Le code niveau3 ({0}) n'est pas défini"), ref CleModele, null);
				}
			}

			//CHAMP Niveau4
			ItemInfoChamp = _InfoImportation[ChampDImportation.Niveau4];
			if (ItemInfoChamp.Actif)
			{
				if (_InfoImportation[OptionImportion.CodeNiv4].TBool == TBool.False)
				{
					NewStuctureModele.N4 = ALaBonneTaille(ItemInfoChamp.Champ, df_niv4);
					CleModele += '-' + NewStuctureModele.N4;
				}
				else if (ItemInfoChamp.Champ != "")
				{
					NewStuctureModele.N4 = _CalculNo(Source, ALaBonneTaille(ItemInfoChamp.Champ, df_niv4), _ErrNiveau4, _RNiv4, ref _OpenNiveau4, ref NewStuctureModele.N4, "ref_niveau4", "code_niveau4", LoadPack.Translate("Le code niveau4 ({0}) n'est pas défini"), ref CleModele, null);
				}
			}

			//CHAMP NomGrilleCollis
			ItemInfoChamp = _InfoImportation[ChampDImportation.NomGrille];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.NomGrilleCollis = ItemInfoChamp.Champ;
			}
			
			//CHAMP Vrac
			ItemInfoChamp = _InfoImportation[ChampDImportation.Vrac];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.Vrac = ItemInfoChamp.ChampBool;
			}
			
			//CHAMP Indices
			ItemInfoChamp = _InfoImportation[ChampDImportation.Indice];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.Indices = ItemInfoChamp.Champ;
			}
			
			//CHAMP Poids
			ItemInfoChamp = _InfoImportation[ChampDImportation.Poids];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.Poids = ItemInfoChamp.Champ;
			}
			
			//CHAMP Largeur
			ItemInfoChamp = _InfoImportation[ChampDImportation.Largeur];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.Largeurs = ItemInfoChamp.Champ;
			}

			//CHAMP Hauteur
			ItemInfoChamp = _InfoImportation[ChampDImportation.Hauteur];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.Hauteurs = ItemInfoChamp.Champ;
			}

			//CHAMP Longueur
			ItemInfoChamp = _InfoImportation[ChampDImportation.Longueur];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.Longueurs = ItemInfoChamp.Champ;
			}

			//CHAMP Ecotaxe		
			ItemInfoChamp = _InfoImportation[ChampDImportation.ecotaxe];
			if (ItemInfoChamp.Actif)
			{
				// ChampNumeric is read without a guard here, unlike the size prices below, which
				// catch conversion failures.
				NewStuctureModele.Ecotaxe = ItemInfoChamp.ChampNumeric;
			}

			// TypeDePrix marks amounts given in hundredths; the division runs even when the column
			// is inactive, leaving 0 unchanged. Example: 150 becomes 1.50.
			if ((TBool)(_InfoImportation[OptionImportion.TypeDePrix].Donnee) == TBool.True)
			{
				NewStuctureModele.Ecotaxe /= 100;
			}

			//CHAMP CheminDeLaPhoto
			ItemInfoChamp = _InfoImportation[ChampDImportation.Photo];
			if (ItemInfoChamp.Actif)
			{
				NewStuctureModele.CheminDeLaPhoto = ItemInfoChamp.Champ;
			}


			// Only the first line for a key stores its model-level values; later lines with the
			// same key reuse that entry, so their own model columns are discarded and only their
			// size data is added.
			if (!_DicListeModele.ContainsKey(CleModele))
			{
				_DicListeModele.Add(CleModele, NewStuctureModele);
			}
			else
			{
				NewStuctureModele = _DicListeModele[CleModele];
			}

			//CHAMP Gencod
			if (GencodCourant != "")
			{
				// The first line for a barcode builds its size; a later one falls into the
				// DoubleLigne or duplicate branch below.
				if (!NewStuctureModele.Tailles.ContainsKey(GencodCourant))
				{
					structureTaille NewStructureTaille = new structureTaille();
					
					ItemInfoChamp = _InfoImportation[ChampDImportation.Taille];
					if (ItemInfoChamp.Actif)
					{
						string tmpTay = "";
						// With CodeTaille off the size label is taken as is; with it on, a
						// non-empty code is mapped, prefixed with the grid code when Code_Grille
						// is active. Example: grid "G1" and size "XL" are looked up as "G1-XL".
						if (_InfoImportation[OptionImportion.CodeTaille].TBool == TBool.False)
						{
							NewStructureTaille.Taille = ALaBonneTaille(ItemInfoChamp.Champ, df_libelle);
						}
						else if (ItemInfoChamp.Champ != "")
						{
							string tay = "";
							InfoChamp ItemInfoChampGrille = _InfoImportation[ChampDImportation.Code_Grille];
							if (ItemInfoChampGrille.Actif)
							{
								tay = String.Format("{0}-{1}", ItemInfoChampGrille.Champ, ItemInfoChamp.Champ);
							}
							else
							{
								tay = ItemInfoChamp.Champ;
							}

							NewStructureTaille.Taille = _CalculNo(Source, ALaBonneTaille(tay, df_libelle), _ErrTaille, _RTaille, ref _OpenTaille, ref NewStructureTaille.Taille, "ref_taille", "code_taille", LoadPack.Translate("Le code taille ({0}) n'est pas défini"), ref tmpTay, null);
						}

						// A size that resolves to empty, or an inactive size column, falls back to
						// the translated label "tu" fitted to the libtaille width.
						if (NewStructureTaille.Taille == "")
						{
							NewStructureTaille.Taille = ALaBonneTaille(LoadPack.Translate("tu"), df_libelle);
						}
					}
					else
					{
						NewStructureTaille.Taille = ALaBonneTaille(LoadPack.Translate("tu"), df_libelle);
					}

					NewStructureTaille.Gencod = GencodCourant;
					NewStructureTaille.GencodBis = GencodBisCourant;
					
					//CHAMP Prix achat catalogue
					ItemInfoChamp = _InfoImportation[ChampDImportation.PA];
					// Each price that fails to convert is set to 0 and reported against the model
					// code rather than stopping the import.
					if (ItemInfoChamp.Actif)
					{
						try
						{
							NewStructureTaille.PCF = ItemInfoChamp.ChampNumeric;
						}
						catch ( System.Exception)
						{
							NewStructureTaille.PCF = 0;
							MessageErr(LoadPack.StringFormat("Pas de prix d'achats catalogue pour le modèle : {0}", NewStuctureModele.Code_Modele));
						}
					}

					//CHAMP Prix achat réel
					ItemInfoChamp = _InfoImportation[ChampDImportation.PA_Reel];
					if (ItemInfoChamp.Actif)
					{
						try
						{
							NewStructureTaille.PA_Reel = ItemInfoChamp.ChampNumeric;
						}
						catch (System.Exception)
						{
							NewStructureTaille.PA_Reel = 0;
							MessageErr(LoadPack.StringFormat("Pas de prix d'achats réel pour le modèle : {0}", NewStuctureModele.Code_Modele));
						}
					}
					else
					{
						// Without a real purchase price column, the catalogue price is copied
						// before scaling; both are divided below, so they stay equal. Example:
						// 1250 in hundredths gives PCF and PA_Reel 12.50.
						NewStructureTaille.PA_Reel = NewStructureTaille.PCF;
					}

					//CHAMP Prix de vente
					ItemInfoChamp = _InfoImportation[ChampDImportation.PV];
					if (ItemInfoChamp.Actif)
					{
						try
						{
							NewStructureTaille.Pv = ItemInfoChamp.ChampNumeric;
						}
						catch ( System.Exception)
						{
							NewStructureTaille.Pv = 0;
							MessageErr(LoadPack.StringFormat("Pas de prix de ventes pour le modèle : {0}", NewStuctureModele.Code_Modele));
						}
					}

					if ((TBool)(_InfoImportation[OptionImportion.TypeDePrix].Donnee) == TBool.True)
					{
						NewStructureTaille.PCF /= 100;
						NewStructureTaille.PA_Reel /= 100;
						NewStructureTaille.Pv /= 100;
					}

					//CHAMP StockAlert
					ItemInfoChamp = _InfoImportation[ChampDImportation.StockAlert];
					if (ItemInfoChamp.Actif)
					{
						try
						{
							// A stock alert that fails to convert silently becomes 0, with no
							// message.
							NewStructureTaille.StockA = ItemInfoChamp.ChampInt;
						}
						catch ( System.Exception)
						{
							NewStructureTaille.StockA = 0;
						}
					}
					
					InfoChamp ItemInfoChamp_TypeDispo = _InfoImportation[ChampDImportation.TypeDispo];
					InfoChamp ItemInfoChamp_StockFourn = _InfoImportation[ChampDImportation.StockFounisseur];
					InfoChamp ItemInfoChamp_DateDispo = _InfoImportation[ChampDImportation.DateDispo];

					InfoChamp ItemInfoChamp_TypeDispoPack = _InfoImportation[ChampDImportation.TypeDispoPack];
					InfoChamp ItemInfoChamp_DateDispoPack = _InfoImportation[ChampDImportation.DateDispoPack];
					InfoChamp ItemInfoChamp_DateMEP = _InfoImportation[ChampDImportation.DateMEP];
					InfoChamp ItemInfoChamp_VracTaille = _InfoImportation[ChampDImportation.VracTaille];

					// Defaults when columns are inactive: VracTaille true and both availability
					// types None; an active type column is cast straight from its integer.
					if (ItemInfoChamp_VracTaille.Actif)
					{
						NewStructureTaille.VracTaille = ItemInfoChamp_VracTaille.ChampBool;
					}
					else
					{
						NewStructureTaille.VracTaille = true;
					}

					if (ItemInfoChamp_TypeDispo.Actif)
					{
						NewStructureTaille.TypeDispo = (MetierDisponibilite.TypeDispo) ItemInfoChamp_TypeDispo.ChampInt;
					}
					else
					{
						NewStructureTaille.TypeDispo = MetierDisponibilite.TypeDispo.None;
					}

					if (ItemInfoChamp_TypeDispoPack.Actif)
					{
						NewStructureTaille.TypeDispoPack = (MetierDisponibilite.TypeDispo)ItemInfoChamp_TypeDispoPack.ChampInt;
					}
					else
					{
						NewStructureTaille.TypeDispoPack = MetierDisponibilite.TypeDispo.None;
					}

					if (ItemInfoChamp_StockFourn.Actif)
					{
						NewStructureTaille.StockFourn = ItemInfoChamp_StockFourn.ChampInt;
					}
					// Dates are parsed only when their text is non-empty, all with the TypeDate
					// option, so blank cells leave the nullable dates unset.
					if(ItemInfoChamp_DateDispo.Actif && ItemInfoChamp_DateDispo.Champ != "")
					{
						NewStructureTaille.DateDispo = DeFormatDate(ItemInfoChamp_DateDispo.Champ, OptionImportion.TypeDate);
					}
					if (ItemInfoChamp_DateDispoPack.Actif && ItemInfoChamp_DateDispoPack.Champ != "")
					{
						NewStructureTaille.DateDispoPack = DeFormatDate(ItemInfoChamp_DateDispoPack.Champ, OptionImportion.TypeDate);
					}
					if (ItemInfoChamp_DateMEP.Actif && ItemInfoChamp_DateMEP.Champ != "")
					{
						NewStructureTaille.DateMEP = DeFormatDate(ItemInfoChamp_DateMEP.Champ, OptionImportion.TypeDate);
					}

					// Sizes are keyed by the main barcode, which is what the duplicate test above
					// and _ControlGencod rely on.
					NewStuctureModele.Tailles.Add(GencodCourant, NewStructureTaille);
				}
				else if((TBool)(_InfoImportation[OptionImportion.DoubleLigne].Donnee) == TBool.True)
				{
					// With DoubleLigne, a repeated barcode carries prices split over lines, chosen
					// by Cpt: 0 sets both purchase prices, 1 sets the sale price, and any other
					// value changes nothing; each branch applies the hundredths scaling on its
					// own.
					structureTaille NewStructureTaille = NewStuctureModele.Tailles[GencodCourant];
					switch (Cpt)
					{
						case 0:
							ItemInfoChamp = _InfoImportation[ChampDImportation.PA];
							if (ItemInfoChamp.Actif)
							{
								NewStructureTaille.PCF = ItemInfoChamp.ChampNumeric;
								NewStructureTaille.PA_Reel = ItemInfoChamp.ChampNumeric;
							}
							if ((TBool)(_InfoImportation[OptionImportion.TypeDePrix].Donnee) == TBool.True)
							{
								NewStructureTaille.PCF /= 100;
								NewStructureTaille.PA_Reel /= 100;
							}
							break;

						case 1:
							ItemInfoChamp = _InfoImportation[ChampDImportation.PV];
							if (ItemInfoChamp.Actif)
							{
								NewStructureTaille.Pv = ItemInfoChamp.ChampNumeric;
							}
							if ((TBool)(_InfoImportation[OptionImportion.TypeDePrix].Donnee) == TBool.True)
							{
								NewStructureTaille.Pv /= 100;
							}
							break;
					}
				}
				else
				{
					// Without DoubleLigne, a second line for a barcode already seen changes
					// nothing and is only reported.
					MessageErr(LoadPack.StringFormat("Seconde entrée pour le gencod ({0})", GencodCourant));
				}
			}
		}
		#region Fin
		/// <summary>
		/// Second pass over the collected models. It resolves the reference numbers that Import
		/// left unresolved, processes models in descending size count, passes each model without a
		/// missing reference to RechercheExistant, and finally sends the control-file instructions.
		/// </summary>
		public override void Enregistrement(ProgressTraitment Source)
		{
			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des modèles"), LoadPack.Translate("Ecriture dans la base"), true));
			Source.Stats.ChangeToStep(0, DicListeModele.Values.Count);
			Source.Stats.Invalidate();

			_IExtracteur.Message(LoadPack.Translate("Vérification et importation des modèles"));
			
			InfoChamp ItemInfoChamp_Magasin = _InfoImportation[ChampDImportation.Magasin];
			InfoChamp ItemInfoChamp_Collection = _InfoImportation[ChampDImportation.Collection];
			InfoChamp ItemInfoChamp_Saison = _InfoImportation[ChampDImportation.Saison];
			InfoChamp ItemInfoChamp_Marque = _InfoImportation[ChampDImportation.Marque];

			InfoChamp ItemInfoChamp_Categorie1 = _InfoImportation[ChampDImportation.Categorie1];
			InfoChamp ItemInfoChamp_Categorie2 = _InfoImportation[ChampDImportation.Categorie2];
			InfoChamp ItemInfoChamp_Categorie3 = _InfoImportation[ChampDImportation.Categorie3];
			InfoChamp ItemInfoChamp_Categorie4 = _InfoImportation[ChampDImportation.Categorie4];

			//Définition des groupes
			int nbrGroupe = 0;
			
			// nbrGroupe counts the active group columns (only Groupe3 with RFSPolaris); at zero,
			// no sub-family lookup is attempted below.
			if (_InfoImportation[OptionImportion.RFSPolaris].TBool == TBool.False)
			{
				InfoChamp ItemInfoChamp_Groupe0 = _InfoImportation[ChampDImportation.Groupe0];
				InfoChamp ItemInfoChamp_Groupe1 = _InfoImportation[ChampDImportation.Groupe1];
				InfoChamp ItemInfoChamp_Groupe2 = _InfoImportation[ChampDImportation.Groupe2];
				InfoChamp ItemInfoChamp_Groupe3 = _InfoImportation[ChampDImportation.Groupe3];

				if (ItemInfoChamp_Groupe0.Actif)
				{
					++nbrGroupe;
				}
				if (ItemInfoChamp_Groupe1.Actif)
				{
					++nbrGroupe;
				}
				if (ItemInfoChamp_Groupe2.Actif)
				{
					++nbrGroupe;
				}
				if (ItemInfoChamp_Groupe3.Actif)
				{
					++nbrGroupe;
				}
			}
			else
			{
				InfoChamp ItemInfoChamp_Groupe3 = _InfoImportation[ChampDImportation.Groupe3];
				if (ItemInfoChamp_Groupe3.Actif)
				{
					++nbrGroupe;
				}
			}

			// Models are sorted by size count, largest first. Example: models with 5, 2 and 8
			// sizes are processed in the order 8, 5, 2.
			List<StuctureModele> ListDicListeModeleNombreOrder = new List<StuctureModele>();
			ListDicListeModeleNombreOrder.AddRange(_DicListeModele.Values);
			ListDicListeModeleNombreOrder.Sort(delegate(StuctureModele x, StuctureModele y)
			{
				return -(x.Tailles.Count.CompareTo(y.Tailles.Count));
			});

			foreach (StuctureModele Modele in ListDicListeModeleNombreOrder)
			{
				Source.CancelCheck();
				
				bool ErrModele = false;
				//SOUS FAMILLE
				if (!_AModifier(Modele.No_Sous_Famille) && nbrGroupe > 0)
				{
					// The sub-family is looked up again by label only in grouped mode; with
					// RFSPolaris, an unresolved number goes straight to the default below.
					if (_InfoImportation[OptionImportion.RFSPolaris].TBool == TBool.False)
					{
						Modele.No_Sous_Famille = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RSousFamille, Modele.Sous_Famille.Replace("'", "''"), this._No_Param_Referencier));
					}
					if (!_AModifier(Modele.No_Sous_Famille))
					{
						MessageErr(LoadPack.StringFormat("Le code sous-famille ({0}) n'est pas défini pour le modèle {1}, il sera donc importé dans la sous-famille par défaut", Modele.Sous_Famille.ToUpper(), CodageModele(Modele)));
						// A missing sub-family is not fatal: the model is written under 16384, and
						// No_Ref_Sous_Famille is looked up so CreationModele can link the model to
						// the RFS in ref_rfs_modele.
						Modele.No_Sous_Famille = "16384";
						Modele.No_Ref_Sous_Famille = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RefSousFamille, Modele.Sous_Famille.Replace("'", "''"), this._No_Param_Referencier));
					}
				}

				//MAGASIN
				if (!_AModifier(Modele.No_Magasin) && ItemInfoChamp_Magasin.Actif)
				{
					Modele.No_Magasin = NoMagasin(Source, Modele.Magasin.Replace("'","''"));

					if (!_AModifier(Modele.No_Magasin))
					{
						MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini pour le modèle {1}", Modele.Magasin.ToUpper(), CodageModele(Modele)));
						// A missing store, collection, season, brand or category marks ErrModele,
						// which keeps the model out of RechercheExistant while the loop continues
						// with the next model.
						ErrModele = true;
					}
				}

				//COLLECTION
				if (!_AModifier(Modele.No_Collection) && ItemInfoChamp_Collection.Actif)
				{
					Modele.No_Collection = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RCollection, Modele.Collection.Replace("'", "''"), this._No_Param_Referencier));
					if (!_AModifier(Modele.No_Collection))
					{
						MessageErr(LoadPack.StringFormat("Le code collection ({0}) n'est pas défini pour le modèle {1}", Modele.Collection.ToUpper(), CodageModele(Modele)));
						ErrModele = true;
					}
				}

				//SAISON
				if (!_AModifier(Modele.No_Saison) && ItemInfoChamp_Saison.Actif)
				{
					Modele.No_Saison = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RSaison, Modele.Saison.Replace("'", "''"), this._No_Param_Referencier));
					if (!_AModifier(Modele.No_Saison))
					{
						MessageErr(LoadPack.StringFormat("Le code saison ({0}) n'est pas défini pour le modèle {1}", Modele.Saison.ToUpper(), CodageModele(Modele)));
						ErrModele = true;
					}
				}

				//MARQUE
				if (!_AModifier(Modele.No_Marque) && ItemInfoChamp_Marque.Actif)
				{
					Modele.No_Marque = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RMarque, Modele.Marque.Replace("'", "''"), this._No_Param_Referencier));
					if (!_AModifier(Modele.No_Marque))
					{
						MessageErr(LoadPack.StringFormat("Le code marque ({0}) n'est pas défini pour le modèle {1}", Modele.Marque.ToUpper(), CodageModele(Modele)));
						ErrModele = true;
					}
				}

				//CATEGORIE1
				if (!_AModifier(Modele.No_Categorie1) && ItemInfoChamp_Categorie1.Actif)
				{
					Modele.No_Categorie1 = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RCat1, Modele.Categorie1.Replace("'", "''"), this._No_Param_Referencier));
					if (!_AModifier(Modele.No_Categorie1))
					{
						MessageErr(LoadPack.StringFormat("Le code categorie1 ({0}) n'est pas défini pour le modèle {1}", Modele.Categorie1.ToUpper(), CodageModele(Modele)));
						ErrModele = true;
					}
				}

				//CATEGORIE2
				if (!_AModifier(Modele.No_Categorie2) && ItemInfoChamp_Categorie2.Actif)
				{
					Modele.No_Categorie2 = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RCat2, Modele.Categorie2.Replace("'", "''"), this._No_Param_Referencier));
					if (!_AModifier(Modele.No_Categorie2))
					{
						MessageErr(LoadPack.StringFormat("Le code categorie2 ({0}) n'est pas défini pour le modèle {1}", Modele.Categorie2.ToUpper(), CodageModele(Modele)));
						ErrModele = true;
					}
				}
				

				//CATEGORIE3
				if (!_AModifier(Modele.No_Categorie3) && ItemInfoChamp_Categorie3.Actif)
				{
					Modele.No_Categorie3 = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RCat3, Modele.Categorie3.Replace("'", "''"), this._No_Param_Referencier));
					if (!_AModifier(Modele.No_Categorie3))
					{
						MessageErr(LoadPack.StringFormat("Le code categorie3 ({0}) n'est pas défini pour le modèle {1}", Modele.Categorie3.ToUpper(), CodageModele(Modele)));
						ErrModele = true;
					}
				}

				//CATEGORIE4
				if (!_AModifier(Modele.No_Categorie4) && ItemInfoChamp_Categorie4.Actif)
				{
					Modele.No_Categorie4 = _IExtracteur.DonneeMoiLeNoDe(Source, String.Format(_RCat4, Modele.Categorie4.Replace("'", "''"), this._No_Param_Referencier));
					if (!_AModifier(Modele.No_Categorie4))
					{
						MessageErr(LoadPack.StringFormat("Le code categorie4 ({0}) n'est pas défini pour le modèle {1}", Modele.Categorie4.ToUpper(), CodageModele(Modele)));
						ErrModele = true;
					}
				}


				if (!ErrModele)
				{
					RechercheExistant(Source, Modele);
				}
				Source.Stats.CurrentNbMade += 1;
			}//Fin foreach(StuctureModele Modele in ListDicListeModeleNombreOrder)


			// With Graphique set, models marked DejaImporter are removed, leaving only those not
			// imported in DicListeModele; keys are gathered first because a Dictionary cannot be
			// changed while it is being enumerated.
			if (_IExtracteur.Graphique)
			{
				List<string> _ListeToRemove = new List<string>();
				foreach (KeyValuePair<string, StuctureModele> kvp in _DicListeModele)
				{
					if (kvp.Value.DejaImporter)
					{
						_ListeToRemove.Add(kvp.Key);
					}
				}

				foreach (string strkey in _ListeToRemove)
				{
					_DicListeModele.Remove(strkey);
				}
			}

			#region Création des parametres
			// The control-file instructions from the base class are sent once, after every model
			// has been processed.
			_IExtracteur.SendToReplicateur(Source, this.AddControlFile());
			#endregion

			_IExtracteur.Message(LoadPack.Translate("Traitement des modèles en automatique terminé"));
		}

		/// <summary>
		/// Decides whether the model already exists and what to do. A single criterion found by
		/// barcode, or a single model and criterion found by values, is compared; if all barcodes
		/// are in place and nothing changed (and no stock alert column is active), the model is
		/// skipped. Ambiguous matches are reported and skipped. Otherwise the photos are checked,
		/// the default sub-family is checked against any existing RFS link, and CreationModele
		/// writes a new criterion or updates the existing one.
		/// </summary>
		public void RechercheExistant(ProgressTraitment Source, StuctureModele stModele)
		{
			ContexteMetier contextemetier = _IExtracteur.CreateContexteMetier(Source);
			#region Création de la liste des gencods à rechercher et controle
			// Collects the main and non-empty secondary barcodes of every size; this list drives
			// both the barcode search and the completeness test in _ControlGencod.
			List<string> listegencod = new List<string>();
			foreach (structureTaille Tailles in stModele.Tailles.Values)
			{
				if (listegencod.IndexOf(Tailles.Gencod) < 1)
				{
					listegencod.Add(Tailles.Gencod);
				}
				if (Tailles.GencodBis != "" && listegencod.IndexOf(Tailles.GencodBis) < 1)
				{
					listegencod.Add(Tailles.GencodBis);
				}
			}
			#endregion

			#region Rechercher si le modele existe
			List<string> Candidats = null;
			// The barcode search is used only when RechercheModele is off; the code type is
			// Polaris, then RefFournisseurSansNorme, then PointVente, with no Doublon case here,
			// unlike _ControlGencod and CreationModele.
			if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.False)
			{
				TTypeDeCode Type = TTypeDeCode.PointVente;
				if (_InfoImportation[OptionImportion.CodePolaris].TBool == TBool.True)
				{
					Type = TTypeDeCode.Polaris;
				}
				else if(_InfoImportation[OptionImportion.CodeBizarre].TBool == TBool.True)
				{
					Type = TTypeDeCode.RefFournisseurSansNorme;
				}

				SQLDirectReader readercode = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT DISTINCT cc.no_critmod, m.no_marque FROM code AS co LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) WHERE co.code IN({0}) AND co.type = '{1}'", StringSQL.GenerationINCote(listegencod), (int)Type));
				readercode.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readmodelegencod_DatasTraitment);
				readercode.Execute(Source);

				// readmodelegencod_DatasTraitment always sets a list, so Candidats is empty rather
				// than null when no code matches.
				Candidats = (List<string>)readercode.ContextReturnData;
			}
			else
			{
				Candidats = new List<string>();
			}

			//Controle si c'est le bon modele
			bool isModifModele = false;
			
			//CHAMP STOCK ALERT
			InfoChamp ItemInfoChamp_StockAlert = _InfoImportation[ChampDImportation.StockAlert];
			if (Candidats.Count == 1)
			{
				// _ControleModification loads the candidate into stModele (numbers, grid, photo
				// sequence) and reports whether the imported data differs from it.
				isModifModele = _ControleModification(Candidats[0], Source, stModele);

				// Skipping needs every barcode already in place, no change and no stock alert
				// column; when these hold and a criterion is known, availability is still
				// refreshed before returning. Otherwise control falls through to the creation part
				// after the search regions.
				if (_ControlGencod(Source, listegencod, stModele) && !isModifModele && !ItemInfoChamp_StockAlert.Actif)
				{
					
					if (stModele.No_CritMod != "" && stModele.No_CritMod != null)
						DispoModele(contextemetier, stModele, GetGrilles(Source));
					return;
				}
			}
			else if (Candidats.Count > 1)
			{
				// More than one criterion for the same barcodes cannot be resolved automatically,
				// so the model is reported and left untouched.
				MessageErr(LoadPack.StringFormat("Critère en double sur la lecture par gencod : ({0}) ", CodageModele(stModele)));
				return;
			}
			else
			{
			#endregion

			#region Par les valeurs du modèle
				//Controle si c'est le bon modele
				
				String WhereTxt = String.Format("m.code_modele = '{0}'", stModele.Code_Modele.Replace("'","''"));
				// Each filter is added only when its number is usable according to _AModifier and
				// the matching Crontrole option is off. Example: code "AB'1" with a usable brand
				// 12 gives m.code_modele = 'AB''1' AND m.No_Marque = '12'.
				if (_AModifier(stModele.No_Marque) && _InfoImportation[OptionImportion.CrontroleMarque].TBool == TBool.False)
				{
					WhereTxt += String.Format(" AND m.No_Marque = '{0}'", stModele.No_Marque);
				}
				if (_AModifier(stModele.No_Categorie1) && _InfoImportation[OptionImportion.CrontroleCat1].TBool == TBool.False)
				{
					WhereTxt += String.Format(" AND m.no_categorie1 = '{0}'", stModele.No_Categorie1);
				}
				if (_AModifier(stModele.No_Categorie2) && _InfoImportation[OptionImportion.CrontroleCat2].TBool == TBool.False)
				{
					WhereTxt += String.Format(" AND m.no_categorie2 = '{0}'", stModele.No_Categorie2);
				}
				if (_AModifier(stModele.No_Categorie3) && _InfoImportation[OptionImportion.CrontroleCat3].TBool == TBool.False)
				{
					WhereTxt += String.Format(" AND m.no_categorie3 = '{0}'", stModele.No_Categorie3);
				}
				if (_AModifier(stModele.No_Categorie4) && _InfoImportation[OptionImportion.CrontroleCat4].TBool == TBool.False)
				{
					WhereTxt += String.Format(" AND m.no_categorie4 = '{0}'", stModele.No_Categorie4);
				}
				if (_AModifier(stModele.No_Sous_Famille) && _InfoImportation[OptionImportion.CrontroleRFS].TBool == TBool.False)
				{
					WhereTxt += String.Format(" AND m.no_sous_famille = '{0}'", stModele.No_Sous_Famille);
				}

				// The model is passed as reader context; readModele_DatasTraitment fills it when
				// exactly one row matches and returns the row count, capped at 2.
				SQLDirectReader readerm = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT m.no_categorie1, m.no_categorie2, m.no_categorie3, m.no_categorie4, m.no_sous_famille, m.no_modele, m.libelle, m.no_grille_taille FROM modele AS m WHERE {0}", WhereTxt));
				readerm.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readModele_DatasTraitment);
				readerm.Execute(Source, stModele);

				int numberModele = (int)readerm.ContextReturnData;
				// With exactly one model, its criteria are searched, filtered by level labels
				// unless the matching CrontroleNiv option is on. Zero models leaves No_Modele
				// empty, so a new model is created further down.
				if (numberModele == 1)
				{
					#region Recherche si le bon critère modele existe
					StringBuilder requetecritere = new StringBuilder();

					requetecritere.AppendFormat("SELECT c.no_critmod, c.no_saison, c.no_collection, c.libelle, c.tag FROM critmod AS c LEFT JOIN niveau1 AS n1 ON(n1.no_niveau1 = c.no_niveau1) LEFT JOIN niveau2 AS n2 ON(n2.no_niveau2 = c.no_niveau2) LEFT JOIN niveau3 AS n3 ON(n3.no_niveau3 = c.no_niveau3) LEFT JOIN niveau4 AS n4 ON(n4.no_niveau4 = c.no_niveau4) WHERE c.no_modele = '{0}'", stModele.No_Modele);

					if (_InfoImportation[OptionImportion.CrontroleNiv1].TBool == TBool.False)
					{
						requetecritere.AppendFormat(" AND n1.libelle = '{0}' ", stModele.N1.Replace("'", "''"));
					}

					if (_InfoImportation[OptionImportion.CrontroleNiv2].TBool == TBool.False)
					{
						requetecritere.AppendFormat(" AND n2.libelle = '{0}' ", stModele.N2.Replace("'", "''"));
					}

					if (_InfoImportation[OptionImportion.CrontroleNiv3].TBool == TBool.False)
					{
						requetecritere.AppendFormat(" AND n3.libelle = '{0}' ", stModele.N3.Replace("'", "''"));
					}

					if (_InfoImportation[OptionImportion.CrontroleNiv4].TBool == TBool.False)
					{
						requetecritere.AppendFormat(" AND n4.libelle = '{0}' ", stModele.N4.Replace("'", "''"));
					}


					int numberCritere = 0;
					SQLDirectReader readerc = new SQLDirectReader(_IExtracteur.SqlConnection, requetecritere.ToString());
					// Counts matching criteria and keeps the last one's number; unless ForceModele
					// is on, season, collection, criterion label and tag are taken from the
					// database.
					readerc.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
					{
						while (SqlDataResult.DataReader.Read())
						{
							Reader.CancelCheck();
							++numberCritere;

							stModele.No_CritMod = SqlDataResult.DataReader.GetString(0);
							if (_InfoImportation[OptionImportion.ForceModele].TBool == TBool.False)
							{
								stModele.No_Saison = SqlDataResult.DataReader.GetString(1);
								stModele.No_Collection = SqlDataResult.DataReader.GetString(2);
								stModele.LibelleCritere = SqlDataResult.DataReader.GetString(3);
								stModele.TagCritere = SqlDataResult.DataReader.GetString(4);
							}
						}

						// More than one matching criterion raises UEG_Exception 16777325 from
						// inside the reader handler.
						if (numberCritere > 1)
						{
							throw new UEG_Exception(16777325);
						}
					});
					readerc.Execute(Source);


					if (numberCritere == 1)
					{
						isModifModele = _ControleModification(stModele.No_CritMod, Source, stModele);

						// Same skip rule as the barcode path; a criterion with changes, or no
						// criterion under the existing model, continues to creation.
						if (_ControlGencod(Source, listegencod, stModele) && !isModifModele && !ItemInfoChamp_StockAlert.Actif)
						{
							return;
						}
					}
					else if (numberCritere > 1)
					{
						MessageErr(LoadPack.StringFormat("Des modèles de type : ({0}) existent déjà mais il est impossible de déterminer le bon", CodageModele(stModele)));
						return;
					}
					#endregion
				}
				else if (numberModele > 1)
				{
					// Several models matching the same values are reported and left untouched.
					MessageErr(LoadPack.StringFormat("Des modèles de type : ({0}) existent déjà mais il est impossible de déterminer le bon", CodageModele(stModele)));
					return;
				}
			}
			#endregion Fin des recherches

			#region Création du sous modèle et ecriture dans la base
			// Counts the user settings equal to 1 whose matching number is still unusable; any
			// count above zero blocks creating a new criterion below, while an existing criterion
			// is still updated.
			int VerifForceModele = 0; 


			if (Parametre.CurrentUser.Params.LocalComportement.USous_Famille == 1 && !_AModifier(stModele.No_Sous_Famille))
			{
				VerifForceModele++;
			}

			if (Parametre.CurrentUser.Params.LocalComportement.UCategorie1 == 1 && !_AModifier(stModele.No_Categorie1))
			{
				VerifForceModele++;
			}

			if (Parametre.CurrentUser.Params.LocalComportement.UCategorie2 == 1 && !_AModifier(stModele.No_Categorie2))
			{
				VerifForceModele++;
			}
				
			if (Parametre.CurrentUser.Params.LocalComportement.UCategorie3 == 1 && !_AModifier(stModele.No_Categorie3))
			{
				VerifForceModele++;
			}

			if (Parametre.CurrentUser.Params.LocalComportement.UCategorie4 == 1 && !_AModifier(stModele.No_Categorie4))
			{
				VerifForceModele++;
			}

				
			// Covers models that never reached _ControleModification; when that method already
			// filled the photo list, the checks inside _CalculPhoto skip the work.
			_CalculPhoto(Source, stModele);

			// A model under the default sub-family that already exists is checked against its
			// ref_rfs_modele link; the delegate keeps the last code read.
			if (stModele.No_Sous_Famille == "16384" && stModele.No_Modele != "")
			{
				string no_sous_famille = "";
				contextemetier.SQLReader(String.Format(@"SELECT code_sous_famille
FROM  ref_rfs_modele 
LEFT JOIN ref_sous_famille USING(no_ref_sous_famille)
WHERE no_modele = '{0}' and code_sous_famille is not null", stModele.No_Modele),
					delegate(SQLReaderResult data)
					{
						no_sous_famille = data.DataReader.GetString(0).Trim();
					});

				// If the existing link names another sub-family code than this import, the model
				// is refused rather than moved.
				if (no_sous_famille != "" && no_sous_famille != stModele.Sous_Famille)
				{
					MessageErr(LoadPack.StringFormat("Le modèle {0} n'est pas dans la même sous-famille. Il ne peut être recréé", CodageModele(stModele)));
					return;
				}
			}

			// An existing criterion is always updated and marked imported here, whatever
			// CreationModele then manages to write.
			if (stModele.No_CritMod != "")
			{
				CreationModele(Source, stModele, isModifModele);
				stModele.DejaImporter = true;
			}
			else if (VerifForceModele  == 0 && _InfoImportation[OptionImportion.SaisieManuel].TBool == TBool.False)
			{
				// A new criterion is created only when no required reference is missing and
				// SaisieManuel is off; otherwise the model stays unimported.
				CreationModele(Source, stModele, isModifModele);
			}
			#endregion Fin Création du sous modele
		}

		#region ControleModification
		/// <summary>
		/// Reads one criterion with its model, levels, colis grid, photo sequence, weight, volume
		/// and ecotaxe, and syncs stModele with it. With ForceModele off, database values overwrite
		/// the imported ones; with it on, the imported values are kept and ModifModele and
		/// ModifCritmod record the differences. Identity fields always come from the database. It
		/// then resolves the colis grid and photos and returns true if the model, criterion or
		/// photos differ.
		/// </summary>
		bool _ControleModification(string no_critmod, ProgressTraitment Source, StuctureModele stModele)
		{
			// The criterion number is inserted unquoted-escaped because it comes from the
			// database, not from the import line.
			SQLDirectReader readercritmode = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT c.no_collection, c.no_saison, c.libelle, m.code_modele, m.libelle, m.no_sous_famille, m.no_categorie1, m.no_categorie2, m.no_categorie3, m.no_categorie4, n1.libelle, n2.libelle, n3.libelle, n4.libelle, m.no_grille_taille, c.pm, m.no_modele, c.no_critmod, c.no_sequencephoto, c.tag, c.vrac, c.no_colisgrille, m.encombrement, m.poids, m.volume, m.ecotaxeht  FROM critmod AS c LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) LEFT JOIN niveau1 AS n1 ON(n1.no_niveau1 = c.no_niveau1) LEFT JOIN niveau2 AS n2 ON(n2.no_niveau2 = c.no_niveau2) LEFT JOIN niveau3 AS n3 ON(n3.no_niveau3 = c.no_niveau3) LEFT JOIN niveau4 AS n4 ON(n4.no_niveau4 = c.no_niveau4) WHERE c.no_critmod = '{0}'", no_critmod));
			bool isnull = false;
			string no_colisgrille = "";
			readercritmode.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
			{
				ContexteMetier cm = _IExtracteur.CreateContexteMetier(Source);
				while (SqlDataResult.DataReader.Read())
				{
					Reader.CancelCheck();

					// ForceModele off: the database wins, so the later comparison flags stay false
					// and only the photo check can report a change.
					if (_InfoImportation[OptionImportion.ForceModele].TBool == TBool.False)
					{
						stModele.No_Collection = SqlDataResult.DataReader.GetString(0);
						stModele.No_Saison = SqlDataResult.DataReader.GetString(1);
						stModele.LibelleCritere = SqlDataResult.DataReader.GetString(2);
						stModele.TagCritere = SqlDataResult.DataReader.GetString(19);
						stModele.Code_Modele = SqlDataResult.DataReader.GetString(3);
						stModele.LibelleModele = SqlDataResult.DataReader.GetString(4);
						stModele.No_Sous_Famille = SqlDataResult.DataReader.GetString(5);
						stModele.No_Categorie1 = SqlDataResult.DataReader.GetString(6);
						stModele.No_Categorie2 = SqlDataResult.DataReader.GetString(7);
						stModele.No_Categorie3 = SqlDataResult.DataReader.GetString(8);
						stModele.No_Categorie4 = SqlDataResult.DataReader.GetString(9);
						stModele.N1 = SqlDataResult.DataReader.GetString(10);
						stModele.N2 = SqlDataResult.DataReader.GetString(11);
						stModele.N3 = SqlDataResult.DataReader.GetString(12);
						stModele.N4 = SqlDataResult.DataReader.GetString(13);
						stModele.Vrac = SqlDataResult.DataReader.GetBoolean(20);
						stModele.Indices = SqlDataResult.DataReader.GetString(22);
						stModele.Poids = SqlDataResult.DataReader.GetString(23);
						
						// Column 24 is read as an int array in the order length, width, height.
						// Example: {10, 20, 30} gives Longueurs "10", Largeurs "20", Hauteurs
						// "30"; a null column leaves the three fields blank.
						int[] Volume = null;
						if (!(SqlDataResult.DataReader.IsDBNull(24)))
							Volume = (int[])SqlDataResult.DataReader.GetValue(24);
						if (Volume != null)
						{
							stModele.Longueurs = Convert.ToString(Volume[0]);
							stModele.Largeurs = Convert.ToString(Volume[1]);
							stModele.Hauteurs = Convert.ToString(Volume[2]);
						}
						else
						{
							stModele.Longueurs = "";
							stModele.Largeurs = "";
							stModele.Hauteurs = "";
						}

						// A null ecotaxe becomes 0.
						if (!(SqlDataResult.DataReader.IsDBNull(25)))
							stModele.Ecotaxe = SqlDataResult.DataReader.GetDecimal(25);
						else
							stModele.Ecotaxe = 0;

						// When the criterion already has a photo sequence, the imported photo path
						// is cleared.
						if (!SqlDataResult.DataReader.IsDBNull(18))
						{
							stModele.CheminDeLaPhoto = "";
						}
					}
					else
					{
						// ForceModele on: the model is flagged as changed when code, label,
						// sub-family or any category differs from the database row.
						stModele.ModifModele = (stModele.Code_Modele != SqlDataResult.DataReader.GetString(3) || stModele.LibelleModele != SqlDataResult.DataReader.GetString(4) || stModele.No_Sous_Famille != SqlDataResult.DataReader.GetString(5) || stModele.No_Categorie1 != SqlDataResult.DataReader.GetString(6) || stModele.No_Categorie2 != SqlDataResult.DataReader.GetString(7) || stModele.No_Categorie3 != SqlDataResult.DataReader.GetString(8) || stModele.No_Categorie4 != SqlDataResult.DataReader.GetString(9));
						
						// A null volume compares as three zeros, so imported dimensions other than
						// "0" count as a change.
						int[] Volume = null;
						if (!(SqlDataResult.DataReader.IsDBNull(24)))
							Volume = (int[])SqlDataResult.DataReader.GetValue(24);
						else
							Volume = new int[3];

						// The criterion is flagged as changed when label, tag, collection, season,
						// any level label, bulk flag, indices or weight differs; dimensions are
						// compared as strings below.
						stModele.ModifCritmod = (stModele.LibelleCritere != SqlDataResult.DataReader.GetString(2) || stModele.TagCritere != SqlDataResult.DataReader.GetString(19) || stModele.No_Collection != SqlDataResult.DataReader.GetString(0) || stModele.No_Saison != SqlDataResult.DataReader.GetString(1) || stModele.N1 != SqlDataResult.DataReader.GetString(10) || stModele.N2 != SqlDataResult.DataReader.GetString(11) || stModele.N3 != SqlDataResult.DataReader.GetString(12) || stModele.N4 != SqlDataResult.DataReader.GetString(13) || stModele.Vrac != SqlDataResult.DataReader.GetBoolean(20) || stModele.Indices != SqlDataResult.DataReader.GetString(22) || stModele.Poids != SqlDataResult.DataReader.GetString(23));
						
						if (Volume != null)
						{
							stModele.ModifCritmod = stModele.ModifCritmod || (stModele.Longueurs != Convert.ToString(Volume[0]) || stModele.Largeurs != Convert.ToString(Volume[1]) || stModele.Hauteurs != Convert.ToString(Volume[2]));
						}

						// An imported ecotaxe counts only when its column is active; otherwise the
						// stored value is kept so it is not reported as a change.
						InfoChamp ItemInfoChamp_Ecotaxe = _InfoImportation[ChampDImportation.ecotaxe];
						if (ItemInfoChamp_Ecotaxe.Actif)
						{
							decimal ecotaxeold = 0;
							if (!(SqlDataResult.DataReader.IsDBNull(25)))
								ecotaxeold = SqlDataResult.DataReader.GetDecimal(25);

							stModele.ModifModele = stModele.ModifModele || (ecotaxeold != stModele.Ecotaxe);
						}
						else
						{
							decimal ecotaxeold = 0;
							if (!(SqlDataResult.DataReader.IsDBNull(25)))
								ecotaxeold = SqlDataResult.DataReader.GetDecimal(25);

							stModele.Ecotaxe = ecotaxeold;
						}
					}

					// The stored colis grid number and its null state are kept for the comparison
					// after the reader finishes.
					isnull = SqlDataResult.DataReader.IsDBNull(21);
					no_colisgrille = SqlDataResult.DataReader.GetString(21);

					// Grid, the Pm flag, model and criterion numbers are taken from the database
					// in both modes, since CreationModele needs them to update rather than create.
					stModele.No_Grille_Taille = SqlDataResult.DataReader.GetString(14);
					stModele.Pm = SqlDataResult.DataReader.GetBoolean(15);
					stModele.No_Modele = SqlDataResult.DataReader.GetString(16);
					stModele.No_CritMod = SqlDataResult.DataReader.GetString(17);
					// A missing photo sequence is stored as %nil%, the value _CalculPhoto treats
					// as "no sequence".
					if (!SqlDataResult.DataReader.IsDBNull(18))
					{
						stModele.No_SequencePhoto = SqlDataResult.DataReader.GetString(18);
					}
					else
					{
						stModele.No_SequencePhoto = "%nil%";
					}
				}
			});
			readercritmode.Execute(Source,stModele);


			//CHAMP NomGrilleCollis
			if (stModele.NomGrilleCollis != "")
			{
				// The imported colis grid label is resolved to a number; an unknown label or no
				// label gives %nil%.
				MetierColis metiercolis = MetierColis.LoadFromColisGrilleLibelle(_IExtracteur.CreateContexteMetier(Source), stModele.NomGrilleCollis);
				if (metiercolis.GetColisGrilleNoColisGrille().HasValue)
					stModele.No_ColisGrille = metiercolis.GetColisGrilleNoColisGrille().ToString();
				else
					stModele.No_ColisGrille = "%nil%";
			}
			else
			{
				stModele.No_ColisGrille = "%nil%";
			}
			// A null stored grid counts as changed only if the import names a real grid; otherwise
			// the numbers are compared. Example: stored 7 and imported %nil% is a change.
			stModele.ModifCritmod = stModele.ModifCritmod || (isnull ? stModele.No_ColisGrille != "%nil%" && stModele.No_ColisGrille != "" : stModele.No_ColisGrille != no_colisgrille);

			// The stored value then replaces the resolved one, so the resolved number serves only
			// to detect a change; CreationModele resolves the label again.
			if (!isnull)
				stModele.No_ColisGrille = no_colisgrille;
			else
				stModele.No_ColisGrille = "%nil%";

			// The photo check runs after the sequence number is known, and it may set ModifPhoto.
			_CalculPhoto(Source, stModele);

			// True if any of the three change flags is set, including flags set earlier for the
			// same model.
			return (stModele.ModifModele || stModele.ModifPhoto || stModele.ModifCritmod);
		}
		#endregion

		/// <summary>
		/// Loads the model's photos and decides ModifPhoto. It runs only while the model has no
		/// photo sequence and an empty photo list, and does nothing when there is no photo path and
		/// web lookup is off. Photos come from the split path, or from the web lookup service, are
		/// downloaded or read from disk, resized, encoded and hashed in list order, then compared
		/// by index with the stored sequence of an existing criterion.
		/// </summary>
		private void _CalculPhoto(ProgressTraitment Source, StuctureModele stModele)
		{
			if (stModele.No_SequencePhoto == "%nil%" || stModele.No_SequencePhoto == "")
			{
				if (stModele.Photos.Count == 0)
				{
					ContexteMetier cm = _IExtracteur.CreateContexteMetier(Source);

					if (stModele.CheminDeLaPhoto == "" && _InfoImportation[OptionImportion.PhotoJalrelix].TBool == TBool.False)
					{
						return;
					}

					// The base folder ends with exactly one "/", and an empty option stays empty.
					// Example: "C:\img\" becomes "C:\img/".
					string cheminDeLaphoto = _InfoImportation[OptionImportion.CheminPhotos].String.TrimEnd(new char[] { '\\', '/' }) + "/";
					if (cheminDeLaphoto == "/")
					{
						cheminDeLaphoto = "";
					}

					// The photo path can list several images split by the SeparateurPhoto option;
					// list order becomes photo order.
					List<string> ListeCheminDeLaPhoto = LecteurFile.AvSplit(stModele.CheminDeLaPhoto, (TSeparateur)_InfoImportation[OptionImportion.SeparateurPhoto].Donnee);

					if (_InfoImportation[OptionImportion.PhotoJalrelix].TBool == TBool.True)
					{
						foreach (var item in stModele.Tailles)
						{
							// The lookup URL is the CheminPhotos option followed by the size's
							// barcode, or by the photo path when one is given.
							string uri = _InfoImportation[OptionImportion.CheminPhotos].String.Trim();
							if (stModele.CheminDeLaPhoto == "")
								uri += item.Value.Gencod;
							else
								uri += stModele.CheminDeLaPhoto;


							try
							{
								// The JSON answer is read into RecherPhotoWeb; when it parses, the
								// list is replaced by up to nine zoom preview URLs.
								WebClient wc = new WebClient();
								using (var stream = wc.OpenRead(uri))
								{
									RecherPhotoWeb recherchephoto = new DataContractJsonSerializer(
										typeof(RecherPhotoWeb)
									).ReadObject(stream) as RecherPhotoWeb;

									if (recherchephoto != null)
									{
										ListeCheminDeLaPhoto.Clear();
										AddPhoto(recherchephoto.result.P1, ListeCheminDeLaPhoto);
										AddPhoto(recherchephoto.result.P2, ListeCheminDeLaPhoto);
										AddPhoto(recherchephoto.result.P3, ListeCheminDeLaPhoto);
										AddPhoto(recherchephoto.result.P4, ListeCheminDeLaPhoto);
										AddPhoto(recherchephoto.result.P5, ListeCheminDeLaPhoto);
										AddPhoto(recherchephoto.result.P6, ListeCheminDeLaPhoto);
										AddPhoto(recherchephoto.result.P7, ListeCheminDeLaPhoto);
										AddPhoto(recherchephoto.result.P8, ListeCheminDeLaPhoto);
										AddPhoto(recherchephoto.result.P9, ListeCheminDeLaPhoto);
									}
								}
								// A single name containing "-" is taken as the start of a numbered
								// series: the two digits after the first "-" give the start.
								// Example: "abc-05.jpg" yields abc-05.jpg to abc-30.jpg, then
								// abc-01.jpg to abc-04.jpg, 30 names in all.
								if (ListeCheminDeLaPhoto.Count == 1)
								{
									string v2 = ListeCheminDeLaPhoto[0];
									int nav2 = v2.IndexOf("-");
									if (nav2 >= 0)
									{
										string z2 = v2.Substring(0, nav2 + 1);
										string w2 = v2.Substring(nav2 + 3, v2.Length - nav2 - 3);
										int x2 = Convert.ToInt32(v2.Substring(nav2 + 1, 2));

										ListeCheminDeLaPhoto.Clear();
										for (int i = x2; i < 31; i++)
										{
											ListeCheminDeLaPhoto.Add(String.Format("{0}{1:d02}{2}", z2, i, w2));
										}
										for (int i = 1; i < x2; i++)
										{
											ListeCheminDeLaPhoto.Add(String.Format("{0}{1:d02}{2}", z2, i, w2));
										}
									}
								}
							}
							catch (Exception e)
							{
								MessageErr("Erreur de lecture de web : " + e.ToString());
							}

							// The loop stops at the first size that yields photos, and after the
							// first attempt when an explicit path is given, since every size would
							// then use the same URL.
							if (ListeCheminDeLaPhoto.Count > 0)
								break;
							if (stModele.CheminDeLaPhoto != "")
								break;
						}
					}

					// Each entry is a remote URL or a path relative to the base folder; entries
					// that cannot be loaded are skipped, so photo indexes follow only the loaded
					// images.
					for (int i = 0; i < ListeCheminDeLaPhoto.Count;i++ )
					{
						Image TmpImg = null;
						string tmpStr = cheminDeLaphoto + ListeCheminDeLaPhoto[i];

						//Si c'est du http, télécharger les images dans le cache local
						if (ListeCheminDeLaPhoto[i].IndexOf("http://") == 0 || ListeCheminDeLaPhoto[i].IndexOf("https://") == 0 || ListeCheminDeLaPhoto[i].IndexOf("ftp://") == 0 || ListeCheminDeLaPhoto[i].IndexOf("ftps://") == 0)
						{
							// Remote images are cached as the model code, "-" and the URL's file
							// name; a cached file that fails to load is deleted and downloaded
							// again.
							Uri myUri = new Uri(ListeCheminDeLaPhoto[i]);
							tmpStr = _Chemindetravail + "/" + stModele.Code_Modele + "-" + new FileInfo(myUri.LocalPath).Name;
							if (File.Exists(tmpStr))
							{
								try
								{
									TmpImg = Image.FromFile(tmpStr);
								}
								catch
								{
									TmpImg = null;
									File.Delete(tmpStr);
								}
							}

							if (TmpImg == null)
							{
								// The preliminary request does not follow redirects, so any status
								// other than 200, including a redirect, skips the image. An ftp
								// URL gives a request that is not HTTP, so this check is skipped
								// and the download is tried directly.
								HttpWebRequest request = WebRequest.Create(ListeCheminDeLaPhoto[i]) as HttpWebRequest;
								if (request != null)
								{
									request.AllowAutoRedirect = false;

									try
									{
										using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
										{
											// Redirect = 302
											if (response.StatusCode != HttpStatusCode.OK)
											{
												continue;
											}
										}
									}
									catch (WebException)
									{
										continue;
									}
								}

								// A failed download or a file that cannot be loaded skips this
								// image rather than stopping the model.
								System.Net.WebClient webClient = new WebClient();
								try
								{
									webClient.DownloadFile(ListeCheminDeLaPhoto[i], tmpStr);
								}
								catch
								{
									continue;
								}

								if (File.Exists(tmpStr))
								{
									try
									{
										TmpImg = Image.FromFile(tmpStr);
									}
									catch
									{
										continue;
									}
								}
								else
								{
									continue;
								}
							}
						}

						// Local paths, and remote images already loaded, go on to resizing; a
						// missing or unreadable local file is skipped.
						if (TmpImg == null)
						{
							if (File.Exists(tmpStr))
							{
								try
								{
									TmpImg = Image.FromFile(tmpStr);
								}
								catch
								{
									continue;
								}
							}
							else
							{
								continue;
							}
						}
					
						// Images are resized to the user's diaporama size limit and saved in their
						// original format, and the MD5 of the saved bytes is what gets compared
						// with the database.
						Image imgRetaillée = LoadPack.RetailImg(TmpImg, cm.UserParams.LocalComportement.DiaporamaInsertClientPhotoMaxSize);

						PhotoCrit _photo = new PhotoCrit();
						_photo.PhotoBytes = LoadPack.HiResSaveImg(imgRetaillée, TmpImg.RawFormat);
						_photo.Md5 = Md5Hash.HexaHash(_photo.PhotoBytes);
						stModele.Photos.Add(_photo);

					}

					// For an existing criterion the stored sequence is read in index order and
					// compared photo by photo; a new criterion always counts as a photo change.
					if (stModele.No_CritMod != "")
					{
						StringBuilder builder = new StringBuilder();
						builder.Append("SELECT p.md5, p.size, lsp.index ");
						builder.Append("FROM sequencephoto AS sp ");
						builder.Append("LEFT JOIN listesequencephoto AS lsp ON(lsp.no_sequencephoto = sp.no_sequencephoto) ");
						builder.Append("LEFT JOIN photo AS p ON(lsp.no_photo = p.no_photo) ");
						builder.AppendFormat("WHERE sp.no_sequencephoto IN(SELECT no_sequencephoto FROM critmod WHERE no_critmod = '{0}') ", stModele.No_CritMod);
						builder.Append("ORDER BY lsp.index");

						SQLDirectReader readerc = new SQLDirectReader(_IExtracteur.SqlConnection, builder.ToString());
						readerc.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
						{
							bool manage = true;
							while (SqlDataResult.DataReader.Read())
							{
								Reader.CancelCheck();
								manage = false;

								string md5 = SqlDataResult.DataReader.GetString(0);
								int size = SqlDataResult.DataReader.GetInt32(1);
								int index = SqlDataResult.DataReader.GetInt32(2);
								
								// A stored index beyond the new list, or a different hash or byte
								// size at the same index, marks a change.
								if (index >= stModele.Photos.Count)
								{
									stModele.ModifPhoto = true;
									break;
								}

								if (stModele.Photos[index].Md5 != md5 || stModele.Photos[index].PhotoBytes.Length != size)
								{
									stModele.ModifPhoto = true;
									break;
								}
							}

							// No stored photo rows at all also counts as a change.
							if (manage)
							{
								stModele.ModifPhoto = true;
							}
						});
						readerc.Execute(Source);
					}
					else
					{
						stModele.ModifPhoto = true;
					}


				}
			}

		}

		void AddPhoto(PhotoWeb p1, List<string>list)
		{
			if (p1 != null)
				list.Add("http://" + p1.img_preview_zoom.Replace("\\", ""));
		}

		/// <summary>
		/// Gathers column 0, the criterion number, from every row; an empty result still yields an
		/// empty list, which RechercheExistant reads as no candidate.
		/// </summary>
		void readmodelegencod_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			List<string> ListeStr = new List<string>();

			while (SqlDataResult.DataReader.Read())
			{
				Reader.CancelCheck();
				ListeStr.Add(SqlDataResult.DataReader.GetString(0));
			}
			Reader.ContextReturnData = ListeStr;
		}

		/// <summary>
		/// Counts the models matching the value search, stopping after a second row, so the
		/// returned count is 0, 1 or 2. Only with exactly one row does it fill the model:
		/// categories, sub-family and label unless ForceModele is on, and always the model and grid
		/// numbers.
		/// </summary>
		void readModele_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			// Reader.ContextDatas is the argument array given to Execute, so element 0 is the
			// model passed by RechercheExistant.
			StuctureModele Modele = (StuctureModele)(((object[])Reader.ContextDatas)[0]);

			string no_categorie1 = "";
			string no_categorie2 = "";
			string no_categorie3 = "";
			string no_categorie4 = "";
			string no_sous_famille = "";
			string no_modele = "";
			string libelle = "";
			string no_grille_taille = "";
			int NumberModele = 0;
	

			while (SqlDataResult.DataReader.Read())
			{
				Reader.CancelCheck();
				++NumberModele;
				if (NumberModele > 1)
				{
					break;
				}
				no_categorie1 = SqlDataResult.DataReader.GetString(0);
				no_categorie2 = SqlDataResult.DataReader.GetString(1);
				no_categorie3 = SqlDataResult.DataReader.GetString(2);
				no_categorie4 = SqlDataResult.DataReader.GetString(3);
				no_sous_famille = SqlDataResult.DataReader.GetString(4);
				no_modele = SqlDataResult.DataReader.GetString(5);
				libelle = SqlDataResult.DataReader.GetString(6);
				no_grille_taille = SqlDataResult.DataReader.GetString(7);
			}

			if (NumberModele == 1)
			{
				if (_InfoImportation[OptionImportion.ForceModele].TBool == TBool.False)
				{
					Modele.No_Categorie1 = no_categorie1;
					Modele.No_Categorie2 = no_categorie2;
					Modele.No_Categorie3 = no_categorie3;
					Modele.No_Categorie4 = no_categorie4;
					Modele.No_Sous_Famille = no_sous_famille;
					Modele.LibelleModele = libelle;
				}

				Modele.No_Modele = no_modele;
				Modele.No_Grille_Taille = no_grille_taille;
			}

			Reader.ContextReturnData = NumberModele;
		}

		/// <summary>
		/// Sets and returns DejaImporter: true only when every barcode of listegencod exists with
		/// the right code type, each on an article in every store of _ListMagasin, with the same
		/// size label and, unless doublons are allowed, the same criterion.
		/// </summary>
		bool _ControlGencod(ProgressTraitment Source, List<string> listegencod, StuctureModele stModele)
		{
			// The stores searched are the model's own store or the full store list; an empty
			// result raises UEG_Exception 16777326.
			string ListMagasin = "";
			if (stModele.No_Magasin != "")
			{
				ListMagasin = stModele.No_Magasin;
			}
			else
			{
				ListMagasin = StringSQL.GenerationIN(_ListMagasin);
			}
			if (ListMagasin == "")
			{
				throw new UEG_Exception(16777326);
			}

			TTypeDeCode Type = TTypeDeCode.PointVente;
			if (_InfoImportation[OptionImportion.CodePolaris].TBool == TBool.True)
			{
				Type = TTypeDeCode.Polaris;
			}
			else if (_InfoImportation[OptionImportion.CodeBizarre].TBool == TBool.True)
			{
				Type = TTypeDeCode.RefFournisseurSansNorme;
			}
			else if (_InfoImportation[OptionImportion.CodeDoublon].TBool == TBool.True)
			{
				Type = TTypeDeCode.Doublon;
			}

			// With CodeDoublon, barcodes may belong to another criterion without counting as a
			// mismatch.
			bool doublonSupport = _InfoImportation[OptionImportion.CodeDoublon].TBool == TBool.True;

			// The LEFT JOIN gives one row per matching article in the searched stores, or one row
			// with a null article when none exists; that null is counted as a mismatch below.
			SQLDirectReader readercodemagasin = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT co.code, cc.no_libtaille, lt.libelle, a.no_article, cc.no_critmod FROM code AS co LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin IN({2})) WHERE co.code IN({0}) AND co.type = '{1}'", StringSQL.GenerationINCote(listegencod), (int)Type, ListMagasin));
			readercodemagasin.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
			{
				Dictionary<string, int> dicpresence = new Dictionary<string, int>();
				int nbkomodif = 0;
				
				while (SqlDataResult.DataReader.Read())
				{
					Reader.CancelCheck();

					// Stored codes are trimmed before matching the size keys, and rows for codes
					// that are not in the model are ignored.
					string gencod = SqlDataResult.DataReader.GetString(0).Trim();
					if (stModele.Tailles.ContainsKey(gencod))
					{
						if (!dicpresence.ContainsKey(gencod))
							dicpresence.Add(gencod, 0);
						dicpresence[gencod]++;

						if (SqlDataResult.DataReader.IsDBNull(3))
						{
							++nbkomodif;
						}

						// The size label comparison is exact and case-sensitive against the
						// imported label.
						if (SqlDataResult.DataReader.GetString(2) != stModele.Tailles[SqlDataResult.DataReader.GetString(0).Trim()].Taille)
						{
							++nbkomodif;
						}

						if (SqlDataResult.DataReader.GetString(4) != stModele.No_CritMod
							&& !doublonSupport)
						{
							++nbkomodif;
						}
					}
				}

				// Each barcode must appear exactly once per store of _ListMagasin. Example: 2
				// barcodes with 3 stores need 3 rows each; a barcode found in 2 stores adds one
				// mismatch.
				foreach (int nb in dicpresence.Values)
				{
					if (nb != _ListMagasin.Count)
						++nbkomodif;
				}

				// DejaImporter needs all listed barcodes found and no mismatch.
				stModele.DejaImporter = (dicpresence.Count == listegencod.Count && nbkomodif == 0);
			});
			readercodemagasin.Execute(Source);
			
			
			if (stModele.DejaImporter)
			{
				return true;
			}
			
			return false;
		}

		/// <summary>
		/// Builds every usable size grid: grid number to a dictionary of size entries keyed by
		/// trimmed, lowercased label, leaving out quarantined grids and labels and the "." and "?"
		/// labels. The dictionary ignores case, and when a label repeats, the first by order is
		/// kept. The result is never null.
		/// </summary>
		Dictionary<string, Dictionary<string, _ITaille>> GetGrilles(ProgressTraitment Source)
		{
			Dictionary<string, Dictionary<string, _ITaille>> listGrille = new Dictionary<string, Dictionary<string, _ITaille>>();
			SQLDirectReader readerc = new SQLDirectReader(_IExtracteur.SqlConnection, string.Format(@"SELECT lt.libelle, lt.ordre, lt.no_grille_taille, lt.no_libtaille, g.libelle 
FROM libtaille AS lt
LEFT JOIN grille_taille AS g ON(g.no_grille_taille = lt.no_grille_taille)
WHERE g.quarantaine = 0 and lt.quarantaine = 0 AND lt.libelle <> '.' AND lt.libelle <> '?'
ORDER BY lt.no_grille_taille, lt.ordre"));
			readerc.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
			{
				while (SqlDataResult.DataReader.Read())
				{
					Reader.CancelCheck();
					Dictionary<string, _ITaille> dicTaille = null;
					string no_grille_taille = SqlDataResult.DataReader.GetString(2);
					if (listGrille.ContainsKey(no_grille_taille))
					{
						dicTaille = listGrille[no_grille_taille];
					}
					else
					{
						dicTaille = new Dictionary<string, _ITaille>(StringComparer.OrdinalIgnoreCase);
						listGrille.Add(no_grille_taille, dicTaille);
					}

					string libelle = SqlDataResult.DataReader.GetString(0).Trim().ToLower();
					if (!dicTaille.ContainsKey(libelle))
					{
						_ITaille tmp = new _ITaille();
						tmp.Libelle = libelle;
						tmp.Ordre = SqlDataResult.DataReader.GetInt32(1);
						tmp.No_LibTaille = SqlDataResult.DataReader.GetString(3);
						tmp.LibelleGrille = SqlDataResult.DataReader.GetString(4);
						dicTaille.Add(libelle, tmp);
					}
				}
			});
			readerc.Execute(Source);
			return listGrille;
		}

		/// <summary>
		/// Writes one model. It fills empty numbers with the default, picks or completes a size
		/// grid, resolves tax group and label, converts tax-included prices when asked, builds the
		/// model and criterion with photos, barcodes and per-store articles, and sends everything
		/// as replicator instructions together with stock alert updates. ModifModele starts as the
		/// caller's change flag and may be raised here when barcodes or price mixes differ. On
		/// success the model is marked imported and availability is refreshed.
		/// </summary>
		public void CreationModele(ProgressTraitment Source, StuctureModele stModele, bool ModifModele)
		{
			ContexteMetier contextemetier = _IExtracteur.CreateContexteMetier(Source);

			Instructions ListInstruction = new Instructions();

			//ATTENTION
			ForceChampsDefaut(ref stModele.No_Sous_Famille);
			// Empty or %nil% numbers (sub-family included, on the line above) become 16384 before
			// anything is written.
			ForceChampsDefaut(ref stModele.No_Categorie1);
			ForceChampsDefaut(ref stModele.No_Categorie2);
			ForceChampsDefaut(ref stModele.No_Categorie3);
			ForceChampsDefaut(ref stModele.No_Categorie4);


			// Distinct size labels in first-seen order, trimmed and lowercased. Example: "XL", "xl
			// " and "M" give ["xl", "m"].
			System.Collections.Generic.HashSet<string> hashtaille = new HashSet<string>();

			#region Calcul de la grille de taille
			List<string> taille = new List<string>();
			foreach (structureTaille Tailles in stModele.Tailles.Values)
			{
				if (!hashtaille.Contains(Tailles.Taille.Trim().ToLower()))
				{
					taille.Add(Tailles.Taille.Trim().ToLower());
					hashtaille.Add(Tailles.Taille.Trim().ToLower());
				}
			}

			// Existing grid: cpt counts how many labels are already in it and maxtaille how many
			// usable labels it holds.
			if (stModele.No_Grille_Taille != "")
			{
				Int64 cpt = 0;
				Int64 maxtaille = 0;
				contextemetier.SQLReader(string.Format(@"SELECT count(*), (SELECT count(*) FROM libtaille WHERE no_grille_taille = {0} AND libelle <> '.'  AND libelle <> '?' AND libelle <> '' AND quarantaine = 0) FROM libtaille WHERE no_grille_taille = {0} and libelle IN({1})", stModele.No_Grille_Taille, StringSQL.GenerationINCote(taille)),
					delegate(SQLReaderResult data)
					{
						cpt = data.DataReader.GetInt64(0);
						maxtaille = data.DataReader.GetInt64(1);
					});
				if (cpt != taille.Count)
				{
					// With CreerGrille off, a grid missing labels is completed if it holds fewer
					// than NombreMaxTaille labels, otherwise reported; with it on, an incomplete
					// grid is reported. Every failure stops the model.
					if (_InfoImportation[OptionImportion.CreerGrille].TBool == TBool.False)
					{
						if (maxtaille < contextemetier.UserParams.LocalComportement.NombreMaxTaille)
						{
							MetierGrilleTaille gt = MetierGrilleTaille.LoadFromGrilleTaille(contextemetier, stModele.No_Grille_Taille);
							if (gt.GetGrilleTailleLibelle() == "")
							{
								gt.SetGrilleTailleLibelle("Grille " + DateTime.Now.ToString() + " " + (_CptNomTaille++).ToString());
							}
							
							try
							{
								gt.CompleteGrille(contextemetier, taille, _IExtracteur.GetLog());
								gt.Sauvegarde(contextemetier, false);
							}
							catch (System.Exception e)
							{
								MessageErr(String.Format("Erreur sur {0} : {2} :\n {1}", CodageModele(stModele), e.ToString(), CodageGrille(stModele)));
								return;
							}
						}
						else
						{
							MessageErr(LoadPack.StringFormat("Erreur grille impossible de la compléter : {0} : {1}", CodageModele(stModele), CodageGrille(stModele)));
							return;
						}
					}
					else
					{
						MessageErr(LoadPack.StringFormat("Grille incomplète : {0} : {1}", CodageModele(stModele), CodageGrille(stModele)));
						return;
					}
				}
			}
			else
			{
				// No grid yet: the query picks the grid sharing the most labels, then the smallest
				// distance (absolute sum of +1 for odd and -1 for even order among matches), then
				// the SDIV ratio expression, then the fewest usable labels, then the lowest
				// number.
				Int64 cpt = 0;
				Int64 maxtaille = 0;
				Int64 no_grille_taille=0;

				contextemetier.SQLReader(string.Format(@"SELECT no_grille_taille, cpt, tmax, distance, CASE WHEN cptl2 - cptnum2 <> 0 THEN SDIV( cptl-cptnum, cptl2 - cptnum2 ) ELSE SDIV(cptl,cptnum) END , cptl2 , cptnum2, cptl,cptnum, cptl-cptnum
FROM
(
SELECT gt.no_grille_taille, count(*) as cpt,
(
SELECT count(*)
FROM libtaille as t
WHERE t.no_grille_taille = gt.no_grille_taille AND libelle <> '.' AND libelle <> '?' AND libelle <> '' AND quarantaine = 0
) as tmax,
ABS(SUM(((ordre & 1) * 2) - 1)) as distance
,
(
SELECT COALESCE(SUM(CASE WHEN l in ( '1', '2', '3', '4', '5', '6', '7', '8', '9', '0' ) then 1 ELSE 0 END), 0) FROM (SELECT regexp_split_to_table(t1.libelle, '') as l FROM libtaille as t1 
WHERE t1.no_grille_taille = gt.no_grille_taille) as t 
) as cptnum
,
(
SELECT SUM(length(t2.libelle))  FROM libtaille as t2 WHERE t2.no_grille_taille = gt.no_grille_taille 
) as cptl,
(
SELECT COALESCE(SUM(CASE WHEN l in ( '1', '2', '3', '4', '5', '6', '7', '8', '9', '0' ) then 1 ELSE 0 END), 0) FROM (SELECT regexp_split_to_table(t1.libelle, '') as l FROM libtaille as t1 
WHERE t1.no_grille_taille = gt.no_grille_taille and t1.libelle IN({0}) ) as t 
) as cptnum2
,
(
SELECT SUM(length(t2.libelle))  FROM libtaille as t2 WHERE t2.no_grille_taille = gt.no_grille_taille and t2.libelle IN({0})
) as cptl2

FROM libtaille as s
LEFT JOIN grille_taille as gt USING(no_grille_taille)
WHERE s.libelle IN({0}) AND s.quarantaine = 0 and gt.quarantaine = 0
GROUP BY gt.no_grille_taille
) as gtaille
ORDER BY cpt desc, distance asc,  CASE WHEN cptl2 - cptnum2 <> 0 THEN SDIV( cptl-cptnum, cptl2 - cptnum2 ) ELSE SDIV(cptl,cptnum) END  asc, tmax asc, no_grille_taille asc LIMIT 1", StringSQL.GenerationINCote(taille)),
					delegate(SQLReaderResult data)
					{
						no_grille_taille = data.DataReader.GetInt64(0);
						cpt = data.DataReader.GetInt64(1);
						maxtaille = data.DataReader.GetInt64(2);
					});

				if (_InfoImportation[OptionImportion.CreerGrille].TBool == TBool.False)
				{
					// With CreerGrille off, a new grid is created when nothing matches or when at
					// most half the sizes match and more than two are missing. Example: 10 sizes
					// with 4 matches gives 4 ≤ 5 and 6 > 2, so a new grid.
					if (cpt == 0 || (cpt <= taille.Count / 2d && taille.Count - cpt > 2))
					{
						MetierGrilleTaille gt = new MetierGrilleTaille(contextemetier.UserParams);
						gt.SetGrilleTailleLibelle("Grille " + DateTime.Now.ToString() + " " + (_CptNomTaille++).ToString());
						try
						{
							gt.CompleteGrille(contextemetier, taille, _IExtracteur.GetLog());
							gt.Sauvegarde(contextemetier, true);
							no_grille_taille = gt.GetGrilleTailleNoGrilleTaille();
						}
						catch (System.Exception e)
						{
							MessageErr(String.Format("Erreur sur {0} : {2} :\n {1}", CodageModele(stModele), e.ToString(), CodageGrille(stModele)));
						}
					}
					else if (cpt != taille.Count)
					{
						// A partial match is completed in place when that grid holds fewer than
						// NombreMaxTaille labels; otherwise a new grid is made. Errors are logged
						// and leave the number as it was.
						if (no_grille_taille != 0 && maxtaille < contextemetier.UserParams.LocalComportement.NombreMaxTaille)
						{
							MetierGrilleTaille gt = MetierGrilleTaille.LoadFromGrilleTaille(contextemetier, no_grille_taille.ToString());
							if (gt.GetGrilleTailleLibelle() == "")
							{
								gt.SetGrilleTailleLibelle("Grille " + DateTime.Now.ToString() + " " + (_CptNomTaille++).ToString());
							}

							try
							{
								gt.CompleteGrille(contextemetier, taille, _IExtracteur.GetLog());
								gt.Sauvegarde(contextemetier, false);
							}
							catch (System.Exception e)
							{
								MessageErr(String.Format("Erreur sur {0} : {2} :\n {1}", CodageModele(stModele), e.ToString(), CodageGrille(stModele)));
							}
						}
						else
						{
							MetierGrilleTaille gt = new MetierGrilleTaille(contextemetier.UserParams);
							gt.SetGrilleTailleLibelle("Grille " + DateTime.Now.ToString() + " " + (_CptNomTaille++).ToString());
							try
							{
								gt.CompleteGrille(contextemetier, taille, _IExtracteur.GetLog());
								gt.Sauvegarde(contextemetier, true);
								no_grille_taille = gt.GetGrilleTailleNoGrilleTaille();
							}
							catch (System.Exception e)
							{
								MessageErr(String.Format("Erreur sur {0} : {2} :\n {1}", CodageModele(stModele), e.ToString(), CodageGrille(stModele)));
							}
						}
					}

					// A grid number still at 0 after these attempts stops the model without a
					// further message.
					if (no_grille_taille == 0)
					{
						return;
					}
				}
				else
				{
					// With CreerGrille on, the best grid is used as found, even if partial; sizes
					// missing from it are reported per store in the article loop.
					if (no_grille_taille == 0)
					{
						MessageErr(LoadPack.StringFormat("Grille introuvable : {0} : {1}", CodageModele(stModele), CodageGrille(stModele)));
						return;
					}
				}

				stModele.No_Grille_Taille = no_grille_taille.ToString();
			}
			#endregion

			// Grids are reloaded after any creation or completion so the new labels are found.
			Dictionary<string, Dictionary<string, _ITaille>> dicgrille = GetGrilles(Source);
			
			if (dicgrille == null)
			{
				return;
			}

			if (stModele.No_Sous_Famille == "")
			{
				throw new UEG_Exception(16777319, new object[] { LoadPack.Translate("Sous-Famille") });
			}

			String no_etiquette = "";
			String no_taxe="";

			// Tax group and label come from the sub-family unless it is the default 16384; an
			// empty result falls back to the user defaults, then to the value most used across
			// sous_famille rows.
			if (stModele.No_Sous_Famille != "16384")
			{
				SQLDirectReader readergrp = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT no_groupe_taxe, no_etiquette FROM sous_famille WHERE no_sous_famille = '{0}'", stModele.No_Sous_Famille));
				readergrp.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						no_taxe = SqlDataResult.DataReader.GetString(0);
						no_etiquette = SqlDataResult.DataReader.GetString(1);
					}
				});
				readergrp.Execute(Source);
			}

			if (no_taxe == "")
			{
				no_taxe = Parametre.CurrentUser.Params.LocalComportement.TaxeDefault;
				if (no_taxe == "")
				{
					SQLDirectReader readergrp = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT no_groupe_taxe FROM (SELECT no_groupe_taxe,  count(*) as cpt FROM sous_famille GROUP BY no_groupe_taxe) As t ORDER BY cpt  desc LIMIT 1"));
					readergrp.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
					{
						while (SqlDataResult.DataReader.Read())
						{
							Reader.CancelCheck();
							no_taxe = SqlDataResult.DataReader.GetString(0);
						}
					});
					readergrp.Execute(Source);
				}
			}

			if (no_etiquette == "")
			{
				no_etiquette = Parametre.CurrentUser.Params.LocalComportement.EtiquetteDefault;
				if (no_etiquette == "")
				{
					SQLDirectReader readergrp = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT no_etiquette FROM (SELECT no_etiquette,  count(*) as cpt FROM sous_famille GROUP BY no_etiquette) As t ORDER BY cpt  desc LIMIT 1"));
					readergrp.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
					{
						while (SqlDataResult.DataReader.Read())
						{
							Reader.CancelCheck();
							no_etiquette = SqlDataResult.DataReader.GetString(0);
						}
					});
					readergrp.Execute(Source);
				}
			}

			// The Force settings replace both values with the user defaults, whatever was found
			// above.
			if (Parametre.CurrentUser.Params.LocalComportement.ForceEtiquette)
			{
				no_etiquette = Parametre.CurrentUser.Params.LocalComportement.EtiquetteDefault;
			}

			if (Parametre.CurrentUser.Params.LocalComportement.ForceTaxe)
			{
				no_taxe = Parametre.CurrentUser.Params.LocalComportement.TaxeDefault;
			}

			TypeParametre.Arrondi CArrondi = (TypeParametre.Arrondi)_InfoImportation[OptionImportion.TypeArrondi].Donnee;

			#region Création du SModele
			SModele gts_modele = new SModele();

			gts_modele.No_Sous_Famille = stModele.No_Sous_Famille;
			gts_modele.No_Categorie1 = stModele.No_Categorie1;
			gts_modele.No_Categorie2 = stModele.No_Categorie2;
			gts_modele.No_Categorie3 = stModele.No_Categorie3;
			gts_modele.No_Categorie4 = stModele.No_Categorie4;
			gts_modele.No_Grille_Taille = stModele.No_Grille_Taille;

			gts_modele.No_Marque = stModele.No_Marque;

			gts_modele.Libelle = stModele.LibelleModele;
			gts_modele.Code_Modele = stModele.Code_Modele;
			gts_modele.No_Groupe_Taxe = no_taxe;
			// PASurTTC: the catalogue price is tax-included. The rate is the one with ordre 1
			// valid now, tax = PCF × rate / (rate + 1), and the net price is scaled by P100Pa
			// percent. Example: PCF 120, rate 0.2, P100Pa 50 gives tax 20, net 100, new price
			// 50.00, stored in PARevient, PA_Reel and PCF.
			if (_InfoImportation[OptionImportion.PASurTTC].TBool == TBool.True)
			{
				decimal taux = 0;
				SQLDirectReader readergrp = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT taux FROM groupe_taxe LEFT JOIN taxe USING(no_groupe_taxe) LEFT JOIN tauxtaxe USING(no_taxe) WHERE no_groupe_taxe = {0} AND date_debut <= '{1}' AND date_fin >= '{1}' and ordre = 1 ", no_taxe, StringSQL.FormatSQLDate(DateTime.UtcNow)));
				readergrp.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						taux = SqlDataResult.DataReader.GetDecimal(0);
					}
				});
				readergrp.Execute(Source);

				foreach (var _Tailles in stModele.Tailles.Values)
				{
					decimal montanttaxe = Math.Round(_Tailles.PCF * taux / (taux + 1), 2);
					decimal nouveauPA = Math.Round((_Tailles.PCF - montanttaxe) * Convert.ToInt32(_InfoImportation[OptionImportion.P100Pa].Donnee) / 100, 2);

					_Tailles.PARevient = nouveauPA;
					_Tailles.PA_Reel = nouveauPA;
					_Tailles.PCF = nouveauPA;
				}
			}
			gts_modele.No_Etiquette = no_etiquette;

			gts_modele.Ecotaxe = stModele.Ecotaxe;
			// An empty model number leaves the model to be inserted; a known number makes the
			// instructions target it.
			gts_modele.SetNo_Modele(stModele.No_Modele);

			// Indices, weight and dimensions are text converted to integers here; volume is set
			// only when all three dimensions are present.
			if (stModele.Indices != "")
				gts_modele.Encombrement = Convert.ToInt32(stModele.Indices);
			if (stModele.Poids != "")
				gts_modele.Poids = Convert.ToInt32(stModele.Poids);
			if (stModele.Longueurs != "" && stModele.Largeurs != "" && stModele.Hauteurs != "")
				gts_modele.Volume = new int[] { Convert.ToInt32(stModele.Longueurs), Convert.ToInt32(stModele.Largeurs), Convert.ToInt32(stModele.Hauteurs) };


			// ForceNew is called unless ForceModele is on and the model differs from the database.
			if (_InfoImportation[OptionImportion.ForceModele].TBool == TBool.False || !stModele.ModifModele)
			{
				gts_modele.ForceNew();
			}
			#endregion Fin de création du SModele

			#region Création du TCritmod
			SCritMod gts_critmod = new SCritMod();

			gts_critmod.Niveau1.Libelle = stModele.N1;
			gts_critmod.Niveau2.Libelle = stModele.N2;
			gts_critmod.Niveau3.Libelle = stModele.N3;
			gts_critmod.Niveau4.Libelle = stModele.N4;
			
			gts_critmod.Libelle = stModele.LibelleCritere;
			gts_critmod.Tag = stModele.TagCritere;
			gts_critmod.No_Collection = stModele.No_Collection;
			gts_critmod.No_Saison = stModele.No_Saison;
			gts_critmod.Pm = stModele.Pm;
			gts_critmod.Vrac = stModele.Vrac;

			// The colis grid label is resolved again here, since _ControleModification replaced
			// the resolved value with the stored one.
			if (stModele.NomGrilleCollis != "")
			{
				MetierColis metiercolis = MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.NomGrilleCollis);
				if (metiercolis.GetColisGrilleNoColisGrille().HasValue)
					gts_critmod.No_ColisGrille = metiercolis.GetColisGrilleNoColisGrille().ToString();
				else
					gts_critmod.No_ColisGrille = "%nil%";
			}
			else
			{
				gts_critmod.No_ColisGrille = "%nil%";
			}

			gts_critmod.SetNo_Critmod(stModele.No_CritMod);
			gts_critmod.SauvePhoto = false;

			// Same rule for the criterion: ForceNew is called unless ForceModele is on and the
			// criterion changed.
			if (_InfoImportation[OptionImportion.ForceModele].TBool == TBool.False || !stModele.ModifCritmod)
			{
				gts_critmod.ForceNew();
			}

			// Photos are written only when ModifPhoto is set: an empty list clears the sequence to
			// %nil%, otherwise a new sequence replaces the old one, and a failed save leaves
			// SauvePhoto false.
			if (stModele.ModifPhoto)
			{
				if (stModele.Photos.Count == 0)
				{
					gts_critmod.No_SequencePhoto = "%nil%";
				    gts_critmod.SauvePhoto = true;

				}
				else
				{
					MetierSequencePhoto metiersequencephoto = new MetierSequencePhoto(contextemetier.UserParams);
					metiersequencephoto.SetOldNoSequencePhoto(stModele.No_SequencePhoto);
					foreach (PhotoCrit item in stModele.Photos)
					{
						metiersequencephoto.AddPhoto(item.Md5, item.PhotoBytes);
					}

					try
					{
						metiersequencephoto.Sauvegarde(contextemetier, true);
						gts_critmod.SauvePhoto = true;
						gts_critmod.No_SequencePhoto = metiersequencephoto.GetSequencePhotoNoSequencePhoto().ToString();
						_IExtracteur.Message(LoadPack.StringFormat("Importation photo de : {0}", stModele.CheminDeLaPhoto));
					}
					catch (Exception eph)
					{
						MessageErr(LoadPack.StringFormat("Erreur d'importation photo de : {0}", stModele.CheminDeLaPhoto));
						_IExtracteur.WriteException(eph);
					}
				}
			}
			#endregion

			#region Articles
			#region Génération des gencods
			// -1 marks that no previous size has been seen yet, so the first size is never
			// compared.
			decimal precPCF = -1, precPV = -1, precPAR = -1;
			gts_critmod.Gencods = new TGencods();

			TTypeDeCode Type = TTypeDeCode.PointVente;
			if (_InfoImportation[OptionImportion.CodePolaris].TBool == TBool.True)
			{
				Type = TTypeDeCode.Polaris;
			}
			else if (_InfoImportation[OptionImportion.CodeBizarre].TBool == TBool.True)
			{
				Type = TTypeDeCode.RefFournisseurSansNorme;
			}
			else if (_InfoImportation[OptionImportion.CodeDoublon].TBool == TBool.True)
			{
				Type = TTypeDeCode.Doublon;
			}


			// A grid absent from GetGrilles, which excludes quarantined grids, stops the model.
			if (!dicgrille.ContainsKey(stModele.No_Grille_Taille))
			{
				MessageErr(LoadPack.StringFormat("La grille de taille du modele est en quarantaine : {0}", CodageModele(stModele)));
				return;
			}

			Dictionary<string, _ITaille> ListTaille = dicgrille[stModele.No_Grille_Taille];
			foreach (structureTaille Tailles in stModele.Tailles.Values)
			{
				// Sizes whose label is not in the grid get no barcode; the article loop reports
				// them.
				if (ListTaille.ContainsKey(Tailles.Taille))
				{
					TGencod Tmp_Gencode = new TGencod();
					Tmp_Gencode.No_CritMod = stModele.No_CritMod;
					Tmp_Gencode.No_LibTaille = ListTaille[Tailles.Taille].No_LibTaille;
					Tmp_Gencode.Type = Type;
					// A barcode containing "_auto_" is replaced by an automatically computed
					// point-of-sale barcode built from DebutGencod padded to 12 with "_" plus
					// "<key>". Example: "200" gives "200_________<key>".
					if (Tailles.Gencod.IndexOf("_auto_") >= 0)
					{
						string debutgencod = _InfoImportation[OptionImportion.DebutGencod].String;
						debutgencod = debutgencod.PadRight(12, '_');
						debutgencod += "<key>";
						Tmp_Gencode.AutoCalCul = new AutoCalCul[] { new RepGestionBase.Replication.AutoCodeBarres(debutgencod, new TTypeDeCode[] { TTypeDeCode.PointVente }) };
						Tmp_Gencode.Type = TTypeDeCode.PointVente;

						Int64 nbragencods = 0;
						// For an existing criterion and size, the automatic barcode is added only
						// when no point-of-sale code exists yet; a new criterion always receives
						// it.
						if (ListTaille[Tailles.Taille].No_LibTaille != "" && stModele.No_CritMod != "")
						{
							SQLDirectReader readergrp = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT count(*) FROM code AS c LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) WHERE cc.no_libtaille = {0} and cc.no_critmod = {1} AND c.type = {2}", ListTaille[Tailles.Taille].No_LibTaille, stModele.No_CritMod, (int)TTypeDeCode.PointVente));
							readergrp.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
							{
								while (SqlDataResult.DataReader.Read())
								{
									nbragencods = SqlDataResult.DataReader.GetInt64(0);
									break;
								}
							});
							readergrp.Execute(Source);
						}

						if (nbragencods == 0)
						{
							gts_critmod.Gencods.Add(Tmp_Gencode);
						}
					}
					else
					{
						Tmp_Gencode.Code = Tailles.Gencod;
						gts_critmod.Gencods.Add(Tmp_Gencode);
					}

					if (Tailles.GencodBis != "")
					{
						TGencod Tmp_Gencode2 = new TGencod();
						Tmp_Gencode2.Code = Tailles.GencodBis;
						Tmp_Gencode2.No_CritMod = stModele.No_CritMod;
						Tmp_Gencode2.No_LibTaille = ListTaille[Tailles.Taille].No_LibTaille;
						Tmp_Gencode2.Type = Type;
						gts_critmod.Gencods.Add(Tmp_Gencode2);
					}

					// For an unchanged existing criterion, the barcodes are looked up; if none is
					// found, or one belongs to another criterion, the criterion is treated as
					// changed so the barcodes are written.
					if (!ModifModele && gts_critmod.No_Critmod != "" && Tailles.Gencod.IndexOf("_auto_") < 0)
					{
						bool testg = true;
						SQLDirectReader readergrp = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT cc.no_critmod FROM code AS c LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) WHERE (c.code = '{0}' or (c.code = '{1}' AND '{1}' <> '')) AND c.type = {2}", Tailles.Gencod.Replace("'", "''"), Tailles.GencodBis.Replace("'", "''"), (int)Type));
						readergrp.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
						{
							while (SqlDataResult.DataReader.Read())
							{
								testg = false;
								if (gts_critmod.No_Critmod != SqlDataResult.DataReader.GetString(0))
								{
									testg = true;
									break;
								}
							}
						});
						readergrp.Execute(Source);

						if (testg)
						{
							ModifModele = true;
						}
					}
				}

				// Consecutive sizes with different prices set Pm; an existing criterion that did
				// not have Pm is also marked as changed. Example: sale prices 10 then 12 set Pm.
				if (precPCF != -1)
				{
					if (precPCF != Tailles.PCF || precPV != Tailles.Pv || precPAR != Tailles.PA_Reel)
					{
						if (stModele.No_CritMod == "")
						{
							gts_critmod.Pm = true;
						}
						else if(!gts_critmod.Pm)
						{
							gts_critmod.Pm = true;
							ModifModele = true;
						}
					}
				}
				precPCF = Tailles.PCF;
				precPV = Tailles.Pv;
				precPAR = Tailles.PA_Reel;
			}
			#endregion

			#region Articles
			// Articles go to the model's store if it has one, otherwise to every store in
			// _ListMagasin.
			List<string> listgoodmagasin = null;
			if (stModele.No_Magasin != "")
			{
				listgoodmagasin = new List<string>();
				listgoodmagasin.Add(stModele.No_Magasin);
			}
			else
			{
				listgoodmagasin = _ListMagasin;
			}

			bool nbr_taille = false;
			
			foreach (string no_mag in listgoodmagasin)
			{
				Dictionary<string, int> dictailleexiste = new Dictionary<string, int>();

				decimal pa=0, pamp=0, pcf = 0, pv = 0;
				bool test = false;
				// For an existing criterion without Pm, the first stored article of the store
				// supplies the prices for every size, and test records that one was found.
				if(stModele.No_CritMod != "")
				{
					if (!stModele.Pm)
					{
						decimal r_pcf = 0, r_pa = 0, r_pv = 0, r_pamp = 0;

						SQLDirectReader readergrp = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT a.pa_hc, a.pa, a.pva, a.pamp FROM article AS a WHERE a.no_critmod = '{0}' AND a.no_magasin = '{1}'", stModele.No_CritMod, no_mag));
						readergrp.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
						{
							while (SqlDataResult.DataReader.Read())
							{
								test = true;
								r_pcf = SqlDataResult.DataReader.GetDecimal(0);
								r_pa = SqlDataResult.DataReader.GetDecimal(1);
								r_pv = SqlDataResult.DataReader.GetDecimal(2);
								r_pamp = SqlDataResult.DataReader.GetDecimal(3);
								break;
							}
						});
						readergrp.Execute(Source);
						if (test)
						{
							pcf = r_pcf;
							pa = r_pa;
							pv = r_pv;
							pamp = r_pamp;
						}
					}

					// Existing sizes of the store with their stock alert, keyed by libtaille
					// number.
					SQLDirectReader readerqsm = new SQLDirectReader(_IExtracteur.SqlConnection, String.Format("SELECT DISTINCT a.no_libtaille, a.qsm FROM article AS a WHERE a.no_critmod = '{0}' AND a.no_magasin = '{1}'", stModele.No_CritMod, no_mag));
					readerqsm.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
					{
						while (SqlDataResult.DataReader.Read())
						{
							Reader.CancelCheck();
							dictailleexiste.Add(SqlDataResult.DataReader.GetString(0), SqlDataResult.DataReader.GetInt32(1));
						}
					});
					readerqsm.Execute(Source);
				}

				foreach (structureTaille Tailles in stModele.Tailles.Values)
				{
					// Without stored prices, each size uses its imported prices, and PA_Reel also
					// fills pamp.
					if (!test)
					{
						pa = Tailles.PA_Reel;
						pcf = Tailles.PCF;
						pv = Tailles.Pv;
						pamp = Tailles.PA_Reel;
					}

					if (ListTaille.ContainsKey(Tailles.Taille))
					{
						// An existing size only gets a qsm update when the stock alert column is
						// active and the value differs; its article is rewritten only when the
						// model changed and Pm is off on stModele.
						if (dictailleexiste.ContainsKey(ListTaille[Tailles.Taille].No_LibTaille))
						{
							if (_InfoImportation[ChampDImportation.StockAlert].Actif && dictailleexiste[ListTaille[Tailles.Taille].No_LibTaille] != Tailles.StockA)
							{
								InstructionUpdateWithCondition modifQsm =
									new InstructionUpdateWithCondition(
											"article",
											new Field[] { new Field("qsm", Tailles.StockA) },
											"no_critmod = {0} AND no_libtaille = {1} AND no_magasin = {2}",
											new Field[] { 
																new Field("no_critmod", stModele.No_CritMod), 
																new Field("no_libtaille", ListTaille[Tailles.Taille].No_LibTaille), 
																new Field("no_magasin", no_mag) 
															});
								ListInstruction.Add(modifQsm);
							}
							if (stModele.Pm || !ModifModele)
							{
								continue;
							}
						}

						// Currency conversion applies only to imported prices, never to prices
						// read from existing articles; the sale price is also rounded with the
						// TypeArrondi mode.
						if (_ForcerMonnaies && !test)
						{
							LMonnaies Devise = RetourMonnaiesMagasin(no_mag, Source);

							pcf = Devise.ToConvert(pcf, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
							pa = Devise.ToConvert(pa, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
							pv = CArrondi.Round(Devise.ToConvert(pv, _Monnaies, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
							pamp = Devise.ToConvert(pamp, _Monnaies, _UserParams.LocalComportement.TailleDecimal);
						}

						RArticle article = new RArticle();

						article.No_Critmod = stModele.No_CritMod;
						article.No_Magasin = no_mag;
						article.No_LibTaille = ListTaille[Tailles.Taille].No_LibTaille;
						article.PA = pa;
						article.PA_HC = pcf;
						if (_InfoImportation[ChampDImportation.StockAlert].Actif)
						{
							article.QSM = Tailles.StockA;
							article.PasDeQSM = false;
						}
						article.PVA = pv;

						gts_critmod.Articles.Add(article);

						nbr_taille = true;

						// A zero sale price is still written but reported per size and store.
						if (pv == 0)
						{
							MessageErr(LoadPack.StringFormat("La taille ({0}) pour le modèle ({1}) a un prix de vente à 0", Tailles.Taille, CodageModele(stModele)));
						}
					}
					else
					{
						MessageErr(LoadPack.StringFormat("La taille ({0}) n'existe pas pour le modèle ({1})", Tailles.Taille, CodageModele(stModele)));
					}
				}
			}

			gts_modele.CritMods.Add(gts_critmod);
			#endregion Fin des articles
			#endregion Fin Génération gencods et articles

			Instructions opInst = null;

			// Model instructions are generated only when something changed or at least one article
			// was added; otherwise only the stock alert updates are sent.
			if (ModifModele || nbr_taille)
			{
				opInst = gts_modele.InstructionWrite();

				// The RFS link is added only when a reference sub-family was found for the default
				// sub-family and the model produced its field.
				if (gts_modele.MagicFieldModele != null && stModele.No_Ref_Sous_Famille != "")
				{
					InstInsertLienMagic InstInsertLienModeleRFS = new InstInsertLienMagic("ref_rfs_modele", new Field[] { new Field("no_ref_sous_famille", stModele.No_Ref_Sous_Famille), gts_modele.MagicFieldModele }, false);
					opInst.Add(InstInsertLienModeleRFS);
				}
			}
			else
			{
				opInst = new Instructions();
			}

			opInst.Add(ListInstruction);

			try
			{
				// After sending, the criterion and model numbers returned by the replicator
				// replace the local ones, so DispoModele and later stages use the stored numbers.
				if (opInst.Count > 0)
				{
					NoReturns SqlReturn = _IExtracteur.SendToReplicateur(Source, opInst);
					
					_IExtracteur.Message(LoadPack.StringFormat("Importation de : {0}", CodageModele(stModele)));
					stModele.No_CritMod = SqlReturn.ReturnNo_Interne("critmod");
					stModele.No_Modele = SqlReturn.ReturnNo_Interne("modele");
				}
				// The model is marked imported even when there was nothing to send; an exception
				// below leaves the flag as it was and logs the error.
				stModele.DejaImporter = true;

				if (stModele.No_CritMod != "" && stModele.No_CritMod != null)
					DispoModele(contextemetier, stModele, dicgrille);
			}
			catch (Exception SQL_Insert_User_TVA_e)
			{
				MessageErr(LoadPack.StringFormat("Erreur d'importation de : {0}", CodageModele(stModele)));
				_IExtracteur.WriteException(SQL_Insert_User_TVA_e);
			}
		}

		/// <summary>
		/// Refreshes the availability of every size found in the model's grid, using the libtaille
		/// number as key; sizes not in the grid, or a grid not in the list, are skipped.
		/// </summary>
		private void DispoModele(ContexteMetier contextemetier, StuctureModele stModele, Dictionary<string, Dictionary<string, _ITaille>> ListGrille)
		{
			if (ListGrille != null && ListGrille.ContainsKey(stModele.No_Grille_Taille))
			{
				Dictionary<string, _ITaille> ListTaillePoly = ListGrille[stModele.No_Grille_Taille];
				MetierDisponibilite dispo = MetierDisponibilite.LoadFromCritmod(contextemetier, stModele.No_CritMod, true);
				foreach (structureTaille Tailles in stModele.Tailles.Values)
				{
					if (ListTaillePoly.ContainsKey(Tailles.Taille))
					{
						dispo.AddDispo(Convert.ToInt64(ListTaillePoly[Tailles.Taille].No_LibTaille), Tailles.TypeDispo , Tailles.DateDispo, Tailles.StockFourn, Tailles.TypeDispoPack, Tailles.DateDispoPack, Tailles.DateMEP, Tailles.VracTaille);
					}
				}
				dispo.Sauvegarde(contextemetier, true);
			}
		}

		#region Private Fonctions
		/// <summary>
		/// Replaces an empty or %nil% number with 16384 through the ref argument.
		/// </summary>
		private void ForceChampsDefaut(ref string No_Interne)
		{
			if (No_Interne == "" || No_Interne == "%nil%")
			{
				No_Interne = "16384";
			}
		}

		#endregion
		#endregion Fin

		/// <summary>
		/// Prepares the progress display and empties the model dictionary, so a new run does not
		/// reuse models from the previous one.
		/// </summary>
		protected override void Init(ProgressTraitment Source)
		{
			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des modèles"), LoadPack.Translate("Traitement du fichier"), false));
			Source.Stats.Invalidate();

			_IExtracteur.Message(LoadPack.Translate("Traitement des modèles"));

			_DicListeModele.Clear();
		}

		/// <summary>
		/// Sends the base-class instructions in batches; a batch is sent once it exceeds 20, so 45
		/// instructions go out as 21, 21 and 3.
		/// </summary>
		protected override void Fin(ProgressTraitment Source)
		{
			if (_Instructions.Count > 0)
			{
				_IExtracteur.Message(LoadPack.Translate("Création des nouveaux mappages"));
				Instructions Instcage = new Instructions();
				foreach (Instruction item in this._Instructions)
				{
					Instcage.Add(item);
					if (Instcage.Count > 20)
					{
						_IExtracteur.SendToReplicateur(Source, Instcage);
						Instcage = new Instructions();
					}
				}
				if (Instcage.Count > 0)
				{
					_IExtracteur.SendToReplicateur(Source, Instcage);
				}
			}
		}

		/// <summary>
		/// Label used in messages: the uppercased model code, "-" and FormatString.SansChaineVide
		/// over the four level labels.
		/// </summary>
		string CodageModele(StuctureModele StuctureModele)
		{
			return String.Format("{0}-{1}", StuctureModele.Code_Modele.ToUpper(), FormatString.SansChaineVide(new string[] { StuctureModele.N1, StuctureModele.N2, StuctureModele.N3, StuctureModele.N4 }));
		}

		/// <summary>
		/// Comma-separated uppercased size labels for messages. Example: sizes "m" and "xl" give
		/// "M, XL".
		/// </summary>
		string CodageGrille(StuctureModele StuctureModele)
		{
			StringBuilder sb = new StringBuilder();

			int cpt = 0;
			foreach (structureTaille Taille in StuctureModele.Tailles.Values)
			{
				if (cpt > 0)
				{
					sb.Append(", ");
				}
				sb.Append(Taille.Taille.ToUpper());
				cpt++;
			}
			return sb.ToString();
		}
		
		#region Classe privée
		#region _ITaille
		/// <summary>
		/// One size of a grid as loaded by GetGrilles, keyed there by its lowercased label.
		/// </summary>
		class _ITaille
		{
			public int Ordre = 0;
			public string No_LibTaille = "";
			public string Libelle = "";
			public string LibelleGrille = "";

			public _ITaille()
			{
			}
		}

		#endregion

		#region StuctureModele

		/// <summary>
		/// Working record for one model across Import, Enregistrement and CreationModele. No_
		/// fields hold database numbers, while Sous_Famille, Marque, Categorie and the other
		/// plain-label fields hold the codes Enregistrement looks up when a number is unusable.
		/// </summary>
		public class StuctureModele
		{
			public decimal Ecotaxe = 0;
			public bool ModifModele = false;
			public bool ModifCritmod = false;
			/// <summary>
			/// Set from the stored criterion and raised when sizes have different prices; when
			/// true, existing articles keep their prices in CreationModele.
			/// </summary>
			public bool Pm;
			/// <summary>
			/// Set by _ControlGencod, RechercheExistant and CreationModele; Enregistrement drops
			/// models with it set when Graphique is on.
			/// </summary>
			public bool DejaImporter = false;
			public bool ModifPhoto = false;
			public string Code_Modele = "";
			public string LibelleModele = "";
			public string No_Sous_Famille = "";
			public string No_Ref_Sous_Famille = "";
			public string No_Marque = "";
			public string No_Categorie1 = "";
			public string No_Categorie2 = "";
			public string No_Categorie3 = "";
			public string No_Categorie4 = "";
			public string No_Niveau1 = "";
			public string No_Niveau2 = "";
			public string No_Niveau3 = "";
			public string No_Niveau4 = "";
			public string No_Saison = "";
			public string No_Collection = "";
			public string No_Magasin = "";
			public string LibelleCritere = "";
			public string TagCritere = "";

			public string N1 = "";
			public string N2 = "";
			public string N3 = "";
			public string N4 = "";

			public string Sous_Famille = "";
			public string Marque = "";
			public string Categorie1 = "";
			public string Categorie2 = "";
			public string Categorie3 = "";
			public string Categorie4 = "";
			public string Saison = "";
			public string Collection = "";
			public string Magasin = "";
			/// <summary>
			/// Sizes keyed by main barcode.
			/// </summary>
			public Dictionary<string, structureTaille> Tailles = new Dictionary<string, structureTaille>();

			public string No_Modele = "";
			public string No_CritMod = "";
			public string No_Grille_Taille = "";

			/// <summary>
			/// %nil% means no photo sequence, which lets _CalculPhoto load photos.
			/// </summary>
			public string No_SequencePhoto = "%nil%";
			public string CheminDeLaPhoto = "";
			/// <summary>
			/// Photo order is the index compared against the stored sequence.
			/// </summary>
			internal List<PhotoCrit> Photos = new List<PhotoCrit>();

			public string NomGrilleCollis = "";
			public string No_ColisGrille = "";
			public bool Vrac = true;
			public string Indices = "";
			public string Poids = "";
			public string Longueurs = "";
			public string Largeurs = "";
			public string Hauteurs = "";
		}

		/// <summary>
		/// One size of a model: prices, stock alert, availability data, size label and barcodes.
		/// </summary>
		public class structureTaille
		{
			public decimal PCF = 0;
			public decimal PA_Reel = 0;
			public decimal Pv = 0;
			/// <summary>
			/// Filled only by the PASurTTC conversion in CreationModele.
			/// </summary>
			public decimal PARevient = 0;

			public int StockA = 0;

			public int StockFourn = 0;
			public DateTime? DateDispo;
			public DateTime? DateDispoPack;
			public DateTime? DateMEP;
			
			public string Taille = "";
			public string Gencod = "";
			public string GencodBis = "";

			public MetierDisponibilite.TypeDispo TypeDispo = MetierDisponibilite.TypeDispo.None;
			public MetierDisponibilite.TypeDispo TypeDispoPack = MetierDisponibilite.TypeDispo.None;
			public bool VracTaille = true;
		}

		/// <summary>
		/// A processed photo: encoded bytes and their hexadecimal MD5, which _CalculPhoto compares
		/// with the database.
		/// </summary>
		internal class PhotoCrit
		{
			public byte[] PhotoBytes;
			public string Md5 = "";
		}

		/// <summary>
		/// JSON answer of the photo lookup URL read by DataContractJsonSerializer; only result is
		/// used.
		/// </summary>
		[DataContractAttribute]
		public class RecherPhotoWeb
		{
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string cTime;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string ErrMsg;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string error;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string numResults;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public Result result = new Result();
		}
		/// <summary>
		/// Numbered results "1" to "9"; AddPhoto skips the ones that are absent.
		/// </summary>
		[DataContractAttribute]
		public class Result
		{
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Name = "1")]
			public PhotoWeb P1;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Name = "2")]
			public PhotoWeb P2;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Name = "3")]
			public PhotoWeb P3;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Name = "4")]
			public PhotoWeb P4;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Name = "5")]
			public PhotoWeb P5;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Name = "6")]
			public PhotoWeb P6;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Name = "7")]
			public PhotoWeb P7;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Name = "8")]
			public PhotoWeb P8;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false, Name = "9")]
			public PhotoWeb P9;
		}
		/// <summary>
		/// One lookup result; only img_preview_zoom is read, by AddPhoto.
		/// </summary>
		[DataContractAttribute]
		public class PhotoWeb
		{
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string ID;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string dateCreated;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string str_mandant;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string gtin;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string cc_gtin;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string img_cache;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string img_cache_detail;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string img_cache_list;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string img_cache_info;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string img_preview;
			[DataMemberAttribute(EmitDefaultValue = false, IsRequired = false)]
			public string img_preview_zoom;
		}

		#endregion
		#endregion
	}
}
