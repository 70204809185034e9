using GateKeeper.Common;
using System;
using System.Linq;

namespace GateKeeper.Retail
{        
    /// <summary>
    /// This is the decision engine class while calculates the best possible decision based on rssi value provided to it.
    /// This algorithm returns the decision as 'NearAndStill' if it is close to gatekeeper and staying fixed, 'NearAndMoving' if it is close to gatekeeper but moving,
    /// 'Undecided' if it cannot tell, and 'Far' if it is not near gatekeeper.
    /// 
    /// The decision is based on 'Chi Square Distribution'
    /// </summary>
    class DecisionEngine
    {
        /// <summary>
        /// This is simple circular buffer
        /// </summary>
        private class CircularBuffer
        {
            int pos;

            public bool IsValid { get; private set; }

            public double[] Values { get; set; }

            public CircularBuffer(int cnt)
            {
                Values = new double[cnt];
                IsValid = false;
            }

            public void Add(double value)
            {
                IsValid = false;
                // pos is moved before the write, so the first value goes to slot 1 and slot 0 is
                // filled last, at which point every slot has been written once.
                pos = (pos + 1) % Values.Length;

                //Give EWMA to weight the older values less
                double lambda = 0.3;
                double[] wi = { 0.35, 0.23, 0.12 };

                if (pos > 2)
                {
                    // The new value is 0.3 of the raw reading plus 0.35, 0.23 and 0.12 of the
                    // three previous smoothed slots, so the weights sum to 1.0. With a steady
                    // reading of 70 the slot stays 70.
                    Values[pos] = (value) * lambda + (Values[pos - 1] * wi[0] + Values[pos - 2] * wi[1] + Values[pos - 3] * wi[2]);
                }
                else if (pos > 1)
                {
                    // The third previous slot wraps to the end of the array. The wrapped branches
                    // need at least three slots, or a negative index is read.
                    Values[pos] = (value) * lambda + (Values[pos - 1] * wi[0] + Values[pos - 2] * wi[1] + Values[Values.Length - 1] * wi[2]);
                }
                else if (pos > 0)
                {
                    Values[pos] = (value) * lambda + (Values[pos - 1] * wi[0] + Values[Values.Length - 1] * wi[1] + Values[Values.Length - 2] * wi[2]);
                }
                else
                {
                    Values[pos] = (value) * lambda + (Values[Values.Length - 1] * wi[0] + Values[Values.Length - 2] * wi[1] + Values[Values.Length - 3] * wi[2]);
                }

                // IsValid is true only right after a full lap ends on slot 0. The next Add sets it
                // back to false.
                if (pos == 0)
                {
                    IsValid = true;
                }
            }
        }

        /// <summary>
        /// get/set the decision type.
        /// </summary>
        public DecisionType Decision { get; set; }
        
        /// <summary>
        /// this is the circular buffer
        /// </summary>
        CircularBuffer distribution;

        //Decision Engine Preset for diff RSSI
        private int[] RSSI_PRESETS = { 64, 69, 72, 74, 76, 78, 80, 82 };
        private int RSSI_PRESETS_DIAMETER = 8;

        //arrays to hold the distributions
        private int[] rssiRange;
        private double[] nearDistribution;
        private double[] farDistribution;

        //size of the rssiValues array
        private int rssiRangeLength;
        
        //center of the near distribution
        private int near;
        
        //center of the far distribution
        private int far;

        //indices of the near and far results in the chi square array
        private readonly int NEAR = 0;
        private readonly int FAR = 1;

        //chi square results for near and far
        private double[] chiSquared = new double[2];
        
        /// <summary>
        /// Static, so every engine instance shares this count and recentlyUnlocked, and they are
        /// not reset by Reset.
        /// </summary>
        private static int near_far_count = 0;
        private static int recentlyUnlocked = 20;

        //standard deviation used in chi square calculation
        private double sigma;

        //expected number of rssi values to be entered into circular buffer
        private int rssiDataLength;

        /// <summary>
        /// this is the rssi average
        /// </summary>
        private static double avgRSSI;

        //difference between the newest and oldest smoothed rssi values
        private double slopeRSSI;

        //difference between the newest and oldest chi square results
        private double slopeLN;

        //thresholds used to take the decision
        private const double LN_UNLOCK = -10.0d;
        private const double LN_LOCK = 10.0d;
        private const double SLOPE_RSSI_UNLOCK = -10.0d;
        private const double SLOPE_LN_UNLOCK = -10.0d;
        private const double SLOPE_LN_LOCK = 20.0d;

        private const int NEAR_COUNT = -5;
        private const int FAR_COUNT = 5;
        private const int RECENTLY_UNLOCKED_MAX = 20;

        /// <summary>
        /// average rssi
        /// </summary>
        public double AverageRSSI
        {
            get
            {
                return avgRSSI;
            }
        }

        /// <summary>
        /// get the near boundary.
        /// </summary>
        public int Near
        {
            get
            {
                return near;
            }
        }

        /// <summary>
        /// get the far boundary.
        /// </summary>
        public int Far
        {
            get
            {
                return far;
            }
        }

        /// <summary>
        /// selected preset for RSSI distribution
        /// </summary>
        public int Preset { get; private set; }

        //log of running chi square calculations
        private double[] lnValues;

        /// <summary>
        /// Reset the decision engine.
        /// </summary>
        /// <param name="rmin">minimum rssi value</param>
        /// <param name="rmax">maximum rssi value</param>
        /// <param name="R1">the receiver sensitivity</param>
        /// <param name="R2">rssi value indicating that the beacon is far.</param>
        public void Reset(int rmin, int rmax, int R1, int R2, double _sigma, int dataLength)
        {
            // The buffer is rebuilt and starts at zeros, so the first averages and slopes are
            // pulled toward zero until the buffer has filled.
            distribution = new CircularBuffer(dataLength);
            rssiDataLength = dataLength;

            // Set the range of rssi.
            rssiRangeLength = rmax - rmin + 1;
            // The range is inclusive, so rmin 60 and rmax 90 give 31 bins. GenerateDistribution
            // fills arrays of this length, so Reset must run before any preset or distribution
            // call.
            rssiRange = new int[rssiRangeLength];
            nearDistribution = new double[rssiRangeLength];
            farDistribution = new double[rssiRangeLength];

            lnValues = new double[dataLength];            

            for (int i = 0; i < rssiRangeLength; i++)
            {
                rssiRange[i] = rmin + i;
            }

            GenerateDistribution(R1, R2, _sigma);
        }

        // Set the distributions to a preset. Pass in the index of the preset to use.
        public void ResetDistributionPreset(int index)
        {
            Preset = index;
            // This centres a window of diameter 8 on the preset. Preset index 2 (72) gives R1 68
            // and R2 76. The index must be between 0 and 7.
            int R1 = RSSI_PRESETS[index] - RSSI_PRESETS_DIAMETER / 2;
            int R2 = RSSI_PRESETS[index] + RSSI_PRESETS_DIAMETER / 2;
            double _sigma = 1.5;
            ResetDistribution(R1, R2, _sigma);
        }

        public void ResetDistribution(int R1, int R2, double _sigma)
        {
            GenerateDistribution(R1, R2, _sigma);
        }

        // Generate the distributions based on expected rssi boundaries R1 and R2;
        public void GenerateDistribution(int R1, int R2, double _sigma)
        {
            near = R1;
            far = R2;
            sigma = _sigma;

            //coefficients of the distribution functions
            double Cnear = 1 / (sigma) / Math.Sqrt(2 * Math.PI);
            double Cfar = 1 / (sigma) / Math.Sqrt(2 * Math.PI);
            double DNE = sigma * sigma;
            double DF = sigma * sigma;

            //create our distribution (adjust our distributions here)
            for (int i = 0; i < rssiRangeLength; i++)
            {
                // This is a normal density. With sigma 1.5 the peak is about 0.266, and both
                // curves share the same width and height.
                nearDistribution[i] = Cnear * Math.Exp(-(rssiRange[i] - near) * (rssiRange[i] - near) / 2 / DNE);
                // The floor keeps each bin non-zero, because the chi-square step divides by these
                // values.
                if (nearDistribution[i] < 1e-64)
                {
                    nearDistribution[i] = 1e-64;
                }

                farDistribution[i] = Cfar * Math.Exp(-(rssiRange[i] - far) * (rssiRange[i] - far) / 2 / DF);
                if (farDistribution[i] < 1e-64)
                {
                    farDistribution[i] = 1e-64;
                }
            }
        }

        //perform a chi-squared test on our circular buffer
        private void calculateChiSquared()
        {
            //observed frequencies
            int[] counts = new int[rssiRangeLength];

            //expected or probability of each rssi value
            double[] expectedFrequencies = new double[rssiRangeLength];

            //total number of our observations
            double N = 0;

            //simplify w/ a reference
            double[] vals = distribution.Values;

            //count how many observations fall within parameter
            for (int a = 1; a < rssiRangeLength - 1; a++)
            {
                // Interior bin a counts values in (rssiRange[a], rssiRange[a+1]]. Values exactly
                // at rssiRange[1] fall in no bin, and values at or below rssiRange[0] are counted
                // separately.
                for (int b = 0; b < rssiDataLength; b++)
                {
                    if ((vals[b] <= rssiRange[a + 1]) && (vals[b] > rssiRange[a]))
                    {
                        counts[a] = counts[a] + 1;
                    }
                }
            }

            //lower bound
            for (int b = 0; b < rssiDataLength; b++)
            {
                if (vals[b] <= rssiRange[0])
                {
                    counts[0]++;
                }
            }

            //upper bound
            for (int b = 0; b < rssiDataLength; b++)
            {
                // Values at or above rmax land in the last bin. These can also be counted by the
                // interior pass when they equal rmax.
                if (vals[b] >= rssiRange[rssiRangeLength - 1])
                {
                    counts[rssiRangeLength - 1]++;
                }
            }

            //how many observations we have
            for (int a = 0; a < rssiRangeLength; a++)
            {
                N += counts[a];
            }

            //what we expect
            for (int a = 0; a < rssiRangeLength; a++)
            {
                // If no value falls in any bin, N is 0 and these frequencies become NaN, which
                // carries through to lnresult.
                expectedFrequencies[a] = counts[a] / N;
            }

            //zero out our chi-squared array
            chiSquared[NEAR] = 0;
            chiSquared[FAR] = 0;

            //chi-square 
            for (int i = 0; i < rssiRangeLength; i++)
            {
                // Observed frequencies are compared with the density values themselves, not with
                // density times N.
                chiSquared[NEAR] += (expectedFrequencies[i] - nearDistribution[i]) * (expectedFrequencies[i] - nearDistribution[i]) / nearDistribution[i];
                chiSquared[FAR] += (expectedFrequencies[i] - farDistribution[i]) * (expectedFrequencies[i] - farDistribution[i]) / farDistribution[i];
            }
        }

        //receives a signal from the receiver, and determines if it's near or far
        public DecisionType Update(int rssi)
        {
            //add the observed rssi to our circular buffer
            distribution.Add(rssi);

            //calcuate the average of our data
            avgRSSI = distribution.Values.Average();

            //our chi-squared values will be in chiSquared 
            calculateChiSquared();

            //log 10 of our chi square distribution ratios
            double lnresult = Math.Log10(chiSquared[NEAR] / chiSquared[FAR]);

            //store our calculations at the computation location (as a stack)
            for (int i = 0; i < rssiDataLength - 1; i++)
            {
                // This shifts left so the oldest result stays at index 0 and the newest at the
                // end. It relies on rssiDataLength equal to the buffer length.
                lnValues[i] = lnValues[i + 1];
            }

            //our latest chi square result value
            lnValues[rssiDataLength - 1] = lnresult;
            
            //determine if we're near the receiver or far
            if (rssi < (near + far) / 2d)
            {
                // A reading below the midpoint of near and far steps the count toward NEAR_COUNT,
                // otherwise toward FAR_COUNT. With near 70 and far 78 the midpoint is 74.0, so a
                // reading of 74 counts toward FAR_COUNT.
                near_far_count = near_far_count - 1;
            }
            else
            {
                near_far_count = near_far_count + 1;
            }

            //keep our near_far_count between -5 and 5
            if (near_far_count > 5)
            {
                near_far_count = 5;
            }
            if (near_far_count < -5)
            {
                near_far_count = -5;
            }

            //decrement our counter (every time we get an rssi value)
            recentlyUnlocked = recentlyUnlocked - 1;
            
            //clamp our unlock counter
            if (recentlyUnlocked < 0)
            {
                recentlyUnlocked = 0;
            }

            //if the tail of our RSSI values is higher than the head , we're getting closer
            slopeRSSI = distribution.Values.ElementAt(distribution.Values.Length - 1) - distribution.Values[0];

            //if the tail of our Chi Squared results is higher than the head, we're getting closer
            slopeLN = lnValues[rssiDataLength - 1] - lnValues[0];

            //Unlock
            //logs of slopes are all less than -10, OR        
            if (lnresult <= LN_UNLOCK || avgRSSI < near || (slopeLN< SLOPE_LN_UNLOCK && lnresult < 0d))
            {
                if (Native.IsLocked())
                {
                    //this starts the counter to prevent the lock from locking
                    recentlyUnlocked = RECENTLY_UNLOCKED_MAX;
                }

                Decision = DecisionType.Far;
            }
            //undecided
            //this is to fixed decision never change for undecided zone.
            else if (lnresult > LN_UNLOCK && lnresult < LN_LOCK)
            {
                Decision = DecisionType.Undecided;
            }
            //lock
            //logs of slopes are all greater than 10, AND
            else if ((lnresult >= LN_LOCK) && (avgRSSI >= (far - RSSI_PRESETS_DIAMETER / 2)))
            {
                // NearAndStill needs five consecutive-weighted far readings and an expired unlock
                // counter.
                if (near_far_count >= FAR_COUNT && recentlyUnlocked == 0)
                {
                    Decision = DecisionType.NearAndStill;
                }
                else
                {
                    Decision = DecisionType.NearAndMoving;
                }
            }

            return Decision;
        }
    }
}
