using System;
using System.ServiceProcess;

namespace GateKeeper.Retail.Service
{
    internal static class Program
    {
        /// <summary>
        /// Runs under the service manager, or from a console with a key loop.
        /// </summary>
        static void Main(string[] args)
        {
            GKService service = new GKService();

            // Mono reports UserInteractive as false even in a terminal; there a console on stdin counts.
            if (Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null && !Console.IsInputRedirected))
            {
                Console.WriteLine("1: Send stop command");
                Console.WriteLine("2: Send start command");
                Console.WriteLine("ENTER: Send stop command and quit");

                service.ManualStart(args);

                while (true)
                {
                    var key = Console.ReadKey(true).Key;
                    if (key == ConsoleKey.Enter)
                    {
                        break;
                    }
                    else if (key == ConsoleKey.D1)
                    {
                        service.ManualStop();
                    }
                    else if (key == ConsoleKey.D2)
                    {
                        service.ManualStart(args);
                    }
                }

                service.ManualStop();
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { service });
            }
        }
    }
}
