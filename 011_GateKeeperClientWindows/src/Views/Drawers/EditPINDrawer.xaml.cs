/*
 * Lets the user change the PIN of an existing device. The constructor copies the device's type, ID
 * and serial into a view model that is bound to the form. The edit button sends only the ID and
 * the new PIN to UpdateDevice, after checking that both PIN fields are filled and match, and
 * reports the outcome as a notification.
 */
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using GateKeeper.Client.Windows.Extensions;


namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for EditPINDrawer.xaml
    /// </summary>
    public partial class EditPINDrawer : UserControl
    {
        private string GrowlToken = "EditPINDrawer";
        private DeviceViewModel deviceViewModel;
        private DataProvider dataProvider = DataProvider.Instance;

        public EditPINDrawer(Device device)
        {
            InitializeComponent();
            deviceViewModel = new DeviceViewModel();
            // The enum value is stored as its number in text, matching the string types that
            // DeviceViewModel uses elsewhere.
            deviceViewModel.Type = ((int)device.Type).ToString();
            deviceViewModel.ID   = device.ID;
            deviceViewModel.SerialNumber = device.SerialNumber;
            DataContext = deviceViewModel;
            EditPINDrawerBorder.Width = 400 / Properties.Settings.Default.DisplayScale;
            EditPINDrawerView.IsOpen = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            EditPINDrawerView.IsOpen = false;
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Validate())
                return;

            // The first callback reports the API result; the second handles a request that failed
            // outright.
            APICalls.UpdateDevice(deviceViewModel.ID,deviceViewModel.Pin,null).Await(result => {
                if (result.Succeeded)
                    Growl.Success(new GrowlInfoModel("Successfully updated the PIN", GrowlToken));
                else
                    Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
            }, err =>
            {
                Growl.Warning(new GrowlInfoModel(err.Message, GrowlToken));
            });
        }

        private bool Validate()
        {
            var result = true;

            if (string.IsNullOrEmpty(deviceViewModel.Pin))
            {
                PIN.IsError = true;
                result = false;
            }

            if (string.IsNullOrEmpty(deviceViewModel.ConfirmPin))
            {
                ConfirmPIN.IsError = true;
                result = false;
            }
            else if (deviceViewModel.Pin != deviceViewModel.ConfirmPin)
            {
                ConfirmPIN.ErrorStr = "PINs do not match";
                ConfirmPIN.IsError = true;
                result = false;
            }

            return result;
        }
    }
}
