/*
 * A single access point for the application's shared state and services: current settings, PIN
 * settings, stats and the connected user, plus the managers, networking components, resources,
 * culture, routing, broadcasting, event publishing, remote requests and cached logons. Callers
 * such as the named pipe server receive this context and reach every collaborator through it
 * rather than building their own.
 */
using GateKeeper.Common;
using GateKeeper.Core.Communication;
using GateKeeper.Core.HubAccess;
using GateKeeper.Core.NPServer;
using GateKeeper.Core.Remote;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using System.Globalization;
using System.Resources;


namespace GateKeeper.Core
{
    public interface IAppContext
    {
        /// <summary>
        /// The interface requires this but imposes no call order; any order depends on the
        /// implementation.
        /// </summary>
        void Initialize();

        GKSettings CurrentSettings { get; }
        GKPinSettings CurrentPinSettings { get; }
        GKStats CurrentStats { get; }

        bool UserActive { get; }

        ConnectedUser CurrentUser { get; }

        // Managers
        UserManager UserManager { get; }
        UserCredentialsManager UserCredentialsManager { get; }
        UserDevicesManager UserDevicesManager { get; }
        NotificationsManager NotificationsManager { get; }
        SecurityManager SecurityManager { get; }
        InactivityLockManager InactivityLockManager { get; }
        FailedLoginManager FailedLoginManager { get; }
        CredentialProviderManager CredentialProviderManager { get; }
        DepositEventManager DepositEventManager { get; }
        ExternalApiManager ExternalApiManager { get; }
        SettingsManager SettingsManager { get; }
        DBAccessSecure DBAccessSecure { get; }
        DBManager DBManager { get; }

        // Networking
        ServerSync Server { get; }
        BLEManager BLEManager { get; }
        AIManager AIManager { get; }
        NFCManager NFCManager { get; }

        // App components
        ResourceManager ResourceManager { get; }
        ApplicationsManager ApplicationsManager { get; }
        CultureInfo CurrentCultureInfo { get; }

        /// <summary>
        /// NamedPipeServer handles a few pipe methods itself and forwards every other request to
        /// Router.Dispatch, using the returned PipeResponse as the reply.
        /// </summary>
        CommunicationRouter Router { get; }

        BroadcastManager BroadcastManager { get; }
        EventPublisher EventPublisher { get; }

        // Remote
        RemoteRequestManager RemoteRequestManager { get; }

        CachedLogonManager CachedLogonManager { get; }
    }
}
