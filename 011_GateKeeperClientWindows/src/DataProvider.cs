/*
 * Keeps the client's shared copy of service data (status, settings, user, credentials, devices,
 * applications, notification and session lock events) and raises a public event whenever one kind
 * is refreshed. Initialize runs once on the singleton. It starts one APICalls fetch per kind,
 * attaches handlers to the EventsDispatcher events that push later updates, subscribes to the
 * matching bus topics, and starts a loop that polls client status. Fetches and pushes write the
 * same properties under a per-kind lock and raise the same events. StopBackgroundListeners undoes
 * the polling, handlers and subscription, and ClearData empties the cached values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using Serilog;

namespace GateKeeper.Client.Windows;

public sealed class DataProvider
{
    //----------------------------------------------------

    #region Singleton

    private static readonly Lazy<DataProvider> lazy = new(() => new DataProvider());
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the instance only once, even if several threads
    /// read Instance at the same time; the empty constructor starts nothing until Initialize is
    /// called.
    /// </summary>
    public static DataProvider Instance => lazy.Value;
    /// <summary>
    /// StartBackgroundListeners replaces this and StopBackgroundListeners cancels it; the polling
    /// loop reads this field on every pass.
    /// </summary>
    private CancellationTokenSource _cancellationToken = new();

    #endregion

    //----------------------------------------------------


    private DataProvider()
    {
    }

    /// <summary>
    /// Call once: a second call attaches every push handler again, so each pushed update would be
    /// stored and announced twice.
    /// </summary>
    public void Initialize()
    {
        InitData();
        InitPublishEventHandlers();
        InitEventBusSubscriptions();
        StartBackgroundListeners();
    }


    /// <summary>
    /// Each Get method is started without awaiting its Task, so the 100 ms sleeps only space out
    /// the start of the requests. They may finish in any order after this returns, and the caller's
    /// thread is blocked for about 800 ms in all. Each method catches its own exceptions, so none
    /// reach Initialize.
    /// </summary>
    private void InitData()
    {
        GetClientStatusData();
        Thread.Sleep(100);
        GetSettingsData();
        Thread.Sleep(100);
        GetApplicationsData();
        Thread.Sleep(100);
        GetUserData();
        Thread.Sleep(100);
        GetCredentialsData();
        Thread.Sleep(100);
        GetDevicesData();
        Thread.Sleep(100);
        GetNotificationsData();
        Thread.Sleep(100);
        GetSessionLockEventsData();
        Thread.Sleep(100);
    }

    private void InitPublishEventHandlers()
    {
        EventsDispatcher.CurrentUserUpdated += UserPublishEventHandler;
        EventsDispatcher.SettingsUpdated += SettingsPublishEventHandler;
        EventsDispatcher.CredentialsUpdated += CredentialsPublishEventHandler;
        EventsDispatcher.DevicesUpdated += DevicesPublishEventHandler;
        EventsDispatcher.ApplicationsUpdated += ApplicationsPublishEventHandler;
        EventsDispatcher.NotificationsUpdated += NotificationPublishEventHandler;
        EventsDispatcher.SessionLockEventsUpdated += SessionLockEventsPublishEventHandler;
    }

    /// <summary>
    /// Removal works because a new delegate for the same method and target equals the one added in
    /// InitPublishEventHandlers.
    /// </summary>
    private void RemovePublishEventHandlers()
    {
        EventsDispatcher.CurrentUserUpdated -= UserPublishEventHandler;
        EventsDispatcher.SettingsUpdated -= SettingsPublishEventHandler;
        EventsDispatcher.CredentialsUpdated -= CredentialsPublishEventHandler;
        EventsDispatcher.DevicesUpdated -= DevicesPublishEventHandler;
        EventsDispatcher.ApplicationsUpdated -= ApplicationsPublishEventHandler;
        EventsDispatcher.NotificationsUpdated -= NotificationPublishEventHandler;
        EventsDispatcher.SessionLockEventsUpdated -= SessionLockEventsPublishEventHandler;
    }


    /// <summary>
    /// Being async void, this lets StopBackgroundListeners return before unsubscribing finishes,
    /// and an exception from UnsubscribeAsync never reaches that caller.
    /// </summary>
    private async void DisposeEventBusSubscriptions()
    {
        await EventsSubscriber.UnsubscribeAsync("CurrentUserUpdated",
            "SettingsUpdated",
            "CredentialsUpdated",
            "DevicesUpdated",
            "ApplicationsUpdated",
            "NotificationsUpdated",
            "SessionLockEventsUpdated");
    }

    /// <summary>
    /// The topic names mirror the seven EventsDispatcher events hooked above; being async void,
    /// Initialize goes on to start polling before SubscribeAsync completes.
    /// </summary>
    private async void InitEventBusSubscriptions()
    {
        await EventsSubscriber.SubscribeAsync("CurrentUserUpdated",
            "SettingsUpdated",
            "CredentialsUpdated",
            "DevicesUpdated",
            "ApplicationsUpdated",
            "NotificationsUpdated",
            "SessionLockEventsUpdated");
    }

    /// <summary>
    /// A fresh token source on each start means a stop followed by a start is not cancelled at
    /// once; status is polled every 1000 ms instead of the 2000 ms default.
    /// </summary>
    public void StartBackgroundListeners()
    {
        _cancellationToken = new CancellationTokenSource();

        StartClientStatusListener(1000);
        Thread.Sleep(100);
    }

    public void StopBackgroundListeners()
    {
        // The loop sees the cancel only at its next check, after the fetch and Task.Delay in
        // progress finish, since the delay is not given the token.
        _cancellationToken?.Cancel();
        RemovePublishEventHandlers();
        DisposeEventBusSubscriptions();
    }

    #region Data

    public Notification Notification { get; private set; }
    /// <summary>
    /// Guards ClientStatus and, in the push handler, Notification. The lock objects are static
    /// while the properties are per instance, which lines up only because there is a single
    /// instance.
    /// </summary>
    private static readonly object GenericLocker = new();

    /// <summary>
    /// Starts at Loading, so the first status result always counts as a change and raises
    /// OnGateKeeperServiceStateChanged, whether it gives Connected or Disconnected.
    /// </summary>
    public static GateKeeperServiceState GateKeeperServiceState { get; private set; } = GateKeeperServiceState.Loading;

    public ClientStatus ClientStatus { get; private set; }

    private static readonly object UserLocker = new();
    public ConnectedUser User { get; private set; }

    private static readonly object SettingsLocker = new();
    public Settings Settings { get; private set; }

    private static readonly object DevicesLocker = new();
    public IEnumerable<Device> Devices { get; private set; }

    private static readonly object CredentialsLocker = new();
    public IEnumerable<Credential> Credentials { get; private set; }


    private static readonly object ApplicationsLocker = new();
    public IEnumerable<Applications> Applications { get; private set; }

    private static readonly object SessionLockEventsLocker = new();
    /// <summary>
    /// Starts as an empty object rather than null, and ClearData resets it to a new empty one; only
    /// pushed lock events replace it.
    /// </summary>
    public LockUnlockEvents SessionLockEvents { get; private set; } = new();

    #endregion


    // This event can be used to notify UI that new data is available.
    public event EventHandler<NotificationDataReceivedEventArgs> OnNotificationDataReceived;
    public event EventHandler<UserDataReceivedEventArgs> OnUserDataReceived;
    public event EventHandler OnUserDisconnected;
    public event EventHandler OnUserConnected;
    public event EventHandler<SettingsDataReceivedEventArgs> OnSettingsDataReceived;
    public event EventHandler<CredentialsDataReceivedEventArgs> OnCredentialsDataReceived;
    public event EventHandler<DevicesDataReceivedEventArgs> OnDevicesDataReceived;
    public event EventHandler<ApplicationsDataReceivedEventArgs> OnApplicationsDataReceived;
    public event EventHandler<GateKeeperServiceStateEventArgs> OnGateKeeperServiceStateChanged;
    public event EventHandler<ServiceDataReceivedEventArgs> OnServiceDataReceived;
    public event EventHandler<LockEventReceivedEventArgs> OnSessionLockEventReceived;


    /// <summary>
    /// Each property is reset under its own lock in turn, so a reader may briefly see some cleared
    /// and others not; no events are raised.
    /// </summary>
    public void ClearData()
    {
        lock (GenericLocker) ClientStatus = null;
        lock (UserLocker) User = null;
        lock (SettingsLocker) Settings = null;
        lock (DevicesLocker) Devices = null;
        lock (CredentialsLocker) Credentials = null;
        lock (ApplicationsLocker) Applications = null;
        lock (SessionLockEventsLocker) SessionLockEvents = new LockUnlockEvents();
    }


    /// <summary>
    /// Stores result.Data whether or not Succeeded is set and hands the whole Result to handlers,
    /// who must check Succeeded themselves. Settings, credentials, devices and applications follow
    /// the same pattern. If the call throws, the error is only logged, no event fires and the old
    /// value stays.
    /// </summary>
    private async Task GetUserData()
    {
        try
        {
            Result<ConnectedUser> result = await APICalls.GetUser();

            lock (UserLocker)
            {
                User = result.Data;
            }

            OnUserDataReceived?.Invoke(this, new UserDataReceivedEventArgs(result));
        }
        catch (Exception e)
        {
            Log.Error($"User fetch failed: {e.Message}");
        }
        
    }

    private async Task GetSettingsData()
    {
        try
        {
            Result<Settings> result = await APICalls.GetSettings();

            lock (SettingsLocker)
            {
                Settings = result.Data;
            }

            OnSettingsDataReceived?.Invoke(this, new SettingsDataReceivedEventArgs(result));
        }
        catch (Exception e)
        {
            Log.Error($"Settings fetch failed: {e.Message}");
        }
      
    }

    /// <summary>
    /// Runs once from InitData and then on every pass of the polling loop; it is the only fetch
    /// that drives GateKeeperServiceState.
    /// </summary>
    private async Task GetClientStatusData()
    {
        try
        {
            Result<ClientStatus> result = await APICalls.GetClientStatus();

            lock (GenericLocker)
            {
                ClientStatus = result.Data;
            }

            OnServiceDataReceived?.Invoke(this, new ServiceDataReceivedEventArgs(result));

            // Example: with the state Connected, a failed poll yields Disconnected, so the state
            // is set and the change event fires; a second failed poll matches it and raises
            // nothing.
            GateKeeperServiceState state = result.Succeeded
                ? GateKeeperServiceState.Connected
                : GateKeeperServiceState.Disconnected;
            if (GateKeeperServiceState != state)
            {
                GateKeeperServiceState = state;
                OnGateKeeperServiceStateChanged?.Invoke(this, new GateKeeperServiceStateEventArgs(GateKeeperServiceState));
            }
        }
        catch (Exception e)
        {
            Log.Error($"ClientStatus fetch failed: {e.Message}");
        }

    }

    private async Task GetNotificationsData()
    {
        try
        {
            Result<Notification> result = await APICalls.GetNotification();

            // Only a successful result with a non-empty Message replaces Notification and raises
            // the event; otherwise the previous Notification stays.
            if (result.Succeeded && result.Data != null && !string.IsNullOrEmpty(result.Data.Message))
            {
                Notification = result.Data;
                OnNotificationDataReceived?.Invoke(this, new NotificationDataReceivedEventArgs(result));
            }
        }
        catch (Exception e)
        {
            Log.Error($"Notification fetch failed: {e.Message}");
        }
    }

    private async Task GetSessionLockEventsData()
    {
        try
        {
            // An event is reported only if its Time is later than this moment. For example, a
            // newest event five seconds after the call began is raised, and one from before it is
            // not. SessionLockEvents is not written here.
            DateTime lastLockTime = DateTime.Now;
            Result<List<LockUnlockEvents>> result = await APICalls.GetSessionLockEvents();

            if (result.Succeeded && result.Data is not null && result.Data.Count > 0)
            {
                // Sorted newest first so that events[0] is the latest; only that one can be
                // reported, however many others are newer than the start time.
                List<LockUnlockEvents> events = result.Data.OrderByDescending(x => x.Time).ToList();

                lock (SessionLockEventsLocker)
                {
                    if (events.Count > 0 && events[0].Time > lastLockTime)
                    {
                        lastLockTime = events[0].Time;
                        // Raised while SessionLockEventsLocker is held, so handlers run inside the
                        // lock.
                        OnSessionLockEventReceived?.Invoke(this,
                            new LockEventReceivedEventArgs(new Result<LockUnlockEvents> { Data = events[0], Succeeded = true }));
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Error($"SessionLockEvents fetch failed: {e.Message}");
        }
    }

    private async Task GetCredentialsData()
    {
        try
        {
            Result<List<Credential>> result = await APICalls.GetCredentials();

            lock (CredentialsLocker)
            {
                Credentials = result.Data;
            }

            OnCredentialsDataReceived?.Invoke(this, new CredentialsDataReceivedEventArgs(result));
        }
        catch (Exception e)
        {
            Log.Error($"Credentials fetch failed: {e.Message}");
        }
        
    }

    private async Task GetDevicesData()
    {
        try
        {
            Result<List<Device>> result = await APICalls.GetDevices();

            lock (DevicesLocker)
            {
                Devices = result.Data;
            }

            OnDevicesDataReceived?.Invoke(this, new DevicesDataReceivedEventArgs(result));
        }
        catch (Exception e)
        {
            Log.Error($"Devices fetch failed: {e.Message}");
        }
      
    }

    private async Task GetApplicationsData()
    {
        try
        {
            Result<List<Applications>> result = await APICalls.GetApps();

            lock (ApplicationsLocker)
            {
                Applications = result.Data;
            }

            OnApplicationsDataReceived?.Invoke(this, new ApplicationsDataReceivedEventArgs(result));
        }
        catch (Exception e)
        {
            Log.Error($"Applications fetch failed: {e.Message}");
        }
    }


    /// <summary>
    /// The old User is read before the swap so the two can be compared. Non-null to null raises
    /// OnUserDisconnected. Null to non-null, or a change such as UserID 7 to 9, raises
    /// OnUserConnected. The same UserID raises neither, and both fire after OnUserDataReceived.
    /// </summary>
    private void UserPublishEventHandler(Result<ConnectedUser> result)
    {
        ConnectedUser user = User;
        lock (UserLocker)
        {
            User = result.Data;
        }

        OnUserDataReceived?.Invoke(this, new UserDataReceivedEventArgs(result));

        if (user != null && User is null)
        {
            OnUserDisconnected?.Invoke(this, EventArgs.Empty);
        } else if ((user is null && User is not null) || (user != null && User != null && user.UserID != User.UserID))
        {
            OnUserConnected?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SettingsPublishEventHandler(Result<Settings> result)
    {
        lock (SettingsLocker)
        {
            Settings = result.Data;
        }

        OnSettingsDataReceived?.Invoke(this, new SettingsDataReceivedEventArgs(result));
    }

    private void CredentialsPublishEventHandler(Result<List<Credential>> result)
    {
        lock (CredentialsLocker)
        {
            Credentials = result.Data;
        }

        OnCredentialsDataReceived?.Invoke(this, new CredentialsDataReceivedEventArgs(result));
    }

    private void DevicesPublishEventHandler(Result<List<Device>> result)
    {
        lock (DevicesLocker)
        {
            Devices = result.Data;
        }

        OnDevicesDataReceived?.Invoke(this, new DevicesDataReceivedEventArgs(result));
    }

    private void ApplicationsPublishEventHandler(Result<List<Applications>> result)
    {
        lock (ApplicationsLocker)
        {
            Applications = result.Data;
        }

        OnApplicationsDataReceived?.Invoke(this, new ApplicationsDataReceivedEventArgs(result));
    }

    /// <summary>
    /// Unlike GetNotificationsData, a pushed notification is stored and announced even if it failed
    /// or has an empty Message.
    /// </summary>
    private void NotificationPublishEventHandler(Result<Notification> result)
    {
        lock (GenericLocker)
        {
            Notification = result.Data;
        }

        OnNotificationDataReceived?.Invoke(this, new NotificationDataReceivedEventArgs(result));
    }

    /// <summary>
    /// The pushed event replaces SessionLockEvents and is passed on unchanged, without the
    /// newer-than-start filter of the fetch path.
    /// </summary>
    private void SessionLockEventsPublishEventHandler(Result<LockUnlockEvents> result)
    {
        lock (SessionLockEventsLocker)
        {
            SessionLockEvents = result.Data;
        }

        OnSessionLockEventReceived?.Invoke(this, new LockEventReceivedEventArgs(result));
    }

    /// <summary>
    /// The Task from Task.Run is not kept. Each pass awaits the fetch and then the delay, so with
    /// 1000 ms and a 300 ms fetch, polls start about 1.3 s apart. Handlers raised here may run off
    /// the UI thread.
    /// </summary>
    private void StartClientStatusListener(int interval = 2000)
    {
        Task.Run(async () =>
        {
            int delay = interval;
            while (!_cancellationToken.IsCancellationRequested)
            {
                await GetClientStatusData();
                await Task.Delay(delay);
            }
        }, _cancellationToken.Token);
    }
}
