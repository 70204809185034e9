/*
 * Implements the Windows credential-provider credential interface as an abstract page. A subclass
 * supplies the page's controls, its page identity and its login logic, and this class answers the
 * host's per-field calls by using the field ID as an index into that control list and branching on
 * the control's runtime type. When the host asks for serialization, the subclass's OnLogin result
 * does one of three things: it moves to another page, reports a status message, or gets packed
 * into a credential buffer tagged with the Negotiate package. ReportResult turns the host's status
 * codes into a login result, and OnLoginResult uses that result to pick the next page. Navigation
 * and connection calls go through the shared context. A one-shot timer returns to the home page
 * after an idle period.
 */
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;

namespace GateKeeper.CredentialProvider.Windows
{
    [ClassInterface(ClassInterfaceType.None)]
    public abstract class CredentialPage : IConnectableCredentialProviderCredential
    {
        #region Public Properties

        /// <summary>
        /// Set by Advise and cleared by UnAdvise. Controls that push changes to the host call
        /// through this sink, so those changes need the page to be advised first.
        /// </summary>
        public ICredentialProviderCredentialEvents Events { get; private set; }
        /// <summary>
        /// Shared with every page built from it. The read-only properties below read through to it
        /// on each access and keep no copy.
        /// </summary>
        public IGKCPContext Context { get; private set; }

        public bool IsRemote => Context.IsRemote;

        public Bitmap Logo => Context.Logo;
        public string StatusText => Context.StatusText;
        public string LockoutText => Context.LockoutText;
        public CPClientStatus ClientStatus => Context.ClientStatus;
        public GateKeeperServiceState ServiceState => Context.ServiceState;
        public Architecture Architecture => Context.Architecture;
        public bool IsCredSSPCandidateSet => Context.IsCredSSPCandidateSet;
        public CredSSPCandidate CredSSPCandidate => Context.CredSSPCandidate;
        public int SessionId => Context.SessionId;
        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Usage => Context.Usage;

        public IReadOnlyList<CredentialControl> Controls => _controls;
        public LoginPages PageInfo => _pageInfo;

        #endregion

        #region Control Properties

        /// <summary>
        /// Each read creates a new control instance, so a page should read it once while building
        /// its list; IndexOf finds controls by their position in that list.
        /// </summary>
        public CredentialControl IconControl => new TileImageControl(this, Logo);
        public CredentialControl TitleControl => new TileTextControl(this, "GATEKEEPER");
        /// <summary>
        /// Each read builds a new link whose Clicked handler returns to the context's home page.
        /// </summary>
        public CommandLinkControl HomeControl
        {
            get
            {
                var clink = new CommandLinkControl(this, "Home");
                clink.Clicked += (c, e) => GoToHomePage();
                return clink;
            }
        }
        /// <summary>
        /// Each read builds a new link that switches to a fresh LoginOptionsPage sharing this
        /// page's context.
        /// </summary>
        public CommandLinkControl SigninOptionsControl
        {
            get
            {
                var clink = new CommandLinkControl(this, "Sign-in options");
                clink.Clicked += (c, e) => ChangePage(new LoginOptionsPage(Context));
                return clink;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// The standard COM "not implemented" HResultValues. It is returned for field IDs whose control
        /// type does not support the call.
        /// </summary>
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        /// <summary>
        /// Idle period for StartTimeout, converted to milliseconds there (120 becomes 120000).
        /// Subclasses may change it before they start the timer.
        /// </summary>
        protected int _timeoutSeconds = 120;
        /// <summary>
        /// A control's field ID is its position in this list, and the order is fixed at
        /// construction.
        /// </summary>
        private readonly List<CredentialControl> _controls;
        private readonly LoginPages _pageInfo;
        /// <summary>
        /// Set by TryLogin, reported as auto-logon by SetSelected, and cleared when
        /// GetSerialization finishes on any path.
        /// </summary>
        private bool tryLogin = false;
        /// <summary>
        /// Null whenever no timeout is pending.
        /// </summary>
        protected Timer _timeoutTimer;

        #endregion

        #region Constructors

        /// <summary>
        /// Context is assigned first because GetControls and GetPageInfo are virtual calls that run
        /// before the subclass constructor body. Those methods can rely on Context and on the
        /// subclass's field initializers, but not on anything its constructor sets.
        /// </summary>
        public CredentialPage(IGKCPContext context)
        {
            Context = context;
            _controls = new List<CredentialControl>(GetControls());
            _pageInfo = GetPageInfo();
        }

        #endregion

        #region Abstracts

        /// <summary>
        /// Returns the page's controls in field-ID order.
        /// </summary>
        public abstract IEnumerable<CredentialControl> GetControls();
        public abstract LoginPages GetPageInfo();
        /// <summary>
        /// Called from GetSerialization. The returned NextPage, Credential, UpdatedPassword and
        /// StatusInfo decide which path that method takes.
        /// </summary>
        public abstract LoginStructure OnLogin();

        #endregion

        #region Public Methods

        /// <summary>
        /// The flag is raised before the context call so that a later SetSelected reports
        /// auto-logon.
        /// </summary>
        public void TryLogin()
        {
            tryLogin = true;
            Context.TryLogin();
        }

        /// <summary>
        /// Nothing is done on connect or disconnect; both simply report success.
        /// </summary>
        public int Connect(IQueryContinueWithStatus pqcws)
        {
            return HResultValues.S_OK;
        }

        public int Disconnect()
        {
            return HResultValues.S_OK;
        }

        /// <summary>
        /// List.IndexOf returns -1 for a control that is not on this page, and the cast turns that
        /// into 0xFFFFFFFF.
        /// </summary>
        public uint IndexOf(CredentialControl control)
        {
            return (uint)_controls.IndexOf(control);
        }

        /// <summary>
        /// The sink is kept and an extra reference is added so it stays alive until UnAdvise
        /// releases it. A null sink is ignored, but OnAdvise still runs.
        /// </summary>
        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            if (pcpce != null)
            {
                Events = pcpce;
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpce));
            }

            OnAdvise();

            return HResultValues.S_OK;
        }

        /// <summary>
        /// Releases the reference taken in Advise and drops the sink, then runs OnUnadvise, which
        /// stops any pending timeout.
        /// </summary>
        public int UnAdvise()
        {
            if (Events != null)
            {
                Marshal.Release(Marshal.GetIUnknownForObject(Events));
                Events = null;
            }

            OnUnadvise();

            return HResultValues.S_OK;
        }

        /// <summary>
        /// OnSelected runs before the flag is read. A value of 1 tells the host to ask for
        /// serialization straight away, which is how TryLogin completes a login.
        /// </summary>
        public int SetSelected(out int pbAutoLogon)
        {
            OnSelected();
            pbAutoLogon = tryLogin ? 1 : 0;
            return HResultValues.S_OK;
        }

        public int SetDeselected()
        {
            OnDeselected();
            return HResultValues.S_OK;
        }

        /// <summary>
        /// In this and the following field methods, dwFieldID indexes _controls directly, and an ID
        /// outside the list throws from the List indexer.
        /// </summary>
        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            pcpfis = _controls[(int)dwFieldID].FieldInteractiveState;
            pcpfs = _controls[(int)dwFieldID].FieldState;
            return HResultValues.S_OK;
        }

        /// <summary>
        /// Only text-bearing controls answer. Other types, such as TileImageControl or
        /// CheckboxControl, get an empty string and E_NOTIMPL.
        /// </summary>
        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            var c = _controls[(int)dwFieldID];
            if (c is TileTextControl)
            {
                ppsz = (c as TileTextControl).Text;
            }
            else if (c is SmallTextControl)
            {
                ppsz = (c as SmallTextControl).Text;
            }
            else if (c is LargeTextControl)
            {
                ppsz = (c as LargeTextControl).Text;
            }
            else if (c is CommandLinkControl)
            {
                ppsz = (c as CommandLinkControl).Text;
            }
            else if (c is EditTextControl)
            {
                ppsz = (c as EditTextControl).Text;
            }
            else if (c is PasswordTextControl)
            {
                ppsz = (c as PasswordTextControl).Text;
            }
            else
            {
                ppsz = string.Empty;
                return E_NOTIMPL;
            }

            return HResultValues.S_OK;
        }

        /// <summary>
        /// GetHbitmap creates a new GDI bitmap on each call and hands the handle to the caller. A
        /// tile image with no Image returns a zero handle with S_OK.
        /// </summary>
        public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            var c = _controls[(int)dwFieldID];
            if (c is TileImageControl)
            {
                var img = (c as TileImageControl).Image;
                phbmp = img?.GetHbitmap() ?? IntPtr.Zero;
                return HResultValues.S_OK;
            }

            phbmp = IntPtr.Zero;
            return E_NOTIMPL;
        }

        /// <summary>
        /// The control's bool is converted to the 1/0 form the interface uses.
        /// </summary>
        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            var c = _controls[(int)dwFieldID];
            if (c is CheckboxControl)
            {
                ppszLabel = (c as CheckboxControl).Text;
                pbChecked = (c as CheckboxControl).Checked ? 1 : 0;
                return HResultValues.S_OK;
            }

            ppszLabel = string.Empty;
            pbChecked = 0;
            return E_NOTIMPL;
        }

        /// <summary>
        /// Reports the field ID of the control the button sits next to. If that control is not on
        /// this page, the value is 0xFFFFFFFF.
        /// </summary>
        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            var c = _controls[(int)dwFieldID];
            if (c is SubmitButtonControl)
            {
                pdwAdjacentTo = IndexOf((c as SubmitButtonControl).Adjacent);
                return HResultValues.S_OK;
            }

            pdwAdjacentTo = 0;
            return E_NOTIMPL;
        }

        /// <summary>
        /// The item count and selected index are cast straight to uint for the host.
        /// </summary>
        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            var c = _controls[(int)dwFieldID];
            if (c is ComboBoxControl)
            {
                pcItems = (uint)(c as ComboBoxControl).Count;
                pdwSelectedItem = (uint)(c as ComboBoxControl).SelectedIndex;
                return HResultValues.S_OK;
            }

            pcItems = 0;
            pdwSelectedItem = 0;
            return E_NOTIMPL;
        }

        /// <summary>
        /// dwItem is passed to the control's Get as an int index.
        /// </summary>
        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            var c = _controls[(int)dwFieldID];
            if (c is ComboBoxControl)
            {
                ppszItem = (c as ComboBoxControl).Get((int)dwItem);
                return HResultValues.S_OK;
            }

            ppszItem = string.Empty;
            return E_NOTIMPL;
        }

        /// <summary>
        /// The host pushes typed text here. Only edit and password fields accept it, through
        /// internal_TextUpdated; any other type returns E_NOTIMPL.
        /// </summary>
        public int SetStringValue(uint dwFieldID, string psz)
        {
            var c = _controls[(int)dwFieldID];
            if (c is EditTextControl)
            {
                (c as EditTextControl).internal_TextUpdated(psz);
                return HResultValues.S_OK;
            }

            if (c is PasswordTextControl)
            {
                (c as PasswordTextControl).internal_TextUpdated(psz);
                return HResultValues.S_OK;
            }

            return E_NOTIMPL;
        }

        /// <summary>
        /// Any nonzero value from the host counts as checked.
        /// </summary>
        public int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            var c = _controls[(int)dwFieldID];
            if (c is CheckboxControl)
            {
                (c as CheckboxControl).internal_CheckedUpdated(bChecked != 0);
                return HResultValues.S_OK;
            }

            return E_NOTIMPL;
        }

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            var c = _controls[(int)dwFieldID];
            if (c is ComboBoxControl)
            {
                (c as ComboBoxControl).internal_SelectedIndexUpdated((int)dwSelectedItem);
                return HResultValues.S_OK;
            }

            return E_NOTIMPL;
        }

        /// <summary>
        /// Forwards to internal_Clicked on the link at that field ID; any other control type
        /// returns E_NOTIMPL.
        /// </summary>
        public int CommandLinkClicked(uint dwFieldID)
        {
            var c = _controls[(int)dwFieldID];
            if (c is CommandLinkControl)
            {
                (c as CommandLinkControl).internal_Clicked();
                return HResultValues.S_OK;
            }

            return E_NOTIMPL;
        }

        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            // Holds the packed buffer size that the packing helpers write out.
            int outCredSize = 0;
            CPLogHelper.Info($"{PageInfo}::{Usage}");

            try
            {
                // Branches on the subclass's result in order: a next page, a missing credential, a
                // password change, then the ordinary logon paths.
                var ret = OnLogin();
                // A page change reports "not finished", so the host does not attempt a logon. It
                // returns E_NOTIMPL, the same code as the exception fallback below.
                if (ret.NextPage != null)
                {
                    ChangePage(ret.NextPage);

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                    ppszOptionalStatusText = string.Empty;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return E_NOTIMPL;
                }

                // no credential - report the status message to the user
                if (ret.Credential == null || string.IsNullOrEmpty(ret.Credential.UserName))
                {
                    // The user sees the subclass's status text and icon, and no credential is
                    // returned.
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                    ppszOptionalStatusText = ret.StatusInfo.Text;
                    pcpsiOptionalStatusIcon = ret.StatusInfo.Icon;
                    return HResultValues.S_OK;
                }

                // password change request
                if (!string.IsNullOrEmpty(ret.UpdatedPassword))
                {
                    // The old password from ret.Credential and the new one from UpdatedPassword
                    // are packed together as a Kerberos change-password request.
                    CPLogHelper.Info($"{PageInfo}::{Usage}::UpdatePassword");

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

                    // outputBuffer is declared in this condition so the failure path below can
                    // free it. On success, the buffer goes into the serialization struct for the
                    // host and is not freed here.
                    if (KerberosChangePasswordHelper.TryPackChangePasswordRequest(ret.Credential.Domain, ret.Credential.UserName, ret.Credential.Password, ret.UpdatedPassword, out var outputBuffer, out outCredSize))
                    {
                        FillSerializationStruct(outputBuffer, outCredSize, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
                        return HResultValues.S_OK;
                    }

                    // clean up
                    if (outputBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(outputBuffer);
                    }

                    ppszOptionalStatusText = "Failed to pack password change credentials";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    return HResultValues.E_FAIL;
                }

                // Workstation unlock uses Kerberos unlock packing, which also takes the usage
                // scenario and the architecture. Every other usage scenario falls through to the
                // standard packing in the else branch.
                if (Usage == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
                {
                    CPLogHelper.Info($"Attempt to login with CPUS_UNLOCK_WORKSTATION");

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

                    IntPtr outputBuffer = IntPtr.Zero;
                    if (KerberosPackingHelper.TryPackUnlockWorkstationCredentials(ret.Credential.Domain, ret.Credential.UserName, ret.Credential.Password, Usage, Context.Architecture, out outputBuffer, out outCredSize))
                    {
                        CPLogHelper.Info($"Kerberos packing for unlock workstation succeeded");

                        FillSerializationStruct(outputBuffer, outCredSize, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
                        return HResultValues.S_OK;
                    }

                    // clean up
                    if (outputBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(outputBuffer);
                    }

                    ppszOptionalStatusText = "Failed to pack credentials";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    return HResultValues.E_FAIL;
                }
                else
                {
                    // Despite this log text, this branch handles any usage scenario other than
                    // workstation unlock.
                    CPLogHelper.Info($"Attempt to login with CRED_UI and CPUS_LOGON");

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

                    IntPtr outputBuffer = IntPtr.Zero;
                    // As with the other packers, a buffer is freed here only when packing fails;
                    // on success it passes to the host.
                    if (CredentialPackingHelper.TryPackCredentials(ret.Credential.Domain, ret.Credential.UserName, ret.Credential.Password, out outputBuffer, out outCredSize))
                    {
                        CPLogHelper.Info("CredPack standard succeeded");

                        FillSerializationStruct(outputBuffer, outCredSize, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
                        return HResultValues.S_OK;
                    }

                    // clean up
                    if (outputBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(outputBuffer);
                    }

                    ppszOptionalStatusText = "Failed to pack credentials";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    return HResultValues.E_FAIL;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged only. Control then falls through to the "not finished"
                // response below.
                CPLogHelper.Info("Exception in GetSerialization: " + ex);
            }
            finally
            {
                // Runs after every return above as well, so an auto-logon request is used at most
                // once.
                tryLogin = false;
            }

            // Reached only after an exception.
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return E_NOTIMPL;
        }

        /// <summary>
        /// The host calls this after a logon attempt. The signed status values are reinterpreted as
        /// unsigned, so -1 becomes 0xFFFFFFFF, and the X format logs the same bits. OnLoginResult
        /// may change page before the status text and icon are returned.
        /// </summary>
        public int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            CPLogHelper.Info($"Started::ntsStatus::{ntsStatus:X}::ntsSubstatus::{ntsSubstatus:X}");

            var result = GenericHelper.MapCPStatusToLoginResult((UInt32)ntsStatus, (UInt32)ntsSubstatus);
            var output = OnLoginResult(result);
            ppszOptionalStatusText = output.Text;
            pcpsiOptionalStatusIcon = output.Icon;

            CPLogHelper.Info("Finished");
            return HResultValues.S_OK;
        }

        /// <summary>
        /// Opens an untrusted LSA connection, looks up the ID of the "Negotiate" package, and then
        /// deregisters. The value returned is the lookup's status, because the connect status is
        /// overwritten. authPackage stays 0 if the lookup does not set it, and
        /// FillSerializationStruct ignores the returned status.
        /// </summary>
        private int RetrieveNegotiateAuthPackage(out UInt32 authPackage)
        {
            UInt32 returnValue;
            IntPtr lsaHandle;
            returnValue = PInvoke.LsaConnectUntrusted(out lsaHandle);

            authPackage = 0;
            using (var nameString = new PInvoke.LsaStringWrapper("Negotiate"))
            {
                returnValue = PInvoke.LsaLookupAuthenticationPackage(lsaHandle, ref nameString._string, out authPackage);
            }

            PInvoke.LsaDeregisterLogonProcess(lsaHandle);
            return (int)returnValue;
        }
        #endregion

        #region Lifecycle

        public virtual void OnSelected()
        {
        }
        /// <summary>
        /// Overrides should call base so that leaving the page still stops the timeout.
        /// </summary>
        public virtual void OnDeselected()
        {
            StopTimeout("OnDeselected");
        }

        public virtual void OnAdvise()
        {
        }

        /// <summary>
        /// Overrides should call base so that unadvising still stops the timeout.
        /// </summary>
        public virtual void OnUnadvise()
        {
            StopTimeout("OnUnadvise");
        }

        /// <summary>
        /// The status text is computed before any page change, so the switch below cannot alter
        /// what is returned. A kiosk credential counts as a default kiosk logon only when the
        /// client does not allow kiosk password updates.
        /// </summary>
        public virtual StatusInfo OnLoginResult(LoginResult result)
        {
            CPLogHelper.Info($"{result}::FromPage::{PageInfo}");

            bool hasChosenCredential = Context?.ChosenCredential != null;
            bool hasWindowsCredential = Context?.WindowsLoginCredential != null;
            bool isDefaultKioskLogon = hasChosenCredential && Context.ChosenCredential.IsKiosk && !ClientStatus.AllowKioskPasswordUpdateFromClient;
            bool hasCredential = hasChosenCredential || hasWindowsCredential;

            var output = GenericHelper.MapLoginResultToStatusInfo(result, PageInfo, isDefaultKioskLogon, hasCredential);

            switch (result)
            {
                case LoginResult.Logon:
                    if (Context.ChosenCredential != null)
                    {
                        CPLogHelper.Info("User::" + Context.ChosenCredential.DisplayName);

                        // Blocks until the context's ConnectUser task completes.
                        AsyncHelper.RunSync(() => ConnectUser());
                    }
                    break;
                case LoginResult.PasswordChangeRequired:
                    // Not shown on the Authentication page or for a default kiosk logon.
                    // ChangedCredential is reset before the update page opens.
                    if (PageInfo != LoginPages.Authentication && !isDefaultKioskLogon)
                    {
                        Context.ChangedCredential = false;

                        ChangePage(new UpdateGateKeeperPasswordPage(Context));
                    }
                    break;
                case LoginResult.UpdatePassword:
                    ChangePage(new UpdateGateKeeperPasswordPage(Context));
                    break;
                case LoginResult.NeedsReset:
                case LoginResult.PassTooShort:
                case LoginResult.PassUnacceptable:
                case LoginResult.PassNoChange:
                    // The chosen credential is preferred over the Windows login credential. With
                    // neither present, the page returns home.
                    CPLogHelper.Info("About to change to ChangeADPasswordPage");

                    if (Context.ChosenCredential != null)
                    {
                        CPLogHelper.Info("Changing password for ChosenCredential ::" + Context.ChosenCredential.Credential.UserName);

                        ChangePage(new ChangeADPasswordPage(Context));
                    }
                    else if (Context.WindowsLoginCredential != null)
                    {
                        CPLogHelper.Info("Changing password for WindowsCredential ::" + Context.WindowsLoginCredential.UserName);

                        ChangePage(new ChangeADPasswordWithoutGKPage(Context));
                    }
                    else
                    {
                        CPLogHelper.Error("Changing password for unknown credential");

                        GoToHomePage();
                    }
                    break;
            }

            return output;
        }

        /// <summary>
        /// Passes this same page back to the context's page switch.
        /// </summary>
        public void RefreshPage()
        {
            Context.ChangePage(this);
        }

        public void ChangePage(CredentialPage page)
        {
            Context.ChangePage(page);
        }

        /// <summary>
        /// These protected helpers forward unchanged to the shared context.
        /// </summary>
        protected Task<bool> ConnectUser()
        {
            return Context.ConnectUser();
        }

        protected Task<bool> DisconnectUser()
        {
            return Context.DisconnectUser();
        }

        protected Task<bool> ClearFailedLoginAttempts()
        {
            return Context.ClearFailedLoginAttempts();
        }

        protected Task<Result<CPUpdateResponse>> UpdateCredential(Guid credentialID, System.Net.NetworkCredential credential)
        {
            return Context.UpdateCredential(credentialID, credential);
        }

        protected void LaunchRegistrationUtility()
        {
            Context.LaunchRegistrationUtility();
        }

        protected void GoToHomePage()
        {
            Context.GoToHomePage();
        }

        protected CredentialPage GetHomePage()
        {
            return Context.GetHomePage();
        }

        protected void SetDefaultPageLoginScreen()
        {
            Context.SetDefaultPageLoginScreen();
        }

        protected void SetDefaultPageCredUI()
        {
            Context.SetDefaultPageCredUI();
        }

        protected void HandleRefresh(string source = "")
        {
            Context.HandleRefresh(source);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Success icon, empty text, and the Negotiate package ID. The buffer pointer is stored
        /// as-is, so ownership passes to the struct's receiver. clsidCredentialProvider is a fixed
        /// GUID parsed on every call.
        /// </summary>
        private void FillSerializationStruct(
            IntPtr inCredBuffer,
            int inCredSize,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

            UInt32 authPackage;
            RetrieveNegotiateAuthPackage(out authPackage);

            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
            {
                ulAuthenticationPackage = authPackage,
                clsidCredentialProvider = Guid.Parse("b84ca702-35a8-4e67-8d2a-6c2807b297d3"),
                rgbSerialization = inCredBuffer,
                cbSerialization = (UInt32)inCredSize
            };
        }

        #endregion

        /// <summary>
        /// The default is to stop the timer and return home. Overrides decide what expiry does.
        /// </summary>
        protected virtual void OnTimeout()
        {
            StopTimeout("OnTimeout");
            GoToHomePage();
        }

        #region Timeout Handler

        /// <summary>
        /// Any existing timer is stopped first, so only one is ever pending. AutoReset false makes
        /// it fire once on a thread-pool thread. Start is deferred 300 ms on a background task, and
        /// the ?. skips it if StopTimeout cleared the timer in between. At 120 seconds, the handler
        /// fires about 120.3 s after this call.
        /// </summary>
        protected void StartTimeout()
        {
            StopTimeout("StartTimeout");

            _timeoutTimer = new Timer(_timeoutSeconds * 1000);
            _timeoutTimer.Elapsed += (object sender, ElapsedEventArgs e) =>
            {
                // OnTimeout's own StopTimeout then finds null and does nothing.
                StopTimeout();
                OnTimeout();
            };
            _timeoutTimer.AutoReset = false;
            Task.Run(async () =>
            {
                await Task.Delay(300);
                CPLogHelper.Info($"Timeout::{_timeoutSeconds} seconds::page::{PageInfo}");
                _timeoutTimer?.Start();
            });
        }

        /// <summary>
        /// Safe to call repeatedly: once the timer has been disposed and nulled, later calls do
        /// nothing and log nothing.
        /// </summary>
        protected void StopTimeout(string source = "")
        {
            if (_timeoutTimer != null)
            {
                CPLogHelper.Info($"Called from {source}::Timeout::{_timeoutSeconds} seconds::Page {PageInfo}");
                _timeoutTimer.Stop();
                _timeoutTimer.Dispose();
                _timeoutTimer = null;
            }
        }
        #endregion
    }
}
