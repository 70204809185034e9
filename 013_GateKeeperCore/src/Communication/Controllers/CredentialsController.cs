/*
 * Maps named pipe route names to credential operations and forwards each request to the user
 * credentials manager held by the shared app context. RegisterRoutes binds each route name on the
 * router to one of the handler methods below. Each handler runs inside PipeUtilities.TryWrapAsync
 * and passes its body to IsUserConnected as a callback. The body reads its arguments from the
 * request query or payload, awaits the matching ReqHandler_ method and turns that result into a
 * PipeResponse carrying the request's RequestId. Only ShareCredential checks an argument itself
 * before calling the manager.
 */
using GateKeeper.Common.NamedPipes;
using GateKeeper.Common;
using GateKeeper.Core;
using GateKeeper.Core.Util;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace GateKeeper.Core.Communication.Controllers
{
    /// <summary>
    /// Holds no state of its own: the manager and the router are both read from the context passed
    /// to the constructor.
    /// </summary>
    public class CredentialsController : CommunicationBaseController
    {
        /// <summary>
        /// The context is handed to the base class, and the two properties below read it back
        /// through the inherited _context.
        /// </summary>
        public CredentialsController(IAppContext context) : base(context) { }

        /// <summary>
        /// Expression-bodied, so the manager is looked up on the context at every call and not
        /// captured once; a manager replaced on the context is used by the next request.
        /// </summary>
        private UserCredentialsManager UserCredentialsManager => _context.UserCredentialsManager;
        /// <summary>
        /// Also read from the context on each access, so RegisterRoutes registers on whatever
        /// router the context holds when it runs.
        /// </summary>
        private CommunicationRouter router => _context.Router;


        /// <summary>
        /// Routes are bound only when this is called; a handler left out of this list has no route
        /// name pointing to it from this controller.
        /// </summary>
        public void RegisterRoutes()
        {
            // ---------------------- CREDENTIAL CRUD Handlers -----------------------------

            router.Register("GetCredentials", GetAllCredentials);
            // Both GetCredentials and GetAllCredentials call the same handler, so the two names
            // give the same result.
            router.Register("GetAllCredentials", GetAllCredentials);
            router.Register("GetCredential", GetCredential);

            router.Register("DecryptCredential", DecryptCredential);
            router.Register("CreateCredentialsInBulk", CreateCredentialsInBulk);
            router.Register("DeleteCredentialsInBulk", DeleteCredentialsInBulk);
            router.Register("GetApplicationCredentials", GetApplicationCredentials);
            router.Register("DeleteCredential", DeleteCredential);
            router.Register("UpdateCredential", UpdateCredential);
            router.Register("CreateCredential", CreateCredential);
            router.Register("ExportCredentialsInBulk", ExportCredentialsInBulk);
            router.Register("UseCredential", UseCredential);
            router.Register("UseAppCredential", UseAppCredential);
            router.Register("ChangeADPassword", ChangeADPassword);
            router.Register("ShareCredential", ShareCredential);
            // GetFeatures and GetAllUsers are not credential operations, but they pass through the
            // same connected-user gate as every other handler here.
            router.Register("GetFeatures", GetFeatures);
            router.Register("GetAllUsers", GetAllUsers);
        }

        /// <summary>
        /// Takes no arguments from the request; the manager result is wrapped with the incoming
        /// RequestId so the response carries the same id as the request.
        /// </summary>
        public async Task<PipeResponse> GetAllCredentials(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {

                var result = await UserCredentialsManager.ReqHandler_GetCredentials();
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> GetCredential(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {

                // The ?. below keeps a null query from throwing here; credentialId is then null
                // and is passed on unchanged.
                var query = PipeUtilities.ParseQuery(request.Query);
                string credentialId = query?.id;


                var result = await UserCredentialsManager.ReqHandler_GetCredential(credentialId);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> DecryptCredential(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {

                // Same id lookup as GetCredential; any check of the id, including a null one, is
                // left to the manager.
                var query = PipeUtilities.ParseQuery(request.Query);
                string credentialId = query?.id;


                var result = await UserCredentialsManager.ReqHandler_DecryptCredential(credentialId);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> CreateCredentialsInBulk(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {


                // The payload is a list of the same UpdateCredentialDto used by single create and
                // update, so one request carries many credentials.
                var inputCredentials = PipeUtilities.ParsePayload<List<UpdateCredentialDto>>(request.Payload);

                var result = await UserCredentialsManager.ReqHandler_CreateCredentialsInBulk(inputCredentials);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> DeleteCredentialsInBulk(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {

                // Unlike the single delete, the ids arrive as a Guid list in the payload and not
                // as a string in the query.
                var resourceIds = PipeUtilities.ParsePayload<List<Guid>>(request.Payload);

                var result = await UserCredentialsManager.ReqHandler_DeleteCredentialsInBulk(resourceIds);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> GetApplicationCredentials(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {


                var result = await UserCredentialsManager.ReqHandler_GetApplicationCredentials();
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> DeleteCredential(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {

                var query = PipeUtilities.ParseQuery(request.Query);
                string credentialId = query?.id;


                // computerName is read with ?. as well, so it is null whenever the query itself is
                // null.
                var result = await UserCredentialsManager.ReqHandler_DeleteCredential(credentialId, query?.computerName);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> UpdateCredential(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {

                var payload = PipeUtilities.ParsePayload<UpdateCredentialDto>(request.Payload);

                var result = await UserCredentialsManager.ReqHandler_UpdateCredential(payload);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> CreateCredential(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {
                // Reads both parts of the request: the credential from the payload and the
                // computer name from the query.
                var payload = PipeUtilities.ParsePayload<UpdateCredentialDto>(request.Payload);
                var query = PipeUtilities.ParseQuery(request.Query);

                var result = await UserCredentialsManager.ReqHandler_CreateCredential(payload, query?.computerName);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> ExportCredentialsInBulk(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {
                var query = PipeUtilities.ParseQuery(request.Query);

                // The pin comes from the query and is passed unchanged to the export call.
                string pin = query?.pin;
                var result = await UserCredentialsManager.ReqHandler_ExportCredentialsInBulk(pin);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> UseCredential(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {
                var query = PipeUtilities.ParseQuery(request.Query);
                string credentialId = query?.id;

                // Takes the same id and computerName pair as DeleteCredential; UseAppCredential
                // below differs only in the manager method it calls.
                var result = await UserCredentialsManager.ReqHandler_UseCredential(credentialId, query?.computerName);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> UseAppCredential(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {
                var query = PipeUtilities.ParseQuery(request.Query);
                string credentialId = query?.id;

                var result = await UserCredentialsManager.ReqHandler_UseAppCredential(credentialId, query?.computerName);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> ChangeADPassword(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {

                // The password change data comes only from the payload, as a
                // ChangeADCredentialDto; the query is not read.
                var payload = PipeUtilities.ParsePayload<ChangeADCredentialDto>(request.Payload);

                var result = await UserCredentialsManager.ReqHandler_ChangeADPassword(payload);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> ShareCredential(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {
                var query = PipeUtilities.ParseQuery(request.Query);

                string credId = query?.id;
                // The payload is parsed before the id is checked, so any failure from parsing it
                // comes before the check below.
                var users = PipeUtilities.ParsePayload<LocalServerDto.GuidListDto>(request.Payload);
                // An id that is null, empty or not a Guid returns a failed Result with BadRequest,
                // and the manager is not called. For example, an id of abc stops here, while a
                // well-formed Guid string continues with the parsed Guid value.
                if (!Guid.TryParse(credId, out var credentialId))
                    return PipeUtilities.FromResult(Result.Fail("Invalid credential ID format", HttpStatusCode.BadRequest), request.RequestId);

                var result = await UserCredentialsManager.ReqHandler_ShareCredential(users, credentialId);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> GetFeatures(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {
                var query = PipeUtilities.ParseQuery(request.Query);
                // The token travels in the query string and is handed to the manager without any
                // check in this controller.
                string token = query?.token;

                var result = await UserCredentialsManager.ReqHandler_GetFeatures(token);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);

        public async Task<PipeResponse> GetAllUsers(PipeRequest request) => await PipeUtilities.TryWrapAsync(async () =>
            await IsUserConnected(request, async () =>
            {

                var query = PipeUtilities.ParseQuery(request.Query);
                // Like the other query reads, email becomes null when the query is null and is
                // still passed to the manager.
                string email = query?.email;

                var result = await UserCredentialsManager.ReqHandler_GetAllUsersFromHub(email);
                return PipeUtilities.FromResult(result, request.RequestId);
            }), request.RequestId);
    }
}
