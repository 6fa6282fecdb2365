/*
 * Gives business data objects read access to the field values of their parent TClassTable.
 * Equality and hashing both come from the parent's magic number.
 */
using System;

namespace RepMetier
{
	public abstract class MetierData : IMetierData
	{
		protected readonly TClassTable ParentClassTable;

		public MetierData(TClassTable parentClassTable)
		{
			ParentClassTable = parentClassTable;
		}

		public virtual object GetElement(string propriete, string sqlField = null, object indice = null)
		{
			// Only a plain "table.field" name with no index is resolved; anything else yields
			// null.
			if (sqlField != null && indice == null)
			{
				// The name splits on its first dot, so "client.nom" gives table "client" and field
				// "nom". It is read from the parent when the table is the parent's own, otherwise
				// from the child table of that name.
				var index = sqlField.IndexOf(".");
				if (index >= 0)
					return _GetElementFromSimpleSqlField(sqlField.Substring(0, index), sqlField.Substring(index + 1));
			}
			return null;
		}

		private object _GetElementFromSimpleSqlField(string sqlTable, string sqlField)
		{
			if (sqlTable == ParentClassTable.Comportement.Table)
				return ParentClassTable[sqlField];
			else
			{
				var childTable = ParentClassTable.GetTable(sqlTable);
				if (childTable != null)
					return childTable[sqlField];
				else
					return null;
			}
		}

		public virtual object GetId() { return ParentClassTable.MagicNumber; }

		public override bool Equals(object obj)
		{
			if (obj is MetierData)
				return ParentClassTable.MagicNumber.Magic == (obj as MetierData).ParentClassTable.MagicNumber.Magic;
			else
				return base.Equals(obj);
		}

		public override int GetHashCode() { return (int)ParentClassTable.MagicNumber.Magic; }

		public object GetChamp(string Champ)
		{
			return ParentClassTable[Champ];
		}
	}

	public class AutoMetierData : MetierData
	{
		public AutoMetierData(TClassTable parentClassTable) : base(parentClassTable) { }
	}
}
