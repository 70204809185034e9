using System;
using GateKeeper.Common;
using GateKeeper.Cryptography;

namespace GateKeeper.Core.HubAccess
{
    /// <summary>
    /// RSA half of TokenSignature. The registry key is an RSA key pair in XML form; signatures are
    /// GateKeeper.Cryptography's TokenSigning (shared with 035's TokenRequest). The hub holds the same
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
                return TokenSigning.Sign(key, data);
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
                return TokenSigning.Verify(key, jwt, signature);
            }
            catch (Exception ex)
            {
                LogHelper.Error("TokenSignature: validation failed: " + ex.Message);
                return false;
            }
        }
    }
}
