/*
 * Drives the Search page of a running site through SiteClient, posting the same form fields a
 * browser would. Each test instance creates three parts tagged with a fresh random tag (one
 * capacitor and two resistors, only the first resistor with a footprint) in its constructor and
 * deletes them in Dispose, so searches filtered on the tag see only those parts. Helpers build
 * form dictionaries under the page's control prefix, run a search with any number of rows, and
 * check which of the three parts the results grid shows. The last test checks CSV output directly
 * on a DataTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using SYDALIX.CIP;
using Xunit;

namespace Tests
{
    public class SearchPageTests : IDisposable
    {
        /// <summary>
        /// Name prefix of controls inside the content placeholder; every posted key except the "__"
        /// event fields needs it, and the grid regex uses the same path in its underscore id form.
        /// </summary>
        private const string P = "ctl00$ContentPlaceHolder1$";
        private const string PartNumber = "C|PART_NUMBER|Part Number";
        private const string Description = "C|Description|Description";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own eight hex digits and its
        /// own part numbers.
        /// </summary>
        private readonly string tag = "SP" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// The capacitor starts with "SPC" and the resistors with "SPR", and the resistors differ
        /// only in their last letter, so "Starts With SPR" finds both resistors and "Ends With
        /// tag+A" finds only Res1.
        /// </summary>
        private string Cap { get { return "SPC" + tag; } }
        private string Res1 { get { return "SPR" + tag + "A"; } }
        private string Res2 { get { return "SPR" + tag + "B"; } }

        public SearchPageTests()
        {
            Db.AsUser("tester");
            CIPODBCDatabaseAdapter db = new CIPODBCDatabaseAdapter();
            db.CreateComponentPart("CAPS", new List<string> { "PART_NUMBER", "Description" }, new List<object> { Cap, tag + " cap" });
            // Only Res1 gets a Footprint, which the "Contains Data" cases and the additional-field
            // test rely on.
            db.CreateComponentPart("Resistors", new List<string> { "PART_NUMBER", "Description", "Footprint" }, new List<object> { Res1, tag + " res", "0603" });
            db.CreateComponentPart("Resistors", new List<string> { "PART_NUMBER", "Description" }, new List<object> { Res2, tag + " res" });
        }

        /// <summary>
        /// xUnit calls Dispose after each test, even one that failed, so the three parts never
        /// outlive the test.
        /// </summary>
        public void Dispose()
        {
            Db.AsUser("tester");
            CIPODBCDatabaseAdapter db = new CIPODBCDatabaseAdapter();
            db.DeleteComponentPart(Cap, "CAPS");
            db.DeleteComponentPart(Res1, "Resistors");
            db.DeleteComponentPart(Res2, "Resistors");
        }

        /// <summary>
        /// The password is the user name; asserting the landing page makes a failed sign-in stop
        /// the test here.
        /// </summary>
        private static SiteClient Open(string user)
        {
            SiteClient client = SiteClient.SignIn(user, user);
            Assert.EndsWith("/Search.aspx", client.Url.AbsolutePath);
            return client;
        }

        // Rows are given as field, operator, value; the condition joins each to the next.
        private static void Search(SiteClient client, string table, string condition, params string[] rows)
        {
            // Each search starts from a freshly fetched page, and the table change is posted as
            // its own postback before any row is added.
            client.Get("Search.aspx");
            Change(client, "SearchTable", table);
            // Starts at 1 because the page already shows one row; six strings make two rows and so
            // one Add Row post. Integer division ignores any leftover strings.
            for (int i = 1; i < rows.Length / 3; i++)
            {
                client.Post(F("cmdAddRow", "Add Row"));
            }
            // All rows are filled in and submitted in one final post with the search button.
            Dictionary<string, string> form = F("cmdSearch", "Search");
            for (int i = 0; i < rows.Length / 3; i++)
            {
                form[P + "SearchField" + i] = rows[3 * i];
                form[P + "SearchType" + i] = rows[3 * i + 1];
                form[P + "SearchValue" + i] = rows[3 * i + 2];
                if (i > 0)
                {
                    // The condition between rows i-1 and i goes in list i-1, so a single-row
                    // search posts no condition.
                    form[P + "SearchCondition" + (i - 1)] = condition;
                }
            }
            client.Post(form);
        }

        /// <summary>
        /// Setting __EVENTTARGET to the control makes the post act as that list's change postback.
        /// </summary>
        private static void Change(SiteClient client, string list, string value)
        {
            client.Post(F(list, value, "__EVENTTARGET", P + list));
        }

        /// <summary>
        /// Takes name/value pairs. Names starting with "__" are kept as they are, the rest get the
        /// prefix: F("cmdSearch", "Search") gives P + "cmdSearch" mapped to "Search". An odd count
        /// throws on the missing value.
        /// </summary>
        private static Dictionary<string, string> F(params string[] pairs)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                form[pairs[i].StartsWith("__") ? pairs[i] : P + pairs[i]] = pairs[i + 1];
            }
            return form;
        }

        private static bool HasSaved(SiteClient client, string name)
        {
            return client.Options(P + "savedQueriesDropDownList").Exists(o => o.Value == name);
        }

        private static string Field(SiteClient client, string name)
        {
            return client.FormFields()[P + name];
        }

        private static string Grid(SiteClient client)
        {
            // Finds the results table by its client id, up to the first closing table tag; tags
            // become spaces so cell texts stay apart. With no grid, the match value is empty and
            // contains no part.
            Match grid = Regex.Match(client.Html, @"<table[^>]*id=""ctl00_ContentPlaceHolder1_dgResults"".*?</table>", RegexOptions.Singleline);
            return Regex.Replace(grid.Value, "<[^>]*>", " ");
        }

        // expected names the parts found: C (the capacitor), A and B (the resistors).
        private void AssertParts(SiteClient client, string expected)
        {
            string grid = Grid(client);
            // Each letter left out of expected asserts that part's absence, so "C" means the
            // capacitor alone; the message shows the grid text.
            Assert.True(expected.Contains("C") == grid.Contains(Cap) && expected.Contains("A") == grid.Contains(Res1) && expected.Contains("B") == grid.Contains(Res2), expected + ": " + grid);
        }

        [Fact]
        public void SearchesWithEachOperatorJoinedRowsAndOneTable()
        {
            SiteClient client = Open("user");
            // An empty table value searches every table, so all three parts show.
            Search(client, "", "", Description, "Contains", tag);
            AssertParts(client, "CAB");
            Search(client, "CAPS", "", Description, "Contains", tag);
            AssertParts(client, "C");
            Search(client, "Resistors", "", Description, "Contains", tag);
            AssertParts(client, "AB");
            Search(client, "", " OR ", PartNumber, "Equals", Cap, PartNumber, "Equals", Res2);
            AssertParts(client, "CB");

            // Triples of operator, value and expected parts; each is joined by AND to the tag
            // filter so only the three test parts can match, e.g. "Does Not Equal" Res1 leaves C
            // and B.
            string[] cases =
            {
                "Contains", "C" + tag, "C", "Does Not Contain", "C" + tag, "AB", "Equals", Res1, "A", "Does Not Equal", Res1, "CB",
                "Starts With", "SPR", "AB", "Does Not Start With", "SPR", "C", "Ends With", tag + "A", "A", "Does Not End With", tag + "A", "CB",
            };
            for (int i = 0; i < cases.Length; i += 3)
            {
                Search(client, "", " AND ", Description, "Contains", tag, PartNumber, cases[i], cases[i + 1]);
                AssertParts(client, cases[i + 2]);
            }
            // "Contains Data" takes no value and finds only Res1, the one part with a footprint.
            Search(client, "", " AND ", Description, "Contains", tag, "C|Footprint|Footprint", "Contains Data", "");
            AssertParts(client, "A");
            Search(client, "", " AND ", Description, "Contains", tag, "C|Footprint|Footprint", "Does Not Contain Data", "");
            AssertParts(client, "CB");
        }

        [Fact]
        public void AddsAndRemovesRowsAndAdditionalFields()
        {
            SiteClient client = Open("user");
            // A second row brings both its field list and the condition list between the rows;
            // Remove Row takes both away.
            client.Post(F("cmdAddRow", "Add Row"));
            Assert.Contains(P + "SearchField1", client.Html);
            Assert.Contains(P + "SearchCondition0", client.Html);
            client.Post(F("cmdRemoveRow", "Remove Row"));
            Assert.DoesNotContain(P + "SearchField1", client.Html);

            // Checking the box must leave no hidden section anywhere on the page.
            Change(client, "cbAdditional", "on");
            Assert.DoesNotContain("display:none", client.Html);
            client.Post(F("cmdAddField", "Add Field"));
            Assert.Contains(P + "AdditionalField1", client.Html);
            client.Post(F("cmdRemoveField", "Remove Field"));
            Assert.DoesNotContain(P + "AdditionalField1", client.Html);

            // The additional field and the search are posted together; the grid then shows the
            // Footprint column and Res1's value.
            client.Post(F("AdditionalField0", "C|Footprint|Footprint", "SearchField0", PartNumber, "SearchType0", "Equals", "SearchValue0", Res1, "cmdSearch", "Search"));
            Assert.Contains("Footprint", Grid(client));
            Assert.Contains("0603", Grid(client));
        }

        [Fact]
        public void HeaderClickSortsAndClickingAgainReverses()
        {
            SiteClient client = Open("user");
            Search(client, "", "", Description, "Contains", tag);
            // sortLink reads the postback target of a header link ending in "$Sort" plus the
            // column number from the HTML-encoded quotes; at gives a part's position in the grid
            // text, or -1.
            Func<int, string> sortLink = column => Regex.Match(client.Html, @"__doPostBack\(&#39;([^&]*\$Sort" + column + @")&#39;").Groups[1].Value;
            Func<string, int> at = part => Grid(client).IndexOf(part);

            // The first click on column 1 sorts ascending and the second reverses it.
            client.Post(F("__EVENTTARGET", sortLink(1)));
            Assert.True(at(Cap) < at(Res1) && at(Res1) < at(Res2), Grid(client));
            client.Post(F("__EVENTTARGET", sortLink(1)));
            Assert.True(at(Res2) < at(Res1) && at(Res1) < at(Cap), Grid(client));
            // Another column starts again at ascending.
            client.Post(F("__EVENTTARGET", sortLink(0)));
            Assert.True(at(Cap) < at(Res1) && at(Cap) < at(Res2), Grid(client));
        }

        [Fact]
        public void ExportsLastSearchAsCsvWithAndWithoutExcel()
        {
            SiteClient client = Open("user");
            Search(client, "CAPS", "", Description, "Contains", tag);
            // Export answers with CSV text instead of a page, starting with a "Table" column
            // header.
            client.Post(F("cmdExport", "Export"));
            Assert.StartsWith("text/csv", client.ContentType);
            Assert.StartsWith("Table", client.Html);
            Assert.Contains(Cap, client.Html);
            Assert.DoesNotContain("<html", client.Html);

            Search(client, "CAPS", "", Description, "Contains", tag);
            // With the Excel box each value is written as a quoted formula, so Cap appears as
            // "=""SPC…""".
            client.Post(F("cbExcel", "on", "cmdExport", "Export"));
            Assert.Contains("\"=\"\"" + Cap + "\"\"\"", client.Html);
        }

        [Fact]
        public void ClickingResultRowOpensComponentInfo()
        {
            SiteClient client = Open("user");
            Search(client, "CAPS", "", PartNumber, "Equals", Cap);
            // The argument "Link$0" fires the link command of the grid's first row, which opens
            // the part's info page with its table and part number in the query.
            client.Post(F("__EVENTTARGET", P + "dgResults", "__EVENTARGUMENT", "Link$0"));
            Assert.EndsWith("/ComponentInfo.aspx", client.Url.AbsolutePath);
            Assert.Contains("table=CAPS&originalpartnumber=" + Cap, client.Url.Query);
            Assert.Contains(tag + " cap", client.Text);
        }

        [Fact]
        public void SavesLoadsOverwritesDefaultsAndDeletesPersonalSearch()
        {
            string name = "sp-" + tag;
            SiteClient client = Open("user");
            // An ordinary user gets no global checkbox.
            Assert.DoesNotContain(P + "searchGlobalCheckBox", client.Html);
            Dictionary<string, string> save = F("SearchField0", Description, "SearchType0", "Starts With", "SearchValue0", tag, "searchNameTextBox", name, "saveQueryButton", "Save");
            client.Post(save);
            Assert.True(HasSaved(client, name));
            Assert.DoesNotContain("Overwrite", client.Text);

            // The same dictionary is reused, so only the value changes; saving under an existing
            // name asks to overwrite, and the confirm button's name is used as it stands.
            save[P + "SearchValue0"] = tag + "x";
            client.Post(save);
            Assert.Contains("Overwrite", client.Text);
            client.Post(F("mdoalOverwriteButton", "Overwrite"));
            Assert.DoesNotContain("Overwrite", client.Text);

            client.Post(F("clearSearchButton", "Clear Search"));
            Assert.Equal("", Field(client, "SearchValue0"));
            Assert.Equal("", Field(client, "searchNameTextBox"));

            // Loading the query shows tag+"x", which proves the overwrite was stored.
            Change(client, "savedQueriesDropDownList", name);
            Assert.Equal(tag + "x", Field(client, "SearchValue0"));
            Assert.Equal("Starts With", Field(client, "SearchType0"));

            // The finally clears the default even if an assertion fails, so later visits by "user"
            // start from an empty search.
            try
            {
                client.Post(F("makeDefaultSavedQueryButton", "Make Default"));
                client.Get("Search.aspx");
                Assert.Equal(tag + "x", Field(client, "SearchValue0"));
                Assert.Equal(name, Field(client, "searchNameTextBox"));
            }
            finally
            {
                client.Post(F("clearDefaultSavedQueryButton", "Clear Default"));
            }
            client.Get("Search.aspx");
            Assert.Equal("", Field(client, "SearchValue0"));

            Change(client, "savedQueriesDropDownList", name);
            client.Post(F("deleteSavedQueryButton", "Delete"));
            Assert.False(HasSaved(client, name));
        }

        [Fact]
        public void UserWithPermissionSavesGlobalSearch()
        {
            string name = "spg-" + tag;
            // Only this user sees the global checkbox; saving with it switches the type list to
            // "global".
            SiteClient client = Open("admin");
            Assert.Contains(P + "searchGlobalCheckBox", client.Html);
            client.Post(F("SearchValue0", tag, "searchNameTextBox", name, "searchGlobalCheckBox", "on", "saveQueryButton", "Save"));
            Assert.Equal("global", Field(client, "savedQueryTypeDropDownList"));
            Assert.True(HasSaved(client, name));

            // A second client has its own cookies, so it is a separate session for another user
            // that must also see the global query.
            SiteClient other = Open("user");
            Change(other, "savedQueryTypeDropDownList", "global");
            Assert.True(HasSaved(other, name));

            Change(client, "savedQueriesDropDownList", name);
            client.Post(F("deleteSavedQueryButton", "Delete"));
            Assert.False(HasSaved(client, name));
        }

        [Fact]
        public void CsvQuotesWhereNeededAndExcelKeepsText()
        {
            DataTable table = new DataTable();
            table.Columns.Add("Part Number");
            table.Columns.Add("Size");
            table.Rows.Add("0603", "1/4\" a,b");

            // Comma delimiter, header on, Excel off: only the value holding a quote and a comma is
            // quoted, with its quote doubled, and each line ends in CRLF.
            Assert.Equal("Part Number,Size\r\n0603,\"1/4\"\" a,b\"\r\n", CSV.CreateCSV(table, ",", true, false));
            // From a DataView, semicolon, no header, Excel on: each value becomes ="…" and is then
            // quoted again, so the inch mark is doubled twice into four quotes.
            Assert.Equal("\"=\"\"0603\"\"\";\"=\"\"1/4\"\"\"\" a,b\"\"\"\r\n", CSV.CreateCSV(table.DefaultView, ";", false, true));
        }
    }
}
