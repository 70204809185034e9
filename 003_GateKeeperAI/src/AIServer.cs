/*
 * Hosts one shared random-forest learner for many networked clients over TCP. A listener thread
 * accepts connections and hands each to a short-lived thread that reads the connect handshake,
 * registers the client's name with the learner to get an id, and replies with that id. A second
 * thread per client then loops reading one request byte and its fields, applying them to the
 * shared learner until the client disconnects or the stream fails. clientThreads records the live
 * connection for each id so Stop can close them all, and each request thread removes its own entry
 * when it ends.
 */
using GateKeeper.Common;
using SharpLearning.RandomForest.Learners;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GateKeeper.AI
{
    public class AIServer : IDisposable
    {
        /// <summary>
        /// Live connections by id, locked on itself because the handshake, request and Stop threads
        /// all touch it.
        /// </summary>
        private Dictionary<int, TcpClient> clientThreads = new Dictionary<int, TcpClient>();

        /// <summary>
        /// One learner shared by all connected clients; each request passes the client's id so data
        /// stays per computer.
        /// </summary>
        private RFLearner group = new RFLearner();

        private TcpListener tcp;
        private Thread tcpThread;

        public RFLearner Learner {
            get {
                return group;
            }
        }

        /// <summary>
        /// Creates a new server.
        /// </summary>
        public AIServer()
        {
        }

        /// <summary>
        /// Starts the server accepting clients. Must be stopped or disposed when finished.
        /// </summary>
        public void Start(IPEndPoint address)
        {
            lock (this)
            {
                // A second Start while running does nothing; Stop clears tcpThread so the server
                // can be started again.
                if (tcpThread == null)
                {
                    tcp = new TcpListener(address);
                    tcpThread = new Thread(ListenForClients);
                    tcpThread.Start();
                }
            }
        }

        /// <summary>
        /// Stop the server from listening for clients.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (tcpThread != null)
                {
                    // Stopping the listener makes the blocked AcceptTcpClient throw, which ends
                    // the listen loop.
                    tcp.Stop();
                    tcpThread.Interrupt();
                    List<TcpClient> clients;

                    lock (clientThreads)
                    {
                        // Copied under the lock so connections are closed without holding it while
                        // their threads remove themselves.
                        clients = clientThreads.Values.ToList();

                    }

                    foreach (TcpClient client in clients)
                    {
                        // Closing a connection makes the blocked read in its request thread throw,
                        // so that thread exits and removes its entry.
                        client.Close();
                    }

                    tcpThread = null;
                }
            }
        }

        private void ListenForClients()
        {
            tcp.Start();

            while (true)
            {
                try
                {

                    // Declared inside the loop so each accepted connection's lambdas capture their
                    // own copies rather than sharing them with later connections.
                    RequestType req;
                    BinaryReader reader;
                    BinaryWriter writer;
                    int id;
                    string name;
                    TcpClient client = tcp.AcceptTcpClient();

                    // The handshake runs on its own thread so a slow client cannot stall accepting
                    // others.
                    new Thread(() => {
                    try
                    {
                    NetworkStream stream = client.GetStream();
                    writer = new BinaryWriter(stream);
                    reader = new BinaryReader(stream);

                    // If the first byte is anything other than ConnectClient, this thread ends
                    // without registering the connection.
                    req = (RequestType)reader.ReadByte();

                    if (req == RequestType.ConnectClient)
                    {
                        name = reader.ReadString();
                        id = group.AddComputer(name);

                        // This id reply is what the client's Connect blocks on.
                        writer.Write(id);
                        writer.Flush();

                        Thread t = new Thread(() => {
                            try
                            {

                                while (true)
                                {
                                    req = (RequestType)reader.ReadByte();

                                    if (req == RequestType.DisconnectClient)
                                    {
                                        // The flag sent by the client decides whether the
                                        // computer's data is dropped from the learner.
                                        if (reader.ReadBoolean())
                                        {
                                            group.RemoveComputer(id);
                                            Console.WriteLine("Computer removed: " + id);

                                        }
                                        else
                                        {
                                            Console.WriteLine("Client disconnected: " + id);
                                        }

                                        break;
                                    }
                                    else if (req == RequestType.AddSensor)
                                    {
                                        string sname = reader.ReadString();
                                        group.AddSensor(id, sname);
                                        Console.WriteLine("Added sensor: " + id + ", " + sname);

                                    }
                                    else if (req == RequestType.RemoveSensor)
                                    {
                                        string sname = reader.ReadString();
                                        group.RemoveSensor(id, sname);
                                        Console.WriteLine("Removed sensor: " + id + ", " + sname);

                                    }
                                    else if (req == RequestType.DepositSample)
                                    {
                                        string sensor = reader.ReadString();
                                        string key = reader.ReadString();
                                        DateTime dt = DateTime.FromBinary(reader.ReadInt64());
                                        Double rssi = reader.ReadDouble();

                                        // Motion is not part of the wire format, so samples arrive
                                        // here with motion 0.
                                        group.DepositSample(id, sensor, key, dt, rssi, 0);
                                        Console.WriteLine("Deposited sample: " + id + ", " + sensor + ", " + key + ", " + rssi);

                                    }
                                    else if (req == RequestType.GetDecision)
                                    {
                                        string key = reader.ReadString();
                                        Double prob = group.GetUnlockProbability(id, key);

                                        // The only reply inside the loop: the client's
                                        // GetUnlockProbability blocks reading this double.
                                        writer.Write(prob);
                                        writer.Flush();
                                        Console.WriteLine("Returning probability: " + id + ", " + key + ", " + prob);
                                    }
                                    else if (req == RequestType.Train)
                                    {
                                        group.Train();
                                        Console.WriteLine("Trained");
                                    }
                                    else if (req == RequestType.DepositTraining)
                                    {
                                        // Decision byte first, then the key, matching the client's
                                        // write order.
                                        DecisionType dec = (DecisionType)reader.ReadByte();
                                        string key = reader.ReadString();

                                        group.DepositTraining(id, key, dec);

                                        Console.WriteLine("Added training sample: " + id + ", " + key + ", " + dec);
                                    }
                                }
                            }
                            catch (IOException)
                            {
                                Console.WriteLine("Stopping thread for: " + name);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Error for computer: " + name + ", " + e);
                            }

                            // Runs after any exit from the loop, so the entry for this id goes
                            // away whether the client disconnected or failed.
                            lock (clientThreads)
                            {
                                clientThreads.Remove(id);
                            }
                        });


                        lock (clientThreads)
                        {
                            // Added before the request thread starts, so that thread's removal
                            // always comes after the add; a duplicate id makes Add throw, which
                            // the handshake catch logs, and the request thread never starts.
                            clientThreads.Add(id, client);
                        }

                        t.Start();
                    }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error in accept clients: " + e.ToString());
                    }
                    }).Start();
                }
                catch (SocketException)
                {
                    // thrown on tcp.Stop() and indicates that this thread should now stop
                    break;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error in accept clients: " + e.ToString());
                }
            }
        }

        public void Dispose()
        {
            // Disposing stops listening and closes all client connections.
            Stop();
        }
    }
}
