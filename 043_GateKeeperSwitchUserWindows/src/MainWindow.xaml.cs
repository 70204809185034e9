/*
 * Shows a countdown window listing nearby users the session can be switched to, and closes it when
 * the user comes back, the computer locks or the countdown runs out. On load it reads settings,
 * then starts a background polling loop and a half-second timer. The timer writes the seconds left
 * into elapsedTime on the UI thread, and the loop reads that field once per pass to decide whether
 * to close. Each pass polls decision events, switchable users, settings and lock events through
 * APICalls, and pushes UI changes through the Dispatcher. Clicking a user's button requests a
 * switch to that user and then closes the window.
 */
using GateKeeper.DataService.Windows;
using GateKeeper.Common;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace GateKeeper.SwitchUser.Windows

{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// CloseWindow cancels this, and the polling loop checks it at the top of each pass, so the
        /// loop stops after its current pass.
        /// </summary>
        private CancellationTokenSource ts = new CancellationTokenSource();

        private API.APIChannel api = new API.APIChannel();

        private List<NearbyUser> switchableUsers = new List<NearbyUser>();

        private Guid appID;

        private System.Timers.Timer lockTimer;

        private DateTime startTime;

        /// <summary>
        /// The timer writes the seconds left until lock here. It starts at 999 so the loop's "&lt;=
        /// 0" check cannot close the window before the first timer tick.
        /// </summary>
        private int elapsedTime = 999;

        private Settings settings;

        public MainWindow(Guid appID)
        {
            InitializeComponent();
            if (Properties.Settings.Default.MaximumSize)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }

            this.appID = appID;
            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        private void CloseWindow()
        {
            Log.Information("Closing window...");

            // Cancelling first keeps the loop from starting another pass while the window is torn
            // down.
            ts.Cancel();
            switchableUsers = null;
            if (lockTimer != null)
            {
                lockTimer.Dispose();
            }
            lockTimer = null;
            // CloseWindow is called from the background task, so closing is marshalled onto the UI
            // thread.
            this.Dispatcher.Invoke(() => this.Close());
            Log.Information("Window closed");
        }

        private void RunSwitchUserTask()
        {
            // Only unlock decisions newer than this moment count, so an unlock recorded before the
            // task started does not close the window.
            DateTime lastUnlockTime = DateTime.Now;
            Task.Run(async () =>
            {
                while (!ts.IsCancellationRequested)
                {
                    try
                    {
                        try
                        {
                            Log.Information("Checking current user...");
                            var events = await APICalls.DecisionArrivedEvents();
                            var eventList = events.Data;
                            foreach (DecisionArrivedEvents eventt in eventList)
                            {
                                // Any matching event ends the task at once, and the rest of the
                                // pass is skipped.
                                if (eventt.Time > lastUnlockTime && eventt.Decision == DecisionType.Unlock)
                                {
                                    Log.Information("User came back into range");
                                    CloseWindow();
                                    return;
                                }
                            }

                            Log.Information("Fetching switchable users...");
                            Result<List<NearbyUser>> response = await APICalls.SwitchableUsers();
                            switchableUsers = response.Data;
                            if (switchableUsers?.Count == 0)
                            {
                                Log.Information("No nearby users");
                                this.Dispatcher.Invoke(() =>
                                {
                                    actionTextblock.Text = "No nearby users available to switch to.";
                                });
                            }
                            else
                            {
                                Log.Information("Found nearby users");
                                this.Dispatcher.Invoke(() =>
                                {
                                    // The list is rebuilt from the latest response on every pass
                                    // and replaces the previous ItemsSource.
                                    var imageModel = new SampleModel(switchableUsers);
                                    ListViewProducts.ItemsSource = imageModel.Items.ToList();
                                    actionTextblock.Text = "Select a user to keep the session active.";
                                });
                            }
                        }
                        catch (Exception)
                        {
                            Log.Information("Unable to fetch switchable users...");
                        }

                        // This relies on the timer's latest value. For example, with 0.6 s left
                        // the truncated value is 0, so this pass closes the window.
                        if (elapsedTime <= 0)
                        {
                            Log.Information("Elapsed time negative, closing...");
                            CloseWindow();
                            break;
                        }

                        // Settings are refreshed here, but the countdown keeps the lockTime
                        // captured in MainWindow_Loaded.
                        Result<Settings> settingsResponse = await APICalls.GetSettings();
                        settings = settingsResponse.Data;
                        var lockEvents = (await APICalls.GetLockEvents()).Data;
                        if (lockEvents.Count > 0)
                        {
                            // A lock event 3 s old closes the window, while one 6 s old does not.
                            // With roughly one pass per second plus call time, a recent lock is
                            // usually caught within the 5 s window.
                            if ((DateTime.Now - lockEvents.Last().Time).TotalSeconds < 5)
                            {
                                Log.Information("Computer locked, closing...");
                                CloseWindow();
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception in Refresh(): " + e.Message);
                    }

                    // This paces the loop at about one pass per second plus the time the API calls
                    // take.
                    Thread.Sleep(1000);
                }
            });
        }

        private async void OnClick(object sender, EventArgs ev)
        {
            try
            {
                var dataUser = (sender as Button).DataContext as ViewData;
                await APICalls.SwitchUser(dataUser.User.ID);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to connect user: " + e.Message);
            }
            // The window closes whether or not the switch call succeeded.
            Close();
        }

        private void Button_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the double-click handled stops it from bubbling to parent elements.
            e.Handled = true;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Log.Information("Opened switch user window");
            settings = (await APICalls.GetSettings()).Data;
            RunSwitchUserTask();

            // If settings could not be read, the countdown uses 30 seconds.
            var lockTime = settings?.LockDelay ?? 30;

            lockTimer = new System.Timers.Timer(500);
            lockTimer.AutoReset = true;
            lockTimer.Enabled = true;
            lockTimer.Elapsed += delegate (object timerSender, ElapsedEventArgs event2)
            {
                this.Dispatcher.Invoke(() => {
                    // For example, with LockDelay 30 and 12.4 s since startTime, 17.6 s remain,
                    // and the int cast truncates this to 17.
                    elapsedTime = (int)(startTime + TimeSpan.FromSeconds(lockTime) - DateTime.Now).TotalSeconds;
                    infoTextblock.Text = $"This computer will lock in {elapsedTime} seconds.";
                });
            };
            // startTime is set just before the timer starts, so the first tick measures from here.
            startTime = DateTime.Now;
            lockTimer.Start();
            this.Dispatcher.Invoke(() => {
                versionTextblock.Text = $"GateKeeper Switch User Utility. Version: {GateKeeper.SwitchUser.Windows.Properties.Settings.Default.Version}";
            });
        }
    }

    /// <summary>
    /// Wraps each nearby user in a ViewData named by its display name, and exposes the list sorted
    /// by that name.
    /// </summary>
    public class SampleModel
    {
        public SampleModel(List<NearbyUser> switchableUsers)
        {
            foreach (var user in switchableUsers)
            {
                try
                {
                    // A user whose ViewData cannot be built is skipped, and the other users are
                    // still listed.
                    data.Add(new ViewData(user.DisplayName) { User = user } as ViewData);
                }
                catch (Exception) { }
            }
            // Sorting replaces the list, so Items returns users in ascending name order.
            data = data.OrderBy(element => element.Name).ToList();
        }

        List<ViewData> data = new List<ViewData>();
        public IEnumerable<ViewData> Items
        { get { return data; } }
    }
}
