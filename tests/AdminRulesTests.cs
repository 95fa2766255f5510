/*
 * Tests the build-rule admin page. Rules are created and found through Global.dbAdapter and
 * BuildRuleList, then the page is driven by SiteClient posts and checked against the stored rule.
 * FindRule matches any text inside a rule's XML, so each test puts a unique tag in a block value
 * and deletes the rule by ID in finally. Normalized reparses XML so comparisons ignore
 * serialization differences. Fields adds no prefix. Some controls are posted with bare names and
 * others with P added, matching the names the page renders.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SYDALIX.CIP;
using Xunit;

namespace Tests
{
    public class AdminRulesTests
    {
        /// <summary>
        /// Same naming-container prefix as the page's fixed controls. Fields adds none, so it is
        /// prepended by hand where needed.
        /// </summary>
        private const string P = "ctl00$ctl00$ContentPlaceHolder1$AdminContent$";

        public AdminRulesTests()
        {
            // Puts back the configuration system that System.Web takes over (see Db).
            Db.AsUser("rules-tester");
        }

        private static SiteClient OpenAsAdmin()
        {
            // The GET leaves the client holding the rule list page's form state for later posts.
            SiteClient client = SiteClient.SignIn("admin", "admin");
            client.Get("AdminRules.aspx");
            return client;
        }

        private static string Unique()
        {
            // First eight hex characters of a new GUID, used as a tag inside rule text.
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// The stored rule whose XML holds this text, or null.
        /// </summary>
        private static BuildRule FindRule(string text)
        {
            // Loads the full stored list on every call and scans it in order.
            BuildRuleList rules = new BuildRuleList();
            rules.Load();
            for (int i = 0; i < rules.Count; i++)
            {
                // A plain substring match that returns the first hit, so the text must be unique
                // among stored rules.
                if (rules[i].Rule.Contains(text))
                {
                    return rules[i];
                }
            }
            return null;
        }

        private static BuildRule CreateRule(string table, string field, string xml, string delimiter)
        {
            // The create call returns nothing, so the new rule is looked up by its whole XML. If
            // no rule matches, the result is null.
            Global.dbAdapter.CreateBuildRule(table, field, xml, delimiter);
            return FindRule(xml);
        }

        private static string Normalized(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // LoadXml drops insignificant whitespace, and OuterXml writes one canonical form for
            // quoting and escapes. Attribute order is kept, so a different order still compares
            // unequal.
            doc.LoadXml(xml);
            return doc.DocumentElement.OuterXml;
        }

        private static Dictionary<string, string> Fields(params string[] pairs)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // Names are used exactly as given. A name given twice keeps its last value.
                fields[pairs[i]] = pairs[i + 1];
            }
            return fields;
        }

        [Fact]
        public void UserWithoutRulesPermissionIsSentToSearch()
        {
            SiteClient client = SiteClient.SignIn("user", "user");
            client.Get("AdminRules.aspx");
            // Without rules permission the page redirects to search.
            Assert.EndsWith("/Search.aspx", client.Url.AbsolutePath);
        }

        [Fact]
        public void ListShowsIdTableAndFieldWithAllForNoTable()
        {
            string tag = Unique();
            // An empty table name should be listed as "All".
            BuildRule all = CreateRule("", "Description", "<rule><block type=\"value\" fieldvalue=\"False\">all-" + tag + "</block></rule>", "");
            BuildRule caps = CreateRule("CAPS", "Voltage", "<rule><block type=\"value\" fieldvalue=\"False\">caps-" + tag + "</block></rule>", "");
            try
            {
                SiteClient client = OpenAsAdmin();
                // The list text is matched as " ID Table Field " with spaces around each part.
                Assert.Contains(" " + all.ID + " All Description ", client.Text);
                Assert.Contains(" " + caps.ID + " CAPS Voltage ", client.Text);
            }
            finally
            {
                // ID is cast to int for the delete call.
                Global.dbAdapter.DeleteBuildRule((int)all.ID);
                Global.dbAdapter.DeleteBuildRule((int)caps.ID);
            }
        }

        [Fact]
        public void NewRuleWithEveryBlockTypeIsAddedAndListed()
        {
            string tag = Unique();
            SiteClient client = OpenAsAdmin();
            client.Post(Fields("cmdNew", "New Rule"));
            // The postback changes the table to Resistors, which fills the field dropdown with
            // that table's columns.
            client.Post(Fields("__EVENTTARGET", P + "ddlRuleTable", P + "ddlRuleTable", "Resistors"));
            Assert.Contains(new KeyValuePair<string, string>("Tolerance", "Tolerance"), client.Options("ddlRuleField"));
            // Block 0 carries the tag so FindRule can find the rule later.
            client.Post(Fields("ddlRuleField", "Description", "txtBlock_0_Value", "R-" + tag));

            // Three more blocks, then one added and removed again.
            client.Post(Fields("cmdAction_Add", "Add Block"));
            client.Post(Fields("cmdAction_Add", "Add Block"));
            client.Post(Fields("cmdAction_Add", "Add Block"));
            client.Post(Fields("cmdAction_Add", "Add Block"));
            client.Post(Fields("cmdAction_Delete", "Remove Block"));
            // One block plus four added, minus one removed, leaves 4.
            Assert.Equal("4", client.FormFields()[P + "txtNumBlocks"]);

            // Block 1 takes its value from a field; block 2 becomes an if, block 3 a switch.
            client.Post(Fields("__EVENTTARGET", "chkblock_1_FieldValue", "chkblock_1_FieldValue", "on"));
            // Each post both submits pending values and fires the next postback. Here block 1's
            // text becomes the field name Value while block 2 turns into an if.
            client.Post(Fields("txtBlock_1_Value", "Value", "__EVENTTARGET", "ddlBlock_2_Type", "ddlBlock_2_Type", "if"));
            client.Post(Fields("ddlBlock_2_Source", "Tolerance", "ddlBlock_2_Condition", "contains", "txtBlock_2_Compare", "1%", "txtBlock_2_Value", " precise",
                "__EVENTTARGET", "ddlBlock_3_Type", "ddlBlock_3_Type", "switch"));
            // Two cases are added and one removed, leaving the two cases the stored XML below
            // shows.
            client.Post(Fields("cmdAction_Block_3_Add", "Add Case"));
            client.Post(Fields("cmdAction_Block_3_Add", "Add Case"));
            client.Post(Fields("cmdAction_Block_3_Delete", "Remove Case"));
            client.Post(Fields("ddlBlock_3_Source", "Footprint",
                "ddlBlock_3_Case_0_Condition", "startswith", "txtBlock_3_Case_0_Compare", "RESC", "txtBlock_3_Case_0_Value", " SMD",
                "ddlBlock_3_Case_1_Condition", "default", "__EVENTTARGET", "chkBlock_3_Case_1_FieldValue", "chkBlock_3_Case_1_FieldValue", "on"));
            // In new-rule mode the update button is labelled Add.
            client.Post(Fields("txtBlock_3_Case_1_Value", "Symbol", P + "ddlBlockDelim", "|", P + "cmdUpdate", "Add"));

            BuildRule rule = FindRule("R-" + tag);
            Assert.NotNull(rule);
            try
            {
                Assert.Equal("Resistors", rule.Table);
                Assert.Equal("Description", rule.Field);
                Assert.Equal("|", rule.BlockDelimiter);
                // Unticked blocks are stored with fieldvalue False and ticked ones True. The
                // default case carries no compare attribute.
                Assert.Equal(Normalized("<rule>"
                    + "<block type=\"value\" fieldvalue=\"False\">R-" + tag + "</block>"
                    + "<block type=\"value\" fieldvalue=\"True\">Value</block>"
                    + "<block type=\"if\" source=\"Tolerance\" condition=\"contains\" compare=\"1%\" fieldvalue=\"False\"> precise</block>"
                    + "<block type=\"switch\" source=\"Footprint\">"
                    + "<case condition=\"startswith\" compare=\"RESC\" fieldvalue=\"False\"> SMD</case>"
                    + "<case condition=\"default\" fieldvalue=\"True\">Symbol</case></block></rule>"), Normalized(rule.Rule));
                Assert.Contains(" " + rule.ID + " Resistors Description ", client.Text);
            }
            finally
            {
                Global.dbAdapter.DeleteBuildRule((int)rule.ID);
            }
        }

        [Fact]
        public void EditBringsBlocksBackUpdateStoresThemAndCancelLeavesRule()
        {
            string tag = Unique();
            // The first block holds escaped "<&" and a case value holds quotes, to check that
            // editing round-trips both.
            string xml = "<rule>"
                + "<block type=\"value\" fieldvalue=\"False\">C-" + tag + " &lt;&amp;</block>"
                + "<block type=\"if\" source=\"Dielectric\" condition=\"!containsdata\" fieldvalue=\"True\">Value</block>"
                + "<block type=\"switch\" source=\"Voltage\">"
                + "<case condition=\"=\" compare=\"50V\" fieldvalue=\"False\">\"high\"</case>"
                + "<case condition=\"default\" fieldvalue=\"True\">Voltage</case></block></rule>";
            BuildRule rule = CreateRule("CAPS", "Description", xml, ",");
            try
            {
                SiteClient client = OpenAsAdmin();
                client.Post(Fields("cmdEdit_" + rule.ID, "Edit"));
                Dictionary<string, string> form = client.FormFields();
                Assert.Equal("CAPS", form[P + "ddlRuleTable"]);
                Assert.Equal("Description", form["ddlRuleField"]);
                Assert.Equal(",", form[P + "ddlBlockDelim"]);
                Assert.Equal("3", form[P + "txtNumBlocks"]);
                // The escaped text comes back unescaped in the text box.
                Assert.Equal("C-" + tag + " <&", form["txtBlock_0_Value"]);
                Assert.Equal("!containsdata", form["ddlBlock_1_Condition"]);
                // The !containsdata condition shows no compare box.
                Assert.False(form.ContainsKey("txtBlock_1_Compare"));
                Assert.Equal("Value", form["txtBlock_1_Value"]);
                Assert.Equal("\"high\"", form["txtBlock_2_Case_0_Value"]);
                Assert.Equal("default", form["ddlBlock_2_Case_1_Condition"]);
                // A stored fieldvalue of True comes back as a ticked checkbox.
                Assert.Equal("on", form["chkBlock_2_Case_1_FieldValue"]);

                // Update with the blocks untouched stores the same XML; then with one change.
                client.Post(Fields(P + "cmdUpdate", "Update"));
                // Updating without changes must store XML equal to the original after normalizing.
                Assert.Equal(Normalized(xml), Normalized(FindRule("C-" + tag).Rule));
                client.Post(Fields("cmdEdit_" + rule.ID, "Edit"));
                // One case compare and the delimiter change in the same update.
                client.Post(Fields("txtBlock_2_Case_0_Compare", "100V", P + "ddlBlockDelim", "~", P + "cmdUpdate", "Update"));
                BuildRule updated = FindRule("C-" + tag);
                Assert.Equal(Normalized(xml.Replace("50V", "100V")), Normalized(updated.Rule));
                Assert.Equal("~", updated.BlockDelimiter);

                client.Post(Fields("cmdEdit_" + rule.ID, "Edit"));
                client.Post(Fields("txtBlock_0_Value", "changed", P + "cmdCancel", "Cancel"));
                // Cancel after an edit must leave the stored rule as last updated.
                Assert.Equal(updated.Rule, FindRule("C-" + tag).Rule);
                // After cancel, the editor table is rendered hidden.
                Assert.Contains("Table1\" style=\"display:none;\"", client.Html);
            }
            finally
            {
                Global.dbAdapter.DeleteBuildRule((int)rule.ID);
            }
        }

        [Fact]
        public void DeleteRemovesRule()
        {
            string tag = Unique();
            BuildRule rule = CreateRule("Resistors", "Value", "<rule><block type=\"value\" fieldvalue=\"False\">del-" + tag + "</block></rule>", "");
            try
            {
                SiteClient client = OpenAsAdmin();
                Assert.Contains(" " + rule.ID + " Resistors Value ", client.Text);
                // Posting the row's delete button should remove it from both the list and the
                // store.
                client.Post(Fields("cmdDelete_" + rule.ID, "Delete"));
                Assert.DoesNotContain(" " + rule.ID + " Resistors Value ", client.Text);
                Assert.Null(FindRule("del-" + tag));
            }
            finally
            {
                // Deletes in cleanup only if the page delete did not already remove the rule.
                if (FindRule("del-" + tag) != null)
                {
                    Global.dbAdapter.DeleteBuildRule((int)rule.ID);
                }
            }
        }
    }
}
