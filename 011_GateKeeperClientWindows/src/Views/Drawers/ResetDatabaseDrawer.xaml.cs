/*
 * Collects the current Windows user name and domain plus a typed password, checks that none is
 * empty, asks the user to confirm, then sends the three values to the reset-database call and
 * reports the outcome as a notification. The drawer opens itself from the constructor. The
 * password box is cleared once the call returns or fails, so the secret does not stay in the form.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Properties;
using Settings = GateKeeper.Client.Windows.Properties.Settings;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using HandyControl.Data;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for ResetDatabaseDrawer.xaml
    /// </summary>
    public partial class ResetDatabaseDrawer : UserControl
    {
        private string GrowlToken = nameof(ResetDatabaseDrawer);

        public ResetDatabaseDrawer()
        {
            InitializeComponent();

            // Width shrinks as the display scale grows. For example, a scale of 1.25 gives 400 /
            // 1.25 = 320. The cast keeps the division in floating point.
            ResetDatabaseDrawerBorder.Width = (Double)400 / Settings.Default.DisplayScale;

            // Prefills the identity fields from the process's Windows account; Invoke runs the
            // assignments synchronously on the control's dispatcher thread.
            this.Dispatcher.Invoke((Action)(() =>
            {
                Username.Text = Environment.UserName;
                Domain.Text = Environment.UserDomainName;
            }));
            ResetDatabaseDrawerView.IsOpen = true;
        }


        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ResetDatabaseDrawerView.IsOpen = false;
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is asked or sent unless all three fields are filled.
            if (!Validate())
            {
                return;
            }

            Growl.Ask(new GrowlInfoModel("Are you sure you want to reset the database?", GrowlToken)
            {
                ActionBeforeClose = (isConfirmed) =>
                {
                    // Only a confirmed answer sends the request; a declined one does nothing
                    // beyond closing the prompt.
                    if (isConfirmed)
                    {
                        APICalls.ResetDatabase(this.Username.Text, this.Domain.Text, this.Password.Password).Await(result =>
                        {
                            if (result.Succeeded)
                            {
                                Growl.Success(new GrowlInfoModel("Successfully reset the database", GrowlToken));
                            }
                            else
                            {
                                Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                            }

                            // reset password box
                            Password.Password = String.Empty;
                        }, err =>
                        {
                            // A failure of the call itself shows the error's message and also
                            // clears the password, the same as the result branch.
                            Growl.Warning(new GrowlInfoModel(err.Message, GrowlToken));
                            Password.Password = String.Empty;
                        });
                    }
                    // Returning true lets the prompt close in both the confirmed and the declined
                    // case.
                    return true;
                }
            });
        }

        /// <summary>
        /// Runs all three checks without stopping at the first failure, so every empty field is
        /// flagged with IsError at once rather than one per click.
        /// </summary>
        private Boolean Validate()
        {
            var valid = true;

            if (String.IsNullOrEmpty(Username.Text))
            {
                Username.IsError = true;
                valid = false;
            }

            if (String.IsNullOrEmpty(Domain.Text))
            {
                Domain.IsError = true;
                valid = false;
            }

            if (String.IsNullOrEmpty(Password.Password))
            {
                Password.IsError = true;
                valid = false;
            }

            return valid;
        }
    }
}
