/*
 * Describes one configured column, with public flags that callers read and set directly. Copy
 * makes a memberwise clone. Equality, hashing and ordering look only at id and name, so two fields
 * that differ only in their flags count as the same field.
 */
using System;

namespace SYDALIX.CIP
{
    /// <summary>
    /// A configured column of a library table. Two fields are equal when id and display name are;
    /// they sort by display name, then id.
    /// </summary>
    [Serializable]
    public class DataField : IComparable, IComparable<DataField>
    {
        public string id = "";
        public string name = "";
        public bool isLink;
        public uint size;
        public bool isEditable;
        public bool isShown;
        public bool isSearchable;
        public bool allowsNull;
        public bool allowsRules;
        public bool isUserEditable;

        public DataField() { }

        public DataField(string id, string name, uint size)
        {
            this.id = id;
            this.name = name;
            this.size = size;
        }

        public DataField Copy()
        {
            // A memberwise clone is enough because every field is a string, bool or uint, and the
            // shared strings are immutable.
            return (DataField)this.MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            DataField other = obj as DataField;
            return other != null && this.id == other.id && this.name == other.name;
        }

        public override int GetHashCode()
        {
            // Hashing the joined id and name keeps GetHashCode in line with Equals, because equal
            // fields give the same string.
            return (id + "|" + name).GetHashCode();
        }

        public int CompareTo(DataField other)
        {
            // String.Compare uses the current culture and is case-sensitive; a null other throws
            // NullReferenceException here.
            int result = String.Compare(this.name, other.name);
            if (result == 0)
            {
                result = String.Compare(this.id, other.id);
            }
            return result;
        }

        public int CompareTo(object obj)
        {
            // A non-DataField argument throws InvalidCastException, while null passes the cast and
            // then fails in the typed overload.
            return CompareTo((DataField)obj);
        }
    }
}
