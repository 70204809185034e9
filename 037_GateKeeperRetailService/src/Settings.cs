using System;
using System.IO;
using GateKeeper.Common;
using Newtonsoft.Json;

namespace GateKeeper.Retail.Service
{
    /// <summary>
    /// The retail settings file (036's, with its PIN-encrypted credential) and what the service
    /// adds to it: the paired key, whose identity salts the credential as 036's Address did, and
    /// the lock and logout options.
    /// </summary>
    public class Settings : GateKeeper.Retail.Settings
    {
        static readonly string SETTINGS_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"GateKeeper\", "retail-settings.json");

        private KeyIdentity pairedKeyIdentity;

        public KeyIdentity PairedKeyIdentity
        {
            get { return pairedKeyIdentity; }
            set
            {
                // The salt first: whoever sees the key paired (IsKeyRegistered) finds its salt set.
                Address = value?.Identity;
                pairedKeyIdentity = value;
            }
        }

        /// <summary>
        /// The RSSI magnitude at which a key counts as gone; engines are set 4 either side of it.
        /// </summary>
        public int LockRSSI { get; set; }
        public int ScreensaverTimeout { get; set; }
        public bool ShowUpdateNotification { get; set; }
        public bool AutoLogout { get; set; }
        public bool ClickLock { get; set; }
        public bool ClickLogout { get; set; }
        public bool LockSensitivityHigh { get; set; }

        public Settings()
        {
            LockRSSI = 76;
            ScreensaverTimeout = 300;
        }

        public new static Settings Load()
        {
            if (!File.Exists(SETTINGS_PATH)) return new Settings();

            // KeyIdentity is written as its Identity and KeyType, and read back by its converter.
            return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SETTINGS_PATH), new KeyIdentityConverter());
        }
    }
}
