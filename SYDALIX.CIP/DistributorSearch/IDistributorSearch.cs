using System;
using System.Collections.Generic;

namespace SYDALIX.CIP.DistributorSearch
{
    /// <summary>
    /// A distributor's part search, as DistributorSync uses it.
    /// </summary>
    public interface IDistributorSearch
    {
        IDistributorConfiguration Configuration { get; }

        IDistributorSearchResultsHelper ResultsHelper { get; }

        SerializableDictionary<string, DistributorFieldValueSet> DistributorPartNumberSearch(List<string> distributorPartNumbers);
    }

    public interface IDistributorConfiguration
    {
        string Name { get; }

        List<ManufacturerFieldMapping> ManufacturerPartMappings { get; }

        /// <summary>
        /// The manufacturer table column that a sync stamps with its time; empty for none.
        /// </summary>
        string UpdateTimeField { get; }
    }

    public interface IDistributorSearchResultsHelper
    {
        /// <summary>
        /// The value of the named field in a distributor part's field set, or null.
        /// </summary>
        DistributorFieldValue GetProductAttributeValue(string field, DistributorFieldValueSet values);
    }

    public enum SearchFunctions
    {
        Keyword,
        ManufacturerPartNumber,
        DistributorPartNumberSearch
    }

    public enum RoHSType
    {
        GenericRoHS
    }
}
