/*
 * Tests the FutureSearch distributor client's keyword, manufacturer part number and distributor
 * part number searches against the rows it returns, and the adapter's DistributorSync over
 * manufacturer parts that the test makes. Each instance has an upper-case eight-character id that
 * goes into its manufacturer name and part numbers. The constructor saves the five DistributorSync
 * properties, and Dispose deletes the test's manufacturer parts and writes those values back.
 * CIPConfiguration.Unload runs at both ends. OwnParts wraps the search so that the sync queries
 * only the test's own numbers and can raise the cancel flag partway through.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SYDALIX.CIP;
using SYDALIX.CIP.DistributorSearch;
using SYDALIX.CIP.DistributorSearch.Future;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The distributor search over the stand-in service and the sync over the running database,
    /// on this test's own manufacturer parts; the sync properties are put back.
    /// </summary>
    public class DistributorTests : IDisposable
    {
        private readonly FutureSearch search = new FutureSearch();
        /// <summary>
        /// Upper-case hex id; "Mfr" + id names every manufacturer part that the test creates, and
        /// Dispose deletes by that name.
        /// </summary>
        private readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        private readonly Dictionary<string, object> savedProperties = new Dictionary<string, object>();

        public DistributorTests()
        {
            CIPConfiguration.Unload();
            foreach (string name in new[] { "Progress", "StartTime", "EndTime", "Error", "Cancel" })
            {
                string property = "DistributorSync" + name;
                DataTable saved = Db.Sql("SELECT [Value] FROM [Properties] WHERE [Property] = ?", property);
                // A null marks a property that was absent, so Dispose only deletes it and does not
                // insert an empty value.
                savedProperties[property] = saved.Rows.Count > 0 ? saved.Rows[0][0] : null;
            }
        }

        public void Dispose()
        {
            Db.Sql("DELETE FROM [ManufacturerParts] WHERE [Manufacturer] = ?", "Mfr" + id);
            foreach (KeyValuePair<string, object> property in savedProperties)
            {
                Db.Sql("DELETE FROM [Properties] WHERE [Property] = ?", property.Key);
                // Properties that existed before are inserted again with their saved value once
                // the row the sync wrote has been deleted.
                if (property.Value != null)
                {
                    Db.Sql("INSERT INTO [Properties] ([Property], [Value]) VALUES (?, ?)", property.Key, property.Value);
                }
            }
            CIPConfiguration.Unload();
        }

        private DataTable Resistors(int start, int count, bool options, out int matches)
        {
            int returned;
            // One flag drives all three boolean options at once. Each call also checks that the
            // returned count equals the table's row count.
            DataTable table = search.KeywordSearch("resistor", start, count, options, options, RoHSType.GenericRoHS, options, out matches, out returned);
            Assert.Equal(table.Rows.Count, returned);
            return table;
        }

        private string Mfr(string suffix, string distributorPN)
        {
            // Creates a manufacturer part with the given distributor number, which the sync looks
            // up, and returns its manufacturer part number.
            new CIPODBCDatabaseAdapter().CreateManufacturerPart(new List<string> { "Manufacturer", "Manufacturer PN", "Distributor PN" }, new List<object> { "Mfr" + id, "MPN" + id + suffix, distributorPN });
            return "MPN" + id + suffix;
        }

        private DataRow MfrRow(string mpn)
        {
            // Rows[0] throws if the part is missing, so a test fails when its row was not created.
            return Db.Sql("SELECT * FROM [ManufacturerParts] WHERE [Manufacturer] = ? AND [Manufacturer PN] = ?", "Mfr" + id, mpn).Rows[0];
        }

        [Fact]
        public void KeywordSearchFiltersByOptionsAndPages()
        {
            int matches;
            DataTable all = Resistors(0, 100, false, out matches);
            Assert.Equal(new[] { "FE-1001", "FE-1002", "FE-1003", "FE-1004", "FE-1005", "FE-1006" }, Db.Column(all, "Distributor PN"));
            Assert.Equal(6, matches);
            Assert.Equal("Distributor", all.Rows[0]["Distributor"]);

            // Paging does not change the total: start 4 and count 4 over six matches return only
            // the fifth and sixth rows, and matches stays 6.
            DataTable page = Resistors(4, 4, false, out matches);
            Assert.Equal(new[] { "FE-1005", "FE-1006" }, Db.Column(page, "Distributor PN"));
            Assert.Equal(6, matches);

            // With the options on, two of the six rows remain and matches drops to 2.
            Assert.Equal(new[] { "FE-1001", "FE-1003" }, Db.Column(Resistors(0, 100, true, out matches), "Distributor PN"));
            Assert.Equal(2, matches);
        }

        [Fact]
        public void KeywordSearchSplitsPriceIntoCurrencyAndValue()
        {
            int matches;
            DataTable table = Resistors(0, 3, false, out matches);
            // Each price is split into its leading symbol and its number, for example "USD0.12"
            // gives "USD" and 0.12M.
            Assert.Equal(new[] { "$0.10", "$0.08", "USD0.12" }, Db.Column(table, "Price"));
            Assert.Equal(new[] { "$", "$", "USD" }, Db.Column(table, "PriceCurrency"));
            Assert.Equal(new[] { 0.10M, 0.08M, 0.12M }, table.Rows.Cast<DataRow>().Select(r => (decimal)r["PriceValue"]).ToArray());
        }

        [Fact]
        public void ManufacturerPartNumberSearchFindsThePart()
        {
            int matches, returned;
            DataTable table = search.ManufacturerPartNumberSearch("grm188r71c104ka01d", out matches, out returned);
            Assert.Equal(1, matches);
            Assert.Equal(1, returned);
            Assert.Equal("FE-1007", table.Rows[0]["Distributor PN"]);

            // An unknown number gives an empty table and zero matches.
            Assert.Equal(0, search.ManufacturerPartNumberSearch("NO-SUCH-PART", out matches, out returned).Rows.Count);
            Assert.Equal(0, matches);
        }

        [Fact]
        public void DistributorPartNumberSearchGivesFieldsAndExtendedAttributes()
        {
            DistributorFieldValueSet part = search.DistributorPartNumberSearch("FE-1001");
            Assert.Equal("RC0603FR-0710KL-FE", part["Future Part Number"].Value);
            Assert.Equal("Yageo", part["Manufacturer Name"].Value);
            Assert.Equal(125000, part["Available To Sell"].Value);
            Assert.Equal("1+ $0.10; 100+ $0.04; 5000+ $0.01", part["Prices"].Value);
            Assert.Equal("0.1W", part["Power Rating"].Value);
            Assert.Equal(DistributorFieldType.Attribute, part["Resistance"].Type);
            // The count covers the named fields together with the attribute entries, such as
            // Resistance.
            Assert.Equal(20, part.Count);
        }

        [Fact]
        public void BatchSearchGivesAnEmptySetForAnUnknownNumber()
        {
            // The batch has one entry for each requested number, and the number built from this id
            // gets an empty set.
            SerializableDictionary<string, DistributorFieldValueSet> results = search.DistributorPartNumberSearch(new List<string> { "FE-1002", "FE-" + id });
            Assert.Equal(2, results.Count);
            Assert.Equal("RC0805JR-07100RL", results["FE-1002"]["Manufacturer Part Number"].Value);
            Assert.Equal("5%", results["FE-1002"]["Tolerance"].Value);
            Assert.Empty(results["FE-" + id]);
        }

        [Fact]
        public void SyncUpdatesMappedColumnsTimeAndProperties()
        {
            // FE-1012 is a number the service returns data for, while "FE-" + id is one it does
            // not know.
            string known = Mfr("A", "FE-1012");
            string unknown = Mfr("B", "FE-" + id);
            // One second of slack on each side of the run allows for the precision of the stored
            // time.
            DateTime before = DateTime.Now.AddSeconds(-1);

            new CIPODBCDatabaseAdapter().DistributorSync(new List<IDistributorSearch> { new OwnParts(search, "FE-1012", "FE-" + id) });

            DataRow row = MfrRow(known);
            Assert.Equal("1+ $0.09; 4000+ $0.01", row["Unit Price"]);
            Assert.Equal("60000", row["Quantity Available"]);
            Assert.InRange((DateTime)row["Last Sync"], before, DateTime.Now.AddSeconds(1));
            // A part the service gave nothing for keeps a null Last Sync.
            Assert.True(MfrRow(unknown).IsNull("Last Sync"));

            Assert.Equal("Complete", Global.dbAdapter.GetProperty("DistributorSyncProgress"));
            Assert.Equal("", Global.dbAdapter.GetProperty("DistributorSyncError"));
            Assert.NotEqual("", Global.dbAdapter.GetProperty("DistributorSyncStartTime"));
            Assert.NotEqual("", Global.dbAdapter.GetProperty("DistributorSyncEndTime"));
        }

        [Fact]
        public void SyncStopsWhenCanceled()
        {
            string known = Mfr("C", "FE-1012");
            // Set beforehand: the sync resets it at its start, so the search still runs.
            Global.dbAdapter.SetProperty("DistributorSyncCancel", "true");
            OwnParts distributor = new OwnParts(search, "FE-1012");
            // The sync searches once and the wrapper then sets the flag, so the run stops before
            // it writes the part.
            distributor.CancelAfterSearch = true;

            new CIPODBCDatabaseAdapter().DistributorSync(new List<IDistributorSearch> { distributor });

            // Only one search call reached the wrapper, and the part's Last Sync was never set.
            Assert.Equal(1, distributor.Searches);
            Assert.True(MfrRow(known).IsNull("Last Sync"));
            Assert.Equal("User Canceled", Global.dbAdapter.GetProperty("DistributorSyncProgress"));
            Assert.NotEqual("", Global.dbAdapter.GetProperty("DistributorSyncEndTime"));
        }

        /// <summary>
        /// Hands the sync's search on for this test's own part numbers only, so the shared rows are
        /// left alone; can set DistributorSyncCancel once it has searched.
        /// </summary>
        private class OwnParts : IDistributorSearch
        {
            private readonly IDistributorSearch distributor;
            private readonly string[] partNumbers;

            public OwnParts(IDistributorSearch distributor, params string[] partNumbers)
            {
                this.distributor = distributor;
                this.partNumbers = partNumbers;
            }

            public bool CancelAfterSearch { get; set; }

            public int Searches { get; private set; }

            public IDistributorConfiguration Configuration
            {
                get { return distributor.Configuration; }
            }

            public IDistributorSearchResultsHelper ResultsHelper
            {
                get { return distributor.ResultsHelper; }
            }

            public SerializableDictionary<string, DistributorFieldValueSet> DistributorPartNumberSearch(List<string> distributorPartNumbers)
            {
                Searches++;
                // Drops every requested number except this test's own, so the sync cannot change
                // rows that other tests or data rely on.
                SerializableDictionary<string, DistributorFieldValueSet> results = distributor.DistributorPartNumberSearch(distributorPartNumbers.Where(partNumbers.Contains).ToList());
                if (CancelAfterSearch)
                {
                    Global.dbAdapter.SetProperty("DistributorSyncCancel", "true");
                }
                return results;
            }
        }
    }
}
