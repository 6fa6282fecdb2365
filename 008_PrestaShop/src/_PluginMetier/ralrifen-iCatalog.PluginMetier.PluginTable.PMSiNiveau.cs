using System;
using System.Collections.Generic;
using System.Drawing;

using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using TemplateObjet.API;

namespace sydaZo.PluginMetier.PluginTable
	{
	/// <summary>
	/// Business accessor for one si_niveauN table, with N from 1 to 4. Each row holds a no_si_site,
	/// and this class gives each site at most one row.
	/// </summary>
	public class PMSiNiveau : PMInternet
		{
		private byte _NumeroNiveau = 0;
		private PSiNiveau _PSiNiveau = null;
		private readonly object _Mutex = new object();
		private string _Table = "";
		private Dictionary<long, MagicNumber> _DicSiSite = new Dictionary<long, MagicNumber>();

		/// <summary>
		/// PMSiNiveau(3) gives the name "niveau3" over "si_niveau3". A number outside 1..4 throws
		/// before any field is set.
		/// </summary>
		public PMSiNiveau(byte NumeroNiveau) : base("niveau"+NumeroNiveau.ToString())
			{
			if(NumeroNiveau < 1 || NumeroNiveau > 4)
				{
				throw new logger.UEG_Exception(0x010000A2, new object[] { LoadResources.LoadPack.Translate("Le niveau doit être comprise entre 1 et 4") });
				}
			_NumeroNiveau = NumeroNiveau;
			_Table = "si_niveau"+_NumeroNiveau.ToString();
			_PSiNiveau = new PSiNiveau(_NumeroNiveau);

			EvApresLoad += delegate(object sender, CMetier.ContexteMetierForLoadEventArgs e)
				{
				lock(_Mutex)
					{
					_DicSiSite.Clear();
					foreach(TClassTable Table in _Parent.GetTables(_Table))
						{
						long NoSiSite = (long)Table["no_si_site"];
						if(!_DicSiSite.ContainsKey(NoSiSite)) _DicSiSite.Add(NoSiSite, Table.MagicNumber);
						}
					}
				};

			// The site map is rebuilt on clone as well as on load, from the rows _Parent returns
			// at that moment. If two rows share a site, the first one wins.
			EvClone += delegate(object sender, EventArgs e)
				{
				lock(_Mutex)
					{
					_DicSiSite.Clear();
					foreach(TClassTable Table in _Parent.GetTables(_Table))
						{
						long NoSiSite = (long)Table["no_si_site"];
						if(!_DicSiSite.ContainsKey(NoSiSite)) _DicSiSite.Add(NoSiSite, Table.MagicNumber);
						}
					}
				};

			// A new, unedited row is opened for read and write before the save; every other row is
			// opened for writing only.
			EvAvantSauvegarde += delegate(object sender, CMetier.ContexteMetierEventArgs e)
				{
				//On autorise enfin les modifications pour enregistrer
				foreach(TClassTable Table in _Parent.GetTables(_Table))
					{
					if(Table.IsCreation && !Table.IsModificationChamps) Table.LectureON(TypeRW.Rw); //Lecture+Ecriture si la ligne vient juste d'être créer
					else Table.LectureON(TypeRW.Ecriture);
					}
				};

			// After the save, every row goes back to writing mode.
			EvApresSauvegarde += delegate(object sender, CMetier.ContexteMetierNoReturnsEventArgs e)
				{
				//On annule enfin les modifications autorisées pour l'enregistrement
				foreach(TClassTable Table in _Parent.GetTables(_Table))
					{
					Table.LectureON(TypeRW.Ecriture);
					}
				};

			}

		protected override TPluginTable PluginTable
			{
			get
				{
				return _PSiNiveau;
				}
			}

		#region Accesseurs --------------------------------------------

		/// <summary>
		/// Renvoi le nom SmartURL du niveau
		/// </summary>
		/// <param name="MagicSiNiveau">Le MagicNumber du niveau</param>
		/// <returns>Le nom SmartURL</returns>
		public string GetSiNiveauSmartURL(MagicNumber MagicSiNiveau)
			{
			return (string)_Parent.GetTables(_Table)[MagicSiNiveau]["smart_url"];
			}

		/// <summary>
		/// Renvoi le nom générique du niveau
		/// </summary>
		/// <param name="MagicSiNiveau">Le MagicNumber du niveau</param>
		/// <returns>Le nom</returns>
		public string GetSiNiveauGenericName(MagicNumber MagicSiNiveau)
			{
			return (string)_Parent.GetTables(_Table)[MagicSiNiveau]["generic_name"];
			}

		/// <summary>
		/// Renvoi la couleur du niveau
		/// </summary>
		/// <param name="MagicSiNiveau">Le MagicNumber du niveau</param>
		/// <returns>La couleur</returns>
		public Color GetSiNiveauCouleur(MagicNumber MagicSiNiveau)
			{
			// An empty, null or unparsable code gives Transparent instead of an exception. For
			// example "#FF0000" gives red, and "zz" gives Transparent.
			string Color = (string)_Parent.GetTables(_Table)[MagicSiNiveau]["code_couleur"];
			if(Color == null || Color == "") return System.Drawing.Color.Transparent;
			try
				{
				return ColorTranslator.FromHtml(Color);
				}
			catch
				{
				return System.Drawing.Color.Transparent;
				}
			}

		/// <summary>
		/// Renvoi le libellé du niveau
		/// </summary>
		/// <param name="MagicSiNiveau">Le MagicNumber du niveau</param>
		/// <returns>Le libellé</returns>
		public string GetSiNiveauLibelle(MagicNumber MagicSiNiveau)
			{
			return (string)_Parent.GetTables(_Table)[MagicSiNiveau]["libelle"];
			}

		/// <summary>
		/// Renvoi la description découpée par sauts de lignes du niveau
		/// </summary>
		/// <param name="MagicSiNiveau">Le MagicNumber du niveau</param>
		/// <returns>La description</returns>
		public string[] GetSiNiveauDescription(MagicNumber MagicSiNiveau)
			{
			// Carriage returns are removed before splitting on '\n'. A null description throws.
			return ((string)_Parent.GetTables(_Table)[MagicSiNiveau]["description"]).Replace("\r", "").Split('\n');
			}

		/// <summary>
		/// Renvoi le numéro de si_site associé
		/// </summary>
		/// <param name="MagicSiNiveau">Le MagicNumber du niveau</param>
		/// <returns>Le numéro de si_site</returns>
		public long GetSiNiveauNoSiSite(MagicNumber MagicSiNiveau)
			{
			object retour = _Parent.GetTables(_Table)[MagicSiNiveau]["no_si_site"];
			if(retour != null) return (long)retour;
			else return 0;
			}

		/// <summary>
		/// Ajoute un niveau
		/// </summary>
		/// <param name="No_Si_Site">Numéro du site internet auquel on ajoute le niveau</param>
		/// <returns>Le magic number du niveau ou null si on a pas put ajouter le niveau</returns>
		public MagicNumber AddSiNiveau(long No_Si_Site)
			{
			//Pas de site internet
			if(No_Si_Site == 0) return null;

			//Table
			TClassTables TClassTables = _Parent.GetTables(_Table);

			//Pour éviter les doublons
			if(_DicSiSite.ContainsKey(No_Si_Site)) return _DicSiSite[No_Si_Site];

			//Sinon la ligne
			TClassTable TClassTable = TClassTables.AddNewClassTable();
			// The entry is recorded at once, so a repeated call for the same site returns this
			// row. Site 0 returns null.
			_DicSiSite.Add(No_Si_Site, TClassTable.MagicNumber);
			TClassTable["no_si_site"] = No_Si_Site;

			//On retourne le magicnumber
			return TClassTable.MagicNumber;
			}

		/// <summary>
		/// Modifie le libellé du niveau
		/// </summary>
		/// <param name="MagicSiNiveau">Le magicnumber du niveau</param>
		/// <param name="Libelle">Libellé</param>
		public void SetSiNiveauLibelle(MagicNumber MagicSiNiveau, string Libelle)
			{
			if(MagicSiNiveau == null) return;
			// Text setters trim their input, so a null string throws. A null key returns without
			// doing anything.
			_Parent.GetTables(_Table)[MagicSiNiveau]["libelle"] = Libelle.Trim();
			}

		/// <summary>
		/// Modifie la description du niveau
		/// </summary>
		/// <param name="MagicSiNiveau">Le magicnumber du niveau</param>
		/// <param name="Description">Description</param>
		public void SetSiNiveauDescription(MagicNumber MagicSiNiveau, string Description)
			{
			if(MagicSiNiveau == null) return;
			_Parent.GetTables(_Table)[MagicSiNiveau]["description"] = Description.Trim();
			}

		/// <summary>
		/// Modifie le nom générique du niveau
		/// </summary>
		/// <param name="MagicSiNiveau">Le magicnumber du niveau</param>
		/// <param name="GenericName">nom générique</param>
		public void SetSiNiveauGenericName(MagicNumber MagicSiNiveau, string GenericName)
			{
			if(MagicSiNiveau == null) return;
			_Parent.GetTables(_Table)[MagicSiNiveau]["generic_name"] = GenericName.Trim();
			}

		/// <summary>
		/// Modifie la couleur du niveau
		/// </summary>
		/// <param name="MagicSiNiveau">Le magicnumber du niveau</param>
		/// <param name="couleur">couleur</param>
		public void SetSiNiveauCodeCouleur(MagicNumber MagicSiNiveau, Color couleur)
			{
			if(MagicSiNiveau == null) return;
			// The colour is stored as an HTML string, which GetSiNiveauCouleur parses with
			// ColorTranslator.FromHtml.
			_Parent.GetTables(_Table)[MagicSiNiveau]["code_couleur"] = HTML.CouleurToHtml(couleur);
			}

		#endregion ----------------------------------------------------

		/// <summary>
		/// Creates the si_niveauN table for its own level number when the plugin tables are built.
		/// </summary>
		private class PSiNiveau : TPluginTable
			{
			private byte _NumeroNiveau = 0;

			public PSiNiveau(byte NumeroNiveau)
				{
				_NumeroNiveau = NumeroNiveau;
				}

			public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e)
				{
				//Nivaux internet
				new TClassTables(e.Parent, new Ref_SiNiveau(_NumeroNiveau));
				}
			}

		private class Ref_SiNiveau : TRefTable
			{
			public Ref_SiNiveau(byte NumeroNiveau) : base("si_niveau"+NumeroNiveau.ToString())
				{
				EvConstruction += delegate(object sender, EventArgsConstruction e)
					{
					e.Parent.SetLecture("libelle");						//Libellé
					e.Parent.SetLecture("description");					//Description
					e.Parent.SetLecture("summary");						//Résumé du niveau
					};
				}
			}
		}
}
