using System;
using System.Security.Cryptography;
using System.Text;
using GateKeeper.Common;

namespace GateKeeper.Core.HubAccess
{
    /// <summary>
    /// RSA half of TokenSignature. The registry key is an RSA key pair in XML form; signatures are
    /// RSA PKCS#1 v1.5 over SHA-256 of the UTF-8 text, carried as Base64. The hub holds the same
    /// pair: it checks request signatures with it and signs each JWT it issues with it.
    /// </summary>
    internal partial class TokenSignature
    {
        /// <summary>
        /// Null when no signing key is provisioned or it can't be read.
        /// </summary>
        private string SignWithRsa(string data)
        {
            var key = GetPrivateKey();
            if (string.IsNullOrEmpty(key))
            {
                LogHelper.Warn("TokenSignature: no token signing key");
                return null;
            }

            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(key);
                    var signature = rsa.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    return Convert.ToBase64String(signature);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("TokenSignature: signing failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// False without a key, a JWT or a signature, or when the signature does not match.
        /// </summary>
        private bool IsValid(string jwt, string signature)
        {
            var key = GetPrivateKey();
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(jwt) || string.IsNullOrEmpty(signature))
            {
                return false;
            }

            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(key);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(jwt), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("TokenSignature: validation failed: " + ex.Message);
                return false;
            }
        }
    }
}
