/*
 * Holds the fixed GUID string that identifies this credential provider.
 */
namespace GateKeeper.CredentialProvider.Windows
{
    public static class Constants
    {
        public const string CredentialProviderGUID = "b84ca702-35a8-4e67-8d2a-6c2807b297d3";
    }
}
