// Part of the hub stand-in: the TLS certificate it serves. The service reaches the hub over https and
// accepts a server certificate only when it validates without errors, so this makes a self-signed
// RSA certificate for localhost and 127.0.0.1 (with a subject name of its own), puts it where Mono's
// HttpListener takes the certificate of a port (~/.config/.mono/httplistener/{port}.cer and .pvk),
// and trusts it for the current user in Mono's store (~/.config/.mono/new-certs/Trust, named by the
// subject's hash). Dispose removes the three files.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GateKeeper.Stubs.Hub
{
    public sealed class HubCertificate : IDisposable
    {
        private static readonly string MonoFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
        private readonly string[] _files;

        public HubCertificate(int port)
        {
            using (var rsa = NewKey())
            {
                // A subject of its own, so that its trust file (named by the subject's hash) is found
                // for this certificate alone; the host names are in the alternative names.
                var rdn = Der(0x31, Der(0x30, Der(0x06, Bytes(0x55, 0x04, 0x03)), Der(0x0c, Encoding.UTF8.GetBytes("hub-" + Guid.NewGuid().ToString("N")))));
                var name = Der(0x30, rdn);
                var sha256WithRsa = Der(0x30, Der(0x06, Bytes(0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x0b)), Der(0x05));
                var key = rsa.ExportParameters(false);
                var publicKey = Der(0x30, Der(0x30, Der(0x06, Bytes(0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01)), Der(0x05)),
                    Der(0x03, Bytes(0), Der(0x30, Integer(key.Modulus), Integer(key.Exponent))));
                var altNames = Der(0x30, Der(0x06, Bytes(0x55, 0x1d, 0x11)),
                    Der(0x04, Der(0x30, Der(0x82, Encoding.ASCII.GetBytes("localhost")), Der(0x87, Bytes(127, 0, 0, 1)))));
                var serial = Integer(BitConverter.GetBytes(DateTime.UtcNow.Ticks).Reverse().ToArray());
                var validity = Der(0x30, Time(DateTime.UtcNow.AddDays(-1)), Time(DateTime.UtcNow.AddDays(30)));
                var tbs = Der(0x30, Der(0xa0, Integer(Bytes(2))), serial, sha256WithRsa, name, validity, name, publicKey, Der(0xa3, Der(0x30, altNames)));
                var certificate = Der(0x30, tbs, sha256WithRsa, Der(0x03, Bytes(0), rsa.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));

                // PVK: magic, reserved, key type, not encrypted, no salt, key length, then the key blob.
                var blob = rsa.ExportCspBlob(true);
                var pvk = new[] { 0xb0b5f11eu, 0u, 1u, 0u, 0u, (uint)blob.Length }.SelectMany(BitConverter.GetBytes).Concat(blob).ToArray();

                var listenerFolder = Directory.CreateDirectory(Path.Combine(MonoFolder, "httplistener")).FullName;
                var trustFolder = Directory.CreateDirectory(Path.Combine(MonoFolder, "new-certs", "Trust")).FullName;
                string hash;
                using (var sha1 = SHA1.Create())
                {
                    hash = BitConverter.ToUInt32(sha1.ComputeHash(rdn), 0).ToString("x8");
                }

                _files = new[] { Path.Combine(listenerFolder, port + ".cer"), Path.Combine(listenerFolder, port + ".pvk"), Path.Combine(trustFolder, hash + ".0") };
                File.WriteAllBytes(_files[0], certificate);
                File.WriteAllBytes(_files[1], pvk);
                File.WriteAllText(_files[2], "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            }
        }

        /// <summary>
        /// A new 2048-bit key. Mono's TLS drops the handshake for keys whose private parts start with a zero byte
        /// (about one key in forty), so such keys are made again.
        /// </summary>
        private static RSACryptoServiceProvider NewKey()
        {
            while (true)
            {
                var rsa = new RSACryptoServiceProvider(2048);
                var p = rsa.ExportParameters(true);
                if (new[] { p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ }.All(part => part[0] != 0))
                    return rsa;
                rsa.Dispose();
            }
        }

        public void Dispose()
        {
            foreach (var file in _files)
            {
                File.Delete(file);
            }
        }

        private static byte[] Bytes(params byte[] bytes) => bytes;

        private static byte[] Integer(byte[] value) => Der(0x02, value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value);

        private static byte[] Time(DateTime utc) => Der(0x17, Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture) + "Z"));

        /// <summary>
        /// One DER element: tag, definite length, then the parts one after another.
        /// </summary>
        private static byte[] Der(int tag, params byte[][] parts)
        {
            var body = parts.SelectMany(x => x).ToArray();
            var n = body.Length;
            var length = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return new[] { (byte)tag }.Concat(length).Concat(body).ToArray();
        }
    }
}
