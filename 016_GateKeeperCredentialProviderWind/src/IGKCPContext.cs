using System;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;

namespace GateKeeper.CredentialProvider.Windows
{
    /// <summary>
    /// The state and actions the pages share through the provider (GKCP), so a value set by one
    /// page is read by the others.
    /// </summary>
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

        /// <summary>
        /// A Remote Desktop session, where the local-only login options are not offered.
        /// </summary>
        bool IsRemote { get; }

        /// <summary>
        /// The account that Remote Desktop sent (SetSerialization), matched against the user's
        /// credentials after the GateKeeper login.
        /// </summary>
        CredSSPCandidate CredSSPCandidate { get; set; }
        bool IsCredSSPCandidateSet { get; }

        /// <summary>
        /// Set once the login page has tried a quick unlock, so it is tried once a screen.
        /// </summary>
        bool AttemptedQuickUnlock { get; set; }

        void TryLogin();
        void GoToHomePage();
        CredentialPage GetHomePage();
        void ChangePage(CredentialPage to);
        void SetDefaultPageCredUI();
        void SetDefaultPageLoginScreen();
        void HandleRefresh(string source);
        Task<bool> ClearFailedLoginAttempts();
        Task<Result<CPUpdateResponse>> UpdateCredential(Guid credentialID, NetworkCredential credential);

        /// <summary>
        /// Tells the service who logged on with the chosen credential.
        /// </summary>
        Task<bool> ConnectUser();
        Task<bool> DisconnectUser();
        void LaunchRegistrationUtility();
    }
}
