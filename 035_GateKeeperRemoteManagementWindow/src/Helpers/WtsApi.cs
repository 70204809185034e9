using System.Runtime.InteropServices;
using GateKeeperHub.RPC.Models;

namespace GateKeeper.RemoteManagement.Windows.Helpers;

/// <summary>
/// The Remote Desktop Services (WTS) calls that SessionManager makes, in the form 041's
/// WindowsNative uses (ANSI). Windows only.
/// </summary>
public static class WtsApi
{
	/// <summary>
	/// The member order gives the native values 0 to 9. Do not reorder or insert members.
	/// </summary>
	private enum WTS_CONNECTSTATE_CLASS
	{
		WTSActive,
		WTSConnected,
		WTSConnectQuery,
		WTSShadow,
		WTSDisconnected,
		WTSIdle,
		WTSListen,
		WTSReset,
		WTSDown,
		WTSInit,
	}

	/// <summary>
	/// These are the native WTS_INFO_CLASS numbers; only these two are queried.
	/// </summary>
	private enum WTS_INFO_CLASS
	{
		WTSUserName = 5,
		WTSDomainName = 7,
	}

	/// <summary>
	/// The layout of WTS_SESSION_INFOA. Its marshalled size is the stride through the array that
	/// WTSEnumerateSessions returns.
	/// </summary>
	private struct WTS_SESSION_INFO
	{
		public int iSessionID;

		[MarshalAs(UnmanagedType.LPStr)]
		public string sWinsWorkstationName;

		public WTS_CONNECTSTATE_CLASS oState;
	}

	[DllImport("wtsapi32.dll", SetLastError = true)]
	public static extern nint WTSOpenServer(string pServerName);

	[DllImport("wtsapi32.dll", SetLastError = true)]
	private static extern int WTSEnumerateSessions(nint hServer, int reserved, int version, ref nint ppSessionInfo, ref int count);

	[DllImport("wtsapi32.dll")]
	private static extern bool WTSQuerySessionInformation(nint hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out nint ppBuffer, out uint pBytesReturned);

	[DllImport("wtsapi32.dll")]
	private static extern void WTSFreeMemory(nint pMemory);

	[DllImport("wtsapi32.dll", SetLastError = true)]
	private static extern bool WTSLogoffSession(nint hServer, int sessionId, bool bWait);

	[DllImport("wtsapi32.dll", SetLastError = true)]
	private static extern bool WTSDisconnectSession(nint hServer, int sessionId, bool bWait);

	/// <summary>
	/// Logs the session off only while it still belongs to username, so a reused session ID is
	/// left alone.
	/// </summary>
	public static bool LogOffUser(nint hServer, int sessionId, string username)
	{
		// && skips the logoff for another user's session. bWait false returns without waiting for
		// the logoff to finish.
		return IsSessionOf(hServer, sessionId, username) && WTSLogoffSession(hServer, sessionId, false);
	}

	public static bool DisconnectUser(nint hServer, int sessionId, string username)
	{
		return IsSessionOf(hServer, sessionId, username) && WTSDisconnectSession(hServer, sessionId, false);
	}

	/// <summary>
	/// Every session with a signed-in user; LogonTime is left for the caller.
	/// </summary>
	public static IEnumerable<LogonSession> GetWindowsUsers(nint hServer)
	{
		var sessions = new List<LogonSession>();
		nint ppSessionInfo = 0;
		int count = 0;
		// The version must be 1, and a return of zero means failure. On success, count entries
		// follow at ppSessionInfo.
		if (WTSEnumerateSessions(hServer, 0, 1, ref ppSessionInfo, ref count) == 0)
		{
			throw new InvalidOperationException($"WTSEnumerateSessions failed with {Marshal.GetLastWin32Error()}");
		}

		try
		{
			// Entries lie back to back, so entry 2 is at ppSessionInfo + 2 * dataSize.
			int dataSize = Marshal.SizeOf<WTS_SESSION_INFO>();
			for (var i = 0; i < count; i++)
			{
				var si = Marshal.PtrToStructure<WTS_SESSION_INFO>(ppSessionInfo + i * dataSize);
				var username = QueryString(hServer, si.iSessionID, WTS_INFO_CLASS.WTSUserName);
				// Sessions with no signed-in user, such as a listener, are skipped.
				if (string.IsNullOrEmpty(username)) continue;

				// State drops the "WTS" prefix, so WTSActive becomes "Active".
				sessions.Add(new LogonSession
				{
					SessionId = (uint)si.iSessionID,
					Username = username,
					Domain = QueryString(hServer, si.iSessionID, WTS_INFO_CLASS.WTSDomainName),
					State = si.oState.ToString().Substring(3)
				});
			}
		}
		finally
		{
			// The array is freed even when a query throws; each string buffer is freed in
			// QueryString.
			WTSFreeMemory(ppSessionInfo);
		}

		return sessions;
	}

	private static bool IsSessionOf(nint hServer, int sessionId, string username)
	{
		// Case is ignored. A failed query yields null, which a non-null username never matches.
		return string.Equals(QueryString(hServer, sessionId, WTS_INFO_CLASS.WTSUserName), username, StringComparison.OrdinalIgnoreCase);
	}

	private static string? QueryString(nint hServer, int sessionId, WTS_INFO_CLASS infoClass)
	{
		// A failed query returns null instead of throwing; the buffer is freed only after a
		// successful call.
		if (!WTSQuerySessionInformation(hServer, sessionId, infoClass, out var buffer, out _))
		{
			return null;
		}

		try
		{
			return Marshal.PtrToStringAnsi(buffer);
		}
		finally
		{
			WTSFreeMemory(buffer);
		}
	}
}
