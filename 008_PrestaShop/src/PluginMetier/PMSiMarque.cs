/*
 * Maps sites to rows of the si_marque table held by the parent store. It gives typed access, by
 * MagicNumber, to each row's libelle, summary, smart_url, description, description2 and
 * no_sequencephoto columns. An index from no_si_site to row is rebuilt after each load or clone,
 * and AddSiMarque consults and extends it. The libelle and smart_url setters work together:
 * smart_url follows libelle while it is empty or still equals the URL-ized old libelle, and is
 * left alone once it differs. Save events set row read modes, and the nested classes define the
 * table and its defaults.
 */
using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase.Replication;
using RepMetier;
using logger;

namespace sydaZo.PluginMetier.PluginTable
{
	public class PMSiMarque : PMInternet
	{
		private readonly PSiMarque _PSiMarque;

		private readonly Object _Mutex = new Object();
		private String _Table = "";

		/// <summary>
		/// Maps no_si_site to the row's MagicNumber; the first row enumerated for a site wins.
		/// </summary>
		private Dictionary<Int64, MagicNumber> _DicSiSite = new Dictionary<Int64, MagicNumber>(); 

		#region [====== METHODES ======]

		public PMSiMarque()
			: base("marque")
		{
			_Table = "si_marque";

			_PSiMarque = new PSiMarque();

			EvApresLoad += (sender, e) =>
			{
				lock (_Mutex)
				{
					// Rebuilt from scratch under the lock; the same rebuild after a clone keeps
					// the index matching the rows present at that point.
					_DicSiSite.Clear();
					foreach (var Table in (TClassTable)_Parent.GetTables(_Table))
					{
						var No_Si_Site = (Int64)Table["no_si_site"];
						if (!_DicSiSite.ContainsKey(No_Si_Site))
						{
							_DicSiSite.Add(No_Si_Site, Table.MagicNumber);
						}
					}
				}
			};
			EvClone += (sender, e) =>
			{
				lock (_Mutex)
				{
					_DicSiSite.Clear();
					foreach (var Table in (TClassTable)_Parent.GetTables(_Table))
					{
						var No_Si_Site = (Int64)Table["no_si_site"];
						if (!_DicSiSite.ContainsKey(No_Si_Site))
						{
							_DicSiSite.Add(No_Si_Site, Table.MagicNumber);
						}
					}
				}
			};

			EvAvantSauvegarde += (sender, e) =>
		  {
		    foreach (var T in (TClassTable) _Parent.GetTables(_Table))
		    {
		      // New rows with no changed fields are saved in Global mode and the rest in Special
		      // mode; after the save all rows go back to Special.
		      if (T.IsCreation && !T.IsModificationChamps)
		      {
		        T.LectureON(TypeRW.Global);
		      }
		      else
		      {
		        T.LectureON(TypeRW.Special);
		      }
		    }
		  };
		  EvApresSauvegarde += (sender, e) =>
		  {
		    foreach (var T in (TClassTable)_Parent.GetTables(_Table))
		    {
		      T.LectureON(TypeRW.Special);
		    }
		  };
		}

		// ==============================================================

		protected override TPluginTable PluginTable { get { return _PSiMarque; } }

		public String GetSiMarqueSummary(MagicNumber MagicSiMarque)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["summary"];

			return Result;
		}

		public String GetSiMarqueSmartURL(MagicNumber MagicSiMarque)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["smart_url"];

			return Result;
		}

		public String GetSiMarqueLibelle(MagicNumber MagicSiMarque)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["libelle"];

			return Result;
		}

		public String[] GetSiMarqueDescription2(MagicNumber MagicSiMarque)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["description2"];

			// Carriage returns are removed before splitting on newlines, so each line of
			// description2 becomes one array entry.
			return Result.Replace("\r", "").Split('\n');
		}

		public String[] GetSiMarqueDescription(MagicNumber MagicSiMarque)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["description"];

			return Result.Replace("\r", "").Split('\n');
		}

		public Int64 GetSiMarqueNoSequencePhoto(MagicNumber MagicSiMarque)
		{
			var Result = ((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["no_sequencephoto"];

			// 0 and null are one state: the setter stores 0 as null, and null reads as 0.
			return Result != null ? (Int64)Result : default(Int64);
		}

		public Int64 GetSiMarqueNoSiSite(MagicNumber MagicSiMarque)
		{
			var Result = ((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["no_si_site"];

			return Result != null ? (Int64)Result : default(Int64);
		}
		
		public MagicNumber AddSiMarque(Int64 No_Si_Site)
		{
			// Site 0 yields null; a known site returns its existing row, so a site gets only one
			// row through this method.
			if (No_Si_Site == 0) return null;

			var Tables = _Parent.GetTables(_Table);
			if (_DicSiSite.ContainsKey(No_Si_Site)) return _DicSiSite[No_Si_Site];

			var T = Tables.AddNewClassTable();
			_DicSiSite.Add(No_Si_Site, T.MagicNumber);

			T["no_si_site"] = No_Si_Site;

			return T.MagicNumber;
		}
		#endregion

		#region [====== ACCESSEURS ======]

		/// <summary>
		/// The summary is stored trimmed and lowercased.
		/// </summary>
		public void SetSiMarqueSummary(MagicNumber MagicSiMarque, String Summary)
		{
			if (MagicSiMarque == null) return;

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["summary"] = Summary.Trim().ToLower();
		}

		public void SetSiMarqueLibelle(MagicNumber MagicSiMarque, String Libelle)
		{
			if (MagicSiMarque == null) return;

			Libelle = Libelle.Trim();
			var SmartUrl = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["smart_url"];
			// The old libelle is compared before it is overwritten. If smart_url is empty or
			// equals SmartURLize(old libelle), it was derived, so it is rebuilt from the new
			// label. For example, renaming "Acme" to "Acme Pro" refreshes a derived URL but keeps
			// one that was set by hand to a different value.
			if (SmartUrl == null || SmartUrl == "" || SmartURLize((String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["libelle"]) == SmartUrl)
			{
				((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["smart_url"] = SmartURLize(Libelle);
			}

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["libelle"] = Libelle;
		}

		public void SetSiMarqueDescription(MagicNumber MagicSiMarque, String Description)
		{
			if (MagicSiMarque == null) return;

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["description"] = Description.Trim();
		}

		public void SetSiMarqueDescription2(MagicNumber MagicSiMarque, String Description2)
		{
			if (MagicSiMarque == null) return;

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["description2"] = Description2.Trim();
		}

		public void SetSiMarqueSmartURL(MagicNumber MagicSiMarque, String SmartURL)
		{
			if (MagicSiMarque == null) return;

			SmartURL = SmartURL.Trim();
			// An empty or blank value resets smart_url to SmartURLize(libelle); any other value is
			// URL-ized before it is stored.
			if (SmartURL == "") ((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["smart_url"] = SmartURLize((String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["libelle"]);
			else
				((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["smart_url"] = SmartURLize(SmartURL);
		}

		public void SetSiMarqueNoSequencePhoto(MagicNumber MagicSiMarque, Object No_SequencePhoto)
		{
			if (MagicSiMarque == null) return;

			// Only null or a boxed Int64 is accepted; an int argument is boxed as Int32 and throws
			// UEG_Exception. A value of 0 is stored as null.
			if (No_SequencePhoto == null || No_SequencePhoto is Int64)
			{
				if (No_SequencePhoto != null && (Int64) No_SequencePhoto == 0) No_SequencePhoto = null;

				((TClassTable)_Parent.GetTables(_Table))[MagicSiMarque]["no_sequencephoto"] = No_SequencePhoto;
			}
			else
			{
				throw new UEG_Exception(0x010000A2, LoadResources.LoadPack.Translate("La valeur de No_SequencePhoto ne peut être qu'un long ou null"));
			}
		}

		#endregion

		// ======================================================================

		private class PSiMarque : TPluginTable
		{
			public PSiMarque()
			{
			}

			public override void EvConstruction(Object sender, TRefTable.EventArgsConstruction e)
			{
				new TClassTables(e.Parent, new Ref_SiMarque());
			}
		}

		private class Ref_SiMarque : TRefTable
		{
			public Ref_SiMarque()
				: base("si_marque")
			{
				// New rows start with all five text columns empty, so the first libelle set finds
				// smart_url empty and derives it.
				EvConstruction += (sender, e) =>
				{
					e.Parent.SetLecture("smart_url", "");
					e.Parent.SetLecture("libelle", "");
					e.Parent.SetLecture("description", "");
					e.Parent.SetLecture("description2", "");
					e.Parent.SetLecture("summary", "");
				};
			}
		}
		// ======================================================================
	}
}
