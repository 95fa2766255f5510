using System;
using System.Collections.Generic;

namespace SYDALIX.CIP
{
    /// <summary>
    /// A component table of the library: its id (the database table), display name, fields,
    /// primary key field and the manufacturer tables that hold its manufacturer parts.
    /// </summary>
    public class ComponentTable
    {
        public string id = "";
        public string name = "";
        public DataFieldList fields = new DataFieldList();

        private DataField _primaryKeyField;
        private ManufacturerTableList _manufacturers;

        public ComponentTable() { }

        public ComponentTable(string id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public DataField primaryKeyField
        {
            get { return _primaryKeyField; }
            set { _primaryKeyField = value; }
        }

        public ManufacturerTableList manufacturers
        {
            get { return _manufacturers; }
            set { _manufacturers = value; }
        }

        public bool HasField(string id, string name)
        {
            return fields.HasField(id, name);
        }

        public List<string> PrimaryKeyFieldIDs()
        {
            List<string> ids = new List<string>();
            ids.Add(primaryKeyField.id);
            return ids;
        }
    }

    public class ComponentTableList : List<ComponentTable>
    {
        /// <summary>
        /// The table with this id, or null.
        /// </summary>
        public ComponentTable this[string id]
        {
            get { return Find(delegate(ComponentTable table) { return table.id == id; }); }
        }
    }
}
