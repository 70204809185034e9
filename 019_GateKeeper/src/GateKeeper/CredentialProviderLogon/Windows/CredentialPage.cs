using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows;
using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProviderLogon.Windows
{
    /// <summary>
    /// ClassInterfaceType.None means no class interface is generated, so COM clients reach this
    /// object only through the interfaces it implements.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.None)]
    public class CredentialPage : ICredentialProviderCredential, IDisposable
    {
        /// <summary>
        /// OnShowWindow sets this to true and OnHideWindow sets it to false. The window is handed a
        /// lambda that reads this field rather than a copied value, so a later read through it
        /// reflects any deselection that has happened since.
        /// </summary>
        private bool _isActuallySelected;
        /// <summary>
        /// Supplies the request data (GKCPData), the gathered LoginCredential and the OnLoginResult
        /// and OnConnectUser callbacks. It is read both on COM call threads and on SafeTask
        /// background work.
        /// </summary>
        private readonly CredentialProviderBridge _bridge;
        /// <summary>
        /// The window is held as an object so that this page's type loads where WPF is missing (Mono resolves the
        /// types of fields when it loads a class); the window's own type is resolved only where it is used.
        /// </summary>
        private object _windowObject;
        /// <summary>
        /// Typed view over _windowObject. It reads as null until EnsureWindow creates a window, and
        /// it stays null when EnsureWindow skips creation.
        /// </summary>
        private GKCPWindow? _window { get => (GKCPWindow)_windowObject; set => _windowObject = value; }
        private readonly object _windowLock = new object();

        /// <summary>
        /// Only stores the bridge. The window is not built here but deferred to EnsureWindow at the
        /// first show request.
        /// </summary>
        public CredentialPage(CredentialProviderBridge bridge)
        {
            CPLogHelper.Info("Called");
            _bridge = bridge;
            CPLogHelper.Info("Initializing GKCPWindow");
        }

        #region ICredentialProviderCredential

        /// <summary>
        /// The events sink passed in is not kept. The call is used only as one more trigger to show
        /// the window, and a failure is logged while S_OK is still returned so the logon UI carries
        /// on.
        /// </summary>
        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            try
            {
                CPLogHelper.Info("Called");
                OnShowWindow("Advise");

                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Advise error: {ex}");
                return HResultValues.S_OK;
            }
        }

        /// <summary>
        /// Advise keeps nothing from the sink, so there is nothing to release here.
        /// </summary>
        public int UnAdvise()
        {
            CPLogHelper.Info("Called");
            return HResultValues.S_OK;
        }

        /// <summary>
        /// pbAutoLogon is 0 on both paths, so selecting the tile never by itself asks Windows to
        /// request serialization at once.
        /// </summary>
        public int SetSelected(out int pbAutoLogon)
        {
            try
            {
                CPLogHelper.Info("Called");
                pbAutoLogon = 0;
                OnShowWindow("SetSelected");
                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"SetSelected error: {ex}");
                pbAutoLogon = 0;
                return HResultValues.S_OK;
            }
        }

        /// <summary>
        /// Any exception from hiding is logged and S_OK is returned, so deselection always looks
        /// successful to Windows.
        /// </summary>
        public int SetDeselected()
        {
            try
            {
                CPLogHelper.Info("Called");
                OnHideWindow("SetDeselected");
                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"SetDeselected error: {ex}");
                return HResultValues.S_OK;
            }
        }

        /// <summary>
        /// Only two field IDs are answered: 0 for the header and 1 for the command link. Both are
        /// displayed only in the selected tile and neither takes focus. Any other ID, and any
        /// exception, yields hidden plus E_INVALIDARG.
        /// </summary>
        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs,
            out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            try
            {
                CPLogHelper.Info($"Called for field ID: {dwFieldID}");
                if (dwFieldID == 0)
                {
                    //HeaderField
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                    pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
                    return HResultValues.S_OK;
                }

                if (dwFieldID == 1)
                {
                    //RecoveryLink
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                    pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
                    return HResultValues.S_OK;
                }

                pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
                return HResultValues.E_INVALIDARG;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"GetFieldState error: {ex}");
                pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
                return HResultValues.E_INVALIDARG;
            }
        }

        /// <summary>
        /// Uses the same two IDs as GetFieldState. An unknown ID returns a null string with
        /// E_INVALIDARG, while an exception returns an empty string with S_OK.
        /// </summary>
        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            try
            {
                if (dwFieldID == 0)
                {
                    //HeaderField
                    ppsz = "GATEKEEPER LOGIN";
                    return HResultValues.S_OK;
                }

                if (dwFieldID == 1)
                {
                    //RecoveryLink
                    ppsz = "Launch GateKeeper Login";
                    return HResultValues.S_OK;
                }

                // The null-forgiving operator only silences the nullable warning; the caller
                // really receives null on this path.
                ppsz = null!;
                return HResultValues.E_INVALIDARG;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"GetStringValue error: {ex}");
                ppsz = string.Empty;
                return HResultValues.S_OK;
            }
        }

        /// <summary>
        /// ID 0 is answered here with the logo bitmap, and in GetStringValue with the header text.
        /// If the bridge, GKCPData or Logo is null, the conditional chain yields IntPtr.Zero and
        /// S_OK is still returned.
        /// </summary>
        public int GetBitmapValue(uint dwFieldID, out nint phbmp)
        {
            try
            {
                if (dwFieldID == 0)
                {
                    //Icon
                    phbmp = _bridge?.GKCPData?.Logo?.GetHbitmap() ?? IntPtr.Zero;
                    return HResultValues.S_OK;
                }

                phbmp = IntPtr.Zero;
                return HResultValues.E_INVALIDARG;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"GetBitmapValue error: {ex}");
                phbmp = IntPtr.Zero;
                return HResultValues.S_OK;
            }
        }

        /// <summary>
        /// The tile has no checkbox, submit button, combo box or editable text, so this getter and
        /// the ones after it return E_NOTIMPL with zeroed or empty outputs. The setters return
        /// E_NOTIMPL without acting.
        /// </summary>
        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            pbChecked = 0;
            ppszLabel = string.Empty;
            return HResultValues.E_NOTIMPL;
        }

        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            pdwAdjacentTo = 0;
            return HResultValues.E_NOTIMPL;
        }

        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            pcItems = 0;
            pdwSelectedItem = 0;
            return HResultValues.E_NOTIMPL;
        }

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            ppszItem = string.Empty;
            return HResultValues.E_NOTIMPL;
        }

        public int SetStringValue(uint dwFieldID, string psz)
        {
            return HResultValues.E_NOTIMPL;
        }

        public int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            return HResultValues.E_NOTIMPL;
        }

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            return HResultValues.E_NOTIMPL;
        }

        /// <summary>
        /// Only field 1, the command link, is acted on. The show runs on a SafeTask so this COM
        /// call returns S_OK at once instead of waiting on the window's dispatcher.
        /// </summary>
        public int CommandLinkClicked(uint dwFieldID)
        {
            try
            {
                if (dwFieldID != 1)
                {
                    return HResultValues.E_INVALIDARG;
                }
                
                CPLogHelper.Info("Recovery command link clicked.");

                SafeTask.Run(() =>
                {
                    try
                    {
                        OnShowWindow("RecoveryLink");
                    }
                    catch (Exception recoveryEx)
                    {
                        // worst case, something is not initialized, so credential page will show GK login page
                        CPLogHelper.Error($"Recovery link error: {recoveryEx}");
                    }
                });

                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"CommandLinkClicked error: {ex}");
                return HResultValues.S_OK;
            }
        }

        /// <summary>
        /// There are four kinds of outcome. With no bridge or credential it returns NOT_FINISHED,
        /// with an incomplete credential it returns NO_CREDENTIAL_FINISHED and a report, after
        /// successful packing it returns RETURN_CREDENTIAL_FINISHED, and after a packing failure or
        /// exception it returns NO_CREDENTIAL_FINISHED with an error icon. Every path returns S_OK.
        /// </summary>
        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            CPLogHelper.Info(
                $"Usage::{_bridge?.GKCPData?.Usage}, SessionId::{_bridge?.GKCPData?.SessionId}, OSArchitecture::{_bridge?.GKCPData?.OSArchitecture}");

            // Gate: without valid credentials we must block the logon attempt to
            //       honor the gatekeeper model and avoid bypass.
            if (_bridge == null || _bridge.LoginCredential == null)
            {
                // Unlike the FINISHED results further down, NOT_FINISHED tells Windows that no
                // credential is ready yet rather than that the attempt is over, and no report is
                // sent to the bridge.
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                pcpcs = default;
                ppszOptionalStatusText = string.Empty;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                return HResultValues.S_OK;
            }

            // These reads sit before the try block. A null LoginCredential has already returned
            // above, so they cannot fail on that.
            var userName = _bridge.LoginCredential.UserName;
            var password = _bridge.LoginCredential.Password;
            var domain = _bridge.LoginCredential.Domain;

            try
            {
                // Only whether the password is empty gets logged, never its value.
                CPLogHelper.Info($"User: {domain}\\{userName}, Password: {(string.IsNullOrEmpty(password) ? "not provided" : "provided")}");

                // All three parts are required. For example, a user name and password with an
                // empty domain still takes this path and is reported as incomplete.
                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(domain))
                {
                    // The report runs on a SafeTask so the bridge call stays off this COM thread.
                    // The result goes back to Windows without waiting for it.
                    SafeTask.Run(() =>
                    {
                        ReportIncompleteLoginToBridge("Credentials not provided", GateKeeperStatusIcon.Error);
                    });

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
                    pcpcs = default;
                    ppszOptionalStatusText = string.Empty;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return HResultValues.S_OK;
                }

                // Only the unlock scenario uses the Kerberos packer. Every other Usage value falls
                // through to CredentialPackingHelper below.
                if (_bridge.GKCPData.Usage == LoginScenario.UnlockWorksation)
                {
                    // Inside this branch the conversion always yields CPUS_UNLOCK_WORKSTATION,
                    // because the branch runs only for that scenario.
                    var usagefromBridge = LoginScenarioToCPUsage(_bridge.GKCPData.Usage);
                    CPLogHelper.Info($"Attempt to login with:{usagefromBridge}");

                    pcpcs = default;

                    // Starting at Zero makes the free below run only when the helper left an
                    // allocation behind despite failing.
                    var pPackedCredPtr = IntPtr.Zero;
                    if (KerberosPackingHelper.TryPackUnlockWorkstationCredentials(domain, userName, password, usagefromBridge,
                            _bridge.GKCPData.OSArchitecture, out pPackedCredPtr, out var outSize))
                    {
                        CPLogHelper.Info($"Kerberos packing for unlock workstation succeeded");

                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                        // On success the packed buffer is not freed here; its pointer is placed in
                        // the serialization handed back to Windows.
                        FillSerializationStruct(pPackedCredPtr, outSize, out pcpcs, out ppszOptionalStatusText,
                            out pcpsiOptionalStatusIcon);
                        // The window is hidden only after the outputs are set, so a failure inside
                        // the hide cannot change what Windows receives.
                        HideWindowForSystemDialog("GetSerialization success::CP_UNLOCK_WORKSTATION");
                        return HResultValues.S_OK;
                    }

                    // Pack failed — free any allocated memory!
                    if (pPackedCredPtr != IntPtr.Zero)
                    {
                        // FreeCoTaskMem matches only memory from the COM task allocator, so the
                        // packers must allocate that way.
                        Marshal.FreeCoTaskMem(pPackedCredPtr);
                    }

                    CPLogHelper.Warn("Failed to pack credentials");

                    SafeTask.Run(() =>
                    {
                        ReportIncompleteLoginToBridge("Failed to pack credentials", GateKeeperStatusIcon.Error);
                    });

                    // On packing failure the window is hidden and Windows gets a status text and
                    // an error icon, unlike the incomplete-credential path, which returns neither.
                    HideWindowForSystemDialog("GetSerialization packing failure");
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
                    ppszOptionalStatusText = "Failed to pack credentials";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    return HResultValues.S_OK;
                }

                // Despite the log text, this path serves every scenario except workstation unlock.
                CPLogHelper.Info($"Attempt to login with CRED_UI and CPUS_LOGON");
                
                pcpcs = default;
                var pPackedCredPtr2 = IntPtr.Zero;
                // Mirrors the unlock branch: ownership of the buffer on success, freeing on
                // failure, a background report and the window hidden.
                if (CredentialPackingHelper.TryPackCredentials(domain, userName, password, out pPackedCredPtr2,
                        out int packedLength))
                {
                    CPLogHelper.Info($"CredPack standard succeeded");

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    FillSerializationStruct(pPackedCredPtr2, packedLength, out pcpcs, out ppszOptionalStatusText,
                        out pcpsiOptionalStatusIcon);
                    HideWindowForSystemDialog("GetSerialization success::CP_LOGON");
                    return HResultValues.S_OK;
                }

                // Pack failed — free any allocated memory!
                if (pPackedCredPtr2 != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pPackedCredPtr2);
                }

                CPLogHelper.Warn("Failed to pack credentials");

                SafeTask.Run(() =>
                {
                    ReportIncompleteLoginToBridge("Failed to pack credentials", GateKeeperStatusIcon.Error);
                });

                HideWindowForSystemDialog("GetSerialization packing failure");
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
                ppszOptionalStatusText = "Failed to pack credentials";
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                // No return is made here. Control goes on to the shared failure path after the
                // block, which assigns every out parameter afresh.
                CPLogHelper.Error("Exception in GetSerialization: " + ex);
                // Fall through to error handling below
            }

            // Shared ending for exceptions: it reports Incomplete to the bridge and returns
            // NO_CREDENTIAL_FINISHED with an error icon and empty text.
            SafeTask.Run(() =>
            {
                ReportIncompleteLoginToBridge("Ending GetSerialization with no credentials", GateKeeperStatusIcon.Error);
            });

            CPLogHelper.Warn("Ending GetSerialization with no credentials");
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
            pcpcs = default;
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
            return HResultValues.S_OK;
        }

        /// <summary>
        /// Windows reports the logon outcome here as NTSTATUS values. The uint casts keep the bit
        /// pattern, so for example -1 becomes 0xFFFFFFFF before mapping.
        /// </summary>
        public int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            try
            {
                CPLogHelper.Info($"ntsStatus::{ntsStatus:X}::ntsSubstatus::{ntsSubstatus:X}");

                OnLoginResult((uint)ntsStatus, (uint)ntsSubstatus);

                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"ReportResult error: {ex}");
            }
            finally
            {
                // The finally block assigns the out parameters on both paths. Null text and
                // CPSI_NONE mean this provider adds no status message of its own.
                ppszOptionalStatusText = null!;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            }

            return HResultValues.S_OK;
        }

        /// <summary>
        /// Maps the status once to pick a branch. It reports to the bridge in the background,
        /// connects the user only on success, and in every non-throwing case tries to hide the
        /// window.
        /// </summary>
        private void OnLoginResult(uint ntStatus, uint subStatus)
        {
            try
            {
                LoginResult loginResult
                    = GenericHelper.MapCPStatusToLoginResult(ntStatus, subStatus);

                // ReportLoginResultToBridge maps the raw status again itself, so the report does
                // not depend on loginResult from this method.
                SafeTask.Run(() => { ReportLoginResultToBridge(ntStatus, subStatus); });

                if (loginResult is LoginResult.Success)
                {
                    // If LoginCredential is null at this point, the throw is caught below, and
                    // neither the connect task nor HideWindowForSystemDialog runs.
                    CPLogHelper.Info($"Login successful for user: " +
                                     $"{_bridge.LoginCredential.Domain}\\" +
                                     $"{_bridge.LoginCredential.UserName}");

                    SafeTask.Run(() => { CallConnectUserOnBridge(); });
                }
                else
                {
                    CPLogHelper.Warn($"Login failed with result: {loginResult}");
                }

                HideWindowForSystemDialog("OnLoginResult");
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error processing login result: {ex}");
            }
        }

        /// <summary>
        /// Builds an Incomplete response with zero NTSTATUS and substatus, since no logon was
        /// attempted. Any exception from the bridge, including a null bridge, is only logged.
        /// </summary>
        private void ReportIncompleteLoginToBridge(string message, GateKeeperStatusIcon icon)
        {
            try
            {
                LoginResultResponse data = new()
                {
                    NtStatus = 0,
                    SubStatus = 0,
                    LoginResult = LoginResult.Incomplete,
                    Message = message,
                    Icon = icon
                };

                _bridge.OnLoginResult(data);
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error processing incomplete login: {ex}");
            }
        }

        /// <summary>
        /// The LoginResult, message text and icon all come from GenericHelper mappings of the same
        /// status pair, so they always describe the same outcome.
        /// </summary>
        private void ReportLoginResultToBridge(uint NtStatus, uint SubStatus)
        {
            try
            {
                LoginResult loginResult = GenericHelper.MapCPStatusToLoginResult(NtStatus, SubStatus);
                string message = GenericHelper.MapLoginResultToMessage(loginResult);

                GateKeeperStatusIcon icon = GenericHelper.MapLoginResultToIcon(loginResult);

                LoginResultResponse data = new()
                {
                    NtStatus = NtStatus,
                    SubStatus = SubStatus,
                    LoginResult = loginResult,
                    Message = message,
                    Icon = icon
                };

                _bridge.OnLoginResult(data);
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"Error ReportLoginResultToBridge: {ex}");
            }
        }

        /// <summary>
        /// Calls the bridge's OnConnectUser async method but with a race against a 500ms timer 
        /// to protect the Windows Cred Provider framework's callback timeout
        /// </summary>
        private void CallConnectUserOnBridge()
        {
            // This runs inside the SafeTask started by OnLoginResult, so the 500 ms wait blocks a
            // background thread, not the COM call. If the task faults within the window, Wait
            // throws and the outer catch logs it.
            try
            {
                // 1. Start the bridge task
                Task connect = _bridge.OnConnectUser();

                // 2. Wait a maximum of 500ms
                // If connect task takes more than 500ms, then we let it run in the background
                if (connect.Wait(500))
                {
                    // It finished fast! Check for any immediate errors
                    connect.GetAwaiter().GetResult();
                    CPLogHelper.Info("OnConnectUser completed within CP wait window.");
                }
                else
                {
                    // It is taking longer than 500ms.
                    // We keep the task running in the background so it eventually finishes.
                    
                    CPLogHelper.Warn("OnConnectUser still running after 500ms, continuing in background...");
                    
                    // fire and forget continuation to catch background errors
                    connect.ContinueWith(t => 
                    {
                        // The continuation only logs: a fault logs the base exception's message,
                        // and anything else, including cancellation, logs completion.
                        if (t.IsFaulted) CPLogHelper.Error($"OnConnectUser failed asynchronously: {t.Exception?.GetBaseException().Message}");
                        else CPLogHelper.Info("OnConnectUser completed in background.");
                    });
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"CallConnectUserOnBridge error: {ex}");
            }
        }

        /// <summary>
        /// Opens an untrusted LSA connection, looks up the package ID for "Negotiate" and
        /// deregisters the handle. Only the lookup's status is returned, and
        /// FillSerializationStruct discards it.
        /// </summary>
        private int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            var ret = PInvoke.LsaConnectUntrusted(out var lsaHandle);

            using (var negotiateString = new PInvoke.LsaStringWrapper("Negotiate"))
            {
                ret = PInvoke.LsaLookupAuthenticationPackage(lsaHandle, ref negotiateString._string, out authPackage);
            }

            PInvoke.LsaDeregisterLogonProcess(lsaHandle);

            return (int)ret;
        }

        /// <summary>
        /// The struct points at the caller's packed buffer rather than a copy. The byte count is
        /// cast to uint, and a success icon is set for every caller.
        /// </summary>
        private void FillSerializationStruct(IntPtr inCredBuffer, int inCredSize,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

            // Retrieve the negotiate authorization package.
            RetrieveNegotiateAuthPackage(out var authPackage);

            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
            {
                ulAuthenticationPackage = authPackage,
                clsidCredentialProvider = Guid.Parse("{B84CA702-35A8-4e67-8D2A-6C2807B297D4}"),
                rgbSerialization = inCredBuffer,
                cbSerialization = (uint)inCredSize
            };
        }

        /// <summary>
        /// Awaits the disconnect API call and returns only its Succeeded flag; any exception
        /// reaches the awaiting caller.
        /// </summary>
        public async Task<bool> DisconnectUser() => (await APICalls.CPDisconnectUser()).Succeeded;

        /// <summary>
        /// A scenario not listed maps to CPUS_INVALID. Here it is called only from the unlock
        /// branch of GetSerialization.
        /// </summary>
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO LoginScenarioToCPUsage(LoginScenario usageScenario)
        {
            return usageScenario switch
            {
                LoginScenario.Logon => _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON,
                LoginScenario.UnlockWorksation => _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION,
                LoginScenario.ChangePassword => _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD,
                LoginScenario.CredUI => _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI,
                LoginScenario.Plap => _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP,
                _ => _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID
            };
        }
        
        /// <summary>
        /// Lazily construct GKCPWindow if not already created.
        /// Respects the RDP+CredSSP passthrough flow: skip window creation.
        /// </summary>
        private void EnsureWindow()
        {
            // Once a window exists it is reused, so at most one is built per page. When creation
            // is skipped for CredSSP, _window stays null and the check runs again on each later
            // show.
            if (_window != null)
                return;
            
            // GKCPData is used without a null check, so a missing request object makes
            // OnShowWindow throw to its caller's catch.
            var cpRequest = _bridge.GKCPData;

            CPLogHelper.Info($"IsRemote::{cpRequest.IsRemote}::RdpHandlingMode::{cpRequest.RdpHandlingMode}::HasCredSSP::{cpRequest.CredSSPCandidate != null}");
            
            // RDP + CredSSP: if credentials arrived via CredSSP, go straight to serialization and do not show our UI window
            if (cpRequest.IsRemote && cpRequest.RdpHandlingMode == RdpHandlingMode.CredSSP)
            {
                CPLogHelper.Info("Remote session with CredSSP passthrough detected, not creating GKCPWindow.");
                return;
            }

            CPLogHelper.Info("Initializing GKCPWindow in EnsureWindow");
            // A WPF window belongs to the Dispatcher of the thread that creates it. Whichever
            // caller gets here first decides which thread the later CheckAccess tests compare
            // against.
            _window = new GKCPWindow(_bridge);
        }
        
        private void OnShowWindow(string source = null)
        {
            CPLogHelper.Info($"CredentialPage OnShowWindow called from {source}");
            // The flag is set before EnsureWindow, so it reads true even when the window is
            // skipped or creation throws.
            _isActuallySelected = true;

            // Lazily construct window only when the tile is actually selected,
            // so RDP+CredSSP passthrough direct-serialization sessions skip it.
            EnsureWindow();

            // If window was deliberately skipped (RDP+CredSSP path), do nothing
            if (_window == null)
            {
                CPLogHelper.Info($"OnShowWindow suppressed ({source}) — no GKCPWindow.");
                return;
            }

            // Use Dispatcher to call method on the Window object
            if (!_window.Dispatcher.CheckAccess())
            {
                CPLogHelper.Info($"Invoking ShowOnSetSelected on Dispatcher from {source}");
                // Invoke is synchronous, so the caller blocks until ShowOnSetSelected has run on
                // the window's thread.
                _window.Dispatcher.Invoke(() =>
                {
                    _window.ShowOnSetSelected(() => _isActuallySelected);
                });
            }
            else
            {
                CPLogHelper.Info($"Calling ShowOnSetSelected directly from {source}");
                _window.ShowOnSetSelected(() => _isActuallySelected);
            }
        }
        
        private void OnHideWindow(string source = null)
        {
            CPLogHelper.Info($"CredentialPage OnHideWindow called from {source}");
            // The flag is cleared first, whether or not a window exists, so any later read through
            // the lambda given in OnShowWindow returns false.
            _isActuallySelected = false;

            // IsLoaded keeps a window that was built but never shown from being hidden.
            if (_window != null && _window.IsLoaded)
            {
                CPLogHelper.Info("Hiding GKCPWindow");
                // Use Dispatcher to call method on the Window object
                if (!_window.Dispatcher.CheckAccess())
                {
                    CPLogHelper.Info("Invoking HideOnSetDeselected on Dispatcher");
                    _window.Dispatcher.Invoke(() => _window.HideOnSetDeselected());
                }
                else
                {
                    CPLogHelper.Info("Calling HideOnSetDeselected directly");
                    _window.HideOnSetDeselected();
                }
            }
        }

        /// <summary>
        /// Unlike OnHideWindow, this leaves _isActuallySelected unchanged and uses BeginInvoke, so
        /// callers such as GetSerialization never wait for the window's thread.
        /// </summary>
        private void HideWindowForSystemDialog(string source)
        {
            // The local function reads _window only when it runs. If it was queued and Dispose has
            // cleared the field by then, the inner catch logs the resulting exception.
            void hide()
            {
                try
                {
                    // lower its z-order so system UI can appear above it
                    _window.Topmost = false;

                    // If window is already visible, hide it so Windows system UI can appear
                    if (_window.IsVisible)
                    {
                        CPLogHelper.Info("Hiding GKCPWindow to yield to system UI.");
                        _window.HideOnSetDeselected();
                    }
                }
                catch (Exception ex)
                {
                    CPLogHelper.Error($"HideWindowForSystemDialog (inner) error: {ex}");
                }
            }
            
            CPLogHelper.Info("CredentialPage::HideWindowForSystemDialog called from " + source);
            try
            {
                if (_window == null)
                    return;

                // If we're on the window's dispatcher thread, call directly
                if (_window.Dispatcher.CheckAccess())
                {
                    // Called directly on the owning thread, the hide happens before this method
                    // returns; otherwise it happens later on the dispatcher.
                    hide();
                }
                else
                {
                    // If we're on a different thread, invoke on window's Dispatcher asynchronously
                    _window.Dispatcher.BeginInvoke(new Action(hide));
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Error($"HideWindowForSystemDialog error: {ex}");
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Close is called on the current thread without the dispatcher. If that is not the
        /// window's thread, WPF throws, the warning is logged and the reference stays set.
        /// </summary>
        public void Dispose()
        {
            try
            {
                CPLogHelper.Info("CredentialPage::Dispose");
                if (_window != null)
                {
                    _window.Close();
                    _window = null;
                }
            }
            catch (Exception ex)
            {
                CPLogHelper.Warn($"Dispose failed: {ex}");
            }
        }
        
        #endregion
    }
}
