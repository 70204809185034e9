/*
 * Lazily records, once per process, the current process id, its executable path and a hash of the
 * public key in the certificate that signed that executable. Reading PublicKeyHash is the only
 * trigger, so the other properties keep their defaults until then. Failures are stored in
 * IsAvailable and FailureReason instead of thrown, and are never retried.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using GateKeeper.Common;

namespace GateKeeper.Core
{
    internal static class ServiceSigningIdentity
    {
        private static readonly object _lock = new object();
        private static byte[] _publicKeyHash;
        private static bool _initialized;

        public static int ServiceProcessId { get; private set; }
        public static string ServiceExePath { get; private set; }
        public static bool IsAvailable { get; private set; }
        public static string FailureReason { get; private set; }

        public static byte[] PublicKeyHash
        {
            get
            {
                EnsureInitialized();
                return _publicKeyHash;
            }
        }

        private static void EnsureInitialized()
        {
            // Checked once outside the lock so later reads skip locking, and again inside so
            // concurrent first callers initialize only once.
            if (_initialized) return;
            lock (_lock)
            {
                if (_initialized) return;
                try
                {
                    Process process = Process.GetCurrentProcess();
                    ServiceProcessId = process.Id;
                    ServiceExePath = process.MainModule.FileName;
                    _publicKeyHash = LoadFromServiceExecutable();
                    IsAvailable = true;
                }
                catch (Exception e)
                {
                    // Callers get null here, so they must check IsAvailable before using the hash.
                    _publicKeyHash = null;
                    IsAvailable = false;
                    FailureReason = e.Message;
                }
                finally
                {
                    // Set even after a failure, which makes a failed load permanent for the
                    // process.
                    _initialized = true;
                }
            }
        }

        private static byte[] LoadFromServiceExecutable()
        {
            // An unsigned executable makes this throw, which EnsureInitialized records as the
            // failure reason.
            X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(Process.GetCurrentProcess().MainModule.FileName));
            return CommonUtilities.ComputeHash(cert.GetPublicKey());
        }
    }
}
