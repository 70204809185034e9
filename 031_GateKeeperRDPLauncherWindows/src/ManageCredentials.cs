/*
 * Wraps the credential service calls for the RDP launcher. It reports a launch, fetches stored
 * credentials and filters them by domain, decrypts one credential, and adds or updates a
 * credential. It also validates a password against a domain controller and builds the cmdkey and
 * mstsc command lines from the shared GKRDPProfile state. Both fetch methods keep only
 * DomainJoined and RDP credentials. Failed service results become null, an empty list or false
 * rather than exceptions. RDPCommandLines reads GKRDPProfile.RDPCredential, so that credential
 * must be set before it is called.
 */
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using GateKeeper.RDPLauncherCommon.Windows;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GateKeeper.RDPLauncher.Windows
{
    public static class ManageCredentials
    {
        public static async Task<Result> LaunchedRDP()
        {
            // Reports an "RDP" add-on launch and hands the service's Result back unchanged.
            var result = await APICalls.LaunchedAddOnApp("RDP");

            return result;
        }


        public static async Task<Credential> FetchDomainCredential(string domain)
        {
            var result = await APICalls.GetCredentials();

            if(result.Succeeded == true)
            {
                var domainCredentials = result.Data.Where(x => x.Type == CredentialType.DomainJoined || x.Type == CredentialType.RDP).ToList();

                if(domainCredentials.Count > 0)
                {
                    // A case-insensitive substring match: "corp" matches both "corp.com" and
                    // "mycorp.com".
                    var selectedCredentials = domainCredentials.Where(x => x.Domain.ToLower().Contains(domain.ToLower())).ToList();

                    if(selectedCredentials.Count > 1)
                    {
                        // When several credentials match, an exact domain match wins. For
                        // "corp.com", with stored domains "eu.corp.com" and "corp.com", the
                        // "corp.com" entry is returned; without an exact match, the first
                        // substring match in service order is returned.
                        var exactDomainCredentials = selectedCredentials.Where(x => x.Domain.ToLower() == domain.ToLower()).ToList();

                        if (exactDomainCredentials.Count > 0)
                        {
                            return exactDomainCredentials.FirstOrDefault();
                        }

                        return selectedCredentials.FirstOrDefault();
                    }
                    else  if (selectedCredentials.Count == 1)
                    {
                        return selectedCredentials.FirstOrDefault();
                    }
                }
            }

            // Reached when the service call fails or no credential's domain contains the requested
            // name.
            return null;
        }

        public static async Task<List<Credential>> FetchDomainCredentials(string domain)
        {
            var result = await APICalls.GetCredentials();

            if (result.Succeeded == true)
            {
                // Uses the same type filter as FetchDomainCredential, but matching goes through
                // IsDomainMatch instead of a substring test.
                var domainCredentials = result.Data.Where(x => x.Type == CredentialType.DomainJoined || x.Type == CredentialType.RDP).ToList();

                if (domainCredentials.Count > 0)
                {
                    // Only the exact domain or its subdomains match
                    var matchingCredentials = domainCredentials
                        .Where(x => IsDomainMatch(x.Domain, domain))
                        .ToList();

                    // Return the matched credentials list
                    return matchingCredentials;
                }
            }

            // Return an empty list if no credentials are found
            return new List<Credential>();
        }

        /// <summary>
        /// Matching works in both directions: "a.corp.com" and "corp.com" match each other, but
        /// "xcorp.com" does not match "corp.com" because a dot must come before the shorter name.
        /// </summary>
        private static bool IsDomainMatch(string credentialDomain, string domain)
        {
            // Both names are lowercased so that every comparison below ignores case.
            credentialDomain = credentialDomain.ToLower();
            domain = domain.ToLower();

            // Exact domain match
            if (credentialDomain == domain)
                return true;

            // Check if credentialDomain is a subdomain of domain (e.g., "subdomain.example.com" matches "example.com")
            if (credentialDomain.EndsWith("." + domain))
                return true;

            // Check if domain is a subdomain of credentialDomain (e.g., "example.com" matches "subdomain.example.com")
            if (domain.EndsWith("." + credentialDomain))
                return true;

            // Ensure partial matches don't mistakenly pass
            return false;
        }

        public static async Task<Credential> DecryptDomainCredential(Guid id)
        {
            // Returns the decrypted credential from the service, or null when the call does not
            // succeed.
            var result = await APICalls.DecryptCredential(id);

            if(result.Succeeded == true)
            {
                return result.Data;
            }
            else
            {
                return null;
            }
        }

        public static async Task<bool> ValidateDomainCredentialAsync(string domain, string username, string password, string server)
        {
            // Runs both checks one after the other, in this order. The LDAP check runs even when
            // the first check has already succeeded.
            bool dsResult = await Task.Run(() => DomainPasswordValidation.DirectoryServicesValidation(domain, username, password, server));
            bool ldapResult = await DomainPasswordValidation.LDAPValidationAsync(domain, username, password, server);

            // The credential counts as valid if either method accepts it.
            return (dsResult || ldapResult);
        }

        /// <summary>
        /// The command lines of a launch: cmdkey's, which stores the profile's credential for the server, and
        /// mstsc's, which opens the server (through the gateway, if one is set) or the .rdp file.
        /// </summary>
        public static (string, string) RDPCommandLines()
        {
            string rdpFileLocation = GKRDPProfile.RDPLaunchSettings.RdpFileLocation;
            string serverAddress = GKRDPProfile.RDPLaunchSettings.ServerAddress;
            string gatewayAddress = GKRDPProfile.RDPLaunchSettings.GatewayHostname;
            // Domain "corp" and username "alice" give "corp\alice".
            string userName = GKRDPProfile.RDPCredential.Domain + "\\" + GKRDPProfile.RDPCredential.Username;
            // The password is wrapped in quotes so that spaces inside it stay part of a single
            // argument.
            string password = "\"" + GKRDPProfile.RDPCredential.Password + "\"";

            // For server "srv01" this produces /generic:TERMSRV/srv01 /user:corp\alice /pass:"…".
            string command1 = "/generic:TERMSRV/" + serverAddress + " /user:" + userName + " /pass:" + password;
            string command2gatewayAddress = string.IsNullOrEmpty(gatewayAddress) ? "" : " /g:" + gatewayAddress;
            // A quoted .rdp file path takes precedence over the server address. The gateway is
            // added only in the /v: form, for example "/v:srv01 /g:gw.corp.com".
            string command2 = string.IsNullOrEmpty(rdpFileLocation) ? "/v:" + serverAddress + command2gatewayAddress : "\"" + rdpFileLocation + "\"";

            return (command1, command2);
        }

        public static async Task<bool> AddDomainCredential(Credential credential)
        {
            // The type is set to RDP whatever the source credential's type was. No ID is sent.
            var result = await APICalls.CreateCredential(new UpdateCredentialDto()
            {
                Type = CredentialType.RDP,
                Username = credential.Username,
                Domain = credential.Domain,
                Password = credential.Password

            });

            // Only the success flag of the service result is passed on.
            return result.Succeeded;
        }

        public static async Task<bool> UpdateDomainCredential(Credential credential)
        {
            // Unlike AddDomainCredential, this sends the credential's ID along with its fields.
            var result = await APICalls.UpdateCredential(new UpdateCredentialDto()
            {
                ID = credential.ID,
                Type = CredentialType.RDP,
                Username = credential.Username,
                Domain = credential.Domain,
                Password = credential.Password

            });

            return result.Succeeded;
        }
    }
}
