using System;
using System.Windows.Media.Imaging;

namespace GateKeeper.AppDock.Windows
{
    public enum CredentialType
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 names no type. Values travel as numbers,
        /// so keep the existing ones fixed.
        /// </summary>
        Web = 1,    // Websites
        Otp,        // One Time Password Generator
        Physical,
        WindowsLocal, // Password for local windows machine
        MacLocal, // Password for local MAC machine
        Domain,  // Password for any AD Domain connected to machine
        Application, // Can be any other application
        AzureAD // Connecting to AzureAD
    };

    public class CredentialData
    {
        public string ID { get; set; }
        public CredentialType Type { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string Data { get; set; }
        public string OTP { get; set; }
        public Guid? ParentCredentialID { get; set; }
        /// <summary>
        /// Each instance loads its own icon from the application resources, and that includes every
        /// deserialized credential.
        /// </summary>
        public BitmapImage Icon { get; set; } = new BitmapImage(new Uri("pack://application:,,,/Resources/GKIcon.ico"));
    }
}
