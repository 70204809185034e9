/*
 * Drawer form that registers a new token: the user picks a type and enters a serial number, the
 * form works out a device ID, and Add sends the serial, device ID, type and PIN to the API.
 * Validate Token checks the serial format and then calls ScanForToken, which looks the serial up
 * among nearby devices and fills DeviceID on a match. For type "7", a background loop started in
 * the constructor polls the NFC reader every second and fills both serial and device ID from the
 * card it sees. The loop and the UI handlers share deviceViewModel. Close cancels the
 * CancellationTokenSource created in the constructor, which ends the loop.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for AddTokenDrawer.xaml
    /// </summary>
    public partial class AddTokenDrawer : UserControl
    {
        /// <summary>
        /// Shared by the UI handlers and the background card loop; its Type string chooses the
        /// serial check and whether the loop polls.
        /// </summary>
        private DeviceViewModel deviceViewModel;
        /// <summary>
        /// Passed with every Growl message this drawer shows.
        /// </summary>
        private string GrowlToken = "AddTokenDrawer";
        /// <summary>
        /// Last NFC card the polling loop acted on; each new reading is compared with it, so a card
        /// is processed once while it stays on the reader.
        /// </summary>
        private NFCDeviceInfoDto nfcDevice = new NFCDeviceInfoDto();
        /// <summary>
        /// Created in the constructor and cancelled only by Close_Click; the loop checks it before
        /// every poll.
        /// </summary>
        private CancellationTokenSource ct;
        private DataProvider dataProvider = DataProvider.Instance;

        public AddTokenDrawer()
        {
            InitializeComponent();
            deviceViewModel = new DeviceViewModel();
            // New drawers start with type "1", which ValidateToken_Click checks with the
            // serial-number rule rather than the phone rule.
            deviceViewModel.Type = "1";
            DataContext = deviceViewModel;
            // For example, a DisplayScale of 1.25 makes the border 400 / 1.25 = 320 wide.
            AddTokenDrawerBorder.Width = 400 / Properties.Settings.Default.DisplayScale;
            AddTokenDrawerView.IsOpen = true;
            ct = new CancellationTokenSource();
            // Polling runs off the UI thread and is not awaited; once the lambda has started, only
            // the loop's own check of ct stops it.
            _ = Task.Run(async () => await ScanForCard(), ct.Token);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // The loop ends after its current poll and one-second wait.
            ct.Cancel();
            AddTokenDrawerView.IsOpen = false;
        }

        private void SerialNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Type "7" values are written by the card loop, so an edit there does not drop the
            // device ID.
            if (deviceViewModel.Type != "7")
            {
                // Any edit discards a device ID found for the previous serial, so Add cannot pair
                // a new serial with an old ID.
                deviceViewModel.DeviceID = string.Empty;
                SerialNumberToken.IsError = false;
            }
        }

        private async void ValidateToken_Click(object sender, RoutedEventArgs e)
        {
            // Inputs are locked and the loader is shown during the lookup; they are restored at
            // the end on every path because exceptions from ScanForToken are caught.
            FormGrid.IsEnabled = false;
            ButtonGrid.IsEnabled = false;
            Loader.Visibility = Visibility.Visible;
            SerialNumberToken.IsError = false;
            bool validated = true;

            // Types "1" and "0" use the serial-number check and all other types use the phone
            // check; both upper-case the input first.
            if (deviceViewModel.Type == "1" || deviceViewModel.Type == "0")
            {
                if (!GateKeeperDeviceHelper.IsValidSerialNumber(deviceViewModel.SerialNumber.ToUpper()))
                {
                    SerialNumberToken.IsError = true;
                    SerialNumberToken.ErrorStr = "Not a valid serial number";
                    validated = false;
                }
            }
            else
            {
                if (!GateKeeperDeviceHelper.IsValidAndroidOrIphone(deviceViewModel.SerialNumber.ToUpper()))
                {
                    SerialNumberToken.IsError = true;
                    SerialNumberToken.ErrorStr = "Not a valid serial number";
                    validated = false;
                }
            }

            if (validated)
            {
                try
                {
                    // ScanForToken reports its own outcome through Growl and by setting or
                    // clearing DeviceID.
                    await ScanForToken();
                }
                catch (Exception ex)
                {
                    // For example, a failed API call clears any earlier match and shows the
                    // exception text.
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
            // Validate marks every empty or mismatched field before any conversion or API call.
            if (!Validate())
            {
                return;
            }

            // If Type is not a number, type stays 0.
            Int32.TryParse(deviceViewModel.Type, out int type);
            // For Android and iPhone, the serial and the device ID both hold the readable address
            // form and are converted with DecodePhoneAddress before sending; other types are sent
            // as entered.
            string newSerialNumber = type == (int)DeviceType.Android ||
            type == (int)DeviceType.IPhone
            ? GateKeeperDeviceHelper.DecodePhoneAddress(deviceViewModel.SerialNumber).ToString()
            : deviceViewModel.SerialNumber;
            string newDeviceID = type == (int)DeviceType.Android ||
            type == (int)DeviceType.IPhone
            ? GateKeeperDeviceHelper.DecodePhoneAddress(deviceViewModel.DeviceID).ToString()
            : deviceViewModel.DeviceID;

            // Await runs the first callback with the API result and the second with an exception;
            // neither one closes the drawer.
            APICalls.CreateDevice(new CreateDeviceDto
            {
                DeviceID = newDeviceID,
                SerialNumber = newSerialNumber,
                Type = type,
                Pin = deviceViewModel.Pin
            }).Await(
                success => 
                {
                    // A result with Succeeded false carries its own ErrorMessage text.
                    if(success.Succeeded)
                    {
                        Growl.Success(new GrowlInfoModel("Successfully added the new token", GrowlToken));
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
        /// Finds the entered serial among the devices the service reports nearby and, on an
        /// unregistered match, copies its ID into DeviceID; returns true only in that case.
        /// </summary>
        private async Task<bool> ScanForToken()
        {
            if (string.IsNullOrEmpty(deviceViewModel.SerialNumber))
            {
                Growl.Warning(new GrowlInfoModel("Please enter the serial number", GrowlToken));
                deviceViewModel.DeviceID = string.Empty;
                return false;
            }

            var nearbyDevices = await APICalls.NearbyDevices();

            if (nearbyDevices.Succeeded)
            {
                List<NearbyDeviceInfoDto> devices = nearbyDevices.Data;

                // An empty list returns without clearing DeviceID, unlike the other failure paths.
                if (devices.Count == 0)
                {
                    Growl.Warning(new GrowlInfoModel("Could not find any tokens.", GrowlToken));
                    return false;
                }

                foreach (NearbyDeviceInfoDto d in devices)
                {
                    string serial = d.Serial;
                    // Phone serials are converted to readable form so they can match what the user
                    // typed.
                    if (d.DeviceType == DeviceType.Android || d.DeviceType == DeviceType.IPhone)
                    {
                        serial = GateKeeperDeviceHelper.GetHumanReadibleDeviceMac(d.Serial);
                    }

                    // The comparison ignores case, so "ab12" matches "AB12"; the first matching
                    // device decides the result.
                    if (serial.ToLower() == deviceViewModel.SerialNumber.ToLower())
                    {
                        if (d.Registered)
                        {
                            Growl.Warning(new GrowlInfoModel("This token is already registered", GrowlToken));
                            deviceViewModel.DeviceID = string.Empty;
                            return false;
                        }

                        Growl.Success(new GrowlInfoModel("Found the token!", GrowlToken));
                        // Phones use the readable serial as their ID; other types use the ID the
                        // service returned.
                        deviceViewModel.DeviceID = d.DeviceType == DeviceType.Android || d.DeviceType == DeviceType.IPhone ? serial : d.DeviceID;
                        return true;
                    }
                }

                Growl.Warning(new GrowlInfoModel("Unable to find this token", GrowlToken));
                deviceViewModel.DeviceID = string.Empty;
                return false;
            }
            else
            {
                // The service's own error text is shown, and DeviceID is then cleared below.
                Growl.Warning(new GrowlInfoModel(nearbyDevices.ErrorMessage, GrowlToken));
            }

            deviceViewModel.DeviceID = string.Empty;
            return false;
        }

        /// <summary>
        /// Every check runs, so all bad fields are marked at once rather than only the first.
        /// </summary>
        private bool Validate()
        {
            bool isValid = true;

            if (string.IsNullOrEmpty(deviceViewModel.SerialNumber))
            {
                SerialNumberToken.IsError = true;
                isValid = false;
            }
            if (string.IsNullOrEmpty(deviceViewModel.DeviceID))
            {
                DeviceID.IsError = true;
                isValid = false;
            }
            if (string.IsNullOrEmpty(deviceViewModel.Pin))
            {
                Pin.IsError = true;
                isValid = false;
            }
            // The mismatch test runs only when ConfirmPin is filled, so an empty confirmation gets
            // the plain error mark.
            if (string.IsNullOrEmpty(deviceViewModel.ConfirmPin))
            {
                ConfirmPin.IsError = true;
                isValid = false;
            }
            else if (deviceViewModel.ConfirmPin != deviceViewModel.Pin)
            {
                ConfirmPin.IsError = true;
                ConfirmPin.ErrorStr = "PINs do not match";
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Runs on a pool thread and loops once a second until cancelled, but calls the NFC API
        /// only while Type is "7".
        /// </summary>
        private async Task ScanForCard()
        {
            nfcDevice = new NFCDeviceInfoDto();
            while (!ct.IsCancellationRequested)
            {
                if (deviceViewModel.Type == "7")
                {
                    var nearbyDevice = await APICalls.NearbyNFCDevice();
                    if (nearbyDevice.Succeeded)
                    {
                        var newNfcDevice = nearbyDevice.Data;
                        // An empty ID means no card is present; forgetting the last card lets the
                        // same card be processed again when it comes back.
                        if (string.IsNullOrEmpty(newNfcDevice.DeviceID))
                        {
                            nfcDevice = new NFCDeviceInfoDto();
                        }
                        else if (string.IsNullOrEmpty(nfcDevice.DeviceID) || nfcDevice.DeviceID != newNfcDevice.DeviceID)
                        {
                            // A card is handled when it differs from the last one: card A then A
                            // again updates the form once, but A, no card, then A updates it
                            // twice.
                            nfcDevice = newNfcDevice;
                            // For registered cards both fields are cleared, so Validate in
                            // AddButton_Click rejects the form.
                            if (newNfcDevice.Registered)
                            {
                                Growl.Warning(new GrowlInfoModel("This smart card is already registered", GrowlToken));
                                deviceViewModel.DeviceID = string.Empty;
                                deviceViewModel.SerialNumber = string.Empty;
                            }
                            else
                            {
                                deviceViewModel.SerialNumber = newNfcDevice.Serial;
                                deviceViewModel.DeviceID = newNfcDevice.DeviceID;
                            }
                        }
                    }
                    else
                    {
                        // A failed poll also forgets the last card.
                        nfcDevice = new NFCDeviceInfoDto();
                    }
                }
                // The wait blocks the pool thread and happens whether or not Type is "7".
                Thread.Sleep(1000);
            }
        }

        private void TokenType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire inside InitializeComponent, before the constructor has
            // created deviceViewModel.
            if (deviceViewModel != null)
            {
                // Switching type drops the serial, the device ID and the error marks from the
                // previous type.
                deviceViewModel.DeviceID = string.Empty;
                deviceViewModel.SerialNumber = string.Empty;
                SerialNumberSmartCard.IsError = false;
                SerialNumberToken.IsError = false;
                DeviceID.IsError = false;
            }
        }
    }
}
