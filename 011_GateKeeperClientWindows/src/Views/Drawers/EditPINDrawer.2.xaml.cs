/*
 * Drawer that changes the PIN of an existing device. The constructor copies the device's type, ID
 * and serial number into a view model bound to the form. Once Validate passes, Edit sends only the
 * ID and the new PIN to the API. Results appear as Growl messages, and the drawer stays open until
 * Close.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for EditPINDrawer.xaml
    /// </summary>
    public partial class EditPINDrawer : UserControl
    {
        private DeviceViewModel deviceViewModel;
        private string GrowlToken = "EditPINDrawer";
        private DataProvider dataProvider = DataProvider.Instance;

        public EditPINDrawer(Device device)
        {
            InitializeComponent();
            deviceViewModel = new DeviceViewModel();
            // Type is stored as the numeric enum value in string form, the same form
            // AddTokenDrawer uses.
            deviceViewModel.Type = ((int)device.Type).ToString();
            deviceViewModel.ID = device.ID;
            deviceViewModel.SerialNumber = device.SerialNumber;
            DataContext = deviceViewModel;
            // Same scaling as the add drawer: 400 divided by DisplayScale.
            EditPINDrawerBorder.Width = 400 / Properties.Settings.Default.DisplayScale;
            EditPINDrawerView.IsOpen = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            EditPINDrawerView.IsOpen = false;
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent unless both PIN fields are filled and equal.
            if (!Validate())
            {
                return;
            }
            // The serial number and type set in the constructor are not sent.
            APICalls.UpdateDevice(deviceViewModel.ID, deviceViewModel.Pin).Await(
                success => 
                {
                    if(success.Succeeded)
                    {
                        Growl.Success(new GrowlInfoModel("Successfully updated the PIN", GrowlToken));
                    }
                    else
                    {
                        Growl.Warning(new GrowlInfoModel(success.ErrorMessage, GrowlToken));
                    }
                },
                err => Growl.Warning(new GrowlInfoModel(err.Message, GrowlToken))
            );
        }

        /// <summary>
        /// Both checks always run, so each empty field is marked; the mismatch is tested only when
        /// the confirmation is filled.
        /// </summary>
        private bool Validate()
        {
            bool isValid = true;

            if (string.IsNullOrEmpty(deviceViewModel.Pin))
            {
                PIN.IsError = true;
                isValid = false;
            }

            if (string.IsNullOrEmpty(deviceViewModel.ConfirmPin))
            {
                ConfirmPIN.IsError = true;
                isValid = false;
            }
            else if (deviceViewModel.Pin != deviceViewModel.ConfirmPin)
            {
                ConfirmPIN.ErrorStr = "PINs do not match";
                ConfirmPIN.IsError = true;
                isValid = false;
            }

            return isValid;
        }
    }
}
