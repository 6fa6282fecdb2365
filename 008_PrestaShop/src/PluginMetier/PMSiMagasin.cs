/*
 * Maps sites to rows of the si_magasin table held by the parent store. It gives typed access, by
 * MagicNumber, to each row's libelle, description, published and no_sequencephoto columns. An
 * index from no_si_site to row is rebuilt after every load or clone, and AddSiMagasin reads and
 * extends it so that repeated calls for one site return one row. Save events set each row's read
 * mode around saving, and the nested classes define the table and its column defaults.
 */
using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionBase.Replication;
using RepMetier;
using logger;

namespace sydaZo.PluginMetier.PluginTable
{
	public class PMSiMagasin : PMInternet
	{
		private readonly PSiMagasin _PSiMagasin;

		private readonly Object _Mutex = new Object();
		private String _Table = "";

		/// <summary>
		/// Maps no_si_site to the row's MagicNumber; when several rows share a site, the first row
		/// enumerated wins.
		/// </summary>
		private Dictionary<Int64, MagicNumber> _DicSiSite = new Dictionary<Int64, MagicNumber>(); 

		#region [====== METHODES ======]

		public PMSiMagasin()
			: base("magasin")
		{
			_Table = "si_magasin";

			_PSiMagasin = new PSiMagasin();

			EvApresLoad += (sender, e) =>
			{
				lock (_Mutex)
				{
					// Cleared first so rows gone since the last load leave no entry; the
					// ContainsKey test keeps a duplicated site from throwing on Add.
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
		      // New rows with no changed fields are saved in Global mode and all others in Special
		      // mode; after the save every row returns to Special.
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

		protected override TPluginTable PluginTable { get { return _PSiMagasin; } }

		public String GetSiMagasinLibelle(MagicNumber MagicSiMagasin)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMagasin]["libelle"];

			return Result;
		}

		public String[] GetSiMagasinDescription(MagicNumber MagicSiMagasin)
		{
			var Result = (String)((TClassTable)_Parent.GetTables(_Table))[MagicSiMagasin]["description"];

			// Carriage returns are removed before splitting, so "a\r\nb" gives {"a", "b"} and an
			// empty description gives one empty line.
			return Result.Replace("\r", "").Split('\n');
		}

		public Int64 GetSiMagasinNoSequencePhoto(MagicNumber MagicSiMagasin)
		{
			var Result = ((TClassTable)_Parent.GetTables(_Table))[MagicSiMagasin]["no_sequencephoto"];

			// A null column reads as 0, matching the setter, which stores 0 as null.
			return Result != null ? (Int64)Result : default(Int64);
		}

		public Int64 GetSiMagasinNoSiSite(MagicNumber MagicSiMagasin)
		{
			var Result = ((TClassTable)_Parent.GetTables(_Table))[MagicSiMagasin]["no_si_site"];

			return Result != null ? (Int64)Result : default(Int64);
		}

		public Boolean GetSiMagasinPublished(MagicNumber MagicSiMagasin)
		{
			var Result = (Int32)((TClassTable)_Parent.GetTables(_Table))[MagicSiMagasin]["published"];

			// Any non-zero Int32 reads as true.
			return Result == 0 ? false : true;
		}
		
		public MagicNumber AddSiMagasin(Int64 No_Si_Site)
		{
			// Site 0 yields null; a known site returns its indexed row instead of adding a second
			// one.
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
		/// Stores the label trimmed and lowercased, so " Paris Nord " becomes "paris nord".
		/// </summary>
		public void SetSiMagasinLibelle(MagicNumber MagicSiMagasin, String Libelle)
		{
			// A null MagicNumber, such as the result of AddSiMagasin(0), is ignored.
			if (MagicSiMagasin == null) return;

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMagasin]["libelle"] = Libelle.Trim().ToLower();
		}

		public void SetSiMagasinDescription(MagicNumber MagicSiMagasin, String Description)
		{
			if (MagicSiMagasin == null) return;

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMagasin]["description"] = Description.Trim();
		}

		public void SetSiMagasinPublished(MagicNumber MagicSiMagasin, Boolean Published)
		{
			if (MagicSiMagasin == null) return;

			((TClassTable)_Parent.GetTables(_Table))[MagicSiMagasin]["published"] = Published ? 1 : 0;
		}

		public void SetSiMagasinNoSequencePhoto(MagicNumber MagicSiMagasin, Object No_SequencePhoto)
		{
			if (MagicSiMagasin == null) return;

			// Only null or a boxed Int64 passes: a literal 5 is boxed as Int32 and throws
			// UEG_Exception, so callers pass 5L. A value of 0 is stored as null.
			if (No_SequencePhoto == null || No_SequencePhoto is Int64)
			{
				if (No_SequencePhoto != null && (Int64) No_SequencePhoto == 0) No_SequencePhoto = null;

				((TClassTable)_Parent.GetTables(_Table))[MagicSiMagasin]["no_sequencephoto"] = No_SequencePhoto;
			}
			else
			{
				throw new UEG_Exception(0x010000A2, LoadResources.LoadPack.Translate("La valeur de No_SequencePhoto ne peut être qu'un long ou null"));
			}
		}

		#endregion

		// ======================================================================

		private class PSiMagasin : TPluginTable
		{
			public PSiMagasin()
			{
			}

			public override void EvConstruction(Object sender, TRefTable.EventArgsConstruction e)
			{
				new TClassTables(e.Parent, new Ref_SiMagasin());
			}
		}

		private class Ref_SiMagasin : TRefTable
		{
			public Ref_SiMagasin()
				: base("si_magasin")
			{
				// New rows start with empty libelle and description and with published at 0, which
				// reads as false.
				EvConstruction += (sender, e) =>
				{
					e.Parent.SetLecture("libelle", "");
					e.Parent.SetLecture("description", "");
					e.Parent.SetLecture("published", 0);
				};
			}
		}
		// ======================================================================
	}
}
