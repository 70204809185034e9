/*
 * Shows and edits the signed-in user's profile through a UserProfileViewModel set as the data
 * context, so the form and the handlers work on the same User object. Updating the profile
 * validates the name and email, builds an UpdateUserDto from the view model and maps the service's
 * error text to a specific notification. One button checks the email and opens an OTP setup drawer
 * for it. Another closes this drawer and opens a modal recovery-code dialog.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for UserProfileDrawer.xaml
    /// </summary>
    public partial class UserProfileDrawer : UserControl
    {
        UserProfileViewModel _viewModel = new UserProfileViewModel();
        private string GrowlToken = nameof(UserProfileDrawer);


        public UserProfileDrawer()
        {
            InitializeComponent();
            this.DataContext = _viewModel;

            UserProfileDrawerView.IsOpen = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            UserProfileDrawerView.IsOpen = false;
        }

        private void BackupLoginBtn_Click(object sender, RoutedEventArgs e)
        {
            // Emptiness is checked before the format so that an empty email gets its own message.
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
            // Only constructed, with no reference kept; the drawers shown here open themselves
            // from their constructors.
            new OTPSetupDrawer(_viewModel.User.Email);
        }

        private void RecoveryCodeBtn_Click(object sender, RoutedEventArgs e)
        {
            // This drawer is closed first; ShowDialog then blocks until the recovery-code dialog
            // is dismissed.
            UserProfileDrawerView.IsOpen = false;

            var dialog = new FormDialogs.RecoveryCodeDialog();
            dialog.ShowDialog();
        }

        private void UpdateProfileBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!Validate())
            {
                return;
            }

            // Only these four fields are sent, and the view model's UserName goes into the dto's
            // Name.
            var dto = new UpdateUserDto()
            {
                UserID = _viewModel.User.UserID,
                Name = _viewModel.User.UserName,
                Email = _viewModel.User.Email,
                EmployeeId = _viewModel.User.EmployeeId
            };

            // The error text is compared exactly against status names. For example, an
            // ErrorMessage of "Conflict" shows the name-or-email-in-use warning, and any other
            // text falls through to the generic warning at the end.
            APICalls.UpdateUser(dto).Await(x =>
            {
                if (x.Succeeded)
                {
                    Growl.Success(new GrowlInfoModel("Updated your profile", GrowlToken));
                    return;
                }

                if (x.ErrorMessage == "Unauthorized")
                {
                    // The service reports this case as "Unauthorized", which is surfaced to the
                    // user as a wrong OTP code.
                    Growl.Warning(new GrowlInfoModel("The OTP code was not correct.", GrowlToken));
                    return;
                }

                if (x.ErrorMessage == "NotFound")
                {
                    Growl.Warning(new GrowlInfoModel("The current user was not found.", GrowlToken));
                    return;
                }

                if (x.ErrorMessage == "BadRequest")
                {
                    Growl.Warning(new GrowlInfoModel("Incorrect inputs provided", GrowlToken));
                    return;
                }

                if (x.ErrorMessage == "Conflict")
                {
                    Growl.Warning(new GrowlInfoModel("Name or Email is already in use.", GrowlToken));
                    return;
                }

                if (x.ErrorMessage == "InternalServerError")
                {
                    Growl.Warning(new GrowlInfoModel("Failed to sync with Hub.", GrowlToken));
                    return;
                }

                Growl.Warning(new GrowlInfoModel("Unknown error while updating your profile.", GrowlToken));

            }, x =>
            {
                // A failure of the call itself gets the same generic message as an unrecognised
                // error text.
                Growl.Warning(new GrowlInfoModel("Unknown error while updating your profile.", GrowlToken));
            });

        }

        /// <summary>
        /// Runs every check so that all invalid fields are flagged together. An empty email is
        /// flagged by the emptiness check and still passed to IsValidEmail, and only the format
        /// check sets ErrorStr.
        /// </summary>
        private Boolean Validate()
        {
            var valid = true;

            if (string.IsNullOrEmpty(_viewModel.User.UserName))
            {
                FullName.IsError = true;
                valid = false;
            }

            if (string.IsNullOrEmpty(_viewModel.User.Email))
            {
                Email.IsError = true;
                valid = false;
            }

            if (!EmailHelper.IsValidEmail(_viewModel.User.Email))
            {
                Email.IsError = true;
                Email.ErrorStr = "Invalid Email";
                valid = false;
            }

            return valid;
        }
    }
}
