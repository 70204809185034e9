/*
 * Declares a contract for passing credentials, login results, the usage scenario and a CredSSP
 * candidate; delegate properties and an event let other code attach handlers.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using GateKeeper.CredentialProviderCommon.Windows.Enums;

namespace GateKeeper.CredentialProviderCommon.Windows {

    public interface ICredentialProviderBridge
    {
        void SubmitCredentials(string username, string domain, string password);
        void ClearCredSSPCandidate();
        void OnLoginResult(LoginResultResponse loginResultResponse);
        /// <summary>
        /// Asynchronous, matching the Task-returning OnConnectUserAction delegate.
        /// </summary>
        Task OnConnectUser();
        void UpdateUsageScenario(LoginScenario usage);
        void Reset();
        void SetCredSSPCandidateFromCP(CredSSPCandidate credSSPCandidate);
        /// <summary>
        /// Settable handler properties; unlike the CredentialsReady event, assigning one replaces
        /// any earlier handler.
        /// </summary>
        Action<LoginResultResponse> OnLoginResultAction { get; set; }
        Func<Task> OnConnectUserAction { get; set; }
        Action OnSetCredSSPCandidateAction { get; set; }
        event Action CredentialsReady;
        GKCPData GKCPData { get; set; }
        NetworkCredential LoginCredential { get; set; }

    }
}
