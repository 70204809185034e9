using System;
using System.Net;
using System.Net.Http;
using Xunit;

namespace GateKeeper.Site.Tests
{
    /// <summary>
    /// The collection shares one SiteFixture and its database across these tests and runs them one
    /// at a time, so each test adds its own lounges and tickets.
    /// </summary>
    [Collection("site")]
    public class TicketApiTests
    {
        /// <summary>
        /// A scan from the InSide device counts as an entry and one from OutSide as an exit.
        /// </summary>
        private const int InSide = 1, OutSide = 2;
        private readonly SiteFixture site;

        public TicketApiTests(SiteFixture site)
        {
            this.site = site;
        }

        /// <summary>
        /// The flight, PNR and sequence fields are padded to fixed widths of 5, 7 and 5. The ticket
        /// number they match is the three values joined unpadded: "0834", "ABC123", "0025" gives
        /// "0834ABC1230025".
        /// </summary>
        private static string Pass(string flight, string pnr, string sequence) =>
            "M1DOE/JOHN            E" + pnr.PadRight(7) + "YULFRAAC " + flight.PadRight(5) + "326J001A" + sequence.PadRight(5) + "1" + "00";

        private static HttpResponseMessage Scan(string barcode, int loungeId, int location) =>
            SiteFixture.PostJson("api/Ticket", $"{{\"Barcode\":\"{barcode}\",\"LoungeId\":{loungeId},\"DeviceLocationId\":{location}}}");

        private static void Expect(HttpStatusCode status, string text, HttpResponseMessage response)
        {
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(status == response.StatusCode, response.StatusCode + ": " + body);
            // An empty text always matches, so "" checks the status alone.
            Assert.Contains(text, body);
        }

        /// <summary>
        /// Gives "stays,exits"; "1,0" means one entry with no exit yet.
        /// </summary>
        private string Stays(int ticketId) =>
            site.Sql($"SELECT count(*) || ',' || count(ExitTime) FROM TicketTransaction WHERE TicketId = {ticketId};");

        [Fact]
        public void TicketIsFoundByFlightPnrAndCheckInSequence()
        {
            int lounge = site.AddLounge("North", false), other = site.AddLounge("South", false);
            int ticket = site.AddTicket("0834ABC1230025", lounge, 3);

            Expect(HttpStatusCode.OK, "\"TicketNumber\":\"0834ABC1230025\"", Scan(Pass("0834", "ABC123", "0025"), lounge, InSide));
            Expect(HttpStatusCode.NotFound, "", Scan(Pass("0834", "ABC123", "0026"), lounge, InSide));
            Expect(HttpStatusCode.NotFound, "", Scan(Pass("0834", "ABC123", "0025"), other, InSide));
            Expect(HttpStatusCode.BadRequest, "Invalid Barcode", Scan("M1DOE/JOHN", lounge, InSide));
            // The unmatched, wrong-lounge and malformed scans record nothing.
            Assert.Equal("1,0", Stays(ticket));
        }

        [Fact]
        public void OneWayLoungeRecordsEachEntryAndExitOnce()
        {
            int lounge = site.AddLounge("East", false);
            int ticket = site.AddTicket("0100XYZ1110001", lounge, 3);
            string pass = Pass("0100", "XYZ111", "0001");

            Expect(HttpStatusCode.OK, "", Scan(pass, lounge, InSide));
            // With false, a second scan the same way is refused and records nothing.
            Expect(HttpStatusCode.BadRequest, "Scanned boarding pass is already inside.", Scan(pass, lounge, InSide));
            Expect(HttpStatusCode.OK, "", Scan(pass, lounge, OutSide));
            Expect(HttpStatusCode.BadRequest, "Scanned boarding pass is already outside.", Scan(pass, lounge, OutSide));
            Assert.Equal("1,1", Stays(ticket));

            // After an exit, a fresh entry opens a second stay.
            Expect(HttpStatusCode.OK, "", Scan(pass, lounge, InSide));
            Assert.Equal("2,1", Stays(ticket));
        }

        [Fact]
        public void ReentryPastTheLimitFromTheFirstEntryIsRefused()
        {
            int lounge = site.AddLounge("West", true);
            int ticket = site.AddTicket("0200XYZ2220002", lounge, 3);
            string pass = Pass("0200", "XYZ222", "0002");

            Expect(HttpStatusCode.OK, "", Scan(pass, lounge, InSide));
            Expect(HttpStatusCode.OK, "", Scan(pass, lounge, OutSide));
            // Moves the recorded entry four hours back, so the next entry is checked against an
            // old first entry.
            site.Sql($"UPDATE TicketTransaction SET EntryTime = '{SiteFixture.Time(DateTime.Now.AddHours(-4))}' WHERE TicketId = {ticket};");

            Expect(HttpStatusCode.BadRequest, "Time Limit Exceeded.", Scan(pass, lounge, InSide));
            // The refused entry adds no stay.
            Assert.Equal("1,1", Stays(ticket));
        }

        [Fact]
        public void InAndOutLoungeLetsARepeatedScanThrough()
        {
            int lounge = site.AddLounge("Central", true);
            int ticket = site.AddTicket("0300XYZ3330003", lounge, 3);
            string pass = Pass("0300", "XYZ333", "0003");

            Expect(HttpStatusCode.OK, "", Scan(pass, lounge, InSide));
            // With true, repeated scans the same way succeed but open or close nothing more: still
            // one stay with one exit.
            Expect(HttpStatusCode.OK, "", Scan(pass, lounge, InSide));
            Expect(HttpStatusCode.OK, "", Scan(pass, lounge, OutSide));
            Expect(HttpStatusCode.OK, "", Scan(pass, lounge, OutSide));
            Assert.Equal("1,1", Stays(ticket));
        }

        [Fact]
        public void StaffCardOpensOnlyItsLounges()
        {
            int lounge = site.AddLounge("Staff", false), other = site.AddLounge("Other", false);
            // The card is also given a lounge whose ID holds the other one's digits (other 3: lounge 31).
            int wider = site.AddLounge("Wider", false, other * 10 + 1);
            site.Sql($"INSERT INTO StaffCard (StaffName, CardKey, SelectedLoungeIDs, Creation, LastUpdate, IsDeleted) VALUES ('Ann', '04A1B2C3', '{lounge},{wider}', '{SiteFixture.Time(DateTime.Now)}', '{SiteFixture.Time(DateTime.Now)}', 0);");

            Expect(HttpStatusCode.OK, "\"StaffName\":\"Ann\"", SiteFixture.PostJson("api/StaffCard", $"{{\"TagUid\":\"04A1B2C3\",\"LoungeId\":{lounge},\"DeviceLocationId\":{InSide}}}"));
            Expect(HttpStatusCode.NotFound, "", SiteFixture.PostJson("api/StaffCard", $"{{\"TagUid\":\"04A1B2C3\",\"LoungeId\":{other},\"DeviceLocationId\":{InSide}}}"));
            // Only the accepted scan is logged.
            Assert.Equal($"{lounge}|{InSide}", site.Sql("SELECT LoungeId, DeviceLocationId FROM StaffCardTransaction;"));
        }
    }
}
