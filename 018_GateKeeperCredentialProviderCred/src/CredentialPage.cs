using System;
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Models;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderCommon.Windows.CPHelpers;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Drawing;
using GateKeeper.Common;
using System.Drawing.Imaging;
using System.Reflection;
using System.Linq;
using System.Security.Principal;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// Base for one page of the sign-in tile, handed to Windows as the COM credential. Subclasses
    /// supply the field list (GetControls), the page id (GetPageInfo) and what a submit does
    /// (OnLogin). The field IDs Windows passes in are positions in that list.
    /// ClassInterfaceType.None limits COM to the implemented interfaces.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public abstract class CredentialPage : CredProvider.NET.Interop2.IConnectableCredentialProviderCredential
    {
        #region public properties

        public Bitmap Logo => Context.Logo;

        public string StatusText => Context.StatusText;

        public string LockoutText => Context.LockoutText;

        public CPClientStatus ClientStatus => Context.ClientStatus;
        public GateKeeperServiceState ServiceState => Context.ServiceState;

        public System.Runtime.InteropServices.Architecture Architecture => Context.Architecture;

        public int SessionId => Context.SessionId;

        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO Usage => Context.Usage;

        /// <summary>
        /// This class never changes the list after construction, so a field ID means the same
        /// control for the page's whole life.
        /// </summary>
        public IReadOnlyList<CredentialControl> Controls => _controls;

        public LoginPages PageInfo => _pageInfo;

        #endregion

        #region Shared controls
        /*
         * Icon image
         */
        public CredentialControl IconControl => new TileImageControl(this, Logo);

        /*
         * Title 
         */
        public CredentialControl TitleControl => new TileTextControl(this, "GATEKEEPER");

        /*
         * Home pages
         */
        public CommandLinkControl HomeControl
        {
            // Each read builds a new control with its own Clicked handler, so a page should read
            // it once, when building its control list.
            get
            {
                var lc = new CommandLinkControl(this, "Home");
                lc.Clicked += (e, m) =>
                {
                    GoToHomePage();
                };
                return lc;
            }
        }

        /*
         * Signin options
         */
        public CommandLinkControl SigninOptionsControl
        {
            // As with HomeControl, each read builds a new control; its click opens the sign-in
            // options page on the same context.
            get
            {
                var lc = new CommandLinkControl(this, "Sign-in options");
                lc.Clicked += (e, m) =>
                {
                    ChangePage(new LoginOptionsPage(Context));
                };
                return lc;
            }
        }

        #endregion

        #region internal state

        private readonly List<CredentialControl> _controls;
        private readonly LoginPages _pageInfo;
        public ICredentialProviderCredentialEvents Events { get; private set; }
        public IGKCPContext Context { get; private set; }

        protected System.Timers.Timer _timeoutTimer;
        /// <summary>
        /// Idle seconds before OnTimeout. StartTimeout multiplies by 1000, so 120 gives a 120000 ms
        /// timer. Set it before calling StartTimeout, which reads it once.
        /// </summary>
        protected int _timeoutSeconds = 120;

        #endregion

        #region constructor

        /// <summary>
        /// Context is assigned first because controls such as IconControl read it. GetControls and
        /// GetPageInfo run here, before any derived constructor body, so they must not depend on
        /// fields a subclass sets there.
        /// </summary>
        public CredentialPage(IGKCPContext context)
        {
            Context = context;
            // Copied into a list so GetControls is enumerated only once and the field IDs stay
            // fixed.
            _controls = new List<CredentialControl>(GetControls());
            _pageInfo = GetPageInfo();
        }

        #endregion


        #region virtual methods

        /// <summary>
        /// Called when the tile is initially set up.
        /// </summary>
        public virtual void OnAdvise() { }

        /// <summary>
        /// Called just before a tile is released.
        /// </summary>
        public virtual void OnUnadvise()
        {
            // Stops the idle timer so it cannot send a released tile home; an override that skips
            // base leaves the timer running.
            StopTimeout(nameof(OnUnadvise));
        }

        /// <summary>
        /// OnSelected will be called when the page is shown.
        /// </summary>
        public virtual void OnSelected() { }

        /// <summary>
        /// OnDeselected will be called when you choose a different page
        /// </summary>
        public virtual void OnDeselected() {
            // A page that is no longer shown stops its own timer and so cannot jump to the home
            // page.
            StopTimeout(nameof(OnDeselected));
        }
        /// <summary>
        /// Login result has been called.
        /// </summary>
        /// <param name="result">Login result</param>
        public virtual StatusInfo OnLoginResult(LoginResult result)
        {
            CPLogHelper.Info($"{result}::FromPage::{PageInfo}");

            // Kiosk exception: the chosen credential is a kiosk one and the client may not update
            // kiosk passwords. It changes the mapped status and blocks the update page.
            var chosenExist= Context?.ChosenCredential != null;
            var windowsCredExist= Context?.WindowsLoginCredential != null;
            var kioskException = chosenExist && Context.ChosenCredential.IsKiosk && !ClientStatus.AllowKioskPasswordUpdateFromClient;
            var useGKStatus = chosenExist || windowsCredExist;
            // The status is worked out before any page change, and ReportResult shows it to the
            // user.
            var status = GenericHelper.MapLoginResultToStatusInfo(result, PageInfo, kioskException, useGKStatus);

            // Results not listed here leave the current page in place.
            switch (result)
            {
                case LoginResult.PASSWORD_EXPIRED:
                    // Stays on the page if it is already the update page or if the kiosk exception
                    // applies. ChangedCredential is cleared before the new page is built.
                    if (PageInfo != LoginPages.UpdateGateKeeperPassword && !kioskException)
                    {
                        // Dont change page if current page is already UpdateGateKeeperPasswordPage (we come here after user clicks "Home" with some text in GK password fields) OR if this is a kiosk credential and client does not allow password update (temp password expired)
                        Context.ChangedCredential = false;
                        ChangePage(new UpdateGateKeeperPasswordPage(Context));
                    }
                    break;
                // Unlike PASSWORD_EXPIRED, this opens the update page even from that page itself
                // and for kiosk credentials.
                case LoginResult.FORGOT_GATEKEEPER_PASSWORD:
                    ChangePage(new UpdateGateKeeperPasswordPage(Context));
                    break;
                // The chosen credential takes precedence over the Windows login credential, and
                // each has its own change page.
                case LoginResult.NEED_SIGNIN_ASSISTANCE:
                case LoginResult.PASSWORD_MUST_CHANGE:
                case LoginResult.ACCESS_DENIED_BUT_PASSWORD_CHANGEABLE:
                case LoginResult.CHANGE_PASSWORD_TO_UNLOCK:
                    CPLogHelper.Info($"About to change to {nameof(ChangeADPasswordPage)}");
                    if (chosenExist)
                    {
                        CPLogHelper.Info($"Changing password for ChosenCredential ::{Context.ChosenCredential.Credential.UserName}");
                        ChangePage(new ChangeADPasswordPage(Context));
                    }
                    else if (windowsCredExist)
                    {
                        CPLogHelper.Info($"Changing password for WindowsCredential ::{Context.WindowsLoginCredential.UserName}");
                        ChangePage(new ChangeADPasswordWithoutGKPage(Context));
                    }
                    else
                    {
                        // This code path has no credential and will fail every time, need to go to home page
                        CPLogHelper.Error($"Changing password for unknown credential");
                        GoToHomePage();
                    }
                    break;
            }

            return status;
        }



        #endregion

        #region core communication

        /// <summary>
        /// Connect
        /// </summary>
        public int Connect(IQueryContinueWithStatus pqcws)
        {
            return 0; // Callers may interpret any known HRESULTs as exceptions
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public int Disconnect()
        {
            return 0; // Callers may interpret any known HRESULTs as exceptions
        }

        /// <summary>
        /// Gets the index of a control in the page
        /// </summary>
        /// <param name="control">Control</param>
        /// <returns>Index of the control</returns>
        public uint IndexOf(CredentialControl control)
        {
            // Returns 4294967295 (-1 cast to uint) when the control is not on this page.
            return (uint)_controls.IndexOf(control);
        }

        /// <summary>
        /// Advise connection
        /// </summary>
        /// <param name="pcpce">Connection</param>
        /// <returns>0 if successful, else not 0</returns>
        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            // With a null sink the previous Events is kept, and OnAdvise still runs.
            if (pcpce != null)
            {
                Events = pcpce;
                // Keep the interface pointer alive, since we will use it later. ReleaseNull must be called in UnAdvise(). 
                Marshal.AddRef(Marshal.GetIUnknownForObject(pcpce));
            }

            OnAdvise();
            return 0; // Callers may interpret any known HRESULTs as exceptions
        }

        /// <summary>
        /// Unadvise connection
        /// </summary>
        /// <returns>0 if successful, else not 0</returns>
        public int UnAdvise()
        {
            // This Release pairs with the AddRef in Advise. Once Events is null, controls that
            // push updates to Windows must not be changed.
            if (Events != null)
            {
                Marshal.Release(Marshal.GetIUnknownForObject(Events));
                Events = null;
            }
            // OnUnadvise runs only after the sink has been dropped.
            OnUnadvise();
            return 0; // Callers may interpret any known HRESULTs as exceptions
        }

        /// <summary>
        /// Sets selected and returns with specified option to auto login
        /// </summary>
        /// <param name="pdwAutoLogon">Auto login flag</param>
        /// <returns>0 if successful, else not 0</returns>
        private bool tryLogin = false;
        public int SetSelected(out int pbAutoLogon)
        {
            OnSelected();
            // A value of 1 tells Windows to submit at once, which leads to GetSerialization; that
            // call clears tryLogin again.
            pbAutoLogon = tryLogin ? 1 : 0;
            return 0; // Callers may interpret any known HRESULTs as exceptions
        }

        /// <summary>
        /// Deselected
        /// </summary>
        /// <returns>0 if successful, else not 0</returns>
        public int SetDeselected()
        {
            OnDeselected();
            return 0; // Callers may interpret any known HRESULTs as exceptions
        }

        public void TryLogin()
        {
            // The flag is set before Context.TryLogin so that a following SetSelected reports
            // auto-logon.
            tryLogin = true;
            Context.TryLogin();
        }
        /// <summary>
        /// Gets the state of a field in a tile
        /// </summary>
        /// <param name="dwFieldID">Index of the field</param>
        /// <param name="pcpfs">Provider field state</param>
        /// <param name="pcpfis">Interactive state of the field</param>
        /// <returns>0 if successful, else not 0</returns>
        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            // dwFieldID is a position in _controls. An ID outside the list throws
            // ArgumentOutOfRangeException instead of returning an HRESULT.
            pcpfis = _controls[(int)dwFieldID].FieldInteractiveState;
            pcpfs = _controls[(int)dwFieldID].FieldState;

            return 0; // Callers may interpret any known HRESULTs as exceptions
        }

        /// <summary>
        /// Requests the string value of a field in a tile
        /// </summary>
        /// <param name="dwFieldID">Index of the field</param>
        /// <param name="ppsz">String value of the field</param>
        /// <returns>S_OK if successful, else not 0</returns>
        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            // Only controls that carry text answer. Any other control gets an empty string and
            // E_NOTIMPL.
            var control = _controls[(int)dwFieldID];
            if (control is TileTextControl)
                ppsz = (control as TileTextControl).Text;
            else if (control is SmallTextControl)
                ppsz = (control as SmallTextControl).Text;
            else if (control is LargeTextControl)
                ppsz = (control as LargeTextControl).Text;
            else if (control is CommandLinkControl)
                ppsz = (control as CommandLinkControl).Text;
            else if (control is EditTextControl)
                ppsz = (control as EditTextControl).Text;
            else if (control is PasswordTextControl)
                ppsz = (control as PasswordTextControl).Text;
            else
            {
                ppsz = string.Empty;
                return unchecked((int)0x80004001); // not supported
            }
            return 0;
        }

        /// <summary>
        /// Requests the bitmap value of a field in a tile
        /// </summary>
        /// <param name="dwFieldID">Index of the field</param>
        /// <param name="phbmp">Pointer to the Bitmap of the field</param>
        /// <returns>S_OK if successful, else not 0</returns>
        public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            var control = _controls[(int)dwFieldID];
            if (control is TileImageControl)
            {
                var image = (control as TileImageControl).Image;
                // A missing image still returns S_OK, with a null handle. GetHbitmap makes a new
                // GDI bitmap on every call.
                phbmp = image == null ? IntPtr.Zero : image.GetHbitmap();
            }
            else
            {
                phbmp = IntPtr.Zero;
                return unchecked((int)0x80004001); // not supported
            }
            return 0;
        }

        /// <summary>
        /// Requests the check box value of a field in a tile
        /// </summary>
        /// <param name="dwFieldID">Index of the field</param>
        /// <param name="pbChecked">If check box is checked this value will be true else false.</param>
        /// <param name="ppszLabel">Contains the string value of the tile.</param>
        /// <returns>S_OK if successful, else not 0</returns>
        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            var control = _controls[(int)dwFieldID];
            if (control is CheckboxControl)
            {
                ppszLabel = (control as CheckboxControl).Text;
                pbChecked = (control as CheckboxControl).Checked ? 1 : 0;
            }
            else
            {
                ppszLabel = string.Empty;
                pbChecked = 0;
                return unchecked((int)0x80004001); // not supported
            }
            return 0;
        }

        /// <summary>
        /// Requests the submit button value of a field in a tile
        /// </summary>
        /// <param name="dwFieldID">Index</param>
        /// <param name="pdwAdjacentTo">The index of the tile that will be adapted to the submit button.</param>
        /// <returns>0 if successful, else not 0</returns>
        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            var control = _controls[(int)dwFieldID];
            if (control is SubmitButtonControl)
            {
                // Reports the field ID of the control the button sits next to. It is 4294967295 if
                // that control is not on this page.
                pdwAdjacentTo = IndexOf((control as SubmitButtonControl).Adjacent);
            }
            else
            {
                pdwAdjacentTo = 0;
                return unchecked((int)0x80004001); // not supported
            }
            return 0;
        }

        /// <summary>
        /// Requests the number of combo items in a ComboBox tile
        /// </summary>
        /// <param name="dwFieldID">Index of the field</param>
        /// <param name="pcItems">The number of items in the ComboBox</param>
        /// <param name="pdwSelectedItem">The selected item</param>
        /// <returns>0 if successful, elst not 0</returns>
        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            var control = _controls[(int)dwFieldID];
            if (control is ComboBoxControl)
            {
                // Unchecked casts, so a SelectedIndex of -1 is reported as 4294967295.
                pcItems = (uint)(control as ComboBoxControl).Count;
                pdwSelectedItem = (uint)(control as ComboBoxControl).SelectedIndex;
            }
            else
            {
                pcItems = 0;
                pdwSelectedItem = 0;
                return unchecked((int)0x80004001); // not supported
            }
            return 0;
        }

        /// <summary>
        /// Requests the string value of a ComboBox tile
        /// </summary>
        /// <param name="dwFieldID">Index of the field</param>
        /// <param name="dwItem">The item in the ComboBox that the string value will match.</param>
        /// <param name="ppszItem">The string value of the ComboBox item.</param>
        /// <returns>0 if successful, else not 0</returns>
        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            var control = _controls[(int)dwFieldID];
            if (control is ComboBoxControl)
            {
                ppszItem = (control as ComboBoxControl).Get((int)dwItem);
            }
            else
            {
                ppszItem = string.Empty;
                return unchecked((int)0x80004001); // not supported
            }
            return 0;
        }

        /// <summary>
        /// Sets the string value of a field in a tile
        /// </summary>
        /// <param name="dwFieldID">Index field</param>
        /// <param name="psz">The string value that is to be fetched</param>
        /// <returns>0 if successful, else not 0</returns>
        public int SetStringValue(uint dwFieldID, string psz)
        {
            var control = _controls[(int)dwFieldID];
            if (control is EditTextControl)
                (control as EditTextControl).internal_TextUpdated(psz);
            else if (control is PasswordTextControl)
                (control as PasswordTextControl).internal_TextUpdated(psz);
            else
                return unchecked((int)0x80004001); // not supported
            return 0;
        }

        /// <summary>
        /// Sets the check box value of a field in a tile
        /// </summary>
        /// <param name="dwFieldID">Index of the field</param>
        /// <param name="bChecked">The result of the tile, if checked or not will fetch true or false.</param>
        /// <returns>0 if successful, else not 0</returns>
        public int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            var control = _controls[(int)dwFieldID];
            // Any non-zero bChecked counts as checked.
            if (control is CheckboxControl)
                (control as CheckboxControl).internal_CheckedUpdated(bChecked == 0 ? false : true);
            else
                return unchecked((int)0x80004001); // not supported
            return 0;
        }

        /// <summary>
        /// Sets the selected item and flags the updated value of a combo box tile.
        /// </summary>
        /// <param name="dwFieldID">Index of the field</param>
        /// <param name="dwSelectedItem">Index of the selected item of the tile.</param>
        /// <returns>0 if successful, else not 0</returns>
        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            var control = _controls[(int)dwFieldID];
            if (control is ComboBoxControl)
                (control as ComboBoxControl).internal_SelectedIndexUpdated((int)dwSelectedItem);
            else
                return unchecked((int)0x80004001); // not supported
            return 0;
        }

        /// <summary>
        /// Sets the command link to clicked if clicked.
        /// </summary>
        /// <param name="dwFieldID">Index of the field</param>
        /// <returns>0 if successful, else not 0</returns>
        public int CommandLinkClicked(uint dwFieldID)
        {
            var control = _controls[(int)dwFieldID];
            if (control is CommandLinkControl)
                (control as CommandLinkControl).internal_Clicked();
            else
                return unchecked((int)0x80004001); // not supported
            return 0;
        }

        /// <summary>
        /// Gets the serialization of the sign in 
        /// </summary>
        /// <param name="pcpgsr">The response of the serialization</param>
        /// <param name="pcpcs">Credential provider serialization structure</param>
        /// <param name="ppszOptionalStatusText">A message to display to the user about the serialization</param>
        /// <param name="pcpsiOptionalStatusIcon">Icon to go with the message</param>
        /// <returns>0 if successful, else not 0</returns>
        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
                                    out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
                                    out string ppszOptionalStatusText,
                                    out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            // Outcomes: a NextPage switches pages and ends not finished. A missing user name ends
            // with NO_CREDENTIAL_FINISHED and the page's status. An UpdatedPassword sends a
            // Kerberos password change. Otherwise the credentials are packed for logon. Exceptions
            // are logged and end like the NextPage case.
            CPLogHelper.Info($"{PageInfo}::{Usage}");

            int concatenatedCredLength = 0;
            try
            {
                // Create Login Structure
                var loginStruct = OnLogin();

                // If a new page is available - change to it.
                if (loginStruct.NextPage != null)
                {
                    // After the switch, control falls through past the try block to the
                    // not-finished response.
                    ChangePage(loginStruct.NextPage);
                }
                else
                {
                    // Check if page did logged in successfully
                    if (loginStruct.Credential == null || string.IsNullOrEmpty(loginStruct.Credential.UserName))
                    {
                        // OnLogin must set StatusInfo whenever the credential or user name is
                        // missing. A null here throws, is caught, and ends as not finished.
                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_FINISHED;
                        pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                        ppszOptionalStatusText = loginStruct.StatusInfo.Text;
                        pcpsiOptionalStatusIcon = loginStruct.StatusInfo.Icon;

                        return 0;
                    }

                    // Password has expired
                    if (!string.IsNullOrEmpty(loginStruct.UpdatedPassword))
                    {
                        // This is checked before the plain logon, so a non-empty UpdatedPassword
                        // always sends a password change and never a logon.
                        CPLogHelper.Info($"{PageInfo}::{Usage}::UpdatePassword");

                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                        pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

                        IntPtr credBufferPointer;
                        int credSize;

                        // Reference https://docs.microsoft.com/en-us/windows/desktop/api/ntsecapi/nf-ntsecapi-lsalookupauthenticationpackage
                        // In a call to LsaLogonUser, you can obtain an authentication package identifier by a call to LsaLookupAuthenticationPackage using the MICROSOFT_KERBEROS_NAME_A package name. 
                        // Because all logon processes are required to support Kerberos authentication, the LsaLookupAuthenticationPackage function can accept Kerberos authentication packages. 
                        // However, in a call to LsaLookupAuthenticationPackage, you can obtain an authentication package identifier for only Kerberos and MSV1_0 packages. You can request MSV1_0 packages by calling LsaLookupAuthenticationPackage with the MSV1_0_PACKAGE_NAMEA package name.
                        // If you need to reference the value of the Negotiate package, hard-code the value as KERB_NEGOTIATE_NAME (“Negotiate”).

                        if (KerberosChangePasswordHelper.TryPackChangePasswordRequest(loginStruct.Credential.Domain, loginStruct.Credential.UserName, loginStruct.Credential.Password, loginStruct.UpdatedPassword, out credBufferPointer, out credSize))
                        {
                            // On success the buffer passes into pcpcs and is not freed here. It is
                            // freed below only when packing fails.
                            FillSerializationStruct(credBufferPointer, credSize, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
                            return 0;
                        }

                        if (credBufferPointer != IntPtr.Zero)
                        {
                            Marshal.FreeCoTaskMem(credBufferPointer);
                        }

                        ppszOptionalStatusText = "Failed to pack password change credentials";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        // E_FAIL with an error icon; the page is not changed.
                        return unchecked((int)0x80004005);
                    }

                    // Login credentials supplied
                    CPLogHelper.Info($"Attempt to login with CRED_UI and CPUS_LOGON");

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

                    // We can just forward the credentials supplied by user after packing them
                    IntPtr credBuffer = IntPtr.Zero;
                    // concatenatedCredLength starts at 0 and the packer fills it in; it becomes
                    // cbSerialization.
                    if (CredentialPackingHelper.TryPackCredentials(loginStruct.Credential.Domain, loginStruct.Credential.UserName, loginStruct.Credential.Password, out credBuffer, out concatenatedCredLength))
                    {
                        CPLogHelper.Info($"CredPack standard succeeded");
                        FillSerializationStruct(credBuffer, concatenatedCredLength, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);
                        return 0;
                    }

                    if (credBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(credBuffer);
                    }

                    ppszOptionalStatusText = "Failed to pack credentials";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    return unchecked((int)0x80004005);
                }
            }
            catch (Exception e)
            {
                CPLogHelper.Info($"Exception in GetSerialization: {e.ToString()}");
            }
            finally
            {
                // Cleared on every exit, including the returns above. A later SetSelected
                // therefore auto-submits only if TryLogin runs again.
                tryLogin = false;
            }

            // Reached after a page change or an exception. Windows is told no credential is ready
            // and the logon is not finished.
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return unchecked((int)0x80004001); // not supported
        }

        public int ReportResult(int ntsStatus,
                                int ntsSubstatus,
                                out string ppszOptionalStatusText,
                                out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            CPLogHelper.Info($"Started::ntsStatus::{ntsStatus:X}::ntsSubstatus::{ntsSubstatus:X}");

            // Status and substatus are NTSTATUS values. They are cast to uint for mapping and
            // logged in hex.
            var result = GenericHelper.MapCPStatusToLoginResult((uint)ntsStatus, (uint)ntsSubstatus);
            // The result may change the page before its status text is handed back.
            var status = OnLoginResult(result);

            ppszOptionalStatusText = status.Text;
            pcpsiOptionalStatusIcon = status.Icon;

            CPLogHelper.Info($"Finished");
            return 0; // Don't care
        }

        /// <summary>
        /// Looks up the Negotiate package id over an untrusted LSA connection, then closes that
        /// connection. The return value is the lookup's NTSTATUS.
        /// </summary>
        private int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            uint ret;
            IntPtr lsaHandle;
            ret = PInvoke.LsaConnectUntrusted(out lsaHandle);
            using (var logonPackageName = new PInvoke.LsaStringWrapper("Negotiate"))
            {
                ret = PInvoke.LsaLookupAuthenticationPackage(lsaHandle, ref logonPackageName._string, out authPackage);
            }
            PInvoke.LsaDeregisterLogonProcess(lsaHandle);

            return (int)ret;
        }
        
        #endregion


        #region public methods

        /// <summary>
        /// Gets all controls in the page
        /// </summary>
        /// <returns>CredentialControls</returns>
        public abstract IEnumerable<CredentialControl> GetControls();

        /// <summary>
        /// Gets the LoginPage
        /// </summary>
        /// <returns>Page info</returns>
        public abstract LoginPages GetPageInfo();

        /// <summary>
        /// A instance of the login structure is created.
        /// </summary>
        /// <returns>The login structure</returns>
        public abstract LoginStructure OnLogin();

        public void RefreshPage()
        {
            Context.ChangePage(this);
        }

        /// <summary>
        /// Wrapper to change the page to a new UI
        /// </summary>
        /// <param name="page">New page object to create a UI</param>
        public void ChangePage(CredentialPage page)
        {
            Context.ChangePage(page);
        }


        #endregion


        #region protected methods

        /// <summary>
        /// Clear fail logon errors
        /// </summary>
        /// <returns>True if operation suceeded, else false</returns>
        protected Task<bool> ClearFailedLoginAttempts()
        {
            return Context.ClearFailedLoginAttempts();
        }

        /// <summary>
        /// Update the credential in our data store
        /// </summary>
        /// <param name="credential">Network credentialS</param>
        /// <param name="credentialID">GUID</param>
        /// <returns>0 if succeeds, else not 0</returns>
        protected Task<Result<CPUpdateResponse>> UpdateCredential(Guid credentialID, NetworkCredential credential)
        {
            return Context.UpdateCredential(credentialID, credential);
        }

        /// <summary>
        /// Changes the page to the home page which will rediscover the user name.
        /// If there is no user name then the default tile is changed.
        /// </summary>
        protected void GoToHomePage()
        {
            Context.GoToHomePage();
        }

        protected CredentialPage GetHomePage()
        {
            return Context.GetHomePage();
        }

        protected void SetDefaultPageCredUI()
        {
            Context.SetDefaultPageCredUI();
        }

        protected void HandleRefresh(string source = "")
        {
            Context.HandleRefresh(source);
        }

        private void FillSerializationStruct(IntPtr inCredBuffer, int inCredSize, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

            // The Negotiate package id tells Windows which package reads rgbSerialization.
            _ = RetrieveNegotiateAuthPackage(out var authPackage);

            // The caller's buffer is handed over here, with cbSerialization as its byte count.
            // clsidCredentialProvider names the provider the serialization came from.
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
            {
                ulAuthenticationPackage = authPackage,
                clsidCredentialProvider = Guid.Parse("b84ca702-35a8-4e67-8d2a-6c2807b297d5"),
                rgbSerialization = inCredBuffer,
                cbSerialization = (uint)inCredSize
            };
        }
        #endregion

        #region private methods
        /// <summary>
        /// Called when a timeout triggers, this goes to the home page
        /// </summary>
        protected virtual void OnTimeout()
        {
            // When called from Elapsed the timer is already stopped; a second stop does nothing
            // because StopTimeout ignores a null timer.
            StopTimeout(nameof(OnTimeout));
            GoToHomePage();
        }

        protected void StartTimeout()
        {
            // The old timer is stopped and disposed first, so only one timer per page can fire.
            StopTimeout(nameof(StartTimeout));
            _timeoutTimer = new System.Timers.Timer(_timeoutSeconds * 1000);
            // Elapsed runs on a thread-pool thread, not on the thread of the Windows call.
            _timeoutTimer.Elapsed += (sender, e) =>
            {
                StopTimeout();
                OnTimeout();
            };
            // Fires once; StartTimeout must be called again to rearm it.
            _timeoutTimer.AutoReset = false;

            Task.Run(async () =>
            {
                // Delaying the _timeoutTimer.Start() since there are cases on screen unlock (fingerprint or PIN login within 300 ms ) where StateChanged and AdviseContextChanged observers are called in an wrong order causing
                // StartTimeout to kick-in after AdviseContextChanged call with ConfigPage loaded
                await Task.Delay(300);
                CPLogHelper.Info($"Timeout::{_timeoutSeconds} seconds::page::{PageInfo}");
                // The ?. skips the start when StopTimeout ran during the 300 ms delay.
                _timeoutTimer?.Start();
            });
        }

        protected void StopTimeout(string source = "")
        {
            // Null means no timer exists, so repeated calls do nothing and log nothing.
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
