/*
 * Describes a table reference: a table name, an alias, a read/write mode and a write kind. It
 * relays two notifications to subscribers. The internal methods Construction and AddNewClassTable
 * raise EvConstruction and EvAddNewClassTable, and neither does anything when no handler is
 * attached. OnCreateInstructionForManual returns null unless a derived class overrides it to
 * supply a custom write instruction.
 */
using System;
using RepGestionBase;
using RepGestionBase.Replication;

namespace RepMetier
{
    public abstract class TRefTable
    {
		/// <summary>
		/// No constructor sets this field, so it holds Normal, the enum's zero value, until it is
		/// assigned.
		/// </summary>
		protected internal TypeInsWrite TypeInsWrite;
        protected internal RepCommon.TypeRW TypeRW = RepCommon.TypeRW.Normal;
        protected internal readonly string Table = "";
        /// <summary>
        /// The constructors that take no alias copy the table name here.
        /// </summary>
        protected internal string Alias = "";

        /// <summary>Vrai pour une table de lien (Lien, CASCADE_2) : créée avec son parent, supprimée pour de bon.</summary>
        protected internal bool EstLien
        {
            // Only Lien and CASCADE_2 return true; every other write kind returns false.
            get { return TypeInsWrite == TypeInsWrite.Lien || TypeInsWrite == TypeInsWrite.CASCADE_2; }
        }

        public event EventHandler<EventArgsConstruction> EvConstruction;
        public event EventHandler<EventArgsAddNewClassTable> EvAddNewClassTable;

        public class EventArgsConstruction : EventArgs
        {
            public readonly TClassTable Parent;

            public EventArgsConstruction(TClassTable Parent)
            {
                this.Parent = Parent;
            }
        }

        public class EventArgsAddNewClassTable : EventArgs
        {
            public readonly TClassTable ClassTable;
            public readonly object[] Champs;

            public EventArgsAddNewClassTable(TClassTable ClassTable, object[] Champs)
            {
                this.ClassTable = ClassTable;
                this.Champs = Champs;
            }
        }

        /// <summary>
        /// Being private, this constructor is not available to derived classes, so they must pass a
        /// table name through one of the public constructors.
        /// </summary>
        private TRefTable()
        {
        }

        public TRefTable(string Table, string Alias, RepCommon.TypeRW TypeRW)
        {
            this.Table = Table;
            this.Alias = Alias;
            this.TypeRW = TypeRW;
        }

        /// <summary>
        /// Example: a table "t" gets Table "t", Alias "t" and TypeRW Normal.
        /// </summary>
        public TRefTable(string Table) : this(Table, Table)
        {
        }

        public TRefTable(string Table, string Alias) : this(Table, Alias, RepCommon.TypeRW.Normal)
        {
        }

        public TRefTable(string Table, RepCommon.TypeRW TypeRW) : this(Table, Table, TypeRW)
        {
        }

        internal void Construction(TClassTable Parent)
        {
            // No event arguments are built when nobody is subscribed.
            if (EvConstruction != null)
                EvConstruction(this, new EventArgsConstruction(Parent));
        }

        /// <summary>
        /// Champs reaches handlers unchanged; a call with no extra arguments passes an empty array.
        /// </summary>
        internal void AddNewClassTable(TClassTable ClassTable, params object[] Champs)
        {
            if (EvAddNewClassTable != null)
                EvAddNewClassTable(this, new EventArgsAddNewClassTable(ClassTable, Champs));
        }

        public virtual RepGestionBase.Replication.Instruction OnCreateInstructionForManual(string table, RepGestionBase.Replication.Fields fields)
        {
            // Null means no manual instruction is supplied.
            return null;
        }
    }
}
