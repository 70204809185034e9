namespace GateKeeper.BCBPSharp
{
    /// <summary>The items of a bar-coded boarding pass that describe the bar code itself.</summary>
    public class BoardingPassMetaData
    {
        /// <summary>'M': the multiple-leg format.</summary>
        public char formatCode { get; set; }

        public int numberOfLegs { get; set; }

        /// <summary>'E' for an electronic ticket.</summary>
        public char electronicTicketIndicator { get; set; }

        /// <summary>The format's version, when the pass carries its conditional items.</summary>
        public int? versionNumber { get; set; }
    }
}
