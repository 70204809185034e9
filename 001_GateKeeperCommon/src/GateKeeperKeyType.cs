namespace GateKeeper.Common
{
    /// <summary>
    /// How a paired key is identified: by its Bluetooth address or by a pairing ID.
    /// </summary>
    public enum GateKeeperKeyType
    {
        Address,
        PairID,
        // 037's names: a key fob is known by its address, a phone by its pairing ID.
        KEYFOB = Address,
        MOBILE = PairID
    }
}
