/*
 * Drives a help drawer that opens as soon as it is built, links out to help pages and collects a
 * support request. The view model is the data context. The two text-changed handlers read its
 * Comments and Email to show field errors and to turn the send button on or off. The send handler
 * submits through the view model and reports the outcome with a growl.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Properties;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for HelpDrawerView.xaml
    /// </summary>
    public partial class HelpDrawerView : UserControl
    {
        /// <summary>
        /// Tag passed into each GrowlInfoModel this view raises.
        /// </summary>
        private readonly string GrowlToken = "HelpDrawerView";
        private HelpViewModel _viewModel;

        public HelpDrawerView()
        {
            InitializeComponent();

            _viewModel = new HelpViewModel();
            // Set before the drawer opens, so the XAML bindings and the handlers below share one
            // view model instance.
            DataContext = _viewModel;

            //using windows magnifier could make UI larger, so need to adjust width accordingly 
            HelpDrawerBorder.Width = 480.0 / Settings.Default.DisplayScale;

            // Opened here, so the drawer shows as soon as the view is created; Close_Click shuts
            // it.
            HelpDrawer.IsOpen = true;
        }

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HelpDrawer.IsOpen = false;
        }

        private void txtComments_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The limit is 500 characters: a comment of 120 characters shows "Characters Left:
            // 380".
            int charactersLeft = 500 - _viewModel.Comments.Length;
            _viewModel.CharactersLeft = $"Characters Left: {charactersLeft}";

            if (string.IsNullOrEmpty(_viewModel.Comments))
                txtCommentsError.Text = "Please describe the issue";
            else
                txtCommentsError.Text = string.Empty;

            // Sending needs a non-empty comment and an email that passes EmailHelper. The same
            // test runs in txtEmail_TextChanged, so a change to either field can turn the button
            // on.
            btnSendRequest.IsEnabled = !string.IsNullOrEmpty(_viewModel.Comments) && !string.IsNullOrEmpty(_viewModel.Email) && EmailHelper.IsValidEmail(_viewModel.Email);
        }
       
        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(string.IsNullOrEmpty(_viewModel.Email) || !EmailHelper.IsValidEmail(_viewModel.Email))
            {
                txtEmailError.Text = "Enter valid email";
            }
            else
            {
                txtEmailError.Text = string.Empty;
            }

            btnSendRequest.IsEnabled = !string.IsNullOrEmpty(_viewModel.Comments) && !string.IsNullOrEmpty(_viewModel.Email) && EmailHelper.IsValidEmail(_viewModel.Email);
        }

        private void btnReferenceGuides_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Process.Start("https://help.vendor.example");
        }

        private void btnEmailSupport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Process.Start("mailto:support@vendor.example");
        }

        private void btnChatSupport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Process.Start("https://vendor.example/support/");
        }

        private void btnWhatsNew_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            TaskExtension.Await(
                APICalls.GetVersion(),
                r => 
                {
                    // The version string in r.Data picks which release-notes page opens; the
                    // failure callback does nothing.
                    Process.Start($"https://downloads.vendor.example/software/enterprise/client/{r.Data}/index.html");
                },
                exception =>
                {
                });
        }

        private void btnSendRequest_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _viewModel.IsUploading = true;
            // Turned off first so the request cannot be sent again while it is in flight.
            btnSendRequest.IsEnabled = false;

            TaskExtension.Await(
                _viewModel.SubmitRequest(),
                r =>
                {
                    if (r.Succeeded)
                    {
                        Growl.Success(new GrowlInfoModel("Request succeeded", GrowlToken));

                        // Clears the form for a new request; the button stays off after success.
                        _viewModel.Email = string.Empty;
                        _viewModel.Comments = string.Empty;

                        txtCommentsError.Text = string.Empty;
                        txtEmailError.Text = string.Empty;
                    }
                    else
                    {
                        Growl.Error(new GrowlInfoModel("Request failed", GrowlToken));

                        // Only on a reported failure is the button turned back on, keeping the
                        // entered text for a retry.
                        btnSendRequest.IsEnabled = true;
                    }

                    _viewModel.IsUploading = false;
                },
                exception =>
                {
                    Growl.Warning(new GrowlInfoModel("Request failed", GrowlToken));

                    _viewModel.IsUploading = false;
                });
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation handled so the link is opened only by the external launch
            // above.
            e.Handled = true;
        }
    }
}
