/*
 * Sends requests from this host to a remote client's service over TCP and returns its replies.
 * Each message in either direction is a 4-byte length followed by a UTF-8 JSON body. Handshake
 * goes to port 17234. API calls go to port 17233 and the reply is rebuilt into an
 * HttpResponseMessage. The session-id and token overloads look up the session through
 * GKRemoteService.Instance, return 401 when none is found, and otherwise forward to the
 * address-based overload.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GateKeeper.Common.RemoteDto;
using GateKeeper.Native.Windows;
using Newtonsoft.Json;
using Serilog;

namespace GateKeeper.Service.Remote
{
    internal static class ClientAPI
    {
        /// <summary>
        /// The v2 handshake: this host's name and the session's token, which the client's service
        /// then requires on the session's API calls.
        /// </summary>
        internal static HandshakeDto Handshake(IPAddress ip, Guid sessionToken)
        {
            try
            {
                var request = new RemoteHandshakeRequest { MachineName = Environment.MachineName, Version = 2, SessionToken = sessionToken };
                // Result blocks the caller until Send finishes, so any failure arrives wrapped in
                // an AggregateException, which the catch rethrows unchanged.
                return JsonConvert.DeserializeObject<HandshakeDto>(Send(ip, 17234, JsonConvert.SerializeObject(request)).Result);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        internal static HttpResponseMessage ExecuteAPI(string controllerName, string functionName, int sessionId, object arg0 = null)
        {
            var info = GKRemoteService.Instance.GetSessionInfo(sessionId);
            if (info == null)
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }
            // The caller is identified only by session id, so Guid.Empty goes out as Token, while
            // the session's stored token still goes out as SessionToken.
            return ExecuteAPI(controllerName, functionName, info.ClientAddress, Guid.Empty, arg0, info.SessionToken);
        }

        internal static HttpResponseMessage ExecuteAPI(string controllerName, string functionName, Guid token, object arg0 = null)
        {
            var info = GKRemoteService.Instance.GetSessionInfo(token);
            if (info == null)
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }
            // Here the caller's token is sent as Token, next to the session's own SessionToken.
            return ExecuteAPI(controllerName, functionName, info.ClientAddress, token, arg0, info.SessionToken);
        }

        internal static HttpResponseMessage ExecuteAPI(string controllerName, string functionName, IPAddress ip, Guid token, object arg0, Guid sessionToken)
        {
            // Arg0 is serialized on its own, so it travels as a JSON string inside the outer JSON.
            // A null argument stays null.
            var postObject = JsonConvert.SerializeObject(new ExecuteAPIDto { ComputerName = Environment.MachineName, ControllerName = controllerName, FunctionName = functionName, Arg0 = arg0 == null ? null : JsonConvert.SerializeObject(arg0), Token = token, SessionToken = sessionToken });
            try
            {
                var responseString = ClientAPI.Send(ip, 17233, postObject).Result;
                // An empty reply counts as a failure and ends in the catch below.
                if (String.IsNullOrEmpty(responseString))
                {
                    throw new Exception("TCP Request failed");
                }
                var response = JsonConvert.DeserializeObject<CustomHttpResponseMessage>(responseString);
                var message = new HttpResponseMessage() { StatusCode = response.StatusCode, Content = new StringContent(response.HttpStringContent, Encoding.UTF8, "application/json"), ReasonPhrase = response.ReasonPhrase };
                Log.Information($"ExecuteAPI for {controllerName}/{functionName}: {message.StatusCode}");
                return message;
            }
            catch (Exception ex)
            {
                Log.Error($"ExecuteAPI for {controllerName}/{functionName}: {ex.GetType()}: {ex.Message}");
            }
            // Connect timeouts, short reads and bad JSON are all logged and reported as 404 rather
            // than thrown. Because of Result, the logged type is usually AggregateException.
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        private static async Task<String> Send(IPAddress ip, int port, string dto)
        {
            var ipAddressStr = ip.ToString();

            using (TcpClient nwClient = new TcpClient())
            {
                // On close, the socket waits up to 5 seconds for unsent data to go out.
                nwClient.LingerState = new LingerOption(true, 5);
                var ar = nwClient.BeginConnect(ip, port, null, null);
                // The wait handle is also signalled when a connection fails, so Connected is
                // checked as well as the 10-second timeout.
                if (ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(10000)) == false || !nwClient.Connected)
                {
                    throw new TimeoutException("Failed to connect");
                }
                // EndConnect completes the pending connect and throws any connect error.
                nwClient.EndConnect(ar);

                var nwStream = nwClient.GetStream();
                nwStream.ReadTimeout = 10000;
                nwStream.WriteTimeout = 10000;

                byte[] bytesToSend = Encoding.UTF8.GetBytes(dto);
                // BitConverter writes the length in machine byte order. For a 300-byte body on
                // little-endian hardware, the prefix is 2C 01 00 00, and the peer must read it the
                // same way.
                nwStream.Write(BitConverter.GetBytes(bytesToSend.Length), 0, 4);
                System.Threading.Thread.Sleep(100);
                nwStream.Flush();
                nwStream.Write(bytesToSend, 0, bytesToSend.Length);
                System.Threading.Thread.Sleep(100);
                nwStream.Flush();

                try
                {
                    byte[] bytesToRead = new byte[4];
                    int bytesRead = 0;
                    // One Read call fills the length prefix, bounded by the 10-second ReadTimeout.
                    bytesRead = nwStream.Read(bytesToRead, 0, bytesToRead.Length);
                    System.Threading.Thread.Sleep(100);
                    nwStream.Flush();

                    int recvSize = BitConverter.ToInt32(bytesToRead, 0);
                    bytesToRead = new byte[recvSize];

                    bytesRead = 0;
                    // ReadAsync may return fewer bytes than asked, so it loops until recvSize is
                    // reached. A zero return means the peer closed the connection.
                    while (bytesRead < recvSize)
                    {
                        int read = await nwStream.ReadAsync(bytesToRead, bytesRead, recvSize - bytesRead);
                        if (read == 0)
                        {
                            break;
                        }
                        bytesRead += read;
                    }

                    // A body shorter than announced is raised as a TimeoutException and handled by
                    // ExecuteAPI's catch.
                    if (recvSize != bytesRead)
                    {
                        Log.Error($"Byte read: {bytesRead}/{recvSize}");
                        nwStream.Flush();
                        throw new TimeoutException();
                    }

                    nwStream.Flush();
                    return Encoding.UTF8.GetString(bytesToRead);
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
        }
    }
}
