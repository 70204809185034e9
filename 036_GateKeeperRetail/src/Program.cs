/*
 * Runs a single-instance tray application that watches for a registered key, connects to it when a
 * scan finds it, and locks the workstation when the key disconnects or the decision engine returns
 * LOCK while auto-lock is on. Main takes a named mutex and runs a WPF App that stays alive until
 * an explicit Shutdown. application_Startup builds the shared State, wires the login and ping
 * callbacks, tray icon, menu and power events, then starts mainTask_Run as a background loop. The
 * menu handlers register or unregister the key and store the Windows password and PIN in
 * State.Settings. application_Exit stops the loop before disposing what it uses.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Reflection;

using GateKeeper.Common;
using GateKeeper.Common.UI;
using GateKeeper.DRAROTIX;
using GateKeeper.BLE;
using Microsoft.Win32;

using log4net;

namespace GateKeeper.Retail
{
    class Program
    {
        /// <summary>
        /// The logger is named after the Program type, found by reflection from the running method.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Sits under the machine-wide application data folder, so every user's process writes to
        /// the same place; startup widens its access rights.
        /// </summary>
        private static readonly string LOG_LOCATION = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "logs");
        private static readonly string LOG_FILENAME = Path.Combine(LOG_LOCATION, "retail-log.txt");

        /// <summary>
        /// Name of the system-wide mutex that Main uses to allow only one running instance.
        /// </summary>
        private const string MUTEX_ID = "GateKeeper.Retail";
        /// <summary>
        /// In seconds, compared with TotalSeconds: while a key is connected, its battery is read at
        /// most once every 14400 seconds.
        /// </summary>
        private const int BATTERY_NOTIFY_INTERVAL = 4 * 60 * 60;  // 4 hours
        /// <summary>
        /// A percentage: a reading from 1 to 25 shows the low-battery balloon, while 0 or negative
        /// readings are skipped.
        /// </summary>
        private const int BATTERY_NOTIFY_THRESH = 25;  // 25%
        /// <summary>
        /// Minimum gap in seconds between two "Locking in 5 seconds" balloons; the balloon's own
        /// text states its 5 seconds separately.
        /// </summary>
        private const int ENGINE_NOTIFY_INTERVAL = 5;  // 5 seconds
        /// <summary>
        /// MinValue makes the first elapsed-time check pass at once, because the difference from
        /// now is far larger than any interval.
        /// </summary>
        private static DateTime lastBatteryNotify = DateTime.MinValue;
        private static DateTime lastEngineNotify = DateTime.MinValue;

        private static App application;
        private static ContextMenuStrip menu;
        private static System.Windows.Forms.NotifyIcon icon;
        private static Task mainTask;
        /// <summary>
        /// Cancelled only by application_Exit; mainTask_Run reads its token through ct at the top
        /// of each iteration.
        /// </summary>
        private static CancellationTokenSource tokenSource;
        private static CancellationToken ct;
        /// <summary>
        /// Shared by the UI thread, the background loop and device and power callbacks; the
        /// PowerModeChanged handler uses it as its lock object.
        /// </summary>
        private static State state;
        /// <summary>
        /// Kept so that menu_Credentials can close an open settings window and reopen it with the
        /// updated settings.
        /// </summary>
        private static UserWindow settingsWindow;

        /// <summary>
        /// Set by menu_Register and cleared by mainTask_Run after the first successful connection
        /// has beeped.
        /// </summary>
        private static bool beep;  // when set, signals to make a noise when connecting

        /// <summary>
        /// WPF windows and the WinForms tray icon both need a single-threaded apartment on the main
        /// thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Created without ownership; the using block disposes it only after Run returns, so it
            // is held for the app's whole lifetime.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, MUTEX_ID))
            {
                // A zero timeout tries to take the mutex without waiting; false means another
                // process holds it, and this instance exits before creating any UI.
                if (!mutex.WaitOne(0, false))
                {
                    return;
                }

                // Loads the log4net configuration from the application config before the first log
                // call.
                log4net.Config.XmlConfigurator.Configure();
                
                Program.application = new App();
                // A tray app has no main window, so the app must not end when windows close; in
                // this file only menu_Quit calls Shutdown.
                Program.application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                Program.application.Startup += new StartupEventHandler(application_Startup);
                Program.application.Exit += new ExitEventHandler(application_Exit);
                // Blocks until Shutdown; Startup is raised from inside Run and Exit just before it
                // returns.
                Program.application.Run();
            }
        }

        private static void application_Startup(object sender, StartupEventArgs args)
        {
            Program.log.Info("GateKeeper.Retail Startup");

            // Fix log directory permissions...
            try
            {
                // Grants Everyone (the World SID) Modify on the log directory, inherited by its
                // files and subfolders; NoPropagateInherit stops the grant at the immediate
                // children. Any failure, such as a missing directory or lacking rights, is
                // ignored.
                DirectoryInfo logDirInfo = new DirectoryInfo(Program.LOG_LOCATION);
                System.Security.AccessControl.DirectorySecurity logDirSecurity = logDirInfo.GetAccessControl();
                logDirSecurity.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                    System.Security.AccessControl.FileSystemRights.Modify,
                    System.Security.AccessControl.InheritanceFlags.ObjectInherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                    System.Security.AccessControl.PropagationFlags.NoPropagateInherit,
                    System.Security.AccessControl.AccessControlType.Allow
                ));
                logDirInfo.SetAccessControl(logDirSecurity);
            }
            catch (Exception)
            {
            }

            try
            {
                // Startup runs on the UI thread, so CurrentDispatcher here is that thread's
                // dispatcher.
                Program.state = new State(System.Windows.Threading.Dispatcher.CurrentDispatcher);
                Program.state.CP.OnPing = new PingHandler(cp_Ping);
                Program.state.CP.OnLogin = new LoginHandler(cp_Login);
                // Throttled by lastEngineNotify: if the timer starts at t=0 s and again at t=3 s,
                // only the first shows a balloon; a start at t=6 s shows another.
                Program.state.Engine.TimerStarted += (a, e) =>
                {
                    if ((DateTime.Now - lastEngineNotify).TotalSeconds > Program.ENGINE_NOTIFY_INTERVAL)
                    {
                        Program.log.Info("Lock timer started");
                        Program.icon.ShowBalloonTip(1000, "Locking in 5 seconds", "Move your key closer to prevent locking", ToolTipIcon.Warning);
                        Program.lastEngineNotify = DateTime.Now;
                    }
                };

                // SetupMenu reads state.IsKeyRegistered, so it must run after State is created.
                Program.menu = new ContextMenuStrip();
                Program.SetupMenu();

                Program.icon = new System.Windows.Forms.NotifyIcon();
                Program.icon.Icon = Properties.Resources.icon;
                Program.icon.Visible = true;
                Program.icon.ContextMenuStrip = Program.menu;

                // The tray icon opens its ContextMenuStrip only on right-click by default; on
                // left-click this calls NotifyIcon's non-public ShowContextMenu through reflection
                // to open it too.
                Program.icon.MouseUp += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        MethodInfo mi = typeof(System.Windows.Forms.NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                        mi.Invoke(Program.icon, null);
                    }
                };

                // On suspend with a connected key, resetting Decision to None also makes cp_Login
                // refuse until the engine reaches UNLOCK again; on resume Start is called whether
                // or not a stop happened.
                SystemEvents.PowerModeChanged += (s, e) =>
                {
                    lock (Program.state)
                    {
                        Program.log.Info("PowerModeChanged: " + e.Mode);
                        if (e.Mode == PowerModes.Suspend && Program.state.IsDeviceConnected)
                        {
                            // Going into standby - pause BT thread
                            Program.state.Engine.Decision = DecisionType.None;
                            Program.state.BT.Stop();
                        }
                        else if (e.Mode == PowerModes.Resume)
                        {
                            // Resuming from standby - restart BT thread
                            Program.state.BT.Start();
                        }
                    }
                };

                // Session switches are only logged; they change no state.
                SystemEvents.SessionSwitch += (s, e) =>
                {
                    Program.log.Info("SessionSwitch: " + e.Reason);
                };

                // Both are started before the background loop begins its scans.
                Program.state.BT.Start();
                Program.state.CP.Start();

                Program.tokenSource = new CancellationTokenSource();
                Program.ct = tokenSource.Token;
                // The loop ends through its own check of ct; passing ct here only keeps the task
                // from starting if cancellation came first.
                Program.mainTask = Task.Factory.StartNew(Program.mainTask_Run, Program.ct);

                // Runs on the UI thread after the loop has started, so scanning goes on while the
                // update and registration dialogs are open.
                if (Updater.CheckForUpdates(Assembly.GetExecutingAssembly()))
                {
                    ConfirmDialog confirm = new ConfirmDialog("Update Available", "An updated version of the GateKeeper software is available. Would you like to go to the download page?", DialogType.INFO, DialogButtons.YesNo, true);

                    // ShowDialog returns a nullable bool; Value is read directly.
                    if (confirm.ShowDialog().Value)
                    {
                        System.Diagnostics.Process.Start(Updater.SOFTWARE_URL);
                    }
                }

                // With no key registered, offers to run the same flow as the Register Key menu
                // item, passing null sender and arguments.
                if (!Program.state.IsKeyRegistered)
                {
                    ConfirmDialog confirm = new ConfirmDialog("GateKeeper Key Registration", "No GateKeeper is registered. Register one now?", DialogType.INFO, DialogButtons.YesNo, true);

                    if (confirm.ShowDialog().Value)
                    {
                        Program.menu_Register(null, null);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception at any step skips every later step of startup; it is logged and the
                // app keeps running with whatever was set up.
                Program.log.Error("Error in Startup", e);
            }

            Program.log.Info("GateKeeper.Retail Startup finished");
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns only a message: Windows login
        /// selected, missing dongle, then no connected key or a decision other than UNLOCK. Only
        /// after all pass is a credential looked up; any exception gives an empty response.
        /// </summary>
        private static LoginResponse cp_Login(string pin)
        {
            try
            {
                if (state.Settings.Login == LoginOption.Windows)
                {
                    return new LoginResponse() { Message = "GateKeeper login is disabled" };
                }

                if (!state.BT.IsDongleConnected)
                {
                    return new LoginResponse() { Message = "Please reinsert the USB dongle" };
                }

                if (!state.IsDeviceConnected || state.Engine.Decision != DecisionType.UNLOCK)
                {
                    return new LoginResponse() { Message = "Invalid PIN or key not in range" };
                }

                // With an empty PIN, AutoUnlock returns the credential stored without a PIN; any
                // other option returns an empty response.
                if (String.IsNullOrEmpty(pin))
                {
                    if (state.Settings.Login == LoginOption.AutoUnlock)
                    {
                        return new LoginResponse() { Credential = state.Settings.GetCredential(null) };
                    }
                    else
                    {
                        return new LoginResponse();
                    }
                }
                else
                {
                    // The entered PIN is passed to GetCredential, and the response carries both
                    // this message and whatever credential that returns.
                    return new LoginResponse() { Message = "Invalid PIN or key not in range", Credential = state.Settings.GetCredential(pin) };
                }
            }
            catch (Exception e)
            {
                Program.log.Error("Error in cp_Login", e);
                return new LoginResponse();
            }
        }

        /// <summary>
        /// Show is false only when the login option is Windows; the message is the same in every
        /// case.
        /// </summary>
        private static PingResponse cp_Ping()
        {
            return new PingResponse()
            {
                Show = state.Settings.Login != LoginOption.Windows,
                Message = "Enter your PIN to login using GateKeeper"
            };
        }

        private static void SetupMenu()
        {
            // Clearing first lets register and unregister call this again without adding duplicate
            // items.
            Program.menu.Items.Clear();

            if (state.IsKeyRegistered)
            {
                Program.menu.Items.Add("GateKeeper Settings", null, Program.menu_Settings);
                Program.menu.Items.Add("Unregister Key", null, Program.menu_Unregister);
                Program.menu.Items.Add("Update Credentials", null, Program.menu_Credentials);
                Program.menu.Items.Add("Submit Feedback", null, Program.menu_Feedback);
                Program.menu.Items.Add("Help", null, Program.menu_Help);
                Program.menu.Items.Add("Disable and Quit", null, Program.menu_Quit);
            }
            else
            {
                Program.menu.Items.Add("Register Key", null, Program.menu_Register);
                Program.menu.Items.Add("GateKeeper Settings", null, Program.menu_Settings);
                Program.menu.Items.Add("Submit Feedback", null, Program.menu_Feedback);
                Program.menu.Items.Add("Help", null, Program.menu_Help);
                Program.menu.Items.Add("Disable and Quit", null, Program.menu_Quit);
            }
        }

        /// <summary>
        /// Each pass sleeps 100 ms, checks the battery, scans for the registered key while it is
        /// disconnected, and sets the tray icon colour. Scanning and connecting happen on this
        /// thread, so one pass can last much longer than the sleep.
        /// </summary>
        private static void mainTask_Run()
        {
            while (true)
            {
                try
                {
                    // The break is inside the try, so cancellation ends the loop; any other
                    // exception is logged by the catch and the loop continues.
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    Thread.Sleep(100);

                    if (state.IsDeviceConnected)
                    {
                        // Low battery notification
                        if ((DateTime.Now - Program.lastBatteryNotify).TotalSeconds > Program.BATTERY_NOTIFY_INTERVAL)
                        {
                            // lastBatteryNotify is updated even when the level is fine, so the
                            // next read waits another full interval: a reading of 60 shows
                            // nothing, and a reading of 20 shows the balloon once.
                            int batt = Program.state.Device.ReadBattery();
                            if (batt > 0 && batt <= Program.BATTERY_NOTIFY_THRESH)
                            {
                                Program.log.Info("Low battery detected");
                                Program.icon.ShowBalloonTip(10000, "Low Battery", "Your GateKeeper key's battery level is getting low", ToolTipIcon.Warning);
                            }
                            Program.lastBatteryNotify = DateTime.Now;
                        }
                    }
                    
                    // Check for a scanned key to connect to
                    if (state.IsKeyRegistered && !state.IsDeviceConnected)
                    {
                        // Scanning happens only while a key is registered and no device is
                        // connected, so once connected the loop does no further scans.
                        var results = state.BT.Scan(1);
                        foreach (BTScanResult r in results)
                        {
                            Program.log.Info("Scan: " + r.Address);
                            // Matched by string form against the address that menu_Register saved,
                            // so a newly registered key is picked up on the next scan.
                            if (r.Address.ToString() == Program.state.Settings.Address)
                            {
                                // Assigned whatever Connect returns; IsDeviceConnected is checked
                                // next to decide whether the connection worked.
                                Program.state.Device = Program.state.BT.Connect(r.Address);

                                if (state.IsDeviceConnected)
                                {
                                    Program.log.Info("Device connected: " + r.Address);

                                    // BLE connected
                                    Program.icon.ShowBalloonTip(1000, "Key Connected", "Your GateKeeper key is now connected", ToolTipIcon.Info);

                                    if (Program.beep)
                                    {
                                        Program.state.Device.Beep();
                                        Program.beep = false;
                                    }

                                    // Clearing Device makes the next loop pass scan again. The
                                    // lock happens only with AutoLock on and a key still
                                    // registered.
                                    Program.state.Device.Disconnected += (s, e) =>
                                    {
                                        Program.log.Info("Device disconnected: " + e.Address);
                                        Program.state.Device = null;

                                        if (Program.state.Settings.AutoLock && Program.state.IsKeyRegistered)
                                        {
                                            Program.log.Info("Locking via disconnect");
                                            Native.LockWorkStation();
                                        }
                                    };

                                    // RSSI is negated before it reaches Decider, so a reading of
                                    // -70 is passed as 70; a LOCK decision locks only when
                                    // AutoLock is on.
                                    Program.state.Device.Polled += (s, e) =>
                                    {
                                        Program.log.Info("Device polled: " + Program.state.Engine.rssiDecision.AverageRSSI.ToString("#.##") + " " + Program.state.Engine.accelDecision.AverageAccel.ToString("#.##"));
                                        if (Program.state.Engine.Decider(-e.RSSI, e.Acceleration) == DecisionType.LOCK)
                                        {
                                            if (Program.state.Settings.AutoLock)
                                            {
                                                Program.log.Info("Locking via decision engine");
                                                Native.LockWorkStation();
                                            }
                                        }
                                    };

                                    // The poll interval is set before BeginPoll so polling starts
                                    // with it.
                                    Program.state.Device.PollInterval = 50;
                                    Program.state.Device.BeginPoll();
                                }
                            }
                        }
                    }

                    // Check the dongle and device state and update the notification icon
                    if (!state.BT.IsDongleConnected || !state.IsDeviceConnected)
                    {
                        // Red when either the dongle or the key is missing; green only when both
                        // are present.
                        Program.icon.Icon = Properties.Resources.icon_red;
                    }
                    else
                    {
                        Program.icon.Icon = Properties.Resources.icon_green;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Error in mainThread", e);
                }
            }
        }

        /// <summary>
        /// Cancels the loop and waits for it before disposing State, so the loop is no longer using
        /// State, the menu or the icon when they are released. Any exception is logged.
        /// </summary>
        private static void application_Exit(object sender, ExitEventArgs a)
        {
            Program.log.Info("GateKeeper.Commerical Exit");

            try
            {
                Program.tokenSource.Cancel();
                Program.mainTask.Wait();

                Program.state.Dispose();
                Program.menu.Dispose();

                // Hiding the icon before Dispose takes it out of the notification area right away.
                Program.icon.Visible = false;
                Program.icon.Dispose();
            }
            catch (Exception e)
            {
                Program.log.Error("Error in Exit", e);
            }

            Program.log.Info("GateKeeper.Retail Exit finished");
        }

        /// <summary>
        /// The outer loop repeats until the user enters a password that passes Windows validation
        /// or confirms disabling credentials; the inner loop repeats until a PIN is chosen or
        /// disabling the PIN is confirmed. Settings are saved once at the end.
        /// </summary>
        private static void menu_Credentials(object sender, EventArgs a)
        {
            Program.log.Info("Starting credentials process");
            try
            {
                bool credSaved = false;
                bool pinSaved = false;

                while (true)
                {
                    CredentialsDialog cd = new CredentialsDialog();
                    System.Net.NetworkCredential oldCred = Program.state.Settings.GetCredential(null);
                    // The dialog is prefilled only when a stored credential with a non-empty
                    // password exists.
                    if (oldCred != null && !String.IsNullOrEmpty(oldCred.Password))
                    {
                        // Preset the dialog with the current password ready to be shown
                        cd.Credential = oldCred;
                    }
                    cd.ShowDialog();

                    if (cd.Credential != null)
                    {
                        System.Net.NetworkCredential cred = cd.Credential;

                        // Validate the windows login
                        if (!Native.ValidateLogin(cred))
                        {
                            new MessageDialog("Error", "The password entered is invalid.", DialogType.ERROR, true).ShowDialog();
                            // An invalid password shows an error and reopens the credentials
                            // dialog.
                            continue;
                        }

                        credSaved = true;
                        // Stored with no PIN first, so the credential is kept even if the PIN step
                        // is skipped; a chosen PIN stores it a second time.
                        Program.state.Settings.PutCredential(cred, null);

                        while (true)
                        {
                            ChoosePinDialog pd = new ChoosePinDialog(DialogButtons.OKSkip, true);

                            if (!String.IsNullOrEmpty(Program.state.Settings.PIN))
                            {
                                pd.Password = Program.state.Settings.PIN;
                            }

                            if (pd.ShowDialog().Value)
                            {
                                pinSaved = true;
                                Program.state.Settings.PutCredential(cred, pd.Password);

                                if (Program.state.Settings.Login == LoginOption.AutoUnlock)
                                {
                                    // Settings.PIN is written only under AutoUnlock; with other
                                    // options the PIN only reaches PutCredential.
                                    Program.state.Settings.PIN = pd.Password;
                                }

                                break;
                            }
                            else if ((new ConfirmDialog("Warning", "Login using GateKeeper PIN will be disabled. Are you sure?", DialogType.WARNING, DialogButtons.YesNo, true)).ShowDialog().Value)
                            {
                                Program.state.Settings.PIN = null;
                                break;
                            }
                        }

                        break;
                    }
                    else if ((new ConfirmDialog("Warning", "Login using GateKeeper PIN and automatic login will be disabled. Are you sure?", DialogType.WARNING, DialogButtons.YesNo, true)).ShowDialog().Value)
                    {
                        Program.state.Settings.EncryptedCredential = null;
                        break;
                    }
                }

                // If credentials were dropped, login falls back to Windows; it also does if the
                // PIN was skipped under the PIN option. Under AutoUnlock a skipped PIN leaves the
                // option unchanged.
                if (!credSaved || (!pinSaved && Program.state.Settings.Login == LoginOption.PIN))
                {
                    Program.state.Settings.Login = LoginOption.Windows;
                }

                Program.state.Settings.Save();

                Program.log.Info("Credentials updated");

                // A settings window that is already open is replaced so it shows the new values.
                if (Program.settingsWindow != null && UserWindow.Shown)
                {
                    Program.settingsWindow.Close();
                    Program.settingsWindow = new UserWindow(Program.state);
                    Program.settingsWindow.Show();
                }

                new MessageDialog("Success", "Credentials have been successfully updated.", DialogType.INFO, true).ShowDialog();
            }
            catch (Exception e)
            {
                Program.log.Error("Error in menu_Credentials", e);
            }
        }

        /// <summary>
        /// After confirmation, clears the PIN, credential and address, sets Windows login and
        /// saves; only then is a connected key disconnected and the menu rebuilt.
        /// </summary>
        private static void menu_Unregister(object sender, EventArgs a)
        {
            try
            {
                if ((new ConfirmDialog("Unregister Key", "Are you sure you want to unregister your key?", DialogType.WARNING, DialogButtons.YesNo, true)).ShowDialog().Value)
                {
                    Program.state.Settings.PIN = null;
                    Program.state.Settings.EncryptedCredential = null;
                    Program.state.Settings.Address = null;
                    Program.state.Settings.Login = LoginOption.Windows;
                    Program.state.Settings.Save();

                    Program.log.Info("Key unregistered");

                    if (Program.state.IsDeviceConnected)
                    {
                        Program.state.Device.Disconnect();
                    }

                    Program.SetupMenu();

                    new MessageDialog("Success", "The key has been succesfully unregistered.", DialogType.INFO, true).ShowDialog();
                }
            }
            catch (Exception e)
            {
                Program.log.Error("Error in menu_Unregister", e);
            }
        }

        /// <summary>
        /// Needs the dongle before the registration dialog opens; a null Address afterwards means
        /// nothing was chosen and nothing changes.
        /// </summary>
        private static void menu_Register(object sender, EventArgs a)
        {
            try
            {
                Program.log.Info("Starting registration process");

                if (!Program.state.BT.IsDongleConnected)
                {
                    new MessageDialog("GateKeeper USB Lock", "Please reinsert the USB lock, then try again.", DialogType.WARNING, true).ShowDialog();
                }
                else
                {
                    RegisterDialog rd = new RegisterDialog(Program.state.BT);
                    rd.ShowDialog();
                    
                    if (rd.Address != null)
                    {
                        // Makes the loop beep the key on its first connection after registration.
                        Program.beep = true;
                        Program.state.Settings.Address = rd.Address;
                        Program.state.Settings.Save();

                        Program.log.Info("Key registered: " + rd.Address);

                        new MessageDialog("Success", "The key has been succesfully registered.", DialogType.INFO, true).ShowDialog();

                        // The menu is rebuilt before the credential and settings steps that
                        // follow, so it already shows the registered items.
                        Program.SetupMenu();

                        Program.menu_Credentials(sender, a);
                        Program.menu_Settings(sender, a);
                    }
                }
            }
            catch (Exception e)
            {
                Program.log.Error("Error in menu_Register", e);
            }
        }

        private static void menu_Settings(object sender, EventArgs a)
        {
            // The static Shown flag keeps a second settings window from opening; the Feedback and
            // Help handlers follow the same pattern.
            if (!UserWindow.Shown)
            {
                Program.log.Info("Showing UserWindow");
                Program.settingsWindow = new UserWindow(Program.state);
                Program.settingsWindow.Show();
            }
        }

        private static void menu_Feedback(object sender, EventArgs e)
        {
            if (!FeedbackWindow.Shown)
            {
                Program.log.Info("Showing FeedbackWindow");
                (new FeedbackWindow()).Show();
            }
        }

        private static void menu_Help(object sender, EventArgs e)
        {
            if (!HelpWindow.Shown)
            {
                Program.log.Info("Showing HelpWindow");
                (new HelpWindow()).Show();
            }
        }

        /// <summary>
        /// The warning text changes when AutoLock is on and a key is connected; confirming calls
        /// Shutdown, which raises application_Exit.
        /// </summary>
        private static void menu_Quit(object sender, EventArgs e)
        {
            string message = "GateKeeper will be unable to lock and unlock your computer. Are you sure?";

            if (Program.state.Settings.AutoLock && Program.state.IsDeviceConnected)
            {
                message = "GateKeeper will be unable to lock and unlock your computer. Clicking Yes will lock your computer. Are you sure?";
            }

            if ((new ConfirmDialog("Disable and Quit", message, DialogType.WARNING, DialogButtons.YesNo, true)).ShowDialog().Value)
            {
                Program.log.Info("Quitting");
                Program.application.Shutdown();
            }
        }
    }
}
