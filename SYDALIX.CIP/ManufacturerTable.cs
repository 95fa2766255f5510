using System;
using System.Collections.Generic;

namespace SYDALIX.CIP
{
    /// <summary>
    /// The manufacturer part table. UsesTable tells whether manufacturer parts live in a table of
    /// their own (TableName) linked to the parts through the component manufacturer part table.
    /// </summary>
    public class ManufacturerTable
    {
        private string tableName;
        private bool usesTable;
        private DataFieldList fields = new DataFieldList();
        private DataFieldList primaryKeyFields = new DataFieldList();

        public string TableName { get { return tableName; } set { tableName = value; } }

        public bool UsesTable { get { return usesTable; } set { usesTable = value; } }

        public DataFieldList Fields { get { return fields; } }

        public DataFieldList PrimaryKeyFields { get { return primaryKeyFields; } }
    }

    public class ManufacturerTableList : List<ManufacturerTable>
    {
    }

    /// <summary>
    /// The table that links component parts to manufacturer parts, with its own per part fields.
    /// </summary>
    public class ComponentManufacturerPartTable
    {
        private string tableName;
        private DataFieldList fields = new DataFieldList();

        public string TableName { get { return tableName; } set { tableName = value; } }

        public DataFieldList Fields { get { return fields; } }
    }
}
