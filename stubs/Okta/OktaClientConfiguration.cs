// Stand-in for the Okta authentication SDK (not served): only the members that the callers use.
namespace Okta.Sdk.Abstractions.Configuration
{
    /// <summary>
    /// Where the client sends its calls: the organisation's base address, scheme included.
    /// </summary>
    public class OktaClientConfiguration
    {
        public string OktaDomain { get; set; }
    }
}
