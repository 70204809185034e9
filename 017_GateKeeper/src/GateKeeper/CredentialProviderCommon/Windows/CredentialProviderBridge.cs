/*
 * Relays credentials, session state and logon results to callbacks that other code assigns.
 * SubmitCredentials stores a NetworkCredential and raises CredentialsReady, while OnLoginResult
 * and OnConnectUser forward to their callback properties when these are set. UpdateUsageScenario,
 * SetCredSSPCandidateFromCP and ClearCredSSPCandidate write into the shared GKCPData object and,
 * while it is null, only log a warning. Reset drops just the stored credential. Dispose runs once:
 * it clears two callbacks, detaches every CredentialsReady handler and nulls the credential and
 * GKCPData, so later session-state calls become warnings.
 */
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using System;
using System.Net;
using System.Threading.Tasks;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
namespace GateKeeper.CredentialProviderCommon.Windows
{
    public class CredentialProviderBridge : ICredentialProviderBridge, IDisposable
    {
        public event Action CredentialsReady;
        public Action<LoginResultResponse> OnLoginResultAction { get; set; }
        public Func<Task> OnConnectUserAction { get; set; }
        public Action OnSetCredSSPCandidateAction { get; set; }
        /// <summary>
        /// Shares its backing field with SubmitCredentials, Reset and Dispose, so a value set here
        /// is later replaced or cleared by them.
        /// </summary>
        public NetworkCredential LoginCredential { get => _loginCredential; set { _loginCredential = value; } }
        private NetworkCredential _loginCredential;
        public GKCPData GKCPData { get; set; }
        private GKCPData _gkcpData;
        private bool _disposed;

        public void SubmitCredentials(string username, string domain, string password)
        {
            CPLogHelper.Info($"SubmitCredentials called in CredentialProviderBridge with Username: {username}, Domain: {domain}");
            // Stored before the event fires so CredentialsReady handlers can read it through
            // LoginCredential; the password stays out of the log line.
            _loginCredential = new NetworkCredential(username, password, domain);
            CredentialsReady?.Invoke();
        }

        public void ClearCredSSPCandidate()
        {
            CPLogHelper.Info($"ClearCredSSPCandidate called in CredentialProviderBridge");
            if (GKCPData == null)
            {
                CPLogHelper.Warn($"ClearCredSSPCandidate GKCPContext is NULL");
                return;
            }
            GKCPData.CredSSPCandidate = null;
        }

        public void OnLoginResult(LoginResultResponse loginResultResponse)
        {
            // A throwing callback is caught and logged here, as is a null response failing in the
            // log line, so the exception does not reach the caller.
            try
            {
                CPLogHelper.Info($"OnLoginResult called in CredentialProviderBridge with result: {loginResultResponse.LoginResult}, message: {loginResultResponse.Message}, icon: {loginResultResponse.Icon}");
                OnLoginResultAction?.Invoke(loginResultResponse);
            }
            catch (Exception ex)
            {
                CPLogHelper.Error("Error in OnLoginResultAction.Invoke: " + ex.Message);
            }
        }

        public Task OnConnectUser()
        {
            CPLogHelper.Info($"ConnectUser called in CredentialProviderBridge");
            // Callers can await the result either way, because a completed task is returned when
            // no callback is set.
            if (OnConnectUserAction != null)
            {
                return OnConnectUserAction();
            }
            return Task.CompletedTask;
        }

        public void UpdateUsageScenario(LoginScenario usage)
        {
            CPLogHelper.Info($"UpdateUsageScenario called in CredentialProviderBridge with usage: {usage}");
            if (GKCPData == null)
            {
                CPLogHelper.Warn($"UpdateUsageScenario GKCPContext is NULL");
                return;
            }
            GKCPData.Usage = usage;
        }

        public void Reset()
        {
            _loginCredential = null;
            CPLogHelper.Info("called");
        }

        public void SetCredSSPCandidateFromCP(CredSSPCandidate candidate)
        {
            CPLogHelper.Info($"SetCredSSPCandidate called in CredentialProviderBridge with candidate: {candidate?.UserName}, {candidate?.Domain}");
            if (GKCPData == null)
            {
                CPLogHelper.Warn($"SetCredSSPCandidate GKCPContext is NULL");
                return;
            }
            GKCPData.CredSSPCandidate = candidate;
            // Invoked only after the candidate is stored, so the callback sees the new value; a
            // null candidate is stored and announced the same way.
            OnSetCredSSPCandidateAction?.Invoke();
        }

        public void Dispose()
        {
            // Makes repeated Dispose calls no-ops.
            if (_disposed) return;
            _disposed = true;

            try
            {
                CPLogHelper.Info("CredentialProviderBridge::Dispose called.");
                // Unsubscribe events
                OnLoginResultAction = null;
                OnConnectUserAction = null;
                if (CredentialsReady != null)
                {
                    // GetInvocationList returns a separate array, so removing handlers inside the
                    // loop does not disturb the iteration.
                    foreach (var handler in CredentialsReady.GetInvocationList())
                    {
                        CredentialsReady -= (Action)handler;
                    }
                }
                // Clear sensitive data
                _loginCredential = null;
                GKCPData = null;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"CredentialProviderBridge::Dispose error: {ex}");
            }
        }
    }
}
