global using DataReader = MelmeTro.Support.CommandResult;
global using SchemaTable = MelmeTro.Support.CommandResult;
global using ReaderObserver = MelmeTro.Support.CommandResult;
global using CountResult = MelmeTro.Support.EmptyResult;
using System;
using System.Collections.Generic;
using System.Data;

namespace MelmeTro.Support
{
    /// <summary>
    /// The result of a command: a forward-only reader over rows, with a schema table that describes
    /// its columns (ColumnName, IsKey, IsExpression, DataType, ...). Each pair of members below
    /// defaults to the other, so a reader overrides one of each.
    /// </summary>
    public abstract class CommandResult
    {
        public abstract bool HasCurrentRow();

        public abstract bool HasRows();

        public virtual bool ReadNext() { return MoveNextRow(); }

        public virtual bool MoveNextRow() { return ReadNext(); }

        public virtual object ReadValue(int index) { return GetValue(index); }

        public virtual object GetValue(int index) { return ReadValue(index); }

        public virtual void Close() { Reset(); }

        public virtual void Reset() { Close(); }

        public virtual DataTable GetSchemaTable() { return ToDataTable(); }

        public virtual DataTable ToDataTable() { return GetSchemaTable(); }

        /// <summary>
        /// One column item per schema row, its attributes the schema columns.
        /// </summary>
        public virtual List<MIRORELItem> GetItems()
        {
            ItemList<MIRORELItem> items = new ItemList<MIRORELItem>();
            DataTable schema = GetSchemaTable();
            foreach (DataRow row in schema.Rows)
            {
                MIRORELItem item = ItemFactory.NewItem();
                foreach (DataColumn column in schema.Columns)
                {
                    object value = row[column];
                    if (value != DBNull.Value)
                        item.SetAttr(column.ColumnName, value is Type ? ParameterLookup.GetTypeName((Type)value) : NameValidator.FormatObject(value));
                }
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// The next page to load when the rows read so far run out (null when there is none).
        /// </summary>
        internal ItemBuffer PendingBuffer;
    }

    /// <summary>
    /// A result with no rows and no columns that carries the affected-row count.
    /// </summary>
    public class EmptyResult : CommandResult
    {
        private int rowsAffected;

        public EmptyResult() : this(-1) { }

        public EmptyResult(int rowsAffected) { this.rowsAffected = rowsAffected; }

        public int GetRowsAffected() { return rowsAffected; }

        public override bool HasCurrentRow() { return false; }

        public override bool HasRows() { return false; }

        public override bool ReadNext() { return false; }

        public override object ReadValue(int index) { throw new IndexOutOfRangeException(); }

        public override void Close() { }

        public override DataTable GetSchemaTable() { return new DataTable(); }
    }
}
