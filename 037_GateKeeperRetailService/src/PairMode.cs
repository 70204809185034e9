namespace GateKeeper.Retail.Service
{
    /// <summary>
    /// What the service is pairing: nothing, or the first close key it hears (a key fob or a phone
    /// app, as its advertisement shows).
    /// </summary>
    public enum PairMode
    {
        None,
        Key,
        // 038's names: the Dashboard pairs a key fob; its phone dialog pairs a phone.
        Keyfob = Key,
        Phone
    }
}
