/*
 * Holds the UI's update preferences and stores them as JSON in the common application-data folder.
 * Load returns the constructor defaults when no file exists. Save creates the folder, writes the
 * file and then adds an access rule for the world SID on the file's path.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GateKeeper.Retail.UI
{
    public class Settings
    {
        private static readonly string BASE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"GateKeeper\");
        private static readonly string SETTINGS_PATH = Path.Combine(Settings.BASE_PATH, "retail-ui-settings.json");

        public string SoftwareChannel { get; set; }
        public bool NotifyUpdates { get; set; }

        public Settings()
        {
            this.SoftwareChannel = "stable";
            this.NotifyUpdates = true;
        }

        public static Settings Load()
        {
            if (!File.Exists(Settings.SETTINGS_PATH))
            {
                return new Settings();
            }

            // Json.NET builds the object through the default constructor, so properties missing
            // from the file keep the "stable" and true defaults.
            return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(Settings.SETTINGS_PATH));
        }

        public void Save()
        {
            // create directory if it doesn't exist
            if (!Directory.Exists(Settings.BASE_PATH))
            {
                // WriteAllText needs the folder to exist, so it is created first on a machine that
                // has never saved settings.
                Directory.CreateDirectory(Settings.BASE_PATH);
            }

            // write file
            File.WriteAllText(Settings.SETTINGS_PATH, JsonConvert.SerializeObject(this));

            // set permissions
            DirectoryInfo dirInfo = new DirectoryInfo(Settings.SETTINGS_PATH);
            DirectorySecurity dirSe = dirInfo.GetAccessControl();
            // The rule allows the world SID full control, with object and container inheritance
            // and no further propagation. It is read, extended and written back through
            // DirectoryInfo on the settings file's path.
            dirSe.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                      FileSystemRights.FullControl,
                                                      InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                                      PropagationFlags.NoPropagateInherit, AccessControlType.Allow));
            dirInfo.SetAccessControl(dirSe);
        }
    }
}
