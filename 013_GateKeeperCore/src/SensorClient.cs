/*
 * Wraps one TCP connection to a sensor server and sends scan records over it in binary form.
 * Connect opens the socket, DepositScan writes one record per call, and Disconnect or Dispose
 * closes it; access to Client is guarded by locking on the instance. A failed write drops the
 * connection, so Connect must succeed again before later deposits go through.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace GateKeeper.Core
{
    public class SensorClient : IDisposable
    {
        public TcpClient Client { get; private set; }
        public bool Connected
        {
            get
            {
                lock (this)
                {
                    return Client != null && Client.Connected;
                }
            }
        }

        public bool Connect(IPEndPoint server)
        {
            if (server == null) throw new ArgumentNullException(nameof(server));
            // Returns false instead of replacing a live connection.
            if (Connected) return false;
            try
            {
                // The connect runs outside the lock, so a slow connect does not block other
                // callers.
                TcpClient client = new TcpClient();
                client.Connect(server);
                lock (this)
                    Client = client;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Disconnect()
        {
            lock (this)
            {
                if (Client != null)
                {
                    Client.Dispose();
                    Client = null;
                }
            }
        }

        public void Dispose()
        {
            Disconnect();
        }

        public bool DepositScan(string id, DateTime time, double longitude, double latitude, double floor, int rssi, int motion)
        {
            lock (this)
            {
                if (Client != null && Client.Connected)
                {
                    try
                    {
                        // The receiver must read the fields in this order: a length-prefixed
                        // string id, the time as a 64-bit ToBinary value, three doubles, then two
                        // 32-bit ints.
                        BinaryWriter writer = new BinaryWriter(Client.GetStream());
                        writer.Write(id);
                        writer.Write(time.ToBinary());
                        writer.Write(longitude);
                        writer.Write(latitude);
                        writer.Write(floor);
                        writer.Write(rssi);
                        writer.Write(motion);
                        writer.Flush();
                        return true;
                    }
                    catch (Exception)
                    {
                        // Disposing and clearing the client makes Connected false, so later calls
                        // return false until Connect is called again.
                        Client.Dispose();
                        Client = null;
                        return false;
                    }
                }
                return false;
            }
        }
    }
}
