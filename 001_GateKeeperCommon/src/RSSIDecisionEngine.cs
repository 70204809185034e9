/*
 * Turns a stream of RSSI magnitudes into a Lock, Unlock or None decision, plus Visible,
 * ButtonPress and Touching flags. Each sample is smoothed and kept in a 10-value window. The
 * window is histogrammed and compared by chi-squared against two Gaussian curves centred on the
 * near and far values. The log ratio of the two fits, its change since the last sample and the
 * window average then decide. ResetSamples restarts the log-ratio history but keeps the RSSI
 * window.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Timers;

namespace GateKeeper.Common
{
    public class RSSIDecisionEngine : IDecisionEngine
    {
        DecisionType __internalDecision = DecisionType.None;
        /// <summary>
        /// The last DATA_LENGTH (10) filtered readings; the histogram, the average and the Touching
        /// test all read from it.
        /// </summary>
        FixedSizeQueue<double> rssiValues = new FixedSizeQueue<double>(DATA_LENGTH);
        double[] filteredRSSI = new double[4];
        double[] weights = { 0.5, 0.25, 0.15, 0.1 };

        /// <summary>
        /// Integer RSSI magnitudes 20 through 140, one for each distribution slot and histogram
        /// bin.
        /// </summary>
        int[] rssiRange = Enumerable.Range(RMIN, RSSI_RANGE_LENGTH).ToArray();
        double[] nearDistribution = new double[RSSI_RANGE_LENGTH];
        double[] farDistribution = new double[RSSI_RANGE_LENGTH];

        FixedSizeQueue<double> lnValues_ = new FixedSizeQueue<double>(DATA_LENGTH);

        int near;
        int far;
        double sigma;
        const int RMIN = 20;
        const int RMAX = 140;
        const int RSSI_RANGE_LENGTH = 121;
        static int DATA_LENGTH = 10;
        /// <summary>
        /// The counter is static and shared by all engine instances, so every key writes the same
        /// counter. The average is kept per instance.
        /// </summary>
        static int near_far_count = 0;
        double avgRSSI = 0;

        const int FAR_COUNT = 5; //Threshold for determining whether BLE key is far
        const int NEAR_COUNT = -5; //Threshold for determining whether BLE key is near

        /// <summary>
        /// Log-ratio thresholds: at or below -5 the window fits the near curve much better, and at
        /// or above 5 the far curve. The slope constants are compared with the change in log ratio
        /// between consecutive samples.
        /// </summary>
        const double LN_UNLOCK = -5;
        const double LN_LOCK = 5;
        const double SLOPE_LN_UNLOCK = -10;
        const double SLOPE_LN_LOCK = 20;

        double slopeLN = 0;
        Boolean lockSensitivityHigh;

        public RSSIDecisionEngine(int near, int far, double sigma)
        {

            this.Reset(near, far, sigma);
        }

        public event EventHandler<DecisionEngineDecisionChangedEventArgs> DecisionChanged;

        public void OnDecisionChanged(DecisionEngineDecisionChangedEventArgs ea)
        {
            var handler = DecisionChanged;

            // Fire the event handler.
            if (handler != null)
            {
                handler(this, ea);
            }
        }

        public DecisionType Decision
        {
            get
            {
                return __internalDecision;
            }
            protected set
            {
                DecisionType newDecision = value;
                DecisionType oldDecision = __internalDecision;
                __internalDecision = value;

                if (oldDecision != newDecision)
                {
                    OnDecisionChanged(new DecisionEngineDecisionChangedEventArgs(oldDecision, newDecision));
                }
            }
        }

        virtual public void ProcessSample(DecisionEngineSample sample)
        {
            // Taking the absolute value means stronger signals give smaller numbers, so near is a
            // lower value than far.
            rssiDecider(Math.Abs(sample.RSSI));

            DecisionType d = _calculateDecision();
            d |= DecisionType.Visible;

            if (sample.buttonPress == 1) {
                d |= DecisionType.ButtonPress;
            }

            this.Decision = d;
        }

        /// <summary>
        /// Reset empties only the log-ratio history, so _calculateDecision returns None here. The
        /// RSSI window, filter history, average and slope carry over to later samples.
        /// </summary>
        virtual public void ResetSamples()
        {
            Reset(near, far, sigma);
            this.Decision = _calculateDecision();
        }

        public double AvgRSSI
        {
            get
            {
                // Enumerable.Average throws InvalidOperationException before the first sample.
                return rssiValues.Average();
            }
        }

        public double currentLNValue
        {
            get
            {
                // Last throws InvalidOperationException while no log ratio exists, including right
                // after ResetSamples.
                return lnValues_.Last();
            }
        }

        void Reset(int _near, int _far, double sigma)
        {
            lnValues_ = new FixedSizeQueue<double>(DATA_LENGTH);
            GenerateDistribution(_near, _far, sigma);
        }

        public void setLockSensitivityHigh(Boolean _lockSensitivityHigh) {
            lockSensitivityHigh = _lockSensitivityHigh;
        }

        public void ResetDistribution(int _near, int _far, double sigma)
        {
            GenerateDistribution(_near, _far, sigma);
        }

        private void GenerateDistribution(int _near, int _far, double _sigma)
        {
            near = _near;
            far = _far;
            sigma = _sigma;

            // Height factor of the normal density, 1/(sigma*sqrt(2*pi)); sigma 1.5 gives about
            // 0.266 at the centre.
            double nearScale = 1.0 / (double)_sigma / Math.Sqrt(2.0 * Math.PI);

            double farScale = 1.0 / (double)_sigma / Math.Sqrt(2.0 * Math.PI);

            double safeNearSigma = _sigma * _sigma;
            double safeFarSigma = _sigma * _sigma;

            for (int i = 0; i < RSSI_RANGE_LENGTH; i++)
            {
                nearDistribution[i] = nearScale * Math.Exp(-(rssiRange[i] - near) * (rssiRange[i] - near) / 2 / safeNearSigma);
                // Points far from the centre underflow toward 0; the floor keeps each later
                // chi-squared division by this value nonzero.
                if (nearDistribution[i] < double.Epsilon) nearDistribution[i] = double.Epsilon;

                farDistribution[i] = farScale * Math.Exp(-(rssiRange[i] - far) * (rssiRange[i] - far) / 2 / safeFarSigma);
                if (farDistribution[i] < double.Epsilon) farDistribution[i] = double.Epsilon;
            }
        }

        private static void calculateChiSquared(out double nearValue, out double farValue, FixedSizeQueue<double> _rssiValues, int[] _rssiRange, double[] _nearDistribution, double[] _farDistribution)
        {
            int[] rssi_counts = new int[RSSI_RANGE_LENGTH];
            double[] w = new double[RSSI_RANGE_LENGTH];
            double count = 0;


            double[] test = _rssiValues.ToArray();

            // Bin i counts values in (i+20, i+21], so a filtered 66.4 lands in bin 46. Bins 0 and
            // 120, filled below, take values at or beyond the two ends of the range.
            for (int i = 1; i < (RSSI_RANGE_LENGTH - 1); i++)
            {
                for (int j = 0; j < test.Length; j++)
                {
                    if (test[j] <= _rssiRange[i + 1] && test[j] > _rssiRange[i])
                    {
                        rssi_counts[i] = rssi_counts[i] + 1;
                    }
                }
            }

            for (int i = 0; i < test.Length; i++)
            {
                if (test[i] <= _rssiRange[0])
                {
                    rssi_counts[0]++;
                }
                if (test[i] >= _rssiRange[120])
                {
                    rssi_counts[120]++;
                }
            }

            for (int i = 0; i < RSSI_RANGE_LENGTH; i++)
            {
                count += rssi_counts[i];
            }

            for (int i = 0; i < RSSI_RANGE_LENGTH; i++)
            {
                // Normalised histogram: w sums to 1 over the counted values, so it compares
                // directly with the density values.
                w[i] = rssi_counts[i] / count;
            }

            nearValue = 0; farValue = 0;
            for (int i = 0; i < RSSI_RANGE_LENGTH; i++)
            {
                nearValue += ((w[i] - _nearDistribution[i]) * (w[i] - _nearDistribution[i])) / (_nearDistribution[i]);
                farValue += ((w[i] - _farDistribution[i]) * (w[i] - _farDistribution[i])) / (_farDistribution[i]);

            }
        }

        private void calculateLNValues(ref double _slopeLN)
        {
            double nearVal; double farVal;
            calculateChiSquared(out nearVal, out farVal, rssiValues, rssiRange, nearDistribution, farDistribution);
            // Example: a near distance ten times the far one gives 1, leaning far; one tenth of it
            // gives -1, leaning near.
            double ln = Math.Log10(nearVal / farVal);

            if (lnValues_.Count > 0)
            {
                // The slope is the change from the previous log ratio; with an empty history the
                // slope keeps its old value.
                _slopeLN = ln - lnValues_.Last();
            }
            lnValues_.Enqueue(ln);
        }


        private DecisionType _calculateDecision()
        {
            DecisionType d = DecisionType.None;

            if (lnValues_.Count == 0)
            {
                return d;
            }

            // Unlocks on a strong near fit, on an average magnitude below near, or on a sharp drop
            // in the log ratio while it already leans near. Example with near 72: an average of 70
            // unlocks whatever the log ratio is.
            if (lnValues_.Last() <= LN_UNLOCK || avgRSSI < near || (slopeLN < SLOPE_LN_UNLOCK && lnValues_.Last() < 0))
            {
                // Distance is within unlock proximity.
                d = DecisionType.Unlock;

                // Touching means the newest filtered magnitude is below 45.
                if (Math.Abs(rssiValues.Last()) < 45)
                {
                    d |= DecisionType.Touching;
                }
                else
                {
                    d &= ~(DecisionType.Touching);
                }
            }
            else
            {
                // With high sensitivity, Lock needs only the far fit or a far average. Otherwise
                // both are required: with far 80, an average of 82 stays None unless the log ratio
                // is also at least 5.
                if (lockSensitivityHigh)
                {
                    if (lnValues_.Last() >= LN_LOCK || avgRSSI >= far)
                    {
                        // Distance is along the border of the lock distance or crossed the border.
                        d = DecisionType.Lock;
                    }
                }
                else if (!lockSensitivityHigh && lnValues_.Last() >= LN_LOCK && avgRSSI >= far)
                {
                    // Distance is along the border of the lock distance or crossed the border.
                    d = DecisionType.Lock;
                }
                else
                {
                    d = DecisionType.None;
                }
            }

            return d;
        }

        private void rssiDecider(int rssi)
        {
            for (int i = filteredRSSI.Length - 1; i > 0; i--)
            {
                filteredRSSI[i] = filteredRSSI[i - 1];
            }
            // The weighted filter starts only once three earlier outputs are positive; until then
            // the raw reading passes through. Example: reading 70 with earlier outputs 60, 64, 68
            // gives 35 + 15 + 9.6 + 6.8 = 66.4.
            if (filteredRSSI[1] > 0 & filteredRSSI[2] > 0 & filteredRSSI[3] > 0)
            {
                filteredRSSI[0] = rssi * weights[0] + filteredRSSI[1] * weights[1] + filteredRSSI[2] * weights[2] + filteredRSSI[3] * weights[3];
            }
            else
            {
                filteredRSSI[0] = rssi;
            }

            rssiValues.Enqueue(filteredRSSI[0]);
            avgRSSI = rssiValues.Average();

            calculateLNValues(ref slopeLN);

            // Steps the static counter toward NEAR_COUNT or FAR_COUNT by comparing the raw reading
            // with the midpoint of near and far, then clamps it to -5..5. With near 72 and far 80
            // the midpoint is 76.
            if (rssi < (near + far) / 2.0f)
            {
                near_far_count--;
            }
            else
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
        }
    }

}
