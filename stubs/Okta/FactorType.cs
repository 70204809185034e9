// Stand-in for the Okta authentication SDK (not served): only the members that the callers use.
namespace Okta.Auth.Sdk
{
    /// <summary>
    /// The wire names of the factor types that the callers compare with a factor's type.
    /// </summary>
    public static class FactorType
    {
        public const string TokenSoftwareTotp = "token:software:totp";
        public const string Question = "question";
    }
}
