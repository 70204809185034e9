using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2
{
    /// <summary>
    /// Mirrors the native CREDENTIAL_PROVIDER_STATUS_ICON values.
    /// </summary>
    public enum _CREDENTIAL_PROVIDER_STATUS_ICON
    {
        CPSI_NONE = 0,
        CPSI_ERROR = 1,
        CPSI_WARNING = 2,
        CPSI_SUCCESS = 3
    }
}
