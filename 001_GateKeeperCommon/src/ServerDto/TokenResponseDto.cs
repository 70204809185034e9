namespace GateKeeper.Common.ServerDto
{
    /// <summary>
    /// The hub's answer to a token request: the token and the hub's signature over its JWT.
    /// </summary>
    public class TokenResponseDto
    {
        public TokenDto Token { get; set; }
        public string Signature { get; set; }
    }

    public class TokenDto
    {
        public string Jwt { get; set; }
    }
}
