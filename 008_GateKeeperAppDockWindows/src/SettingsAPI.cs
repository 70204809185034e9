/*
 * Reads the user's settings and the server connection status from the local service. Each read is
 * one GET with a 5 second timeout, followed by Json.NET deserialization of the body. Any failure,
 * whether an error status, a timeout or a parse error, is logged and turned into a plain exception
 * with a fixed message. There is no distinction between 404, 401 or other statuses. Properties
 * missing from the JSON keep their defaults, so ServerStatus.LastSynced stays DateTime.MinValue
 * when the service omits it.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;

namespace GateKeeper.AppDock.Windows
{
    internal static class SettingsAPI
    {
        #region Get Settings
        /// <summary>
        /// Returns a new Settings object or throws "GetSettings failed". It does not store the
        /// result; Globals.GlobalSettings is left unchanged here.
        /// </summary>
        public static Settings GetSettings()
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/UserSettings/GetUserSettings");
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
                            return JsonConvert.DeserializeObject<Settings>(result);
                        }
                    }
                    else
                    {
                        // Reached only for success statuses other than 200, since error statuses
                        // arrive as WebException. The catch below logs this message and throws a
                        // fresh one with the same text.
                        throw new Exception("GetSettings failed");
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("GetSettings: " + ex.Message);
                // The original exception is dropped after logging, so callers see only this fixed
                // message.
                throw new Exception("GetSettings failed");
            }
        }
        #endregion
        #region Get Service Status
        /// <summary>
        /// Same pattern as GetSettings for the connection state: every failure surfaces as
        /// "GetServerStatus failed".
        /// </summary>
        public static ServerStatus GetServerStatus()
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/UserSettings/GetServerStatus");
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
                            return JsonConvert.DeserializeObject<ServerStatus>(result);
                        }
                    }
                    else
                    {
                        throw new Exception("GetServerStatus failed");
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("GetServerStatus: " + ex.Message);
                throw new Exception("GetServerStatus failed");
            }
        }
        #endregion
    }
}
