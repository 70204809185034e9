using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net;
using System.Security.Principal;
using GateKeeper.Common;

namespace GateKeeper.Core
{
    /// <summary>
    /// Checks and changes Windows account passwords, local or in Active Directory. A domain that
    /// is empty or this machine's name means a local account.
    /// </summary>
    public static class ADUtilities
    {
        private static bool IsLocal(string domain) =>
            string.IsNullOrEmpty(domain) || string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        private static PrincipalContext OpenContext(string domain, string username = null, string password = null) =>
            IsLocal(domain) ? new PrincipalContext(ContextType.Machine) : new PrincipalContext(ContextType.Domain, domain, username, password);

        /// <summary>
        /// True when Windows accepts the password for the account.
        /// </summary>
        public static bool ValidateCredential(string username, string domain, string password)
        {
            return GateKeeper.Common.Native.ValidateLogin(new NetworkCredential(username, password, domain));
        }

        /// <summary>
        /// True when the password is accepted and the account is a member, directly or through a
        /// group, of this machine's Administrators group.
        /// </summary>
        public static bool ValidateAdminCredential(string username, string domain, string password)
        {
            if (!ValidateCredential(username, domain, password))
            {
                return false;
            }

            try
            {
                var administratorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                using (var context = OpenContext(domain, username, password))
                using (var user = UserPrincipal.FindByIdentity(context, username))
                using (var machine = new PrincipalContext(ContextType.Machine))
                using (var administrators = GroupPrincipal.FindByIdentity(machine, IdentityType.Sid, administratorsSid.Value))
                {
                    return user != null && administrators != null && administrators.GetMembers(true).Any(member => member.Sid == user.Sid);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "ValidateAdminCredential failed");
                return false;
            }
        }

        /// <summary>
        /// Changes the account's password from the old one to the new one.
        /// </summary>
        public static Result ChangeADPassword(string username, string domain, string oldPassword, string newPassword)
        {
            try
            {
                using (var context = OpenContext(domain, username, oldPassword))
                using (var user = UserPrincipal.FindByIdentity(context, username))
                {
                    if (user == null)
                    {
                        return Result.Fail("User not found", HttpStatusCode.NotFound);
                    }

                    user.ChangePassword(oldPassword, newPassword);
                    return Result.Success();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "ChangeADPassword failed");
                return Result.Fail(ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Whole days until the domain account's password expires: 0 once expired, -1 when it never
        /// expires or cannot be read.
        /// </summary>
        public static int PasswordExpiryDays(string username, string domain)
        {
            try
            {
                using (var context = OpenContext(domain))
                using (var user = UserPrincipal.FindByIdentity(context, username))
                {
                    if (user == null)
                    {
                        return -1;
                    }

                    var entry = (DirectoryEntry)user.GetUnderlyingObject();
                    entry.RefreshCache(new[] { "msDS-UserPasswordExpiryTimeComputed" });
                    var value = entry.Properties["msDS-UserPasswordExpiryTimeComputed"].Value;
                    if (value == null)
                    {
                        return -1;
                    }

                    // A large integer (FILETIME); 0 and Int64.MaxValue mean no expiry.
                    long fileTime = value is long l ? l : ConvertLargeInteger(value);
                    if (fileTime <= 0 || fileTime == long.MaxValue)
                    {
                        return -1;
                    }

                    var days = (DateTime.FromFileTimeUtc(fileTime) - DateTime.UtcNow).TotalDays;
                    return days <= 0 ? 0 : (int)Math.Ceiling(days);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "PasswordExpiryDays failed");
                return -1;
            }
        }

        /// <summary>
        /// ADSI hands large integers over as a COM object with HighPart and LowPart.
        /// </summary>
        private static long ConvertLargeInteger(object largeInteger)
        {
            var type = largeInteger.GetType();
            int highPart = (int)type.InvokeMember("HighPart", System.Reflection.BindingFlags.GetProperty, null, largeInteger, null);
            int lowPart = (int)type.InvokeMember("LowPart", System.Reflection.BindingFlags.GetProperty, null, largeInteger, null);
            return ((long)highPart << 32) | (uint)lowPart;
        }
    }
}
