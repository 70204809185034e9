// Stands in for the TI CC2540 USB dongle that GateKeeper.BLE drives over a serial port in TI's HCI
// (vendor GAP/GATT commands and events). It opens a pty, answers the commands the library sends as
// the dongle would, and advertises the tokens listed in a file, each with a small GATT table
// (serial, firmware, battery, beep, key, and the DFU control point with its bootloader mode).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GateKeeper.Stubs.Dongle
{
    /// <summary>
    /// One advertised token, as a line of the tokens file:
    /// address name|- rssi manufacturer-data-hex|- [uuid=hex] [serial=..] [firmware=..] [battery=n] [connect=no] [dfu=mute|invalid]
    /// The manufacturer data includes the two company id bytes; uuid is the 32-bit service UUID list.
    /// </summary>
    public class Token
    {
        public byte[] Address;
        public string Name;
        public sbyte Rssi;
        public byte[] Manufacturer;
        public byte[] ServiceUuid;
        public string Serial = "";
        public string Firmware = "";
        public byte Battery = 100;
        public bool Answers = true;
        /// <summary>False (dfu=mute): the bootloader takes the control point's writes but never answers them.</summary>
        public bool DfuAnswers = true;
        /// <summary>False (dfu=invalid): the bootloader answers the image's validation with an error.</summary>
        public bool DfuValidates = true;

        // Runtime state, kept while the file is re-read.
        public bool Dfu;
        public bool Notify;
        public int DfuStage;
        public int AppSize;
        public List<byte> Init = new List<byte>();
        public int Received;

        public string Id => string.Join(":", Address.Select(b => b.ToString("X2")));
    }

    public class Dongle : IDisposable
    {
        static readonly byte[] DFU_CP = Hex("000015311212EFDE1523785FEABCD123");
        static readonly byte[] DFU_PACKET = Hex("000015321212EFDE1523785FEABCD123");
        static readonly byte[] KEY = Hex("1E4A04193C533A17B4307C6D08D58F9E");
        static readonly byte[] OwnAddress = Hex("0012345678AB");

        readonly string tokenFile;
        readonly string link;
        readonly bool truncate;
        int master = -1, slave = -1;
        Thread reader;
        volatile bool stop;
        readonly object writeLock = new object();
        readonly List<byte> input = new List<byte>();

        DateTime fileTime;
        readonly Dictionary<string, Token> tokens = new Dictionary<string, Token>();
        readonly Dictionary<ushort, Token> links = new Dictionary<ushort, Token>();
        ushort nextHandle;
        bool connecting;
        int discovery, passes;
        Timer scanTimer;
        int scanMillis = 100;

        /// <summary>Path of the pty the library opens as its serial port.</summary>
        public string PortName { get; private set; }

        /// <summary>What the tokens were made to do: "beep AA:..", "key AA:.. hex", "dfu AA:.. n".</summary>
        public readonly BlockingCollection<string> Events = new BlockingCollection<string>();

        /// <param name="truncate">Answer the device init with a frame cut short, as a broken link would.</param>
        public Dongle(string tokenFile, string link = null, bool truncate = false)
        {
            this.tokenFile = tokenFile;
            this.link = link;
            this.truncate = truncate;

            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("cannot open a pty");
            PortName = Marshal.PtrToStringAnsi(ptsname(master));

            // The slave stays open here in raw mode, so reads on the master never fail while the
            // library has the port closed, and no byte is echoed or translated.
            slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);

            if (link != null)
            {
                unlink(link);
                symlink(PortName, link);
            }

            Load();
            reader = new Thread(Run) { IsBackground = true, Name = "Dongle" };
            reader.Start();
        }

        public void Dispose()
        {
            stop = true;
            reader?.Join();
            scanTimer?.Dispose();
            if (link != null)
                unlink(link);
            close(slave);
            close(master);
        }

        void Run()
        {
            var buffer = new byte[512];
            var fds = new[] { new PollFd { fd = master, events = POLLIN } };
            while (!stop)
            {
                fds[0].revents = 0;
                if (poll(fds, 1, 100) <= 0)
                    continue;
                var n = (int)read(master, buffer, (IntPtr)buffer.Length);
                if (n <= 0)
                {
                    Thread.Sleep(50);
                    continue;
                }
                input.AddRange(buffer.Take(n));

                // Commands: 01, opcode (low first), parameter length, parameters.
                while (true)
                {
                    while (input.Count > 0 && input[0] != 0x01)
                        input.RemoveAt(0);
                    if (input.Count < 4 || input.Count < 4 + input[3])
                        break;
                    var op = (ushort)(input[1] | input[2] << 8);
                    var p = input.GetRange(4, input[3]).ToArray();
                    input.RemoveRange(0, 4 + p.Length);
                    try
                    {
                        lock (tokens)
                            Command(op, p);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("dongle: command {0:X4}: {1}", op, e.Message);
                    }
                }
            }
        }

        void Command(ushort op, byte[] p)
        {
            switch (op)
            {
                case 0xFE00: // GAP_DeviceInit
                    if (truncate)
                    {
                        Send(Status(0, op).Take(5).ToArray());
                        return;
                    }
                    Send(Status(0, op));
                    Send(Vendor(0x0600, Cat(new byte[] { 0 }, Wire(OwnAddress), new byte[] { 0x1B, 0x00, 0x04 }, new byte[32])));
                    break;
                case 0xFE30: // GAP_SetParam
                    // Only parameter 0x02 is kept, as the scan time for the discovery timer; every
                    // other GAP_SetParam is answered with success and then dropped, whereas the
                    // real dongle would apply it.
                    if (p[0] == 0x02)
                        scanMillis = p[1] | p[2] << 8;
                    Send(Status(0, op));
                    break;
                case 0xFE04: // GAP_DeviceDiscoveryRequest
                    if (discovery != 0)
                    {
                        Send(Status(0x11, op));
                        return;
                    }
                    Send(Status(0, op));
                    Load();
                    var pass = discovery = ++passes;
                    foreach (var t in tokens.Values)
                        Send(Vendor(0x060D, Cat(new byte[] { 0, 0, 0 }, Wire(t.Address), new[] { (byte)t.Rssi }, Lv(Advert(t)))));
                    // The pass ends after the scan time set by GAP_SetParam, unless cancelled first.
                    scanTimer?.Dispose();
                    scanTimer = new Timer(_ => { lock (tokens) if (discovery == pass) Done(); }, null, scanMillis, Timeout.Infinite);
                    break;
                case 0xFE05: // GAP_DeviceDiscoveryCancel
                    Send(Status(0, op));
                    if (discovery != 0)
                        Done();
                    break;
                case 0xFE09: // GAP_EstablishLinkRequest: high duty, white list, address type, address
                    Send(Status(0, op));
                    var id = string.Join(":", p.Skip(3).Take(6).Reverse().Select(b => b.ToString("X2")));
                    if (tokens.TryGetValue(id, out var peer) && peer.Answers)
                    {
                        var h = nextHandle++;
                        links[h] = peer;
                        Thread.Sleep(5);
                        Send(Vendor(0x0605, Cat(new byte[] { 0, p[2] }, Wire(peer.Address), U16(h), U16(80), U16(0), U16(250), new byte[] { 0 })));
                    }
                    else
                        connecting = true;
                    break;
                case 0xFE0A: // GAP_TerminateLinkRequest: handle, reason
                    Send(Status(0, op));
                    var handle = (ushort)(p[0] | p[1] << 8);
                    if (handle == 0xFFFE)
                    {
                        // A cancelled connect ends with a failed link event.
                        if (connecting)
                            Send(Vendor(0x0605, Cat(new byte[] { 0x30, 0 }, new byte[6], U16(0), U16(0), U16(0), U16(0), new byte[] { 0 })));
                        connecting = false;
                    }
                    foreach (var h in links.Keys.Where(k => k == handle || handle == 0xFFFF).ToList())
                    {
                        links.Remove(h);
                        Send(Vendor(0x0606, Cat(new byte[] { 0 }, U16(h), new byte[] { 0x16 })));
                    }
                    break;
                case 0xFE11: // GAP_UpdateLinkParamReq
                    Send(Status(0, op));
                    break;
                case 0x1405: // HCI Read RSSI
                    var rh = (ushort)(p[0] | p[1] << 8);
                    Send(Complete(op, Cat(new byte[] { (byte)(links.ContainsKey(rh) ? 0 : 0x02) }, U16(rh), new[] { links.TryGetValue(rh, out var rt) ? (byte)rt.Rssi : (byte)127 })));
                    break;
                case 0x1009: // HCI Read BD_ADDR
                    Send(Complete(op, Cat(new byte[] { 0 }, Wire(OwnAddress))));
                    break;
                case 0x1001: // HCI Read Local Version Information
                    Send(Complete(op, new byte[] { 0, 0x06, 0x00, 0x00, 0x06, 0x0D, 0x00, 0x00, 0x00 }));
                    break;
                case 0xFD88: // GATT_DiscCharsByUUID: connection, start, end, uuid
                case 0xFDB4: // GATT_ReadUsingCharUUID
                case 0xFD8A: // GATT_ReadCharValue: connection, handle
                case 0xFD92: // GATT_WriteCharValue: connection, handle, value
                case 0xFDB6: // GATT_WriteNoRsp
                case 0xFDB2: // GATT_DiscAllChars
                    var conn = (ushort)(p[0] | p[1] << 8);
                    if (!links.TryGetValue(conn, out var token))
                    {
                        Send(Status(0x14, op)); // not connected
                        return;
                    }
                    Send(Status(0, op));
                    Thread.Sleep(2);
                    Gatt(op, conn, token, p);
                    break;
                default:
                    // Unknown vendor commands (0xFC00 and up) get status 0x01. Any other HCI
                    // command not handled above gets no event at all, whereas a real controller
                    // answers every command with a Command Status or Command Complete event.
                    if (op >= 0xFC00)
                        Send(Status(0x01, op));
                    break;
            }
        }

        void Done()
        {
            discovery = 0;
            // The pass always ends with status 0 and a device count of zero. The real dongle's
            // GAP_DeviceDiscoveryDone reports the devices it found and lists them, so here the
            // library learns of the tokens only from the device information events sent when the
            // pass starts.
            Send(Vendor(0x0601, new byte[] { 0, 0 }));
        }

        class Characteristic
        {
            public ushort Decl;
            public byte[] Uuid;
            public Func<byte[]> Read;
            public Action<byte[]> Write;
        }

        List<Characteristic> Table(Token t)
        {
            if (t.Dfu)
            {
                return new List<Characteristic>
                {
                    new Characteristic { Decl = 0x02, Uuid = Hex("2A00"), Read = () => Encoding.ASCII.GetBytes("DfuTarg") },
                    new Characteristic { Decl = 0x0D, Uuid = DFU_PACKET, Write = v => Packet(t, v) },
                    new Characteristic { Decl = 0x0F, Uuid = DFU_CP, Write = v => ControlPoint(t, v) },
                };
            }
            return new List<Characteristic>
            {
                new Characteristic { Decl = 0x02, Uuid = Hex("2A00"), Read = () => Encoding.ASCII.GetBytes(t.Name ?? "") },
                new Characteristic { Decl = 0x20, Uuid = Hex("2A25"), Read = () => Encoding.UTF8.GetBytes(t.Serial) },
                new Characteristic { Decl = 0x23, Uuid = Hex("2A26"), Read = () => Encoding.UTF8.GetBytes(t.Firmware) },
                new Characteristic { Decl = 0x26, Uuid = Hex("2A19"), Read = () => new[] { t.Battery } },
                new Characteristic { Decl = 0x29, Uuid = Hex("2A06"), Write = v => Events.Add("beep " + t.Id) },
                new Characteristic { Decl = 0x2C, Uuid = KEY, Write = v => Events.Add("key " + t.Id + " " + ToHex(v)) },
                // The application's DFU control point: 01 04 restarts the token in its bootloader.
                new Characteristic { Decl = 0x2F, Uuid = DFU_CP, Write = v => { if (v.Length == 2 && v[0] == 1) { t.Dfu = true; t.DfuStage = 0; } } },
            };
        }

        void Gatt(ushort op, ushort conn, Token t, byte[] p)
        {
            var table = Table(t);
            if (op == 0xFD88 || op == 0xFDB4)
            {
                // The start and end handles (bytes 2 to 5) are skipped, so the UUID is looked up
                // across the whole table; a real peer reports only characteristics inside the
                // requested range.
                var uuid = p.Skip(6).Reverse().ToArray();
                var c = table.FirstOrDefault(x => x.Uuid.SequenceEqual(uuid));
                if (c == null)
                {
                    Send(AttError(conn, 0x08, 0x0A)); // read by type: attribute not found
                    return;
                }
                // Declaration: properties, value handle, UUID; or the value attribute itself.
                var entry = op == 0xFD88
                    ? Cat(U16(c.Decl), new byte[] { 0x1A }, U16((ushort)(c.Decl + 1)), Wire(c.Uuid))
                    : Cat(U16((ushort)(c.Decl + 1)), c.Read?.Invoke() ?? new byte[0]);
                Send(Vendor(0x0509, Cat(new byte[] { 0 }, U16(conn), new[] { (byte)(entry.Length + 1), (byte)entry.Length }, entry)));
                Send(Vendor(0x0509, Cat(new byte[] { 0x1A }, U16(conn), new byte[] { 0 })));
            }
            else if (op == 0xFDB2)
            {
                // The requested handle range is ignored here too, and every characteristic in the
                // table is reported, each in its own event.
                foreach (var c in table)
                {
                    var entry = Cat(U16(c.Decl), new byte[] { 0x1A }, U16((ushort)(c.Decl + 1)), Wire(c.Uuid));
                    Send(Vendor(0x0509, Cat(new byte[] { 0 }, U16(conn), new[] { (byte)(entry.Length + 1), (byte)entry.Length }, entry)));
                }
                Send(Vendor(0x0509, Cat(new byte[] { 0x1A }, U16(conn), new byte[] { 0 })));
            }
            else if (op == 0xFD8A)
            {
                var h = p[2] | p[3] << 8;
                var c = table.FirstOrDefault(x => x.Decl + 1 == h && x.Read != null);
                if (c == null)
                {
                    Send(AttError(conn, 0x0A, 0x01));
                    return;
                }
                var value = c.Read();
                Send(Vendor(0x050B, Cat(new byte[] { 0 }, U16(conn), new[] { (byte)value.Length }, value)));
            }
            else
            {
                var h = p[2] | p[3] << 8;
                var value = p.Skip(4).ToArray();
                var c = table.FirstOrDefault(x => x.Decl + 1 == h && x.Write != null);
                var cccd = table.FirstOrDefault(x => x.Decl + 2 == h);
                if (c == null && cccd == null)
                {
                    if (op == 0xFD92)
                        Send(AttError(conn, 0x12, 0x03));
                    return;
                }
                if (op == 0xFD92)
                    Send(Vendor(0x0513, Cat(new byte[] { 0 }, U16(conn), new byte[] { 0 })));
                if (c != null)
                    c.Write(value);
                else
                    t.Notify = value.Length > 0 && value[0] == 1;
                if (pendingNotification != null)
                {
                    Thread.Sleep(2);
                    if (t.Notify && t.DfuAnswers)
                        Send(Vendor(0x051B, Cat(new byte[] { 0 }, U16(conn), new[] { (byte)(pendingNotification.Length + 2) }, U16(0x10), pendingNotification)));
                    pendingNotification = null;
                }
            }
        }

        byte[] pendingNotification;

        // The bootloader's control point (value handle 0x10): start, init packet, receive image,
        // validate, activate. Each step answers 10 <request> 01 by notification.
        void ControlPoint(Token t, byte[] v)
        {
            switch (v[0])
            {
                case 1: t.DfuStage = 1; t.Received = 0; t.Init.Clear(); break;
                case 2: if (v.Length > 1 && v[1] == 0) t.DfuStage = 2; else pendingNotification = new byte[] { 0x10, 2, 1 }; break;
                case 3: t.DfuStage = 3; break;
                case 4: pendingNotification = new byte[] { 0x10, 4, (byte)(t.Received == t.AppSize && t.DfuValidates ? 1 : 5) }; break;
                case 5:
                    Events.Add("dfu " + t.Id + " " + t.Received);
                    t.Dfu = false;
                    break;
            }
        }

        void Packet(Token t, byte[] v)
        {
            if (t.DfuStage == 1 && v.Length == 12)
            {
                // Sizes of softdevice, bootloader and application.
                t.AppSize = BitConverter.ToInt32(v, 8);
                pendingNotification = new byte[] { 0x10, 1, 1 };
            }
            else if (t.DfuStage == 2)
                t.Init.AddRange(v);
            else if (t.DfuStage == 3)
            {
                t.Received += v.Length;
                if (t.Received >= t.AppSize)
                    pendingNotification = new byte[] { 0x10, 3, 1 };
            }
        }

        byte[] Advert(Token t)
        {
            var ad = new List<byte>();
            if (t.Name != null)
                ad.AddRange(Cat(new[] { (byte)(t.Dfu ? 8 : t.Name.Length + 1), (byte)0x09 }, Encoding.ASCII.GetBytes(t.Dfu ? "DfuTarg" : t.Name)));
            if (t.Manufacturer != null && !t.Dfu)
                ad.AddRange(Cat(new[] { (byte)(t.Manufacturer.Length + 1), (byte)0xFF }, t.Manufacturer));
            if (t.ServiceUuid != null)
                ad.AddRange(Cat(new[] { (byte)(t.ServiceUuid.Length + 1), (byte)0x05 }, t.ServiceUuid));
            return ad.ToArray();
        }

        /// <summary>
        /// Reads the tokens file again when it changed; tokens keep their state by address.
        /// </summary>
        void Load()
        {
            var time = File.GetLastWriteTimeUtc(tokenFile);
            if (time == fileTime)
                return;
            fileTime = time;
            var seen = new HashSet<string>();
            foreach (var raw in File.ReadAllLines(tokenFile))
            {
                var f = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 4)
                    continue;
                var address = Hex(f[0].Replace(":", ""));
                var id = string.Join(":", address.Select(b => b.ToString("X2")));
                if (!tokens.TryGetValue(id, out var t))
                    tokens[id] = t = new Token { Address = address };
                seen.Add(id);
                t.Name = f[1] == "-" ? null : f[1];
                t.Rssi = sbyte.Parse(f[2], CultureInfo.InvariantCulture);
                t.Manufacturer = f[3] == "-" ? null : Hex(f[3]);
                foreach (var kv in f.Skip(4).Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2))
                {
                    switch (kv[0])
                    {
                        case "uuid": t.ServiceUuid = Hex(kv[1]); break;
                        case "serial": t.Serial = kv[1]; break;
                        case "firmware": t.Firmware = kv[1]; break;
                        case "battery": t.Battery = byte.Parse(kv[1], CultureInfo.InvariantCulture); break;
                        case "connect": t.Answers = kv[1] != "no"; break;
                        case "dfu": t.DfuAnswers = kv[1] != "mute"; t.DfuValidates = kv[1] != "invalid"; break;
                    }
                }
            }
            foreach (var gone in tokens.Keys.Where(k => !seen.Contains(k)).ToList())
                tokens.Remove(gone);
        }

        void Send(byte[] frame)
        {
            lock (writeLock)
                write(master, frame, (IntPtr)frame.Length);
        }

        static byte[] Vendor(ushort evt, byte[] data) => Cat(new byte[] { 0x04, 0xFF, (byte)(data.Length + 2) }, U16(evt), data);
        static byte[] Status(byte status, ushort op) => Vendor(0x067F, Cat(new[] { status }, U16(op), new byte[] { 0 }));
        static byte[] Complete(ushort op, byte[] data) => Cat(new byte[] { 0x04, 0x0E, (byte)(data.Length + 3), 0x01 }, U16(op), data);
        static byte[] AttError(ushort conn, byte req, byte err) => Vendor(0x0501, Cat(new byte[] { 0 }, U16(conn), new byte[] { 4, req, 1, 0, err }));
        static byte[] U16(ushort v) => new[] { (byte)v, (byte)(v >> 8) };
        static byte[] Lv(byte[] data) => Cat(new[] { (byte)data.Length }, data);
        static byte[] Wire(byte[] bigEndian) => bigEndian.Reverse().ToArray();
        static byte[] Cat(params byte[][] parts) => parts.SelectMany(x => x).ToArray();
        static string ToHex(byte[] b) => string.Concat(b.Select(x => x.ToString("X2")));
        static byte[] Hex(string s) => Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc")] static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int symlink(string target, string path);
        [DllImport("libc")] static extern int unlink(string path);
    }
}
