/*
 * Runs one GKRemoteService instance in one of two ways. If the process is interactive, or on Mono
 * with a console on stdin, it runs as a console program that starts at once and then reads keys.
 * Otherwise it runs under the Windows service controller.
 */
using System;
using System.ServiceProcess;

namespace GateKeeper.Service.Remote
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            GKRemoteService remoteService = new GKRemoteService();

            // Mono reports UserInteractive as false even in a terminal; there a console on stdin counts.
            if (Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null && !Console.IsInputRedirected))
            {
                Console.WriteLine("1: Send stop command");
                Console.WriteLine("2: Send start command");
                Console.WriteLine("ENTER: Send stop command and quit");

                remoteService.ManualStart(args);

                while (true)
                {
                    // Passing true keeps the key from being echoed. Keys other than Enter, 1 and 2
                    // are ignored.
                    var key = Console.ReadKey(true).Key;
                    if (key == ConsoleKey.Enter)
                    {
                        break;
                    }
                    else if (key == ConsoleKey.D1)
                    {
                        remoteService.ManualStop();
                    }
                    else if (key == ConsoleKey.D2)
                    {
                        remoteService.ManualStart(args);
                    }
                }

                // This stop also runs if 1 already stopped the service.
                remoteService.ManualStop();
            }
            else
            {
                ServiceBase[] ServicesToRun = new ServiceBase[]
                {
                    remoteService,
                };
                // Blocks until the service controller stops the service.
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
