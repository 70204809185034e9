// Stands in for the management hub: starts it (Hub.cs) on https://localhost:{port} (default 3015) with
// a data file, and prints one line per call until Ctrl+C. With --provision it first points this
// computer's service at it (Hub.Provision).
using System;
using System.Linq;
using System.Threading;

namespace GateKeeper.Stubs.Hub
{
    static class Program
    {
        static int Main(string[] args)
        {
            var values = args.Where(a => !a.StartsWith("--")).ToList();
            if (values.Count < 1)
            {
                Console.Error.WriteLine("usage: Hub.exe <data-file> [<port>] [--provision]");
                return 2;
            }

            using (var hub = new Hub(values[0], values.Count > 1 ? int.Parse(values[1]) : 3015))
            {
                if (args.Contains("--provision"))
                {
                    hub.Provision();
                }

                var quit = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                hub.Answered += (route, status) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {route} {status}");
                Console.WriteLine(hub.Address);
                quit.WaitOne();
            }

            return 0;
        }
    }
}
