using System;
using System.Security.Cryptography;
using Newtonsoft.Json;
using GateKeeper.Common.ServerDto;

namespace GateKeeper.Core.HubAccess
{
    /// <summary>
    /// Provides digital signature and verification for tokens using RSA cryptography.
    /// </summary>
    internal partial class TokenSignature
    {
        /// <summary>
        /// Shared across all instances; set once and never cleared.
        /// </summary>
        private static string _cachedPrivateKey;
        private static readonly object _keyLock = new object();

        /// <summary>
        /// Gets the token signing private key from the registry.
        /// Caches the key for subsequent calls.
        /// </summary>
        private static string GetPrivateKey()
        {
            // Fast path without the lock; once the key is stored, later calls never touch the
            // registry or the lock again.
            if (_cachedPrivateKey != null)
                return _cachedPrivateKey;

            lock (_keyLock)
            {
                // Checked again inside the lock because another thread may have loaded the key
                // while this one waited, so the registry is read only once.
                if (_cachedPrivateKey != null)
                    return _cachedPrivateKey;

                // A null result is not cached, so the next call reads the registry again.
                _cachedPrivateKey = GateKeeper.Registry.RegistryAccess.GetTokenSigningKey();
                return _cachedPrivateKey;
            }
        }

        /// <summary>
        /// Signs a token request and returns the signature.
        /// </summary>
        /// <param name="tokenRequestDto">The token request to sign.</param>
        /// <returns>Signature string.</returns>
        public string Sign(TokenRequestDto tokenRequestDto)
        {
            // Create a canonical representation of the request for signing
            var signableData = JsonConvert.SerializeObject(new
            {
                tokenRequestDto.Name,
                tokenRequestDto.IpAddress,
                tokenRequestDto.MacAddress,
                tokenRequestDto.Secret,
                tokenRequestDto.OperatingSystem,
                tokenRequestDto.ClientVersion
            });

            // The hub must build the same JSON text, with the same field order and names, for this
            // signature to verify.
            return SignWithRsa(signableData);
        }

        /// <summary>
        /// Validates the signature on a token response.
        /// </summary>
        /// <param name="tokenResponseDto">The token response to validate.</param>
        /// <returns>True if the signature is valid; otherwise false.</returns>
        public bool Validate(TokenResponseDto tokenResponseDto)
        {
            return IsValid(tokenResponseDto.Token.Jwt, tokenResponseDto.Signature);
        }
    }
}
