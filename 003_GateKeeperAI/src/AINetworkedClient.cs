/*
 * Sends samples, training labels and probability requests over one TCP connection to a server that
 * owns the model. Each request is a RequestType byte followed by fields in a fixed order that the
 * server reads back in the same order; only the connect and probability requests wait for a reply.
 * Every public operation that touches the connection holds a lock on the instance so requests
 * never interleave on the stream. Any exception during a request disposes and clears the
 * connection, so Connected turns false. Button states are kept locally and never sent.
 */
using GateKeeper.Common;
using SharpLearning.RandomForest.Learners;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace GateKeeper.AI
{
    /// <summary>
    /// This class allows for RSSI samples to be sent to an AINetworkedServer for a
    /// predictive model to be trained and managed. 
    /// </summary>
    public class AINetworkedClient : IAIClient
    {
        /// <summary>
        /// Last button value per key, recorded on every DepositSample whether or not the connection
        /// is up.
        /// </summary>
        private Dictionary<string, int> buttonStates = new Dictionary<string, int>();

        private TcpClient client;

        public string Name { get; private set; }

        public int ID { get; private set; }

        /// <summary>
        /// False both before Connect and after any failed request, since failures set client to
        /// null.
        /// </summary>
        public bool Connected { get { return client != null && client.Connected; } }

        public AINetworkedClient(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            // Stays -1 until the server assigns an id during Connect.
            ID = -1;
        }

        /// <summary>
        /// Connects to a server.
        /// </summary>
        /// <param name="server">The server's end point.</param>
        /// <returns>Whether or not the connection was successful.</returns>
        public bool Connect(IPEndPoint server)
        {
            if (server == null) { throw new ArgumentNullException(nameof(server)); }

            lock (this)
            {
                try
                {
                    if (Connected) { return true; }

                    TcpClient tcpClient = new TcpClient();
                    tcpClient.Connect(server);
                    NetworkStream stream = tcpClient.GetStream();
                    BinaryWriter writer = new BinaryWriter(stream);
                    BinaryReader reader = new BinaryReader(stream);

                    // Handshake: request byte, then the name; the server answers with a 32-bit id
                    // for this computer.
                    writer.Write((byte)RequestType.ConnectClient);
                    writer.Write(Name);
                    writer.Flush();

                    ID = reader.ReadInt32();

                    // The field is set only after the id arrives, so a failed handshake never
                    // leaves a client that reports itself connected.
                    client = tcpClient;

                    return true;
                }
                catch (Exception e) { client = null; return false; }
            }
        }

        public bool Disconnect(bool remove)
        {
            lock (this)
            {
                if (client != null)
                {
                    try
                    {
                        // Writers are created per call and never disposed, because disposing a
                        // BinaryWriter closes the shared network stream.
                        BinaryWriter writer = new BinaryWriter(client.GetStream());
                        writer.Write((byte)RequestType.DisconnectClient);
                        // True asks the server to remove this computer's data from its learner;
                        // false only ends the session.
                        writer.Write(remove);
                        writer.Flush();

                        client.Dispose();
                        client = null;
                        return true;

                    }
                    catch (Exception e) { client.Dispose(); client = null; return false; }

                }

                return false;
            }
        }

        public bool AddSensor(string name)
        {
            if (name == null) { throw new ArgumentException(nameof(name)); }


            lock (this)
            {
                if (client != null)
                {
                    try
                    {
                        BinaryWriter writer = new BinaryWriter(client.GetStream());
                        writer.Write((byte)RequestType.AddSensor);
                        writer.Write(name);
                        writer.Flush();

                        // True means the request was written, not that the server applied it; the
                        // server sends no reply.
                        return true;
                    }
                    catch (Exception e) { client.Dispose(); client = null; return false; }
                }

                return false;
            }
        }

        public bool RemoveSensor(string name)
        {
            if (name == null) { throw new ArgumentException(nameof(name)); }

            lock (this)
            {
                if (client != null)
                {
                    try
                    {
                        BinaryWriter writer = new BinaryWriter(client.GetStream());
                        writer.Write((byte)RequestType.RemoveSensor);
                        writer.Write(name);
                        writer.Flush();

                        return true;
                    }
                    catch (Exception e) { client.Dispose(); client = null; return false; }
                }

                return false;
            }
        }

        public bool DepositSample(string sensor, string key, DateTime time, double rssi, int motion, int button)
        {
            if (sensor == null) { throw new ArgumentException(nameof(sensor)); }
            if (key == null) { throw new ArgumentException(nameof(key)); }

            lock (this)
            {
                // Stored before the connection check, so GetButtonState reflects this call even
                // when offline.
                buttonStates[key] = button;

                if (client != null)
                {
                    try
                    {
                        BinaryWriter writer = new BinaryWriter(client.GetStream());
                        // The server reads sensor, key, time and RSSI in exactly this order and
                        // records motion as 0; motion and button are not sent.
                        writer.Write((byte)RequestType.DepositSample);
                        writer.Write(sensor);
                        writer.Write(key);
                        // ToBinary keeps the DateTimeKind, and the server rebuilds the value with
                        // DateTime.FromBinary.
                        writer.Write(time.ToBinary());
                        writer.Write(rssi);
                        writer.Flush();

                        return true;
                    }
                    catch (Exception e) { client.Dispose(); client = null; return false; }

                }

                return false;
            }
        }

        public double? GetUnlockProbability(string key)
        {
            if (key == null) { throw new ArgumentException(nameof(key)); }

            lock (this)
            {
                if (client != null)
                {
                    try
                    {
                        NetworkStream cstream = client.GetStream();
                        BinaryWriter writer = new BinaryWriter(cstream);
                        BinaryReader reader = new BinaryReader(cstream);
                        writer.Write((byte)RequestType.GetDecision);
                        writer.Write(key);
                        writer.Flush();

                        // Blocks for the server's double reply; a read failure drops the
                        // connection and yields null, the same as when not connected.
                        return reader.ReadDouble();

                    }
                    catch (Exception e) { client.Dispose(); client = null; return null; }

                }

                return null;
            }
        }

        public List<ValueTuple<string,double>> GetHighestProbabilityKeys(DateTime since, double minProbability)
        {
            throw new NotSupportedException();
        }

        public List<string> GetTouchingKeys(DateTime since, double threshold)
        {
            throw new NotSupportedException();
        }

        public bool DepositTraining(string key, DecisionType decision)
        {
            lock (this)
            {
                if (client != null)
                {
                    try
                    {
                        BinaryWriter writer = new BinaryWriter(client.GetStream());
                        writer.Write((byte)RequestType.DepositTraining);
                        // The decision byte comes before the key, matching the order the server
                        // reads.
                        writer.Write((byte)decision);
                        writer.Write(key);
                        writer.Flush();
                        return true;

                    }
                    catch (Exception e) { client.Dispose(); client = null; return false; }
                }
                return false;
            }
        }

        public bool Train()
        {
            lock (this)
            {
                if (client != null)
                {
                    try
                    {
                        BinaryWriter writer = new BinaryWriter(client.GetStream());
                        // Only the request byte is sent; training runs on the server and this
                        // returns without waiting for it.
                        writer.Write((byte)RequestType.Train);
                        writer.Flush();
                        return true;
                    }
                    catch (Exception e) { client.Dispose(); client = null; return false; }
                }
                return false;
            }
        }

        public int GetButtonState(string key)
        {
            // A key never deposited yields 0, the default for int.
            buttonStates.TryGetValue(key, out int value);
            return value;
        }

        public void Dispose()
        {
            // Passing false keeps this computer's data on the server.
            Disconnect(false);
        }

        public void Save(string filename)
        {
        }

        public void Load(string filename)
        {
        }
    }
}
