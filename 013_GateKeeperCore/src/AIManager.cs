/*
 * Keeps two tables of AISoloClient instances, one for RSSI samples and one for motion samples,
 * each keyed by a Bluetooth adapter paired with a DeviceType value. The tables stay empty until
 * LoadAITraingData fills them. For each pair it chooses a per-type training file next to the entry
 * assembly, or falls back to a shared file, and loads each distinct file only once. Later calls
 * deposit samples, clear them and query unlock, motion, touch and button results by adapter and
 * type. When a pair has no client, they return null, false or an empty list.
 */
using GateKeeper.AI;
using GateKeeper.BLE;
using GateKeeper.Common;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;

namespace GateKeeper.Core
{
    public class AIManager
    {
        private readonly IAppContext _context;
        /// <summary>
        /// RSSI clients, filled only by LoadAITraingData and read by the sample, probability, touch
        /// and button methods.
        /// </summary>
        Dictionary<(IBLEAdapter adapter, DeviceType type), AISoloClient> AIClients;
        /// <summary>
        /// Motion clients for the same pairs, used only by DepositMotionSample,
        /// GetMotionProbability and ClearMotionSamples.
        /// </summary>
        Dictionary<(IBLEAdapter adapter, DeviceType type), AISoloClient> AIMotionClients;
        private static readonly string AI_FILENAME = "ai.dat";
        private static string AI_MOTION_FILENAME = "aim.dat";
        /// <summary>
        /// Sensor name passed on every deposit, and to AddSensor when loading fails.
        /// </summary>
        private const string AI_SENSOR = "self";
        public AIManager(IAppContext context)
        {
            _context = context;
            AIClients = new Dictionary<(IBLEAdapter adapter, DeviceType type), AISoloClient>();
            AIMotionClients = new Dictionary<(IBLEAdapter adapter, DeviceType type), AISoloClient>();

        }

        /// <summary>
        /// Rebuilds both tables for the given adapters, so it must run before any deposit or query
        /// finds a client.
        /// </summary>
        internal void LoadAITraingData(List<IBLEAdapter> btAdapters)
        {
            try
            {
                // New tables replace the old ones, so a reload drops clients for adapters no
                // longer in the list.
                AIClients = new Dictionary<(IBLEAdapter adapter, DeviceType type), AISoloClient>();
                AIMotionClients = new Dictionary<(IBLEAdapter adapter, DeviceType type), AISoloClient>();

                // Maps a resolved file path to the first client loaded from it. With three
                // adapters and no per-type files, ai.dat is loaded once and the other pairs get
                // clients constructed from that one.
                var findClient = new Dictionary<string, AISoloClient>();
                var findMotionClient = new Dictionary<string, AISoloClient>();
                foreach (var adapter in btAdapters)
                {
                    // Distinct removes repeats that enum members sharing an underlying value would
                    // produce; a repeated pair would make Add below throw.
                    foreach (DeviceType type in Enum.GetValues(typeof(DeviceType)).Cast<DeviceType>().Distinct())
                    {

                        // For a type named X this looks for "X_ai.dat" beside the entry assembly,
                        // and otherwise falls back to plain "ai.dat".
                        string trainingFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), $"{type}_{AI_FILENAME}");
                        if (!File.Exists(trainingFile))
                        {
                            trainingFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), $"{AI_FILENAME}");
                        }
                        string motionTrainingFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), $"{type}_{AI_MOTION_FILENAME}");
                        if (!File.Exists(motionTrainingFile))
                        {
                            motionTrainingFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), $"{AI_MOTION_FILENAME}");
                        }



                        AISoloClient client = null;
                        // A cache hit constructs the new client from the already loaded one
                        // instead of reading the file again.
                        if (findClient.ContainsKey(trainingFile))
                        {
                            client = new AISoloClient(findClient[trainingFile]);
                        }
                        else
                        {
                            client = new AISoloClient();
                            client.Load(trainingFile);
                            findClient[trainingFile] = client;
                        }
                        AISoloClient motionClient = null;
                        if (findMotionClient.ContainsKey(motionTrainingFile))
                        {
                            motionClient = new AISoloClient(findMotionClient[motionTrainingFile]);
                        }
                        else
                        {
                            motionClient = new AISoloClient();
                            motionClient.Load(motionTrainingFile);
                            findMotionClient[motionTrainingFile] = motionClient;
                        }
                        // Add throws if btAdapters holds the same adapter twice, which sends
                        // control to the catch below.
                        AIClients.Add((adapter, type), client);
                        AIMotionClients.Add((adapter, type), motionClient);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the clients stored before the exception get the sensor added; pairs not yet
                // reached have no client, so their queries return the defaults.
                ex.Error("Failed to load ai data");
                foreach (var client in AIClients.Values)
                {
                    client.AddSensor(AI_SENSOR);
                }
                foreach (var client in AIMotionClients.Values)
                {
                    client.AddSensor(AI_SENSOR);
                }
            }
        }
        /// <summary>
        /// Samples for a pair without a client are dropped silently.
        /// </summary>
        internal void DepositRSSISample(IBLEAdapter adapter, DeviceType type, string key, DateTime time, double rssi, int motion, int button)
        {
            if (AIClients.TryGetValue((adapter, type), out AISoloClient client))
            {

                client.DepositSample(AI_SENSOR, key, time, rssi, motion, button);
            }
        }
        /// <summary>
        /// Removes the key's samples from the RSSI client of every adapter and type; motion clients
        /// keep theirs.
        /// </summary>
        internal void ClearRSSISamples(string key)
        {
            foreach (var client in AIClients.Values)
            {

                client.RemoveSamples(key);
            }
        }
        internal double? GetUnlockProbability(IBLEAdapter adapter, DeviceType type, string key)
        {
            if (AIClients.TryGetValue((adapter, type), out AISoloClient client))
            {

                return client.GetUnlockProbability(key);
            }
            return null;
        }
        /// <summary>
        /// Same lookup as above, with minSeen handed to the client unchanged.
        /// </summary>
        internal double? GetUnlockProbability(IBLEAdapter adapter, DeviceType type, string key, DateTime minSeen)
        {
            if (AIClients.TryGetValue((adapter, type), out AISoloClient client))
            {

                return client.GetUnlockProbability(key, minSeen);
            }
            return null;
        }
        internal List<(string key, double probability)> GetHighestProbabilityKeys(IBLEAdapter adapter, DeviceType type, DateTime since, double minProbability)
        {
            if (AIClients.TryGetValue((adapter, type), out AISoloClient client))
            {
                return client.GetHighestProbabilityKeys(since, minProbability);
            }
            return new List<(string key, double probability)>();
        }
        internal List<string> GetTouchingKeys(IBLEAdapter adapter, DeviceType type, DateTime since, double threshold)
        {
            if (AIClients.TryGetValue((adapter, type), out AISoloClient client))
            {

                return client.GetTouchingKeys(since, threshold);
            }
            return new List<string>();
        }
        /// <summary>
        /// Uses a two-second window. The threshold is -36 for VBandwidthTag and Senion and -40 for
        /// every other type.
        /// </summary>
        internal List<string> GetTouchingKeys(IBLEAdapter adapter, DeviceType type)
        {
            if (type == DeviceType.VBandwidthTag || type == DeviceType.Senion)
            {
                return GetTouchingKeys(adapter, type, DateTime.Now - TimeSpan.FromSeconds(2), -36);
            }
            return GetTouchingKeys(adapter, type, DateTime.Now - TimeSpan.FromSeconds(2), -40);
        }
        /// <summary>
        /// Any nonzero button state counts as pressed; an unknown pair reports false.
        /// </summary>
        public bool IsButtonPressed(IBLEAdapter adapter, DeviceType type, string deviceId)
        {
            if (AIClients.TryGetValue((adapter, type), out AISoloClient client))
            {

                return client.GetButtonState(deviceId) != 0;
            }
            return false;
        }
        internal void DepositMotionSample(IBLEAdapter adapter, DeviceType type, string key, DateTime time, int motion, int button)
        {
            if (AIMotionClients.TryGetValue((adapter, type), out AISoloClient client))
            {

                // RSSI is passed as 0 because motion clients only use the motion and button
                // values.
                client.DepositSample(AI_SENSOR, key, time, 0, motion, button);
            }
        }
        internal double? GetMotionProbability(IBLEAdapter adapter, DeviceType type, string key)
        {
            if (AIMotionClients.TryGetValue((adapter, type), out AISoloClient client))
            {

                // The motion client's unlock probability serves as the motion probability.
                return client.GetUnlockProbability(key);
            }
            return null;
        }
        internal void ClearMotionSamples()
        {
            foreach (var client in AIMotionClients.Values)
            {
                // Clears motion data on the Learner of every motion client; RSSI clients are
                // untouched.
                client.Learner.ClearMotion();
            }
        }
    }
}
