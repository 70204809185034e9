namespace GateKeeper.Common.NamedPipes
{
    /// <summary>
    /// Explicit values keep the message kind stable on the wire between pipe client and server.
    /// </summary>
    public enum PipeResponseType
    {
        Regular = 0,

        Event = 1,

        Init = 2,

        /// <summary>
        /// First message on the event pipe; Data carries the ClientId the server assigned.
        /// </summary>
        Handshake = 3,
    }
}
