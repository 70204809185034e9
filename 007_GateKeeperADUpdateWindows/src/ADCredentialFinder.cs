using System;
using System.Linq;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;

namespace GateKeeper.ADUpdate.Windows
{
    /// <summary>
    /// ADUpdateWindow's search for the credential to change, from its arguments (an id and the days to expiry, or
    /// none). It shows its progress through the window's status text and reveals the inputs on a match.
    /// </summary>
    internal class ADCredentialFinder
    {
        private string InputId { get; }
        private string ExpiryDays { get; }
        private readonly Action<string, bool> SetStatusText;
        private readonly Action EnableInputs;
        private readonly Action ShowInputs;

        public ADCredentialFinder(string id, string expiryDays, Action<string, bool> setStatusText, Action enableInputs, Action showInputs)
        {
            InputId = id;
            ExpiryDays = expiryDays;
            SetStatusText = setStatusText;
            EnableInputs = enableInputs;
            ShowInputs = showInputs;
        }

        /// <summary>
        /// Returns the stored directory credential for the signed-in user on this machine's joined
        /// domain, or null after setting an error status. With no InputId it searches every
        /// credential of type AD_S. With an InputId it checks only that one credential.
        /// </summary>
        internal async Task<Credential> FindMatchedCredential()
        {
            var domain = MachineDomainUtilities.JoinedDomain;

            if (MachineDomainUtilities.LogonAuthority != LogonAuthority.Domain || string.IsNullOrEmpty(domain))
            {
                SetStatusText("This machine is not joined to an on-premise Active Directory domain.", true);
                return null;
            }

            var normalizedJoinedDomain = MachineDomainUtilities.NormalizeDomain(domain);
            var normalizedCurrentUserName = MachineDomainUtilities.NormalizeUsername(Environment.UserName);

            if (string.IsNullOrEmpty(InputId))
            {
                SetStatusText("Checking for GateKeeper User...", false);
                var userResult = await APICalls.GetUser();

                if (!userResult.Succeeded)
                {
                    SetStatusText("GateKeeper User not connected. Please login with your GateKeeper token and try again.", true);
                    return null;
                }

                SetStatusText("Checking for Active Directory credentials...", false);
                var credentialsResult = await APICalls.GetCredentials();

                if (credentialsResult.Succeeded)
                {
                    var adDirectoryCredentials = credentialsResult.Data.Where(x => x.Type == CredentialType.AD_S).ToList();

                    if (adDirectoryCredentials.Count > 0)
                    {
                        // FirstOrDefault takes the first match in the order the API returns, so
                        // duplicate matches resolve to the earliest one.
                        var matchedCredential = adDirectoryCredentials.FirstOrDefault(credential =>
                        {
                            var normalizedCredentialDomain = MachineDomainUtilities.NormalizeDomain(credential.Domain);
                            // A credential matches only if its domain and username are non-empty,
                            // both equal the normalized machine domain and user name ignoring
                            // case, and it has no parent credential. Username is compared raw
                            // against the normalized current user name.
                            return !string.IsNullOrEmpty(credential.Domain)
                                && !string.IsNullOrEmpty(credential.Username) 
                                && normalizedCredentialDomain.Equals(normalizedJoinedDomain, StringComparison.OrdinalIgnoreCase)
                                && credential.Username.Equals(normalizedCurrentUserName, StringComparison.OrdinalIgnoreCase)
                                && !credential.ParentCredentialId.HasValue;
                        });

                        if (matchedCredential != null)
                        {
                            EnableInputs();
                            ShowInputs();
                            SetStatusText("Would you like to change the password for this account?", false);
                            return matchedCredential;
                        }
                        else
                        {
                            SetStatusText("Currently logged in account is NOT part of your GateKeeper profile. This password cannot be updated by you.", true);
                            return null;
                        }
                    }
                    else
                    {
                        SetStatusText("No Active Directory credentials found.", true);
                        return null;
                    }
                }
                else
                {
                    SetStatusText("Error fetching credentials.", true);
                    return null;
                }
            }
            else
            {
                var inputCredentialResult = await APICalls.GetCredential(InputId);
                if (inputCredentialResult.Succeeded)
                {
                    var inputCredential = inputCredentialResult.Data;
                    var normalizedCredentialDomain = MachineDomainUtilities.NormalizeDomain(inputCredential.Domain);
                    var isMatched = !string.IsNullOrEmpty(inputCredential.Domain)
                        && !string.IsNullOrEmpty(inputCredential.Username)
                        && normalizedCredentialDomain.Equals(normalizedJoinedDomain, StringComparison.OrdinalIgnoreCase)
                        && inputCredential.Username.Equals(normalizedCurrentUserName, StringComparison.OrdinalIgnoreCase)
                        && !inputCredential.ParentCredentialId.HasValue;

                    if (isMatched)
                    {
                        // ExpiryDays is inserted as given by the caller. It is only used in this
                        // message.
                        SetStatusText($"Your password is expiring in {ExpiryDays} days. Do you want to change it now?", false);
                        EnableInputs();
                        ShowInputs();

                        return inputCredential;
                    }
                    else
                    {
                        SetStatusText("The provided credential does not match your Active Directory credentials.", true);
                        return null;
                    }
                }
                else
                {
                    SetStatusText("Error fetching credential.", true);
                    return null;
                }
            }
        }
    }
}
