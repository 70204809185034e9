/*
 * Runs a single-instance tray program that talks to a local service over a named pipe and shows
 * that service's state on the tray icon. Main takes a named mutex. A second copy only asks the
 * service to show the dashboard and then quits. Startup loads settings, opens the channel, shows
 * the icon, starts a background polling loop, then offers an update and key pairing. The loop
 * reads the service's notification flags about every quarter second and opens each dialog on its
 * own STA thread. Exit stops the loop before it removes the icon and the service's enabled state.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.ServiceModel;
using System.Runtime.InteropServices;

using log4net;
using log4net.Config;

using GateKeeper.Common;
using GateKeeper.Common.UI;

using GateKeeper.Retail.Service;

namespace GateKeeper.Retail.UI
{
    class Program
    {
		/// <summary>
		/// Every copy of the program opens a mutex with this name, which is how a second copy sees
		/// that the first is running.
		/// </summary>
		private const string MUTEX_ID = "GateKeeper.Retail";
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string LOG_LOCATION = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper", "logs");
        private static readonly string LOG_FILENAME = Path.Combine(LOG_LOCATION, "retail-ui-log.txt");

        const int BATTERY_NOTIFY_INTERVAL = 14400; // 4 hours
        const int BATTERY_NOTIFY_THRESH = 10;
        static DateTime lastBatteryNotify = DateTime.MinValue;

        const int ENGINE_NOTIFY_INTERVAL = 5; // 5 seconds
        static DateTime lastEngineNotify = DateTime.MinValue;

		static App application;
        static NotifyIcon icon;
        static Task mainTask;
        static CancellationTokenSource tokenSource;
        static CancellationToken ct;

		static Settings settings;
        /// <summary>
        /// These fields are shared by the UI thread, the polling loop and the dialog threads. The
        /// loop replaces channel whenever the service stops answering.
        /// </summary>
        static IGKServiceChannel channel;

		/// <summary>
		/// The loop sets this before a logout dialog opens and that dialog's thread clears it, so
		/// only one logout prompt is shown at a time.
		/// </summary>
		static bool promptingLogout = false;

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		private static extern bool SystemParametersInfo(int uAction, int uParam, ref int lpvParam, int flags);

		const int SPI_GETSCREENSAVETIMEOUT = 14;
		const int SPI_GETSCREENSAVEACTIVE = 16;
		const int SPI_GETSCREENSAVESECURE = 118;

        [STAThread]
        public static void Main(string[] args)
        {
            // The mutex stays held for the whole of application.Run because Run sits inside the
            // using block. WaitOne(0) tests ownership without waiting.
            using (Mutex mutex = new Mutex(false, MUTEX_ID))
            {
                if (!mutex.WaitOne(0, false))
                {
					// application already running, show dashboard on it
					try
					{
						// The running copy's polling loop picks up this flag and opens its
						// dashboard.
						GetServiceChannel().DashboardNotification = true;
					}
					catch (Exception)
					{
						// service not running, no need to handle this case
					}

					return;
				}

				XmlConfigurator.Configure();

				application = new App();
				// The tray icon is the main surface, so closing the last window must not end the
				// process.
				application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
				application.Startup += application_Startup;
				application.Exit += application_Exit;
				application.Run();
			}
		}

		private static void application_Startup(object sender, StartupEventArgs args)
		{
			log.Info("application_Startup()");

			try
			{
				settings = Settings.Load();
				channel = GetServiceChannel();

				icon = new NotifyIcon();
				icon.Icon = Properties.Resources.icon;
				icon.Visible = true;

				// The Dashboard.Shown check keeps a click from opening a second dashboard while
				// one is open.
				icon.Click += (object a, EventArgs e) =>
				{
					if (!Dashboard.Shown)
					{
						log.Info("icon.Click() - Showing dashboard");

						Dashboard d = new Dashboard(application, settings, channel);
						d.Show();
					}
				};

				tokenSource = new CancellationTokenSource();
				ct = tokenSource.Token;

				// The loop starts before the update and pairing dialogs, so the icon keeps
				// updating while those modal dialogs block this handler.
				mainTask = Task.Factory.StartNew(mainTask_Run, ct);

				log.Info("application_Startup() - checking for updates");

				string latestVersion = "";
				// Because of short-circuit evaluation, the update check runs only when
				// NotifyUpdates is set. latestVersion is filled through ref.
				if (settings.NotifyUpdates && Updater.CheckForUpdates(Assembly.GetExecutingAssembly(), ref latestVersion))
				{
					log.Info("application_Startup() - updates found, showing update dialog");

					UpdateDialog uDialog = new UpdateDialog(settings.SoftwareChannel, latestVersion);
					uDialog.ShowDialog();
				}

				if (IsServiceConnected)
				{
					log.Info("application_Startup() - service connected");

					// The pairing prompt is offered only when the service answers and reports no
					// registered key.
					if (!channel.IsKeyRegistered)
					{
						log.Info("application_Startup() - key not paired, prompting to pair");

						ConfirmDialog dialog = new ConfirmDialog("Pair Key", "To start using your GateKeeper, it must first be paired with your computer. Would you like to start the pairing wizard?", DialogType.WARNING);
						if (dialog.ShowDialog().Value)
						{
							log.Info("application_Startup() - showing dashboard");

							Dashboard d = new Dashboard(application, settings, channel);
							d.Show();
							d.StartPairing();
						}
						else
						{
							MessageDialog messageDialog = new MessageDialog("Pair Key", "You can pair your key at any time by opening the GateKeeper dashboard from the tray icon.", DialogType.WARNING);
							messageDialog.ShowDialog();
							log.Info("application_Startup() - key not paired, declined pairing");
						}
					}
				}
				else
				{
					log.Info("application_Startup() - service not connected");
				}
			}
			catch (Exception e)
			{
				// A failure here is only logged. With explicit shutdown mode the process keeps
				// running with whatever was set up before the failure.
				log.Error("application_Startup()", e);
			}
		}

		private static void mainTask_Run()
		{
			log.Info("mainTask_Run() - begin");

			while (true)
			{
				try
				{
					// Checking at the top of each pass means a cancel is seen within one sleep
					// plus one pass.
					if (ct.IsCancellationRequested)
					{
						break;
					}

					Thread.Sleep(250);

					if (IsServiceConnected)
					{
						// While the service is connected, Enabled is set again on every pass.
						channel.Enabled = true;

						// The icon is green only when both the dongle is connected and the key is
						// visible. Either one missing turns it red.
						if (channel.IsDongleConnected && channel.IsKeyVisible)
						{
							icon.Icon = Properties.Resources.icon_green;
						}
						else
						{
							icon.Icon = Properties.Resources.icon_red;
						}

						if (channel.UpdatedNotification)
						{
							log.Info("mainTask_Run() - showing updated notification");
							icon.ShowBalloonTip(1000, "GateKeeper Updated", "The GateKeeper software has been updated", ToolTipIcon.Info);
						}

						if (channel.FirmwareUpdatedNotification)
						{
							log.Info("mainTask_Run() - showing firmware succeeded notification");
							// WPF windows need an STA thread and this loop runs on a thread-pool
							// thread, so each dialog gets a new STA thread.
							Thread t = new Thread(new ThreadStart(() =>
							{
								MessageDialog dialog = new MessageDialog("Success", "Firmware has been updated. You can now use the click to lock option to lock your computer.", DialogType.SUCCESS);
								dialog.ShowDialog();
							}));
							t.SetApartmentState(ApartmentState.STA);
							t.Start();
						}

						if (channel.FirmwareUpdatedFailedNotification)
						{
							log.Info("mainTask_Run() - showing firmware failed notification");
							Thread t = new Thread(new ThreadStart(() =>
							{
								MessageDialog dialog = new MessageDialog("Error", "Firmware could not be updated. Please try again.", DialogType.ERROR);
								dialog.ShowDialog();
							}));
							t.SetApartmentState(ApartmentState.STA);
							t.Start();
						}

						if (channel.DashboardNotification && !Dashboard.Shown)
						{
							log.Info("mainTask_Run() - showing dashboard");
							Thread t = new Thread(new ThreadStart(() =>
							{
								Dashboard dash = new Dashboard(application, settings, channel);
								dash.Show();
								dash.Activate();

								// Show does not block, so Dispatcher.Run keeps a message loop
								// alive for the window. IsBackground stops these threads from
								// holding the process open at exit.
								System.Windows.Threading.Dispatcher.Run();
							}));
							t.SetApartmentState(ApartmentState.STA);
							t.IsBackground = true;
							t.Start();
						}

						if (channel.FirmwareAvailableNotification)
						{
							Thread t = new Thread(new ThreadStart(() =>
							{
								ConfirmDialog dialog = new ConfirmDialog("Update Firmware", "A recommended update to your GateKeeper's firmware is available. Would you like to update it now?", DialogType.WARNING);
								if (dialog.ShowDialog().Value)
								{
									log.Info("mainTask_Run() - updating firmware");
									UpdateFirmwareDialog uDialog = new UpdateFirmwareDialog(channel);
									uDialog.Show();
									uDialog.Activate();
								}

								System.Windows.Threading.Dispatcher.Run();
							}));
							t.SetApartmentState(ApartmentState.STA);
							t.IsBackground = true;
							t.Start();
						}

						if (channel.PromptLogoutNotification && !promptingLogout)
						{
							// The flag is set before the thread starts, so the next pass 250 ms
							// later cannot open a second logout dialog.
							promptingLogout = true;
							Thread t = new Thread(new ThreadStart(() =>
							{
								LogoutDialog dialog = new LogoutDialog();
								Nullable<bool> result = dialog.ShowDialog();

								promptingLogout = false;

								// ShowDialog returns a nullable bool. Only an explicit true
								// cancels the logout.
								if (result.HasValue && result.Value)
								{
									channel.CancelLogout();
								}
							}));
							t.SetApartmentState(ApartmentState.STA);
							t.IsBackground = true;
							t.Start();
						}
                    }
                    else
                    {
                        icon.Icon = Properties.Resources.icon_red;
                        // A fresh proxy replaces the old one, and IsServiceConnected tests it on
                        // the next pass.
                        channel = GetServiceChannel();
                    }

					// This runs in both branches. If the channel cannot be reached, the exception
					// is logged by the catch below and the loop tries again.
					channel.ScreensaverTimeout = GetScreenSaverTimeout();
				}
                catch (Exception e)
                {
                    log.Error("mainTask_Run()", e);
                }
			}

			log.Info("mainTask_Run() - end");
		}

		private static void application_Exit(object sender, ExitEventArgs a)
		{
			log.Info("application_Exit()");
			
			try
			{
				// The loop is waited out before the icon is disposed because the loop writes
				// icon.Icon.
				tokenSource.Cancel();
				mainTask.Wait();

				icon.Visible = false;
				icon.Dispose();

				if (IsServiceConnected)
				{
					if (channel.Enabled)
					{
						// The workstation is locked while the service still reports enabled, and
						// only then is the service switched off.
						Native.LockWorkStation();
					}
					channel.Enabled = false;
				}
			}
			catch (Exception e)
			{
				log.Error("application_Exit()", e);
			}
		}

		static bool IsServiceConnected
        {
            get
            {
                try
                {
                    // Any exception counts as not connected. That includes a faulted proxy or a
                    // null channel left by a failed GetServiceChannel.
                    return channel.ServiceConnected();
                }
                catch (Exception)
                {
                    // can't talk to service
                    return false;
                }
            }
        }

		static IGKServiceChannel GetServiceChannel()
		{
			try
			{
				EndpointAddress endpoint = new EndpointAddress("net.pipe://localhost/GKServiceChannel");
				NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);

				ChannelFactory<IGKServiceChannel> channelFactory = new ChannelFactory<IGKServiceChannel>(binding, endpoint);

				// Each call builds a new factory and proxy. A WCF proxy opens on its first call,
				// so an unreachable service shows up later in IsServiceConnected rather than here.
				return channelFactory.CreateChannel();
			}
			catch (Exception e)
			{
				log.Error("GetServiceChannel()", e);

				return null;
			}
		}

		public static int GetScreenSaverTimeout()
		{
			int timeout = 300; // Windows default
			int active = 0;
			int secure = 0;

			SystemParametersInfo(SPI_GETSCREENSAVEACTIVE, 0, ref active, 0);
			SystemParametersInfo(SPI_GETSCREENSAVESECURE, 0, ref secure, 0);

			// The real timeout in seconds is read only when the screensaver is both active and
			// secure. For example, active = 1 and secure = 0 returns 300.
			if (active != 0 && secure != 0)
			{
				SystemParametersInfo(SPI_GETSCREENSAVETIMEOUT, 0, ref timeout, 0);
			}

			return timeout;
		}


	}
}
