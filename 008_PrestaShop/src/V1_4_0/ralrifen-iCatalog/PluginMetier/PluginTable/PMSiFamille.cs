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
	/// Permet de gérer la table si_famille.
	/// </summary>
	public class PMSiFamille : PMInternet
	{
		#region auxiliaire

		#region PluginTable

		/// <summary>
		/// Registers the si_famille table definition with the parent when the plugin table is
		/// constructed.
		/// </summary>
		private class PSiFamille : TPluginTable
		{
			public PSiFamille() : base() { }
			public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e)
			{
				new TClassTables(e.Parent, new Ref_SiFamille());
			}
		}

		#endregion

		#region Ref_SiFamille

		/// <summary>
		/// The values given here must keep the types the getters cast to: strings for the text
		/// columns, and an int 0 for ordre, which GetSiFamilleOrdre unboxes as int.
		/// </summary>
		private class Ref_SiFamille : TRefTable
		{
			public Ref_SiFamille() : base("si_famille")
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
		private PSiFamille _PSiFamille = null;

		/// <summary>
		/// Constructeur
		/// </summary>
		public PMSiFamille()
			: base("famille")
		{
			_Table = "si_famille";
			_PSiFamille = new PSiFamille();
			// Rebuilds the site index from the loaded rows. Only the first row per no_si_site is
			// kept, so a site with several rows maps to the first one met. A null or non-long
			// no_si_site makes the cast throw.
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
			// The index must point at rows of the cloned context, so it is rebuilt the same way as
			// after a load.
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
			// The write mode is chosen per row at save time, from IsCreation and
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
			// Every row returns to MAJ after the save, so a row created in this save is handled as
			// an existing row in the next one.
			this.EvApresSauvegarde += delegate(object sender, ContexteMetierNoReturnsEventArgs e)
			{
				foreach (TClassTable r in _Parent.GetTables(_Table))
					r.LectureON(TypeRW.MAJ);
			};
		}

		/// <summary>
		/// Le Plugin Table associé
		/// </summary>
		protected override TPluginTable PluginTable { get { return _PSiFamille; } }

		#region Membres

		/// <summary>
		/// Taken by the load and clone handlers while they rebuild _DicSiSite.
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
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <returns>[summary]</returns>
		public string GetSiFamilleSummary(MagicNumber MagicSiFamille)
		{
			// Unlike the setters, the getters do not test the MagicNumber for null.
			return (string)_Parent.GetTables(_Table)[MagicSiFamille]["summary"];
		}

		/// <summary>
		/// Donne [smart_url]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <returns>[smart_url]</returns>
		public string GetSiFamilleSmartURL(MagicNumber MagicSiFamille)
		{
			return (string)_Parent.GetTables(_Table)[MagicSiFamille]["smart_url"];
		}

		/// <summary>
		/// Donne [ordre]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <returns>[ordre]</returns>
		public int GetSiFamilleOrdre(MagicNumber MagicSiFamille)
		{
			return (int)_Parent.GetTables(_Table)[MagicSiFamille]["ordre"];
		}

		/// <summary>
		/// Donne [libelle]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <returns>[libelle]</returns>
		public string GetSiFamilleLibelle(MagicNumber MagicSiFamille)
		{
			return (string)_Parent.GetTables(_Table)[MagicSiFamille]["libelle"];
		}

		/// <summary>
		/// Donne [description]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <returns>[description]</returns>
		public string[] GetSiFamilleDescription(MagicNumber MagicSiFamille)
		{
			// Line ends are turned into \n before splitting. "a\r\nb" gives ["a", "b"], and an
			// empty description gives one empty string, not an empty array.
			return ((string)_Parent.GetTables(_Table)[MagicSiFamille]["description"]).Replace("\r", "").Split('\n');
		}
		
		/// <summary>
		/// Donne [no_sequencephoto]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <returns>[no_sequencephoto]</returns>
		public long GetSiFamilleNoSequencePhoto(MagicNumber MagicSiFamille)
		{
			// A null column reads as 0, the value the setter stores as null.
			object Result = _Parent.GetTables(_Table)[MagicSiFamille]["no_sequencephoto"];
			if (Result != null)
				return (long)Result;
			return 0;
		}

		/// <summary>
		/// Donne [no_si_site]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <returns>[no_si_site]</returns>
		public long GetSiFamilleNoSiSite(MagicNumber MagicSiFamille)
		{
			object Result = _Parent.GetTables(_Table)[MagicSiFamille]["no_si_site"];
			if (Result != null)
				return (long)Result;
			return 0;
		}

		/// <summary>
		/// Ajoute une nouvelle table SiFamille pour un site donné
		/// </summary>
		/// <param name="No_Si_Site">[No_Si_Site]</param>
		/// <returns>Le MagicNumber lié à l'ajout</returns>
		public MagicNumber AddSiFamille(long No_Si_Site)
		{
			// Site 0 gets no row and null is returned. Every setter ignores a null MagicNumber, so
			// values set through that result are dropped.
			if (No_Si_Site == 0)
				return null;	// Ne pas ajouter les sites non actifs
			TClassTables SiFamilles_ = _Parent.GetTables(_Table);
			// At most one row per site: a repeated call returns the existing MagicNumber instead
			// of adding a row.
			if (_DicSiSite.ContainsKey(No_Si_Site))
				return _DicSiSite[No_Si_Site];
			TClassTable SiFamille_ = SiFamilles_.AddNewClassTable();
			_DicSiSite.Add(No_Si_Site, SiFamille_.MagicNumber);
			// no_si_site is what the load and clone handlers read back to rebuild the index.
			SiFamille_["no_si_site"] = No_Si_Site;
			return SiFamille_.MagicNumber;
		}

		/// <summary>
		/// Modifie [summary]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <param name="Summary">[summary]</param>
		public void SetSiFamilleSummary(MagicNumber MagicSiFamille, string Summary)
		{
			if (MagicSiFamille == null)
				return;
			// Summary must not be null, since Trim is called on it. Leading and trailing spaces
			// are never stored.
			_Parent.GetTables(_Table)[MagicSiFamille]["summary"] = Summary.Trim();
		}

		/// <summary>
		/// Modifie [ordre]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <param name="Ordre">[ordre]</param>
		public void SetSiFamilleOrdre(MagicNumber MagicSiFamille, int Ordre)
		{
			if (MagicSiFamille == null)
				return;
			_Parent.GetTables(_Table)[MagicSiFamille]["ordre"] = Ordre;
		}

		/// <summary>
		/// Modifie [libelle]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <param name="Libelle">[libelle]</param>
		public void SetSiFamilleLibelle(MagicNumber MagicSiFamille, string Libelle)
		{
			if (MagicSiFamille == null)
				return;
			_Parent.GetTables(_Table)[MagicSiFamille]["libelle"] = Libelle.Trim();
		}

		/// <summary>
		/// Modifie [description]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <param name="Description">[description]</param>
		public void SetSiFamilleDescription(MagicNumber MagicSiFamille, string Description)
		{
			if (MagicSiFamille == null)
				return;
			_Parent.GetTables(_Table)[MagicSiFamille]["description"] = Description.Trim();
		}

		/// <summary>
		/// Modifie [no_sequencephoto]
		/// </summary>
		/// <param name="MagicSiFamille">MagicSiFamille</param>
		/// <param name="No_SequencePhoto">[no_sequencephoto] Contrainte en null si = 0, integer sinon</param>
		public void SetSiFamilleNoSequencePhoto(MagicNumber MagicSiFamille, object No_SequencePhoto)
		{
			// Only null or a boxed long is accepted. 5L is stored as 5, 0L as null, and an int 5
			// throws UEG_Exception.
			if (MagicSiFamille == null)
				return;
			// Attention... le champ de table doit etre un entier non nul sinon PB
			if (No_SequencePhoto == null || (No_SequencePhoto is long))
			{
				if (No_SequencePhoto != null && (long)No_SequencePhoto == 0)
					No_SequencePhoto = null;
				_Parent.GetTables(_Table)[MagicSiFamille]["no_sequencephoto"] = No_SequencePhoto;
			}
			else
				throw new UEG_Exception(16777378, LoadResources.LoadPack.Translate("La valeur de No_SequencePhoto ne peut être qu'un long ou null"));
		}
	}
}
