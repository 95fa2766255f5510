/*
 * Exercises CIPODBCDatabaseAdapter against a live database, one fresh test class instance per test
 * as xUnit makes them. The constructor draws a random id that goes into every part number,
 * manufacturer name, user, property and search name a test makes, so rows from other tests or runs
 * never match. Part and Mfr create rows through the adapter and record part numbers in parts,
 * which Dispose then deletes, along with every manufacturer part of this test's manufacturer. Rows
 * that are not tied to a part, such as configuration, properties, searches, build rules and mail,
 * are removed or restored in each test's own finally block. The configuration is unloaded at both
 * ends of each test, because some tests change Global.Configuration in memory without restoring
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SYDALIX.CIP;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The adapter's jobs against the running database, on rows of each test's own (removed afterwards).
    /// </summary>
    public class AdapterTests : IDisposable
    {
        /// <summary>
        /// The SearchFieldType says where a field lives: the component table, the manufacturer
        /// part, or the link row between the two (Notes).
        /// </summary>
        private static readonly SearchField PartNumber = new SearchField("PART_NUMBER", SearchFieldType.Component);
        private static readonly SearchField Description = new SearchField("Description", SearchFieldType.Component);
        private static readonly SearchField MfrPN = new SearchField("Manufacturer PN", SearchFieldType.Manufacturer);
        private static readonly SearchField Notes = new SearchField("Notes", SearchFieldType.ComponentManufacturer);

        /// <summary>
        /// Each test gets its own adapter and part list, because xUnit builds a new instance for
        /// every test.
        /// </summary>
        private readonly CIPODBCDatabaseAdapter db = new CIPODBCDatabaseAdapter();
        private readonly List<string> parts = new List<string>();
        private readonly string id, mfr;

        public AdapterTests()
        {
            // The "N" format gives 32 hex digits, and only the first 8 are kept and upper-cased,
            // say "3F9A0C12". Part numbers then read "AT3F9A0C12" plus a suffix, always 10
            // characters before the suffix, which Search relies on.
            id = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            mfr = "Mfr" + id;
            // This Unload and the one in Dispose stop prefix, width or status settings changed
            // through Global.Configuration from reaching the next test.
            CIPConfiguration.Unload();
            Db.AsUser("adapter-" + id);
        }

        public void Dispose()
        {
            // The parts list does not record a part's table, so each number is tried against both
            // Resistors and CAPS.
            foreach (string pn in parts)
            {
                foreach (string table in new[] { "Resistors", "CAPS" })
                {
                    // The link rows must go first: the subquery finds them through the part row's
                    // RowID, so they could no longer be found once the part row is gone.
                    Db.Sql("DELETE FROM [ComponentManufacturerParts] WHERE [PartGUID] IN (SELECT [RowID] FROM [" + table + "] WHERE [PART_NUMBER] = ?)", pn);
                    Db.Sql("DELETE FROM [" + table + "] WHERE [PART_NUMBER] = ?", pn);
                }
                // This clears the temporary-part rows for numbers made by CopyAsTemporaryPart and
                // CreateTemporaryPart.
                Db.Sql("DELETE FROM [TMPPRTS] WHERE [TMPPRTNO] = ?", pn);
            }
            // This removes every manufacturer part of this test's manufacturer, including any left
            // behind after their links were deleted.
            Db.Sql("DELETE FROM [ManufacturerParts] WHERE [Manufacturer] = ?", mfr);
            CIPConfiguration.Unload();
        }

        /// <summary>
        /// F and V build mutable lists, so Part can append to them. Field names and values are
        /// matched by position.
        /// </summary>
        private static List<string> F(params string[] fields) { return fields.ToList(); }
        private static List<object> V(params object[] values) { return values.ToList(); }

        /// <summary>Creates part "AT" + id + suffix with the given field, value pairs.</summary>
        private string Part(string table, string suffix, params string[] pairs)
        {
            // The pairs alternate between field name and value and must come in an even count. For
            // example, Part("Resistors", "1", "Description", "alpha one") gives the fields
            // PART_NUMBER and Description with the values "AT…1" and "alpha one".
            string pn = "AT" + id + suffix;
            List<string> fields = F("PART_NUMBER");
            List<object> values = V(pn);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                fields.Add(pairs[i]);
                values.Add(pairs[i + 1]);
            }
            db.CreateComponentPart(table, fields, values);
            // The number is recorded only after the create returns, so Dispose deletes only parts
            // that were made.
            parts.Add(pn);
            return pn;
        }

        /// <summary>
        /// This uses pn as the manufacturer PN under this test's manufacturer. Returning it lets
        /// the call sit inline as the argument of AddManufacturerPartToComponentPart.
        /// </summary>
        private string Mfr(string pn, string status)
        {
            db.CreateManufacturerPart(F("Manufacturer", "Manufacturer PN", "Status"), V(mfr, pn, status));
            return pn;
        }

        private string[] MfrPNs(string pn)
        {
            // The manufacturer PNs come back in the adapter's order, which the association tests
            // compare against the stored Order.
            return db.GetManufacturerPartsForComponentPart(pn).Select(d => d["Manufacturer PN"]).ToArray();
        }

        [Fact]
        public void ConfigurationSavedAndLoadedKeepsChangeKeysAndOrder()
        {
            CIPConfiguration configuration = CIPConfiguration.LoadFromDatabase();
            ComponentTable caps = configuration.ComponentTables["CAPS"];
            Assert.Equal("Capacitors", caps.name);
            string[] order = caps.fields.Select(f => f.id).ToArray();
            // The current separator is read with a default of ",", so the finally block can write
            // it back.
            string separator = db.GetProperty(CIPConfiguration.IMPORT_EXPORT_SEPARATOR_PROPERTY, ",");
            try
            {
                caps.name = "Caps " + id;
                configuration.SaveToDatabase();
                db.SetProperty(CIPConfiguration.IMPORT_EXPORT_SEPARATOR_PROPERTY, ";");
                // Unloading before the load makes the next values come from the rows just saved.
                CIPConfiguration.Unload();

                CIPConfiguration loaded = CIPConfiguration.LoadFromDatabase();
                Assert.Equal("Caps " + id, loaded.ComponentTables["CAPS"].name);
                Assert.Equal(order, loaded.ComponentTables["CAPS"].fields.Select(f => f.id).ToArray());
                Assert.Equal("PART_NUMBER", loaded.ComponentTables["CAPS"].primaryKeyField.id);
                // The manufacturer table's key is the pair Manufacturer and Manufacturer PN, in
                // that order.
                Assert.Equal(new[] { "Manufacturer", "Manufacturer PN" }, loaded.ManufacturerTable.PrimaryKeyFields.Select(f => f.id).ToArray());
                Assert.Equal("Notes", loaded.ComponentManufacturerPartTable.Fields[0].id);
                Assert.Equal(";", loaded.ImportExportSeparator);

                // A component table without a key field fails the load; the next load reads again.
                Db.Sql("INSERT INTO [CIPInformationTables] ([TableID], [DisplayName], [Type]) VALUES (?, ?, 'Component')", "Spare" + id, "Spare" + id);
                CIPConfiguration.Unload();
                // The Spare table row has no IsKey field yet, so the load throws. The next insert
                // supplies the key, and the load after it succeeds.
                Assert.Throws<ArgumentOutOfRangeException>(() => CIPConfiguration.LoadFromDatabase());
                Db.Sql("INSERT INTO [CIPInformationFields] ([TableID], [ColumnID], [IsKey]) VALUES (?, 'PART_NUMBER', 1)", "Spare" + id);
                CIPConfiguration spare = CIPConfiguration.LoadFromDatabase();
                Assert.NotNull(spare.ComponentTables["Spare" + id]);
                // Removing the table from the collection and saving is expected to delete both its
                // table row and its field rows, which the UNION query checks.
                spare.ComponentTables.Remove(spare.ComponentTables["Spare" + id]);
                spare.SaveToDatabase();
                Assert.Empty(Db.Sql("SELECT [TableID] FROM [CIPInformationTables] WHERE [TableID] = ? UNION SELECT [TableID] FROM [CIPInformationFields] WHERE [TableID] = ?", "Spare" + id, "Spare" + id).Rows);
            }
            finally
            {
                // These deletes run even if an assert failed before the save removed the Spare
                // rows.
                Db.Sql("DELETE FROM [CIPInformationTables] WHERE [TableID] = ?", "Spare" + id);
                Db.Sql("DELETE FROM [CIPInformationFields] WHERE [TableID] = ?", "Spare" + id);
                db.SetProperty(CIPConfiguration.IMPORT_EXPORT_SEPARATOR_PROPERTY, separator);
                CIPConfiguration.Unload();
                // The configuration is reloaded after the Unload, and only the CAPS name is set
                // back before saving.
                CIPConfiguration restore = CIPConfiguration.LoadFromDatabase();
                restore.ComponentTables["CAPS"].name = "Capacitors";
                restore.SaveToDatabase();
                CIPConfiguration.Unload();
            }
            // Outside the finally block, this confirms that the restore wrote the original display
            // name.
            Assert.Equal("Capacitors", Db.Sql("SELECT [DisplayName] FROM [CIPInformationTables] WHERE [TableID] = 'CAPS'").Rows[0][0]);
        }

        [Fact]
        public void PropertiesReadWithDefaultAndReplace()
        {
            string property = "AdapterTest" + id;
            try
            {
                // A missing property reads as "" without a default, and as the default when one is
                // given. After two writes, the later value is the one read.
                Assert.Equal("", db.GetProperty(property));
                Assert.Equal("fallback", db.GetProperty(property, "fallback"));
                db.SetProperty(property, "one");
                db.SetProperty(property, "two");
                Assert.Equal("two", db.GetProperty(property));
            }
            finally
            {
                Db.Sql("DELETE FROM [Properties] WHERE [Property] = ?", property);
            }
        }

        [Fact]
        public void SavedSearchesPersonalGlobalAndUserDefault()
        {
            string user = "adapter-" + id, name = "Search " + id;
            // The user row is inserted with this name, the same one passed to Db.AsUser in the
            // constructor, and is deleted in the finally block.
            Db.Sql("INSERT INTO [Users] ([UserName], [LoweredUserName], [Password]) VALUES (?, ?, '')", user, user);
            try
            {
                SearchQuery query = new SearchQuery(name, "Resistors");
                query.SearchRows.Add(new SearchRow(Description, "Equals", "10k", "", 0, 0));
                db.SaveSearch(false, query);
                Assert.True(db.DoesSearchExist(name, false));
                // The second argument picks the global search over the personal one, so a personal
                // save does not make a global one exist.
                Assert.False(db.DoesSearchExist(name, true));

                query.SearchRows[0].SearchParameter = "4.7k";
                db.SaveSearch(false, query);
                // Saving again under the same name updates the row instead of adding one.
                Assert.Equal(1, Db.Sql("SELECT * FROM [SavedSearches] WHERE [Name] = ?", name).Rows.Count);
                SavedSearch mine = db.GetSearch(name, false);
                Assert.False(mine.IsGlobal);
                Assert.Equal("4.7k", mine.Query.SearchRows[0].SearchParameter);
                Assert.Contains(name, db.GetUsersSearches().Select(q => q.Name));
                Assert.DoesNotContain(name, db.GetGlobalSearches().Select(q => q.Name));

                query.Table = "CAPS";
                // The global save leaves the personal search of the same name as it was: both are
                // kept, one with CAPS and one with Resistors.
                db.SaveSearch(true, query);
                Assert.Equal("CAPS", db.GetSearch(name, true).Query.Table);
                Assert.Equal("Resistors", db.GetSearch(name, false).Query.Table);
                Db.AsUser("someone-" + id);
                // Under another user name, the personal search gives a SavedSearch whose Query is
                // null rather than a null result, while the global search stays listed.
                Assert.Null(db.GetSearch(name, false).Query);
                Assert.Contains(name, db.GetGlobalSearches().Select(q => q.Name));
                Db.AsUser(user);

                // The default search remembers both the name and whether it is the global or the
                // personal one.
                db.SaveUserDefaultSearch(name, true);
                Assert.True(db.GetUserDefaultSearch().IsGlobal);
                Assert.Equal("CAPS", db.GetUserDefaultSearch().Query.Table);
                db.SaveUserDefaultSearch(name, false);
                Assert.False(db.GetUserDefaultSearch().IsGlobal);
                Assert.Equal("Resistors", db.GetUserDefaultSearch().Query.Table);

                db.DeleteSearch(name, false);
                Assert.False(db.DoesSearchExist(name, false));
                Assert.True(db.DoesSearchExist(name, true));
                // Once its personal search is deleted, the default still gives a SavedSearch, but
                // with a null Query.
                Assert.Null(db.GetUserDefaultSearch().Query);
            }
            finally
            {
                Db.Sql("DELETE FROM [SavedSearches] WHERE [Name] = ?", name);
                Db.Sql("DELETE FROM [Users] WHERE [UserName] = ?", user);
            }
        }

        private static SearchRow Row(SearchField field, string op, string param, string condition)
        {
            // The two zeros are passed through as given.
            return new SearchRow(field, op, param, condition, 0, 0);
        }

        /// <summary>Searches this test's parts; answers the part number suffixes in result order.</summary>
        private string Search(string table, string order, params SearchRow[] rows)
        {
            SearchQuery query = new SearchQuery("", table);
            // The first row keeps the search to this test's parts. It carries "And" only when more
            // rows follow, since a row's condition joins it to the next row.
            query.SearchRows.Add(Row(PartNumber, "Starts With", "AT" + id, rows.Length > 0 ? "And" : ""));
            query.SearchRows.AddRange(rows);
            // Substring(10) drops "AT" and the 8-character id. For example, "AT3F9A0C12" + "1"
            // gives "1", and the suffixes are joined as "3,2". A null order leaves the order to
            // the adapter.
            return string.Join(",", Db.Column(db.AdvancedSearch(query, order), "PART_NUMBER").Select(pn => pn.Substring(10)));
        }

        [Fact]
        public void AdvancedSearchOperatorsConditionsTablesAndOrder()
        {
            Part("Resistors", "1", "Description", "alpha one", "Tolerance", "1%");
            Part("Resistors", "2", "Description", "beta\\two");
            Part("CAPS", "3", "Description", "gamma " + id);
            db.AddManufacturerPartToComponentPart("AT" + id + "1", mfr, Mfr("S1", "Active"), F("Notes"), V("note" + id));
            SearchField tolerance = new SearchField("Tolerance", SearchFieldType.Component);

            // Each operator is paired with its negation. With PART_NUMBER DESC, a negated match
            // lists 3 before 2, and part 3 is found through the CAPS table under "All".
            string[][] cases = {
                new[] { "Equals", "alpha one", "1" }, new[] { "Does Not Equal", "alpha one", "3,2" },
                new[] { "Starts With", "alp", "1" }, new[] { "Does Not Start With", "alp", "3,2" },
                new[] { "Ends With", "one", "1" }, new[] { "Does Not End With", "one", "3,2" },
                new[] { "Contains", "lph", "1" }, new[] { "Does Not Contain", "lph", "3,2" } };
            foreach (string[] c in cases)
            {
                Assert.Equal(c[2], Search("All", "PART_NUMBER DESC", Row(Description, c[0], c[1], "")));
            }
            // The backslash in "beta\two" is matched as a plain character.
            Assert.Equal("2", Search("All", null, Row(Description, "Starts With", "beta\\t", "")));
            // Only part 1 has a Tolerance, so Contains Data finds it and Does Not Contain Data
            // finds the other two.
            Assert.Equal("1", Search("All", null, Row(tolerance, "Contains Data", "", "")));
            Assert.Equal("3,2", Search("All", null, Row(tolerance, "Does Not Contain Data", "", "")));

            // With no order given, the expected sequence is 3,1,2, not part-number order.
            Assert.Equal("3,1,2", Search("All", null));
            // A table can also be named by its display name, here Capacitors for CAPS.
            Assert.NotEmpty(db.AdvancedSearch(new SearchQuery("", "Capacitors")).Rows);
            Assert.Equal("1,2,3", Search("All", "PART_NUMBER"));
            // The order string may also carry brackets around the column name.
            Assert.Equal("2,1", Search("Resistors", "[PART_NUMBER] DESC"));
            Assert.Equal("3,1", Search("All", null, Row(Description, "Equals", "alpha one", "Or"), Row(Description, "Equals", "gamma " + id, "")));
            // Manufacturer and link fields are searched through the part's links, so only part 1
            // matches.
            Assert.Equal("1", Search("All", null, Row(new SearchField("Manufacturer", SearchFieldType.Manufacturer), "Equals", mfr, "")));
            Assert.Equal("1", Search("All", null, Row(Notes, "Equals", "note" + id, "")));

            SearchQuery query = new SearchQuery("", "All");
            query.Fields.AddRange(new[] { Description, MfrPN, Notes });
            query.SearchRows.Add(Row(PartNumber, "Equals", "AT" + id + "1", ""));
            // The result row starts with the table name and PART_NUMBER, followed by the requested
            // fields in the order they were added.
            DataRow row = Assert.Single(db.AdvancedSearch(query).Rows.Cast<DataRow>());
            Assert.Equal(new object[] { "Resistors", "AT" + id + "1", "alpha one", "S1", "note" + id }, row.ItemArray);
        }

        [Fact]
        public void AdvancedExportAddsFieldsAndARowPerManufacturer()
        {
            string r1 = Part("Resistors", "1", "Description", "first"), c2 = Part("CAPS", "2", "Description", "second");
            db.AddManufacturerPartToComponentPart(r1, mfr, Mfr("E1", "Active"), F("Notes"), V("n1"));
            db.AddManufacturerPartToComponentPart(r1, mfr, Mfr("E2", "Active"), null, null);
            DataTable bom = new DataTable();
            bom.Columns.Add("Part");
            bom.Columns.Add("Qty");
            bom.Rows.Add(c2, "1");
            bom.Rows.Add(r1, "2");
            bom.Rows.Add("AT" + id + "none", "3");

            // The bom table is passed by ref, and its "Part" column holds the part numbers to look
            // up.
            DataTable result = db.AdvancedExport(ref bom, "Part", new List<SearchField> { PartNumber, Description, MfrPN, Notes });

            // The requested fields are appended after the bom's own columns. PART_NUMBER is not
            // added, since "Part" already holds it.
            Assert.Equal(new[] { "Part", "Qty", "Description", "Manufacturer PN", "Notes" }, result.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
            // The second manufacturer's row carries only the part number and the manufacturer data.
            Assert.Equal(new[] { c2 + "|1|second||", r1 + "|2|first|E1|n1", r1 + "|||E2|", "AT" + id + "none|3|||" },
                result.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray());
        }

        [Fact]
        public void BuildRulesCreateListUpdateDelete()
        {
            string field = "Field" + id, filter = "[Field] = '" + field + "'";
            try
            {
                // An empty table name and an empty delimiter come back as NULL.
                // GetBuildRulesForTable("Resistors") returns only the rule stored for Resistors,
                // not the table-less one.
                db.CreateBuildRule("", field, "all", "");
                db.CreateBuildRule("Resistors", field, "res", "|");
                DataRow[] all = db.GetAllBuildRules().Select(filter, "[Rule]");
                Assert.Equal(2, all.Length);
                Assert.Equal(new object[] { DBNull.Value, DBNull.Value, "Resistors", "|" }, new[] { all[0]["Table"], all[0]["BlockDelimiter"], all[1]["Table"], all[1]["BlockDelimiter"] });
                Assert.Equal("res", Assert.Single(db.GetBuildRulesForTable("Resistors").Select(filter))["Rule"]);
                Assert.Empty(db.GetBuildRulesForTable("CAPS").Select(filter));

                // The ID comes from the listed row, because the update and delete calls address a
                // rule only by its ID.
                int ruleID = Convert.ToInt32(all[1]["ID"]);
                db.UpdateBuildRule(ruleID, "CAPS", field, "caps", "");
                DataRow updated = Assert.Single(db.GetBuildRulesForTable("CAPS").Select(filter));
                // The rule moves to CAPS, and its empty delimiter is stored as NULL again.
                Assert.Equal(new object[] { "caps", DBNull.Value }, new[] { updated["Rule"], updated["BlockDelimiter"] });

                db.DeleteBuildRule(ruleID);
                Assert.Equal("all", Assert.Single(db.GetAllBuildRules().Select(filter))["Rule"]);
            }
            finally
            {
                Db.Sql("DELETE FROM [BuildRules] WHERE [Field] = ?", field);
            }
        }

        [Fact]
        public void TemporaryPartCopiedAssignedAndListed()
        {
            string source = Part("Resistors", "S", "Description", "temp source", "Value", "33k");
            db.AddManufacturerPartToComponentPart(source, mfr, Mfr("T1", "Active"), null, null);
            db.AddManufacturerPartToComponentPart(source, mfr, Mfr("T2", "Active"), null, null);

            // The number predicted by GetNewTemporaryPartNumber is the one the copy then takes.
            string next = db.GetNewTemporaryPartNumber();
            string tmp = db.CopyAsTemporaryPart("Resistors", source);
            // The copy is recorded before any assert, so Dispose removes it even when an assert
            // fails.
            parts.Add(tmp);
            Assert.Equal(next, tmp);
            Assert.True(db.IsTemporaryPart(tmp));
            DataRow copy = db.GetComponentPart(tmp, "Resistors").Rows[0];
            Assert.Equal(new object[] { "temp source", "33k" }, new[] { copy["Description"], copy["Value"] });
            // The copy carries the source's field values and both manufacturer links in their
            // order.
            Assert.Equal(new[] { "T1", "T2" }, MfrPNs(tmp));
            Assert.Contains(tmp, db.GetActiveTMPPartNumbers());
            Assert.Contains(tmp, db.GetComponentPartNumbersForCategory("Resistors", true));
            DataRow info = db.GetTemporaryPartInfo(false).Select("[PART_NUMBER] = '" + tmp + "'").Single();
            // The unassigned list is expected to show the source table and "adapter-" + id, the
            // name passed to Db.AsUser in the constructor.
            Assert.Equal(new object[] { "Resistors", "adapter-" + id }, new[] { info["Table"], info["Username"] });

            string real = "AT" + id + "R";
            // The real number is recorded before the rename, so cleanup covers it whatever happens
            // next.
            parts.Add(real);
            db.UpdateComponentPart(tmp, "Resistors", F("PART_NUMBER"), V(real));
            // The part row is renamed first. UpdateTemporaryPartNumber then records the
            // assignment, which moves the part from the unassigned list (false) to the assigned
            // one (true) with its new number.
            db.UpdateTemporaryPartNumber(tmp, real);
            Assert.False(db.IsTemporaryPart(tmp));
            Assert.DoesNotContain(tmp, db.GetActiveTMPPartNumbers());
            Assert.Empty(db.GetTemporaryPartInfo(false).Select("[PART_NUMBER] = '" + tmp + "'"));
            Assert.Equal(real, db.GetTemporaryPartInfo(true).Select("[PART_NUMBER] = '" + tmp + "'").Single()["Assigned PART_NUMBER"]);
        }

        [Fact]
        public void ComponentPartCreateUpdateGetDelete()
        {
            // The number is built ahead of Part, so its absence can be checked first. Part then
            // makes the same "AT" + id + "C".
            string pn = "AT" + id + "C";
            Assert.False(db.DoesComponentPartExist(pn));
            Part("CAPS", "C", "Description", "cap", "Symbol", "Sym" + id, "Footprint", "Fp" + id);
            Assert.True(db.DoesComponentPartExist(pn));
            Assert.Contains(pn, db.GetComponentPartNumbersForCategory("CAPS"));

            // Only the named fields change, and Description and Voltage are read back.
            db.UpdateComponentPart(pn, "CAPS", F("Description", "Voltage"), V("changed", "6V3"));
            DataRow row = db.GetComponentPart(pn, "CAPS").Rows[0];
            Assert.Equal(new object[] { "changed", "6V3" }, new[] { row["Description"], row["Voltage"] });

            // The default passed in appears in the result even though no part uses it.
            string[] symbols = Db.Column(db.SelectUniqueSymbolsFromTable("CAPS", "Symbol", "Default " + id), "Symbol");
            Assert.Contains("Sym" + id, symbols);
            Assert.Contains("Default " + id, symbols);
            string[] footprints = Db.Column(db.SelectUniqueFootprintsFromTable("CAPS", "Footprint", "Default " + id), "Footprint");
            Assert.Contains("Fp" + id, footprints);
            Assert.Contains("Default " + id, footprints);

            db.AddManufacturerPartToComponentPart(pn, mfr, Mfr("C1", "Active"), null, null);
            // Deleting the part also removes C1, whose only link was to this part.
            db.DeleteComponentPart(pn, "CAPS");
            Assert.False(db.DoesComponentPartExist(pn));
            Assert.False(db.DoesManufacturerPartExist(mfr, "C1"));
        }

        [Fact]
        public void PartNumbersFollowConfiguredPrefixAndWidth()
        {
            string last = db.GetLastPartNumber();
            Assert.Matches("^PN[0-9]{8}$", last);
            // With the default prefix PN and width 8, a last number of "PN00001234" gives
            // "PN00001235".
            Assert.Equal("PN" + (long.Parse(last.Substring(2)) + 1).ToString().PadLeft(8, '0'), db.GetNewPartNumber());

            Global.Configuration.PartNumberPrefix = "AT" + id;
            Global.Configuration.PartNumberWidth = 3;
            // With no parts under the new prefix, the last number is the prefix plus "000".
            Assert.Equal("AT" + id + "000", db.GetLastPartNumber());
            Assert.Equal("AT" + id + "001", db.GetNewPartNumber());
            Part("Resistors", "007");
            Part("CAPS", "0099");
            // "0099" has 4 digits, not the configured 3, so "007" stays the last number.
            Assert.Equal("AT" + id + "007", db.GetLastPartNumber());
            db.CreateTemporaryPart("AT" + id + "008");
            parts.Add("AT" + id + "008");
            // The new number also counts temporary parts: 008 in TMPPRTS gives 009.
            Assert.Equal("AT" + id + "009", db.GetNewPartNumber());
            // A part number written in other case still counts, and the next one keeps its prefix.
            Part("CAPS", "012");
            Db.Sql("UPDATE [CAPS] SET [PART_NUMBER] = LOWER([PART_NUMBER]) WHERE [PART_NUMBER] = ?", "AT" + id + "012");
            Assert.Equal("AT" + id + "013", db.GetNewPartNumber(), ignoreCase: true);
        }

        [Fact]
        public void PartTypesBelowABackslashPath()
        {
            string root = "AT" + id + "\\";
            string a = Part("Resistors", "A", "Part Type", root + "Chip\\0603");
            Part("Resistors", "B", "Part Type", root + "Chip\\0805");
            Part("Resistors", "C", "Part Type", root + "Chipper");
            Part("Resistors", "D", "Part Type", root + "Through Hole");

            // The trailing backslash makes the lookup stop at whole path segments, so "Chipper"
            // stays out. Under the root, all four types are listed.
            Assert.Equal(new List<string> { root + "Chip\\0603", root + "Chip\\0805" }, db.GetSubPartType("Resistors", root + "Chip\\"));
            Assert.Equal(4, db.GetSubPartType("Resistors", root).Count);

            Assert.Equal(new[] { a }, Db.Column(db.GetComponentPartsLikePartType("Resistors", root + "Chip\\0603"), "Part Number"));
            // The parts lookup matches the full type path, so "Chip" alone finds none of the parts
            // below it.
            Assert.Empty(db.GetComponentPartsLikePartType("Resistors", root + "Chip").Rows);
        }

        [Fact]
        public void ManufacturerPartCreateUpdateGetAndStatus()
        {
            string pn = Part("Resistors", "M");
            Assert.False(db.DoesManufacturerPartExist(mfr, "M1"));
            db.CreateManufacturerPart(F("Manufacturer", "Manufacturer PN", "Description", "Status"), V(mfr, "M1", "made", "Obsolete"));
            Assert.True(db.DoesManufacturerPartExist(mfr, "M1"));
            db.UpdateManufacturerPart(mfr, "M1", F("Description"), V("changed"));
            DataRow row = db.GetManufacturerPart(mfr, "M1").Rows[0];
            Assert.Equal(new object[] { "changed", "Obsolete" }, new[] { row["Description"], row["Status"] });
            db.AddManufacturerPartToComponentPart(pn, mfr, "M1", F("Notes"), V("Watch"));

            CIPConfiguration configuration = Global.Configuration;
            configuration.ManufacturerPartStatusEnabled = true;
            configuration.ManufacturerPartStatusField = new SearchField("Status", SearchFieldType.Manufacturer);
            configuration.ManufacturerPartStatusValues = new SerializableDictionary<string, ManufacturerPartStatus>();
            // The keys are lower case while the stored status is "Obsolete", so the value is
            // expected to match regardless of case. A value not in the dictionary, like "Active",
            // gives None.
            configuration.ManufacturerPartStatusValues.Add("obsolete", ManufacturerPartStatus.Red);
            configuration.ManufacturerPartStatusValues.Add("watch", ManufacturerPartStatus.Yellow);
            Assert.Equal(ManufacturerPartStatus.Red, db.GetManufacturerPartStatus(pn, mfr, "M1"));
            db.UpdateManufacturerPart(mfr, "M1", F("Status"), V("Active"));
            Assert.Equal(ManufacturerPartStatus.None, db.GetManufacturerPartStatus(pn, mfr, "M1"));

            // The status field can also be a link field. This link's Notes value "Watch" maps to
            // Yellow, and disabling the feature gives None whatever the value.
            configuration.ManufacturerPartStatusField = Notes;
            Assert.Equal(ManufacturerPartStatus.Yellow, db.GetManufacturerPartStatus(pn, mfr, "M1"));
            configuration.ManufacturerPartStatusEnabled = false;
            Assert.Equal(ManufacturerPartStatus.None, db.GetManufacturerPartStatus(pn, mfr, "M1"));
        }

        [Fact]
        public void AssociationsAddOrderListAndDelete()
        {
            string pn = Part("Resistors", "P"), other = Part("CAPS", "Q");
            db.AddManufacturerPartToComponentPart(pn, mfr, Mfr("A1", "Active"), F("Notes"), V("first"));
            db.AddManufacturerPartToComponentPart(pn, mfr, Mfr("A2", "Active"), null, null);
            db.AddManufacturerPartToComponentPart(pn, mfr, Mfr("A3", "Active"), null, null);
            // Adding A3 again as "a3" does not create a second link, so A3 is still listed once.
            db.AddManufacturerPartToComponentPart(pn, mfr, "a3", null, null);
            db.AddManufacturerPartToComponentPart(other, mfr, "A2", null, null);
            Assert.Equal(new[] { "A1", "A2", "A3" }, MfrPNs(pn));
            Assert.Equal("first", db.GetComponentManufacturerPartData(pn, mfr, "A1").Rows[0]["Notes"]);
            // Order starts at 0, so the third link, A3, has 2.
            Assert.Equal(2, Convert.ToInt32(db.GetComponentManufacturerPartData(pn, mfr, "A3").Rows[0]["Order"]));

            db.UpdateComponentManufacturerPartData(pn, mfr, "A1", F("Notes", "Order"), V("updated", "x"));
            DataRow data = db.GetComponentManufacturerPartData(pn, mfr, "A1").Rows[0];
            // Notes is updated, while Order keeps 0 despite the "x" passed for it.
            Assert.Equal(new object[] { "updated", 0 }, new[] { data["Notes"], data["Order"] });

            // A step of -1 moves A3 up one place, so A1,A2,A3 becomes A1,A3,A2. A step of 5 then
            // moves A1 past the end only as far as the last place.
            db.ChangeComponentManufacturerOrder(pn, mfr, "A3", -1);
            Assert.Equal(new[] { "A1", "A3", "A2" }, MfrPNs(pn));
            db.ChangeComponentManufacturerOrder(pn, mfr, "A1", 5);
            Assert.Equal(new[] { "A3", "A2", "A1" }, MfrPNs(pn));

            // Both lists are compared with sorted part numbers: the CAPS part and the Resistors
            // part that both link A2.
            Assert.Equal(new[] { other, pn }.OrderBy(s => s), db.GetComponentPartsWithManufacturerPart(mfr, "A2"));
            DataTable categories = db.GetComponentPartAndCategoriesWithManufacturerPart(mfr, "A2");
            Assert.Equal(new[] { other + " CAPS", pn + " Resistors" }.OrderBy(s => s), categories.Rows.Cast<DataRow>().Select(r => r["PART_NUMBER"] + " " + r["Category"]));

            // A2 survives because the other part still links it. A1 is removed, since this was its
            // last link.
            db.DeleteManufacturerPartFromComponentPart(pn, mfr, "A2");
            Assert.True(db.DoesManufacturerPartExist(mfr, "A2"));
            db.DeleteManufacturerPartFromComponentPart(pn, mfr, "A1");
            Assert.False(db.DoesManufacturerPartExist(mfr, "A1"));
            Assert.Equal(new[] { "A3" }, MfrPNs(pn));
        }

        [Fact]
        public void HistoriesFollowInsertsUpdatesAndDeletes()
        {
            string pn = Part("Resistors", "H", "Description", "v1");
            db.UpdateComponentPart(pn, "Resistors", F("Description"), V("v2"));
            // Histories list the newest entry first.
            Assert.Equal(new[] { "v2", "v1" }, Db.Column(db.GetComponentPartHistory(pn), "Description"));

            db.UpdateManufacturerPart(mfr, Mfr("H1", "Active"), F("Status"), V("NRND"));
            Assert.Equal(new[] { "NRND", "Active" }, Db.Column(db.GetManufacturerPartHistory(mfr, "H1"), "Status"));

            db.AddManufacturerPartToComponentPart(pn, mfr, "H1", null, null);
            db.AddManufacturerPartToComponentPart(pn, mfr, Mfr("H2", "Active"), null, null);
            db.UpdateComponentManufacturerPartData(pn, mfr, "H1", F("Notes"), V("n"));
            db.DeleteManufacturerPartFromComponentPart(pn, mfr, "H1");
            DataTable links = db.GetComponentMfrAssociationHistory(pn);
            string[] actions = links.Rows.Cast<DataRow>().Select(r => r["Manufacturer PN"] + " " + r["Action"]).ToArray();
            // Only the newest action is pinned to a place. The other rows are sorted before
            // comparing, because their order is not checked.
            Assert.Equal("H1 Removed", actions[0]);
            Assert.Equal(new[] { "H1 Added", "H1 Removed", "H1 Updated", "H2 Added" }, actions.OrderBy(s => s));

            // The lookups behind the histories and associations leave no connection open.
            string open = Db.Scalar("SELECT COUNT(*) FROM information_schema.PROCESSLIST");
            db.GetComponentPartHistory(pn);
            db.GetManufacturerPartHistory(mfr, "H2");
            db.GetComponentPartsWithManufacturerPart(mfr, "H2");
            MfrPNs(pn);
            Assert.Equal(open, Db.Scalar("SELECT COUNT(*) FROM information_schema.PROCESSLIST"));
        }

        [Fact]
        public void MailGoesToOutboxAndObjectsAreFound()
        {
            string subject = "Subject " + id;
            try
            {
                db.SendDBMail("Insert", subject, "body");
                db.SendDBMail("Update", subject, "body 2", "item");
                DataTable mails = Db.Sql("SELECT [mType], [mBody], [item] FROM [MailOutbox] WHERE [mSubject] = ? ORDER BY [ID]", subject);
                // Without the fourth argument, item is stored as NULL.
                Assert.Equal(new object[] { "Insert", "body", DBNull.Value }, mails.Rows[0].ItemArray);
                Assert.Equal(new object[] { "Update", "body 2", "item" }, mails.Rows[1].ItemArray);
            }
            finally
            {
                Db.Sql("DELETE FROM [MailOutbox] WHERE [mSubject] = ?", subject);
            }
            // The second argument names the object type, so a table name checked as a stored
            // procedure gives false, as does an unknown name.
            Assert.True(db.DBObjectExists("Resistors", "table"));
            Assert.True(db.DBObjectExists("cip_EmailDistributor", "storedprocedure"));
            Assert.False(db.DBObjectExists("Resistors", "storedprocedure"));
            Assert.False(db.DBObjectExists("Missing" + id, "table"));
        }
    }
}
