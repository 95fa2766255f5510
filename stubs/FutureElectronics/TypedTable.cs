// Part of the stand-in for the Future Electronics part-lookup proxy: the common base of its typed
// DataTables, whose rows are TRow.
using System;
using System.Data;

namespace FutureElectronics
{
    public abstract class TypedTable<TRow> : DataTable where TRow : DataRow
    {
        protected TypedTable(string tableName)
            : base(tableName)
        {
        }

        public int Count
        {
            get { return Rows.Count; }
        }

        public TRow this[int index]
        {
            get { return (TRow)Rows[index]; }
        }

        protected abstract TRow CreateRow(DataRowBuilder builder);

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return CreateRow(builder);
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }
    }
}
