/*
 * Runs a background thread that serves named-pipe clients one at a time. For each client it reads
 * a request code and its arguments, passes them to the handler delegate the host has assigned, and
 * writes the reply back as a fixed sequence of fields. Integers travel as four bytes in
 * BitConverter order, and strings travel as a character count followed by two bytes per character,
 * through the PipeExtensions helpers. Start creates the thread, and Stop interrupts it and waits
 * for it to end; the pipe field is shared between the two threads. Each connection carries exactly
 * one request, and afterwards the pipe is disposed and rebuilt, except under Mono, where it is
 * disconnected and reused.
 */
using GateKeeper.Common;
using Serilog;
using System;
using System.Linq;
using System.Threading;
using System.Text;
using System.IO.Pipes;
using System.Net;
using System.Security.Principal;
using System.Security.AccessControl;

namespace GateKeeper.DRAROTIX.Windows
{
	/// <summary>
	/// Callbacks that Manager invokes on its pipe thread, one per request kind; the reply is
	/// written only after the callback returns, so the client waits on the pipe for that long.
	/// </summary>
	public delegate PingResponse PingHandler(int sessionID, int langID);
	public delegate FindCredentialsResponse FindCredentialsHandler(int sessionID, String pin, bool bg, UsageScenario usage);
	public delegate bool ConnectCredentialHandler(int sessionID, Guid credentialID, Guid deviceID, Guid userID);
	public delegate void DebugHandler(String message);
	public delegate UpdateCredentialResponse UpdateCredentialHandler(int sessionID, Guid credentialID, NetworkCredential credential);
	public delegate UpdateCredentialResponse UpdatePINHandler(int sessionID, Guid deviceID, String prevPIN, String newPIN);
	public delegate StatusResponse GetStatusHandler(int sessionID);
	public delegate bool DisconnectUserHandler(int sessionID);
	public delegate UpdateCredentialResponse SendOTPHandler(int sessionID, AlternateMethod method, String email);
	public delegate FindCredentialsResponse ValidateOTPHandler(int sessionID, String code, UsageScenario usage);
	public delegate void UsageHandler(UsageScenario usage);

	/// <summary>
	/// Read from the pipe as a plain int and cast, so a value outside this list reaches the
	/// handlers unchanged.
	/// </summary>
	public enum UsageScenario
	{
		Invalid = 0,
		Logon = 1,					// CPUS_LOGON - A user has logged on to the credential provider-enabled operating system, or the operating system has been locked.
		UnlockWorkstation = 2,      // CPUS_UNLOCK_WORKSTATION - The workstation is locked, and the user is attempting to log back on.
		ChangePassword = 3,         // CPUS_CHANGE_PASSWORD - A user chose the Change Password option on the workstation.
		CredUI = 4,                 // CPUS_CREDUI - A user was prompted for credentials, such as when a UAC prompt is raised.
		PLAP = 5,					// CPUS_PLAP - Pre-logon access provider
		PromptPin = 6				
	};

	/// <summary>
	/// Sent in the Ping reply as its int value; a missing reply also sends 0, which reads as
	/// Normal.
	/// </summary>
	public enum LoginType
	{
		Normal = 0,
		LicenseWarn = 9,
		LicenseExpired = 10
	};

	/// <summary>
	/// Arrives as an int in SendOTP requests and is cast without checking.
	/// </summary>
	public enum AlternateMethod
	{
		Google = 0,
		Text = 1,
		Call = 2
	};

	/// <summary>
	/// Each bool is written as 1 or 0 in the order Show, Quick, RequirePassword, then LoginType,
	/// VerifyCredential, and finally the two optional messages.
	/// </summary>
	public class PingResponse
	{
		public bool Quick { get; set; }
		public bool RequirePassword { get; set; }
		public bool VerifyCredential { get; set; }
		public bool Show { get; set; }
		public string Message { get; set; }
		public string LicenseMessage { get; set; }
		public LoginType LoginType { get; set; }
	};

	/// <summary>
	/// All four ints are written to the pipe as they are, in the order Show, BLE, FP, Server.
	/// </summary>
	public class StatusResponse
	{
		public int Show { get; set; }
		public int BLE { get; set; }
		public int FP { get; set; }
		public int Server { get; set; }
	};

	internal static class PipeExtensions
	{
		/// <summary>
		/// Decodes in BitConverter's machine byte order, so client and server must use the same
		/// byte order; for example, bytes 01 00 00 00 give 1 on little-endian hardware.
		/// </summary>
		internal static int ReadInt(this NamedPipeServerStream pipe)
		{
			Byte[] buff = new Byte[4];
			pipe.Read(buff, 0, buff.Length);
			return BitConverter.ToInt32(buff, 0);
		}

		internal static void WriteInt(this NamedPipeServerStream pipe, int i)
		{
			byte[] buff = BitConverter.GetBytes(i);
			pipe.Write(buff, 0, buff.Length);
			pipe.Flush();
		}

		/// <summary>
		/// The prefix counts characters, not bytes: a length of 3 reads 6 bytes and builds three
		/// UTF-16 code units. A zero or negative prefix returns "" and consumes nothing more.
		/// </summary>
		internal static String ReadString(this NamedPipeServerStream pipe)
		{
			// Read length
			int strLength = pipe.ReadInt();
			if (strLength <= 0)
				return "";

			// Read the string
			byte[] buff = new byte[strLength * 2];
			pipe.Read(buff, 0, buff.Length);
			String value = "";
			for (int i = 0; i < buff.Length; i+=2)
				value += BitConverter.ToChar(buff, i).ToString();
			return value;
		}

		/// <summary>
		/// Mirrors ReadString: "ab" goes out as the int 2 followed by 61 00 62 00 on little-endian
		/// hardware. An empty string sends only the 0 prefix, and s must be non-null because its
		/// Length is read first.
		/// </summary>
		internal static void WriteString(this NamedPipeServerStream pipe, String s)
		{
			pipe.WriteInt(s.Length);
			if (s.Length <= 0) 
				return;

			byte[] buff = new byte[0];
			for (int i = 0; i < s.Length; i++)
				buff = buff.Concat(BitConverter.GetBytes(s[i])).ToArray();
			pipe.Write(buff, 0, buff.Length);
			pipe.Flush();
		}
	};

	/// <summary>
	/// Host code assigns the On* handlers, and any handler left null makes the matching request get
	/// its default zero reply.
	/// </summary>
	public class Manager : IDisposable
	{
		public PingHandler OnPing { get; set; }
		public FindCredentialsHandler OnFindCredentials { get; set; }
		public ConnectCredentialHandler OnConnectCredential { get; set; }
		public DebugHandler OnDebug { get; set; }
		public UpdateCredentialHandler OnUpdateCredential { get; set; }
		public UpdatePINHandler OnUpdatePIN { get; set; }
		public GetStatusHandler OnGetStatus { get; set; }
		public DisconnectUserHandler OnDisconnectUser { get; set; }
		public SendOTPHandler OnSendOTP { get; set; }
		public ValidateOTPHandler OnValidateOTP { get; set; }

		/// <summary>
		/// Optional message strings longer than this are replaced by a 0 presence flag, so a
		/// 2000-character Message sends only 0 and no text.
		/// </summary>
		private const int MAX_STRING_LEN = 1023;
		private static readonly String NAMED_PIPE_NAME = "gknamedpipe";

		/// <summary>
		/// The ordinal of each member is its wire code, from 0 to 10, so inserting or reordering
		/// members changes what clients must send.
		/// </summary>
		enum DRAROTIXRequest
		{
			Ping = 0,
			FindCredentials,
			ConnectCredential,
			Debug,
			Usage,
			UpdateCredential,
			UpdatePIN,
			GetStatus,
			DisconnectUser,
			SendOTP,
			ValidateOTP
		};


		/// <summary>
		/// Non-null exactly between Start and the end of Stop, which is what IsStarted reports.
		/// </summary>
		private Thread pipeThread;
		/// <summary>
		/// Created and replaced by Run, and disposed and nulled by Stop, so both threads read and
		/// write it.
		/// </summary>
		private NamedPipeServerStream pipe;

		public Manager()
		{
		}
		
		public void Dispose()
		{
			Stop();
		}

		public bool IsStarted { get { return pipeThread != null; } }

		public void Start()
		{
			// Locking makes concurrent Start calls create only one thread.
			lock (this)
			{
				if (IsStarted)
					return;
				pipeThread = new Thread(new ThreadStart(Run));
				pipeThread.Start();
			}
		}

		public void Stop()
		{
			try
			{
				lock (this)
				{
					if (!IsStarted)
						return;
					// Ends a blocking call on the pipe thread with ThreadInterruptedException,
					// which Run treats as the signal to leave its loop.
					pipeThread.Interrupt();
					// Mono: the interrupt ends the wait for a client, and the thread still uses the pipe
					// until it ends, so the pipe is closed after that
					if (Type.GetType("Mono.Runtime") == null)
					{
						if (pipe != null)
							pipe.Dispose();
						pipe = null;
						// Connect takes milliseconds, so this waits up to 10 seconds for the
						// connection that makes a thread blocked in WaitForConnection return; the
						// earlier dispose and null let Run see null and break.
						using (NamedPipeClientStream stream = new NamedPipeClientStream(NAMED_PIPE_NAME))
							stream.Connect(10000);
					}
					// An interrupt can be missed as the thread enters its wait (seen under Mono), so it is
					// sent again until the thread ends
					while (!pipeThread.Join(1000))
						pipeThread.Interrupt();
					// By this point the thread has ended, so whatever pipe it left behind can be
					// disposed without racing it.
					if (pipe != null)
						pipe.Dispose();
					pipe = null;
					pipeThread = null;
				}
			}
			catch (Exception e)
			{
				// Failures are logged and swallowed, so Stop itself never throws to the caller.
				Log.Error(e, "Error in DRAROTIX.Windows.Stop()");
			}
		}

		private void Run()
		{
			// Each pass serves one connection: build the pipe if needed, wait, handle one request,
			// then reuse or discard the pipe in finally.
			while (true)
			{
				try
				{
					// Create pipe if needed
					if (pipe == null && Type.GetType("Mono.Runtime") != null)
					{
						// Mono's pipes are Unix sockets: byte mode only, and no ACL
						pipe = new NamedPipeServerStream(NAMED_PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None, 4096, 4096);
					}
					else if (pipe == null)
					{
						PipeSecurity pipeSecurity = new PipeSecurity();
						// The access rule grants read and write to the Everyone well-known SID, so
						// processes under any account can open the pipe.
						PipeAccessRule pipeAccessRule = new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
						PipeAccessRights.ReadWrite, AccessControlType.Allow);
						pipeSecurity.AddAccessRule(pipeAccessRule);

						// Sets a single server instance, message transmission mode, and 4096-byte
						// in and out buffers.
						pipe = new NamedPipeServerStream(NAMED_PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.None, 4096, 4096, pipeSecurity);
					}
					pipe.WaitForConnection();

					// Stop nulls the pipe before it connects as a client, so a wake-up caused by
					// Stop ends the loop here.
					if (pipe == null)
						break;

					// Read command
					DRAROTIXRequest request = (DRAROTIXRequest)pipe.ReadInt();
					// The request code is the first int; a value that matches no branch gets no
					// reply, and finally then tears the connection down.
					if (request == DRAROTIXRequest.Ping)
					{
						int sessionID = pipe.ReadInt();
						int langID = pipe.ReadInt();

						// A null reply, whether from no handler or from the handler itself, writes
						// seven zeros: four flags, LoginType 0, one more flag and two
						// absent-message markers.
						PingResponse response = null;
						if (OnPing != null)
							response = OnPing(sessionID, langID);

						// Send back response
						if (response == null || response.Show == false)
							pipe.WriteInt(0);
						else
							pipe.WriteInt(1);

						if (response == null || response.Quick == false)
							pipe.WriteInt(0);
						else
							pipe.WriteInt(1);

						if (response == null || response.RequirePassword == false)
							pipe.WriteInt(0);
						else
							pipe.WriteInt(1);

						// Send back login type, or normal login (type=0) if null
						if (response == null)
							pipe.WriteInt(0);
						else
							pipe.WriteInt((int)response.LoginType);

						if (response == null || response.VerifyCredential == false)
							pipe.WriteInt(0);
						else
							pipe.WriteInt(1);

						// Each optional string is sent as a flag: 1 followed by the string when
						// present and at most MAX_STRING_LEN characters, otherwise just 0.
						if (response == null || response.Message == null || response.Message.Length > MAX_STRING_LEN)
							pipe.WriteInt(0);
						else
						{
							pipe.WriteInt(1);
							pipe.WriteString(response.Message);
						}

						if (response == null || response.LicenseMessage == null || response.LicenseMessage.Length > MAX_STRING_LEN)
							pipe.WriteInt(0);
						else
						{
							pipe.WriteInt(1);
							pipe.WriteString(response.LicenseMessage);
						}
					}
					else if (request == DRAROTIXRequest.FindCredentials)
					{
						// Read management data and parameters
						int sessionID = pipe.ReadInt();
						String pin = pipe.ReadString();
						// Any nonzero value is passed to the handler as true.
						int bg = pipe.ReadInt();
						UsageScenario usage = (UsageScenario)pipe.ReadInt();

						FindCredentialsResponse response = null;
						if (OnFindCredentials != null)
							response = OnFindCredentials(sessionID, pin, bg != 0, usage);

						// Send back response
						if (response == null || response.Credentials == null || response.Credentials.Count == 0)
							pipe.WriteInt(0);
						else
						{
							// Count is followed by one record per credential: two flags, the
							// display name, user name, domain and password as strings, then three
							// 16-byte GUIDs in Guid.ToByteArray layout. None of these strings may
							// be null.
							pipe.WriteInt(response.Credentials.Count);
							foreach (FindCredentialsResponseCredential credential in response.Credentials)
							{
								pipe.WriteInt(credential.RequirePassword ? 1 : 0);
								pipe.WriteInt(credential.PINExpired ? 1 : 0);

                                pipe.WriteString(credential.DisplayName);

                                pipe.WriteString(credential.Credential.UserName);
								pipe.WriteString(credential.Credential.Domain);
								pipe.WriteString(credential.Credential.Password);
								pipe.Write(credential.CredentialID.ToByteArray(), 0, 16);
								pipe.Write(credential.DeviceID.ToByteArray(), 0, 16);
								pipe.Write(credential.UserID.ToByteArray(), 0, 16);
							}
						}

						// Super user
						if (response != null && response.SuperUser)
							pipe.WriteInt(1);
						else
							pipe.WriteInt(0);

						// After the SuperUser flag, Message and Help follow in the same
						// flag-then-string form; unlike the update replies, an empty string is
						// still sent with flag 1.
						if (response == null || response.Message == null || response.Message.Length > MAX_STRING_LEN)
							pipe.WriteInt(0);
						else
						{
							pipe.WriteInt(1);
							pipe.WriteString(response.Message);
						}

						if (response == null || response.Help == null || response.Help.Length > MAX_STRING_LEN)
							pipe.WriteInt(0);
						else
						{
							pipe.WriteInt(1);
							pipe.WriteString(response.Help);
						}
					}
					else if (request == DRAROTIXRequest.ConnectCredential)
					{
						int sessionID = pipe.ReadInt();

						// Read Credential ID
						byte[] guidBytes = new byte[16];
						byte[] deviceGuidBytes = new byte[16];
						byte[] userGuidBytes = new byte[16];
						// The three GUIDs are read raw in the same 16-byte layout that the
						// credential records send out.
						pipe.Read(guidBytes, 0, 16);
						pipe.Read(deviceGuidBytes, 0, 16);
						pipe.Read(userGuidBytes, 0, 16);

						// With no handler assigned, the client receives 0.
						bool success = (OnConnectCredential == null) ? false : OnConnectCredential(sessionID, new Guid(guidBytes), new Guid(deviceGuidBytes), new Guid(userGuidBytes));

						// Respond with success
						pipe.WriteInt(success ? 1 : 0);
					}
					else if (request == DRAROTIXRequest.Debug)
					{
						// Read message
						String message = pipe.ReadString();

						// Debug is one-way: nothing is written back.
						if (OnDebug != null)
							OnDebug(message);
					}
					else if (request == DRAROTIXRequest.UpdateCredential)
					{
						// Read parameters
						int sessionID = pipe.ReadInt();

						byte[] credGuidBytes = new byte[16];
						pipe.Read(credGuidBytes, 0, 16);
						String username = pipe.ReadString();
						String domain = pipe.ReadString();
						String password = pipe.ReadString();

						// With no handler assigned, the null-conditional call yields null, which
						// selects the default reply below.
						UpdateCredentialResponse response = OnUpdateCredential?.Invoke(sessionID, new Guid(credGuidBytes), new NetworkCredential { UserName = username, Domain = domain, Password = password });

						// Respond with parameters
						if (response == null)
						{
							// success, message
							pipe.WriteInt(0);
							// The default reply keeps the same two-field shape as a real one:
							// success 0, then message flag 0.
							pipe.WriteInt(0);
						}
						else
						{
							pipe.WriteInt(response.Success ? 1 : 0);
							// An empty message is treated like a missing one here, so only
							// non-empty text is sent.
							if (String.IsNullOrEmpty(response.Message) || response.Message.Length > MAX_STRING_LEN)
								pipe.WriteInt(0);
							else
							{
								pipe.WriteInt(1);
								pipe.WriteString(response.Message);
							}
						}
					}
					else if (request == DRAROTIXRequest.UpdatePIN)
					{
						// Read parameters
						int sessionID = pipe.ReadInt();

						byte[] deviceGuidBytes = new byte[16];
						pipe.Read(deviceGuidBytes, 0, 16);
						String prevPIN = pipe.ReadString();
						String newPIN = pipe.ReadString();

						// Same reply shape as UpdateCredential: a success flag, then an optional
						// message.
						UpdateCredentialResponse response = OnUpdatePIN?.Invoke(sessionID, new Guid(deviceGuidBytes), prevPIN, newPIN);

						// Respond with parameters
						if (response == null)
						{
							// success, message
							pipe.WriteInt(0);
							pipe.WriteInt(0);
						}
						else
						{
							pipe.WriteInt(response.Success ? 1 : 0);
							if (String.IsNullOrEmpty(response.Message) || response.Message.Length > MAX_STRING_LEN)
								pipe.WriteInt(0);
							else
							{
								pipe.WriteInt(1);
								pipe.WriteString(response.Message);
							}
						}
					}
					else if (request == DRAROTIXRequest.GetStatus)
					{
						// Read sessionID
						int sessionID = pipe.ReadInt();

						// Notify client
						StatusResponse response = OnGetStatus?.Invoke(sessionID);

						// Create response
						if (response == null)
						{
							// With no handler or a null status, all four fields are 0.
							pipe.WriteInt(0);
							pipe.WriteInt(0);
							pipe.WriteInt(0);
							pipe.WriteInt(0);
						}
						else
						{
							pipe.WriteInt(response.Show);
							pipe.WriteInt(response.BLE);
							pipe.WriteInt(response.FP);
							pipe.WriteInt(response.Server);
						}
					}
					else if (request == DRAROTIXRequest.DisconnectUser)
					{
						// Read session ID
						int sessionID = pipe.ReadInt();

						// Notify client
						bool? success = OnDisconnectUser?.Invoke(sessionID);
						// Null means no handler is assigned; both null and false send 0.
						if (success != null && (bool)success)
							pipe.WriteInt(1);
						else
							pipe.WriteInt(0);
					}
					else if (request == DRAROTIXRequest.SendOTP)
					{
						// Read parameters
						int sessionID = pipe.ReadInt();
						// Field order is session, method, then email.
						AlternateMethod method = (AlternateMethod)pipe.ReadInt();
						String email = pipe.ReadString();

						UpdateCredentialResponse response = null;
						if (OnSendOTP != null)
							response = OnSendOTP(sessionID, method, email);

						// Respond with parameters
						if (response == null)
						{
							// success, message
							pipe.WriteInt(0);
							pipe.WriteInt(0);
						}
						else
						{
							pipe.WriteInt(response.Success ? 1 : 0);
							if (String.IsNullOrEmpty(response.Message) || response.Message.Length > MAX_STRING_LEN)
								pipe.WriteInt(0);
							else
							{
								pipe.WriteInt(1);
								pipe.WriteString(response.Message);
							}
						}
					}
					else if (request == DRAROTIXRequest.ValidateOTP)
					{
						// Read management data and parameters
						int sessionID = pipe.ReadInt();
						// Unlike FindCredentials, the usage value comes before the string
						// argument, so clients must send the fields in this order.
						UsageScenario usage = (UsageScenario)pipe.ReadInt();
						String code = pipe.ReadString();

						FindCredentialsResponse response = null;
						if (OnValidateOTP != null)
							response = OnValidateOTP(sessionID, code, usage);

						// Send back response
						if (response == null || response.Credentials == null || response.Credentials.Count == 0)
							pipe.WriteInt(0);
						else
						{
							// Uses the same record layout and trailing fields as FindCredentials,
							// so one client parser can read both replies.
							pipe.WriteInt(response.Credentials.Count);
							foreach (FindCredentialsResponseCredential credential in response.Credentials)
							{
								pipe.WriteInt(credential.RequirePassword ? 1 : 0);
								pipe.WriteInt(credential.PINExpired ? 1 : 0);

								pipe.WriteString(credential.DisplayName);

								pipe.WriteString(credential.Credential.UserName);
								pipe.WriteString(credential.Credential.Domain);
								pipe.WriteString(credential.Credential.Password);
								pipe.Write(credential.CredentialID.ToByteArray(), 0, 16);
								pipe.Write(credential.DeviceID.ToByteArray(), 0, 16);
								pipe.Write(credential.UserID.ToByteArray(), 0, 16);
							}
						}

						// Super user
						if (response != null && response.SuperUser)
							pipe.WriteInt(1);
						else
							pipe.WriteInt(0);

						if (response == null || response.Message == null || response.Message.Length > MAX_STRING_LEN)
							pipe.WriteInt(0);
						else
						{
							pipe.WriteInt(1);
							pipe.WriteString(response.Message);
						}

						if (response == null || response.Help == null || response.Help.Length > MAX_STRING_LEN)
							pipe.WriteInt(0);
						else
						{
							pipe.WriteInt(1);
							pipe.WriteString(response.Help);
						}
					}
				}
				catch (ThreadInterruptedException)
				{
					// Leaves the loop; finally still runs first and disposes the pipe unless it is
					// being kept.
					break;
				}
				catch (System.IO.IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
					// Logged, then the loop goes on to the next connection.
					Log.Error("DRAROTIX Unauthorized access");
				}
				catch (Exception e)
				{
					Log.Error(e, "Error in DRAROTIX.Windows.Run()");
				}
				finally
				{
					// Records whether the current pipe instance is reused for the next client or
					// replaced.
					bool kept = false;
					try
					{
						// Mono keeps its one instance for the next client, which would be dropped if it
						// connected while a new instance is made (unless Stop closed it meanwhile)
						if (pipe != null && pipe.IsConnected && Type.GetType("Mono.Runtime") != null)
						{
							// Disconnect frees the single instance for the next client without
							// closing it; any error here falls through to disposal.
							pipe.Disconnect();
							kept = true;
						}
					}
					catch (Exception)
					{
					}
					if (!kept)
					{
						// Disposing and nulling the pipe makes the next pass build a fresh
						// instance.
						if (pipe != null)
							pipe.Dispose();
						pipe = null;
					}
				}
			}
		}
	}
}
