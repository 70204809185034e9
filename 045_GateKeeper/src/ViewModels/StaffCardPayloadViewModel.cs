namespace GateKeeper.ViewModels
{
    /// <summary>What a lounge's card reader posts to api/StaffCard.</summary>
    public class StaffCardPayloadViewModel
    {
        public string TagUid { get; set; }
        public int LoungeId { get; set; }
        public int DeviceLocationId { get; set; }
    }
}
