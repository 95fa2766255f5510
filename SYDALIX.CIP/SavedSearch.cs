using System;

namespace SYDALIX.CIP
{
    /// <summary>
    /// A search loaded from the database and whether it is a global one. Query is null when
    /// nothing was found.
    /// </summary>
    public class SavedSearch
    {
        private SearchQuery query;
        private bool isGlobal;

        public SavedSearch(SearchQuery query, bool global)
        {
            this.query = query;
            this.isGlobal = global;
        }

        public SearchQuery Query { get { return query; } }

        public bool IsGlobal { get { return isGlobal; } }
    }
}
