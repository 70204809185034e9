/*
 * Sends PIN lookups and credential-connect requests as JSON PUT calls to an HTTP service on
 * localhost port 12190. FindCredentials sends the PIN and returns the parsed list of matching
 * credentials. Its caller then passes one chosen credential to ConnectCredential, which sends only
 * that credential's user, credential and device IDs. Both calls use a 5 second timeout and wrap
 * any failure, including timeouts and error statuses, in a new Exception that keeps the original
 * as its inner exception.
 */
using GateKeeper.Common;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;

namespace GateKeeper.ConnectUser.Windows
{
    internal static class ConnectUserAPICalls
    {
        public static FindCredentialsResponse FindCredentials(string pin)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/API/FindCredentials");
                request.Method = "PUT";
                request.ContentType = "application/json";
                request.Timeout = 5000;

                // Json.NET takes the property name from the variable, so the body is a single
                // "pin" field.
                var body = JsonConvert.SerializeObject(new { pin });

                // Disposing the writer before GetResponse flushes the body and closes the request
                // stream, which the request needs before a response can be read.
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }

                // GetResponse throws WebException for error statuses such as 404 or 500, so those
                // failures arrive at the catch below.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            return JsonConvert.DeserializeObject<FindCredentialsResponse>(reader.ReadToEnd());
                        }
                    }
                    else
                    {
                        throw new Exception("FindCredentials failed");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("FindCredentials failed", ex);
            }
        }
        public static bool ConnectCredential(FindCredentialsResponseCredential credential)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/API/ConnectCredential");
                request.Method = "PUT";
                request.ContentType = "application/json";
                request.Timeout = 5000;

                // The JSON property names follow the member names UserID, CredentialID and
                // DeviceID, and no other credential fields are sent.
                var body = JsonConvert.SerializeObject(new { credential.UserID, credential.CredentialID, credential.DeviceID });

                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(body);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("FindCredentials failed", ex);
            }
        }
    }
}
