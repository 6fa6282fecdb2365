/*
 * Turns one import line's configured fields into a SQL WHERE fragment that locates an existing
 * model row, and into a dash-joined key for that model. The constructor reads table and column
 * descriptions from the extractor once. RetourWhere then reads each import field from the
 * extractor's import settings and resolves brand, sub-family, category, level and size codes to
 * database numbers or labels through the extractor's _CalculNo lookups. It appends a condition
 * only where the matching control option is 0. All lookups finish before the WHERE is assembled,
 * because the size subquery reuses the conditions already built. The fragment refers to table
 * aliases m, n1 to n4 and lt, which the receiving query must define.
 */
using System;
using System.Linq;
using System.Text;
using RepCommon;
using TemplateObjet;

namespace mellaNia.Utilitaire
{
	/// <summary>
	/// Holds one extractor and a default brand number. Create it only after the extractor's
	/// InfoTables are filled, because the constructor reads them at once.
	/// </summary>
	class RModele
    {
        /// <summary>
        /// Extracteur principal
        /// </summary>
        private Extracteur _Extracteur;

		/// <summary>
		/// Table descriptions fetched by name in the constructor, so RetourWhere can size inputs
		/// without looking tables up again.
		/// </summary>
		private RepCommon.InfoTable infomodele;
		private RepCommon.InfoTable inforfs;
		private RepCommon.InfoTable infomarque;

		private RepCommon.InfoTable infocategorie1;
		private RepCommon.InfoTable infocategorie2;
		private RepCommon.InfoTable infocategorie3;
		private RepCommon.InfoTable infocategorie4;

		private RepCommon.InfoTable infolniveau1;
		private RepCommon.InfoTable infolniveau2;
		private RepCommon.InfoTable infolniveau3;
		private RepCommon.InfoTable infolniveau4;

		private RepCommon.InfoTable infolgrtaille;


		/// <summary>
		/// Column descriptions passed to ALaBonneTaille together with the matching raw value.
		/// infocoderfs also supplies the Taille limit for concatenated sub-family codes.
		/// </summary>
		private RepCommon.DescriptionChamp infocodemodele;
		private RepCommon.DescriptionChamp infocoderfs;
		private RepCommon.DescriptionChamp infocodemarque;

		private RepCommon.DescriptionChamp infocodecat1;
		private RepCommon.DescriptionChamp infocodecat2;
		private RepCommon.DescriptionChamp infocodecat3;
		private RepCommon.DescriptionChamp infocodecat4;

		/// <summary>
		/// The four level columns and the size column are all the libelle column of their tables,
		/// so level and size inputs are sized as labels, not as codes.
		/// </summary>
		private RepCommon.DescriptionChamp infon1;
		private RepCommon.DescriptionChamp infon2;
		private RepCommon.DescriptionChamp infon3;
		private RepCommon.DescriptionChamp infon4;

		private RepCommon.DescriptionChamp infotaille;
		/// <summary>
		/// Brand number used in place of a lookup when the brand column is inactive in the import
		/// settings.
		/// </summary>
		private string _No_Marque = "";
		public RModele ( Extracteur Extracteur, string No_Marque )
        {
			this._Extracteur = Extracteur;
			this._No_Marque = No_Marque;


			// Every name must exist in InfoTables: the column lookups below dereference these
			// results without checking them.
			this.infomodele = this._Extracteur._IExtracteur.InfoTables.ReturnObject("modele");
			this.inforfs = this._Extracteur._IExtracteur.InfoTables.ReturnObject("ref_sous_famille");
			this.infomarque = this._Extracteur._IExtracteur.InfoTables.ReturnObject("ref_marque");


			this.infocategorie1 = this._Extracteur._IExtracteur.InfoTables.ReturnObject("ref_categorie1");
			this.infocategorie2 = this._Extracteur._IExtracteur.InfoTables.ReturnObject("ref_categorie2");
			this.infocategorie3 = this._Extracteur._IExtracteur.InfoTables.ReturnObject("ref_categorie3");
			this.infocategorie4 = this._Extracteur._IExtracteur.InfoTables.ReturnObject("ref_categorie4");

			this.infolniveau1 = this._Extracteur._IExtracteur.InfoTables.ReturnObject("niveau1");
			this.infolniveau2 = this._Extracteur._IExtracteur.InfoTables.ReturnObject("niveau2");
			this.infolniveau3 = this._Extracteur._IExtracteur.InfoTables.ReturnObject("niveau3");
			this.infolniveau4 = this._Extracteur._IExtracteur.InfoTables.ReturnObject("niveau4");

			this.infolgrtaille = this._Extracteur._IExtracteur.InfoTables.ReturnObject("libtaille");

			
			this.infocodemodele = this.infomodele.Champs.ReturnObject("code_modele");

			this.infocoderfs = this.inforfs.Champs.ReturnObject("code_sous_famille");
			this.infocodemarque = this.infomarque.Champs.ReturnObject("code_marque");

			this.infocodecat1 = this.infocategorie1.Champs.ReturnObject("code_categorie1");
			this.infocodecat2 = this.infocategorie2.Champs.ReturnObject("code_categorie2");
			this.infocodecat3 = this.infocategorie3.Champs.ReturnObject("code_categorie3");
			this.infocodecat4 = this.infocategorie4.Champs.ReturnObject("code_categorie4");

			this.infon1 = this.infolniveau1.Champs.ReturnObject("libelle");
			this.infon2 = this.infolniveau2.Champs.ReturnObject("libelle");
			this.infon3 = this.infolniveau3.Champs.ReturnObject("libelle");
			this.infon4 = this.infolniveau4.Champs.ReturnObject("libelle");

			this.infotaille = this.infolgrtaille.Champs.ReturnObject("libelle");

			
        }

		/// <summary>
		/// Returns the WHERE fragment and sets Code_Modele to the escaped model code followed by
		/// each controlled value, separated by dashes. Example: model code AB'1, no brand column,
		/// default brand number 12, brand control option 0, every other control option non-zero.
		/// This gives the fragment m.code_modele = 'AB''1' AND m.no_marque = '12' and Code_Modele
		/// AB''1-12. AutoMappeRFS true skips both the sub-family step and the size step. Source is
		/// forwarded to every lookup.
		/// </summary>
		public string RetourWhere(TemplateObjet.ProgressTraitment Source, int Cpt, string Ligne, ref string Code_Modele, bool AutoMappeRFS = false)
		{

			// Collects a dash-joined trace of resolved values. It is passed by ref to every
			// _CalculNo call except the size lookup, which gets its own Err_Taille.
			string Code_modele_couleur = "";
			string Code_modele = "";
			string No_Sous_Famille = "";
			string SearchRfs = "";
			string No_Marque = "";
			string Err_Marque = "";
			string No_Categorie1 = "";
			string SearchCat1 = "";
			string No_Categorie2 = "";
			string SearchCat2 = "";
			string No_Categorie3 = "";
			string SearchCat3 = "";
			string No_Categorie4 = "";
			string SearchCat4 = "";
			string Search_Niveau1 = "";
			string Search_Niveau2 = "";
			string Search_Niveau3 = "";
			string Search_Niveau4 = "";
			string Search_Taille = "";

			// The model code is mandatory: if the model column is not active, the method throws
			// before any lookup.
			Common.InfoChamp ChampsModele = this._Extracteur._InfoImportation[Common.ChampDImportation.Code_modele];
			if (ChampsModele.Actif)
			{
				// The model code is sized against code_modele before it is used anywhere.
				Code_modele = _Extracteur.ALaBonneTaille(ChampsModele.Champ, infocodemodele);
			}
			else
            {
				throw new logger.UEG_Exception(16777319, LoadResources.LoadPack.Translate("Modèles"));

			}


			// RFS
			if (!AutoMappeRFS)
			{

				// The sub-family is found in one of two ways. With RFSPolaris on, only Groupe3 is
				// looked up, by code_rfs in sous_famille. Otherwise up to four group columns are
				// joined and matched against code_sous_famille in ref_sous_famille.
				if (this._Extracteur._InfoImportation[Common.OptionImportion.RFSPolaris].TBool == Common.TBool.True)
				{
					Common.InfoChamp ChampsRFS = this._Extracteur._InfoImportation[Common.ChampDImportation.Groupe3];
					if (ChampsRFS.Actif)
					{
						//code_sous_famille
						No_Sous_Famille = this._Extracteur._CalculNo(Source, ChampsRFS.Champ, this._Extracteur._ErrSous_Famille, "SELECT no_sous_famille FROM sous_famille WHERE code_rfs = '{0}' AND quarantaine = 0",
							ref (this._Extracteur._OpenSous_Famille), ref (SearchRfs), "ref_sous_famille", "code_sous_famille", LoadResources.LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref (Code_modele_couleur));
					}
					else
					{
						throw new logger.UEG_Exception(16777319, LoadResources.LoadPack.Translate("Sous-Famille"));
					}

				}
				else
				{

					//Info table Prendre en comptes les champs dans les colonne excel et ajouter la conctenation
					Common.InfoChamp ChampsColonne = this._Extracteur._InfoImportation[Common.ChampDImportation.Groupe0];
					Common.InfoChamp ChampsProduit = this._Extracteur._InfoImportation[Common.ChampDImportation.Groupe1];
					Common.InfoChamp ChampsRubrik = this._Extracteur._InfoImportation[Common.ChampDImportation.Groupe2];
					Common.InfoChamp ChampsRFS = this._Extracteur._InfoImportation[Common.ChampDImportation.Groupe3];

					// Active group values are joined in the fixed order Groupe0, Groupe1, Groupe2,
					// Groupe3 with SepRFS between them. Cpt_Group counts the active columns so
					// that a separator goes only between two values. Example: Groupe0 A and
					// Groupe2 C active with separator / gives A/C.
					string GroupeSep = this._Extracteur._InfoImportation[Common.OptionImportion.SepRFS].String;
					string Groupecode = "";
					int Cpt_Group = 0;
					if (ChampsColonne.Actif)
					{
						Groupecode += ChampsColonne.Champ;
						Cpt_Group++;
					}
					if (ChampsProduit.Actif)
					{
						if (Cpt_Group > 0)
							Groupecode += GroupeSep;
						Groupecode += ChampsProduit.Champ;
						Cpt_Group++;
						;
					}
					if (ChampsRubrik.Actif)
					{
						if (Cpt_Group > 0)
							Groupecode += GroupeSep;
						Groupecode += ChampsRubrik.Champ;
						Cpt_Group++;
						;
					}


					if (ChampsRFS.Actif)
					{
						if (Cpt_Group > 0)
							Groupecode += GroupeSep;
						Groupecode += ChampsRFS.Champ;

						Cpt_Group++;
						;
					}

					// The joined code must fit the code_sous_famille column; a longer code throws
					// rather than being cut.
					if (Groupecode.Length > this.infocoderfs.Taille)
					{
						throw new logger.UEG_Exception(16777331);
					}

					// n'aller chercher la sous-famille que s'il y a des valeurs
					if (Groupecode != "")
					{
						//code_sous_famille
						No_Sous_Famille = this._Extracteur._CalculNo(Source, Groupecode, this._Extracteur._ErrSous_Famille, "SELECT no_sous_famille FROM ref_sous_famille WHERE code_sous_famille = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0",
							ref (this._Extracteur._OpenSous_Famille), ref (SearchRfs), "ref_sous_famille", "code_sous_famille", LoadResources.LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref (Code_modele_couleur));
					}
					else if (Cpt_Group != 0) // s'il y a un champ activé on s'arrete ! sur le controle de cohérence
					{
						// Reached when at least one group column is active but every active value
						// is empty, which leaves the joined code empty. With no active group
						// column at all, No_Sous_Famille simply stays empty.
						throw new logger.UEG_Exception(16777319, LoadResources.LoadPack.Translate("Sous-Famille"));
					}
				}
			}

			// Marque
			Common.InfoChamp ChampsMarque = this._Extracteur._InfoImportation[Common.ChampDImportation.Marque];
			// Without a brand column, the constructor's default number is used and no lookup runs.
			if (ChampsMarque.Actif)
			{
				//no_marque
				No_Marque = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(ChampsMarque.Champ, infocodemarque), this._Extracteur._ErrMarque, "SELECT no_marque FROM ref_marque WHERE code_marque = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0",
					ref (this._Extracteur._OpenMarque), ref (Err_Marque), "ref_marque", "code_marque", LoadResources.LoadPack.Translate("Le code marque ({0}) n'est pas défini"), ref (Code_modele_couleur));
			}
			else
			{

				No_Marque = this._No_Marque;
				Code_modele_couleur += "-" + No_Marque;
			}
			// categorie 1
			Common.InfoChamp ChampsCat1 = this._Extracteur._InfoImportation[Common.ChampDImportation.Categorie1];
			// Each category is looked up only when its column is active; an inactive one stays an
			// empty string.
			if (ChampsCat1.Actif)
			{
				// no_categorie1
				No_Categorie1 = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(ChampsCat1.Champ, infocodecat1), this._Extracteur._ErrCategorie1, "SELECT no_categorie1 FROM ref_categorie1 WHERE code_categorie1 = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0",
					ref (this._Extracteur._OpenCategorie1), ref (SearchCat1), "ref_categorie1", "code_categorie1", LoadResources.LoadPack.Translate("Le code categorie1 ({0}) n'est pas défini"), ref (Code_modele_couleur));
			}
			// categorie 2
			Common.InfoChamp ChampsCat2 = this._Extracteur._InfoImportation[Common.ChampDImportation.Categorie2];
			if (ChampsCat2.Actif)
			{
				// no_categorie2
				No_Categorie2 = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(ChampsCat2.Champ, infocodecat2), this._Extracteur._ErrCategorie2, "SELECT no_categorie2 FROM ref_categorie2 WHERE code_categorie2 = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0",
					ref (this._Extracteur._OpenCategorie2), ref (SearchCat2), "ref_categorie2", "code_categorie2", LoadResources.LoadPack.Translate("Le code categorie2 ({0}) n'est pas défini"), ref (Code_modele_couleur));
			}
			// categorie 3
			Common.InfoChamp ChampsCat3 = this._Extracteur._InfoImportation[Common.ChampDImportation.Categorie3];
			if (ChampsCat3.Actif)
			{
				// no_categorie3
				No_Categorie3 = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(ChampsCat3.Champ, infocodecat3), this._Extracteur._ErrCategorie3, "SELECT no_categorie3 FROM ref_categorie3 WHERE code_categorie3 = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0",
					ref (this._Extracteur._OpenCategorie3), ref (SearchCat3), "ref_categorie3", "code_categorie3", LoadResources.LoadPack.Translate("Le code categorie3 ({0}) n'est pas défini"), ref (Code_modele_couleur));
			}
			// categorie 4
			Common.InfoChamp ChampsCat4 = this._Extracteur._InfoImportation[Common.ChampDImportation.Categorie4];
			if (ChampsCat4.Actif)
			{
				// no_categorie4
				No_Categorie4 = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(ChampsCat4.Champ, infocodecat4), this._Extracteur._ErrCategorie4, "SELECT no_categorie4 FROM ref_categorie4 WHERE code_categorie4 = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0",
					ref (this._Extracteur._OpenCategorie4), ref (SearchCat4), "ref_categorie4", "code_categorie4", LoadResources.LoadPack.Translate("Le code categorie4 ({0}) n'est pas défini"), ref (Code_modele_couleur));
			}
			// niveau 1
			Common.InfoChamp ChampsNiv1 = this._Extracteur._InfoImportation[Common.ChampDImportation.Niveau1];
			if (ChampsNiv1.Actif)
			{
				// With CodeNiv1 at 0, the cell is taken as the level label itself. Otherwise a
				// non-empty cell is treated as a code, and its label is fetched by joining
				// ref_niveau1 to niveau1. An empty cell in code mode leaves the label empty.
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CodeNiv1].TBool == 0)
				{
					Search_Niveau1 = this._Extracteur.ALaBonneTaille(ChampsNiv1.Champ, infon1);
					Code_modele_couleur += "-" + Search_Niveau1;
				}
				else if (ChampsNiv1.Champ != "")
				{
					Search_Niveau1 = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(ChampsNiv1.Champ, infon1), this._Extracteur._ErrNiveau1, "SELECT libelle FROM ref_niveau1 AS r LEFT JOIN niveau1 AS n ON(r.no_niveau1 = n.no_niveau1) WHERE r.code_niveau1 = '{0}' AND r.no_param_referencier = '{1}' AND r.quarantaine = 0",
						ref (this._Extracteur._OpenNiveau1), ref (Search_Niveau1), "ref_niveau1", "code_niveau1", LoadResources.LoadPack.Translate("Le code niveau1 ({0}) n'est pas défini"), ref (Code_modele_couleur));
				}
			}
			// niveau 2
			Common.InfoChamp ChampsNiv2 = this._Extracteur._InfoImportation[Common.ChampDImportation.Niveau2];
			// Same two modes as level 1, using CodeNiv2 and the ref_niveau2 and niveau2 tables.
			if (ChampsNiv2.Actif)
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CodeNiv2].TBool == 0)
				{
					Search_Niveau2 = this._Extracteur.ALaBonneTaille(ChampsNiv2.Champ, infon2);
					Code_modele_couleur += "-" + Search_Niveau2;
				}
				else if (ChampsNiv2.Champ != "")
				{
					Search_Niveau2 = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(ChampsNiv2.Champ, infon2), this._Extracteur._ErrNiveau2, "SELECT libelle FROM ref_niveau2 AS r LEFT JOIN niveau2 AS n ON(r.no_niveau2 = n.no_niveau2) WHERE r.code_niveau2 = '{0}' AND r.no_param_referencier = '{1}' AND r.quarantaine = 0",
						ref (this._Extracteur._OpenNiveau2), ref (Search_Niveau2), "ref_niveau2", "code_niveau2", LoadResources.LoadPack.Translate("Le code niveau2 ({0}) n'est pas défini"), ref (Code_modele_couleur));
				}
			}
			// niveau 3
			Common.InfoChamp ChampsNiv3 = this._Extracteur._InfoImportation[Common.ChampDImportation.Niveau3];
			// Same two modes as level 1, using CodeNiv3 and the ref_niveau3 and niveau3 tables.
			if (ChampsNiv3.Actif)
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CodeNiv3].TBool == 0)
				{
					Search_Niveau3 = this._Extracteur.ALaBonneTaille(ChampsNiv3.Champ, infon3);
					Code_modele_couleur += "-" + Search_Niveau3;
				}
				else if (ChampsNiv3.Champ != "")
				{
					Search_Niveau3 = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(ChampsNiv3.Champ, infon3), this._Extracteur._ErrNiveau3, "SELECT libelle FROM ref_niveau3 AS r LEFT JOIN niveau3 AS n ON(r.no_niveau3 = n.no_niveau3) WHERE r.code_niveau3 = '{0}' AND r.no_param_referencier = '{1}' AND r.quarantaine = 0",
						ref (this._Extracteur._OpenNiveau3), ref (Search_Niveau3), "ref_niveau3", "code_niveau3", LoadResources.LoadPack.Translate("Le code niveau3 ({0}) n'est pas défini"), ref (Code_modele_couleur));
				}
			}
			// niveau 4
			Common.InfoChamp ChampsNiv4 = this._Extracteur._InfoImportation[Common.ChampDImportation.Niveau4];
			// Same two modes as level 1, using CodeNiv4 and the ref_niveau4 and niveau4 tables.
			if (ChampsNiv4.Actif)
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CodeNiv4].TBool == 0)
				{
					Search_Niveau4 = this._Extracteur.ALaBonneTaille(ChampsNiv4.Champ, infon4);
					Code_modele_couleur += "-" + Search_Niveau4;
				}
				else if (ChampsNiv4.Champ != "")
				{
					Search_Niveau4 = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(ChampsNiv4.Champ, infon4), this._Extracteur._ErrNiveau4, "SELECT libelle FROM ref_niveau4 AS r LEFT JOIN niveau4 AS n ON(r.no_niveau4 = n.no_niveau4) WHERE r.code_niveau4 = '{0}' AND r.no_param_referencier = '{1}' AND r.quarantaine = 0",
						ref (this._Extracteur._OpenNiveau4), ref (Search_Niveau4), "ref_niveau4", "code_niveau4", LoadResources.LoadPack.Translate("Le code niveau4 ({0}) n'est pas défini"), ref (Code_modele_couleur));
				}
			}
			// Size is handled only when the sub-family is not auto-mapped, matching the size
			// condition that is skipped further down under the same flag.
			if (!AutoMappeRFS)
			{

				// Taille
				Common.InfoChamp ChampsTaille = this._Extracteur._InfoImportation[Common.ChampDImportation.Taille];
				// TypeTaille
				if (ChampsTaille.Actif)
				{
					string Err_Taille = "";
					// In label mode (CodeTaille 0) this sized cell is the result. In code mode it
					// is replaced by the lookup below when the cell is non-empty.
					Search_Taille = this._Extracteur.ALaBonneTaille(ChampsTaille.Champ, infotaille);
					if (this._Extracteur._InfoImportation[Common.OptionImportion.CodeTaille].TBool == 0)
					{
						// ajustement si le champs est pas renseigné : la conception est traitée en amont
						Search_Taille = this._Extracteur.ALaBonneTaille(ChampsTaille.Champ, infotaille);
					}
					else if (ChampsTaille.Champ != "")
					{
						string Search_Taille_code = "";
						Common.InfoChamp ChampsCol = this._Extracteur._InfoImportation[Common.ChampDImportation.Code_Grille];
						if (ChampsCol.Actif)
						{
							// With the grid column active, the lookup code is the grid and the
							// size joined by a dash, for example grid G1 and size 42 give G1-42.
							// Otherwise the size cell is used alone.
							Search_Taille_code = ChampsCol.Champ + "-" + ChampsTaille.Champ;
						}
						else
						{
							Search_Taille_code = ChampsTaille.Champ;
						}
						Search_Taille = this._Extracteur._CalculNo(Source, this._Extracteur.ALaBonneTaille(Search_Taille_code, infotaille), this._Extracteur._ErrTaille, "SELECT libtaille FROM ref_taille WHERE code_taille = '{0}' AND no_param_referencier = '{1}' AND quarantaine = 0",
							ref (this._Extracteur._OpenTaille), ref (Search_Taille), "ref_taille", "code_taille", LoadResources.LoadPack.Translate("Le code taille ({0}) n'est pas défini"), ref (Err_Taille));
					}
				}
				else
				{
					// 2022 sur la tailles on fixe tu si pas de valeur quand la colonne n'est pas uitilisée
					Search_Taille = this._Extracteur.ALaBonneTaille(LoadResources.LoadPack.Translate("tu"), infotaille);
				}

				// With no size column, the size defaults to the translated label for tu, sized to
				// the libelle column. Whichever size results is then appended to the trace.
				Code_modele_couleur += "-" + Search_Taille;
			}

			// Construire la requete avec les champs ok
			StringBuilder Liste = new StringBuilder();


			// Single quotes are doubled so the value stays inside its SQL string literal.
			// Code_Modele starts from the same escaped text, so the returned key also carries
			// doubled quotes.
			Liste.AppendFormat("m.code_modele = '{0}'", Code_modele.Replace("'", "''"));
			Code_Modele = Code_modele.Replace("'", "''");

			// A resolved number adds a condition and a key part only when _AModifier accepts it
			// and the matching control option is 0. The order brand, categories 1 to 4, then
			// sub-family fixes the order of the parts in Code_Modele.
			if (this._Extracteur._AModifier(No_Marque))
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleMarque].TBool == 0)
				{
					Liste.AppendFormat(" AND m.no_marque = '{0}'", No_Marque.Replace("'", "''"));
					Code_Modele += "-" + No_Marque;
				}
			}

			if (this._Extracteur._AModifier(No_Categorie1))
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleCat1].TBool == 0)
				{
					Liste.AppendFormat(" AND m.no_categorie1 = '{0}'", No_Categorie1.Replace("'", "''"));
					Code_Modele += "-" + No_Categorie1;
				}
			}


			if (this._Extracteur._AModifier(No_Categorie2))
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleCat2].TBool == 0)
				{
					Liste.AppendFormat(" AND m.no_categorie2 = '{0}'", No_Categorie2.Replace("'", "''"));
					Code_Modele += "-" + No_Categorie2;
				}
			}


			if (this._Extracteur._AModifier(No_Categorie3))
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleCat3].TBool == 0)
				{
					Liste.AppendFormat(" AND m.no_categorie3 = '{0}'", No_Categorie3.Replace("'", "''"));
					Code_Modele += "-" + No_Categorie3;
				}
			}


			if (this._Extracteur._AModifier(No_Categorie4))
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleCat4].TBool == 0)
				{
					Liste.AppendFormat(" AND m.no_categorie4 = '{0}'", No_Categorie4.Replace("'", "''"));
					Code_Modele += "-" + No_Categorie4;
				}
			}


			if (this._Extracteur._AModifier(No_Sous_Famille))
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleRFS].TBool == 0)
				{
					Liste.AppendFormat(" AND m.no_sous_famille = '{0}'", No_Sous_Famille.Replace("'", "''"));      // ce n'est pas du texte.
					Code_Modele += "-" + No_Sous_Famille;
				}
			}

			// Level conditions depend only on their control option, not on whether a value was
			// found, so an unresolved level is compared to an empty label. Labels are matched
			// through aliases n1 to n4 rather than by number.
			if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleNiv1].TBool == 0)
			{
				Liste.AppendFormat(" AND n1.libelle = '{0}' ", Search_Niveau1.Replace("'", "''"));          // libeletl pour pouvoir dépendre du code
				Code_Modele += "-" + Search_Niveau1.Replace("'", "''");

			}
			if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleNiv2].TBool == 0)
			{
				Liste.AppendFormat(" AND n2.libelle = '{0}' ", Search_Niveau2.Replace("'", "''"));
				Code_Modele += "-" + Search_Niveau2.Replace("'", "''");
			}

			if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleNiv3].TBool == 0)
			{
				Liste.AppendFormat(" AND n3.libelle = '{0}' ", Search_Niveau3.Replace("'", "''"));
				Code_Modele += "-" + Search_Niveau3.Replace("'", "''");
			}

			if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleNiv4].TBool == 0)
			{
				Liste.AppendFormat(" AND n4.libelle = '{0}' ", Search_Niveau4.Replace("'", "''"));
				Code_Modele += "-" + Search_Niveau4.Replace("'", "''");
			}
			// Like size resolution, the size condition is skipped under AutoMappeRFS.
			if (!AutoMappeRFS)
			{
				if (this._Extracteur._InfoImportation[Common.OptionImportion.CrontroleTaille].TBool == 0)
				{
					// controle le RechercheTaille  : attention colone unique ou multiple
					if (this._Extracteur._InfoImportation[Common.OptionImportion.RechTaille].TBool == Common.TBool.True)
					{
						// In RechTaille mode, the final size label is read from ref_taille. Its
						// code is the critmod tag of the model matching every condition built so
						// far, a dash, then the size value; for example, tag G1 and size 42 look
						// up code G1-42. Liste is embedded in this subquery, so this must run
						// before the size condition is appended to it.
						StringBuilder ListeSub = new StringBuilder();

						ListeSub.AppendFormat("SELECT libtaille FROM ref_taille WHERE no_param_referencier = {0} and code_taille = concat((  ", this._Extracteur._No_Param_Referencier);
						ListeSub.Append("SELECT c.tag ");
						ListeSub.Append("FROM critmod AS c ");
						ListeSub.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
						ListeSub.Append("LEFT JOIN niveau1 AS n1 ON(n1.no_niveau1 = c.no_niveau1) ");
						ListeSub.Append("LEFT JOIN niveau2 AS n2 ON(n2.no_niveau2 = c.no_niveau2) ");
						ListeSub.Append("LEFT JOIN niveau3 AS n3 ON(n3.no_niveau3 = c.no_niveau3) ");
						ListeSub.Append("LEFT JOIN niveau4 AS n4 ON(n4.no_niveau4 = c.no_niveau4) ");
						

						ListeSub.AppendFormat("WHERE {0}), '-'::character varying,'{1}'::character varying)",
							Liste.ToString(),
							Search_Taille.Replace("'", "''"));


						// The trimmed lookup result replaces Search_Taille and is the value
						// compared to lt.libelle below.
						Search_Taille = (this._Extracteur.IExtracteur.DonneeMoiLeNoDe(Source, ListeSub.ToString()).Trim());
					}
					Liste.AppendFormat("AND lt.libelle = '{0}'", Search_Taille.Replace("'", "''"));
					Code_Modele += "-" + Search_Taille;
				}
			}
			// The fragment has no leading WHERE keyword; the caller places it.
			return Liste.ToString();

		}
    }
}
