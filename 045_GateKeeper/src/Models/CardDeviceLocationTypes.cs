namespace GateKeeper.Models
{
    /// <summary>
    /// Which way a reader lets people through: InSide readers admit into the lounge (an entry), OutSide readers let
    /// out of it (the exit).
    /// </summary>
    public enum CardDeviceLocationTypes
    {
        InSide = 1,
        OutSide = 2
    }
}
