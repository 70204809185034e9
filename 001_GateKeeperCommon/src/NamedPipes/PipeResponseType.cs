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
    }
}
