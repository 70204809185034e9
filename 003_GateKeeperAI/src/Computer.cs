using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

namespace GateKeeper.AI
{
    /// <summary>
    /// Represents a computer with special sensors.
    /// </summary>
    [Serializable]
    internal class Computer
    {
        public string Name { get; private set; }

        public int ID { get; private set; }

        public Dictionary<string, Sensor> Sensors { get; private set; } = new Dictionary<string, Sensor>();

        /// <summary>
        /// Creates a new computer.
        /// </summary>
        /// <param name="name">The computer's name.</param>
        public Computer(string name, int id)
        {
            Name = name;
            ID = id;
        }


        /// <summary>
        /// Reads the layout written by Save: name, ID, sensor count, then one name per sensor. Only
        /// sensor names are persisted, not their samples.
        /// </summary>
        public Computer(BinaryReader reader)
        {
            Name = reader.ReadString();
            ID = reader.ReadInt32();

            int size = reader.ReadInt32();
            for (int i = 0; i < size; i++)
            {
                Sensor sensor = new Sensor(reader.ReadString());
                // A duplicate sensor name in the stream makes Dictionary.Add throw.
                Sensors.Add(sensor.Name, sensor);
            }
        }

        public void Save(BinaryWriter writer)
        {
            writer.Write(Name);
            writer.Write(ID);
            writer.Write(Sensors.Count);
            foreach (var item in Sensors)
            {
                writer.Write(item.Value.Name);
            }
        }

        public void Deposit(string sensor, string key, DateTime time, double rssi, int motion)
        {
            // Samples for a sensor that is not registered are dropped silently.
            if (Sensors.ContainsKey(sensor))
            {
                Sensors[sensor].Deposit(key, time, rssi, motion);
            }
        }

        public void RemoveSamples(string key)
        {
            foreach (KeyValuePair<string, Sensor> pair in Sensors)
            {
                pair.Value.RemoveSamples(key);
            }
        }


        public static SampleBuffer EMPTY_BUFFER = new SampleBuffer();


        public List<double> GetSamplesList(string key)
        {
            // The feature vector is the per-sensor lists concatenated in Sensors enumeration
            // order, so models expect the same sensor set and order. A computer with no sensors
            // yields an empty list.
            List<double> samples = new List<double>(16 * Sensors.Count);

            foreach (var pair in Sensors)
            {
                samples.AddRange(pair.Value.GetSamplesList(key));
            }

            return samples;
        }

        /// <summary>
        /// Adds a sensor with the given name.
        /// </summary>
        /// <param name="name">The name of the sensor to add.</param>
        /// <returns>Whether or not the sensor had to be added.</returns>
        public bool AddSensor(string name)
        {
            if (!Sensors.ContainsKey(name))
            {
                Sensors.Add(name, new Sensor(name));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes a sensor by name.
        /// </summary>
        /// <param name="name">The name of the sensor to remove.</param>
        /// <returns>Whether or not the sensor was removed.</returns>
        public bool RemoveSensor(string name)
        {
            return Sensors.Remove(name);
        }

        /// <summary>
        /// Gets a list of all keys recently seen by all sensors.
        /// </summary>
        /// <param name="since">The datetime representing the age limit.</param>
        /// <returns>A list of all key's last seen recently on all sensors.</returns>
        public List<string> GetRecentScans(DateTime since)
        {
            HashSet<string> keys = new HashSet<string>();

            foreach (KeyValuePair<string, Sensor> pair in Sensors)
            {
                // A key is included if any one sensor has seen it at or after the cutoff.
                foreach (KeyValuePair<string, DateTime> pair2 in pair.Value.LastSeen)
                {
                    if (pair2.Value >= since)
                    {
                        keys.Add(pair2.Key);
                    }
                }
            }

            return keys.ToList();
        }

        /// <summary>
        /// Gets a list of all keys recently seen whose latest RSSI sample is greater than a given threshold
        /// on any sensor, ordered by that RSSI.
        /// </summary>
        /// <param name="since">The datetime representing the age limit.</param>
        /// <param name="threshold">The RSSI threshold to check the latest sample against.</param>
        public List<string> GetTouching(DateTime since, double threshold)
        {
            // Entries are (key, RSSI) pairs, so a key seen by two sensors with different RSSI
            // values appears twice in the result.
            HashSet<(string, double)> keys = new HashSet<(string, double)>();

            foreach (KeyValuePair<string, Sensor> pair in Sensors)
            {
                foreach (KeyValuePair<string, DateTime> pair2 in pair.Value.LastSeen)
                {
                    // The newest sample's RSSI, since the last enqueued item is the newest. Every
                    // key in LastSeen must have a KeySamples entry, or the lookup throws
                    // KeyNotFoundException.
                    double avg = pair.Value.KeySamples[pair2.Key].Samples.Last().RSSI;

                    // The RSSI must be strictly greater than the threshold.
                    if (pair2.Value >= since && avg > threshold)
                    {
                        keys.Add((pair2.Key, avg));
                    }
                }
            }

            List<(string, double)> lst = keys.ToList();

            // Ascending order, so the weakest qualifying signal comes first: with -60 and -40, the
            // -60 key is first.
            lst.Sort((emp1, emp2) => emp1.Item2.CompareTo(emp2.Item2));

            return lst.Select(x => x.Item1).ToList();
        }
    }
}
