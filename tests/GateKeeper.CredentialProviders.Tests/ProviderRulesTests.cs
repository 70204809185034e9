using System;
using System.Net;
using System.Runtime.InteropServices;
using CredProvider.NET.Interop2;
using GateKeeper.Common;
using GateKeeper.CredentialProvider.Windows;
using Xunit;
using CredUI = GateKeeper.CredentialProviderCredUI.Windows;

namespace GateKeeper.CredentialProviders.Tests
{
    /// <summary>
    /// The rules the pages follow, on the providers' own classes without the logon host: which page
    /// a status and a logon result lead to, and the fields a page gives the host. The providers keep
    /// their state in static fields, so these run one at a time with the jobs.
    /// </summary>
    [Collection("service")]
    public class ProviderRulesTests
    {
        /// <summary>
        /// The provider shows a single tile at index 0, which is its current page; 0 is the success
        /// code.
        /// </summary>
        private static ICredentialProviderCredential Page(ICredentialProvider provider)
        {
            Assert.Equal(0, provider.GetCredentialAt(0, out var page));
            return page;
        }

        [Fact]
        public void TheStatusChoosesTheHomePage()
        {
            // With no service running, the client status is never consulted.
            var provider = new GKCP { ServiceState = GateKeeperServiceState.NotRunning };
            provider.SetDefaultPageLoginScreen();
            Assert.IsType<ServiceNotRunningPage>(Page(provider));

            // Once the service runs, an access lock outranks any default login type.
            provider.ServiceState = GateKeeperServiceState.Running;
            provider.ClientStatus = new CPClientStatus { AccessLockState = true };
            provider.SetDefaultPageLoginScreen();
            Assert.IsType<AccessLockedPage>(Page(provider));

            // The token-based types are given a BLE count; the Windows default needs none.
            provider.ClientStatus = new CPClientStatus { DefaultLogin = CPLoginType.ManualSmartcard, BLECount = 1 };
            provider.SetDefaultPageLoginScreen();
            Assert.IsType<SmartcardScanPage>(Page(provider));
            provider.ClientStatus = new CPClientStatus { DefaultLogin = CPLoginType.Windows };
            provider.SetDefaultPageLoginScreen();
            Assert.IsType<EmailPage>(Page(provider));
            provider.ClientStatus = new CPClientStatus { DefaultLogin = CPLoginType.TokenLogin, BLECount = 1 };
            provider.SetDefaultPageLoginScreen();
            Assert.IsType<GateKeeperLoginPage>(Page(provider));

            // CredUI asks the connected user in the way that user connected.
            provider.SetDefaultPageCredUI();
            // The status is still the TokenLogin one with no user connected.
            Assert.IsType<UserNotConnectedPage>(Page(provider));
            provider.ClientStatus = new CPClientStatus { UserConnected = true, IsOtp = true };
            provider.SetDefaultPageCredUI();
            Assert.IsType<OTPPage>(Page(provider));
            provider.ClientStatus = new CPClientStatus { UserConnected = true, DeviceType = DeviceType.SmartCard };
            provider.SetDefaultPageCredUI();
            Assert.IsType<SmartCardPINPage>(Page(provider));
        }

        [Fact]
        public void CredUI_AnAccessLockShowsTheLockedPageOnce()
        {
            var provider = new CredUI.GKCP { ServiceState = GateKeeperServiceState.Running };
            // Attempts are left and no lock is set, so the normal login page shows.
            provider.ClientStatus = new CPClientStatus { UserConnected = true, DeviceType = DeviceType.BluetoothToken, AccessLockCountsLeft = 2 };
            provider.SetDefaultPageCredUI();
            Assert.IsType<CredUI.GateKeeperLoginPage>(Page(provider));

            provider.ClientStatus = new CPClientStatus { UserConnected = true, AccessLockState = true, AccessLockCountsLeft = 0 };
            // No SetDefaultPage call is made: fetching the page after the status change is enough
            // to switch to the locked page.
            var locked = Page(provider);
            Assert.IsType<CredUI.AccessLockedPage>(locked);
            // The text is built from AccessLockCountsLeft.
            Assert.Equal("Access attempts left: 0", provider.LockoutText);
            // Its page name is the one the status check compares with: a later status keeps the page.
            provider.ClientStatus = new CPClientStatus { UserConnected = true, AccessLockState = true, AccessLockCountsLeft = 0, BLECount = 1 };
            // Same instance, not merely the same type: the page is not rebuilt.
            Assert.Same(locked, Page(provider));
        }

        [Fact]
        public void TheLogonResultChoosesThePageAndTheStatus()
        {
            var provider = new GKCP { ServiceState = GateKeeperServiceState.Running, ClientStatus = new CPClientStatus { BLECount = 1 } };
            provider.SetDefaultPageLoginScreen();
            // ReportResult decides from the chosen credential; this one is not a kiosk credential.
            provider.ChosenCredential = new CPFindCredentialsResponseCredential { Credential = new NetworkCredential("alice", "old-pw", "."), DisplayName = "Alice" };

            // A wrong stored password: the page to update it.
            Assert.Equal(0, Page(provider).ReportResult(unchecked((int)0xC000006D), 0, out string text, out var icon));
            Assert.IsType<UpdateGateKeeperPasswordPage>(Page(provider));
            Assert.Equal((_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, ""), (icon, text));

            // The Windows password must change: the page to change it.
            Page(provider).ReportResult(unchecked((int)0xC0000224), 0, out text, out icon);
            Assert.IsType<ChangeADPasswordPage>(Page(provider));

            // A locked account: the page stays and says why.
            var page = Page(provider);
            page.ReportResult(unchecked((int)0xC0000234), 0, out text, out icon);
            Assert.Same(page, Page(provider));
            Assert.Equal((_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, "Account locked out. Please wait for the account to be unlocked or contact your system administrator."), (icon, text));

            // A kiosk credential whose password this client may not update stays too.
            provider.GoToHomePage();
            provider.ChosenCredential = new CPFindCredentialsResponseCredential { Credential = new NetworkCredential("kiosk", "pw", "."), IsKiosk = true };
            page = Page(provider);
            page.ReportResult(unchecked((int)0xC000006D), 0, out text, out icon);
            Assert.Same(page, Page(provider));
            Assert.Equal((_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, "The user name or password is incorrect."), (icon, text));
        }

        [Fact]
        public void ThePinPageGivesItsFieldsToTheHost()
        {
            var provider = new GKCP { ServiceState = GateKeeperServiceState.Running, ClientStatus = new CPClientStatus { BLECount = 1 } };
            provider.SetDefaultPageLoginScreen();
            Assert.Equal(0, provider.GetFieldDescriptorCount(out uint count));
            var fields = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR[count];
            // One pointer-sized slot is reused; each call writes into it the address of a
            // descriptor.
            IntPtr slot = Marshal.AllocCoTaskMem(IntPtr.Size);
            for (uint i = 0; i < count; i++)
            {
                Assert.Equal(0, provider.GetFieldDescriptorAt(i, slot));
                fields[i] = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(Marshal.ReadIntPtr(slot));
                // Each field's ID is its index.
                Assert.Equal(i, fields[i].dwFieldID);
            }
            // Index count is one past the last field and is refused with an error HRESULT.
            Assert.Equal(unchecked((int)0x80070057), provider.GetFieldDescriptorAt(count, slot));
            Marshal.FreeCoTaskMem(slot);

            Assert.Equal(new[] { "CPFT_TILE_IMAGE", "CPFT_SMALL_TEXT", "CPFT_SMALL_TEXT", "CPFT_SMALL_TEXT", "CPFT_PASSWORD_TEXT", "CPFT_SMALL_TEXT", "CPFT_COMMAND_LINK", "CPFT_SMALL_TEXT", "CPFT_SUBMIT_BUTTON" },
                Array.ConvertAll(fields, f => f.cpft.ToString()));
            Assert.Equal("GATEKEEPER PIN", fields[4].pszLabel);
            var page = Page(provider);
            // The submit button (field 8) sits next to field 4, the PIN box.
            Assert.Equal(0, page.GetSubmitButtonValue(8, out uint adjacent));
            Assert.Equal(4u, adjacent);
            // Field 6 is the command link that opens the sign-in options.
            Assert.Equal(0, page.GetStringValue(6, out string link));
            Assert.Equal("Sign-in options", link);
        }
    }
}
