/*
 * Sends requests to a remote client machine over raw TCP and turns the replies back into objects.
 * Handshake sends this machine's name on port 17234 and reads a HandshakeDto. ExecuteAPI wraps a
 * controller name, function name, token and optional argument in JSON, sends it on port 17233, and
 * rebuilds an HttpResponseMessage from the JSON reply. The token overload first looks up the
 * session in GKRemoteService to get the client address. Both paths block on the task returned by
 * Send.
 */
using GateKeeper.Service.Remote.API.DTO;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.Service.Remote.API
{
    static class ClientAPI
    {
        /// <summary>
        /// Sends an initial message to the client and gets a randomized token back.
        /// </summary>
        /// <param name="ip"></param>
        /// <returns></returns>
        internal static HandshakeDto Handshake(IPAddress ip)
        {
            try
            {
                // The machine name goes out as plain text, not JSON, while the reply must be JSON
                // for HandshakeDto; blocking on Result surfaces a Send failure as an
                // AggregateException.
                var result = Send(ip, 17234, Environment.MachineName).Result;
                return JsonConvert.DeserializeObject<HandshakeDto>(result);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Executes a function on an IPC client.
        /// </summary>
        /// <param name="controllerName"></param>
        /// <param name="functionName"></param>
        /// <param name="token"></param>
        /// <param name="arg0"></param>
        /// <returns></returns>
        internal static HttpResponseMessage ExecuteAPI(string controllerName, string functionName, Guid token, object arg0 = null)
        {
            // The token is also the session key, so an unknown token returns 401 here without any
            // network traffic.
            var session = GKRemoteService.Instance.GetSessionInfo(token);

            if(session == null)
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }

            return ExecuteAPI(controllerName, functionName, session.ClientAddress, token, arg0);
        }

        /// <summary>
        /// Takes the address directly, so it needs no session lookup.
        /// </summary>
        internal static HttpResponseMessage ExecuteAPI(string controllerName, string functionName, IPAddress ip, Guid token, object arg0)
        {
            var dto = new ExecuteAPIDto
            {
                ComputerName = Environment.MachineName,
                ControllerName = controllerName,
                FunctionName = functionName,
                Arg0 = null,
                Token = token
            };

            // The argument is serialized on its own, so it travels as a JSON string inside the
            // outer JSON for the receiver to read into its own type; a null argument stays null.
            if (arg0 != null)
            {
                dto.Arg0 = JsonConvert.SerializeObject(arg0);
            }

            var message = JsonConvert.SerializeObject(dto);
            try
            {
                var result = Send(ip, 17233, message).Result;

                // The reply body is rewrapped as UTF-8 JSON StringContent; IsSuccessStatusCode is
                // not copied because HttpResponseMessage derives it from StatusCode.
                var response = JsonConvert.DeserializeObject<CustomHttpResponseMessage>(result);
                var retVal = new HttpResponseMessage
                {
                    StatusCode = response.StatusCode,
                    Content = new StringContent(response.HttpStringContent, Encoding.UTF8, "application/json"),
                    ReasonPhrase = response.ReasonPhrase,
                };

                Log.Information($"ExecuteAPI for {controllerName}/{functionName}: {retVal.StatusCode}");
                return retVal;
            }
            catch (Exception ex)
            {
                // Any failure, such as a connect timeout, a short read or unreadable JSON, is
                // logged by exception type only, and the caller gets the 404 below.
                Log.Error($"ExecuteAPI for {controllerName}/{functionName}: {ex.GetType().ToString()}");
            }

            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Each message is a 4-byte length in BitConverter's machine byte order followed by the
        /// UTF-8 payload, and the reply uses the same framing; on a little-endian machine a
        /// 300-byte payload is preceded by 2C 01 00 00.
        /// </summary>
        private static async Task<string> Send(IPAddress ip, int port, string dto)
        {
            // With linger enabled, closing the socket waits up to 5 seconds for unsent data.
            using (TcpClient client = new TcpClient { LingerState = new LingerOption(true, 5) })
            {
                var result = client.BeginConnect(ip, port, null, null);
                // Limits the connect attempt to 10 seconds.
                var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(10000));
                if (!success || !client.Connected)
                {
                    throw new TimeoutException("Failed to connect");
                }

                // Completes the asynchronous connect and rethrows any connect error.
                client.EndConnect(result);

                NetworkStream nwStream = client.GetStream();
                nwStream.ReadTimeout = 10000; //10 seconds
                nwStream.WriteTimeout = 10000; //10 seconds
                byte[] bytesToSend = Encoding.UTF8.GetBytes(dto);

                nwStream.Write(BitConverter.GetBytes(bytesToSend.Length), 0, 4);
                Thread.Sleep(100);
                nwStream.Flush();

                //---send the text---
                nwStream.Write(bytesToSend, 0, bytesToSend.Length);
                Thread.Sleep(100);
                nwStream.Flush();

                try
                {
                    //---read back the text---
                    byte[] bytesToRead = new byte[4];
                    int bytesRead = 0;
                    bytesRead = nwStream.Read(bytesToRead, 0, bytesToRead.Length);
                    Thread.Sleep(100);
                    nwStream.Flush();

                    // The prefix sets the buffer size, so a prefix of 0 yields an empty string.
                    int recvSize = BitConverter.ToInt32(bytesToRead, 0);
                    bytesToRead = new byte[recvSize];

                    bytesRead = 0;
                    // ReadAsync may return fewer bytes than asked for, so the loop repeats until
                    // the buffer is full or the remote side closes and a read returns 0.
                    while (bytesRead < recvSize)
                    {
                        int read = await nwStream.ReadAsync(bytesToRead, bytesRead, recvSize - bytesRead);
                        if (read == 0)
                        {
                            break;
                        }
                        bytesRead += read;
                    }

                    // A reply cut short is logged with its counts, for example "Byte read:
                    // 120/300", and then raised as a TimeoutException.
                    if (recvSize != bytesRead)
                    {
                        Log.Error($"Byte read: {bytesRead}/{recvSize}");
                        nwStream.Flush();
                        throw new TimeoutException();
                    }

                    nwStream.Flush();

                    string retVal = Encoding.UTF8.GetString(bytesToRead);
                    return retVal;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Shape of the JSON reply that the client sends back to ExecuteAPI.
        /// </summary>
        public class CustomHttpResponseMessage
        {
            public HttpStatusCode StatusCode { get; set; }
            public string ReasonPhrase { get; set; }
            public bool IsSuccessStatusCode { get; set; }
            public string HttpStringContent { get; set; }
        }

        /// <summary>
        /// Shape of the request JSON; Arg0 holds the already serialized argument.
        /// </summary>
        private class ExecuteAPIDto
        {
            public string ComputerName { get; set; }
            public string ControllerName { get; set; }
            public string FunctionName { get; set; }
            public string Arg0 { get; set; }
            public Guid Token { get; set; }
        }
    }
}
