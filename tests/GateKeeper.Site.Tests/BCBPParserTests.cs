using System;
using GateKeeper.BCBPSharp;
using Xunit;

namespace GateKeeper.Site.Tests
{
    public class BCBPParserTests
    {
        // Header: format M, legs, name (20), e-ticket. Leg: PNR 7, from, to, carrier 3, flight 5, date 3, compartment,
        // seat 4, check-in sequence 5, status, then the hex size of the leg's variable field.
        internal const string Header = "M1DOE/JOHN            E";
        internal const string Leg = "ABC123 YULFRAAC 0834 326J001A0025 1";

        [Fact]
        public void OneLegWithConditionalItems()
        {
            // '>' version 6, unique items (size 0x18), repeated items (size 0x2A): airline code 014, serial 1234567890.
            string unique = "1WW" + "6326" + "B" + "AC " + new string(' ', 13);
            string repeated = "014" + "1234567890" + "0" + "0" + "AC " + "AC " + "123456789       " + " " + "20K" + "Y";
            string variable = ">6" + unique.Length.ToString("X2") + unique + repeated.Length.ToString("X2") + repeated + "AIRLINE";

            BarcodedBoardingPass pass = BCBPParser.Parse(Header + Leg + variable.Length.ToString("X2") + variable + "^100");

            Assert.Equal("DOE/JOHN", pass.data.passengerName);
            var leg = Assert.Single(pass.data.Legs);
            Assert.Equal("ABC123", leg.operatingCarrierPNR);
            Assert.Equal("0834", leg.flightNumber);
            Assert.Equal("0025", leg.checkInSequenceNumber);
            Assert.Equal("014", leg.airlineNumericCode);
            Assert.Equal("1234567890", leg.serialNumber);
            Assert.Equal(1, pass.meta.numberOfLegs);
            Assert.Equal(6, pass.meta.versionNumber);
            Assert.Equal('E', pass.meta.electronicTicketIndicator);
        }

        [Fact]
        public void TwoLegsEachWithTheirOwnItems()
        {
            string first = ">5" + "00" + "03" + "014";
            string second = "0D" + "2201234567890";
            string pass = "M2ROE/JANE            E"
                + "XYZ987 ISTLHRTK 1979 100Y012C0003 1" + first.Length.ToString("X2") + first
                + "XYZ987 LHRJFKBA 0117 101Y034K0009 1" + second.Length.ToString("X2") + second;

            var legs = BCBPParser.Parse(pass).data.Legs;

            Assert.Equal(2, legs.Count);
            Assert.Equal(new[] { "1979", "0003", "014", null }, new[] { legs[0].flightNumber, legs[0].checkInSequenceNumber, legs[0].airlineNumericCode, legs[0].serialNumber });
            Assert.Equal(new[] { "0117", "XYZ987", "0009", "220", "1234567890" },
                new[] { legs[1].flightNumber, legs[1].operatingCarrierPNR, legs[1].checkInSequenceNumber, legs[1].airlineNumericCode, legs[1].serialNumber });
        }

        [Theory]
        [InlineData(null)]
        [InlineData("M1DOE/JOHN            EABC123 YULFRAAC 0834 326J001A0025 1")]              // cut before the field size
        [InlineData("S1DOE/JOHN            EABC123 YULFRAAC 0834 326J001A0025 100")]            // not format M
        [InlineData("M0DOE/JOHN            EABC123 YULFRAAC 0834 326J001A0025 100")]            // no legs
        [InlineData("M1DOE/JOHN            EABC123 YULFRAAC 0834 326J001A0025 1ZZ")]            // size not hex
        [InlineData("M1DOE/JOHN            EABC123 YULFRAAC 0834 326J001A0025 110>6")]          // field longer than the pass
        [InlineData("M1DOE/JOHN            EABC123 YULFRAAC 0834 326J001A0025 105>6FF0")]       // unique items past the field
        [InlineData("M2DOE/JOHN            EABC123 YULFRAAC 0834 326J001A0025 100")]            // second leg missing
        [InlineData("M1DOE/JOHN            EABC123 YULFRAAC 0834 326J001A0025 100EXTRA")]       // data after the legs
        public void MalformedPassThrowsFormatException(string barcode)
        {
            Assert.Throws<FormatException>(() => BCBPParser.Parse(barcode));
        }
    }
}
