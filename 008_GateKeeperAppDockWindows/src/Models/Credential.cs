/*
 * Credential record that DataService serializes for create and update and deserializes from the
 * list and decrypt calls. Each new instance, including every one built during deserialization,
 * loads its own Icon from the GKIcon.ico application resource.
 */
using System;
using System.Windows.Media.Imaging;

namespace GateKeeper.AppDock.Windows.Models
{
    public class Credential
    {
        public string ID { get; set; }
        public CredentialType Type { get; set; }
        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string Data { get; set; }
        public string OTP { get; set; }
        public Guid? ParentCredentialID { get; set; }
        public string Meta { get; set; }
        public BitmapImage Icon { get; set; } = new BitmapImage(new Uri("pack://application:,,,/Resources/GKIcon.ico"));
    }
}
