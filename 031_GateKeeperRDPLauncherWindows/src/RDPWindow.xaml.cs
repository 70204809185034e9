/*
 * Runs the remote desktop launch for the configured server inside the hosting window. On load it
 * checks the launch settings and that the user is connected, fetches and decrypts the matching
 * domain credentials, then opens a page to choose, add or validate one. Every page reports through
 * the same two handlers, and a successful validation saves the credential if it is new or changed,
 * then starts the session. Launching stores the credential with cmdkey, starts mstsc and closes
 * the parent window after a delay. Unloading deletes the stored credential again. ClearCredential
 * and LaunchRDPSession share `_processEventHandled` and `_process`, so only one of them should be
 * waiting on a process at a time.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using GateKeeper.RDPLauncherCommon.Windows;

namespace GateKeeper.RDPLauncher.Windows
{
    public partial class RDPWindow : UserControl
    {
        private Window _parentWindow;
        /// <summary>
        /// Completed by Process_Exited so ClearCredential and LaunchRDPSession can wait for the
        /// child process to exit or for their timeout, whichever comes first. Each of those methods
        /// replaces it before starting its process.
        /// </summary>
        private TaskCompletionSource<bool> _processEventHandled;
        private Process _process;
        private RDPLoginPage _rdpLoginPage;
        private AddOrUpdateRDPCredentialPage _addOrUpdateRDPCredentialPage;
        private SelectRDPCredentialPage _selectRDPCredentialPage;

        /// <summary>
        /// Created by StartRDPProcess for the delayed close, and cancelled and disposed on unload.
        /// It stays null if no launch was started.
        /// </summary>
        private CancellationTokenSource cts;
        private readonly string ProcessFileName = "C:\\Windows\\System32\\mstsc.exe";

        public RDPWindow()
        {
            InitializeComponent();
            Loaded += RDPWindow_Loaded;
            Unloaded += RDPWindow_Unloaded;
            Log.Information("RDPWindow initialized.");
        }

        private async void RDPWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes the stored TERMSRV entry for the server before anything else, so the
            // credential stored for mstsc does not remain after the control goes away.
            await ClearCredential();

            if (cts != null)
            {
                cts.Cancel();
                Thread.Sleep(1000);
                cts.Dispose();
            }

            Log.Information("RDPWindow unloaded.");
        }
        private async void RDPWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Log.Information("RDPWindow loaded.");

            _parentWindow = Window.GetWindow(this);

            // Stops before any network call when required settings are missing, and leaves only
            // the error status shown.
            if (!ValidateRDPLaunchSettings)
            {
                UpdateStatusText("RDP Launch settings are incorrect.", true);
                return;
            }

            rdpServer.Text = GKRDPProfile.RDPLaunchSettings.ServerAddress;
            rdpdomain.Text = GKRDPProfile.RDPLaunchSettings.Domain;

            // The host address fields are filled above before this call, so they show even if the
            // connection check below fails.
            await ManageCredentials.LaunchedRDP();

            if (!await IsUserConnected())
            {
                UpdateStatusText("GateKeeper User is not connected.", true);
                
                return;
            }

            UpdateStatusText("Fetching credentials...");
            await GetDomainCredentials();

            // HasCredential is set only by GetDomainCredentials when at least one credential
            // matched. If several matched, the user picks one. If exactly one matched, it is used
            // directly, and an empty password sends the user to the add page instead of
            // validation.
            if (GKRDPProfile.HasCredential)
            {
                if (GKRDPProfile.MatchedCredentials.Count > 1)
                {
                    UpdateStatusText("Select your domain credential");
                    OpenSelectRDPCredentialPage();
                }
                else
                {
                    GKRDPProfile.RDPCredential = GKRDPProfile.MatchedCredentials[0];

                    if (string.IsNullOrEmpty(GKRDPProfile.RDPCredential.Password))
                    {
                        UpdateStatusText("Please add your domain login password...");
                        OpenAddOrUpdateRDPCredentialPage();
                    }
                    else
                    {
                        UpdateStatusText("Validating domain credential...");
                        OpenRDPLoginPage();
                    }
                }
            }
            else
            {
                UpdateStatusText("Please add your domain login...");
                OpenAddOrUpdateRDPCredentialPage();
            }
        }
        private void OpenRDPLoginPage()
        {
            _rdpLoginPage = new RDPLoginPage();
            _rdpLoginPage.OnStatusUpdated += OnPageStatusUpdated;
            _rdpLoginPage.OnPasswordValidated += OnPasswordValidated;
            frame.NavigationService.Navigate(_rdpLoginPage);
        }

        private void OpenAddOrUpdateRDPCredentialPage()
        {
            _addOrUpdateRDPCredentialPage = new AddOrUpdateRDPCredentialPage();
            _addOrUpdateRDPCredentialPage.OnStatusUpdated += OnPageStatusUpdated;
            _addOrUpdateRDPCredentialPage.OnPasswordValidated += OnPasswordValidated;
            frame.NavigationService.Navigate(_addOrUpdateRDPCredentialPage);
        }
        private void OpenSelectRDPCredentialPage()
        {
            _selectRDPCredentialPage = new SelectRDPCredentialPage();
            _selectRDPCredentialPage.OnStatusUpdated += OnPageStatusUpdated;
            _selectRDPCredentialPage.OnPasswordValidated += OnPasswordValidated;
            frame.NavigationService.Navigate(_selectRDPCredentialPage);
        }
        /// <summary>
        /// Shared callback for all three pages. With true, the credential is saved only when there
        /// was none stored or it was changed, and the launch follows even if that save fails. With
        /// false, the status explains why and the add/update page reopens so the user can correct
        /// it.
        /// </summary>
        private async void OnPasswordValidated(object sender, bool e)
        {
            if (e)
            {
                if (!GKRDPProfile.HasCredential || GKRDPProfile.UpdatedCredential)
                {
                    await SaveDomainCredential();
                }

                await StartRDPProcess();
            }
            else
            {
                // RDPCredential is assumed to be set here, because every page raising this event
                // assigns it first.
                if (string.IsNullOrEmpty(GKRDPProfile.RDPCredential.Password))
                {
                    UpdateStatusText("Please add your domain login password...");
                }
                else
                {
                    UpdateStatusText("Failed to validate domain credential", true);
                }

                OpenAddOrUpdateRDPCredentialPage();
            }
        }

        private void OnPageStatusUpdated(object sender, string e) => UpdateStatusText(e);

        private async void RdpLaunchBtn_Click(object sender, RoutedEventArgs e) => await StartRDPProcess();

        /// <summary>
        /// Any exception from the launch or from parsing the timeout lands in the catch, which
        /// shows the message in red instead of closing the window.
        /// </summary>
        private async Task StartRDPProcess()
        {
            Log.Information("Starting RDP process...");
            UpdateStatusText("Launching RDP session...");

            try
            {
                await LaunchRDPSession();

                //Close the RDP Launcher application after 5 second or the configured timeout
                cts = new CancellationTokenSource();
                // The window closes after the larger of 5 seconds and Timeout seconds. For
                // example, Timeout "10" gives 10000 ms and "2" gives 5000 ms. Closing goes through
                // the Dispatcher because this code runs on a pool thread.
                await Task.Run(() =>
                {
                    Thread.Sleep(Math.Max(5000, int.Parse(GKRDPProfile.RDPLaunchSettings.Timeout) * 1000));

                    Dispatcher.Invoke(() =>
                    {
                        _parentWindow.Close();
                    });
                }, cts.Token);
            }
            catch (Exception ex)
            {
                Log.Error($"RDP launch error: {ex}");
                UpdateStatusText("RDP launch error: " + ex.Message, true);
            }
        }

        private async Task ClearCredential()
        {
            Log.Information("Clearing credential...");
         
            _processEventHandled = new TaskCompletionSource<bool>();
            // cmdkey deletes the generic credential whose target is TERMSRV/<server>, which is the
            // entry LaunchRDPSession creates for mstsc.
            string arguments = "/delete:TERMSRV/" + GKRDPProfile.RDPLaunchSettings.ServerAddress;

            using (_process = new Process())
            {
                try
                {
                    _process.StartInfo.FileName = "cmdkey.exe";
                    _process.EnableRaisingEvents = true;
                    _process.Exited += Process_Exited;
                    _process.StartInfo.Arguments = arguments;
                    _process.StartInfo.RedirectStandardOutput = true;
                    _process.StartInfo.RedirectStandardError = true;
                    _process.StartInfo.UseShellExecute = false;

                    _process.OutputDataReceived += (sender, e) =>
                    {
                        Log.Information("Output: " + e.Data);
                    };

                    _process.ErrorDataReceived += (sender, e) =>
                    {
                        Log.Error("Error: " + e.Data);
                    };

                    _process.Start();
                    _process.BeginOutputReadLine();
                    _process.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    // A failure to start cmdkey is only written to the console and does not stop
                    // the wait below, so unloading still finishes.
                    Console.WriteLine("Error starting ClearCredential process: " + ex.Message);
                }

                try
                {
                    // A Timeout value that cannot be parsed counts as 0, so the wait falls back to
                    // the 5-second minimum instead of throwing.
                    await Task.WhenAny(_processEventHandled.Task, Task.Delay(Math.Max(5000, (int.TryParse(GKRDPProfile.RDPLaunchSettings.Timeout, out int timeout) ? timeout : 0) * 1000)));
                }
                catch (TaskCanceledException)
                {
                    //No need to handle TaskCanceledException on task timeout
                }
            }
        }
       
        private async Task LaunchRDPSession()
        {
            Log.Information("Launching RDP session...");

            _processEventHandled = new TaskCompletionSource<bool>();

            // The first command line is passed to cmdkey to store the credential, and the second
            // is passed to mstsc.
            var (command1, command2) = ManageCredentials.RDPCommandLines();

            string arguments = command2;

            using (_process = new Process())
            {
                try
                {
                    using (Process cmdkeyProcess = new Process())
                    {
                        cmdkeyProcess.StartInfo.FileName = "cmdkey.exe";
                        cmdkeyProcess.StartInfo.Arguments = command1;
                        cmdkeyProcess.StartInfo.UseShellExecute = false;
                        cmdkeyProcess.Start();
                        // WaitForExit runs on a pool thread so the UI thread is not blocked while
                        // cmdkey runs.
                        await Task.Run(() => cmdkeyProcess.WaitForExit());

                        if (cmdkeyProcess.ExitCode != 0)
                        {
                            Log.Error("cmdkey exited with code " + cmdkeyProcess.ExitCode);
                            // A non-zero exit code skips starting mstsc, but the method returns
                            // normally, so StartRDPProcess still schedules the window close.
                            return;
                        }
                    }

                    _process.EnableRaisingEvents = true;
                    _process.Exited += Process_Exited;
                    _process.StartInfo.FileName = ProcessFileName;
                    _process.StartInfo.Arguments = arguments;
                    _process.StartInfo.RedirectStandardOutput = true;
                    _process.StartInfo.RedirectStandardError = true;
                    _process.StartInfo.UseShellExecute = false;

                    _process.OutputDataReceived += (sender, e) =>
                    {
                        Log.Information("Output: " + e.Data);
                    };

                    _process.ErrorDataReceived += (sender, e) =>
                    {
                        Log.Error("Error: " + e.Data);
                    };

                    _process.Start();
                    _process.BeginOutputReadLine();
                    _process.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    Log.Error("Error starting process: " + ex.Message);
                    // Rethrown so StartRDPProcess can show the error and skip the close timer.
                    throw;
                }

                try
                {
                    // Here Timeout is parsed with int.Parse, so a non-numeric value throws rather
                    // than falling back as it does in ClearCredential.
                    await Task.WhenAny(_processEventHandled.Task, Task.Delay(Math.Max(5000, int.Parse(GKRDPProfile.RDPLaunchSettings.Timeout) * 1000)));
                }
                catch (TaskCanceledException)
                {
                    //No need to handle TaskCanceledException on task timeout
                }
            }
        }

        private async Task GetDomainCredentials()
        {
            // The domain is lowercased before the lookup. An empty result leaves HasCredential and
            // MatchedCredentials unchanged.
            List<Credential> credentials = await ManageCredentials.FetchDomainCredentials(GKRDPProfile.RDPLaunchSettings.Domain.ToLower());

            if(credentials.Count > 0)
            {
                GKRDPProfile.MatchedCredentials = credentials;
                GKRDPProfile.HasCredential = true;

                UpdateStatusText("Decrypting credential...");

                for (int i = 0; i < credentials.Count; i++)
                {
                    // Each credential is decrypted by its ID. When the decrypted result is null,
                    // the password already fetched is kept, and it may be empty, which the callers
                    // then treat as missing.
                    Credential decryptedCredential = await ManageCredentials.DecryptDomainCredential(GKRDPProfile.MatchedCredentials[i].ID);

                    if (decryptedCredential != null)
                    {
                        GKRDPProfile.MatchedCredentials[i].Password = decryptedCredential.Password;
                    }
                }
            }
        }

        private async Task SaveDomainCredential()
        {
            // A new credential is added, and an existing one is updated only when
            // UpdatedCredential is set. An existing credential without changes is not sent to the
            // server.
            if (!GKRDPProfile.HasCredential)
            {
                UpdateStatusText("Saving RDP Credential to your GateKeeper profile...");

                if (await ManageCredentials.AddDomainCredential(GKRDPProfile.RDPCredential))
                {
                    UpdateStatusText("Saved RDP Credential to your GateKeeper profile...");
                }
                else
                {
                    UpdateStatusText("Failed to save RDP Credential to your GateKeeper profile...", true);
                }
            }
            else if (GKRDPProfile.HasCredential && GKRDPProfile.UpdatedCredential)
            {
                UpdateStatusText("Updating RDP Credential in your GateKeeper profile...");

                if (await ManageCredentials.UpdateDomainCredential(GKRDPProfile.RDPCredential))
                {
                    UpdateStatusText("Updated RDP Credential in your GateKeeper profile...");
                }
                else
                {
                    UpdateStatusText("Failed to update RDP Credential in your GateKeeper profile...", true);
                }
            }
        }

        private void UpdateStatusText(string text, bool error = false)
        {
            // Invoke marshals the update to the UI thread, so background tasks such as the close
            // timer can call this method.
            Dispatcher.Invoke(() =>
            {
                rdpStatus.Foreground = error ? new SolidColorBrush(Colors.Red) : new SolidColorBrush(Colors.Black);
                rdpStatus.Text = text;
            });
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            // TrySetResult does nothing if the task is already complete, so extra Exited events do
            // no harm.
            _processEventHandled.TrySetResult(true);
        }

        private async Task<bool> IsUserConnected()
        {
            // Only Succeeded decides the result, and the returned user data is not kept.
            Result<ConnectedUser> user = await APICalls.GetUser(null);
            if(user.Succeeded)
            {
                _ = user.Data.UserID;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The settings must have a domain, a DC address and an FQDN, plus either a server address
        /// or a gateway hostname.
        /// </summary>
        private bool ValidateRDPLaunchSettings =>
            GKRDPProfile.RDPLaunchSettings != null && !string.IsNullOrEmpty(GKRDPProfile.RDPLaunchSettings.Domain)
            && (!string.IsNullOrEmpty(GKRDPProfile.RDPLaunchSettings.ServerAddress) || !string.IsNullOrEmpty(GKRDPProfile.RDPLaunchSettings.GatewayHostname))
            && !string.IsNullOrEmpty(GKRDPProfile.RDPLaunchSettings.DCAddress) && !string.IsNullOrEmpty(GKRDPProfile.RDPLaunchSettings.FQDN);
    }
}
