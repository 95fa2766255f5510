/*
 * Declares the data operations reached through Global.dbAdapter. They cover the configuration data
 * set, named string properties, per-user and global saved searches, parametric search and export,
 * build rules, temporary part numbers, part type lookups, part history and a check for database
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SYDALIX.CIP
{
    /// <summary>
    /// The database operations the pages and the configuration reach through Global.dbAdapter.
    /// </summary>
    public interface ICIPDatabase
    {
        DataSet GetCIPConfiguration();
        void SaveCIPConfiguration(DataSet cipConfiguration);

        string GetProperty(string property);
        /// <summary>
        /// SitePreferences reads every one of its settings through this overload, passing "False"
        /// or an empty string as the default.
        /// </summary>
        string GetProperty(string property, string defaultValue);
        void SetProperty(string property, string value);

        /// <summary>
        /// SavedSearch.IsGlobal carries the global flag back to the caller together with the query.
        /// </summary>
        SavedSearch GetSearch(string name, bool global);
        List<SearchQuery> GetUsersSearches();
        List<SearchQuery> GetGlobalSearches();
        bool DoesSearchExist(string name, bool global);
        void SaveSearch(bool global, SearchQuery query);
        void DeleteSearch(string name, bool global);
        SavedSearch GetUserDefaultSearch();
        void SaveUserDefaultSearch(string name, bool global);

        DataTable AdvancedSearch(SearchQuery searchQuery);
        DataTable AdvancedSearch(SearchQuery searchQuery, string order);
        /// <summary>
        /// baseTable is passed by ref, so an implementation can replace the caller's table, not
        /// just change it.
        /// </summary>
        DataTable AdvancedExport(ref DataTable baseTable, string partNumberField, List<SearchField> fields);

        /// <summary>
        /// BuildRuleList.Load reads the ID, Table, Field, Rule and BlockDelimiter columns of each
        /// row of this table.
        /// </summary>
        DataTable GetAllBuildRules();
        void CreateBuildRule(string componentCategory, string field, string rule, string blockDelimiter);
        void DeleteBuildRule(int ruleID);
        void UpdateBuildRule(int ruleID, string table, string field, string rule, string blockDelimiter);

        string GetNewTemporaryPartNumber();

        List<string> GetSubPartType(string table, string pathValue);
        DataTable GetComponentPartsLikePartType(string table, string pathValue);

        DataTable GetComponentPart(string partNumber, string category);
        DataTable GetComponentPartHistory(string componentPN);
        DataTable GetComponentMfrAssociationHistory(string componentPN);

        bool DBObjectExists(string name, string type);
    }
}
