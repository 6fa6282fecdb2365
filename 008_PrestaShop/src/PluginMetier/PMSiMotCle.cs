/*
 * Maps sites to rows of the si_theme table held by the parent store. It gives typed access, by
 * MagicNumber, to each row's libelle, summary, smart_url, description and no_sequencephoto
 * columns. An index from no_si_site to row, rebuilt after each load or clone, lets AddSiMotCle
 * return an existing row for a known site. Setting libelle also refreshes smart_url while that URL
 * is empty or still derived from the old libelle. Save events set row read modes, and the nested
 * PSiRayon and Ref_SiMotCle classes define the table and its defaults.
 */
using System;
using System.Collections.Generic;
using RepCommon;
using RepMetier;
using RepGestionBase.Replication;
using logger;

namespace sydaZo.PluginMetier.PluginTable
{
	public class PMSiMotCle : PMInternet
	{
		/// <summary>
		/// This plugin builds the si_theme table and is the value PluginTable returns.
		/// </summary>
		private readonly PSiRayon _PSiMotCle;
		private readonly Object _Mutex = new Object();
		private String _Table = "";

		/// <summary>
		/// Maps no_si_site to the row's MagicNumber; when a site repeats, the first row enumerated
		/// is kept.
		/// </summary>
		private Dictionary<Int64, MagicNumber> _DicSiSite = new Dictionary<Int64, MagicNumber>(); 

		#region [====== METHODES ======]

		public PMSiMotCle()
			: base("theme")
		{
			_Table = "si_theme";

			_PSiMotCle = new PSiRayon();

			EvApresLoad += (sender, e) =>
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
			EvClone += (sender, e) =>
			{
				lock (_Mutex)
				{
					// Runs the same rebuild as after a load, so the index matches the rows present
					// after a clone.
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
		      // Created rows with no changed fields save in Global mode and the rest in Special
		      // mode; all rows return to Special afterwards.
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

		protected override TPluginTable PluginTable { get { return _PSiMotCle; } }

		public String GetSiMotCleSummary(MagicNumber MagicSiMotCle)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["summary"];

			return Result;
		}

		public String GetSiMotCleSmartURL(MagicNumber MagicSiMotCle)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["smart_url"];

			return Result;
		}

		public String GetSiMotCleLibelle(MagicNumber MagicSiMotCle)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["libelle"];

			return Result;
		}

		public String[] GetSiMotCleDescription(MagicNumber MagicSiMotCle)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["description"];

			// Removing carriage returns first means Windows and Unix line endings split into the
			// same lines.
			return Result.Replace("\r", "").Split('\n');
		}

		public Int64 GetSiMotCleNoSequencePhoto(MagicNumber MagicSiMotCle)
		{
			var Result = ((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["no_sequencephoto"];

			// Null reads as 0, the same value the setter turns into null.
			return Result != null ? (Int64)Result : default(Int64);
		}

		public Int64 GetSiMotCleNoSiSite(MagicNumber MagicSiMotCle)
		{
			var Result = ((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["no_si_site"];

			return Result != null ? (Int64)Result : default(Int64);
		}
		
		public MagicNumber AddSiMotCle(Int64 No_Si_Site)
		{
			// Site 0 gives null; a site already indexed gives back its row without adding one.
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
		/// The summary is stored trimmed, with its case kept.
		/// </summary>
		public void SetSiMotCleSummary(MagicNumber MagicSiMotCle, String Summary)
		{
			if (MagicSiMotCle == null) return;

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["summary"] = Summary.Trim();
		}

		public void SetSiMotCleLibelle(MagicNumber MagicSiMotCle, String Libelle)
		{
			if (MagicSiMotCle == null) return;

			Libelle = Libelle.Trim();
			var SmatrtUrl = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["smart_url"];
			// Checked against the libelle still stored: a smart_url that is empty or equals
			// SmartURLize of that old label is regenerated from the new one, while a different,
			// hand-set URL is kept.
			if (SmatrtUrl == null || SmatrtUrl == "" || SmartURLize((String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["libelle"]) == SmatrtUrl)
			{
				((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["smart_url"] = SmartURLize(Libelle);
			}

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["libelle"] = Libelle;
		}

		public void SetSiMotCleDescription(MagicNumber MagicSiMotCle, String Description)
		{
			if (MagicSiMotCle == null) return;

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["description"] = Description.Trim();
		}

		public void SetSiMotCleSmartURL(MagicNumber MagicSiMotCle, String SmartURL)
		{
			if (MagicSiMotCle == null) return;

			SmartURL = SmartURL.Trim();
			// A blank value falls back to SmartURLize(libelle); otherwise the given text is
			// URL-ized.
			if (SmartURL == "") ((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["smart_url"] = SmartURLize((String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["libelle"]);
			else
				((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["smart_url"] = SmartURLize(SmartURL);
		}

		public void SetSiMotCleNoSequencePhoto(MagicNumber MagicSiMotCle, Object No_SequencePhoto)
		{
			if (MagicSiMotCle == null) return;

			// Accepts only null or a boxed Int64, so an int argument throws UEG_Exception; 0
			// becomes null, so the getter returns 0 either way.
			if (No_SequencePhoto == null || No_SequencePhoto is Int64)
			{
				if (No_SequencePhoto != null && (Int64) No_SequencePhoto == 0) No_SequencePhoto = null;

				((TClassTable)_Parent.GetTables(_Table))[MagicSiMotCle]["no_sequencephoto"] = No_SequencePhoto;
			}
			else
			{
				throw new UEG_Exception(0x010000A2, LoadResources.LoadPack.Translate("La valeur de No_SequencePhoto ne peut être qu'un long ou null"));
			}
		}

		#endregion

		// ======================================================================

		private class PSiRayon : TPluginTable
		{
			public PSiRayon()
			{
			}

			public override void EvConstruction(Object sender, TRefTable.EventArgsConstruction e)
			{
				new TClassTables(e.Parent, new Ref_SiMotCle());
			}
		}

		private class Ref_SiMotCle : TRefTable
		{
			public Ref_SiMotCle()
				: base("si_theme")
			{
				// New rows get empty text columns, so their first libelle sets smart_url as well.
				EvConstruction += (sender, e) =>
				{
					e.Parent.SetLecture("smart_url", "");
					e.Parent.SetLecture("libelle", "");
					e.Parent.SetLecture("description", "");
					e.Parent.SetLecture("summary", "");
				};
			}
		}
		// ======================================================================
	}
}
