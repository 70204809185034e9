/*
 * Runs a four-step enrollment drawer that collects profile details, a token and computer login
 * credentials, then sends them to APICalls.Register. The constructor fills the view model from the
 * current Windows account, binds it as the DataContext, opens the drawer and starts a background
 * loop that polls for NFC cards while token type "7" is selected. Next and Previous keep StepIndex
 * within 0 to 3, with Validate checking only the current step's fields, and StepChanged shows the
 * matching panel. For other token types the lookup runs on demand through ValidateToken_Click and
 * ScanForToken, which fill DeviceID only for a matching, unregistered device. Closing the drawer
 * or registering successfully cancels the shared token source, which stops the polling loop.
 */
using HandyControl.Controls;
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using GateKeeper.DataService.Windows;
using System.Threading;
using GateKeeper.Client.Windows.Properties;
using Settings = GateKeeper.Client.Windows.Properties.Settings;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for EnrollmentDrawerView.xaml
    /// </summary>
    public partial class EnrollmentDrawerView : UserControl
    {
        /// <summary>
        /// Shared by every handler and by the polling loop, and bound as the DataContext, so writes
        /// here show up in the form.
        /// </summary>
        EnrollmentViewModel enrollmentViewModel;
        /// <summary>
        /// Warnings carry this token so they appear in this drawer's growl area.
        /// </summary>
        private string GrowlToken = "EnrollmentDrawerView";
        /// <summary>
        /// Last NFC card seen by ScanForCard, so a card left on the reader is handled once rather
        /// than every second.
        /// </summary>
        NFCDeviceInfoDto nfcDevice = new();
        /// <summary>
        /// Cancelled in Close_Click and after a successful registration; ScanForCard checks it on
        /// each pass.
        /// </summary>
        private CancellationTokenSource ct;
        public EnrollmentDrawerView()
        {
            InitializeComponent();
            enrollmentViewModel = new EnrollmentViewModel();
            enrollmentViewModel.Username = Environment.UserName;
            enrollmentViewModel.Domain = Environment.UserDomainName;
            // The account counts as a domain account ("1") when the user's domain name differs
            // from the machine name, because a local account reports the machine name as its
            // domain.
            enrollmentViewModel.AccountType = Environment.UserDomainName != Environment.MachineName ? "1" : "0";
            enrollmentViewModel.DomainIdentifier = enrollmentViewModel.AccountType == "0" ? "Computer Name" : "Domain";
            enrollmentViewModel.AccountTypeDisplayName = (enrollmentViewModel.AccountType == "0") ? "LOCAL" : "DOMAIN";
            enrollmentViewModel.TokenType = "1";
            enrollmentViewModel.TokenTypeDisplayName = "HALBERD";
            enrollmentViewModel.StepIndex = 0;
            DataContext = enrollmentViewModel;

            // Scales the drawer width down by the display scale, e.g. a scale of 2 gives a width
            // of 240.
            EnrollmentDrawerBorder.Width = 480 / Settings.Default.DisplayScale;
            EnrollmentDrawer.IsOpen = true;

            ct = new CancellationTokenSource();
            // The token passed to Task.Run only stops the task from starting. The loop itself ends
            // by polling IsCancellationRequested, and the discarded task leaves its exceptions
            // unobserved here.
            _ = Task.Run(async () => await ScanForCard(), ct.Token);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Without this the NFC loop would keep polling after the drawer is closed.
            ct.Cancel();
            EnrollmentDrawer.IsOpen = false;
        }

        private void EnrollmentSteps_StepChanged(object sender, HandyControl.Data.FunctionEventArgs<int> e)
        {
            // Exactly one step panel is visible for StepIndex 0 to 3.
            ProfileStep.Visibility = enrollmentViewModel.StepIndex == 0 ? Visibility.Visible : Visibility.Hidden;
            TokenStep.Visibility = enrollmentViewModel.StepIndex == 1 ? Visibility.Visible : Visibility.Hidden;
            PasswordStep.Visibility = enrollmentViewModel.StepIndex == 2 ? Visibility.Visible : Visibility.Hidden;
            FinalStep.Visibility = enrollmentViewModel.StepIndex == 3 ? Visibility.Visible : Visibility.Hidden;

            PreviousBtn.Visibility = enrollmentViewModel.StepIndex == 0 ? Visibility.Hidden : Visibility.Visible;
            // Width is set to 0 alongside Hidden because a Hidden element still keeps its size in
            // the layout.
            PreviousBtn.Width = enrollmentViewModel.StepIndex == 0 ? 0 : 100;
            NextBtn.Visibility = enrollmentViewModel.StepIndex == 3 ? Visibility.Hidden : Visibility.Visible;
            NextBtn.Width = enrollmentViewModel.StepIndex == 3 ? 0 : 100;
        }

        private void PreviousBtn_Click(object sender, RoutedEventArgs e)
        {
            enrollmentViewModel.StepIndex--;
            // Clamps at the first step.
            if (enrollmentViewModel.StepIndex < 0)
            {
                enrollmentViewModel.StepIndex = 0;
            }
        }

        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            // On failure the offending fields are marked and the step stays where it is.
            if (!Validate())
            {
                return;
            }

            // Moving past step 2 with Next means credentials were entered, so this clears any
            // SkipCredential flag set by an earlier skip.
            if(enrollmentViewModel.StepIndex == 2)
            {
                enrollmentViewModel.SkipCredential = false;
            }

            enrollmentViewModel.StepIndex++;
            // Clamps at the final step, 3.
            if (enrollmentViewModel.StepIndex > 3)
            {
                enrollmentViewModel.StepIndex = 3;
            }
        }

        private async void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            // int.Parse expects TokenType to hold a number. For types 2 and 3 the serial and
            // device ID are converted with DecodePhoneAddress before sending; other types send
            // them unchanged.
            var type = int.Parse(enrollmentViewModel.TokenType);
            string serial = (type == 2 || type == 3) ? GateKeeperDeviceHelper.DecodePhoneAddress(enrollmentViewModel.SerialNumber).ToString() : enrollmentViewModel.SerialNumber;
            string deviceID = (type == 2 || type == 3) ? GateKeeperDeviceHelper.DecodePhoneAddress(enrollmentViewModel.DeviceID).ToString() : enrollmentViewModel.DeviceID;

            // DisplayName joins the first and last name with a space, e.g. "A" and "B" give "A B".
            var result = await APICalls.Register(new()
            {
                DisplayName = $"{enrollmentViewModel.FirstName} {enrollmentViewModel.LastName}",
                Email = enrollmentViewModel.Email,
                Phone = enrollmentViewModel.Phone,
                Domain = enrollmentViewModel.Domain,
                Username = enrollmentViewModel.Username,
                Password = enrollmentViewModel.Password,
                Type = type,
                SerialNumber = serial,
                DeviceID = deviceID,
                Pin = enrollmentViewModel.Pin
            });
            if (result.Succeeded)
            {
                // The success message uses the "HomeView" token because the drawer closes right
                // after. Polling is cancelled before closing.
                Growl.Success(new GrowlInfoModel(result.ErrorMessage, "HomeView"));
                ct.Cancel();
                EnrollmentDrawer.IsOpen = false;
            }
            else
            {
                // On failure the drawer stays open on the current step, showing the returned
                // message.
                Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
            }
        }

        /// <summary>
        /// Returns false if any field checked for the current StepIndex is missing or mismatched.
        /// It only sets IsError to true and never clears it; step 3 has no checks, so it always
        /// passes.
        /// </summary>
        private bool Validate()
        {
            bool pass = true;

            if (enrollmentViewModel.StepIndex == 0)
            {
                if (string.IsNullOrEmpty(enrollmentViewModel.FirstName))
                {
                    FirstName.IsError = true;
                    pass = false;
                }
                if (string.IsNullOrEmpty(enrollmentViewModel.LastName))
                {
                    LastName.IsError = true;
                    pass = false;
                }
                if (string.IsNullOrEmpty(enrollmentViewModel.Email))
                {
                    Email.IsError = true;
                    pass = false;
                }
                // Runs independently of the empty check above, so whenever IsValidEmail rejects
                // the value its message becomes the field's error text.
                if (!EmailHelper.IsValidEmail(enrollmentViewModel.Email))
                {
                    Email.IsError = true;
                    Email.ErrorStr = "Invalid Email";
                    pass = false;
                }
                if (string.IsNullOrEmpty(enrollmentViewModel.Phone))
                {
                    Phone.IsError = true;
                    pass = false;
                }
            }
            if(enrollmentViewModel.StepIndex == 1)
            {
                if (string.IsNullOrEmpty(enrollmentViewModel.SerialNumber))
                {
                    SerialNumber.IsError = true;
                    pass = false;
                }
                if (string.IsNullOrEmpty(enrollmentViewModel.DeviceID))
                {
                    DeviceID.IsError = true;
                    pass = false;
                }
                if (string.IsNullOrEmpty(enrollmentViewModel.Pin))
                {
                    Pin.IsError = true;
                    pass = false;
                }
                // The else-if reports a mismatch only when the confirmation is non-empty, e.g. Pin
                // "1234" with ConfirmPin "1243" gives "PINs do not match".
                if (string.IsNullOrEmpty(enrollmentViewModel.ConfirmPin))
                {
                    ConfirmPin.IsError = true;
                    pass = false;
                }
                else if (enrollmentViewModel.ConfirmPin != enrollmentViewModel.Pin)
                {
                    ConfirmPin.IsError = true;
                    ConfirmPin.ErrorStr = "PINs do not match";
                    pass = false;
                }
            }
            if(enrollmentViewModel.StepIndex == 2)
            {
                if (string.IsNullOrEmpty(enrollmentViewModel.Username))
                {
                    Username.IsError = true;
                    pass = false;
                }
                if (string.IsNullOrEmpty(enrollmentViewModel.Domain))
                {
                    Domain.IsError = true;
                    pass = false;
                }
                if (string.IsNullOrEmpty(enrollmentViewModel.Password))
                {
                    Password.IsError = true;
                    pass = false;
                }
                // Same pattern as the PIN check: the mismatch message appears only when the
                // confirmation is filled in.
                if (string.IsNullOrEmpty(enrollmentViewModel.ConfirmPassword))
                {
                    ConfirmPassword.IsError = true;
                    pass = false;
                }
                else if (enrollmentViewModel.ConfirmPassword != enrollmentViewModel.Password)
                {
                    ConfirmPassword.IsError = true;
                    ConfirmPassword.ErrorStr = "Passwords do not match";
                    pass = false;
                }
            }
            
            return pass;
        }

        /// <summary>
        /// Asks the service for nearby devices and looks for one whose serial matches the entered
        /// serial. Returns true and sets DeviceID only for an unregistered match. The empty-list
        /// path returns without touching DeviceID, while the other false paths clear it.
        /// </summary>
        private async Task<bool> ScanForToken()
        {
            if (string.IsNullOrEmpty(enrollmentViewModel.SerialNumber))
            {
                Growl.Warning(new GrowlInfoModel("Please enter the serial number", GrowlToken));
                enrollmentViewModel.DeviceID = string.Empty;
                return false;
            }

            var nearbyResult = await APICalls.NearbyDevices();
            if (nearbyResult.Succeeded)
            {
                var nearbyDevices = nearbyResult.Data;

                if (nearbyDevices.Count == 0)
                {
                    Growl.Warning(new GrowlInfoModel("Could not find any tokens.", GrowlToken));
                    return false;
                }
                else
                {
                    foreach (var device in nearbyDevices)
                    {
                        string deviceSerial = device.Serial;
                        if(device.DeviceType == DeviceType.iOS || device.DeviceType == DeviceType.Android)
                        {                         
                            // For iOS and Android devices, both the comparison and the stored
                            // DeviceID use the human-readable form of the serial from
                            // GetHumanReadibleDeviceMac.
                            deviceSerial = GateKeeperDeviceHelper.GetHumanReadibleDeviceMac(device.Serial);
                        }

                        // Lower-casing both sides makes the match case-insensitive.
                        if (deviceSerial.ToLower() == enrollmentViewModel.SerialNumber.ToLower())
                        {
                            if (device.Registered)
                            {
                                Growl.Warning(new GrowlInfoModel("This token is already registered", GrowlToken));
                                enrollmentViewModel.DeviceID = string.Empty;
                                return false;
                            }
                            else
                            {
                                Growl.Success(new GrowlInfoModel("Found the token!", GrowlToken));
                                // Phone devices store the readable serial as DeviceID; other
                                // devices store the DeviceID they report.
                                enrollmentViewModel.DeviceID = device.DeviceType == DeviceType.iOS || device.DeviceType == DeviceType.Android ? deviceSerial : device.DeviceID;
                                return true;
                            }
                        }
                    }

                    // Reached only when no device's serial matched.
                    Growl.Warning(new GrowlInfoModel("Unable to find this token", GrowlToken));
                    enrollmentViewModel.DeviceID = string.Empty;
                    return false;
                }
            }
            else
            {
                Growl.Warning(new GrowlInfoModel(nearbyResult.ErrorMessage, GrowlToken));
                enrollmentViewModel.DeviceID = string.Empty;
                return false;
            }
        }

        private async void ValidateToken_Click(object sender, RoutedEventArgs e)
        {
            // Disables input and shows the loader during the lookup; both are restored at the end
            // whether or not the scan ran.
            FormGrid.IsEnabled = false;
            ButtonGrid.IsEnabled = false;
            Loader.Visibility = Visibility.Visible;

            bool validForScan = true;

            SerialNumber.IsError = false;
            // Types "0" and "1" are checked as serial numbers and every other type as an Android
            // or iPhone identifier, in both cases on the upper-cased text.
            if(enrollmentViewModel.TokenType == "1" || enrollmentViewModel.TokenType == "0")
            {
                if (!GateKeeperDeviceHelper.IsValidSerialNumber(enrollmentViewModel.SerialNumber.ToUpper()))
                {
                    SerialNumber.IsError = true;
                    SerialNumber.ErrorStr = "Not a valid serial number";
                    validForScan = false;
                }
            }
            else
            {
                if (!GateKeeperDeviceHelper.IsValidAndroidOrIphone(enrollmentViewModel.SerialNumber.ToUpper()))
                {
                    SerialNumber.IsError = true;
                    SerialNumber.ErrorStr = "Not a valid serial number";
                    validForScan = false;
                }
            }
            if (validForScan)
            {
                // The return value is ignored; the outcome shows through DeviceID and the growl
                // message.
                await ScanForToken();
            }

            Loader.Visibility = Visibility.Hidden;
            FormGrid.IsEnabled = true;
            ButtonGrid.IsEnabled = true;
        }

        private void SerialNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing the serial voids any DeviceID found earlier, so the token has to be
            // validated again. Type "7" is excluded so the card values written by ScanForCard are
            // left alone.
            if (enrollmentViewModel.TokenType != "7")
            {
                enrollmentViewModel.DeviceID = string.Empty;
                SerialNumber.IsError = false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and calls NearbyNFCDevice about once a second, but only
        /// while token type "7" is selected.
        /// </summary>
        private async Task ScanForCard()
        {
            nfcDevice = new NFCDeviceInfoDto();

            while (!ct.IsCancellationRequested)
            {
                if(enrollmentViewModel.TokenType == "7")
                {
                    var foundDevice = await APICalls.NearbyNFCDevice();
                    if(foundDevice.Succeeded)
                    {
                        var nfcInfo = foundDevice.Data;
                        // An empty DeviceID means no card is present. Resetting nfcDevice makes
                        // the same card count as new when it is placed again.
                        if (string.IsNullOrEmpty(nfcInfo.DeviceID))
                        {
                            nfcDevice = new NFCDeviceInfoDto();
                            Thread.Sleep(1000);
                            continue;
                        }

                        // Acts only when a different card appears than the one last handled.
                        if (string.IsNullOrEmpty(nfcDevice.DeviceID) || nfcDevice.DeviceID != nfcInfo.DeviceID)
                        {
                            nfcDevice = nfcInfo;
                            // A registered card clears both fields, so it cannot be enrolled
                            // again.
                            if (nfcInfo.Registered)
                            {
                                Growl.Warning(new GrowlInfoModel("This smart card is already registered", GrowlToken));
                                enrollmentViewModel.DeviceID = string.Empty;
                                enrollmentViewModel.SerialNumber = string.Empty;
                            }
                            else
                            {
                                enrollmentViewModel.SerialNumber = nfcInfo.Serial;
                                enrollmentViewModel.DeviceID = nfcInfo.DeviceID;
                            }                              
                        }
                    }
                    else
                    {
                        // A failed call also resets the remembered card.
                        nfcDevice = new NFCDeviceInfoDto();
                    }
                }
                // Also runs when another token type is selected, so the loop idles until type "7"
                // is chosen or the source is cancelled.
                Thread.Sleep(1000);
            }
        }

        private void TokenType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers SelectionChanged being raised while InitializeComponent loads
            // the XAML, before enrollmentViewModel is assigned in the constructor.
            if (enrollmentViewModel != null)
            {
                // Changing the token type discards any serial and device ID from the previous
                // type.
                enrollmentViewModel.DeviceID = string.Empty;
                enrollmentViewModel.SerialNumber = string.Empty;
                SerialNumber.IsError = false;
                DeviceID.IsError = false;
                SerialNumberSmartCard.IsError = false;
            }
        }

        private void SkipComputerLoginBtn_Click(object sender, RoutedEventArgs e)
        {
            // On confirmation, sets SkipCredential and advances without calling Validate, so the
            // step 2 fields may be left empty. Returning true closes the prompt whether or not the
            // user confirmed.
            Growl.Ask(new GrowlInfoModel("Skipping the computer login page will not add a credential to your GateKeeper profile. Confirm?", GrowlToken)
            {
                ActionBeforeClose = isConfirmed =>
                {
                    if (isConfirmed)
                    {
                        enrollmentViewModel.SkipCredential = true;
                        enrollmentViewModel.StepIndex++;
                        if (enrollmentViewModel.StepIndex > 3)
                        {
                            enrollmentViewModel.StepIndex = 3;
                        }
                    }
                    return true;
                }
            });
        }
    }
}
