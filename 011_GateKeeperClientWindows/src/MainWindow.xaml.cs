/*
 * Hosts the client's main window, with a header, an actions area, a main content area and a system
 * tray icon. The main content shows NoServiceView, LoginView or HomeView, chosen from
 * DataProvider's service state and current user at load time and again on each service-state or
 * user event. Each switch is queued on the Dispatcher and skipped when a view of that type is
 * already shown. A normal close only minimizes; minimizing disposes the header, actions and home
 * views and hides the window, and a left click on the tray icon rebuilds them. Once the native
 * window exists, its size is scaled down by a DPI-derived DisplayScale.
 */
using GateKeeper.Client.Windows.Helpers;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using HandyControl.Controls;
using HandyControl.Data;
using Microsoft.Win32;
using Serilog;
using System;
using System.CodeDom;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Drawing.Image;
using Mainwindow = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using Point = System.Windows.Point;
using ToolTip = System.Windows.Controls.ToolTip;
using Size = System.Windows.Size;
using GateKeeper.Client.Windows.Views;
using HandyControl.Tools.Extension;
using GateKeeper.Client.Windows.Extensions;
using Button = System.Windows.Controls.Button;
using GateKeeper.Client.Windows.Views.UserControls;
using GateKeeper.Client.Windows.Properties;
using Settings = GateKeeper.Client.Windows.Properties.Settings;
using GateKeeper.Native.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Linq;
using Newtonsoft.Json;
using System.Globalization;
using System.Threading;
using HandyControl.Tools;

namespace GateKeeper.Client.Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Mainwindow
    {
        private NotifyIcon m_notifyIcon;
        private DpiInformation dpiInfo;
        private HwndSource hwndSource;
        /// <summary>
        /// The shared singleton. The subscriptions made in MainWindow_Loaded are removed in
        /// MainWindow_Closing so a replaced window stops receiving its events.
        /// </summary>
        private DataProvider dataProvider = DataProvider.Instance;
        private HeaderView _headerView;
        private ActionsView _actionsView;
        private LoginView _loginView;
        private HomeView _homeView;
        private NoServiceView _noServiceView;
        /// <summary>
        /// Set by the tray's Exit item. With RefreshWindow it lets MainWindow_Closing really close
        /// the window instead of hiding it.
        /// </summary>
        public bool ForceExit = false;
        /// <summary>
        /// Set by App.UpdateDisplay before the window is replaced, and cleared at the end of
        /// MainWindow_Loaded.
        /// </summary>
        public bool RefreshWindow = false;
        public MainWindow(string language = "EN")
        {
            // The culture is set before InitializeComponent so resource lookups made while the
            // XAML loads already use the chosen language.
            SetCulture(language);


            InitializeComponent();

            InitializeNotifyIcon();


            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            SourceInitialized += OnSourceInitialized;
            StateChanged += MainWindow_StateChanged;
        }

        /// <summary>
        /// Every minimize, whether by the user, by MainWindow_Closing or by App.CreateWindow,
        /// releases the disposable views and hides the window, leaving only the tray icon.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                MinimizeMainContent();
                this.Hide();
            }
        }

        #region System Tray Icon initialize
        public void InitializeNotifyIcon()
        {
            m_notifyIcon = new NotifyIcon();
            m_notifyIcon.Text = "GateKeeper";
            // The icon is loaded from the application directory, so a missing GKIcon.ico makes
            // this constructor throw.
            m_notifyIcon.Icon = new Icon(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GKIcon.ico"));

            m_notifyIcon.MouseClick += NotifyIcon_MouseClick;
            m_notifyIcon.Visible = true;

            m_notifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            // The single menu item routes to Exit_Click. Left clicks on the icon are handled
            // separately in NotifyIcon_MouseClick.
            m_notifyIcon.ContextMenuStrip.Items.Add("Exit GateKeeper", null, new EventHandler(Exit_Click));

        }
        public void SetCulture(string language)
        {
            // Only exact upper-case codes match: "FR", "DE" and "ES" select fr-FR, de-DE and
            // es-ES. Anything else, including a lower-case "fr", gives en-US.
            var culture = language == "FR" ? new CultureInfo("fr-FR") : language == "DE" ? new CultureInfo("de-DE") : language == "ES" ? new CultureInfo("es-ES") : new CultureInfo("en-US");

            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            // Setting the defaults too makes threads started later use the same culture, not just
            // the current one.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Properties.Resources.Culture = culture;
        }
        private void NotifyIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // A minimized window had its views disposed by MinimizeMainContent, so they are
                // rebuilt before the window is shown and restored.
                if (WindowState == WindowState.Minimized)
                {
                    RefreshMainContent();
                }
                Show();
                WindowState = WindowState.Normal;
            }
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A forced exit or a window replacement disposes the tray icon and unsubscribes from
            // DataProvider, then lets the close go ahead. Any other close is cancelled and turned
            // into minimize-to-tray.
            if (this.ForceExit || this.RefreshWindow)
            {

                this.m_notifyIcon.Visible = false;
                this.m_notifyIcon.Dispose();
                this.m_notifyIcon = null;

                dataProvider.OnNotificationDataReceived -= DataProvider_OnNotificationDataReceived;
                dataProvider.OnGateKeeperServiceStateChanged -= DataProvider_OnGateKeeperServiceStateChanged;
                dataProvider.OnUserDataReceived -= DataProvider_OnUserDataReceived;

                return;
            }
            e.Cancel = true;
            // Setting Minimized raises StateChanged, whose handler disposes the views. The Hide
            // below covers a window that was already minimized, where no state change fires.
            this.WindowState = WindowState.Minimized;
            this.Hide();
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            ForceExit = true;
            this.Close();
        }
        #endregion
        #region handle notifications and alert messages from server
        private void DataProvider_OnNotificationDataReceived(object sender, NotificationDataReceivedEventArgs e)
        {

            var notification = e.NotificationResult.Data;

            // Events that carry no notification data are ignored.
            if ((notification != null))
            {
                try
                {
                    // Invoke is synchronous, so the thread that raised the event waits until the
                    // notification is shown. Failures are logged by message only.
                    this.Dispatcher.Invoke(() =>
                    {
                        HandyControl.Controls.Notification.Show(new CustomMessage(notification.Message), ShowAnimation.VerticalMove, false);
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }

            }

        }

        #endregion
        #region Data Provder Events
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            dataProvider.OnNotificationDataReceived += DataProvider_OnNotificationDataReceived;
            dataProvider.OnGateKeeperServiceStateChanged += DataProvider_OnGateKeeperServiceStateChanged;
            dataProvider.OnUserDataReceived += DataProvider_OnUserDataReceived;
            _actionsView = new ActionsView();
            ActionsContent.Content = _actionsView;

            // The header gets the two-letter code of the culture set in SetCulture, for example
            // "fr" for fr-FR, which HeaderView upper-cases.
            _headerView = new HeaderView(Properties.Resources.Culture.TwoLetterISOLanguageName);
            HeaderContent.Content = _headerView;


            // The starting view follows the same rules as
            // DataProvider_OnGateKeeperServiceStateChanged. It reads the static current state
            // because no event has arrived yet, and treats any state other than NotAvailable or
            // Error as Available.
            switch (DataProvider.GateKeeperServiceState)
            {
                case GateKeeperServiceState.NotAvailable:
                case GateKeeperServiceState.Error:
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        // The IsNot guard keeps an already shown view of the same type instead of
                        // rebuilding it; the same guard appears in every queued switch below.
                        if (MainContent.Content.IsNot<NoServiceView>())
                        {
                            _noServiceView = new NoServiceView();
                            MainContent.Content = _noServiceView;
                        }
                    });

                    break;
                case GateKeeperServiceState.Available:
                default:
                    if (dataProvider.User != null)
                    {
                        this.Dispatcher.InvokeAsync(() =>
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
                        this.Dispatcher.InvokeAsync(() =>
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
            // After loading, a close hides to the tray again unless RefreshWindow is set once
            // more.
            RefreshWindow = false;

        }

        /// <summary>
        /// Unlike the other switches this one has no type guard, so each UserConnected event builds
        /// a fresh HomeView.
        /// </summary>
        private void _loginView_UserConnected(object sender, EventArgs e)
        {

            this.Dispatcher.InvokeAsync(() =>
            {
                _homeView = new HomeView();
                MainContent.Content = _homeView;
            });
        }

        private void DataProvider_OnUserDataReceived(object sender, UserDataReceivedEventArgs e)
        {
            // User events are ignored unless the service is Available. Null user data shows the
            // login view; anything else shows the home view.
            if (DataProvider.GateKeeperServiceState == GateKeeperServiceState.Available)
            {
                if (e.UserResult.Data == null)
                {
                    this.Dispatcher.InvokeAsync(() =>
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
                    this.Dispatcher.InvokeAsync(() =>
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

        /// <summary>
        /// NotAvailable and Error show NoServiceView. Any other state shows HomeView when
        /// DataProvider holds a user and LoginView otherwise.
        /// </summary>
        private void DataProvider_OnGateKeeperServiceStateChanged(object sender, GateKeeperServiceStateEventArgs e)
        {
            switch (e.ServiceState)
            {
                case GateKeeperServiceState.NotAvailable:
                case GateKeeperServiceState.Error:
                    this.Dispatcher.InvokeAsync(() =>
                    {
                        if (MainContent.Content.IsNot<NoServiceView>())
                        {
                            _noServiceView = new NoServiceView();
                            MainContent.Content = _noServiceView;
                        }
                    });
                    break;
                case GateKeeperServiceState.Available:
                default:
                    if (dataProvider.User != null)
                    {
                        this.Dispatcher.InvokeAsync(() =>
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
                        this.Dispatcher.InvokeAsync(() =>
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
        #endregion

        #region DPI  aware window size change
        /// <summary>
        /// Runs once the native window handle exists, which RefreshMonitorDpi needs. If the DPI
        /// query throws, DisplayScale falls back to 1 and the window takes the default width and
        /// height unscaled.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            try
            {
                // Query dpi value and initialize window size.
                RefreshMonitorDpi();
            }
            catch (Exception ex)
            {
                Settings.Default.DisplayScale = 1;
                UpdateWindowSize(Settings.Default.DefaultWidth /   Settings.Default.DisplayScale, Settings.Default.DefaultHeight /   Settings.Default.DisplayScale);
            }
        }
        protected void RefreshMonitorDpi()
        {
            // Update DPI value.
            hwndSource = HwndSource.FromVisual(this) as HwndSource;
            dpiInfo = new DpiInformation(96, 96);

            uint xDpi = 96;
            uint yDpi = 96;
            // Asks Windows for the DPI of the monitor showing this window. A non-zero result means
            // the call failed, and 96 by 96 is used instead.
            int result = NativeMethods.GetDpiForMonitor(NativeMethods.MonitorFromWindow(hwndSource.Handle, 2), 0, ref xDpi, ref yDpi);

            if (result != 0)
            {
                // Do not throw an exception here.
                xDpi = 96;
                yDpi = 96;
            }

            var monitorDpi = dpiInfo.UpdateMonitorDpi(xDpi, yDpi);
            // Resolution is read from the primary screen, not from the monitor queried above.
            var _width = Screen.PrimaryScreen.Bounds.Width;
            var _height = Screen.PrimaryScreen.Bounds.Height;


            double _monitorBiggerSide = Math.Max(_width, _height);
            double _monitorSmallerSide = Math.Min(_width, _height);

            // The larger screen side is compared with 1920 and the smaller with 1080, so portrait
            // and landscape screens scale alike. For example, X = 1.5 on 1920x1080 gives 1.5 / 1 =
            // 1.5, but on 3840x2160 gives 1.5 / 2 = 0.75. The larger scale is kept, never below 1,
            // so the window is never made larger than its default size.
            var widthDpiScale = monitorDpi.X / (_monitorBiggerSide / 1920d);
            var heightDpiScale = monitorDpi.Y / (_monitorSmallerSide / 1080d);
            Settings.Default.DisplayScale = Math.Max(Math.Max(widthDpiScale, heightDpiScale), 1);

            UpdateWindowSize(Settings.Default.DefaultWidth /  Settings.Default.DisplayScale, Settings.Default.DefaultHeight /  Settings.Default.DisplayScale);
        }

        private void UpdateWindowSize(double width, double height)
        {
            // Min and max limits are scaled by the same ratios as the size, so the new size still
            // fits between them. For example, Width 1200 going to 800 gives a ratio of about
            // 0.667, and a MinWidth of 900 becomes 600. Nothing changes when both ratios are
            // exactly 1.
            var widthRatio = width / this.Width;
            var heightRatio = height / this.Height;

            if (widthRatio != 1 || heightRatio != 1)
            {
                this.MinWidth *= widthRatio;
                this.MaxWidth *= widthRatio;
                this.MinHeight *= heightRatio;
                this.MaxHeight *= heightRatio;

                this.Width = width;
                this.Height = height;
            }
        }
        #endregion
        #region

        /// <summary>
        /// Runs synchronously on the UI thread. Header and actions are always rebuilt, the header
        /// with the saved language. The main content is rebuilt as the same view type it had, and
        /// left alone if it is none of the three.
        /// </summary>
        public void RefreshMainContent()
        {
            Dispatcher.Invoke(() =>
            {
                _headerView = new HeaderView(Settings.Default.Language.ToUpper());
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
        /// <summary>
        /// Only the header, actions and home views are disposed; login and no-service views are
        /// kept. The fields still point at the disposed views until RefreshMainContent replaces
        /// them.
        /// </summary>
        public void MinimizeMainContent()
        {
            _homeView?.Dispose();
            _headerView?.Dispose();
            _actionsView?.Dispose();
        }
        #endregion
    }
}
