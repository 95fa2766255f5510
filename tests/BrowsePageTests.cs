/*
 * Drives the signed-in site through a SiteClient and checks three pages: the part-type tree with
 * its results grid, the manufacturer association history with its links, and the change-password
 * form. Each test makes its own rows with a random eight-character suffix, either parts through
 * the database adapter or a user through SQL. It removes them in a finally block, so the cleanup
 * runs even when an assertion fails. Postbacks are emulated by posting __EVENTTARGET and
 * __EVENTARGUMENT with a control's unique name. The returned page is checked with regular
 * expressions and with the order in which texts appear.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SYDALIX.CIP;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The part-type browser, the manufacturer association history and the change-password page,
    /// over HTTP against the running site.
    /// </summary>
    public class BrowsePageTests
    {
        /// <summary>
        /// Unique names of the page controls as ASP.NET posts them: the tree raises the node events
        /// and the grid raises the sort and row-link events.
        /// </summary>
        private const string Tree = "ctl00$ContentPlaceHolder1$TreeView1";
        private const string Grid = "ctl00$ContentPlaceHolder1$dgResults";
        /// <summary>
        /// Ends with "$" because the name of each field inside the change-password control is
        /// appended to it.
        /// </summary>
        private const string ChangePasswordControl = "ctl00$ContentPlaceHolder1$ChangePasswordUser$";

        private static string Suffix()
        {
            // First eight hex digits of a GUID without hyphens, for example "3f2a9c1b", so that
            // the part numbers and user names of one run differ from those of other runs.
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static void Post(SiteClient client, string target, string argument)
        {
            // Stands in for a __doPostBack call: the target names the control that raised the
            // event and the argument says which event, for example "ec|3" to expand node 3 or
            // "sel|3_0" to select its first child.
            client.Post(new Dictionary<string, string> { { "__EVENTTARGET", target }, { "__EVENTARGUMENT", argument } });
        }

        /// <summary>
        /// The tree position of the node link with this text, below the given position.
        /// </summary>
        private static string Node(SiteClient client, string under, string text)
        {
            // Matches a link whose select argument is under, then "_" and digits or underscores,
            // followed by the encoded quote and the link text. With under "3" and text
            // "Capacitors", a link to "sel|3_0" yields "3_0". Any depth below under matches, so
            // Single fails if the text occurs twice in that subtree.
            MatchCollection nodes = Regex.Matches(client.Html, "sel\\|(" + Regex.Escape(under) + "_[0-9_]+)&#39;\\)\">" + Regex.Escape(text) + "</a>");
            Assert.Single(nodes);
            return nodes[0].Groups[1].Value;
        }

        private static void AssertOrder(SiteClient client, params string[] texts)
        {
            for (int i = 1; i < texts.Length; i++)
            {
                // Uses the first occurrence of each text: each one must be present and must come
                // before the next. On failure the message carries the whole page text.
                Assert.True(client.Text.IndexOf(texts[i - 1]) >= 0 && client.Text.IndexOf(texts[i - 1]) < client.Text.IndexOf(texts[i]), texts[i - 1] + " before " + texts[i] + ": " + client.Text);
            }
        }

        [Fact]
        public void PartTypeTreeListsSortsAndOpensParts()
        {
            string sfx = Suffix();
            string type = "T" + sfx;
            string[] parts = { "PTS" + sfx + "1", "PTS" + sfx + "2", "PTS" + sfx + "3" };
            // Two parts share the full path ending in 0402 and one sits one level up, which tests
            // both the merging of shared segments and the filtering by exact node.
            string[] types = { "Capacitors\\" + type + "\\0402", "Capacitors\\" + type + "\\0402", "Capacitors\\" + type };
            // The descriptions are ordered differently from the part numbers, so sorting by the
            // description column gives an order of its own.
            string[] descriptions = { "B part", "A part", "C part" };
            // Gives the adapter a signed-in user name before it creates the parts.
            Db.AsUser("tester");
            CIPODBCDatabaseAdapter adapter = new CIPODBCDatabaseAdapter();
            try
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    adapter.CreateComponentPart("CAPS", new List<string> { "PART_NUMBER", "Part Type", "Description" }, new List<object> { parts[i], types[i], descriptions[i] });
                }

                SiteClient client = SiteClient.SignIn("user", "user");
                client.Get("PartTypeSearch.aspx");
                // Reads the digits from the "ec|" argument of the image that expands Capacitors,
                // then posts that expand so the child nodes are rendered for Node to find.
                string root = Regex.Match(client.Html, "ec\\|(\\d+)&#39;\\)\"><img alt=\"Expand Capacitors\"").Groups[1].Value;
                Post(client, Tree, "ec|" + root);

                // The three paths give one node for the shared segments, with 0402 below it.
                string typeNode = Node(client, Node(client, root, "Capacitors"), type);
                string leaf = Node(client, typeNode, "0402");

                // Selecting the type node lists only the part whose type ends at that node, not
                // the two below 0402.
                Post(client, Tree, "sel|" + typeNode);
                Assert.Contains("1 Result Part Number", client.Text);
                Assert.Contains(parts[2], client.Text);

                Post(client, Tree, "sel|" + leaf);
                Assert.Contains("2 Results", client.Text);
                Assert.DoesNotContain(parts[2], client.Text);

                // The first click on the part-number header sorts ascending (suffix 1 before 2)
                // and a second click on the same header reverses it.
                Post(client, Grid + "$ctl00$Sort0", "");
                AssertOrder(client, parts[0], parts[1]);
                Post(client, Grid + "$ctl00$Sort0", "");
                AssertOrder(client, parts[1], parts[0]);
                // Another column starts ascending again: "A part" first.
                Post(client, Grid + "$ctl00$Sort2", "");
                AssertOrder(client, parts[1], parts[0]);

                // "Link$1" opens zero-based row 1. After the description sort the rows are
                // parts[1] ("A part") and then parts[0], so parts[0] opens.
                Post(client, Grid, "Link$1");
                Assert.EndsWith("/ComponentInfo.aspx?table=CAPS&originalpartnumber=" + parts[0], client.Url.PathAndQuery);
                Assert.Contains("B part", client.Text);
            }
            finally
            {
                foreach (string part in parts)
                {
                    adapter.DeleteComponentPart(part, "CAPS");
                }
            }
        }

        [Fact]
        public void AssociationHistoryListsChangesNewestFirst()
        {
            string sfx = Suffix();
            string part = "CMA" + sfx;
            string mfrA = "CMA" + sfx + "-A";
            string mfrB = "CMA" + sfx + "-B";
            Db.AsUser("tester");
            CIPODBCDatabaseAdapter adapter = new CIPODBCDatabaseAdapter();
            adapter.CreateComponentPart("Resistors", new List<string> { "PART_NUMBER", "Description" }, new List<object> { part, "History test" });
            try
            {
                adapter.CreateManufacturerPart(new List<string> { "Manufacturer", "Manufacturer PN" }, new List<object> { "TestMfr", mfrA });
                adapter.CreateManufacturerPart(new List<string> { "Manufacturer", "Manufacturer PN" }, new List<object> { "TestMfr", mfrB });
                adapter.AddManufacturerPartToComponentPart(part, "TestMfr", mfrA, null, null);
                adapter.AddManufacturerPartToComponentPart(part, "TestMfr", mfrB, null, null);
                adapter.UpdateComponentManufacturerPartData(part, "TestMfr", mfrA, new List<string> { "Notes" }, new List<object> { "changed" });
                adapter.DeleteManufacturerPartFromComponentPart(part, "TestMfr", mfrB);

                SiteClient client = SiteClient.SignIn("user", "user");
                string page = "ComponentManufacturerAssociationHistory.aspx?componentpn=" + part;
                client.Get(page + "&category=Resistors");
                AssertOrder(client, mfrB + " Removed", mfrA + " Updated", mfrB + " Added", mfrA + " Added");

                client.Post(new Dictionary<string, string> { { "ctl00$ContentPlaceHolder1$backButton", "Back" } });
                Assert.EndsWith("/ComponentInfo.aspx?table=Resistors&originalpartnumber=" + part, client.Url.PathAndQuery);

                client.Get(page + "&category=Resistors");
                Post(client, "ctl00$ContentPlaceHolder1$componentHistoryLinkButton", "");
                Assert.EndsWith("/ComponentHistory.aspx?category=Resistors&componentpn=" + part, client.Url.PathAndQuery);

                client.Get(page);
                Assert.Contains(mfrA + " Updated", client.Text);
                Assert.DoesNotContain("backButton", client.Html);
            }
            finally
            {
                adapter.DeleteComponentPart(part, "Resistors");
            }
        }

        [Fact]
        public void UserChangesPasswordAndReturnsWhereTheyCameFrom()
        {
            string name = "pw" + Suffix();
            // The stored password is the lowercase hex of the SHA-256 of the password's UTF-8
            // bytes with hyphens removed, which the sign-in below must accept.
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("old-pass"));
            // The name serves as LoweredUserName too, because "pw" and the hex suffix are already
            // lowercase; the user has no roles and no default search.
            Db.Sql("INSERT INTO Users (UserName, LoweredUserName, Password, Roles, DefaultSearchID) VALUES (?, ?, ?, '', NULL)",
                name, name, BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant());
            try
            {
                SiteClient client = SiteClient.SignIn(name, "old-pass");
                Assert.EndsWith("/Search.aspx", client.Url.AbsolutePath);
                // Visiting the part-type page first gives the change-password page a page to
                // return to after Cancel and after Continue.
                client.Get("PartTypeSearch.aspx");
                client.Get("changePassword.aspx");
                string form = ChangePasswordControl + "ChangePasswordContainerID$";
                client.Post(new Dictionary<string, string> { { form + "CurrentPassword", "wrong" }, { form + "NewPassword", "new-pass" }, { form + "ConfirmNewPassword", "new-pass" }, { form + "ChangePasswordPushButton", "Change Password" } });
                // A wrong current password leaves the password unchanged and shows this message.
                Assert.Contains("Password incorrect or New Password invalid", client.Text);
                client.Post(new Dictionary<string, string> { { form + "CancelPushButton", "Cancel" } });
                Assert.EndsWith("/PartTypeSearch.aspx", client.Url.AbsolutePath);

                client.Get("changePassword.aspx");
                client.Post(new Dictionary<string, string> { { form + "CurrentPassword", "old-pass" }, { form + "NewPassword", "new-pass" }, { form + "ConfirmNewPassword", "new-pass" }, { form + "ChangePasswordPushButton", "Change Password" } });
                Assert.Contains("Your password has been changed", client.Text);
                client.Post(new Dictionary<string, string> { { ChangePasswordControl + "SuccessContainerID$ContinuePushButton", "Continue" } });
                Assert.EndsWith("/PartTypeSearch.aspx", client.Url.AbsolutePath);

                // After the change the old password fails, and the sign-in ends on the login page.
                Assert.EndsWith("/Login.aspx", SiteClient.SignIn(name, "old-pass").Url.AbsolutePath);
                Assert.EndsWith("/Search.aspx", SiteClient.SignIn(name, "new-pass").Url.AbsolutePath);
            }
            finally
            {
                Db.Sql("DELETE FROM Users WHERE UserName = ?", name);
            }
        }
    }
}
