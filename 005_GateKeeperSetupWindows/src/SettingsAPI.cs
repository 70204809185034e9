/*
 * Calls a local settings server on port 12190 over HTTP with a 500 ms timeout: GetSettings
 * deserializes its JSON reply into Settings, and SetSetting sends one SetUserSettingDto with PUT.
 * Every failure, including a success code other than 200, surfaces as a new Exception naming the
 * method, with the caught error as its inner exception.
 */
using System;
using System.IO;
using System.Net;

using GateKeeper.Common.LocalServerDto;
using Newtonsoft.Json;

namespace GateKeeper.Setup.Windows
{
  static class SettingsAPI
  {
    public static Settings GetSettings()
    {
      try
      {
        var httpWebRequest = (HttpWebRequest) WebRequest.Create("http://localhost:12190/api/v3/UserSettings/GetUserSettings");
        httpWebRequest.Method = "GET";
        httpWebRequest.ContentType = "application/json";
        // The value is in milliseconds; if the server doesn't answer in time, GetResponse throws a
        // WebException.
        httpWebRequest.Timeout = 500;

        using (var httpWebResponse = (HttpWebResponse) httpWebRequest.GetResponse())
        {
          if (httpWebResponse.StatusCode == HttpStatusCode.OK)
          {
            using (var streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
            {
              return JsonConvert.DeserializeObject<Settings>(streamReader.ReadToEnd());
            }
          }
          // This is reached only for a success status other than 200, since GetResponse throws on
          // error statuses; the catch below wraps this exception too.
          throw new Exception("GetSettings failed");
        }
      }
      catch (Exception e)
      {
        throw new Exception("GetSettings failed", e);
      }
    }
    public static bool SetSetting(SetUserSettingDto data)
    {
      try
      {
        var httpWebRequest = (HttpWebRequest) WebRequest.Create("http://localhost:12190/api/v3/UserSettings/SetUserSetting");
        httpWebRequest.Method = "PUT";
        httpWebRequest.ContentType = "application/json";
        httpWebRequest.Timeout = 500;

        var json = JsonConvert.SerializeObject(data);
        // The body must be written and the writer closed before GetResponse sends the request.
        using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
        {
          streamWriter.Write(json);
        }

        using (var httpWebResponse = (HttpWebResponse) httpWebRequest.GetResponse())
        {
          if (httpWebResponse.StatusCode == HttpStatusCode.OK)
          {
            return true;
          }
          throw new Exception("SetSetting failed");
        }
      }
      catch (Exception e)
      {
        throw new Exception("SetSetting failed", e);
      }
    }
  }
}
