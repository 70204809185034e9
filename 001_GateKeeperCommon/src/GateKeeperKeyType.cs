namespace GateKeeper.Common
{
    /// <summary>
    /// How a paired key is identified: by its Bluetooth address or by a pairing ID.
    /// </summary>
    public enum GateKeeperKeyType
    {
        Address,
        PairID
    }
}
