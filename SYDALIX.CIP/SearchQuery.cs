using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace SYDALIX.CIP
{
    /// <summary>
    /// A parametric search: the table to search ("All" or empty for every table), the rows that
    /// filter it and the fields to return. Kept in view state and saved as XML.
    /// </summary>
    [Serializable]
    public class SearchQuery
    {
        private string name;
        private string table;
        private List<SearchField> fields = new List<SearchField>();
        private List<SearchRow> searchRows = new List<SearchRow>();

        public SearchQuery() : this("", "All") { }

        public SearchQuery(string name, string table)
        {
            this.name = name;
            this.table = table;
        }

        [XmlAttribute]
        public string Name { get { return name; } set { name = value; } }

        [XmlAttribute]
        public string Table { get { return table; } set { table = value; } }

        public List<SearchField> Fields { get { return fields; } set { fields = value; } }

        public List<SearchRow> SearchRows { get { return searchRows; } set { searchRows = value; } }

        public string XmlSerialize()
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(SearchQuery)).Serialize(writer, this);
            return writer.ToString();
        }

        /// <summary>
        /// Throws InvalidOperationException when the text is not a serialized SearchQuery.
        /// </summary>
        public static SearchQuery XmlDeserialize(string xml)
        {
            return (SearchQuery)new XmlSerializer(typeof(SearchQuery)).Deserialize(new StringReader(xml));
        }
    }
}
