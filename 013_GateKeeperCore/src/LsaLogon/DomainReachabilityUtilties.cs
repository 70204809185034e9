/*
 * Tracks whether the machine's Active Directory domain can be reached by asking NetApi32's
 * DsGetDcName for a domain controller, and keeps the answer in a flag that other code reads.
 * Initialize wires three sources of checks: network address and availability events, a one-time
 * watch for the Netlogon service, and a timer. Those paths funnel into CheckDomainWithRediscovery,
 * which admits one forced-rediscovery check at a time and retries it before updating the flag. A
 * successful lookup also stores the controller details, readable through GetLastDomainCheckResult.
 * When the logon authority is not Active Directory, the flag is simply set to true.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using GateKeeper.Common;

namespace GateKeeper.Core.LsaLogon
{
    public static class DomainReachabilityUtilties
    {
        /// <summary>
        /// Time of the last network-address event that was acted on; starts at MinValue so the
        /// first event always passes the 5-second debounce.
        /// </summary>
        private static DateTime _lastNetworkTrigger = DateTime.MinValue;
        /// <summary>
        /// Periodic rediscovery timer; Stop and StartDomainReachabilityMonitor dispose it and null
        /// it out.
        /// </summary>
        private static Timer _domainCheckTimer;
        private static readonly int DOMAIN_REDISCOVERY_INTERVAL_MINUTES = 60;
        private static readonly object _sync = new object();
        /// <summary>
        /// 1 while a forced rediscovery is running, 0 otherwise; flipped only through
        /// Interlocked.Exchange so overlapping triggers skip rather than queue.
        /// </summary>
        private static int _isCheckingDomainReachability = 0;
        /// <summary>
        /// Starts true, so callers see the domain as reachable until a check says otherwise; read
        /// and written under _sync.
        /// </summary>
        private static bool _domainReachable = true;
        /// <summary>
        /// Null until the first successful lookup; failed lookups leave the previous success in
        /// place.
        /// </summary>
        private static DomainReachability _lastDomainReachabilityResult = null;
        private const int ERROR_SUCCESS = 0;
        private const int DS_FORCE_REDISCOVERY = 0x00000001;
        private const int DS_IP_REQUIRED = 512;
        private const int DS_ONLY_LDAP_NEEDED = 0x00008000;
        private const int DS_RETURN_DNS_NAME = 0x40000000;
        private const int DS_BACKGROUND_ONLY = 0x00000100;
        /// <summary>
        /// Flag set for the quick check: 0x40000000 | 0x200 | 0x100 | 0x8000 = 0x40008300.
        /// </summary>
        private const int DS_FAST_CACHED = DS_RETURN_DNS_NAME | DS_IP_REQUIRED | DS_BACKGROUND_ONLY | DS_ONLY_LDAP_NEEDED;
        /// <summary>
        /// Flag set for the forced check: 0x40000000 | 0x200 | 0x1 = 0x40000201, which asks for a
        /// fresh discovery instead of a cached one.
        /// </summary>
        private const int DS_FORCE_REFRESH = DS_RETURN_DNS_NAME | DS_IP_REQUIRED | DS_FORCE_REDISCOVERY;

        /// <summary>
        /// On success DsGetDcName returns 0 and a native buffer that must be released with
        /// NetApiBufferFree, as PerformDomainCheck does in its finally block.
        /// </summary>
        [DllImport("NetApi32.dll", CharSet = CharSet.Unicode)]
        private static extern int DsGetDcName(string ComputerName, string DomainName, IntPtr DomainGuid, string SiteName, int Flags, out IntPtr pDOMAIN_CONTROLLER_INFO);

        [DllImport("NetApi32.dll")]
        private static extern void NetApiBufferFree(IntPtr Buffer);

        /// <summary>
        /// Field order and types must mirror the native DOMAIN_CONTROLLER_INFO layout, because
        /// Marshal.PtrToStructure copies fields by position with Unicode strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DOMAIN_CONTROLLER_INFO
        {
            public string DomainControllerName;
            public string DomainControllerAddress;
            public uint DomainControllerAddressType;
            public Guid DomainGuid;
            public string DomainName;
            public string DnsForestName;
            public uint Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }

        /// <summary>
        /// The event handlers are registered before the first checks start. The timer's first tick
        /// at 3 seconds may overlap the Netlogon check, in which case the reentrancy guard drops
        /// it.
        /// </summary>
        internal static void Initialize()
        {
            RegisterNetworkChangeTriggers();
            WatchNetlogonStartup();
            StartDomainReachabilityMonitor();
        }

        /// <summary>
        /// Disposing the timer does not wait for a callback already running. Any exception during
        /// teardown is swallowed.
        /// </summary>
        internal static void Stop()
        {
            try
            {
                _domainCheckTimer?.Dispose();
                _domainCheckTimer = null;
                UnregisterNetworkChangeTriggers();
            }
            catch { }
        }

        /// <summary>
        /// Writes happen under the same lock that GetDomainReachable reads under, so readers on
        /// other threads see the latest value.
        /// </summary>
        private static void SetDomainReachable(bool value)
        {
            lock (_sync)
            {
                if (_domainReachable != value)
                {
                    _domainReachable = value;
                }
            }
        }
        
        /// <summary>
        /// Called only from the success branch of PerformDomainCheck, so the stored record always
        /// describes a controller that was actually found.
        /// </summary>
        private static void LastDomainReachabilityResult(DomainReachability result)
        {
            _lastDomainReachabilityResult = result;
        }
        
        internal static bool GetDomainReachable()
        {
            lock (_sync)
            { 
                return _domainReachable;
            }
        }
        internal static DomainReachability GetLastDomainCheckResult()
        {
            return _lastDomainReachabilityResult;
        }

        
        /// <summary>
        /// Unlike the other check paths, this one bypasses the _isCheckingDomainReachability guard
        /// and can run alongside a forced rediscovery. Both paths write the same flag.
        /// </summary>
        public static void CheckDomainCache()
        {
            if (MachineDomainUtilities.LogonAuthority != LogonAuthority.ActiveDirectory)
            {
                SetDomainReachable(true);        
                return;
            }
            // A single attempt with no retry; its true or false result overwrites the flag
            // directly.
            SetDomainReachable(PerformDomainCheck(DS_FAST_CACHED, "CheckCachedDomain"));
        }
        
        /// <summary>
        /// Calling this again replaces the running timer instead of adding a second one.
        /// </summary>
        private static void StartDomainReachabilityMonitor()
        {
            if (_domainCheckTimer != null)
            {
                _domainCheckTimer.Dispose();
                _domainCheckTimer = null;
            }
            // The first tick comes 3 seconds after start, and later ticks every 60 minutes.
            // "Timer" is passed as the state and becomes the source text in the logs.
            _domainCheckTimer = new Timer(CheckDomainWithRediscovery, "Timer", TimeSpan.FromSeconds(3), TimeSpan.FromMinutes(DOMAIN_REDISCOVERY_INTERVAL_MINUTES));
        }
        
        private static void RegisterNetworkChangeTriggers()
        {
            try
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                LogHelper.Info("NetworkChange triggers registered for domain reachability checks.", null, "RegisterNetworkChangeTriggers", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
            }
            catch (Exception ex)
            {
                LogHelper.Warn("Failed to register NetworkChange triggers: " + ex.Message, null, "RegisterNetworkChangeTriggers", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
            }
        }
        
        private static void UnregisterNetworkChangeTriggers()
        {
            try
            {
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                LogHelper.Info("NetworkChange triggers unregistered.", null, "UnregisterNetworkChangeTriggers", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
            }
            catch (Exception ex)
            {
                LogHelper.Warn("Failed to unregister NetworkChange triggers: " + ex.Message, null, "UnregisterNetworkChangeTriggers", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
            }
        }
        
        /// <summary>
        /// Address changes tend to arrive in bursts. Events within 5 seconds of the last accepted
        /// one are dropped: with events at t=0, t=3 and t=6, only t=0 and t=6 schedule a check.
        /// </summary>
        private static void OnNetworkChanged(object sender, EventArgs e)
        {
            try
            {
                if ((DateTime.Now - _lastNetworkTrigger).TotalSeconds < 5)
                {
                    return;
                }
                _lastNetworkTrigger = DateTime.Now;
                LogHelper.Info("NetworkAddressChanged event received — scheduling domain check.", null, "OnNetworkChanged", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
                // The check runs on the thread pool because it may block on the network and on a
                // 200 ms retry sleep, which would otherwise hold up the NetworkChange event
                // thread.
                Task.Run(() =>
                {
                    CheckDomainWithRediscovery("OnNetworkChanged");
                });
            }
            catch (Exception ex)
            {
                LogHelper.Warn("OnNetworkChanged error: " + ex.Message, null, "OnNetworkChanged", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
            }
        }
        
        /// <summary>
        /// A check is scheduled only when the network becomes available. A loss of availability is
        /// logged but leaves the flag as it is until a later check runs.
        /// </summary>
        private static void OnNetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            try
            {
                LogHelper.Info($"NetworkAvailabilityChanged: IsAvailable={e.IsAvailable} — scheduling domain check.", null, "OnNetworkAvailabilityChanged", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
                if (e.IsAvailable)
                {
                    Task.Run(() =>
                    {
                        CheckDomainWithRediscovery("OnNetworkAvailabilityChanged");
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("OnNetworkAvailabilityChanged error: " + ex.Message, null, "OnNetworkAvailabilityChanged", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
            }
        }
        
        /// <summary>
        /// Runs once in the background at startup. If Netlogon does not reach Running within 15
        /// seconds, WaitForStatus throws a timeout exception, which is logged, and no check is made
        /// from this path. The same happens if the service cannot be queried.
        /// </summary>
        private static void WatchNetlogonStartup()
        {
            Task.Run(delegate
            {
                try
                {
                    using (ServiceController sc = new ServiceController("Netlogon"))
                    {
                        if (sc.Status != ServiceControllerStatus.Running)
                        {
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
                            LogHelper.Info("Netlogon just came online — forcing rediscovery.", null, "WatchNetlogonStartup", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
                            CheckDomainWithRediscovery("NetlogonStart");
                        }
                        else
                        {
                            LogHelper.Info("Netlogon already running — forcing immediate rediscovery.", null, "WatchNetlogonStartup", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
                            CheckDomainWithRediscovery("NetlogonRunning");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("WatchNetlogonStartup exception: " + ex.Message, null, "WatchNetlogonStartup", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
                }
            });
        }
        
        /// <summary>
        /// Shared entry point for the timer, the network events and the Netlogon watch. The state
        /// argument is only a label for the logs, and a missing label becomes "Unknown".
        /// </summary>
        private static void CheckDomainWithRediscovery(object state)
        {
            if (MachineDomainUtilities.LogonAuthority != LogonAuthority.ActiveDirectory)
            {
                SetDomainReachable(true);
                return;
            }
            string source = state as string ?? "Unknown";
            // The exchange returns the old value, so a second caller that arrives while a check is
            // running sees 1 and leaves. Its trigger is dropped, not delayed.
            if (Interlocked.Exchange(ref _isCheckingDomainReachability, 1) == 1)
            {
                return;
            }
            try
            {
                DomainRediscoveryTest(source);
            }
            catch(Exception ex)
            {
                LogHelper.Warn("Exception::" + ex.Message, null, "CheckDomainWithRediscovery", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
            }
            finally
            {
                // Cleared in finally so an exception from the check cannot leave the guard stuck
                // at 1 and block all later checks.
                Interlocked.Exchange(ref _isCheckingDomainReachability, 0);
            }
        }
        
        /// <summary>
        /// Makes two forced attempts, stopping at the first success. The 200 ms pause happens only
        /// between the attempts, so a double failure costs one pause. The flag is written once at
        /// the end, after all attempts.
        /// </summary>
        private static void DomainRediscoveryTest(string source)
        {
            int retryAttempts = 2;
            bool success = false;
            for (int i = 0; i < retryAttempts; i++)
            {
                if (PerformDomainCheck(DS_FORCE_REFRESH, source))
                {
                    success = true;
                    break;
                }
                if (i < retryAttempts - 1)
                {
                    Thread.Sleep(200);
                }
            }
            SetDomainReachable(success);
        }
        
        /// <summary>
        /// Returns true only when DsGetDcName returns 0. Any other code, or any exception, is
        /// logged and yields false. The source argument is used only in log text.
        /// </summary>
        private static bool PerformDomainCheck(int flags, string source = "")
        {
            string domain = MachineDomainUtilities.JoinedDomain;
            IntPtr pDCI = IntPtr.Zero;
            bool success = false;
            try
            {
                // A null computer name and site leave both choices to the API, and the target is
                // the domain that MachineDomainUtilities reports as joined.
                int result = DsGetDcName(null, domain, IntPtr.Zero, null, flags, out pDCI);
                if (result == 0)
                {
                    // The strings are copied into the managed struct here, before the finally
                    // block frees the native buffer.
                    DOMAIN_CONTROLLER_INFO dci = (DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(pDCI, typeof(DOMAIN_CONTROLLER_INFO));
                    LogHelper.Info("Source::" + source + "::[" + domain + "] DC rediscovery: SUCCESS, Domain: " + dci.DomainName + ", DC: " + dci.DomainControllerName + ", Address:" + dci.DomainControllerAddress + " ", null, "PerformDomainCheck", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
                    LastDomainReachabilityResult(new DomainReachability
                    {
                        VerifiedAt = DateTime.Now,
                        DomainControllerName = dci.DomainControllerName,
                        DomainControllerAddress = dci.DomainControllerAddress,
                        DomainName = dci.DomainName,
                        DnsForestName = dci.DnsForestName,
                        Flags = dci.Flags
                    });
                    success = true;
                }
                else
                {
                    // These branches differ only in log level and text: 1722 is logged as a
                    // warning, while 1355 and all other codes are logged as info. Every branch
                    // returns false.
                    switch (result)
                    {
                        case 1355:
                            LogHelper.Info("Source::" + source + "::[" + domain + "] DC rediscovery: No such domain (1355).", null, "PerformDomainCheck", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
                            break;
                        case 1722:
                            LogHelper.Warn("Source::" + source + "::[" + domain + "] DC rediscovery: Netlogon RPC unavailable (1722). Retrying...", null, "PerformDomainCheck", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
                            break;
                        default:
                            LogHelper.Info($"Source::{source}::[{domain}] DC rediscovery: failed with {result}.", null, "PerformDomainCheck", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
                            break;
                    }
                }
            }
            catch (Exception ex2)
            {
                LogHelper.Warn("CheckDomainAvailability exception: " + ex2.Message, null, "PerformDomainCheck", @"F:\jdoe\Source\gk-core\GateKeeper\GateKeeper.Core\LsaLogon\DomainReachabilityUtilties.cs");
            }
            finally
            {
                // pDCI stays IntPtr.Zero when the call returns no buffer, so nothing is freed in
                // that case.
                if (pDCI != IntPtr.Zero)
                {
                    NetApiBufferFree(pDCI);
                }
            }
            return success;
        }
    }
}
