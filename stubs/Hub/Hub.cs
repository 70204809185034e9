// Stands in for the management hub, a server that commands other machines: it holds the users, their
// tokens (devices) and credentials, and the policy settings of the computers it manages. The service
// (GateKeeper.Core's ServerSyncHelpers) calls it as POST /api/{Method} with JSON bodies and a Bearer
// token; this answers those methods on 127.0.0.1 over https, from the data file it is given (hub.json
// shows the form) and from what it is sent, keeping changes in memory. User registration (PostUser)
// is always refused with 700, no active licences: the licence server can't be had here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GateKeeper.Stubs.Hub
{
    /// <summary>
    /// The data file: {"SigningKey": RSA key pair as XML (made when absent), "Secret": the computer's
    /// secret (checked when present), "TokenStatus": 201 (202 disconnected, 702 removed), "Version",
    /// "Computer": the computer's record and "Settings", "Users": users in the wire form with
    /// "Devices" and "Credentials" ("Assigned": false keeps a user off this computer's list),
    /// "PwdMgrRules", "LockScreenImage": an image file beside the data file}.
    /// </summary>
    public sealed class Hub : IDisposable
    {
        private readonly object _lock = new object();
        private readonly JObject _data;
        private readonly string _folder;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly List<KeyValuePair<string, JObject>> _calls = new List<KeyValuePair<string, JObject>>();
        private readonly HubCertificate _certificate;
        private HttpListener _listener;
        private int _serial;

        public Hub(string dataFile, int port = 0)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            _folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            if (_data["SigningKey"] == null)
            {
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    _data["SigningKey"] = rsa.ToXmlString(true);
                }
            }

            _data["Users"] = _data["Users"] ?? new JArray();
            foreach (var user in Users)
            {
                user["Serial"] = user["Serial"] ?? 1;
                user["Devices"] = user["Devices"] ?? new JArray();
                user["Credentials"] = user["Credentials"] ?? new JArray();
            }

            _serial = (int?)_data["Computer"]?["SerialNumber"] ?? 1;
            Port = port != 0 ? port : FreePort();
            _certificate = new HubCertificate(Port);
            Start();
        }

        public int Port { get; }

        public string Address => "https://localhost:" + Port;

        public string SigningKey => (string)_data["SigningKey"];

        /// <summary>
        /// Raised after each answer with the route and the status.
        /// </summary>
        public event Action<string, int> Answered;

        private IEnumerable<JObject> Users => _data["Users"].Children<JObject>();

        public void Start()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"https://127.0.0.1:{Port}/");
            listener.Prefixes.Add($"https://localhost:{Port}/");
            listener.Start();
            _listener = listener;
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        public void Dispose()
        {
            Stop();
            _certificate.Dispose();
        }

        /// <summary>
        /// Points this computer's service at the hub, as the hub's provisioning does: the registry
        /// values ServerAddress and TokenSigningKey (the key pair, in CryptoService's form: 16 bytes
        /// of entropy, then DPAPI for the machine) under HKLM\SOFTWARE\QualaTro\GateKeeper Client\Config.
        /// </summary>
        public void Provision()
        {
            var entropy = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(entropy);
            }

            var key = ProtectedData.Protect(Encoding.UTF8.GetBytes(SigningKey), entropy, DataProtectionScope.LocalMachine);
            using (var config = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\QualaTro\GateKeeper Client\Config"))
            {
                config.SetValue("ServerAddress", Address);
                config.SetValue("TokenSigningKey", entropy.Concat(key).ToArray(), RegistryValueKind.Binary);
            }
        }

        /// <summary>
        /// The bodies received on a route, oldest first.
        /// </summary>
        public List<JObject> Calls(string route)
        {
            lock (_lock)
            {
                return _calls.Where(x => x.Key == route).Select(x => x.Value).ToList();
            }
        }

        /// <summary>
        /// A copy of the hub's user, or null.
        /// </summary>
        public JObject User(Guid id)
        {
            lock (_lock)
            {
                return (JObject)FindUser(id)?.DeepClone();
            }
        }

        /// <summary>
        /// Deletes a credential as the hub's administrator does; its owner's serial moves on.
        /// </summary>
        public bool DeleteCredential(Guid credentialId)
        {
            lock (_lock)
            {
                var user = Users.FirstOrDefault(u => Item(u, "Credentials", credentialId) != null);
                return user != null && Remove(user, "Credentials", credentialId).Item1 == 200;
            }
        }

        private void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            var route = path.StartsWith("/api/") ? path.Substring(5) : path;
            int status;
            object reply;
            try
            {
                string text;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }

                var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                var authorization = context.Request.Headers["Authorization"] ?? "";
                lock (_lock)
                {
                    _calls.Add(new KeyValuePair<string, JObject>(route, body));
                    (status, reply) = route == "RenewToken" || route == "GetServerVersion" || (authorization.StartsWith("Bearer ") && _tokens.Contains(authorization.Substring(7)))
                        ? Route(route, body)
                        : (401, null);
                }
            }
            catch (Exception ex)
            {
                (status, reply) = (400, new { Message = ex.Message });
            }

            try
            {
                var response = context.Response;
                response.StatusCode = status;
                if (status == 700)
                {
                    response.StatusDescription = "No active licenses";
                }

                var bytes = reply as byte[] ?? (reply == null ? null : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply)));
                if (bytes != null)
                {
                    response.ContentType = reply is byte[] ? ImageType((string)_data["LockScreenImage"]) : "application/json";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }

                response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }

            Answered?.Invoke(route, status);
        }

        private (int, object) Route(string route, JObject body)
        {
            // The user is "UserId" (PutConnectedUserInfo writes "UserID"; PutUser sends the user).
            var user = FindUser(route == "PutUser" ? body["ID"] : body.GetValue("UserId", StringComparison.OrdinalIgnoreCase));
            switch (route)
            {
                case "RenewToken":
                    return RenewToken(body);
                case "GetServerVersion":
                    return (200, new { ServerVersion = (string)_data["Version"] ?? "1.0.0" });
                case "GetComputerById":
                    var computer = (JObject)(_data["Computer"]?.DeepClone() ?? new JObject());
                    computer["SerialNumber"] = _serial;
                    computer["Settings"] = computer["Settings"] ?? new JArray();
                    computer["Users"] = new JArray(Users.Where(u => (bool?)u["Assigned"] != false).Select(u => new JObject { ["UserId"] = u["ID"], ["SerialNumber"] = u["Serial"] }));
                    return (200, computer);
                case "Heartbeat":
                case "PostComputerInfo":
                case "PostComputerUpdateStatus":
                case "PostComputerAccessLockState":
                case "PostComputerCredential":
                case "PostLogs":
                case "PostScans":
                case "PostScannedDevices":
                case "PostIdpFlowIdAndSessionCode":
                case "PutDisconnectedUserInfo":
                    // Kept in the calls, where the hub's reports are read.
                    return (200, null);
                case "GetPwdMgrRules":
                    return (200, _data["PwdMgrRules"] ?? new JObject());
                case "DownloadLockScreenImage":
                    var image = (string)_data["LockScreenImage"];
                    return image == null ? (204, null) : (200, File.ReadAllBytes(Path.Combine(_folder, image)));
                case "PostUser":
                    return (700, new { Code = 700, Message = "No active licenses" });
                case "GetUser":
                    return user == null ? (404, null) : (int?)body["Serial"] == (int)user["Serial"] ? (304, (object)null) : (200, user);
                case "GetUsersInBulk":
                    return (200, body["UserIds"].Select(FindUser).Where(u => u != null).ToList());
                case "GetAllUsersByEmail":
                    return (200, Users.Where(u => body["Email"] == null || SameText(u["Email"], body["Email"]))
                        .Select(u => new { GatekeeperUserId = u["ID"], Name = u["Name"], Email = u["Email"], Groups = new object[0] }).ToList());
                case "PutUser":
                    if (user == null)
                    {
                        return (404, null);
                    }

                    foreach (var property in body.Properties().Where(p => p.Name != "Serial" && p.Name != "Devices" && p.Name != "Credentials"))
                    {
                        user[property.Name] = property.Value;
                    }

                    return Changed(user);
                case "PutRecoveryCode":
                    if (user == null)
                    {
                        return (404, null);
                    }

                    user["RecoveryHash"] = body["RecoveryHash"];
                    return Changed(user);
                case "PutConnectedUserInfo":
                    return user == null ? (404, null) : (200, new { HubUserToken = Guid.NewGuid().ToString("N"), HubIdpSessionId = Guid.NewGuid().ToString("N") });
                case "PostSamlAssertionRequest":
                    return user == null ? (404, null) : (200, new { Username = (string)user["Email"], SamlAssertion = Assertion((string)body["Subject"] ?? (string)user["Email"], (string)body["Audience"]) });
                case "GetCurrentUserCredentials":
                    return user == null ? (404, null) : (int?)body["Serial"] == (int)user["Serial"] ? (304, (object)null) : (200, new { Serial = user["Serial"], Credentials = user["Credentials"] });
                case "PutCredential":
                    return Put(user, "Credentials", body["Credential"]);
                case "PostCredentialsInBulk":
                    return Each(body["Credentials"], x => Put(user, "Credentials", x));
                case "DeleteCredential":
                    return Remove(user, "Credentials", (Guid)body["CredentialId"]);
                case "DeleteCredentialsInBulk":
                    return Each(body["CredentialIds"], x => Remove(user, "Credentials", (Guid)x));
                case "ShareCredential":
                    var shared = user == null ? null : Item(user, "Credentials", (Guid)body["CredentialId"]);
                    if (shared == null)
                    {
                        return (404, null);
                    }

                    foreach (var other in body["ShareUserIds"].Select(FindUser).Where(u => u != null))
                    {
                        var copy = (JObject)shared.DeepClone();
                        copy["ID"] = Guid.NewGuid();
                        copy["ParentCredentialId"] = shared["ID"];
                        Put(other, "Credentials", copy);
                    }

                    return (200, null);
                case "GetUnregisteredDevices":
                    return (200, body["DeviceIds"].Select(x => (string)x).Where(id => !Users.Any(u => u["Devices"].Any(d => (string)d["DeviceID"] == id))).ToList());
                case "PutDevice":
                case "UpdateSmartCard":
                    return Put(user, "Devices", body["Device"]);
                case "PutDeviceBattery":
                    var device = user == null ? null : Item(user, "Devices", (Guid)body["DeviceId"]);
                    if (device == null)
                    {
                        return (404, null);
                    }

                    device["Battery"] = body["Battery"];
                    return Changed(user);
                case "DeleteDevice":
                    return Remove(user, "Devices", (Guid)body["DeviceId"]);
                case "PinHashCheck":
                    var pinDevice = user == null ? null : Item(user, "Devices", (Guid)body["DeviceId"]);
                    return pinDevice == null ? (404, null) : (string)pinDevice["PINHash"] == (string)body["PINHash"] ? (409, (object)null) : (200, null);
                case "CPUserByDeviceIdOnHub":
                    return Found(Users.FirstOrDefault(u => u["Devices"].Any(d => (string)d["DeviceID"] == (string)body["DeviceId"])));
                case "CPUsersByDeviceIdsOnHub":
                    var deviceIds = body["DeviceIds"].Select(x => (string)x).ToList();
                    return (200, Users.Where(u => u["Devices"].Any(d => deviceIds.Contains((string)d["DeviceID"]))).ToList());
                case "CPUserByEmailOnHub":
                    return Found(Users.FirstOrDefault(u => SameText(u["Email"], body["Email"])));
                case "CPUserByReceoveryCodeOnHub":
                    return Found(Users.FirstOrDefault(u => body["RecoveryHash"] != null && (string)u["RecoveryHash"] == (string)body["RecoveryHash"]));
                case "CPPostRequestOtpViaHub":
                    return user == null ? (404, null) : (200, new { Otp = new Random().Next(1000000).ToString("D6") });
                default:
                    return (404, null);
            }
        }

        /// <summary>
        /// A token for a request signed with the key pair over the JSON of its six fields (the
        /// form the client signs); the reply carries the JWT and the signature over it.
        /// </summary>
        private (int, object) RenewToken(JObject body)
        {
            var signed = JsonConvert.SerializeObject(new
            {
                Name = (string)body["Name"],
                IpAddress = (string)body["IpAddress"],
                MacAddress = (string)body["MacAddress"],
                Secret = (string)body["Secret"],
                OperatingSystem = (string)body["OperatingSystem"],
                ClientVersion = (string)body["ClientVersion"]
            });

            bool valid;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(SigningKey);
                    valid = rsa.VerifyData(Encoding.UTF8.GetBytes(signed), Convert.FromBase64String((string)body["Signature"] ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                valid = false;
            }

            if (!valid || (_data["Secret"] != null && (string)_data["Secret"] != (string)body["Secret"]))
            {
                return (401, null);
            }

            var status = (int?)_data["TokenStatus"] ?? 201;
            if (status != 200 && status != 201)
            {
                return (status, null);
            }

            var unsigned = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}")) + "."
                + Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { sub = (string)body["Name"], jti = Guid.NewGuid(), iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds() })));
            var jwt = unsigned + "." + Base64Url(Sign(unsigned));
            _tokens.Add(jwt);
            return (status, new { Token = new { Jwt = jwt }, Signature = Convert.ToBase64String(Sign(jwt)) });
        }

        private byte[] Sign(string text)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(SigningKey);
                return rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }

        private string Assertion(string subject, string audience)
        {
            XNamespace saml = "urn:oasis:names:tc:SAML:2.0:assertion";
            var assertion = new XElement(saml + "Assertion",
                new XAttribute("ID", "_" + Guid.NewGuid().ToString("N")),
                new XAttribute("IssueInstant", DateTime.UtcNow.ToString("s") + "Z"),
                new XElement(saml + "Issuer", Address),
                new XElement(saml + "Subject", new XElement(saml + "NameID", subject)),
                new XElement(saml + "Conditions", new XElement(saml + "AudienceRestriction", new XElement(saml + "Audience", audience))));
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(assertion.ToString(SaveOptions.DisableFormatting)));
        }

        private JObject FindUser(JToken id)
        {
            return id == null || id.Type == JTokenType.Null ? null : Users.FirstOrDefault(u => (Guid)u["ID"] == (Guid)id);
        }

        private static JObject Item(JObject user, string list, Guid id)
        {
            return user[list].Children<JObject>().FirstOrDefault(x => (Guid)x["ID"] == id);
        }

        /// <summary>
        /// Adds the item to the user's list, or replaces the one with its ID.
        /// </summary>
        private (int, object) Put(JObject user, string list, JToken item)
        {
            if (user == null || !(item is JObject))
            {
                return (404, null);
            }

            Item(user, list, (Guid)item["ID"])?.Remove();
            ((JArray)user[list]).Add(item);
            return Changed(user);
        }

        private (int, object) Remove(JObject user, string list, Guid id)
        {
            var item = user == null ? null : Item(user, list, id);
            if (item == null)
            {
                return (404, null);
            }

            item.Remove();
            return Changed(user);
        }

        /// <summary>
        /// Applies a change to each item; the first failure, or success.
        /// </summary>
        private static (int, object) Each(JToken items, Func<JToken, (int, object)> change)
        {
            var failed = items.Select(change).ToList().Where(x => x.Item1 != 200).ToList();
            return failed.Count > 0 ? failed[0] : (200, null);
        }

        private (int, object) Changed(JObject user)
        {
            user["Serial"] = (int)user["Serial"] + 1;
            _serial++;
            return (200, null);
        }

        private static (int, object) Found(JObject user)
        {
            return user == null ? (404, null) : (200, user);
        }

        private static bool SameText(JToken a, JToken b)
        {
            return string.Equals((string)a, (string)b, StringComparison.OrdinalIgnoreCase) && a != null && b != null;
        }

        private static string ImageType(string file)
        {
            var extension = Path.GetExtension(file ?? "").ToLowerInvariant();
            return extension == ".png" ? "image/png" : extension == ".bmp" ? "image/bmp" : "image/jpeg";
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
