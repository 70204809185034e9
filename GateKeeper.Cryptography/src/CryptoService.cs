using System;
using System.Linq;
using System.Security.Cryptography;
using Serilog;

namespace GateKeeper.Cryptography;

public static class CryptoService
{
    /// <summary>
    /// Writes the format Decrypt reads: 16 random bytes of entropy, then the DPAPI (CurrentUser)
    /// output for the UTF-8 text. A null text gives null.
    /// </summary>
    public static byte[] Encrypt(string data)
    {
        if (data == null)
        {
            return null;
        }

        var entropy = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(entropy);
        }
        var encryptedData = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(data), entropy, DataProtectionScope.CurrentUser);
        return entropy.Concat(encryptedData).ToArray();
    }

    public static string Decrypt(byte[] data)
    {
        if (data == null)
        {
            return string.Empty;
        }

        try
        {
            // Decrypt the combined data
            var entropy = data.Take(16).ToArray();  // Take the first 16 bytes as entropy
            // Unprotect only succeeds for the same Windows user and the same 16 entropy bytes;
            // input of 16 bytes or fewer leaves nothing to decrypt and ends in the catch.
            var decryptedData = ProtectedData.Unprotect(data.Skip(16).ToArray(), entropy, DataProtectionScope.CurrentUser);

            // Return the decrypted string
            return System.Text.Encoding.UTF8.GetString(decryptedData);

        }
        catch (Exception)
        {

            // Any failure yields an empty string.
            Log.Error("Failed to decrypt data. Data may be corrupted or in an unexpected format.");
            return string.Empty;
        }
    }

    /// <summary>
    /// Same format as Decrypt, protected for the machine (DPAPI LocalMachine). Null gives null; a
    /// failure throws to the caller.
    /// </summary>
    public static string DecryptMachine(byte[] data)
    {
        if (data == null)
        {
            return null;
        }

        var entropy = data.Take(16).ToArray();
        var decryptedData = ProtectedData.Unprotect(data.Skip(16).ToArray(), entropy, DataProtectionScope.LocalMachine);
        return System.Text.Encoding.UTF8.GetString(decryptedData);
    }

    /// <summary>
    /// 32 random bytes as Base64 (the cached-logon machine secret decodes it back to 32 bytes).
    /// </summary>
    public static string GenerateRandomPassword()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        return Convert.ToBase64String(bytes);
    }
}
