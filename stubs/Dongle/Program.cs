// Stands in for the TI CC2540 USB dongle: starts the pty peer (Dongle.cs) and prints the pty path,
// then one line for each thing a token was made to do (beep, key written, firmware flashed).
using System;
using System.Linq;
using System.Threading;

namespace GateKeeper.Stubs.Dongle
{
    static class Program
    {
        static int Main(string[] args)
        {
            var files = args.Where(a => !a.StartsWith("--")).ToList();
            if (files.Count < 1)
            {
                Console.Error.WriteLine("usage: Dongle.exe <tokens-file> [<link-path>] [--truncate]");
                return 2;
            }

            using (var dongle = new Dongle(files[0], files.Count > 1 ? files[1] : null, args.Contains("--truncate")))
            {
                var quit = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                Console.WriteLine(dongle.PortName);
                while (!quit.WaitOne(0))
                {
                    if (dongle.Events.TryTake(out var line, 200))
                        Console.WriteLine(line);
                }
            }
            return 0;
        }
    }
}
