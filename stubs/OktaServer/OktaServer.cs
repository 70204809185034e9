// Stands in for Okta, a sign-in service: the authn API that the Okta SDK stand-in calls, on 127.0.0.1 over
// https (the callers build "https://" + the Okta URL). Users, their passwords and factors come from a data
// file (okta.json shows the form) and change in memory: a sign-in with the right password goes on to
// PASSWORD_EXPIRED, MFA_REQUIRED (TOTP codes checked against the factor's secret, answers against the
// stored answer), MFA_ENROLL (TOTP with activation, or a security question; skipped where nothing is
// required) or SUCCESS, whose session token opens /login/sessionCookieRedirect once. Errors answer
// Okta's error body {errorCode, errorSummary, errorCauses}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GateKeeper.Stubs.Hub;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OtpNet;
using QRCoder;

namespace GateKeeper.Stubs.OktaServer
{
    /// <summary>
    /// The data file: {"users": [{"login", "password", "firstName", "lastName", "passwordExpired",
    /// "factors": [{"factorType": "token:software:totp" or "question", "provider", "enrollment":
    /// "REQUIRED" or "OPTIONAL", "secret" (Base32) or "question" and "answer" for an enrolled one}]}],
    /// "passwordPolicy": the complexity rules, "questions": [{"question", "questionText"}]}.
    /// </summary>
    public sealed class OktaServer : IDisposable
    {
        private const string Totp = "token:software:totp";
        private const string Question = "question";

        private readonly object _lock = new object();
        private readonly JObject _data;
        private readonly Dictionary<string, Transaction> _transactions = new Dictionary<string, Transaction>();
        private readonly HashSet<string> _sessions = new HashSet<string>();
        private readonly HubCertificate _certificate;
        private readonly HttpListener _listener = new HttpListener();

        public OktaServer(string dataFile, int port = 0)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            int serial = 0;
            foreach (var user in Users)
            {
                user["id"] = user["id"] ?? "00u" + (++serial).ToString("D17");
                user["factors"] = user["factors"] ?? new JArray();
                foreach (var factor in user["factors"].Children<JObject>())
                {
                    factor["id"] = factor["id"] ?? ((string)factor["factorType"] == Question ? "ufs" : "uft") + (++serial).ToString("D17");
                    factor["enrollment"] = factor["enrollment"] ?? "OPTIONAL";
                }
            }

            Port = port != 0 ? port : FreePort();
            _certificate = new HubCertificate(Port);
            _listener.Prefixes.Add($"https://127.0.0.1:{Port}/");
            _listener.Prefixes.Add($"https://localhost:{Port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; }

        /// <summary>
        /// The Okta URL that reaches this stand-in: host and port, without the scheme.
        /// </summary>
        public string Host => "localhost:" + Port;

        private string BaseAddress => "https://" + Host;

        /// <summary>
        /// Raised after each answer with the route and the status.
        /// </summary>
        public event Action<string, int> Answered;

        private IEnumerable<JObject> Users => (_data["users"] ?? new JArray()).Children<JObject>();

        public void Dispose()
        {
            _listener.Close();
            _certificate.Dispose();
        }

        /// <summary>
        /// A copy of the user's record as it stands now, or null.
        /// </summary>
        public JObject User(string login)
        {
            lock (_lock)
            {
                return (JObject)FindUser(login)?.DeepClone();
            }
        }

        private JObject FindUser(string login) =>
            Users.FirstOrDefault(u => string.Equals((string)u["login"], login, StringComparison.OrdinalIgnoreCase));

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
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
            var request = context.Request;
            var route = request.HttpMethod + " " + request.Url.AbsolutePath;
            Reply reply;
            try
            {
                string text;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }

                var body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                lock (_lock)
                {
                    reply = Route(request, body);
                }
            }
            catch (JsonException ex)
            {
                reply = Error(400, "E0000003", "The request body was not well-formed.", ex.Message);
            }

            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                if (reply.Location != null)
                {
                    response.RedirectLocation = reply.Location;
                }

                var bytes = reply.Image ?? (reply.Json == null ? null : Encoding.UTF8.GetBytes(reply.Json.ToString(Formatting.None)));
                if (bytes != null)
                {
                    response.ContentType = reply.Image != null ? "image/png" : "application/json";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }

                response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }

            Answered?.Invoke(route, reply.Status);
        }

        private Reply Route(HttpListenerRequest request, JObject body)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/').Split('/');
            var factors = Array.IndexOf(path, "factors");
            switch (request.HttpMethod + " " + string.Join("/", path))
            {
                case "POST /api/v1/authn":
                    return Authenticate(body);
                case "POST /api/v1/authn/credentials/change_password":
                    return ChangePassword(body);
                case "POST /api/v1/authn/factors":
                    return Enroll(body);
                case "POST /api/v1/authn/skip":
                    return Skip(body);
                // No cookie is set and redirectUrl is not checked here; Okta sets the session
                // cookie and sends on only to a trusted origin.
                case "GET /login/sessionCookieRedirect":
                    // The session token opens the browser's session once, then sends it on.
                    return _sessions.Remove(request.QueryString["token"] ?? "")
                        ? new Reply { Status = 302, Location = request.QueryString["redirectUrl"] }
                        : Error(403, "E0000005", "Invalid session");
            }

            if (request.HttpMethod == "POST" && factors == 4 && (path.Length == 7 && path[6] == "verify" || path.Length == 8 && path[7] == "activate"))
            {
                return path[6] == "verify" ? Verify(path[5], body) : Activate(path[5], body);
            }

            if (request.HttpMethod == "GET" && factors == 5 && path.Length == 7 && path[6] == "questions")
            {
                // Any user id gets the same list here, and no API token is asked for; Okta's users
                // API requires one.
                return new Reply { Status = 200, Json = (JArray)(_data["questions"] ?? new JArray()) };
            }

            if (request.HttpMethod == "GET" && factors == 5 && path.Length == 8 && path[7] == "qr")
            {
                return QRCode(path[4], path[6]);
            }

            return Error(404, "E0000022", "The endpoint does not support the provided HTTP method");
        }

        private Reply Authenticate(JObject body)
        {
            var user = FindUser((string)body["username"]);
            // Failed sign-ins are never counted here; Okta can lock a user out after repeated
            // failures.
            if (user == null || (string)user["password"] != (string)body["password"])
            {
                return Error(401, "E0000004", "Authentication failed");
            }

            var transaction = new Transaction
            {
                User = user,
                OptionalEnroll = (bool?)body["options"]?["multiOptionalFactorEnroll"] ?? false,
            };
            if ((bool?)user["passwordExpired"] == true)
            {
                return Step(transaction, "PASSWORD_EXPIRED");
            }

            return Next(transaction);
        }

        private Reply ChangePassword(JObject body)
        {
            var transaction = Find(body, "PASSWORD_EXPIRED");
            if (transaction == null)
            {
                return InvalidToken();
            }

            var user = transaction.User;
            if ((string)user["password"] != (string)body["oldPassword"])
            {
                return Error(403, "E0000014", "Update of credentials failed", "oldPassword: The credentials provided were incorrect.");
            }

            var unmet = Unmet((string)body["newPassword"] ?? "", (string)user["login"]);
            if (unmet != null)
            {
                return Error(403, "E0000080", "The password does not meet the complexity requirements of the current password policy.", "Password requirements were not met. " + unmet);
            }

            user["password"] = (string)body["newPassword"];
            user["passwordExpired"] = false;
            user["passwordChanged"] = DateTime.UtcNow;
            return Next(transaction);
        }

        /// <summary>
        /// The first complexity rule that the password breaks, or null.
        /// </summary>
        private string Unmet(string password, string login)
        {
            // Only complexity and length are checked here; Okta's password policy can also refuse
            // a recently used password or a change made too soon after the last.
            var policy = _data["passwordPolicy"] ?? new JObject();
            var rules = new (string Name, int Count, string Text)[]
            {
                ("minLength", password.Length, "At least {0} characters."),
                ("minLowerCase", password.Count(char.IsLower), "At least {0} lowercase letter."),
                ("minUpperCase", password.Count(char.IsUpper), "At least {0} uppercase letter."),
                ("minNumber", password.Count(char.IsDigit), "At least {0} number."),
                ("minSymbol", password.Count(c => !char.IsLetterOrDigit(c)), "At least {0} symbol."),
            };
            foreach (var rule in rules)
            {
                var minimum = (int?)policy[rule.Name] ?? 0;
                if (rule.Count < minimum)
                {
                    return string.Format(rule.Text, minimum);
                }
            }

            var maximum = (int?)policy["maxLength"] ?? 0;
            if (maximum > 0 && password.Length > maximum)
            {
                return $"At most {maximum} characters.";
            }

            var name = login?.Split('@')[0];
            return (bool?)policy["excludeUsername"] == true && !string.IsNullOrEmpty(name) && password.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                ? "No parts of your username."
                : null;
        }

        private Reply Verify(string factorId, JObject body)
        {
            var transaction = Find(body, "MFA_REQUIRED");
            if (transaction == null)
            {
                return InvalidToken();
            }

            var factor = Factors(transaction.User).FirstOrDefault(f => (string)f["id"] == factorId && Active(f));
            if (factor == null)
            {
                return Error(404, "E0000007", "Not found: Resource not found: " + factorId + " (UserFactor)");
            }

            var question = (string)factor["factorType"] == Question;
            var right = question
                ? string.Equals((string)factor["answer"], ((string)body["answer"])?.Trim(), StringComparison.OrdinalIgnoreCase)
                : Matches((string)factor["secret"], (string)body["passCode"]);
            if (!right)
            {
                return Error(403, "E0000068", "Invalid Passcode/Answer",
                    question ? "Your answer doesn't match our records. Please try again." : "Your passcode doesn't match our records. Please try again.");
            }

            transaction.Verified = true;
            return Next(transaction);
        }

        private Reply Enroll(JObject body)
        {
            var transaction = Find(body, "MFA_ENROLL");
            if (transaction == null)
            {
                return InvalidToken();
            }

            var factorType = (string)body["factorType"];
            var factor = Factors(transaction.User).FirstOrDefault(f => (string)f["factorType"] == factorType && !Active(f));
            if (factor == null)
            {
                return Error(400, "E0000001", "Api validation failed: factorType", "factorType: This factor is not offered or is set up already.");
            }

            if (factorType == Question)
            {
                var question = (string)body["profile"]?["question"];
                var answer = ((string)body["profile"]?["answer"])?.Trim();
                if ((_data["questions"] ?? new JArray()).All(q => (string)q["question"] != question) || string.IsNullOrEmpty(answer))
                {
                    return Error(400, "E0000001", "Api validation failed: factorEnrollRequest", "profile: A known question and an answer are required.");
                }

                factor["question"] = question;
                factor["answer"] = answer;
                transaction.Verified = true;
                return Next(transaction);
            }

            transaction.Pending = factor;
            transaction.PendingSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            var reply = Step(transaction, "MFA_ENROLL_ACTIVATE");
            var user = transaction.User;
            reply.Json["_embedded"]["factor"] = new JObject
            {
                ["id"] = factor["id"],
                ["factorType"] = factor["factorType"],
                ["provider"] = body["provider"] ?? factor["provider"],
                ["status"] = "PENDING_ACTIVATION",
                ["_embedded"] = new JObject
                {
                    ["activation"] = new JObject
                    {
                        ["timeStep"] = 30,
                        ["sharedSecret"] = transaction.PendingSecret,
                        ["_links"] = new JObject { ["qrcode"] = new JObject { ["href"] = $"{BaseAddress}/api/v1/users/{user["id"]}/factors/{factor["id"]}/qr", ["type"] = "image/png" } },
                    },
                },
            };
            return reply;
        }

        private Reply Activate(string factorId, JObject body)
        {
            var transaction = Find(body, "MFA_ENROLL_ACTIVATE");
            if (transaction == null || (string)transaction.Pending["id"] != factorId)
            {
                return InvalidToken();
            }

            if (!Matches(transaction.PendingSecret, (string)body["passCode"]))
            {
                return Error(403, "E0000068", "Invalid Passcode/Answer", "Your passcode doesn't match our records. Please try again.");
            }

            transaction.Pending["secret"] = transaction.PendingSecret;
            transaction.Verified = true;
            return Next(transaction);
        }

        private Reply Skip(JObject body)
        {
            var transaction = Find(body, "MFA_ENROLL");
            if (transaction == null)
            {
                return InvalidToken();
            }

            if (Factors(transaction.User).Any(f => !Active(f) && (string)f["enrollment"] == "REQUIRED"))
            {
                return Error(403, "E0000079", "This operation is not allowed in the current authentication state.");
            }

            transaction.Skipped = true;
            return Next(transaction);
        }

        /// <summary>
        /// The user's enrolled TOTP secret as a QR code of its otpauth link, while it awaits activation.
        /// </summary>
        private Reply QRCode(string userId, string factorId)
        {
            var transaction = _transactions.Values.FirstOrDefault(t => t.Status == "MFA_ENROLL_ACTIVATE" && (string)t.User["id"] == userId && (string)t.Pending["id"] == factorId);
            if (transaction == null)
            {
                return Error(404, "E0000007", "Not found: Resource not found: " + factorId + " (UserFactor)");
            }

            var link = $"otpauth://totp/Okta:{Uri.EscapeDataString((string)transaction.User["login"])}?secret={transaction.PendingSecret}&issuer=Okta";
            using (var code = new QRCodeGenerator().CreateQrCode(link, QRCodeGenerator.ECCLevel.Q))
            {
                return new Reply { Status = 200, Image = new PngByteQRCode(code).GetGraphic(4) };
            }
        }

        /// <summary>
        /// The state that the transaction moves to: the enrolled factors to verify, then the factors to
        /// enroll (required ones, and optional ones unless skipped when the sign-in asked for them), then
        /// SUCCESS with a session token.
        /// </summary>
        private Reply Next(Transaction transaction)
        {
            var user = transaction.User;
            if (!transaction.Verified && Factors(user).Any(Active))
            {
                return Step(transaction, "MFA_REQUIRED");
            }

            var toEnroll = Factors(user).Where(f => !Active(f)).ToList();
            if (toEnroll.Any(f => (string)f["enrollment"] == "REQUIRED") || (toEnroll.Count > 0 && transaction.OptionalEnroll && !transaction.Skipped))
            {
                return Step(transaction, "MFA_ENROLL");
            }

            _transactions.Remove(transaction.StateToken ?? "");
            var session = Token(20);
            _sessions.Add(session);
            return new Reply
            {
                Status = 200,
                Json = new JObject
                {
                    ["expiresAt"] = DateTime.UtcNow.AddMinutes(5),
                    ["status"] = "SUCCESS",
                    ["sessionToken"] = session,
                    ["_embedded"] = new JObject { ["user"] = UserOf(user) },
                },
            };
        }

        /// <summary>
        /// A state of the transaction that waits for the user, with its state token and what the
        /// state offers.
        /// </summary>
        private Reply Step(Transaction transaction, string status)
        {
            if (transaction.StateToken == null)
            {
                transaction.StateToken = Token(32);
                _transactions[transaction.StateToken] = transaction;
            }

            transaction.Status = status;
            var user = transaction.User;
            var embedded = new JObject { ["user"] = UserOf(user) };
            var links = new JObject();
            switch (status)
            {
                case "PASSWORD_EXPIRED":
                    embedded["policy"] = new JObject { ["complexity"] = _data["passwordPolicy"] ?? new JObject() };
                    links["next"] = Link("/api/v1/authn/credentials/change_password");
                    break;
                case "MFA_REQUIRED":
                    embedded["factors"] = new JArray(Factors(user).Where(Active).Select(f => FactorOf(user, f)));
                    break;
                case "MFA_ENROLL":
                    var toEnroll = Factors(user).Where(f => !Active(f)).ToList();
                    embedded["factors"] = new JArray(Factors(user).Select(f => FactorOf(user, f)));
                    if (toEnroll.All(f => (string)f["enrollment"] != "REQUIRED"))
                    {
                        links["skip"] = Link("/api/v1/authn/skip");
                    }

                    break;
            }

            return new Reply
            {
                Status = 200,
                Json = new JObject
                {
                    ["stateToken"] = transaction.StateToken,
                    ["expiresAt"] = DateTime.UtcNow.AddMinutes(5),
                    ["status"] = status,
                    ["_embedded"] = embedded,
                    ["_links"] = links,
                },
            };
        }

        /// <summary>
        /// A user with no recorded change shows one made 30 days back; Okta gives the actual time.
        /// </summary>
        private JObject UserOf(JObject user) => new JObject
        {
            ["id"] = user["id"],
            ["passwordChanged"] = user["passwordChanged"] ?? DateTime.UtcNow.AddDays(-30),
            ["profile"] = new JObject { ["login"] = user["login"], ["firstName"] = user["firstName"], ["lastName"] = user["lastName"] },
        };

        private JObject FactorOf(JObject user, JObject factor)
        {
            var active = Active(factor);
            var result = new JObject
            {
                ["id"] = factor["id"],
                ["factorType"] = factor["factorType"],
                ["provider"] = factor["provider"],
                ["status"] = active ? "ACTIVE" : "NOT_SETUP",
                ["enrollment"] = factor["enrollment"],
            };
            if ((string)factor["factorType"] == Question)
            {
                if (active)
                {
                    result["profile"] = new JObject
                    {
                        ["question"] = factor["question"],
                        ["questionText"] = (string)(_data["questions"] ?? new JArray()).FirstOrDefault(q => (string)q["question"] == (string)factor["question"])?["questionText"],
                    };
                }
                else
                {
                    result["_links"] = new JObject { ["questions"] = Link($"/api/v1/users/{user["id"]}/factors/questions") };
                }
            }

            return result;
        }

        private static IEnumerable<JObject> Factors(JObject user) => user["factors"].Children<JObject>();

        private static bool Active(JObject factor) =>
            (string)factor["factorType"] == Question ? factor["answer"] != null : factor["secret"] != null;

        /// <summary>
        /// Whether the code is the secret's TOTP code now, or one step before or after.
        /// </summary>
        private static bool Matches(string secret, string passCode) =>
            !string.IsNullOrEmpty(secret) && !string.IsNullOrEmpty(passCode) &&
            new OtpNet.Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(passCode, out _, new VerificationWindow(1, 1));

        private Transaction Find(JObject body, string status)
        {
            // Expiry is never checked here: a state token holds until its transaction succeeds,
            // and a session token until it is used, whatever expiresAt said; Okta refuses them
            // once they expire.
            return _transactions.TryGetValue((string)body["stateToken"] ?? "", out var transaction) && transaction.Status == status ? transaction : null;
        }

        private JObject Link(string path) => new JObject { ["href"] = BaseAddress + path };

        private static Reply InvalidToken() => Error(403, "E0000011", "Invalid token provided");

        private static Reply Error(int status, string code, string summary, string cause = null) => new Reply
        {
            Status = status,
            Json = new JObject
            {
                ["errorCode"] = code,
                ["errorSummary"] = summary,
                ["errorLink"] = code,
                ["errorId"] = "oae" + Token(10),
                ["errorCauses"] = new JArray(cause == null ? new JObject[0] : new[] { new JObject { ["errorSummary"] = cause } }),
            },
        };

        private static string Token(int bytes)
        {
            var data = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(data);
            }

            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private sealed class Transaction
        {
            public JObject User;
            public string StateToken;
            public string Status;
            public bool OptionalEnroll;
            public bool Verified;
            public bool Skipped;
            public JObject Pending;
            public string PendingSecret;
        }

        private sealed class Reply
        {
            public int Status;
            public JToken Json;
            public byte[] Image;
            public string Location;
        }
    }
}
