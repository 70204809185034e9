/*
 * Talks to a local service over HTTP, exposing its users, sessions, settings, tokens and event
 * feeds through blocking calls on two shared HttpClient instances. The base address is chosen once
 * per process: HTTPS on port 12199 if that endpoint answers, otherwise HTTP on port 12190.
 * Assigning any of the five event delegates starts a background Poll task while none is running.
 * That task repeatedly fetches each subscribed feed and invokes the delegate for entries newer
 * than the last one it handled. Dispose, also reached from the finalizer, cancels the task and
 * waits for it to finish.
 */
using GateKeeper.API;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace GateKeeper.API
{
    public class RemoteAPIChannel : IAPIChannel, IDisposable
    {
        /// <summary>
        /// Shared by both clients and by the probe in BaseUrl; the callback accepts a server
        /// certificate when there are no SSL policy errors, or when the request URI is a loopback
        /// address. It must stay declared above _baseURL, because static initializers run in
        /// textual order and BaseUrl uses this handler.
        /// </summary>
        private static readonly HttpClientHandler _httpClientHandler = new HttpClientHandler() { ServerCertificateCustomValidationCallback = (message, certificate2, arg3, arg4) => arg4 == SslPolicyErrors.None || (message?.RequestUri != null && message.RequestUri.IsLoopback) };
        /// <summary>
        /// Resolved once when the type is initialized, so a service that starts listening on HTTPS
        /// later is not picked up until the process restarts.
        /// </summary>
        private static readonly string _baseURL = BaseUrl;
        /// <summary>
        /// Long-timeout client, used for ConnectedUser, GetUserToken and Settings; all other
        /// requests go through _httpFastClient with its 5 second limit.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(_httpClientHandler) { Timeout = TimeSpan.FromSeconds(60) };
        private static readonly HttpClient _httpFastClient = new HttpClient(_httpClientHandler) { Timeout = TimeSpan.FromSeconds(5) };

        #region private functions/parameters

        private SessionChangeDelegate onSessionChanged;
        private LockDelegate onLock;
        private UnlockDelegate onUnlock;
        private DecisionChangedDelegate onDecisionChanged;
        private DecisionArrivedDelegate onDecisionArrived;

        /// <summary>
        /// Non-null while a Poll loop is running; the event setters use it to avoid starting a
        /// second loop, and Poll resets it and ct to null when every delegate has been cleared.
        /// </summary>
        private Task pollTask = null;
        private CancellationTokenSource ct = null;

        /// <summary>
        /// True while at least one of the five event delegates is assigned; this decides both
        /// whether polling starts and whether the running loop keeps going.
        /// </summary>
        private bool HasEventSubscription
        {
            get
            {
                return onSessionChanged != null || onLock != null || onUnlock != null || onDecisionChanged != null || onDecisionArrived != null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool task started by an event setter and loops until it is cancelled or
        /// loses all subscriptions. Each round visits the feeds in a fixed order: session, lock,
        /// unlock, decision changed, decision arrived. Only feeds with a delegate are fetched, and
        /// the loop then sleeps PollInterval milliseconds.
        /// </summary>
        private void Poll()
        {
            // The high-water marks start at the loop's start time, so events already listed by the
            // service before polling began are never delivered.
            DateTime lastTimeSessionChanged = DateTime.Now;
            DateTime lastTimeLock = DateTime.Now;
            DateTime lastTimeUnLock = DateTime.Now;
            DateTime lastDecisionChanged = DateTime.Now;
            DateTime lastDecisionArrived = DateTime.Now;

            while (true)
            {
                // Clearing pollTask and ct here lets the next assignment of a non-null delegate
                // start a new loop.
                if (!HasEventSubscription)
                {
                    this.pollTask = null;
                    this.ct = null;

                    return;
                }

                // Cancellation is checked between feeds, so Dispose waits for at most the fetch
                // already in progress plus its callback, rather than a whole round.
                if(ct.IsCancellationRequested)
                {
                    break;
                }

                if (this.onSessionChanged != null)
                {
                    // Any failure is swallowed, whether a request error, a wrapped GKAPIException
                    // or an exception from the callback, so that one feed cannot stop the others
                    // or end the loop.
                    try
                    {
                        foreach (UserSessionEvent ev in this.UserSessionEvents)
                        {
                            // Events are compared one after another against the mark, which moves
                            // to each delivered event's time. With a mark of 9 and times 10, 12,
                            // 11, events 10 and 12 are delivered and 11 is skipped because 11 is
                            // not after 12.
                            if (ev.Time > lastTimeSessionChanged)
                            {
                                this.onSessionChanged?.Invoke(ev);
                                lastTimeSessionChanged = ev.Time;
                            }
                        }
                    }
                    catch (Exception) { }
                }

                if (ct.IsCancellationRequested)
                {
                    break;
                }

                if (this.onLock != null)
                {
                    try
                    {
                        foreach(LockUnlockEventArgs ev in this.LockEvents)
                        {
                            if(ev.Time > lastTimeLock)
                            {
                                // Lock and unlock subscribers receive only the event's User; the
                                // time stays inside this loop.
                                this.onLock?.Invoke(ev.User);
                                lastTimeLock = ev.Time;
                            }
                        }
                    }
                    catch (Exception) { }
                }

                if (ct.IsCancellationRequested)
                {
                    break;
                }

                if (this.onUnlock != null)
                {
                    try
                    {
                        foreach (LockUnlockEventArgs ev in this.UnlockEvents)
                        {
                            if (ev.Time > lastTimeUnLock)
                            {
                                this.onUnlock?.Invoke(ev.User);
                                lastTimeUnLock = ev.Time;
                            }
                        }
                    }
                    catch (Exception) { }
                }

                if (ct.IsCancellationRequested)
                {
                    break;
                }

                if (this.onDecisionChanged != null)
                {
                    try
                    {
                        foreach (DecisionChangedArgs ev in this.DecisionChangedEvents)
                        {
                            if (ev.Time > lastDecisionChanged)
                            {
                                this.onDecisionChanged?.Invoke(ev);
                                lastDecisionChanged = ev.Time;
                            }
                        }
                    }
                    catch (Exception) { }
                }

                if (ct.IsCancellationRequested)
                {
                    break;
                }

                if (this.onDecisionArrived != null)
                {
                    try
                    {
                        foreach (DecisionArrivedArgs ev in this.DecisionArrivedEvents)
                        {
                            if (ev.Time > lastDecisionArrived)
                            {
                                this.onDecisionArrived?.Invoke(ev.Decision);
                                lastDecisionArrived = ev.Time;
                            }
                        }
                    }
                    catch (Exception) { }
                }

                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // PollInterval is in milliseconds; with the default 1000, a round starts roughly
                // one second plus the request time after the previous one.
                Thread.Sleep(this.PollInterval);
            }
        }

        #endregion


        #region public functions/properties

        /// <summary>
        /// Runs Dispose during finalization so that a running poll loop is cancelled even if the
        /// caller never disposed the channel.
        /// </summary>
        ~RemoteAPIChannel()
        {
            this.Dispose();
        }


        /// <summary>
        /// Delay in milliseconds between polling rounds, read fresh on each sleep, so a change
        /// applies from the next round.
        /// </summary>
        public int PollInterval { get; set; } = 1000;

        /// <summary>
        /// Appended to the query string of the token-scoped requests; it can be obtained from
        /// GetSessionToken or GetUserToken.
        /// </summary>
        public Guid Token { get; set; } = Guid.Empty;

        public RemoteAPIChannel()
        {
        }

        /// <summary>
        /// Makes no connection of its own; it only reports whether the version endpoint currently
        /// answers with a success status.
        /// </summary>
        public bool ConnectAPI()
        {
            return this.ServiceConnected;
        }

        /// <summary>
        /// Wait blocks until Poll has returned, so calling Dispose from inside an event callback
        /// would wait on the very loop that is running it.
        /// </summary>
        public void Dispose()
        {
            //Stop polling
            if (this.pollTask != null)
            {
                this.ct?.Cancel();
                this.pollTask?.Wait();
            }
        }

        public LockDelegate OnLock
        {
            get => this.onLock;
            // All five setters share this pattern: store the delegate, then start the loop only if
            // some subscription exists and no loop is running. Assigning null does not stop the
            // loop directly; Poll notices at the top of its next round.
            set
            {
                this.onLock = value;

                if (this.HasEventSubscription && this.pollTask == null)
                {
                    this.ct = new CancellationTokenSource();
                    this.pollTask = Task.Run(Poll);
                }
            }
        }

        public UnlockDelegate OnUnlock
        {
            get => this.onUnlock;
            set
            {
                this.onUnlock = value;
                
                if (this.HasEventSubscription && this.pollTask == null)
                {
                    this.ct = new CancellationTokenSource();
                    this.pollTask = Task.Run(Poll);
                }
            }
        }

        public DecisionChangedDelegate OnDecisionChanged 
        {
            get => this.onDecisionChanged;
            set
            {
                this.onDecisionChanged = value;

                if (this.HasEventSubscription && this.pollTask == null)
                {
                    this.ct = new CancellationTokenSource();
                    this.pollTask = Task.Run(Poll);
                }
            }
        }

        public DecisionArrivedDelegate OnDecisionArrived 
        {
            get => this.onDecisionArrived;
            set
            {
                this.onDecisionArrived = value;

                if (this.HasEventSubscription && this.pollTask == null)
                {
                    this.ct = new CancellationTokenSource();
                    this.pollTask = Task.Run(Poll);
                }
            }
        }

        public SessionChangeDelegate OnSessionChanged 
        {
            get => this.onSessionChanged;
            set
            {
                this.onSessionChanged = value;

                if (this.HasEventSubscription && this.pollTask == null)
                {
                    this.ct = new CancellationTokenSource();
                    this.pollTask = Task.Run(Poll);
                }
            }
        }

        /// <summary>
        /// Returns the full list the service reports on each call, not just new entries; Poll does
        /// the filtering by time.
        /// </summary>
        public List<LockUnlockEventArgs> LockEvents 
        {
            get
            {
                // The UnauthorizedAccessException and GKAPIException thrown inside this try are
                // caught by the catch below, so callers always receive a GKAPIException, with the
                // specific cause as its inner exception.
                try
                {
                    // .Result blocks the calling thread until the response arrives or the 5 second
                    // timeout ends it with an exception.
                    HttpResponseMessage response = _httpFastClient.GetAsync($@"{_baseURL}/API/GetLockEvents?token={this.Token}").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<LockUnlockEventArgs>>(response.Content.ReadAsStringAsync().Result);
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedAccessException("Invalid Token");
                    }

                    throw new GKAPIException("LockEvents failed");
                }
                catch (Exception ex)
                {
                    throw new GKAPIException("LockEvents failed", ex);
                }
            }
        }

        public List<LockUnlockEventArgs> UnlockEvents 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpFastClient.GetAsync($@"{_baseURL}/API/GetUnlockEvents?token={this.Token}").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<LockUnlockEventArgs>>(response.Content.ReadAsStringAsync().Result);
                    }
                        
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedAccessException("Invalid Token");
                    }

                    throw new GKAPIException("UnlockEvents failed");
                }
                catch (Exception ex)
                {
                    throw new GKAPIException("UnlockEvents failed", ex);
                }
            }
        }

        public List<DecisionChangedArgs> DecisionChangedEvents 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpFastClient.GetAsync($@"{_baseURL}/API/GetDecisionChangedEvents?token={this.Token}").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<DecisionChangedArgs>>(response.Content.ReadAsStringAsync().Result);
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedAccessException("Invalid Token");
                    }

                    throw new GKAPIException("DecisionChangedEvents failed");
                }
                catch (Exception ex)
                {
                    throw new GKAPIException("DecisionChangedEvents failed", ex);
                }
            }
        }
        
        public List<DecisionArrivedArgs> DecisionArrivedEvents 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpFastClient.GetAsync($@"{_baseURL}/API/GetDecisionArrivedEvents?token={this.Token}").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<DecisionArrivedArgs>>(response.Content.ReadAsStringAsync().Result);
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedAccessException("Invalid Token");
                    }

                    throw new GKAPIException("DecisionArrivedEvents failed");
                }
                catch (Exception ex)
                {
                    throw new GKAPIException("DecisionArrivedEvents failed", ex);
                }
            }
        }

        /// <summary>
        /// Uses the 60 second client and maps service field names onto UserInfo: DeviceIdentifier
        /// to DeviceAddress, UserName to DisplayName, UserID to ID and SerialNumber to
        /// DeviceSerial.
        /// </summary>
        public UserInfo ConnectedUser 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpClient.GetAsync($@"{_baseURL}/UserSettings/GetCurrentUser?token={this.Token}").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        // Parsed as dynamic, so a missing JSON field becomes null rather than an
                        // error; a field whose type cannot be converted fails at assignment and is
                        // wrapped by the catch.
                        dynamic user = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
                        if (user != null)
                        {
                            return new UserInfo
                            {
                                DeviceAddress = user.DeviceIdentifier,
                                DisplayName = user.UserName,
                                ID = user.UserID,
                                DeviceSerial = user.SerialNumber,
                                DeviceType = user.DeviceType,
                                EmployeeId = user.EmployeeId,
                                Email = user.Email
                            };
                        }
                        // A success response whose body deserializes to null, for example the
                        // literal null, yields null instead of an exception.
                        return null;
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedAccessException("Invalid Token");
                    }

                    throw new GKAPIException("ConnectedUser failed");
                }
                catch (Exception ex)
                {
                    throw new GKAPIException("ConnectedUser failed", ex);
                }
            }
        }

        public List<UserInfo> NearbyUsers 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpFastClient.GetAsync($@"{_baseURL}/API/GetNearbyUsers?token={this.Token}").Result;

                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<UserInfo>>(response.Content.ReadAsStringAsync().Result);
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedAccessException("Invalid Token");
                    }

                    throw new GKAPIException("NearbyUsers failed");
                }
                catch (Exception ex)
                {
                    throw new GKAPIException("NearbyUsers failed", ex);
                }
            }
        }

        /// <summary>
        /// Unlike the other feeds, this request and ActiveSessions send no token and have no
        /// separate Unauthorized branch, so any non-success status becomes a plain GKAPIException.
        /// </summary>
        public List<UserSessionEvent> UserSessionEvents 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpFastClient.GetAsync($@"{_baseURL}/API/GetUserSessionEvents").Result;

                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<UserSessionEvent>>(response.Content.ReadAsStringAsync().Result);
                    }

                    throw new GKAPIException("UserSessionEvents failed");
                }
                catch (Exception ex)
                {
                    throw new GKAPIException("UserSessionEvents failed", ex);
                }
            }
        }

        public List<ActiveSessionInfo> ActiveSessions 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpFastClient.GetAsync($@"{_baseURL}/UserSettings/GetSessions").Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<List<ActiveSessionInfo>>(response.Content.ReadAsStringAsync().Result);
                    }

                    throw new GKAPIException("ActiveSessions failed");

                }
                catch (Exception ex)
                {
                    throw new GKAPIException("ActiveSessions failed", ex);
                }
            }
        }

        /// <summary>
        /// Probes the same endpoint as ServiceVersion but checks only the status code; timeouts and
        /// connection failures yield false instead of throwing.
        /// </summary>
        public bool ServiceConnected 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpFastClient.GetAsync($@"{_baseURL}/About/GetRemoteVersion").Result;
                      
                    return response.IsSuccessStatusCode;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The endpoint's body is a JSON string, so it is deserialized as string to remove the
        /// quotes; any failure yields null.
        /// </summary>
        public string ServiceVersion 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpFastClient.GetAsync($@"{_baseURL}/About/GetRemoteVersion").Result;

                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<string>(response.Content.ReadAsStringAsync().Result);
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
        /// Combines data about this assembly with the remote service version. It needs the assembly
        /// to carry a GuidAttribute, because element [0] is read without a check. When the service
        /// is unreachable, AppVersion is an empty string rather than null.
        /// </summary>
        public APIInfo APIInfo 
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                string guid = ((System.Runtime.InteropServices.GuidAttribute)assembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true)[0]).Value.ToString() ?? "";
                string version = assembly.GetName().Version.ToString();
                string name = assembly.GetName().Name.ToString() ?? "";
                string appversion = this.ServiceVersion ?? "";
                return new APIInfo { Version = version, AppVersion = appversion, Id = guid, AppType = "Remote", Name = name };
            }
        }

        /// <summary>
        /// Example: sessionID 3 and username "a b" request
        /// ...GetSessionToken?sessionID=3&amp;username=a%20b; a null or empty username leaves the
        /// parameter off.
        /// </summary>
        public Guid GetSessionToken(int sessionID, string username = null)
        {
            try
            {
                string url = $@"{_baseURL}/About/GetSessionToken?sessionID={sessionID}";
                url = String.IsNullOrEmpty(username) ? url : url + "&username=" + Uri.EscapeDataString(username);

                HttpResponseMessage response = _httpFastClient.GetAsync(url).Result;
                if (response.IsSuccessStatusCode)
                {
                    // The body is a quoted JSON string, so the quotes are removed before
                    // Guid.Parse. A body that is not a GUID throws FormatException, which the
                    // catch wraps.
                    return Guid.Parse(response.Content.ReadAsStringAsync().Result.Replace("\"",""));
                }

                // BadRequest is reported as UnauthorizedAccessException, which the catch below
                // then wraps in GKAPIException.
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    throw new UnauthorizedAccessException("Incorrect session ID or username");
                }

                throw new GKAPIException("GetSessionToken failed");
            }
            catch (Exception ex)
            {
                throw new GKAPIException("GetSessionToken failed", ex);
            }
        }
        /// <summary>
        /// A null pin or username is sent as an empty value, and both are escaped. Unauthorized
        /// means the PIN was rejected and BadRequest means the session or user was not matched;
        /// each arrives wrapped in GKAPIException.
        /// </summary>
        public Guid GetUserToken(string pin, int sessionID, string username)
        {
            try
            {
                HttpResponseMessage response = _httpClient.GetAsync($@"{_baseURL}/UserSettings/GetUserToken?pin={Uri.EscapeDataString(pin ?? "")}&sessionID={sessionID}&username={Uri.EscapeDataString(username ?? "")}").Result;

                if (response.IsSuccessStatusCode)
                {
                    return Guid.Parse(response.Content.ReadAsStringAsync().Result.Replace("\"", ""));
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new UnauthorizedAccessException("Invalid PIN");
                }

                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    throw new UnauthorizedAccessException("Incorrect session ID or username");
                }

                throw new GKAPIException("GetUserToken failed");
            }
            catch (Exception ex)
            {
                throw new GKAPIException("GetUserToken failed", ex);
            }
        }

        /// <summary>
        /// Uses the 60 second client and deserializes the whole body into GKSettings; Unauthorized
        /// is reported as an invalid token, wrapped like the other calls.
        /// </summary>
        public GKSettings Settings 
        {
            get
            {
                try
                {
                    HttpResponseMessage response = _httpClient.GetAsync($@"{_baseURL}/UserSettings/GetUserSettings?token={this.Token}").Result;

                    if (response.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<GKSettings>(response.Content.ReadAsStringAsync().Result);
                    }

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new UnauthorizedAccessException("Invalid Token");
                    }

                    throw new GKAPIException("Get Settings failed");
                }
                catch (Exception ex)
                {
                    throw new GKAPIException("Get Settings failed", ex);
                }
            }
        }

        /// <summary>
        /// Returns a new empty list on every read and makes no request.
        /// </summary>
        private List<MotionType> MotionDecisionArrivedEvents 
        {
            get
            {
                return new List<MotionType>();
            }
        }


        /// <summary>
        /// The remote channel does not support PIN login; this, Login and LockingEnabled always
        /// throw GKAPIException.
        /// </summary>
        public UserCredential LoginAny(string pin)
        {
            throw new GKAPIException("Not implemented for Remote API");
        }

        public UserCredential Login(Guid id, string pin)
        {
            throw new GKAPIException("Not implemented for Remote API");
        }

        public bool LockingEnabled
        {
            get
            {
                throw new GKAPIException("Not implemented for Remote API");
            }
        }

        #endregion
        /// <summary>
        /// Runs once, during static initialization, through _baseURL. The probe client is created
        /// with disposeHandler false so that disposing it leaves the shared handler usable by
        /// _httpClient and _httpFastClient.
        /// </summary>
        private static string BaseUrl
        {
            get
            {
                try
                {
                    // The probe uses HttpClient's default timeout, so an unresponsive HTTPS
                    // endpoint can delay the first use of this type until that timeout expires.
                    using (HttpClient httpTestClient = new HttpClient(_httpClientHandler, false))
                    {
                        HttpResponseMessage response1 = httpTestClient.GetAsync($@"https://localhost:12199/api/v3/About/GetRemoteVersion").Result;
                        if (response1.IsSuccessStatusCode) return "https://localhost:12199/api/v3";
                    }
                }
                catch (Exception) { /* Ignore */ }

                // Reached when the HTTPS probe throws or returns a non-success status; this
                // address is not checked before it is used.
                return "http://localhost:12190/api/v3";
            }
        }
    }
}
