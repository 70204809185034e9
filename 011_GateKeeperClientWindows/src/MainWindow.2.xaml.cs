/*
 * Hosts the main window, which lives mostly in the system tray. Minimizing or closing hides it
 * behind a NotifyIcon, and only a set ForceExit (as the tray menu's exit does) or RefreshWindow
 * flag lets it really close. On load it subscribes to the shared DataProvider and picks the main
 * view: NoServiceView when the service is disconnected or shut down, otherwise HomeView with a
 * user or LoginView without one; later events repeat that choice on the dispatcher. Minimizing
 * disposes the header, actions and home views, and restoring rebuilds them, while source
 * initialization derives DisplayScale and shrinks the window to match.
 */
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Client.Windows.Views;
using GateKeeper.Client.Windows.Views.UserControls;
using GateKeeper.Common;
using GateKeeper.Native.Windows;
using HandyControl.Data;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using DpiInformation = GateKeeper.Client.Windows.Helpers.DpiInformation;
using Icon = System.Drawing.Icon;
using MessageBox = System.Windows.MessageBox;
using SystemParameters = System.Windows.SystemParameters;

namespace GateKeeper.Client.Windows
{
    public partial class MainWindow
    {
        /// <summary>
        /// Tray icon created by the constructor; it stays visible while the window is hidden and is
        /// disposed and nulled only when Closing lets the window really close.
        /// </summary>
        private NotifyIcon m_notifyIcon = null;
        #region Attributes

        /// <summary>
        /// Shared DataProvider instance; its three events are subscribed in Loaded and unsubscribed
        /// in Closing.
        /// </summary>
        private DataProvider dataProvider = DataProvider.Instance;
        private DpiInformation dpiInfo;
        private HwndSource hwndSource;
        /// <summary>
        /// View fields keep the current instances so MinimizeMainContent can dispose them; each is
        /// overwritten whenever a new view of that kind is built.
        /// </summary>
        private HeaderView _headerView = null;        
        private ActionsView _actionsView = null;
        private LoginView _loginView = null;
        private HomeView _homeView = null;
        private NoServiceView _noServiceView = null;
        #endregion

        #region Public properties
        /// <summary>
        /// Either flag set before Close lets MainWindow_Closing proceed instead of hiding the
        /// window; RefreshWindow is reset to false at the end of each Loaded.
        /// </summary>
        public bool ForceExit = false;
        public bool RefreshWindow = false;

        #endregion

        #region Constructor
        /// <summary>
        /// Culture is set before InitializeComponent so Properties.Resources lookups made while the
        /// XAML loads already use the chosen language.
        /// </summary>
        public MainWindow(string language = "EN")
        {
            // Set Culture
            SetCulture(language);

            InitializeComponent();
            InitializeNotifyIcon();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            // SourceInitialized fires once the native window handle exists, which
            // RefreshMonitorDpi needs for PresentationSource.FromVisual.
            SourceInitialized += OnSourceInitialized;
            StateChanged += MainWindow_StateChanged;
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            // Minimizing disposes views and hides the window so only the tray icon remains;
            // NotifyIcon_MouseClick rebuilds them on restore.
            if (WindowState == WindowState.Minimized)
            {
                //Free memory if the mainwindow is minimized
                MinimizeMainContent();
                Hide();
            }
        }

        public void InitializeNotifyIcon()
        {
            #region Notify Icon
            m_notifyIcon = new NotifyIcon();
            m_notifyIcon.Text = "GateKeeper";
            // The icon file is loaded from the application's base directory, not the current
            // working directory.
            m_notifyIcon.Icon = new Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GKIcon.ico"));
            m_notifyIcon.MouseClick += NotifyIcon_MouseClick;
            m_notifyIcon.Visible = true;

            m_notifyIcon.ContextMenuStrip = new ContextMenuStrip();
            // The only menu item routes to Exit_Click, which sets ForceExit so Closing does not
            // turn the close into a hide.
            m_notifyIcon.ContextMenuStrip.Items.Add("Exit GateKeeper", null, Exit_Click);
            #endregion
        }
        public void SetCulture(string language)
        {
            CultureInfo culture;
            // Codes are matched exactly and case-sensitively; anything else, including null or a
            // lowercase "fr", falls back to en-US.
            if (language == "FR")
                culture = new CultureInfo("fr-FR");
            else if (language == "DE")
                culture = new CultureInfo("de-DE");
            else if (language == "ES")
                culture = new CultureInfo("es-ES");
            else
                culture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // Setting the default thread cultures as well makes threads created later start in the
            // same culture, not only the current one.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            // Resource strings are looked up with this culture, and Loaded later passes its
            // two-letter name, e.g. "fr" for fr-FR, to HeaderView.
            Properties.Resources.Culture = culture;
        }
        private void NotifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Content was disposed when the window was minimized, so it is rebuilt before the
                // window is shown again.
                if (WindowState == WindowState.Minimized)
                    RefreshMainContent();
                Show();
                WindowState = WindowState.Normal;
            }
        } 
        #endregion
       
        #region Event handlers
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Without either flag the close is cancelled and becomes a minimize-and-hide; setting
            // Minimized also fires MainWindow_StateChanged, which disposes the views.
            if (ForceExit || RefreshWindow)
            {
                m_notifyIcon.Visible = false;
                m_notifyIcon.Dispose();
                m_notifyIcon = null;
                // Unsubscribing keeps the shared DataProvider from holding and calling into this
                // closed window.
                dataProvider.OnNotificationDataReceived -= DataProvider_OnNotificationDataReceived;
                dataProvider.OnGateKeeperServiceStateChanged -= DataProvider_OnGateKeeperServiceStateChanged;
                dataProvider.OnUserDataReceived -= DataProvider_OnUserDataReceived;
            }
            else
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                Hide();
            }
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            ForceExit = true;
            Close();
        }

        private void DataProvider_OnNotificationDataReceived(object sender, NotificationDataReceivedEventArgs e)
        {

            GateKeeper.Common.Notification notif = e.NotificationResult.Data;
            if (notif != null)
            {
                try
                {
                    // Invoke runs the popup on the window's dispatcher and blocks the caller until
                    // it is shown; failures are logged by message only and not rethrown.
                    Dispatcher.Invoke(delegate
                    {
                        HandyControl.Controls.Notification.Show(new CustomMessage(notif.Message), ShowAnimation.VerticalMove);
                    });

                }
                catch (Exception ex)
                {                    
                    Serilog.Log.Error(ex.Message);
                }
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            dataProvider.OnNotificationDataReceived += DataProvider_OnNotificationDataReceived;
            dataProvider.OnGateKeeperServiceStateChanged += DataProvider_OnGateKeeperServiceStateChanged;
            dataProvider.OnUserDataReceived += DataProvider_OnUserDataReceived;

            _actionsView = new ActionsView();
            ActionsContent.Content = _actionsView;


            // The header gets the two-letter code of the culture chosen in SetCulture, e.g. "de",
            // and upper-cases it itself.
            _headerView = new HeaderView(Properties.Resources.Culture.TwoLetterISOLanguageName);
            HeaderContent.Content = _headerView;

            // Reads the static service state once at load; later changes arrive through
            // DataProvider_OnGateKeeperServiceStateChanged, which makes the same choice.
            switch (DataProvider.GateKeeperServiceState)
            {
                case GateKeeperServiceState.Disconnected:
                case GateKeeperServiceState.Shutdown:
                    // View swaps are queued with InvokeAsync and guarded by IsNot<T> on the
                    // current content, so a view of the wanted type already shown is kept rather
                    // than rebuilt.
                    Dispatcher.InvokeAsync(delegate
                    {
                        if (MainContent.Content.IsNot<NoServiceView>())
                        {
                            _noServiceView = new NoServiceView();
                            MainContent.Content = _noServiceView;
                        }
                    });
                    break;
                // default sits with Running, so any state other than Disconnected or Shutdown
                // shows HomeView when a user is known and LoginView otherwise.
                default:
                case GateKeeperServiceState.Running:
                    if (dataProvider.User != null)
                    {
                        Dispatcher.InvokeAsync(delegate
                        {
                            if (MainContent.Content.IsNot<HomeView>())
                            {                                
                                _homeView = new HomeView();
                                MainContent.Content = _homeView;
                            }
                        });
                    }
                    else
                    {
                        Dispatcher.InvokeAsync(delegate
                        {
                            if (MainContent.Content.IsNot<LoginView>())
                            {
                                _loginView = new LoginView();
                                // Login success is reported through UserConnected, which swaps in
                                // HomeView.
                                _loginView.UserConnected += _loginView_UserConnected;                                
                                MainContent.Content = _loginView;
                            }
                        });
                    }
                    break;
            }

            // Cleared here so after a refresh the next ordinary close is again turned into a hide.
            RefreshWindow = false;
        }

        private void _loginView_UserConnected(object sender, EventArgs e)
        {
            // No type check here: every UserConnected event replaces the main content with a fresh
            // HomeView.
            Dispatcher.InvokeAsync(delegate
            {
                
                _homeView = new HomeView();
                MainContent.Content = _homeView;
            });
        }

        private void DataProvider_OnUserDataReceived(object sender, UserDataReceivedEventArgs e)
        {
            // User data is ignored unless the service is running, so NoServiceView stays while the
            // service is down; null data shows LoginView, anything else HomeView.
            if (DataProvider.GateKeeperServiceState == GateKeeperServiceState.Running)
            {
                if (e.UserResult.Data == null)
                {
                    Dispatcher.InvokeAsync(delegate
                    {
                        if (MainContent.Content.IsNot<LoginView>())
                        {
                            _loginView = new LoginView();
                            _loginView.UserConnected += _loginView_UserConnected;
                            MainContent.Content = _loginView;
                        }
                    });
                }
                else
                {

                    Dispatcher.InvokeAsync(delegate
                    {
                        if (MainContent.Content.IsNot<HomeView>())
                        {
                            _homeView = new HomeView();
                            MainContent.Content = _homeView;
                        }
                    });
                }
            }
        }
        private void DataProvider_OnGateKeeperServiceStateChanged(object sender, GateKeeperServiceStateEventArgs e)
        {
            // Decides from the state carried in the event rather than the static state read in
            // Loaded, while the user check still reads dataProvider.User.
            switch (e.ServiceState)
            {
                case GateKeeperServiceState.Disconnected:
                case GateKeeperServiceState.Shutdown:
                    Dispatcher.InvokeAsync(delegate
                    {
                        if (MainContent.Content.IsNot<NoServiceView>())
                        {
                            _noServiceView = new NoServiceView();
                            MainContent.Content = _noServiceView;
                        }
                    });
                    break;
                default:
                case GateKeeperServiceState.Running:
                    if (dataProvider.User != null)
                    {
                        Dispatcher.InvokeAsync(delegate
                        {
                            if (MainContent.Content.IsNot<HomeView>())
                            {
                                _homeView = new HomeView();
                                MainContent.Content = _homeView;
                            }
                        });
                    }
                    else
                    {
                        Dispatcher.InvokeAsync(delegate
                        {
                            if (MainContent.Content.IsNot<LoginView>())
                            {
                                _loginView = new LoginView();
                                _loginView.UserConnected += _loginView_UserConnected;
                                MainContent.Content = _loginView;
                            }
                        });
                    }
                    break;
            }
        }
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // Any exception from the DPI lookup falls back to a scale of 1.0, so the window keeps
            // its default size.
            try
            {
                RefreshMonitorDpi();
            }
            catch (Exception)
            {
                Properties.Settings.Default.DisplayScale = 1.0;
                UpdateWindowSize(Properties.Settings.Default.DefaultWidth / Properties.Settings.Default.DisplayScale, Properties.Settings.Default.DefaultHeight / Properties.Settings.Default.DisplayScale);
            }            
        }
        protected void RefreshMonitorDpi()
        {
            // Find out what the current DPI setting is for the monitor
            hwndSource = (HwndSource)PresentationSource.FromVisual(this);

            // 96 is the standard Windows DPI, used as the starting value and again whenever
            // GetDpiForMonitor returns a non-zero failure result.
            dpiInfo = new DpiInformation(96, 96);
            uint x = 96, y = 96;
            // 2 = nearest monitor, 0 = default DPI type
            if (NativeMethods.GetDpiForMonitor(NativeMethods.MonitorFromWindow(hwndSource.Handle, 2), 0, ref x, ref y) != 0)
            {
                x = 96;
                y = 96;
            }
            Vector scale = dpiInfo.UpdateMonitorDpi(x, y);
            
            // Primary-screen pixel size is compared with a 1920x1080 reference: scale 1.25 on a
            // 2560x1440 screen gives 1.25 / 1.3333 = 0.9375 on both axes.
            var width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            var height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
            double multiplyFactorX = scale.X / (width / 1920.0);
            double multiplyFactorY = scale.Y / (height / 1080.0);
            // The larger factor wins and is clamped to at least 1.0, so the window is only ever
            // shrunk: the 0.9375 case gives 1.0, while scale 1.5 at 1920x1080 gives a window of
            // DefaultWidth / 1.5. The drawers also divide their 480 width by this value.
            Properties.Settings.Default.DisplayScale = Math.Max(Math.Max(multiplyFactorX, multiplyFactorY), 1.0);
            UpdateWindowSize(Properties.Settings.Default.DefaultWidth / Properties.Settings.Default.DisplayScale, Properties.Settings.Default.DefaultHeight/ Properties.Settings.Default.DisplayScale);
        }
        private void UpdateWindowSize(double width, double height)
        {
            // Min and max limits are scaled by the same ratio as the size, e.g. Width 900 to 600
            // gives 0.6667 and a MinWidth of 450 becomes 300, so a size that was within its limits
            // stays within them.
            double scaleX = width / Width;
            double scaleY = height / Height;

            // Avoid resetting the window when no changes are needed to keep original dimensions
            if (scaleX != 1.0 || scaleY != 1.0)
            {
                MinWidth *= scaleX;
                MaxWidth *= scaleX;
                MinHeight *= scaleY;
                MaxHeight *= scaleY;
                Width = width;
                Height = height;
            }
        }
        public void RefreshMainContent()
        {
            // Runs synchronously on the dispatcher and recreates whichever of HomeView, LoginView
            // or NoServiceView was showing, leaving other content as is; this header takes
            // Settings.Default.Language rather than the culture name used in Loaded.
            Dispatcher.Invoke(delegate
           {
               _headerView = new HeaderView(Properties.Settings.Default.Language.ToUpper());
               HeaderContent.Content = _headerView;
               _actionsView = new ActionsView();
               ActionsContent.Content = _actionsView; 
               if (MainContent.Content.Is<HomeView>())
               {
                   _homeView = new HomeView();
                   MainContent.Content = _homeView;
               }
               else if (MainContent.Content.Is<LoginView>())
               {                   
                   _loginView = new LoginView();
                   // A recreated LoginView needs its UserConnected handler again to reach HomeView
                   // after login.
                   _loginView.UserConnected += _loginView_UserConnected;                   
                   MainContent.Content = _loginView;
               }
               else if (MainContent.Content.Is<NoServiceView>())
               {
                   _noServiceView = new NoServiceView();
                   MainContent.Content = _noServiceView;
               }
           });
            
        }
        public void MinimizeMainContent()
        {            
            // Null-conditional calls cover views not built yet; LoginView and NoServiceView are
            // not disposed here, though RefreshMainContent still recreates them.
            _homeView?.Dispose();
            _headerView?.Dispose();
            _actionsView?.Dispose();
        }
        #endregion
    }
}
