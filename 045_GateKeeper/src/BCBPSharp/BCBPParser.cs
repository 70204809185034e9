using System;
using System.Globalization;

namespace GateKeeper.BCBPSharp
{
    /// <summary>
    /// Reads the text of an IATA bar-coded boarding pass (BCBP, format code M). The pass is fixed-width: a 23-character
    /// header (format code, number of legs, passenger name, e-ticket indicator), then per leg 37 mandatory characters
    /// (PNR 7, from 3, to 3, carrier 3, flight 5, Julian date 3, compartment 1, seat 4, check-in sequence 5, status 1,
    /// and the size of the leg's variable field in two hex digits) and that variable field. The first leg's variable
    /// field starts with '&gt;', the version and the sized unique conditional items; every leg's then holds the sized
    /// repeated conditional items (airline numeric code 3, document serial 10, ...) and airline data. Security data
    /// ('^') may follow the last leg. Anything else throws FormatException.
    /// </summary>
    public static class BCBPParser
    {
        private const int HeaderLength = 23;
        private const int LegLength = 37;

        public static BarcodedBoardingPass Parse(string barcodeString)
        {
            if (barcodeString == null || barcodeString.Length < HeaderLength + LegLength || barcodeString[0] != 'M')
            {
                throw new FormatException("Not an IATA BCBP of format M.");
            }
            if (barcodeString[1] < '1' || barcodeString[1] > '9')
            {
                throw new FormatException("Invalid number of legs.");
            }

            var meta = new BoardingPassMetaData
            {
                formatCode = barcodeString[0],
                numberOfLegs = barcodeString[1] - '0',
                electronicTicketIndicator = barcodeString[22]
            };
            var data = new BoardingPassData { passengerName = barcodeString.Substring(2, 20).Trim() };

            int position = HeaderLength;
            for (int legIndex = 0; legIndex < meta.numberOfLegs; legIndex++)
            {
                string mandatory = Take(barcodeString, ref position, LegLength);
                var leg = new BoardingPassLegData
                {
                    operatingCarrierPNR = mandatory.Substring(0, 7).Trim(),
                    flightNumber = mandatory.Substring(16, 5).Trim(),
                    checkInSequenceNumber = mandatory.Substring(29, 5).Trim()
                };
                string variable = Take(barcodeString, ref position, Hex(mandatory.Substring(35, 2)));

                int offset = 0;
                if (legIndex == 0)
                {
                    if (variable.Length == 0 || variable[0] != '>')
                    {
                        // No conditional items: the whole field is for the airline's own use.
                        data.Legs.Add(leg);
                        continue;
                    }
                    offset = 1;
                    meta.versionNumber = Take(variable, ref offset, 1)[0] - '0';
                    Take(variable, ref offset, Hex(Take(variable, ref offset, 2)));
                }
                if (offset < variable.Length)
                {
                    string repeated = Take(variable, ref offset, Hex(Take(variable, ref offset, 2)));
                    leg.airlineNumericCode = Item(repeated, 0, 3);
                    leg.serialNumber = Item(repeated, 3, 10);
                }
                data.Legs.Add(leg);
            }

            if (position < barcodeString.Length && barcodeString[position] != '^')
            {
                throw new FormatException("Unexpected data after the last leg.");
            }

            return new BarcodedBoardingPass(barcodeString) { data = data, meta = meta };
        }

        private static string Take(string text, ref int position, int length)
        {
            if (position + length > text.Length)
            {
                throw new FormatException("The boarding pass is shorter than its fields say.");
            }
            string part = text.Substring(position, length);
            position += length;
            return part;
        }

        private static int Hex(string size)
        {
            if (!int.TryParse(size, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value))
            {
                throw new FormatException("Invalid field size '" + size + "'.");
            }
            return value;
        }

        private static string Item(string items, int start, int length) =>
            items.Length >= start + length ? items.Substring(start, length).Trim() : null;
    }
}
