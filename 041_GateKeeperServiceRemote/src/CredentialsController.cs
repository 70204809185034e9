/*
 * Credential-store endpoints on the api/v3/Credentials/{action} convention route, e.g. GET
 * api/v3/Credentials/DecryptCredential?id=...&token=.... Each action parses token as a Guid and
 * calls ClientAPI.ExecuteAPI with the target name CredentialsController, the same action name and
 * at most one payload. The response is wrapped in WrappedActionResult. Where an action has two
 * inputs besides the token, they are bundled into one anonymous object first. Guid.Parse throws on
 * a null or malformed token; that, or any other throw, is caught and returned as a bare 500 with
 * no detail.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using GateKeeper.Native.Windows;

namespace GateKeeper.Service.Remote
{
    /// <summary>
    /// One credential record as sent in request bodies. CreateCredential, UpdateCredential and
    /// CreateCredentialsInBulk all bind this shape, the last as a JSON array.
    /// </summary>
    public class UpdateCredentialDto
    {
        public string ID { get; set; }
        public int Type { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string Data { get; set; }
        public bool Validate { get; set; }
        public string Meta { get; set; }
    }

    /// <summary>
    /// Wraps a Guid list so a body reads {"Ids":[...]}. Ids is a public field, which the JSON
    /// formatter binds just like a property.
    /// </summary>
    public class GuidList
    {
        public List<Guid> Ids;
    }

    public class CredentialsController : ApiController
    {
        [System.Web.Http.HttpGet]
        public IHttpActionResult DecryptCredential(string id, string token)
        {
            try
            {
                // id is passed on as the raw query string; only token is parsed here.
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "DecryptCredential", Guid.Parse(token), id));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetAllCredentials(string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "GetAllCredentials", Guid.Parse(token)));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// HTTP DELETE with id and token in the query string; no body is read.
        /// </summary>
        [System.Web.Http.HttpDelete]
        public IHttpActionResult DeleteCredential(string id, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "DeleteCredential", Guid.Parse(token), id));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpPut]
        public IHttpActionResult UpdateCredential([FromBody]UpdateCredentialDto dto, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "UpdateCredential", Guid.Parse(token), dto));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpPost]
        public IHttpActionResult CreateCredential([FromBody]UpdateCredentialDto dto, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "CreateCredential", Guid.Parse(token), dto));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// An absent or unreadable JSON body binds dto as null, and that null is passed on as the
        /// payload.
        /// </summary>
        [System.Web.Http.HttpPost]
        public IHttpActionResult CreateCredentialsInBulk([FromBody]List<UpdateCredentialDto> dto, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "CreateCredentialsInBulk", Guid.Parse(token), dto));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// Bulk delete is routed on PUT, with the ids in the body as a GuidList. A DELETE request
        /// does not reach this action.
        /// </summary>
        [System.Web.Http.HttpPut]
        public IHttpActionResult DeleteCredentialsInBulk([FromBody]GuidList dto, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "DeleteCredentialsInBulk", Guid.Parse(token), dto));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// The pin travels as a query value next to token and is passed on as the payload.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult ExportAllCredentials(string pin, string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "ExportAllCredentials", Guid.Parse(token), pin));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpPost]
        public IHttpActionResult ExportCredentialsInBulk([FromBody]GuidList ids, string pin, string token)
        {
            try
            {
                // Bundles the two inputs into one object with members named pin and ids, because
                // each ExecuteAPI call here takes a single payload after the token.
                var objects = new { pin = pin, ids = ids };
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "ExportCredentialsInBulk", Guid.Parse(token), objects));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpPost]
        public IHttpActionResult ShareCredential([FromBody]GuidList userIdList, string id, string token)
        {
            try
            {
                // Same bundling: the payload carries id from the query and userIdList, the
                // GuidList read from the body.
                var objects = new { id = id, userIdList = userIdList };
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "ShareCredential", Guid.Parse(token), objects));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        /// <summary>
        /// email is optional. When the query omits it, null is passed on as the payload.
        /// </summary>
        [System.Web.Http.HttpGet]
        public IHttpActionResult GetAllUsers(string token, string email = null)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "GetAllUsers", Guid.Parse(token), email));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult Features(string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "Features", Guid.Parse(token)));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

        [System.Web.Http.HttpGet]
        public IHttpActionResult GetApplicationCredentials(string token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI("CredentialsController", "GetApplicationCredentials", Guid.Parse(token)));
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }
        }

    }
}
