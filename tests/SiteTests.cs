/*
 * Checks sign-in, sign-out and wrong passwords against the running site. After logout, asking for
 * a part page lands on the login page. A part put straight into the database through the adapter
 * must show on its info and history pages.
 */
using System;
using System.Collections.Generic;
using SYDALIX.CIP;
using Xunit;

namespace Tests
{
    public class SiteTests
    {
        [Fact]
        public void SignedInUserReachesPagesAndSignsOut()
        {
            SiteClient client = SiteClient.SignIn("admin", "admin");
            Assert.EndsWith("/Search.aspx", client.Url.AbsolutePath);

            client.Get("Login.aspx?action=logout");
            client.Get("ComponentInfo.aspx?table=CAPS&originalpartnumber=PN00000007");
            Assert.EndsWith("/Login.aspx", client.Url.AbsolutePath);
        }

        [Fact]
        public void WrongPasswordStaysOnLoginPage()
        {
            SiteClient client = SiteClient.SignIn("admin", "wrong");
            Assert.EndsWith("/Login.aspx", client.Url.AbsolutePath);
            Assert.Contains("Your login attempt was not successful", client.Text);
        }

        [Fact]
        public void ComponentInfoShowsPartPutIntoDatabase()
        {
            // A Guid fragment keeps the part number unique across runs.
            string partNumber = "SITE-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Db.AsUser("tester");
            new CIPODBCDatabaseAdapter().CreateComponentPart("Resistors", new List<string> { "PART_NUMBER", "Description" }, new List<object> { partNumber, "Site test resistor" });

            SiteClient client = SiteClient.SignIn("user", "user");
            client.Get("ComponentInfo.aspx?table=Resistors&originalpartnumber=" + partNumber);
            Assert.Contains(partNumber, client.Text);
            Assert.Contains("Site test resistor", client.Text);

            client.Get("ComponentHistory.aspx?componentpn=" + partNumber);
            Assert.Contains("Site test resistor", client.Text);
        }
    }
}
