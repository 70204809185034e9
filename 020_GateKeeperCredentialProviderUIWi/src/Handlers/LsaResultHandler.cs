using System;
using GateKeeper.CredentialProviderCommon.Windows;
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.Helpers;
using GateKeeper.CredentialProviderUI.Windows.ViewModels;

namespace GateKeeper.CredentialProviderUI.Windows.Handlers
{
    /// <summary>
    /// What the window does with a logon result, whether the service's check of the password before the logon or
    /// Windows' answer after it: success shows the success page; a stored GateKeeper password that is wrong or
    /// missing leads to updating it, and a Windows password that must change to changing it; anything else is told
    /// in a toast.
    /// </summary>
    public class LsaResultHandler
    {
        private readonly RootViewModel _root;

        public LsaResultHandler(RootViewModel root)
        {
            _root = root;
        }

        /// <summary>
        /// True when the credential may be handed to Windows.
        /// </summary>
        public bool Handle(LoginResultResponse response)
        {
            CPLogHelper.Info($"{response.LoginResult}::FromPage::{_root.CurrentPage}");
            var credential = _root.ChosenCredential;

            switch (response.LoginResult)
            {
                case LoginResult.Success:
                    _root.ShowSuccessPage();
                    return true;
                case LoginResult.Incomplete:
                    _root.ShowHomePage(new ToastMessage(response.Message, ToastType.Error));
                    return false;
                // A stored credential whose password is wrong or gone: the user enters it again, unless this is the
                // page for that already (there the message says it).
                case LoginResult.PasswordChangeRequired:
                case LoginResult.UpdatePassword:
                    if (credential != null && credential.CredentialID != Guid.Empty &&
                        _root.CurrentPage != LoginPages.UpdateGateKeeperPassword && _root.CurrentPage != LoginPages.VerifyPassword)
                    {
                        _root.ShowUpdateGateKeeperPasswordPage();
                        return false;
                    }
                    break;
                case LoginResult.NeedsReset:
                case LoginResult.PassNoChange:
                case LoginResult.PassUnacceptable:
                case LoginResult.PassTooShort:
                    if (credential != null && _root.CurrentPage != LoginPages.ChangeADPassword)
                    {
                        _root.ShowChangeADPasswordPage();
                        return false;
                    }
                    break;
            }

            _root.ShowToastMessage(new ToastMessage(response.Message, ToastType.Error));
            return false;
        }
    }
}
