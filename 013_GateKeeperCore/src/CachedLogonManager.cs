/*
 * Keeps a small database-backed cache of logons that can be checked later. Each entry stores an
 * HMAC-SHA256 verifier of domain, username and password, not the password itself.
 * AddOrUpdateCachedLogonAsync computes the verifier, inserts or refreshes the entry found by a
 * case-insensitive username and domain match, then trims the cache by least recent access.
 * HasMatchingCachedLogonAsync recomputes the verifier for a supplied password, compares it with
 * the stored one and refreshes the access time on a match. The HMAC key is a 32-byte machine
 * secret kept encrypted in the registry and created on first use, and the public methods log
 * exceptions and return false.
 */
using GateKeeper.Common;
using GateKeeper.Cryptography;
using GateKeeper.DBSecure.Models;
using GateKeeper.Registry;
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace GateKeeper.Core
{
    public class CachedLogonManager : ICachedLogonManager
    {
        private readonly IAppContext _context;

        /// <summary>
        /// Upper bound on stored entries. It is enforced only after an add or update, by evicting
        /// the entries with the oldest LastAccessUtc.
        /// </summary>
        private const int MaxCachedLogons = 10;

        public CachedLogonManager(IAppContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        private DBSecure.DBAccessSecure DBAccessSecure => _context.DBAccessSecure;

        /// <summary>
        /// Refreshes the access time of an entry without checking any password, which moves that
        /// entry later in eviction order. Returns false when no entry matches or when a lookup or
        /// update throws.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> MarkCachedLogonUsedAsync(string username, string domain)
        {
            try
            {
                var existing = await DBAccessSecure.GetCachedLogonAsync(x => x.Username.Equals(username, StringComparison.OrdinalIgnoreCase) && x.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));
                if (existing == null) return false;
                existing.LastAccessUtc = DateTime.UtcNow;
                await DBAccessSecure.UpdateCachedLogonAsync(existing);
                return true;
            }
            catch (Exception e)
            {
                LogHelper.Warn($"MarkCachedLogonUsedAsync failed: {e.Message}");
                return false;
            }
        }

        public async System.Threading.Tasks.Task<bool> AddOrUpdateCachedLogonAsync(string username, string domain, string password)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(domain) ||
                    string.IsNullOrWhiteSpace(username) ||
                    string.IsNullOrEmpty(password))
                {
                    LogHelper.Warn("AddOrUpdateCachedLogonAsync called with empty parameters");
                    return false;
                }

                // The verifier is computed before any lookup, so empty input or a missing or
                // malformed machine secret stops the method before the database is touched.
                var verifier = ComputePasswordVerifier(username, domain, password);
                if (verifier == null)
                {
                    LogHelper.Warn("AddOrUpdateCachedLogonAsync: verifier unavailable, cache disabled");
                    return false;
                }

                var now = DateTime.UtcNow;
                var existing = await DBAccessSecure.GetCachedLogonAsync(x =>
                    x.Username.Equals(username, StringComparison.OrdinalIgnoreCase) &&
                    x.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    // The lookup ignores case, so the stored names may differ in case from the
                    // caller's. The verifier input is not case-folded, so it is rebuilt from the
                    // stored names to match what HasMatchingCachedLogonAsync computes from the
                    // same record. It falls back to the caller-based verifier if this returns
                    // null.
                    existing.PasswordVerifier = ComputePasswordVerifier(existing.Username, existing.Domain, password) ?? verifier;
                    existing.LastSuccessfulLogonUtc = now;
                    existing.LastAccessUtc = now;
                    await DBAccessSecure.UpdateCachedLogonAsync(existing);
                    LogHelper.Info($"Updated cached logon for {domain}\\{username}");
                }
                else
                {
                    var entity = new GKCachedLogon
                    {
                        Domain = domain,
                        Username = username,
                        PasswordVerifier = verifier,
                        LastSuccessfulLogonUtc = now,
                        LastAccessUtc = now
                    };
                    // The same update call is used to store a newly created entity.
                    await DBAccessSecure.UpdateCachedLogonAsync(entity);
                    LogHelper.Info($"Created cached logon for {domain}\\{username}");
                }

                // Runs after every successful write. Eviction failures are logged inside it and do
                // not change the true result.
                await EnforceCacheLimitAsync();
                return true;
            }
            catch (Exception e)
            {
                LogHelper.Warn($"AddOrUpdateCachedLogonAsync failed: {e.Message}");
                return false;
            }
        }

        public async System.Threading.Tasks.Task<bool> HasMatchingCachedLogonAsync(string username, string domain, string password)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(domain) ||
                    string.IsNullOrWhiteSpace(username) ||
                    string.IsNullOrEmpty(password))
                {
                    LogHelper.Warn("Username, domain and password cannot be empty");
                    return false;
                }

                var existing = await DBAccessSecure.GetCachedLogonAsync(x =>
                    x.Username.Equals(username, StringComparison.OrdinalIgnoreCase) &&
                    x.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    LogHelper.Info($"No matched cached logon for {domain}\\{username}");
                    return false;
                }

                // Built from the stored names, as in the update path, so a caller who types the
                // username or domain in a different case still matches.
                var stored = ComputePasswordVerifier(existing.Username, existing.Domain, password);
                if (stored == null)
                {
                    LogHelper.Info($"ComputePasswordVerifier returned null");
                    return false;
                }

                // On a mismatch the method returns before the access time is touched, so failed
                // attempts do not affect eviction order.
                if (!CommonUtilities.ConstantTimeEquals(existing.PasswordVerifier, stored))
                {
                    LogHelper.Warn($"Cached logon verifier mismatch for {domain}\\{username}");
                    return false;
                }

                existing.LastAccessUtc = DateTime.UtcNow;
                await DBAccessSecure.UpdateCachedLogonAsync(existing);
                LogHelper.Info($"Cached logon matched for {domain}\\{username}");

                return true;
            }
            catch (Exception e)
            {
                LogHelper.Error($"HasMatchingCachedLogonAsync failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The message is the trimmed domain, a backslash, the trimmed username, a zero byte, then
        /// the untrimmed password, all in UTF-8, keyed with the machine secret. For example, domain
        /// "CORP ", username "ann" and password "pw" give the identity "CORP\ann" of 8 bytes, so
        /// the message is 8+1+2 = 11 bytes and the result is a 32-byte hash. Returns null on empty
        /// input, when no secret is available, or on any exception.
        /// </summary>
        private byte[] ComputePasswordVerifier(string username, string domain, string password)
        {
            if (string.IsNullOrWhiteSpace(domain) ||
                string.IsNullOrWhiteSpace(username) ||
                string.IsNullOrEmpty(password))
            {
                LogHelper.Warn("Username, domain and password cannot be empty");
                return null;
            }

            try
            {
                if (!TryGetMachineSecret(out var secret))
                    return null;

                var normalizedIdentity = domain.Trim() + "\\" + username.Trim();
                var identityBytes = Encoding.UTF8.GetBytes(normalizedIdentity);
                var passwordBytes = Encoding.UTF8.GetBytes(password);

                using (var hmac = new HMACSHA256(secret))
                {
                    var message = new byte[identityBytes.Length + 1 + passwordBytes.Length];
                    System.Buffer.BlockCopy(identityBytes, 0, message, 0, identityBytes.Length);
                    // Without the zero byte, "CORP\ann" with password "pw" and "CORP\annp" with
                    // password "w" would produce identical messages. The separator keeps the
                    // identity and password boundary distinct.
                    message[identityBytes.Length] = 0x00;
                    System.Buffer.BlockCopy(passwordBytes, 0, message, identityBytes.Length + 1, passwordBytes.Length);
                    return hmac.ComputeHash(message);
                }
            }
            catch (Exception e)
            {
                LogHelper.Error($"ComputePasswordVerifier failed: {e}");
                return null;
            }
        }

        /// <summary>
        /// Reads the registry value, decrypts it with CryptoService to a Base64 string, decodes it,
        /// and accepts it only if it is exactly 32 bytes. When nothing is stored, a random value is
        /// generated, encrypted and written first. That new value passes through the same Base64
        /// and 32-byte checks. On any failure, including invalid Base64, it returns false and
        /// leaves the secret null.
        /// </summary>
        private static bool TryGetMachineSecret(out byte[] secret)
        {
            secret = null;
            try
            {
                byte[] stored = RegistryAccess.ReadCacheLogonKey();
                string sealed_;

                if (stored == null || stored.Length == 0)
                {
                    sealed_ = CryptoService.GenerateRandomPassword();
                    stored = CryptoService.Encrypt(sealed_);
                    RegistryAccess.WriteCacheLogonKey(stored);
                    LogHelper.Info("Created new cached-logon machine secret.");
                }
                else
                {
                    sealed_ = CryptoService.Decrypt(stored);
                }

                // A blank decrypted value yields false rather than an empty HMAC key.
                if (string.IsNullOrWhiteSpace(sealed_)) return false;

                var raw = Convert.FromBase64String(sealed_);
                if (raw.Length != 32) return false;

                secret = raw;
                return true;
            }
            catch (Exception e)
            {
                LogHelper.Warn($"Cached-logon secret unavailable: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Counts all entries with a null filter and returns early at ten or fewer. Otherwise it
        /// loads them all, sorts them by LastAccessUtc ascending and deletes the surplus oldest.
        /// For example, 12 entries give an excess of 2, so the two least recently accessed are
        /// removed. Exceptions are logged and not rethrown.
        /// </summary>
        private async System.Threading.Tasks.Task EnforceCacheLimitAsync()
        {
            try
            {
                int count = await DBAccessSecure.CountCachedLogonsAsync(null);
                if (count <= MaxCachedLogons)
                    return;

                int excess = count - MaxCachedLogons;
                var all = await DBAccessSecure.GetCachedLogonsAsync(null);
                var toEvict = all.OrderBy(x => x.LastAccessUtc).Take(excess).ToList();

                if (!toEvict.Any())
                    return;

                await DBAccessSecure.DeleteCachedLogonsAsync(toEvict);
                LogHelper.Info($"Evicted {toEvict.Count} cached logon(s) (LRU)");
            }
            catch (Exception e)
            {
                LogHelper.Warn($"Cached-logon eviction failed: {e.Message}");
            }
        }
    }
}
