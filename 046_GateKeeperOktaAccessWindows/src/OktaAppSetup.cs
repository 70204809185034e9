/*
 * Provides static helpers that move the stored credential between the data service and
 * GKOktaProfile and keep an encrypted answer inside the credential's JSON Meta. ManageCredentials
 * wraps APICalls and turns each result into a bool, or into a Credential that is null on failure.
 * The credential type depends on whether Data is empty. UpdateMetaObject encrypts an answer with
 * AES, using the credential ID without dashes as the key, and stores it under oktaAnswer.
 * ParseMetaObject decrypts it with the ID of GKOktaProfile.OktaCredential, so both must refer to
 * the same credential.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using GateKeeper.OktaCommon.Windows;

namespace GateKeeper.OktaAccess.Windows
{
    public static class Helpers
    {
        /// <summary>
        /// ExpandoObject members live in its dictionary rather than as CLR properties, so
        /// reflection alone would not find keys that came from JSON.
        /// </summary>
        public static bool DoesPropertyExist(dynamic settings, string name)
        {
            if (settings is ExpandoObject expandoObject)
                return ((IDictionary<String, Object>)expandoObject).ContainsKey(name);

            return settings.GetType().GetProperty(name) != null;
        }

        /// <summary>
        /// The key's UTF-8 bytes become the AES key, so their length must be 16, 24 or 32 bytes.
        /// DecryptString builds the same 16-byte IV, so the two methods must stay in step. The
        /// output is Base64 text.
        /// </summary>
        public static string EncryptString(string key, string plainText)
        {
            byte[] iv = new byte[16];
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                // Example: a Guid's 36-character text without its four dashes leaves 32 hex
                // characters, which gives 32 UTF-8 bytes and an AES-256 key.
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }

                        // This read happens after the StreamWriter is disposed, which flushes and
                        // closes the CryptoStream and writes the final padded block. Reading
                        // earlier would lose that block.
                        array = memoryStream.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(array);
        }

        public static string DecryptString(string key, string cipherText)
        {
            byte[] iv = new byte[16];
            // Non-Base64 input throws FormatException, and a wrong key usually throws
            // CryptographicException on padding. ParseMetaObject catches both.
            byte[] buffer = Convert.FromBase64String(cipherText);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;
                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream(buffer))
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
        }
    }

    public static class ManageCredentials
    {
        public static async Task<bool> LaunchOktaPlugin()
        {
            var result = await APICalls.LaunchedAddOnApp("Okta Plugin");
            return result.Succeeded;
        }

        public static async Task<Credential> FetchOktaCredential()
        {
            var result = await APICalls.GetCredentials();

            if (result.Succeeded)
            {
                // Only password and OktaCredential types are searched. The first credential whose
                // lowercased Domain contains OktaURL wins, and null is returned when none matches
                // or the call fails.
                var creds = result.Data.Where(x => x.Type == CredentialType.OktaCredential || x.Type == CredentialType.Password).ToList();

                if (creds.Count > 0)
                {
                    return creds.FirstOrDefault(x => !string.IsNullOrEmpty(x.Domain) && x.Domain.ToLower().Contains(GKOktaProfile.OktaLaunchSettings.OktaURL));
                }
            }

            return null;
        }

        public static async Task<Credential> DecryptOktaCredential(Guid id)
        {
            var result = await APICalls.DecryptCredential(id);
            return result.Succeeded ? result.Data : null;
        }

        public static async Task<bool> UseOktaCredential(Guid id)
        {
            var result = await APICalls.UseCredential(id);
            return result.Succeeded;
        }

        public static async Task<bool> AddOktaCredential(Credential credential)
        {
            // Empty Data makes the credential a Password type, and any Data makes it an
            // OktaCredential. Unlike the update call, Meta is not sent.
            var result = await APICalls.CreateCredential(new UpdateCredentialDto
            {
                Type = string.IsNullOrEmpty(credential.Data) ? CredentialType.Password : CredentialType.OktaCredential,
                Username = credential.Username,
                Domain = credential.Domain,
                Password = credential.Password,
                Data = credential.Data
            });

            return result.Succeeded;
        }

        public static async Task<bool> UpdateOktaCredential(Credential credential)
        {
            var result = await APICalls.UpdateCredential(new UpdateCredentialDto
            {
                ID = credential.ID,
                Type = string.IsNullOrEmpty(credential.Data) ? CredentialType.Password : CredentialType.OktaCredential,
                Username = credential.Username,
                Domain = credential.Domain,
                Password = credential.Password,
                Data = credential.Data,
                Meta = credential.Meta
            });

            return result.Succeeded;
        }

        public static string UpdateMetaObject(Credential credential, string answer)
        {
            var encryptedAnswer = Helpers.EncryptString(credential.ID.ToString().Replace("-", string.Empty), answer);
            var meta = JsonConvert.DeserializeObject<ExpandoObject>(credential.Meta);

            // Empty or literal-null Meta deserializes to null, so a new object holding only
            // oktaAnswer is returned.
            if (meta == null)
            {
                var newMeta = new { oktaAnswer = encryptedAnswer };

                return JsonConvert.SerializeObject(newMeta);
            }

            var mObj = (IDictionary<String, Object>)meta;

            // Editing the existing dictionary keeps any other Meta keys through the round trip.
            if (!Helpers.DoesPropertyExist(meta, "oktaAnswer"))
            {
                mObj.Add("oktaAnswer", encryptedAnswer);
            }
            else
            {
                mObj["oktaAnswer"] = encryptedAnswer;
            }

            return JsonConvert.SerializeObject(mObj);
        }

        public static string ParseMetaObject(Credential credential)
        {
            // Any failure returns null, including missing Meta, bad Base64 or a key from a
            // different credential.
            try
            {
                var meta = JsonConvert.DeserializeObject<ExpandoObject>(credential.Meta);

                if (meta != null && Helpers.DoesPropertyExist(meta, "oktaAnswer"))
                {
                    // The key comes from the profile's credential, not from the parameter, so
                    // decryption succeeds only when the two share an ID.
                    var key = GKOktaProfile.OktaCredential.ID.ToString().Replace("-", string.Empty);
                    var answer = meta.FirstOrDefault(x => x.Key == "oktaAnswer");

                    return Helpers.DecryptString(key, answer.Value.ToString());
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
