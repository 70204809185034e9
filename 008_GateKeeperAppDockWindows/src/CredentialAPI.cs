/*
 * Wraps the local service's credential endpoints, plus one user-settings endpoint, as blocking
 * calls on port 12190. Each call opens one HttpWebRequest with a 5 second timeout and maps the
 * outcome to a return value or an exception. All six methods share one error scheme: a 404 becomes
 * an exception with message "UserNotFound", a 401 becomes "UnauthorizedAccess", and every other
 * failure is logged and rethrown as "<command> failed". Callers can tell these cases apart only by
 * the exception message, since the original exception is never attached. The bool-returning
 * methods never return false; they return true or throw.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace GateKeeper.AppDock.Windows
{
    internal static class CredentialAPI
    {
        #region Get Credentials
        /// <summary>
        /// Fetches every stored credential in one GET and deserializes the body as a JSON array of
        /// CredentialData. An OK response carrying an empty array yields an empty list, not an
        /// exception.
        /// </summary>
        public static List<CredentialData> GetCredentials()
        {
            // mCommand is the prefix of every log line and the start of the generic failure
            // message this method throws.
            string mCommand = "GetAllCredentials";
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/Credentials/GetAllCredentials");
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 5000;
                // GetResponse blocks the calling thread until the service answers or the 5 second
                // timeout expires.
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd();
                            // Json.NET builds each item through CredentialData's constructor, so
                            // each one gets the default pack-resource Icon unless the JSON sets
                            // Icon.
                            return JsonConvert.DeserializeObject<List<CredentialData>>(result);
                        }
                    }
                    else
                    {
                        // Reached only for success statuses other than 200, such as 204, because
                        // HttpWebRequest raises a WebException for 4xx and 5xx. The catch
                        // (Exception) below logs this message and throws a fresh exception with
                        // the same text.
                        throw new Exception(mCommand + " failed");
                    }
                }
            }
            catch (WebException webEx)
            {
                // ProtocolError means the server answered with an error status, so webEx.Response
                // carries that status. Timeouts and connection failures skip to the generic branch
                // below.
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        Serilog.Log.Error(mCommand + ": User Not Found");
                        // Thrown from inside a catch clause, so the sibling catch (Exception) does
                        // not intercept it and the caller receives this exact message.
                        throw new Exception("UserNotFound");
                    }
                    else if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Serilog.Log.Error(mCommand + ": Unauthorized Access");
                        throw new Exception("UnauthorizedAccess");
                    }

                    // Other error statuses, e.g. 500 or 403, are logged with the framework's
                    // message and reduced to the generic failure.
                    Serilog.Log.Error(mCommand + ": " + webEx.Message);
                    throw new Exception(mCommand + " failed");
                }
                // Timeouts, refused connections and other transport errors end here.
                Serilog.Log.Error(mCommand + ": " + webEx.Message);
                throw new Exception(mCommand + " failed");
            }
            catch (Exception ex)
            {
                // Catches failures raised inside the try, including the non-OK throw above and
                // Json.NET parse errors. Only ex.Message survives, in the log; the thrown
                // exception has no InnerException.
                Serilog.Log.Error(mCommand + ": " + ex.Message);
                throw new Exception(mCommand + " failed");
            }
        }
        #endregion

        #region Create Credential
        /// <summary>
        /// Posts the whole CredentialData as JSON. It returns true on 200 and otherwise throws, so
        /// a caller never sees false.
        /// </summary>
        public static bool CreateCredential(CredentialData data)
        {
            string mCommand = "CreateCredential";
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/Credentials/CreateCredential");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 5000;
                // Serializes every public property of data into the body, Password and OTP
                // included.
                var json = JsonConvert.SerializeObject(data);
                // The body must be fully written and the request stream closed, here by disposing
                // the writer, before GetResponse sends the request.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }

                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else
                    {
                        throw new Exception(mCommand + " failed");
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        Serilog.Log.Error(mCommand + ": User Not Found");
                        throw new Exception("UserNotFound");
                    }
                    else if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Serilog.Log.Error(mCommand + ": Unauthorized Access");
                        throw new Exception("UnauthorizedAccess");
                    }

                    Serilog.Log.Error(mCommand + ": " + webEx.Message);
                    throw new Exception(mCommand + " failed");
                }
                Serilog.Log.Error(mCommand + ": " + webEx.Message);
                throw new Exception(mCommand + " failed");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(mCommand + ": " + ex.Message);
                throw new Exception(mCommand + " failed");
            }
        }
        #endregion

        #region Update Credential
        /// <summary>
        /// Same flow as CreateCredential but with PUT. The URL carries no ID, so the service can
        /// only identify the record from the serialized body.
        /// </summary>
        public static bool UpdateCredential(CredentialData data)
        {
            string mCommand = "UpdateCredential";
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/Credentials/UpdateCredential");
                httpWebRequest.Method = "PUT";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 5000;
                var json = JsonConvert.SerializeObject(data);
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }

                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else
                    {
                        // This message only reaches the log: the catch (Exception) below replaces
                        // it with "UpdateCredential failed".
                        throw new Exception("PostCredentials failed");
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        Serilog.Log.Error(mCommand + ": User Not Found");
                        throw new Exception("UserNotFound");
                    }
                    else if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Serilog.Log.Error(mCommand + ": Unauthorized Access");
                        throw new Exception("UnauthorizedAccess");
                    }

                    Serilog.Log.Error(mCommand + ": " + webEx.Message);
                    throw new Exception(mCommand + " failed");
                }
                Serilog.Log.Error(mCommand + ": " + webEx.Message);
                throw new Exception(mCommand + " failed");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(mCommand + ": " + ex.Message);
                throw new Exception(mCommand + " failed");
            }
        }
        #endregion

        #region Decrypt Credential
        /// <summary>
        /// Fetches a single credential by ID in one GET and returns the deserialized object, or
        /// throws one of this class's exceptions.
        /// </summary>
        public static CredentialData DecryptCredential(string credentialID)
        {
            string mCommand = "DecryptCredential";
            try
            {
                // credentialID is concatenated into the query string as given, with no escaping,
                // so it should already be URL-safe, for example a Guid string.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/Credentials/DecryptCredential?id=" + credentialID);
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 5000;
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                        {
                            var result = streamReader.ReadToEnd(); 
                            return JsonConvert.DeserializeObject<CredentialData>(result);
                        }
                    }
                    else
                    {
                        throw new Exception(mCommand + " failed");
                    }
                }
            }
            catch (WebException webEx)
            {
                // A 404 here is reported as "UserNotFound" by the same mapping as the other calls,
                // not as a missing credential.
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        Serilog.Log.Error(mCommand + ": User Not Found");
                        throw new Exception("UserNotFound");
                    }
                    else if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Serilog.Log.Error(mCommand + ": Unauthorized Access");
                        throw new Exception("UnauthorizedAccess");
                    }

                    Serilog.Log.Error(mCommand + ": " + webEx.Message);
                    throw new Exception(mCommand + " failed");
                }
                Serilog.Log.Error(mCommand + ": " + webEx.Message);
                throw new Exception(mCommand + " failed");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(mCommand + ": " + ex.Message);
                throw new Exception(mCommand + " failed");
            }
        }
        #endregion

        #region Delete Credential
        /// <summary>
        /// Sends DELETE with the ID in the query string and no body; returns true on 200, otherwise
        /// throws.
        /// </summary>
        public static bool DeleteCredential(string credentialID)
        {
            string mCommand = "DeleteCredential";
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/Credentials/DeleteCredential?id=" + credentialID);
                httpWebRequest.Method = "DELETE";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 5000;

                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else
                    {
                        throw new Exception(mCommand + " failed");
                    }
                }
            }
            catch (WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        Serilog.Log.Error(mCommand + ": User Not Found");
                        throw new Exception("UserNotFound");
                    }
                    else if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Serilog.Log.Error(mCommand + ": Unauthorized Access");
                        throw new Exception("UnauthorizedAccess");
                    }

                    Serilog.Log.Error(mCommand + ": " + webEx.Message);
                    throw new Exception(mCommand + " failed");
                }
                Serilog.Log.Error(mCommand + ": " + webEx.Message);
                throw new Exception(mCommand + " failed");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(mCommand + ": " + ex.Message);
                throw new Exception(mCommand + " failed");
            }
        }
        #endregion

        #region UseAppCredential
        /// <summary>
        /// Targets the UserSettings endpoint rather than Credentials, passing the credential ID by
        /// query string with a PUT.
        /// </summary>
        public static bool UseAppCredential(string credentialID)
        {
            string mCommand = "UseAppCredential";
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/UserSettings/UseAppCredential?id=" + credentialID);
                httpWebRequest.Method = "PUT";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 5000;
                // No request stream is written for this PUT, so the length is declared as zero to
                // send an empty body.
                httpWebRequest.ContentLength = 0;

                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else
                    {
                        throw new Exception(mCommand + " failed");
                    }
                }
            }
            catch (WebException webEx)
            {
                // Errors follow the same mapping as the credential calls even though the endpoint
                // belongs to user settings.
                if (webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response != null)
                {
                    var resp = (HttpWebResponse)webEx.Response;
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                    {
                        Serilog.Log.Error(mCommand + ": User Not Found");
                        throw new Exception("UserNotFound");
                    }
                    else if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        Serilog.Log.Error(mCommand + ": Unauthorized Access");
                        throw new Exception("UnauthorizedAccess");
                    }

                    Serilog.Log.Error(mCommand + ": " + webEx.Message);
                    throw new Exception(mCommand + " failed");
                }
                Serilog.Log.Error(mCommand + ": " + webEx.Message);
                throw new Exception(mCommand + " failed");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(mCommand + ": " + ex.Message);
                throw new Exception(mCommand + " failed");
            }
        }
        #endregion
    }
}
