namespace GateKeeper.ViewModels
{
    /// <summary>What a lounge's boarding-pass scanner posts to api/Ticket: the bar code's text (IATA BCBP).</summary>
    public class BoardingPassPayloadViewModel
    {
        public string Barcode { get; set; }
        public int LoungeId { get; set; }
        public int DeviceLocationId { get; set; }
    }
}
