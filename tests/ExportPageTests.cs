/*
 * Drives the advanced export page: uploading a BOM as CSV, the upload error messages, adding
 * mapped part fields to its rows, exporting with and without the Excel option, and clearing it. It
 * also checks the LumenWorks CsvReader directly on quoting and malformed text. The signed-in
 * client is created by the first Upload. Dispose clears the user's stored BOM through the page,
 * since an upload stays for later visits. Every CSV text uses the separator from the
 * ImportExportSeparator property, which defaults to ",".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using LumenWorks.Framework.IO.Csv;
using SYDALIX.CIP;
using Xunit;

namespace Tests
{
    public class ExportPageTests : IDisposable
    {
        private const string P = "ctl00$ContentPlaceHolder1$";

        private readonly string name = "bom" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string sep;
        /// <summary>
        /// Null until Upload signs in; tests that never upload leave it null, and Dispose then
        /// skips clearing.
        /// </summary>
        private SiteClient client;

        public ExportPageTests()
        {
            Db.AsUser("tester");
            sep = new CIPODBCDatabaseAdapter().GetProperty("ImportExportSeparator", ",");
        }

        // Every test leaves the user's BOM folder empty.
        public void Dispose()
        {
            if (client != null)
            {
                client.Get("AdvancedExport.aspx");
                client.Post(F("clearUploadButton", "Clear"));
            }
        }

        /// <summary>
        /// Pairs names with values and adds the prefix, so F("a", "1") gives {P + "a": "1"}; an odd
        /// count throws at the missing value.
        /// </summary>
        private static Dictionary<string, string> F(params string[] pairs)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                form[P + pairs[i]] = pairs[i + 1];
            }
            return form;
        }

        private string Bom()
        {
            // A header and two rows; the second row's reference holds the separator and so is
            // quoted, for example "C1,C2". Its part number is unknown.
            return "Ref" + sep + "PN" + sep + "Qty\r\nR1" + sep + "PN00000001" + sep + "2\r\n\"C1" + sep + "C2\"" + sep + "NO-SUCH-PART" + sep + "1\r\n";
        }

        private void Upload(string fileName, string content)
        {
            client = client ?? SiteClient.SignIn("user", "user");
            client.Get("AdvancedExport.aspx");
            client.PostFile(P + "fileUpload", fileName, content, F("uploadBtn", "Upload"));
        }

        // The BOM grid's rows, each as its cells' text joined by "|".
        private static List<string> Rows(SiteClient page)
        {
            List<string> rows = new List<string>();
            // Lazy up to the grid's first closing table tag. With no grid the group is empty and
            // no rows come back, which the clear test relies on.
            Match grid = Regex.Match(page.Html, @"id=""ctl00_ContentPlaceHolder1_bomGV""[^>]*>(.*?)</table>", RegexOptions.Singleline);
            foreach (Match row in Regex.Matches(grid.Groups[1].Value, @"<tr>(.*?)</tr>", RegexOptions.Singleline))
            {
                List<string> cells = new List<string>();
                foreach (Match cell in Regex.Matches(row.Groups[1].Value, @"<td>(.*?)</td>", RegexOptions.Singleline))
                {
                    // Decodes entities and drops non-breaking spaces, so a cell that shows only
                    // &nbsp; reads as empty.
                    cells.Add(WebUtility.HtmlDecode(cell.Groups[1].Value).Replace("\u00a0", ""));
                }
                rows.Add(string.Join("|", cells));
            }
            return rows;
        }

        // Chooses PN as the part-number column and adds this many field drop-downs.
        private void AddFields(int count)
        {
            // The first post both chooses the part-number column and adds a drop-down, so the loop
            // adds count - 1 more.
            client.Post(F("partNumberFieldDDL", "PN", "cmdAddField", "Add Field"));
            for (int i = 1; i < count; i++)
            {
                client.Post(F("cmdAddField", "Add Field"));
            }
        }

        [Fact]
        public void UploadedBomShowsItsColumnsAndRowsAndStaysForNextVisit()
        {
            Upload(name + ".csv", Bom());

            Assert.Equal(new List<string> { "Ref", "PN", "Qty" }, client.Options(P + "partNumberFieldDDL").ConvertAll(o => o.Value));
            Assert.Equal(new List<string> { "Ref|PN|Qty", "R1|PN00000001|2", "C1" + sep + "C2|NO-SUCH-PART|1" }, Rows(client));

            SiteClient next = SiteClient.SignIn("user", "user");
            next.Get("AdvancedExport.aspx");
            // A new sign-in sees the same rows, which shows the upload is stored for the user and
            // not only for the session.
            Assert.Equal(Rows(client), Rows(next));
        }

        [Fact]
        public void WrongTypeMissingFileAndMalformedFileGiveTheirMessages()
        {
            Upload(name + ".txt", Bom());
            Assert.Contains("File uploaded must be an CSV file (.csv)", client.Text);

            client.Post(F("uploadBtn", "Upload"));
            Assert.Contains("You did not specify a file to upload.", client.Text);

            // The text after the closing quote makes the second row malformed.
            client.PostFile(P + "fileUpload", name + ".csv", "Ref" + sep + "PN\r\nR1" + sep + "\"PN\"1\r\n", F("uploadBtn", "Upload"));
            Assert.Contains("The CSV file seems to be malformed.", client.Text);

            // "PN" and "pn" count as duplicate headers, so the comparison ignores case.
            client.PostFile(P + "fileUpload", name + ".csv", "PN" + sep + "pn\r\n1" + sep + "2\r\n", F("uploadBtn", "Upload"));
            Assert.Contains("Problem reading file. File contains duplicate headers.", client.Text);

            client.Get("AdvancedExport.aspx");
            // None of the failed uploads left a BOM behind.
            Assert.Empty(client.Options(P + "partNumberFieldDDL"));
        }

        [Fact]
        public void UpdateAddsPartFieldsWithARowPerManufacturer()
        {
            Upload(name + ".csv", Bom());
            AddFields(1);
            client.Post(F("AdditionalField0", "", "updateBomBtn", "Update BOM"));
            Assert.Contains("No Fields Mapped", client.Text);

            client.Post(F("cmdAddField", "Add Field"));
            client.Post(F("cmdAddField", "Add Field"));
            client.Post(F("cmdAddField", "Add Field"));
            // One drop-down from AddFields plus three added and one removed leaves three,
            // AdditionalField0 to AdditionalField2.
            client.Post(F("cmdRemoveField", "Remove Field"));
            client.Post(F("AdditionalField0", "C|Description|Description", "AdditionalField1", "CM|Notes|Notes", "AdditionalField2", "M|Manufacturer|Manufacturer", "updateBomBtn", "Update BOM"));

            Assert.DoesNotContain("No Fields Mapped", client.Text);
            List<string> rows = Rows(client);
            Assert.Equal(4, rows.Count);
            Assert.Equal("Ref|PN|Qty|Description|Notes|Manufacturer", rows[0]);
            Assert.Equal("R1|PN00000001|2|RES 10K 1% 0603|Preferred source|Yageo", rows[1]);
            // The pattern leaves the Qty and Description cells of this row open and fixes only its
            // part number, notes and manufacturer.
            Assert.Matches(@"^\|PN00000001\|.*\|Second source\|Vishay$", rows[2]);
            // An unknown part keeps its row, with empty cells for every mapped field.
            Assert.Equal("C1" + sep + "C2|NO-SUCH-PART|1|||", rows[3]);
        }

        [Fact]
        public void ExportWritesUpdatedBomWithAndWithoutExcelOption()
        {
            Upload(name + ".csv", Bom());
            AddFields(1);
            client.Post(F("AdditionalField0", "M|Manufacturer|Manufacturer", "cmdExport", "Export"));
            Assert.StartsWith("text/csv", client.ContentType);
            // The second manufacturer's line has an empty reference and quantity, the same as in
            // the grid.
            Assert.StartsWith("Ref" + sep + "PN" + sep + "Qty" + sep + "Manufacturer\r\nR1" + sep + "PN00000001" + sep + "2" + sep + "Yageo\r\n" + sep + "PN00000001" + sep + sep + "Vishay\r\n", client.Html);

            client.Get("AdvancedExport.aspx");
            AddFields(1);
            // With the Excel option each value is written as a quoted ="value", so 2 becomes
            // "=""2""".
            client.Post(F("AdditionalField0", "M|Manufacturer|Manufacturer", "cmdExport", "Export", "cbExcel", "on"));
            Assert.Contains("\"=\"\"PN00000001\"\"\"" + sep + "\"=\"\"2\"\"\"" + sep + "\"=\"\"Yageo\"\"\"\r\n", client.Html);
        }

        [Fact]
        public void ClearRemovesTheUsersBom()
        {
            Upload(name + ".csv", Bom());
            AddFields(1);
            client.Post(F("clearUploadButton", "Clear"));
            Assert.Empty(Rows(client));
            client.Post(F("AdditionalField0", "M|Manufacturer|Manufacturer", "updateBomBtn", "Update BOM"));
            Assert.Contains("You did not specify a file to upload.", client.Text);

            client.Get("AdvancedExport.aspx");
            Assert.Empty(client.Options(P + "partNumberFieldDDL"));
            Assert.Empty(Rows(client));
        }

        private static DataTable Read(string text, char delimiter)
        {
            DataTable table = new DataTable();
            // The first record is read as the column headers.
            using (CsvReader reader = new CsvReader(new StringReader(text), true, delimiter))
            {
                table.Load(reader);
            }
            return table;
        }

        [Fact]
        public void ReaderKeepsQuotedSeparatorsQuotesAndLineBreaks()
        {
            // Spaces around headers and fields are trimmed, and a quoted field keeps its
            // separators, its doubled quotes as one quote, and its line break. An unquoted 10"
            // keeps its quote.
            DataTable table = Read("Ref;Note ; Size\r\n\"R1;R2\"; \"say \"\"hi\"\"\r\nthere\";10\" cable\r\n", ';');

            Assert.Equal(new[] { "Ref", "Note", "Size" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName, table.Columns[2].ColumnName });
            Assert.Equal(new object[] { "R1;R2", "say \"hi\"\r\nthere", "10\" cable" }, table.Rows[0].ItemArray);
        }

        [Theory]
        [InlineData("A,B\r\n1,\"x\"y\r\n")]
        [InlineData("A,B\r\n1,\"open\r\n2,3\r\n")]
        [InlineData("A,B\r\n1,2,3\r\n")]
        public void ReaderRaisesMalformedCsvException(string text)
        {
            // The three cases are text after a closing quote, a quote never closed before the end,
            // and a row with more fields than the header.
            Assert.Throws<MalformedCsvException>(() => Read(text, ','));
        }
    }
}
