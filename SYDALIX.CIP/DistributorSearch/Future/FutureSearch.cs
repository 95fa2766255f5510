/*
 * Adapts a parts-lookup web service to the IDistributorSearch contract, turning its typed replies
 * into DataTables or field sets for the rest of the application. Every search first builds a proxy
 * through GetConfiguredProxy, which attaches Basic credentials, then calls one service operation.
 * It copies the reply's rows across, replacing null columns with empty strings or zero. The two
 * list searches build the same ten-column table and split each unit price string into a currency
 * prefix and a decimal amount. The batch overload calls the single-part lookup for each part
 * number, retrying once on failure, and reports progress and checks for cancellation through
 * properties stored via Global.dbAdapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace SYDALIX.CIP.DistributorSearch.Future
{
    public class FutureSearch : IDistributorSearch
    {
        /// <summary>
        /// Sent as the Basic credential pair on every proxy built by GetConfiguredProxy, so
        /// changing them affects all searches in this class.
        /// </summary>
        private const string SYDALIX_USERNAME = "YOUR_SERVICE_USERNAME";
        private const string SYDALIX_PASSWORD = "YOUR_SERVICE_PASSWORD";

        /// <summary>
        /// Shared by all searches to read named values, such as "unitprice", out of the service's
        /// typed rows.
        /// </summary>
        protected FutureResultsHelper resultsHelper;
        /// <summary>
        /// Filled once in the constructor and handed out by reference through
        /// SupportedSearchFunctions, so a caller that edits that list edits this instance's list.
        /// </summary>
        protected List<SearchFunctions> searchFunctions;

        public FutureSearch()
        {
            this.searchFunctions = new List<SearchFunctions>();
            this.searchFunctions.Add(SearchFunctions.Keyword);
            this.searchFunctions.Add(SearchFunctions.ManufacturerPartNumber);
            this.searchFunctions.Add(SearchFunctions.DistributorPartNumberSearch);

            this.resultsHelper = new FutureResultsHelper();
        }

        /// <summary>
        /// Calls LoadFromConfiguration on every read, including once per row through
        /// Configuration.Name in the list searches; nothing is cached here.
        /// </summary>
        public FutureConfiguration TypedConfiguration
        {
            get { return FutureConfiguration.LoadFromConfiguration(); }
        }

        /// <summary>
        /// These capability flags are constant, telling callers that the in-stock, RoHS and
        /// lead-free filters of KeywordSearch are mapped to service options.
        /// </summary>
        public bool SupportsInStock
        {
            get { return true; }
        }

        public bool SupportsRoHSCompliant
        {
            get { return true; }
        }

        public RoHSType RoHSTypeSupported
        {
            get { return RoHSType.GenericRoHS; }
        }

        public bool SupportsLeadFree
        {
            get { return true; }
        }

        public bool SupportsProductImage
        {
            get { return true; }
        }

        public IDistributorConfiguration Configuration
        {
            get { return this.TypedConfiguration; }
        }

        public IDistributorSearchResultsHelper ResultsHelper
        {
            get { return this.resultsHelper; }
        }

        public List<SearchFunctions> SupportedSearchFunctions
        {
            get { return this.searchFunctions; }
        }

        /// <summary>
        /// Builds a new proxy for each search and stores the class credentials in a CredentialCache
        /// keyed by the proxy's Url and the Basic scheme, so they are offered when that address
        /// asks for Basic authentication.
        /// </summary>
        private FutureElectronics.PartLookup GetConfiguredProxy()
        {
            FutureElectronics.PartLookup proxy = new FutureElectronics.PartLookup();

            // Request Authentication.  
            CredentialCache myCredentialCache = new CredentialCache();
            myCredentialCache.Add(new Uri(proxy.Url), "Basic", new NetworkCredential(SYDALIX_USERNAME, SYDALIX_PASSWORD, null));
            proxy.Credentials = myCredentialCache;

            return proxy;
        }

        public DataTable KeywordSearch(string searchText, int startPosition, int numRecords, bool inStock, bool rohsCompliant, RoHSType rohsType, bool leadFree, out int numberOfMatches, out int numberOfMatchesReturned)
        {
            FutureElectronics.PartLookup proxy = GetConfiguredProxy();
            FutureElectronics.DSPartInfoByKeyword results;
            FutureElectronics.Options options;
            DataTable dataTable;
            DataRow dataRow;
            string priceString;
            string currency = "$";
            decimal priceVal = 0.0M;

            // Each true filter adds one flag, and inStock maps to AvailableSoon. With all three
            // true the options are AvailableSoon | LeadFreeOnly | RohsCompliantOnly; with none
            // they stay None.
            options = FutureElectronics.Options.None;
            if (inStock || leadFree || rohsCompliant)
            {
                if (inStock)
                {
                    options = options | FutureElectronics.Options.AvailableSoon;
                }

                if (leadFree)
                {
                    options = options | FutureElectronics.Options.LeadFreeOnly;
                }

                if (rohsCompliant)
                {
                    options = options | FutureElectronics.Options.RohsCompliantOnly;
                }
            }
            else
            {
                options = FutureElectronics.Options.None;
            }
            
            // The service takes the page size before the start position, the reverse of this
            // method's parameter order.
            results = proxy.KeyWordSearch(searchText, numRecords, startPosition, options);

            // The returned count is the rows in this page. The total comes from the first Result
            // row, so the reply must contain one or the index throws.
            numberOfMatchesReturned = results.Part.Count;
            numberOfMatches = results.Result[0].TotalRecords;

            // Same ten columns, in the same order, as ManufacturerPartNumberSearch builds. Only
            // Quantity On Hand, PriceCurrency and PriceValue get explicit types; the rest default
            // to string.
            dataTable = new DataTable();

            dataTable.Columns.Add("Distributor");
            dataTable.Columns.Add("Distributor PN");
            dataTable.Columns.Add("Manufacturer");
            dataTable.Columns.Add("Manufacturer PN");
            dataTable.Columns.Add("Description");
            dataTable.Columns.Add("Category");
            dataTable.Columns.Add("Quantity On Hand", typeof(Int32));
            dataTable.Columns.Add("Price");
            dataTable.Columns.Add("PriceCurrency", typeof(string));
            dataTable.Columns.Add("PriceValue", typeof(decimal));

            if (results.Part.Count > 0)
            {
                foreach (FutureElectronics.DSPartInfoByKeyword.PartRow partRow in results.Part.Rows)
                {
                    dataRow = dataTable.NewRow();

                    // Missing values become empty strings or 0, so these columns never hold
                    // DBNull.
                    dataRow["Distributor"] = Configuration.Name;
                    dataRow["Distributor PN"] = partRow.IsItemNoNull() ? "" : partRow.ItemNo;
                    dataRow["Manufacturer"] = partRow.IsmanufacturerNameNull() ? "" : partRow.manufacturerName;
                    dataRow["Manufacturer PN"] = partRow.IsManufacturerPartNumberNull() ? "" : partRow.ManufacturerPartNumber;

                    dataRow["Description"] = partRow.IsLongDescriptionNull() ? "" : partRow.LongDescription;
                    dataRow["Category"] = partRow.IsCategoryNull() ? "" : partRow.Category;
                    dataRow["Quantity On Hand"] = partRow.IsAvailableToSellNull() ? 0 : partRow.AvailableToSell;

                    priceString = resultsHelper.GetProductAttributeValue("unitprice", partRow).ToString();
                    dataRow["Price"] = priceString;

                    // The lazy first group takes the shortest prefix that lets the rest be digits
                    // with at most one dot up to the end. For example, "$1.25" gives currency "$"
                    // and amount "1.25", and "EUR 3" gives "EUR " and "3".
                    Match match = Regex.Match(priceString, @"^(.*?)(\d*\.?\d*)$"); // splits currency and amount

                    if (match.Groups.Count == 3)
                    {
                        currency = match.Groups[1].Value;
                        // TryParse uses the current culture and sets priceVal to 0 when the amount
                        // group is empty or unparsable. For example, "Call" yields currency "Call"
                        // and amount 0.
                        decimal.TryParse(match.Groups[2].Value, out priceVal);                        
                    }

                    dataRow["PriceCurrency"] = currency;
                    dataRow["PriceValue"] = priceVal;
                    dataTable.Rows.Add(dataRow);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Same row mapping, totals and price split as KeywordSearch, but with no paging or filter
        /// options, so the service decides how many rows come back.
        /// </summary>
        public DataTable ManufacturerPartNumberSearch(string manufacturerPartNumber, out int numberOfMatches, out int numberOfMatchesReturned)
        {
            FutureElectronics.PartLookup proxy = GetConfiguredProxy();
            FutureElectronics.DSPartInfoByMfrPartNumber results;
            DataTable dataTable;
            DataRow dataRow;
            string priceString;
            string currency = "$";
            decimal priceVal = 0.0M;

            results = proxy.SearchByManufacturerPartNumber(manufacturerPartNumber);

            numberOfMatchesReturned = results.Part.Count;
            numberOfMatches = results.Result[0].TotalRecords;
            
            dataTable = new DataTable();

            dataTable.Columns.Add("Distributor");
            dataTable.Columns.Add("Distributor PN");
            dataTable.Columns.Add("Manufacturer");
            dataTable.Columns.Add("Manufacturer PN");
            dataTable.Columns.Add("Description");
            dataTable.Columns.Add("Category");
            dataTable.Columns.Add("Quantity On Hand", typeof(Int32));
            dataTable.Columns.Add("Price");
            dataTable.Columns.Add("PriceCurrency", typeof(string));
            dataTable.Columns.Add("PriceValue", typeof(decimal));

            if (results.Part.Count > 0)
            {
                foreach (FutureElectronics.DSPartInfoByMfrPartNumber.PartRow partRow in results.Part.Rows)
                {
                    dataRow = dataTable.NewRow();

                    dataRow["Distributor"] = Configuration.Name;
                    dataRow["Distributor PN"] = partRow.IsItemNoNull() ? "" : partRow.ItemNo;
                    dataRow["Manufacturer"] = partRow.IsmanufacturerNameNull() ? "" : partRow.manufacturerName;
                    dataRow["Manufacturer PN"] = partRow.IsManufacturerPartNumberNull() ? "" : partRow.ManufacturerPartNumber;

                    dataRow["Description"] = partRow.IsLongDescriptionNull() ? "" : partRow.LongDescription;
                    dataRow["Category"] = partRow.IsCategoryNull() ? "" : partRow.Category;
                    dataRow["Quantity On Hand"] = partRow.IsAvailableToSellNull() ? 0 : partRow.AvailableToSell;

                    priceString = resultsHelper.GetProductAttributeValue("unitprice", partRow).ToString();
                    dataRow["Price"] = priceString;

                    Match match = Regex.Match(priceString, @"^(.*?)(\d*\.?\d*)$"); // splits currency and amount

                    if (match.Groups.Count == 3)
                    {
                        currency = match.Groups[1].Value;
                        decimal.TryParse(match.Groups[2].Value, out priceVal);
                    }

                    dataRow["PriceCurrency"] = currency;
                    dataRow["PriceValue"] = priceVal;
                    dataTable.Rows.Add(dataRow);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// Only the first part row of the reply is used; with no rows, an empty set comes back.
        /// </summary>
        public DistributorFieldValueSet DistributorPartNumberSearch(string distributorPartNumber)
        {
            FutureElectronics.PartLookup proxy = GetConfiguredProxy();
            FutureElectronics.DSPartInfoByDistributorPartNumber searchResult;
            FutureElectronics.DSPartInfoByDistributorPartNumber.PartRow partRow = null;
            DistributorFieldValueSet fieldValues = new DistributorFieldValueSet();
            
            searchResult = proxy.GetPartByByDistributorPartNumber(distributorPartNumber);

            if (searchResult.Part.Count >= 1)
            {
                partRow = searchResult.Part[0];
            }

            if (partRow != null)
            {
                // Standard fields are read through resultsHelper by display-style names and stored
                // with the same string as both key and field name. They are flagged Standard,
                // while the extended attributes below are flagged Attribute.
                fieldValues.Add("ItemNo", new DistributorFieldValue("ItemNo", resultsHelper.GetProductAttributeValue("ItemNo", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Future Part Number", new DistributorFieldValue("Future Part Number", resultsHelper.GetProductAttributeValue("Future Part Number", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Category", new DistributorFieldValue("Category", resultsHelper.GetProductAttributeValue("Category", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Available To Sell", new DistributorFieldValue("Available To Sell", resultsHelper.GetProductAttributeValue("Available To Sell", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Short Description", new DistributorFieldValue("Short Description", resultsHelper.GetProductAttributeValue("Short Description", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Long Description", new DistributorFieldValue("Long Description", resultsHelper.GetProductAttributeValue("Long Description", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Manufacturer Name", new DistributorFieldValue("Manufacturer Name", resultsHelper.GetProductAttributeValue("Manufacturer Name", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Manufacturer Part Number", new DistributorFieldValue("Manufacturer Part Number", resultsHelper.GetProductAttributeValue("Manufacturer Part Number", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Company Code", new DistributorFieldValue("Company Code", resultsHelper.GetProductAttributeValue("Company Code", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Manufacturer Code", new DistributorFieldValue("Manufacturer Code", resultsHelper.GetProductAttributeValue("Manufacturer Code", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Packaging", new DistributorFieldValue("Packaging", resultsHelper.GetProductAttributeValue("Packaging", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Datasheet Url", new DistributorFieldValue("Datasheet Url", resultsHelper.GetProductAttributeValue("Datasheet Url", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Lead Free", new DistributorFieldValue("Lead Free", resultsHelper.GetProductAttributeValue("Lead Free", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Rohs", new DistributorFieldValue("Rohs", resultsHelper.GetProductAttributeValue("Rohs", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Web Url", new DistributorFieldValue("Web Url", resultsHelper.GetProductAttributeValue("Web Url", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Prices", new DistributorFieldValue("Prices", resultsHelper.GetProductAttributeValue("Prices", partRow), DistributorFieldType.Standard));
                fieldValues.Add("Cpq", new DistributorFieldValue("Cpq", resultsHelper.GetProductAttributeValue("Cpq", partRow), DistributorFieldType.Standard));

                // pull out all the extended attributes
                foreach (FutureElectronics.DSPartInfoByDistributorPartNumber.ExtendedAttributesRow extendedAttributes in partRow.GetExtendedAttributesRows())
                {
                    // Each extended-attributes row holds attribute rows. Every attribute becomes
                    // one entry keyed by its service name, with its value looked up again through
                    // resultsHelper by that name.
                    foreach (FutureElectronics.DSPartInfoByDistributorPartNumber.AttributeRow attribute in extendedAttributes.GetAttributeRows())
                    {
                        // Attribute names come from the service; a name already added makes Add
                        // throw an ArgumentException.
                        fieldValues.Add(attribute.Name, new DistributorFieldValue(attribute.Name, resultsHelper.GetProductAttributeValue(attribute.Name, partRow), DistributorFieldType.Attribute));
                    }
                }
            }

            return fieldValues;
        }

        /// <summary>
        /// Looks up each part in order and returns a map from part number to its field set. A part
        /// whose lookup throws twice is left out, while one the service returns no rows for maps to
        /// an empty set.
        /// </summary>
        public SerializableDictionary<string, DistributorFieldValueSet> DistributorPartNumberSearch(List<string> distributorPartNumbers)
        {
            int retryCount = 0;
            int count = 0;
            SerializableDictionary<string, DistributorFieldValueSet> results = new SerializableDictionary<string, DistributorFieldValueSet>();
            DistributorFieldValueSet fields;

            foreach (string partNumber in distributorPartNumbers)
            {
                // check if they canceled
                if (Global.dbAdapter.GetProperty("DistributorSyncCancel", "false") == "true")
                {
                    // Cancellation is checked before each part, so lookups already finished are
                    // returned and the progress property is overwritten with the cancel message.
                    Global.dbAdapter.SetProperty("DistributorSyncProgress", "User Canceled");
                    return results;
                }

                // if we've done 5 searches then lets update what's being searched
                if (count % 5 == 0)
                {
                    // count is read before it is incremented, so it is the number of parts already
                    // processed. With 12 parts the messages read 0 of 12, 5 of 12 and 10 of 12.
                    Global.dbAdapter.SetProperty("DistributorSyncProgress", string.Format("Searching {0} for part ({1} of {2})", Configuration.Name, count, distributorPartNumbers.Count));
                }
                count++;

                retryCount = 0;
                fields = new DistributorFieldValueSet();

                // At most two attempts are made. The first exception raises retryCount to 1 and
                // waits one second; a second exception raises it to 2 and leaves the loop.
                while(retryCount < 2)
                {
                    try
                    {
                        fields = DistributorPartNumberSearch(partNumber);
                        break;
                    }
                	catch (Exception)
	                {
                        retryCount++;

                        if (retryCount >= 2)
                        {
                            break;
                        }

                        Thread.Sleep(1000);
                	}
                }

                // retryCount stays below 2 only when an attempt returned, so this test separates
                // success from giving up.
                if (retryCount < 2)
                {
                    // A part number listed twice in the input makes Add throw an ArgumentException.
                    results.Add(partNumber, fields);
                }

                // Waits 10 ms before the next part, so a list of n parts takes at least n times 10
                // ms on top of the lookups.
                Thread.Sleep(10);
            }

            return results;
        }
    }
}
