using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace GateKeeper.Site.Tests
{
    /// <summary>
    /// One site process and one database serve every class in the "site" collection, and rows stay
    /// from test to test, so each test signs in with its own usernames.
    /// </summary>
    [Collection("site")]
    public class ScreenTests
    {
        private readonly SiteFixture site;

        public ScreenTests(SiteFixture site)
        {
            this.site = site;
        }

        private static string Token(HttpClient client, string page)
        {
            string html = client.GetStringAsync(page).Result;
            // The pattern depends on the attributes being rendered in the order name, type, value;
            // with no match the token is an empty string.
            return Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        }

        private static HttpResponseMessage Post(HttpClient client, string page, string form, Dictionary<string, string> fields)
        {
            // The form page is fetched with the same client so the token pairs with the
            // anti-forgery cookie in that client's jar; this writes into the caller's dictionary.
            fields["__RequestVerificationToken"] = Token(client, form);
            return client.PostAsync(page, new FormUrlEncodedContent(fields)).Result;
        }

        private static HttpClient SignIn(string user, string password)
        {
            // Each sign-in gets its own cookie jar, so sessions of different users never mix.
            HttpClient client = SiteFixture.Client(new CookieContainer());
            var answer = Post(client, "User/Login", "User/Login", new Dictionary<string, string> { ["Username"] = user, ["Password"] = password });
            // Redirects are not followed, so a successful login shows as 302 Found.
            Assert.Equal(HttpStatusCode.Found, answer.StatusCode);
            return client;
        }

        [Fact]
        public void SignedInAdminCreatesATicketOthersAreTurnedAway()
        {
            // Seeded straight into the database: one admin and one non-admin.
            site.Sql("INSERT INTO [User] (Username, Password, IsAdmin, Creation, LastUpdate, IsDeleted) VALUES ('admin', 'secret', 1, '2024-01-01', '2024-01-01', 0), ('desk', 'desk', 0, '2024-01-01', '2024-01-01', 0);");
            int lounge = site.AddLounge("Screens", false);

            using (HttpClient anonymous = SiteFixture.Client())
            {
                HttpResponseMessage answer = anonymous.GetAsync("Ticket/GetList").Result;
                Assert.Equal(HttpStatusCode.Found, answer.StatusCode);
                // The original path comes back URL-encoded in ReturnUrl.
                Assert.EndsWith("?ReturnUrl=%2FTicket%2FGetList", answer.Headers.Location.OriginalString);
            }
            using (HttpClient desk = SignIn("desk", "desk"))
            {
                // A signed-in non-admin is refused the user list but may list tickets.
                Assert.Equal(HttpStatusCode.Forbidden, desk.GetAsync("User/GetList").Result.StatusCode);
                Assert.Equal(HttpStatusCode.OK, desk.GetAsync("Ticket/GetList").Result.StatusCode);
            }
            using (HttpClient admin = SignIn("admin", "secret"))
            {
                var created = Post(admin, "Ticket/Create", "Ticket/Index", new Dictionary<string, string>
                {
                    ["PassengerName"] = "ROE/JANE", ["TicketNumber"] = "0101XYZ9870007", ["FlightNumber"] = "TK0101",
                    ["AccesibleLoungeId"] = lounge.ToString(), ["ExpireLimitInHours"] = "2"
                });
                Assert.Contains("Ticket created successfully.", created.Content.ReadAsStringAsync().Result);
                Assert.Contains("\"admin\"", admin.GetStringAsync("User/GetList").Result);
            }
            // sqlite3 separates columns with "|", so lounge 1 reads back as ROE/JANE|1|2.
            Assert.Equal($"ROE/JANE|{lounge}|2", site.Sql("SELECT PassengerName, AccesibleLoungeId, ExpireLimitInHours FROM Ticket WHERE TicketNumber = '0101XYZ9870007';"));
        }

        [Fact]
        public void StaffCardIsCreatedAndEditedWithNoLoungeSelected()
        {
            site.Sql("INSERT INTO [User] (Username, Password, IsAdmin, Creation, LastUpdate, IsDeleted) VALUES ('cards', 'cards', 0, '2024-01-01', '2024-01-01', 0);");
            using (HttpClient client = SignIn("cards", "cards"))
            {
                var created = Post(client, "StaffCard/Create", "StaffCard/Index", new Dictionary<string, string> { ["StaffName"] = "Bob", ["CardKey"] = "04B0B0B0" });
                Assert.Contains("Staff Card created successfully.", created.Content.ReadAsStringAsync().Result);
                string id = site.Sql("SELECT Id FROM StaffCard WHERE CardKey = '04B0B0B0';");
                // A lounge is set outside the site so the edit below has something to clear.
                site.Sql($"UPDATE StaffCard SET SelectedLoungeIDs = '7' WHERE Id = {id};");

                var edited = Post(client, "StaffCard/Edit", "StaffCard/Index", new Dictionary<string, string> { ["Id"] = id, ["StaffName"] = "Bob", ["CardKey"] = "04B0B0B0" });
                Assert.Contains("Staff Card updated successfully.", edited.Content.ReadAsStringAsync().Result);
                // An edit posted with no lounge selected clears the earlier '7'.
                Assert.Equal("", site.Sql($"SELECT SelectedLoungeIDs FROM StaffCard WHERE Id = {id};"));
            }
        }
    }
}
