/*
 * Adds a receive timeout to RSSIDecisionEngine: each processed sample restarts a one-shot timer,
 * and if it elapses before the next sample the decision becomes Lock. LastSeen holds the time of
 * the latest sample and returns to DateTime's zero tick on reset.
 */
using System;
using System.Timers;

namespace GateKeeper.Common
{
    public class TimeoutRSSIDecisionEngine : RSSIDecisionEngine
    {

        private TimeSpan _timeout;
        private Timer _timeoutTimer;
        public DateTime LastSeen { get; set; }
        public Boolean Clicked { get; set; }
        private int _lockDistance;

        public int LockDistance {
            get
            {
                return _lockDistance;
            }
            set
            {
                _lockDistance = value;
                // Centres the curves 4 either side, so 76 gives near 72 and far 80.
                ResetDistribution(_lockDistance - 4, _lockDistance + 4, 1.5);
            }
        }

        public TimeSpan Timeout {
            get
            {
                return _timeout;
            }
            set
            {
                _timeout = value;
                _timeoutTimer.Interval = value.TotalMilliseconds;
            }
        }

        public TimeoutRSSIDecisionEngine(TimeSpan timeout, int near, int far, double sigma) : base(near, far, sigma)
        {
            this.LastSeen = new DateTime(0);
            _timeout = timeout;
            _timeoutTimer = new Timer();
            _timeoutTimer.AutoReset = false;
            _timeoutTimer.Interval = _timeout.TotalMilliseconds;
            _timeoutTimer.Elapsed += timerTimeout;
        }

        private void timerTimeout(object sender, ElapsedEventArgs e)
        {
            // Runs on a timer thread, so DecisionChanged handlers receive this Lock there rather
            // than on ProcessSample's caller.
            this.Decision = DecisionType.Lock;
        }

        override public void ProcessSample(DecisionEngineSample sample)
        {
            base.ProcessSample(sample);
            // Restarted after the base call. Nothing starts the timer until the first sample, so
            // an engine that never receives one never times out.
            _timeoutTimer.Stop();
            _timeoutTimer.Start();
            this.LastSeen = sample.TimeReceived;
        }

        override public void ResetSamples()
        {
            base.ResetSamples();
            _timeoutTimer.Stop();
            this.LastSeen = new DateTime(0);
        }
    }
}
