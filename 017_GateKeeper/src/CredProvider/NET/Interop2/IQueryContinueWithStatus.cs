using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2
{
    /// <summary>
    /// The Windows SDK's IQueryContinueWithStatus (shobjidl.h), which the logon host hands to
    /// IConnectableCredentialProviderCredential.Connect; the base IQueryContinue method comes first.
    /// </summary>
    [ComImport]
    [Guid("9090BE5B-502B-41FB-BCCC-0049A6C7254B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IQueryContinueWithStatus
    {
        [PreserveSig]
        int QueryContinue();

        [PreserveSig]
        int SetStatusMessage([In, MarshalAs(UnmanagedType.LPWStr)] string psz);
    }
}
