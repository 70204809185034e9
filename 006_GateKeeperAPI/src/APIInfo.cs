namespace GateKeeper.API
{
    /// <summary>
    /// Describes this API library and the service it talks to.
    /// </summary>
    public class APIInfo
    {
        public string Version { get; set; }
        public string AppVersion { get; set; }
        public string Id { get; set; }
        public string AppType { get; set; }
        public string Name { get; set; }
    }
}
