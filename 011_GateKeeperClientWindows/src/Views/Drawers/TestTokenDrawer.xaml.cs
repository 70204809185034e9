/*
 * Scans for nearby token devices through the API and lists them through the view model's
 * TokensView. A scan runs once as soon as the drawer opens and again each time the scan button is
 * pressed. Both paths disable the button and show the loader during the scan, then restore them
 * afterwards. ScanForToken returns a list in every non-throwing case: the devices found, or an
 * empty list with a warning when none are found or the call reports failure.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for TestTokenDrawer.xaml
    /// </summary>
    public partial class TestTokenDrawer : UserControl
    {
        TestTokensViewModel viewmodel = new TestTokensViewModel();
        private string GrowlToken = nameof(TestTokenDrawer);

        public TestTokenDrawer()
        {
            InitializeComponent();
            this.DataContext = viewmodel;

            TestTokenDrawerView.IsOpen = true;

            Loader.Visibility = Visibility.Visible;
            btnScan.IsEnabled = false;
            // The constructor cannot await, so the first scan is chained with Await. The error
            // callback restores the button and loader but leaves the list unchanged.
            ScanForToken().Await(x =>
            {
                // A new collection is built from each scan's results and replaces the previous
                // one.
                viewmodel.TokensView = new ObservableCollection<NearbyDeviceInfoDto>(x);
                btnScan.IsEnabled = true;
                Loader.Visibility = Visibility.Hidden;
            }, x =>
            {
                btnScan.IsEnabled = true;
                Loader.Visibility = Visibility.Hidden;
            });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            TestTokenDrawerView.IsOpen = false;
        }

        private async Task<List<NearbyDeviceInfoDto>> ScanForToken()
        {
            var result = await APICalls.NearbyDevices();
            if (result.Succeeded)
            {
                var list = result.Data;

                // No devices found: warn and return a fresh empty list rather than the service's
                // own.
                if (list.Count == 0)
                {
                    Growl.Warning(new GrowlInfoModel("Could not find any tokens.", GrowlToken));
                    return new List<NearbyDeviceInfoDto>();
                }

                foreach (var item in list)
                {
                    if (item.DeviceType == DeviceType.GKBTPlus || item.DeviceType == DeviceType.GKBT)
                    {
                        GateKeeperDeviceHelper.GetHumanReadibleDeviceMac(item.Serial);
                    }
                }
                return list;
            }
            else
            {
                // A failed call shows the service's error text and falls through to the empty list
                // below.
                Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
            }

            return new List<NearbyDeviceInfoDto>();
        }

        private async void btnScan_Click(object sender, RoutedEventArgs e)
        {
            // Follows the same sequence as the constructor's first scan: disable and show the
            // loader, replace the list, then restore the button and loader.
            Loader.Visibility = Visibility.Visible;
            btnScan.IsEnabled = false;
            var list = await ScanForToken();
            viewmodel.TokensView = new ObservableCollection<NearbyDeviceInfoDto>(list);
            btnScan.IsEnabled = true;
            Loader.Visibility = Visibility.Hidden;
        }
    }
}
