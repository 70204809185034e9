using System;
using System.Collections.Concurrent;
using System.ServiceProcess;

namespace GateKeeper.Common
{
    /// <summary>
    /// Exposes the protected ServiceBase lifecycle hooks so the service can be driven outside the
    /// Service Control Manager.
    /// </summary>
    public class GKServiceBase : ServiceBase
    {
        public void ManualStart(string[] args)
        {
            this.OnStart(args);
        }

        public void ManualStop()
        {
            this.OnStop();
        }

        public void ManualPause()
        {
            this.OnPause();
        }

        public void ManualContinue()
        {
            this.OnContinue();
        }

        /// <summary>
        /// A service's Main: runs it under the service manager, or from a console with a key loop.
        /// </summary>
        public void Run(string[] args)
        {
            // Mono reports UserInteractive as false even in a terminal; there a console on stdin counts.
            if (Environment.UserInteractive || (Type.GetType("Mono.Runtime") != null && !Console.IsInputRedirected))
            {
                Console.WriteLine("1: Send stop command");
                Console.WriteLine("2: Send start command");
                Console.WriteLine("ENTER: Send stop command and quit");

                ManualStart(args);

                while (true)
                {
                    // With the output redirected Mono's ReadKey returns at once: read lines then, "1", "2" or an empty one for ENTER.
                    var key = Console.IsOutputRedirected ? (ConsoleKey)((Console.ReadLine() ?? "").Trim() + "\r")[0] : Console.ReadKey(true).Key;
                    if (key == ConsoleKey.Enter)
                    {
                        break;
                    }
                    else if (key == ConsoleKey.D1)
                    {
                        ManualStop();
                    }
                    else if (key == ConsoleKey.D2)
                    {
                        ManualStart(args);
                    }
                }

                ManualStop();
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] { this });
            }
        }
    }
}
