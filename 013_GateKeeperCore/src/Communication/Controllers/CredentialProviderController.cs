/*
 * Handles credential-provider requests that arrive over a named-pipe router: RegisterRoutes binds
 * each request name to a handler, and each handler turns the request's query or payload into
 * arguments for a manager call. The handler then packs the manager's result into a PipeResponse
 * tagged with the caller's RequestId. Handlers run their work inside PipeUtilities.TryWrap, or
 * TryWrapAsync when the manager call is awaited, and pass the same RequestId to both the wrapper
 * and FromResult. The managers and router are read from the shared IAppContext on every access, so
 * the controller holds no state of its own and RegisterRoutes must run before any request can
 * reach a handler.
 */
using GateKeeper.Common;
using GateKeeper.Common.NamedPipes;
using GateKeeper.Core.Util;
using System;
using System.Threading.Tasks;

namespace GateKeeper.Core.Communication.Controllers
{
    /// <summary>
    /// Thin adapter between pipe messages and the managers: it decides argument order and which DTO
    /// each request name expects, while all credential logic stays in the managers.
    /// </summary>
    public class CredentialProviderController : CommunicationBaseController
    {
        /// <summary>
        /// The context is handed to the base class, and the properties below read _context from
        /// there, so they see whatever managers the context holds at the time of each request.
        /// </summary>
        public CredentialProviderController(IAppContext context)
            : base(context)
        {
        }

        /// <summary>
        /// Expression-bodied property: a manager swapped in the context later is picked up by the
        /// next request without rebuilding the controller.
        /// </summary>
        private CredentialProviderManager CredentialProviderManager => _context.CredentialProviderManager;
        private SettingsManager SettingsManager => _context.SettingsManager;
        private FailedLoginManager FailedLoginManager => _context.FailedLoginManager;
        private CommunicationRouter Router => _context.Router;

        /// <summary>
        /// Must be called once the context's Router exists; a request whose name was never
        /// registered here never reaches any handler in this class.
        /// </summary>
        public void RegisterRoutes()
        {
            // The string keys form the wire contract with the client, so renaming a key or a
            // method breaks callers that still send the old name.
            Router.Register("CPPing", CPPing);
            Router.Register("CPFindUserByEmail", CPFindUserByEmail);
            Router.Register("CPGetStatus", CPGetStatus);
            Router.Register("CPFindSmartCard", CPFindSmartCard);
            Router.Register("CPConnectUser", CPConnectUser);
            Router.Register("CPDisconnectUser", CPDisconnectUser);
            Router.Register("CPValidateAdminAccess", CPValidateAdminAccess);
            Router.Register("CPValidateRecoveryCode", CPValidateRecoveryCode);
            Router.Register("CPUpdateCredential", CPUpdateCredential);
            Router.Register("CPUpdatePin", CPUpdatePin);
            Router.Register("CPUpdateSecureKey", CPUpdateSecureKey);
            Router.Register("CPFindCredentialsBluetooth", CPFindCredentialsBluetooth);
            Router.Register("CPFindCredentialsBluetoothTouchLogin", CPFindCredentialsBluetoothTouchLogin);
            Router.Register("CPFindCredentialsBluetoothQuickReturnLogin", CPFindCredentialsBluetoothQuickReturnLogin);
            Router.Register("CPFindCredentialsWithOTP", CPFindCredentialsWithOTP);
            // Both CPFindCredentialsSmartCard and CPFindCredentialsWithSmartCard dispatch to the
            // same handler, so either request name yields the same behaviour.
            Router.Register("CPFindCredentialsSmartCard", CPFindCredentialsWithSmartCard);
            Router.Register("CPFindCredentialsWithSmartCard", CPFindCredentialsWithSmartCard);
            Router.Register("CPFindCredentialsSmartCard", CPFindCredentialsWithSmartCard);
            Router.Register("CPClearFailedLoginAttempts", CPClearFailedLoginAttempts);
            Router.Register("CPLsaValidatePassword", CPLsaValidatePassword);
            Router.Register("CPLsaChangePassword", CPLsaChangePassword);
            Router.Register("CPValidateOtpCode", CPValidateOtpCode);
            // Method groups for private handlers can be passed here because the delegates are
            // created inside the class; private only hides the handlers from direct outside calls,
            // not from pipe routing.
            Router.Register("CPValidateTokenOwnership", CPValidateTokenOwnership);
            Router.Register("CPResetPin", CPResetPin);
            Router.Register("CPGetPhoneAppQrCode", CPGetPhoneAppQrCode);
            Router.Register("CPRequestOtpViaHub", CPRequestOtpViaHub);
        }

        /// <summary>
        /// Liveness check whose response is built from Manager.Instance rather than the context,
        /// mapped through CredentialProviderMapper.ToCP and always wrapped as a success unless
        /// something throws.
        /// </summary>
        public Task<PipeResponse> CPPing(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var query = PipeUtilities.ParseQuery(request.Query);
                // The null-conditional plus ?? means a missing query, or one without credUI, is
                // treated as false.
                bool isCpFlag = query?.credUI ?? false;
                var result = Manager.Instance.CPPing(isCpFlag);

                return PipeUtilities.FromResult(Result<CPUpdateResponse>.Success(CredentialProviderMapper.ToCP(result)), request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Uses the async wrapper because the status comes from an awaited SettingsManager call;
        /// the returned result is passed on unchanged.
        /// </summary>
        public Task<PipeResponse> CPGetStatus(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var result = await SettingsManager.ReqHandler_GetCPStatus();
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> CPFindUserByEmail(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var query = PipeUtilities.ParseQuery(request.Query);
                // A missing query gives a null email, which is handed to the manager as it stands;
                // what a null email yields is left to ReqHandler_FindUserByEmail.
                string email = query?.email;
                var result = CredentialProviderManager.ReqHandler_FindUserByEmail(email);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Builds an NFCDevice only when the payload carries a device ID, so the manager receives
        /// null for an empty or missing ID and must cope with that case.
        /// </summary>
        public Task<PipeResponse> CPFindSmartCard(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPSmartCardLoginDto>(request.Payload);

                // Example: DeviceID "" gives device null, while DeviceID "A1" gives a device
                // carrying "A1" and the payload's LastScanned value.
                var device = !string.IsNullOrEmpty(payload.DeviceID)
                    ? new NFCDevice { DeviceID = payload.DeviceID, LastScanned = payload.LastScanned }
                    : null;

                var result = CredentialProviderManager.ReqHandler_FindSmartCard(
                    device,
                    payload.CredUI);

                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// The whole ConnectCredentialDto goes to the manager unchanged, so any field added to that
        /// DTO reaches ReqHandler_ConnectUser without touching this handler.
        /// </summary>
        public Task<PipeResponse> CPConnectUser(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<ConnectCredentialDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_ConnectUser(payload);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Takes no input: neither the query nor the payload is read, and only the RequestId is
        /// used.
        /// </summary>
        public Task<PipeResponse> CPDisconnectUser(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var result = CredentialProviderManager.ReqHandler_DisconnectUser();
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Admin access and recovery-code checks share CPAdminOrRecoveryCodeAccessDto and both read
        /// its Password field, so only the route name chooses which check runs.
        /// </summary>
        public Task<PipeResponse> CPValidateAdminAccess(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPAdminOrRecoveryCodeAccessDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_ValidateAdminAccess(payload.Password);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> CPValidateRecoveryCode(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPAdminOrRecoveryCodeAccessDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_ValidateRecoveryCode(payload.Password);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// The credential ID and the credential value are passed as two separate arguments; the
        /// payload is not forwarded whole.
        /// </summary>
        public Task<PipeResponse> CPUpdateCredential(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPUpdateCredentialDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_UpdateCredential(payload.CredentialID, payload.Credential);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }
        /// <summary>
        /// Passes device, old PIN and new PIN in that order; swapping fields here would silently
        /// change which PIN is checked against the stored one.
        /// </summary>
        public Task<PipeResponse> CPUpdatePin(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPUpdatePinDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_UpdatePIN(payload.DeviceID, payload.OldPin, payload.NewPin);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> CPUpdateSecureKey(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPSecureKeyExchangeDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_UpdateSecureKey(payload.UserID, payload.DeviceID);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// CPBluetoothLoginDto serves all three Bluetooth routes, and each handler reads a
        /// different subset: Pin, Background and CredUI here, TouchedDeviceId or
        /// QuickUnlockDeviceId in the next two.
        /// </summary>
        public Task<PipeResponse> CPFindCredentialsBluetooth(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPBluetoothLoginDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_FindCredentialsBluetooth(payload.Pin, payload.Background, payload.CredUI);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> CPFindCredentialsBluetoothTouchLogin(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPBluetoothLoginDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_FindCredentialsBluetoothTouchLogin(payload.CredUI, payload.TouchedDeviceId);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> CPFindCredentialsBluetoothQuickReturnLogin(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPBluetoothLoginDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_FindCredentialsQuickReturnLogin(payload.CredUI, payload.QuickUnlockDeviceId);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Locates credentials through an OTP code, while CPValidateOtpCode below reads the same
        /// DTO but only checks the code and never passes CredUI.
        /// </summary>
        public Task<PipeResponse> CPFindCredentialsWithOTP(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPValidateOTPDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_FindCredentialsByOTPCode(payload.CredUI, payload.UserID, payload.Code);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Unlike CPFindSmartCard, no device object is built; only Pin and CredUI are read from the
        /// payload.
        /// </summary>
        public Task<PipeResponse> CPFindCredentialsWithSmartCard(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPSmartCardLoginDto>(request.Payload);
                // The third argument is fixed at true for all three route names bound to this
                // handler, so callers cannot change it through the payload.
                var result = CredentialProviderManager.ReqHandler_FindCredentialsSmartCard(payload.Pin, payload.CredUI, true);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Clears the counters and then reports a plain success with no value; any error from the
        /// clear call is raised inside the wrapper, before the success result is built.
        /// </summary>
        public Task<PipeResponse> CPClearFailedLoginAttempts(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                FailedLoginManager.ClearFailedLoginAttempts();
                return PipeUtilities.FromResult(Result.Success(), request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// The async wrapper is needed because the LSA password validation is awaited, while the
        /// password change below returns synchronously.
        /// </summary>
        public Task<PipeResponse> CPLsaValidatePassword(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var payload = PipeUtilities.ParsePayload<CPLsaValidatePasswordDto>(request.Payload);
                var result = await CredentialProviderManager.ReqHandler_LsaValidatePassword(payload.Username, payload.Domain, payload.Password);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Passes the current and the new password together so the manager can check the first
        /// before setting the second.
        /// </summary>
        public Task<PipeResponse> CPLsaChangePassword(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPLsaChangePasswordDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_LsaChangePassword(payload.Username, payload.Domain, payload.Password, payload.NewPassword);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        public Task<PipeResponse> CPValidateOtpCode(PipeRequest request)
        {
            return PipeUtilities.TryWrap(() =>
            {
                var payload = PipeUtilities.ParsePayload<CPValidateOTPDto>(request.Payload);
                var result = CredentialProviderManager.ReqHandler_ValidateOtpCode(payload.UserID, payload.Code);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Like the handlers after it, this method is reachable only through the router, since it
        /// is private and exposed only by registration.
        /// </summary>
        private Task<PipeResponse> CPValidateTokenOwnership(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var payload = PipeUtilities.ParsePayload<CPTokenOwnershipDto>(request.Payload);
                var result = await CredentialProviderManager.ReqHandler_ValidateTokenOwnership(payload.UserID, payload.DeviceIdentifier);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// The PIN reset sends user, device and new PIN but no old PIN, unlike CPUpdatePin, so any
        /// proof of ownership has to come from the manager or an earlier step.
        /// </summary>
        private Task<PipeResponse> CPResetPin(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var payload = PipeUtilities.ParsePayload<CPResetPinDto>(request.Payload);
                var result = await CredentialProviderManager.ReqHandler_ResetPin(payload.UserID, payload.DeviceID, payload.NewPin);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        private Task<PipeResponse> CPGetPhoneAppQrCode(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var query = PipeUtilities.ParseQuery(request.Query);
                // Reads userId from the query string, not the payload; a missing query passes null
                // to the manager.
                string userId = query?.userId;
                var result = await CredentialProviderManager.ReqHandler_GetPhoneAppQrCode(userId);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }

        /// <summary>
        /// Reads both the query and the payload; the payload is parsed whole and given to the
        /// manager.
        /// </summary>
        private Task<PipeResponse> CPRequestOtpViaHub(PipeRequest request)
        {
            return PipeUtilities.TryWrapAsync(async () =>
            {
                var query = PipeUtilities.ParseQuery(request.Query);
                var payload = PipeUtilities.ParsePayload<CPRequestOtpViaHubDto>(request.Payload);
                int sessionId = query?.sessionId ?? 0;

                // Only the payload is forwarded here; the sessionId read from the query defaults
                // to 0 when the query or the field is missing.
                var result = await CredentialProviderManager.ReqHandler_RequestOtpViaHub(payload);
                return PipeUtilities.FromResult(result, request.RequestId);
            }, request.RequestId);
        }
    }
}
