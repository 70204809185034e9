/*
 * Drives a drawer for registering a new token: the user picks a type and enters a serial number,
 * the code looks that serial up among nearby devices to fill in its device ID, and then it sends
 * the device with a PIN to the API. Smart cards (type "7") skip the manual lookup. A background
 * loop started in the constructor polls for an NFC card every second and fills in both the serial
 * and the ID. Both paths write into one shared DeviceViewModel, so an empty DeviceID means no
 * token has been confirmed yet. The add button is blocked until DeviceID is set.
 */
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GateKeeper.Client.Windows.Extensions;


namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for AddTokenDrawer.xaml
    /// </summary>
    public partial class AddTokenDrawer : UserControl
    {
        /// <summary>
        /// Tag attached to every notification this drawer raises.
        /// </summary>
        private string GrowlToken = "AddTokenDrawer";
        private DeviceViewModel deviceViewModel;
        private DataProvider dataProvider = DataProvider.Instance;
        /// <summary>
        /// Last card the polling loop accepted; each poll result is compared against it so that a
        /// card left on the reader is handled only once.
        /// </summary>
        private NFCDeviceInfoDto nfcDevice = new NFCDeviceInfoDto();
        /// <summary>
        /// Created in the constructor and cancelled only by Close_Click; its flag is what ends the
        /// ScanForCard loop.
        /// </summary>
        private CancellationTokenSource ct;

        public AddTokenDrawer()
        {
            InitializeComponent();
            deviceViewModel = new DeviceViewModel();
            // The drawer opens on type "1", so the serial-number format check applies until
            // another type is chosen.
            deviceViewModel.Type = "1";
            DataContext = deviceViewModel;
            // The width is scaled down by the display scale: at a scale of 2, the border is 200
            // wide.
            AddTokenDrawerBorder.Width = 400 / Properties.Settings.Default.DisplayScale;
            AddTokenDrawerView.IsOpen = true;

            ct = new CancellationTokenSource();
            // The token given to Task.Run only stops the task from starting; once it is running,
            // the loop's own check of ct ends it.
            _ = Task.Run(async () => await ScanForCard(),ct.Token);

        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling before closing stops the one-second polling loop from running on after
            // the drawer is hidden.
            ct.Cancel();
            AddTokenDrawerView.IsOpen = false;
        }

        private void SerialNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit to the serial drops a previously found ID, so that a stale ID cannot be
            // added with a different serial. Type "7" is excluded because ScanForCard sets the
            // serial and the ID together.
            if (deviceViewModel.Type != "7")
            {
                deviceViewModel.DeviceID = string.Empty;
                SerialNumberToken.IsError = false;
            }
        }

        private async void ValidateToken_Click(object sender, RoutedEventArgs e)
        {
            // The form, buttons and loader are locked while the lookup runs and are restored at
            // the end on every path.
            FormGrid.IsEnabled = false;
            ButtonGrid.IsEnabled = false;
            Loader.Visibility = Visibility.Visible;

            SerialNumberToken.IsError = false;
            bool valid = true;
            // Types "0" and "1" use the serial-number check; every other type uses the
            // Android/iPhone check.
            if (deviceViewModel.Type == "1" || deviceViewModel.Type == "0")
            {
                if (!GateKeeperDeviceHelper.IsValidSerialNumber(deviceViewModel.SerialNumber.ToUpper()))
                {
                    SerialNumberToken.IsError = true;
                    SerialNumberToken.ErrorStr = "Not a valid serial number";
                    valid = false;
                }
            }
            else
            {
                if (!GateKeeperDeviceHelper.IsValidAndroidOrIphone(deviceViewModel.SerialNumber.ToUpper()))
                {
                    SerialNumberToken.IsError = true;
                    SerialNumberToken.ErrorStr = "Not a valid serial number";
                    valid = false;
                }
            }

            if (valid)
            {
                try
                {
                    // The boolean result is not used; ScanForToken reports through notifications
                    // and by setting or clearing DeviceID.
                    await ScanForToken();
                }
                catch (Exception ex)
                {
                    // Clearing the ID on a failure keeps Validate from accepting a token that was
                    // never confirmed.
                    deviceViewModel.DeviceID = string.Empty;
                    Growl.Warning(new GrowlInfoModel(ex.Message, GrowlToken));
                }
            }

            Loader.Visibility = Visibility.Hidden;
            FormGrid.IsEnabled = true;
            ButtonGrid.IsEnabled = true;
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Validate())
                return;

            // If parsing fails, deviceType stays 0.
            int.TryParse(deviceViewModel.Type,out var deviceType);
            // For types 2 and 3, both the serial and the ID are converted through
            // DecodePhoneAddress before sending; other types send them as typed.
            var serial = (deviceType == 2 || deviceType == 3) ? GateKeeperDeviceHelper.DecodePhoneAddress(deviceViewModel.SerialNumber).ToString(): deviceViewModel.SerialNumber;
            var deviceID = (deviceType == 2 || deviceType == 3) ? GateKeeperDeviceHelper.DecodePhoneAddress(deviceViewModel.DeviceID).ToString() : deviceViewModel.DeviceID;
            // The success callback reports the API's own result; the second callback handles a
            // request that failed outright.
            APICalls.CreateDevice(new CreateDeviceDto {
                DeviceID = deviceID,
                SerialNumber = serial,
                Type = deviceType,
                Pin = deviceViewModel.Pin
            },null).Await(result => {
                if (result.Succeeded)
                    Growl.Success(new GrowlInfoModel("Successfully added the new token",GrowlToken));
                else
                    Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
            },err =>
            {
                Growl.Warning(new GrowlInfoModel(err.Message, GrowlToken));
            });
        }

        private async Task<bool> ScanForToken()
        {
            // An empty serial stops the lookup before any API call is made.
            if (string.IsNullOrEmpty(deviceViewModel.SerialNumber))
            {
                Growl.Warning (new GrowlInfoModel("Please enter the serial number", GrowlToken));
                deviceViewModel.DeviceID = string.Empty;
                return false;
            }

            var result = await APICalls.NearbyDevices(null);
            if (result.Succeeded)
            {
                var nearbyDevices = result.Data;
                if (nearbyDevices.Count == 0)
                {
                    Growl.Warning(new GrowlInfoModel("Could not find any tokens.", GrowlToken));
                    return false;
                }
                else
                {
                    // The first nearby device whose serial matches decides the result; later
                    // devices are not examined.
                    foreach(var device in nearbyDevices)
                    {
                        var serial = device.Serial;
                        // Phones are compared by their human-readable MAC, not by the raw serial
                        // the API returns.
                        if (device.DeviceType == DeviceType.iPhone || device.DeviceType == DeviceType.Android)
                        {
                            serial = GateKeeperDeviceHelper.GetHumanReadibleDeviceMac(device.Serial);
                        }
                        // The comparison ignores case, so "ab12" matches "AB12".
                        if (serial.ToLower() == deviceViewModel.SerialNumber.ToLower())
                        {
                            if (device.Registered)
                            {
                                Growl.Warning(new GrowlInfoModel("This token is already registered", GrowlToken));
                                deviceViewModel.DeviceID = string.Empty;
                                return false;
                            }
                            else
                            {
                                Growl.Success(new GrowlInfoModel("Found the token!", GrowlToken));
                                // For phones, the readable MAC doubles as the device ID; other
                                // devices use the ID that the API reported.
                                deviceViewModel.DeviceID = (device.DeviceType == DeviceType.iPhone || device.DeviceType == DeviceType.Android) ? serial : device.DeviceID;
                                return true;
                            }
                        }
                    }

                    // Devices were found, but none of them matched the entered serial.
                    Growl.Warning(new GrowlInfoModel("Unable to find this token", GrowlToken));
                    deviceViewModel.DeviceID = string.Empty;
                    return false;
                }
            }
            else 
            {
                Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                deviceViewModel.DeviceID = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Every field is checked, not just the first bad one, so all errors are flagged at once.
        /// </summary>
        private bool Validate()
        {
            var result = true;
            if (string.IsNullOrEmpty(deviceViewModel.SerialNumber))
            {
                SerialNumberToken.IsError = true;
                result = false;
            }

            if (string.IsNullOrEmpty(deviceViewModel.DeviceID))
            {
                DeviceID.IsError = true;
                result = false;
            }

            if (string.IsNullOrEmpty(deviceViewModel.Pin))
            {
                Pin.IsError = true;
                result = false;
            }

            if (string.IsNullOrEmpty(deviceViewModel.ConfirmPin))
            {
                ConfirmPin.IsError = true;
                result = false;
            }
            else if (deviceViewModel.ConfirmPin != deviceViewModel.Pin)
            {
                ConfirmPin.IsError = true;
                ConfirmPin.ErrorStr = "PINs do not match";
                result = false;
            }

            return result;
        }

        private async Task ScanForCard()
        {
            this.nfcDevice = new NFCDeviceInfoDto();
            // Each pass sleeps one second, whether or not type "7" is selected.
            while (!ct.IsCancellationRequested)
            {
                if (deviceViewModel.Type == "7")
                {
                    var result = await APICalls.NearbyNFCDevice(null);
                    if (result.Succeeded)
                    {
                        var nfcDevice = result.Data;
                        // No card is on the reader: the remembered card is reset, so presenting
                        // the same card again is treated as new.
                        if (string.IsNullOrEmpty(nfcDevice.DeviceID)) {
                            this.nfcDevice = new NFCDeviceInfoDto();
                            Thread.Sleep(1000);
                            continue;
                        }
                        // Only a card whose ID differs from the remembered one updates the form.
                        if (string.IsNullOrEmpty(this.nfcDevice.DeviceID) || this.nfcDevice.DeviceID != nfcDevice.DeviceID)
                        {
                            this.nfcDevice = nfcDevice;
                            if (nfcDevice.Registered)
                            {
                                Growl.Warning(new GrowlInfoModel("This smart card is already registered", GrowlToken));
                                deviceViewModel.DeviceID = string.Empty;
                                deviceViewModel.SerialNumber = string.Empty;
                            }
                            else
                            {
                                // The serial is set before the ID, so the serial change cannot
                                // clear the freshly set ID.
                                deviceViewModel.SerialNumber = nfcDevice.Serial;
                                deviceViewModel.DeviceID = nfcDevice.DeviceID;
                            }
                        }
                    }
                    else
                    {
                        // A failed poll also forgets the remembered card.
                        this.nfcDevice = new NFCDeviceInfoDto();
                    }
                }
                Thread.Sleep(1000);
            }
        }

        private void TokenType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent, before deviceViewModel is
            // assigned.
            if (deviceViewModel != null)
            {
                // Changing the type clears the serial, the ID and the error flags, because values
                // found for one type do not apply to another.
                deviceViewModel.DeviceID = string.Empty;
                deviceViewModel.SerialNumber = string.Empty;
                SerialNumberSmartCard.IsError = false;
                SerialNumberToken.IsError = false;
                DeviceID.IsError = false;
            }
        }
    }
}
