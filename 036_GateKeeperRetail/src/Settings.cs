using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;
using System.Net;
using GateKeeper.Common;

namespace GateKeeper.Retail
{
    public class Settings
    {
        const int ENCR_ITERATIONS = 1000;
        const string SALT_TAG = "GATEKEEPER";
        const string DEFAULT_PIN = "000";

        /// <summary>
        /// Settings live in the common application data folder, shared by all users.
        /// </summary>
        static readonly string BASE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"GateKeeper\");
        static readonly string SETTINGS_PATH = Path.Combine(BASE_PATH, "retail-settings.json");

        /* Changing the member names in this section
         * requires changes to the editor in the Settings dialog! */
        public string Address { get; set; }
        public int LockDistance { get; set; }
        public bool AutoLock { get; set; }
        public LoginOption Login { get; set; }
        public string EncryptedCredential { get; set; }
        public string PIN { get; set; }
        public bool FirstInstall { get; set; }

        public Settings ()
        {
            // Defaults for a fresh install. Json.NET also runs this constructor, so fields missing
            // from the file keep these values.
            LockDistance = 2;
            AutoLock = true;
            Login = LoginOption.Windows;
            FirstInstall = true;
        }

        public static Settings Load()
        {
            // A missing file yields defaults. Unreadable or malformed JSON throws out of Load.
            if (!File.Exists(SETTINGS_PATH)) return new Settings();

            var json = File.ReadAllText(SETTINGS_PATH);
            return JsonConvert.DeserializeObject<Settings>(json);
        }

        public void Save()
        {
            if (!Directory.Exists(BASE_PATH)) Directory.CreateDirectory(BASE_PATH);

            var json = JsonConvert.SerializeObject(this);
            File.WriteAllText(SETTINGS_PATH, json);

            // Mono keeps no Windows ACLs (the file's Unix mode stands).
            if (Type.GetType("Mono.Runtime") != null) return;

            // Automatically give users access to settings folder
            var di = new DirectoryInfo(SETTINGS_PATH);
            // Grants Everyone full control, inherited by child objects, so non-elevated users can
            // rewrite the settings.
            var acl = di.GetAccessControl();
            acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            di.SetAccessControl(acl);
        }

        public NetworkCredential GetCredential(string pin)
        {
            // The key address is part of the salt. Changing Address leaves any stored credential
            // undecryptable.
            if (String.IsNullOrEmpty(Address) || String.IsNullOrEmpty(EncryptedCredential)) return null;
            // An empty pin falls back to the stored PIN, then to DEFAULT_PIN.
            if (String.IsNullOrEmpty(pin)) pin = String.IsNullOrEmpty(PIN) ? DEFAULT_PIN : PIN;
            return DecryptCredential(Address, EncryptedCredential, pin);
        }

        public void PutCredential(NetworkCredential cred, string pin)
        {
            // Unlike GetCredential, this ignores the PIN property. Address must already be set,
            // since it salts the key.
            if (String.IsNullOrEmpty(pin)) pin = DEFAULT_PIN;
            EncryptedCredential = EncryptCredential(Address, cred, pin);
        }

        public bool HasPin()
        {
            // Also true when nothing is stored or Address is empty, because GetCredential returns
            // null then.
            return GetCredential(DEFAULT_PIN) == null;
        }

        static string EncryptCredential(string address, NetworkCredential cred, string pin)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // BinaryWriter length-prefixes each string. DecryptCredential reads them in this same
            // order. A null field throws.
            w.Write(cred.UserName);
            w.Write(cred.Domain);
            w.Write(cred.Password);
            // Bytes after the third string are never read back, so any trailing buffer bytes do no
            // harm.
            return EncryptStringAES(Convert.ToBase64String(ms.GetBuffer()), pin, Encoding.UTF8.GetBytes(SALT_TAG + address));
        }

        static NetworkCredential DecryptCredential(string address, string cred, string pin)
        {
            var str = DecryptStringAES(cred, pin, Encoding.UTF8.GetBytes(SALT_TAG + address));
            if (str == null) return null;
            try
            {
                var r = new BinaryReader(new MemoryStream(Convert.FromBase64String(str)));
                string username = r.ReadString();
                string domain = r.ReadString();
                string password = r.ReadString();
                var credential = new NetworkCredential()
                {
                    UserName = username,
                    Domain = domain,
                    Password = password,
                };
                return credential;
            }
            catch (Exception ignore) { return null; }
        }

        /// <summary>
        /// Output is base64 of [4-byte IV length][IV][ciphertext]. With the default 16-byte IV,
        /// that is 4 + 16 bytes, then the ciphertext padded to a multiple of 16.
        /// </summary>
        static string EncryptStringAES(string plainText, string sharedSecret, byte[] salt)
        {
            if (string.IsNullOrEmpty(sharedSecret))
                throw new ArgumentNullException("sharedSecret");

            string outStr = null;                       // Encrypted string to return
            RijndaelManaged aesAlg = null;              // RijndaelManaged object used to encrypt the data.

            try
            {
                // generate the key from the shared secret and the salt
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, salt, ENCR_ITERATIONS);

                // Create a RijndaelManaged object
                aesAlg = new RijndaelManaged();
                // This is PBKDF2 with 1000 iterations. The default 256-bit KeySize gives a 32-byte
                // key. Each new instance has a random IV, so equal inputs encrypt differently.
                aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // prepend the IV
                    msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, sizeof(int));
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {

                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                    }
                    // ToArray runs after the CryptoStream is disposed, so the final padded block
                    // is included. A closed MemoryStream still allows ToArray.
                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null)
                    aesAlg.Clear();
            }

            // Return the encrypted bytes from the memory stream.
            return outStr;

        }

        /// <summary>
        /// A wrong pin, bad base64 or a truncated header all return null. Empty arguments throw
        /// instead, which is why GetCredential screens them first.
        /// </summary>
        static string DecryptStringAES(string cipherText, string sharedSecret, byte[] salt)
        {
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException("cipherText");
            if (string.IsNullOrEmpty(sharedSecret))
                throw new ArgumentNullException("sharedSecret");

            // Declare the RijndaelManaged object
            // used to decrypt the data.
            RijndaelManaged aesAlg = null;

            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            try
            {
                // generate the key from the shared secret and the salt
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, salt, ENCR_ITERATIONS);

                // Create the stream and streams used for decryption.
                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    // Create a RijndaelManaged object
                    aesAlg = new RijndaelManaged();
                    // The key must be derived the same way as in EncryptStringAES, with the same
                    // salt and iteration count.
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                    // Initialization vector follows its length prefix at the start of the stream
                    aesAlg.IV = ReadByteArray(msDecrypt);

                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {

                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e) { return null; }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null)
                    aesAlg.Clear();
            }

            return plaintext;

        }

        /// <summary>
        /// Reads the 4-byte length written by BitConverter.GetBytes, then that many bytes. A short
        /// read throws, and DecryptStringAES turns that into null.
        /// </summary>
        static byte[] ReadByteArray(Stream s)
        {
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }

    }
}
