/*
 * Runs GKRDPService either under the Windows service control manager or, when launched
 * interactively, as a console loop that maps number keys to manual start, stop and power-event
 * calls on one shared instance.
 */
using System;
using System.ServiceProcess;
using GateKeeper.RDPLaunchService.Windows;

namespace GateKeeper.RDPLaunchService.Windows
{
    static class Program
    {
        static void Main(String[] args)
        {
            GKRDPService service = new GKRDPService();

            // This is false when the service control manager launches the process, which selects
            // the ServiceBase path.
            if (Environment.UserInteractive)
            {
                Console.WriteLine("1: Send suspend command");
                Console.WriteLine("2: Send resume command");
                Console.WriteLine("3: Send stop command");
                Console.WriteLine("4: Send start command");
                Console.WriteLine("ENTER: Send stop command and quit");

                // The service starts before the first key is read; key 4 calls ManualStart again
                // on the same instance.
                service.ManualStart(args);
                while (true)
                {
                    // Passing true keeps the pressed key from echoing; unlisted keys are ignored.
                    ConsoleKey key = Console.ReadKey(true).Key;
                    if (key == ConsoleKey.Enter)
                    {
                        break;
                    }

                    if (key == ConsoleKey.D1)
                    {
                        service.ManualPowerEvent(Microsoft.Win32.PowerModes.Suspend);
                    }
                    else if (key == ConsoleKey.D2)
                    {
                        service.ManualPowerEvent(Microsoft.Win32.PowerModes.Resume);
                    }
                    else if (key == ConsoleKey.D3)
                    {
                        service.ManualStop();
                    }
                    else if (key == ConsoleKey.D4)
                    {
                        service.ManualStart(args);
                    }
                }
                // Enter only breaks the loop, so quitting always ends with this stop call, even
                // after key 3.
                service.ManualStop();
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { service });
            }
        }
    }
}
