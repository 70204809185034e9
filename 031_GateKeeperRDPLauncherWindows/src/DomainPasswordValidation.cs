/*
 * Checks a domain username and password against a server in two independent ways: an LDAP bind
 * using Negotiate authentication, and a PrincipalContext credential check. Both methods catch
 * every exception, log its message and return false instead of throwing.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.Security.Policy;
using System.Threading.Tasks;
using System.DirectoryServices.Protocols;
using Serilog;

namespace GateKeeper.RDPLauncher.Windows
{
    public static class DomainPasswordValidation
    {
        public static async Task<bool> LDAPValidationAsync(string domain, string username, string password, string server)
        {
            try
            {
                // Bind blocks, so it runs on a thread-pool thread. A bind that completes means the
                // server accepted the credential; a rejected one throws LdapException, which is
                // caught below.
                return await Task.Run(() =>
                {
                    using (var connection = new LdapConnection(new LdapDirectoryIdentifier(server), new NetworkCredential(username, password, domain), AuthType.Negotiate))
                    {
                        connection.Bind();
                        return true;
                    }
                });
            }
            catch (LdapException ex)
            {
                Log.Error("LDAPValidationAsync: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("LDAPValidationAsync: " + ex.Message);
                return false;
            }

        }

        public static bool DirectoryServicesValidation(string domain, string username, string password, string server)
        {
            try
            {
                using (var principalContext = new PrincipalContext(ContextType.Domain, server))
                {
                    return principalContext.ValidateCredentials($"{domain}\\{username}", password, ContextOptions.Negotiate);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unreachable server, yields false, the same result as a
                // wrong password.
                Log.Error("DirectoryServicesValidation: " + ex.Message);
                return false;
            }

        }
    }
}
