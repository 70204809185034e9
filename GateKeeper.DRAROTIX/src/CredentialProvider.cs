using GateKeeper.Common;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace GateKeeper.DRAROTIX
{
	public delegate PingResponse PingHandler();
	public delegate LoginResponse LoginHandler(string pin);
	public delegate void UpdatePasswordHandler(Guid id, string pin, string password);
	public delegate void UsageHandler(UsageScenario usage);

	/// <summary>
	/// Where the credential provider is shown, as it reports it.
	/// </summary>
	public enum UsageScenario
	{
		kInactiveSession = 0,
		kInteractiveSession,
		kRestrictedInteractiveSession,
		kCredUISession,
		kRDP
	};

	public class PingResponse
	{
		public bool Show { get; set; }
		public string Message { get; set; }
	};

	/// <summary>
	/// The pipe server that the native credential provider calls: one request a connection, an
	/// int32 request code, int32 values, strings as an int32 char count and UTF-16LE, GUIDs as 16
	/// raw bytes (the framing and request numbers of 014's Manager, its newer form).
	/// </summary>
	public class CredentialProvider : IDisposable
	{
		public PingHandler OnPing { get; set; }
		public LoginHandler OnLogin { get; set; }
		public UpdatePasswordHandler OnUpdatePassword { get; set; }
		public UsageHandler OnSetUsage { get; set; }

		public event EventHandler<Exception> Error;

		public const string NAMED_PIPE_NAME = "gknamedpipe";
		private const int MAX_STRING_LEN = 1023;

		enum Request
		{
			Ping = 0,
			Login = 1,
			Usage = 4,
			UpdatePassword = 5
		};

		private Thread pipeThread;
		private volatile bool stopping;

		public bool IsStarted { get { return pipeThread != null; } }

		public void Dispose()
		{
			Stop();
		}

		public void Start()
		{
			lock (this)
			{
				if (IsStarted)
					return;
				stopping = false;
				pipeThread = new Thread(Run) { IsBackground = true };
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
					stopping = true;
					// A handler (the service's ping) may stop the provider: the pipe then ends
					// after its reply.
					if (Thread.CurrentThread == pipeThread)
					{
						pipeThread = null;
						return;
					}
					// A connection wakes the waiting pipe, which then sees the flag and ends.
					using (var stream = new NamedPipeClientStream(NAMED_PIPE_NAME))
						stream.Connect(10000);
					pipeThread.Join();
					pipeThread = null;
				}
			}
			catch (Exception e)
			{
				Error?.Invoke(this, e);
			}
		}

		private void Run()
		{
			NamedPipeServerStream pipe = null;
			while (!stopping && pipeThread == Thread.CurrentThread)
			{
				try
				{
					pipe = pipe ?? CreatePipe();
					pipe.WaitForConnection();
					if (stopping)
						break;
					// The next instance waits before this one closes, so a caller that comes
					// meanwhile is taken (on Mono it would be dropped with the closing socket).
					using (var served = pipe)
					{
						pipe = CreatePipe();
						Serve(served);
					}
				}
				catch (Exception e)
				{
					Error?.Invoke(this, e);
				}
			}
			pipe?.Dispose();
		}

		private static NamedPipeServerStream CreatePipe()
		{
			// Mono's pipes are Unix sockets: byte mode, and no ACL.
			if (Type.GetType("Mono.Runtime") != null)
				return new NamedPipeServerStream(NAMED_PIPE_NAME, PipeDirection.InOut, 2, PipeTransmissionMode.Byte);

			PipeSecurity pipeSecurity = new PipeSecurity();
			pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
				PipeAccessRights.ReadWrite, AccessControlType.Allow));
			return new NamedPipeServerStream(NAMED_PIPE_NAME, PipeDirection.InOut, 2, PipeTransmissionMode.Message, PipeOptions.None, 4096, 4096, pipeSecurity);
		}

		private void Serve(Stream pipe)
		{
			switch ((Request)ReadInt(pipe))
			{
				case Request.Ping:
				{
					PingResponse response = OnPing?.Invoke();
					WriteInt(pipe, response != null && response.Show ? 1 : 0);
					WriteMessage(pipe, response?.Message);
					break;
				}
				case Request.Login:
				{
					LoginResponse response = OnLogin?.Invoke(ReadString(pipe));
					if (response?.Credential == null)
						WriteInt(pipe, 0);
					else
					{
						WriteInt(pipe, 1);
						WriteString(pipe, response.Credential.UserName);
						WriteString(pipe, response.Credential.Domain);
						WriteString(pipe, response.Credential.Password);
						pipe.Write(response.ID.ToByteArray(), 0, 16);
					}
					WriteMessage(pipe, response?.Message);
					break;
				}
				case Request.Usage:
					OnSetUsage?.Invoke((UsageScenario)ReadInt(pipe));
					break;
				case Request.UpdatePassword:
				{
					var id = new Guid(ReadBytes(pipe, 16));
					string pin = ReadString(pipe);
					OnUpdatePassword?.Invoke(id, pin, ReadString(pipe));
					break;
				}
			}
			pipe.Flush();
		}

		private static byte[] ReadBytes(Stream pipe, int count)
		{
			var buff = new byte[count];
			for (int read = 0, n; read < count; read += n)
				if ((n = pipe.Read(buff, read, count - read)) <= 0)
					throw new EndOfStreamException();
			return buff;
		}

		private static int ReadInt(Stream pipe)
		{
			return BitConverter.ToInt32(ReadBytes(pipe, 4), 0);
		}

		private static string ReadString(Stream pipe)
		{
			int length = ReadInt(pipe);
			return length <= 0 ? "" : Encoding.Unicode.GetString(ReadBytes(pipe, length * 2));
		}

		private static void WriteInt(Stream pipe, int i)
		{
			pipe.Write(BitConverter.GetBytes(i), 0, 4);
		}

		private static void WriteString(Stream pipe, string s)
		{
			s = s ?? "";
			WriteInt(pipe, s.Length);
			var buff = Encoding.Unicode.GetBytes(s);
			pipe.Write(buff, 0, buff.Length);
		}

		/// <summary>
		/// A flag, then the message when there is one that fits.
		/// </summary>
		private static void WriteMessage(Stream pipe, string message)
		{
			if (message == null || message.Length > MAX_STRING_LEN)
				WriteInt(pipe, 0);
			else
			{
				WriteInt(pipe, 1);
				WriteString(pipe, message);
			}
		}
	}
}
