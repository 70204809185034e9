/*
 * Turns a stream of signal-strength (RSSI) readings and a stream of acceleration readings into
 * lock and unlock decisions. Each Decider call passes one reading of each to its sub-engine. The
 * RSSI engine smooths its readings and compares their histogram against two Gaussian curves
 * centred on the near and far thresholds, then proposes Unlock, Lock, AwaitingLock or None. The
 * accel engine averages recent readings into Steady or Moving. A proposed Lock takes effect at
 * once while moving; while steady it becomes AwaitingLock and starts a timer that sets Lock when
 * it elapses. Reset must run before the first Decider call, because the buffers and curves are
 * created there.
 */
using System;
using System.Linq;
using System.Timers;

namespace GateKeeper.Common
{
    /// <summary>
    /// Several names share each of the two values, so a test such as activity == MotionType.Steady
    /// also matches NoMotion, Still and STILL.
    /// </summary>
    public enum MotionType
    {
        Steady=0,
        Moving,
        NoMotion = Steady,
        Motion = Moving,
        // The retail line's names (036, 038).
        Still = Steady,
        STILL = Steady,
        MOVING = Moving,
        
    }
    public class DecisionEngine
    {
        public RSSIDecisionEngine rssiDecision = new RSSIDecisionEngine();
        public AccelDecisionEngine accelDecision = new AccelDecisionEngine();
        public DecisionType Decision { get; set; }
        public MotionType Motion { get; set; }

        /// <summary>
        /// The timer's interval is computed from this value once, when each DecisionEngine is
        /// constructed; changing it later alters only the number passed to TimerStarted, not the
        /// actual wait.
        /// </summary>
        public static int TIMEOUT = 5;//seconds to wait with active device before locking

        //timer.enabled flags if it's running
        private System.Timers.Timer aTimer = new System.Timers.Timer(TIMEOUT * 1000);

        /// <summary>
        /// Raised with the timeout in seconds each time Decider arms the timer; it is not raised
        /// again while the timer is already running.
        /// </summary>
        public event EventHandler<int> TimerStarted;

        /// <summary>
        /// Forces Decision to Lock and disarms the timer, so it fires once per arming.
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so Decision can change
        /// between Decider calls.
        /// </summary>
        public void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            Decision = DecisionType.Lock;
            aTimer.Enabled = false;
        }

        /// <summary>
        /// Must run before Decider, since it creates both engines' buffers and the RSSI curves. The
        /// static counters inside RSSIDecisionEngine are not cleared here.
        /// </summary>
        public void Reset(int rmin, int rmax, int R1, int R2, double _sigma)
        {
            rssiDecision.Reset(rmin, rmax, R1, R2, _sigma);
            accelDecision.Reset();
            aTimer.Elapsed += OnTimedEvent;
        }

        /// <summary>
        /// Returns the combined decision and also stores it in Decision, so the next call sees the
        /// previous result. Motion is refreshed from the accel engine on every call.
        /// </summary>
        public DecisionType Decider(int rssi, int accel)
        {
            MotionType activity = accelDecision.accelDecider(accel);
            DecisionType rssidec = rssiDecision.rssiDecider(rssi);
            Motion = activity;
            // The Decision != Lock test stops an already final Lock from dropping back to
            // AwaitingLock; in that case the else branch simply re-applies the RSSI result.
            if (rssidec == DecisionType.Lock && Decision != DecisionType.Lock)
            {
                // A steady device defers the lock. With TIMEOUT 5, the first such call raises
                // TimerStarted(5) and arms the timer. Later calls that keep proposing Lock while
                // steady leave it running, and after 5 s OnTimedEvent sets Lock.
                if (activity == MotionType.Steady)
                {
                    if (!aTimer.Enabled)
                    {
                        if (TimerStarted != null)
                        {
                            TimerStarted(this, TIMEOUT);
                        }
                        aTimer.Enabled = true;
                    }
                    Decision = DecisionType.AwaitingLock;//await timeout	
                }
                else
                {
                    // A moving device locks immediately and cancels any pending timeout.
                    Decision = DecisionType.Lock;
                    aTimer.Enabled = false;
                }
            }
            else
            {
                // Every other case replaces Decision with the RSSI result and cancels a pending
                // timeout, so the next wait starts again from zero.
                Decision = rssidec;
                aTimer.Enabled = false;
            }
            return Decision;
        }

        /// <summary>
        /// Fixed-size ring. Each write advances pos before storing, so the first value goes to slot
        /// 1 and slot 0 is written last. IsValid is true only right after slot 0 is written, that
        /// is after every Values.Length-th add, and turns false again on the next add.
        /// </summary>
        private class CircularBuffer
        {
            public double[] Values { get; set; }
            int pos = 0;
            public bool IsValid { get; private set; }

            public CircularBuffer(int cnt)
            {
                Values = new double[cnt];
                IsValid = false;
            }

            /// <summary>
            /// Stores a weighted blend instead of the raw value: 0.3 of the new value plus 0.35,
            /// 0.23 and 0.12 of the three previously written slots. The weights sum to 1.0, so a
            /// constant input settles to that constant. Starting from zeros, the first results are
            /// low: 70 into an empty buffer stores 21, and the next 70 stores 21 + 7.35 = 28.35.
            /// </summary>
            public void AddandFilter(double value)
            {
                IsValid = false;
                pos = (pos + 1) % Values.Length;
                double inval = 0.3;
                double[] weights = { 0.35, 0.23, 0.12 };
                // The branches pick the three preceding slots with wrap-around to the end of the
                // array; the last branch needs at least three slots.
                if (pos > 2)
                {
                    Values[pos] = value * inval + Values[pos - 1] * weights[0] + Values[pos - 2] * weights[1] + Values[pos - 3] * weights[2];
                }
                else if (pos > 1)
                {
                    Values[pos] = value * inval + Values[pos - 1] * weights[0] + Values[pos - 2] * weights[1] + Values[Values.Length- 1] * weights[2];
                }
                else if (pos > 0)
                {
                    Values[pos] = value * inval + Values[pos - 1] * weights[0] + Values[Values.Length - 1] * weights[1] + Values[Values.Length - 2] * weights[2];

                }
                else
                {
		            Values[pos] = value * inval + Values[Values.Length - 1] * weights[0] + Values[Values.Length - 2] * weights[1] + Values[Values.Length - 3] * weights[2];
	            }
                if (pos == 0)
                {
                    IsValid = true;
                }
            }

            /// <summary>
            /// Stores the value unfiltered; the accel engine uses this path.
            /// </summary>
            public void Add(double value)
            {
                IsValid = false;
                pos = (pos + 1) % Values.Length;
                Values[pos] = value;
                if (pos == 0)
                {
                    IsValid = true;
                }
            }
        }

        /// <summary>
        /// Larger readings count as farther: near is the lower threshold and far the higher one.
        /// </summary>
        public class RSSIDecisionEngine
        {
            public DecisionType RSSIDecision { get; set; }
            public double AverageRSSI { get { return avgRSSI; } }
            public int Near
            {
                get { return near; }
            }
            public int Far
            {
                get { return far; }
            }
            private CircularBuffer distribution;
            private readonly int NEAR = 0;
            private readonly int FAR = 1;

            /// <summary>
            /// Centres used by ResetDistributionPreset; each yields a near/far pair
            /// RSSI_PRESETS_DIAMETER apart.
            /// </summary>
            public int[] RSSI_PRESETS = { 66, 71, 74, 76, 78, 81, 83, 85 }; 
            private int RSSI_PRESETS_DIAMETER = 8;
            private int[] rssiRange;
            private double[] nearDistribution;
            private double[] farDistribution;
            private int rssiRangeLength;
            private static int DATA_LENGTH = 10;
            private int rssiDataLength = DATA_LENGTH;
            
            
            
            private int near;
            private int far;
            private double sigma;


            /// <summary>
            /// avgRSSI, near_far_count and recentlyUnlocked are static, so all instances share them
            /// and Reset does not clear them.
            /// </summary>
            private static double avgRSSI;

            private double[] lnValues;
            

            // LN values counters
            private const int FAR_COUNT = 5;
            /// <summary>
            /// near_far_count moves by one per reading and is clamped to [NEAR_COUNT, FAR_COUNT]; a
            /// Lock needs it at FAR_COUNT.
            /// </summary>
            private const int NEAR_COUNT = -5;
            private static int near_far_count = 0;

            // Number of counters for actual unlocks so we don't
            // lock after being Far->Near->Far->Near->Far->Near->...
            private static int recentlyUnlocked = RECENTLY_UNLOCKED_MAX;
            /// <summary>
            /// The countdown starts at this value, so no Lock is possible before the 20th reading
            /// after startup.
            /// </summary>
            private const int RECENTLY_UNLOCKED_MAX = 20;

            // Limits with which we allow the loc/unlocking
            private const double LN_UNLOCK = -10.0;
            /// <summary>
            /// A newest log ratio at or below LN_UNLOCK can unlock and one at or above LN_LOCK can
            /// lock; anything between them yields None.
            /// </summary>
            private const double LN_LOCK = 10.0;
            private const double SLOPE_RSSI_UNLOCK = -10.0;

            private double[] chiSquared = new double[2];
            private double slopeRSSI;
            private const double SLOPE_LN_UNLOCK = -10.0;
            private const double SLOPE_LN_LOCK = 20.0;
            private double slopeLN;

            public int Preset { get; private set; }

            /// <summary>
            /// The range is inclusive: rmin 60 and rmax 90 give 31 integer bins. R1 and R2 become
            /// near and far.
            /// </summary>
            public void Reset(int rmin, int rmax, int R1, int R2, double _sigma)
            {
                distribution = new CircularBuffer(DATA_LENGTH);
                rssiRangeLength = rmax - rmin + 1;

                rssiRange = new int[rssiRangeLength];
                nearDistribution = new double[rssiRangeLength];
                farDistribution = new double[rssiRangeLength];
                lnValues = new double[DATA_LENGTH];

                for (int i = 0; i < rssiRangeLength; ++i)
                {
                    rssiRange[i] = rmin + i;
                }

                GenerateDistribution(R1, R2, _sigma);
            }

            /// <summary>
            /// index must be 0 to 7, or the array access throws. For example, index 2 gives centre
            /// 74, near 70, far 78, with sigma fixed at 1.5. Reset must come first, because it
            /// creates the bin arrays.
            /// </summary>
            public void ResetDistributionPreset(int index)
            {
                Preset = index;                
                int R1 = RSSI_PRESETS[index] - RSSI_PRESETS_DIAMETER / 2;
                int R2 = RSSI_PRESETS[index] + RSSI_PRESETS_DIAMETER / 2;
                double sigma = 1.5;
                ResetDistribution(R1, R2, sigma);
            }

            public void ResetDistribution(int R1, int R2, double _sigma)
            {
                GenerateDistribution(R1, R2, _sigma);
            }

            /// <summary>
            /// Builds two normal density curves with the same sigma, centred on near and far and
            /// sampled at each integer of the range. Values are floored at 1e-64 so the chi-squared
            /// terms, which divide by them, stay finite.
            /// </summary>
            public void GenerateDistribution(int R1, int R2, double _sigma)
            {
                near = R1;
                far = R2;
                sigma = _sigma;

                double normalization1 = (1d / sigma / Math.Sqrt(2 * Math.PI));
                double normalization2 = (1d / sigma / Math.Sqrt(2 * Math.PI));

                double sigma1SQR = sigma * sigma;
                double sigma2SQR = sigma * sigma;


                for (int i = 0; i < rssiRangeLength; ++i)
                {
                    nearDistribution[i] = normalization1 * Math.Exp(-( rssiRange[i]- near) * ( rssiRange[i] - near) / (2.0) / (sigma1SQR));
                    if (nearDistribution[i] < 1e-64)
                    {
                        nearDistribution[i] = 1e-64;
                    }
                    farDistribution[i] = normalization2 * Math.Exp(-( rssiRange[i] - far) * ( rssiRange[i] - far) / (2.0) / (sigma2SQR));
                    if (farDistribution[i] < 1e-64)
                    {
                        farDistribution[i] = 1e-64;
                    }
                }
            }

            /// <summary>
            /// Histograms the ten smoothed buffer values, turns the counts into fractions and sums
            /// (observed - expected)^2 / expected against each curve. chiSquared[NEAR] is small
            /// when the readings sit near R1, and chiSquared[FAR] is small when they sit near R2.
            /// </summary>
            private void calculateChiSquared()
            {

                int[] n = new int[rssiRangeLength];
                double[] nDash = new double[rssiRangeLength];
                double sum = 0;

                // Before the buffer fills, its leftover zeros count toward bin 0 whenever rmin is
                // positive.
                double[] rssiValues = distribution.Values;

                // Bin i covers the half-open range (rssiRange[i], rssiRange[i+1]]. The loop below
                // adds the values outside the range to the end bins.
                for (int i = 0; i < rssiRangeLength - 1; ++i)
                {
                    for (int j = 0; j < rssiDataLength; ++j)
                    {
                        if (rssiValues[j] <= rssiRange[i + 1] && rssiValues[j] > rssiRange[i])
                        {
                            n[i]++;
                        }
                    }
                }

                // RSSI out of range
                for (int i = 0; i < rssiDataLength; ++i)
                {
                    if (rssiValues[i] <= rssiRange[0])
                    {
                        n[0]++;
                    }
                    if (rssiValues[i] > rssiRange[rssiRangeLength - 1])
                    {
                        n[rssiRangeLength - 1]++;
                    }
                }


                for (int i = 0; i < rssiRangeLength; ++i)
                {
                    sum += n[i];
                }

                for (int i = 0; i < rssiRangeLength; ++i)
                {
                    // Every buffered value lands in at least one bin, so the sum is never zero. A
                    // value at or below the lowest edge, or beyond the highest, counts in an end bin.
                    nDash[i] = n[i] / sum;
                }

                chiSquared[0] = 0;
                chiSquared[1] = 0;

                for (int i = 0; i < rssiRangeLength; ++i)
                {
                    chiSquared[0] += (nDash[i] - nearDistribution[i]) * (nDash[i] - nearDistribution[i]) / nearDistribution[i];
                    chiSquared[1] += (nDash[i] - farDistribution[i]) * (nDash[i] - farDistribution[i]) / farDistribution[i];
                }

            }



            /// <summary>
            /// Called once per reading by rssiDecider. The order matters: the buffer must take the
            /// reading before the average and chi-squared values are recomputed.
            /// </summary>
            public void calculateLNValues(int rssi)
            {
                distribution.AddandFilter(rssi);
                avgRSSI = distribution.Values.Average();

                calculateChiSquared();
                // Negative when the readings fit the near curve better and positive when they fit
                // the far curve better; a value of 10 means chiSquared[NEAR] is 1e10 times
                // chiSquared[FAR].
                double lnValue = Math.Log10(chiSquared[NEAR] / chiSquared[FAR]);
                // Shifts the window left, so lnValues[last] is the newest ratio and lnValues[0]
                // the one from ten readings ago; slopeLN spans that window.
                for (int i = 0; i < rssiDataLength - 1; ++i)
                {
                    lnValues[i] = lnValues[i + 1];
                }
                lnValues[rssiDataLength - 1] = lnValue;

                // Uses the raw reading, not the smoothed one. With near 70 and far 78 the midpoint
                // is 74, so 73 counts down and 74 counts up. Starting from -5, it takes ten
                // consecutive far readings to reach FAR_COUNT.
                if (rssi < (near + far) / 2.0)   // Less and Near
                {
                    near_far_count--;
                }
                else                                    // More and Far
                {
                    near_far_count++;
                }

                if (near_far_count > FAR_COUNT)
                {
                    near_far_count = FAR_COUNT;
                }

                if (near_far_count < NEAR_COUNT)
                {
                    near_far_count = NEAR_COUNT;
                }

                recentlyUnlocked--;
                if (recentlyUnlocked < 0)
                {
                    recentlyUnlocked = 0;
                }

                slopeRSSI = distribution.Values.ElementAt(distribution.Values.Length - 1) - distribution.Values[0];
		        slopeLN = lnValues[rssiDataLength - 1] - lnValues[0];
            }

            public DecisionType rssiDecider(int rssi)
            {
                RSSIDecision = DecisionType.None;

                calculateLNValues(rssi);

                // Unlocks if the newest ratio is at most -10, if the buffer average is below near,
                // or if the ratio fell by more than 10 across the window while negative. Early on,
                // the zero-filled buffer keeps the average low: one reading of 70 leaves an
                // average of 2.1, below every preset near value.
                if (lnValues[rssiDataLength - 1] <= LN_UNLOCK ||
                    avgRSSI < near ||
                    (slopeLN < SLOPE_LN_UNLOCK && lnValues[rssiDataLength - 1] < 0))
                {
                    // When Native.IsLocked() returns true, unlocking restarts the countdown, which
                    // blocks Lock for the next 20 readings.
                    if (Native.IsLocked())
                    {
                        recentlyUnlocked = RECENTLY_UNLOCKED_MAX;
                    }
                    RSSIDecision = DecisionType.Unlock;
                }
                else if ((lnValues[rssiDataLength - 1] > LN_UNLOCK && lnValues[rssiDataLength - 1] < LN_LOCK))
                {
                    RSSIDecision = DecisionType.None;
                }
                else if (lnValues[rssiDataLength - 1] >= LN_LOCK && avgRSSI >= far - RSSI_PRESETS_DIAMETER / 2)
                {
                    // Both guards must hold: the raw readings must have stayed on the far side
                    // long enough to saturate the counter, and the post-unlock countdown must have
                    // run out. Otherwise the engine only signals AwaitingLock.
                    if (near_far_count >= FAR_COUNT && recentlyUnlocked == 0)
                    {
                        RSSIDecision = DecisionType.Lock;
                    }
                    else
                    {
                        RSSIDecision = DecisionType.AwaitingLock;
                    }
                }

                return RSSIDecision;
            }
        }

        /// <summary>
        /// Averages raw readings over a 20-slot ring, including the zeros left before it fills.
        /// </summary>
        public class AccelDecisionEngine
        {
            private CircularBuffer distribution;

            public DecisionType accelDecision { get; set; }
            public double avgAccel;
            public double AverageAccel { get { return avgAccel; } }
            private static int ACCEL_DATA_LENGTH = 20;
            private static double MAX_ACCEL = 0.5;

            public void calculateAccelValues(int accel)
            {
                distribution.Add(accel);
                avgAccel = distribution.Values.Average();
            }                
            public MotionType accelDecider(int accel)
            {
	            accelDecision = DecisionType.None;
                calculateAccelValues(accel);
	            // For example, nineteen zeros and one reading of 10 average 0.5, which is still
	            // Steady; a reading of 11 gives 0.55 and Moving.
	            if(avgAccel <= MAX_ACCEL)
	            {                
		            return MotionType.Steady;
	            }
	            return MotionType.Moving;
            }
            /// <summary>
            /// Must run before accelDecider; each call discards the history.
            /// </summary>
            public void Reset()
            {
                distribution = new CircularBuffer(ACCEL_DATA_LENGTH);
            }
        }

        
    }
}
