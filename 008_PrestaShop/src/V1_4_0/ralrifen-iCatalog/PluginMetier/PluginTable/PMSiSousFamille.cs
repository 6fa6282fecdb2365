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
	/// Permet de gérer la table si_sous_famille.
	/// </summary>
	public class PMSiSousFamille : PMInternet
	{
		#region auxiliaire

		#region PluginTable

		/// <summary>
		/// Registers the si_sous_famille table definition with the parent when the plugin table is
		/// constructed.
		/// </summary>
		private class PSiSousFamille : TPluginTable
		{
			public PSiSousFamille() : base() { }
			public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e)
			{
				new TClassTables(e.Parent, new Ref_SiSousFamille());
			}
		}

		#endregion

		#region Ref_SiSousFamille

		/// <summary>
		/// Text columns get a string and ordre an int here. The getters cast to exactly these
		/// types, so they must not change.
		/// </summary>
		private class Ref_SiSousFamille : TRefTable
		{
			public Ref_SiSousFamille() : base("si_sous_famille")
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
		private PSiSousFamille _PSiSousFamille = null;

		/// <summary>
		/// Constructeur
		/// </summary>
		public PMSiSousFamille()
			: base("sous_famille")
		{
			_Table = "si_sous_famille";
			_PSiSousFamille = new PSiSousFamille();
			// Rebuilds the site index from the loaded rows. When several rows share a no_si_site,
			// only the first one met is indexed, and a null no_si_site makes the (long) cast
			// throw.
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
			// After a clone the index is rebuilt the same way, so AddSiSousFamille finds the rows
			// of the cloned context.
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
			// Each row gets its write mode just before the save, from IsCreation and
			// IsModificationChamps.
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
			// Every row goes back to MAJ once saved, so a row created here is not created a second
			// time on the next save.
			this.EvApresSauvegarde += delegate(object sender, ContexteMetierNoReturnsEventArgs e)
			{
				foreach (TClassTable r in _Parent.GetTables(_Table))
					r.LectureON(TypeRW.MAJ);
			};
		}

		/// <summary>
		/// Le Plugin Table associé
		/// </summary>
		protected override TPluginTable PluginTable { get { return _PSiSousFamille; } }

		#region Membres

		/// <summary>
		/// Taken while the load and clone handlers clear and refill _DicSiSite.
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
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <returns>[summary]</returns>
		public string GetSiSousFamilleSummary(MagicNumber MagicSiSousFamille)
		{
			// The getters, unlike the setters, do not return early on a null MagicNumber.
			return (string)_Parent.GetTables(_Table)[MagicSiSousFamille]["summary"];
		}

		/// <summary>
		/// Donne [smart_url]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <returns>[smart_url]</returns>
		public string GetSiSousFamilleSmartURL(MagicNumber MagicSiSousFamille)
		{
			return (string)_Parent.GetTables(_Table)[MagicSiSousFamille]["smart_url"];
		}

		/// <summary>
		/// Donne [ordre]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <returns>[ordre]</returns>
		public int GetSiSousFamilleOrdre(MagicNumber MagicSiSousFamille)
		{
			// Unboxed as int; ordre must be stored as an int, as the column value and
			// SetSiSousFamilleOrdre both do.
			return (int)_Parent.GetTables(_Table)[MagicSiSousFamille]["ordre"];
		}

		/// <summary>
		/// Donne [libelle]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <returns>[libelle]</returns>
		public string GetSiSousFamilleLibelle(MagicNumber MagicSiSousFamille)
		{
			return (string)_Parent.GetTables(_Table)[MagicSiSousFamille]["libelle"];
		}

		/// <summary>
		/// Donne [description]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <returns>[description]</returns>
		public string[] GetSiSousFamilleDescription(MagicNumber MagicSiSousFamille)
		{
			// "a\r\nb" and "a\nb" both give ["a", "b"]. An empty description gives [""].
			return ((string)_Parent.GetTables(_Table)[MagicSiSousFamille]["description"]).Replace("\r", "").Split('\n');
		}
		
		/// <summary>
		/// Donne [no_sequencephoto]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <returns>[no_sequencephoto]</returns>
		public long GetSiSousFamilleNoSequencePhoto(MagicNumber MagicSiSousFamille)
		{
			// A null column reads as 0, matching the setter, which turns 0 into null.
			object Result = _Parent.GetTables(_Table)[MagicSiSousFamille]["no_sequencephoto"];
			if (Result != null)
				return (long)Result;
			return 0;
		}

		/// <summary>
		/// Donne [no_si_site]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <returns>[no_si_site]</returns>
		public long GetSiSousFamilleNoSiSite(MagicNumber MagicSiSousFamille)
		{
			object Result = _Parent.GetTables(_Table)[MagicSiSousFamille]["no_si_site"];
			if (Result != null)
				return (long)Result;
			return 0;
		}

		/// <summary>
		/// Ajoute une nouvelle table SiSousFamille pour un site donné
		/// </summary>
		/// <param name="No_Si_Site">[No_Si_Site]</param>
		/// <returns>Le MagicNumber lié à l'ajout</returns>
		public MagicNumber AddSiSousFamille(long No_Si_Site)
		{
			// No row for site 0: null comes back, and all setters return at once on a null
			// MagicNumber.
			if (No_Si_Site == 0)
				return null;	// Ne pas ajouter les sites non actifs
			TClassTables SiSousFamilles_ = _Parent.GetTables(_Table);
			// Keeps one row per site. A second call for the same site returns the first row's
			// MagicNumber.
			if (_DicSiSite.ContainsKey(No_Si_Site))
				return _DicSiSite[No_Si_Site];
			TClassTable SiSousFamille_ = SiSousFamilles_.AddNewClassTable();
			_DicSiSite.Add(No_Si_Site, SiSousFamille_.MagicNumber);
			// Stored on the row so the load and clone handlers can rebuild the index from it.
			SiSousFamille_["no_si_site"] = No_Si_Site;
			return SiSousFamille_.MagicNumber;
		}

		/// <summary>
		/// Modifie [summary]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <param name="Summary">[summary]</param>
		public void SetSiSousFamilleSummary(MagicNumber MagicSiSousFamille, string Summary)
		{
			if (MagicSiSousFamille == null)
				return;
			// Summary must not be null, because Trim is called on it.
			_Parent.GetTables(_Table)[MagicSiSousFamille]["summary"] = Summary.Trim();
		}

		/// <summary>
		/// Modifie [ordre]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <param name="Ordre">[ordre]</param>
		public void SetSiSousFamilleOrdre(MagicNumber MagicSiSousFamille, int Ordre)
		{
			if (MagicSiSousFamille == null)
				return;
			_Parent.GetTables(_Table)[MagicSiSousFamille]["ordre"] = Ordre;
		}

		/// <summary>
		/// Modifie [libelle]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <param name="Libelle">[libelle]</param>
		public void SetSiSousFamilleLibelle(MagicNumber MagicSiSousFamille, string Libelle)
		{
			if (MagicSiSousFamille == null)
				return;
			// The libelle is stored trimmed; smart_url is left unchanged here.
			_Parent.GetTables(_Table)[MagicSiSousFamille]["libelle"] = Libelle.Trim();
		}

		/// <summary>
		/// Modifie [description]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <param name="Description">[description]</param>
		public void SetSiSousFamilleDescription(MagicNumber MagicSiSousFamille, string Description)
		{
			if (MagicSiSousFamille == null)
				return;
			_Parent.GetTables(_Table)[MagicSiSousFamille]["description"] = Description.Trim();
		}

		/// <summary>
		/// Modifie [no_sequencephoto]
		/// </summary>
		/// <param name="MagicSiSousFamille">MagicSiSousFamille</param>
		/// <param name="No_SequencePhoto">[no_sequencephoto] Contrainte en null si = 0, integer sinon</param>
		public void SetSiSousFamilleNoSequencePhoto(MagicNumber MagicSiSousFamille, object No_SequencePhoto)
		{
			// Only null or a boxed long is accepted. 7L is stored as 7, 0L as null, and an int 7
			// throws UEG_Exception.
			if (MagicSiSousFamille == null)
				return;
			// Attention... le champ de table doit etre un entier non nul sinon PB
			if (No_SequencePhoto == null || (No_SequencePhoto is long))
			{
				if (No_SequencePhoto != null && (long)No_SequencePhoto == 0)
					No_SequencePhoto = null;
				_Parent.GetTables(_Table)[MagicSiSousFamille]["no_sequencephoto"] = No_SequencePhoto;
			}
			else
				throw new UEG_Exception(16777378, LoadResources.LoadPack.Translate("La valeur de No_SequencePhoto ne peut être qu'un long ou null"));
		}
	}
}
