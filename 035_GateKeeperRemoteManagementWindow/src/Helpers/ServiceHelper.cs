using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace GateKeeper.RemoteManagement.Windows.Helpers;

public static class ServiceHelper
{
	private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool ChangeServiceConfig(SafeHandle hService, uint nServiceType, uint nStartType, uint nErrorControl,
		string? lpBinaryPathName, string? lpLoadOrderGroup, nint lpdwTagId, string? lpDependencies, string? lpServiceStartName,
		string? lpPassword, string? lpDisplayName);

	/// <summary>
	/// Sets the service's start type through the Service Control Manager (ServiceStartMode's values
	/// are the SCM's own); a refusal throws Win32Exception. Windows only.
	/// </summary>
	public static void ChangeStartMode(ServiceController service, ServiceStartMode mode)
	{
		if (!ChangeServiceConfig(service.ServiceHandle, SERVICE_NO_CHANGE, (uint)mode, SERVICE_NO_CHANGE, null, null, 0, null, null, null, null))
		{
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}
	}
}
