// Stands in for Okta: starts the authn stand-in (OktaServer.cs) on https://localhost:{port} (default 3055)
// with a data file, prints the host to put in the launch settings' OktaURL, then one line per call until Ctrl+C.
using System;
using System.Threading;

namespace GateKeeper.Stubs.OktaServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: OktaServer.exe <data-file> [<port>]");
                return 2;
            }

            using (var okta = new OktaServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 3055))
            {
                var quit = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                okta.Answered += (route, status) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {route} {status}");
                Console.WriteLine(okta.Host);
                quit.WaitOne();
            }

            return 0;
        }
    }
}
