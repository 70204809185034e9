using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace GateKeeper.AI
{
    /// <summary>
    /// A structure representing an RSSI sample.
    /// </summary>
    [Serializable]
    internal struct Sample
    {
        /// <summary>
        /// The time of the sample.
        /// </summary>
        public readonly DateTime Time;
        /// <summary>
        /// The recorded RSSI value.
        /// </summary>
        public readonly double RSSI;
        /// <summary>
        /// The delta time between the current and previous sample.
        /// </summary>
        public readonly double DT;
        /// <summary>
        /// The motion value associated with the signal.
        /// </summary>
        public readonly double Motion;

        /// <summary>
        /// Creates a sample with the given time and RSSI.
        /// </summary>
        /// <param name="time">The sample's associated time.</param>
        /// <param name="rssi">The sample's associated RSSI.</param>
        /// <param name="dt">The sample's associated delta time.</param>
        /// <param name="motion">The motion associated with this sample.</param>
        public Sample(DateTime time, double rssi, double dt, double motion)
        {
            Time = time;
            RSSI = rssi;
            DT = dt;
            Motion = motion;
        }

        /// <summary>
        /// A default RSSI value to maintain when not rescanning.
        /// </summary>
        public const double MAX_RSSI = -100d;
        /// <summary>
        /// Placeholder delta time for empty or stale slots.
        /// </summary>
        public const double MAX_DT = 4d;
    }



    /// <summary>
    /// A fixed size buffer of recent samples.
    /// </summary>
    [Serializable]
    internal class SampleBuffer
    {
        public Queue<Sample> Samples { get; private set; }

        public const int BUFFER_SIZE = 16;

        /// <summary>
        /// This sensor will be rescanned when stored samples are this far in the past.
        /// </summary>
        public const double NOT_SEEN_THRESH = 7.0; //sec

        /// <summary>
        /// Creates a buffer representing a list of recent RSSI signals.
        /// </summary>
        public SampleBuffer()
        {
            Samples = new Queue<Sample>();

            for (int i = 0; i < BUFFER_SIZE; i++)
            {
                // Prefilling with placeholders keeps the queue at exactly BUFFER_SIZE from the
                // start, so every feature vector has the same length.
                Samples.Enqueue(new Sample(DateTime.Now, Sample.MAX_RSSI, Sample.MAX_DT, 0));
            }
        }

        public void ClearMotion()
        {
            // Sample fields are readonly, so zeroing motion means rebuilding the queue.
            Queue<Sample> samples = new Queue<Sample>();
            foreach (Sample sample in Samples)
            {
                samples.Enqueue(new Sample(sample.Time, sample.RSSI, sample.DT, 0));
            }

            Samples = samples;
        }

        /// <summary>
        /// Deposits and RSSI sample in to the buffer. The new sample is added to the end and the
        /// oldest is removed.
        /// </summary>
        /// <param name="sample">The RSSI sample to deposit.</param>
        public void Deposit(Sample sample)
        {
            Samples.Enqueue(sample);
            // Enqueue then dequeue keeps the count at 16 and drops the oldest sample.
            Samples.Dequeue();
        }

        public List<double> GetSamplesList()
        {
            // The capacity is only an initial size; the list ends up holding 3 values per sample,
            // or 48 in total.
            List<double> data = new List<double>(BUFFER_SIZE);

            // Compared with local time, and DateTime subtraction ignores Kind. If the newest
            // sample is more than 7 seconds old, all slots become (-100, 4, 0); for example, a
            // sample 8 seconds old gives 16 such triples.
            if ((DateTime.Now - Samples.Last().Time).TotalSeconds > NOT_SEEN_THRESH)
            {
                for (int i = 0; i < BUFFER_SIZE; ++i)
                {
                    data.Add(Sample.MAX_RSSI);
                    data.Add(Sample.MAX_DT);
                    data.Add(0);
                }
            }
            else
            {
                foreach (Sample sample in Samples)
                {
                    data.Add(sample.RSSI);
                    data.Add(sample.DT);
                    data.Add(sample.Motion);
                }
            }

            return data;
        }

        /// <summary>
        /// Indices for one buffer only, matching the order used by GetSamplesList; for example,
        /// RSSI_2 is 6, DT_2 is 7 and MOTION_2 is 8, with a range of 0 to 47.
        /// </summary>
        public static Dictionary<string, int> GetFeatureMap()
        {
            Dictionary<string, int> map = new Dictionary<string, int>();

            for (int i = 0; i < BUFFER_SIZE; i++)
            {
                // * >> DO NOT CHANGE ORDER <<
                map.Add("RSSI_" + i, i * 3);
                map.Add("DT_" + i, i * 3 + 1);
                map.Add("MOTION_" + i, i * 3 + 2);
            }

            return map;
        }
    }
}
