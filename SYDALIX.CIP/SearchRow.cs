using System;
using System.Xml.Serialization;

namespace SYDALIX.CIP
{
    /// <summary>
    /// One filter of a SearchQuery: field, operator ("Contains", "Equals", ...), parameter and the
    /// condition ("And"/"Or") that joins it to the next row.
    /// </summary>
    [Serializable]
    public class SearchRow
    {
        private SearchField searchField;
        private string searchOperator;
        private string searchParameter;
        private string searchCondition;

        public SearchRow() : this(new SearchField(), "", "", "", 0, 0) { }

        /// <summary>
        /// The last two arguments are passed as 0 by the only caller and are not used.
        /// </summary>
        public SearchRow(SearchField field, string op, string param, string condition, int unused1, int unused2)
        {
            this.searchField = field;
            this.searchOperator = op;
            this.searchParameter = param;
            this.searchCondition = condition;
        }

        public SearchField SearchField { get { return searchField; } set { searchField = value; } }

        [XmlAttribute]
        public string SearchOperator { get { return searchOperator; } set { searchOperator = value; } }

        [XmlAttribute]
        public string SearchParameter { get { return searchParameter; } set { searchParameter = value; } }

        [XmlAttribute]
        public string SearchCondition { get { return searchCondition; } set { searchCondition = value; } }
    }
}
