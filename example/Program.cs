/*
 * Runs several distributor searches through one FutureSearch instance and prints each result, then
 * passes that same instance to DistributorSync on a new CIPODBCDatabaseAdapter. It then reads back
 * what the sync left in the database. Each table search also fills two out values, matches and
 * returned, which Print shows as "returned of matches". The ManufacturerParts rows are read over a
 * separate ODBC connection built from the ConnectionString app setting. The sync's state is read
 * as named properties through Global.dbAdapter.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using SYDALIX.CIP;
using SYDALIX.CIP.DistributorSearch;
using SYDALIX.CIP.DistributorSearch.Future;

namespace DistributorExample
{
    /// <summary>
    /// Searches the distributor by keyword, manufacturer part number and distributor part number,
    /// then syncs the manufacturer parts that hold a distributor part number.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            FutureSearch search = new FutureSearch();
            int matches, returned;

            // The titles printed for the first two keyword calls label them as records 0-3 and
            // 4-7. The second and third arguments, (0, 4) and then (4, 4), are therefore read as
            // start record and page size, giving two consecutive pages of four.
            DataTable table = search.KeywordSearch("resistor", 0, 4, false, false, RoHSType.GenericRoHS, false, out matches, out returned);
            Print("Keyword \"resistor\", records 0-3", table, matches, returned);
            table = search.KeywordSearch("resistor", 4, 4, false, false, RoHSType.GenericRoHS, false, out matches, out returned);
            Print("Keyword \"resistor\", records 4-7", table, matches, returned);
            table = search.KeywordSearch("resistor", 0, 10, true, true, RoHSType.GenericRoHS, true, out matches, out returned);
            Print("Keyword \"resistor\", in stock, RoHS and lead free", table, matches, returned);
            table = search.ManufacturerPartNumberSearch("GRM188R71C104KA01D", out matches, out returned);
            Print("Manufacturer PN GRM188R71C104KA01D", table, matches, returned);

            Console.WriteLine("Distributor PN FE-1001:");
            // The single-part overload returns one field set. Each of its Values is printed with
            // its name, its type and its value.
            foreach (DistributorFieldValue value in search.DistributorPartNumberSearch("FE-1001").Values)
            {
                Console.WriteLine("  {0} ({1}): {2}", value.Name, value.Type, value.Value);
            }

            Console.WriteLine("Batch search FE-1003, FE-9999:");
            // The list overload yields one string-keyed pair per result. Only the count of fields
            // in each set is printed.
            foreach (KeyValuePair<string, DistributorFieldValueSet> part in search.DistributorPartNumberSearch(new List<string> { "FE-1003", "FE-9999" }))
            {
                Console.WriteLine("  {0}: {1} fields", part.Key, part.Value.Count);
            }

            // The list is typed as IDistributorSearch, so FutureSearch must implement that
            // interface for this line to compile. The sync works on the same object that ran the
            // searches above.
            new CIPODBCDatabaseAdapter().DistributorSync(new List<IDistributorSearch> { search });

            Console.WriteLine("Manufacturer parts with a distributor PN after the sync:");
            // The using blocks close the reader and the connection even when Open or a read
            // throws.
            using (OdbcConnection connection = new OdbcConnection(ConfigurationManager.AppSettings["ConnectionString"]))
            {
                connection.Open();
                // Only parts that carry a distributor part number are listed, ordered by it. The
                // print below reads the columns by position 0 to 4, so its output follows the
                // order of this SELECT list.
                OdbcCommand command = new OdbcCommand("SELECT [Manufacturer PN], [Distributor PN], [Unit Price], [Quantity Available], [Last Sync] FROM [ManufacturerParts] WHERE [Distributor PN] IS NOT NULL ORDER BY [Distributor PN]", connection);
                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Console.WriteLine("  {0} | {1} | {2} | {3} | {4}", reader[0], reader[1], reader[2], reader[3], reader[4]);
                    }
                }
            }

            Console.WriteLine("Sync properties:");
            // Each name is looked up with an empty string as the second argument of GetProperty.
            foreach (string property in new[] { "DistributorSyncProgress", "DistributorSyncStartTime", "DistributorSyncEndTime", "DistributorSyncError", "DistributorSyncCancel" })
            {
                Console.WriteLine("  {0} = {1}", property, Global.dbAdapter.GetProperty(property, ""));
            }
        }

        /// <summary>
        /// Every search table passed here must have all eight columns named below. A DataRow
        /// indexer throws ArgumentException for a column name the table lacks.
        /// </summary>
        private static void Print(string title, DataTable table, int matches, int returned)
        {
            Console.WriteLine("{0}: {1} of {2} matches", title, returned, matches);
            foreach (DataRow row in table.Rows)
            {
                // The Price column is printed, then the PriceCurrency and PriceValue columns after
                // the arrow.
                Console.WriteLine("  {0} | {1} | {2} | {3} | qty {4} | {5} -> {6} {7}", row["Distributor"], row["Distributor PN"], row["Manufacturer"], row["Manufacturer PN"], row["Quantity On Hand"], row["Price"], row["PriceCurrency"], row["PriceValue"]);
            }
        }
    }
}
