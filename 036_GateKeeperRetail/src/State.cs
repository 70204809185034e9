/*
 * Holds the objects the app shares: the UI dispatcher, settings loaded from disk, BT, CP, the
 * current device and the decision engine. The constructor wires error and dongle events to the
 * log, and Dispose releases BT and CP.
 */
using System;
using System.Reflection;
using System.Windows.Threading;
using log4net;
using GateKeeper.BLE;
using GateKeeper.DRAROTIX;
using GateKeeper.Common;

namespace GateKeeper.Retail
{
    class State : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Dispatcher Dispatch { get; private set; }
        public Settings Settings { get; private set; }
        public BTAdapter BT { get; private set; }
        public CredentialProvider CP { get; private set; }
        public BTDevice Device { get; set; }
        public Common.DecisionEngine Engine { get; set; }
        /// <summary>
        /// True once an address is saved in settings; a fresh Settings object has none.
        /// </summary>
        public bool IsKeyRegistered { get { return Settings.Address != null; } }
        public bool IsDeviceConnected { get { return Device != null && Device.IsConnected; } }

        public State(Dispatcher dispatcher)
        {
            Dispatch = dispatcher;
            // Load returns default settings when no settings file exists yet.
            Settings = Settings.Load();

            BT = new BTAdapter();
            CP = new CredentialProvider();
            Device = null;
            Engine = new Common.DecisionEngine();
            Engine.Reset(30, 100, 65, 74, 1.5);
            // Uses the saved LockDistance, which is 2 when no settings file exists.
            Engine.rssiDecision.ResetDistributionPreset(Settings.LockDistance);

            BT.Error += (s, e) => log.Error("BTAdapter error", e);
            CP.Error += (s, e) => log.Error("CredentialProvider error", e);
            BT.DongleConnected += (a, e) => { log.Info("Dongle connected"); };
            BT.DongleDisconnected += (a, e) => { log.Info("Dongle disconnected"); };
        }

        public void Dispose()
        {
            BT.Dispose();
            CP.Dispose();
        }
    }
}
