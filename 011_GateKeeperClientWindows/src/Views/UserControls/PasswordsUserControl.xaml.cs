using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Views.Drawers;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    public partial class PasswordsUserControl : UserControl
    {
        #region Fields
        /// <summary>
        /// GrowlToken of the drawer view to use for the notification alert
        /// </summary>
        private string GrowlToken = "PasswordsDrawerView";

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="PasswordsUserControl"/> class.
        /// 
        /// Represents a user control for managing passwords (also refers to Credential). 
        /// The control displays a data grid of passwords along with actions to copy, share, delete or edit the selected passwords.
        /// Selected passwords are decrypted by calling the "DecryptCredential()" method 
        /// and deleted by calling the "DeleteCredential()" method. 
        /// The control also handles the delete button and edit button click events, displays the toast alerts.
        /// </summary>
        public PasswordsUserControl()
        {
            // Only builds the XAML tree. The grid rows are supplied elsewhere.
            InitializeComponent();
        }
        #endregion

        #region Event handlers

        /// <summary>
        /// Event: On delete button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Only deletes when the current row is a Credential; otherwise no prompt is shown.
            var credential = this.PasswordsDataGrid.CurrentItem as Credential;
            if (credential != null)
            {
                // The token sends the prompt and its toasts to the passwords drawer's growl panel.
                Growl.Ask(new GrowlInfoModel("Are you sure you want to delete this password?", GrowlToken)
                {
                    ActionBeforeClose = (isConfirmed) =>
                    {
                        // A declined prompt skips the delete call; the growl closes either way.
                        if (isConfirmed)
                        {
                            // build the api call
                            var apiCall = APICalls.DeleteCredential(credential.ID);
                            // run this task and continue on success or error
                            apiCall.Await(
                                // on success
                                result =>
                                {
                                    // if api call succeeded
                                    if (result.Succeeded)
                                    {
                                        // display success growl toast
                                        Growl.Success(new GrowlInfoModel("Successfully deleted the password", GrowlToken));
                                    }
                                    else
                                    {
                                        // display error growl, indicate that this credential could not be deleted
                                        Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                                    }
                                },
                                // when a new exception issue arises
                                err =>
                                {
                                    // Exception text is shown as-is.
                                    Growl.Warning(new GrowlInfoModel(err.Message, GrowlToken));
                                });
                        }
                        // Closes the prompt without waiting for the delete result.
                        return true;
                    }
                });
            }
        }

        /// <summary>
        /// Event: On edit button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var credential = this.PasswordsDataGrid.CurrentItem as Credential;
            if (credential == null)
                return;
            // build the api call
            var apiCall = APICalls.DecryptCredential(credential.ID);
            // run this task and continue on success or error
            apiCall.Await(
                // on success
                result =>
                {
                    // if api call succeeded
                    if (result.Succeeded)
                    {
                        // check if this credential contains any ID
                        if (result.Data.ID != Guid.Empty)
                        {
                            // open AddOrUpdatePasswordDrawer and pass in the selected credential
                            new Views.Drawers.AddOrUpdatePasswordDrawer(result.Data);
                        }
                    }
                    else
                    {
                        // display error growl, indicate that this credential could not be retrieved
                        Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                    }
                },
                // when a new exception issue arises
                err =>
                {
                    // display error growl, indicate that this credential could not be retrieved
                    Growl.Warning(new GrowlInfoModel("Could not retrieve this password", GrowlToken));
                });
        }

        /// <summary>
        /// Event: On share button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Share_Click(object sender, RoutedEventArgs e)
        {
            // No drawer opens when there is no current Credential row.
            var credential = this.PasswordsDataGrid.CurrentItem as Credential;
            if (credential != null)
            {
                // Only the credential's ID is passed, not the credential object itself.
                new Views.Drawers.SharePasswordDrawer(credential.ID);
            }
        }

        /// <summary>
        /// Event: On Copy button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no row is current or the item is not a Credential.
            var credential = this.PasswordsDataGrid.CurrentItem as Credential;
            if (credential == null)
                return;
            var apiCall = APICalls.DecryptCredential(credential.ID);
            apiCall.Await(
                // on success
                result =>
                {
                    // When the call succeeds but the data has an empty ID, the handler neither
                    // copies nor shows any toast.
                    if (result.Succeeded)
                    {
                        // An empty Guid marks an empty credential, so nothing is copied to the
                        // clipboard for it.
                        if (result.Data.ID != Guid.Empty)
                        {
                            // The decrypted password goes onto the system clipboard as plain text
                            // and stays there after this handler returns.
                            Clipboard.SetText(result.Data.Password);
                            Growl.Success(new GrowlInfoModel("Copied password to the clipboard", GrowlToken));
                        }
                    }
                    else
                    {
                        // display error growl, indicate that this credential could not be retrieved
                        Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                    }
                },
                // when a new exception issue arises
                err =>
                {
                    // display error growl, indicate that this credential could not be retrieved
                    Growl.Warning(new GrowlInfoModel("Could not retrieve this password", GrowlToken));
                });
        }

        /// <summary>
        /// Event: On copy OTP button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CopyOTP_Click(object sender, RoutedEventArgs e)
        {
            // Copies the OTP already held on the row, with no decrypt call, unlike the password
            // copy.
            var credential = this.PasswordsDataGrid.CurrentItem as Credential;
            if (credential != null)
            {
                // Clipboard.SetText throws ArgumentNullException when OTP is null.
                Clipboard.SetText(credential.OTP);
                Growl.Success(new GrowlInfoModel("Copied OTP code to the clipboard", GrowlToken));
            }
        }
        #endregion
    }

}
