using System.Collections.Generic;

namespace GateKeeper.BCBPSharp
{
    /// <summary>The passenger and the flight legs of a bar-coded boarding pass. Text fields lose their padding.</summary>
    public class BoardingPassData
    {
        public string passengerName { get; set; }

        public List<BoardingPassLegData> Legs { get; set; } = new List<BoardingPassLegData>();
    }

    /// <summary>One flight leg: its mandatory items and, where the pass carries them, the ticket's airline code and serial.</summary>
    public class BoardingPassLegData
    {
        public string operatingCarrierPNR { get; set; }
        public string flightNumber { get; set; }
        public string checkInSequenceNumber { get; set; }

        /// <summary>Airline numeric code of the ticket (conditional item, null when absent).</summary>
        public string airlineNumericCode { get; set; }

        /// <summary>Document form / serial number of the ticket (conditional item, null when absent).</summary>
        public string serialNumber { get; set; }
    }
}
