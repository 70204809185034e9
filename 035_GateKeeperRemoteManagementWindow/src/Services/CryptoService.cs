using System;
using System.Linq;
using System.Security.Cryptography;
using Serilog;

namespace GateKeeper.RemoteManagement.Windows.Services;

public static class CryptoService
{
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
}
