/*
 * Wraps the HTTP API of a gatekeeper service running on the local machine. Each property read or
 * method call sends one blocking request and deserializes the JSON reply. Failures are wrapped in
 * GKAPIException, apart from the version checks, which return false or null. The lock, unlock and
 * decision callbacks are fed by a background loop that polls the event lists and fires callbacks
 * for entries newer than the last one seen. That loop starts when a callback is assigned and stops
 * itself once all of those callbacks are null.
 */
namespace GateKeeper.API
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public class APIChannel : IAPIChannel, IDisposable
    {
        /// <summary>
        /// One handler shared by every client in this class. Its callback accepts a certificate
        /// when there are no TLS policy errors, or when the request URI is a loopback address
        /// whatever the errors are. This is what lets the HTTPS probe against localhost pass a
        /// self-issued certificate. It must be declared before _baseURL, because static
        /// initializers run in textual order and BaseUrl uses this handler.
        /// </summary>
        private static readonly HttpClientHandler _httpClientHandler = new HttpClientHandler()
        {

            ServerCertificateCustomValidationCallback = new Func<HttpRequestMessage, X509Certificate2, X509Chain, System.Net.Security.SslPolicyErrors, bool>(delegate (HttpRequestMessage message, X509Certificate2 certificate2, X509Chain arg3, System.Net.Security.SslPolicyErrors arg4) { return arg4 == System.Net.Security.SslPolicyErrors.None || (message?.RequestUri != null && message.RequestUri.IsLoopback); })
        };
        /// <summary>
        /// Resolved once, when the type is initialized, by probing the service. A service that
        /// starts on HTTPS later is not picked up until the process restarts.
        /// </summary>
        private static readonly string _baseURL = BaseUrl;

        /// <summary>
        /// Sixty-second client, used for the slower user, credential, settings and switch calls.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(_httpClientHandler)
        {
            Timeout = TimeSpan.FromSeconds((double)60)
        };
        /// <summary>
        /// Five-second client, used for the polled event lists, the user lists and the version
        /// check. A stalled service therefore delays a poll pass or a status check by at most about
        /// five seconds per request.
        /// </summary>
        private static readonly HttpClient _httpFastClient = new HttpClient(_httpClientHandler)
        {
            Timeout = TimeSpan.FromSeconds((double)5)
        };

        /// <summary>
        /// Milliseconds the poll loop sleeps between passes. It is read on each pass, so a change
        /// takes effect at the next sleep.
        /// </summary>
        public int PollInterval { get; set; } = 1000;

        public APIChannel()
        {
        }

        private static string BaseUrl
        {
            get
            {
                // Tries the HTTPS endpoint first. Any exception, such as a refused connection or a
                // certificate rejected by the handler, or a non-success status, falls through to
                // the plain HTTP base URL.
                try
                {
                    // check if https is available
                    using (var httpClient = new HttpClient(_httpClientHandler, false))
                    {
                        // Passing false for disposeHandler keeps the shared static handler usable
                        // after this probe client is disposed. Without it, the later clients would
                        // use a disposed handler.
                        if (httpClient.GetAsync("https://localhost:12199/api/v3/About/GetClientVersion").Result.IsSuccessStatusCode)
                        {
                            return "https://localhost:12199/api/v3";
                        }
                    }
                }
                catch (Exception)
                {
                    // do nothing
                }

                return "http://localhost:12190/api/v3";
            }
        }

        // event delegates
        private LockDelegate onLock;
        private UnlockDelegate onUnlock;
        private DecisionChangedDelegate onDecisionChanged;
        private DecisionArrivedDelegate onDecisionArrived;
        private MotionDecisionArrivedDelegate onMotionDecisionArrived;


        // pollTask is also an indication of having subscribed to an event, thus we reset when we have no more subscriptions
        private Task pollTask;
        /// <summary>
        /// Created together with pollTask by the delegate setters, and cancelled by Dispose. Poll
        /// sets both back to null when it exits for lack of subscribers.
        /// </summary>
        private CancellationTokenSource ct;
        /// <summary>
        /// Covers only the four callbacks that Poll services. The motion callback is not included,
        /// so assigning it alone never starts the loop.
        /// </summary>
        private bool HasEventSubscription
        {
            get
            {
                return onLock != null || onUnlock != null || onDecisionChanged != null || onDecisionArrived != null;
            }
        }
        /// <summary>
        /// Runs on a thread-pool task. Each pass fetches only the event lists that have a callback
        /// and fires a callback for every entry whose Time is later than the last one fired for
        /// that list. Errors from a fetch or a callback are swallowed, so the loop keeps going
        /// while the service is down. Cancellation is checked between the lists, so Dispose waits
        /// at most for one request plus one sleep.
        /// </summary>
        private void Poll()
        {
            // Starting the markers at the current time skips every event the service already
            // holds. For example, with a marker of 10:00:05, entries at 10:00:01 and 10:00:07 fire
            // only the second, and the marker moves to 10:00:07.
            var lastLockEvent = DateTime.Now;
            var lastUnlockEvent = DateTime.Now;
            var lastDecisionChangedEvent = DateTime.Now;
            var lastDecisionArrivedEvent = DateTime.Now;

            while (true)
            {
                // When all polled callbacks have been set to null, the loop clears pollTask and ct
                // itself. The next setter then sees pollTask as null and starts a fresh loop.
                if (!HasEventSubscription)
                {
                    pollTask = null;
                    ct = null;
                    return;
                }
                if (ct.IsCancellationRequested) { break; }

                // poll everything as long as the class is subscribed

                // lock
                if (onLock != null)
                {
                    try
                    {
                        foreach (var arg in LockEvents)
                        {
                            if (arg.Time > lastLockEvent)
                            {
                                lastLockEvent = arg.Time;
                                // The marker is advanced before the callback runs. If the callback
                                // throws, the catch below ends this list's pass without firing
                                // that entry again on the next pass.
                                onLock?.Invoke(arg.User);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ///do nothing on exceptions
                    }
                }
                if (ct.IsCancellationRequested) { break; }

                // unlock
                if (onUnlock != null)
                {
                    try
                    {
                        foreach (var arg in UnlockEvents)
                        {
                            if (arg.Time > lastUnlockEvent)
                            {
                                lastUnlockEvent = arg.Time;
                                onUnlock?.Invoke(arg.User);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ///do nothing on exceptions
                    }
                }
                if (ct.IsCancellationRequested) { break; }

                // decision changed
                if (onDecisionChanged != null)
                {
                    try
                    {
                        foreach (var arg in DecisionChangedEvents)
                        {
                            if (arg.Time > lastDecisionChangedEvent)
                            {
                                // Here the marker moves after the callback. A throwing callback
                                // leaves the marker behind, so the same entry is offered again on
                                // the next pass.
                                onDecisionChanged?.Invoke(arg);
                                lastDecisionChangedEvent = arg.Time;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ///do nothing on exceptions
                    }
                }
                if (ct.IsCancellationRequested) { break; }

                // decision arrived
                if (onDecisionArrived != null)
                {
                    try
                    {
                        foreach (var arg in DecisionArrivedEvents)
                        {
                            if (arg.Time > lastDecisionArrivedEvent)
                            {
                                onDecisionArrived?.Invoke(arg.Decision);
                                lastDecisionArrivedEvent = arg.Time;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ///do nothing on exceptions
                    }

                }
                if (ct.IsCancellationRequested) { break; }

                // This is a blocking sleep on the pool thread, so cancellation is not seen until
                // the sleep ends. Dispose can therefore wait up to PollInterval longer.
                Thread.Sleep(PollInterval);
            }
        }

        // API calls

        public Dictionary<string, DecisionType> KeyDecisions
        {
            get
            {
                try
                {
                    // A non-success status raises GKAPIException inside the try. The catch below
                    // wraps it again, so callers see an outer GKAPIException whose inner exception
                    // is the first one.
                    var result = _httpFastClient.GetAsync(_baseURL + "/API/GetKeyDecisions").Result;
                    
                    if (result.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<Dictionary<string, DecisionType>>(result.Content.ReadAsStringAsync().Result);
                    }
                    throw new GKAPIException("KeyDecisions failed", null);
                }
                catch (Exception e)
                {
                    throw new GKAPIException("KeyDecisions failed", e);
                }
            }
        }

        /// <summary>
        /// The finalizer runs the same cancel-and-wait path as an explicit Dispose.
        /// </summary>
        ~APIChannel()
        {
            Dispose();
        }

        /// <summary>
        /// Only checks reachability through ServiceConnected; it opens no session.
        /// </summary>
        public bool ConnectAPI() {
            return this.ServiceConnected;
        }

        /// <summary>
        /// Does nothing when no poll loop is running. Otherwise it signals cancellation and blocks
        /// until Poll returns, so no callback fires after Dispose completes.
        /// </summary>
        public void Dispose()
        {
            if (pollTask != null)
            {
                ct?.Cancel();
                pollTask?.Wait();
            }
        }

        public LockDelegate OnLock {
            get => onLock;
            set {
                onLock = value;
                // Assigning any of the four polled callbacks starts the loop if none is running.
                // Assigning null does not stop the loop at once; Poll exits on its next pass once
                // all four are null.
                if (HasEventSubscription && pollTask == null)
                {
                    ct = new CancellationTokenSource();
                    pollTask = Task.Run(Poll);
                }
            }
        }
        public UnlockDelegate OnUnlock { 
            get => onUnlock;
            set
            {
                onUnlock = value;
                if (HasEventSubscription && pollTask == null)
                {
                    ct = new CancellationTokenSource();
                    pollTask = Task.Run(Poll);
                }
            }
        }
        public DecisionChangedDelegate OnDecisionChanged {
            get => onDecisionChanged;
            set
            {
                onDecisionChanged = value;
                if (HasEventSubscription && pollTask == null)
                {
                    ct = new CancellationTokenSource();
                    pollTask = Task.Run(Poll);
                }
            }
        }
        public DecisionArrivedDelegate OnDecisionArrived {
            get => onDecisionArrived;
            set
            {
                onDecisionArrived = value;
                if (HasEventSubscription && pollTask == null)
                {
                    ct = new CancellationTokenSource();
                    pollTask = Task.Run(Poll);
                }
            }
        }
        public MotionDecisionArrivedDelegate OnMotionDecisionArrived {
            get => onMotionDecisionArrived;
            set
            {
                // this is just to check if the event works
                try
                {
                    // Reads the private motion list, which only builds an empty list, before
                    // storing the callback. Nothing else reads or invokes this callback in the
                    // class.
                    var x = MotionDecisionArrivedEvents;
                }
                catch (Exception)
                {
                }

                onMotionDecisionArrived = value;
            }
        }

        /// <summary>
        /// The full lock event list as the service returns it. Poll filters it by time; callers
        /// reading it directly get every entry.
        /// </summary>
        public List<LockUnlockEventArgs> LockEvents
        {
            get
            {
                try
                {
                    var result = _httpFastClient.GetAsync(_baseURL + "/API/GetLockEvents").Result;
                    if (result.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<LockUnlockEventArgs>>(result.Content.ReadAsStringAsync().Result);
                    }
                    throw new GKAPIException("LockEvents failed", null);
                }
                catch (Exception e)
                {
                    throw new GKAPIException("LockEvents failed", e);
                }
            }
        }
        public List<LockUnlockEventArgs> UnlockEvents 
        {
            get
            {
                try
                {
                    var result = _httpFastClient.GetAsync(_baseURL + "/API/GetUnlockEvents").Result;
                    if (result.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<LockUnlockEventArgs>>(result.Content.ReadAsStringAsync().Result);
                    }
                    throw new GKAPIException("UnlockEvents failed", null);
                }
                catch (Exception e)
                {
                    throw new GKAPIException("UnlockEvents failed", e);
                }
            }
        }
        public List<DecisionChangedArgs> DecisionChangedEvents 
        {
            get
            {
                try
                {
                    var result = _httpFastClient.GetAsync(_baseURL + "/API/GetDecisionChangedEvents").Result;
                    if (result.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<DecisionChangedArgs>>(result.Content.ReadAsStringAsync().Result);
                    }
                    throw new GKAPIException("DecisionChangedEvents failed", null);
                }
                catch (Exception e)
                {
                    throw new GKAPIException("DecisionChangedEvents failed", e);
                }
            }
        }
        public List<DecisionArrivedArgs> DecisionArrivedEvents {
            get
            {
                try
                {
                    var result = _httpFastClient.GetAsync(_baseURL + "/API/GetDecisionArrivedEvents").Result;
                    if (result.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<DecisionArrivedArgs>>(result.Content.ReadAsStringAsync().Result);
                    }
                    throw new GKAPIException("DecisionArrivedEvents failed", null);
                }
                catch (Exception e)
                {
                    throw new GKAPIException("DecisionArrivedEvents failed", e);
                }
            }
        }
        public List<UserInfo> NearbyUsers {
            get
            {
                try
                {
                    var result = _httpFastClient.GetAsync(_baseURL + "/API/GetNearbyUsers").Result;
                    if (result.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<UserInfo>>(result.Content.ReadAsStringAsync().Result);
                    }
                    throw new GKAPIException("NearbyUsers failed", null);
                }
                catch (Exception e)
                {
                    throw new GKAPIException("NearbyUsers failed", e);
                }
            }
        }
        public UserInfo ConnectedUser
        {
            get
            {
                try
                {
                    var result = _httpClient.GetAsync(_baseURL + "/UserSettings/GetCurrentUser").Result;
                    // The current service answers 404 rather than a null body when no user is connected.
                    if (result.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                    if (result.IsSuccessStatusCode)
                    {
                        // Parsed dynamically, because the service's field names (DeviceIdentifier,
                        // UserName, UserID, SerialNumber) differ from UserInfo's. A body that is
                        // the JSON literal null yields null rather than an exception.
                        dynamic connectedUser = JsonConvert.DeserializeObject(result.Content.ReadAsStringAsync().Result);
                        if (connectedUser == null)
                        {
                            return null;
                        }
                        else
                        {
                            // Each dynamic member is converted to the UserInfo property type at
                            // run time. A missing or mistyped field throws, and the catch turns
                            // that into GKAPIException.
                            return new UserInfo()
                            {
                                DeviceAddress = connectedUser.DeviceIdentifier,
                                DisplayName = connectedUser.UserName,
                                ID = connectedUser.UserID,
                                DeviceSerial = connectedUser.SerialNumber,
                                DeviceType = connectedUser.DeviceType,
                                Email = connectedUser.Email,
                                EmployeeId = connectedUser.EmployeeId
                            };
                        }
                    }
                    throw new GKAPIException("ConnectedUser failed", null);
                }
                catch (Exception e)
                {
                    throw new GKAPIException("ConnectedUser failed", e);
                }
            } 
        }

        public List<UserInfo> SwitchableUsers
        {
            get
            { 
                try
                {
                    var result = _httpFastClient.GetAsync(_baseURL + "/API/GetSwitchableUsers").Result;
                    if (result.IsSuccessStatusCode)
{
                        return JsonConvert.DeserializeObject<List<UserInfo>>(result.Content.ReadAsStringAsync().Result);
                    }
                    throw new GKAPIException("SwitchableUsers failed", null);
                }
                catch (Exception e)
                {
                    throw new GKAPIException("SwitchableUsers failed", e);
                }
            } 
           }
        /// <summary>
        /// Any exception, including the five-second timeout, reports false instead of throwing. The
        /// same endpoint serves as the liveness check here and in the HTTPS probe.
        /// </summary>
        public bool ServiceConnected
        { 
            get
            { 
                try
                {
                    var result = _httpFastClient.GetAsync(_baseURL + "/About/GetClientVersion").Result;
                    return result.IsSuccessStatusCode;
                }
                catch (Exception)
                {
                    return false;
                }
            } 
        }
        public string ServiceVersion
        {
            get
            {
                try
                {
                    var result = _httpFastClient.GetAsync(_baseURL + "/About/GetClientVersion").Result;
                    if (result.IsSuccessStatusCode)
                    {
                        // The endpoint's body is a JSON string, so it is deserialized as string,
                        // which strips the quotes. Any failure gives null rather than an
                        // exception.
                        return JsonConvert.DeserializeObject<string>(result.Content.ReadAsStringAsync().Result);
                    }
                    return null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Combines this library's own assembly identity with the service version.
        /// </summary>
        public APIInfo APIInfo { 
            get
            {
                var assembly = Assembly.GetExecutingAssembly();

                var name = assembly
                    .GetName()
                    .Name
                    .ToString() ?? "";

                var ver = assembly
                    .GetName()
                    .Version
                    .ToString();

                // Takes the first GuidAttribute on the assembly. If the assembly carries none,
                // GetValue(0) throws on the empty array.
                var id = ((GuidAttribute)assembly
                    .GetCustomAttributes(typeof(GuidAttribute), true)
                    .GetValue(0))
                    .Value
                    .ToString() ?? "";

                // This makes a live request. When the service cannot be reached, AppVersion is an
                // empty string rather than the read failing.
                var apiServerVersion = ServiceVersion ?? "";

                return new APIInfo { 
                    Version = ver,
                    AppVersion = apiServerVersion,
                    Id = id,
                    AppType = "Local",
                    Name = name
                };
            }
        }

        public FindCredentialsInfo FindCredentials(string pin)
        {
            try
            {
                // The PIN goes in a JSON PUT body, with ResetCredentialsCache fixed to false. The
                // reply lists the credentials that match the PIN, and a user may have several.
                var content = new StringContent(JsonConvert.SerializeObject(new
                {
                    PIN = pin,
                    ResetCredentialsCache = false
                }), Encoding.UTF8, "application/json");
                var result = _httpClient.PutAsync(_baseURL + "/API/FindCredentials", content).Result;
         
                if (result.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<FindCredentialsInfo>(result.Content.ReadAsStringAsync().Result);
                }
                throw new GKAPIException("FindCredentials failed", null);
            }
            catch (Exception e)
            {
                throw new GKAPIException("FindCredentials failed", e);
            }
        }

        /// <summary>
        /// Returns false when the service answers with a non-success status. It throws
        /// GKAPIException only when the request itself fails or credential is null.
        /// </summary>
        public bool ConnectCredential(CredentialInfo credential)
        {
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(new
                {
                    CredentialID = credential.CredentialID,
                    UserID = credential.UserID,
                    DeviceID = credential.DeviceID
                }), Encoding.UTF8, "application/json");
                var result = _httpClient.PutAsync(_baseURL + "/API/ConnectCredential", content).Result;
                return result.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                throw new GKAPIException("FindCredentials failed", e);
            }
        }

        public bool SwitchUser(Guid userID) {
            try
            {
                // The Guid is serialized on its own, so the body is a quoted GUID string, not an
                // object.
                var content = new StringContent(JsonConvert.SerializeObject(userID), Encoding.UTF8, "application/json");
                var result = _httpClient.PutAsync(_baseURL + "/API/SwitchUser", content).Result;
                return result.IsSuccessStatusCode;
            }
            catch (Exception e)
            {
                throw new GKAPIException("SwitchUser failed", e);
            }
        }

        /// <summary>
        /// Fetched anew on every read. LockingEnabled below therefore makes one request per check.
        /// </summary>
        public GKSettings Settings
        {
            get
            {
                try
                {
                    var result = _httpClient.GetAsync(_baseURL + "/UserSettings/GetUserSettings").Result;
                    if (result.IsSuccessStatusCode)
{
                        return JsonConvert.DeserializeObject<GKSettings>(result.Content.ReadAsStringAsync().Result);
                    }
                    throw new GKAPIException("Get Settings failed", null);
                }
                catch (Exception e)
                {
                    throw new GKAPIException("Get Settings failed", e);
                }
            }
        }

        /// <summary>
        /// Always an empty list; it makes no request.
        /// </summary>
        private List<MotionType> MotionDecisionArrivedEvents
        {
            get { return new List<MotionType>(); }
        }

        /// <summary>
        /// Connects the first credential that matches the PIN. The user is then read back through
        /// ConnectedUser, so Info can be null if the service reports no connected user at that
        /// moment.
        /// </summary>
        public UserCredential LoginAny(string pin)
        {
            var credentials = FindCredentials(pin);
            if (credentials != null && credentials.Credentials != null && credentials.Credentials.Count > 0)
                if (ConnectCredential(credentials.Credentials[0]))
                    return new UserCredential
                    {
                        Info = ConnectedUser
                    };
            // Reached when no credential matches the PIN or the first one fails to connect. Errors
            // inside FindCredentials or ConnectCredential propagate as their own GKAPIException
            // instead.
            throw new GKAPIException("ConnectedUser failed", null);
        }

        public UserCredential Login(Guid id, string pin)
        {
            var credentials = FindCredentials(pin);
            if (credentials != null && credentials.Credentials != null && credentials.Credentials.Count > 0)
            {
                foreach (var c in credentials.Credentials)
                {
                    // Tries each credential whose UserID equals id, in list order. If one fails to
                    // connect, the loop moves on to the next match before giving up.
                    if (c.UserID == id)
                        if (ConnectCredential(c))
                            return new UserCredential
                            {
                                Info = ConnectedUser
                            };
                }
            }
            throw new GKAPIException("ConnectedUser failed", null);
        }

        public bool LockingEnabled
        {
            // Throws GKAPIException when the settings cannot be fetched, rather than returning
            // false.
            get { return Settings.ProximityLockMethod != ProximityLockMethod.Ignore; }
        }
    }
}
