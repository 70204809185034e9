/*
 * Contract for the shared state that the credential provider's pages work through. It covers login
 * inputs and the chosen credential, the session and usage scenario, and client and service status
 * texts. It also offers actions for logging in, page navigation, clearing failed attempts,
 * updating a stored credential and refreshing.
 */
using System;
using System.Drawing;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CredProvider.NET.Interop2;
using GateKeeper.Common;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    public interface IGKCPContext
    {
        Bitmap Logo { get; }

        bool ChangedCredential { get; set; }
        
        string VerifyPassword { get; set; }

        string UpdatedPassword { get; set; }
        
        NetworkCredential WindowsLoginCredential { get; set; }
        
        CPFindCredentialsResponseCredential ChosenCredential { get; set; }

        int SessionId { get; set; }
        
        _CREDENTIAL_PROVIDER_USAGE_SCENARIO Usage { get; set; }
        
        CPClientStatus ClientStatus { get; set; }
        
        string StatusText { get; set; }
        
        string LockoutText { get; set; }
        
        GateKeeperServiceState ServiceState { get; set; }

        Architecture Architecture { get; set; }

        void TryLogin();
        
        void GoToHomePage();

        CredentialPage GetHomePage();

        void ChangePage(CredentialPage to);

        void SetDefaultPageCredUI();

        /// <summary>
        /// The asynchronous bool reports whether clearing the failed attempts succeeded.
        /// </summary>
        Task<bool> ClearFailedLoginAttempts();

        /// <summary>
        /// The credential is identified by its Guid, and the outcome arrives wrapped in a Result.
        /// </summary>
        Task<Result<CPUpdateResponse>> UpdateCredential(Guid credentialID, NetworkCredential credential);

        void HandleRefresh(string source);
    }
}
