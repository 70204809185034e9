/*
 * Tracks one RTLS source's proximity as a bindable Decision and a smoothed RSSI, so bound views
 * see changes through BindableBase notifications. RTLSSimpleEngine decides NEAR or FAR from each
 * raw reading against a configured threshold and keeps an exponential average. RTLSTimeoutEngine
 * adds a one-shot timer that returns the decision to NOT_SEEN when readings stop.
 * RTLSIdentityTimeoutEngine attaches an identity for display.
 */
using GateKeeper.Common;
using GateKeeper.Common.Events;
using Microsoft.Practices.Prism.Mvvm;
using System;

namespace GateKeeper.Common
{
    public abstract class RTLSEngineBase : BindableBase
    {
        public abstract Decision Decision { get; set; }
        public abstract double AverageRSSI { get; set; }
        public abstract void Reset();
        public abstract void Update(double rssi, DateTime time);
        protected RTLSEngineBase()
        {
        }
    }

    public class RTLSIdentityTimeoutEngine : RTLSTimeoutEngine
    {
        RTLSIdentity _identity;
        public RTLSIdentity Identity
        {
            get { return _identity; }
            set { _identity = value; }
        }

        public RTLSIdentityTimeoutEngine(RTLSIdentity id, TimeSpan timeout)
            : base(timeout)
        {
            Identity = id;
        }

        public override string ToString()
        {
            return string.Format("IDE: {0} - {1} - {2}", Identity, AverageRSSI, Decision);
        }
    }

    public class RTLSSimpleEngine : RTLSEngineBase
    {
        private Decision _decision;
        private double _rssi;
        /**
         * Indicates whether the device is 'near' or 'far' (or not yet detected.)
         */
        public override Decision Decision
        {
            get
            {
                return _decision;
            }
            set
            {
                // SetProperty stores the value and raises PropertyChanged only when it differs
                // from the current one.
                SetProperty(ref _decision, value);
            }
        }

        public override double AverageRSSI
        {
            get
            {
                return _rssi;
            }
            set
            {
                SetProperty(ref _rssi, value);
            }
        }

        public override void Reset()
        {
            this.Initialize();
        }

        /// <summary>
        /// Only Decision is reset; AverageRSSI keeps its last value across resets.
        /// </summary>
        private void Initialize()
        {
            Decision = Decision.NOT_SEEN;
        }

        public RTLSSimpleEngine()
        {
            this.Initialize();
        }

        public override void Update(double rssi, DateTime time)
        {
            // RTLSResponsivity is the weight given to the new reading. Example: responsivity 0.25,
            // average 60 and reading 80 give 60*0.75 + 80*0.25 = 65. The average starts at 0, so
            // early averages are pulled toward 0.
            double prevWeight = 1.0 - Properties.Settings.Default.RTLSResponsivity;
            double newWeight = Properties.Settings.Default.RTLSResponsivity;

            // The decision follows the raw reading, not the average.
            if (rssi < Properties.Settings.Default.RTLSThreshold)
            {
                Decision = Decision.NEAR;
            }
            else
            {
                Decision = Decision.FAR;
            }

            this.AverageRSSI = this.AverageRSSI * prevWeight + rssi * newWeight;
        }

        public override string ToString()
        {
            return string.Format("SDE: {0} - {1}", Decision, AverageRSSI);
        }
    }

    public class RTLSTimeoutEngine : RTLSSimpleEngine
    {
        private TimeSpan _timeout;
        private System.Timers.Timer _timeoutTimer;

        public RTLSTimeoutEngine(TimeSpan timeout)
        {
            _timeout = timeout;
            _timeoutTimer = new System.Timers.Timer();
            // One-shot timer: each Update stops and restarts it, so it elapses only after a full
            // timeout with no reading.
            _timeoutTimer.AutoReset = false;
            _timeoutTimer.Interval = _timeout.TotalMilliseconds;
            _timeoutTimer.Elapsed += timerTimeout;
        }

        public override void Reset()
        {
            base.Reset();
            _timeoutTimer.Stop();
        }

        public override void Update(double rssi, DateTime time)
        {
            base.Update(rssi, time);

            _timeoutTimer.Stop();
            _timeoutTimer.Start();
        }

        /// <summary>
        /// Runs on a timer thread, so the NOT_SEEN change and its PropertyChanged notification come
        /// from that thread.
        /// </summary>
        private void timerTimeout(object sender, System.Timers.ElapsedEventArgs e)
        {
            Reset();
        }
    }
}
