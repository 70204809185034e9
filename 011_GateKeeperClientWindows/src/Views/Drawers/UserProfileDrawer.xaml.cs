/*
 * Code-behind for a drawer that shows and edits the current user's profile, bound to a
 * UserProfileViewModel created with the drawer. The drawer opens as soon as it is constructed. It
 * closes from its close button, and also just before the recovery code dialog is shown. The update
 * button runs Validate on the bound user, sends name, email and employee id through
 * APICalls.UpdateUser, and turns the outcome into Growl messages. The backup login button checks
 * the email before starting OTP setup.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Client.Windows.Views.FormDialogs;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using HandyControl.Data;
using System.Windows;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for UserProfileDrawer.xaml
    /// </summary>
    public partial class UserProfileDrawer
    {
        private readonly UserProfileViewModel _viewModel = new UserProfileViewModel();

        /// <summary>
        /// Passed with every Growl message raised by this drawer.
        /// </summary>
        private readonly string GrowlToken = "UserProfileDrawer";

        public UserProfileDrawer()
        {

            InitializeComponent();
            // DataContext is set after InitializeComponent so bindings in the markup resolve
            // against this view model.
            DataContext = _viewModel;
            UserProfileDrawerView.IsOpen = true;
        }


        private void Close_Click(object sender, RoutedEventArgs e)
        {
            UserProfileDrawerView.IsOpen = false;

        }

        private void BackupLoginBtn_Click(object sender, RoutedEventArgs e)
        {
            // An empty email and a malformed email are rejected with separate warnings before any
            // OTP setup starts.
            if (string.IsNullOrEmpty(_viewModel.User.Email))
            {
                Growl.Warning(new GrowlInfoModel("Email cannot be empty", GrowlToken));
                return;
            }
            if (!EmailHelper.IsValidEmail(_viewModel.User.Email))
            {
                Growl.Warning(new GrowlInfoModel("Invalid Email", GrowlToken));
                return;
            }
            // The OTP setup drawer receives the email that passed both checks above.
            var otpSetupDrawer = new OTPSetupDrawer(_viewModel.User.Email);
        }

        private void RecoveryCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            // The drawer is closed before the dialog is shown modally.
            UserProfileDrawerView.IsOpen = false;
            var recoveryCodeDialog = new RecoveryCodeDialog();
            recoveryCodeDialog.ShowDialog();
        }

        private void UpdateProfileBtn_Click(object sender, RoutedEventArgs e)
        {
            // Invalid input marks the fields and stops before any API call.
            if (!Validate()) return;
            var dto = new UpdateUserDto()
            {
                UserID = _viewModel.User.UserID,
                Name = _viewModel.User.UserName,
                Email = _viewModel.User.Email,
                EmployeeId = _viewModel.User.EmployeeId
            };
            // The first callback receives the completed result; the second handles a failure of
            // the call itself and shows the generic warning.
            APICalls.UpdateUser(dto).Await(
                x =>
            {
                if (x.Succeeded)
                {
                    Growl.Success(new GrowlInfoModel("Updated your profile", GrowlToken));
                }
                else
                {
                    // ErrorMessage is matched against status names such as "Conflict"; any
                    // unlisted value falls through to the generic warning.
                    if (x.ErrorMessage == "Unauthorized")
                    {
                        Growl.Warning(new GrowlInfoModel("The OTP code was not correct.", GrowlToken));
                    }
                    else if (x.ErrorMessage == "NotFound")
                    {
                        Growl.Warning(new GrowlInfoModel("The current user was not found.", GrowlToken));
                    }
                    else if (x.ErrorMessage == "BadRequest")
                    {
                        Growl.Warning(new GrowlInfoModel("Incorrect inputs provided", GrowlToken));
                    }
                    else if (x.ErrorMessage == "Conflict")
                    {
                        Growl.Warning(new GrowlInfoModel("Name or Email is already in use.", GrowlToken));
                    }
                    else if (x.ErrorMessage == "InternalServerError")
                    {
                        Growl.Warning(new GrowlInfoModel("Failed to sync with Hub.", GrowlToken));
                    }
                    else 
                    {
                        Growl.Warning(new GrowlInfoModel("Unknown error while updating your profile.", GrowlToken));
                    }
                }
            }, 
            x =>
            {
                Growl.Warning(new GrowlInfoModel("Unknown error while updating your profile.", GrowlToken));
            });
        }

        private bool Validate()
        {
            bool result = true;
            // Every check runs even after one fails, so all invalid fields are marked at once. An
            // empty email is flagged by both the empty check and the format check, and only the
            // format check sets the "Invalid Email" text.
            if (string.IsNullOrEmpty(_viewModel.User.UserName))
            {
                FullName.IsError = true;                
                result = false;
            }
            if(string.IsNullOrEmpty(_viewModel.User.Email))
            {
                Email.IsError = true;
                result = false;
            }
            if(!EmailHelper.IsValidEmail(_viewModel.User.Email))
            {
                Email.IsError = true;
                Email.ErrorStr = "Invalid Email";
                result = false;
            }
            return result;
        }
    }
}
