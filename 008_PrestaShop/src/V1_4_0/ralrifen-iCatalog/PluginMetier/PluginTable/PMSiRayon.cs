using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using static RepMetier.CMetier;
using logger;

namespace sydaZo.PluginMetier.PluginTable
{
	/// <summary>
	/// Permet de gérer la table si_rayon.
	/// </summary>
	public class PMSiRayon : PMInternet
	{
		#region auxiliaire

		#region PluginTable

		/// <summary>
		/// Registers the si_rayon table definition with the parent when the plugin table is
		/// constructed.
		/// </summary>
		private class PSiRayon : TPluginTable
		{
			public PSiRayon() : base() { }
			public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e)
			{
				new TClassTables(e.Parent, new Ref_SiRayon());
			}
		}

		#endregion

		#region Ref_SiRayon

		/// <summary>
		/// The values given here set the types the getters cast to. ordre must stay an int because
		/// GetSiRayonOrdre unboxes it as int.
		/// </summary>
		private class Ref_SiRayon : TRefTable
		{
			public Ref_SiRayon() : base("si_rayon")
			{
				this.EvConstruction += new EventHandler<EventArgsConstruction>(delegate(object sender, EventArgsConstruction e)
				{
					e.Parent.SetLecture("smart_url", "");
					e.Parent.SetLecture("libelle", "");
					e.Parent.SetLecture("description", "");
					e.Parent.SetLecture("summary", "");
					e.Parent.SetLecture("ordre", 0);
				});
			}
		}

		#endregion

		#endregion

		/// <summary>
		/// Plugin Table associé
		/// </summary>
		private PSiRayon _PSiRayon = null;

		/// <summary>
		/// Constructeur
		/// </summary>
		public PMSiRayon()
			: base("rayon")
		{
			_Table = "si_rayon";
			_PSiRayon = new PSiRayon();
			// Rebuilds the site index after a load, keeping only the first row met for each
			// no_si_site. The (long) cast needs a non-null long in every row.
			this.EvApresLoad += delegate(object sender, ContexteMetierForLoadEventArgs e)
			{
				lock (_Mutex)
				{
					_DicSiSite.Clear();
					foreach (TClassTable r in _Parent.GetTables(_Table))
					{
						long No_Si_Site_ = (long)r["no_si_site"];
						if (!_DicSiSite.ContainsKey(No_Si_Site_))
							_DicSiSite.Add(No_Si_Site_, r.MagicNumber);
					}
				}
			};
			// Same rebuild after a clone, so the index refers to the rows of the cloned context.
			this.EvClone += delegate(object sender, EventArgs e)
			{
				lock (_Mutex)
				{
					_DicSiSite.Clear();
					foreach (TClassTable r in _Parent.GetTables(_Table))
					{
						long No_Si_Site_ = (long)r["no_si_site"];
						if (!_DicSiSite.ContainsKey(No_Si_Site_))
							_DicSiSite.Add(No_Si_Site_, r.MagicNumber);
					}
				}

			};
			// Runs before every save. The mode is decided per row from its state at that moment.
			this.EvAvantSauvegarde += delegate(object sender, ContexteMetierEventArgs e)
			{
				foreach (TClassTable r in _Parent.GetTables(_Table))
				{
					// Il peut aussi arriver que seulement la référence est ajoutée...
					if (r.IsCreation && !r.IsModificationChamps)
						r.LectureON(TypeRW.CREATION);	// Il faut autoriser la création sinon MAJ
					else
						r.LectureON(TypeRW.MAJ);
				}
			};
			// Resetting every row to MAJ after saving means a row created in this save is handled
			// as an existing row on the next save.
			this.EvApresSauvegarde += delegate(object sender, ContexteMetierNoReturnsEventArgs e)
			{
				foreach (TClassTable r in _Parent.GetTables(_Table))
					r.LectureON(TypeRW.MAJ);
			};
		}

		/// <summary>
		/// Le Plugin Table associé
		/// </summary>
		protected override TPluginTable PluginTable { get { return _PSiRayon; } }

		#region Membres

		/// <summary>
		/// Held only by the load and clone handlers around the index rebuild.
		/// </summary>
		private readonly Object _Mutex = new Object();

		/// <summary>
		/// Nom de la table en cours
		/// </summary>
		private string _Table = "";

		/// <summary>
		/// Liste des sites associés à cette table
		/// </summary>
		private Dictionary<long, MagicNumber> _DicSiSite = new Dictionary<long, MagicNumber>();

		#endregion
			
		/// <summary>
		/// Donne [summary]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <returns>[summary]</returns>
		public string GetSiRayonSummary(MagicNumber MagicSiRayon)
		{
			return (string)_Parent.GetTables(_Table)[MagicSiRayon]["summary"];
		}

		/// <summary>
		/// Donne [smart_url]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <returns>[smart_url]</returns>
		public string GetSiRayonSmartURL(MagicNumber MagicSiRayon)
		{
			return (string)_Parent.GetTables(_Table)[MagicSiRayon]["smart_url"];
		}

		/// <summary>
		/// Donne [ordre]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <returns>[ordre]</returns>
		public int GetSiRayonOrdre(MagicNumber MagicSiRayon)
		{
			// ordre is unboxed as int, so storing it as another numeric type would make this cast
			// throw.
			return (int)_Parent.GetTables(_Table)[MagicSiRayon]["ordre"];
		}

		/// <summary>
		/// Donne [libelle]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <returns>[libelle]</returns>
		public string GetSiRayonLibelle(MagicNumber MagicSiRayon)
		{
			return (string)_Parent.GetTables(_Table)[MagicSiRayon]["libelle"];
		}

		/// <summary>
		/// Donne [description]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <returns>[description]</returns>
		public string[] GetSiRayonDescription(MagicNumber MagicSiRayon)
		{
			// "a\r\nb" gives ["a", "b"], and an empty description gives a one-element array
			// holding "".
			return ((string)_Parent.GetTables(_Table)[MagicSiRayon]["description"]).Replace("\r", "").Split('\n');
		}
		
		/// <summary>
		/// Donne [no_sequencephoto]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <returns>[no_sequencephoto]</returns>
		public long GetSiRayonNoSequencePhoto(MagicNumber MagicSiRayon)
		{
			object Result = _Parent.GetTables(_Table)[MagicSiRayon]["no_sequencephoto"];
			if (Result != null)
				return (long)Result;
			return 0;
		}

		/// <summary>
		/// Donne [no_si_site]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <returns>[no_si_site]</returns>
		public long GetSiRayonNoSiSite(MagicNumber MagicSiRayon)
		{
			// A row with no site reads as 0, the same value AddSiRayon treats as no site.
			object Result = _Parent.GetTables(_Table)[MagicSiRayon]["no_si_site"];
			if (Result != null)
				return (long)Result;
			return 0;
		}

		/// <summary>
		/// Ajoute une nouvelle table SiRayon pour un site donné
		/// </summary>
		/// <param name="No_Si_Site">[No_Si_Site]</param>
		/// <returns>Le MagicNumber lié à l'ajout</returns>
		public MagicNumber AddSiRayon(long No_Si_Site)
		{
			// Site 0 yields null. The setters ignore a null MagicNumber, so values set through it
			// are lost.
			if (No_Si_Site == 0)
				return null;	// Ne pas ajouter les sites non actifs
			TClassTables SiRayons_ = _Parent.GetTables(_Table);
			// One row per site: the cached MagicNumber is returned instead of adding a second row.
			if (_DicSiSite.ContainsKey(No_Si_Site))
				return _DicSiSite[No_Si_Site];
			TClassTable SiRayon_ = SiRayons_.AddNewClassTable();
			_DicSiSite.Add(No_Si_Site, SiRayon_.MagicNumber);
			SiRayon_["no_si_site"] = No_Si_Site;
			return SiRayon_.MagicNumber;
		}

		/// <summary>
		/// Modifie [summary]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <param name="Summary">[summary]</param>
		public void SetSiRayonSummary(MagicNumber MagicSiRayon, string Summary)
		{
			if (MagicSiRayon == null)
				return;
			_Parent.GetTables(_Table)[MagicSiRayon]["summary"] = Summary.Trim();
		}

		/// <summary>
		/// Modifie [ordre]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <param name="Ordre">[ordre]</param>
		public void SetSiRayonOrdre(MagicNumber MagicSiRayon, int Ordre)
		{
			if (MagicSiRayon == null)
				return;
			_Parent.GetTables(_Table)[MagicSiRayon]["ordre"] = Ordre;
		}

		/// <summary>
		/// Modifie [libelle]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <param name="Libelle">[libelle]</param>
		public void SetSiRayonLibelle(MagicNumber MagicSiRayon, string Libelle)
		{
			if (MagicSiRayon == null)
				return;
			// Trimmed first, so smart_url is built from the same text that is stored.
			Libelle = Libelle.Trim();
			// Example: with libelle "Vins" and smart_url equal to SmartURLize("Vins"), renaming to
			// "Bières" also rewrites smart_url. A smart_url set by hand to anything else is left
			// as it is.
			string SmartURL = (string)_Parent.GetTables(_Table)[MagicSiRayon]["smart_url"];
			// Si le SmartURL n'existe pas ou est le même que le libéllé précédent, ils sont mis à jour automatiquement
			if (SmartURL == null || SmartURL == "" || SmartURLize((string)_Parent.GetTables(_Table)[MagicSiRayon]["libelle"]) == SmartURL)
				_Parent.GetTables(_Table)[MagicSiRayon]["smart_url"] = SmartURLize(Libelle);
			// Written last, because the test above must compare smart_url against the previous
			// libelle.
			_Parent.GetTables(_Table)[MagicSiRayon]["libelle"] = Libelle;
		}

		/// <summary>
		/// Modifie [description]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <param name="Description">[description]</param>
		public void SetSiRayonDescription(MagicNumber MagicSiRayon, string Description)
		{
			if (MagicSiRayon == null)
				return;
			_Parent.GetTables(_Table)[MagicSiRayon]["description"] = Description.Trim();
		}

		/// <summary>
		/// Modifie [smart_url]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <param name="SmartURL">[smart_url]</param>
		public void SetSiRayonSmartURL(MagicNumber MagicSiRayon, string SmartURL)
		{
			if (MagicSiRayon == null)
				return;
			// SmartURL must not be null. A blank value becomes "" here and falls back to the
			// libelle.
			SmartURL = SmartURL.Trim();
			// Both branches go through SmartURLize, so smart_url written here always holds
			// SmartURLize output.
			if (SmartURL == "")
				_Parent.GetTables(_Table)[MagicSiRayon]["smart_url"] = SmartURLize((string)_Parent.GetTables(_Table)[MagicSiRayon]["libelle"]);
			else
				_Parent.GetTables(_Table)[MagicSiRayon]["smart_url"] = SmartURLize(SmartURL);
		}

		/// <summary>
		/// Modifie [no_sequencephoto]
		/// </summary>
		/// <param name="MagicSiRayon">MagicSiRayon</param>
		/// <param name="No_SequencePhoto">[no_sequencephoto] Contrainte en null si = 0, integer sinon</param>
		public void SetSiRayonNoSequencePhoto(MagicNumber MagicSiRayon, object No_SequencePhoto)
		{
			// Only null or a boxed long passes. 0L is stored as null, and an int or a string
			// throws UEG_Exception.
			if (MagicSiRayon == null)
				return;
			// Attention... le champ de table doit etre un entier non nul sinon PB
			if (No_SequencePhoto == null || (No_SequencePhoto is long))
			{
				if (No_SequencePhoto != null && (long)No_SequencePhoto == 0)
					No_SequencePhoto = null;
				_Parent.GetTables(_Table)[MagicSiRayon]["no_sequencephoto"] = No_SequencePhoto;
			}
			else
				throw new UEG_Exception(16777378, LoadResources.LoadPack.Translate("La valeur de No_SequencePhoto ne peut être qu'un long ou null"));
		}
	}
}
