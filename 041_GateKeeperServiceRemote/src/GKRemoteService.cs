using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GateKeeper.API;
using GateKeeper.Common;
using GateKeeper.Service.Remote.Native;
using Serilog;

namespace GateKeeper.Service.Remote
{
    /// <summary>
    /// The remote service of a Remote Desktop host: it follows the active sessions, shakes hands
    /// with the service on each session's client machine, and serves the local HTTP API whose
    /// calls it relays there.
    /// </summary>
    class GKRemoteService : GKServiceBase
    {
        private static readonly string LOG_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper");

        public static GKRemoteService Instance { get; private set; }

        /// <summary>
        /// The client machine's address for every session (setting ClientIP), in place of the one
        /// that Remote Desktop reports; null when not set.
        /// </summary>
        public IPAddress ClientIPFromAppSettings { get; private set; }

        public readonly FixedQueue<UserSessionEvent> userSessionEvents = new FixedQueue<UserSessionEvent>(Constants.MAX_USER_SESSION_EVENTS);

        // The followed sessions by their session token
        private readonly ConcurrentDictionary<Guid, NativeSessionInfo> sessions = new ConcurrentDictionary<Guid, NativeSessionInfo>();
        private readonly HTTPServer httpServer = new HTTPServer();
        private CancellationTokenSource pollCancel;
        private Task pollTask;

        public GKRemoteService()
        {
            ServiceName = "GateKeeperRemote";
            Instance = this;
        }

        protected override void OnStart(string[] args)
        {
            Directory.CreateDirectory(LOG_FOLDER);
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(LOG_FOLDER, "gkremoteservice.txt"), fileSizeLimitBytes: 8388608L, rollOnFileSizeLimit: true, retainedFileCountLimit: 4)
                .CreateLogger();
            string clientIP = ConfigurationManager.AppSettings["ClientIP"];
            ClientIPFromAppSettings = String.IsNullOrEmpty(clientIP) ? null : IPAddress.Parse(clientIP);
            Log.Information($"GateKeeper remote service starting (client address {ClientIPFromAppSettings?.ToString() ?? "from the sessions"})");

            pollCancel = new CancellationTokenSource();
            var token = pollCancel.Token;
            pollTask = Task.Factory.StartNew(() => PollSessions(token), TaskCreationOptions.LongRunning);
            httpServer.Start();
        }

        protected override void OnStop()
        {
            Log.Information("GateKeeper remote service stopping");
            pollCancel?.Cancel();
            pollTask?.Wait();
            httpServer.Stop();
            sessions.Clear();
            Log.CloseAndFlush();
        }

        /// <summary>
        /// Follows the active sessions: a new one is added and shakes hands with its client's
        /// service, again every HANDSHAKE_INTERVAL (the client's service forgets a session token
        /// within the hour, and answers which user is there); an ended one is dropped.
        /// </summary>
        private void PollSessions(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var active = WindowsNative.EnumerateActiveSessions().ToList();
                    foreach (var ended in sessions.Where(s => !active.Any(a => a.IsSameSession(s.Value))).ToList())
                    {
                        sessions.TryRemove(ended.Key, out _);
                        userSessionEvents.Push(new UserSessionEvent { Time = DateTime.Now, Type = UserSessionEventType.Disconnected });
                        Log.Information($"Session ended: {ended.Value}");
                    }
                    foreach (var session in active)
                    {
                        var info = sessions.Values.FirstOrDefault(s => s.IsSameSession(session));
                        if (info == null)
                        {
                            info = new NativeSessionInfo(session) { SessionToken = Guid.NewGuid() };
                            sessions[info.SessionToken] = info;
                            userSessionEvents.Push(new UserSessionEvent { Time = DateTime.Now, Type = UserSessionEventType.Connected });
                            Log.Information($"Session started: {info}");
                            LaunchApplications.LaunchAppDock((uint)info.SessionID);
                        }
                        if (DateTime.Now - info.LastHandshake > TimeSpan.FromMilliseconds(Constants.HANDSHAKE_INTERVAL))
                        {
                            Handshake(info);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error following the sessions");
                }
                token.WaitHandle.WaitOne(Constants.SESSION_POLL_INTERVAL);
            }
        }

        private static void Handshake(NativeSessionInfo info)
        {
            info.LastHandshake = DateTime.Now;
            try
            {
                var handshake = ClientAPI.Handshake(info.ClientAddress, info.SessionToken);
                if (handshake == null)
                {
                    throw new Exception("refused");
                }
                info.DisconnectSession = handshake.DisconnectSession;
                Log.Information($"Handshake with {info.ClientAddress} for session {info.SessionID}: user {handshake.HasUser}");
            }
            catch (Exception ex)
            {
                Log.Warning($"Handshake with {info.ClientAddress} for session {info.SessionID} failed: {ex.GetBaseException().Message}");
            }
        }

        public NativeSessionInfo GetSessionInfo(int sessionId)
        {
            return FindSession(sessionId).Value;
        }

        /// <summary>
        /// The session of a session token, or of a user token that its client's service gave.
        /// </summary>
        public NativeSessionInfo GetSessionInfo(Guid token)
        {
            if (sessions.TryGetValue(token, out var info))
            {
                return info;
            }
            return token == Guid.Empty ? null : sessions.Values.FirstOrDefault(s => s.UserToken == token);
        }

        public bool SessionActive(int sessionId)
        {
            return sessions.Values.Any(s => s.SessionID == sessionId);
        }

        /// <summary>
        /// The session token and session of a session id (and user name); empty when none.
        /// </summary>
        public KeyValuePair<Guid, NativeSessionInfo> FindSession(int sessionId, string username = null)
        {
            return sessions.FirstOrDefault(s => s.Value.SessionID == sessionId &&
                (username == null || String.Equals(s.Value.Username, username, StringComparison.OrdinalIgnoreCase)));
        }

        public IEnumerable<NativeSessionInfo> GetSessions()
        {
            return sessions.Values.ToList();
        }
    }
}
