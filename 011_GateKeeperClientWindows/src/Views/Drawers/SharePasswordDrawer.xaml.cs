/*
 * Lets the user pick one or more users from a grid and share a single credential with them. The
 * credential id passed to the constructor is stored on a new view model, which also becomes the
 * drawer's data context. The share handler reads the id back from that view model when it calls
 * the share API. Results and errors appear as notifications tagged with the drawer's class name.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Properties;
using Settings = GateKeeper.Client.Windows.Properties.Settings;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for SharePasswordDrawer.xaml
    /// </summary>
    public partial class SharePasswordDrawer : UserControl
    {
        private string GrowlToken = nameof(SharePasswordDrawer);
        private SharePasswordsViewModel sharePasswordsViewModel;

        public SharePasswordDrawer(Guid id)
        {
            InitializeComponent();

            sharePasswordsViewModel = new SharePasswordsViewModel();
            sharePasswordsViewModel.CredentialId = id;
            this.DataContext = sharePasswordsViewModel;

            SharePasswordDrawerBorder.Width = (Double)400 / Settings.Default.DisplayScale;

            SharePasswordDrawerView.IsOpen = true;
        }

        private void ShareButton_Click(object sender, RoutedEventArgs e)
        {
            // Selected rows are cast to ShareUser, so the grid's items must be of that type; Cast
            // throws on any other item.
            var UserIds = ShareUsersDataGrid.SelectedItems.Cast<ShareUser>().ToList();
            // An empty selection is rejected before any request is made.
            if (UserIds.Count < 1)
            {
                Growl.Warning(new GrowlInfoModel("You must select at least one user", GrowlToken));
                return;
            }

            var selectedUserIds = UserIds.Select(x => x.Id).ToList();

            // Only the user ids are sent. For example, three selected rows yield a list of three
            // ids alongside the credential id.
            APICalls.ShareCredential(sharePasswordsViewModel.CredentialId, selectedUserIds).Await(result =>
            {
                if (result.Succeeded)
                {
                    Growl.Success(new GrowlInfoModel($"Shared this password successfully", GrowlToken));
                }
                else
                {
                    Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                }
            }, err =>
            {
                Growl.Warning(new GrowlInfoModel($"Could not retrieve list of users", GrowlToken));
            });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            SharePasswordDrawerView.IsOpen = false;
        }
    }
}
