/*
 * Exposes credential operations over HTTP by forwarding each request to ClientAPI.ExecuteAPI.
 * Every action parses the token query value as a Guid and passes the controller and action names
 * as strings, together with at most one argument. The returned HttpResponseMessage is wrapped in a
 * WrappedActionResult, so its status and body reach the caller as they are. Any exception on that
 * path, including a missing or malformed token, becomes a bare 500 response.
 */
using GateKeeper.Service.Remote.API.DTO;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace GateKeeper.Service.Remote.API
{
    /// <summary>
    /// Routed as api/v3/Credentials/{action}, and the verb attribute must match too; simple
    /// parameters such as id, pin and token bind from the query string, while [FromBody] ones read
    /// the JSON body.
    /// </summary>
    public class CredentialsController : ApiController
    {
        [HttpGet]
        public IHttpActionResult DecryptCredential(string id, string token)
        {
            try
            {
                // nameof yields the plain strings "CredentialsController" and "DecryptCredential",
                // so renaming this class or method changes what is sent to ExecuteAPI, not just
                // the route.
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(DecryptCredential), Guid.Parse(token), id);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                // Reached when ExecuteAPI throws or Guid.Parse rejects the token: "abc" throws
                // FormatException and a missing token throws ArgumentNullException. The exception
                // detail is dropped.
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetAllCredentials(string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(GetAllCredentials), Guid.Parse(token));
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpDelete]
        public IHttpActionResult DeleteCredential(string id, string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(DeleteCredential), Guid.Parse(token), id);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// UpdateCredential and CreateCredential take the same UpdateCredentialDto shape and differ
        /// only in verb and action name; the bound body is forwarded without any checks here.
        /// </summary>
        [HttpPut]
        public IHttpActionResult UpdateCredential([FromBody] UpdateCredentialDto dto, string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(UpdateCredential), Guid.Parse(token), dto);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpPost]
        public IHttpActionResult CreateCredential([FromBody] UpdateCredentialDto dto, string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(CreateCredential), Guid.Parse(token), dto);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpPost]
        public IHttpActionResult CreateCredentialsInBulk([FromBody] List<UpdateCredentialDto> dto, string token)
        {
            try
            {
                // The whole list goes as one argument; an empty list is forwarded like any other.
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(CreateCredentialsInBulk), Guid.Parse(token), dto);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// Mapped to PUT rather than DELETE, taking the ids to remove from the request body as a
        /// GuidList.
        /// </summary>
        [HttpPut]
        public IHttpActionResult DeleteCredentialsInBulk([FromBody] GuidList dto, string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(DeleteCredentialsInBulk), Guid.Parse(token), dto);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult ExportAllCredentials(string pin, string token)
        {
            try
            {
                // The export pin comes from the query string and is forwarded unchanged.
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(ExportAllCredentials), Guid.Parse(token), pin);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpPost]
        public IHttpActionResult ExportCredentialsInBulk([FromBody] GuidList ids, string pin, string token)
        {
            try
            {
                // ExecuteAPI receives one argument after the token, so the query pin and the body
                // id list are bundled into an anonymous object with Pin and Ids properties.
                var args = new
                {
                    Pin = pin,
                    Ids = ids
                };
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(ExportCredentialsInBulk), Guid.Parse(token), args);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpPost]
        public IHttpActionResult ShareCredential([FromBody] GuidList userIdList, string id, string token)
        {
            try
            {
                // Same bundling as the bulk export: the credential id from the query and the user
                // id list from the body become one object with ID and UserIdList properties.
                var args = new
                {
                    ID = id,
                    UserIdList = userIdList
                };
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(ShareCredential), Guid.Parse(token), args);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetAllUsers(string token, string email = null)
        {
            try
            {
                // With no email query value, email stays null and null is forwarded as the
                // argument.
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(GetAllUsers), Guid.Parse(token), email);
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult Features(string token)
        {
            try
            {
                // Features and GetApplicationCredentials send only the token, with no extra
                // argument.
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(Features), Guid.Parse(token));
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetApplicationCredentials(string token)
        {
            try
            {
                var response = ClientAPI.ExecuteAPI(nameof(CredentialsController), nameof(GetApplicationCredentials), Guid.Parse(token));
                return new WrappedActionResult(response);
            }
            catch (Exception)
            {
                return InternalServerError();
            }
        }
    }
}
