using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2
{
    /// <summary>
    /// TypeIdentifier enables type equivalence, so this local copy matches the embedded interop
    /// enum.
    /// </summary>
    [TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "CredProvider.NET.Interop2._CREDENTIAL_PROVIDER_STATUS_ICON")]
    public enum _CREDENTIAL_PROVIDER_STATUS_ICON
    {
        CPSI_NONE = 0,
        CPSI_ERROR = 1,
        CPSI_WARNING = 2,
        CPSI_SUCCESS = 3
    }
}
