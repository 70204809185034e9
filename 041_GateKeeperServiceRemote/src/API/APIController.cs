/*
 * Exposes HTTP GET actions that each turn a string token into a Guid and pass it, with the
 * controller name and the action name as strings and a null last argument, to
 * ClientAPI.ExecuteAPI. The result is returned through WrappedActionResult. Any exception from
 * parsing or from the call becomes a bare 500 response. GetUserSessionEvents is different: it
 * takes no token and returns the service singleton's userSessionEvents directly.
 */
using System;
using System.Web.Http;

namespace GateKeeper.Service.Remote.API
{
    public class APIController : ApiController
    {
        [HttpGet]
        public IHttpActionResult GetNearbyUsers(String token)
        {
            try
            {
                // A missing or malformed token makes Guid.Parse throw before ExecuteAPI runs, so
                // the client gets the same 500 as for a failure inside the call.
                return new WrappedActionResult(ClientAPI.ExecuteAPI(
                    "APIController", "GetNearbyUsers", 
                    Guid.Parse(token), null));
            }
            catch (Exception e)
            {
                return InternalServerError();
            }
        }
        [HttpGet]
        public IHttpActionResult GetDecisionArrivedEvents(String token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI(
                    "APIController", "GetDecisionArrivedEvents", 
                    Guid.Parse(token), null));
            }
            catch (Exception e)
            {
                return InternalServerError();
            }
        }
        [HttpGet]
        public IHttpActionResult GetDecisionChangedEvents(String token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI(
                    "APIController", "GetDecisionChangedEvents", 
                    Guid.Parse(token), null));
            }
            catch (Exception e)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetLockEvents(String token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI(
                    "APIController", "GetLockEvents", 
                    Guid.Parse(token), null));
            }
            catch (Exception e)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetUnlockEvents(String token)
        {
            try
            {
                return new WrappedActionResult(ClientAPI.ExecuteAPI(
                    "APIController", "GetUnlockEvents", 
                    Guid.Parse(token), null));
            }
            catch (Exception e)
            {
                return InternalServerError();
            }
        }

        [HttpGet]
        public IHttpActionResult GetUserSessionEvents()
        {
            // There is no token and no try/catch here, so an exception here is left to the
            // framework.
            return Ok(GKRemoteService.Instance.userSessionEvents);
        }
    }
}
