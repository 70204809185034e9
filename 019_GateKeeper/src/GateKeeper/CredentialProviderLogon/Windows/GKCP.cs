/*
 * Implements the Windows credential provider COM object that the logon and unlock screens call to
 * build a single GateKeeper tile. SetUsageScenario stores the scenario and, for logon or unlock
 * only, runs Initialize. Initialize gathers OS and session details into a GKCPData record, wraps
 * it in a CredentialProviderBridge and creates a CredentialPage, which is handed to the OS as the
 * only credential. The bridge's CredentialsReady event is forwarded to the events sink captured in
 * Advise, prompting the OS to query credentials again. SetSerialization takes credentials passed
 * in for a remote session: when they qualify, it unpacks user, domain and blob and pushes the
 * result to the bridge; otherwise it marks RDP handling as blocked. UnAdvise releases the sink and
 * disposes the page.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CredProvider.NET;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;

namespace GateKeeper.CredentialProviderLogon.Windows
{
    /// <summary>
    /// COM-exposed Credential Provider implementation.
    /// This is the Windows Logon entry point.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("b84ca702-35a8-4e67-8d2a-6c2807b297d4")]
    public class GKCP : ICredentialProvider
    {
        /// <summary>
        /// Win32 GetSystemMetrics. Called with SM_REMOTESESSION, it returns nonzero when the
        /// calling process runs in a Remote Desktop session.
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        private static extern Int32 GetSystemMetrics(Int32 nIndex);

        private const Int32 SM_REMOTESESSION = 0x1000;

        static GKCP()
        {
            // Reading a static member of CPLogHelper before any instance exists forces that
            // class's static initialization to run here; the value itself is discarded.
            _ = CPLogHelper.IsInitialized;
        }

        #region Private Members

        /// <summary>
        /// The events sink and its context come from Advise and are cleared in UnAdvise. The
        /// context is passed back on every CredentialsChanged call.
        /// </summary>
        private ICredentialProviderEvents _credentialProviderEvents;
        private UInt64 credentialProviderEventsAdviseContext;
        private CredentialProviderBridge _bridge;
        private CredentialPage _credentialPage;
        /// <summary>
        /// Stays -1 until Initialize reads the real session id.
        /// </summary>
        private int _sessionId = -1;
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO _usage;
        /// <summary>
        /// Defaults to X64 until Initialize detects it. The Kerberos fallback in
        /// SetSerializationImplementation depends on this value.
        /// </summary>
        private System.Runtime.InteropServices.Architecture _architecture = System.Runtime.InteropServices.Architecture.X64;
        private string _domainOrWorkgroup = string.Empty;
        private string _osVersion = "Windows";

        /// <summary>
        /// credssp specific details.
        /// </summary>
        private CredSSPCandidate _pendingCredSSPCandidate;
        /// <summary>
        /// Set in Initialize and read by ShouldInterceptCredSSP, so a serialization arriving before
        /// Initialize sees false and is not intercepted.
        /// </summary>
        private Boolean _isRemote;

        // Field IDs of the tile image and the command link.
        private const UInt32 FIELD_TILE_IMAGE   = 0;
        /// <summary>
        /// These IDs double as the indexes in GetFieldDescriptorAt and must stay 0 and 1 to agree
        /// with the count of 2 in GetFieldDescriptorCount.
        /// </summary>
        private const UInt32 FIELD_RECOVERY_LINK = 1;
        #endregion

        /// <summary>
        /// Driven by the OS; connects the UI with the broker and establishes communication.
        /// </summary>
        private void Initialize()
        {
            // Any exception is logged and swallowed, so a failure part-way leaves whatever fields
            // were already set. SetUsageScenario still reports success in that case.
            try
            {
                CPLogHelper.Info("Called");
                //cleanout previous instances - if something is in progress.
                if (_bridge != null)
                {
                    CPLogHelper.Info("GKCP::Initialize::Disposing old bridge.");
                    // Disposal errors are ignored, so a broken earlier instance cannot block
                    // building a new one on a repeated logon or unlock scenario.
                    try { _bridge.Dispose(); } catch { }
                    _bridge = null;
                }
                if (_credentialPage != null)
                {
                    CPLogHelper.Info("GKCP::Initialize::Cleaning out old credential page.");
                    try { _credentialPage.Dispose(); } catch { }
                    _credentialPage = null;
                }

                _architecture = GenericHelper.GetOSArchitecture();
                CPLogHelper.Info($"OS Architecture: {_architecture}");

                _osVersion = GenericHelper.GetOSVersion();
                CPLogHelper.Info("OS Version: " + _osVersion);

                _domainOrWorkgroup = GenericHelper.GetDomainOrWorkgroup();
                CPLogHelper.Info($"{_domainOrWorkgroup}");

                _sessionId = GenericHelper.GetSessionId();
                CPLogHelper.Info($"Session ID: {_sessionId}");

                // Must be set before appData is built, because IsRemote is copied into it and
                // ShouldInterceptCredSSP reads _isRemote.
                // Mono has no user32: there a remote session is an SSH login's.
                _isRemote = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? GetSystemMetrics(SM_REMOTESESSION) != 0
                    : !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CONNECTION"));
                CPLogHelper.Info($"Is Remote Session: {_isRemote}");

                Bitmap logo = GenericHelper.GetLogo();
                CPLogHelper.Info("GetLogo Called");

                // CredSSPCandidate starts null until SetSerialization supplies one for this
                // scenario; RdpHandlingMode starts Unspecified until SetSerialization sets
                // Intercepted or Blocked.
                _pendingCredSSPCandidate = null;
                // Usage is derived from _usage, which SetUsageScenario stores before calling
                // Initialize. Reordering those two steps would record the previous scenario.
                var appData = new GKCPData
                {
                    OSArchitecture = _architecture,
                    DomainOrWorkgroup = _domainOrWorkgroup,
                    OSVersion = _osVersion,
                    SessionId = _sessionId,
                    Logo = logo,
                    CredSSPCandidate = _pendingCredSSPCandidate,
                    Usage = CPUsageToLoginScenario(_usage),
                    IsRemote = _isRemote,
                    RdpHandlingMode = RdpHandlingMode.Unspecified
                };

                _bridge = new CredentialProviderBridge()
                {
                    GKCPData = appData
                };

                // The bridge is subscribed before the page exists, so a later CredentialsReady
                // reaches NotifyCredentialsReady. That method only acts once Advise has supplied a
                // sink.
                _bridge.CredentialsReady += NotifyCredentialsReady;
                CPLogHelper.Info("Bridge initialized");

                _credentialPage = new CredentialPage(_bridge);
                CPLogHelper.Info("CredentialPage initialized");

                CPLogHelper.Info("Disconnect User");
                //no need to wait here, let the rest of the items complete and if required they will establish themselves as required.
                _ = SafeTask.Run(async () => await DisconnectUser());

                CPLogHelper.Info("Completed");
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"GKCP Initialize Exception::{ex}");
            }
        }

        #region ICredentialProvider Members

        /// <summary>
        /// Logon and unlock both rebuild state through Initialize and return 0. Change password,
        /// CredUI, PLAP and invalid return E_NOTIMPL, and any other value returns E_INVALIDARG.
        /// Example: CPUS_CREDUI stores the scenario but does not run Initialize.
        /// </summary>
        public Int32 SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, UInt32 dwFlags)
        {
            CPLogHelper.Info("==================================================");
            CPLogHelper.Info($"Scenario: {cpus}");
            _usage = cpus;

            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    Initialize();
                    return 0;

                // default login
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                    Initialize();
                    return 0;

                // we cant replace the change password operation and need regular implementation to be present
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                // we dont support CredUI, return not impl
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                // we dont support PLAP, return not impl
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP:
                    return HResultValues.E_NOTIMPL;

                // break for unsupported scenarios
                default:
                    return HResultValues.E_INVALIDARG;
            }
        }

        /// <summary>
        /// Decides first whether to intercept. When it does not, it clears any candidate on the
        /// bridge, marks RdpHandlingMode as Blocked and returns E_NOTIMPL. When it does, it marks
        /// Intercepted before unpacking, so the mode is set even if unpacking later finds nothing
        /// usable. This relies on Initialize having created _bridge.
        /// </summary>
        public Int32 SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            CPLogHelper.Info($"{_usage}:Provider::{pcpcs.clsidCredentialProvider}::AuthPackage::{pcpcs.ulAuthenticationPackage}::");

            if (!ShouldInterceptCredSSP(pcpcs))
            {
                CPLogHelper.Info("Not intercepting incoming credentials.");
                _bridge.SetCredSSPCandidateFromCP(null);
                _bridge.GKCPData.RdpHandlingMode = RdpHandlingMode.Blocked;
                return HResultValues.E_NOTIMPL;
            }

            CPLogHelper.Info("Intercepting incoming credentials.");
            _bridge.GKCPData.RdpHandlingMode = RdpHandlingMode.Intercepted;

            return SetSerializationImplementation(ref pcpcs);
        }

        /// <summary>
        /// Stores the sink and its context and takes an extra COM reference that UnAdvise releases.
        /// A null sink is ignored, and errors are logged while still reporting S_OK.
        /// </summary>
        public Int32 Advise(ICredentialProviderEvents pcpe, UInt64 upAdviseContext)
        {
            try
            {
                CPLogHelper.Info("Called");
                if (pcpe != null)
                {
                    credentialProviderEventsAdviseContext = upAdviseContext;
                    _credentialProviderEvents = pcpe;
                    Marshal.AddRef(Marshal.GetIUnknownForObject(pcpe));
                }
                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"GKCP Advise error: {ex}");
                return HResultValues.S_OK;
            }
        }

        /// <summary>
        /// Releases the reference taken in Advise and disposes the page, after which
        /// GetCredentialCount reports no credentials. The bridge is left in place.
        /// </summary>
        public Int32 UnAdvise()
        {
            CPLogHelper.Info("Called");
            if (_credentialProviderEvents != null)
            {
                Marshal.Release(Marshal.GetIUnknownForObject(_credentialProviderEvents));
                _credentialProviderEvents = null;
                credentialProviderEventsAdviseContext = 0;
            }

            if (_credentialPage != null)
            {
                CPLogHelper.Info("GKCP::Unadvise::Disposing credential page.");
                try { _credentialPage.Dispose(); } catch { }
                _credentialPage = null;
            }

            CPLogHelper.Info("==================================================");
            return HResultValues.S_OK;
        }

        public Int32 GetFieldDescriptorCount(out UInt32 pdwCount)
        {
            // Exactly 2 fields: tile image and recovery link.
            pdwCount = 2;
            return HResultValues.S_OK;
        }

        /// <summary>
        /// Index 0 gives the tile image and index 1 the command link; anything else returns
        /// E_INVALIDARG. The descriptor is copied into a block from AllocCoTaskMem, and that
        /// block's address is written into the caller's ppcpfd slot. The block is not freed here,
        /// so ownership passes to the caller.
        /// </summary>
        public Int32 GetFieldDescriptorAt(UInt32 dwIndex, [Out] IntPtr ppcpfd)
        {
            try
            {
                _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR field;

                switch (dwIndex)
                {
                    case FIELD_TILE_IMAGE:
                        field = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                        {
                            cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE,
                            dwFieldID = FIELD_TILE_IMAGE,
                            pszLabel = "GATEKEEPER LOGIN"
                        };
                        break;

                    case FIELD_RECOVERY_LINK:
                        field = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                        {
                            cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK,
                            dwFieldID = FIELD_RECOVERY_LINK,
                            pszLabel = "Launch GateKeeper Login"
                        };
                        break;

                    default:
                        return HResultValues.E_INVALIDARG;
                }

                // Marshal to unmanaged memory and write the pointer to the struct into ppcpfd.
                IntPtr structPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(field));
                Marshal.StructureToPtr(field, structPtr, false);
                Marshal.StructureToPtr(structPtr, ppcpfd, false);

                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"GetFieldDescriptorAt error: {ex}");
                return HResultValues.E_FAIL;
            }
        }

        public Int32 GetCredentialCount(out UInt32 pdwCount, out UInt32 pdwDefault, out Int32 pbAutoLogonWithDefault)
        {
            // Without a page, before Initialize or after UnAdvise, it reports no credentials. With
            // a page it reports one credential at index 0 and sets auto-logon with the default to
            // 1.
            if (_credentialPage == null)
            {
                pdwCount = 0;
                pdwDefault = 0;
                pbAutoLogonWithDefault = 0;
                return HResultValues.S_OK;
            }

            pdwCount = 1;
            pdwDefault = 0;
            pbAutoLogonWithDefault = 1;

            return HResultValues.S_OK;
        }

        public Int32 GetCredentialAt(UInt32 dwIndex, out ICredentialProviderCredential ppcpc)
        {
            // dwIndex is not checked, so every index returns the single page. Without a page it
            // returns 1 with a null credential rather than S_OK.
            if (_credentialPage == null)
            {
                ppcpc = null;
                return 1;
            }

            ppcpc = _credentialPage;

            return HResultValues.S_OK;
        }

        #endregion

        /// <summary>
        /// Invoked when a notification to update the credential list has been sent by the bridge.
        /// Passes this to the OS for display.
        /// </summary>
        public void NotifyCredentialsReady()
        {
            CPLogHelper.Info("NotifyCredentialsReady called");
            // Does nothing until Advise has stored a sink, so readiness signals raised before that
            // are dropped.
            if (_credentialProviderEvents != null)
            {
                _credentialProviderEvents.CredentialsChanged(credentialProviderEventsAdviseContext);
            }
        }

        /// <summary>
        /// Marks the user as disconnected if the user was previously logged in. 
        /// </summary>
        private async Task DisconnectUser()
        {
            // Runs on a background task started by Initialize and nothing awaits it, so all
            // failures are caught and logged here.
            try
            {
                var disconnected = await _credentialPage.DisconnectUser();
                CPLogHelper.Info($"DisconnectUser completed::Result={disconnected}.");
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Exception in DisconnectUser: {ex}");
            }
        }

        /// <summary>
        /// Determines whether GateKeeper should intercept incoming credentials.
        ///
        /// We intercept only if this is a remote session, the usage scenario is
        /// logon or unlock, and the incoming serialization names our own provider CLSID.
        ///
        /// All other serializations are rejected with HResultValues.E_NOTIMPL.
        /// </summary>
        private bool ShouldInterceptCredSSP(_CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            // The checks run in order: remote session, then logon or unlock scenario, then CLSID.
            // Example: a remote logon whose serialization names another provider's CLSID returns
            // false, and SetSerialization answers E_NOTIMPL.
            if (!_isRemote)
            {
                return false;
            }

            if (_usage != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON &&
                _usage != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
            {
                return false;
            }

            // Intercept only when our own CLSID is present.
            if (pcpcs.clsidCredentialProvider != new Guid("b84ca702-35a8-4e67-8d2a-6c2807b297d4"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Core serialization handler.
        /// Attempts to recover username/domain and the underlying authentication blob,
        /// first through CredUnpackAuthenticationBuffer and then through a
        /// kerb interactive unpack.
        /// </summary>
        private int SetSerializationImplementation(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            // Every path returns S_OK, including caught exceptions, so the OS never sees an
            // unpacking failure. After an exception the candidate fields keep whatever they held
            // before.
            try
            {
                // An empty length or a null buffer clears the candidate both locally and on the
                // bridge.
                if (pcpcs.cbSerialization == 0 || pcpcs.rgbSerialization == IntPtr.Zero)
                {
                    CPLogHelper.Warn("Empty serialization received. Ignoring.");
                    _pendingCredSSPCandidate = null;
                    if (_bridge != null && _bridge.GKCPData != null)
                    {
                        _bridge.SetCredSSPCandidateFromCP(null);
                    }
                    return HResultValues.S_OK;
                }
                else
                {
                    byte[] serialized = new byte[pcpcs.cbSerialization];

                    // Copies cbSerialization bytes out of unmanaged memory; the count is cast to
                    // int for Marshal.Copy.
                    Marshal.Copy(pcpcs.rgbSerialization, serialized, 0, (int)pcpcs.cbSerialization);

                    bool success =
                        CredentialPackingHelper.TryUnpackWithCredUnpackAuthenticationBuffer(
                            serialized,
                            out string userName,
                            out string domain,
                            out byte[] originalBlob);

                    if (!success)
                    {
                        // The fallback writes the user, domain and blob afresh and takes the
                        // architecture, because the packed Kerberos logon structure holds
                        // pointer-sized fields.
                        success =
                            KerberosPackingHelper.TryUnpackKerbInteractive(
                                serialized,
                                _architecture,
                                out userName,
                                out domain,
                                out originalBlob);
                    }

                    // Only a successful unpack yields a candidate. When both attempts fail, the
                    // candidate becomes null, and that null is pushed to the bridge, replacing any
                    // earlier one.
                    _pendingCredSSPCandidate = success
                        ? new CredSSPCandidate
                        {
                            UserName = userName,
                            Domain = domain,
                            OriginalBlob = originalBlob
                        }
                        : null;

                    if (_bridge != null && _bridge.GKCPData != null)
                    {
                        _bridge.SetCredSSPCandidateFromCP(_pendingCredSSPCandidate);
                    }

                    // Logs only the user and domain. The null-conditional operators leave those
                    // parts empty when there is no candidate.
                    CPLogHelper.Info("CredSSPCandidate::" + _pendingCredSSPCandidate?.UserName + "::" + _pendingCredSSPCandidate?.Domain);
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Error(ex, "Error in SetSerialization");
            }
            return HResultValues.S_OK;
        }

        /// <summary>
        /// converts credssp usage to provider required usage.
        /// </summary>
        private LoginScenario CPUsageToLoginScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario)
        {
            // Maps each known scenario one to one. CPUS_INVALID and any unknown value map to
            // LoginScenario.None.
            switch (usageScenario)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                    return LoginScenario.Logon;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    return LoginScenario.Unlock;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                    return LoginScenario.PasswordChange;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                    return LoginScenario.CredUI;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP:
                    return LoginScenario.PLAP;
                default:
                    return LoginScenario.None;
            }
        }
    }
}
