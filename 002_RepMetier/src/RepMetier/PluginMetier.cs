/*
 * Links business objects (CMetier) to their table rows. Plugins relay load and save events, and
 * contexts carry state through a read or a save. Replication instructions are grouped by store
 * numbers, and an enumerator skips quarantined or deleted rows. Comportement builds the SELECT
 * column list in _AddChamp. _Implementation then fills a row from a data reader, using column
 * ordinals cached in a ContexteDeLecture. ContexteDeSauvegarde writes the identifiers returned by
 * a save back into the registered fields.
 */
using logger;
using RepGestionBase;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using TemplateObjet;

namespace RepMetier
{
	public class GenericPluginMetier : PluginMetier
	{
		public CMetier _Metier;

		private PGenericPluginMetier _PGenericPluginMetier;

		/// <summary>
		/// Every event is wired to the matching CMetier method here, so raising it through the base
		/// On methods reaches the business object with the context carried in the event args.
		/// </summary>
		public GenericPluginMetier(CMetier Metier, string Alias) : base(Alias)
		{
			_Metier = Metier;
			_PGenericPluginMetier = new PGenericPluginMetier(this);
			EvApresLoad += (sender, e) => _Metier.OnApresLoad(e.ContexteMetier, e.ChampWheres, e.ContexteDeLecture);
			EvApresSauvegarde += (sender, e) => _Metier.OnApresSauvegarde(e.ContexteMetier, e.NoReturns, e.ContexteDeSauvegarde);
			EvAvantLoad += (sender, e) => _Metier.OnAvantLoad(e.ContexteMetier, e.ChampWheres, e.ContexteDeLecture);
			EvAvantSauvegarde += (sender, e) => _Metier.OnAvantSauvegarde(e.ContexteMetier);
			EvInitialisation += (sender, e) => _Metier.OnInitialisation();
		}
		/// <summary>
		/// A null parent from the construction event keeps the last known parent, so
		/// _Metier.NewMetier receives either the new table or the previous one.
		/// </summary>
		protected internal virtual void NewMetier(TClassTable Parent)
		{
			if (Parent != null)
				_Parent = Parent;
			_Metier.NewMetier(_Parent);
		}
		protected internal override TPluginTable PluginTable { get { return _PGenericPluginMetier; } }

		/// <summary>
		/// Handed out through PluginTable; the table's construction callback is forwarded to
		/// NewMetier of the owning plugin.
		/// </summary>
		private class PGenericPluginMetier : TPluginTable
		{
			private GenericPluginMetier _GenericPluginMetier;
			public PGenericPluginMetier(GenericPluginMetier GenericPluginMetier) : base()
			{ _GenericPluginMetier = GenericPluginMetier; }

			public override void EvConstruction(object sender, TRefTable.EventArgsConstruction e)
			{
				_GenericPluginMetier.NewMetier(e.Parent);
			}
		}
	}
	/// <summary>
	/// Save options: the store list used to segment replication, and fields keyed by magic number
	/// whose read value is replaced once the save returns identifiers.
	/// </summary>
	public class ContexteDeSauvegarde
	{
		internal List<long> _ListMagasin = new List<long>();
		private Dictionary<long, Lecteur.ChampDonnee> _DicChamp = new Dictionary<long, Lecteur.ChampDonnee>();

		public bool Segmentation { get { return _Segmentation; } }
		private bool _Segmentation = true;
		public ContexteDeSauvegarde(bool Segmentation)
		{
			_Segmentation = Segmentation;
		}
		/// <summary>
		/// The first field registered for a magic number wins; later registrations for the same
		/// number are ignored.
		/// </summary>
		internal void SetIDMagic(long Magic, Lecteur.ChampDonnee Champ)
		{
			if (!_DicChamp.ContainsKey(Magic))
				_DicChamp.Add(Magic, Champ);
		}
		/// <summary>
		/// Each returned identifier whose magic number was registered becomes that field's read
		/// value. It is converted to Int64 when the return flags it that way, and unknown magic
		/// numbers are skipped.
		/// </summary>
		public void SetMagic(RepGestionBase.Replication.NoReturns Returns)
		{
			foreach (RepGestionBase.Replication.NoReturns.IDRetour ID in Returns.ListMagic)
			{
				if (_DicChamp.ContainsKey(ID.IDMagic))
				{
					if (ID.IsInt64)
						_DicChamp[ID.IDMagic].SetLecture(Convert.ToInt64(ID.Valeur));
					else
						_DicChamp[ID.IDMagic].SetLecture(ID.Valeur);
				}
			}
		}
		/// <summary>
		/// Replaces the store list rather than appending to it.
		/// </summary>
		public void SetMagasin(params long[] No_Magasins)
		{
			_ListMagasin = new List<long>();
			_ListMagasin.AddRange(No_Magasins);
		}
		/// <summary>
		/// Each entry goes through Convert.ToInt64, so a non-numeric string throws FormatException
		/// after the list has already been replaced.
		/// </summary>
		public void SetMagasin(params string[] No_Magasins)
		{
			_ListMagasin = new List<long>();
			foreach (string Magasin in No_Magasins)
				_ListMagasin.Add(Convert.ToInt64(Magasin));
		}
	}
	/// <summary>
	/// Each On method raises its event only when it has subscribers, wrapping its arguments in the
	/// CMetier event args types.
	/// </summary>
	public abstract class PluginMetier
	{
		protected internal readonly string _Alias = "";
		protected internal TClassTable _Parent;
		internal PluginMetier() { }
		public PluginMetier(string Alias)
		{
			_Alias = Alias;
		}
		public event EventHandler EvInitialisation;
		public event EventHandler EvClone;
		public event EventHandler<CMetier.ContexteMetierForLoadEventArgs> EvAvantLoad;
		public event EventHandler<CMetier.ContexteMetierForLoadEventArgs> EvApresLoad;
		public event EventHandler<CMetier.ContexteMetierEventArgs> EvAvantSauvegarde;
		public event EventHandler<CMetier.ContexteMetierNoReturnsEventArgs> EvApresSauvegarde;

		protected internal abstract TPluginTable PluginTable { get; }
		internal void OnInitialisation(CMetier Metier)
		{
			if (EvInitialisation != null)
				EvInitialisation(this, new CMetier.MetierEventArgs(Metier));
		}
		internal void OnApresLoad(ContexteMetier ContexteMetier, CMetier Metier, List<ChampWhere> ChampWheres, ContexteDeLecture ContexteDeLecture)
		{
			if (EvApresLoad != null)
				EvApresLoad(this, new CMetier.ContexteMetierForLoadEventArgs(ContexteMetier, Metier, ChampWheres, ContexteDeLecture));
		}
		internal void OnAvantSauvegarde(ContexteMetier ContexteMetier, CMetier Metier)
		{
			if (EvAvantSauvegarde != null)
				EvAvantSauvegarde(this, new CMetier.ContexteMetierEventArgs(ContexteMetier, Metier));
		}
		internal void OnAvantLoad(ContexteMetier ContexteMetier, CMetier Metier, List<ChampWhere> ChampWheres, ContexteDeLecture ContexteDeLecture)
		{
			if (EvAvantLoad != null)
				EvAvantLoad(this, new CMetier.ContexteMetierForLoadEventArgs(ContexteMetier, Metier, ChampWheres, ContexteDeLecture));
		}

		internal void OnApresSauvegarde(ContexteMetier ContexteMetier, CMetier Metier, RepGestionBase.Replication.NoReturns NoReturns, ContexteDeSauvegarde ContexteDeSauvegarde)
		{
			if (EvApresSauvegarde != null)
				EvApresSauvegarde(this, new CMetier.ContexteMetierNoReturnsEventArgs(ContexteMetier, Metier, NoReturns, ContexteDeSauvegarde));
		}
		internal void OnClone(CMetier Metier)
		{
			if (EvClone != null)
				EvClone(this, new CMetier.MetierEventArgs(Metier));
		}
		public virtual void SetData(object Data) { }
	}

	/// <summary>
	/// Groups replication instructions by store list. The constructor creates a default block under
	/// the empty key with no store numbers, so Count is at least 1 and index 0 is always that
	/// block.
	/// </summary>
	public class BlockInstructions : System.Collections.Generic.IEnumerable<BlockInstructions.InformationBlock>
	{
		private List<InformationBlock> _ListI = new List<InformationBlock>();
		private Dictionary<string, InformationBlock> _DicI = new Dictionary<string, InformationBlock>();

		public BlockInstructions()
		{
			InformationBlock ID = new InformationBlock(new List<RepGestionBase.Replication.Instruction>());
			_DicI.Add("", ID); _ListI.Add(ID);
		}
		public InformationBlock this[int Index] { get { return _ListI[Index]; } }
		public int Count { get { return _ListI.Count; } }
		public System.Collections.Generic.IEnumerator<InformationBlock> GetEnumerator() { return _ListI.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return _ListI.GetEnumerator(); }
		/// <summary>
		/// The key joins the store numbers with trailing dashes: 12 and 7 give "12-7-", and no
		/// numbers give "", the default block. Order matters, so 7 then 12 makes a separate block.
		/// The live list is returned, and callers add instructions to it directly.
		/// </summary>
		public List<RepGestionBase.Replication.Instruction> RetourEnCours(params long[] No_Magasins)
		{
			string Truc = "";
			foreach (long n in No_Magasins)
				Truc += String.Format("{0}-", n);
			if (!_DicI.ContainsKey(Truc))
			{
				InformationBlock ID = new InformationBlock(new List<RepGestionBase.Replication.Instruction>(), No_Magasins);
				_DicI.Add(Truc, ID); _ListI.Add(ID);
			}
			return _DicI[Truc].Instructions;
		}
		public class InformationBlock
		{
			/// <summary>
			/// Numéro de Magasin pour la Segmentation 
			/// </summary>
			public readonly long[] No_Magasins;
			public readonly List<RepGestionBase.Replication.Instruction> Instructions;
			public RepGestionBase.Replication.Instructions GetInstuctions()
			{
				// The collection initializer passes a snapshot array of the current instructions
				// to the Add method of a new Instructions object.
				return new RepGestionBase.Replication.Instructions() { Instructions.ToArray() };
			}
			/// <summary>
			/// Yields an empty array when No_Magasins is null.
			/// </summary>
			public string[] Magasins
			{
				get
				{
					List<String> L = new List<string>();
					if (No_Magasins != null) foreach (Int64 No_Magasin in No_Magasins) L.Add(No_Magasin.ToString());
					return L.ToArray();
				}
			}
			private InformationBlock() { }
			public InformationBlock(List<RepGestionBase.Replication.Instruction> Instructions, params long[] No_Magasins)
			{
				this.Instructions = Instructions;
				this.No_Magasins = No_Magasins;
			}
		}
	}

	public class ChampWhere
	{
		public readonly string Alias;
		public readonly string Condition;
		public readonly string Order;
		public readonly string ConditionON;
		internal bool USE;
		private ChampWhere() { }
		public ChampWhere(string Alias, string Condition = "", string Order = "", string ConditionON = "")
		{
			this.Alias = Alias;
			this.Condition = Condition;
			this.Order = Order;
			this.ConditionON = ConditionON;
		}
		/// <summary>
		/// Keys by Alias; a duplicate alias makes Dictionary.Add throw ArgumentException.
		/// </summary>
		public static Dictionary<string, ChampWhere> DicChampWhere(List<ChampWhere> ChampWhere)
		{
			Dictionary<string, ChampWhere> R = new Dictionary<string, ChampWhere>();
			foreach (ChampWhere C in ChampWhere)
				R.Add(C.Alias, C);
			return R;
		}
	}

	public abstract class TPluginTable
	{
		public abstract void EvConstruction(object sender, TRefTable.EventArgsConstruction e);
	}

	/// <summary>
	/// Walks a table's _ClassTables list, skipping rows whose quarantaine field is non-zero and,
	/// where that field is absent, rows flagged _A_Supprimer. The constructor adds the table itself
	/// to that list unless it is a TClassTables.
	/// </summary>
	public class EnumerableNonQuarantaine : IEnumerator<TClassTable>
	{
		int _IEnumeratorPos = -1;
		List<TClassTable> _List;

		public EnumerableNonQuarantaine(TClassTable TClassTable)
		{
			_List = TClassTable._ClassTables;
			if (!(TClassTable is TClassTables))
				TClassTable._ClassTables.Add(TClassTable);
		}

		/// <summary>
		/// Resets the position and returns the instance itself, so one instance supports one
		/// enumeration at a time.
		/// </summary>
		public System.Collections.Generic.IEnumerator<TClassTable> GetEnumerator()
		{
			this._IEnumeratorPos = -1;
			return this;
		}

		TClassTable IEnumerator<RepMetier.TClassTable>.Current
		{
			get
			{
				if (this._IEnumeratorPos >= 0 && this._IEnumeratorPos < this._List.Count)
					return this._List[this._IEnumeratorPos];
				else
					throw new System.InvalidOperationException();
			}
		}

		/// <summary>
		/// Steps at least once, then scans forward, with the position kept equal to i so Current
		/// points at the accepted row. A null quarantaine counts as 0. For rows [q=1, q=0] starting
		/// from -1, row 0 is rejected, row 1 accepted, and true is returned.
		/// </summary>
		public bool MoveNext()
		{
			this._IEnumeratorPos++;
			for (int i = _IEnumeratorPos; i < this._List.Count; i++)
			{
				TClassTable TClassTable = this._List[i];
				if (TClassTable._TableDonnee.ContainsKey("quarantaine"))
				{
					if (System.Convert.ToInt32(TClassTable._TableDonnee["quarantaine"].Valeur ?? 0) == 0) return true;
				}
				else if (!TClassTable._A_Supprimer)
					return true;
				this._IEnumeratorPos++;
			};
			return false;
		}

		public void Reset()
		{
			this._IEnumeratorPos = -1;
		}

		public void Dispose()
		{
		}

		object System.Collections.IEnumerator.Current
		{
			get
			{
				if (this._IEnumeratorPos >= 0 && this._IEnumeratorPos < this._List.Count)
					return this._List[this._IEnumeratorPos];
				else
					throw new System.InvalidOperationException();
			}
		}
	}

	/// <summary>
	/// Holds a table name, its query alias and a clone of the table's field structure from the
	/// global reference. Each field's read/write flags decide whether it is selected and whether it
	/// is written.
	/// </summary>
	public class Comportement
	{
		[TemplateObjet.NonClone]
		internal Dictionary<String, RepCommon.TClassChampStruct> _ChampsStructure;

		internal String _Table = "";
		internal String _Alias = "";
		internal String _ChampNo_Interne = "";
		internal String _NomNo_Interne = "";

		public string NomNo_Interne { get { return _NomNo_Interne; } }
		public string ChampNo_Interne { get { return _ChampNo_Interne; } }
		public string Alias { get { return _Alias; } }
		public string Table { get { return _Table; } }

		public RepCommon.TClassChampStruct this[string Index] { get { return _ChampsStructure[Index]; } }

		public RepCommon.TypeRW TypeRW = RepCommon.TypeRW.RW;

		private List<string> _ListAliasChamps;
		private List<string> _ListChamps;

		private Comportement() { }

		public Comportement(String Table, String Alias)
		{
			this._SetTable(Table);
			this._SetAlias(Alias);
		}

		private void _SetTable(String Table)
		{
			this._Table = Table;
			// When TableRefGeneral is null, _ChampsStructure is left unset.
			if (RepCommon.ListeTable.TableRefGeneral != null)
				_ChampsStructure = (RepCommon.ListeTable.TableRefGeneral.CloneChamp(Table));
		}

		private void _SetAlias(String Alias)
		{
			this._Alias = Alias;
		}

		/// <summary>
		/// Fills the same alias lists as _AddChamp without writing a query, plus the
		/// internal-number names. With alias "c" and table "client", field "nom" maps to "c_nom",
		/// ChampNo_Interne is "c_no_client" and NomNo_Interne is "no_client".
		/// </summary>
		internal void FormatChampsLecture()
		{
			_ListAliasChamps = new List<string>(); _ListChamps = new List<string>();
			foreach (RepCommon.TClassChampStruct p in this._ChampsStructure.Values)
				if ((p.TypeChamp & RepCommon.TypeRW.Lecture) == RepCommon.TypeRW.Lecture)
				{
					string Truc = string.Format("{0}_{1}", this._Alias, p.Champ);
					_ListAliasChamps.Add(Truc); _ListChamps.Add(p.Champ);
				}
			_ChampNo_Interne = string.Format("{0}_no_{1}", _Alias, _Table);
			_NomNo_Interne = string.Format("no_{0}", _Table);
		}

		public void ForceAll(RepCommon.TypeRW TypeRW)
		{
			foreach (RepCommon.TClassChampStruct p in this._ChampsStructure.Values)
				p.TypeChamp = TypeRW;
		}

		/// <summary>
		/// Lists the fields carrying the Ecriture flag.
		/// </summary>
		public List<string> GetListChampRW()
		{
			List<string> R = new List<string>();
			foreach (RepCommon.TClassChampStruct p in this._ChampsStructure.Values)
				if ((p.TypeChamp & RepCommon.TypeRW.Ecriture) == RepCommon.TypeRW.Ecriture)
					R.Add(p.Champ);
			return R;
		}

		/// <summary>
		/// Any failure setting a field, such as an unknown name, becomes a UEG_Exception, and
		/// fields earlier in the list keep their new flag.
		/// </summary>
		public void Force(RepCommon.TypeRW TypeRW, params String[] Champs)
		{
			foreach (string C in Champs)
				try
				{
					this._ChampsStructure[C].TypeChamp = TypeRW;
				}
				catch
				{
					throw new UEG_Exception(16777379, LoadResources.LoadPack.StringFormat("Le champs {0} n'existe pas", C));
				}
		}

		/// <summary>
		/// Appends "alias.field AS alias_field, " for each readable field, leaving the trailing
		/// comma to the caller. It records the alias/field pairs in the same order that
		/// _Implementation reads them back.
		/// </summary>
		internal void _AddChamp(StringBuilder Query)
		{
			_ListAliasChamps = new List<string>(); _ListChamps = new List<string>();
			foreach (RepCommon.TClassChampStruct p in this._ChampsStructure.Values)
				if ((p.TypeChamp & RepCommon.TypeRW.Lecture) == RepCommon.TypeRW.Lecture)
				{
					string Truc = string.Format("{0}_{1}", this._Alias, p.Champ);
					Query.AppendFormat("{0}.{1} AS {2}, ", this._Alias, p.Champ, Truc);
					_ListAliasChamps.Add(Truc); _ListChamps.Add(p.Champ);
				}
		}

		/// <summary>
		/// Needs _AddChamp or FormatChampsLecture to have filled the lists first. Each column
		/// becomes the field's read value, with DBNull mapped to null, and the row is then marked
		/// as existing in the database.
		/// </summary>
		internal void _Implementation(IDataReader DataReader, ContexteDeLecture ContexteDeLecture, RepMetier.TClassTable ClassTable)
		{
			RepMetier.Lecteur.TableDonnee TableDonnee = ClassTable._TableDonnee;
			for (int i = 0; i < _ListChamps.Count; i++)
			{
				object _p1 = DataReader.GetValue(GetOrdinal(DataReader, ContexteDeLecture, _ListAliasChamps[i]));
				if (_p1 != DBNull.Value)
					TableDonnee[_ListChamps[i]].Lecture = _p1;
				else
					TableDonnee[_ListChamps[i]].Lecture = null;
			}

			ClassTable._TableDonnee._ExistBase = true;
		}

		public bool IsChampExist(String Champs)
		{
			return _ChampsStructure.ContainsKey(Champs);
		}

		/// <summary>
		/// Ordinals are cached per read context by column name, so each name is looked up once and
		/// reused for later readers in that context. A missing column raises a UEG_Exception naming
		/// the field.
		/// </summary>
		public static int GetOrdinal(IDataReader DataReader, ContexteDeLecture ContexteDeLecture, string Nom)
		{
			if (ContexteDeLecture.DicOrdinal.ContainsKey(Nom))
				return ContexteDeLecture.DicOrdinal[Nom];
			int R = 0;
			try
			{
				R = DataReader.GetOrdinal(Nom);
			}
			catch (Exception e)
			{
				throw new UEG_Exception(e, 16777379, string.Format("Field : {0}", Nom));
			}
			ContexteDeLecture.DicOrdinal.Add(Nom, R);
			return R;
		}
	}

	/// <summary>
	/// State shared across one read: loaded rows by table and internal number, per-alias read info,
	/// and cached column ordinals.
	/// </summary>
	public class ContexteDeLecture
	{
		public object Tag;
		public event EventHandler EvContexteDeLecture;
		internal readonly Dictionary<string, Dictionary<long, TClassTable>> DicClassTable = new Dictionary<string, Dictionary<long, TClassTable>>();
		internal readonly Lecteur.DicInfoLecture InfoLectures = new Lecteur.DicInfoLecture();
		internal readonly Dictionary<string, int> DicOrdinal = new Dictionary<string, int>();
		public void OnEvContexteDeLecture()
		{
			if (EvContexteDeLecture != null)
				EvContexteDeLecture(this, EventArgs.Empty);
		}
		public ContexteDeLecture() { }
		/// <summary>
		/// Clears only the per-alias read info; loaded rows and cached ordinals persist.
		/// </summary>
		internal void InitRead()
		{
			InfoLectures.Clear();
		}
		public static ContexteDeLecture ReBuildContexteDeLecture(List<TClassTable> ClassTables)
		{
			return ReBuildContexteDeLecture(ClassTables.ToArray());
		}
		/// <summary>
		/// Rebuilds a context from rows already in memory, visiting each row and its child tables
		/// recursively.
		/// </summary>
		public static ContexteDeLecture ReBuildContexteDeLecture(params TClassTable[] ClassTables)
		{
			ContexteDeLecture R = new ContexteDeLecture();
			foreach (TClassTable Ca in ClassTables)
				R._RebuildContexteDeLecture(Ca);
			return R;
		}
		/// <summary>
		/// A row is registered only when its table has a no_&lt;table&gt; field with a non-null
		/// value, unboxed as Int64, and the first row seen for a number is kept. Children are
		/// visited whether or not the row itself was registered.
		/// </summary>
		private void _RebuildContexteDeLecture(TClassTable ClassTable)
		{
			if (ClassTable._Comportement.IsChampExist(ClassTable._Comportement._NomNo_Interne))
			{
				object X = ClassTable[ClassTable._Comportement._NomNo_Interne];
				if (X != null)
				{
					if (!DicClassTable.ContainsKey(ClassTable._Comportement._Table))
						DicClassTable.Add(ClassTable._Comportement._Table, new Dictionary<long, TClassTable>());
					if (ClassTable._Comportement.IsChampExist(ClassTable._Comportement._NomNo_Interne))
						if (!DicClassTable[ClassTable._Comportement._Table].ContainsKey((Int64)X))
							DicClassTable[ClassTable._Comportement._Table].Add((Int64)X, ClassTable);
					if (!InfoLectures.ContainsKey(ClassTable._Comportement.Alias))
						InfoLectures.Add(ClassTable._Comportement.Alias, new Lecteur.InfoLecture());
					if (!InfoLectures[ClassTable._Comportement.Alias].DicClassTable.ContainsKey((Int64)X))
					{
						InfoLectures[ClassTable._Comportement.Alias].DicClassTable.Add((Int64)X, ClassTable);
						InfoLectures[ClassTable._Comportement.Alias].ListeNo.Add((Int64)X);
					}
				}
			}
			foreach (TClassTable CTI in ClassTable.GetTable())
				_RebuildContexteDeLecture(CTI);
			foreach (TClassTables CTI2 in ClassTable.GetTables())
				foreach (TClassTable CTI in CTI2)
					_RebuildContexteDeLecture(CTI);
		}
		public class ContexteDeLectureEventArgs : EventArgs
		{
			public ContexteDeLecture ContexteDeLecture;
			public ContexteDeLectureEventArgs(ContexteDeLecture ContexteDeLecture)
			{
				this.ContexteDeLecture = ContexteDeLecture;
			}
		}
	}
}
