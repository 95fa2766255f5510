using System;
using System.Collections.Generic;

namespace SYDALIX.CIP
{
    public class DataFieldList : List<DataField>
    {
        public bool HasField(DataField field)
        {
            return Contains(field);
        }

        /// <summary>
        /// True when a field has this id and the name is either its display name or its id, so a
        /// SearchField made from a bare column id finds the column whatever it is called.
        /// </summary>
        public bool HasField(string id, string name)
        {
            return Exists(delegate(DataField field) { return field.id == id && (field.name == name || id == name); });
        }

        public DataFieldList GetUserEditableFields()
        {
            DataFieldList editable = new DataFieldList();
            editable.AddRange(FindAll(delegate(DataField field) { return field.isUserEditable; }));
            return editable;
        }
    }
}
