/*
 * Runs the learning directly on one in-process random-forest learner that holds a single computer,
 * registered as "self" in the constructor. Every call passes that computer id to the learner, and
 * button states are kept in a local dictionary beside it. Save and Load stream the learner's state
 * to and from a file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using GateKeeper.Common;
using SharpLearning.RandomForest.Learners;

namespace GateKeeper.AI
{
    /// <summary>
    /// Implementation of an IAIClient that runs algorithms directly rather then using an
    /// AINetworkedServer and submitting samples through an AINetworkedClient.
    /// </summary>
    public class AISoloClient : IAIClient
    {
        private Dictionary<string, int> buttonStates = new Dictionary<string, int>();
        /// <summary>
        /// Id of the single computer; all learner calls are scoped to it.
        /// </summary>
        private int id;

        public RFLearner Learner {
            get {
                return learner;
            }
        }
        private RFLearner learner = new RFLearner();

        public AISoloClient()
        {
            id = learner.AddComputer("self");
        }

        public AISoloClient(AISoloClient other)
        {
            // Reuses other's id against the learner built from other's learner; buttonStates
            // starts empty in the copy.
            learner = new RFLearner(other.learner);
            id = other.id;
        }

        public bool AddSensor(string name)
        {
            if (name == null) { throw new ArgumentException(nameof(name)); }
            learner.AddSensor(id, name);

            // Returns true regardless of whether the learner already had the sensor.
            return true;
        }

        public bool RemoveSensor(string name)
        {
            if (name == null) { throw new ArgumentException(nameof(name)); }
            learner.RemoveSensor(id, name);

            return true;
        }

        public bool DepositSample(string sensor, string key, DateTime time, double rssi, int motion, int button)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }
            if (sensor == null) { throw new ArgumentNullException(nameof(sensor)); }


            // Recorded for GetButtonState and never given to the learner.
            buttonStates[key] = button;


            // Motion is passed through here, whereas samples arriving over the network reach the
            // server's learner with motion 0.
            learner.DepositSample(id, sensor, key, time, rssi, motion);
            return true;
        }

        public bool RemoveSamples(string key)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }

            learner.RemoveSamples(id, key);
            return true;
        }

        public double? GetUnlockProbability(string key)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }

            return learner.GetUnlockProbability(id, key);
        }

        public double? GetUnlockProbability(string key, DateTime minSeen)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }

            // minSeen is passed through to the learner together with the key.
            return learner.GetUnlockProbability(id, key, minSeen);
        }

        public List<(string, double)> GetHighestProbabilityKeys(DateTime since, double minProbability)
        {
            // Results are computed only over this client's single computer.
            return learner.GetHighestProbabilityKeys(id, since, minProbability);
        }

        public List<string> GetTouchingKeys(DateTime since, double threshold)
        {
            return learner.GetTouchingKeys(id, since, threshold);
        }

        public bool DepositTraining(string key, DecisionType decision)
        {
            if (key == null) { throw new ArgumentNullException(nameof(key)); }

            learner.DepositTraining(id, key, decision);
            return true;
        }

        public int GetButtonState(string key)
        {
            // Keys never deposited yield 0.
            buttonStates.TryGetValue(key, out int value);
            return value;
        }

        public bool Train()
        {
            learner.Train();
            return true;
        }

        public void Dispose()
        {
            // Drops the learner, so calls made on this instance after Dispose have no learner to
            // act on.
            learner = null;
        }

        public void Save(string filename)
        {
            // FileMode.Create overwrites an existing file.
            using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                learner.Save(stream);
            }
        }

        public void Load(string filename)
        {
            // FileMode.Open throws if the file does not exist.
            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                learner.Load(stream);
            }
        }
    }
}
