using System;
using System.Collections.Generic;
using System.Linq;

namespace GateKeeper.API.Example
{
    /// <summary>
    /// Connects to the GateKeeper service on this computer through the SDK's APIChannel and prints the
    /// users whose tokens are near, then the last lock and the last unlock that the service reports.
    /// </summary>
    internal class Program
    {
        private static int Main()
        {
            using (var api = new APIChannel())
            {
                if (!api.ConnectAPI())
                {
                    Console.WriteLine("The GateKeeper service is not running.");
                    return 1;
                }

                Console.WriteLine("Service version: " + api.ServiceVersion);

                var nearby = api.NearbyUsers;
                Console.WriteLine("Nearby users: " + nearby.Count);
                foreach (var user in nearby)
                    Console.WriteLine($"  {user.DisplayName} <{user.Email}> token {user.DeviceAddress}");

                Print("Last lock", api.LockEvents);
                Print("Last unlock", api.UnlockEvents);
            }
            return 0;
        }

        private static void Print(string title, List<LockUnlockEventArgs> events)
        {
            var last = events.OrderByDescending(e => e.Time).FirstOrDefault();
            Console.WriteLine(last == null ? title + ": none" : $"{title}: {last.Time:yyyy-MM-dd HH:mm:ss} {last.User?.DisplayName}");
        }
    }
}
