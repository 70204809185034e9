/*
 * Runs a TCP server with two listeners: a handshake port where clients identify themselves by
 * machine name and may register a session GUID, and an API port where clients send serialized
 * requests that are passed to the context's RemoteRequestManager and answered with a serialized
 * response. A background monitor started by Start rereads registry settings every 30 seconds,
 * opens or closes both listeners as remote access is switched on or off, and drops session tokens
 * older than 60 minutes. Both ports use the same framing: Send writes a 4-byte length followed by
 * UTF-8 JSON, and Receive reads it back. Session tokens recorded by the handshake loop are the
 * ones the API loop checks, so a v2 client must complete a handshake before calling the API. The
 * config fields are volatile and replaced whole, so the monitor and both accept loops read them
 * without locks.
 */
using GateKeeper.API;
using GateKeeper.Common;
using GateKeeper.Common.RemoteDto;
using GateKeeper.Registry;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using GateKeeper.Core.Remote;

/*
Client -> Server

Client Token Port (17234)
-------------------------
Handshake (v2):
 Value: JSON {"MachineName": "HOSTNAME", "Version": 2, "SessionToken": "GUID"}
 Response: HandshakeDto JSON
Handshake (v1, deprecated):
 Value: computer name, Response: HandshakeDto JSON (includes user token)


Client API Port (17233)
---------------------
 Value: ExecuteAPIDto JSON (SessionToken from v2 handshake required when v2 is enforced)
 Response: CustomHttpResponseMessage JSON

CustomHttpResponseMessage:
ReasonPhrase: from response.ReasonPhrase
StatusCode: from response.StatusCode
HttpStringContent: from response.Content.ReadAsStringAsync()

 */

namespace GateKeeper.Core
{
    public class RemoteServer
    {
        /// <summary>
        /// Port for framed ExecuteAPIDto requests, bound on all interfaces by StartListeners
        /// together with the handshake port.
        /// </summary>
        private const int API_PORT = 17233;
        private const int TOKEN_PORT = 17234;
        /// <summary>
        /// The monitor waits this many one-second steps between reloads, so cancellation is noticed
        /// within about a second rather than after the full interval.
        /// </summary>
        private const int CONFIG_RELOAD_SECONDS = 30;
        /// <summary>
        /// Age limit measured from LastSeen, which is set only when a handshake stores or
        /// overwrites an entry; API calls do not refresh it, so a token lapses 60 minutes after its
        /// latest handshake.
        /// </summary>
        private const int SESSION_TOKEN_EXPIRY_MINUTES = 60;

        /// <summary>
        /// Records who registered a session token: GetSessionTokenInfo returns MachineName and
        /// RemoteIP, and LastSeen drives expiry in both IsValidSessionToken and
        /// CleanupStaleHandshakes.
        /// </summary>
        private class SessionTokenEntry
        {
            public string MachineName { get; set; }
            public IPAddress RemoteIP { get; set; }
            public DateTime LastSeen { get; set; }
        }

        /// <summary>
        /// Created in StartListeners and set back to null when stopped; a blocked AcceptTcpClient
        /// throws once its listener is stopped, which the accept loops treat as the signal to exit.
        /// </summary>
        TcpListener apiListener;
        TcpListener tokenListener;
        /// <summary>
        /// Owned by Start and Stop; its token ends the monitor and both accept loops.
        /// </summary>
        private CancellationTokenSource _cts;

        private readonly IAppContext _context;
        private RemoteRequestManager RemoteRequestManager => _context.RemoteRequestManager;
        /// <summary>
        /// Read anew on every handshake, so HasUser and the v1 Token reflect whoever is connected
        /// at that moment.
        /// </summary>
        private ConnectedUser CurrentUser => _context.CurrentUser;

        // Config — loaded from registry every CONFIG_RELOAD_SECONDS
        private volatile bool _requireV2;
        /// <summary>
        /// Also checked right after each accept, so a connection arriving after remote access is
        /// turned off but before the monitor stops the listeners is closed at once.
        /// </summary>
        private volatile bool _isRemoteEnabled;
        /// <summary>
        /// Null means no host filtering: IsAllowedHost then admits any name and address.
        /// </summary>
        private volatile HashSet<string> _allowedHosts;
        /// <summary>
        /// Written by StartListeners and StopListeners and read by the monitor to decide which of
        /// the two to call.
        /// </summary>
        private volatile bool _listenersRunning;

        // Session tokens sent by clients in the v2 handshake
        private readonly ConcurrentDictionary<Guid, SessionTokenEntry> _activeHandshakes = new ConcurrentDictionary<Guid, SessionTokenEntry>();

        public RemoteServer(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Config is loaded synchronously here so the log line below reports the current enabled
        /// state; the monitor loads it again on its first pass.
        /// </summary>
        public void Start()
        {
            // A fresh source on every Start, so a Start after Stop gets an uncancelled token.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            LoadConfig();

            // Config monitor — loads config immediately, then reloads every 30s,
            // starts/stops listeners as config changes
            SafeTask.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        LoadConfig();

                        // StartListeners clears _listenersRunning when it fails, so a port that
                        // cannot be bound is retried on the next pass 30 seconds later.
                        if (_isRemoteEnabled && !_listenersRunning)
                        {
                            StartListeners(token);
                        }
                        else if (!_isRemoteEnabled && _listenersRunning)
                        {
                            StopListeners();
                        }

                        // Clean up expired session tokens
                        CleanupStaleHandshakes();
                    }
                    catch (Exception ex)
                    {
                        // Any exception is logged and the loop carries on, so one failing pass
                        // does not end monitoring.
                        LogHelper.Error(ex, "Error in RemoteServer config monitor");
                    }

                    // Wait 30 seconds in 1-second increments for responsive cancellation
                    for (int i = 0; i < CONFIG_RELOAD_SECONDS && !token.IsCancellationRequested; i++)
                        Thread.Sleep(1000);
                }
            }, "RemoteServerConfigMonitor", token);

            LogHelper.Info($"Remote server initialized (enabled: {_isRemoteEnabled})");
        }

        public void Stop()
        {
            // Cancelling before stopping the listeners means the accept loops see a cancelled
            // token when AcceptTcpClient throws, and break instead of logging an error.
            _cts?.Cancel();
            StopListeners();

            // Nulled after disposal so a second Stop finds nothing to cancel or dispose.
            _cts?.Dispose();
            _cts = null;

            LogHelper.Info("Remote server stopped");
        }

        /// <summary>
        /// The fields are assigned before the tasks start because both loops read apiListener and
        /// tokenListener directly. If either port fails to bind, both listeners are stopped and
        /// cleared in the catch, so neither port stays open on its own.
        /// </summary>
        private void StartListeners(CancellationToken token)
        {
            try
            {
                apiListener = new TcpListener(IPAddress.Any, API_PORT);
                tokenListener = new TcpListener(IPAddress.Any, TOKEN_PORT);
                apiListener.Start();
                tokenListener.Start();
                // Set before the loops start so the monitor does not try to start a second pair.
                _listenersRunning = true;

                StartApiListenerTask(token);
                StartTokenListenerTask(token);

                LogHelper.Info("Remote server listeners started");
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "Error starting remote server listeners");
                apiListener?.Stop();
                tokenListener?.Stop();
                apiListener = null;
                tokenListener = null;
                _listenersRunning = false;
            }
        }

        /// <summary>
        /// The guard makes repeated calls harmless, for example from both the monitor and Stop.
        /// </summary>
        private void StopListeners()
        {
            if (!_listenersRunning) return;

            apiListener?.Stop();
            tokenListener?.Stop();
            apiListener = null;
            tokenListener = null;
            _listenersRunning = false;

            LogHelper.Info("Remote server listeners stopped");
        }

        /// <summary>
        /// Serves one connection at a time: accept, read one frame, run checks, reply once, close.
        /// Checks run in this order: enabled, parsable DTO, allowed host, token present when v2 is
        /// required, token valid. Only an invalid token earns a reply; other rejections simply
        /// close. The 100 ms pause in finally caps this loop at roughly ten connections per second.
        /// </summary>
        private void StartApiListenerTask(CancellationToken ct)
        {
            SafeTask.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    TcpClient client = null;
                    try
                    {
                        // Blocks until a client connects or the listener is stopped.
                        client = apiListener.AcceptTcpClient();
                        
                        // Check if remote is still enabled (may have changed since listener started)
                        if (!_isRemoteEnabled)
                        {
                            client.Close();
                            continue;
                        }

                        // This address is what HostNameMatchesAddress compares against the DNS
                        // results for the claimed computer name.
                        var remoteIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                        var networkStream = client.GetStream();

                        // Receive throws on a bad length or an early close; the general catch
                        // below logs it and the connection is closed in finally.
                        var data = Receive(networkStream);
                        var executeApiDto = JsonConvert.DeserializeObject<ExecuteAPIDto>(data);

                        // Validate parsed DTO; treat missing data as a failed request rather than crashing the listener.
                        if (executeApiDto == null || string.IsNullOrEmpty(executeApiDto.ControllerName))
                        {
                            LogHelper.Warn($"Received invalid API request from {remoteIP} — unable to parse JSON");
                            client.Close();
                            continue;
                        }

                        if (!IsAllowedHost(executeApiDto.ComputerName, remoteIP))
                        {
                            client.Close();
                            continue;
                        }

                        // Reject requests without Session Token when RequireV2 is enabled
                        if (_requireV2 && executeApiDto.SessionToken == Guid.Empty)
                        {
                            client.Close();
                            continue;
                        }

                        // Validate session token
                        if (executeApiDto.SessionToken != Guid.Empty)
                        {
                            // A token is verified whenever one is sent, even if v2 is not
                            // required; a request with an empty token gets this far only when
                            // _requireV2 is false.
                            if (!IsValidSessionToken(executeApiDto.SessionToken))
                            {
                                LogHelper.Warn($"RemoteServer: Invalid session token from {executeApiDto.ComputerName} ({remoteIP})");
                                // This rejection sends an Unauthorized status before closing, so
                                // the client gets a reason instead of a bare disconnect.
                                Send(networkStream, JsonConvert.SerializeObject(new CustomHttpResponseMessage
                                {
                                    StatusCode = HttpStatusCode.Unauthorized,
                                    ReasonPhrase = "Invalid session token",
                                    IsSuccessStatusCode = false,
                                    HttpStringContent = ""
                                }));
                                client.Close();
                                continue;
                            }
                        }

                        // The manager's HttpResponseMessage is flattened into
                        // CustomHttpResponseMessage so it can travel as JSON, with the body read
                        // out as a string.
                        HttpResponseMessage response = await RemoteRequestManager.HandleRequest(executeApiDto);

                        CustomHttpResponseMessage responseProxy = new CustomHttpResponseMessage
                        {
                            ReasonPhrase = response.ReasonPhrase,
                            StatusCode = response.StatusCode,
                            IsSuccessStatusCode = response.IsSuccessStatusCode,
                            HttpStringContent = await response.Content.ReadAsStringAsync()
                        };

                        // One response frame per connection; finally then closes the client.
                        Send(networkStream, JsonConvert.SerializeObject(responseProxy));

                    }
                    catch (SocketException ex)
                    {
                        // Interrupted is what a blocked accept reports when its listener is
                        // stopped; in that case, or after cancellation, the loop exits, otherwise
                        // it logs and waits for the next client.
                        if (ex.SocketErrorCode == SocketError.Interrupted || ct.IsCancellationRequested)
                            break;
                        LogHelper.Error("Error handling api request: " + ex.Message);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Raised when a stopped listener or closed stream is used, which also ends
                        // the loop.
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (ct.IsCancellationRequested) break;
                        LogHelper.Error("Error handling api request: " + ex.Message);
                    }
                    finally
                    {
                        // Runs on every path, including each continue, so every accepted client is
                        // closed and every connection is followed by the pause.
                        Thread.Sleep(100);
                        client?.Close();
                    }
                }
            }, "RemoteServer");
        }

        /// <summary>
        /// Same accept, reply and close structure as the API loop, but it accepts either a v2 JSON
        /// handshake or a v1 message that is just the computer name.
        /// </summary>
        private void StartTokenListenerTask(CancellationToken ct)
        {
            SafeTask.Run(() =>
            {
                while (!ct.IsCancellationRequested)
                {
                    TcpClient client = null;
                    try
                    {
                        client = tokenListener.AcceptTcpClient();

                        // Check if remote is still enabled (may have changed since listener started)
                        if (!_isRemoteEnabled)
                        {
                            client.Close();
                            continue;
                        }

                        IPAddress remoteIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address;

                        NetworkStream networkStream = client.GetStream();

                        // Read the complete message from the buffer
                        string messageData = Receive(networkStream);
                        if (string.IsNullOrEmpty(messageData))
                        {
                            client.Close();
                            continue;
                        }

                        // Try to parse as v2 JSON handshake request; MachineName is required
                        // since it's our identity check. Version int may be missing from older
                        // clients that sent a malformed v2 attempt.
                        RemoteHandshakeRequest handshakeRequest = null;
                        bool isV2Request = false;
                        try
                        {
                            handshakeRequest = JsonConvert.DeserializeObject<RemoteHandshakeRequest>(messageData);
                            // For example {"MachineName":"PC1","Version":2} is v2, while Version
                            // 1, or Version 2 without MachineName, is not; such JSON falls through
                            // to the v1 branch, where the whole JSON text is used as the computer
                            // name.
                            isV2Request = handshakeRequest?.Version >= 2 &&
                                          !string.IsNullOrEmpty(handshakeRequest?.MachineName);
                        }
                        catch (JsonException)
                        {
                            // Not valid JSON, treat as v1 request
                        }

                        // Reject v1 requests when RequireV2 is enabled, but keep the listener
                        // running so v2 clients can still connect. Close current client.
                        if (!isV2Request && _requireV2)
                        {
                            // v1 requests are dropped without a reply when v2 is required.
                            client.Close();
                            continue;
                        }

                        HandshakeDto returnInstance;
                        if (isV2Request)
                        {
                            // Host name check
                            if (!IsAllowedHost(handshakeRequest.MachineName, remoteIP))
                            {
                                client.Close();
                                continue;
                            }

                            // Store session token for API validation
                            if (handshakeRequest.SessionToken != Guid.Empty)
                            {
                                // The indexer overwrites any entry with the same GUID and resets
                                // LastSeen, which is how a repeated handshake extends a token's
                                // life. A v2 handshake with an empty token still gets a reply but
                                // registers nothing, so its API calls are rejected while
                                // _requireV2 is set.
                                _activeHandshakes[handshakeRequest.SessionToken] = new SessionTokenEntry
                                {
                                    MachineName = handshakeRequest.MachineName,
                                    RemoteIP = remoteIP,
                                    LastSeen = DateTime.UtcNow
                                };
                            }

                            // v2 handshake response
                            var connectedUser = CurrentUser;
                            // Unlike the v1 reply, Token is not filled in; the v2 client uses its
                            // own session GUID on the API port.
                            returnInstance = new HandshakeDto
                            {
                                SyncTime = DateTime.UtcNow,
                                HasUser = connectedUser != null,
                                DisconnectSession = Manager.Instance.CurrentSettings.RemoteDisconnect
                            };

                            LogHelper.Debug($"v2 handshake from {handshakeRequest.MachineName} ({remoteIP}), " +
                                            $"hasUser: {returnInstance.HasUser}");
                        }
                        else
                        {
                            // Legacy v1 handshake — the message is the computer name string
                            String computerName = messageData;
                            // Check the computer name against the allowed hosts in registry

                            if (!IsAllowedHost(computerName, remoteIP))
                            {
                                client.Close();
                                continue;
                            }

                        // v1 behavior (backward compatible)
                            var connectedUser = CurrentUser;
                            // The v1 reply carries the connected user's token, or Guid.Empty when
                            // nobody is connected.
                            returnInstance = new HandshakeDto
                            {
                                SyncTime = DateTime.UtcNow,
                                Token = connectedUser?.Token ?? Guid.Empty,
                                HasUser = connectedUser != null,
                                DisconnectSession = Manager.Instance.CurrentSettings.RemoteDisconnect
                            };
                        }

                        // The continue still passes through finally, which closes the client and
                        // pauses.
                        Send(networkStream, JsonConvert.SerializeObject(returnInstance));
                        continue;
                    }
                    catch (SocketException ex)
                    {
                        if (ex.SocketErrorCode == SocketError.Interrupted || ct.IsCancellationRequested)
                            break;
                        LogHelper.Error(ex, "Error handling token request");
                    }
                    catch (ObjectDisposedException)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (ct.IsCancellationRequested) break;
                        LogHelper.Error(ex, "Error handling token request");
                    }
                    finally
                    {
                        Thread.Sleep(100);
                        client?.Close();
                    }
                }
            }, "RemoteServer");
        }

        /// <summary>
        /// An empty GUID is never valid. An expired entry is removed on lookup, so it disappears
        /// even before the monitor's cleanup runs. Example: an entry last seen 59 minutes ago
        /// passes; one seen 60 minutes or more ago fails and is removed.
        /// </summary>
        public bool IsValidSessionToken(Guid sessionToken)
        {
            if (sessionToken == Guid.Empty) return false;
            if (_activeHandshakes.TryGetValue(sessionToken, out var entry))
            {
                if ((DateTime.UtcNow - entry.LastSeen).TotalMinutes < SESSION_TOKEN_EXPIRY_MINUTES)
                {
                    return true;
                }
                // Expired
                _activeHandshakes.TryRemove(sessionToken, out _);
                LogHelper.Info($"RemoteServer: Session token expired for {entry.MachineName}");
            }
            return false;
        }

        /// <summary>
        /// Performs no expiry check, so an expired entry not yet removed still returns its machine
        /// name and address.
        /// </summary>
        public (string machineName, IPAddress remoteIP)? GetSessionTokenInfo(Guid sessionToken)
        {
            if (_activeHandshakes.TryGetValue(sessionToken, out var entry))
            {
                return (entry.MachineName, entry.RemoteIP);
            }
            return null;
        }

        /// <summary>
        /// Cutoff is now minus 60 minutes, so an entry last seen 61 minutes ago is older than the
        /// cutoff and removed. ConcurrentDictionary permits removal while enumerating; TryRemove
        /// returns false if IsValidSessionToken already removed the entry, and then nothing is
        /// logged.
        /// </summary>
        private void CleanupStaleHandshakes()
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-SESSION_TOKEN_EXPIRY_MINUTES);
            foreach (var kvp in _activeHandshakes)
            {
                if (kvp.Value.LastSeen < cutoff)
                {
                    if (_activeHandshakes.TryRemove(kvp.Key, out var removed))
                    {
                        LogHelper.Debug($"RemoteServer: Cleaned up stale session token for {removed.MachineName}");
                    }
                }
            }
        }

        /// <summary>
        /// Rules in order: no whitelist admits everything; an empty name is rejected; a name not in
        /// the set is rejected, using whatever comparer the set was built with; finally the name
        /// must resolve to the caller's address.
        /// </summary>
        private bool IsAllowedHost(string computerName, IPAddress remoteIP)
        {
            var allowedHosts = _allowedHosts; // snapshot for thread safety
            if (allowedHosts == null)
                return true;
            if (string.IsNullOrEmpty(computerName))
                return false;
            if (!allowedHosts.Contains(computerName))
                return false;
            // DNS is queried only for names already on the list, so unlisted names cost no lookup.
            if (!HostNameMatchesAddress(computerName, remoteIP))
            {
                LogHelper.Warn($"RemoteServer: Host name {computerName} does not match remote address {remoteIP}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both sides are normalized from IPv4-mapped IPv6 to plain IPv4 before comparing, because
        /// a dual-stack socket can report an IPv4 client in mapped form while DNS returns plain
        /// IPv4, and the two would not be Equal.
        /// </summary>
        private static bool HostNameMatchesAddress(string computerName, IPAddress remoteIP)
        {
            if (remoteIP == null)
                return false;
            var remote = remoteIP.IsIPv4MappedToIPv6 ? remoteIP.MapToIPv4() : remoteIP;
            // A loopback caller passes whatever name it claims.
            if (IPAddress.IsLoopback(remote))
                return true;
            try
            {
                // A match against any one of the resolved addresses is enough.
                return Dns.GetHostAddresses(computerName)
                    .Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a)
                    .Any(a => a.Equals(remote));
            }
            catch (Exception ex)
            {
                // A name that cannot be resolved counts as a mismatch.
                LogHelper.Warn($"RemoteServer: Unable to resolve host name {computerName}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Each setting is read in its own try, so one failing registry read does not block the
        /// others; the fallbacks are disabled, v2 not required and no whitelist.
        /// </summary>
        private void LoadConfig()
        {
            bool wasEnabled = _isRemoteEnabled;

            try
            {
                _isRemoteEnabled = RegistryAccess.IsRemoteListenEnabled();
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error reading RemoteListenEnabled from registry: " + ex.Message);
                _isRemoteEnabled = false;
            }

            try
            {
                // Any stored version above 1 requires v2; 1 or 0 leaves v1 handshakes allowed.
                _requireV2 = RegistryAccess.GetRemoteProtocolVersion() > 1;
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error reading RemoteProtocolVersion: " + ex.Message);
                _requireV2 = false;
            }

            try
            {
                _allowedHosts = RegistryAccess.GetRemoteAllowedHosts();
            }
            catch (Exception ex)
            {
                LogHelper.Error("Error reading RemoteAllowedHosts from registry: " + ex.Message);
                _allowedHosts = null;
            }

            // Only a change of the enabled flag is logged; protocol or whitelist changes alone are
            // applied silently.
            if (wasEnabled != _isRemoteEnabled)
            {
                string whitelist = _allowedHosts != null
                    ? "whitelist: " + string.Join(", ", _allowedHosts)
                    : "whitelist: all";
                LogHelper.Info($"Remote server config changed — enabled: {_isRemoteEnabled}, {whitelist}");
            }
        }

        /// <summary>
        /// Reads one frame: a 4-byte length in BitConverter's machine byte order, matching Send,
        /// then that many UTF-8 bytes. The cap is 10 * 1024 * 1024 = 10,485,760 bytes. Example: the
        /// message {} arrives as length 2 followed by two bytes.
        /// </summary>
        private string Receive(NetworkStream stream)
        {
            // Read message length (4 bytes)
            byte[] lengthBytes = new byte[4];
            stream.Read(lengthBytes, 0, 4);
            int messageLength = BitConverter.ToInt32(lengthBytes, 0);

            // Validate message length to prevent DoS
            if (messageLength <= 0 || messageLength > 10 * 1024 * 1024) // 10MB max
            {
                throw new InvalidOperationException($"Invalid message size: {messageLength}");
            }

            // Read complete message in chunks
            byte[] messageBytes = new byte[messageLength];
            int totalBytesRead = 0;
            // Read may return fewer bytes than requested, so it loops until the full length
            // arrives; 0 means the peer closed.
            while (totalBytesRead < messageLength)
            {
                int bytesRead = stream.Read(messageBytes, totalBytesRead, messageLength - totalBytesRead);
                if (bytesRead == 0)
                {
                    throw new InvalidOperationException("Connection closed before full message received");
                }
                totalBytesRead += bytesRead;
            }

            return System.Text.Encoding.UTF8.GetString(messageBytes);
        }
        
        /// <summary>
        /// The prefix is the UTF-8 byte count, not the character count: a string holding one é is
        /// sent with length 2.
        /// </summary>
        private void Send(NetworkStream stream, string value)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            
            // Send message length first (4 bytes)
            byte[] lengthBytes = BitConverter.GetBytes(bytes.Length);
            stream.Write(lengthBytes, 0, 4);
            
            // Then send the message
            stream.Write(bytes, 0, bytes.Length);
            
            // Ensure all data is sent before returning
            stream.Flush();
        }

    }
}
