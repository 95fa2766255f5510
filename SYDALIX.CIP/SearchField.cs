using System;
using System.Xml;
using System.Xml.Serialization;

namespace SYDALIX.CIP
{
    /// <summary>
    /// Equality, hashing and ordering all use the same three values (type, ID and Name), so two
    /// fields that are equal also sort together and hash alike.
    /// </summary>
    [Serializable]
    public class SearchField : 
        IComparable<SearchField>,
        IEquatable<SearchField>
    {
        protected string name;
        protected string id;
        protected SearchFieldType type;

        [XmlAttribute]
        public string ID { get { return id; } set { id = value; } }

        /// <summary>
        /// Friendly name of the SearchField, useful when exposing SearchFields to a user.
        /// </summary>
        [XmlAttribute]
        public string Name
        {
            // The getter can write to the field: a name that is null, empty or all whitespace is
            // replaced with the id, so later reads return the id.
            get 
            {
                // if the name is blank, return the id of the field.
                if (string.IsNullOrWhiteSpace(name))
                {
                    // This copies the id into the field permanently, so setting the id afterwards
                    // does not change Name again.
                    name = id;
                }

                return name;
            }

            set { name = value; }
        }

        [XmlAttribute]
        public SearchFieldType Type { get { return type; } set { type = value; } }

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public SearchField() : this("", "", SearchFieldType.Component) { }

        /// <summary>
        /// Constructor for only setting the type.
        /// </summary>
        /// <param name="type">Type of SearchField.</param>
        public SearchField(SearchFieldType type) : this("", "", type) { }

        /// <summary>
        /// Constructor for only setting the id and type.
        /// </summary>
        /// <param name="id">ID of the SearchField.</param>
        /// <param name="type">Type of SearchField.</param>
        public SearchField(string id, SearchFieldType type) : this(id, id, type) { }

        /// <summary>
        /// Constructor for setting all 3 fields.
        /// </summary>
        /// <param name="id">ID of the SearchField.</param>
        /// <param name="name">Name of the SearchField.</param>
        /// <param name="type">Type of SearchField.</param>
        public SearchField(string id, string name, SearchFieldType type)
        {
            this.ID = id;
            // Goes through the property setter, so the blank-name fallback to the id happens on
            // the first read of Name, not here.
            this.Name = name;
            this.Type = type;
        }

        /// <summary>
        /// Checks equality of two SearchFields.
        /// </summary>
        /// <param name="other">SearchField to check against.</param>
        /// <returns>true if equal, false otherwise.</returns>
        public bool Equals(SearchField other)
        {
            bool equal = false;

            // Type and ID are checked before Name because reading Name can replace a blank name
            // with the id.
            if (this.Type.Equals(other.Type) && string.Equals(this.ID, other.ID))
            {
                equal = string.Equals(this.Name, other.Name);
            }

            return equal;
        }

        /// <summary>
        /// Checks equality of two SearchFields.
        /// </summary>
        /// <param name="obj">SearchField to check against.</param>
        /// <returns>true if equal, false otherwise.</returns>
        public override bool Equals(object obj)
        {
            SearchField other;
            bool equal = false;

            if (obj is SearchField)
            {
                other = obj as SearchField;

                // Uses the same rule as Equals(SearchField), so both overloads agree for a
                // SearchField argument.
                if (this.Type.Equals(other.Type) && string.Equals(this.ID, other.ID))
                {
                    equal = string.Equals(this.Name, other.Name);
                }
            }

            return equal;
        }

        public override int GetHashCode()
        {
            // Built from the same three values Equals compares. Reading Name here can fill a blank
            // name from the id.
            return (Type.ToString() + ID + Name).GetHashCode();
        }

        /// <summary>
        /// Performs a comparison to another SearchField.
        /// </summary>
        /// <param name="other">SearchField to compare against.</param>
        /// <returns>Zero if both are the same, greater than zero if
        /// this instance is greater, and less that zero if the other is greater.</returns>
        public int CompareTo(SearchField other)
        {
            // Orders by Name first, then ID, then Type. For example "Cap"/"2" sorts before
            // "Res"/"1" whatever their ids are.
            int result = string.Compare(this.Name, other.Name);

            // if the names match, check the id.
            if (result == 0)
            {
                result = string.Compare(this.ID, other.ID);

                // if the ids match, check the type.
                if (result == 0)
                {
                    result = this.Type.CompareTo(other.Type);
                }
            }

            return result;
        }
    }
}
