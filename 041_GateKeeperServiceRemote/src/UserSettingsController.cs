/*
 * Session and user-token endpoints on the api/v3/UserSettings/{action} route. GetUserToken,
 * GetSessionToken, VerifyUserToken and GetSessions answer from the session records held by
 * GKRemoteService.Instance. The remaining actions parse token as a Guid and pass through
 * ClientAPI.ExecuteAPI, turning a bad token or any throw into a 500. GetUserToken fills a
 * session's UserToken, and VerifyUserToken later compares against it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Web.Http;
using GateKeeper.Native.Windows;
using Newtonsoft.Json;

namespace GateKeeper.Service.Remote
{
    public class UserSettingsController : ApiController
    {
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetUserToken(string pin, int sessionID, string username)
        {
            // An inactive session id is rejected with 400 before any lookup.
            if (GKRemoteService.Instance.SessionActive(sessionID) == false)
            {
                return BadRequest();
            }

            // The lookup yields a pair. Key is the Guid used as the token towards ExecuteAPI;
            // Value is the session record that receives the user token.
            var nativeSessionInfo = GKRemoteService.Instance.FindSession(sessionID, username);
            if (nativeSessionInfo.Key == Guid.Empty || nativeSessionInfo.Value == null)
            {
                // When no session matches, the answer is 200 with an empty string rather than an
                // error, so callers must check the body.
                return Ok("");
            }

            try
            {
                // VerifyPin is sent under the session's own Key, so the caller supplies only
                // sessionID, username and pin, never a token.
                var result = ClientAPI.ExecuteAPI("UserSettingsController", "VerifyPin", nativeSessionInfo.Key, pin);
                // Any status other than 200 gives 401. A 200 whose body is not a JSON Guid throws
                // in DeserializeObject and lands in the 500 catch.
                if (result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // The v2 handshake hands out no user token: the client's service answers the right PIN with it.
                    nativeSessionInfo.Value.UserToken = JsonConvert.DeserializeObject<Guid>(result.Content.ReadAsStringAsync().Result);
                    return Ok(nativeSessionInfo.Value.UserToken);
                }
                return Unauthorized();
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetSessionToken(int sessionID, string username = null)
        {
            NativeSessionInfo nsi;
            // Without a username, the session is found by id alone; with one, by id and username.
            // Both paths answer 400 when no record is found and otherwise return its SessionToken.
            if (String.IsNullOrEmpty(username))
            {
                var nativeSessionInfo = GKRemoteService.Instance.FindSession(sessionID);
                nsi = nativeSessionInfo.Value;
                if (nsi == null)
                {
                    return BadRequest();
                }
                return Ok(nsi.SessionToken);
            }
            else
            {
                var nativeSessionInfo = GKRemoteService.Instance.FindSession(sessionID, username);
                nsi = nativeSessionInfo.Value;
                if (nsi == null)
                {
                    return BadRequest();
                }
                return Ok(nsi.SessionToken);
            }
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult VerifyUserToken(string token, int sessionID)
        {
            var nativeSessionInfo = GKRemoteService.Instance.FindSession(sessionID);
            var sessionInfo = nativeSessionInfo.Value;
            // This compares strings, and Guid.ToString() gives lowercase hyphenated hex, so token
            // must match that form exactly. An uppercase or brace-wrapped spelling of the same
            // Guid gets 404.
            if (sessionInfo == null || sessionInfo.UserToken.ToString() != token)
            {
                return NotFound();
            }
            return Ok();
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult VerifyPin(string pin, string token) 
        {
            try
            {
                // Unlike GetUserToken, this takes the token from the caller and returns
                // ExecuteAPI's answer as is, storing nothing.
                return new WrappedActionResult(ClientAPI.ExecuteAPI("UserSettingsController", "VerifyPin", Guid.Parse(token), pin));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetServerStatus(string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("UserSettingsController", "GetServerStatus", Guid.Parse(token)));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetCurrentUser(string token, string source = null)
        {
            
            try
            {
                // source is optional and is passed on as null when absent.
                return new WrappedActionResult(ClientAPI.ExecuteAPI("UserSettingsController", "GetCurrentUser", Guid.Parse(token), source));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetUserSettings(string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("UserSettingsController", "GetUserSettings", Guid.Parse(token)));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// UseCredential and UseAppCredential are PUTs carrying id and token in the query string;
        /// no body is read.
        /// </summary>
        [System.Web.Http.HttpPut]
        public IHttpActionResult UseCredential(string id, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("UserSettingsController", "UseCredential", Guid.Parse(token), id));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetSessions()
        {
            var sessionsList = new List<SessionInfo>();
            var nativeSessionsList = GKRemoteService.Instance.GetSessions();
            foreach (var nativeSessionInfo in nativeSessionsList)
            {
                // Copies each record into a SessionInfo with UserToken forced to Guid.Empty. The
                // listing therefore carries SessionToken values but no user token set by
                // GetUserToken.
                var sessionInfo = new SessionInfo(nativeSessionInfo.SessionID, nativeSessionInfo.ClientAddress, nativeSessionInfo.Username, nativeSessionInfo.Domain, nativeSessionInfo.ClientName)
                {
                    DisconnectSession = nativeSessionInfo.DisconnectSession,
                    SessionToken = nativeSessionInfo.SessionToken,
                    UserToken = Guid.Empty
                };
                sessionsList.Add(sessionInfo);
            }
            return Ok(sessionsList);
        }

        [System.Web.Http.HttpPut]
        public IHttpActionResult UseAppCredential(string id, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("UserSettingsController", "UseAppCredential", Guid.Parse(token), id));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }
    }
}
