namespace GateKeeper.Common.ServerDto
{
    /// <summary>
    /// What the computer sends to get a hub token. Signature covers the other six fields (see
    /// TokenSignature.Sign) and is not part of the signed text.
    /// </summary>
    public class TokenRequestDto
    {
        public string Name { get; set; }
        public string IpAddress { get; set; }
        public string MacAddress { get; set; }
        public string Secret { get; set; }
        public string OperatingSystem { get; set; }
        public string ClientVersion { get; set; }
        public string Signature { get; set; }
    }
}
