using System;
using System.Reflection;
using GateKeeper.BLE;
using GateKeeper.BLE.TI;
using GateKeeper.BLE.Win10;
using GateKeeper.Common;
using GateKeeper.DRAROTIX;
using Microsoft.Win32;

namespace GateKeeper.Retail.Service
{
    /// <summary>
    /// What the service keeps: its settings, statistics, the credential provider's pipe and the
    /// Bluetooth adapters (the TI dongle, and Windows 10's own radio where there is one). BT is the
    /// one in use.
    /// </summary>
    class State
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Settings Settings { get; private set; }
        public Statistics Stats { get; private set; }
        public CredentialProvider CP { get; private set; }
        public IBTAdapter TIBT { get; private set; }
        public IBTAdapter Win10BT { get; private set; }
        public IBTAdapter BT { get; set; }

        public State()
        {
            Settings = Settings.Load();
            Stats = new Statistics();
            CP = new CredentialProvider();
            CP.Error += (s, e) => log.Error("CredentialProvider error", e);
            TIBT = new TIAdapter();
            if (IsWindows10())
                Win10BT = new Win10Adapter();
            BT = TIBT;
        }

        private static bool IsWindows10()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT &&
                Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", 0) is int major && major >= 10;
        }
    }
}
