/*
 * Declares a callback interface with one method, CredentialsChanged, which takes the advise
 * context as a 64-bit value and returns an HRESULT int.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace CredProvider.NET.Interop2
{
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("34201E5A-A787-41A3-A5A4-BD6DCF2A854E")]
	public interface ICredentialProviderEvents
	{
		[PreserveSig]
		[MethodImpl(MethodImplOptions.InternalCall | MethodImplOptions.PreserveSig)]
		[return: MarshalAs(UnmanagedType.Error)]
		int CredentialsChanged([In] ulong upAdviseContext);
	}
}
