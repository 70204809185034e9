/*
 * Serves session lookups from GKRemoteService.Instance and forwards the remaining user-settings
 * actions to ClientAPI.ExecuteAPI. Session endpoints take a numeric session id and an optional
 * username. GetUserToken combines both paths: it finds the session, then checks the pin through
 * the VerifyPin action before handing over the user token. GetSessions lists sessions with the
 * user tokens blanked, so a pin-checked GetUserToken call is the way to obtain one.
 */
using GateKeeper.API;
using GateKeeper.Service.Remote.API.DTO;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Http;
using static GateKeeper.DRAROTIX.Windows.Win32;
using System.Net.Http.Headers;

namespace GateKeeper.Service.Remote.API
{
    public class UserSettingsController : ApiController
    {
        /// <summary>
        /// Gets the user token associated with a session
        /// </summary>
        /// <param name="pin"></param>
        /// <param name="sessionID"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult GetUserToken(string pin, int sessionID, string username)
        {
            // An inactive session id is rejected with 400 before any lookup.
            if (!GKRemoteService.Instance.SessionActive(sessionID))
            {
                return BadRequest();
            }

            var session = GKRemoteService.Instance.FindSession(sessionID, username);
            // A session found with an empty Guid key, or not found at all, still answers 200 with
            // an empty string rather than an error, so callers must treat "" as no token.
            if(session.Key == Guid.Empty || session.Value == null)
            {
                return Ok("");
            }

            try
            {
                // Reuses the VerifyPin action name with the session's Key as the token, so the pin
                // goes through the same remote check the VerifyPin endpoint uses.
                var response = ClientAPI.ExecuteAPI(nameof(UserSettingsController), nameof(VerifyPin), session.Key, pin);
                if(response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return Ok(session.Value.UserToken);
                }

                // Any non-200 status from the pin check, such as 404 or 500, is reported here as
                // 401.
                return Unauthorized();
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// Gets the session token associated with a session
        /// </summary>
        /// <param name="sessionID"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult GetSessionToken(int sessionID, string username = null)
        {
            // An empty or absent username selects the id-only lookup; otherwise the username is
            // passed too. Either branch answers 400 when no session value comes back, and neither
            // checks Key, unlike GetUserToken.
            if (String.IsNullOrEmpty(username))
            {
                var session = GKRemoteService.Instance.FindSession(sessionID);
                if (session.Value == null)
                {
                    return BadRequest();
                }

                return Ok(session.Value.SessionToken);
            }
            else
            {
                var session = GKRemoteService.Instance.FindSession(sessionID, username);
                if (session.Value == null)
                {
                    return BadRequest();
                }

                return Ok(session.Value.SessionToken);
            }
        }

        /// <summary>
        /// Verifies that a user token is associated with a session
        /// </summary>
        /// <param name="token"></param>
        /// <param name="sessionID"></param>
        /// <returns></returns>
        [HttpGet]
        public IHttpActionResult VerifyUserToken(string token, int sessionID)
        {
            var session = GKRemoteService.Instance.FindSession(sessionID);
            // The comparison is on strings, and Guid.ToString() gives the lowercase hyphenated
            // form. A stored token printing as "3f2504e0-4f89-11d3-9a0c-0305e82c3301" fails with
            // 404 if sent in uppercase or in braces.
            if (session.Value == null || session.Value.UserToken.ToString() != token)
            {
                return NotFound();
            }

            return Ok();
        }

        [HttpGet]
        public IHttpActionResult VerifyPin(string pin, string token)
        {
            try
            {
                // Here the token comes from the query string and must parse as a Guid, otherwise
                // the catch returns 500.
                var response = ClientAPI.ExecuteAPI(nameof(UserSettingsController), nameof(VerifyPin), Guid.Parse(token), pin);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetServerStatus(string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(UserSettingsController), nameof(GetServerStatus), Guid.Parse(token));
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetCurrentUser(string token, string source = null)
        {
            try
            {
                // source is optional and forwarded as null when absent.
                var response = ClientAPI.ExecuteAPI(nameof(UserSettingsController), nameof(GetCurrentUser), Guid.Parse(token), source);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetUserSettings(string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(UserSettingsController), nameof(GetUserSettings), Guid.Parse(token));
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpPut]
        public IHttpActionResult UseCredential(string id, string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(UserSettingsController), nameof(UseCredential), Guid.Parse(token), id);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetSessions()
        {
            // Needs no token. Each entry copies id, address, username, domain, client name,
            // disconnect flag and session token, but UserToken is set to Guid.Empty.
            var list = new List<SessionInfo>();

            foreach(var s in GKRemoteService.Instance.GetSessions())
            {
                list.Add(new SessionInfo(s.SessionID, s.ClientAddress, s.Username, s.Domain, s.ClientName)
                {
                    DisconnectSession = s.DisconnectSession,
                    SessionToken = s.SessionToken,
                    UserToken = Guid.Empty
                });
            }

            return Ok(list);
        }

        [HttpPut]
        public IHttpActionResult UseAppCredential(string id, string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(UserSettingsController), nameof(UseAppCredential), Guid.Parse(token), id);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }
    }
}
