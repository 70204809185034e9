/*
 * Routes every IAIClient call to one of two back ends: a networked client when its TCP connection
 * is up, otherwise a local solo learner. NetworkConnected is read fresh on each call, so when a
 * network request fails and the networked client drops its connection, the next call falls back to
 * the local learner. The two back ends keep separate state: samples and training sent while
 * connected never reach the solo learner, and Save and Load act only on the solo one.
 */
using System;
using System.Net;
using System.Collections.Generic;
using GateKeeper.Common;

namespace GateKeeper.AI
{
    /// <summary>
    /// This is the class that provides an interface to submit data while
    /// maintaining local algorithmic training results
    /// </summary>
    public class AICombinedClient : IAIClient
    {
        /// <summary>
        /// Local learner, used whenever the network is down and the only store that Save and Load
        /// touch.
        /// </summary>
        private AISoloClient solo;
        private AINetworkedClient net;

        public bool NetworkConnected
        {
            get { return net.Connected; }
        }

        public AICombinedClient()
        {
            solo = new AISoloClient();
            // The machine name is the name sent to the server during the connect handshake.
            net = new AINetworkedClient(Environment.MachineName);
        }

        /// <summary>
        /// Returns true at once if already connected; on failure the combined client keeps using
        /// the local learner.
        /// </summary>
        public bool Connect(IPEndPoint endpoint)
        {
            return net.Connect(endpoint);
        }

        public bool DepositSample(string sensor, string key, DateTime time, double rssi, int motion, int button)
        {
            if (NetworkConnected)
            {
                return net.DepositSample(sensor, key, time, rssi, motion, button);
            }
            else
            {
                return solo.DepositSample(sensor, key, time, rssi, motion, button);
            }
        }

        public bool DepositTraining(string key, DecisionType decision)
        {
            if (NetworkConnected)
            {
                return net.DepositTraining(key, decision);
            }
            else
            {
                return solo.DepositTraining(key, decision);
            }
        }

        public double? GetUnlockProbability(string key)
        {
            if (NetworkConnected)
            {
                return net.GetUnlockProbability(key);
            }
            else
            {
                return solo.GetUnlockProbability(key);
            }
        }

        /// <summary>
        /// When connected this reaches the networked client, which throws NotSupportedException for
        /// this call and for GetTouchingKeys.
        /// </summary>
        public List<(string, double)> GetHighestProbabilityKeys(DateTime since, double minProbability)
        {
            if (NetworkConnected)
            {
                return net.GetHighestProbabilityKeys(since, minProbability);
            }
            else
            {
                return solo.GetHighestProbabilityKeys(since, minProbability);
            }
        }

        public List<string> GetTouchingKeys(DateTime since, double threshold)
        {
            if (NetworkConnected)
            {
                return net.GetTouchingKeys(since, threshold);
            }
            else
            {
                return solo.GetTouchingKeys(since, threshold);
            }
        }

        public int GetButtonState(string key)
        {
            if (NetworkConnected)
            {
                return net.GetButtonState(key);
            }
            else
            {
                return solo.GetButtonState(key);
            }
        }

        public bool Train()
        {
            if (NetworkConnected)
            {
                return net.Train();
            }
            else
            {
                return solo.Train();
            }
        }

        public void Dispose()
        {
            // Both are disposed; disposing the networked one sends a disconnect that keeps this
            // computer's data on the server.
            solo.Dispose();
            net.Dispose();
        }

        public bool AddSensor(string name)
        {
            if (NetworkConnected)
            {
                return net.AddSensor(name);
            }
            else
            {
                return solo.AddSensor(name);
            }
        }

        public bool RemoveSensor(string name)
        {
            if (NetworkConnected)
            {
                return net.RemoveSensor(name);
            }
            else
            {
                return solo.RemoveSensor(name);
            }
        }

        public void Save(string filename)
        {
            solo.Save(filename);
        }

        public void Load(string filename)
        {
            solo.Load(filename);
        }
    }
}
