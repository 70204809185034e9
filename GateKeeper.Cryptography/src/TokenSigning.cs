using System;
using System.Security.Cryptography;
using System.Text;

namespace GateKeeper.Cryptography;

/// <summary>
/// The hub's token signatures, shared by the service's TokenSignature (013) and the
/// remote-management agent's TokenRequest (035): RSA PKCS#1 v1.5 over SHA-256 of the UTF-8 text,
/// carried as Base64. The key is an RSA key pair in XML form; a bad key or signature throws.
/// </summary>
public static class TokenSigning
{
    public static string Sign(string keyXml, string data)
    {
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(keyXml);
            var signature = rsa.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Convert.ToBase64String(signature);
        }
    }

    public static bool Verify(string keyXml, string data, string signature)
    {
        using (var rsa = RSA.Create())
        {
            rsa.FromXmlString(keyXml);
            return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
