/*
 * Drives the admin preferences page through a signed-in SiteClient, then checks the page text,
 * form fields, stored SitePreferences, database rows, or other pages that read the saved settings.
 * Post prefixes every control name that does not start with two underscores. PostBack adds an
 * __EVENTTARGET naming the control, and Field reads one prefixed field back, or null. The settings
 * live in the database every test shares, so each test writes the original values back in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using SYDALIX.CIP;
using Xunit;

namespace Tests
{
    // Each test puts back the shared settings it changes.
    public class AdminPreferencesTests
    {
        /// <summary>
        /// Naming-container prefix of every control in the admin content area. Post, PostBack and
        /// Field prepend it so tests can name controls by their short ids.
        /// </summary>
        private const string P = "ctl00$ctl00$ContentPlaceHolder1$AdminContent$";
        /// <summary>
        /// Dielectric ends at the row separator, so a control id such as txtDisplayName is appended
        /// to it. Voltage already names that row's shown checkbox in full.
        /// </summary>
        private const string Dielectric = "userfields_dg$ctl07$", Voltage = "userfields_dg$ctl06$chkIsShown";

        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test.
        /// </summary>
        public AdminPreferencesTests()
        {
            Db.AsUser("admin"); // gives back the test assembly's connection string
        }

        /// <summary>
        /// The GET leaves the client holding the page's form state, which later posts build on.
        /// </summary>
        private static SiteClient Admin()
        {
            SiteClient client = SiteClient.SignIn("admin", "admin");
            client.Get("AdminPreferences.aspx");
            return client;
        }

        private static string Unique()
        {
            // Takes the first six hex characters of a new GUID, giving 16^6 possible suffixes.
            // These keep test names and values apart from seed data and from earlier runs.
            return Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        // Posts the page back with these control id/value pairs.
        private static void Post(SiteClient client, params string[] pairs)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Pairs are read as name, value, name, value. An odd count makes pairs[i + 1] throw on
            // the last name.
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // Names such as __EVENTTARGET keep their name while all others get P. A name given
                // twice keeps its last value.
                fields[pairs[i].StartsWith("__") ? pairs[i] : P + pairs[i]] = pairs[i + 1];
            }
            client.Post(fields);
        }

        private static void PostBack(SiteClient client, string control, string value)
        {
            // Post leaves "__" names untouched, so P is added to the event target here. For
            // example, PostBack(client, "chkNotification", "on") posts __EVENTTARGET = P +
            // "chkNotification" and P + "chkNotification" = "on".
            Post(client, "__EVENTTARGET", P + control, control, value);
        }

        private static string Field(SiteClient client, string name)
        {
            string value;
            // Returns null when the field is absent from the current form. Tests use this to see a
            // checkbox as unticked.
            return client.FormFields().TryGetValue(P + name, out value) ? value : null;
        }

        [Fact]
        public void PermissionsDecideAccessAndSections()
        {
            SiteClient plain = SiteClient.SignIn("user", "user");
            plain.Get("AdminPreferences.aspx");
            // A user without admin rights is sent to the search page instead.
            Assert.EndsWith("/Search.aspx", plain.Url.AbsolutePath);

            string name = "pnadmin" + Unique();
            // Creates a throwaway account whose only role is UpdateIncrementalPartNumber, with the
            // password hashed by SHA2 in SQL. The unique suffix keeps repeated runs from colliding
            // on UserName.
            Db.Sql("INSERT INTO [Users] ([UserName], [LoweredUserName], [Password], [Roles]) VALUES (?, ?, SHA2('pw', 256), 'UpdateIncrementalPartNumber')", name, name);
            try
            {
                SiteClient client = SiteClient.SignIn(name, "pw");
                client.Get("AdminPreferences.aspx");
                // Each section is judged present or hidden by whether its control name appears in
                // the HTML.
                Assert.Contains(P + "pnPrefixTextBox", client.Html);
                Assert.DoesNotContain(P + "chkNotification", client.Html);
                Assert.DoesNotContain(P + "ddlUserFieldTables", client.Html);
            }
            finally
            {
                // Runs even when an assertion fails, so the account never outlives the test.
                Db.Sql("DELETE FROM [Users] WHERE [UserName] = ?", name);
            }
        }

        [Fact]
        public void EmailNotificationSavesGoodAddressesRefusesBadOnesAndCancels()
        {
            // Snapshot of the stored preferences taken before any change. Update in the finally
            // block writes it back.
            SitePreferences saved = new SitePreferences();
            try
            {
                SiteClient client = Admin();
                PostBack(client, "chkNotification", "on");
                // The page asks dbo.sysobjects; the procedure is gone for this one request only.
                Db.Sql("DROP PROCEDURE [cip_EmailDistributor]");
                try
                {
                    // This save runs while the procedure is absent, so it should be refused with
                    // the DatabaseMail message checked below.
                    Post(client, "txtUpdateAlias", "x@example.com", "btnUpdate", "Save");
                }
                finally
                {
                    // Recreated in finally so the procedure exists again even if the post throws.
                    // Its body copies each call into MailOutbox.
                    Db.Sql("CREATE PROCEDURE [cip_EmailDistributor](mType VARCHAR(255), mSubject VARCHAR(1000), mBody LONGTEXT, item LONGTEXT) "
                        + "BEGIN INSERT INTO [MailOutbox] ([mType], [mSubject], [mBody], [item]) VALUES (mType, mSubject, mBody, item); END");
                }
                Assert.Contains("Email Notification cannot be enabled until DatabaseMail has been configured", client.Text);
                Post(client, "txtUpdateAlias", "not-an-address", "btnUpdate", "Save");
                // A malformed address is refused by validation before anything is stored.
                Assert.Contains("Enter a valid e-mail address.", client.Text);

                string alias = "upd" + Unique() + "@example.com";
                Post(client, "txtUpdateAlias", alias, "chkAssignTempNotify", "on", "btnUpdate", "Save");
                Assert.Contains("Preferences saved.", client.Text);
                // A new SitePreferences reads what is now stored, so this checks the database
                // rather than the page.
                SitePreferences stored = new SitePreferences();
                Assert.True(stored.EmailEnabled && stored.TempAssignedNotify);
                Assert.Equal(alias, stored.UpdateAlias);

                // Cancel is posted with a different alias and without the notification value. The
                // page must reload the stored alias and show notification ticked.
                Post(client, "txtUpdateAlias", "other@example.com", "chkNotification", null, "btnCancel", "Cancel");
                Assert.Equal(alias, Field(client, "txtUpdateAlias"));
                Assert.Equal("on", Field(client, "chkNotification"));
            }
            finally
            {
                saved.Update();
            }
        }

        [Fact]
        public void UserFieldsSaveToConfigurationAndSearchRefusingDuplicates()
        {
            // CAPS grid rows: ctl06 Voltage, ctl07 Dielectric, both shown and searchable in the seed.
            string name = "Dielectric " + Unique();
            SiteClient client = Admin();
            try
            {
                // Selecting CAPS through a postback loads that table's rows into the user-field
                // grid.
                PostBack(client, "ddlUserFieldTables", "CAPS");
                // Voltage is already another row's display name, so this save must be refused.
                Post(client, Dielectric + "txtDisplayName", "Voltage", "btnUserFieldSave", "Save");
                Assert.Contains("Duplicate Display Names detected", client.Text);

                // One save renames Dielectric, sets its type to link and unticks Voltage's shown
                // box.
                Post(client, Dielectric + "txtDisplayName", name, Dielectric + "typeDropDownList", "link", Voltage, null, "btnUserFieldSave", "Save");
                Assert.Contains("Preferences saved.", client.Text);
                // The type was posted as "link" but is stored as "Link".
                Assert.Equal("Link", Db.Scalar("SELECT [Type] FROM [CIPInformationFields] WHERE [TableID] = 'CAPS' AND [ColumnID] = 'Dielectric' AND [DisplayName] = ?", name));

                Post(client, Dielectric + "txtDisplayName", "changed", "btnUserFieldCancel", "Cancel");
                // Cancel drops the unsaved "changed" and shows the stored name again.
                Assert.Equal(name, Field(client, Dielectric + "txtDisplayName"));

                client.Get("Search.aspx");
                // The search page must now list the new name. Voltage, unticked above, must no
                // longer appear in the checked form.
                Assert.Contains(">" + name + "<", client.Html);
                Assert.DoesNotContain("|Voltage|", client.Html);
            }
            finally
            {
                // Reloads the page first so the restoring save starts from fresh form state. It
                // then puts back the name, text type and Voltage shown.
                client.Get("AdminPreferences.aspx");
                PostBack(client, "ddlUserFieldTables", "CAPS");
                Post(client, Dielectric + "txtDisplayName", "Dielectric", Dielectric + "typeDropDownList", "text", Voltage, "on", "btnUserFieldSave", "Save");
            }
        }

        [Fact]
        public void UserFieldsOfManufacturerTablesSaveToTheirOwnTables()
        {
            // The save handler finds these tables by name before the component tables.
            foreach (string[] c in new[] { new[] { "ManufacturerParts", "Distributor PN", "ctl05" }, new[] { "ComponentManufacturerParts", "Notes", "ctl01" } })
            {
                // Builds the grid row's text box name from the row id, for example
                // userfields_dg$ctl05$txtDisplayName for ManufacturerParts.
                string box = "userfields_dg$" + c[2] + "$txtDisplayName", name = c[1] + " " + Unique();
                SiteClient client = Admin();
                PostBack(client, "ddlUserFieldTables", c[0]);
                try
                {
                    Post(client, box, name, "btnUserFieldSave", "Save");
                    // The name must be stored under the manufacturer table's own TableID, not
                    // under a component table.
                    Assert.Equal(name, Db.Scalar("SELECT [DisplayName] FROM [CIPInformationFields] WHERE [TableID] = ? AND [ColumnID] = ?", c[0], c[1]));
                }
                finally
                {
                    // Posts the original column name back as the display name.
                    Post(client, box, c[1], "btnUserFieldSave", "Save");
                }
            }
        }

        [Fact]
        public void IncrementalPartNumberSettingsAreSavedAndUsed()
        {
            // Upper-cased so the expected part number below matches letter for letter.
            string prefix = "ZQ" + Unique().ToUpper();
            SiteClient client = Admin();
            try
            {
                // Saves the prefix and width 5 with the enabled box posted empty, so it is saved
                // unticked.
                Post(client, "pnPrefixTextBox", prefix, "pnWidthTextBox", "5", "pnEnabledCheckBox", null, "updatePNConfig", "Save");
                // Cancel after typing other values must show the saved prefix and width again.
                Post(client, "pnPrefixTextBox", "XX", "pnWidthTextBox", "3", "cancelPNConfig", "Cancel");
                Assert.Equal(prefix + "/5", Field(client, "pnPrefixTextBox") + "/" + Field(client, "pnWidthTextBox"));

                // A fresh GET shows what was stored. The enabled box is absent from the form, so
                // it is unticked.
                client.Get("AdminPreferences.aspx");
                Assert.Null(Field(client, "pnEnabledCheckBox"));
                // Unload is called before asking for a number and again after restoring. This way
                // the part number reflects the settings just saved. With width 5 the first number
                // is the prefix plus "00001", e.g. ZQ1A2B3C00001.
                CIPConfiguration.Unload();
                Assert.Equal(prefix + "00001", new CIPODBCDatabaseAdapter().GetNewPartNumber());
            }
            finally
            {
                client.Get("AdminPreferences.aspx");
                // Puts back fixed values: prefix PN, width 8, enabled.
                Post(client, "pnPrefixTextBox", "PN", "pnWidthTextBox", "8", "pnEnabledCheckBox", "on", "updatePNConfig", "Save");
                CIPConfiguration.Unload();
            }
        }

        [Fact]
        public void SortDirectionAndSeparatorAreSavedAndTheBomExportReadsThatSeparator()
        {
            // Current values are read first, with defaults, so the finally block can restore them.
            string sort = Global.dbAdapter.GetProperty("PNSortDirection", "Ascending");
            string separator = Global.dbAdapter.GetProperty("ImportExportSeparator", ",");
            SiteClient client = Admin();
            try
            {
                // Sort order and separator each have their own Save button, so they need two
                // posts.
                Post(client, "pnSortOrderDropDownList", "Descending", "pnSortOrderButton", "Save");
                Post(client, "importExportSeparatorDropDownList", ";", "importExportSeparatorButton", "Save");
                // A fresh GET proves both values were stored, not just echoed by the postback.
                client.Get("AdminPreferences.aspx");
                Assert.Equal("Descending", Field(client, "pnSortOrderDropDownList"));
                Assert.Equal(";", Field(client, "importExportSeparatorDropDownList"));

                client.Get("AdvancedExport.aspx");
                // The uploaded CSV header is "Ref;Qty". Only if the export splits on ";" does Qty
                // become its own column option. With "," the whole header would be one column.
                client.PostFile("ctl00$ContentPlaceHolder1$fileUpload", "bom" + Unique() + ".csv", "Ref;Qty\nPN00000001;2\n", new Dictionary<string, string> { { "ctl00$ContentPlaceHolder1$uploadBtn", "Upload" } });
                Assert.Contains(new KeyValuePair<string, string>("Qty", "Qty"), client.Options("ctl00$ContentPlaceHolder1$partNumberFieldDDL"));
            }
            finally
            {
                // Reloads the page and posts the values read at the start.
                client.Get("AdminPreferences.aspx");
                Post(client, "pnSortOrderDropDownList", sort, "pnSortOrderButton", "Save");
                Post(client, "importExportSeparatorDropDownList", separator, "importExportSeparatorButton", "Save");
            }
        }

        [Fact]
        public void ManufacturerPartStatusValuesAreKeptPerColourAndCanBeDisabled()
        {
            string[] names = { "ManufacturerPartStatusEnabled", "ManufacturerPartStatusField", "ManufacturerPartStatusValues" };
            // Saved in the order of names, so saved[i] belongs to names[i].
            string[] saved = Array.ConvertAll(names, n => Global.dbAdapter.GetProperty(n));
            string value = "st" + Unique();
            SiteClient client = Admin();
            try
            {
                // The enable box is ticked by postback before the status values are added.
                PostBack(client, "mfrStatusEnableCheckBox", "on");
                Post(client, "mfrRedStatusTextBox", value, "mfrRedStatusAddButton", "Add");
                // The same value is added to blue after red. The later assertions show it ends up
                // only in the blue list.
                Post(client, "mfrBlueStatusTextBox", value, "mfrBlueStatusAddButton", "Add");
                // A separator row posts the same empty value as the blank row.
                Post(client, "mfrStatusFieldDropDownList", "", "mfrStatusSaveButton", "Save");
                // Saving without a match field is refused with this message.
                Assert.Contains("Please select a field to match against.", client.Text);

                // A per-part field of the same name is listed first.
                Db.Sql("UPDATE [CIPInformationFields] SET [DisplayName] = 'Status' WHERE [TableID] = 'ComponentManufacturerParts' AND [ColumnID] = 'Notes'");
                // Option value picked as the match field, now offered because of the renamed Notes
                // field.
                Post(client, "mfrStatusFieldDropDownList", "M|Status|Status", "mfrStatusSaveButton", "Save");
                Assert.Contains("Saved.", client.Text);
                client.Get("AdminPreferences.aspx");
                Assert.Equal("M|Status|Status", Field(client, "mfrStatusFieldDropDownList"));
                // Options takes the full control name, so P is added here, unlike Field.
                Assert.Equal(new[] { new KeyValuePair<string, string>(value, value) }, client.Options(P + "mfrBlueStatusListBox"));
                Assert.Empty(client.Options(P + "mfrRedStatusListBox"));

                PostBack(client, "mfrStatusEnableCheckBox", null);
                // Without a manufacturer table the page still redraws the section.
                Db.Sql("DELETE FROM [CIPInformationTables] WHERE [TableID] = 'ManufacturerParts'");
                Post(client, "mfrStatusSaveButton", "Save");
                Assert.Contains("Saved.", client.Text);
                // The disabled state is stored as the string "False".
                Assert.Equal("False", Global.dbAdapter.GetProperty("ManufacturerPartStatusEnabled"));
            }
            finally
            {
                // INSERT IGNORE restores the table only if the delete above ran.
                Db.Sql("INSERT IGNORE INTO [CIPInformationTables] ([TableID], [DisplayName], [Type], [UsesTable]) VALUES ('ManufacturerParts', 'ManufacturerParts', 'Manufacturer', 1)");
                Db.Sql("UPDATE [CIPInformationFields] SET [DisplayName] = 'Notes' WHERE [TableID] = 'ComponentManufacturerParts' AND [ColumnID] = 'Notes'");
                // Field and values are restored before the page save, and the enabled flag after
                // it. The page save writes its own enabled value, so the original must be set
                // last.
                Global.dbAdapter.SetProperty(names[1], saved[1]);
                Global.dbAdapter.SetProperty(names[2], saved[2]);
                // Saving "disabled" on the page makes the site read the configuration again.
                client.Get("AdminPreferences.aspx");
                Post(client, "mfrStatusEnableCheckBox", null, "mfrStatusSaveButton", "Save");
                Global.dbAdapter.SetProperty(names[0], saved[0]);
            }
        }
    }
}
