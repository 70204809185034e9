/*
 * Keeps, for one named sensor, a sample buffer per key plus the time and raw motion counter of
 * that key's previous reading, so each new reading is stored as deltas against the last one. The
 * three dictionaries share keys: Deposit adds a key to all three together and RemoveSamples drops
 * it from all three.
 */
using System;
using System.Collections.Generic;

namespace GateKeeper.AI
{
	[Serializable]
	internal class Sensor
	{
		public Dictionary<string, SampleBuffer> KeySamples { get; private set; }
        public Dictionary<string, DateTime> LastSeen { get; private set; }
        public Dictionary<string, int> LastMotion { get; private set; }

		public string Name { get; private set; }

		public static SampleBuffer EMPTY_BUFFER = new SampleBuffer();

        private int[] dMotionRand = new int[] { -1, 1, 0 };

		public Sensor(string name)
		{
			Name = name;
			KeySamples = new Dictionary<string, SampleBuffer>();
			LastSeen = new Dictionary<string, DateTime>();
			LastMotion = new Dictionary<string, int>();
		}

		public void Deposit(string key, DateTime time, double rssi, int motion)
		{
			if (!KeySamples.ContainsKey(key))
			{
				KeySamples.Add(key, new SampleBuffer());
				LastSeen.Add(key, time);
				LastMotion.Add(key, motion);
			}
			// Compute motion change
			int dMotion = motion - LastMotion[key];
			// A drop in the raw counter is read as a rollover: last 250, now 3 gives 3 + 255 - 250
			// = 8.
			if (dMotion < 0)
			{ 
				dMotion = motion + 255 - LastMotion[key];
			}
            Random rand = new Random();
            if (dMotion == 0)
			{
				// 0 motion just means no ping
				// keep motion between -1 and 1
				dMotion = dMotionRand[rand.Next(0, 3)];
			}
            // On a key's first sample LastSeen and LastMotion were just set from this reading, so
            // dTime is 0 and the motion delta went through the random pick.
            double dTime = (time - LastSeen[key]).TotalMilliseconds;
            KeySamples[key].Deposit(new Sample(time, rssi, dTime, dMotion));
			LastSeen[key] = time;
			LastMotion[key] = motion;
		}

		public List<double> GetSamplesList(string key)
		{
			if (!KeySamples.ContainsKey(key))
			{
				return EMPTY_BUFFER.GetSamplesList();
			}
			return KeySamples[key].GetSamplesList();
		}

		public void RemoveSamples(string key)
		{
			if (KeySamples.ContainsKey(key))
			{
				KeySamples.Remove(key);
				LastSeen.Remove(key);
				LastMotion.Remove(key);
			}
		}
	}
}
