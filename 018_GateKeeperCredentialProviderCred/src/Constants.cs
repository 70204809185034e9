/*
 * Compile-time identity for the CredUI credential provider: one GUID string for the provider and
 * one for its filter, plus its name and description.
 */
namespace GateKeeper.CredentialProviderCredUI.Windows
{
    public static class Constants
    {
        /// <summary>
        /// As consts, these values are inlined into callers at compile time, so every user must be
        /// rebuilt after a change.
        /// </summary>
        public const string CredentialProviderGUID = "b84ca702-35a8-4e67-8d2a-6c2807b297d5";
        public const string CredentialProviderName = "GateKeeper Credential Provider for CredUI";
        public const string CredentialProviderDescription = "GateKeeper Credential Provider for Windows for CredUI";
        public const string CredentialProviderFilterGUID = "da6d2adc-bd1c-400e-8e5c-c564d82f4f9e";
    }
}
