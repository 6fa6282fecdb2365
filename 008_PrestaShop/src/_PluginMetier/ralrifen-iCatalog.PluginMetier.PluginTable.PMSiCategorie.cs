using System;
using System.Collections.Generic;

using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;

namespace sydaZo.PluginMetier.PluginTable
	{
	/// <summary>
	/// Business accessor for one si_categorieN table, with N from 1 to 4. Rows are keyed by
	/// MagicNumber and each row holds a no_si_site.
	/// </summary>
	public class PMSiCategorie : PMInternet
		{
		private byte _NumeroCategorie = 0;
		private PSiCategorie _PSiCategorie = null;
		private readonly object _Mutex = new object();
		private string _Table = "";
		/// <summary>
		/// Maps a site number to the first row found for it. It is rebuilt on every load and filled
		/// by AddSiCategorie, so this class gives each site at most one row.
		/// </summary>
		private Dictionary<long, MagicNumber> _DicSiSite = new Dictionary<long, MagicNumber>();

		/// <summary>
		/// Both the base name and the table name carry the number, so PMSiCategorie(2) gives
		/// "categorie2" over "si_categorie2". A number outside 1..4 throws before any field is set.
		/// </summary>
		public PMSiCategorie(byte NumeroCategorie) : base("categorie"+NumeroCategorie.ToString())
			{
			if(NumeroCategorie < 1 || NumeroCategorie > 4)
				{
				throw new logger.UEG_Exception(0x010000A2, new object[] { LoadResources.LoadPack.Translate("La categorie doit être comprise entre 1 et 4") });
				}
			_NumeroCategorie = NumeroCategorie;
			_Table = "si_categorie"+_NumeroCategorie.ToString();
			_PSiCategorie = new PSiCategorie(_NumeroCategorie);

			// The map is rebuilt under the lock so it matches the rows just loaded. When two rows
			// share a site, the first one enumerated wins. The cast to long throws if a row has a
			// null no_si_site.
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

			// Before saving, a row that was created and not yet edited is opened for read and
			// write; every other row is opened for writing only.
			EvAvantSauvegarde += delegate(object sender, CMetier.ContexteMetierEventArgs e)
				{
				//On autorise enfin les modifications pour enregistrer
				foreach(TClassTable Table in _Parent.GetTables(_Table))
					{
					if(Table.IsCreation && !Table.IsModificationChamps) Table.LectureON(TypeRW.Rw); //Lecture+Ecriture si la ligne vient juste d'être créer
					else Table.LectureON(TypeRW.Ecriture);
					}
				};

			// After saving, every row goes back to writing mode, whatever it was given before the
			// save.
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
				return _PSiCategorie;
				}
			}

		#region Accesseurs --------------------------------------------

		/// <summary>
		/// Donne le résumé de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le MagicNumber de la catégorie</param>
		/// <returns>Le résumé</returns>
		public string GetSiCategorieSummary(MagicNumber MagicSiCategorie)
			{
			return (string)_Parent.GetTables(_Table)[MagicSiCategorie]["summary"];
			}

		/// <summary>
		/// Renvoi le nom SmartURL de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le MagicNumber de la catégorie</param>
		/// <returns>Le nom SmartURL</returns>
		public string GetSiCategorieSmartURL(MagicNumber MagicSiCategorie)
			{
			return (string)_Parent.GetTables(_Table)[MagicSiCategorie]["smart_url"];
			}

		/// <summary>
		/// Donne le libellé de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le MagicNumber de la catégorie</param>
		/// <returns>Le libellé</returns>
		public string GetSiCategorieLibelle(MagicNumber MagicSiCategorie)
			{
			return (string)_Parent.GetTables(_Table)[MagicSiCategorie]["libelle"];
			}
		/// <summary>
		/// Renvoi la description découpée par sauts de lignes de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le MagicNumber de la catégorie</param>
		/// <returns>La description</returns>
		public string[] GetSiCategorieDescription(MagicNumber MagicSiCategorie)
			{
			// Carriage returns are dropped before the split, so "a\r\nb" and "a\nb" both give
			// {"a", "b"}. A null description throws here.
			return ((string)_Parent.GetTables(_Table)[MagicSiCategorie]["description"]).Replace("\r", "").Split('\n');
			}

		/// <summary>
		/// Donne le numéro de séquence photo de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le MagicNumber de la catégorie</param>
		/// <returns>Le numéro de séquence photo ou 0 si null</returns>
		public long GetSiCategorieNoSequencePhoto(MagicNumber MagicSiCategorie)
			{
			// A null column reads as 0, so 0 means no photo sequence.
			object retour = _Parent.GetTables(_Table)[MagicSiCategorie]["no_sequencephoto"];
			if(retour != null) return (long)retour;
			else return 0;
			}

		/// <summary>
		/// Renvoi le numéro de si_site associé
		/// </summary>
		/// <param name="MagicSiCategorie">Le MagicNumber de la catégorie</param>
		/// <returns>Le numéro de si_site</returns>
		public long GetSiCategorieNoSiSite(MagicNumber MagicSiCategorie)
			{
			object retour = _Parent.GetTables(_Table)[MagicSiCategorie]["no_si_site"];
			if(retour != null) return (long)retour;
			else return 0;
			}

		/// <summary>
		/// Ajoute une catégorie
		/// </summary>
		/// <param name="No_Si_Site">Numéro du site internet auquel on ajoute la catégorie</param>
		/// <returns>Le magic number de la catégorie ou null si on a pas put ajouter la catégorie</returns>
		public MagicNumber AddSiCategorie(long No_Si_Site)
			{
			//Pas de site internet
			if(No_Si_Site == 0) return null;

			//Table
			TClassTables TClassTables = _Parent.GetTables(_Table);

			//Pour éviter les doublons
			if(_DicSiSite.ContainsKey(No_Si_Site)) return _DicSiSite[No_Si_Site];

			//Sinon la ligne
			TClassTable TClassTable = TClassTables.AddNewClassTable();
			// The map entry is added right away, so a second call for the same site returns this
			// row before the next load. Site 0 returns null above, and a site already known
			// returns its existing row.
			_DicSiSite.Add(No_Si_Site, TClassTable.MagicNumber);
			TClassTable["no_si_site"] = No_Si_Site;

			//On retourne le magicnumber
			return TClassTable.MagicNumber;
			}

		/// <summary>
		/// Modifie le résumé de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le magicnumber de la catégorie</param>
		/// <param name="Summary">Résumé</param>
		public void SetSiCategorieSummary(MagicNumber MagicSiCategorie, string Summary)
			{
			// A null key is ignored. Summary must not be null because it is trimmed.
			if(MagicSiCategorie == null) return;
			_Parent.GetTables(_Table)[MagicSiCategorie]["summary"] = Summary.Trim();
			}

		/// <summary>
		/// Modifie le libellé de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le magicnumber de la catégorie</param>
		/// <param name="Libelle">Libellé</param>
		public void SetSiCategorieLibelle(MagicNumber MagicSiCategorie, string Libelle)
			{
			if(MagicSiCategorie == null) return;
			Libelle = Libelle.Trim();

			//Si on a un nom SmartURL vide ou un nom SmartURL égal au précédent nom du libellé SmartURLizé, alors on change le SmartURL
			string CurrentSmartURL = (string)_Parent.GetTables(_Table)[MagicSiCategorie]["smart_url"];
			// The SmartURL follows the label only while it is empty or still equals the
			// SmartURLized old label; a SmartURL set by hand is kept. This test reads the old
			// label, so it must run before the label is overwritten below.
			if(CurrentSmartURL == null || CurrentSmartURL == "" || SmartURLize((string)_Parent.GetTables(_Table)[MagicSiCategorie]["libelle"]) == CurrentSmartURL) _Parent.GetTables(_Table)[MagicSiCategorie]["smart_url"] = SmartURLize(Libelle);

			_Parent.GetTables(_Table)[MagicSiCategorie]["libelle"] = Libelle;
			}

		/// <summary>
		/// Modifie la description de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le magicnumber de la catégorie</param>
		/// <param name="Description">Description</param>
		public void SetSiCategorieDescription(MagicNumber MagicSiCategorie, string Description)
			{
			if(MagicSiCategorie == null) return;
			_Parent.GetTables(_Table)[MagicSiCategorie]["description"] = Description;
			}

		/// <summary>
		/// Modifie le nom SmartURL de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le magicnumber de la catégorie</param>
		/// <param name="SmartURL">Le nom SmartURL de la catégorie</param>
		public void SetSiCategorieSmartURL(MagicNumber MagicSiCategorie, string SmartURL)
			{
			if(MagicSiCategorie == null) return;
			SmartURL = SmartURL.Trim();
			// A blank SmartURL falls back to the SmartURLized current label. Any other value also
			// goes through SmartURLize.
			if(SmartURL == "") _Parent.GetTables(_Table)[MagicSiCategorie]["smart_url"] = SmartURLize((string)_Parent.GetTables(_Table)[MagicSiCategorie]["libelle"]);
			else _Parent.GetTables(_Table)[MagicSiCategorie]["smart_url"] = SmartURLize(SmartURL);
			}

		/// <summary>
		/// MAJ du numéro de séquence photo de la catégorie
		/// </summary>
		/// <param name="MagicSiCategorie">Le magicnumber de la catégorie</param>
		/// <param name="No_SequencePhoto">Nouveau numéro de séquence photo ou null pour effacer</param>
		public void SetSiCategorieNoSequencePhoto(MagicNumber MagicSiCategorie, object No_SequencePhoto)
			{
			if(MagicSiCategorie == null) return;

			// Only null or a boxed long is accepted; an int such as 5 throws. A long 0 is stored
			// as null, so 0 and null both clear the value and the getter then returns 0.
			if(No_SequencePhoto == null || No_SequencePhoto is long)
				{
				if(No_SequencePhoto != null && (long)No_SequencePhoto == 0) No_SequencePhoto = null;
				_Parent.GetTables(_Table)[MagicSiCategorie]["no_sequencephoto"] = No_SequencePhoto;
				}
			else
				{
				//Convertion d'un objet en type long impossible
				throw new logger.UEG_Exception(0x010000A2, new object[] { LoadResources.LoadPack.Translate("La valeur de No_SequencePhoto ne peut être qu'un long ou null") });
				}
			}

		#endregion ----------------------------------------------------

		/// <summary>
		/// Creates the si_categorieN table for its own category number when the framework builds
		/// the plugin tables.
		/// </summary>
		private class PSiCategorie : TPluginTable
			{
			private byte _NumeroCategorie = 0;

			public PSiCategorie(byte NumeroCategorie)
				{
				_NumeroCategorie = NumeroCategorie;
				}

			public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e)
				{
				//Catégories internet
				new TClassTables(e.Parent, new Ref_SiCategorie(_NumeroCategorie));
				}
			}

		private class Ref_SiCategorie : TRefTable
			{
			public Ref_SiCategorie(byte NumeroCategorie) : base("si_categorie"+NumeroCategorie.ToString())
				{
				EvConstruction += delegate(object sender, EventArgsConstruction e)
					{
					e.Parent.SetLecture("smart_url");					//Nom SmartURL
					e.Parent.SetLecture("libelle");						//Libellé
					e.Parent.SetLecture("description");					//Description
					e.Parent.SetLecture("summary");						//Résumé de la catégorie
					};
				}
			}
		}
}
