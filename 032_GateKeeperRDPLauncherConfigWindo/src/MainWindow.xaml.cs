/*
 * A WPF window that edits RDP launch settings, stores them in settings.json and copies them into
 * the machine registry. On construction it reads settings.json, fills the form, and reloads any
 * stored RDP file to take its server and gateway addresses. Loading an RDP file, at startup or
 * through the browse button, caches its lines in rdpFileData. Saving validates the form, writes
 * that cache as default.rdp in the application folder (or deletes default.rdp when nothing is
 * cached), and then writes the JSON and registry values. Clearing drops the cache, so the next
 * save removes the copied file.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using HandyControl.Controls;
using HandyControl.Data;
using GateKeeper.RDPLauncherCommon.Windows;
using GateKeeper.RDPLauncherConfig.Windows.Properties;

namespace GateKeeper.RDPLauncherConfig.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Lines of the last RDP file that loaded successfully, or null when none is loaded or
        /// after clearing; saveBtn_Click writes it out unchanged as default.rdp.
        /// </summary>
        public string[] rdpFileData;

        public MainWindow()
        {
            InitializeComponent();

            // File.ReadAllText throws if settings.json is missing from the current directory, so
            // the window is not constructed without it; a JSON literal null yields a null object
            // and leaves the form at its defaults.
            var rdpLaunchSettings = JsonConvert.DeserializeObject<RDPLaunchSettings>(File.ReadAllText("settings.json"));
            if (rdpLaunchSettings != null)
            {
                rdpFile.Text = rdpLaunchSettings.RdpFileLocation;
                serverAddress.Text = rdpLaunchSettings.ServerAddress;
                gatewayHostname.Text = rdpLaunchSettings.GatewayHostname;
                serverPort.Text = rdpLaunchSettings.ServerPort;
                domain.Text = rdpLaunchSettings.Domain;
                dcAddress.Text = rdpLaunchSettings.DCAddress;
                fqdn.Text = rdpLaunchSettings.FQDN;
                timeout.Text = rdpLaunchSettings.Timeout;
                validateCredentialCheckbox.IsChecked = rdpLaunchSettings.ValidateCredential;
            }

            // Reloading the stored file reads the server and gateway addresses from it again,
            // replacing the values just filled in from JSON; if the file cannot be read,
            // LoadRdpFile reports the error and rdpFileData stays null.
            if (rdpLaunchSettings != null && !string.IsNullOrEmpty(rdpLaunchSettings.RdpFileLocation))
            {
                LoadRdpFile(rdpLaunchSettings.RdpFileLocation);
            }
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            // Validate has already shown the error toast, so a failed check just stops before
            // anything is written.
            if (!Validate())
            {
                return;
            }

            // write the rdp file
            if (rdpFileData != null)
            {
                // The loaded file is copied into the application folder rather than referenced in
                // place, so a saved RdpFileLocation is either this default.rdp path or empty.
                File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "default.rdp"), rdpFileData);
            }
            else
            {
                // With no loaded file, the previous copy is removed, matching the empty
                // RdpFileLocation written below.
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "default.rdp"));
            }

            // ValidateCredential becomes true when the checkbox is in the indeterminate (null)
            // state.
            var rdpLaunchSettings = new RDPLaunchSettings
            {
                RdpFileLocation = rdpFileData != null ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "default.rdp") : string.Empty,
                ServerAddress = serverAddress.Text,
                GatewayHostname = gatewayHostname.Text,
                ServerPort = serverPort.Text,
                Domain = domain.Text,
                DCAddress = dcAddress.Text,
                FQDN = fqdn.Text,
                Timeout = timeout.Text,
                ValidateCredential = validateCredentialCheckbox.IsChecked ?? true
            };

            // settings.json is a relative path, so it resolves against the current directory,
            // while default.rdp uses BaseDirectory; the two match only when the process starts in
            // its own folder.
            try
            {
                File.WriteAllText("settings.json", JsonConvert.SerializeObject(rdpLaunchSettings));
                Log.Information("Saved settings.json");
                Growl.Success(new GrowlInfo
                {
                    Message = "Settings saved successfully",
                    ShowDateTime = false
                });
            }
            catch (Exception ex)
            {
                Log.Error("Error saving settings.json::{Message}", ex.Message);
                Growl.Error(new GrowlInfo
                {
                    Message = ex.Message,
                    ShowDateTime = false
                });
            }

            // The registry update runs even when the JSON write failed, and its errors are only
            // logged, with no toast shown.
            try
            {
                UpdateRegistry(rdpLaunchSettings);
            }
            catch (Exception ex)
            {
                Log.Error("Error saving settings to registry::{Message}", ex.Message);
            }
        }

        private bool Validate()
        {
            // Either a server address or a gateway hostname is enough; every other field must be
            // non-empty.
            var isValid = (!string.IsNullOrEmpty(serverAddress.Text) || !string.IsNullOrEmpty(gatewayHostname.Text))
                && !string.IsNullOrEmpty(serverPort.Text)
                && !string.IsNullOrEmpty(domain.Text)
                && !string.IsNullOrEmpty(dcAddress.Text)
                && !string.IsNullOrEmpty(fqdn.Text)
                && !string.IsNullOrEmpty(timeout.Text);

            if (isValid)
            {
                // Timeout must parse as an integer of at least 10: "10" passes, while "9" or "ten"
                // return false here after showing the toast.
                if (!int.TryParse(timeout.Text, out var timeoutSeconds) || timeoutSeconds < 10)
                {
                    Growl.Error(new GrowlInfo
                    {
                        Message = "Timeout should be greater than 10 seconds",
                        ShowDateTime = false
                    });
                    return false;
                }
            }
            else
            {
                Growl.Error(new GrowlInfo
                {
                    Message = "Please fill all the required fields",
                    ShowDateTime = false
                });
            }

            return isValid;
        }

        private void loadRdpFileBtn_Click(object sender, RoutedEventArgs e)
        {
            // RestoreDirectory restores the process's current directory after the dialog closes,
            // which keeps the relative settings.json path pointing at the same place.
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "RDP files (*.rdp)|*.rdp|All files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == true)
            {
                LoadRdpFile(openFileDialog.FileName);
            }
        }

        private void LoadRdpFile(string rdpFilePath)
        {
            var fullAddress = string.Empty;
            var gatewayAddress = string.Empty;
            try
            {
                var rdpFileInput = File.ReadAllLines(rdpFilePath);
                foreach (var line in rdpFileInput)
                {
                    // The prefix match is case-sensitive, and a later matching line overwrites an
                    // earlier one; for example, "full address:s:host:3389" yields "host:3389".
                    if (line.StartsWith("full address:s:"))
                    {
                        fullAddress = line.Substring("full address:s:".Length);
                    }

                    if (line.StartsWith("gatewayhostname:s:"))
                    {
                        gatewayAddress = line.Substring("gatewayhostname:s:".Length);
                    }
                }

                // A file with neither entry is rejected through the catch below, so rdpFileData
                // and the form fields keep their previous values.
                if(string.IsNullOrEmpty(fullAddress) && string.IsNullOrEmpty(gatewayAddress))
                {
                    throw new Exception("Missing server address or Gateway hostname");
                }

                Dispatcher.Invoke(() =>
                {
                    rdpFile.Text = rdpFilePath;
                    serverAddress.Text = fullAddress;
                    gatewayHostname.Text = gatewayAddress;
                });
                // The cache is replaced only after the file has passed the address check, so a
                // failed load never discards the previous file.
                rdpFileData = rdpFileInput;
                Growl.Success(new GrowlInfo
                {
                    Message = "RDP file loaded successfully",
                    ShowDateTime = false
                });
            }
            catch (Exception ex)
            {
                Log.Error("Error loading RDP file::{Message}", ex.Message);
                Growl.Error(new GrowlInfo
                {
                    Message = "Error loading RDP file: " + ex.Message,
                    ShowDateTime = false
                });
            }
        }

        /// <summary>
        /// Every value is stored as a string under the same Config key, with ValidateCredential
        /// written as "True" or "False" by bool.ToString; Registry.SetValue creates the key if it
        /// does not exist, and writing under HKEY_LOCAL_MACHINE needs administrative rights.
        /// </summary>
        private void UpdateRegistry(RDPLaunchSettings rdpLaunchSettings)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Northwind Systems\GateKeeper RDP Launcher\Config",
                "RdpFileLocation", rdpLaunchSettings.RdpFileLocation, RegistryValueKind.String);

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Northwind Systems\GateKeeper RDP Launcher\Config",
                "GatewayHostname", rdpLaunchSettings.GatewayHostname, RegistryValueKind.String);

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Northwind Systems\GateKeeper RDP Launcher\Config",
                "ServerAddress", rdpLaunchSettings.ServerAddress, RegistryValueKind.String);

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Northwind Systems\GateKeeper RDP Launcher\Config",
                "ServerPort", rdpLaunchSettings.ServerPort, RegistryValueKind.String);

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Northwind Systems\GateKeeper RDP Launcher\Config",
                "Domain", rdpLaunchSettings.Domain, RegistryValueKind.String);

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Northwind Systems\GateKeeper RDP Launcher\Config",
                "DCAddress", rdpLaunchSettings.DCAddress, RegistryValueKind.String);

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Northwind Systems\GateKeeper RDP Launcher\Config",
                "FQDN", rdpLaunchSettings.FQDN, RegistryValueKind.String);

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Northwind Systems\GateKeeper RDP Launcher\Config",
                "Timeout", rdpLaunchSettings.Timeout, RegistryValueKind.String);

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Northwind Systems\GateKeeper RDP Launcher\Config",
                "ValidateCredential", rdpLaunchSettings.ValidateCredential.ToString(), RegistryValueKind.String);
        }

        /// <summary>
        /// Only the file-related fields and the cache are reset; settings.json, default.rdp and the
        /// registry stay unchanged until the next save.
        /// </summary>
        private void clearRdpFileBtn_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                rdpFile.Text = string.Empty;
                serverAddress.Text = string.Empty;
                gatewayHostname.Text = string.Empty;
                rdpFileData = null;
            });
        }
    }
}
