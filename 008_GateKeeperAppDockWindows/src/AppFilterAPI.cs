/*
 * Asks the local service on port 12190 whether a process's window may be shown, and reads or adds
 * application filter rules. Each call is a single blocking HttpWebRequest with a 5 second timeout.
 * Failures here are swallowed: ShouldShowWindow and AddAppFilter fall back to false, and
 * GetAppFilters falls back to an empty list. Callers therefore cannot tell a refusal from an
 * unreachable service. GKAppFilter is the JSON shape both sent and received.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace GateKeeper.AppDock.Windows
{
    internal static class AppFilterAPI
    {
        /// <summary>
        /// Returns true only for a 200 answer. A 204, any other success status, a timeout or any
        /// other WebException all give false, so the answer defaults to not showing the window
        /// whenever the service cannot confirm it.
        /// </summary>
        public static bool ShouldShowWindow(string processName, string processPath)
        {
            try
            {
                // Both arguments are escaped before going into the query string. A null
                // processName or processPath makes Uri.EscapeDataString throw
                // ArgumentNullException, which the WebException handler below does not catch, so
                // it reaches the caller.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/API/ShouldShowWindow?processName=" + Uri.EscapeDataString(processName) + "&processPath=" + Uri.EscapeDataString(processPath));
                httpWebRequest.Method = "GET";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 5000; //will wait 5 seconds before timing out
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {   //Status Code 200 OK - Should Show Window
                        return true;
                    }
                    else if (httpWebResponse.StatusCode == HttpStatusCode.NoContent)
                    {   //Status Code 204 NoContent - Should Block Window
                        return false;
                    }
                }
            }
            catch (WebException webEx)
            {
                // Only timeouts are logged; refused connections and error statuses such as 404 or
                // 500 fall through to return false without a log line.
                if (webEx.Status == WebExceptionStatus.Timeout)
                {
                    Log.Error($"ShouldShowWindow for Process: {processName}. Message: Service not running");
                }
            }
            return false;
        }
        /// <summary>
        /// Sends a PUT whose JSON body holds the lowercased process name and the filter type.
        /// Returns true on 200, and false on any other status or on any exception, which is logged
        /// with its message.
        /// </summary>
        public static bool AddAppFilter(string processName, AppFilterType type)
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/API/AppFilter?name=" + Uri.EscapeDataString(processName) + "&type=type");
                httpWebRequest.Method = "PUT";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = 5000;
                // Value is lowercased before sending, e.g. "Notepad.EXE" goes out as
                // "notepad.exe".
                var app = new GKAppFilter() { Value = processName.ToLower(), Type = type };
                var json = JsonConvert.SerializeObject(app);
                // The body has to be written and the request stream closed, here by disposing the
                // writer, before GetResponse sends the request.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        Log.Information($"Blacklisted application: " + processName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("AddAppFilter: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads every filter rule from the service. A failure or a non-200 answer returns an empty
        /// list rather than throwing, so an empty result can mean either no rules or no service.
        /// </summary>
        public static List<GKAppFilter> GetAppFilters()
        {
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://localhost:12190/api/v3/API/AppFilter");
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
                            return JsonConvert.DeserializeObject<List<GKAppFilter>>(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("GetAppFilters: " + ex.Message);
            }
            return new List<GKAppFilter>();
        }
    }
}
