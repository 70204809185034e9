using System;
using System.Net;
using GateKeeper.Common;

namespace GateKeeper.DRAROTIX.Windows.Example
{
    /// <summary>
    /// An example host of the credential provider's pipe: it sets the Ping and FindCredentials
    /// handlers and serves gknamedpipe until ENTER. Arguments: the PIN that unlocks the offered
    /// credential (1234), its user name (this user's) and its password (none).
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string pin = args.Length > 0 ? args[0] : "1234";
            var credential = new NetworkCredential(args.Length > 1 ? args[1] : Environment.UserName, args.Length > 2 ? args[2] : "", ".");
            Guid userID = Guid.NewGuid(), deviceID = Guid.NewGuid(), credentialID = Guid.NewGuid();

            using (var manager = new Manager())
            {
                manager.OnPing = (sessionID, langID) =>
                {
                    Console.WriteLine($"Ping from session {sessionID}, language {langID}");
                    return new PingResponse { Show = true, Message = "Enter your GateKeeper PIN" };
                };
                manager.OnFindCredentials = (sessionID, enteredPin, background, usage) =>
                {
                    Console.WriteLine($"FindCredentials from session {sessionID} ({usage})");
                    var response = new FindCredentialsResponse();
                    if (enteredPin == pin)
                        response.Credentials.Add(new FindCredentialsResponseCredential { DisplayName = credential.UserName, Credential = credential, UserID = userID, DeviceID = deviceID, CredentialID = credentialID });
                    else
                        response.Message = "Incorrect PIN";
                    return response;
                };
                manager.Start();
                Console.WriteLine("Serving gknamedpipe; ENTER stops");
                Console.ReadLine();
            }
        }
    }
}
